/*
 * Runs a two-player agreement handshake that starts when the local main party meets the remote
 * player's ghost party on the campaign map. TryStartFromGhostEncounter checks the encounter,
 * latches that ghost so the same contact cannot restart a request, opens a local session and sends
 * an Open packet. The peer answers with an Open response, and both sides then exchange Ready
 * packets that carry a chosen action id. HandleOpen, HandleReady and HandleCancel apply incoming
 * packets to the single _session field, which the menu callbacks and OnTick also read and close.
 * When both sides are ready with the same action, each peer closes the session, and only the host
 * executes the action through PlayerTradeBehavior.
 */
using Authority;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Marriage;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using Diagnostics;
using System;
using System.Globalization;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using SandBox.View.Map;

namespace BannerlordTogether
{
    /// <summary>
    /// Campaign behavior that holds at most one interaction session and at most one latched ghost
    /// at a time; both live in instance fields and are reset rather than saved.
    /// </summary>
    public class PlayerInteractionBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Default cancel reason. CancelLocal compares against it with an exact string match to
        /// skip the local popup, and HandleCancel substitutes it for a blank reason from the peer.
        /// </summary>
        private const string RemoteCancelMessage = "Other Player Canceled interaction";
        /// <summary>
        /// Returned through the out reason of TryStartFromGhostEncounter while the same ghost is
        /// still latched.
        /// </summary>
        internal const string EncounterAlreadyHandledReason =
            "player interaction already handled for this encounter; move away and re-encounter to retry";
        /// <summary>
        /// Returned when the encounter fired but the main party is not targeting the ghost.
        /// </summary>
        internal const string EncounterNeedsFreshIntentReason =
            "player interaction requires a fresh click on the remote player";
        /// <summary>
        /// One shared window for every throttled message, so at most one such message shows per
        /// second regardless of its text.
        /// </summary>
        private static readonly TimeSpan UnavailableMessageCooldown = TimeSpan.FromSeconds(1);
        /// <summary>
        /// OnTick cancels an unaccepted request once it is older than this; accepted sessions have
        /// no timeout.
        /// </summary>
        private static readonly TimeSpan PendingOpenTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Minimum age before UpdateEncounterLatch may release a latch for lack of targeting;
        /// releases for distance or a missing party ignore it.
        /// </summary>
        private static readonly TimeSpan EncounterLatchMinimumHold = TimeSpan.FromSeconds(0.75);
        /// <summary>
        /// Floor for the latch release distance; GetEncounterLatchReleaseDistance uses twice the
        /// join radius when that is larger.
        /// </summary>
        private const float EncounterLatchReleaseMinDistance = 8f;

        /// <summary>
        /// Agreement state mirrored on both peers: each side's ready flag and chosen action id are
        /// updated from local selections and from incoming Ready packets.
        /// </summary>
        private sealed class PendingSession
        {
            public string SessionId = "";
            public TradePeerSide InitiatorSide;
            public bool IsAccepted;
            public bool HostReady;
            public bool ClientReady;
            /// <summary>
            /// Action ids are command names from MenuOptionFactory.CommandName; an empty string
            /// means no choice yet.
            /// </summary>
            public string HostActionId = "";
            public string ClientActionId = "";
            /// <summary>
            /// Set when the session opens locally and used only for the timeout on unaccepted
            /// requests.
            /// </summary>
            public DateTime CreatedUtc;
        }

        /// <summary>
        /// Set in RegisterEvents, so the most recently registered instance is the one exposed.
        /// </summary>
        public static PlayerInteractionBehavior Instance { get; private set; }

        /// <summary>
        /// Null when no interaction is pending or active; the handlers check it together with
        /// IsCurrentSession before using it.
        /// </summary>
        private PendingSession _session;
        /// <summary>
        /// Session id of the inquiry last shown, or empty. CloseSession hides the inquiry only
        /// while this is set, and the menu callbacks clear it because the inquiry has already
        /// closed by then.
        /// </summary>
        private string _activeInquirySessionId = "";
        /// <summary>
        /// StringId of the ghost whose encounter was last taken for handling, or empty when nothing
        /// is latched.
        /// </summary>
        private string _encounterLatchGhostPartyId = "";
        private DateTime _encounterLatchCreatedUtc = DateTime.MinValue;
        /// <summary>
        /// Earliest UTC time at which the next throttled message may show.
        /// </summary>
        private DateTime _nextUnavailableMessageAllowedUtc = DateTime.MinValue;

        public override void RegisterEvents()
        {
            Instance = this;
            CampaignEvents.TickEvent.AddNonSerializedListener(this, OnTick);
        }

        public override void SyncData(IDataStore dataStore)
        {
            // Session state is runtime-only and deliberately not saved.
        }

        /// <summary>
        /// Each tick keeps the session in line with game state. Leaving the Ready co-op state drops
        /// everything locally, and a pending or open session is cancelled, with the peer told, as
        /// soon as either side becomes unavailable.
        /// </summary>
        private void OnTick(float dt)
        {
            using (var perf = PerfProbe.BeginScope("PlayerInteractionBehavior.OnTick"))
            {
                if (!CoopSession.IsActive || CoopSession.State != CoopSessionState.Ready)
                {
                    ResetLocalInteractionState("coop-not-ready");
                    return;
                }

                // Runs before the session check so that a latch is released even when no session
                // exists.
                UpdateEncounterLatch();
                if (_session == null)
                    return;

                // Example: an unanswered request that is 5.1 seconds old exceeds the five-second
                // limit, so it is cancelled and the peer is notified.
                if (!_session.IsAccepted && DateTime.UtcNow - _session.CreatedUtc > PendingOpenTimeout)
                {
                    CancelLocal("player interaction request timed out", true);
                    return;
                }

                // The remote-busy check runs first and its reason wins. CanOpenInteractionNow runs
                // only when the remote is not busy, so at most one of them supplies the reason.
                var reason = "";
                if (!IsRemotePlayerBusyForInteraction(out reason))
                    CanOpenInteractionNow(out reason);
                if (!string.IsNullOrWhiteSpace(reason))
                    CancelLocal(reason, true);
            }
        }

