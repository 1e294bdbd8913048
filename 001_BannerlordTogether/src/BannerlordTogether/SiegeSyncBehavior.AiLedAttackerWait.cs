/*
 * Handles the merged-siege exchange between host and client. On the host, a takeover ack
 * establishes siege or defense authority and records the active merged siege in shared host
 * fields. It then announces Active to the client and, for an attacker siege the host does not
 * command, enters the native siege wait menu and starts stall diagnostics that a later poll reads
 * and logs. On the client, state and aftermath packets drive a planner log, then join, decline or
 * leave handling, owner and siege cleanup, captivity and menu selection. A client leave packet
 * cancels the host's active merged siege.
 */
using System;
using BannerlordTogether.Diagnostics;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;
using BannerlordTogether.Network;

namespace BannerlordTogether
{
    public partial class SiegeSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Host side of a takeover ack. Pending-takeover and join-window bookkeeping is released
        /// before any lookup or authority check, so every exit, including the failing ones, leaves
        /// no pending takeover for this settlement. Each failure path tells the client Cancelled
        /// with reason "unspecified". Success fills the host active fields, then sends Active.
        /// </summary>
        public void HandleMergedSiegeTakeoverAck(byte[] data)
        {
            // Only the host acts on a takeover ack; a client receiving one ignores it.
            if (!CoopSession.IsHost)
                return;

            var packet = PacketSerializer.DeserializeMergedSiegeTakeoverAck(data);
            // A null id is turned into the empty string and then rejected, so an ack without a
            // settlement changes no state at all.
            var settlementId = packet.SettlementStringId ?? "";
            if (string.IsNullOrEmpty(settlementId))
                return;

            _pendingMergedSiegeTakeoversUtc.Remove(settlementId);
            ReleaseHostPreAssaultSiegeJoinWindow(settlementId, "takeover-ack");
            // This release call recurs on each exit below with a different reason string, so the
            // log shows which exit ran.
            ReleaseHostFrozenSettlementInvalidationStateIfUnfrozen(settlementId, "MergedSiegeTakeover:ack");

            var settlement = Settlement.Find(settlementId);
            var mainParty = FindGhostParty();
            // A missing settlement or missing ghost party ends the takeover with a Cancelled state
            // rather than proceeding without a party to merge into.
            if (settlement == null || mainParty == null)
            {
                SendMergedSiegeState(settlementId, packet.Mode, MergedSiegeStateKind.Cancelled, "unspecified");
                ReleaseHostFrozenSettlementInvalidationStateIfUnfrozen(settlementId, "MergedSiegeTakeover:ack-missing-state");
                return;
            }

            // The three removals after the roster copy drop any client-initiated siege start for
            // this settlement, so the merged takeover replaces it rather than running beside it.
            ApplyTroopRosterSnapshotToGhost(mainParty, packet.ClientTroopRoster);
            _clientInitiatedSieges.Remove(settlementId);
            _pendingClientSiegeStarts.Remove(settlementId);
            _pendingClientSiegeStartAddedUtc.Remove(settlementId);

            // Defense mode always gives the host command. Attacker mode does so only when
            // ShouldHostCommandMergedAttackerSiege agrees. Example: Mode=Attacker and that call
            // returns false gives hostCommands=false, which leads to the AI-led wait branch at the
            // end.
            var hostCommands = packet.Mode != MergedSiegeMode.Attacker || ShouldHostCommandMergedAttackerSiege(settlement);
            // The out variable declared in the attacker branch is assigned by the defense branch
            // too, so whichever check failed, its reason reaches the log and the Cancelled reason
            // below.
            if (!(packet.Mode == MergedSiegeMode.Attacker
                ? EnsureHostMergedSiegeAuthority(settlement, mainParty, hostCommands, out var defAuthorityFailure)
                : EnsureHostMergedDefenseAuthority(settlement, mainParty, out defAuthorityFailure)))
            {
                DiagnosticLog2.Boot($"[MERGED SIEGE] Host: takeover ack failed settlement={settlementId} " +
                    $"mode={packet.Mode} reason={defAuthorityFailure}");
                SendMergedSiegeState(settlementId, packet.Mode, MergedSiegeStateKind.Cancelled, "unspecified");
                ReleaseHostFrozenSettlementInvalidationStateIfUnfrozen(settlementId,
                    $"MergedSiegeTakeover:ack-failed:{defAuthorityFailure}");
                return;
            }

            // The active fields are set only after authority succeeds. HandleMergedSiegeLeave and
            // the wait-diagnostics poll read them. Battle id 0 and the cleared sally flag reset
            // per-battle tracking for the new merged siege.
            _hostActiveMergedSiegeSettlementId = settlementId;
            _hostActiveMergedSiegeMode = packet.Mode;
            _hostActiveMergedSiegeHostCommands = hostCommands;
            // Captures the owning clan at takeover time; it is empty when the settlement has no
            // town or no owner clan.
            _hostActiveMergedSiegeOriginalOwnerClanId = settlement.Town?.OwnerClan?.StringId ?? string.Empty;
            _hostActiveMergedSiegeBattleId = 0U;
            _hostActiveMergedSiegeBattleWasSallyOut = false;
            TryConsumeE2EHostMergedAttackerParticipantDriftOnce(settlement, packet.Mode, "takeover-ack");
            // The expected state is validated against the current facts, but the decision is only
            // logged; it does not change what happens next in this method.
            _hostExpectedMergedSiegeState = BuildExpectedMergedSiegeState(settlement, packet.Mode, true, "takeover-ack");
            var ackHostFacts = BuildCurrentMergedSiegeStateFacts(_hostExpectedMergedSiegeState.Value, true, false, 0U);
            var ackHostDecision = SiegeSyncValidator.Validate(_hostExpectedMergedSiegeState.Value, ackHostFacts);
            LogShadowDecision("host-active-merged", _hostExpectedMergedSiegeState.Value, ackHostFacts, ackHostDecision, isHostState: true, "takeover-ack", normalLog: true);
            // If sending Active fails, one retry path is tried. On success it repeats the
            // announcement and wait handling of the direct path. If it fails, the whole merged
            // state is cancelled.
            if (!SendMergedSiegeState(settlementId, packet.Mode, MergedSiegeStateKind.Active, "takeover-ack", out var ackActiveSendFailure))
            {
                if (TryRetryHostMergedSiegeActiveSendAfterTakeoverAck(settlementId, packet.Mode, ackActiveSendFailure))
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        hostCommands
                            ? "[BT] Your ally has joined the siege under your command."
                            : "[BT] You and your ally joined the AI-led siege. Wait for the siege leader's decision.",
                        Colors.Yellow));
                    DiagnosticLog2.Boot($"[MERGED SIEGE] Host: merged siege active settlement={settlementId} " +
                        $"mode={packet.Mode} hostCommands={hostCommands}");
                    // Only an attacker siege the host does not command enters the wait path. Every
                    // other success resets wait diagnostics, so stall logs from an earlier siege
                    // do not carry over.
                    if (packet.Mode == MergedSiegeMode.Attacker && !hostCommands)
                    {
                        BeginHostAiLedMergedAttackerWaitDiagnostics(settlementId);
                        TryEnterHostAiLedMergedAttackerWaitingMenu(settlement, "takeover-ack-retry");
                    }
                    else
                    {
                        ResetHostAiLedMergedAttackerWaitDiagnostics();
                    }
                    return;
                }

                // The interpolated constant yields the reason
                // "state-machine:active-send-guard:takeover-ack".
                CancelHostMergedSiegeState(settlementId, packet.Mode, $"state-machine:active-send-guard:{"takeover-ack"}");
                ReleaseHostFrozenSettlementInvalidationStateIfUnfrozen(settlementId,
                    "MergedSiegeTakeover:active-send-guard");
                return;
            }

            // Same announcement, log and wait handling as the retry branch, differing only in the
            // source tag "takeover-ack".
            InformationManager.DisplayMessage(new InformationMessage(
                hostCommands
                    ? "[BT] Your ally has joined the siege under your command."
                    : "[BT] You and your ally joined the AI-led siege. Wait for the siege leader's decision.",
                Colors.Yellow));
            DiagnosticLog2.Boot($"[MERGED SIEGE] Host: merged siege active settlement={settlementId} " +
                $"mode={packet.Mode} hostCommands={hostCommands}");
            if (packet.Mode == MergedSiegeMode.Attacker && !hostCommands)
            {
                BeginHostAiLedMergedAttackerWaitDiagnostics(settlementId);
                TryEnterHostAiLedMergedAttackerWaitingMenu(settlement, "takeover-ack");
            }
            else
            {
                ResetHostAiLedMergedAttackerWaitDiagnostics();
            }
        }

        /// <summary>
        /// Puts the host into the native attacker siege presentation for an AI-led merged siege. It
        /// aligns the main party's camp and player siege side, starts preparation, and checks the
        /// encounter. Only when the encounter points at this settlement does it switch to and
        /// refresh the siege strategies menu. Any exception is logged and swallowed, so the ack
        /// handler that called it is not interrupted.
        /// </summary>
        private void TryEnterHostAiLedMergedAttackerWaitingMenu(Settlement settlement, string source)
        {
            if (!CoopSession.IsHost || settlement?.SiegeEvent == null)
                return;

            if (!IsHostWaitingInAiLedMergedAttackerSiege(settlement.StringId))
                return;

            if (MobileParty.MainParty == null)
                return;

            try
            {
                // Keep this native AI wait presentation local-only. Do not replace
                // MainParty.Army here; that turns the merged attacker path into a
                // player-army lead case and can re-route the AI decision.
                var siege = settlement.SiegeEvent;
                // Reassigns the camp only when it differs; with no besieger camp the main party's
                // current camp is left as it is.
                if (siege.BesiegerCamp != null &&
                    MobileParty.MainParty.BesiegerCamp != siege.BesiegerCamp)
                {
                    MobileParty.MainParty.BesiegerCamp = siege.BesiegerCamp;
                }

                // The player siege is started only when none exists or the player is on the other
                // side, so an existing attacker-side siege is not restarted.
                if (PlayerSiege.PlayerSiegeEvent == null ||
                    PlayerSiege.PlayerSide != BattleSideEnum.Attacker)
                {
                    PlayerSiege.StartPlayerSiege(BattleSideEnum.Attacker, false, settlement);
                }

                // Preparation is started on every entry that reaches this point, even when the
                // menu is then refused below.
                PlayerSiege.StartSiegePreparation();
                // A refused menu is logged and announced, but the camp and player-siege changes
                // made above stay in place.
                if (TryGetHostAiLedMergedAttackerNativeWaitMenuBlock(settlement, out var blockReason))
                {
                    LogHostAiLedMergedAttackerWaitState(
                        settlement,
                        "RefusedNativeWaitMenu",
                        source,
                        blockReason,
                        TimeSpan.Zero,
                        normalLog: true);
                    InformationManager.DisplayMessage(new InformationMessage(
                        "[BT] Waiting in the AI-led siege. Native siege commands are unavailable until the siege context is ready.",
                        Colors.Yellow));
                    return;
                }

                var hostMenuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId;
                // Switches only when the menu is not already showing, so a repeat call does not
                // re-enter it.
                if (!string.Equals(hostMenuId, "menu_siege_strategies", StringComparison.Ordinal))
                {
                    GameMenu.SwitchToMenu("menu_siege_strategies");
                }

                // The context is read again because the switch above replaces it. Refreshing
                // happens only if the strategies menu is actually current.
                var currentMenuContext = Campaign.Current?.CurrentMenuContext;
                if (currentMenuContext != null &&
                    string.Equals(currentMenuContext.GameMenu?.StringId, "menu_siege_strategies", StringComparison.Ordinal))
                {
                    var encounterSettlementId = PlayerEncounter.EncounterSettlement?.StringId ?? "none";
                    // The encounter is checked again after the switch. A mismatch now only skips
                    // the option refresh and is logged; the "entered" log below still runs.
                    if (PlayerEncounter.Current == null ||
                        !string.Equals(encounterSettlementId, settlement.StringId, StringComparison.Ordinal))
                    {
                        DiagnosticLog2.Boot(
                            $"[MERGED SIEGE] Host: skipped native AI-led merged attacker wait menu refresh " +
                            $"settlement={settlement.StringId} source={source} reason=invalid-encounter-context " +
                            $"encounterSettlement={encounterSettlementId}");
                    }
                    else
                    {
                        Campaign.Current?.GameMenuManager?.RefreshMenuOptions(currentMenuContext);
                    }
                }

                DiagnosticLog2.Boot(
                    $"[MERGED SIEGE] Host: entered native AI-led merged attacker wait menu " +
                    $"settlement={settlement.StringId} source={source} leader={siege.BesiegerCamp?.LeaderParty?.StringId ?? "none"}");
                LogHostAiLedMergedAttackerWaitState(
                    settlement,
                    "EnteredNativeWaitMenu",
                    source,
                    "ok",
                    TimeSpan.Zero,
                    normalLog: true);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Boot(
                    $"[MERGED SIEGE] Host: AI-led merged attacker wait menu failed settlement={settlement.StringId} source={source} ex={ex.Message}");
            }
        }
        /// <summary>
        /// Starts the wait clock for one settlement. A repeat call for the same id keeps the
        /// original start time, so elapsed time keeps growing across polls; a different id restarts
        /// the clock. The first stall log falls due one stall threshold after the start.
        /// </summary>
        private void BeginHostAiLedMergedAttackerWaitDiagnostics(string settlementId)
        {
            if (string.IsNullOrEmpty(settlementId))
                return;

            if (string.Equals(_hostAiLedMergedAttackerWaitDiagnosticsSettlementId, settlementId, StringComparison.Ordinal))
                return;

            _hostAiLedMergedAttackerWaitDiagnosticsSettlementId = settlementId;
            _hostAiLedMergedAttackerWaitStartedUtc = DateTime.UtcNow;
            _nextHostAiLedMergedAttackerWaitStallLogUtc = _hostAiLedMergedAttackerWaitStartedUtc.Add(HostAiLedMergedAttackerWaitStallThreshold);
        }

        /// <summary>
        /// DateTime.MinValue serves as the "not started" marker for both timestamps; the
        /// status-logged id is cleared too, so the next wait starts fresh.
        /// </summary>
        private void ResetHostAiLedMergedAttackerWaitDiagnostics()
        {
            _hostAiLedMergedAttackerWaitDiagnosticsSettlementId = null;
            _hostAiLedMergedAttackerWaitStatusLoggedSettlementId = null;
            _hostAiLedMergedAttackerWaitStartedUtc = DateTime.MinValue;
            _nextHostAiLedMergedAttackerWaitStallLogUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Called with a source tag; resets the diagnostics whenever this is not the host, no
        /// merged siege is active, the host is not waiting in an AI-led attacker siege, or the
        /// siege event is gone. Otherwise it keeps the clock running. Once both the threshold has
        /// passed and the next log time is reached, it writes a StallCheck line and schedules the
        /// next one an interval later. With threshold T and interval I, logs fall at start+T, then
        /// about every I, limited by how often the poll runs.
        /// </summary>
        private void PollHostAiLedMergedAttackerWaitDiagnostics(string source)
        {
            if (!CoopSession.IsHost || string.IsNullOrEmpty(_hostActiveMergedSiegeSettlementId))
            {
                ResetHostAiLedMergedAttackerWaitDiagnostics();
                return;
            }

            var settlementId = _hostActiveMergedSiegeSettlementId;
            if (!IsHostWaitingInAiLedMergedAttackerSiege(settlementId))
            {
                ResetHostAiLedMergedAttackerWaitDiagnostics();
                return;
            }

            var settlement = Settlement.Find(settlementId);
            if (settlement?.SiegeEvent == null)
            {
                ResetHostAiLedMergedAttackerWaitDiagnostics();
                return;
            }

            // Safe to call on every poll: for the same settlement it returns without touching the
            // start time.
            BeginHostAiLedMergedAttackerWaitDiagnostics(settlementId);

            var now = DateTime.UtcNow;
            // Keeps elapsed from being measured from DateTime.MinValue if the start time was never
            // set.
            if (_hostAiLedMergedAttackerWaitStartedUtc == DateTime.MinValue)
                _hostAiLedMergedAttackerWaitStartedUtc = now;

            if (now < _nextHostAiLedMergedAttackerWaitStallLogUtc)
                return;

            var elapsed = now - _hostAiLedMergedAttackerWaitStartedUtc;
            // Checked as well as the schedule, so no stall line is written before a full threshold
            // has passed since the start.
            if (elapsed < HostAiLedMergedAttackerWaitStallThreshold)
                return;

            // The reason is a fixed literal, not read from the host-commands field; the logged
            // hostCommands value comes from the field inside the log method.
            LogHostAiLedMergedAttackerWaitState(settlement, "StallCheck", source, "hostCommands=false", elapsed, normalLog: true);
            // Scheduling from now rather than from the previous due time means a late poll delays
            // every later log.
            _nextHostAiLedMergedAttackerWaitStallLogUtc = now.Add(HostAiLedMergedAttackerWaitStallLogInterval);
        }

        /// <summary>
        /// Returns true, with a reason, when the native wait menu must not be shown: there is no
        /// player encounter, or it is for another settlement. The reason is empty when it returns
        /// false.
        /// </summary>
        private static bool TryGetHostAiLedMergedAttackerNativeWaitMenuBlock(
            Settlement settlement,
            out string reason)
        {
            reason = string.Empty;
            var encounter = PlayerEncounter.Current;
            if (encounter == null)
            {
                reason = "missing-player-encounter";
                return true;
            }

            var encounterSettlementId = PlayerEncounter.EncounterSettlement?.StringId ?? "none";
            if (!string.Equals(encounterSettlementId, settlement.StringId, StringComparison.Ordinal))
            {
                // The other settlement's id is appended, or "none" when the encounter has no
                // settlement.
                reason = "encounter-settlement-mismatch:" + encounterSettlementId;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes one line describing the whole wait context. This covers camp leader, preparation
        /// flags and progress, each relevant map event, menu, encounter, pending takeover, frozen
        /// sync state and the two parties' camps. Flags are printed as 1 or 0 and missing objects
        /// as "none". normalLog picks Boot over Verbose output; every call in this file passes
        /// true.
        /// </summary>
        private void LogHostAiLedMergedAttackerWaitState(
            Settlement settlement,
            string surface,
            string source,
            string reason,
            TimeSpan elapsed,
            bool normalLog)
        {
            var siege = settlement.SiegeEvent;
            var camp = siege?.BesiegerCamp;
            var leaderParty = camp?.LeaderParty;
            var menuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none";
            var encounterSettlementId = PlayerEncounter.EncounterSettlement?.StringId ?? "none";
            var hasPendingTakeover = _pendingMergedSiegeTakeoversUtc.ContainsKey(settlement.StringId) ? "1" : "0";
            var frozen = _hostFrozenSettlementSyncIds.Contains(settlement.StringId) ? "1" : "0";
            var hasActiveAssault = IsAnyLocalActiveSiegeAssaultForSettlement(settlement);
            // The progress value comes from a helper given the siege event, which may be null here
            // when the settlement has no siege.
            var prepProgress = GetSiegePreparationProgress(siege);
            var message =
                $"[MERGED SIEGE AI WAIT] {surface} settlement={settlement.StringId} source={source} " +
                $"reason={reason} elapsedSec={elapsed.TotalSeconds:F0} hostCommands={_hostActiveMergedSiegeHostCommands} " +
                $"leader={leaderParty?.StringId ?? "none"} prepComplete={(camp?.IsPreparationComplete ?? false ? 1 : 0)} " +
                $"ready={(camp?.IsReadyToBesiege ?? false ? 1 : 0)} prep={prepProgress:F2} " +
                $"leaderMapEvent={DescribeAiLedWaitMapEvent(leaderParty?.MapEvent, settlement)} " +
                $"settlementMapEvent={DescribeAiLedWaitMapEvent(settlement.Party?.MapEvent, settlement)} " +
                $"mainMapEvent={DescribeAiLedWaitMapEvent(MobileParty.MainParty?.MapEvent, settlement)} " +
                $"playerMapEvent={DescribeAiLedWaitMapEvent(MapEvent.PlayerMapEvent, settlement)} " +
                $"encounterBattle={DescribeAiLedWaitMapEvent(GetEncounteredBattleSafe(), settlement)} " +
                $"activeAssault={(hasActiveAssault ? 1 : 0)} menu={menuId} " +
                $"playerEncounter={(PlayerEncounter.Current != null ? 1 : 0)} encounterSettlement={encounterSettlementId} " +
                $"frozen={frozen} pendingTakeover={hasPendingTakeover} " +
                $"mainCamp={MobileParty.MainParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "none"} " +
                $"ghostCamp={FindGhostParty()?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "none"}";

            if (normalLog)
                DiagnosticLog2.Boot(message);
            else
                DiagnosticLog2.Verbose(message);
        }

        /// <summary>
        /// Formats one map event as colon-separated fields, or "none" when null. The shape is
        /// EventType:id=N:siegeAssault=1:finalized=0:settlement=S:matches=1, where matches is 1
        /// only when the event's settlement id equals the given settlement's id. An event without a
        /// settlement prints settlement=none and matches=0.
        /// </summary>
        private static string DescribeAiLedWaitMapEvent(MapEvent mapEvent, Settlement settlement)
        {
            if (mapEvent == null)
                return "none";

            var mapEventSettlementId = mapEvent.MapEventSettlement?.StringId ?? "none";
            var matchesSettlement = string.Equals(mapEventSettlementId, settlement.StringId, StringComparison.Ordinal);
            return $"{mapEvent.EventType}:" +
                $"id={mapEvent.Id}:" +
                $"siegeAssault={(mapEvent.IsSiegeAssault ? 1 : 0)}:" +
                $"finalized={(mapEvent.IsFinalized ? 1 : 0)}:" +
                $"settlement={mapEventSettlementId}:" +
                $"matches={(matchesSettlement ? 1 : 0)}";
        }

        /// <summary>
        /// Client side of a host state message. Planner facts are built from the packet plus the
        /// client's own pending and waiting ids, and the plan is logged only. The switch then acts
        /// on the packet state alone. Declined clears only the pending request; Active enters
        /// waiting; Cancelled and Resolved leave waiting and run terminal cleanup.
        /// </summary>
        public void HandleMergedSiegeState(byte[] data)
        {
            // Only clients act on host state packets; the host ignores one.
            if (!CoopSession.IsClient)
                return;

            var packet = PacketSerializer.DeserializeMergedSiegeState(data);
            var settlementId = packet.SettlementStringId ?? "";
            if (string.IsNullOrEmpty(settlementId))
                return;

            LogShadowObservation("recv-" + DescribeMergedSiegeStateSurface(packet.State), settlementId, packet.Mode,
                DescribeMergedSiegeStateProposedAction(packet.State), packet.State.ToString(), "HandleMergedSiegeState");
            var clientFacts = default(SiegePlanInput);
            clientFacts.SetIsClient(true);
            clientFacts.SetSettlementId(settlementId);
            clientFacts.SetMode(packet.Mode);
            clientFacts.SetIsPending(string.Equals(_clientPendingMergedSiegeSettlementId, settlementId, StringComparison.Ordinal));
            clientFacts.SetIsWaiting(string.Equals(_clientWaitingMergedSiegeSettlementId, settlementId, StringComparison.Ordinal));
            // Only Cancelled and Resolved count as terminal. Declined is neither terminal nor
            // active, so it is planned as still awaiting the host and retryable.
            clientFacts.SetIsTerminal(packet.State == MergedSiegeStateKind.Cancelled || packet.State == MergedSiegeStateKind.Resolved);
            clientFacts.SetIsActive(packet.State == MergedSiegeStateKind.Active);
            // Active makes the client a merged participant; every other state keeps it in the
            // requester role.
            clientFacts.SetRole(packet.State == MergedSiegeStateKind.Active
                ? SiegeClientRole.Merged
                : SiegeClientRole.Requester);
            clientFacts.SetAwaitingHost(packet.State != MergedSiegeStateKind.Active);
            clientFacts.SetCanRetry(packet.State != MergedSiegeStateKind.Active);
            // The planner decision is logged but never consulted by the switch below.
            var clientDecision = SiegePlanner.Plan(in clientFacts);
            LogSiegePlan("ClientWaiting", in clientFacts, in clientDecision,
                source: $"HandleMergedSiegeState:{packet.State}", verboseWhenNoAction: true);

            switch (packet.State)
            {
                // Each state that leaves or enters waiting preserves the interruption context
                // before clearing the suspend context. The aftermath handler uses the same order.
                case MergedSiegeStateKind.Active:
                    PreserveClientMergedSiegeInterruptionContextForTerminalCleanup(
                        settlementId,
                        "host-state-active");
                    ClearClientMergedSiegeInterruptionSuspendContext(settlementId, "host-state-active");
                    // The join window is closed with a close message sent before the client enters
                    // the waiting state.
                    ClearClientPreAssaultSiegeJoinWindow(sendClose: true, reason: "state-active");
                    EnterClientMergedSiegeWaitingState(settlementId, packet.Mode);
                    break;
                case MergedSiegeStateKind.Declined:
                    ClearClientPreAssaultSiegeJoinWindow(sendClose: true, reason: "state-declined");
                    // Declined clears the pending request and resets the mode to Attacker, but
                    // does not leave any waiting state.
                    _clientPendingMergedSiegeSettlementId = null;
                    _clientPendingMergedSiegeMode = MergedSiegeMode.Attacker;
                    InformationManager.DisplayMessage(new InformationMessage(
                        "[BT] Could not merge into that siege right now.", Color.FromUint(2863311615u)));
                    break;
                case MergedSiegeStateKind.Cancelled:
                    PreserveClientMergedSiegeInterruptionContextForTerminalCleanup(
                        settlementId,
                        "host-state-cancelled");
                    ClearClientMergedSiegeInterruptionSuspendContext(settlementId, "host-state-cancelled");
                    // The host sent this state, so leaving is done without notifying it back.
                    LeaveClientMergedSiegeWaitingState(settlementId, notifyHost: false, reason: "host-cancelled");
                    TryRunClientInterruptedMergedSiegeTerminalCleanup(
                        settlementId,
                        "host-state-cancelled");
                    InformationManager.DisplayMessage(new InformationMessage(
                        "[BT] Merged siege ended. You are no longer waiting on the host.", Colors.Yellow));
                    break;
                case MergedSiegeStateKind.Resolved:
                    PreserveClientMergedSiegeInterruptionContextForTerminalCleanup(
                        settlementId,
                        "host-state-resolved");
                    ClearClientMergedSiegeInterruptionSuspendContext(settlementId, "host-state-resolved");
                    LeaveClientMergedSiegeWaitingState(settlementId, notifyHost: false, reason: "host-resolved");
                    TryRunClientInterruptedMergedSiegeTerminalCleanup(
                        settlementId,
                        "host-state-resolved");
                    InformationManager.DisplayMessage(new InformationMessage(
                        "[BT] Host resolved the merged siege.", Colors.Yellow));
                    break;
            }
        }

        /// <summary>
        /// Client side of the host's aftermath report. Waiting is cleared first. Then, each as the
        /// packet flags ask, the owner change is applied, town state is requested, and the siege
        /// event is cleared. Terminal cleanup runs next, then captivity, then the client is moved
        /// to the matching menu or settlement view.
        /// </summary>
        public void HandleMergedSiegeAftermath(byte[] data)
        {
            if (!CoopSession.IsClient)
                return;

            var packet = PacketSerializer.DeserializeMergedSiegeAftermath(data);
            var settlementId = packet.SettlementId ?? "";
            if (string.IsNullOrEmpty(settlementId))
                return;

            LogShadowObservation("recv-aftermath", settlementId, packet.Mode, "apply-aftermath-and-clear-wait",
                packet.AftermathKind.ToString(), "HandleMergedSiegeAftermath");
            PreserveClientMergedSiegeInterruptionContextForTerminalCleanup(
                settlementId,
                $"host-aftermath:{packet.AftermathKind}");
            ClearClientMergedSiegeInterruptionSuspendContext(
                settlementId,
                $"host-aftermath:{packet.AftermathKind}");
            LeaveClientMergedSiegeWaitingState(
                settlementId,
                notifyHost: false,
                reason: $"host-aftermath:{packet.AftermathKind}");
            var settlement = Settlement.Find(settlementId);
            // The owner update needs the flag, a known settlement and a non-empty new clan id; if
            // any is missing, ownership is left as it is.
            if (packet.ShouldRefreshOwnerState &&
                settlement != null &&
                !string.IsNullOrEmpty(packet.NewOwnerClanId))
            {
                // Reuses the regular owner-change handler with a built packet: no capturer id and
                // Detail 0. Nothing happens when that behavior has no instance.
                TownSyncBehavior.Instance?.HandleSettlementOwnerChanged(new SettlementOwnerChangedPacket
                {
                    SettlementStringId = settlementId,
                    NewOwnerClanStringId = packet.NewOwnerClanId,
                    CapturerHeroStringId = "",
                    Detail = 0,
                    MapsToLocalPlayerClan = packet.MapsToLocalPlayerClan
                });
            }

            if (packet.ShouldRefreshTownState)
                CoopSession.Client?.SendTownStateRequest(settlementId);

            // Clears the client's own siege view and the host player's visual siege on the ghost
            // party together.
            if (packet.ShouldClearSiegeEvent)
            {
                ApplySiegeEndedOnClient(settlementId, false);
                ClearRemoteHostPlayerVisualSiege(settlementId, FindGhostParty(), $"merged-aftermath:{packet.AftermathKind}");
            }

            TryRunClientInterruptedMergedSiegeTerminalCleanup(settlementId, $"host-aftermath:{packet.AftermathKind}");

            var mainHero = Hero.MainHero;
            // The client hero counts as a prisoner when the packet says so, and always when the
            // defenders were captured.
            var hostPrisoner = packet.IsMainHeroPrisoner ||
                packet.AftermathKind == MergedSiegeAftermathKind.DefendersCaptured;
            // Capture is applied only when the hero is not already a prisoner, and only if the
            // captor party resolves. An unresolved captor skips the capture, yet the prisoner menu
            // below is still chosen.
            if (hostPrisoner && mainHero?.IsPrisoner != true)
            {
                var captorParty = ResolveMergedAftermathPartyRef(packet.CaptorPartyRef);
                if (captorParty != null)
                {
                    try
                    {
                        // A failure here is logged and does not stop the menu change that follows.
                        TakePrisonerAction.Apply(captorParty.Party, mainHero);
                    }
                    catch (Exception captivityEx)
                    {
                        DiagnosticLog2.Boot(
                            $"[MERGED SIEGE] Client: aftermath captivity failed settlement={settlementId} " +
                            $"captor={captorParty.StringId} ex={captivityEx.Message}");
                    }
                }
            }

            // Menu choice: a prisoner gets the packet's menu or "prisoner_wait" when none is
            // given. With a known settlement and the enter flag, the settlement view is restored.
            // Otherwise the packet's menu id is passed as is, even if empty.
            if (hostPrisoner)
            {
                TrySwitchClientAftermathMenu(
                    string.IsNullOrEmpty(packet.AftermathMenuId) ? "prisoner_wait" : packet.AftermathMenuId,
                    settlementId,
                    packet.AftermathKind);
            }
            else if (settlement != null && packet.ShouldEnterSettlement)
            {
                TryRestoreClientSettlementAftermath(settlement, packet);
            }
            else
            {
                TrySwitchClientAftermathMenu(packet.AftermathMenuId, settlementId, packet.AftermathKind);
            }

            DiagnosticLog2.Boot(
                $"[MERGED SIEGE] Client: applied aftermath settlement={settlementId} mode={packet.Mode} " +
                $"kind={packet.AftermathKind} menu={packet.AftermathMenuId ?? "none"} prisoner={packet.IsMainHeroPrisoner}");
        }

        /// <summary>
        /// Host side of a client leaving. A packet for a settlement that is not the active merged
        /// siege is ignored. For the active one, the expected state is validated and logged when
        /// present, or a plain observation is logged. Then the merged state is cancelled using the
        /// stored mode.
        /// </summary>
        public void HandleMergedSiegeLeave(byte[] data)
        {
            if (!CoopSession.IsHost)
                return;

            var packet = PacketSerializer.DeserializeMergedSiegeLeave(data);
            var settlementId = packet.SettlementStringId ?? "";
            if (string.IsNullOrEmpty(settlementId))
                return;

            // The leave may arrive after the host already cleared its state, for example after a
            // cancel; the id mismatch makes such a late packet do nothing.
            if (!string.Equals(_hostActiveMergedSiegeSettlementId, settlementId, StringComparison.Ordinal))
                return; // already cleaned up

            if (_hostExpectedMergedSiegeState.HasValue)
            {
                // As in the ack handler, the validation result is only logged; the cancel below
                // runs either way.
                var leaveHostFacts = BuildCurrentMergedSiegeStateFacts(_hostExpectedMergedSiegeState.Value, true, outcomeApplied: false);
                var leaveHostDecision = SiegeSyncValidator.Validate(_hostExpectedMergedSiegeState.Value, leaveHostFacts);
                LogShadowDecision("host-leave", _hostExpectedMergedSiegeState.Value, leaveHostFacts, leaveHostDecision, true, "client-leave-packet", normalLog: true);
            }
            else
            {
                LogShadowObservation("host-leave", settlementId, _hostActiveMergedSiegeMode,
                    "send-cancelled-and-clear-host-state", "client-leave-packet", "HandleMergedSiegeLeave");
            }
            DiagnosticLog2.Boot($"[MERGED SIEGE] Host: client left merged siege settlement={settlementId}");
            // The mode comes from host state, not the packet, so the cancellation matches what the
            // host recorded at takeover.
            CancelHostMergedSiegeState(settlementId, _hostActiveMergedSiegeMode, "state-machine:client-leave-packet");
        }
    }
}
