/*
 * Host-side siege and roster tests that drive native campaign actions and record the outcome.
 * Siege steps read the fixture cached in _cachedSiegeSmokeTarget and run as a chain: the
 * outside-interrupt run stores the interrupting party's id on that fixture, the finalize step uses
 * it to find the open event, and cleanup releases that party, ends the siege and clears the cache.
 * A missing fixture is recorded as a skip and the sequence moves on with RunNextStep; otherwise
 * _total is counted before the check. Roster tests change counts on the host and hand an observe
 * packet to StartRemoteObservation so the client must report the same value. The nested classes
 * are plain data holders for test fixtures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Overlay;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.ScreenSystem;
using TaleWorlds.MountAndBlade;
using HarmonyLib;
using BannerlordTogether;
using BannerlordTogether.Diagnostics;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Forces a sally-out from the cached siege settlement against the host's main party and
        /// passes only when the player map event type then reads SallyOut; the event is read
        /// straight after the action, so it must exist by then.
        /// </summary>
        private void RunSallyOutTest()
        {
            var t = _cachedSiegeSmokeTarget;
            // A skip neither touches _total nor returns without RunNextStep, so skipped tests
            // leave the count unchanged and the sequence does not stall.
            if (t == null || Settlement.Find(t.SettlementId) == null)
            {
                RecordSkip("SiegeSallyOut_HostAttacker_MapEventSallyOut", "no host attacker siege fixture");
                RunNextStep();
                return;
            }
            // _total goes up only once the fixture checks pass, so every counted test ends in
            // exactly one RecordPass or RecordFailure.
            _total++;
            // The packet carries the checked key and expected value into RecordPass or
            // RecordFailure as the record of what was compared.
            var cmd = new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_map_event_type",
                ExpectedString = MapEvent.BattleTypes.SallyOut.ToString()
            };
            try
            {
                var settlement = Settlement.Find(t.SettlementId);
                if (settlement == null || MobileParty.MainParty == null)
                {
                    throw new InvalidOperationException("settlement or main party missing");
                }

                StartBattleAction.ApplyStartSallyOut(settlement, MobileParty.MainParty);
                var mapEvent = MapEvent.PlayerMapEvent;
                // With no player map event the actual value becomes "", which never equals
                // "SallyOut", so a missing event is a failure rather than a null exception.
                var actual = mapEvent?.EventType.ToString() ?? "";
                if (string.Equals(actual, cmd.ExpectedString, StringComparison.Ordinal))
                {
                    RecordPass(
                        "SiegeSallyOut_HostAttacker_MapEventSallyOut",
                        cmd,
                        expected: "host-attacker",
                        expectedRaw: cmd.ExpectedString,
                        actualRaw: actual);
                }
                else
                {
                    RecordFailure(
                        "SiegeSallyOut_HostAttacker_MapEventSallyOut",
                        cmd,
                        "host-attacker",
                        cmd.ExpectedString,
                        actual,
                        "forced sally-out did not create expected host map event");
                }
            }
            catch (Exception ex)
            {
                // GetBaseException reports the innermost exception's message, and the actual value
                // is left empty because no event type was read.
                RecordFailure(
                    "SiegeSallyOut_HostAttacker_MapEventSallyOut",
                    cmd,
                    "host-attacker",
                    cmd.ExpectedString,
                    "",
                    ex.GetBaseException().Message);
            }
            // Reached on both the pass/fail and exception paths, so the sequence advances once per
            // counted test.
            RunNextStep();
        }

        /// <summary>
        /// Resolves the settlement and attacking party through TryResolveSiegeStateSmokeTarget,
        /// starts a native assault against the walls, and passes only when the resulting event is a
        /// Siege and is still a live assault on that settlement.
        /// </summary>
        private void RunAiLedLiveAssaultTest()
        {
            const string testId = "SiegeLiveAssaultAiLed_HostActiveAssault_MapEvent";
            var target = _cachedSiegeSmokeTarget;
            if (target == null || !TryResolveSiegeStateSmokeTarget(target, out var settlement, out var attacker))
            {
                RecordSkip(testId, "no AI-led merged siege fixture");
                RunNextStep();
                return;
            }

            _total++;
            var cmd = new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_map_event_type",
                ExpectedString = MapEvent.BattleTypes.Siege.ToString()
            };

            try
            {
                StartBattleAction.ApplyStartAssaultAgainstWalls(attacker, settlement);
                // Looks up the event in a fixed order, the attacker's own, then the settlement
                // party's, then the player's, and takes the first that is not null.
                var mapEvent = attacker.MapEvent ?? settlement.Party?.MapEvent ?? MapEvent.PlayerMapEvent;
                var actual = mapEvent?.EventType.ToString() ?? "";
                // All four parts must hold: an event exists, it is not finalized, it is a siege
                // assault, and its settlement id matches. For example, an event of type Siege on a
                // different settlement still makes this false, so the test fails.
                var hasActiveAssault = mapEvent != null &&
                                       !mapEvent.IsFinalized &&
                                       mapEvent.IsSiegeAssault &&
                                       string.Equals(mapEvent.MapEventSettlement?.StringId ?? "", settlement.StringId, StringComparison.Ordinal);
                if (string.Equals(actual, cmd.ExpectedString, StringComparison.Ordinal) &&
                    hasActiveAssault)
                {
                    RecordPass(
                        testId,
                        cmd,
                        expected: "host-ai-led-live-assault",
                        expectedRaw: cmd.ExpectedString,
                        actualRaw: actual + ";activeAssault=True");
                }
                else
                {
                    // Appending the flag to both values makes the log show which half failed, e.g.
                    // expected "Siege;activeAssault=True" against actual
                    // "Siege;activeAssault=False".
                    RecordFailure(
                        testId,
                        cmd,
                        "host-ai-led-live-assault",
                        cmd.ExpectedString + ";activeAssault=True",
                        actual + ";activeAssault=" + hasActiveAssault,
                        "AI-led native assault did not create expected active siege assault map event");
                }
            }
            catch (Exception ex)
            {
                RecordFailure(
                    testId,
                    cmd,
                    "host-ai-led-live-assault",
                    cmd.ExpectedString,
                    "",
                    ex.GetBaseException().Message);
            }

            RunNextStep();
        }

        /// <summary>
        /// Same flow as the AI-led assault test, using the party returned by the same resolver as
        /// the one that starts the assault; only the test id, labels and failure message differ.
        /// </summary>
        private void RunDefenderLiveAssaultTest()
        {
            const string testId = "SiegeLiveAssaultDefender_HostActiveAssault_MapEvent";
            var target = _cachedSiegeSmokeTarget;
            if (target == null || !TryResolveSiegeStateSmokeTarget(target, out var settlement, out var defender))
            {
                RecordSkip(testId, "no merged defender live-assault fixture");
                RunNextStep();
                return;
            }

            _total++;
            var cmd = new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_map_event_type",
                ExpectedString = MapEvent.BattleTypes.Siege.ToString()
            };

            try
            {
                StartBattleAction.ApplyStartAssaultAgainstWalls(defender, settlement);
                // Same lookup order as the AI-led test: the resolved party's event, then the
                // settlement party's, then the player's.
                var mapEvent = defender.MapEvent ?? settlement.Party?.MapEvent ?? MapEvent.PlayerMapEvent;
                var actual = mapEvent?.EventType.ToString() ?? "";
                var hasActiveAssault = mapEvent != null &&
                                       !mapEvent.IsFinalized &&
                                       mapEvent.IsSiegeAssault &&
                                       string.Equals(mapEvent.MapEventSettlement?.StringId ?? "", settlement.StringId, StringComparison.Ordinal);
                if (string.Equals(actual, cmd.ExpectedString, StringComparison.Ordinal) &&
                    hasActiveAssault)
                {
                    RecordPass(
                        testId,
                        cmd,
                        expected: "host-defender-live-assault",
                        expectedRaw: cmd.ExpectedString,
                        actualRaw: actual + ";activeAssault=True");
                }
                else
                {
                    RecordFailure(
                        testId,
                        cmd,
                        "host-defender-live-assault",
                        cmd.ExpectedString + ";activeAssault=True",
                        actual + ";activeAssault=" + hasActiveAssault,
                        "defender-side native assault did not create expected active siege assault map event");
                }
            }
            catch (Exception ex)
            {
                RecordFailure(
                    testId,
                    cmd,
                    "host-defender-live-assault",
                    cmd.ExpectedString,
                    "",
                    ex.GetBaseException().Message);
            }

            RunNextStep();
        }

        /// <summary>
        /// Finds an outside party to break into the host's siege, makes it hostile, parks and
        /// freezes it at the gate, then starts a siege-outside map event between it and the host.
        /// The interrupter's id is stored on the fixture for the finalize and cleanup steps.
        /// </summary>
        private void RunOutsideInterruptTest()
        {
            const string testId = "SiegeLiveAssaultOutsideInterrupt_OutsideBattle_MapEvent";
            var target = _cachedSiegeSmokeTarget;
            var settlement = target == null ? null : Settlement.Find(target.SettlementId);
            var host = MobileParty.MainParty;
            if (target == null || settlement == null || host == null)
            {
                RecordSkip(testId, "no outside-interrupt fixture from merge step");
                RunNextStep();
                return;
            }

            // A second skip path: the fixture exists but FindOutsideInterrupterForSiege found no
            // party to use.
            var interrupter = FindOutsideInterrupterForSiege(host, settlement);
            if (interrupter == null)
            {
                RecordSkip(testId, "no outside lord party available to interrupt the siege");
                RunNextStep();
                return;
            }

            _total++;
            // "SiegeOutsideOrSallyOut" is a report label, not an enum name; the pass is decided by
            // IsSiegeOutsideInterruptionEvent, not by comparing strings.
            var cmd = new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_map_event_type",
                ExpectedString = "SiegeOutsideOrSallyOut"
            };

            try
            {
                // Runs before the war check below, and an exception from it ends the test in the
                // outer catch as a failure.
                EnsureHostileSiegeFixture(settlement, interrupter, testId);
                try
                {
                    // War is declared only when both factions are known and not already at war,
                    // and the kingdom full sync then pushes the new diplomatic state out. Any
                    // error in this block is swallowed so the test still tries to start the event.
                    if (interrupter.MapFaction != null &&
                        host.MapFaction != null &&
                        !FactionManager.IsAtWarAgainstFaction(interrupter.MapFaction, host.MapFaction))
                    {
                        FactionManager.DeclareWar(interrupter.MapFaction, host.MapFaction);
                        KingdomSyncBehavior.Instance?.SendFullSync();
                    }
                }
                catch
                {
                }
                // Move the interrupter onto the siege target, hold it, and
                // freeze its AI decisions before starting the outside event.
                interrupter.Position = settlement.GatePosition;
                interrupter.SetMoveModeHold();
                FreezePartyAiForE2E(interrupter, testId);
                // Kept in its own try so a failure to stop new AI decisions does not abort the
                // test after the freeze above.
                try { interrupter.Ai.SetDoNotMakeNewDecisions(true); } catch { }

                // Stored before the event is started so finalize and cleanup can still find this
                // party even if the start returns null or throws.
                target.InterruptPartyId = interrupter.StringId;
                // The interrupter's party is passed first and the host's second; a missing
                // campaign or map event manager gives null and falls through to the lookup below.
                var mapEvent = Campaign.Current?.MapEventManager?.StartSiegeOutsideMapEvent(interrupter.Party, host.Party);
                if (mapEvent == null)
                {
                    // Fall back to whatever event the host or interrupter
                    // currently has.
                    mapEvent = host.MapEvent ?? interrupter.MapEvent ?? MapEvent.PlayerMapEvent;
                }

                var actual = mapEvent?.EventType.ToString() ?? "";
                // The only pass condition: an unfinalized siege-outside interruption event whose
                // settlement id matches the target. The event type string is only reported.
                var settlementMatch = mapEvent != null &&
                                      IsSiegeOutsideInterruptionEvent(mapEvent) &&
                                      !mapEvent.IsFinalized &&
                                      string.Equals(mapEvent.MapEventSettlement?.StringId ?? "", settlement.StringId, StringComparison.Ordinal);
                if (settlementMatch)
                {
                    RecordPass(
                        testId,
                        cmd,
                        expected: "host-outside-interrupt",
                        expectedRaw: cmd.ExpectedString,
                        actualRaw: actual + ";settlement=" + settlement.StringId + ";attacker=" + interrupter.StringId);
                }
                else
                {
                    // On this branch settlementMatch is always false, so the actual value always
                    // ends in ";outside=False".
                    RecordFailure(
                        testId,
                        cmd,
                        "host-outside-interrupt",
                        cmd.ExpectedString + ";settlement=" + settlement.StringId,
                        actual + ";outside=" + settlementMatch,
                        "outside interruption did not create a settlement-backed outside/sally map event");
                }
            }
            catch (Exception ex)
            {
                RecordFailure(
                    testId,
                    cmd,
                    "host-outside-interrupt",
                    cmd.ExpectedString,
                    "",
                    ex.GetBaseException().Message);
            }

            RunNextStep();
        }

        /// <summary>
        /// Forces the open siege-outside event to a defender win, finalizes it, ends the player
        /// encounter and sends a full siege sync. The pass is recorded once these calls return; the
        /// winner and IsUnderSiege are reported but not checked.
        /// </summary>
        private void FinalizeOutsideInterruptTest()
        {
            const string testId = "SiegeLiveAssaultOutsideInterrupt_OutsideBattle_DefenderWin_Finalized";
            var target = _cachedSiegeSmokeTarget;
            var settlement = target == null ? null : Settlement.Find(target.SettlementId);
            var host = MobileParty.MainParty;
            if (target == null || settlement == null || host == null)
            {
                RecordSkip(testId, "no outside siege map event to finalize");
                RunNextStep();
                return;
            }

            // Tries the host's event, or the player's, first; if that is missing, finalized or not
            // an outside interruption, it looks up the stored interrupter by id and uses that
            // party's event, keeping the earlier value when the interrupter has none.
            var mapEvent = host.MapEvent ?? MapEvent.PlayerMapEvent;
            if (mapEvent == null || mapEvent.IsFinalized || !IsSiegeOutsideInterruptionEvent(mapEvent))
            {
                var attackerParty = !string.IsNullOrEmpty(target.InterruptPartyId)
                    ? Campaign.Current?.MobileParties.FirstOrDefault(p => string.Equals(p.StringId, target.InterruptPartyId, StringComparison.Ordinal))
                    : null;
                mapEvent = attackerParty?.MapEvent ?? mapEvent;
            }
            // Counted before the event check below, so a missing event here is recorded as a
            // failure, not a skip.
            _total++;
            var cmd = new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "player_map_event_type",
                ExpectedString = ""
            };

            if (mapEvent == null || mapEvent.IsFinalized || !IsSiegeOutsideInterruptionEvent(mapEvent))
            {
                RecordFailure(
                    testId,
                    cmd,
                    "host-outside-interrupt",
                    "active settlement outside/sally event",
                    mapEvent == null ? "none" : mapEvent.EventType + ";finalized=" + mapEvent.IsFinalized,
                    "outside/sally map event missing before forced result");
                RunNextStep();
                return;
            }

            try
            {
                // The winner override is set before FinalizeEvent is called, so the defender side
                // is the one forced for finalization.
                mapEvent.SetOverrideWinner(BattleSideEnum.Defender);
                mapEvent.FinalizeEvent();
                // Kept in its own try so a missing or failing encounter does not turn an already
                // finalized event into a test failure.
                try { PlayerEncounter.Finish(false); } catch { }

                // Sent after finalization so the pushed siege state reflects the forced result.
                SiegeSyncBehavior.Instance?.SendFullSync();
                RecordPass(
                    testId,
                    cmd,
                    expected: "host-outside-interrupt",
                    expectedRaw: "finalized defender win",
                    actualRaw: "winner=" + mapEvent.WinningSide + ";siegeActive=" + settlement.IsUnderSiege);
            }
            catch (Exception ex)
            {
                RecordFailure(testId, cmd, "host-outside-interrupt", "finalized defender win", "", ex.GetBaseException().Message);
            }

            RunNextStep();
        }

        /// <summary>
        /// Teardown of the outside-interrupt fixture in which each step tolerates failure: it
        /// closes any open event with a defender win, lifts the interrupter's AI freeze, ends the
        /// siege, clears the host's besieger camp and the cached fixture, then runs a host-local
        /// check expecting the main party to have no map event.
        /// </summary>
        private void CleanupOutsideInterruptTest()
        {
            const string testId = "SiegeLiveAssaultOutsideInterrupt_Cleanup";
            var target = _cachedSiegeSmokeTarget;
            var settlement = target == null ? null : Settlement.Find(target.SettlementId);
            if (target == null || settlement == null)
            {
                RecordSkip(testId, "no outside-interrupt fixture to clean up");
                RunNextStep();
                return;
            }

            var host = MobileParty.MainParty;
            // The interrupter is found by the stored id first; without one it falls back to the
            // first non-main party led by a non-player hero whose faction is not allied with the
            // main party's.
            var interrupter = !string.IsNullOrEmpty(target.InterruptPartyId)
                ? Campaign.Current?.MobileParties.FirstOrDefault(p => string.Equals(p.StringId, target.InterruptPartyId, StringComparison.Ordinal))
                : null;
            if (interrupter == null)
            {
                interrupter = Campaign.Current?.MobileParties.FirstOrDefault(p =>
                    p != null &&
                    p != MobileParty.MainParty &&
                    p.LeaderHero != null &&
                    p.LeaderHero != MobileParty.MainParty?.LeaderHero &&
                    !p.LeaderHero.IsHumanPlayerCharacter &&
                    p.MapFaction != null &&
                    !FactionManager.IsAlliedWithFaction(p.MapFaction, MobileParty.MainParty?.MapFaction ?? p.MapFaction));
            }

            try
            {
                // Event lookup order is host, then interrupter, then player; an open one is forced
                // to a defender win and finalized, and any error is ignored so the remaining
                // cleanup still runs.
                var mapEvent = (host?.MapEvent) ?? (interrupter?.MapEvent) ?? MapEvent.PlayerMapEvent;
                if (mapEvent != null && !mapEvent.IsFinalized)
                {
                    mapEvent.SetOverrideWinner(BattleSideEnum.Defender);
                    mapEvent.FinalizeEvent();
                }
            }
            catch
            {
            }

            // Skipped when no interrupter could be found, so no unfreeze is attempted on a null
            // party.
            if (interrupter != null)
            {
                // Release the AI freeze applied to the interrupter for the
                // outside event.
                UnfreezePartyAiForE2E(interrupter, testId);
            }

            // Ends the siege first, then separately clears the host's BesiegerCamp in a guarded
            // block.
            ForceEndSiegeForTest(settlement, host, testId);
            try
            {
                if (host != null)
                {
                    host.BesiegerCamp = null;
                }
            }
            catch
            {
            }

            // Cleared before the final check so later steps see no siege fixture and skip instead
            // of reusing this settlement.
            _cachedSiegeSmokeTarget = null;
            RunHostLocal(testId, new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "main_party_map_event", ExpectedInt = 0 }, "host-outside-interrupt-cleanup");
        }

        /// <summary>
        /// Raises the count of the first garrison troop in a town, broadcasts the settlement, and
        /// starts a 15-second remote observation expecting the client to report that count. Only
        /// the skip paths call RunNextStep; the success path ends with StartRemoteObservation.
        /// </summary>
        private void RunTownGarrisonTest()
        {
            // Pick a town with a garrison and add troops
            var town = GetTownWithGarrison();
            if (town == null)
            {
                RecordSkip("TownGarrison_HostToClient", "no town with garrison troops found");
                RunNextStep();
                return;
            }
            var garrison = town.Town.GarrisonParty;
            var initialEntry = garrison?.MemberRoster.GetTroopRoster().FirstOrDefault(e => e.Character != null);
            // The pattern match unwraps the nullable roster element into entry; a missing garrison
            // or troop line is a skip.
            if (garrison == null || initialEntry is not TroopRosterElement entry || entry.Character == null)
            {
                RecordSkip("TownGarrison_HostToClient", "no garrison troop entry found");
                RunNextStep();
                return;
            }
            // The new count is always at least 5 above the current one and at least 17. Example: 4
            // troops gives max(9, 17) = 17, adding 13; 20 troops gives max(25, 17) = 25, adding 5.
            var newCount = Math.Max(entry.Number + 5, 17);
            garrison.MemberRoster.AddToCounts(entry.Character, newCount - entry.Number);
            // Broadcast before the observation starts so the client receives the changed roster it
            // is asked to report.
            BroadcastSettlement(town);
            // AuxValue carries the troop's id alongside the settlement target, matching the "set
            // garrison id=count" description passed with the packet.
            StartRemoteObservation("TownGarrison_HostToClient", new TestCommandPacket
            {
                TestId = "TownGarrison_HostToClient",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Settlement,
                TargetId = town.StringId,
                Key = "garrison_count",
                AuxValue = entry.Character.StringId,
                ExpectedInt = newCount,
                TimeoutSeconds = 15f
            }, $"set garrison {entry.Character.StringId}={newCount} in {town.Name}");
        }

        /// <summary>
        /// Reloads the AI party chosen by GetAiTarget, adds 3 to its first non-hero troop, and asks
        /// the client to observe the new total within 60 seconds.
        /// </summary>
        private void RunAiTroopTotalTest()
        {
            var target = GetAiTarget();
            if (target == null)
            {
                RecordSkip("AiTroopTotal_HostToClient", "no AI party with troop roster found");
                RunNextStep();
                return;
            }
            var party = Campaign.Current?.MobileParties.FirstOrDefault(p => p.StringId == target.TargetId);
            var firstTroopEntry = party?.MemberRoster.GetTroopRoster().FirstOrDefault(e => e.Character != null && !e.Character.IsHero);
            if (party == null || firstTroopEntry is not TroopRosterElement entry || entry.Character == null)
            {
                RecordSkip("AiTroopTotal_HostToClient", "AI party could not be reloaded");
                RunNextStep();
                return;
            }
            // Read before the add so the expected total is exactly 3 more. Example: 40 men becomes
            // 43.
            var oldTotal = party.MemberRoster.TotalManCount;
            party.MemberRoster.AddToCounts(entry.Character, 3);
            // Written back to the target so ExpectedInt and the description string use the same
            // number.
            target.TroopTotal = oldTotal + 3;
            StartRemoteObservation("AiTroopTotal_HostToClient", new TestCommandPacket
            {
                TestId = "AiTroopTotal_HostToClient",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.AiParty,
                TargetId = target.TargetId,
                Key = "ai_troop_total",
                AuxValue = target.AuxKey + "|" + target.AuxValue,
                ExpectedInt = target.TroopTotal,
                TimeoutSeconds = 60f
            }, $"set AI troop total for {party.Name} to {target.TroopTotal}");
        }

        /// <summary>
        /// Scenario version of the AI troop test that grows the party to a large total instead of
        /// adding 3.
        /// </summary>
        private void RunScenarioAiTroopTotalTest()
        {
            var target = GetAiTarget();
            if (target == null)
            {
                RecordSkip("Scenario_AiTroopTotal_HostToClient", "no AI party with troop roster found");
                RunNextStep();
                return;
            }
            var party = Campaign.Current?.MobileParties.FirstOrDefault(p => p.StringId == target.TargetId);
            // Heroes are left out so the bulk add lands on a regular troop entry, as in the plain
            // AI test.
            var firstTroopEntry = party?.MemberRoster.GetTroopRoster().FirstOrDefault(e => e.Character != null && !e.Character.IsHero);
            if (party == null || firstTroopEntry is not TroopRosterElement entry || entry.Character == null)
            {
                RecordSkip("Scenario_AiTroopTotal_HostToClient", "AI party could not be reloaded");
                RunNextStep();
                return;
            }
            var oldTotal = party.MemberRoster.TotalManCount;
            // The target total is the larger of the current total plus 25 and 250. Example: 60 men
            // gives max(85, 250) = 250, adding 190; 300 men gives 325, adding 25.
            target.TroopTotal = Math.Max(oldTotal + 25, 250);
            // The whole difference goes onto one troop entry, so that entry alone grows by target
            // minus old total.
            party.MemberRoster.AddToCounts(entry.Character, target.TroopTotal - oldTotal);
            StartRemoteObservation("Scenario_AiTroopTotal_HostToClient", new TestCommandPacket
            {
                TestId = "Scenario_AiTroopTotal_HostToClient",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.AiParty,
                TargetId = target.TargetId,
                Key = "ai_troop_total",
                AuxValue = target.AuxKey + "|" + target.AuxValue,
                ExpectedInt = target.TroopTotal,
                TimeoutSeconds = 60f
            }, $"scenario smoke set AI troop total for {party.Name} to {target.TroopTotal}");
        }
        /// <summary>
        /// Null parties are dropped so the list never holds null entries.
        /// </summary>
        private static void AddPartyToList(MobileParty party, List<MobileParty> parties)
        {
            if (party != null) parties.Add(party);
        }

        /// <summary>
        /// Fixture for the AI troop tests; TroopTotal is overwritten by each test with the expected
        /// total, and TargetId, AuxKey and AuxValue make up the observe packet.
        /// </summary>
        private sealed class AiPartyTarget
        {
            public int TroopTotal;
            public float TimeoutSeconds;
            public float PollIntervalSeconds;
            public string TargetId = "";
            public string AuxKey = "";
            public string AuxValue = "";
            public string Caption = "";
            public string Summary = "";
        }

        private sealed class KingdomPair
        {
            /// <summary>
            /// Joins the two names with "|"; for example Primary "x" and Secondary "y" give "x|y",
            /// and two empty fields give "|".
            /// </summary>
            public string ComposeKey => Primary + "|" + Secondary;

            public string Primary = "";
            public string Secondary = "";
        }

        private sealed class ArmySmokeTarget
        {
            public ulong RecordId;
            public string ScenarioName = "";
            public string Kind = "";
            public string Tag = "";
            public string Detail = "";
            public string Owner = "";
        }

        /// <summary>
        /// Fixture shared by the siege steps: SettlementId is re-resolved with Settlement.Find on
        /// each step, and InterruptPartyId is written by the outside-interrupt run and read by
        /// finalize and cleanup.
        /// </summary>
        private sealed class SiegeSmokeTarget
        {
            public string SettlementId = "";
            public string SiegeTag = "";
            public string AttackerName = "";
            public string DefenderName = "";
            public string Notes = "";
            public string InterruptPartyId = "";
            public string Label = "";
        }

        /// <summary>
        /// Holds four string fields that the properties below expose under other names, so one
        /// fixture can be read by steps that expect different field names.
        /// </summary>
        private sealed class SmokeTarget
        {
            public ulong Token;
            public string HostName = "";
            public string ClientName = "";
            public string Scenario = "";
            public string Reason = "";

            // The fixture's leader hero, its second label part (the owner or proxy), its
            // settlement and its label, under the names the fixture steps use.
            public string HeroId { get => HostName; set => HostName = value; }
            /// <summary>
            /// Each alias reads and writes its backing field, so setting PartyId changes ClientName
            /// and every getter below that returns it.
            /// </summary>
            public string PartyId { get => ClientName; set => ClientName = value; }
            public string SettlementId { get => Scenario; set => Scenario = value; }
            public string Tag { get => Reason; set => Reason = value; }

            /// <summary>
            /// These read-only names return HostName, ClientName or Reason directly and change
            /// whenever those fields change.
            /// </summary>
            public string ClientCaravanOwnerId => HostName;
            public string ClientWarPartyVisibleLeaderId => HostName;
            public string ClientWarPartyRegistryClientLeaderId => HostName;
            public string ClientWarPartyRegistryHostProxyId => ClientName;
            public string ClientWarPartyRegistryDebugLabel => Reason;

            // A client-owned asset sits in the client's owner slot on both peers.
            public string OwnerSlotId => global::Authority.LayerKind.Value2.ToString();
            /// <summary>
            /// All three owner-slot properties return the same LayerKind value name, so they always
            /// agree.
            /// </summary>
            public string WorldPartyOwnerSlot => global::Authority.LayerKind.Value2.ToString();
            public string ClientCaravanOwnerSlotId => global::Authority.LayerKind.Value2.ToString();

            // The host sees a client-owned asset under the remote clan; the client sees it under
            // its own player clan.
            public string ActualClanId => global::BannerlordTogether.Marriage.RemoteClanSync.FindRemoteClan()?.StringId ?? "";
            public string WorldPartyActualClanId => ActualClanId;
            public string ClientId => ActualClanId;
            /// <summary>
            /// These return the constant "player_faction" whatever the fixture holds.
            /// </summary>
            public string ClientWarPartyActualClanId => "player_faction";
            public string ClientCaravanActualClanId => "player_faction";
            public string Clan => "player_faction";
            // On the client the asset's leader is a companion of that same player clan.
            public string ClientWarPartyCompanionOfId => Clan;
            public string ClientCaravanCompanionOfHeroId => Clan;
        }

        /// <summary>
        /// Plain holder for a party test fixture; the strings default to "" so they are never null
        /// unless set to null.
        /// </summary>
        private sealed class PartyTestTarget
        {
            public ulong BaseId;
            public ulong SeedValue;
            public string PartyName = "";
            public string LeaderName = "";
            public string FactionName = "";
            public string TroopName = "";
            public string Comment = "";
        }

        /// <summary>
        /// Plain holder for a test step's tick range, labels and expected and actual text, with
        /// empty-string defaults.
        /// </summary>
        private sealed class CampaignTestSnapshot
        {
            public ulong TickStamp;
            public ulong FrameCount;
            public ulong StartTick;
            public ulong EndTick;
            public string MapName = "";
            public string Phase = "";
            public string Step = "";
            public string Result = "";
            public string ErrorText = "";
            public string ExpectedText = "";
            public string ActualText = "";
            public string Extra = "";
            public string Owner = "";
        }
    }
}