        /// <summary>
        /// Called when the main party and a ghost meet. It returns false with a reason when the
        /// encounter is not this behavior's to handle or interaction is unavailable. It returns
        /// true once the encounter is consumed here: a new request was sent, the accepted menu was
        /// reopened, or a request is already pending.
        /// </summary>
        public bool TryStartFromGhostEncounter(MobileParty attacker, MobileParty defender, out string reason)
        {
            // Refreshing first lets a latch that should already be released stop blocking this
            // attempt.
            UpdateEncounterLatch();
            reason = "";
            if (!CoopSession.IsActive || CoopSession.State != CoopSessionState.Ready)
            {
                reason = "Co-op session is not ready.";
                return false;
            }

            if (!TryClassifyMainPartyGhostEncounter(attacker, defender, out var ghost, out reason))
                return false;

            // A latched ghost rejects further encounters until UpdateEncounterLatch releases it,
            // so one contact cannot send repeated requests.
            if (IsEncounterLatched(ghost, out reason))
                return false;

            if (!IsMainPartyIntentionallyTargetingGhost(ghost))
            {
                reason = EncounterNeedsFreshIntentReason;
                return false;
            }

            // Latching happens before the availability checks, so an encounter rejected below as
            // unavailable still counts as handled and needs a fresh click to retry.
            LatchEncounter(ghost, attacker, defender);

            if (IsRemotePlayerBusyForInteraction(out reason))
            {
                ShowInfoThrottled("[BT] Player interaction unavailable: " + reason, Colors.Yellow);
                return false;
            }

            if (!CanOpenInteractionNow(out reason))
            {
                ShowInfoThrottled("[BT] Player interaction unavailable: " + reason, Colors.Yellow);
                return false;
            }

            // Only one session exists at a time, so a second encounter reopens an accepted menu
            // instead of starting another request.
            if (_session != null)
            {
                if (_session.IsAccepted)
                    ShowMenu(_session.SessionId);
                else
                    ShowInfoThrottled("[BT] Player interaction request is already pending.", Colors.Yellow);
                return true;
            }

            // A GUID in the N format (32 hex digits, no dashes) identifies the session in every
            // packet of the handshake.
            var sessionId = Guid.NewGuid().ToString("N");
            // The initiator's session starts unaccepted and becomes accepted when the peer's Open
            // response arrives in HandleOpen.
            OpenLocalSession(sessionId, LocalSide, false);
            SendOpen(sessionId, LocalSide, false);
            ShowInfoThrottled("[BT] Player interaction requested.", Colors.Cyan);
            DiagnosticLog.Info("[PLAYER INTERACTION] Requested from ghost encounter session=" + sessionId + " " +
                 string.Format(CultureInfo.InvariantCulture,
                     "localSide={0} ghost={1} attacker={2} defender={3}",
                     LocalSide, ghost.StringId, attacker.StringId, defender.StringId));
            return true;
        }

        /// <summary>
        /// True only when the ghost's StringId equals the latched id; a ghost with a null or blank
        /// id is never reported as latched.
        /// </summary>
        private bool IsEncounterLatched(MobileParty ghostParty, out string reason)
        {
            reason = "";
            var ghostPartyId = ghostParty?.StringId ?? "";
            if (string.IsNullOrWhiteSpace(ghostPartyId))
                return false;

            if (!string.Equals(_encounterLatchGhostPartyId, ghostPartyId, StringComparison.Ordinal))
                return false;

            reason = EncounterAlreadyHandledReason;
            return true;
        }

        /// <summary>
        /// A null ghost, or one with a blank id, leaves any existing latch untouched. The log line
        /// reads attacker and defender StringId; the only caller passes parties that
        /// TryClassifyMainPartyGhostEncounter has already confirmed are both non-null.
        /// </summary>
        private void LatchEncounter(MobileParty ghostParty, MobileParty attacker, MobileParty defender)
        {
            if (ghostParty == null)
                return;

            var ghostPartyId = ghostParty?.StringId ?? "";
            if (string.IsNullOrWhiteSpace(ghostPartyId))
                return;

            _encounterLatchGhostPartyId = ghostPartyId;
            _encounterLatchCreatedUtc = DateTime.UtcNow;
            ConsumeMainPartyGhostClick(ghostParty, "latch");
            DiagnosticLog.Info("[PLAYER INTERACTION] Latched ghost encounter ghost=" + ghostPartyId +
                     " attacker=" + attacker.StringId + " defender=" + defender.StringId);
        }

        /// <summary>
        /// Releases the latch when the ghost is gone, inactive or beyond the release distance.
        /// After the minimum hold it also releases when the main party no longer targets the ghost;
        /// otherwise the latch stays.
        /// </summary>
        private void UpdateEncounterLatch()
        {
            if (string.IsNullOrWhiteSpace(_encounterLatchGhostPartyId))
                return;

            var main = MobileParty.MainParty;
            // The ghost is looked up by StringId on each call, because only the id is stored; this
            // is a linear scan over all mobile parties.
            var ghost = Campaign.Current?.MobileParties.FirstOrDefault(p =>
                string.Equals(p.StringId, _encounterLatchGhostPartyId, StringComparison.Ordinal));

            if (main == null || ghost == null || !ghost.IsActive)
            {
                ClearEncounterLatch("party-missing");
                return;
            }

            var releaseDistance = GetEncounterLatchReleaseDistance();
            // Example: with a join radius of 3 the release distance is max(8, 6) = 8, so the latch
            // clears once the parties are more than 8 apart; with a radius of 5 it is 10.
            var distance = main.Position.Distance(ghost.Position);
            if (distance > releaseDistance)
            {
                ClearEncounterLatch(string.Format("distance={0:F2} release={1:F2}", distance, releaseDistance));
                return;
            }

            // Until 0.75 seconds have passed, only distance or a missing party can clear the
            // latch.
            if (DateTime.UtcNow - _encounterLatchCreatedUtc < EncounterLatchMinimumHold)
                return;

            // A new intentional click on the same ghost should not stay disabled
            // just because the party is still within encounter range.
            if (!IsMainPartyIntentionallyTargetingGhost(ghost))
                ClearEncounterLatch("fresh-click-consumed");
        }

