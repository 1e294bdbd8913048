/*
 * Test-fixture actions run the campaign into a given battle, siege or raid state, or back out of
 * it. They then report what the game shows, mostly as an OperationStatus plus an error string.
 * Each action reads and changes the game's global campaign state: the main party, PlayerEncounter,
 * MapEvent.PlayerMapEvent and PlayerSiege. Most setup actions first check that the main party is
 * loaded and free, then place parties at a settlement gate and hold them before starting the
 * native encounter, siege or raid. CleanupPlayerMapEvent is the shared teardown that setup and
 * failure paths call to return the main party to open map. CaptureSpNativeState and
 * IsEncounterBattleDecided read the resulting state back into a pass flag and a
 * semicolon-separated detail string.
 */
using System;
using System.Linq;
using BannerlordTogether;
using BannerlordTogether.Patches;
using BannerlordTogether.SpNativeBattle;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace TestCommands
{
    internal static partial class BattleJoinStateFixture
    {
        /// <summary>
        /// Returns true only for a party_map_all_health_verdict command that does not allow a
        /// mismatch and whose verdict is neither blank nor exactly "match". So true means a failing
        /// health verdict to report. For example, RawValue null and ObservedValue "mismatch" gives
        /// true, while RawValue "match" gives false whatever ObservedValue holds.
        /// </summary>
        internal static bool VerifyPartyMapHealthVerdict(
            BannerlordTogether.Testing.TestCommandPacket command,
            OperationStatus result)
        {
            // Ordinal comparison, so a key differing only in case is treated as some other command
            // and yields false.
            if (!string.Equals(command.Key ?? "", "party_map_all_health_verdict", StringComparison.Ordinal) ||
                AllowsMismatch(command))
            {
                return false;
            }

            // The verdict text wins over the detail. If both are null or blank, the verdict is blank and
            // nothing is reported.
            string verdict = result.RawValue ?? result.ObservedValue ?? "";
            return !string.IsNullOrWhiteSpace(verdict) &&
                   !string.Equals(verdict, "match", StringComparison.Ordinal);
        }

        /// <summary>
        /// Forwards a join or leave request to the running ArmySyncBehavior and reports the action,
        /// actor and target as the result label. includeCompanions is used only by Join. result
        /// stays an empty placeholder whenever false is returned.
        /// </summary>
        private static bool RequestPlayerArmyAction(
            PlayerArmyActionKind actionKind,
            PlayerArmyPlayerKind actor,
            PlayerArmyPlayerKind target,
            bool includeCompanions,
            string openMenu,
            out OperationStatus result,
            out string error)
        {
            result = TestResult("");
            error = "";

            ArmySyncBehavior behavior = ArmySyncBehavior.Instance;
            // Without the behavior instance no request can be sent, so this fails before touching
            // any party.
            if (behavior == null)
            {
                error = "army sync behavior not active";
                return false;
            }

            switch (actionKind)
            {
                case PlayerArmyActionKind.Join:
                    behavior.RequestPlayerArmyJoinForTest(actor, target, includeCompanions, openMenu);
                    break;
                case PlayerArmyActionKind.Leave:
                    behavior.RequestPlayerArmyLeaveForTest(actor, target, openMenu);
                    break;
                // Any other action kind fails here without calling the behavior.
                default:
                    error = $"unsupported player army action {actionKind}";
                    return false;
            }

            // The label is built from the enum names, as in "Join:<actor>-><target>", and the
            // value 1 marks that the request was issued. It does not confirm that the join or
            // leave took effect.
            result = TestResult(1, $"{actionKind}:{actor}->{target}");
            return true;
        }

        /// <summary>
        /// Best-effort teardown of the main party's battle state, in a fixed order: finalize the
        /// player map event, leave any settlement, finish the encounter, then hold the party in
        /// place. Each step has its own try so that a failure in one is logged and the following
        /// steps still run. Several setup actions call this both before they start and when they
        /// fail.
        /// </summary>
        private static void CleanupPlayerMapEvent()
        {
            try
            {
                MapEvent mapEvent = MapEvent.PlayerMapEvent;
                // An event that is already finalized is left alone rather than finalized a second
                // time.
                if (mapEvent != null && !mapEvent.IsFinalized)
                {
                    mapEvent.FinalizeEvent();
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log("[BT TEST] CleanupPlayerMapEventForTest: finalize map event failed ex=" + ex.Message);
            }

            try
            {
                MobileParty main = MobileParty.MainParty;
                if (main?.CurrentSettlement != null)
                {
                    LeaveSettlementAction.ApplyForParty(main);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log("[BT TEST] CleanupPlayerMapEventForTest: leave settlement failed ex=" + ex.Message);
            }

            try
            {
                if (PlayerEncounter.Current != null)
                {
                    // Finishing the encounter comes after the map event and settlement are dealt
                    // with, so it runs on the state those earlier steps left.
                    PlayerEncounter.Finish(false);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log("[BT TEST] CleanupPlayerMapEventForTest: finish encounter failed ex=" + ex.Message);
            }

            try
            {
                // Holding last leaves the main party stationary, so it does not move off into a
                // new encounter once the cleanup is done.
                MobileParty.MainParty?.SetMoveModeHold();
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log("[BT TEST] CleanupPlayerMapEventForTest: hold main party failed ex=" + ex.Message);
            }
        }

        /// <summary>
        /// The main party takes the camp of the settlement's running siege, as joining it from the
        /// siege menu does; the client's siege poll tells the host. Reports the siege joined.
        /// </summary>
        private static bool JoinSiegeAsAttacker(string settlementId, out OperationStatus observed, out string error)
        {
            Settlement settlement = Settlement.Find(settlementId);
            MobileParty main = MobileParty.MainParty;
            // An empty error string means every precondition holds. The same string decides both
            // whether the party is moved and what is returned.
            error = main == null || settlement?.SiegeEvent?.BesiegerCamp == null ? $"settlement '{settlementId}' has no siege camp to join" : "";
            if (error.Length == 0)
            {
                main.Position = settlement.GatePosition;
                main.SetMoveModeHold();
                // Setting the camp directly puts the party into the siege without any encounter or
                // menu step.
                main.BesiegerCamp = settlement.SiegeEvent.BesiegerCamp;
            }
            // observed is read back from the main party even when the preconditions failed, so it
            // shows the camp actually held, or "" when there is none.
            observed = Text(main?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "");
            return error.Length == 0;
        }

        /// <summary>
        /// The main party breaks in to defend the besieged settlement, through the check the module
        /// puts on the game's break-in: while the besiegers' lords are not ready on this client
        /// that check asks for their repair and the party stays outside. Reports where it is.
        /// </summary>
        private static bool BreakInToSiegeDefense(string settlementId, out OperationStatus observed, out string error)
        {
            Settlement settlement = Settlement.Find(settlementId);
            MobileParty main = MobileParty.MainParty;
            error = main == null || settlement?.SiegeEvent == null ? $"settlement '{settlementId}' has no siege to defend" : "";
            if (error.Length == 0)
            {
                main.Position = settlement.GatePosition;
                main.SetMoveModeHold();
                // An encounter is opened only when none exists, so an encounter that is already
                // running is reused rather than replaced.
                if (PlayerEncounter.Current == null)
                    EncounterManager.StartSettlementEncounter(main, settlement);
                // A missing SiegeSyncBehavior gives null, which is not true, so the break-in
                // proceeds. It is skipped only when the check reports that it blocked the attempt.
                if (SiegeSyncBehavior.Instance?.TryBlockUnsafeClientDefenderBreakIn("break_in_to_siege_defense") != true)
                {
                    // EnterSettlement is called only when the party is not already inside, before
                    // the defender siege and its preparation are started.
                    if (main.CurrentSettlement != settlement)
                        PlayerEncounter.EnterSettlement();
                    TaleWorlds.CampaignSystem.Siege.PlayerSiege.StartPlayerSiege(BattleSideEnum.Defender, false, settlement);
                    TaleWorlds.CampaignSystem.Siege.PlayerSiege.StartSiegePreparation();
                }
            }
            // The settlement id is empty when the break-in was blocked, so the caller can tell the
            // two outcomes apart even though both return true.
            observed = Text(main?.CurrentSettlement?.StringId ?? "");
            return error.Length == 0;
        }

        /// <summary>
        /// Leaves an attacker's siege camp or a defended settlement: the player siege ends, then the
        /// encounter and settlement are left. Reports the siege or settlement still held ("" when
        /// clear); leaving while already clear changes nothing.
        /// </summary>
        private static bool LeaveSiegeForTest(out OperationStatus observed, out string error)
        {
            error = "";
            MobileParty main = MobileParty.MainParty;
            // The player siege is finalized before the camp link is cleared and the general
            // cleanup runs. The siege end therefore happens while the party is still tied to it.
            if (TaleWorlds.CampaignSystem.Siege.PlayerSiege.PlayerSiegeEvent != null)
                TaleWorlds.CampaignSystem.Siege.PlayerSiege.FinalizePlayerSiege();
            if (main != null)
                main.BesiegerCamp = null;
            CleanupPlayerMapEvent();
            observed = Text(main?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? main?.CurrentSettlement?.StringId ?? "");
            // Leaving always reports success; observed carries whatever siege or settlement is
            // still attached.
            return true;
        }

        /// <summary>
        /// Ensures the ghost party's faction is at war with the village's faction, so that the
        /// ghost can raid it. It fails if the village or ghost party is missing, if either faction
        /// is unset, or if the ghost's faction already owns the village. Repeated calls do not
        /// declare war again.
        /// </summary>
        private static bool PrepareGhostRaidWar(
            string villageId,
            out OperationStatus result,
            out string error)
        {
            result = TestResult("");
            error = "";

            Settlement village = Settlement.Find(villageId);
            if (village == null || !village.IsVillage)
            {
                error = "village '" + villageId + "' not found";
                return false;
            }

            // An inactive ghost party counts as missing.
            MobileParty ghost = FindGhostParty();
            if (ghost == null || !ghost.IsActive)
            {
                error = "ghost party not active";
                return false;
            }

            IFaction ghostFaction = ghost.MapFaction;
            IFaction villageFaction = village.MapFaction;
            if (ghostFaction == null || villageFaction == null)
            {
                error = "raid war fixture faction missing";
                return false;
            }

            // A faction cannot raid its own village, so this case fails instead of declaring war
            // on itself.
            if (ghostFaction == villageFaction)
            {
                error = "ghost faction already owns target village '" + village.StringId + "'";
                return false;
            }

            if (!FactionManager.IsAtWarAgainstFaction(ghostFaction, villageFaction))
            {
                FactionManager.DeclareWar(ghostFaction, villageFaction);
            }

            result = StateResult("prepared");
            return true;
        }

        /// <summary>
        /// Starts a raid by the local main party on a clean village, declaring war first when
        /// needed. It refuses if the village is already raided, under raid or in a map event, or if
        /// the main party already has an encounter or map event.
        /// </summary>
        private static bool StartVillageRaidAsClient(
            string villageId,
            out OperationStatus result,
            out string error)
        {
            result = TestResult("");
            error = "";

            Settlement village = Settlement.Find(villageId);
            MobileParty main = MobileParty.MainParty;
            if (village == null || !village.IsVillage)
            {
                error = "village '" + villageId + "' not found";
                return false;
            }

            if (main?.Party == null || !main.IsActive)
            {
                error = "main party not loaded";
                return false;
            }

            if (village.IsUnderRaid || village.IsRaided || village.Party?.MapEvent != null)
            {
                error = "village '" + village.StringId + "' is not clean for raid fixture";
                return false;
            }

            if (MapEvent.PlayerMapEvent != null || PlayerEncounter.Current != null)
            {
                error = "main party already has encounter or map event";
                return false;
            }

            IFaction mainFaction = main.MapFaction;
            IFaction villageFaction = village.MapFaction;
            if (mainFaction == null || villageFaction == null)
            {
                error = "local raid faction missing";
                return false;
            }

            // When the main party already belongs to the village's faction, no war is declared and
            // the raid event is still created below.
            if (mainFaction != villageFaction && !FactionManager.IsAtWarAgainstFaction(mainFaction, villageFaction))
            {
                FactionManager.DeclareWar(mainFaction, villageFaction);
            }

            // If leaving the settlement throws, the fallback clears CurrentSettlement directly and
            // swallows any error from that too. The raid setup then goes on either way.
            try
            {
                if (main.CurrentSettlement != null)
                {
                    LeaveSettlementAction.ApplyForParty(main);
                }
            }
            catch
            {
                try { main.CurrentSettlement = null; } catch { }
            }

            // The party is placed at the village gate and held before the raid event is created,
            // so that it stays there for the raid.
            main.Position = village.GatePosition;
            main.SetMoveModeHold();
            RaidEventComponent raidEvent = RaidEventComponent.CreateRaidEvent(main.Party, village.Party);
            DiagnosticLog2.Log("[BT TEST] VillageRaidClient: local raid fixture started settlement=" + village.StringId +
                          " mapEvent=" + raidEvent.MapEvent.StringId);
            result = StateResult("started:" + village.StringId);
            return true;
        }

        /// <summary>
        /// Has an AI lord party raid a clean village while the main party joins as a defender. War
        /// is declared between raider and village faction, and between main party and raider,
        /// wherever not already in place. It fails if the native raid event is not created.
        /// </summary>
        private static bool StartVillageRaidDefense(
            string villageId,
            out OperationStatus result,
            out string error)
        {
            result = TestResult("");
            error = "";

            Settlement village = Settlement.Find(villageId);
            MobileParty main = MobileParty.MainParty;
            if (village == null || !village.IsVillage)
            {
                error = "village '" + villageId + "' not found";
                return false;
            }

            if (main?.Party == null || !main.IsActive)
            {
                error = "main party not loaded";
                return false;
            }

            if (village.IsUnderRaid || village.IsRaided || village.Party?.MapEvent != null)
            {
                error = "village '" + village.StringId + "' is not clean for raid defense fixture";
                return false;
            }

            if (MapEvent.PlayerMapEvent != null || PlayerEncounter.Current != null)
            {
                error = "main party already has encounter or map event";
                return false;
            }

            // The raider comes from FindNearestRaiderCandidate, which picks only idle lord parties
            // of kingdoms already at war with the village's faction.
            MobileParty raider = FindNearestRaiderCandidate(village, main);
            if (raider?.Party == null)
            {
                error = "no clean AI raider candidate found";
                return false;
            }

            IFaction raiderFaction = raider.MapFaction;
            IFaction villageFaction = village.MapFaction;
            if (raiderFaction == null || villageFaction == null)
            {
                error = "raid defense faction missing";
                return false;
            }

            if (!FactionManager.IsAtWarAgainstFaction(raiderFaction, villageFaction))
            {
                FactionManager.DeclareWar(raiderFaction, villageFaction);
            }
            // The main party's faction must be at war with the raider's, or it cannot stand on the
            // opposing side. A null main faction skips this declaration.
            if (main.MapFaction != null && !FactionManager.IsAtWarAgainstFaction(main.MapFaction, raiderFaction))
            {
                FactionManager.DeclareWar(main.MapFaction, raiderFaction);
            }

            try
            {
                if (main.CurrentSettlement != null)
                {
                    LeaveSettlementAction.ApplyForParty(main);
                }
            }
            catch
            {
                try { main.CurrentSettlement = null; } catch { }
            }

            // Both parties are set at the same gate and held, so they stay in place when the raid
            // starts.
            raider.Position = village.GatePosition;
            raider.SetMoveModeHold();
            main.Position = village.GatePosition;
            main.SetMoveModeHold();

            StartBattleAction.ApplyStartRaid(raider, village);
            MapEvent mapEvent = village.Party.MapEvent;
            // The raid is confirmed through the village's own map event instead of a return value;
            // a missing or non-raid event is an error.
            if (mapEvent == null || !mapEvent.IsRaid)
            {
                error = "native raid map event was not created";
                return false;
            }

            EncounterManager.StartSettlementEncounter(main, village);
            // The settlement encounter alone does not choose a side, so the main party is attached
            // to the raid's defender side explicitly.
            main.Party.MapEventSide = mapEvent.DefenderSide;
            DiagnosticLog2.Log("[BT TEST] VillageRaidDefenseClient: local raid defense fixture started settlement=" +
                          village.StringId + " raider=" + raider.StringId + " mapEvent=" + mapEvent.StringId +
                          " side=" + (main.Party.MapEventSide?.MissionSide.ToString() ?? "none"));
            result = StateResult("defending:" + village.StringId);
            return true;
        }

        /// <summary>
        /// Ends the player's raid and cleans up. An empty villageId matches any raid; otherwise
        /// only a raid on that settlement is ended. The result is "cleared" or "active", read from
        /// GetActiveRaidSettlementId after the cleanup.
        /// </summary>
        private static bool ClearVillageRaid(
            string villageId,
            out OperationStatus result,
            out string error)
        {
            result = TestResult("");
            error = "";

            try
            {
                MapEvent currentEvent = MapEvent.PlayerMapEvent;
                if (currentEvent?.IsRaid == true &&
                    (string.IsNullOrEmpty(villageId) ||
                     string.Equals(currentEvent.MapEventSettlement?.StringId ?? "", villageId, StringComparison.Ordinal)))
                {
                    // The event is marked as diplomatically finished before it is finalized, so it
                    // ends without a battle result.
                    currentEvent.DiplomaticallyFinished = true;
                    currentEvent.FinalizeEvent();
                }
            }
            catch (Exception ex)
            {
                // An exception while ending the raid returns at once, so the general cleanup below
                // does not run in that case.
                error = ex.GetBaseException().Message;
                return false;
            }

            CleanupPlayerMapEvent();
            DiagnosticLog2.Log("[BT TEST] VillageRaidClient: local raid fixture cleared settlement=" + villageId);
            result = StateResult(string.IsNullOrEmpty(GetActiveRaidSettlementId()) ? "cleared" : "active");
            return true;
        }

        /// <summary>
        /// Prefers the main party's own map event, then the player map event. Only a raid on a
        /// village counts. Otherwise it falls back to the id that RaidSyncBehavior reports for the
        /// world snapshot, and "" when there is none.
        /// </summary>
        private static string GetActiveRaidSettlementId()
        {
            MapEvent mapEvent = MobileParty.MainParty?.MapEvent ?? MapEvent.PlayerMapEvent;
            if (mapEvent?.IsRaid == true && mapEvent.MapEventSettlement?.IsVillage == true)
            {
                return mapEvent.MapEventSettlement.StringId;
            }

            return RaidSyncBehavior.Instance?.GetLocalRaidSettlementIdForWorldSnapshot() ?? "";
        }

        /// <summary>
        /// Returns the village the ghost party is raiding, or "" when the ghost party is missing or
        /// is not in a village raid.
        /// </summary>
        private static string GetGhostRaidSettlementId()
        {
            MapEvent mapEvent = FindGhostParty()?.MapEvent;
            if (mapEvent?.IsRaid == true && mapEvent.MapEventSettlement?.IsVillage == true)
            {
                return mapEvent.MapEventSettlement.StringId;
            }

            return "";
        }

        /// <summary>
        /// The party registered by CoopCampaignBehavior takes priority. Without it, the campaign's
        /// parties are searched, case-insensitively, for a StringId containing "bt_ghost_". Failing
        /// that, the search looks for a StringId containing "bt_" whose leader hero's id contains
        /// the second fragment. It returns null when nothing matches or no campaign is loaded.
        /// </summary>
        private static MobileParty FindGhostParty()
        {
            MobileParty registered = CoopCampaignBehavior.Instance?.RemoteGhostParty;
            if (registered != null)
            {
                return registered;
            }

            MBReadOnlyList<MobileParty> parties = Campaign.Current?.MobileParties;
            if (parties == null)
            {
                return null;
            }

            return parties.FirstOrDefault(p => p?.StringId?.IndexOf("bt_ghost_", StringComparison.OrdinalIgnoreCase) >= 0) ??
                   parties.FirstOrDefault(p => p?.StringId?.IndexOf("bt_", StringComparison.OrdinalIgnoreCase) >= 0 &&
                                                p?.LeaderHero?.StringId?.IndexOf("trade_bo", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Keeps only idle kingdom lord parties other than the main party: active, not in raft
        /// state, and with no map event, siege, besieger camp or target settlement. They must also
        /// be at war with the village's faction, a check skipped when that faction is null. The
        /// choice is the first by StringId order, not by distance, so the same campaign state
        /// always gives the same raider.
        /// </summary>
        private static MobileParty FindNearestRaiderCandidate(Settlement village, MobileParty main)
        {
            Campaign campaign = Campaign.Current;
            if (campaign == null)
            {
                return null;
            }

            return campaign.MobileParties.Where(p =>
                       p?.IsActive == true &&
                       p.Party != null &&
                       !p.IsInRaftState &&
                       p.IsLordParty &&
                       p != main &&
                       p.MapFaction?.IsKingdomFaction == true &&
                       (village.MapFaction == null || FactionManager.IsAtWarAgainstFaction(p.MapFaction, village.MapFaction)) &&
                       p.MapEvent == null &&
                       p.BesiegedSettlement == null &&
                       p.BesiegerCamp == null &&
                       p.TargetSettlement == null)
                   .OrderBy(p => p.StringId)
                   .FirstOrDefault();
        }

        /// <summary>
        /// Smoke check that an encounter can start and yield a decided battle. It clears earlier
        /// state, moves the nearest other party onto the main party, starts and meets the
        /// encounter, starts the battle, then asks IsEncounterBattleDecided. It returns true, with
        /// result value 1, only when that check finds the player side not winning.
        /// </summary>
        private static bool StartStaleEncounterSmoke(
            out OperationStatus result,
            out string error)
        {
            result = TestResult("");
            error = "";

            MobileParty main = MobileParty.MainParty;
            if (Campaign.Current == null || main?.Party == null || !main.IsActive)
            {
                error = "main party not loaded";
                return false;
            }

            CleanupPlayerMapEvent();
            MobileParty enemy = FindNearestOtherParty(main);
            if (enemy?.Party == null)
            {
                error = "no active encounter party found";
                return false;
            }

            try
            {
                // The enemy is placed on the main party's exact position and held, so the
                // encounter can start at once.
                enemy.Position = new CampaignVec2(main.Position.ToVec2(), true);
                enemy.SetMoveModeHold();
                // The suite name is swapped only around StartPartyEncounter. The finally restores
                // the previous name even if that call throws.
                string previousSuite = CoopSession.TestSuiteName;
                CoopSession.TestSuiteName = "spnative-client-stale-encounter-smoke";
                try
                {
                    EncounterManager.StartPartyEncounter(main.Party, enemy.Party);
                }
                finally
                {
                    CoopSession.TestSuiteName = previousSuite;
                }
                if (PlayerEncounter.Current == null)
                {
                    error = "StartPartyEncounter did not create PlayerEncounter for '" + enemy.StringId + "'";
                    return false;
                }

                PlayerEncounter.DoMeeting();
                MapEvent mapEvent = PlayerEncounter.StartBattle();
                if (mapEvent == null)
                {
                    error = "StartBattle did not create map event for '" + enemy.StringId + "'";
                    return false;
                }

                bool playerSideDefeated = IsEncounterBattleDecided(out string stateDetail);
                result = TestResult(
                    playerSideDefeated ? 1 : 0,
                    "enemy=" + enemy.StringId + ";" + stateDetail);
                return playerSideDefeated;
            }
            catch (Exception ex)
            {
                CleanupPlayerMapEvent();
                error = ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>
        /// Creates a shadow map event against the stale encounter's opponent, then checks that the
        /// encounter battle no longer reads as decided. The opponent is found through
        /// PlayerEncounter.Battle first, then the player map event. The shadow event is always
        /// finalized in the finally block, including when the check throws.
        /// </summary>
        private static bool ProbeShadowBattleScene(
            out OperationStatus result,
            out string error)
        {
            result = TestResult("");
            error = "";

            MobileParty main = MobileParty.MainParty;
            if (Campaign.Current == null || main?.Party == null || !main.IsActive)
            {
                error = "main party not loaded";
                return false;
            }

            PartyBase stubOpponent = PlayerEncounter.Battle?.GetLeaderParty(PartyBase.MainParty.OpponentSide);
            if (stubOpponent?.MobileParty == null)
            {
                stubOpponent = MapEvent.PlayerMapEvent?.GetLeaderParty(PartyBase.MainParty.OpponentSide);
            }
            if (stubOpponent?.MobileParty == null)
            {
                error = "no stale encounter opponent found";
                return false;
            }

            MapEvent probe = null;
            try
            {
                probe = ClientSiegeSync.CreateShadowMapEvent(new SceneIdentityPacket
                {
                    BattleId = "e2e-stale",
                    SceneName = "battle_terrain_biome_001",
                    HostIsAttacker = true,
                    ClientIsHostAlly = true,
                    AttackerPartyStringIds = new[] { "<BT:HOST>", "" },
                    DefenderPartyStringIds = new[] { stubOpponent.MobileParty.StringId }
                });
                // Success here is the reverse of the smoke test. Cleared means
                // IsEncounterBattleDecided returned false after the shadow event was created.
                bool cleared = !IsEncounterBattleDecided(out string stateDetail);
                result = TestResult(cleared ? 1 : 0, "shadow=" + (probe != null ? "created" : "null") + ";" + stateDetail);
                return cleared;
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                return false;
            }
            finally
            {
                if (probe != null)
                {
                    ClientSiegeSync.FinalizeShadowEvent(probe);
                }
            }
        }

        /// <summary>
        /// Returns true when the encounter battle's WinningSide differs from the encounter's
        /// PlayerSide, and false when there is no encounter or battle. detail always lists the
        /// state read, for example "encounter=none;battle=none" when nothing is active.
        /// </summary>
        private static bool IsEncounterBattleDecided(out string detail)
        {
            PlayerEncounter encounter = PlayerEncounter.Current;
            MapEvent battle = PlayerEncounter.Battle;
            if (encounter == null || battle == null)
            {
                detail =
                    "encounter=" + (encounter != null ? "active" : "none") + ";" +
                    "battle=" + (battle != null ? battle.StringId : "none");
                return false;
            }

            TaleWorlds.Core.BattleSideEnum playerSide = encounter.PlayerSide;
            BattleSideEnum winningSide = battle.WinningSide;
            bool playerSideDefeated = winningSide != playerSide;
            detail =
                $"encounter=active;battle={battle.StringId};playerSide={playerSide};winningSide={winningSide};" +
                $"hasWinner={battle.HasWinner};state={battle.BattleState}";
            return playerSideDefeated;
        }

        /// <summary>
        /// Checks nine conditions that together mean the main party is completely free. It must not
        /// be in an SP native battle or mission, and must have no encounter or battle, no player or
        /// own map event, and no map event side. It also needs no player siege, besieger camp or
        /// current settlement. The value is 1 only when all nine hold.
        /// </summary>
        private static OperationStatus CaptureSpNativeState()
        {
            MobileParty main = MobileParty.MainParty;
            bool mainFree = !CoopSession.InSpNativeBattle;
            bool noMission = TaleWorlds.MountAndBlade.Mission.Current == null;
            bool noEncounter = PlayerEncounter.Current == null && PlayerEncounter.Battle == null;
            bool noPlayerMapEvent = MapEvent.PlayerMapEvent == null;
            bool noMainMapEvent = main?.MapEvent == null;
            bool noMapEventSide = main?.Party?.MapEventSide == null;
            bool noPlayerSiege = TaleWorlds.CampaignSystem.Siege.PlayerSiege.PlayerSiegeEvent == null;
            bool noBesiegerCamp = main?.BesiegerCamp == null;
            bool noCurrentSettlement = main?.CurrentSettlement == null;
            bool cleared = mainFree &&
                           noMission &&
                           noEncounter &&
                           noPlayerMapEvent &&
                           noMainMapEvent &&
                           noMapEventSide &&
                           noPlayerSiege &&
                           noBesiegerCamp &&
                           noCurrentSettlement;
            // In the detail, inSpNative and mission are 1 when that state is present; encounter
            // and mapEventSide are 1 when present. Ids read "none" when absent, so a fully cleared
            // state reads "inSpNative=0;mission=0;encounter=0;battle=none;...".
            string detail =
                $"inSpNative={(mainFree ? 0 : 1)};" +
                $"mission={(noMission ? 0 : 1)};" +
                $"encounter={(PlayerEncounter.Current != null ? 1 : 0)};" +
                $"battle={PlayerEncounter.Battle?.StringId ?? "none"};" +
                $"playerMapEvent={MapEvent.PlayerMapEvent?.StringId ?? "none"};" +
                $"mainMapEvent={main?.MapEvent?.StringId ?? "none"};" +
                $"mapEventSide={(main?.Party?.MapEventSide != null ? 1 : 0)};" +
                $"playerSiege={TaleWorlds.CampaignSystem.Siege.PlayerSiege.PlayerSiegeEvent?.BesiegedSettlement?.StringId ?? "none"};" +
                $"besiegerCamp={main?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "none"};" +
                $"currentSettlement={main?.CurrentSettlement?.StringId ?? "none"}";
            return TestResult(cleared ? 1 : 0, detail);
        }

        /// <summary>
        /// Passes only when SpNativeBattleBehavior reports that its keep-defender preflight cleanup
        /// ran and CaptureSpNativeState finds the party fully cleared. The marker, the behavior's
        /// cleanup detail and the captured ObservedValue are joined into one detail string.
        /// </summary>
        internal static OperationStatus VerifyKeepDefenderCleanup()
        {
            OperationStatus neutral = CaptureSpNativeState();
            bool markerObserved = SpNativeBattleBehavior.E2EClientKeepDefenderPreflightCleanupObserved;
            bool neutralCleared = neutral.IntValue == 1;
            string detail =
                $"marker={(markerObserved ? 1 : 0)};" +
                "cleanupDetail=" + SpNativeBattleBehavior.E2EClientKeepDefenderPreflightCleanupDetail +
                ";clear=" + neutral.ObservedValue;
            return TestResult((markerObserved && neutralCleared) ? 1 : 0, detail);
        }

        /// <summary>
        /// Starts an encounter with the nearest other party and expects StartPartyEncounterPatch to
        /// suppress it. That is confirmed by its suppression counter rising and by no encounter or
        /// player map event being left. Each failure path after the attempt runs the cleanup, so no
        /// encounter is left behind.
        /// </summary>
        private static bool ProbeUnplannedEncounterSuppression(out string error)
        {
            error = "";

            MobileParty main = MobileParty.MainParty;
            if (Campaign.Current == null || main?.Party == null || !main.IsActive)
            {
                error = "main party not loaded";
                return false;
            }

            CleanupPlayerMapEvent();
            MobileParty other = FindNearestOtherParty(main);
            if (other?.Party == null)
            {
                error = "no active unplanned encounter party found";
                return false;
            }

            // The counter is read before the call, so that only a rise from this attempt counts.
            // An unchanged counter means the encounter was not suppressed.
            int suppressionsBefore = StartPartyEncounterPatch.E2EUnplannedEncounterSuppressions;
            try
            {
                EncounterManager.StartPartyEncounter(main.Party, other.Party);
            }
            catch (Exception ex)
            {
                error = "unplanned encounter probe threw: " + ex.Message;
                return false;
            }

            if (StartPartyEncounterPatch.E2EUnplannedEncounterSuppressions <= suppressionsBefore)
            {
                CleanupPlayerMapEvent();
                error = "unplanned encounter was not suppressed for party '" + other.StringId + "'";
                return false;
            }

            if (PlayerEncounter.Current != null || MapEvent.PlayerMapEvent != null)
            {
                CleanupPlayerMapEvent();
                error = "unplanned encounter left active encounter state for party '" + other.StringId + "'";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Keeps the parties that the filter's IsEligibleNearbyParty accepts and sorts them by its
        /// DistanceSquaredFromOrigin from the source party's position. It returns the first that
        /// DelegateCache's IsBanditParty22 accepts, or else the first in that order, and null when
        /// none are eligible.
        /// </summary>
        private static MobileParty FindNearestOtherParty(MobileParty origin)
        {
            GhostPartyFilter filter = new GhostPartyFilter();
            filter.SourceParty = origin;
            MBReadOnlyList<MobileParty> parties = Campaign.Current?.MobileParties;
            if (parties == null)
            {
                return null;
            }

            // OriginPosition is set after the null check on the party list and before the query,
            // since the sort key measures from it.
            filter.OriginPosition = filter.SourceParty.Position.ToVec2();
            IOrderedEnumerable<MobileParty> sortedByDistance = parties
                .Where(filter.IsEligibleNearbyParty)
                .OrderBy(filter.DistanceSquaredFromOrigin);
            return sortedByDistance.FirstOrDefault(DelegateCache.Instance.IsBanditParty22)
                ?? sortedByDistance.FirstOrDefault();
        }
    }
}
