/*
 * Host-side steps for scripted campaign tests covering sieges and mirrored ("ghost") hero data.
 * Each step reads the shared `Behavior._cachedSiegeSmokeTarget` or the main hero/party. If its
 * fixture is absent, it records a skip and calls `RunNextStep`. Otherwise it changes native
 * campaign state and then either records a result directly or starts a host or remote observation
 * packet. The attacker steps assume a fixed order: start the assault, observe it, force a winner,
 * check the owner, watch the merged wait modes clear, then clean up and null the cached target.
 * The defender-repair steps likewise pass the member lord's party and hero ids to later steps
 * through `DefenderName` and `Notes` on the cached target.
 */
using System;
using System.Linq;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        private sealed partial class HostAttackerSiegeScenario
        {
            /// <summary>
            /// Starts a native wall assault with the main party and passes only if a map event is
            /// found with type Siege, not yet finalized, flagged as a siege assault and tied to
            /// this same settlement.
            /// </summary>
            internal void VerifyLiveAssaultStarted()
            {
                string testId = Prefix + "_HostActiveAssault_MapEvent";
                var target = Behavior._cachedSiegeSmokeTarget;
                Settlement settlement;
                MobileParty party;
                // Skipping still advances the runner, so one missing fixture does not stall the
                // rest of the sequence.
                if (target == null || !TryResolveSiegeStateSmokeTarget(target, out settlement, out party))
                {
                    Behavior.RecordSkip(testId, "no merged siege fixture");
                    Behavior.RunNextStep();
                    return;
                }

                // The total is raised only once the check really runs, so skipped tests are not
                // counted.
                Behavior._total++;
                // The packet is never sent; it only describes the check to
                // `RecordPass`/`RecordFailure`, with the expected type written as the enum's name.
                var packet = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "player_map_event_type",
                    ExpectedString = MapEvent.BattleTypes.Siege.ToString()
                };

                try
                {
                    StartBattleAction.ApplyStartAssaultAgainstWalls(MobileParty.MainParty, settlement);
                    // Looks for the event in three places in turn: the player map event, then the
                    // main party's, then the settlement party's. The first non-null one wins.
                    var mapEvent = MapEvent.PlayerMapEvent ?? MobileParty.MainParty?.MapEvent ?? settlement.Party?.MapEvent;
                    // With no event the type becomes an empty string, so the comparison below
                    // fails instead of throwing.
                    var actualType = mapEvent?.EventType.ToString() ?? "";
                    var actualActiveAssault = mapEvent != null
                        && !mapEvent.IsFinalized
                        && mapEvent.IsSiegeAssault
                        && string.Equals(mapEvent.MapEventSettlement?.StringId ?? "", settlement.StringId, StringComparison.Ordinal);
                    // Both the type and the active-assault flag must hold. For example, type
                    // "Siege" with activeAssault=False is still recorded as a failure, and the
                    // actual text shows which part missed.
                    if (string.Equals(actualType, packet.ExpectedString, StringComparison.Ordinal) && actualActiveAssault)
                        Behavior.RecordPass(testId, packet, "host-live-assault", packet.ExpectedString, actualType + ";activeAssault=True");
                    else
                        Behavior.RecordFailure(testId, packet, "host-live-assault", packet.ExpectedString + ";activeAssault=True",
                            actualType + ";activeAssault=" + actualActiveAssault, "native assault did not create expected active siege assault map event");
                }
                catch (Exception e) { Behavior.RecordFailure(testId, packet, "host-live-assault", packet.ExpectedString, "", e.GetBaseException().Message); }
                // The catch does not return, so the runner advances after a pass, a failure or an
                // exception alike.
                Behavior.RunNextStep();
            }
            /// <summary>
            /// Asks the host observer to see `active_siege_assault` equal to 1 on the settlement
            /// within 8 seconds. On this path the method does not call `RunNextStep` itself.
            /// </summary>
            internal void StartAssaultObservation()
            {
                string testId = Prefix + "_HostSettlement_AssaultActive";
                var target = Behavior._cachedSiegeSmokeTarget;
                if (target == null) { Behavior.RecordSkip(testId, "no active assault fixture"); Behavior.RunNextStep(); return; }
                Behavior._total++;
                Behavior.StartHostObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = target.SettlementId,
                    Key = "active_siege_assault",
                    ExpectedInt = 1,
                    TimeoutSeconds = 8f
                });
            }
            /// <summary>
            /// Forces the live assault to end with `BattleSide` as winner, closes the player
            /// encounter and pushes settlement and siege state to clients. Once the calls complete
            /// without an exception the pass is recorded; it does not read `active_siege_assault`
            /// back.
            /// </summary>
            internal void ForceFinalizeAssault()
            {
                string testId = Prefix + "_" + PhaseName + "_Finalized";
                var target = Behavior._cachedSiegeSmokeTarget;
                // A target whose settlement can no longer be found is treated as no fixture and
                // skipped, not failed.
                if (target == null || Settlement.Find(target.SettlementId) == null)
                {
                    Behavior.RecordSkip(testId, "no active assault fixture");
                    Behavior.RunNextStep();
                    return;
                }

                var settlement = Settlement.Find(target.SettlementId);
                // Uses the same three-place lookup as `VerifyLiveAssaultStarted`, so it finds the
                // event that step created.
                var mapEvent = MapEvent.PlayerMapEvent ?? MobileParty.MainParty?.MapEvent ?? settlement?.Party?.MapEvent;
                Behavior._total++;
                var packet = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = target.SettlementId,
                    Key = "active_siege_assault",
                    ExpectedInt = 0
                };
                // A missing or already finalized event is counted as a failure, since the total
                // was already raised. The actual value reads "none" or "already-finalized" to tell
                // the two cases apart.
                if (settlement == null || mapEvent == null || mapEvent.IsFinalized)
                {
                    Behavior.RecordFailure(testId, packet, "host-live-assault", "active assault to finalize",
                        mapEvent == null ? "none" : "already-finalized", "active assault map event missing before forced result");
                    Behavior.RunNextStep();
                    return;
                }

                try
                {
                    // The winner is set before `FinalizeEvent` runs, so finalization resolves with
                    // the forced side.
                    mapEvent.SetOverrideWinner(BattleSide);
                    mapEvent.FinalizeEvent();
                    // Any exception from finishing the player encounter is swallowed, so the
                    // broadcast and sync below still run.
                    try { PlayerEncounter.Finish(false); } catch { }
                    // The settlement broadcast and full siege sync come after finalization, so
                    // clients receive the post-battle owner and siege state that later remote
                    // checks read.
                    BroadcastSettlement(settlement);
                    SiegeSyncBehavior.Instance?.SendFullSync();
                    // The detail records the resulting winning side and owner clan, to help read a
                    // later owner check.
                    var detail = "winner=" + mapEvent.WinningSide + ";owner=" + (settlement.OwnerClan?.StringId ?? "none");
                    Behavior.RecordPass(testId, packet, "host-live-assault", "finalized " + BattleSide + " win", detail);
                }
                catch (Exception e) { Behavior.RecordFailure(testId, packet, "host-live-assault", "finalized " + BattleSide + " win", "", e.GetBaseException().Message); }
                Behavior.RunNextStep();
            }
            /// <summary>
            /// `target.Label` is compared as the owner clan id from before the assault. The test id
            /// and the pass rule flip with `AttackerWins`: the attacker case needs the owner
            /// changed, the defender case needs it kept.
            /// </summary>
            internal void VerifySettlementOwner()
            {
                string testId = AttackerWins ? Prefix + "_SettlementOwner_Changed" : Prefix + "_SettlementOwner_Unchanged";
                var target = Behavior._cachedSiegeSmokeTarget;
                var settlement = target == null ? null : Settlement.Find(target.SettlementId);
                if (target == null || settlement == null) { Behavior.RecordSkip(testId, "no live assault fixture after finalization"); Behavior.RunNextStep(); return; }
                Behavior._total++;
                var packet = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = settlement.StringId,
                    Key = "owner_clan_id",
                    ExpectedString = AttackerWins ? "changed" : target.Label
                };
                var actualOwner = settlement.OwnerClan?.StringId ?? "";
                // For example, Label "clan_a" with owner "clan_b" gives changed=true, so the
                // attacker case passes and the defender case fails. An empty Label always gives
                // changed=false, which fails the attacker case.
                var changed = !string.IsNullOrEmpty(target.Label) && !string.Equals(actualOwner, target.Label, StringComparison.Ordinal);
                if (AttackerWins ? changed : !changed)
                    Behavior.RecordPass(testId, packet, "host-live-assault", AttackerWins ? "not " + target.Label : target.Label, actualOwner);
                else
                    Behavior.RecordFailure(testId, packet, "host-live-assault", AttackerWins ? "not " + target.Label : target.Label, actualOwner,
                        AttackerWins ? "attacker victory did not change settlement owner" : "defender victory unexpectedly changed settlement owner");
                Behavior.RunNextStep();
            }
            /// <summary>
            /// Asks the client to report `merged_siege_waiting_mode` as an empty string within 20
            /// seconds, meaning the merged attacker wait has cleared there. The total is not raised
            /// in this method.
            /// </summary>
            internal void WatchClientAttackerWait()
            {
                string testId = Prefix + "_ClientMergedAttacker_WaitClears";
                var target = Behavior._cachedSiegeSmokeTarget;
                if (target == null) { Behavior.RecordSkip(testId, "no live assault fixture after finalization"); Behavior.RunNextStep(); return; }
                Behavior.StartRemoteObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = target.SettlementId,
                    Key = "merged_siege_waiting_mode",
                    ExpectedString = "",
                    TimeoutSeconds = 20f
                }, "watching client merged attacker wait clear at " + target.SettlementId);
            }
            /// <summary>
            /// Host-side counterpart to the client check: the host's merged siege active mode must
            /// read empty within 10 seconds.
            /// </summary>
            internal void WatchHostMergedAttacker()
            {
                string testId = Prefix + "_HostMergedAttacker_Clears";
                var target = Behavior._cachedSiegeSmokeTarget;
                if (target == null) { Behavior.RecordSkip(testId, "no live assault fixture after wait clear"); Behavior.RunNextStep(); return; }
                Behavior._total++;
                Behavior.StartHostObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = target.SettlementId,
                    Key = "host_merged_siege_active_mode",
                    ExpectedString = "",
                    TimeoutSeconds = 10f
                });
            }
            /// <summary>
            /// Ends the siege, unfreezes the resolved party's AI and drops the cached target. It
            /// then runs a host-local check that the main party has no map event. The result of
            /// `TryResolveSiegeStateSmokeTarget` is ignored, so `resolvedParty` may be null and is
            /// passed to `ForceEndSiegeForTest` as is.
            /// </summary>
            internal void CleanupSiegeFixture()
            {
                string testId = Prefix + "_Cleanup";
                var target = Behavior._cachedSiegeSmokeTarget;
                if (target == null || Settlement.Find(target.SettlementId) == null)
                {
                    Behavior.RecordSkip(testId, "no live assault fixture to clean up");
                    Behavior.RunNextStep();
                    return;
                }

                var liveSettlement = Settlement.Find(target.SettlementId);
                Settlement resolvedSettlement;
                MobileParty resolvedParty;
                TryResolveSiegeStateSmokeTarget(target, out resolvedSettlement, out resolvedParty);
                if (liveSettlement != null)
                    ForceEndSiegeForTest(liveSettlement, resolvedParty, testId);
                if (resolvedParty != null)
                    UnfreezePartyAiForE2E(resolvedParty, testId);
                // The cache is cleared before the final check. Any later step that reads
                // `_cachedSiegeSmokeTarget` therefore takes its skip path.
                Behavior._cachedSiegeSmokeTarget = null;
                Behavior.RunHostLocal(testId, new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "main_party_map_event",
                    ExpectedInt = 0
                }, "host-cleanup");
            }
        }

        /// <summary>
        /// Wraps a target so `IsTargetParty` can be used as a party predicate. `Target` must be
        /// assigned before the predicate is called, because it is dereferenced without a check.
        /// </summary>
        private sealed class SiegeFinalizeContext
        {
            public HostTestBehavior.SiegeSmokeTarget Target;
            public SiegeFinalizeContext()
            {
            }
            /// <summary>
            /// Matches by ordinal string equality of the party `StringId` against
            /// `InterruptPartyId`.
            /// </summary>
            internal bool IsTargetParty(MobileParty ca) { return ca.StringId == Target.InterruptPartyId; }
        }
        /// <summary>
        /// Same shape as `SiegeFinalizeContext`. `TargetCopy` must be set before
        /// `IsSameTargetParty` is used.
        /// </summary>
        private sealed class SiegeCleanupContext
        {
            public HostTestBehavior.SiegeSmokeTarget TargetCopy;
            public SiegeCleanupContext()
            {
            }
            internal bool IsSameTargetParty(MobileParty ca) { return ca.StringId == TargetCopy.InterruptPartyId; }
        }
        /// <summary>
        /// Each step changes one value on the host main hero or main party to a known number. It
        /// then asks the client to see the same value on its ghost party within 12 seconds.
        /// </summary>
        private sealed class GhostHeroSteps
        {
            /// <summary>
            /// Both fields must be assigned before any step runs; every step builds its test id
            /// from `TestPrefix` and reports through `Behavior`.
            /// </summary>
            public string TestPrefix;
            public HostTestBehavior Behavior;

            public GhostHeroSteps()
            {
            }
            internal void StartGhostSkillObservation()
            {
                var testId = TestPrefix + "_GhostHeroSkill_HostToClient";
                var hero = Hero.MainHero;
                if (hero == null)
                {
                    Behavior.RecordSkip(testId, "main hero not loaded");
                    Behavior.RunNextStep();
                    return;
                }

                // Steward is set to the fixed value 123, the same number the client observation
                // expects.
                hero.SetSkillValue(DefaultSkills.Steward, 123);
                Behavior.StartRemoteObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_leader_skill",
                    AuxValue = DefaultSkills.Steward.StringId,
                    ExpectedInt = 123,
                    TimeoutSeconds = 12f
                }, "watching client ghost hero Steward skill");
            }
            internal void StartGhostAttributeObservation()
            {
                var testId = TestPrefix + "_GhostHeroAttribute_HostToClient";
                var hero = Hero.MainHero;
                // Uses the first attribute in the catalog; an empty catalog yields null and the
                // step skips.
                var attribute = TaleWorlds.CampaignSystem.Extensions.Attributes.All.FirstOrDefault();
                if (hero == null || attribute == null)
                {
                    Behavior.RecordSkip(testId, "main hero or attribute catalog not loaded");
                    Behavior.RunNextStep();
                    return;
                }

                // The new value always differs from the current one and is at least 7. For
                // example, current 5 gives max(6, 7) = 7, and current 9 gives 10.
                var value = Math.Max(hero.GetAttributeValue(attribute) + 1, 7);
                // The setter is found by reflection as a non-public instance method. If that
                // lookup returns null, the step records a skip rather than a failure.
                var method = typeof(Hero).GetMethod("SetAttributeValueInternal",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (method == null)
                {
                    Behavior.RecordSkip(testId, "Hero.SetAttributeValueInternal not found");
                    Behavior.RunNextStep();
                    return;
                }

                // Arguments are passed in the order (attribute, value), with the int boxed by the
                // object array.
                method.Invoke(hero, new object[] { attribute, value });
                Behavior.StartRemoteObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_attribute_value",
                    AuxValue = attribute.StringId,
                    ExpectedInt = value,
                    TimeoutSeconds = 12f
                }, "watching client ghost hero attribute " + attribute.StringId);
            }
            internal void StartGhostPerkObservation()
            {
                var testId = TestPrefix + "_GhostHeroPerk_HostToClient";
                // The filter's hero is the main hero, and the same reference is checked for null
                // below.
                var filter = new InactivePerkFilter { Hero = Hero.MainHero };
                var hero = filter.Hero;
                // Picks the first perk in the global list that the hero does not already have
                // active, so adding it is a real change.
                var perk = PerkObject.All.FirstOrDefault(filter.IsInactivePerk);
                if (hero == null || hero.HeroDeveloper == null || perk == null)
                {
                    Behavior.RecordSkip(testId, "main hero developer missing or no inactive perk found");
                    Behavior.RunNextStep();
                    return;
                }

                // Adds the perk through the hero developer; the client is then expected to report
                // it as active (1).
                hero.HeroDeveloper.AddPerk(perk);
                Behavior.StartRemoteObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_perk_active",
                    AuxValue = perk.StringId,
                    ExpectedInt = 1,
                    TimeoutSeconds = 12f
                }, "watching client ghost hero perk " + perk.StringId);
            }
            internal void StartGhostTroopCountObservation()
            {
                var testId = TestPrefix + "_GhostTroopCount_HostToClient";
                // Looks up one fixed troop id; if the object manager does not return it, the step
                // skips.
                var troop = MBObjectManager.Instance.GetObject<CharacterObject>("battanian_fian_champion");
                var party = MobileParty.MainParty;
                if (troop == null || party == null)
                {
                    Behavior.RecordSkip(testId, "troop battanian_fian_champion or main party not loaded");
                    Behavior.RunNextStep();
                    return;
                }

                var original = party.MemberRoster.GetTroopCount(troop);
                // Adds the difference so the count ends at exactly 17. For example, 5 held adds
                // 12, and 20 held adds -3.
                party.MemberRoster.AddToCounts(troop, 17 - original, false, 0, 0, true, -1);
                Behavior.StartRemoteObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_troop_count",
                    AuxValue = troop.StringId,
                    ExpectedInt = 17,
                    TimeoutSeconds = 12f
                }, "watching client ghost troop composition");
            }
        }

        private sealed class InactivePerkFilter
        {
            public Hero Hero;

            public InactivePerkFilter()
            {
            }
            /// <summary>
            /// `GetPerkValue` returning false or null (no hero) both count as inactive. With no
            /// hero, every non-null perk matches, but the caller then skips on the null hero.
            /// </summary>
            internal bool IsInactivePerk(PerkObject ca) { return ca != null && Hero?.GetPerkValue(ca) != true; }
        }

        private sealed partial class MergedDefenderRepairSteps
        {
            /// <summary>
            /// Must be set before any step runs; every step reads the cached target and reports
            /// through `Behavior`.
            /// </summary>
            public string TestPrefix;
            public HostTestBehavior Behavior;

            public MergedDefenderRepairSteps()
            {
            }
            /// <summary>
            /// Builds a siege the host defends against two AI lords, one leading a Besieger army
            /// and one attached to it. It parks both at the gate with their AI frozen, enters siege
            /// defense on the host and syncs everything to clients. On success it asks the client
            /// to see the siege as active within 20 seconds.
            /// </summary>
            internal void StartTwoLordSiegeHost()
            {
                string testId = TestPrefix + "_HostTwoLordSiege_ClientMirrorStart";
                var target = Behavior.GetSiegeStateSmokeTarget("");
                // Needs both a target and a resolved settlement and leader party; otherwise it
                // skips.
                if (target == null || !TryResolveSiegeStateSmokeTarget(target, out Settlement settlement, out MobileParty leader))
                {
                    Behavior.RecordSkip(testId, "no clean fortification and AI lord party fixture found");
                    Behavior.RunNextStep();
                    return;
                }

                // The second lord must be a clean army candidate for this leader; the helper's
                // skip reason is recorded as given.
                if (!TryFindCleanLordArmyMemberForSiege(leader, out MobileParty member, out string skipReason))
                {
                    Behavior.RecordSkip(testId, skipReason);
                    Behavior.RunNextStep();
                    return;
                }

                try
                {
                    // The hostile fixture is ensured before the parties are moved. Any exception
                    // from here on becomes a recorded failure and advances the runner.
                    EnsureHostileSiegeFixture(settlement, leader, testId);
                    // Both parties are placed on the gate position and set to hold, so they stay
                    // in place for the siege start.
                    leader.Position = settlement.GatePosition;
                    member.Position = settlement.GatePosition;
                    leader.SetMoveModeHold();
                    member.SetMoveModeHold();
                    FreezePartyAiForE2E(leader, testId);
                    FreezePartyAiForE2E(member, testId);
                    // Each AI setting has its own try, so one failing call does not stop the
                    // others or fail the step.
                    try { leader.Ai.SetDoNotMakeNewDecisions(true); } catch { }
                    try { member.Ai.SetDoNotMakeNewDecisions(true); } catch { }
                    try { leader.Ai.SetDoNotAttackMainParty(9999); } catch { }
                    try { member.Ai.SetDoNotAttackMainParty(9999); } catch { }
                    // The army is built from the leader's kingdom, so a leader whose map faction
                    // is not a `Kingdom` aborts the setup.
                    var faction = leader.MapFaction as Kingdom;
                    if (faction == null)
                        throw new InvalidOperationException("leader '" + leader.StringId + "' has no kingdom faction");

                    // A leader that sits in someone else's army is detached first, so the next
                    // line either reuses an army it leads or creates a new one.
                    if (leader.Army != null && !ReferenceEquals(leader.Army.LeaderParty, leader))
                        ArmySyncBehavior.DetachPartyFromArmyIfPresent(leader, "e2e siege missing lord leader reset");

                    // Reuses the leader's army if present; otherwise creates a Besieger army with
                    // the leader at its head.
                    var army = leader.Army ?? new Army(faction, leader, Army.ArmyTypes.Besieger);
                    if (!ReferenceEquals(army.LeaderParty, leader))
                        throw new InvalidOperationException("leader '" + leader.StringId + "' is not the leader of its army '" +
                            (army.LeaderParty?.StringId ?? "none") + "'");

                    // The army type is forced to Besieger even on a reused army, and its periodic
                    // ticks are turned off before the member is attached.
                    army.ArmyType = Army.ArmyTypes.Besieger;
                    ArmySyncBehavior.DisableArmyPeriodicTicks(army);
                    // Attaches the member only when it is not already in this army and attached to
                    // the leader, so repeat runs don't add it twice.
                    if (!ReferenceEquals(member.Army, army) || !ReferenceEquals(member.AttachedTo, leader))
                        ArmySyncBehavior.AddPartyToArmyForDebug(army, member, true, "e2e siege missing lord repair");

                    // All three links must hold afterwards: the member's army, the member's
                    // attachment and the leader's attached list. The message reports each observed
                    // value.
                    if (!ReferenceEquals(member.Army, army) || !ReferenceEquals(member.AttachedTo, leader) ||
                        !leader.AttachedParties.Contains(member))
                        throw new InvalidOperationException("member '" + member.StringId + "' failed to attach to leader '" + leader.StringId +
                            "' army=" + member.Army?.LeaderParty?.StringId + " attached=" + member.AttachedTo?.StringId + " " +
                            "leaderAttached=" + leader.AttachedParties.Count);

                    // A siege is started with the leader as besieger only if the settlement has
                    // none yet.
                    if (settlement.SiegeEvent == null)
                        Campaign.Current.SiegeEventManager.StartSiegeEvent(settlement, leader);
                    // The failure reason from entering host siege defense is thrown, so the catch
                    // below records it.
                    if (!TryEnterHostSiegeDefenseForTest(settlement, testId, out string failureReason))
                        throw new InvalidOperationException(failureReason);
                    // Later steps read the member's party id from `DefenderName` and its hero id
                    // from `Notes`, and skip when `DefenderName` is empty.
                    target.DefenderName = member.StringId;
                    target.Notes = member.LeaderHero?.StringId ?? "";
                    // Lord parties, armies and sieges are all fully synced before the remote
                    // observation starts, so the client can mirror the prepared state.
                    LordPartySyncBehavior.Instance?.SendFullSync();
                    ArmySyncBehavior.Instance?.SendFullSyncForTest("e2e siege missing lord repair");
                    SiegeSyncBehavior.Instance?.SendFullSync();
                    global::Diagnostics.DiagnosticLog2.WriteLine("[BT TEST] " + testId + ": host two-lord defender siege prepared settlement=" + settlement.StringId +
                        " leader=" + leader.StringId + " member=" + member.StringId + " memberHero=" + target.Notes);
                }
                catch (Exception e)
                {
                    // The failure is described with the same settlement and `siege_active`=1 key
                    // that the observation would have checked.
                    Behavior.RecordFailure(testId, new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Settlement,
                        TargetId = settlement.StringId,
                        Key = "siege_active",
                        ExpectedInt = 1
                    }, "host-two-lord-siege", "active", "", e.GetBaseException().Message);
                    Behavior.RunNextStep();
                    return;
                }

                Behavior.StartRemoteObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = settlement.StringId,
                    Key = "siege_active",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20f
                }, "prepared two-lord defender siege at " + settlement.StringId);
            }
            /// <summary>
            /// Baseline check: the client must report the member lord's party mirror as present,
            /// keyed by party id with the hero id as aux, before it is forced missing.
            /// </summary>
            internal void VerifyClientMemberLordPresent()
            {
                string testId = TestPrefix + "_ClientMemberLordMirrorPresent";
                var target = Behavior._cachedSiegeSmokeTarget;
                if (target == null || string.IsNullOrEmpty(target.DefenderName))
                {
                    Behavior.RecordSkip(testId, "no two-lord siege fixture from mirror step");
                    Behavior.RunNextStep();
                    return;
                }

                Behavior.StartRemoteObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = target.DefenderName,
                    AuxValue = target.Notes,
                    Key = "lord_party_mirror_state",
                    ExpectedString = "present",
                    TimeoutSeconds = 20f
                }, "checking client member lord mirror before forced miss party=" + target.DefenderName);
            }
            /// <summary>
            /// A `MutateAndPush` packet: the client removes its member lord mirror and is expected
            /// to report "missing". The aux packs hero id and settlement id joined by "|", for
            /// example "hero_a|town_b".
            /// </summary>
            internal void ForceClientMemberLordMissing()
            {
                string testId = TestPrefix + "_ClientForcesMemberLordMissing";
                var target = Behavior._cachedSiegeSmokeTarget;
                if (target == null || string.IsNullOrEmpty(target.DefenderName))
                {
                    Behavior.RecordSkip(testId, "no two-lord siege fixture from marker step");
                    Behavior.RunNextStep();
                    return;
                }

                Behavior.StartRemoteObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = target.DefenderName,
                    AuxValue = target.Notes + "|" + target.SettlementId,
                    Key = "force_missing_lord_party_mirror",
                    ExpectedString = "missing",
                    TimeoutSeconds = 8f
                }, "forcing client member lord mirror missing party=" + target.DefenderName);
            }
            /// <summary>
            /// The client's first break-in attempt is expected to echo the settlement id. Per the
            /// message, this attempt should request a lord repair and stay local-only.
            /// </summary>
            internal void RequestClientBreakInRepair()
            {
                string testId = TestPrefix + "_ClientFirstBreakInRequestsRepair";
                var target = Behavior._cachedSiegeSmokeTarget;
                if (target == null || string.IsNullOrEmpty(target.SettlementId))
                {
                    Behavior.RecordSkip(testId, "no two-lord siege fixture from forced-missing step");
                    Behavior.RunNextStep();
                    return;
                }

                Behavior.StartRemoteObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = target.SettlementId,
                    Key = "break_in_to_siege_defense",
                    ExpectedString = target.SettlementId,
                    TimeoutSeconds = 10f
                }, "first defender break-in attempt should request repair and remain local-only");
            }
            /// <summary>
            /// Short 3-second host check that the merged siege mode stays empty, meaning the
            /// blocked first click did not start merged defense on the host.
            /// </summary>
            internal void VerifyMergedDefenseNotActive()
            {
                string testId = TestPrefix + "_HostMergedDefense_NotActiveAfterBlockedClick";
                string expectedSettlement = Behavior._cachedSiegeSmokeTarget?.SettlementId ?? "";
                if (string.IsNullOrEmpty(expectedSettlement))
                {
                    Behavior.RecordSkip(testId, "no siege fixture from first break-in step");
                    Behavior.RunNextStep();
                    return;
                }

                Behavior._total++;
                Behavior.StartHostObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = expectedSettlement,
                    Key = "host_merged_siege_active_mode",
                    ExpectedString = "",
                    TimeoutSeconds = 3f
                });
            }
            /// <summary>
            /// Waits up to 20 seconds for the client to report the member lord mirror as present
            /// again after the repair request.
            /// </summary>
            internal void WatchClientMemberLordRepaired()
            {
                string testId = TestPrefix + "_ClientMemberLordMirrorRepaired";
                var target = Behavior._cachedSiegeSmokeTarget;
                if (target == null || string.IsNullOrEmpty(target.DefenderName))
                {
                    Behavior.RecordSkip(testId, "no two-lord siege fixture from repair-request step");
                    Behavior.RunNextStep();
                    return;
                }

                Behavior.StartRemoteObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = target.DefenderName,
                    AuxValue = target.Notes,
                    Key = "lord_party_mirror_state",
                    ExpectedString = "present",
                    TimeoutSeconds = 20f
                }, "waiting for production lord repair party=" + target.DefenderName);
            }
            /// <summary>
            /// The client retries the break-in, and the host then watches the ghost party until its
            /// current settlement id matches. The two packets are given in that order: client
            /// mutation first, host observation second. The guard also requires the settlement to
            /// exist on the host.
            /// </summary>
            internal void RetryClientBreakInAsGhost()
            {
                string testId = TestPrefix + "_ClientRetryBreakIn_GhostInsideSettlement";
                var target = Behavior._cachedSiegeSmokeTarget;
                if (target == null || Settlement.Find(target.SettlementId) == null)
                {
                    Behavior.RecordSkip(testId, "no two-lord siege fixture from repaired step");
                    Behavior.RunNextStep();
                    return;
                }

                Behavior.StartClientMutationHostObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = target.SettlementId,
                    Key = "break_in_to_siege_defense",
                    ExpectedString = target.SettlementId,
                    TimeoutSeconds = 10f
                }, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.GhostParty,
                    Key = "ghost_current_settlement_id",
                    ExpectedString = target.SettlementId,
                    TimeoutSeconds = 20f
                }, "retrying defender break-in after lord repair at " + target.SettlementId);
            }
            /// <summary>
            /// After the retry, the host's merged siege mode must become `DefenderInsideSettlement`
            /// within 20 seconds.
            /// </summary>
            internal void VerifyHostMergedDefenseActive()
            {
                string testId = TestPrefix + "_HostMergedDefense_Active";
                string expectedSettlement = Behavior._cachedSiegeSmokeTarget?.SettlementId ?? "";
                if (string.IsNullOrEmpty(expectedSettlement))
                {
                    Behavior.RecordSkip(testId, "no siege fixture from repaired break-in step");
                    Behavior.RunNextStep();
                    return;
                }

                Behavior._total++;
                Behavior.StartHostObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = expectedSettlement,
                    Key = "host_merged_siege_active_mode",
                    ExpectedString = MergedSiegeMode.DefenderInsideSettlement.ToString(),
                    TimeoutSeconds = 20f
                });
            }
            /// <summary>
            /// The client must report its merged siege waiting mode as `DefenderInsideSettlement`,
            /// matching the host mode checked in the previous step.
            /// </summary>
            internal void WatchClientMergedDefenseWaiting()
            {
                string testId = TestPrefix + "_ClientMergedDefense_Waiting";
                string expectedSettlement = Behavior._cachedSiegeSmokeTarget?.SettlementId ?? "";
                if (string.IsNullOrEmpty(expectedSettlement))
                {
                    Behavior.RecordSkip(testId, "no siege fixture from retry break-in step");
                    Behavior.RunNextStep();
                    return;
                }

                Behavior.StartRemoteObservation(testId, new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = expectedSettlement,
                    Key = "merged_siege_waiting_mode",
                    ExpectedString = MergedSiegeMode.DefenderInsideSettlement.ToString(),
                    TimeoutSeconds = 20f
                }, "watching client merged defender wait at " + expectedSettlement);
            }
        }
    }
}