        /// <summary>
        /// Twice the encounter joining radius, but never below 8; with no campaign the radius
        /// counts as 0 and 8 is used.
        /// </summary>
        private static float GetEncounterLatchReleaseDistance()
        {
            var joinRadius = Campaign.Current?.Models.EncounterModel.GetEncounterJoiningRadius ?? 0f;
            return Math.Max(EncounterLatchReleaseMinDistance, joinRadius * 2f);
        }

        /// <summary>
        /// Logs the old id even when it was already empty.
        /// </summary>
        private void ClearEncounterLatch(string reason)
        {
            var ghostPartyId = _encounterLatchGhostPartyId;
            _encounterLatchGhostPartyId = "";
            _encounterLatchCreatedUtc = DateTime.MinValue;
            DiagnosticLog.Info("[PLAYER INTERACTION] Cleared ghost encounter latch ghost=" + ghostPartyId +
                     " reason=" + reason);
        }

        /// <summary>
        /// Clears the latch and any session or tracked inquiry without notifying the peer; the log
        /// line is written only when a session or inquiry existed.
        /// </summary>
        private void ResetLocalInteractionState(string reason)
        {
            if (!string.IsNullOrWhiteSpace(_encounterLatchGhostPartyId))
                ClearEncounterLatch(reason);

            if (_session == null && string.IsNullOrWhiteSpace(_activeInquirySessionId))
                return;

            var sessionId = _session?.SessionId ?? "";
            CloseSession();
            DiagnosticLog.Info("[PLAYER INTERACTION] Reset local state session=" + sessionId +
                     " reason=" + reason);
        }

        /// <summary>
        /// Local-only reset: no Cancel packet is sent.
        /// </summary>
        internal void HandleRemoteDisconnected()
        {
            ResetLocalInteractionState("remote-disconnected");
        }

        /// <summary>
        /// Same local-only reset as a disconnect, with a resync-prefixed reason and an extra
        /// warning log.
        /// </summary>
        internal void ClearRuntimeStateForResync(string reason)
        {
            ResetLocalInteractionState("resync:" + reason);
            DiagnosticLog2.Warn("[BT RESYNC] Player interaction runtime state cleared reason=" + reason);
        }

        /// <summary>
        /// Deterministic win-tie: an incoming OPEN initiated by the host wins over
        /// a pending (unanswered) session on the client.
        /// </summary>
        private static bool ShouldIncomingOpenWinTie(PlayerInteractionOpenPacket packet)
        {
            // Only a client can yield, because on the host this is always false. The host keeps
            // its own pending request and rejects the client's, so both peers settle on the host's
            // session.
            return packet.InitiatorSide == TradePeerSide.Host && LocalSide == TradePeerSide.Client;
        }

        /// <summary>
        /// Checks whether the local player's actual MobileParty.TargetParty (or its
        /// ShortTermTargetParty during pursuit) is the given ghost party.  This is
        /// the strongest available signal that the player intentionally clicked their
        /// own ghost, as opposed to being close enough for OnPartyInteraction to fire.
        /// </summary>
        private static bool IsMainPartyIntentionallyTargetingGhost(MobileParty ghostParty)
        {
            // The engage branch covers a party in EngageParty behavior whose target fields do not
            // point at the ghost; in that case the AI's behavior party decides.
            var main = MobileParty.MainParty;
            if (main == null || ghostParty == null)
                return false;

            if (main.TargetParty == ghostParty ||
                main.ShortTermTargetParty == ghostParty)
            {
                return true;
            }

            if ((main.DefaultBehavior == AiBehavior.EngageParty ||
                 main.ShortTermBehavior == AiBehavior.EngageParty) &&
                main.TargetParty != ghostParty &&
                main.ShortTermTargetParty != ghostParty)
            {
                return main.Ai?.AiBehaviorPartyBase?.MobileParty == ghostParty;
            }

            return false;
        }

        /// <summary>
        /// Stops the main party from walking toward the ghost after a
        /// ghost encounter was latched.  Prevents a second encounter
        /// from auto-firing once the party closes to join range.
        /// </summary>
        private static void ConsumeMainPartyGhostClick(MobileParty ghostParty, string reason)
        {
            var main = MobileParty.MainParty;
            if (main == null || ghostParty == null)
                return;

            // This is a wider test than IsMainPartyIntentionallyTargetingGhost. Any EngageParty
            // behavior counts, even when the target is another party, so the hold can also stop a
            // pursuit of a different party.
            var isTargetingGhost =
                main.TargetParty == ghostParty ||
                main.ShortTermTargetParty == ghostParty ||
                main.Ai?.AiBehaviorPartyBase?.MobileParty == ghostParty ||
                main.DefaultBehavior == AiBehavior.EngageParty ||
                main.ShortTermBehavior == AiBehavior.EngageParty;
            if (!isTargetingGhost)
                return;

            // Failures are logged and swallowed, so latching still completes.
            try
            {
                main.SetMoveModeHold();
                DiagnosticLog.Info("[PLAYER INTERACTION] Consumed main-party ghost click reason=" + reason + " " +
                         string.Format(CultureInfo.InvariantCulture,
                             "ghost={0} default={1} short={2}",
                             ghostParty.StringId, main.DefaultBehavior, main.ShortTermBehavior));
            }
            catch (Exception ex)
            {
                DiagnosticLog.Info("[PLAYER INTERACTION] Failed to consume main-party ghost click reason=" + reason +
                        " ghost=" + ghostParty.StringId + " error=" + ex.Message);
            }
        }

