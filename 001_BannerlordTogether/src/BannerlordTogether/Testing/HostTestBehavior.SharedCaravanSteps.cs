/*
 * Defines host-side test steps that set up, check and tear down caravan and war-party fixtures
 * shared between the host and a client. Each step object carries a Host reference and a TestId.
 * Its Execute either records a result and calls Host.RunNextStep, or hands a TestCommandPacket to
 * StartHostObservation, StartRemoteObservation or StartClientMutationHostObservation. The steps
 * share fixture state on the host: the client caravan baseline set, the host family count
 * baseline, and three SmokeTarget fields for the shared-clan caravan, the shared-clan war party
 * and the companion caravan. ClientCaravanBaselineStep must run before
 * CaptureCanonicalTargetClosure, because capture only accepts caravans whose SyncId is not in the
 * baseline, and each check step skips when its SmokeTarget is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        private sealed partial class CompanionCleanupStep
        {
            /// <summary>
            /// Detaches the heroes named by the shared-clan fixtures from the player's side, then
            /// confirms that none of them is still among the player clan's companions. _total is
            /// raised once at the start, and exactly one of the two failures or the pass is
            /// recorded before RunNextStep.
            /// </summary>
            internal void Execute()
            {
                // Holds the leader ids so the same list backs both the lookup loop and the later
                // ContainsLeader check on the player's companions.
                HostTestBehavior.SharedLeaderFilter leaderFilter = new HostTestBehavior.SharedLeaderFilter();
                this.Host._total = this.Host._total + 1;
                // Takes HostName from each of the two fixtures. A null fixture still contributes
                // an entry, which then goes through the DelegateCache.Instance11.A filter.
                // Distinct with ordinal comparison keeps one copy when both fixtures share a
                // leader, so that leader is cleaned up and reported only once.
                leaderFilter.LeaderIds = new string[]
                {
                    (this.Host._sharedClanHostCaravanSmokeTarget?.HostName ?? ""),
                    (this.Host._sharedClanHostWarPartySmokeTarget?.HostName ?? "")
                }.Where(new Func<string, bool>(HostTestBehavior.DelegateCache.Instance11.A)).Distinct(StringComparer.Ordinal).ToList<string>();
                // With no ids left there is nothing to clean up, and this is recorded as a
                // failure, not a skip.
                if (leaderFilter.LeaderIds.Count == 0)
                {
                    // The failure packet uses the same key and expected value 0 as the pass below,
                    // with missing-targets as the actual value.
                    this.Host.RecordFailure(this.TestId, new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "local_player_clan_companion_id_present",
                        ExpectedInt = 0
                    }, "host-fixture", "removed", "missing-targets", "no shared-clan host asset fixture leaders were tracked");
                    // RunNextStep is called on every exit path, so the sequence continues after a
                    // failure.
                    this.Host.RunNextStep();
                    return;
                }
                // Collects one detail entry per leader id; the entries are joined with semicolons
                // in the pass message.
                List<string> list = new List<string>();
                using (List<string>.Enumerator enumerator = leaderFilter.LeaderIds.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        HostTestBehavior.LeaderIdMatcher matcher = new HostTestBehavior.LeaderIdMatcher();
                        matcher.LeaderId = enumerator.Current;
                        // Matches by exact ordinal StringId among living heroes only, so a leader
                        // who is not alive or has a different id ends up in the missing branch.
                        Hero hero = Hero.AllAliveHeroes.FirstOrDefault(new Func<Hero, bool>(matcher.Matches));
                        if (hero == null)
                        {
                            // A missing hero is only noted in the detail; it does not fail the
                            // step on its own.
                            list.Add(matcher.LeaderId + ":missing");
                        }
                        else
                        {
                            // The hero leaves the main party roster before its companion and clan
                            // links are cleared.
                            HostTestBehavior.RemoveHeroFromMainPartyRoster(hero);
                            // Captures the before values so the detail can show each change; a
                            // null link prints as none.
                            string stringId = ((hero.CompanionOf != null) ? hero.CompanionOf.StringId : null) ?? "none";
                            string stringId2 = ((hero.Clan != null) ? hero.Clan.StringId : null) ?? "none";
                            // Each assignment sits in its own try with an empty catch. An
                            // exception from clearing CompanionOf still lets Clan be cleared, and
                            // neither one stops the loop over the remaining leaders.
                            try
                            {
                                hero.CompanionOf = null;
                            }
                            catch
                            {
                            }
                            try
                            {
                                hero.Clan = null;
                            }
                            catch
                            {
                            }
                            // Reads both links back after the attempts, so a swallowed exception
                            // shows up as an unchanged after value. Example: id lord_a with
                            // CompanionOf and Clan both clan_b gives
                            // lord_a:companionOf=clan_b->none;clan=clan_b->none.
                            list.Add(string.Concat(new string[]
                            {
                                matcher.LeaderId,
                                ":companionOf=",
                                stringId,
                                "->",
                                ((hero.CompanionOf != null) ? hero.CompanionOf.StringId : null) ?? "none",
                                ";clan=",
                                stringId2,
                                "->",
                                ((hero.Clan != null) ? hero.Clan.StringId : null) ?? "none"
                            }));
                        }
                    }
                }
                // A null player clan is treated as having no companions, which lets the check
                // below pass.
                IEnumerable<Hero> enumerable = (Clan.PlayerClan != null) ? Clan.PlayerClan.Companions : null;
                // Keeps the companions whose StringId is one of the leader ids and maps them to
                // strings with DelegateCache.Instance11.A for the failure detail.
                List<string> list2 = (enumerable ?? Enumerable.Empty<Hero>()).Where(new Func<Hero, bool>(leaderFilter.ContainsLeader))
                    .Select(new Func<Hero, string>(HostTestBehavior.DelegateCache.Instance11.A)).ToList<string>();
                // Any leader still listed as a companion fails the step, and the leftover entries,
                // joined by commas, become the actual value.
                if (list2.Count > 0)
                {
                    this.Host.RecordFailure(this.TestId, new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "local_player_clan_companion_id_present",
                        ExpectedInt = 0
                    }, "host-fixture", "removed", string.Join(",", list2), "host fixture leaders still present in player companions after cleanup");
                    this.Host.RunNextStep();
                    return;
                }
                // The pass detail lists what was done for each leader, including ids reported as
                // missing.
                this.Host.RecordPass(this.TestId, new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_companion_id_present",
                    ExpectedInt = 0
                }, "host-fixture", "removed", string.Join(";", list));
                this.Host.RunNextStep();
            }
        }

        /// <summary>
        /// Wraps the leader id list so that ContainsLeader can be passed as a predicate over
        /// heroes.
        /// </summary>
        private sealed class SharedLeaderFilter
        {
            /// <summary>
            /// Must be assigned before ContainsLeader is called; matching is ordinal and
            /// case-sensitive.
            /// </summary>
            public List<string> LeaderIds;

            /// <summary>
            /// Returns false for a null hero; a hero with a null StringId is compared as the empty
            /// string.
            /// </summary>
            internal bool ContainsLeader(Hero ca)
            {
                if (ca != null)
                {
                    return LeaderIds.Contains(ca.StringId ?? "", StringComparer.Ordinal);
                }
                return false;
            }
        }

        /// <summary>
        /// Holds one leader id per loop pass so that Matches can serve as the FirstOrDefault
        /// predicate.
        /// </summary>
        private sealed class LeaderIdMatcher
        {
            public string LeaderId;

            /// <summary>
            /// Ordinal comparison of the hero's StringId with LeaderId; two null values count as
            /// equal.
            /// </summary>
            internal bool Matches(Hero ca)
            {
                return string.Equals(ca.StringId, LeaderId, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Snapshots the client caravans registered before the fixture is created, so that
        /// CaptureCanonicalTargetClosure can exclude them.
        /// </summary>
        private sealed class ClientCaravanBaselineStep
        {
            public HostTestBehavior Host;

            public string TestId;

            internal void Execute()
            {
                // Clearing first means a rerun replaces the old baseline instead of adding to it.
                this.Host._clientCaravanCanonicalSmokeBaseline.Clear();
                // Only registry entries accepted by DelegateCache.Instance11.N are examined.
                foreach (global::TestCommands.WorldPartyRegistry.RegistryEntry entry in global::TestCommands.WorldPartyRegistry.Entries()
                    .Where(new Func<global::TestCommands.WorldPartyRegistry.RegistryEntry, bool>(HostTestBehavior.DelegateCache.Instance11.N)))
                {
                    global::Authority.PartyLookup.CaravanAsset caravan;
                    // An entry joins the baseline only if its registered caravan party resolves to
                    // client caravan metadata whose OwnerSlot is LayerKind.Value2. Entries that
                    // fail the lookup are left out.
                    if (global::Authority.PartyLookup.TryGetClientCaravanMetadata(global::TestCommands.WorldPartyRegistry.FindRegisteredParty(entry.SyncId, WorldPartyKind.Caravan), out caravan) && caravan.OwnerSlot() == global::Authority.LayerKind.Value2)
                    {
                        this.Host._clientCaravanCanonicalSmokeBaseline.Add(entry.SyncId);
                    }
                }
                // This step always passes; the baseline itself is reported as the actual value.
                this.Host._total = this.Host._total + 1;
                // Ids are sorted ascending so the detail does not depend on set order. For
                // example, a baseline holding 42 and 7 prints as 7,42, and an empty baseline
                // prints as an empty string.
                this.Host.RecordPass(this.TestId + "_HostRecordsClientCaravanBaseline", new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "client_caravan_present",
                    ExpectedInt = 0
                }, "host-fixture", "recorded", string.Join<ulong>(",", from id in this.Host._clientCaravanCanonicalSmokeBaseline
                orderby id
                select id));
                this.Host.RunNextStep();
            }
        }

        /// <summary>
        /// Stores how many living lords the player clan has, so a later step can check that the
        /// count has not changed.
        /// </summary>
        private sealed class HostFamilyBaselineStep
        {
            public HostTestBehavior Host;

            public string TestId;

            internal void Execute()
            {
                HostTestBehavior hostTestBehavior = this.Host;
                // A missing player clan or AliveLords list yields null, and GetValueOrDefault
                // turns that into 0, so this step always stores a value of 0 or more.
                int? num = Clan.PlayerClan?.AliveLords?.Count;
                hostTestBehavior._clientCaravanCanonicalHostFamilyBaseline = num.GetValueOrDefault();
                this.Host._total = this.Host._total + 1;
                // Recorded as a pass with the count as expected, actual and detail, since there is
                // nothing yet to compare it with.
                this.Host.RecordPass(this.TestId + "_HostRecordsFamilyBaseline", new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_family_count",
                    ExpectedInt = this.Host._clientCaravanCanonicalHostFamilyBaseline
                }, "host-fixture", this.Host._clientCaravanCanonicalHostFamilyBaseline.ToString(), this.Host._clientCaravanCanonicalHostFamilyBaseline.ToString());
                this.Host.RunNextStep();
            }
        }

        /// <summary>
        /// Starts a host-side check that the player clan's living-lord count still equals the
        /// stored baseline.
        /// </summary>
        private sealed class HostFamilyBaselineMatchClosure
        {
            public HostTestBehavior Host;

            public string TestId;

            internal void Execute()
            {
                // A negative baseline means no count is stored; HostFamilyBaselineStep only ever
                // writes 0 or more.
                if (this.Host._clientCaravanCanonicalHostFamilyBaseline < 0)
                {
                    this.Host.RecordSkip(this.TestId + "_HostFamilyMatchesBaseline", "host family baseline was not recorded");
                    this.Host.RunNextStep();
                    return;
                }
                // _total is raised only on this path, before the observation starts; the skip
                // above does not add to it.
                this.Host._total = this.Host._total + 1;
                // The host observation gets five seconds to see the expected count.
                this.Host.StartHostObservation(this.TestId + "_HostFamilyMatchesBaseline", new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_family_count",
                    ExpectedInt = this.Host._clientCaravanCanonicalHostFamilyBaseline,
                    TimeoutSeconds = 5f
                });
            }
        }

        /// <summary>
        /// Picks one registry caravan that is not in the baseline, stores it as the companion
        /// caravan fixture, and records whether the capture worked.
        /// </summary>
        private sealed class CaptureCanonicalTargetClosure
        {
            public HostTestBehavior Host;

            public string TestId;

            /// <summary>
            /// Set to IsUncapturedCaravan on the first Execute and reused after that. If a caller
            /// assigns another filter beforehand, that filter replaces the baseline rule.
            /// </summary>
            public Func<global::TestCommands.WorldPartyRegistry.RegistryEntry, bool> CaravanFilter;

            internal void Execute()
            {
                // Candidates are caravans outside the baseline, sorted descending by the
                // DelegateCache.Instance11.n key; the first one accepted by
                // DelegateCache.Instance11.O is taken.
                global::TestCommands.WorldPartyRegistry.RegistryEntry entry = global::TestCommands.WorldPartyRegistry.Entries()
                    .Where(this.CaravanFilter ?? (this.CaravanFilter = new Func<global::TestCommands.WorldPartyRegistry.RegistryEntry, bool>(this.IsUncapturedCaravan)))
                    .OrderByDescending(new Func<global::TestCommands.WorldPartyRegistry.RegistryEntry, ulong>(HostTestBehavior.DelegateCache.Instance11.n))
                    .FirstOrDefault(new Func<global::TestCommands.WorldPartyRegistry.RegistryEntry, bool>(HostTestBehavior.DelegateCache.Instance11.O));
                // A SyncId of 0 is treated as no candidate. TryGetEntry then reloads the entry by
                // SyncId into the same variable, so the rest of the method uses the registry's
                // current copy, and a SyncId that is no longer registered fails here.
                if (entry.SyncId == 0UL || !global::TestCommands.WorldPartyRegistry.TryGetEntry(entry.SyncId, out entry))
                {
                    this.Host._total = this.Host._total + 1;
                    this.Host.RecordFailure(this.TestId + "_HostCapturesCanonicalClientCaravan", new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "client_caravan_present",
                        ExpectedInt = 1
                    }, "host-fixture", "created", "missing", "no new host-canonical client caravan entry was registered");
                    this.Host.RunNextStep();
                    return;
                }
                global::Authority.PartyLookup.CaravanAsset caravan;
                // The entry already passed the caravan-kind filter, but the lookup can still fail.
                // In that case the capture is recorded as a failure and no fixture is stored.
                if (!global::Authority.PartyLookup.TryGetClientCaravanMetadata(global::TestCommands.WorldPartyRegistry.FindRegisteredParty(entry.SyncId, WorldPartyKind.Caravan), out caravan))
                {
                    this.Host._total = this.Host._total + 1;
                    this.Host.RecordFailure(this.TestId + "_HostCapturesCanonicalClientCaravan", new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        TargetId = entry.SyncId.ToString(),
                        Key = "client_caravan_present",
                        ExpectedInt = 1
                    }, "host-fixture", "created", "missing", "new client caravan entry did not resolve to a caravan asset");
                    this.Host.RunNextStep();
                    return;
                }
                // Token keeps the SyncId that later observations send as TargetId, and HostName
                // and Scenario take the caravan's ClientLeader and Home. Reason example: main hero
                // id h1 and home town_x give caravan:h1:town_x; main_hero is used when there is no
                // main hero.
                this.Host._companionCaravanSmokeTarget = new HostTestBehavior.SmokeTarget
                {
                    Token = entry.SyncId,
                    HostName = caravan.ClientLeader,
                    Scenario = caravan.Home,
                    Reason = string.Concat(new string[]
                    {
                        "caravan:",
                        (Hero.MainHero != null ? Hero.MainHero.StringId : null) ?? "main_hero",
                        ":",
                        caravan.Home
                    })
                };
                // Each of the three outcomes raises _total once, just before it records its
                // result.
                this.Host._total = this.Host._total + 1;
                this.Host.RecordPass(this.TestId + "_HostCapturesCanonicalClientCaravan", new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = entry.SyncId.ToString(),
                    Key = "client_caravan_present",
                    ExpectedInt = 1
                }, "host-fixture", "created", string.Format("syncId={0} party={1} clientLeader={2} home={3}", new object[]
                {
                    entry.SyncId,
                    entry.PartyId,
                    caravan.ClientLeader,
                    caravan.Home
                }));
                this.Host.RunNextStep();
            }

            /// <summary>
            /// Not being in the baseline is what makes a caravan new. If ClientCaravanBaselineStep
            /// ran after the caravan was created, that caravan would be excluded and capture would
            /// fail.
            /// </summary>
            internal bool IsUncapturedCaravan(global::TestCommands.WorldPartyRegistry.RegistryEntry ca)
            {
                return ca.Kind == WorldPartyKind.Caravan && !this.Host._clientCaravanCanonicalSmokeBaseline.Contains(ca.SyncId);
            }
        }

        /// <summary>
        /// Asks the client to check that the shared-clan host caravan is mirrored, using its SyncId
        /// token.
        /// </summary>
        private sealed class SharedCaravanPresentStep
        {
            public HostTestBehavior Host;

            public string TestId;

            /// <summary>
            /// Value expected for client_caravan_present, supplied by whoever builds the step.
            /// </summary>
            public int ExpectedInt;

            /// <summary>
            /// Seconds the client observation may take; copied into TimeoutSeconds.
            /// </summary>
            public float Timeout;

            internal void Execute()
            {
                // Skips without failing when no shared-clan caravan fixture is stored, and moves
                // on at once.
                if (this.Host._sharedClanHostCaravanSmokeTarget == null)
                {
                    this.Host.RecordSkip(this.TestId, "no shared-clan host caravan fixture exists");
                    this.Host.RunNextStep();
                    return;
                }
                // Remote packets carry TestId and Mode Observe, which the host-side packets in
                // this file leave unset. This path neither raises _total nor calls RunNextStep
                // here.
                this.Host.StartRemoteObservation(this.TestId, new TestCommandPacket
                {
                    TestId = this.TestId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = this.Host._sharedClanHostCaravanSmokeTarget.Token.ToString(),
                    Key = "client_caravan_present",
                    ExpectedInt = this.ExpectedInt,
                    TimeoutSeconds = this.Timeout
                }, string.Format("checking shared host caravan mirror syncId={0}", this.Host._sharedClanHostCaravanSmokeTarget.Token));
            }
        }

        /// <summary>
        /// Checks a string field of the shared caravan on the client, with the expected value taken
        /// from the stored fixture.
        /// </summary>
        private sealed class SharedCaravanFieldStep
        {
            public HostTestBehavior Host;

            public string TestId;

            public string Key;

            /// <summary>
            /// Derives the expected string from the SmokeTarget; it is called only after the null
            /// check.
            /// </summary>
            public Func<HostTestBehavior.SmokeTarget, string> ValueSelector;

            public float Timeout;

            internal void Execute()
            {
                if (this.Host._sharedClanHostCaravanSmokeTarget == null)
                {
                    this.Host.RecordSkip(this.TestId, "no shared-clan host caravan fixture exists");
                    this.Host.RunNextStep();
                    return;
                }
                // ValueSelector runs when the step executes, so it sees the fixture as it is at
                // that moment, not as it was when the step was built.
                this.Host.StartRemoteObservation(this.TestId, new TestCommandPacket
                {
                    TestId = this.TestId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = this.Host._sharedClanHostCaravanSmokeTarget.Token.ToString(),
                    Key = this.Key,
                    ExpectedString = this.ValueSelector(this.Host._sharedClanHostCaravanSmokeTarget),
                    TimeoutSeconds = this.Timeout
                }, string.Format("checking shared host caravan key={0} syncId={1}", this.Key, this.Host._sharedClanHostCaravanSmokeTarget.Token));
            }
        }

        /// <summary>
        /// The same field check as SharedCaravanFieldStep, but observed on the host.
        /// </summary>
        private sealed class SharedCaravanHostFieldStep
        {
            public HostTestBehavior Host;

            public string TestId;

            public string Key;

            public Func<HostTestBehavior.SmokeTarget, string> ValueSelector;

            public float Timeout;

            internal void Execute()
            {
                if (this.Host._sharedClanHostCaravanSmokeTarget == null)
                {
                    this.Host.RecordSkip(this.TestId, "no shared-clan host caravan fixture exists");
                    this.Host.RunNextStep();
                    return;
                }
                // Host observations raise _total before they start, unlike the remote ones.
                this.Host._total = this.Host._total + 1;
                // The packet carries no TestId or Mode; the test id goes in as the first argument
                // instead.
                this.Host.StartHostObservation(this.TestId, new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = this.Host._sharedClanHostCaravanSmokeTarget.Token.ToString(),
                    Key = this.Key,
                    ExpectedString = this.ValueSelector(this.Host._sharedClanHostCaravanSmokeTarget),
                    TimeoutSeconds = this.Timeout
                });
            }
        }

        /// <summary>
        /// Host-side integer check of a given key on the shared caravan.
        /// </summary>
        private sealed class SharedCaravanHostIntObservationClosure
        {
            public HostTestBehavior Host;

            public string TestId;

            public string Key;

            public int ExpectedInt;

            public float Timeout;

            internal void Execute()
            {
                if (this.Host._sharedClanHostCaravanSmokeTarget == null)
                {
                    this.Host.RecordSkip(this.TestId, "no shared-clan host caravan fixture exists");
                    this.Host.RunNextStep();
                    return;
                }
                this.Host._total = this.Host._total + 1;
                this.Host.StartHostObservation(this.TestId, new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = this.Host._sharedClanHostCaravanSmokeTarget.Token.ToString(),
                    Key = this.Key,
                    ExpectedInt = this.ExpectedInt,
                    TimeoutSeconds = this.Timeout
                });
            }
        }

        /// <summary>
        /// Client-side integer check of a given key on the shared caravan; the status text names
        /// the key and the SyncId.
        /// </summary>
        private sealed class SharedCaravanRemoteIntObservationClosure
        {
            public HostTestBehavior Host;

            public string TestId;

            public string Key;

            public int ExpectedInt;

            public float Timeout;

            internal void Execute()
            {
                if (this.Host._sharedClanHostCaravanSmokeTarget == null)
                {
                    this.Host.RecordSkip(this.TestId, "no shared-clan host caravan fixture exists");
                    this.Host.RunNextStep();
                    return;
                }
                this.Host.StartRemoteObservation(this.TestId, new TestCommandPacket
                {
                    TestId = this.TestId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = this.Host._sharedClanHostCaravanSmokeTarget.Token.ToString(),
                    Key = this.Key,
                    ExpectedInt = this.ExpectedInt,
                    TimeoutSeconds = this.Timeout
                }, string.Format("checking shared host caravan key={0} syncId={1}", this.Key, this.Host._sharedClanHostCaravanSmokeTarget.Token));
            }
        }

        /// <summary>
        /// War-party counterpart of SharedCaravanPresentStep, checking client_warparty_present.
        /// </summary>
        private sealed class SharedWarPartyPresentStep
        {
            public HostTestBehavior Host;

            public string TestId;

            public int ExpectedInt;

            public float Timeout;

            internal void Execute()
            {
                // Only the war-party fixture is tested here, so a stored caravan fixture does not
                // prevent this skip.
                if (this.Host._sharedClanHostWarPartySmokeTarget == null)
                {
                    this.Host.RecordSkip(this.TestId, "no shared-clan host war-party fixture exists");
                    this.Host.RunNextStep();
                    return;
                }
                this.Host.StartRemoteObservation(this.TestId, new TestCommandPacket
                {
                    TestId = this.TestId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = this.Host._sharedClanHostWarPartySmokeTarget.Token.ToString(),
                    Key = "client_warparty_present",
                    ExpectedInt = this.ExpectedInt,
                    TimeoutSeconds = this.Timeout
                }, string.Format("checking shared host war-party mirror syncId={0}", this.Host._sharedClanHostWarPartySmokeTarget.Token));
            }
        }

        /// <summary>
        /// Client-side string check on the shared war party.
        /// </summary>
        private sealed class SharedWarPartyFieldStep
        {
            public string Key;

            public string TestId;

            public HostTestBehavior Host;

            /// <summary>
            /// Applied to the war-party SmokeTarget, not the caravan one.
            /// </summary>
            public Func<HostTestBehavior.SmokeTarget, string> ValueSelector;

            public float Timeout;

            internal void Execute()
            {
                if (this.Host._sharedClanHostWarPartySmokeTarget == null)
                {
                    this.Host.RecordSkip(this.TestId, "no shared-clan host war-party fixture exists");
                    this.Host.RunNextStep();
                    return;
                }
                this.Host.StartRemoteObservation(this.TestId, new TestCommandPacket
                {
                    TestId = this.TestId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = this.Host._sharedClanHostWarPartySmokeTarget.Token.ToString(),
                    Key = this.Key,
                    ExpectedString = this.ValueSelector(this.Host._sharedClanHostWarPartySmokeTarget),
                    TimeoutSeconds = this.Timeout
                }, string.Format("checking shared host war-party key={0} syncId={1}", this.Key, this.Host._sharedClanHostWarPartySmokeTarget.Token));
            }
        }

        /// <summary>
        /// Host-side string check on the shared war party; it raises _total before observing.
        /// </summary>
        private sealed class SharedWarPartyHostFieldStep
        {
            public string TestId;

            public HostTestBehavior Host;

            public string Key;

            public Func<HostTestBehavior.SmokeTarget, string> ValueSelector;

            public float Timeout;

            internal void Execute()
            {
                if (this.Host._sharedClanHostWarPartySmokeTarget == null)
                {
                    this.Host.RecordSkip(this.TestId, "no shared-clan host war-party fixture exists");
                    this.Host.RunNextStep();
                    return;
                }
                this.Host._total = this.Host._total + 1;
                this.Host.StartHostObservation(this.TestId, new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = this.Host._sharedClanHostWarPartySmokeTarget.Token.ToString(),
                    Key = this.Key,
                    ExpectedString = this.ValueSelector(this.Host._sharedClanHostWarPartySmokeTarget),
                    TimeoutSeconds = this.Timeout
                });
            }
        }

        /// <summary>
        /// Host-side integer check of a given key on the shared war party.
        /// </summary>
        private sealed class SharedWarPartyHostIntObservationClosure
        {
            public string Key;

            public HostTestBehavior Host;

            public string TestId;

            public int ExpectedInt;

            public float Timeout;

            internal void Execute()
            {
                if (this.Host._sharedClanHostWarPartySmokeTarget == null)
                {
                    this.Host.RecordSkip(this.TestId, "no shared-clan host war-party fixture exists");
                    this.Host.RunNextStep();
                    return;
                }
                this.Host._total = this.Host._total + 1;
                this.Host.StartHostObservation(this.TestId, new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = this.Host._sharedClanHostWarPartySmokeTarget.Token.ToString(),
                    Key = this.Key,
                    ExpectedInt = this.ExpectedInt,
                    TimeoutSeconds = this.Timeout
                });
            }
        }

        /// <summary>
        /// Client-side integer check of a given key on the shared war party.
        /// </summary>
        private sealed class SharedWarPartyRemoteIntObservationClosure
        {
            public string TestId;

            public string Key;

            public HostTestBehavior Host;

            public int ExpectedInt;

            public float Timeout;

            internal void Execute()
            {
                if (this.Host._sharedClanHostWarPartySmokeTarget == null)
                {
                    this.Host.RecordSkip(this.TestId, "no shared-clan host war-party fixture exists");
                    this.Host.RunNextStep();
                    return;
                }
                this.Host.StartRemoteObservation(this.TestId, new TestCommandPacket
                {
                    TestId = this.TestId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = this.Host._sharedClanHostWarPartySmokeTarget.Token.ToString(),
                    Key = this.Key,
                    ExpectedInt = this.ExpectedInt,
                    TimeoutSeconds = this.Timeout
                }, string.Format("checking shared host war-party key={0} syncId={1}", this.Key, this.Host._sharedClanHostWarPartySmokeTarget.Token));
            }
        }

        /// <summary>
        /// Asks the client whether the companion caravan stored by CaptureCanonicalTargetClosure is
        /// present.
        /// </summary>
        private sealed class ClientCaravanRemoteObservationClosure
        {
            public string TestId;

            public int ExpectedInt;

            public float Timeout;

            public HostTestBehavior Host;

            internal void Execute()
            {
                // The companion fixture is only assigned when CaptureCanonicalTargetClosure
                // succeeds, so this check skips if capture failed before any fixture was stored.
                if (this.Host._companionCaravanSmokeTarget == null)
                {
                    this.Host.RecordSkip(this.TestId, "no companion caravan fixture exists");
                    this.Host.RunNextStep();
                    return;
                }
                this.Host.StartRemoteObservation(this.TestId, new TestCommandPacket
                {
                    TestId = this.TestId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = this.Host._companionCaravanSmokeTarget.Token.ToString(),
                    Key = "client_caravan_present",
                    ExpectedInt = this.ExpectedInt,
                    TimeoutSeconds = this.Timeout
                }, string.Format("checking client caravan mirror syncId={0}", this.Host._companionCaravanSmokeTarget.Token));
            }
        }

        /// <summary>
        /// Host-side presence check of the companion caravan by its SyncId.
        /// </summary>
        private sealed class ClientCaravanHostObservationClosure
        {
            public string TestId;

            public int ExpectedInt;

            public float Timeout;

            public HostTestBehavior Host;

            internal void Execute()
            {
                if (this.Host._companionCaravanSmokeTarget == null)
                {
                    this.Host.RecordSkip(this.TestId, "no companion caravan fixture exists");
                    this.Host.RunNextStep();
                    return;
                }
                this.Host._total = this.Host._total + 1;
                this.Host.StartHostObservation(this.TestId, new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = this.Host._companionCaravanSmokeTarget.Token.ToString(),
                    Key = "client_caravan_present",
                    ExpectedInt = this.ExpectedInt,
                    TimeoutSeconds = this.Timeout
                });
            }
        }

        /// <summary>
        /// Client-side string check of a key on the companion caravan.
        /// </summary>
        private sealed class ClientCaravanRemoteStringObservationClosure
        {
            public string TestId;

            public string Key;

            public Func<HostTestBehavior.SmokeTarget, string> ValueSelector;

            public float Timeout;

            public HostTestBehavior Host;

            internal void Execute()
            {
                if (this.Host._companionCaravanSmokeTarget == null)
                {
                    this.Host.RecordSkip(this.TestId, "no companion caravan fixture exists");
                    this.Host.RunNextStep();
                    return;
                }
                this.Host.StartRemoteObservation(this.TestId, new TestCommandPacket
                {
                    TestId = this.TestId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = this.Host._companionCaravanSmokeTarget.Token.ToString(),
                    Key = this.Key,
                    ExpectedString = this.ValueSelector(this.Host._companionCaravanSmokeTarget),
                    TimeoutSeconds = this.Timeout
                }, string.Format("checking client caravan binding key={0} syncId={1}", this.Key, this.Host._companionCaravanSmokeTarget.Token));
            }
        }

        /// <summary>
        /// Host-side string check of a key on the companion caravan.
        /// </summary>
        private sealed class ClientCaravanHostStringObservationClosure
        {
            public string TestId;

            public string Key;

            public Func<HostTestBehavior.SmokeTarget, string> ValueSelector;

            public float Timeout;

            public HostTestBehavior Host;

            internal void Execute()
            {
                if (this.Host._companionCaravanSmokeTarget == null)
                {
                    this.Host.RecordSkip(this.TestId, "no companion caravan fixture exists");
                    this.Host.RunNextStep();
                    return;
                }
                this.Host._total = this.Host._total + 1;
                this.Host.StartHostObservation(this.TestId, new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = this.Host._companionCaravanSmokeTarget.Token.ToString(),
                    Key = this.Key,
                    ExpectedString = this.ValueSelector(this.Host._companionCaravanSmokeTarget),
                    TimeoutSeconds = this.Timeout
                });
            }
        }

        /// <summary>
        /// Client-side integer check of a key on the companion caravan.
        /// </summary>
        private sealed class ClientCaravanRemoteIntObservationClosure
        {
            public string TestId;

            public string Key;

            public HostTestBehavior Host;

            public int ExpectedInt;

            public float Timeout;

            internal void Execute()
            {
                if (this.Host._companionCaravanSmokeTarget == null)
                {
                    this.Host.RecordSkip(this.TestId, "no companion caravan fixture exists");
                    this.Host.RunNextStep();
                    return;
                }
                this.Host.StartRemoteObservation(this.TestId, new TestCommandPacket
                {
                    TestId = this.TestId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = this.Host._companionCaravanSmokeTarget.Token.ToString(),
                    Key = this.Key,
                    ExpectedInt = this.ExpectedInt,
                    TimeoutSeconds = this.Timeout
                }, string.Format("checking client caravan binding key={0} syncId={1}", this.Key, this.Host._companionCaravanSmokeTarget.Token));
            }
        }

        /// <summary>
        /// Host-side integer check of a key on the companion caravan.
        /// </summary>
        private sealed class ClientCaravanHostIntObservationClosure
        {
            public string TestId;

            public string Key;

            public int ExpectedInt;

            public float Timeout;

            public HostTestBehavior Host;

            internal void Execute()
            {
                if (this.Host._companionCaravanSmokeTarget == null)
                {
                    this.Host.RecordSkip(this.TestId, "no companion caravan fixture exists");
                    this.Host.RunNextStep();
                    return;
                }
                this.Host._total = this.Host._total + 1;
                this.Host.StartHostObservation(this.TestId, new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = this.Host._companionCaravanSmokeTarget.Token.ToString(),
                    Key = this.Key,
                    ExpectedInt = this.ExpectedInt,
                    TimeoutSeconds = this.Timeout
                });
            }
        }

        /// <summary>
        /// Asks the client to confirm, within Timeout, that client_caravan_finance_cached equals 1
        /// for the companion caravan.
        /// </summary>
        private sealed class CaravanFinanceObservationClosure
        {
            public string TestId;

            public float Timeout;

            public HostTestBehavior Host;

            internal void Execute()
            {
                if (this.Host._companionCaravanSmokeTarget == null)
                {
                    this.Host.RecordSkip(this.TestId, "no companion caravan fixture exists");
                    this.Host.RunNextStep();
                    return;
                }
                this.Host.StartRemoteObservation(this.TestId, new TestCommandPacket
                {
                    TestId = this.TestId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = this.Host._companionCaravanSmokeTarget.Token.ToString(),
                    Key = "client_caravan_finance_cached",
                    ExpectedInt = 1,
                    TimeoutSeconds = this.Timeout
                }, string.Format("checking client caravan finance cache syncId={0}", this.Host._companionCaravanSmokeTarget.Token));
            }
        }

        /// <summary>
        /// Sends a MutateAndPush probe instead of a plain observation, and expects the exact string
        /// snapshot-safe-delta-payable-once in reply.
        /// </summary>
        private sealed class CaravanFinancePayableProbeClosure
        {
            public string TestId;

            public HostTestBehavior Host;

            internal void Execute()
            {
                if (this.Host._companionCaravanSmokeTarget == null)
                {
                    this.Host.RecordSkip(this.TestId, "no companion caravan fixture exists");
                    this.Host.RunNextStep();
                    return;
                }
                // The timeout is fixed at 10 seconds, since this class has no Timeout field.
                this.Host.StartRemoteObservation(this.TestId, new TestCommandPacket
                {
                    TestId = this.TestId,
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = this.Host._companionCaravanSmokeTarget.Token.ToString(),
                    Key = "request_client_caravan_finance_snapshot_payable_probe",
                    ExpectedString = "snapshot-safe-delta-payable-once",
                    TimeoutSeconds = 10f
                }, string.Format("checking client caravan snapshot payout semantics syncId={0}", this.Host._companionCaravanSmokeTarget.Token));
            }
        }

        /// <summary>
        /// Has the client request destruction of the companion caravan mirror, then waits on the
        /// host for the caravan to disappear.
        /// </summary>
        private sealed class ClientCaravanDisbandClosure
        {
            public string TestId;

            public HostTestBehavior Host;

            internal void Execute()
            {
                // A null TestId falls back to a fixed name, so the skip and the observation always
                // carry an id.
                string name = this.TestId ?? "CompanionAssetDisband_ClientCaravanDisbandIntent";
                if (this.Host._companionCaravanSmokeTarget == null)
                {
                    this.Host.RecordSkip(name, "no companion caravan fixture exists");
                    this.Host.RunNextStep();
                    return;
                }
                string value = this.Host._companionCaravanSmokeTarget.Token.ToString();
                // The first packet is the client mutation, expected to answer requested within 10
                // seconds. The second is a host observation that client_caravan_present drops to 0
                // within 20 seconds.
                this.Host.StartClientMutationHostObservation(name, new TestCommandPacket
                {
                    TestId = name,
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = value,
                    Key = "destroy_client_caravan",
                    ExpectedString = "requested",
                    TimeoutSeconds = 10f
                }, new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = value,
                    Key = "client_caravan_present",
                    ExpectedInt = 0,
                    TimeoutSeconds = 20f
                }, "asking client to destroy caravan mirror syncId=" + value);
            }
        }

        /// <summary>
        /// Wraps a set of ids so that Contains2 can be used as a string predicate.
        /// </summary>
        private sealed class CarryOverDiagnosticState
        {
            public HashSet<string> Ids;

            /// <summary>
            /// Delegates to the set, so matching follows whatever comparer the set was built with;
            /// Ids must be assigned first.
            /// </summary>
            internal bool Contains2(string ca)
            {
                return Ids.Contains(ca);
            }
        }

        private sealed partial class CaravanStepState
        {
            public string Prefix;

            public HostTestBehavior Host;
        }
    }
}
