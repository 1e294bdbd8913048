/*
 * Host-started hideout battles and the host/client battle merge and takeover handshake.
 * StartCoopHideoutBattle checks the hideout, then builds or reuses the native PlayerEncounter,
 * fixes troop counts, arms the ghost-party merge and only then starts the live battle. For
 * pre-encounter merges, the host copies the client roster into the ghost party, records enemy
 * parties in BattleMembership and opens an adoption shell. The host's OnBattleMergeRequest adds
 * the ghost party to the current MapEvent only when the packet's battle id matches the tracked
 * one. The client handlers finish the local encounter and reply with a takeover ack that carries a
 * troop snapshot. Shared fields such as _battleIds, _pendingGhostMergeBattleId and the handled-id
 * sets link these steps across packets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Diagnostics;
using BannerlordTogether.Network;
using BannerlordTogether.SpNativeBattle;
using BannerlordTogether.UI;
using HarmonyLib;
using SandBox.View.Map;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;
using TaleWorlds.ScreenSystem;
using TaleWorlds.SaveSystem;
using TaleWorlds.GauntletUI.Data;

namespace BannerlordTogether
{
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
        // Host-initiated hideout assault / ambush. Preflights all vanilla hideout
        // eligibility gates first, then sets up the native encounter and battle
        // before arming ghost-party merge handling.
        public bool StartCoopHideoutBattle(string settlementId, bool isAmbush, out string detail)
        {
            // detail is set on every exit path: a failure reason on false, or a key=value summary
            // on true.
            detail = "";
            // Only the host builds the native hideout encounter; a client gets "not host" and
            // nothing changes.
            if (!CoopSession.IsHost) { detail = "not host"; return false; }
            var settlement = Settlement.Find(settlementId);
            // A settlement id that is unknown and a settlement with no hideout both fail here with
            // the same message.
            if (settlement?.Hideout == null)
            {
                detail = "settlement '" + settlementId + "' is not a hideout";
                return false;
            }
            // Only preflightSource is reported on failure; blockingText and skippableClear are not
            // read in this method.
            if (!HideoutCoopMenuBehavior.TryValidateVanillaHideoutAttack(
                settlement, isAmbush, out var preflightSource, out var blockingText, out var skippableClear))
            {
                detail = preflightSource;
                return false;
            }

            // An encounter already open at this same hideout is reused; any other open encounter
            // blocks the start instead of being replaced.
            if (PlayerEncounter.Current != null
                && PlayerEncounter.EncounterSettlement != settlement)
            {
                detail = "PlayerEncounter active at different settlement '"
                    + (PlayerEncounter.EncounterSettlement?.StringId ?? "none") + "' (wanted '" + settlementId + "')";
                return false;
            }

            // Teleport first, then PlayerEncounter.Start/SetupFields, then HideoutEncounter.
            if (PlayerEncounter.Current == null)
            {
                try
                {
                    MobileParty.MainParty.Position =
                        new TaleWorlds.CampaignSystem.CampaignVec2(settlement.GetPosition2D, true);
                }
                catch (Exception ex) { detail = "teleport: " + ex.GetBaseException().Message; return false; }
                PlayerEncounter.Start();
                PlayerEncounter.Current.SetupFields(MobileParty.MainParty.Party, settlement.Party);
            }

            // A reused encounter may already have a LocationEncounter, so one is created only when
            // it is missing.
            if (PlayerEncounter.LocationEncounter == null)
            {
                PlayerEncounter.LocationEncounter = new HideoutEncounter(settlement);
                DiagnosticLog2.Write("[HOST SPNATIVE HIDEOUT] created LocationEncounter for settlement='"
                    + settlement.StringId + "'");
            }

            // Troop counts are clamped before StartBattle so the battle is built from the adjusted
            // bandit rosters; Update runs right after to advance the new encounter.
            if (PlayerEncounter.Battle == null)
            {
                ArrangeCoopHideoutTroopCountsForMission(settlement);
                PlayerEncounter.StartBattle();
                PlayerEncounter.Update();
            }

            // This is checked again because StartBattle and Update may still leave no battle, and
            // everything below needs PlayerEncounter.Battle.
            if (PlayerEncounter.Battle == null)
            {
                detail = "PlayerEncounter.StartBattle did not create a hideout MapEvent";
                return false;
            }

            // This runs only once a battle exists, so a failed start leaves the hideout's next
            // attack time unchanged. LeaveEncounter is cleared so the encounter stays open.
            settlement.Hideout.SetNextPossibleAttackTime(
                Campaign.Current.Models.HideoutModel.HideoutHiddenDuration);
            PlayerEncounter.LeaveEncounter = false;
            // The defender top-up applies only to assaults; an ambush keeps the defender roster as
            // arranged.
            if (!isAmbush)
                AdjustCoopHideoutAssaultDefenders(PlayerEncounter.Battle);
            // The healthy bandit count is used only for the log line.
            var initialPopulation = CountHealthyHideoutBandits(settlement);
            DiagnosticLog.Write("[HOST SPNATIVE HIDEOUT] prepared native hideout side effects settlement=" + settlement.StringId + " "
                + $"isAmbush={isAmbush} initialPopulation={initialPopulation}");

            // The merge is armed before the live battle starts; if arming fails, the encounter
            // built above stays in place and false is returned.
            if (!ArmHideoutGhostMerge(out var armInfo))
            {
                detail = "arm failed: " + armInfo;
                return false;
            }
            // NextHideoutIsAmbush is a static handoff read by the live battle, so it must be set
            // just before StartLiveBattleForE2E.
            SpNativeBattleBehavior.NextHideoutIsAmbush = isAmbush;
            try { SpNativeBattleBehavior.Instance?.StartLiveBattleForE2E(); }
            catch (Exception ex) { detail = "StartLiveBattle threw: " + ex.GetBaseException().Message; return false; }
            // On success, detail reports the arm info and whether the session is now in a native
            // battle, with its id.
            detail = $"started;settlement={settlementId};isAmbush={isAmbush};arm={armInfo};"
                     + $"inSpNative={(CoopSession.InSpNativeBattle ? 1 : 0)};battleId={CoopSession.SpNativeBattleId}";
            return true;
        }

        /// <summary>
        /// Clamps the total regular troops across the hideout's bandit parties to the range
        /// [minimum, maximum], where maximum is the first-fight cap plus the boss-fight cap. With
        /// caps 10 and 1 and a total of 14, three non-hero troops are removed one at a time; with a
        /// minimum of 8 and a total of 5, three troops are added.
        /// </summary>
        private static void ArrangeCoopHideoutTroopCountsForMission(Settlement settlement)
        {
            // With no hideout or no bandit density model there are no limits to apply, so the
            // rosters are left alone.
            if (settlement?.Hideout == null || Campaign.Current?.Models?.BanditDensityModel == null) return;
            var minimum = Campaign.Current.Models.BanditDensityModel.NumberOfMinimumBanditTroopsInHideoutMission;
            var maximum = Campaign.Current.Models.BanditDensityModel.NumberOfMaximumTroopCountForFirstFightInHideout
                + Campaign.Current.Models.BanditDensityModel.NumberOfMaximumTroopCountForBossFightInHideout;
            // The party list is taken once, so a party emptied in the loop stays in it; later
            // passes skip it through the TotalRegulars > 0 check.
            var parties = settlement.Parties.Where(p => p.IsBandit).ToList();
            var total = parties.Sum(p => p.MemberRoster.TotalRegulars);
            while (total > maximum)
            {
                // Each pass removes one troop of the first non-hero roster element from the first
                // party that still has regulars, so trimming drains parties in list order.
                var party = parties.FirstOrDefault(p => p.MemberRoster.TotalRegulars > 0);
                var troop = party?.MemberRoster.GetTroopRoster().FirstOrDefault(e => !e.Character.IsHero);
                // If no party or non-hero troop is found, the loop stops, which can leave the
                // total above maximum instead of looping forever.
                if (party == null || troop == null || troop.Value.Character == null) break;
                party.MemberRoster.AddToCounts(troop.Value.Character, -1);
                total--;
            }
            while (total < minimum)
            {
                // Each pass copies the first non-hero troop type of the first bandit party. If
                // that party has no non-hero troops, the loop stops even when other parties have
                // some.
                var party = parties.FirstOrDefault(p => p.IsBandit);
                var bandit = party?.MemberRoster.GetTroopRoster().FirstOrDefault(e => !e.Character.IsHero);
                if (party == null || bandit == null || bandit.Value.Character == null) break;
                party.MemberRoster.AddToCounts(bandit.Value.Character, 1);
                total++;
            }
        }

        /// <summary>
        /// Tops up assault defenders to at least 25 healthy troops. For example, 18 healthy troops
        /// across mobile defender parties leads to 7 of the culture's BanditBandit being added to
        /// the first mobile defender. Non-mobile defender parties are neither counted nor topped
        /// up.
        /// </summary>
        private static void AdjustCoopHideoutAssaultDefenders(MapEvent mapEvent)
        {
            int defenderHealthy = 0;
            MapEventParty defender = null;
            foreach (var party in mapEvent.PartiesOnSide(BattleSideEnum.Defender))
            {
                if (party?.Party?.IsMobile != true) continue;
                if (defender == null) defender = party;
                defenderHealthy += party.Party.MemberRoster.TotalHealthyCount;
            }
            // There is no top-up when there is no mobile defender or at least 25 are already
            // healthy. A missing culture or BanditBandit troop also skips it.
            if (defender == null || defenderHealthy >= 25) return;
            var bandit = defender.Party.Culture?.BanditBandit;
            if (bandit == null) return;
            defender.Party.MemberRoster.AddToCounts(bandit, 25 - defenderHealthy);
        }

        /// <summary>
        /// Sums Number minus WoundedNumber over every roster element of each bandit party at the
        /// settlement, heroes included; a null settlement gives 0.
        /// </summary>
        private static int CountHealthyHideoutBandits(Settlement settlement)
        {
            int healthy = 0;
            foreach (var party in settlement?.Parties ?? System.Linq.Enumerable.Empty<MobileParty>())
            {
                if (!party.IsBandit) continue;
                foreach (var element in party.MemberRoster.GetTroopRoster())
                    healthy += element.Number - element.WoundedNumber;
            }
            return healthy;
        }

        /// <summary>
        /// Request id 0 means no request and changes nothing. Each enemy id that resolves to an
        /// active party, other than the main party and not a ghost party, is added to
        /// BattleMembership. Ids that resolve to nothing are skipped silently.
        /// </summary>
        private void PreparePreEncounterBattleTracking(uint requestId, string[] enemyPartyIds, string preferredEnemyPartyId)
        {
            if (requestId == 0) return;
            BattleMembership.EnsureBattle(requestId);
            foreach (var enemyPartyId in enemyPartyIds ?? Array.Empty<string>())
            {
                var enemyParty = Campaign.Current?.MobileParties?
                    .FirstOrDefault(p => p.StringId == enemyPartyId);
                if (enemyParty != null && enemyParty.IsActive
                    && enemyParty != MobileParty.MainParty
                    && !CoopSession.GhostPartyIds.Contains(enemyParty.StringId))
                    BattleMembership.AddParty(requestId, enemyParty);
            }
            // The preferred enemy is stored per request, with null kept as empty; a second call
            // for the same request overwrites it.
            _pendingTakeoverEnemyPartyIds[requestId] = preferredEnemyPartyId ?? string.Empty;
        }

        /// <summary>
        /// Host only, and not for request 0. When the ghost party is found, its roster is refreshed
        /// from the client's snapshot; if not, arming continues with only a log line. Tracking runs
        /// before GetPartiesOf so the adoption shell's participant list includes the enemy parties
        /// just registered.
        /// </summary>
        private void ArmPreEncounterGhostMerge(
            uint requestId,
            string[] enemyPartyIds,
            string preferredEnemyPartyId,
            TroopRosterSnapshot clientTroopRoster,
            string source)
        {
            if (!CoopSession.IsHost || requestId == 0) return;
            var ghostParty = FindGhostParty("");
            if (ghostParty != null)
                UpdateGhostRosterFromSnapshot(ghostParty, clientTroopRoster);
            else
                DiagnosticLog.Write("[HOST MERGE] " + source + ": ghost party not found while arming pre-encounter merge");
            PreparePreEncounterBattleTracking(requestId, enemyPartyIds, preferredEnemyPartyId);
            // The pending merge id and the time it was armed are recorded together; each call
            // replaces both.
            _pendingGhostMergeBattleId = requestId;
            _pendingGhostMergeArmedUtc = DateTime.UtcNow;
            // Remote companions are copied onto the ghost party only when it exists and the
            // live-battle menu option is currently enabled.
            if (ghostParty != null && SpNativeBattleBehavior.IsCurrentLiveBattleMenuOptionEnabled())
                Campaign.Current?.GetCampaignBehavior<CoopClientPlayerStateBehavior>()
                    ?.ApplyRemoteMainPartyCompanionsToGhostParty(ghostParty, source);
            var participantPartyIds = BattleMembership.GetPartiesOf(requestId).ToArray();
            BeginBattleAdoptionShell(
                requestId,
                AdoptionState.Enabled,
                participantPartyIds,
                participantPartyIds);
            DiagnosticLog.Write(
                $"[HOST MERGE] {source}: armed pre-encounter merge requestId={requestId} " +
                "preferred=" + preferredEnemyPartyId +
                " parties=" + string.Join(",", participantPartyIds));
        }

        /// <summary>
        /// Returns true if the encounter menu is already active, or after switching to
        /// encounter_meeting. It declines when there is no encounter or a battle simulation is
        /// running.
        /// </summary>
        private bool TryPromoteLocalPreBattleEncounterToMenu(string source)
        {
            if (PlayerEncounter.Current == null)
            {
                DiagnosticLog.Write("[HOST MERGE] " + source + ": pre-encounter promotion skipped reason=no-player-encounter");
                return false;
            }
            if (PlayerEncounter.CurrentBattleSimulation != null)
            {
                DiagnosticLog.Write("[HOST MERGE] " + source + ": pre-encounter promotion skipped reason=simulation-active");
                return false;
            }

            // Failures from ending the conversation and from SetMeetingDone are only logged, so
            // the menu step below still runs after either fails.
            try
            {
                if (Campaign.Current?.ConversationManager?.IsConversationInProgress ?? false)
                    Campaign.Current.ConversationManager.EndConversation();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write("[HOST MERGE] " + source + ": EndConversation failed ex=" + ex.Message);
            }

            try
            {
                PlayerEncounter.SetMeetingDone();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write("[HOST MERGE] " + source + ": SetMeetingDone failed ex=" + ex.Message);
            }

            try
            {
                var activeMenu = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none";
                if (activeMenu == "encounter")
                    return true;
                // ActivateGameMenu is used when no menu context exists and SwitchToMenu when one
                // does; activeMenu holds the menu in place before the switch.
                if (Campaign.Current?.CurrentMenuContext == null)
                    GameMenu.ActivateGameMenu("encounter_meeting");
                else
                    GameMenu.SwitchToMenu("encounter_meeting");
                DiagnosticLog.Write("[HOST MERGE] " + source + ": promoted pre-battle conversation activeMenu=" + activeMenu);
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write("[HOST MERGE] " + source + ": menu promotion failed ex=" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true only when a conversation was in progress and EndConversation did not throw.
        /// The context is captured first so the log shows what was ended.
        /// </summary>
        private bool TryEndLocalConversationForTakeover(string source)
        {
            var campaign = Campaign.Current;
            ConversationManager conversationManager = campaign?.ConversationManager;
            var inProgress = conversationManager?.IsConversationInProgress ?? false;
            var context = campaign?.CurrentConversationContext.ToString() ?? "none";
            var role = CoopSession.IsHost ? "HOST" : "CLIENT";
            if (!inProgress)
            {
                DiagnosticLog.Write("[" + role + " MERGE] " + source + ": no local conversation to end context=" + context);
                return false;
            }

            try
            {
                conversationManager.EndConversation();
                DiagnosticLog.Write("[" + role + " MERGE] " + source + ": ended local conversation context=" + context);
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write("[" + role + " MERGE] " + source + ": EndConversation failed context=" + context + " ex=" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the first id that resolves to an active party, other than the main party and not
        /// a ghost party, using the same filter as PreparePreEncounterBattleTracking. For ids [a,
        /// b] where a is inactive and b is active, b is returned. If none qualify, it falls back to
        /// the encountered mobile party's id, or an empty string.
        /// </summary>
        private string SelectPreferredPreEncounterEnemyId(string[] enemyPartyIds)
        {
            foreach (var enemyPartyId in enemyPartyIds ?? Array.Empty<string>())
            {
                if (string.IsNullOrEmpty(enemyPartyId)) continue;
                var enemyParty = Campaign.Current?.MobileParties?
                    .FirstOrDefault(p => p.StringId == enemyPartyId);
                if (enemyParty != null && enemyParty.IsActive
                    && enemyParty != MobileParty.MainParty
                    && !CoopSession.GhostPartyIds.Contains(enemyParty.StringId))
                    return enemyPartyId;
            }
            return PlayerEncounter.EncounteredMobileParty?.StringId ?? string.Empty;
        }

        /// <summary>
        /// A packet matches when the local encounter has no running simulation and either the
        /// encountered party's id or any party in _localEncounterHeldPartyIds is among the packet's
        /// enemies or the preferred id. Ids are compared ordinally.
        /// </summary>
        private bool DoesPacketMatchLocalPreBattleEncounter(string[] enemyPartyIds, string preferredEnemyId)
        {
            if (PlayerEncounter.Current == null)
                return false;
            if (PlayerEncounter.CurrentBattleSimulation != null)
                return false;

            var set = new HashSet<string>(enemyPartyIds ?? Array.Empty<string>(), StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(preferredEnemyId)) set.Add(preferredEnemyId);

            var encounterParty = PlayerEncounter.EncounteredMobileParty;
            if (encounterParty != null && set.Contains(encounterParty.StringId))
                return true;

            if (_localEncounterHeldPartyIds.Overlaps(set))
                return true;

            return false;
        }

        /// <summary>
        /// Host-side answer to a client's request to join the current battle. Each path ends by
        /// sending exactly one confirm or decline for the packet's HostBattleId.
        /// </summary>
        internal void OnBattleMergeRequest(BattleMergeRequestPacket packet)
        {
            if (!CoopSession.IsHost) return;

            DiagnosticLog.Write(
                $"[HOST MERGE] OnBattleMergeRequest battleId={packet.HostBattleId} clientTroops={packet.ClientTroopRoster.TroopTypeIds?.Length ?? 0}");

            // Once a client is merged, any later request is confirmed with its own id without
            // checking it against the merged battle.
            if (_mergedClientParticipating)
            {
                DiagnosticLog.Write(
                    $"[HOST MERGE] Re-confirm — merge already active for battle={_mergedClientBattleId}, re-confirming for incoming battleId={packet.HostBattleId}");
                SendBattleMergeConfirm(packet.HostBattleId);
                return;
            }

            // trackedBattleId is worked out only for the diagnostic line; the merge check below
            // looks the id up again.
            var mapEvent = MapEvent.PlayerMapEvent;
            var hasSimulation = PlayerEncounter.CurrentBattleSimulation != null;
            string trackedBattleId;
            if (mapEvent != null && _battleIds.TryGetValue(mapEvent, out var tracked))
                trackedBattleId = tracked.ToString();
            else
                trackedBattleId = "none";

            DiagnosticLog.Write(
                $"[HOST MERGE] mapEvent={mapEvent != null} finalized={mapEvent?.IsFinalized} sim={hasSimulation} trackedBattleId={trackedBattleId} requestedBattleId={packet.HostBattleId}");

            // A merge needs a live, unfinished player MapEvent whose tracked id equals the
            // requested id. A running simulation declines the request even when the ids match.
            var mapEventValidForMerge = mapEvent != null
                && !mapEvent.IsFinalized
                && _battleIds.TryGetValue(mapEvent, out var trackedId)
                && trackedId == packet.HostBattleId;
            if (!mapEventValidForMerge || hasSimulation)
            {
                DiagnosticLog.Write($"[HOST MERGE] Decline — sim active or mapEvent invalid or mismatch (valid={mapEventValidForMerge} sim={hasSimulation})");
                SendBattleMergeDecline(packet.HostBattleId);
                return;
            }

            // Without the ghost party there is nothing to carry the client's troops, so the
            // request is declined.
            var ghostParty = FindGhostParty("");
            if (ghostParty == null)
            {
                DiagnosticLog.Write("[HOST MERGE] Decline — ghost party not found");
                SendBattleMergeDecline(packet.HostBattleId);
                return;
            }

            // Copy client roster into ghost party before it joins the MapEvent
            UpdateGhostRosterFromSnapshot(ghostParty, packet.ClientTroopRoster);

            // Add ghost party to the host's MapEvent
            if (!TryAddGhostToMapEvent(mapEvent, packet.HostBattleId))
            {
                // Because the roster was copied first, a failed add leaves the ghost party holding
                // the client snapshot while the client is declined.
                SendBattleMergeDecline(packet.HostBattleId);
                return;
            }

            // Notify host player
            InformationManager.DisplayMessage(new InformationMessage(
                "[BT] Your ally's forces have joined your battle.", Colors.Yellow));

            SendBattleMergeConfirm(packet.HostBattleId);
        }

        /// <summary>
        /// On the client, a confirm is only logged; no state changes here.
        /// </summary>
        internal void OnBattleMergeConfirm(BattleMergeConfirmPacket packet)
        {
            if (!CoopSession.IsClient) return;
            DiagnosticLog.Write(
                $"[CLIENT MERGE] OnBattleMergeConfirm battleId={packet.BattleId}");
        }

        /// <summary>
        /// A decline drops the pending request and closes the waiting panel, so the client goes
        /// back to fighting on its own.
        /// </summary>
        internal void OnBattleMergeDecline(BattleMergeDeclinePacket packet)
        {
            if (!CoopSession.IsClient) return;
            DiagnosticLog.Write(
                $"[CLIENT MERGE] OnBattleMergeDecline battleId={packet.HostBattleId}");
            _pendingMergeRequestBattleIds.Remove(packet.HostBattleId);
            ClearClientMergedFieldBattleWaitPanel(packet.HostBattleId, "merge-decline");
            InformationManager.DisplayMessage(new InformationMessage(
                "[BT] Could not join host's battle — fighting separately.",
                Color.FromUint(0xAAAAAAFF)));
        }

        /// <summary>
        /// Client handler for the host taking over an open field battle. A battle id already in
        /// _clientAwaitingHostTakeoverBattleIds is ignored as a duplicate, so the encounter is
        /// finished and the ack sent at most once per id while it stays in that set.
        /// </summary>
        internal void OnBattleTakeover(BattleTakeoverPacket packet)
        {
            if (!CoopSession.IsClient) return;
            if (_clientAwaitingHostTakeoverBattleIds.Contains(packet.ClientBattleId))
            {
                DiagnosticLog.Write(
                    $"[CLIENT MERGE] Duplicate OnBattleTakeover ignored battleId={packet.ClientBattleId}");
                return;
            }
            DiagnosticLog.Write(
                $"[CLIENT MERGE] OnBattleTakeover clientBattle={packet.ClientBattleId} enemyParties={packet.EnemyPartyIds?.Length ?? 0}");
            DiagnosticLog.Write(
                $"[CLIENT MERGE] PlayerEncounter.IsActive={PlayerEncounter.IsActive} sim={PlayerEncounter.CurrentBattleSimulation != null}");
            LogClientTakeoverEncounterSnapshot("OnBattleTakeover:before-finish", packet.ClientBattleId, null, null,
                $"enemyParties={packet.EnemyPartyIds?.Length ?? 0}");
            // The wait state and panel are entered before the local encounter is finished.
            EnterClientHostTakeoverWait(packet.ClientBattleId);
            BeginClientMergedFieldBattleWaitPanel(
                packet.ClientBattleId,
                "Host Took Command",
                "The host is resolving this field battle for both parties.",
                "OnBattleTakeover");
            InformationManager.DisplayMessage(new InformationMessage(
                "[BT] Host has taken command of this battle — your forces will fight alongside them.",
                Colors.Yellow));

            // With a simulation already running, Finish is skipped but the ack below is still
            // sent. Without one, the conversation is ended first and Finish(true) runs, with any
            // exception only logged.
            if (PlayerEncounter.IsActive)
            {
                if (PlayerEncounter.CurrentBattleSimulation != null)
                {
                    DiagnosticLog.Write("[CLIENT MERGE] BattleSimulation already running — skipping Finish(); client will fight independently.");
                }
                else
                {
                    TryEndLocalConversationForTakeover("OnBattleTakeover");
                    DiagnosticLog.Write("[CLIENT MERGE] Calling PlayerEncounter.Finish()...");
                    try
                    {
                        PlayerEncounter.Finish(true);
                        DiagnosticLog.Write("[CLIENT MERGE] PlayerEncounter.Finish() completed.");
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog.Write("[CLIENT MERGE] PlayerEncounter.Finish() threw: " + ex.Message);
                    }
                }
            }
            else
            {
                DiagnosticLog.Write("[CLIENT MERGE] No active PlayerEncounter to finish.");
            }

            LogClientTakeoverEncounterSnapshot("OnBattleTakeover:after-finish", packet.ClientBattleId, null, null, "");

            // The ack echoes the client battle id and carries a fresh troop snapshot for the host
            // to load into the ghost party. If CoopSession.Client is null, nothing is sent.
            var ack = new BattleTakeoverAckPacket
            {
                ClientBattleId = packet.ClientBattleId,
                ClientTroopRoster = BuildClientTroopSnapshot()
            };
            var raw = PacketSerializer.SerializeBattleTakeoverAck(ack);
            DiagnosticLog.Write($"[CLIENT MERGE] Send TakeoverAck troops={ack.ClientTroopRoster.TroopTypeIds?.Length ?? 0}");
            CoopSession.Client?.SendRaw(raw);
        }

        /// <summary>
        /// Client handler for a takeover before any battle exists. Request id 0 is ignored, and
        /// HashSet.Add returning false marks a repeat that is dropped before any side effects.
        /// </summary>
        internal void OnBattlePreEncounterTakeover(BattlePreEncounterTakeoverPacket packet)
        {
            if (!CoopSession.IsClient || packet.RequestId == 0) return;

            if (!_handledPreEncounterTakeoverRequestIds.Add(packet.RequestId))
            {
                DiagnosticLog.Write($"[CLIENT MERGE] Duplicate PreEncounterTakeover ignored requestId={packet.RequestId}");
                return;
            }

            DiagnosticLog.Write($"[CLIENT MERGE] OnPreEncounterTakeover requestId={packet.RequestId} " +
                                $"enemies={packet.EnemyPartyIds?.Length ?? 0} encounter={PlayerEncounter.IsActive} " +
                                $"sim={PlayerEncounter.CurrentBattleSimulation != null}");
            InformationManager.DisplayMessage(new InformationMessage(
                "[BT] Host has taken command of this battle — your forces will fight alongside them.",
                Colors.Yellow));
            // Only the first enemy id decides the kind. A field-like party marks the request as
            // battle type 1 and opens the waiting panel; other kinds skip both.
            var primaryEnemyId = (packet.EnemyPartyIds ?? Array.Empty<string>()).FirstOrDefault();
            if (IsLikelyFieldPreEncounterParty(primaryEnemyId))
            {
                _battleTypesById[packet.RequestId] = (byte)1;
                BeginClientMergedFieldBattleWaitPanel(packet.RequestId, "Host Took Command", "The host is resolving this field battle for both parties.", "OnBattlePreEncounterTakeover");
            }
            if (PlayerEncounter.IsActive)
            {
                if (PlayerEncounter.CurrentBattleSimulation != null)
                {
                    DiagnosticLog.Write("[CLIENT MERGE] PreEncounterTakeover skipped Finish because simulation is active");
                }
                else
                {
                    // Unlike OnBattleTakeover, ending the conversation sits inside the same try as
                    // Finish, so an exception from either is only logged.
                    try
                    {
                        TryEndLocalConversationForTakeover("OnPreEncounterTakeover");
                        PlayerEncounter.Finish(true);
                        DiagnosticLog.Write("[CLIENT MERGE] PreEncounterTakeover finished local pre-battle encounter");
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog.Write("[CLIENT MERGE] PreEncounterTakeover Finish failed ex=" + ex.Message);
                    }
                }
            }

            // The pre-encounter ack reuses BattleTakeoverAckPacket and puts the request id in
            // ClientBattleId. It is sent even when Finish was skipped or failed.
            var ack = new BattleTakeoverAckPacket
            {
                ClientBattleId = packet.RequestId,
                ClientTroopRoster = BuildClientTroopSnapshot()
            };
            var raw = PacketSerializer.SerializeBattleTakeoverAck(ack);
            DiagnosticLog.Write($"[CLIENT MERGE] Send PreEncounterTakeoverAck requestId={packet.RequestId} troops={ack.ClientTroopRoster.TroopTypeIds?.Length ?? 0}");
            CoopSession.Client?.SendRaw(raw);
        }

    }
}