        /// <summary>
        /// Handles both halves of the open handshake. A packet whose initiator is this side is the
        /// peer's acceptance of our request. A non-response packet initiated by the peer is a new
        /// request, which is either accepted, refused with a Cancel, or allowed to replace our
        /// unaccepted request.
        /// </summary>
        public void HandleOpen(PlayerInteractionOpenPacket packet)
        {
            if (!CoopSession.IsActive || CoopSession.State != CoopSessionState.Ready)
                return;

            // Normalizes the id on the packet object itself, so later reads in this method see an
            // empty string rather than null.
            packet.SessionId = packet.SessionId ?? "";
            if (string.IsNullOrWhiteSpace(packet.SessionId))
                return;

            if (packet.InitiatorSide == LocalSide)
            {
                // A non-response open that names this side as initiator cannot be an acceptance,
                // so it is ignored.
                if (!packet.IsResponse)
                    return;

                // An acceptance for a session that was already closed or replaced is dropped
                // without a reply.
                if (_session == null || !IsCurrentSession(packet.SessionId))
                    return;

                var acceptReason = "";
                // Local state may have changed while waiting; if interaction is no longer
                // possible, the accepted session is cancelled and the peer is told.
                if (!CanOpenInteractionNow(out acceptReason))
                {
                    CancelLocal(acceptReason, true);
                    return;
                }

                _session.IsAccepted = true;
                ShowMenu(packet.SessionId);
                DiagnosticLog.Info(string.Format(CultureInfo.InvariantCulture,
                    "[PLAYER INTERACTION] Request accepted session={0} localSide={1}",
                    packet.SessionId, LocalSide));
                return;
            }

            // A response whose initiator is the peer does not answer any request of ours, so it is
            // ignored.
            if (packet.IsResponse)
                return;

            // Example: after simultaneous clicks, the host has pending A and the client has
            // pending B. On the client, host-initiated A wins: B is cancelled and A is accepted
            // below. On the host, client-initiated B loses and gets a Cancel; the host later
            // receives the client's Cancel for B, which fails IsCurrentSession and is ignored.
            if (_session != null && !string.Equals(_session.SessionId, packet.SessionId, StringComparison.Ordinal))
            {
                // If our pending session isn't accepted yet, use deterministic win-tie
                // for simultaneous cross-ghost opens.  Only do this when we haven't
                // received acceptance — an accepted active session should not be replaced.
                if (!_session.IsAccepted && ShouldIncomingOpenWinTie(packet))
                {
                    var replacedSessionId = _session.SessionId;
                    SendCancel(replacedSessionId, "Another player interaction request took priority.");
                    CloseSession();
                    DiagnosticLog.Info("[PLAYER INTERACTION] Replaced pending session=" + replacedSessionId + " " +
                             string.Format(CultureInfo.InvariantCulture,
                                 "with incoming session={0} localSide={1}",
                                 packet.SessionId, LocalSide));
                }
                else
                {
                    // The incoming request is refused and our own session stays as it is.
                    SendCancel(packet.SessionId, "Another player interaction is already active.");
                    DiagnosticLog.Info("[PLAYER INTERACTION] Rejected conflicting open incoming=" + packet.SessionId + " " +
                             string.Format(CultureInfo.InvariantCulture,
                                 "active={0} activeAccepted={1} localSide={2}",
                                 _session.SessionId, _session.IsAccepted, LocalSide));
                    return;
                }
            }

            var declineReason = "";
            // Availability is checked after conflict handling, so a replaced pending session is
            // already closed even if the new request is then declined.
            if (!CanOpenInteractionNow(out declineReason))
            {
                // The peer receives a fixed text that IsRemoteUnavailableMessage matches, while
                // the local player sees the specific reason.
                SendCancel(packet.SessionId, "Other player is not available for interaction.");
                ShowInfoThrottled("[BT] Player interaction declined: " + declineReason, Colors.Yellow);
                return;
            }

            // The receiving side starts accepted, shows the menu at once, and answers with an Open
            // response that keeps the initiator's side; the initiator recognises this as
            // acceptance.
            OpenLocalSession(packet.SessionId, packet.InitiatorSide, true);
            ShowMenu(packet.SessionId);
            SendOpen(packet.SessionId, packet.InitiatorSide, true);
            DiagnosticLog.Info(string.Format(CultureInfo.InvariantCulture,
                "[PLAYER INTERACTION] Received open session={0} initiator={1} localSide={2}",
                packet.SessionId, packet.InitiatorSide, LocalSide));
        }

