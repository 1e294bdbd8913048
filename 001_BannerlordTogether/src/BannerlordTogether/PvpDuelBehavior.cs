/*
 * Runs a friendly duel handshake between the co-op host and client. The host creates a short duel
 * id, broadcasts a prepare packet and shows a Fight/Leave inquiry. A client that accepts the
 * prepare stores the same id and shows a waiting inquiry with a Cancel button. Each peer holds at
 * most one pending duel in _duel, and every exit path (local abort, remote abort, disconnect,
 * resync, mission launch) ends in ClearDuel, which nulls that state and hides any inquiry this
 * behavior opened. The campaign tick re-checks readiness and a 30-second deadline, and aborts and
 * notifies the peer when a check fails.
 */
using System;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using BannerlordTogether.SpNativeBattle;
using Diagnostics;
using HarmonyLib;
using SandBox.View.Map;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether
{
    public class PvpDuelBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Assigned in RegisterEvents, so it stays null until the behavior is registered; the
        /// static members reach instance state only through it.
        /// </summary>
        public static PvpDuelBehavior Instance { get; private set; }

        /// <summary>
        /// Describes the single pending duel; a null _duel means no duel is pending.
        /// </summary>
        private sealed class DuelState
        {
            /// <summary>
            /// Incoming packet ids and inquiry callbacks are compared against this value with
            /// ordinal equality.
            /// </summary>
            public string DuelId = "";
            /// <summary>
            /// The host sets Host here; the client copies the value from the prepare packet.
            /// </summary>
            public TradePeerSide InitiatorSide;
            /// <summary>
            /// This is an absolute UTC time that OnTick compares against DateTime.UtcNow.
            /// </summary>
            public DateTime Deadline;
        }

        /// <summary>
        /// Each peer starts its own countdown when it creates its DuelState, so the client's
        /// deadline runs from the moment it receives the prepare packet.
        /// </summary>
        private static readonly TimeSpan PrepareTimeout = TimeSpan.FromSeconds(30.0);
        private DuelState _duel;
        /// <summary>
        /// A non-empty value means an inquiry from this behavior may be on screen, so ClearDuel
        /// must call HideInquiry.
        /// </summary>
        private string _activeInquiryDuelId = "";

        public override void RegisterEvents()
        {
            Instance = this;
            CampaignEvents.TickEvent.AddNonSerializedListener(this, OnTick);
        }

        /// <summary>
        /// Nothing is persisted, so a loaded campaign always starts with no pending duel.
        /// </summary>
        public override void SyncData(IDataStore dataStore)
        {
        }

        /// <summary>
        /// Static precheck for offering a duel. Before the behavior is registered, Instance is null
        /// and only the readiness checks apply.
        /// </summary>
        internal static bool CanOfferFriendlyDuel(out string reason)
        {
            reason = "";
            if (Instance?._duel != null)
            {
                reason = "Friendly PvP duel is already pending.";
                return false;
            }

            return CanPrepareDuelNow(out reason);
        }

        /// <summary>
        /// The checks run in a fixed order: the host role, then no pending duel, then readiness.
        /// Only after all three pass does the host create state, broadcast the prepare packet and
        /// open the inquiry.
        /// </summary>
        internal bool TryBeginFromPlayerInteraction(out string reason)
        {
            reason = "";
            if (!CoopSession.IsHost)
            {
                reason = "Only the host can start the friendly PvP duel prep.";
                return false;
            }

            if (_duel != null)
            {
                reason = "Friendly PvP duel is already pending.";
                return false;
            }

            if (!CanPrepareDuelNow(out reason))
                return false;

            // The "N" format gives 32 hex digits with no hyphens; the first 8 are kept as the duel
            // id.
            var duelId = Guid.NewGuid().ToString("N").Substring(0, 8);
            _duel = new DuelState
            {
                DuelId = duelId,
                InitiatorSide = TradePeerSide.Host,
                Deadline = DateTime.UtcNow.Add(PrepareTimeout)
            };

            SendPrepare(new PvpDuelPreparePacket
            {
                DuelId = duelId,
                InitiatorSide = TradePeerSide.Host
            });
            ShowHostPrepareInquiry(duelId);
            DiagnosticLog2.Info($"[PVP DUEL] Prepared duel={duelId} side={LocalSide}");
            return true;
        }

        /// <summary>
        /// Runs on the client only. A repeated prepare with the current id passes the mismatch
        /// check and recreates the state, so its deadline starts again.
        /// </summary>
        public void HandlePrepare(PvpDuelPreparePacket packet)
        {
            if (!CoopSession.IsClient)
                return;

            var duelId = packet.DuelId ?? "";
            if (string.IsNullOrWhiteSpace(duelId))
                return;

            if (_duel != null && !string.Equals(_duel.DuelId, duelId, StringComparison.Ordinal))
            {
                // The abort carries the incoming id, so the host cancels that new duel while the
                // client keeps its own pending one.
                SendAbort(duelId, "Another friendly PvP duel is already pending.");
                return;
            }

            // Answering with an abort spares the host from waiting out the full timeout.
            if (!CanPrepareDuelNow(out var reason))
            {
                SendAbort(duelId, reason);
                ShowInfo("[BT] Friendly PvP unavailable: " + reason, Colors.Yellow);
                return;
            }

            _duel = new DuelState
            {
                DuelId = duelId,
                InitiatorSide = packet.InitiatorSide,
                Deadline = DateTime.UtcNow.Add(PrepareTimeout)
            };
            ShowClientWaitingInquiry(duelId);
            ShowInfo("[BT] Friendly PvP duel prepared. Waiting for host to choose Fight or Leave.", Colors.Cyan);
            DiagnosticLog2.Info($"[PVP DUEL] Prepare received duel={duelId} initiator={packet.InitiatorSide}");
        }

        /// <summary>
        /// Runs on either peer. A null or blank reason is replaced with a default message before it
        /// is shown or logged.
        /// </summary>
        public void HandleAbort(PvpDuelAbortPacket packet)
        {
            var duelId = packet.DuelId ?? "";
            var reason = string.IsNullOrWhiteSpace(packet.Reason) ? "Friendly PvP duel canceled." : packet.Reason;
            if (_duel == null)
            {
                DiagnosticLog2.Info($"[PVP DUEL] Ignored stale abort duel={duelId} sender={packet.SenderSide} reason=\"{reason}\"");
                return;
            }

            // An abort for a different id is dropped, so a late abort for an older duel cannot
            // cancel the current one.
            if (!string.Equals(_duel.DuelId, duelId, StringComparison.Ordinal))
            {
                return;
            }

            // This calls ClearDuel rather than AbortLocal, so no abort is echoed back to the
            // sender.
            ClearDuel("remote-abort");
            ShowInfo("[BT] " + reason, Colors.Yellow);
            DiagnosticLog2.Info($"[PVP DUEL] Remote abort duel={duelId} sender={packet.SenderSide} reason=\"{reason}\"");
        }

        internal void HandleRemoteDisconnected()
        {
            ClearDuel("remote-disconnected");
        }

        internal void ClearRuntimeStateForResync(string reason)
        {
            ClearDuel("resync:" + reason);
            DiagnosticLog2.Debug("[BT RESYNC] PvP duel runtime state cleared reason=" + reason);
        }

        /// <summary>
        /// A blank duelId clears whatever duel is pending; a non-blank id clears only a matching
        /// duel. No abort packet is sent, because the duel is moving on to a mission.
        /// </summary>
        internal void NoteMissionLaunchStarted(string duelId, string reason)
        {
            if (_duel == null)
                return;

            if (!string.IsNullOrWhiteSpace(duelId) && !string.Equals(_duel.DuelId, duelId, StringComparison.Ordinal))
                return;

            ClearDuel(reason);
            ShowInfo("[BT] Friendly PvP duel launching.", Colors.Cyan);
        }

        /// <summary>
        /// The checks run in a fixed order: session state, then deadline, then full readiness. Each
        /// abort nulls _duel, so a tick produces at most one abort.
        /// </summary>
        private void OnTick(float dt)
        {
            if (_duel == null)
                return;

            if (!CoopSession.IsActive || CoopSession.State != CoopSessionState.Ready)
            {
                AbortLocal("Friendly PvP duel canceled: co-op session is not ready.");
                return;
            }

            // The comparison is strictly greater, so a tick exactly at the deadline still keeps
            // the duel.
            if (DateTime.UtcNow > _duel.Deadline)
            {
                AbortLocal("Friendly PvP duel timed out.");
                return;
            }

            if (!CanPrepareDuelNow(out var reason))
            {
                AbortLocal("Friendly PvP duel canceled: " + reason);
            }
        }

        /// <summary>
        /// Each button lambda captures duelId, so a click that arrives after the duel was replaced
        /// or cleared is filtered out by IsCurrentDuel.
        /// </summary>
        private void ShowHostPrepareInquiry(string duelId)
        {
            _activeInquiryDuelId = duelId;
            InformationManager.ShowInquiry(
                new InquiryData(
                    "Friendly PvP Duel",
                    "Both players agreed to a friendly PvP duel. No campaign outcome will be saved.\n\nThis slice stops before mission launch while the side-explicit duel battle contract is built.",
                    true,
                    true,
                    "Fight",
                    "Leave",
                    () => OnHostFight(duelId),
                    () => OnHostLeave(duelId)),
                false,
                false);
        }

        /// <summary>
        /// Only the negative button is shown. Cancel goes through AbortLocal, which tells the host
        /// through SendAbort.
        /// </summary>
        private void ShowClientWaitingInquiry(string duelId)
        {
            _activeInquiryDuelId = duelId;
            InformationManager.ShowInquiry(
                new InquiryData(
                    "Friendly PvP Duel",
                    "Both players agreed to a friendly PvP duel. Waiting for host to choose Fight or Leave.",
                    false,
                    true,
                    "",
                    "Cancel",
                    null,
                    () => AbortLocal("Friendly PvP duel canceled by client.")),
                false,
                false);
        }

        /// <summary>
        /// Readiness is checked again because the state may have changed while the inquiry was
        /// open.
        /// </summary>
        private void OnHostFight(string duelId)
        {
            if (!IsCurrentDuel(duelId))
                return;

            if (!CanPrepareDuelNow(out var reason))
            {
                AbortLocal("Friendly PvP duel canceled: " + reason);
                return;
            }

            // A null battle behavior or a false result falls through to the abort below with
            // whatever reason is set. A successful launch clears the state without sending an
            // abort.
            if (SpNativeBattleBehavior.Instance?.TryStartFriendlyPvpDuel(duelId, out reason) == true)
            {
                NoteMissionLaunchStarted(duelId, "mission-launch-started");
                return;
            }

            AbortLocal("Friendly PvP duel canceled: " + reason);
        }

        private void OnHostLeave(string duelId)
        {
            if (!IsCurrentDuel(duelId))
                return;

            AbortLocal("Friendly PvP duel canceled by host.");
        }

        /// <summary>
        /// The id is read before ClearDuel nulls _duel. When no duel was pending, nothing is sent
        /// and only the message and log appear.
        /// </summary>
        private void AbortLocal(string reason)
        {
            var duelId = _duel?.DuelId ?? "";
            ClearDuel("local-abort");
            if (!string.IsNullOrWhiteSpace(duelId))
                SendAbort(duelId, reason);
            ShowInfo("[BT] " + reason, Colors.Yellow);
            DiagnosticLog2.Info($"[PVP DUEL] Local abort duel={duelId} side={LocalSide} reason=\"{reason}\"");
        }

        /// <summary>
        /// HideInquiry is called only when _activeInquiryDuelId shows that this behavior opened an
        /// inquiry.
        /// </summary>
        private void ClearDuel(string reason)
        {
            var duelId = _duel?.DuelId ?? "";
            _duel = null;
            if (!string.IsNullOrWhiteSpace(_activeInquiryDuelId))
            {
                InformationManager.HideInquiry();
                _activeInquiryDuelId = "";
            }

            if (!string.IsNullOrWhiteSpace(duelId))
                DiagnosticLog2.Info($"[PVP DUEL] Cleared duel={duelId} reason={reason}");
        }

        private bool IsCurrentDuel(string duelId)
        {
            return _duel != null && string.Equals(_duel.DuelId, duelId ?? "", StringComparison.Ordinal);
        }

        /// <summary>
        /// The first failing check sets reason and returns false, so the order decides which cause
        /// the user sees.
        /// </summary>
        private static bool CanPrepareDuelNow(out string reason)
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

            var campaign = Campaign.Current;
            // A null campaign is also reported as an active conversation.
            if (campaign == null || campaign.CurrentConversationContext != 0)
            {
                reason = "conversation is active";
                return false;
            }

            if (MapEvent.PlayerMapEvent != null || MobileParty.MainParty?.MapEvent != null)
            {
                reason = "map event is active";
                return false;
            }

            var gameStateManager = GameStateManager.Current;
            if (!(gameStateManager?.ActiveState is MapState))
            {
                reason = "campaign map is not active";
                return false;
            }

            if (gameStateManager.ActiveStateDisabledByUser)
            {
                reason = "campaign map is disabled";
                return false;
            }

            if (MapScreen.Instance == null || !MapScreen.Instance.IsReady)
            {
                reason = "campaign map is not ready";
                return false;
            }

            if (TaleWorlds.CampaignSystem.Hero.MainHero?.IsPrisoner == true)
            {
                reason = "local player is captive";
                return false;
            }

            // The battle sync behavior writes its own reason into the out parameter. If that
            // behavior's Instance is null, this check passes.
            if (BattleSyncBehavior.Instance?.IsRemotePlayerBusyForInteraction(out reason) == true)
                return false;

            return true;
        }

        /// <summary>
        /// When there is no server, the null-conditional makes this send nothing.
        /// </summary>
        private static void SendPrepare(PvpDuelPreparePacket packet)
        {
            CoopSession.Server?.BroadcastRawReliable(PacketSerializer.SerializePvpDuelPrepare(packet));
        }

        /// <summary>
        /// The host broadcasts to its peers, while a client sends to the server. Null id and reason
        /// are sent as empty strings.
        /// </summary>
        private static void SendAbort(string duelId, string reason)
        {
            var payload = PacketSerializer.SerializePvpDuelAbort(new PvpDuelAbortPacket
            {
                DuelId = duelId ?? "",
                SenderSide = LocalSide,
                Reason = reason ?? ""
            });

            if (CoopSession.IsHost)
                CoopSession.Server?.BroadcastRawReliable(payload);
            else
                CoopSession.Client?.SendRaw(payload);
        }

        private static TradePeerSide LocalSide => CoopSession.IsHost ? TradePeerSide.Host : TradePeerSide.Client;

        /// <summary>
        /// Every user-facing message is also written to the diagnostic log.
        /// </summary>
        private static void ShowInfo(string text, Color color)
        {
            InformationManager.DisplayMessage(new InformationMessage(text, color));
            DiagnosticLog2.Info("[PVP DUEL] Info text=\"" + text + "\"");
        }
    }
}
