/*
 * Host-side test steps that build, observe and tear down player-clan assets in a campaign whose
 * world parties are synced to a client. The creation steps spawn a caravan or war party on the
 * host, push it through WorldPartySyncBehavior, and find its registry entry by comparing against a
 * snapshot of the IDs taken before creation. They store the result as a SmokeTarget on the owning
 * HostTestBehavior. The destroy steps read that same SmokeTarget, so a destroy step skips unless
 * its creation step ran first and succeeded. Steps that settle their own outcome call
 * Owner.RunNextStep on every path, while the observation steps call it themselves only when they
 * skip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        private sealed partial class AssetTargetHolder
        {
            /// <summary>
            /// Accepts a pair when both its leader hero ID and its home settlement ID match. An
            /// empty or null Target.HostName or Target.Scenario counts as matching anything, so
            /// with both empty every pair matches. Otherwise the pair still matches when the
            /// registry entry's DebugLabel equals a non-empty Target.Reason.
            /// </summary>
            internal bool Matches(global::Diagnostics.PartyPair<global::TestCommands.WorldPartyRegistry.RegistryEntry, MobileParty> pair)
            {
                // A missing party, leader or home settlement collapses to "", which never equals a
                // non-empty target value under ordinal comparison.
                string leaderId = pair.Party()?.LeaderHero?.StringId ?? "";
                string homeId = pair.Party()?.PartyComponent?.HomeSettlement?.StringId ?? "";
                bool leaderMatches = string.IsNullOrEmpty(Target.HostName) || string.Equals(leaderId, Target.HostName, StringComparison.Ordinal);
                bool homeMatches = string.IsNullOrEmpty(Target.Scenario) || string.Equals(homeId, Target.Scenario, StringComparison.Ordinal);
                if (leaderMatches && homeMatches)
                {
                    return true;
                }
                // Fallback match on the registry label, for parties whose leader or home no longer
                // line up with the target.
                if (!string.IsNullOrEmpty(Target.Reason) && string.Equals(pair.Entry().DebugLabel, Target.Reason, StringComparison.Ordinal))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Asks the client to confirm one key on the army siege fixture, with the expected value
        /// computed from the current target when Observe runs.
        /// </summary>
        private sealed class ArmyObservationStep
        {
            public HostTestBehavior Owner;
            public string TestId;
            public string Key;
            /// <summary>
            /// Builds the expected string from the army target, so a single step type can check
            /// different keys of the same fixture.
            /// </summary>
            public Func<HostTestBehavior.ArmySmokeTarget, string> ExpectedSelector;
            public float TimeoutSeconds;

            internal void Observe()
            {
                // A RecordId of 0 counts as no fixture. No observation is started, so this path
                // must advance the sequence itself.
                if (Owner._armySmokeTarget == null || Owner._armySmokeTarget.RecordId == 0ul)
                {
                    Owner.RecordSkip(TestId, "no companion army siege fixture exists");
                    Owner.RunNextStep();
                    return;
                }

                // On this path RunNextStep is not called here; the step hands off to
                // StartRemoteObservation with a Campaign-scoped Observe packet whose TargetId is
                // the decimal RecordId.
                Owner.StartRemoteObservation(
                TestId,
                new TestCommandPacket
                {
                    TestId = TestId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = Owner._armySmokeTarget.RecordId.ToString(),
                    Key = Key,
                    ExpectedString = ExpectedSelector.Invoke(Owner._armySmokeTarget),
                    TimeoutSeconds = TimeoutSeconds
                },
                string.Format("checking client companion war-party key={0} syncId={1}", Key, Owner._armySmokeTarget.RecordId));
            }
        }

        /// <summary>
        /// Drives a client-initiated disband of the war-party mirror tied to the companion asset
        /// fixture, then waits on a follow-up check.
        /// </summary>
        private sealed class ClientWarPartyDisbandClosure
        {
            public string TestId;
            public HostTestBehavior Owner;

            internal void Run()
            {
                // A null TestId falls back to a fixed name, so results are always recorded under
                // some ID.
                string testId = TestId ?? "CompanionAssetDisband_ClientDisbandIntent";
                if (Owner._companionAssetSmokeTarget == null)
                {
                    Owner.RecordSkip(testId, "no companion asset fixture exists");
                    Owner.RunNextStep();
                    return;
                }

                string syncId = Owner._companionAssetSmokeTarget.Token.ToString();
                // The first packet asks the client to mutate and push, and expects "requested"
                // within 10 seconds. The second packet expects client_warparty_present to read 0
                // within 20 seconds, giving the disband time to propagate.
                Owner.StartClientMutationHostObservation(
                testId,
                new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = syncId,
                    Key = "disband_client_warparty",
                    ExpectedString = "requested",
                    TimeoutSeconds = 10f
                },
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = syncId,
                    Key = "client_warparty_present",
                    ExpectedInt = 0,
                    TimeoutSeconds = 20f
                },
                "asking client to disband war-party mirror syncId=" + syncId);
            }
        }

        /// <summary>
        /// Pairs a pre-creation snapshot of caravan sync IDs with a leader name, for picking out a
        /// newly created caravan by its client-side leader metadata.
        /// </summary>
        private sealed class CaravanCreationContext
        {
            public System.Collections.Generic.HashSet<ulong> ExistingCaravanIds;
            public string ExpectedName;

            /// <summary>
            /// Treats only caravan entries whose SyncId was absent from the snapshot as new.
            /// ExistingCaravanIds must be assigned first, since calling Contains on null throws.
            /// </summary>
            internal bool IsNewCaravan(global::TestCommands.WorldPartyRegistry.RegistryEntry entry)
            {
                return entry.Kind == WorldPartyKind.Caravan && !ExistingCaravanIds.Contains(entry.SyncId);
            }

            /// <summary>
            /// Returns true only when the sync ID resolves to a registered caravan, that caravan
            /// has client caravan metadata, and the metadata's ClientLeader equals ExpectedName
            /// exactly.
            /// </summary>
            internal bool HasExpectedName(global::TestCommands.WorldPartyRegistry.RegistryEntry entry)
            {
                global::Authority.PartyLookup.CaravanAsset asset;
                return global::Authority.PartyLookup.TryGetClientCaravanMetadata(global::TestCommands.WorldPartyRegistry.FindRegisteredParty(entry.SyncId, WorldPartyKind.Caravan), out asset)
                       && string.Equals(asset.ClientLeader, ExpectedName, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Creates a player-clan caravan on the host and records it as the shared-clan caravan
        /// smoke target for later steps.
        /// </summary>
        private sealed class CompanionCaravanFixtureClosure
        {
            public string TestId;
            public HostTestBehavior Owner;

            internal void Run()
            {
                HostTestBehavior.CreatedCaravanMatcher matcher = new HostTestBehavior.CreatedCaravanMatcher();
                string testId = TestId + "_HostCreatesPlayerCaravan";
                global::Authority.ScopeKind? mode = ClanModeSyncBehavior.Instance?.CurrentMode;
                // A null mode, for example when ClanModeSyncBehavior has no instance, also differs
                // from both accepted values, so the step is skipped. Skips do not increment
                // _total.
                if (mode != global::Authority.ScopeKind.Value2 && mode != global::Authority.ScopeKind.Value1)
                {
                    Owner.RecordSkip(testId, "clan mode is " + (mode?.ToString() ?? "unknown") + ", not Shared or Separate");
                    Owner.RunNextStep();
                    return;
                }

                // Sorting towns by StringId makes the same town be chosen on every run over the
                // same settlement set.
                Settlement town = Settlement.All
                    .Where(settlement => settlement != null && settlement.IsTown)
                    .OrderBy(settlement => settlement.StringId ?? "")
                    .FirstOrDefault();
                // Prefers the culture's regular caravan templates and falls back to the elite list
                // only when the regular list yields nothing.
                PartyTemplateObject template = town?.Culture?.CaravanPartyTemplates?.FirstOrDefault()
                                          ?? town?.Culture?.EliteCaravanPartyTemplates?.FirstOrDefault();
                if (town == null || template == null || Hero.MainHero == null)
                {
                    // Every failure and pass increments _total just before it is recorded, keeping
                    // the count in step with recorded outcomes.
                    Owner._total++;
                    Owner.RecordFailure(testId,
                        new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "client_caravan_present", ExpectedInt = 1 },
                        "host-fixture",
                        "created",
                        "missing-context",
                        "town=" + (town?.StringId ?? "none") + " template=" + (template?.StringId ?? "none")
                        + " mainHero=" + (Hero.MainHero?.StringId ?? "none"));
                    Owner.RunNextStep();
                    return;
                }

                // Snapshots every caravan sync ID before creating anything, so the new caravan's
                // entry can be told apart from existing ones afterwards.
                matcher.ExistingCaravanIds = new System.Collections.Generic.HashSet<ulong>(
                    global::TestCommands.WorldPartyRegistry.Entries()
                        .Where(entry => entry.Kind == WorldPartyKind.Caravan)
                        .Select(entry => entry.SyncId));
                Hero leader = HostTestBehavior.CreateSharedClanHostCaravanLeaderForTest(town);
                if (leader == null)
                {
                    Owner._total++;
                    Owner.RecordFailure(testId,
                        new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "client_caravan_leader_name", ExpectedString = "BT E2E Host Caravaner" },
                        "host-fixture",
                        "created",
                        "leader-missing",
                        "could not create host caravan leader fixture");
                    Owner.RunNextStep();
                    return;
                }

                // Falls back to 15000 when no campaign or caravan model is available. For example,
                // a cost of 15000 takes 15000 gold from the main hero to the town, and the before
                // and after gold values are reported in the pass detail.
                int cost = Campaign.Current?.Models?.CaravanModel?.GetCaravanFormingCost(false, town.HasPort) ?? 15000;
                int goldBefore = Hero.MainHero.Gold;
                if (cost > 0)
                {
                    GiveGoldAction.ApplyForCharacterToSettlement(Hero.MainHero, town, cost, true);
                }
                int goldAfter = Hero.MainHero.Gold;

                // If the created caravan has no ActualClan, it is assigned to the player clan so
                // the party belongs to the player clan on the host.
                matcher.Caravan = CaravanPartyComponent.CreateCaravanParty(Hero.MainHero, town, template, false, leader, null, false);
                if (matcher.Caravan != null && matcher.Caravan.ActualClan == null && Clan.PlayerClan != null)
                {
                    matcher.Caravan.ActualClan = Clan.PlayerClan;
                }
                // The upsert and identity lookup run before the registry is searched, so any entry
                // registered for this party is visible to the search below.
                WorldPartySyncBehavior.Instance?.SendPartyUpsert(matcher.Caravan, "e2e-shared-host-player-caravan");
                WorldPartySyncBehavior.TryGetWorldPartyIdentity(matcher.Caravan, out matcher.SyncId, out WorldPartyKind kind);
                // Among caravans not in the snapshot, the highest SyncId is checked first. The
                // first entry matching either the reported SyncId or the party's StringId wins.
                global::TestCommands.WorldPartyRegistry.RegistryEntry entryFound = global::TestCommands.WorldPartyRegistry.Entries()
                    .Where(matcher.IsNewCaravan)
                    .OrderByDescending(entry => entry.SyncId)
                    .FirstOrDefault(matcher.IsCreatedCaravan);
                // A SyncId of 0 is treated as not found. The step also fails if the identity kind
                // is not Caravan or creation returned null.
                if (entryFound.SyncId == 0 || kind != WorldPartyKind.Caravan || matcher.Caravan == null)
                {
                    Owner._total++;
                    Owner.RecordFailure(testId,
                        new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "worldparty_owner_slot", ExpectedString = global::Authority.LayerKind.Value1.ToString() },
                        "host-fixture",
                        "created",
                        "missing-worldparty",
                        "syncId=" + matcher.SyncId + " kind=" + kind + " caravan=" + (matcher.Caravan?.StringId ?? "none"));
                    Owner.RunNextStep();
                    return;
                }

                // Token, HostName, Scenario and Reason are the same values
                // AssetTargetHolder.Matches compares: leader ID, home settlement ID and a debug
                // label. DestroyCaravanFixtureClosure later resolves the party through Token.
                Owner._sharedClanHostCaravanSmokeTarget = new HostTestBehavior.SmokeTarget
                {
                    Token = entryFound.SyncId,
                    HostName = leader.StringId,
                    Scenario = town.StringId,
                    Reason = "caravan:" + Hero.MainHero.StringId + ":" + town.StringId
                };
                Owner._total++;
                Owner.RecordPass(testId,
                    new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "worldparty_owner_slot", TargetId = entryFound.SyncId.ToString(), ExpectedString = global::Authority.LayerKind.Value1.ToString() },
                    "host-fixture",
                    "created",
                    "syncId=" + entryFound.SyncId + " party=" + matcher.Caravan.StringId + " leader=" + leader.StringId + " home=" + town.StringId
                    + " cost=" + cost + " gold=" + goldBefore + "->" + goldAfter);
                Owner.RunNextStep();
            }
        }

        /// <summary>
        /// Holds the state that the creation step's LINQ predicates need. ExistingCaravanIds must
        /// be filled before the search, and SyncId and Caravan must be set after the party is
        /// created.
        /// </summary>
        private sealed class CreatedCaravanMatcher
        {
            public System.Collections.Generic.HashSet<ulong> ExistingCaravanIds;
            public ulong SyncId;
            public TaleWorlds.CampaignSystem.Party.MobileParty Caravan;

            internal bool IsNewCaravan(global::TestCommands.WorldPartyRegistry.RegistryEntry entry)
            {
                return entry.Kind == WorldPartyKind.Caravan && !ExistingCaravanIds.Contains(entry.SyncId);
            }

            /// <summary>
            /// Matching on PartyId as well as SyncId still finds the entry when the identity lookup
            /// left SyncId unset or different.
            /// </summary>
            internal bool IsCreatedCaravan(global::TestCommands.WorldPartyRegistry.RegistryEntry entry)
            {
                return entry.SyncId == SyncId || string.Equals(entry.PartyId, Caravan?.StringId, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Accepts only lord characters. When the settlement has a culture, the character's culture
        /// StringId must also match it, and a character with no culture is rejected. With no
        /// settlement culture, any lord passes.
        /// </summary>
        private sealed class CaravanLeaderFilter
        {
            public TaleWorlds.CampaignSystem.Settlements.Settlement Settlement;

            internal bool Matches(TaleWorlds.CampaignSystem.CharacterObject character)
            {
                if (character.Occupation != TaleWorlds.CampaignSystem.Occupation.Lord)
                {
                    return false;
                }
                if (Settlement?.Culture != null)
                {
                    return character.Culture?.StringId == Settlement.Culture.StringId;
                }
                return true;
            }
        }

        /// <summary>
        /// Creates a player-clan war party led by a test hero at the first town, and records it as
        /// the shared-clan war-party smoke target.
        /// </summary>
        private sealed class CreatePlayerWarPartyStep
        {
            public string TestId;
            public HostTestBehavior Owner;

            internal void Run()
            {
                HostTestBehavior.CreatedWarPartyMatcher matcher = new HostTestBehavior.CreatedWarPartyMatcher();
                string testId = TestId + "_HostCreatesPlayerWarParty";
                global::Authority.ScopeKind? mode = ClanModeSyncBehavior.Instance?.CurrentMode;
                if (mode != global::Authority.ScopeKind.Value2 && mode != global::Authority.ScopeKind.Value1)
                {
                    Owner.RecordSkip(testId, "clan mode is " + (mode?.ToString() ?? "unknown") + ", not Shared or Separate");
                    Owner.RunNextStep();
                    return;
                }

                // Uses the same ordered town choice as the caravan fixture, so both fixtures share
                // a home town when run together.
                Settlement town = Settlement.All
                    .Where(settlement => settlement != null && settlement.IsTown)
                    .OrderBy(settlement => settlement.StringId ?? "")
                    .FirstOrDefault();
                if (town == null || Hero.MainHero == null)
                {
                    Owner._total++;
                    Owner.RecordFailure(testId,
                        new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "client_warparty_present", ExpectedInt = 1 },
                        "host-fixture",
                        "created",
                        "missing-context",
                        "town=" + (town?.StringId ?? "none") + " mainHero=" + (Hero.MainHero?.StringId ?? "none"));
                    Owner.RunNextStep();
                    return;
                }

                // Snapshots the existing war-party sync IDs before creation, so the new entry can
                // be separated from parties that were already registered.
                matcher.ExistingWarPartyIds = new System.Collections.Generic.HashSet<ulong>(
                    global::TestCommands.WorldPartyRegistry.Entries()
                        .Where(entry => entry.Kind == WorldPartyKind.WarParty)
                        .Select(entry => entry.SyncId));
                Hero leader = HostTestBehavior.CreateSharedClanHostWarPartyLeaderForTest(town);
                if (leader == null)
                {
                    Owner._total++;
                    Owner.RecordFailure(testId,
                        new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "client_warparty_leader_name", ExpectedString = "BT E2E Host War Leader" },
                        "host-fixture",
                        "created",
                        "leader-missing",
                        "could not create host war-party leader fixture");
                    Owner.RunNextStep();
                    return;
                }

                // Tops the leader up to the party gold lower threshold, or 5000 without a model,
                // using the main hero's gold. For example, a leader holding 1200 against a 5000
                // reserve receives 3800, and a leader at or above the reserve receives nothing.
                int reserve = Campaign.Current?.Models?.ClanFinanceModel?.PartyGoldLowerThreshold ?? 5000;
                int hostGoldBefore = Hero.MainHero.Gold;
                int leaderGoldBefore = leader.Gold;
                if (leader.Gold < reserve)
                {
                    GiveGoldAction.ApplyBetweenCharacters(Hero.MainHero, leader, reserve - leader.Gold, true);
                }
                int hostGoldAfter = Hero.MainHero.Gold;
                int leaderGoldAfter = leader.Gold;

                // Spawns the lord party at the town gate with the town as its home settlement.
                // Unlike the caravan path, ActualClan is then set to the player clan whenever the
                // party and player clan exist, not only when it was empty.
                matcher.WarParty = LordPartyComponent.CreateLordParty(leader.CharacterObject.StringId, leader, town.GatePosition, 0f, town, leader);
                if (matcher.WarParty != null && Clan.PlayerClan != null)
                {
                    matcher.WarParty.ActualClan = Clan.PlayerClan;
                }
                WorldPartySyncBehavior.Instance?.SendPartyUpsert(matcher.WarParty, "e2e-shared-host-player-warparty");
                WorldPartySyncBehavior.TryGetWorldPartyIdentity(matcher.WarParty, out matcher.SyncId, out WorldPartyKind kind);
                // Searches in the same order as the caravan path: new war-party entries only,
                // highest SyncId first, matched by SyncId or party StringId.
                global::TestCommands.WorldPartyRegistry.RegistryEntry entryFound = global::TestCommands.WorldPartyRegistry.Entries()
                    .Where(matcher.IsNewWarParty)
                    .OrderByDescending(entry => entry.SyncId)
                    .FirstOrDefault(matcher.IsCreatedWarParty);
                if (entryFound.SyncId == 0 || kind != WorldPartyKind.WarParty || matcher.WarParty == null)
                {
                    Owner._total++;
                    Owner.RecordFailure(testId,
                        new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "worldparty_owner_slot", ExpectedString = global::Authority.LayerKind.Value1.ToString() },
                        "host-fixture",
                        "created",
                        "missing-worldparty",
                        "syncId=" + matcher.SyncId + " kind=" + kind + " party=" + (matcher.WarParty?.StringId ?? "none"));
                    Owner.RunNextStep();
                    return;
                }

                // Scenario is left unset. A null Scenario is treated by AssetTargetHolder.Matches
                // as matching any home settlement.
                Owner._sharedClanHostWarPartySmokeTarget = new HostTestBehavior.SmokeTarget
                {
                    Token = entryFound.SyncId,
                    HostName = leader.StringId,
                    Reason = "warparty:" + leader.StringId + ":" + Hero.MainHero.StringId
                };
                Owner._total++;
                Owner.RecordPass(testId,
                    new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "worldparty_owner_slot", TargetId = entryFound.SyncId.ToString(), ExpectedString = global::Authority.LayerKind.Value1.ToString() },
                    "host-fixture",
                    "created",
                    "syncId=" + entryFound.SyncId + " party=" + matcher.WarParty.StringId + " leader=" + leader.StringId
                    + " reserve=" + reserve + " hostGold=" + hostGoldBefore + "->" + hostGoldAfter + " leaderGold=" + leaderGoldBefore + "->" + leaderGoldAfter);
                Owner.RunNextStep();
            }
        }

        /// <summary>
        /// War-party counterpart of CreatedCaravanMatcher, with the same order rule: fill
        /// ExistingWarPartyIds before the search, and set SyncId and WarParty after creation.
        /// </summary>
        private sealed class CreatedWarPartyMatcher
        {
            public System.Collections.Generic.HashSet<ulong> ExistingWarPartyIds;
            public ulong SyncId;
            public TaleWorlds.CampaignSystem.Party.MobileParty WarParty;

            internal bool IsNewWarParty(global::TestCommands.WorldPartyRegistry.RegistryEntry entry)
            {
                return entry.Kind == WorldPartyKind.WarParty && !ExistingWarPartyIds.Contains(entry.SyncId);
            }

            internal bool IsCreatedWarParty(global::TestCommands.WorldPartyRegistry.RegistryEntry entry)
            {
                return entry.SyncId == SyncId || string.Equals(entry.PartyId, WarParty?.StringId, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Applies the same rule as CaravanLeaderFilter: lords only, restricted to the settlement's
        /// culture when the settlement has one.
        /// </summary>
        private sealed class WarPartyLeaderFilter
        {
            public TaleWorlds.CampaignSystem.Settlements.Settlement Settlement;

            internal bool Matches(TaleWorlds.CampaignSystem.CharacterObject character)
            {
                if (character.Occupation != TaleWorlds.CampaignSystem.Occupation.Lord)
                {
                    return false;
                }
                if (Settlement?.Culture != null)
                {
                    return character.Culture?.StringId == Settlement.Culture.StringId;
                }
                return true;
            }
        }

        private sealed class HeroNameBuildClosure
        {
            public string HeroName;

            /// <summary>
            /// Matches an exact name or the name followed by a space and a suffix. "BT E2E Host
            /// Caravaner 2" matches HeroName "BT E2E Host Caravaner", but "BT E2E Host CaravanerX"
            /// does not. A hero with no name compares as "".
            /// </summary>
            internal bool Matches(TaleWorlds.CampaignSystem.Hero hero)
            {
                string name = hero.Name?.ToString() ?? "";
                return string.Equals(name, HeroName, StringComparison.Ordinal)
                       || name.StartsWith(HeroName + " ", StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Destroys the shared-clan host caravan fixture and records the destruction as a host-side
        /// outcome.
        /// </summary>
        private sealed class DestroyCaravanFixtureClosure
        {
            public HostTestBehavior Owner;
            public string TestId;

            internal void Run()
            {
                string testId = TestId + "_HostDestroysPlayerCaravan";
                if (Owner._sharedClanHostCaravanSmokeTarget == null)
                {
                    Owner.RecordSkip(testId, "no shared-clan host caravan fixture exists");
                    Owner.RunNextStep();
                    return;
                }

                HostTestBehavior.SmokeTarget target = Owner._sharedClanHostCaravanSmokeTarget;
                // Resolves the fixture again through the registry by Token. A party that is gone
                // or inactive is counted as a failure, not a skip, because the fixture had been
                // created.
                TaleWorlds.CampaignSystem.Party.MobileParty party = global::TestCommands.WorldPartyRegistry.FindRegisteredParty(target.Token, WorldPartyKind.Caravan);
                if (party == null || !party.IsActive)
                {
                    Owner._total++;
                    Owner.RecordFailure(testId,
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "client_caravan_present",
                            TargetId = target.Token.ToString(),
                            ExpectedInt = 0
                        },
                        "host-fixture",
                        "destroyed",
                        "missing",
                        "host caravan fixture syncId=" + target.Token + " already missing");
                    Owner.RunNextStep();
                    return;
                }

                // The destroying party is passed as null. The pass is recorded right after the
                // call, with a packet describing the expected client state of 0 present caravans.
                DestroyPartyAction.Apply(null, party);
                Owner._total++;
                Owner.RecordPass(testId,
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "client_caravan_present",
                        TargetId = target.Token.ToString(),
                        ExpectedInt = 0
                    },
                    "host-fixture",
                    "destroyed",
                    "syncId=" + target.Token + " party=" + party.StringId);
                Owner.RunNextStep();
            }
        }

        /// <summary>
        /// War-party counterpart of DestroyCaravanFixtureClosure. It skips without a stored target,
        /// fails when the registered party is missing or inactive, and otherwise destroys it.
        /// </summary>
        private sealed class DestroyPlayerWarPartyStep
        {
            public HostTestBehavior Owner;
            public string TestId;

            internal void Run()
            {
                string testId = TestId + "_HostDestroysPlayerWarParty";
                if (Owner._sharedClanHostWarPartySmokeTarget == null)
                {
                    Owner.RecordSkip(testId, "no shared-clan host war-party fixture exists");
                    Owner.RunNextStep();
                    return;
                }

                HostTestBehavior.SmokeTarget target = Owner._sharedClanHostWarPartySmokeTarget;
                // Looks up the party under the WarParty kind, so only a war-party registration for
                // this Token resolves.
                TaleWorlds.CampaignSystem.Party.MobileParty party = global::TestCommands.WorldPartyRegistry.FindRegisteredParty(target.Token, WorldPartyKind.WarParty);
                if (party == null || !party.IsActive)
                {
                    Owner._total++;
                    Owner.RecordFailure(testId,
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "client_warparty_present",
                            TargetId = target.Token.ToString(),
                            ExpectedInt = 0
                        },
                        "host-fixture",
                        "destroyed",
                        "missing",
                        "host war-party fixture syncId=" + target.Token + " already missing");
                    Owner.RunNextStep();
                    return;
                }

                // The pass packet states the expected client result, client_warparty_present equal
                // to 0, for the destroyed fixture's sync ID.
                DestroyPartyAction.Apply(null, party);
                Owner._total++;
                Owner.RecordPass(testId,
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "client_warparty_present",
                        TargetId = target.Token.ToString(),
                        ExpectedInt = 0
                    },
                    "host-fixture",
                    "destroyed",
                    "syncId=" + target.Token + " party=" + party.StringId);
                Owner.RunNextStep();
            }
        }

        private sealed partial class CompanionCleanupStep
        {
            /// <summary>
            /// Host is the owning HostTestBehavior for this cleanup step, and TestId names its
            /// results.
            /// </summary>
            public HostTestBehavior Host;
            public string TestId;
        }
    }
}