        /// <summary>
        /// Applies the peer's selection and ready flag. The peer's action id is checked against
        /// this side's own option list, and an id unavailable here cancels the session for both
        /// peers.
        /// </summary>
        public void HandleReady(PlayerInteractionReadyPacket packet)
        {
            if (_session == null || !IsCurrentSession(packet.SessionId))
                return;

            var actionId = NormalizeActionId(packet.SelectedActionId);
            var validationReason = "";
            if (!ValidateActionAvailable(actionId, out validationReason))
            {
                CancelLocal(validationReason, true);
                return;
            }

            // SenderSide comes from the packet, so the flag and id are written into the slot the
            // peer claims.
            var actionChanged = SetActionId(_session, packet.SenderSide, actionId);
            // When the action changed and HeroIdChangeCheck.IsIdChanged returns true for the two
            // ids, both ready flags reset before the sender's flag is applied, so only the sender
            // can be ready afterwards.
            if (actionChanged && ShouldClearReadyAfterActionChange(_session))
                ClearReady(_session);

            SetReady(_session, packet.SenderSide, packet.IsReady);
            DiagnosticLog.Info(string.Format(CultureInfo.InvariantCulture,
                "[PLAYER INTERACTION] RemoteReady session={0} sender={1} ",
                packet.SessionId, packet.SenderSide) +
                string.Format(CultureInfo.InvariantCulture,
                    "ready={0} action={1} changed={2}",
                    packet.IsReady, actionId, actionChanged));

            // Each peer completes on its own when it sees both flags ready with matching actions;
            // no separate completion packet is sent.
            if (TryCompleteIfAgreed(_session, "both-ready"))
                return;

            // Refreshes only when this session's inquiry is on screen; if none is tracked, nothing
            // is reopened here.
            RefreshMenuIfVisible(packet.SessionId);
        }

        /// <summary>
        /// Closes the matching session. A cancel for another id, such as a losing tie request, is
        /// ignored silently, while one that arrives with no session is only logged.
        /// </summary>
        public void HandleCancel(PlayerInteractionCancelPacket packet)
        {
            if (_session == null)
            {
                DiagnosticLog.Info("[PLAYER INTERACTION] Ignored stale RemoteCancel session=" + packet.SessionId + " " +
                         string.Format(CultureInfo.InvariantCulture,
                             "sender={0} reason=\"{1}\"",
                             packet.SenderSide,
                             packet.Reason ?? ""));
                return;
            }
            if (!IsCurrentSession(packet.SessionId))
                return;

            CloseSession();
            // A blank reason from the peer is replaced with the default message.
            var reason = string.IsNullOrWhiteSpace(packet.Reason) ? RemoteCancelMessage : packet.Reason;
            // Reasons containing "not available" share the one-second throttle; other reasons
            // always show.
            if (IsRemoteUnavailableMessage(reason))
                ShowInfoThrottled(reason, Colors.Yellow);
            else
                InformationManager.DisplayMessage(new InformationMessage(reason, Colors.Yellow));
            DiagnosticLog.Info(string.Format(CultureInfo.InvariantCulture,
                "[PLAYER INTERACTION] RemoteCancel session={0} sender={1} reason=\"{2}\"",
                packet.SessionId ?? "", packet.SenderSide, reason));
        }

