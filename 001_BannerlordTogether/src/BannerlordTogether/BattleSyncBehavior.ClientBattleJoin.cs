/*
 * Client-side steps for handing an AI battle over to a joining player: attaching parties to map
 * event sides, steering the local player encounter onto the join_encounter menu, clearing or
 * keeping a pending encounter, and building the participant snapshot and the join, abort and
 * acknowledgement packets sent to the host. When a join fails after the host has acknowledged it,
 * AbortClientBattleJoinAfterHostAck logs telemetry, drops the pending request and adoption,
 * releases the local freeze on the battle's parties and tells the host. State is shared through
 * _pendingBattleAdoptions, the held-party collections, the stored side id tables, BattleMembership
 * and ClientAiBattleJoinCoordinator. Telemetry that reads campaign state is moved onto the
 * campaign thread through a queue that FlushQueuedTakeoverTelemetry drains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.MBBindingLists;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using TaleWorlds.Engine;
using TaleWorlds.Engine.Screens;
using TaleWorlds.MountAndBlade.View;
using TaleWorlds.MountAndBlade.View.Screens;
using TaleWorlds.ScreenSystem;
using TaleWorlds.InputSystem;
using BannerlordTogether.Network;
using BannerlordTogether.Patches;
using BannerlordTogether.UI;
using BannerlordTogether.Diagnostics;
using Diagnostics;
using HarmonyLib;

namespace BannerlordTogether
{
    public partial class BattleSyncBehavior : TaleWorlds.CampaignSystem.CampaignBehaviorBase
    {
        /// <summary>
        /// Puts each listed party on the given map event side and records it in BattleMembership
        /// for the battle. It keeps going after a failure, so the result is true only if every id
        /// ends up on this map event and on the expected mission side.
        /// </summary>
        private bool AttachClientTakeoverSideParties(
            uint battleId,
            MapEventSide side,
            string[] partyIds,
            string sideName)
        {
            // A null side or an empty or null id list counts as failure, not as a vacuous success.
            if (side == null || partyIds == null || partyIds.Length == 0)
            {
                return false;
            }

            bool allAttached = true;
            foreach (string partyId in partyIds)
            {
                MobileParty party = FindMobilePartyById(partyId);
                // An inactive party counts the same as one that cannot be found locally.
                if (party?.Party == null || !party.IsActive)
                {
                    DiagnosticLog.Info(
                        $"[CLIENT TAKEOVER] Authoritative side attach failed battleId={battleId} " +
                        $"side={sideName} party={partyId} reason=missing-local-party");
                    allAttached = false;
                    continue;
                }

                MapEventSide existingSide = party.Party.MapEventSide;
                // A party that is already in this map event is not reassigned. It passes only if
                // it sits on the same mission side. For example, a party found on the defender
                // side when the attacker side is expected fails with wrong-existing-side.
                if (existingSide?.MapEvent == side.MapEvent)
                {
                    if (existingSide.MissionSide != side.MissionSide)
                    {
                        DiagnosticLog.Info(
                            $"[CLIENT TAKEOVER] Authoritative side attach failed battleId={battleId} " +
                            $"side={sideName} party={partyId} reason=wrong-existing-side " +
                            $"existing={existingSide.MissionSide} expected={side.MissionSide}");
                        allAttached = false;
                    }

                    continue;
                }

                // A party that belongs to a different map event is left alone rather than pulled
                // out of it.
                if (existingSide != null)
                {
                    DiagnosticLog.Info(
                        $"[CLIENT TAKEOVER] Authoritative side attach failed battleId={battleId} " +
                        $"side={sideName} party={partyId} reason=other-active-map-event " +
                        $"existing={existingSide.MapEvent?.StringId ?? "none"}");
                    allAttached = false;
                    continue;
                }

                try
                {
                    // The side is assigned before the membership entry is added, so if the
                    // assignment throws, BattleMembership never records the party.
                    party.Party.MapEventSide = side;
                    BattleMembership.AddParty(battleId, party);
                    DiagnosticLog.Info(
                        $"[CLIENT TAKEOVER] Authoritative side attached battleId={battleId} " +
                        $"side={sideName} party={partyId}");
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Info(
                        $"[CLIENT TAKEOVER] Authoritative side attach failed battleId={battleId} " +
                        $"side={sideName} party={partyId} reason=exception ex={ex.GetBaseException().Message}");
                    allAttached = false;
                }
            }

            return allAttached;
        }

        /// <summary>
        /// Brings the local player onto the join_encounter menu for the encountered party along one
        /// of three paths. If an encounter with that party is already open and the party has a map
        /// event, the menu is retargeted. If the encounter is open but no adopted map event exists
        /// and the menu is not join_encounter yet, the join is aborted. In every other case a fresh
        /// party encounter is started.
        /// </summary>
        private void PrepareClientTakeoverJoinSurface(uint battleId, MobileParty encounteredParty)
        {
            string menuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none";
            MobileParty encounteredMobileParty = PlayerEncounter.EncounteredMobileParty;
            // The active encounter counts only when its encountered party has the same StringId as
            // the target, compared ordinally.
            bool hasActiveEncounterForTarget =
                PlayerEncounter.Current != null &&
                encounteredMobileParty != null &&
                string.Equals(encounteredMobileParty.StringId, encounteredParty.StringId, StringComparison.Ordinal);

            if (hasActiveEncounterForTarget && encounteredParty.MapEvent != null)
            {
                ClientAiBattleJoinCoordinator.ArmJoinSurfaceOwnership(
                    battleId,
                    "retarget-active-encounter");
                LogClientTakeoverEncounterSnapshot(
                    "JoinSurface:retarget-before-menu",
                    battleId,
                    encounteredParty.MapEvent,
                    encounteredParty,
                    "beforeMenu=" + menuId);
                // Marking the meeting done comes before the menu switch. A false result is logged
                // inside the helper and does not stop the switch.
                TryMarkMeetingDoneForTakeover("client-takeover-retarget-join-surface");
                try
                {
                    // With no menu context there is nothing to switch from, so the menu has to be
                    // activated instead.
                    if (Campaign.Current?.CurrentMenuContext == null)
                    {
                        GameMenu.ActivateGameMenu("join_encounter");
                    }
                    else
                    {
                        GameMenu.SwitchToMenu("join_encounter");
                    }
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Info(
                        "[CLIENT TAKEOVER] Failed to retarget active encounter to join surface " +
                        $"battleId={battleId} menu={menuId} ex={ex.GetBaseException().Message}");
                    // If the retarget throws, the method returns without aborting and without
                    // starting a new encounter.
                    return;
                }

                string afterMenu = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none";
                DiagnosticLog.Info(
                    $"[CLIENT TAKEOVER] Retargeted active encounter to join surface battleId={battleId} " +
                    $"encountered={encounteredParty.StringId} beforeMenu={menuId} afterMenu={afterMenu} " +
                    $"playerEncounter={(PlayerEncounter.Current != null)} " +
                    $"mainMapEvent={(MobileParty.MainParty?.MapEvent != null)} " +
                    $"encounteredMapEvent={(encounteredParty.MapEvent != null)}");
                LogClientTakeoverEncounterSnapshot(
                    "JoinSurface:retarget-after-menu",
                    battleId,
                    encounteredParty.MapEvent,
                    encounteredParty,
                    "beforeMenu=" + menuId + " afterMenu=" + afterMenu);
                return;
            }

            // This path is reached only when the first branch did not run, so the target's map
            // event is missing here. Without a main-party map event and off the join menu,
            // starting another encounter is not attempted.
            if (hasActiveEncounterForTarget &&
                MobileParty.MainParty?.MapEvent == null &&
                !string.Equals(menuId, "join_encounter", StringComparison.Ordinal))
            {
                DiagnosticLog.Info(
                    $"[CLIENT TAKEOVER] Join surface blocked battleId={battleId} " +
                    $"reason=missing-adopted-map-event encountered={encounteredParty.StringId} " +
                    $"beforeMenu={menuId} playerEncounter={(PlayerEncounter.Current != null)} " +
                    $"mainMapEvent={(MobileParty.MainParty?.MapEvent != null)} " +
                    $"encounteredMapEvent={(encounteredParty.MapEvent != null)}");
                // Aborting here tells the host and releases the freeze, because the join cannot go
                // on without the adopted map event.
                AbortClientBattleJoinAfterHostAck(battleId, "missing-adopted-map-event");
                return;
            }

            // The fallback path arms adoption re-entry and join-surface ownership before the
            // encounter starts, so that state is already in place when StartPartyEncounter opens
            // its menus.
            ArmBattleAdoptionJoinSurfaceReentry(battleId, "client-takeover-host-ack");
            ClientAiBattleJoinCoordinator.ArmJoinSurfaceOwnership(
                battleId,
                "start-party-encounter");
            LogClientTakeoverEncounterSnapshot(
                "JoinSurface:start-party-before",
                battleId,
                encounteredParty.MapEvent,
                encounteredParty,
                "beforeMenu=" + menuId);
            // Assumes MobileParty.MainParty is non-null here, since its Party is dereferenced
            // without a check.
            EncounterManager.StartPartyEncounter(MobileParty.MainParty.Party, encounteredParty.Party);
            string menuIdAfter = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none";
            DiagnosticLog.Info(
                $"[CLIENT TAKEOVER] Join surface requested battleId={battleId} " +
                $"encountered={encounteredParty.StringId} " +
                $"beforeMenu={menuId} afterMenu={menuIdAfter} " +
                $"playerEncounter={(PlayerEncounter.Current != null)} " +
                $"mainMapEvent={(MobileParty.MainParty?.MapEvent != null)} " +
                $"encounteredMapEvent={(encounteredParty.MapEvent != null)}");
            LogClientTakeoverEncounterSnapshot(
                "JoinSurface:start-party-after",
                battleId,
                encounteredParty.MapEvent,
                encounteredParty,
                "beforeMenu=" + menuId + " afterMenu=" + menuIdAfter);
        }

        /// <summary>
        /// Removes a pending player encounter with the given party before the battle is adopted
        /// locally. It returns false only when this is not a client, when the party is null, or
        /// when PlayerEncounter.Finish throws. Every skip or preserve case returns true, so callers
        /// can go on.
        /// </summary>
        private bool ClearClientTakeoverPendingEncounter(
            uint battleId,
            MobileParty encounteredParty,
            string source,
            bool allowFinish = true,
            bool allowBattleInterruption = false)
        {
            if (!CoopSession.IsClient || encounteredParty == null)
            {
                return false;
            }

            string menuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none";
            MobileParty activeEncounteredParty = PlayerEncounter.EncounteredMobileParty;
            bool hasActiveEncounter =
                PlayerEncounter.Current != null &&
                activeEncounteredParty != null &&
                string.Equals(activeEncounteredParty.StringId, encounteredParty.StringId, StringComparison.Ordinal);
            // A conversation counts only when it belongs to the matching encounter, so a
            // conversation with some other party never triggers cleanup here.
            bool hasActiveConversation =
                (Campaign.Current?.ConversationManager?.IsConversationInProgress ?? false) &&
                hasActiveEncounter;

            if (!hasActiveEncounter && !hasActiveConversation)
            {
                DiagnosticLog.Info(
                    $"[CLIENT TAKEOVER] Pending encounter clear skipped battleId={battleId} " +
                    $"source={source} reason=no-active-encounter menu={menuId}");
                return true;
            }

            // An existing map event on either party means the encounter has moved on to a battle,
            // so it is left in place.
            // allowBattleInterruption lets the caller finish the encounter all the same.
            if (!allowBattleInterruption && (MobileParty.MainParty?.MapEvent != null || encounteredParty.MapEvent != null))
            {
                DiagnosticLog.Info(
                    $"[CLIENT TAKEOVER] Pending encounter clear skipped battleId={battleId} " +
                    $"source={source} reason=map-event-active menu={menuId} " +
                    $"mainMapEvent={(MobileParty.MainParty?.MapEvent != null)} " +
                    $"encounteredMapEvent={(encounteredParty.MapEvent != null)}");
                return true;
            }

            // The conversation is ended before PlayerEncounter.Current is checked, because ending
            // it may already have closed the encounter.
            if (hasActiveConversation)
            {
                TryEndLocalConversationForTakeover(source);
            }

            // If no encounter is left after the conversation is ended, there is nothing to finish.
            if (PlayerEncounter.Current == null)
            {
                DiagnosticLog.Info(
                    $"[CLIENT TAKEOVER] Pending encounter clear complete battleId={battleId} " +
                    $"source={source} menu={menuId} playerEncounter=0");
                return true;
            }

            // With allowFinish false the encounter is kept open on purpose, so that
            // PrepareClientTakeoverJoinSurface can retarget it onto the join menu rather than
            // start a new one.
            if (!allowFinish)
            {
                DiagnosticLog.Info(
                    $"[CLIENT TAKEOVER] Pending encounter preserved for retarget battleId={battleId} " +
                    $"source={source} menu={menuId} encountered={encounteredParty.StringId}");
                return true;
            }

            try
            {
                LogClientTakeoverEncounterSnapshot(
                    "PendingEncounterClear:before-finish",
                    battleId,
                    encounteredParty.MapEvent,
                    encounteredParty,
                    "source=" + source + " menu=" + menuId);
                // Snapshots are logged on both sides of Finish so that the state it changed can be
                // compared in the log.
                PlayerEncounter.Finish(true);
                DiagnosticLog.Info(
                    $"[CLIENT TAKEOVER] Pending encounter cleared before local adoption battleId={battleId} " +
                    $"source={source} menu={menuId} encountered={encounteredParty.StringId}");
                LogClientTakeoverEncounterSnapshot(
                    "PendingEncounterClear:after-finish",
                    battleId,
                    encounteredParty.MapEvent,
                    encounteredParty,
                    "source=" + source + " menu=" + menuId);
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Info(
                    $"[CLIENT TAKEOVER] Pending encounter clear failed battleId={battleId} " +
                    $"source={source} menu={menuId} ex={ex.GetBaseException().Message}");
                return false;
            }
        }

        /// <summary>
        /// Runs only on a client. The telemetry is written first, so that when it runs inline it
        /// still sees the pending request and adoption before they are removed. The freeze is
        /// released without an AI rethink, and the host is told last.
        /// </summary>
        private void AbortClientBattleJoinAfterHostAck(uint battleId, string reason)
        {
            if (!CoopSession.IsClient)
            {
                return;
            }

            LogClientBattleJoinLocalOpenFailedTelemetry(battleId, reason);
            ClientAiBattleJoinCoordinator.RemovePendingRequest(battleId);
            _pendingBattleAdoptions.Remove(battleId);
            ClientAiBattleJoinCoordinator.ClearBattleState(battleId);
            ReleaseClientTakeoverLocalFreeze(battleId, reason, requestRethink: false);
            SendClientBattleJoinAbort(battleId, reason);
        }

        /// <summary>
        /// Logs one LocalOpenFailed line that classifies why a host-acknowledged join did not open
        /// locally. Off the campaign thread the call is queued and replayed later through
        /// FlushQueuedTakeoverTelemetry, which runs this method again.
        /// </summary>
        private void LogClientBattleJoinLocalOpenFailedTelemetry(uint battleId, string reason)
        {
            TelemetryLog.SafeInvoke(() =>
            {
                if (!TryQueueTakeoverTelemetryFromMainThread(
                    "BattleJoinLocalOpenFailed",
                    "[BATTLE JOIN] LocalOpenFailed queued",
                    () => LogClientBattleJoinLocalOpenFailedTelemetry(battleId, reason)))
                {
                    return;
                }

                string menuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none";
                MobileParty encounteredParty = PlayerEncounter.EncounteredMobileParty;
                bool currentMenuJoinSurface = string.Equals(menuId, "join_encounter", StringComparison.Ordinal);
                bool playerEncounterPresent = PlayerEncounter.Current != null;
                bool encounteredPartyPresent = encounteredParty != null;
                bool mainMapEventPresent = MobileParty.MainParty?.MapEvent != null;
                bool encounteredMapEventPresent =
                    encounteredParty != null && encounteredParty.MapEvent != null;
                bool localMapEventPresent = mainMapEventPresent || encounteredMapEventPresent;
                // Any sign of a join menu, encounter, encountered party or map event means the
                // failure happened after the join surface was launched.
                bool failureAfterJoinSurfaceLaunch =
                    currentMenuJoinSurface ||
                    playerEncounterPresent ||
                    encounteredPartyPresent ||
                    localMapEventPresent;
                bool localTakeoverFrozen =
                    ClientAiBattleJoinCoordinator.IsLocalTakeoverFrozen(battleId) ||
                    _pendingBattleAdoptions.ContainsKey(battleId);
                bool coordinatorLaunchPending =
                    ClientAiBattleJoinCoordinator.IsJoinSurfaceLaunchPending(battleId) ||
                    ClientAiBattleJoinCoordinator.IsLocalBattleJoinInProgress(battleId);
                bool hostBattlePresent = BattleMembership.AllBattles().Contains(battleId);
                string encounteredPartyId = GetPendingOrCurrentBattleJoinEncounteredPartyId(battleId);
                // For example, battleId 7 with reason "x" gives "remote-local_failed-sent:7:x".
                // With no launch evidence the value is "none".
                string localTerminalMarked = failureAfterJoinSurfaceLaunch || localMapEventPresent
                    ? "remote-local_failed-sent:" + battleId.ToString() + ":" + (reason ?? string.Empty)
                    : "none";

                // Checks run in a fixed order and the first failing one wins. For example, with
                // the host battle present, the freeze present and a main-party map event, but no
                // encounter, no join menu and no encountered party, the result is
                // local_encounter_surface_missing_after_handoff.
                string failureReason = !hostBattlePresent
                    ? "battle_missing_before_local_open"
                    : !localTakeoverFrozen
                        ? "local_freeze_missing_before_local_open"
                        : !localMapEventPresent
                            ? "local_map_event_missing_after_handoff"
                            : !playerEncounterPresent && !currentMenuJoinSurface && !encounteredPartyPresent
                                ? "local_encounter_surface_missing_after_handoff"
                                : "client_local_open_failed";
                DiagnosticLog.Info(
                    $"[BATTLE JOIN] LocalOpenFailed battleId={battleId} " +
                    $"encounteredPartyId={encounteredPartyId} " +
                    $"reason={reason ?? string.Empty} " +
                    $"failureReason={failureReason} " +
                    $"menu={menuId} " +
                    $"joinSurfaceMenu={(currentMenuJoinSurface ? 1 : 0)} " +
                    $"playerEncounter={(playerEncounterPresent ? 1 : 0)} " +
                    $"encounteredParty={(encounteredPartyPresent ? 1 : 0)} " +
                    $"hostBattlePresent={(hostBattlePresent ? 1 : 0)} " +
                    $"localFrozen={(localTakeoverFrozen ? 1 : 0)} " +
                    $"joinSurfacePending={(coordinatorLaunchPending ? 1 : 0)} " +
                    $"localMapEvent={(localMapEventPresent ? 1 : 0)} " +
                    $"mainMapEvent={(mainMapEventPresent ? 1 : 0)} " +
                    $"encounteredMapEvent={(encounteredMapEventPresent ? 1 : 0)} " +
                    $"serverState=pending " +
                    $"localTerminalMarked={localTerminalMarked}");
            });
        }

        /// <summary>
        /// Prefers the encountered party id stored in the coordinator's pending request. An empty
        /// stored id falls through to the live encounter, and "none" is returned when neither
        /// exists.
        /// </summary>
        private string GetPendingOrCurrentBattleJoinEncounteredPartyId(uint battleId)
        {
            if (ClientAiBattleJoinCoordinator.TryGetPendingRequest(
                    battleId,
                    out string pendingEncounteredPartyId,
                    out _) &&
                !string.IsNullOrEmpty(pendingEncounteredPartyId))
            {
                return pendingEncounteredPartyId;
            }

            return PlayerEncounter.EncounteredMobileParty?.StringId ?? "none";
        }

        /// <summary>
        /// Undoes the local takeover freeze for every party tracked in the battle and clears their
        /// held-encounter entries. It does nothing off a client or for battle id zero.
        /// </summary>
        private void ReleaseClientTakeoverLocalFreeze(uint battleId, string reason, bool requestRethink)
        {
            if (!CoopSession.IsClient || battleId == 0)
            {
                return;
            }

            int released = 0;
            // The id list is copied first because UnfreezePartyForTakeover calls
            // BattleMembership.Include while the loop is running.
            foreach (string partyId in BattleMembership.GetPartiesOf(battleId).ToArray())
            {
                if (string.IsNullOrEmpty(partyId))
                {
                    continue;
                }

                // Held entries are removed even for the main party or for ids that no longer
                // resolve. Only the unfreeze itself is skipped for those.
                _localEncounterHeldPartyIds.Remove(partyId);
                _localEncounterHeldEntries.Remove(partyId);

                MobileParty party = FindMobilePartyById(partyId);
                if (party == null || party == MobileParty.MainParty)
                {
                    continue;
                }

                UnfreezePartyForTakeover(
                    party,
                    requestRethink,
                    "client-takeover-local-freeze-release:" + reason);
                // The count covers only parties that were actually unfrozen. It excludes the main
                // party and ids that could not be found.
                released++;
            }

            DiagnosticLog.Info(
                $"[CLIENT TAKEOVER] Local takeover freeze released battleId={battleId} " +
                $"reason={reason ?? string.Empty} requestRethink={requestRethink} parties={released}");
        }

        /// <summary>
        /// Wraps PlayerEncounter.SetMeetingDone so that a throw is logged and returned as false
        /// instead of interrupting the caller.
        /// </summary>
        private bool TryMarkMeetingDoneForTakeover(string source)
        {
            try
            {
                PlayerEncounter.SetMeetingDone();
                DiagnosticLog.Info("[CLIENT TAKEOVER] " + source + ": marked meeting done");
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Info("[CLIENT TAKEOVER] " + source + ": SetMeetingDone failed ex=" +
                                ex.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Prepares an existing pending adoption for re-entering the join surface. Nothing is done
        /// when there is no adoption for the battle or when its RoundCount is zero or less.
        /// </summary>
        private void ArmBattleAdoptionJoinSurfaceReentry(uint battleId, string source)
        {
            if (!_pendingBattleAdoptions.TryGetValue(battleId, out PendingBattleAdoption pending))
            {
                DiagnosticLog.Info(
                    $"[BATTLE ADOPT] JoinSurfaceReentry not armed battleId={battleId} " +
                    $"source={source} reason=no-adoption");
                return;
            }

            if (pending.RoundCount <= 0)
            {
                DiagnosticLog.Debug(
                    $"[BATTLE ADOPT] JoinSurfaceReentry not armed battleId={battleId} source={source} " +
                    "reason=first-setup-still-unused");
                return;
            }

            // Raises LastRound to at least 1 and leaves a higher value unchanged. For example, 0
            // becomes 1 and 3 stays 3.
            pending.LastRound = Math.Max(
                pending.LastRound,
                1);
            DiagnosticLog.Debug(
                $"[BATTLE ADOPT] JoinSurfaceReentry armed battleId={battleId} source={source} " +
                $"allowed={pending.RoundCount} reentry={pending.LastRound}");
        }

        /// <summary>
        /// Builds the join snapshot from the stored attacker and defender id lists and fails with a
        /// reason string if any check does not hold. Both sides must be non-empty and must share no
        /// ids. Both the encountered party and the other party must be among the participants, and
        /// every participant must exist locally. encounteredParty must be non-null, while a null
        /// fallbackOtherParty simply fails the check.
        /// </summary>
        private bool TryBuildClientTakeoverParticipantSnapshot(
            uint battleId,
            MobileParty encounteredParty,
            MobileParty fallbackOtherParty,
            out ParticipantSnapshot snapshot,
            out string failureReason)
        {
            snapshot = new ParticipantSnapshot();
            failureReason = string.Empty;

            string[] storedAttackerIds = GetStoredBattleSidePartyIds(_battleAttackerPartyIds, battleId);
            string[] storedDefenderIds = GetStoredBattleSidePartyIds(_battleDefenderPartyIds, battleId);
            if (storedAttackerIds.Length == 0 || storedDefenderIds.Length == 0)
            {
                failureReason =
                    $"missing-side-snapshot attackers={storedAttackerIds.Length} " +
                    $"defenders={storedDefenderIds.Length} " +
                    "tracked=" + string.Join(",", BattleMembership.GetPartiesOf(battleId));
                return false;
            }

            string[] participantPartyIds = storedAttackerIds
                .Concat(storedDefenderIds)
                .Where(id => !string.IsNullOrEmpty(id))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToArray();
            // Removing blanks and duplicates must not shrink the list. For example, attackers
            // [a,b] and defenders [b,c] give 3 distinct ids against 4 stored, so the snapshot is
            // rejected.
            if (participantPartyIds.Length != storedAttackerIds.Length + storedDefenderIds.Length)
            {
                failureReason =
                    "duplicate-or-overlapping-participant attackerIds=" + string.Join(",", storedAttackerIds) +
                    " defenderIds=" + string.Join(",", storedDefenderIds);
                return false;
            }

            bool encounteredIncluded = participantPartyIds.Contains(encounteredParty.StringId, StringComparer.Ordinal);
            bool fallbackIncluded =
                fallbackOtherParty != null &&
                participantPartyIds.Contains(fallbackOtherParty.StringId, StringComparer.Ordinal);

            if (!encounteredIncluded || !fallbackIncluded)
            {
                failureReason =
                    "unresolved-takeover-participants encountered=" + encounteredParty.StringId +
                    " fallbackOther=" + (fallbackOtherParty?.StringId ?? "null") +
                    " participants=" + string.Join(",", participantPartyIds);
                return false;
            }

            string[] missingLocal = participantPartyIds
                .Where(partyId => FindMobilePartyById(partyId) == null)
                .ToArray();
            if (missingLocal.Length > 0)
            {
                failureReason =
                    "missing-local-participants ids=" + string.Join(",", missingLocal) +
                    " attackerIds=" + string.Join(",", storedAttackerIds) +
                    " defenderIds=" + string.Join(",", storedDefenderIds);
                return false;
            }

            // The first id on each side is taken as that side's representative party.
            MobileParty attacker = FindMobilePartyById(storedAttackerIds[0]);
            MobileParty defender = FindMobilePartyById(storedDefenderIds[0]);
            if (attacker == null || defender == null)
            {
                failureReason =
                    $"missing-local-party attacker={storedAttackerIds[0]} " +
                    $"foundAttacker={(attacker != null)} " +
                    $"defender={storedDefenderIds[0]} foundDefender={(defender != null)}";
                return false;
            }

            int attackerHealthy = GetHealthyCountForPartyIds(storedAttackerIds);
            int defenderHealthy = GetHealthyCountForPartyIds(storedDefenderIds);

            // The fields are used as laid out here: attacker ids in TroopTypeIds, defender ids in
            // PrisonerTypeIds, all sorted participant ids in DeadHeroIds, healthy counts in
            // WoundedCount and PrisonerCount, and the hash in Note. SendClientBattleJoin reads
            // them back with the same layout.
            snapshot = new ParticipantSnapshot
            {
                Party = attacker,
                PreviousParty = defender,
                TroopTypeIds = storedAttackerIds,
                PrisonerTypeIds = storedDefenderIds,
                DeadHeroIds = participantPartyIds,
                WoundedCount = attackerHealthy,
                PrisonerCount = defenderHealthy,
                Note = BuildBattleJoinSnapshotHash(
                    storedAttackerIds,
                    storedDefenderIds,
                    attackerHealthy,
                    defenderHealthy),
            };

            DiagnosticLog.Info(
                $"[CLIENT TAKEOVER] ParticipantSnapshot battleId={battleId} " +
                $"attacker={attacker.StringId} defender={defender.StringId} " +
                "attackers=" + string.Join(",", storedAttackerIds) +
                " defenders=" + string.Join(",", storedDefenderIds) +
                $" attackerHealthy={attackerHealthy} defenderHealthy={defenderHealthy}" +
                $" hash={snapshot.Note}");
            return true;
        }

        /// <summary>
        /// Reverses the takeover freeze on one party. Each step has its own try block, so a failure
        /// in one is logged once and the later steps still run.
        /// </summary>
        private static void UnfreezePartyForTakeover(
            MobileParty party,
            bool requestRethink,
            string source)
        {
            BattleMembership.Include(party.StringId);
            try
            {
                party.Ai?.SetDoNotMakeNewDecisions(false);
            }
            catch (Exception ex)
            {
                LogFreezeOperationFailureOnce(
                    party,
                    "takeover-unfreeze:restore-decisions",
                    ex);
            }

            try
            {
                // Ending the ignore window at the current campaign time lets other parties
                // interact with this one again.
                party.IgnoreByOtherPartiesTill(CampaignTime.Now);
            }
            catch (Exception ex)
            {
                LogFreezeOperationFailureOnce(
                    party,
                    "takeover-unfreeze:clear-ignore",
                    ex);
            }

            try
            {
                // The party is left holding its position. New movement comes only from the
                // optional rethink or from its AI's later decisions.
                party.SetMoveModeHold();
            }
            catch (Exception ex)
            {
                LogFreezeOperationFailureOnce(
                    party,
                    "takeover-unfreeze:set-move-hold",
                    ex);
            }

            if (requestRethink)
            {
                RequestReleasedPartyAiRethink(party, source);
            }
        }

        /// <summary>
        /// Sends a join request that carries no snapshot: empty side lists, an empty hash and
        /// default healthy counts.
        /// </summary>
        private static void SendClientBattleJoin(uint battleId)
        {
            DiagnosticLog.Info($"[CLIENT TAKEOVER] Sending ClientBattleJoin battleId={battleId}");
            byte[] data = PacketSerializer.SerializeClientBattleJoin(new ClientBattleJoinPacket
            {
                BattleId = battleId,
                AttackerPartyIds = Array.Empty<string>(),
                DefenderPartyIds = Array.Empty<string>(),
                SnapshotHash = string.Empty,
            });
            SendOrderedBattlePacket(data);
        }

        /// <summary>
        /// Sends the join request with the snapshot, reading the fields in the same layout that
        /// TryBuildClientTakeoverParticipantSnapshot wrote them.
        /// </summary>
        private static void SendClientBattleJoin(
            uint battleId,
            ParticipantSnapshot snapshot)
        {
            DiagnosticLog.Info(
                $"[CLIENT TAKEOVER] Sending ClientBattleJoin battleId={battleId} " +
                "attackers=" + string.Join(",", snapshot.TroopTypeIds) +
                " defenders=" + string.Join(",", snapshot.PrisonerTypeIds) +
                $" attackerHealthy={snapshot.WoundedCount} defenderHealthy={snapshot.PrisonerCount}" +
                " hash=" + snapshot.Note);
            byte[] data = PacketSerializer.SerializeClientBattleJoin(new ClientBattleJoinPacket
            {
                BattleId = battleId,
                AttackerPartyIds = snapshot.TroopTypeIds,
                DefenderPartyIds = snapshot.PrisonerTypeIds,
                AttackerHealthyCount = snapshot.WoundedCount,
                DefenderHealthyCount = snapshot.PrisonerCount,
                SnapshotHash = snapshot.Note,
            });
            SendOrderedBattlePacket(data);
        }

        private static void SendClientBattleJoinAbort(uint battleId, string reason)
        {
            DiagnosticLog.Info(
                $"[CLIENT TAKEOVER] Sending ClientBattleJoinAbort battleId={battleId} " +
                "reason=" + (reason ?? string.Empty));
            byte[] data = PacketSerializer.SerializeClientBattleJoinAbort(new ClientBattleJoinAbortPacket
            {
                BattleId = battleId,
                Reason = reason ?? string.Empty,
            });
            // Unlike the join packets, the abort goes straight to the client connection and is
            // skipped when there is none.
            CoopSession.Client?.SendRaw(data);
        }

        /// <summary>
        /// Builds the acknowledgement party refs from the live map event side when there is one.
        /// Otherwise it uses the fallback ids, drops any that do not resolve locally, and gives
        /// each remaining party a MemberCount of 1 and the given side.
        /// </summary>
        private static BattlePartyRef[] BuildClientBattleJoinAckRefs(
            MapEventSide side,
            string[] fallbackPartyIds,
            byte battleSide)
        {
            if (side != null)
            {
                return BuildPartyRefs(side);
            }

            return (fallbackPartyIds ?? Array.Empty<string>())
                .Select(FindMobilePartyById)
                .Where(party => party != null)
                .Select(party => new BattlePartyRef { PartyId = party.StringId, MemberCount = 1, BattleSide = battleSide })
                .ToArray();
        }

        /// <summary>
        /// Telemetry that reads campaign state must run on the campaign thread. Off that thread the
        /// replay is queued for the next tick and false is returned; on it, true.
        /// </summary>
        private bool TryQueueTakeoverTelemetryFromMainThread(string eventName, string queuedMessage, Action replay)
        {
            // Before FlushQueuedTakeoverTelemetry has recorded a thread id, every caller counts as
            // being on the campaign thread.
            if (_campaignThreadId == 0 || Environment.CurrentManagedThreadId == _campaignThreadId)
            {
                return true;
            }

            _queuedTakeoverTelemetry.Enqueue(replay);
            DiagnosticLog.Info(queuedMessage + " event=" + eventName);
            return false;
        }

        /// <summary>
        /// Must be called on the campaign thread. It records that thread's id and then replays
        /// every queued telemetry action, and each replay passes the thread check because it now
        /// runs on the recorded thread.
        /// </summary>
        private void FlushQueuedTakeoverTelemetry()
        {
            _campaignThreadId = Environment.CurrentManagedThreadId;
            while (_queuedTakeoverTelemetry.TryDequeue(out Action replay))
            {
                replay();
            }
        }
    }
}