        /// <summary>
        /// Replaces any existing session object outright; ready flags and action ids start empty.
        /// </summary>
        private void OpenLocalSession(string sessionId, TradePeerSide initiatorSide, bool isAccepted)
        {
            _session = new PendingSession
            {
                SessionId = sessionId ?? "",
                InitiatorSide = initiatorSide,
                IsAccepted = isAccepted,
                CreatedUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Builds a single-choice inquiry from the current agreement options. Each option's command
        /// name becomes its identifier, so the selection maps back to an action id. Only the
        /// current session can be shown.
        /// </summary>
        private void ShowMenu(string sessionId)
        {
            if (_session == null || !IsCurrentSession(sessionId))
                return;

            // Tracked before showing, so CloseSession and RefreshMenuIfVisible know that an
            // inquiry for this session is up.
            _activeInquirySessionId = sessionId;
            var options = BuildAgreementOptions()
                .Select(option => new InquiryElement(
                    MenuOptionFactory.CommandName(option.Command()),
                    BuildOptionText(option),
                    null,
                    option.IsEnabled(),
                    option.DisabledReason()))
                .ToList();

            MBInformationManager.ShowMultiSelectionInquiry(
                new MultiSelectionInquiryData(
                    "Player Interaction",
                    BuildStatusText(_session),
                    options,
                    true,
                    minSelectableOptionCount: 1,
                    maxSelectableOptionCount: 1,
                    affirmativeText: GetLocalReady(_session) ? "Unready" : "Ready",
                    negativeText: "X",
                    affirmativeAction: selected =>
                    {
                        _activeInquirySessionId = "";
                        // With no selection nothing is submitted and the menu is not reopened.
                        if (selected == null || selected.Count == 0)
                            return;

                        // The captured sessionId is submitted rather than the current one, so
                        // SubmitLocalSelection drops a click from a menu whose session has since
                        // closed.
                        SubmitLocalSelection(sessionId, selected[0].Identifier as string ?? "");
                    },
                    negativeAction: _ =>
                    {
                        _activeInquirySessionId = "";
                        // The default message suppresses the local popup in CancelLocal but is
                        // still sent to the peer.
                        CancelLocal(RemoteCancelMessage, true);
                    }),
                false,
                false);
        }

        /// <summary>
        /// Marks the option that matches this side's stored choice.
        /// </summary>
        private string BuildOptionText(MenuOption option)
        {
            var text = option.Label();
            var actionId = MenuOptionFactory.CommandName(option.Command());
            if (_session != null && string.Equals(GetLocalActionId(_session), actionId, StringComparison.Ordinal))
                text += " (your choice)";
            return text;
        }

        /// <summary>
        /// Applies a local click: validates the action, records it, derives the new ready flag,
        /// tells the peer, and then either completes the session or redraws the menu.
        /// </summary>
        private void SubmitLocalSelection(string sessionId, string selectedActionId)
        {
            if (_session == null || !IsCurrentSession(sessionId))
                return;

            var actionId = NormalizeActionId(selectedActionId);
            var validationReason = "";
            if (!ValidateActionAvailable(actionId, out validationReason))
            {
                // An unavailable choice changes nothing, and the menu is shown again.
                ShowInfo("[BT] Player interaction action unavailable: " + validationReason, Colors.Yellow);
                ShowMenu(sessionId);
                return;
            }

            var actionChanged = SetActionId(_session, LocalSide, actionId);
            if (actionChanged && ShouldClearReadyAfterActionChange(_session))
                ClearReady(_session);

            var wasReady = GetLocalReady(_session);
            // Picking a new action always readies, and picking the same action toggles. Example:
            // not ready and pick A gives ready; ready with A and pick A gives unready; ready with
            // A and pick B gives ready with B.
            var nextReady = actionChanged || !wasReady;
            SetReady(_session, LocalSide, nextReady);
            // The action id is sent even when unreadying, so the peer's copy of our choice stays
            // in step.
            SendReady(_session.SessionId, nextReady, actionId);
            DiagnosticLog.Info(string.Format(CultureInfo.InvariantCulture,
                "[PLAYER INTERACTION] LocalReady session={0} side={1} ", _session.SessionId, LocalSide) +
                string.Format(CultureInfo.InvariantCulture,
                    "ready={0} action={1} changed={2}",
                    nextReady, actionId, actionChanged));

            // If the peer was already ready on the same action, this local click finishes the
            // session here.
            if (TryCompleteIfAgreed(_session, "both-ready-local"))
                return;

            // The inquiry closed when the button was pressed, so it is reopened with fresh status.
            ShowMenu(_session.SessionId);
        }

        /// <summary>
        /// Returns false and leaves the session open when either side is not ready, the ids differ
        /// or are empty, or the host id does not parse as a command.
        /// </summary>
        private bool TryCompleteIfAgreed(PendingSession session, string reason)
        {
            if (!BothReady(session))
                return false;

            if (!TryGetAgreedAction(session, out var action))
                return false;

            CompleteSession(reason, action);
            return true;
        }

        /// <summary>
        /// The session closes before the action runs, so no session or inquiry is left open when
        /// the action starts.
        /// </summary>
        private void CompleteSession(string reason, ModuleKind action)
        {
            var sessionId = _session?.SessionId ?? "";
            CloseSession();
            DiagnosticLog.Info(string.Format(CultureInfo.InvariantCulture,
                "[PLAYER INTERACTION] Complete session={0} reason={1} action={2}",
                sessionId, reason, action));
            ExecuteAgreedAction(action);
        }

        /// <summary>
        /// Only the host executes the action, passing TradePeerSide.Client as the side argument; a
        /// client only reports that it is waiting.
        /// </summary>
        private static void ExecuteAgreedAction(ModuleKind action)
        {
            if (!CoopSession.IsHost)
            {
                ShowInfo("[BT] Player interaction agreed. Waiting for host to execute it.", Colors.Cyan);
                return;
            }

            var player = PlayerTradeBehavior.Instance;
            if (player == null)
            {
                ShowInfo("[BT] Player interaction action unavailable: player trade behavior is not ready.", Colors.Yellow);
                return;
            }

            if (!player.TryExecuteBtActionFromInteraction(TradePeerSide.Client, action, out var reason))
            {
                // A blank failure reason gets a generic text.
                var detail = string.IsNullOrWhiteSpace(reason) ? "action could not be executed" : reason;
                ShowInfo("[BT] Player interaction action unavailable: " + detail, Colors.Yellow);
            }
        }

        /// <summary>
        /// Closes the session, optionally tells the peer, and shows the reason locally unless it is
        /// the default message.
        /// </summary>
        private void CancelLocal(string reason, bool notifyRemote)
        {
            var sessionId = _session?.SessionId ?? "";
            CloseSession();

            // Nothing is sent when there was no session, so cancelling with nothing open produces
            // no packet.
            if (notifyRemote && !string.IsNullOrWhiteSpace(sessionId))
                SendCancel(sessionId, string.IsNullOrWhiteSpace(reason) ? RemoteCancelMessage : reason);

            if (!string.Equals(reason, RemoteCancelMessage, StringComparison.Ordinal))
                ShowInfo("[BT] Player interaction closed: " + reason, Colors.Yellow);

            DiagnosticLog.Info(string.Format(CultureInfo.InvariantCulture,
                "[PLAYER INTERACTION] LocalCancel session={0} side={1} notifyRemote={2} reason=\"{3}\"",
                sessionId, LocalSide, notifyRemote, reason));
        }

        /// <summary>
        /// Clears the session and hides the inquiry only when one is tracked; nothing is sent to
        /// the peer.
        /// </summary>
        private void CloseSession()
        {
            _session = null;
            if (!string.IsNullOrWhiteSpace(_activeInquirySessionId))
            {
                InformationManager.HideInquiry();
                _activeInquirySessionId = "";
            }
        }

        /// <summary>
        /// Hiding and reshowing updates the status text and button label, because ShowMenu rebuilds
        /// the inquiry from _session each time.
        /// </summary>
        private void RefreshMenuIfVisible(string sessionId)
        {
            if (!string.Equals(_activeInquirySessionId, sessionId, StringComparison.Ordinal))
                return;

            InformationManager.HideInquiry();
            _activeInquirySessionId = "";
            ShowMenu(sessionId);
        }

        /// <summary>
        /// Shows each side's ready state and chosen action label. The mismatch note appears only
        /// when both sides are ready but completion was blocked by differing or empty choices.
        /// </summary>
        private static string BuildStatusText(PendingSession session)
        {
            var mismatch = "";
            if (session.HostReady && session.ClientReady && !HasMatchingAction(session))
                mismatch = "\n\nBoth players are ready, but choices do not match.";

            return
                "Choose one action. Both players must choose the same action and ready up.\n\n" +
                "Host: " + (session.HostReady ? "Ready" : "Not ready") +
                " - " + DescribeAction(session.HostActionId) + "\n" +
                "Client: " + (session.ClientReady ? "Ready" : "Not ready") +
                " - " + DescribeAction(session.ClientActionId) +
                mismatch;
        }

        private bool IsCurrentSession(string sessionId)
        {
            // A null id compares as empty, which never matches, because sessions are opened only
            // with non-blank ids.
            return _session != null && string.Equals(_session.SessionId, sessionId ?? "", StringComparison.Ordinal);
        }

        private static bool BothReady(PendingSession session)
        {
            return session.HostReady && session.ClientReady;
        }

        private static bool HasMatchingAction(PendingSession session)
        {
            // An empty host id fails here, so two blank choices never count as a match.
            return !string.IsNullOrWhiteSpace(session.HostActionId) &&
                   string.Equals(session.HostActionId, session.ClientActionId, StringComparison.Ordinal);
        }

        private static bool TryGetAgreedAction(PendingSession session, out ModuleKind action)
        {
            action = ModuleKind.Unset;
            return BothReady(session) &&
                   HasMatchingAction(session) &&
                   MenuOptionFactory.TryParseCommand(session.HostActionId, out action);
        }

        private static bool GetLocalReady(PendingSession session)
        {
            // Which side is local is decided by CoopSession.IsHost on each call.
            return LocalSide == TradePeerSide.Host ? session.HostReady : session.ClientReady;
        }

        private static string GetLocalActionId(PendingSession session)
        {
            return LocalSide == TradePeerSide.Host ? session.HostActionId : session.ClientActionId;
        }

        private static void SetReady(PendingSession session, TradePeerSide side, bool isReady)
        {
            if (side == TradePeerSide.Host)
                session.HostReady = isReady;
            else
                session.ClientReady = isReady;
        }

        private static void ClearReady(PendingSession session)
        {
            session.HostReady = false;
            session.ClientReady = false;
        }

        private static bool ShouldClearReadyAfterActionChange(PendingSession session)
        {
            return HeroIdChangeCheck.IsIdChanged(
                session.HostActionId,
                session.ClientActionId);
        }

        /// <summary>
        /// Returns true only when the stored id for that side actually changes; null is treated as
        /// empty.
        /// </summary>
        private static bool SetActionId(PendingSession session, TradePeerSide side, string actionId)
        {
            actionId = NormalizeActionId(actionId);
            if (side == TradePeerSide.Host)
            {
                if (string.Equals(session.HostActionId, actionId, StringComparison.Ordinal))
                    return false;
                session.HostActionId = actionId;
                return true;
            }

            if (string.Equals(session.ClientActionId, actionId, StringComparison.Ordinal))
                return false;
            session.ClientActionId = actionId;
            return true;
        }

        private static string NormalizeActionId(string actionId)
        {
            return actionId ?? "";
        }

        private static MenuOption[] BuildAgreementOptions()
        {
            // Options are fetched from PlayerTradeBehavior on each call, so availability follows
            // current game state; with no instance the list is empty and every action counts as
            // unavailable.
            return PlayerTradeBehavior.Instance?.BuildPlayerInteractionAgreementOptions() ?? Array.Empty<MenuOption>();
        }

        /// <summary>
        /// Looks the id up among the current options, and blank ids, disabled options and unknown
        /// ids each get their own reason. Example: a disabled option with a blank DisabledReason
        /// yields "Action is disabled."
        /// </summary>
        private static bool ValidateActionAvailable(string actionId, out string reason)
        {
            reason = "";
            if (string.IsNullOrWhiteSpace(actionId))
            {
                reason = "Select an action first.";
                return false;
            }

            var options = BuildAgreementOptions();
            foreach (var option in options)
            {
                if (!string.Equals(MenuOptionFactory.CommandName(option.Command()), actionId, StringComparison.Ordinal))
                    continue;

                if (option.IsEnabled())
                    return true;

                reason = string.IsNullOrWhiteSpace(option.DisabledReason()) ? "Action is disabled." : option.DisabledReason();
                return false;
            }

            reason = "Action is no longer available.";
            return false;
        }

        /// <summary>
        /// Falls back to the raw id when no current option carries it.
        /// </summary>
        private static string DescribeAction(string actionId)
        {
            if (string.IsNullOrWhiteSpace(actionId))
                return "No choice";

            var options = BuildAgreementOptions();
            foreach (var option in options)
            {
                if (string.Equals(MenuOptionFactory.CommandName(option.Command()), actionId, StringComparison.Ordinal))
                    return option.Label();
            }

            return actionId;
        }

        /// <summary>
        /// Accepts only a pair made of one main party and one ghost on opposite sides, and returns
        /// the ghost. Example: the attacker is the main party and the defender's id is in
        /// GhostPartyIds, so the ghost is the defender.
        /// </summary>
        private static bool TryClassifyMainPartyGhostEncounter(
            MobileParty attacker,
            MobileParty defender,
            out MobileParty ghostParty,
            out string reason)
        {
            ghostParty = null;
            reason = "";

            var attackerIsMain = attacker?.IsMainParty == true;
            var defenderIsMain = defender?.IsMainParty == true;
            var attackerIsGhost = attacker != null && CoopSession.GhostPartyIds.Contains(attacker.StringId);
            var defenderIsGhost = defender != null && CoopSession.GhostPartyIds.Contains(defender.StringId);

            // Rules out cases where both or neither party is the main party, and where both or
            // neither is a ghost.
            if (attackerIsMain == defenderIsMain || attackerIsGhost == defenderIsGhost)
            {
                reason = "Encounter is not exactly one local player and one remote-player ghost.";
                return false;
            }

            if ((attackerIsMain && defenderIsGhost) || (defenderIsMain && attackerIsGhost))
            {
                ghostParty = attackerIsGhost ? attacker : defender;
                return true;
            }

            // Reached when a single party is both the main party and ghost-listed while the other
            // party is neither.
            reason = "Encounter does not involve the local player and the remote-player ghost.";
            return false;
        }

        /// <summary>
        /// Checks run in order, and the first failure sets the reason. True means the co-op session
        /// is ready; no battle, mission, encounter, map event or conversation is running; the
        /// campaign map state is active, enabled and ready; and the main hero is not a prisoner.
        /// </summary>
        private static bool CanOpenInteractionNow(out string reason)
        {
            reason = "";
            if (!CoopSession.IsActive || CoopSession.State != CoopSessionState.Ready)
            {
                reason = "co-op session is not ready";
                return false;
            }
            if (CoopSession.BattleLinkPending || CoopSession.InSpNativeBattle)
            {
                reason = "battle flow is active";
                return false;
            }
            if (Mission.Current != null)
            {
                reason = "mission is active";
                return false;
            }
            if (PlayerEncounter.Current != null)
            {
                reason = "pre-battle or encounter dialog is active";
                return false;
            }
            if (PlayerEncounter.CurrentBattleSimulation != null)
            {
                reason = "battle simulation is active";
                return false;
            }
            if (MapEvent.PlayerMapEvent != null || MobileParty.MainParty?.MapEvent != null)
            {
                reason = "map event is active";
                return false;
            }
            // With no campaign, the null result is unequal to Default, so this case reports an
            // active conversation.
            if (Campaign.Current?.CurrentConversationContext != ConversationContext.Default)
            {
                reason = "conversation is active";
                return false;
            }
            var manager = GameStateManager.Current;
            // A null manager fails this type test, so manager is non-null below.
            if (!(manager?.ActiveState is MapState))
            {
                reason = "campaign map is not active";
                return false;
            }
            if (manager.ActiveStateDisabledByUser)
            {
                reason = "campaign map is disabled";
                return false;
            }
            if (MapScreen.Instance == null || !MapScreen.Instance.IsReady)
            {
                reason = "campaign map is not ready";
                return false;
            }
            if (Hero.MainHero?.IsPrisoner == true)
            {
                reason = "local player is captive";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Delegates to BattleSyncBehavior; with no instance the remote player is treated as free.
        /// </summary>
        private static bool IsRemotePlayerBusyForInteraction(out string reason)
        {
            reason = "";
            if (BattleSyncBehavior.Instance?.IsRemotePlayerBusyForInteraction(out reason) == true)
                return true;
            return false;
        }

        /// <summary>
        /// isResponse marks the acceptance reply; the initiator side passed in is the requester's
        /// side, not necessarily the sender's.
        /// </summary>
        private static void SendOpen(string sessionId, TradePeerSide initiatorSide, bool isResponse)
        {
            var data = PacketSerializer.SerializePlayerInteractionOpen(new PlayerInteractionOpenPacket
            {
                SessionId = sessionId ?? "",
                InitiatorSide = initiatorSide,
                IsResponse = isResponse
            });
            SendToRemote(data);
        }

        private static void SendReady(string sessionId, bool isReady, string selectedActionId)
        {
            var data = PacketSerializer.SerializePlayerInteractionReady(new PlayerInteractionReadyPacket
            {
                SessionId = sessionId ?? "",
                SenderSide = LocalSide,
                IsReady = isReady,
                SelectedActionId = selectedActionId ?? ""
            });
            SendToRemote(data);
        }

        private static void SendCancel(string sessionId, string reason)
        {
            var data = PacketSerializer.SerializePlayerInteractionCancel(new PlayerInteractionCancelPacket
            {
                SessionId = sessionId ?? "",
                SenderSide = LocalSide,
                Reason = reason ?? ""
            });
            SendToRemote(data);
        }

        /// <summary>
        /// The host broadcasts reliably through its server and a client sends to the host; if the
        /// matching endpoint is null, nothing is sent.
        /// </summary>
        private static void SendToRemote(byte[] data)
        {
            if (CoopSession.IsHost)
                CoopSession.Server?.BroadcastRawReliable(data);
            else
                CoopSession.Client?.SendRaw(data);
        }

        /// <summary>
        /// Recomputed from CoopSession.IsHost on every access.
        /// </summary>
        private static TradePeerSide LocalSide => CoopSession.IsHost ? TradePeerSide.Host : TradePeerSide.Client;

        /// <summary>
        /// Any text containing "not available" in any letter case matches, and that includes the
        /// fixed decline text.
        /// </summary>
        private static bool IsRemoteUnavailableMessage(string message)
        {
            return string.Equals(message, "Other player is not available for interaction.", StringComparison.Ordinal) ||
                   message.IndexOf("not available", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Every throttled message shares one cooldown; suppressed texts are logged at verbose
        /// level only.
        /// </summary>
        private void ShowInfoThrottled(string text, Color color)
        {
            var now = DateTime.UtcNow;
            if (now < _nextUnavailableMessageAllowedUtc)
            {
                DiagnosticLog2.Verbose("[PLAYER INTERACTION] InfoThrottled text=\"" + text + "\"");
                return;
            }

            _nextUnavailableMessageAllowedUtc = now.Add(UnavailableMessageCooldown);
            ShowInfo(text, color);
        }

        /// <summary>
        /// Unthrottled: shows the message and also logs it.
        /// </summary>
        private static void ShowInfo(string text, Color color)
        {
            InformationManager.DisplayMessage(new InformationMessage(text, color));
            DiagnosticLog2.Verbose("[PLAYER INTERACTION] Info text=\"" + text + "\"");
        }
    }
}
