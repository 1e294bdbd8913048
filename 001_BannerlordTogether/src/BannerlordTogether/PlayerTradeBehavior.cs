/*
 * Runs a two-player trade between host and client, plus the co-op action menu that also starts
 * save resyncs, clan-sharing checks, player-clan war, friendly duels and time-control toggles. A
 * request packet is validated and accepted by the receiver. The host then asks the client for
 * fresh player state before opening a session whose id filters every later packet. Each side edits
 * only its own half of the session and publishes it with a rising revision, and any change clears
 * both ready flags. When both are ready, the host fetches client state again, validates and
 * applies the trade, then broadcasts the result for the client to apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using Diagnostics;
using Spectating;
using TestCommands;
using Helpers;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Marriage;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using BannerlordTogether.UI;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether
{
    /// <summary>
    /// Registered as a campaign behavior and reachable through Instance once its events are
    /// registered. Nearly every entry point checks the pending request, the host refresh and the
    /// session together to decide whether a trade is already in progress.
    /// </summary>
    public class PlayerTradeBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Maximum map distance between the two parties for an open-field trade. IsTradeRangeValid
        /// compares squared distance against 2.5 squared, which is 6.25, so no square root is
        /// needed.
        /// </summary>
        private const float TradeRange = 2.5f;
        /// <summary>
        /// How long an outgoing request, or a client's accepted request waiting on the host, stays
        /// pending before HandlePendingTimeouts drops it.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// How long the host waits for the client's fresh player state after
        /// BeginHostClientRefresh. When it expires, an Open refresh is declined and a Commit
        /// refresh cancels the whole trade.
        /// </summary>
        private static readonly TimeSpan ClientRefreshTimeout = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Set by whichever side sent a request, and by a client that accepted the host's request.
        /// It stays set until a response, a timeout or a clear removes it.
        /// </summary>
        private PendingTradeRequest _pendingRequest;
        /// <summary>
        /// Non-null only on the host while it waits for the client's fresh player state. Its
        /// Purpose decides what NotifyClientPlayerStateUpdated does with that state.
        /// </summary>
        private HostRefreshState _hostRefreshState;
        /// <summary>
        /// The open trade, with the same shape on both sides. It is null whenever no trade is open.
        /// </summary>
        private TradeSession _session;
        /// <summary>
        /// Which dialog this behavior last put on screen and, for trade dialogs, which session it
        /// belongs to. Callbacks of older dialogs compare against these before clearing them.
        /// </summary>
        private TradeInquiryKind _activeTradeInquiry = TradeInquiryKind.None;
        private string _activeTradeInquirySessionId = "";
        /// <summary>
        /// Earliest time the hotkeys are read again. Each accepted press pushes it 350 ms ahead,
        /// which debounces hotkey handling across ticks.
        /// </summary>
        private DateTime _nextHotkeyAllowedUtc = DateTime.MinValue;
        /// <summary>
        /// Options from the last action menu build, kept so a test can select an option as it was
        /// offered rather than as it would be built now.
        /// </summary>
        private MenuOption[] _lastBtActionMenuOptions = Array.Empty<MenuOption>();
        private bool _hasLastBtActionMenu;
        private SpectatorResyncWaitPanel _spectatorResyncWaitPanel;

        /// <summary>
        /// Set in RegisterEvents; other code reaches the active behavior through it.
        /// </summary>
        public static PlayerTradeBehavior Instance { get; private set; }
        internal bool HasLastBtActionMenu => _hasLastBtActionMenu;

        /// <summary>
        /// Stores this instance before subscribing to the campaign tick. The tick drives timeouts,
        /// automatic cancellation, the wait panel and the hotkeys.
        /// </summary>
        public override void RegisterEvents()
        {
            Instance = this;
            CampaignEvents.TickEvent.AddNonSerializedListener(this, OnTick);
        }

        /// <summary>
        /// Nothing is persisted: all trade state is runtime-only and does not survive a save and
        /// reload.
        /// </summary>
        public override void SyncData(IDataStore dataStore)
        {
        }

        /// <summary>
        /// The per-tick order matters. Timeouts run before the eligibility cancel, so a timed-out
        /// refresh clears the session and is not also cancelled a second time. Both run before the
        /// hotkeys, so a key press never acts on state that has just expired.
        /// </summary>
        private void OnTick(float dt)
        {
            using (PerfProbe.BeginScope("PlayerTradeBehavior.OnTick"))
            {
                // Outside an active co-op campaign nothing else runs, and any open wait panel is
                // closed.
                if (!CoopSession.IsActive || Campaign.Current == null)
                {
                    CloseSpectatorResyncWaitPanel("inactive-session");
                    return;
                }

                HandlePendingTimeouts();
                UpdateSpectatorResyncWaitPanel();

                // While a session is open, eligibility is rechecked every tick with allowBusy
                // true, because the session itself would otherwise count as busy. Moving out of
                // range, entering a battle or being captured cancels the trade for both sides.
                if (_session != null && ShouldCancelForLocalState(out var localReason))
                {
                    if (CoopSession.IsHost)
                        CancelTradeFromHost(localReason, sendToClient: true);
                    else
                        CancelTradeFromClient(localReason);
                }

                // Hotkeys are ignored during the debounce window set by the last accepted press.
                if (DateTime.UtcNow < _nextHotkeyAllowedUtc)
                    return;

                // Ctrl+Shift+R is checked first and returns. It therefore never falls through to
                // the Ctrl+Y handling below, even though Left Control is held for both.
                if (Input.IsKeyDown(InputKey.LeftControl) && Input.IsKeyDown(InputKey.LeftShift) && Input.IsKeyPressed(InputKey.R))
                {
                    _nextHotkeyAllowedUtc = DateTime.UtcNow.AddMilliseconds(350);
                    if (TrySkipPendingSpectatorResyncWaitFromUi(out var skipReason))
                        ShowInfo("[BT] Skipped spectator resync wait.", Colors.Yellow);
                    else
                        ShowInfo("[BT] Cannot skip spectator resync wait: " + skipReason, Colors.Yellow);
                    return;
                }

                // Ctrl+Y reopens the trade menu when a session exists and refuses while a request
                // or host refresh is pending. Otherwise it opens the action menu aimed at the
                // remote side.
                if (!Input.IsKeyDown(InputKey.LeftControl) || !Input.IsKeyPressed(InputKey.Y))
                    return;

                _nextHotkeyAllowedUtc = DateTime.UtcNow.AddMilliseconds(350);
                if (_session != null)
                {
                    ShowTradeMenu(_session.SessionId);
                    return;
                }

                if (_pendingRequest != null || _hostRefreshState != null)
                {
                    ShowInfo("[BT] Trade request already pending.", Colors.Yellow);
                    return;
                }

                ShowBtActionMenuFromInteraction(RemoteSide, out _);
            }
        }

        /// <summary>
        /// Builds the wait panel lazily and shows it again each tick while the coordinator reports
        /// a positive pending-spectator count; zero or less closes it. When Show returns false the
        /// reference is dropped, so the next tick builds a fresh panel.
        /// </summary>
        private void UpdateSpectatorResyncWaitPanel()
        {
            int remainingSeconds = SaveTransferCoordinator.GetPendingSpectatorCount();
            if (remainingSeconds <= 0)
            {
                CloseSpectatorResyncWaitPanel("inactive");
                return;
            }

            if (_spectatorResyncWaitPanel == null)
                _spectatorResyncWaitPanel = new SpectatorResyncWaitPanel(SkipPendingSpectatorResyncWaitFromButton);

            if (!_spectatorResyncWaitPanel.Show(remainingSeconds))
                _spectatorResyncWaitPanel = null;
        }

        /// <summary>
        /// Closes the panel only if it is visible, but always forgets the reference, so a hidden
        /// panel is recreated rather than reused.
        /// </summary>
        private void CloseSpectatorResyncWaitPanel(string reason)
        {
            if (_spectatorResyncWaitPanel?.IsVisible == true)
                _spectatorResyncWaitPanel.Close(reason);

            _spectatorResyncWaitPanel = null;
        }

        /// <summary>
        /// Callback handed to the panel's skip button. It shares
        /// TrySkipPendingSpectatorResyncWaitFromUi with the Ctrl+Shift+R hotkey, so both paths
        /// report the same messages.
        /// </summary>
        private void SkipPendingSpectatorResyncWaitFromButton()
        {
            if (TrySkipPendingSpectatorResyncWaitFromUi(out var reason))
                ShowInfo("[BT] Skipped spectator resync wait.", Colors.Yellow);
            else
                ShowInfo("[BT] Cannot skip spectator resync wait: " + reason, Colors.Yellow);
        }

        /// <summary>
        /// The panel closes only after the coordinator accepts the skip. On refusal, reason carries
        /// the coordinator's explanation and the panel stays open.
        /// </summary>
        private bool TrySkipPendingSpectatorResyncWaitFromUi(out string reason)
        {
            if (!SaveTransferCoordinator.SkipSpectatorResyncWait(out reason))
                return false;

            CloseSpectatorResyncWaitPanel("skip");
            return true;
        }

        /// <summary>
        /// Builds and sends a request, then records it as pending with a 15-second expiry. If the
        /// request cannot be built, only a message is shown and no state changes.
        /// </summary>
        private void StartTradeRequestFromLocal()
        {
            if (!TryBuildLocalTradeRequest(out var request, out var reason))
            {
                ShowInfo("[BT] Trade unavailable: " + reason, Colors.Yellow);
                return;
            }

            _pendingRequest = new PendingTradeRequest
            {
                InitiatorSide = LocalSide,
                RequestedByHost = CoopSession.IsHost,
                RequestedByClient = CoopSession.IsClient,
                ExpiresAtUtc = DateTime.UtcNow.Add(RequestTimeout)
            };
            SendTradeRequest(request);
            ShowInfo("[BT] Trade request sent. Waiting for the other player...", Colors.Cyan);
        }

        /// <summary>
        /// Entry point for an interaction aimed at the remote side. An open session reopens its
        /// menu and counts as success, while a pending request or host refresh is refused.
        /// Otherwise it builds the request, records _pendingRequest, which the matching
        /// HandleTradeResponse branch requires, and sends the request.
        /// </summary>
        public bool TryStartTradeFromInteraction(TradePeerSide remotePeerSide, out string reason)
        {
            reason = "";
            // Rejects a caller that passes the local side as the peer.
            if (remotePeerSide == LocalSide)
            {
                reason = "Cannot trade with the local player.";
                return false;
            }

            if (_session != null)
            {
                ShowTradeMenu(_session.SessionId);
                return true;
            }

            if (_pendingRequest != null || _hostRefreshState != null)
            {
                reason = "Trade request already pending.";
                ShowInfo("[BT] Trade request already pending.", Colors.Yellow);
                return false;
            }

            if (!TryBuildLocalTradeRequest(out var request, out reason))
            {
                ShowInfo("[BT] Trade unavailable: " + reason, Colors.Yellow);
                return false;
            }

            // RequestedByHost and RequestedByClient mirror the local role, so HandleTradeResponse
            // on each side accepts only responses to a request that side sent itself.
            _pendingRequest = new PendingTradeRequest
            {
                InitiatorSide = LocalSide,
                RequestedByHost = CoopSession.IsHost,
                RequestedByClient = CoopSession.IsClient,
                ExpiresAtUtc = DateTime.UtcNow.Add(RequestTimeout)
            };
            SendTradeRequest(request);
            ShowInfo("[BT] Trade request sent. Waiting for the other player...", Colors.Cyan);
            return true;
        }

        /// <summary>
        /// Builds the action options, records them for test selection, then shows them as a
        /// single-choice list. Under TestAutoRun the dialog is skipped, but the options are still
        /// recorded.
        /// </summary>
        public bool ShowBtActionMenuFromInteraction(TradePeerSide remotePeerSide, out string reason)
        {
            reason = "";
            if (remotePeerSide == LocalSide)
            {
                reason = "Cannot open actions for the local player.";
                return false;
            }

            var options = BuildBtActionMenuOptions();
            RecordBtActionMenuOptions(options);
            if (CoopSession.TestAutoRun)
                return true;

            // Each option's identifier is its command name, which HandleBtActionMenuSelection
            // parses back into a ModuleKind. Disabled options carry their reason into the list.
            var elements = options
                .Select(option => new InquiryElement(
                    MenuOptionFactory.CommandName(option.Command()),
                    option.Label(),
                    null,
                    option.IsEnabled(),
                    option.DisabledReason()))
                .ToList();

            // A disabled header row at index 0 shows the connected player count; because it is
            // disabled, it cannot be chosen.
            elements.Insert(0, new InquiryElement(
                "bt-action-menu-player-count",
                BuildBtActionMenuPlayerCountLabel(),
                null,
                false,
                ""));

            // The dialog is marked before it is shown, so either callback's ResetTradeInquiry
            // clears only this dialog and not a newer one opened from the selection.
            MarkTradeInquiry(TradeInquiryKind.BtActionMenu);
            MBInformationManager.ShowMultiSelectionInquiry(
                new MultiSelectionInquiryData(
                "BT Actions",
                "Choose a co-op action.",
                    elements,
                    true,
                    1,
                    1,
                    "Select",
                    "Close",
                    selected =>
                    {
                        // The reset runs before the selection is handled, because handling may
                        // open another dialog that marks itself as active.
                        ResetTradeInquiry(TradeInquiryKind.BtActionMenu);
                        if (selected == null || selected.Count == 0)
                            return;

                        HandleBtActionMenuSelection(remotePeerSide, selected[0].Identifier as string ?? "");
                    },
                    _ => ResetTradeInquiry(TradeInquiryKind.BtActionMenu)));
            return true;
        }

        /// <summary>
        /// Linear search of the recorded options by command. It returns the first match, or false
        /// with a default option when the action was absent from the last build.
        /// </summary>
        internal bool TryGetLastBtActionMenuOption(
            ModuleKind action,
            out MenuOption option)
        {
            foreach (var candidate in _lastBtActionMenuOptions)
            {
                if (candidate.Command() == action)
                {
                    option = candidate;
                    return true;
                }
            }

            option = default;
            return false;
        }

        /// <summary>
        /// Test path that simulates picking from the last recorded menu. It fails if no menu was
        /// built, the action was not offered, or the action was offered disabled, using the
        /// option's own reason when one is set. A selection then goes through
        /// HandleBtActionMenuSelection with the command name, just as the dialog callback does.
        /// </summary>
        internal bool TrySelectBtActionForTest(ModuleKind action, out string reason)
        {
            reason = "";
            if (!_hasLastBtActionMenu)
            {
                reason = "BT action menu has not been opened.";
                return false;
            }

            if (!TryGetLastBtActionMenuOption(action, out var option))
            {
                reason = $"BT action menu action '{action}' was not available.";
                return false;
            }

            if (!option.IsEnabled())
            {
                reason = string.IsNullOrWhiteSpace(option.DisabledReason())
                    ? $"BT action menu action '{action}' is disabled."
                    : option.DisabledReason();
                return false;
            }

            HandleBtActionMenuSelection(
                RemoteSide,
                MenuOptionFactory.CommandName(action));
            return true;
        }

        /// <summary>
        /// Computes the enable flags and reasons for each action group before handing them to
        /// MenuOptionFactory. Trade stays enabled when a session exists, relabelled "Manage trade",
        /// but not while a request or host refresh is pending. Resync needs no trade state at all
        /// and TryBeginResync must pass. The spectator-inclusive resync additionally needs
        /// TryBeginSpectatorResync.
        /// </summary>
        private MenuOption[] BuildBtActionMenuOptions()
        {
            var tradeEligible = _session != null || (_pendingRequest == null && _hostRefreshState == null);
            var tradeLabel = _session != null ? "Manage trade" : "Trade";
            var tradeDisabledReason = _pendingRequest != null || _hostRefreshState != null
                ? "Trade request already pending."
                : "";

            var resyncEligible = _session == null && _pendingRequest == null && _hostRefreshState == null;
            var resyncDisabledReason = "";
            if (!resyncEligible)
            {
                resyncDisabledReason = "Finish or cancel the current trade action first.";
            }
            else if (!SaveTransferCoordinator.TryBeginResync(out resyncDisabledReason))
            {
                resyncEligible = false;
            }

            // Starting from the plain resync's eligibility means a blocked plain resync also
            // blocks the spectator variant, with the same reason text.
            var spectatorAndClientResyncEligible = resyncEligible;
            var spectatorResyncDisabledReason = resyncDisabledReason;
            if (spectatorAndClientResyncEligible
                && !SaveTransferCoordinator.TryBeginSpectatorResync(out spectatorResyncDisabledReason))
            {
                spectatorAndClientResyncEligible = false;
            }

            // The clan mode falls back to ScopeKind.Value0 when the clan mode behavior is not
            // available.
            return MenuOptionFactory.BuildCoopMenu(
                ClanModeSyncBehavior.Instance?.CurrentMode ?? ScopeKind.Value0,
                CoopSession.IsHost,
                tradeEligible,
                tradeLabel,
                tradeDisabledReason,
                resyncEligible,
                resyncDisabledReason,
                spectatorAndClientResyncEligible,
                spectatorResyncDisabledReason,
                CoopSession.AllowClientTimeControl);
        }

        /// <summary>
        /// Text for the action menu's header row, built from GetKnownConnectedPlayerCount.
        /// </summary>
        private static string BuildBtActionMenuPlayerCountLabel()
        {
            return MenuOptionFactory.FormatPlayerCount(
                GetKnownConnectedPlayerCount(),
                34);
        }

        /// <summary>
        /// Best-effort count of connected players. The host counts itself plus gameplay and
        /// spectator peers: one gameplay peer and two spectators give 1 + 1 + 2 = 4, or 1 with no
        /// server. A client prefers Steam lobby data, and failing that counts itself plus the host
        /// once its session role is known, giving 2, or 1 before that. A side that is neither host
        /// nor client gets 0.
        /// </summary>
        private static int GetKnownConnectedPlayerCount()
        {
            if (CoopSession.IsHost)
            {
                var server = CoopSession.Server;
                return server == null
                    ? 1
                    : 1 + server.GameplayPeerIds.Length + server.SpectatorPeerIds.Length;
            }

            if (TryReadSteamLobbyPlayerCount(out var steamPlayerCount))
                return steamPlayerCount;

            if (!CoopSession.IsClient)
                return 0;

            return 1 + (CoopSession.AcceptedSessionRole != CoopSessionRole.Unknown ? 1 : 0);
        }

        /// <summary>
        /// Succeeds only inside a Steam lobby where both counts are present and numeric; a missing
        /// or unparsable key reads as -1 and fails the whole read. Lobby values 2 and 1 give 3,
        /// with the local player not added separately.
        /// </summary>
        private static bool TryReadSteamLobbyPlayerCount(out int playerCount)
        {
            playerCount = 0;
            if (CoopSession.SteamLobbyId == 0)
                return false;

            var gameplayPlayers = ReadActiveSteamLobbyInt(
                "gameplayPlayers",
                -1);
            var spectators = ReadActiveSteamLobbyInt(
                "spectators",
                -1);
            if (gameplayPlayers < 0 || spectators < 0)
                return false;

            playerCount = gameplayPlayers + spectators;
            return true;
        }

        /// <summary>
        /// Any value that int.TryParse rejects, including null or empty lobby data, yields the
        /// fallback.
        /// </summary>
        private static int ReadActiveSteamLobbyInt(string key, int fallback)
        {
            return int.TryParse(SteamLobbyManager.GetLobbyData(key), out var value)
                ? value
                : fallback;
        }

        /// <summary>
        /// Option set for the player interaction flow. Unlike the action menu, trade is enabled
        /// here only when there is no session, request or refresh at all, so an open session cannot
        /// be managed from this path. War and friendly-duel availability come from their own
        /// checks, and those reasons are passed through.
        /// </summary>
        internal MenuOption[] BuildPlayerInteractionAgreementOptions()
        {
            var hasNoCoopMenu = _session == null && _pendingRequest == null && _hostRefreshState == null;
            var tradeDisabledReason = hasNoCoopMenu
                ? ""
                : "Trade request already pending.";

            return MenuOptionFactory.BuildFallbackMenu(
                ClanModeSyncBehavior.Instance?.CurrentMode
                ?? ScopeKind.Value0,
                hasNoCoopMenu,
                "Trade",
                tradeDisabledReason,
                CoopSession.AllowClientTimeControl,
                CanDeclareWarBetweenPlayerClans(
                    out var declareWarDisabledReason),
                declareWarDisabledReason,
                PvpDuelBehavior.CanOfferFriendlyDuel(
                    out var friendlyPvpDisabledReason),
                friendlyPvpDisabledReason);
        }

        /// <summary>
        /// A null array is stored as empty, so lookups never need a null check. The flag records
        /// that a menu was built even if it had no options.
        /// </summary>
        private void RecordBtActionMenuOptions(MenuOption[] options)
        {
            _lastBtActionMenuOptions = options ?? Array.Empty<MenuOption>();
            _hasLastBtActionMenu = true;
        }

        /// <summary>
        /// Identifiers that do not parse as a command, such as the header row's, are ignored
        /// without any message.
        /// </summary>
        private void HandleBtActionMenuSelection(TradePeerSide remotePeerSide, string action)
        {
            if (!MenuOptionFactory.TryParseCommand(action, out var parsedAction))
                return;

            ExecuteParsedBtAction(remotePeerSide, parsedAction, out _);
        }

        /// <summary>
        /// Rechecks the chosen action against a freshly built option set at the moment of
        /// execution, because state may have changed since the options were shown. Missing or
        /// disabled actions fail with a reason instead of running.
        /// </summary>
        internal bool TryExecuteBtActionFromInteraction(
            TradePeerSide remotePeerSide,
            ModuleKind parsedAction,
            out string reason)
        {
            if (!TryGetPlayerInteractionAgreementOption(parsedAction, out var option))
            {
                reason = "Action is no longer available.";
                return false;
            }

            if (!option.IsEnabled())
            {
                reason = string.IsNullOrWhiteSpace(option.DisabledReason())
                    ? "Action is disabled."
                    : option.DisabledReason();
                return false;
            }

            return ExecuteParsedBtAction(remotePeerSide, parsedAction, out reason);
        }

        /// <summary>
        /// Builds the agreement options anew on every call, so the answer reflects current state.
        /// It then returns the first option whose command matches.
        /// </summary>
        private bool TryGetPlayerInteractionAgreementOption(
            ModuleKind action,
            out MenuOption option)
        {
            foreach (var candidate in BuildPlayerInteractionAgreementOptions())
            {
                if (candidate.Command() == action)
                {
                    option = candidate;
                    return true;
                }
            }

            option = default;
            return false;
        }

        /// <summary>
        /// Dispatches a parsed command. The two resync commands return true whether or not a resync
        /// begins, because their refusals surface only as on-screen messages. Every other branch
        /// returns its handler's result and reason, and unknown values fail with a reason naming
        /// the value.
        /// </summary>
        private bool ExecuteParsedBtAction(
            TradePeerSide remotePeerSide,
            ModuleKind parsedAction,
            out string reason)
        {
            reason = "";
            switch (parsedAction)
            {
                case ModuleKind.Unset:
                    return TryStartTradeFromInteraction(remotePeerSide, out reason);
                case ModuleKind.Value1:
                    RequestHostSaveResyncFromActionMenu();
                    return true;
                case ModuleKind.Value2:
                    RequestHostSaveResyncWithSpectatorsFromActionMenu();
                    return true;
                case ModuleKind.Value3:
                    return ToggleClientTimeControlFromActionMenu(out reason);
                case ModuleKind.Value4:
                    return RequestSharedClanPreflightFromActionMenu(out reason);
                case ModuleKind.Value5:
                    return PreviewSharedClanLeaveFromActionMenu(out reason);
                case ModuleKind.Value6:
                    return DeclareWarBetweenPlayerClansFromActionMenu(out reason);
                case ModuleKind.Value7:
                    return BeginFriendlyPvpDuelFromActionMenu(out reason);
                default:
                    reason = $"Unsupported BT action '{parsedAction}'.";
                    return false;
            }
        }

        /// <summary>
        /// Requires the duel behavior to exist. TryBeginFromPlayerInteraction prepares the duel,
        /// and this method only reports the outcome.
        /// </summary>
        private static bool BeginFriendlyPvpDuelFromActionMenu(out string reason)
        {
            if (PvpDuelBehavior.Instance == null)
            {
                reason = "Friendly PvP behavior is not ready.";
                ShowInfo("[BT] " + reason, Colors.Yellow);
                return false;
            }

            if (!PvpDuelBehavior.Instance.TryBeginFromPlayerInteraction(out reason))
            {
                ShowInfo("[BT] Friendly PvP unavailable: " + reason, Colors.Yellow);
                return false;
            }

            ShowInfo("[BT] Friendly PvP duel prepared. Host chooses Fight or Leave.", Colors.Cyan);
            return true;
        }

        /// <summary>
        /// Checks, in order: clan mode, that both clans exist, that they differ, and that they are
        /// not already at war. Going by the messages, ScopeKind.Value2 is treated as shared clan
        /// mode and only Value1 allows war. Any other mode, including the Value0 fallback, is
        /// refused as not separate.
        /// </summary>
        private static bool CanDeclareWarBetweenPlayerClans(out string reason)
        {
            reason = "";
            var clanMode = ClanModeSyncBehavior.Instance?.CurrentMode
                ?? ScopeKind.Value0;
            if (clanMode == ScopeKind.Value2)
            {
                reason = "Declare war is disabled in shared clan mode.";
                return false;
            }

            if (clanMode != ScopeKind.Value1)
            {
                reason = "Declare war requires separate clan mode.";
                return false;
            }

            var localClan = Clan.PlayerClan;
            if (localClan == null)
            {
                reason = "Local player clan is not ready.";
                return false;
            }

            var remoteClan = RemoteClanSync.FindRemoteClan();
            if (remoteClan == null)
            {
                reason = "Remote player clan is not ready.";
                return false;
            }

            if (localClan == remoteClan)
            {
                reason = "Players are not in separate clans.";
                return false;
            }

            if (FactionManager.IsAtWarAgainstFaction(localClan, remoteClan))
            {
                reason = "Player clans are already at war.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Host-only. Reruns the eligibility check, applies the war through KingdomSyncBehavior,
        /// then broadcasts the war projection and a full kingdom sync so the other side sees the
        /// same result. If applying fails, nothing is broadcast.
        /// </summary>
        private static bool DeclareWarBetweenPlayerClansFromActionMenu(out string reason)
        {
            if (!CoopSession.IsHost)
            {
                reason = "Only the host can declare player-clan war.";
                ShowInfo("[BT] " + reason, Colors.Yellow);
                return false;
            }

            if (!CanDeclareWarBetweenPlayerClans(out reason))
            {
                ShowInfo("[BT] " + reason, Colors.Yellow);
                return false;
            }

            var localClan = Clan.PlayerClan;
            var remoteClan = RemoteClanSync.FindRemoteClan();
            var detail = DeclareWarAction.DeclareWarDetail.Default;
            if (!KingdomSyncBehavior.TryApplyForwardedWarAction(
                localClan,
                remoteClan,
                detail,
                "player-interaction"))
            {
                reason = "War declaration could not be applied.";
                ShowInfo("[BT] " + reason, Colors.Yellow);
                return false;
            }

            KingdomSyncBehavior.Instance?.BroadcastPlayerToPlayerWarProjection(
                detail,
                "player-interaction");
            KingdomSyncBehavior.Instance?.SendFullSync();
            ShowInfo("[BT] Player clans are now at war.", Colors.Red);
            return true;
        }

        /// <summary>
        /// Delegates the permission flip to CoopSubModule and reports the result; enabled holds the
        /// value after toggling.
        /// </summary>
        private static bool ToggleClientTimeControlFromActionMenu(out string reason)
        {
            if (!CoopSubModule.ToggleClientTimeControlPermission(
                out var enabled,
                out reason))
            {
                ShowInfo("[BT] Time controls unavailable: " + reason, Colors.Yellow);
                return false;
            }

            ShowInfo(
                enabled
                    ? "[BT] Client time controls enabled."
                    : "[BT] Client time controls disabled.",
                Colors.Green);
            return true;
        }

        /// <summary>
        /// Refuses while any trade state exists, then asks the coordinator whether a resync may
        /// begin. Outside tests the player confirms through an inquiry whose affirmative action is
        /// BeginHostSaveResync, and cancelling does nothing. TestAutoRun skips the confirmation.
        /// </summary>
        private void RequestHostSaveResyncFromActionMenu()
        {
            if (_session != null || _pendingRequest != null || _hostRefreshState != null)
            {
                ShowInfo("[BT] Finish or cancel the current trade action first.", Colors.Yellow);
                return;
            }

            if (!SaveTransferCoordinator.TryBeginResync(out var reason))
            {
                ShowInfo("[BT] Resync unavailable: " + reason, Colors.Yellow);
                return;
            }

            if (CoopSession.TestAutoRun)
            {
                BeginHostSaveResync();
                return;
            }

            InformationManager.ShowInquiry(
                new InquiryData(
                    "Resync Client",
                    "This will pause the campaign, save a clean host state, reload the host and client from that save, then resume. Use this when the campaign map has drifted out of sync.",
                    true,
                    true,
                    "Resync",
                    "Cancel",
                    BeginHostSaveResync,
                    null));
        }

        /// <summary>
        /// Performs the actual start. The coordinator may still refuse here after TryBeginResync
        /// passed, so both outcomes are reported.
        /// </summary>
        private static void BeginHostSaveResync()
        {
            if (SaveTransferCoordinator.TryStartGameplayResync(out var reason))
                ShowInfo("[BT] Resync started. Saving host campaign...", Colors.Cyan);
            else
                ShowInfo("[BT] Resync unavailable: " + reason, Colors.Yellow);
        }

        /// <summary>
        /// Same flow as the plain resync, but checked with TryBeginSpectatorResync and started with
        /// TryStartFullResync. The confirmation text uses the ready-spectator count read when the
        /// dialog is built, not when it is confirmed.
        /// </summary>
        private void RequestHostSaveResyncWithSpectatorsFromActionMenu()
        {
            if (_session != null || _pendingRequest != null || _hostRefreshState != null)
            {
                ShowInfo("[BT] Finish or cancel the current trade action first.", Colors.Yellow);
                return;
            }

            if (!SaveTransferCoordinator.TryBeginSpectatorResync(out var reason))
            {
                ShowInfo("[BT] Spectator resync unavailable: " + reason, Colors.Yellow);
                return;
            }

            if (CoopSession.TestAutoRun)
            {
                BeginHostSaveResyncWithSpectators();
                return;
            }

            var readyCount = SaveTransferCoordinator.GetReadySpectatorCount();
            InformationManager.ShowInquiry(
                new InquiryData(
                    "Resync Client and Spectators",
                    "This will pause the campaign, save a clean host state, reload the host, client, and "
                    + readyCount
                    + " ready spectator(s) from that save, then resume.",
                    true,
                    true,
                    "Resync All",
                    "Cancel",
                    BeginHostSaveResyncWithSpectators,
                    null));
        }

        private static void BeginHostSaveResyncWithSpectators()
        {
            if (SaveTransferCoordinator.TryStartFullResync(out var reason))
                ShowInfo("[BT] Resync started. Saving host campaign for client and spectators...", Colors.Cyan);
            else
                ShowInfo("[BT] Spectator resync unavailable: " + reason, Colors.Yellow);
        }

        /// <summary>
        /// Host-only, and only from ScopeKind.Value1, which the message calls separate clans. It
        /// requests a preflight for joining a shared clan and shows the returned transaction id;
        /// the outcome arrives through ClanModeSyncBehavior, not through this method.
        /// </summary>
        private static bool RequestSharedClanPreflightFromActionMenu(out string reason)
        {
            reason = "";
            var clanSync = ClanModeSyncBehavior.Instance;
            if (clanSync == null)
            {
                reason = "Clan sharing is not ready yet.";
                ShowInfo("[BT] " + reason, Colors.Yellow);
                return false;
            }

            if (!CoopSession.IsHost)
            {
                reason = "Only the host can change clan sharing.";
                ShowInfo("[BT] " + reason, Colors.Yellow);
                return false;
            }

            if (clanSync.CurrentMode != ScopeKind.Value1)
            {
                reason = "You need to be in separate clans.";
                ShowInfo("[BT] " + reason, Colors.Yellow);
                return false;
            }

            var transactionId = clanSync.RequestHostSharedClanPreflightForClient(
                false,
                FiefPolicy.Skip2);
            ShowInfo(
                $"[BT] Checking shared clan join ({transactionId}).",
                Colors.Cyan);
            return true;
        }

        /// <summary>
        /// Counterpart for leaving a shared clan: host-only, requires ScopeKind.Value2, and
        /// requests a leave preview, showing its transaction id.
        /// </summary>
        private static bool PreviewSharedClanLeaveFromActionMenu(out string reason)
        {
            reason = "";
            var clanSync = ClanModeSyncBehavior.Instance;
            if (clanSync == null)
            {
                reason = "Clan sharing is not ready yet.";
                ShowInfo("[BT] " + reason, Colors.Yellow);
                return false;
            }

            if (!CoopSession.IsHost)
            {
                reason = "Only the host can change clan sharing.";
                ShowInfo("[BT] " + reason, Colors.Yellow);
                return false;
            }

            if (clanSync.CurrentMode != ScopeKind.Value2)
            {
                reason = "You are not in a shared clan.";
                ShowInfo("[BT] " + reason, Colors.Yellow);
                return false;
            }

            var transactionId = clanSync.RequestHostSharedClanLeavePreviewForClient();
            ShowInfo(
                $"[BT] Checking shared clan leave ({transactionId}).",
                Colors.Cyan);
            return true;
        }

        /// <summary>
        /// Both timers use UTC. An expired request is dropped with a message only, and no packet is
        /// sent. An expired host refresh ends by purpose: during Open the pending open is declined
        /// and the client is told, while during Commit the whole session is cancelled for both
        /// sides.
        /// </summary>
        private void HandlePendingTimeouts()
        {
            var now = DateTime.UtcNow;
            if (_pendingRequest != null && now >= _pendingRequest.ExpiresAtUtc)
            {
                _pendingRequest = null;
                ShowInfo("[BT] Trade request timed out.", Colors.Yellow);
            }

            if (_hostRefreshState != null && now >= _hostRefreshState.ExpiresAtUtc)
            {
                if (_hostRefreshState.Purpose == TradeRefreshPurpose.Open)
                    DeclineOrAbortPendingOpen("Timed out waiting for a fresh client trade state.");
                else
                    CancelTradeFromHost("Timed out validating the trade.", sendToClient: true);
            }
        }

        /// <summary>
        /// Eligibility is checked with allowBusy false, so any existing trade state blocks a new
        /// request. The packet carries the requester's party id, position, settlement, battle flag
        /// and captive flag, so the receiver can judge range and eligibility from the sender's own
        /// view. Missing party values fall back to empty or zero.
        /// </summary>
        private bool TryBuildLocalTradeRequest(out PlayerTradeRequestPacket packet, out string reason)
        {
            packet = default;
            if (!TryValidateTradeEligibility(allowBusy: false, out _, out reason))
                return false;

            var mainParty = MobileParty.MainParty;
            packet = new PlayerTradeRequestPacket
            {
                InitiatorSide = LocalSide,
                RequesterPartyId = mainParty?.StringId ?? "",
                PartyPositionX = mainParty?.Position.X ?? 0f,
                PartyPositionY = mainParty?.Position.Y ?? 0f,
                SettlementId = mainParty?.CurrentSettlement?.StringId ?? "",
                IsRequesterInBattle = IsLocalInBattle(),
                IsRequesterCaptive = Hero.MainHero?.IsPrisoner == true
            };
            return true;
        }

        /// <summary>
        /// Shared eligibility rules used when requesting, receiving, while a session is open, at
        /// open time and at commit. They require a ready co-op session, optionally no trade state,
        /// and a main hero that is present, free and not in battle. The remote party must be active
        /// or inside a settlement and within trade range. The remote party found is returned
        /// through remoteParty.
        /// </summary>
        private bool TryValidateTradeEligibility(bool allowBusy, out MobileParty remoteParty, out string reason)
        {
            remoteParty = null;
            reason = "";

            if (!CoopSession.IsActive || CoopSession.State != CoopSessionState.Ready)
            {
                reason = "Co-op session is not ready.";
                return false;
            }

            if (!allowBusy && (_session != null || _pendingRequest != null || _hostRefreshState != null))
            {
                reason = "Another trade request is already active.";
                return false;
            }

            var mainHero = Hero.MainHero;
            var mainParty = MobileParty.MainParty;
            if (mainHero == null || mainParty == null)
            {
                reason = "Main party is not available.";
                return false;
            }

            if (mainHero.IsPrisoner)
            {
                reason = "Captive players cannot trade.";
                return false;
            }

            if (IsLocalInBattle())
            {
                reason = "Players cannot trade during battles or encounters.";
                return false;
            }

            remoteParty = FindRemoteParty();
            var remoteIsInSettlement = remoteParty?.CurrentSettlement != null;
            // A party inside a settlement may be inactive on the map, so being in a settlement
            // still counts as available.
            if (remoteParty == null || (!remoteParty.IsActive && !remoteIsInSettlement))
            {
                reason = "The other player is not currently available.";
                return false;
            }

            if (!IsTradeRangeValid(
                    mainParty.CurrentSettlement?.StringId ?? "",
                    mainParty.Position.X,
                    mainParty.Position.Y,
                    remoteParty.CurrentSettlement?.StringId ?? "",
                    remoteParty.Position.X,
                    remoteParty.Position.Y,
                    out reason))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Validates a received request against local eligibility and the requester's reported
        /// state. The range check uses the requester's own position and settlement from the packet,
        /// not the local copy of its party.
        /// </summary>
        private bool TryValidateIncomingRequest(PlayerTradeRequestPacket packet, out string reason)
        {
            reason = "";
            if (!TryValidateTradeEligibility(allowBusy: false, out var remoteParty, out reason))
                return false;

            if (packet.IsRequesterCaptive)
            {
                reason = "The other player is captive and cannot trade.";
                return false;
            }

            if (packet.IsRequesterInBattle)
            {
                reason = "The other player is in battle or an encounter.";
                return false;
            }

            if (remoteParty == null)
            {
                reason = "The other player is not currently available.";
                return false;
            }

            // When the packet names a party other than the first one found, the named party is
            // looked up and preferred if it exists.
            if (!string.IsNullOrWhiteSpace(packet.RequesterPartyId)
                && !string.Equals(remoteParty.StringId, packet.RequesterPartyId, StringComparison.Ordinal))
            {
                var expectedParty = FindRemoteParty(packet.RequesterPartyId);
                if (expectedParty != null)
                    remoteParty = expectedParty;
            }

            if (!IsTradeRangeValid(
                    MobileParty.MainParty?.CurrentSettlement?.StringId ?? "",
                    MobileParty.MainParty?.Position.X ?? 0f,
                    MobileParty.MainParty?.Position.Y ?? 0f,
                    packet.SettlementId ?? "",
                    packet.PartyPositionX,
                    packet.PartyPositionY,
                    out reason))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Settlement takes precedence over position. If either side is in a settlement, both must
        /// be in the same one, compared ordinally; otherwise the squared distance must be at most
        /// 6.25. For example, dx 1.5 and dy 2 give 2.25 + 4 = 6.25 and pass, while dx 2 and dy 2
        /// give 8 and fail.
        /// </summary>
        private static bool IsTradeRangeValid(
            string localSettlementId,
            float localX,
            float localY,
            string remoteSettlementId,
            float remoteX,
            float remoteY,
            out string reason)
        {
            reason = "";
            var localInSettlement = !string.IsNullOrWhiteSpace(localSettlementId);
            var remoteInSettlement = !string.IsNullOrWhiteSpace(remoteSettlementId);

            if (localInSettlement || remoteInSettlement)
            {
                if (localInSettlement && remoteInSettlement
                    && string.Equals(localSettlementId, remoteSettlementId, StringComparison.Ordinal))
                    return true;

                reason = "Both players must be in the same settlement or close together on the map.";
                return false;
            }

            var dx = localX - remoteX;
            var dy = localY - remoteY;
            if (dx * dx + dy * dy <= TradeRange * TradeRange)
                return true;

            reason = "Move closer to the other player to trade.";
            return false;
        }

        /// <summary>
        /// Returns false with an empty reason when no session exists, so OnTick cancels only open
        /// trades.
        /// </summary>
        private bool ShouldCancelForLocalState(out string reason)
        {
            if (_session == null)
            {
                reason = "";
                return false;
            }

            return !TryValidateTradeEligibility(allowBusy: true, out _, out reason);
        }

        /// <summary>
        /// A map event on the main party, or an encounter that is not at a settlement, counts as
        /// battle. An encounter inside a settlement does not.
        /// </summary>
        private static bool IsLocalInBattle()
        {
            if (MobileParty.MainParty?.MapEvent != null)
                return true;

            return PlayerEncounter.Current != null && PlayerEncounter.EncounterSettlement == null;
        }

        /// <summary>
        /// Candidates are campaign parties whose ids are in CoopSession.GhostPartyIds. An exact
        /// match on expectedPartyId wins when given and present; otherwise the first candidate is
        /// returned, or null when there are none or no campaign.
        /// </summary>
        private static MobileParty FindRemoteParty(string expectedPartyId = null)
        {
            if (Campaign.Current == null)
                return null;

            var candidates = Campaign.Current.MobileParties
                .Where(party => party != null && CoopSession.GhostPartyIds.Contains(party.StringId))
                .ToList();

            if (!string.IsNullOrWhiteSpace(expectedPartyId))
            {
                var exact = candidates.FirstOrDefault(party =>
                    string.Equals(party.StringId, expectedPartyId, StringComparison.Ordinal));
                if (exact != null)
                    return exact;
            }

            return candidates.FirstOrDefault();
        }

        public void HandleTradeRequest(PlayerTradeRequestPacket packet)
        {
            // Drops requests whose initiator is not the other role, so a side never handles its
            // own request. An invalid request is answered with a rejection carrying the reason; a
            // valid one shows the accept or decline dialog.
            if (CoopSession.IsHost && packet.InitiatorSide != TradePeerSide.Client)
                return;

            if (CoopSession.IsClient && packet.InitiatorSide != TradePeerSide.Host)
                return;

            if (!TryValidateIncomingRequest(packet, out var rejectReason))
            {
                if (CoopSession.IsHost)
                    SendTradeResponseToClient(false, "", rejectReason);
                else
                    SendTradeResponseToHost(false, rejectReason);
                return;
            }

            ShowIncomingTradeRequestInquiry(packet.InitiatorSide);
        }

        /// <summary>
        /// On the host, only a response to a host-sent request counts. A decline clears it, while
        /// an accept starts an Open refresh so the client's fresh state is checked before a session
        /// exists; the pending request stays until that refresh completes or times out. On a
        /// client, the response must answer a request this client sent or accepted. The pending
        /// entry is cleared either way, and an accept with a session id opens that session.
        /// </summary>
        public void HandleTradeResponse(PlayerTradeResponsePacket packet)
        {
            if (CoopSession.IsHost)
            {
                if (_pendingRequest == null || !_pendingRequest.RequestedByHost)
                    return;

                if (!packet.Accepted)
                {
                    _pendingRequest = null;
                    ShowInfo("[BT] Trade request declined: " + packet.Reason, Colors.Yellow);
                    return;
                }

                BeginHostClientRefresh(TradeRefreshPurpose.Open, initiatorSide: TradePeerSide.Host);
                return;
            }

            if (_pendingRequest == null || !_pendingRequest.RequestedByClient)
                return;

            _pendingRequest = null;
            if (!packet.Accepted || string.IsNullOrWhiteSpace(packet.SessionId))
            {
                ShowInfo("[BT] Trade request declined: " + packet.Reason, Colors.Yellow);
                return;
            }

            OpenLocalSession(packet.SessionId);
            ShowInfo("[BT] Trade opened. Press Ctrl+Y to manage the offer.", Colors.Green);
            ShowTradeMenu(packet.SessionId);
        }

        /// <summary>
        /// Stores the remote side's offer in its half of the session. Packets for another session,
        /// or with a revision not above the stored one, are ignored: with HostRevision 3, revision
        /// 3 is dropped and 4 is applied. Crafted definitions must apply first; if they fail, the
        /// trade is cancelled and the offer is not stored. Gold is floored at zero, stacks are
        /// merged, and both ready flags are cleared.
        /// </summary>
        public void HandleTradeOffer(PlayerTradeOfferPacket packet)
        {
            if (_session == null || !string.Equals(_session.SessionId, packet.SessionId, StringComparison.Ordinal))
                return;

            if (packet.SenderSide == TradePeerSide.Host)
            {
                if (packet.Revision <= _session.HostRevision)
                    return;
                if (!ApplyIncomingCraftedDefinitions(
                    packet.CraftedItemDefinitions,
                    "offer-host",
                    packet.SessionId))
                    return;

                _session.HostRevision = packet.Revision;
                _session.HostGold = Math.Max(0, packet.OfferedGold);
                _session.HostItems = TradeStackHelpers.MergeItemStacks(packet.ItemStacks);
                _session.HostTroops = TradeStackHelpers.MergeItemStacks(packet.TroopStacks);
                ClearReadyStateForOfferChange(_session);
                ShowInfo("[BT] The other player updated their offer.", Colors.Cyan);
                RefreshTradeMenuIfVisible(packet.SessionId);
                return;
            }

            if (packet.Revision <= _session.ClientRevision)
                return;
            if (!ApplyIncomingCraftedDefinitions(
                packet.CraftedItemDefinitions,
                "offer-client",
                packet.SessionId))
                return;

            _session.ClientRevision = packet.Revision;
            _session.ClientGold = Math.Max(0, packet.OfferedGold);
            _session.ClientItems = TradeStackHelpers.MergeItemStacks(packet.ItemStacks);
            _session.ClientTroops = TradeStackHelpers.MergeItemStacks(packet.TroopStacks);
            ClearReadyStateForOfferChange(_session);
            // The notice appears only on the host; the stored offer and the menu refresh happen on
            // either side.
            if (CoopSession.IsHost)
                ShowInfo("[BT] The other player updated their offer.", Colors.Cyan);
            RefreshTradeMenuIfVisible(packet.SessionId);
        }

        /// <summary>
        /// On failure, cancels the trade from whichever role is local, notifying the other side,
        /// and logs the session and source. Callers must stop processing when this returns false.
        /// </summary>
        private bool ApplyIncomingCraftedDefinitions(
            CraftedItemReplication.Definition[] definitions,
            string source,
            string sessionId)
        {
            if (CraftedDefinitionValidator.TryApplyForTrade(
                definitions,
                source,
                out var applyError))
            {
                return true;
            }

            if (CoopSession.IsHost)
                CancelTradeFromHost(applyError, sendToClient: true);
            else
                CancelTradeFromClient(applyError);

            DiagnosticLog2.Log(
                "[CRAFTED-TRADE] cancelling trade session="
                    + sessionId + " source=" + source + " reason=" + applyError);
            return false;
        }

        /// <summary>
        /// Records the sender's ready flag. Un-readying clears IsValidating, so an in-flight commit
        /// refresh will not commit when the client state arrives. On the host, both flags set with
        /// no validation running starts a Commit refresh; the same check runs in ToggleLocalReady
        /// for the host's own toggle.
        /// </summary>
        public void HandleTradeReady(PlayerTradeReadyPacket packet)
        {
            if (_session == null || !string.Equals(_session.SessionId, packet.SessionId, StringComparison.Ordinal))
                return;

            if (packet.SenderSide == TradePeerSide.Host)
                _session.HostReady = packet.IsReady;
            else
                _session.ClientReady = packet.IsReady;

            if (!packet.IsReady)
                _session.IsValidating = false;

            if (CoopSession.IsHost
                && _session.HostReady
                && _session.ClientReady
                && !_session.IsValidating)
            {
                BeginHostClientRefresh(TradeRefreshPurpose.Commit, initiatorSide: LocalSide);
            }

            RefreshTradeMenuIfVisible(packet.SessionId);
        }

        /// <summary>
        /// A cancel naming a different session is ignored. One with no session id, or arriving when
        /// no session is open, clears every trade state, including pending requests and refreshes.
        /// </summary>
        public void HandleTradeCancel(PlayerTradeCancelPacket packet)
        {
            if (_session != null
                && !string.IsNullOrWhiteSpace(packet.SessionId)
                && !string.Equals(_session.SessionId, packet.SessionId, StringComparison.Ordinal))
            {
                return;
            }

            ClearAllTradeState();
            CloseTradeInquiry();
            ShowInfo("[BT] Trade cancelled: " + packet.Reason, Colors.Yellow);
        }

        /// <summary>
        /// Client-side finish of a trade. State is cleared before anything is applied, so a failed
        /// apply still leaves no session, and a failure result only shows its reason. On success,
        /// crafted definitions are applied first, and a failure there stops before any stack is
        /// applied. Then the trade is applied to the local hero and party and the updated player
        /// state is sent.
        /// </summary>
        public void HandleTradeResult(PlayerTradeResultPacket packet)
        {
            ClearAllTradeState();
            CloseTradeInquiry();

            if (!packet.Success)
            {
                ShowInfo("[BT] Trade failed: " + packet.Reason, Colors.Red);
                return;
            }

            if (!CraftedDefinitionValidator.TryApplyForTrade(
                packet.CraftedItemDefinitions,
                "trade-result",
                out var craftApplyError))
            {
                ShowInfo("[BT] Trade result apply failed: " + craftApplyError, Colors.Red);
                return;
            }

            // Offers are passed client-first here and host-first in CommitTrade, so in each call
            // the local side's offer comes first.
            if (!TradeStackHelpers.ApplyTrade(
                Hero.MainHero,
                MobileParty.MainParty,
                packet.ClientOfferedGold,
                packet.HostOfferedGold,
                packet.ClientOfferedItems ?? Array.Empty<TradeItemStack>(),
                packet.HostOfferedItems ?? Array.Empty<TradeItemStack>(),
                packet.ClientOfferedTroops ?? Array.Empty<TradeTroopStack>(),
                packet.HostOfferedTroops ?? Array.Empty<TradeTroopStack>(),
                out var applyError))
            {
                ShowInfo("[BT] Trade result apply failed: " + applyError, Colors.Red);
                return;
            }

            var playerStateBehavior = Campaign.Current?.GetCampaignBehavior<CoopClientPlayerStateBehavior>();
            playerStateBehavior?.TrySendCurrentPlayerState(false);
            SoundEvent.PlaySound2D("event:/ui/notification/quest_finished");
            ShowInfo("[BT] Trade completed.", Colors.Green);
        }

        /// <summary>
        /// Host-only continuation of BeginHostClientRefresh, run when fresh client state arrives.
        /// For Open, it rejects a captive client and reruns eligibility, then takes a session id
        /// from a new Guid in "N" format (32 hex digits, no hyphens). It opens the session and
        /// sends the id to the client before clearing the refresh and the pending request. For
        /// Commit, it drops the refresh if the session vanished or a side un-readied meanwhile, and
        /// otherwise commits with the fresh state.
        /// </summary>
        internal void NotifyClientPlayerStateUpdated(ClientPlayerStateDataPacket data)
        {
            if (!CoopSession.IsHost || _hostRefreshState == null)
                return;

            if (_hostRefreshState.Purpose == TradeRefreshPurpose.Open)
            {
                if (data.UnsupportedDueToCaptivity)
                {
                    DeclineOrAbortPendingOpen("The client is captive and cannot trade.");
                    return;
                }

                if (!TryValidateTradeEligibility(allowBusy: true, out _, out var validationReason))
                {
                    DeclineOrAbortPendingOpen(validationReason);
                    return;
                }

                var sessionId = Guid.NewGuid().ToString("N");
                OpenLocalSession(sessionId);
                SendTradeResponseToClient(accepted: true, sessionId: sessionId, reason: "");
                _hostRefreshState = null;
                _pendingRequest = null;
                ShowInfo("[BT] Trade opened. Press Ctrl+Y to manage the offer.", Colors.Green);
                ShowTradeMenu(sessionId);
                return;
            }

            if (_session == null)
            {
                _hostRefreshState = null;
                return;
            }

            if (!_session.HostReady || !_session.ClientReady)
            {
                _session.IsValidating = false;
                _hostRefreshState = null;
                return;
            }

            CommitTrade(data);
        }

        /// <summary>
        /// Does nothing when no trade state exists, so a disconnect outside a trade shows no
        /// message.
        /// </summary>
        internal void HandleRemoteDisconnected()
        {
            if (_session == null && _pendingRequest == null && _hostRefreshState == null)
                return;

            ClearAllTradeState();
            CloseTradeInquiry();
            ShowInfo("[BT] Trade cancelled because the other player disconnected.", Colors.Yellow);
        }

        /// <summary>
        /// Host-only. Records the purpose with a 3-second expiry and marks the session as
        /// validating only for Commit, which blocks trade menu actions. It then broadcasts a
        /// request for fresh client state. The answer returns through
        /// NotifyClientPlayerStateUpdated, and a reply that never arrives is handled by
        /// HandlePendingTimeouts.
        /// </summary>
        private void BeginHostClientRefresh(TradeRefreshPurpose purpose, TradePeerSide initiatorSide)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null)
                return;

            _hostRefreshState = new HostRefreshState
            {
                Purpose = purpose,
                InitiatorSide = initiatorSide,
                ExpiresAtUtc = DateTime.UtcNow.Add(ClientRefreshTimeout)
            };

            if (_session != null)
                _session.IsValidating = purpose == TradeRefreshPurpose.Commit;

            var request = new ClientPlayerStateRequestPacket { ForceFresh = true };
            CoopSession.Server.BroadcastRawReliableOrdered(PacketSerializer.SerializeClientPlayerStateRequest(request));
        }

        /// <summary>
        /// Final host-side step, where every check runs before anything changes. It checks
        /// eligibility, applies the crafted definitions from both offers, and validates the offers
        /// against the client's fresh state, which also yields the merged client state. Only then
        /// is the trade applied to the host's hero and party, and any failure cancels for both
        /// sides. On success, the merged state is stored as the client's player state and the
        /// result is broadcast.
        /// </summary>
        private void CommitTrade(ClientPlayerStateDataPacket freshClientState)
        {
            if (_session == null)
            {
                _hostRefreshState = null;
                return;
            }

            if (!TryValidateTradeEligibility(allowBusy: true, out _, out var validationReason))
            {
                CancelTradeFromHost(validationReason, sendToClient: true);
                return;
            }

            var offeredDefinitions = CraftedDefinitionValidator.CollectDefinitions(
                new[] { _session.HostItems, _session.ClientItems });
            if (!CraftedDefinitionValidator.TryApplyForTrade(
                offeredDefinitions,
                "commit",
                out var caseError))
            {
                CancelTradeFromHost(caseError, sendToClient: true);
                return;
            }

            if (!TradeStackHelpers.ValidateClientState(
                    freshClientState,
                    _session.ClientGold,
                    _session.HostGold,
                    _session.ClientItems,
                    _session.HostItems,
                    _session.ClientTroops,
                    _session.HostTroops,
                    out var mergedClientState,
                    out var mergeError))
            {
                CancelTradeFromHost(mergeError, sendToClient: true);
                return;
            }

            if (!TradeStackHelpers.ApplyTrade(
                    Hero.MainHero,
                    MobileParty.MainParty,
                    _session.HostGold,
                    _session.ClientGold,
                    _session.HostItems,
                    _session.ClientItems,
                    _session.HostTroops,
                    _session.ClientTroops,
                    out var applyError))
            {
                CancelTradeFromHost(applyError, sendToClient: true);
                return;
            }

            var playerStateBehavior = Campaign.Current?.GetCampaignBehavior<CoopClientPlayerStateBehavior>();
            playerStateBehavior?.SetPlayerState(mergedClientState);

            if (CoopSession.Server != null)
            {
                var resultPacket = new PlayerTradeResultPacket
                {
                    SessionId = _session.SessionId,
                    Success = true,
                    Reason = "",
                    HostOfferedGold = _session.HostGold,
                    HostOfferedItems = _session.HostItems,
                    HostOfferedTroops = _session.HostTroops,
                    ClientOfferedGold = _session.ClientGold,
                    ClientOfferedItems = _session.ClientItems,
                    ClientOfferedTroops = _session.ClientTroops,
                    CraftedItemDefinitions = offeredDefinitions
                };
                // The result carries both offers and their crafted definitions; the client applies
                // it in HandleTradeResult.
                CoopSession.Server.BroadcastRawReliable(PacketSerializer.SerializePlayerTradeResult(resultPacket));
            }

            // State is cleared only after the result packet is built, because that packet is
            // filled from the session.
            _hostRefreshState = null;
            _session = null;
            _pendingRequest = null;
            CloseTradeInquiry();

            SoundEvent.PlaySound2D("event:/ui/notification/quest_finished");
            ShowInfo("[BT] Trade completed.", Colors.Green);
        }

        /// <summary>
        /// Marks the dialog before showing it. Both buttons reset that mark first, then accept or
        /// decline on behalf of the named initiator.
        /// </summary>
        private void ShowIncomingTradeRequestInquiry(TradePeerSide initiatorSide)
        {
            var label = initiatorSide == TradePeerSide.Host ? "Host" : "Client";
            MarkTradeInquiry(TradeInquiryKind.IncomingRequest);
            InformationManager.ShowInquiry(new InquiryData(
                "Co-op Trade",
                label + " wants to trade with you.",
                true,
                true,
                "Accept",
                "Decline",
                () =>
                {
                    ResetTradeInquiry(TradeInquiryKind.IncomingRequest);
                    AcceptIncomingTradeRequest(initiatorSide);
                },
                () =>
                {
                    ResetTradeInquiry(TradeInquiryKind.IncomingRequest);
                    DeclineIncomingTradeRequest(initiatorSide);
                }));
        }

        /// <summary>
        /// When the host accepts a client's request, it starts an Open refresh directly. When a
        /// client accepts the host's request, it records its own pending entry with
        /// RequestedByClient before sending the acceptance. That entry lets HandleTradeResponse
        /// accept the host's later response, which carries the session id.
        /// </summary>
        private void AcceptIncomingTradeRequest(TradePeerSide initiatorSide)
        {
            if (CoopSession.IsHost)
            {
                BeginHostClientRefresh(TradeRefreshPurpose.Open, initiatorSide: initiatorSide);
                return;
            }

            _pendingRequest = new PendingTradeRequest
            {
                InitiatorSide = initiatorSide,
                RequestedByClient = true,
                ExpiresAtUtc = DateTime.UtcNow.Add(RequestTimeout)
            };
            SendTradeResponseToHost(accepted: true, reason: "");
            ShowInfo("[BT] Waiting for host to open the trade...", Colors.Cyan);
        }

        /// <summary>
        /// The decline goes back to whichever side is remote; no local state is touched.
        /// </summary>
        private void DeclineIncomingTradeRequest(TradePeerSide initiatorSide)
        {
            if (CoopSession.IsHost)
            {
                SendTradeResponseToClient(accepted: false, sessionId: "", reason: "Trade request declined.");
                return;
            }

            SendTradeResponseToHost(accepted: false, reason: "Trade request declined.");
        }

        /// <summary>
        /// Clears all trade state. Only the host sends the rejection, because only the host holds
        /// an Open refresh.
        /// </summary>
        private void DeclineOrAbortPendingOpen(string reason)
        {
            _hostRefreshState = null;
            _session = null;
            _pendingRequest = null;

            if (CoopSession.IsHost)
                SendTradeResponseToClient(accepted: false, sessionId: "", reason: reason);

            ShowInfo("[BT] Trade could not open: " + reason, Colors.Yellow);
        }

        /// <summary>
        /// The session id is read before clearing so the cancel packet still names the session.
        /// With sendToClient false, only local state and dialogs are cleared.
        /// </summary>
        private void CancelTradeFromHost(string reason, bool sendToClient)
        {
            var sessionId = _session?.SessionId ?? "";
            ClearAllTradeState();
            CloseTradeInquiry();

            if (sendToClient && CoopSession.Server != null)
            {
                var cancelPacket = new PlayerTradeCancelPacket
                {
                    SessionId = sessionId,
                    SenderSide = TradePeerSide.Host,
                    Reason = reason ?? ""
                };
                CoopSession.Server.BroadcastRawReliable(PacketSerializer.SerializePlayerTradeCancel(cancelPacket));
            }

            ShowInfo("[BT] Trade cancelled: " + reason, Colors.Yellow);
        }

        /// <summary>
        /// Client counterpart of CancelTradeFromHost; it notifies the host whenever a client
        /// connection exists.
        /// </summary>
        private void CancelTradeFromClient(string reason)
        {
            var sessionId = _session?.SessionId ?? "";
            ClearAllTradeState();
            CloseTradeInquiry();

            if (CoopSession.Client != null)
            {
                var cancelPacket = new PlayerTradeCancelPacket
                {
                    SessionId = sessionId,
                    SenderSide = TradePeerSide.Client,
                    Reason = reason ?? ""
                };
                CoopSession.Client.SendRaw(PacketSerializer.SerializePlayerTradeCancel(cancelPacket));
            }

            ShowInfo("[BT] Trade cancelled: " + reason, Colors.Yellow);
        }

        /// <summary>
        /// A new session starts with zero gold, empty stacks, revision 0 on both halves and neither
        /// side ready.
        /// </summary>
        private void OpenLocalSession(string sessionId)
        {
            _session = new TradeSession
            {
                SessionId = sessionId
            };
        }

        /// <summary>
        /// Shown only for the current session. Item and troop entries are disabled when nothing is
        /// left to add or nothing is offered to remove, and the ready entry's label reflects the
        /// local flag. The description is the two-sided summary from BuildTradeSummary.
        /// </summary>
        private void ShowTradeMenu(string sessionId)
        {
            if (_session == null || !string.Equals(_session.SessionId, sessionId, StringComparison.Ordinal))
                return;

            MarkTradeInquiry(TradeInquiryKind.TradeMenu, sessionId);
            var elements = new List<InquiryElement>
            {
                new InquiryElement("set_gold", $"Set gold offer ({GetLocalOfferGold(_session)})", null),
                new InquiryElement("add_item", "Add item", null, BuildRemainingLocalInventory().Length > 0, "No items available to add."),
                new InquiryElement("remove_item", "Remove item", null, GetLocalOfferItems(_session).Length > 0, "Your offer has no items to remove."),
                new InquiryElement("add_troop", "Add troop", null, BuildRemainingLocalTroops().Length > 0, "No healthy troops available to add."),
                new InquiryElement("remove_troop", "Remove troop", null, GetLocalOfferTroops(_session).Length > 0, "Your offer has no troops to remove."),
                new InquiryElement("toggle_ready", GetLocalReady(_session) ? "Unready" : "Ready", null),
                new InquiryElement("cancel", "Cancel trade", null)
            };

            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                "Co-op Trade",
                BuildTradeSummary(_session),
                elements,
                true,
                1,
                1,
                "Select",
                "Close",
                selected =>
                {
                    ResetTradeInquiry(
                        TradeInquiryKind.TradeMenu,
                        sessionId);
                    if (selected == null || selected.Count == 0)
                        return;

                    // The menu callback resets its own mark before dispatching, because each
                    // action opens another dialog that marks itself.
                    HandleTradeMenuSelection(sessionId, selected[0].Identifier as string ?? "");
                },
                _ =>
                {
                    ResetTradeInquiry(
                        TradeInquiryKind.TradeMenu,
                        sessionId);
                }));
        }

        /// <summary>
        /// Ignores selections for another session. While the host is validating a commit, it
        /// refuses every action, including cancel.
        /// </summary>
        private void HandleTradeMenuSelection(string sessionId, string action)
        {
            if (_session == null || !string.Equals(_session.SessionId, sessionId, StringComparison.Ordinal))
                return;

            if (_session.IsValidating)
            {
                ShowInfo("[BT] Trade is being validated. Please wait.", Colors.Yellow);
                return;
            }

            switch (action)
            {
                case "set_gold":
                    ShowSetGoldPrompt(sessionId);
                    break;
                case "add_item":
                    ShowAddItemSelection(sessionId);
                    break;
                case "remove_item":
                    ShowRemoveItemSelection(sessionId);
                    break;
                case "add_troop":
                    ShowAddTroopSelection(sessionId);
                    break;
                case "remove_troop":
                    ShowRemoveTroopSelection(sessionId);
                    break;
                case "toggle_ready":
                    ToggleLocalReady(sessionId);
                    break;
                case "cancel":
                    if (CoopSession.IsHost)
                        CancelTradeFromHost("Cancelled by host.", sendToClient: true);
                    else
                        CancelTradeFromClient("Cancelled by client.");
                    break;
            }
        }

        /// <summary>
        /// Caps the offer at the hero's gold as read when the prompt opens. Input is checked by
        /// ValidateBoundedInteger and clamped again after parsing: with 500 gold, an entry of 900
        /// becomes 500. The callback rechecks the session, because it may have closed while the
        /// prompt was open. Both buttons return to the trade menu.
        /// </summary>
        private void ShowSetGoldPrompt(string sessionId)
        {
            var currentOffer = GetLocalOfferGold(_session);
            var maxGold = Hero.MainHero?.Gold ?? 0;
            MarkTradeInquiry(TradeInquiryKind.GoldPrompt, sessionId);
            InformationManager.ShowTextInquiry(new TextInquiryData(
                "Trade Gold",
                $"Set your gold offer (0 - {maxGold}).",
                true,
                true,
                "Done",
                "Cancel",
                rawValue =>
                {
                    ResetTradeInquiry(
                        TradeInquiryKind.GoldPrompt,
                        sessionId);
                    if (_session == null || !string.Equals(_session.SessionId, sessionId, StringComparison.Ordinal))
                        return;

                    if (!int.TryParse(rawValue, out var parsedGold))
                    {
                        ShowInfo("[BT] Invalid gold amount.", Colors.Red);
                        ShowTradeMenu(sessionId);
                        return;
                    }

                    parsedGold = Math.Max(0, Math.Min(maxGold, parsedGold));
                    UpdateLocalOffer(
                        sessionId,
                        parsedGold,
                        GetLocalOfferItems(_session),
                        GetLocalOfferTroops(_session));
                    ShowTradeMenu(sessionId);
                },
                () =>
                {
                    ResetTradeInquiry(
                        TradeInquiryKind.GoldPrompt,
                        sessionId);
                    ShowTradeMenu(sessionId);
                },
                false,
                value => ValidateBoundedInteger(value, 0, maxGold),
                "",
                currentOffer.ToString()));
        }

        /// <summary>
        /// Lists what remains of the party inventory after the current offer, so a stack already
        /// offered cannot be offered twice. Each element's identifier is the stack itself, which
        /// the callback casts back.
        /// </summary>
        private void ShowAddItemSelection(string sessionId)
        {
            var availableItems = BuildRemainingLocalInventory();
            if (availableItems.Length == 0)
            {
                ShowInfo("[BT] No items available to add.", Colors.Yellow);
                ShowTradeMenu(sessionId);
                return;
            }

            var elements = availableItems
                .Select(stack => new InquiryElement(stack, DescribeStack(stack), null))
                .ToList();

            MarkTradeInquiry(TradeInquiryKind.AddItemSelection, sessionId);
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                "Add Trade Item",
                "Choose an item stack to add to your offer.",
                elements,
                true,
                1,
                1,
                "Select",
                "Cancel",
                selected =>
                {
                    ResetTradeInquiry(
                        TradeInquiryKind.AddItemSelection,
                        sessionId);
                    if (selected == null || selected.Count == 0)
                    {
                        ShowTradeMenu(sessionId);
                        return;
                    }

                    var stack = (TradeItemStack)selected[0].Identifier;
                    ShowAdjustItemQuantityPrompt(sessionId, stack, isAdding: true);
                },
                _ =>
                {
                    ResetTradeInquiry(
                        TradeInquiryKind.AddItemSelection,
                        sessionId);
                    ShowTradeMenu(sessionId);
                },
                "",
                true));
        }

        /// <summary>
        /// Offers the stacks already in the local offer for removal. Cancelling or selecting
        /// nothing returns to the trade menu.
        /// </summary>
        private void ShowRemoveItemSelection(string sessionId)
        {
            var offeredItems = GetLocalOfferItems(_session);
            if (offeredItems.Length == 0)
            {
                ShowInfo("[BT] Your offer has no items to remove.", Colors.Yellow);
                ShowTradeMenu(sessionId);
                return;
            }

            var elements = offeredItems
                .Select(stack => new InquiryElement(stack, DescribeStack(stack), null))
                .ToList();

            MarkTradeInquiry(TradeInquiryKind.RemoveItemSelection, sessionId);
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                "Remove Trade Item",
                "Choose an item stack to remove from your offer.",
                elements,
                true,
                1,
                1,
                "Select",
                "Cancel",
                selected =>
                {
                    ResetTradeInquiry(
                        TradeInquiryKind.RemoveItemSelection,
                        sessionId);
                    if (selected == null || selected.Count == 0)
                    {
                        ShowTradeMenu(sessionId);
                        return;
                    }

                    var stack = (TradeItemStack)selected[0].Identifier;
                    ShowAdjustItemQuantityPrompt(sessionId, stack, isAdding: false);
                },
                _ =>
                {
                    ResetTradeInquiry(
                        TradeInquiryKind.RemoveItemSelection,
                        sessionId);
                    ShowTradeMenu(sessionId);
                },
                "",
                true));
        }

        /// <summary>
        /// The maximum is the chosen stack's count, floored at 1, and the prompt defaults to it, so
        /// confirming right away moves the whole stack. A parsed value is clamped into the range
        /// from 1 to that maximum before the offer is adjusted.
        /// </summary>
        private void ShowAdjustItemQuantityPrompt(string sessionId, TradeItemStack stack, bool isAdding)
        {
            var maxCount = Math.Max(1, stack.Count);
            var title = isAdding ? "Add Item Quantity" : "Remove Item Quantity";
            var text = $"{DescribeStack(stack)}\nChoose a quantity (1 - {maxCount}).";
            MarkTradeInquiry(TradeInquiryKind.ItemQuantityPrompt, sessionId);

            InformationManager.ShowTextInquiry(new TextInquiryData(
                title,
                text,
                true,
                true,
                "Done",
                "Cancel",
                rawValue =>
                {
                    ResetTradeInquiry(
                        TradeInquiryKind.ItemQuantityPrompt,
                        sessionId);
                    if (_session == null || !string.Equals(_session.SessionId, sessionId, StringComparison.Ordinal))
                        return;

                    if (!int.TryParse(rawValue, out var parsedCount))
                    {
                        ShowInfo("[BT] Invalid item quantity.", Colors.Red);
                        ShowTradeMenu(sessionId);
                        return;
                    }

                    parsedCount = Math.Max(1, Math.Min(maxCount, parsedCount));
                    AdjustLocalOfferItem(sessionId, stack, parsedCount, isAdding);
                    ShowTradeMenu(sessionId);
                },
                () =>
                {
                    ResetTradeInquiry(
                        TradeInquiryKind.ItemQuantityPrompt,
                        sessionId);
                    ShowTradeMenu(sessionId);
                },
                false,
                value => ValidateBoundedInteger(value, 1, maxCount),
                "",
                maxCount.ToString()));
        }

        /// <summary>
        /// Troop counterpart of ShowAddItemSelection, using the member roster left after the
        /// current troop offer.
        /// </summary>
        private void ShowAddTroopSelection(string sessionId)
        {
            var availableTroops = BuildRemainingLocalTroops();
            if (availableTroops.Length == 0)
            {
                ShowInfo("[BT] No healthy troops available to add.", Colors.Yellow);
                ShowTradeMenu(sessionId);
                return;
            }

            var elements = availableTroops
                .Select(stack => new InquiryElement(stack, DescribeTroopStack(stack), null))
                .ToList();

            MarkTradeInquiry(TradeInquiryKind.AddTroopSelection, sessionId);
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                "Add Trade Troop",
                "Choose a healthy troop stack to add to your offer.",
                elements,
                true,
                1,
                1,
                "Select",
                "Cancel",
                selected =>
                {
                    ResetTradeInquiry(
                        TradeInquiryKind.AddTroopSelection,
                        sessionId);
                    if (selected == null || selected.Count == 0)
                    {
                        ShowTradeMenu(sessionId);
                        return;
                    }

                    var stack = (TradeTroopStack)selected[0].Identifier;
                    ShowAdjustTroopQuantityPrompt(sessionId, stack, isAdding: true);
                },
                _ =>
                {
                    ResetTradeInquiry(
                        TradeInquiryKind.AddTroopSelection,
                        sessionId);
                    ShowTradeMenu(sessionId);
                },
                "",
                true));
        }

        /// <summary>
        /// Troop counterpart of ShowRemoveItemSelection.
        /// </summary>
        private void ShowRemoveTroopSelection(string sessionId)
        {
            var offeredTroops = GetLocalOfferTroops(_session);
            if (offeredTroops.Length == 0)
            {
                ShowInfo("[BT] Your offer has no troops to remove.", Colors.Yellow);
                ShowTradeMenu(sessionId);
                return;
            }

            var elements = offeredTroops
                .Select(stack => new InquiryElement(stack, DescribeTroopStack(stack), null))
                .ToList();

            MarkTradeInquiry(TradeInquiryKind.RemoveTroopSelection, sessionId);
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                "Remove Trade Troop",
                "Choose a troop stack to remove from your offer.",
                elements,
                true,
                1,
                1,
                "Select",
                "Cancel",
                selected =>
                {
                    ResetTradeInquiry(
                        TradeInquiryKind.RemoveTroopSelection,
                        sessionId);
                    if (selected == null || selected.Count == 0)
                    {
                        ShowTradeMenu(sessionId);
                        return;
                    }

                    var stack = (TradeTroopStack)selected[0].Identifier;
                    ShowAdjustTroopQuantityPrompt(sessionId, stack, isAdding: false);
                },
                _ =>
                {
                    ResetTradeInquiry(
                        TradeInquiryKind.RemoveTroopSelection,
                        sessionId);
                    ShowTradeMenu(sessionId);
                },
                "",
                true));
        }

        /// <summary>
        /// Same bounds and default as the item quantity prompt, applied through
        /// AdjustLocalOfferTroop.
        /// </summary>
        private void ShowAdjustTroopQuantityPrompt(string sessionId, TradeTroopStack stack, bool isAdding)
        {
            var maxCount = Math.Max(1, stack.Count);
            var title = isAdding ? "Add Troop Quantity" : "Remove Troop Quantity";
            var text = $"{DescribeTroopStack(stack)}\nChoose a quantity (1 - {maxCount}).";
            MarkTradeInquiry(TradeInquiryKind.TroopQuantityPrompt, sessionId);

            InformationManager.ShowTextInquiry(new TextInquiryData(
                title,
                text,
                true,
                true,
                "Done",
                "Cancel",
                rawValue =>
                {
                    ResetTradeInquiry(
                        TradeInquiryKind.TroopQuantityPrompt,
                        sessionId);
                    if (_session == null || !string.Equals(_session.SessionId, sessionId, StringComparison.Ordinal))
                        return;

                    if (!int.TryParse(rawValue, out var parsedCount))
                    {
                        ShowInfo("[BT] Invalid troop quantity.", Colors.Red);
                        ShowTradeMenu(sessionId);
                        return;
                    }

                    parsedCount = Math.Max(1, Math.Min(maxCount, parsedCount));
                    AdjustLocalOfferTroop(sessionId, stack, parsedCount, isAdding);
                    ShowTradeMenu(sessionId);
                },
                () =>
                {
                    ResetTradeInquiry(
                        TradeInquiryKind.TroopQuantityPrompt,
                        sessionId);
                    ShowTradeMenu(sessionId);
                },
                false,
                value => ValidateBoundedInteger(value, 1, maxCount),
                "",
                maxCount.ToString()));
        }

        /// <summary>
        /// Refuses to ready an empty trade, where neither side offers gold, items or troops.
        /// Otherwise it flips and publishes the local flag. On the host, it starts a Commit refresh
        /// when both sides are now ready and no validation is running; a client's ready reaches the
        /// host through HandleTradeReady instead.
        /// </summary>
        private void ToggleLocalReady(string sessionId)
        {
            if (_session == null || !string.Equals(_session.SessionId, sessionId, StringComparison.Ordinal))
                return;

            if (_session.IsEmpty)
            {
                ShowInfo("[BT] Add gold or items before marking the trade ready.", Colors.Yellow);
                ShowTradeMenu(sessionId);
                return;
            }

            var nextReady = !GetLocalReady(_session);
            SetLocalReady(_session, nextReady);
            PublishLocalReady(_session, nextReady);

            if (CoopSession.IsHost
                && _session.HostReady
                && _session.ClientReady
                && !_session.IsValidating)
            {
                BeginHostClientRefresh(TradeRefreshPurpose.Commit, initiatorSide: LocalSide);
            }

            ShowTradeMenu(sessionId);
        }

        /// <summary>
        /// Every local offer change goes through here. Stacks are merged, ready flags and
        /// validation are cleared, the local half is replaced, and its revision is incremented
        /// before the offer is published. The incremented revision is what lets the other side drop
        /// older or repeated offer packets.
        /// </summary>
        private void UpdateLocalOffer(string sessionId, int gold, TradeItemStack[] items, TradeTroopStack[] troops)
        {
            if (_session == null || !string.Equals(_session.SessionId, sessionId, StringComparison.Ordinal))
                return;

            items = TradeStackHelpers.MergeItemStacks(items);
            troops = TradeStackHelpers.MergeItemStacks(troops);
            ClearReadyStateForOfferChange(_session);
            if (CoopSession.IsHost)
            {
                _session.HostGold = Math.Max(0, gold);
                _session.HostItems = items;
                _session.HostTroops = troops;
                _session.HostRevision++;
            }
            else
            {
                _session.ClientGold = Math.Max(0, gold);
                _session.ClientItems = items;
                _session.ClientTroops = troops;
                _session.ClientRevision++;
            }

            PublishLocalOffer(_session);
        }

        /// <summary>
        /// Builds a stack with the chosen count. Adding concatenates and leaves merging to
        /// UpdateLocalOffer. Removing subtracts, and when subtraction fails the unchanged offer
        /// still goes through UpdateLocalOffer.
        /// </summary>
        private void AdjustLocalOfferItem(string sessionId, TradeItemStack stack, int count, bool isAdding)
        {
            if (_session == null || !string.Equals(_session.SessionId, sessionId, StringComparison.Ordinal))
                return;

            var localItems = GetLocalOfferItems(_session).ToList();
            var target = new TradeItemStack
            {
                ItemId = stack.ItemId,
                ModifierId = stack.ModifierId ?? "",
                Count = count
            };

            TradeItemStack[] updated;
            if (isAdding)
                updated = TradeStackHelpers.ConcatItemStacks(localItems, new[] { target });
            else if (!TradeStackHelpers.TryRemoveItemStacks(localItems, new[] { target }, out updated))
                updated = localItems.ToArray();

            UpdateLocalOffer(sessionId, GetLocalOfferGold(_session), updated, GetLocalOfferTroops(_session));
        }

        /// <summary>
        /// Troop counterpart of AdjustLocalOfferItem, keyed only by troop id.
        /// </summary>
        private void AdjustLocalOfferTroop(string sessionId, TradeTroopStack stack, int count, bool isAdding)
        {
            if (_session == null || !string.Equals(_session.SessionId, sessionId, StringComparison.Ordinal))
                return;

            var localTroops = GetLocalOfferTroops(_session).ToList();
            var target = new TradeTroopStack
            {
                TroopId = stack.TroopId,
                Count = count
            };

            TradeTroopStack[] updated;
            if (isAdding)
                updated = TradeStackHelpers.ConcatTroopStacks(localTroops, new[] { target });
            else if (!TradeStackHelpers.TryRemoveTroopStacks(localTroops, new[] { target }, out updated))
                updated = localTroops.ToArray();

            UpdateLocalOffer(sessionId, GetLocalOfferGold(_session), GetLocalOfferItems(_session), updated);
        }

        /// <summary>
        /// Sends the local half with its current revision and the crafted definitions of the
        /// offered items, so the receiver can apply those definitions before storing the offer. The
        /// host broadcasts; a client sends to the host.
        /// </summary>
        private void PublishLocalOffer(TradeSession session)
        {
            var packet = new PlayerTradeOfferPacket
            {
                SessionId = session.SessionId,
                SenderSide = LocalSide,
                Revision = LocalSide == TradePeerSide.Host ? session.HostRevision : session.ClientRevision,
                OfferedGold = GetLocalOfferGold(session),
                ItemStacks = GetLocalOfferItems(session),
                TroopStacks = GetLocalOfferTroops(session),
                CraftedItemDefinitions = CraftedDefinitionValidator.CollectDefinitions(new[] { GetLocalOfferItems(session) })
            };

            var raw = PacketSerializer.SerializePlayerTradeOffer(packet);
            if (CoopSession.IsHost)
                CoopSession.Server?.BroadcastRawReliable(raw);
            else
                CoopSession.Client?.SendRaw(raw);
        }

        /// <summary>
        /// Same routing as PublishLocalOffer; ready packets carry no revision.
        /// </summary>
        private void PublishLocalReady(TradeSession session, bool isReady)
        {
            var packet = new PlayerTradeReadyPacket
            {
                SessionId = session.SessionId,
                SenderSide = LocalSide,
                IsReady = isReady
            };

            var raw = PacketSerializer.SerializePlayerTradeReady(packet);
            if (CoopSession.IsHost)
                CoopSession.Server?.BroadcastRawReliable(raw);
            else
                CoopSession.Client?.SendRaw(raw);
        }

        /// <summary>
        /// Routing matches the other publish methods; with no server or client connection, nothing
        /// is sent.
        /// </summary>
        private void SendTradeRequest(PlayerTradeRequestPacket request)
        {
            var raw = PacketSerializer.SerializePlayerTradeRequest(request);
            if (CoopSession.IsHost)
                CoopSession.Server?.BroadcastRawReliable(raw);
            else
                CoopSession.Client?.SendRaw(raw);
        }

        /// <summary>
        /// The host's reply carries a session id only for an accepted open. A client's reply never
        /// carries one, because only the host creates sessions.
        /// </summary>
        private void SendTradeResponseToClient(bool accepted, string sessionId, string reason)
        {
            var packet = new PlayerTradeResponsePacket
            {
                ResponderSide = TradePeerSide.Host,
                Accepted = accepted,
                SessionId = sessionId ?? "",
                Reason = reason ?? ""
            };
            CoopSession.Server?.BroadcastRawReliable(PacketSerializer.SerializePlayerTradeResponse(packet));
        }

        private void SendTradeResponseToHost(bool accepted, string reason)
        {
            var packet = new PlayerTradeResponsePacket
            {
                ResponderSide = TradePeerSide.Client,
                Accepted = accepted,
                SessionId = "",
                Reason = reason ?? ""
            };
            CoopSession.Client?.SendRaw(PacketSerializer.SerializePlayerTradeResponse(packet));
        }

        /// <summary>
        /// Clears trade data only; dialogs and the recorded action menu are left alone, so callers
        /// close the dialog separately.
        /// </summary>
        private void ClearAllTradeState()
        {
            _session = null;
            _pendingRequest = null;
            _hostRefreshState = null;
        }

        /// <summary>
        /// Records which dialog is up; a null session id is stored as empty.
        /// </summary>
        private void MarkTradeInquiry(TradeInquiryKind kind, string sessionId = "")
        {
            _activeTradeInquiry = kind;
            _activeTradeInquirySessionId = sessionId ?? "";
        }

        /// <summary>
        /// Clears the mark only when it still describes the caller's dialog: a differing kind, or a
        /// non-blank differing session id, leaves the mark alone. This stops a late callback from
        /// an older dialog wiping the mark of a newer one. Called with no arguments, it clears
        /// unconditionally.
        /// </summary>
        private void ResetTradeInquiry(TradeInquiryKind? expectedKind = null, string sessionId = "")
        {
            if (expectedKind.HasValue && _activeTradeInquiry != expectedKind.Value)
                return;

            if (!string.IsNullOrWhiteSpace(sessionId)
                && !string.Equals(_activeTradeInquirySessionId, sessionId, StringComparison.Ordinal))
            {
                return;
            }

            _activeTradeInquiry = TradeInquiryKind.None;
            _activeTradeInquirySessionId = "";
        }

        /// <summary>
        /// Redraws the trade menu only when it is the dialog on screen for this session, so remote
        /// changes never interrupt a prompt or selection in use.
        /// </summary>
        private void RefreshTradeMenuIfVisible(string sessionId)
        {
            if (_session == null || _activeTradeInquiry != TradeInquiryKind.TradeMenu
                || !string.Equals(_activeTradeInquirySessionId, sessionId, StringComparison.Ordinal))
            {
                return;
            }

            InformationManager.HideInquiry();
            ResetTradeInquiry(TradeInquiryKind.TradeMenu, sessionId);
            ShowTradeMenu(sessionId);
        }

        /// <summary>
        /// Hides the on-screen inquiry only when this behavior has one marked, leaving unrelated
        /// dialogs alone.
        /// </summary>
        private void CloseTradeInquiry()
        {
            if (_activeTradeInquiry == TradeInquiryKind.None)
                return;

            InformationManager.HideInquiry();
            ResetTradeInquiry();
        }

        /// <summary>
        /// Resets every piece of runtime state, including the recorded action menu, so nothing from
        /// before a resync carries into the reloaded campaign. It also logs the reason.
        /// </summary>
        internal void ClearRuntimeStateForResync(string reason)
        {
            _pendingRequest = null;
            _hostRefreshState = null;
            _session = null;
            _lastBtActionMenuOptions = Array.Empty<MenuOption>();
            _hasLastBtActionMenu = false;
            CloseTradeInquiry();
            DiagnosticLog2.LogResync(
                "[BT RESYNC] Player trade runtime state cleared reason=" + reason);
        }

        /// <summary>
        /// Called on every offer change, local or remote, so earlier ready flags never carry over
        /// to changed terms.
        /// </summary>
        private static void ClearReadyStateForOfferChange(TradeSession session)
        {
            session.HostReady = false;
            session.ClientReady = false;
            session.IsValidating = false;
        }

        /// <summary>
        /// Input check for the text prompts: the first tuple value says whether to accept, and the
        /// second is the message. For min 1 and max 5, "7" gives "Enter a value between 1 and 5."
        /// and "x" gives "Enter a whole number."
        /// </summary>
        private static Tuple<bool, string> ValidateBoundedInteger(string input, int min, int max)
        {
            if (!int.TryParse(input, out var parsedValue))
                return Tuple.Create(false, "Enter a whole number.");

            if (parsedValue < min || parsedValue > max)
                return Tuple.Create(false, $"Enter a value between {min} and {max}.");

            return Tuple.Create(true, "");
        }

        private static void ShowInfo(string message, Color color)
        {
            InformationManager.DisplayMessage(new InformationMessage(message, color));
        }

        /// <summary>
        /// Two sections, host then client, each headed with [READY] when set. A trailing validating
        /// line is added while a commit is being checked.
        /// </summary>
        private string BuildTradeSummary(TradeSession session)
        {
            var hostHeader = "Host Offer " + (session.HostReady ? "[READY]" : "");
            var clientHeader = "Client Offer " + (session.ClientReady ? "[READY]" : "");
            var refreshLine = session.IsValidating ? "\nValidating trade..." : "";

            return hostHeader + "\n" + DescribeOffer(session.HostGold, session.HostItems, session.HostTroops) + "\n\n" +
                   clientHeader + "\n" + DescribeOffer(session.ClientGold, session.ClientItems, session.ClientTroops) + refreshLine;
        }

        /// <summary>
        /// Lists gold first, then items and troops one per line, writing "none" for null or empty
        /// arrays.
        /// </summary>
        private static string DescribeOffer(int gold, TradeItemStack[] items, TradeTroopStack[] troops)
        {
            var lines = new List<string> { $"Gold: {gold}" };
            if (items == null || items.Length == 0)
            {
                lines.Add("Items: none");
            }
            else
            {
                lines.Add("Items:");
                foreach (var stack in items)
                    lines.Add("- " + DescribeStack(stack));
            }

            if (troops == null || troops.Length == 0)
            {
                lines.Add("Troops: none");
            }
            else
            {
                lines.Add("Troops:");
                foreach (var stack in troops)
                    lines.Add("- " + DescribeTroopStack(stack));
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Resolves display names through the object manager and falls back to the raw ids when a
        /// lookup finds nothing. A modifier name, when present, is prefixed before the item name
        /// and count.
        /// </summary>
        private static string DescribeStack(TradeItemStack stack)
        {
            var item = MBObjectManager.Instance.GetObject<ItemObject>(stack.ItemId);
            var itemName = item?.Name?.ToString() ?? stack.ItemId;
            var modifierId = stack.ModifierId ?? "";
            if (!string.IsNullOrWhiteSpace(modifierId))
            {
                var modifier = MBObjectManager.Instance.GetObject<ItemModifier>(modifierId);
                var modifierName = modifier?.Name?.ToString() ?? modifierId;
                return $"{modifierName} {itemName} x{stack.Count}";
            }

            return $"{itemName} x{stack.Count}";
        }

        /// <summary>
        /// Same fallback to the raw troop id when the character cannot be resolved.
        /// </summary>
        private static string DescribeTroopStack(TradeTroopStack stack)
        {
            var troop = MBObjectManager.Instance.GetObject<CharacterObject>(stack.TroopId);
            var troopName = troop?.Name?.ToString() ?? stack.TroopId;
            return $"{troopName} x{stack.Count}";
        }

        /// <summary>
        /// Local inventory minus the current offer. If the offer cannot be subtracted, for instance
        /// because the roster no longer holds it, the result is empty, which disables "Add item".
        /// </summary>
        private TradeItemStack[] BuildRemainingLocalInventory()
        {
            if (MobileParty.MainParty?.ItemRoster == null || _session == null)
                return Array.Empty<TradeItemStack>();

            var local = TradeStackHelpers.ToItemStacks(MobileParty.MainParty.ItemRoster);
            var offered = GetLocalOfferItems(_session);
            return TradeStackHelpers.TryRemoveItemStacks(local, offered, out var remaining)
                ? remaining
                : Array.Empty<TradeItemStack>();
        }

        /// <summary>
        /// Member roster minus the offered troops, with the same empty result when subtraction
        /// fails.
        /// </summary>
        private TradeTroopStack[] BuildRemainingLocalTroops()
        {
            if (MobileParty.MainParty?.MemberRoster == null || _session == null)
                return Array.Empty<TradeTroopStack>();

            var local = TradeStackHelpers.ToTroopStacks(MobileParty.MainParty.MemberRoster);
            var offered = GetLocalOfferTroops(_session);
            return TradeStackHelpers.TryRemoveTroopStacks(local, offered, out var remaining)
                ? remaining
                : Array.Empty<TradeTroopStack>();
        }

        /// <summary>
        /// Sides are fixed by role: the host is always Host, any other peer is Client, and the
        /// remote side is the opposite.
        /// </summary>
        private static TradePeerSide LocalSide => CoopSession.IsHost ? TradePeerSide.Host : TradePeerSide.Client;

        private static TradePeerSide RemoteSide => LocalSide == TradePeerSide.Host ? TradePeerSide.Client : TradePeerSide.Host;

        /// <summary>
        /// These accessors pick the local half of a session by role, so menu code never branches on
        /// host or client itself.
        /// </summary>
        private static int GetLocalOfferGold(TradeSession session)
        {
            return LocalSide == TradePeerSide.Host ? session.HostGold : session.ClientGold;
        }

        private static TradeItemStack[] GetLocalOfferItems(TradeSession session)
        {
            return LocalSide == TradePeerSide.Host ? session.HostItems : session.ClientItems;
        }

        private static TradeTroopStack[] GetLocalOfferTroops(TradeSession session)
        {
            return LocalSide == TradePeerSide.Host ? session.HostTroops : session.ClientTroops;
        }

        private static bool GetLocalReady(TradeSession session)
        {
            return LocalSide == TradePeerSide.Host ? session.HostReady : session.ClientReady;
        }

        private static void SetLocalReady(TradeSession session, bool isReady)
        {
            if (LocalSide == TradePeerSide.Host)
                session.HostReady = isReady;
            else
                session.ClientReady = isReady;
        }

        /// <summary>
        /// Why the host is waiting for fresh client state: to open a session or to commit one.
        /// </summary>
        private enum TradeRefreshPurpose
        {
            Open,
            Commit
        }

        /// <summary>
        /// A locally sent request sets the flag matching the local role. A client that accepts the
        /// host's request sets RequestedByClient.
        /// </summary>
        private sealed class PendingTradeRequest
        {
            public TradePeerSide InitiatorSide { get; set; }
            public bool RequestedByHost { get; set; }
            public bool RequestedByClient { get; set; }
            public DateTime ExpiresAtUtc { get; set; }
        }

        /// <summary>
        /// Host-side wait for fresh client state, expiring after ClientRefreshTimeout.
        /// </summary>
        private sealed class HostRefreshState
        {
            public TradeRefreshPurpose Purpose { get; set; }
            public TradePeerSide InitiatorSide { get; set; }
            public DateTime ExpiresAtUtc { get; set; }
        }

        /// <summary>
        /// Both halves of a trade. Revisions gate which incoming offers are applied, and
        /// IsValidating is set while the host's commit refresh is outstanding.
        /// </summary>
        private sealed class TradeSession
        {
            public string SessionId { get; set; } = "";
            public int HostGold { get; set; }
            public uint HostRevision { get; set; }
            public bool HostReady { get; set; }

            public int ClientGold { get; set; }
            public uint ClientRevision { get; set; }
            public bool ClientReady { get; set; }
            public bool IsValidating { get; set; }

            public TradeItemStack[] HostItems { get; set; } = Array.Empty<TradeItemStack>();
            public TradeTroopStack[] HostTroops { get; set; } = Array.Empty<TradeTroopStack>();

            public TradeItemStack[] ClientItems { get; set; } = Array.Empty<TradeItemStack>();
            public TradeTroopStack[] ClientTroops { get; set; } = Array.Empty<TradeTroopStack>();

            /// <summary>
            /// True when neither side offers anything. Gold of zero or less counts as nothing, and
            /// null arrays count as empty.
            /// </summary>
            public bool IsEmpty =>
                HostGold <= 0
                && ClientGold <= 0
                && (HostItems?.Length ?? 0) == 0
                && (ClientItems?.Length ?? 0) == 0
                && (HostTroops?.Length ?? 0) == 0
                && (ClientTroops?.Length ?? 0) == 0;
        }

        /// <summary>
        /// Identifies the dialog this behavior last showed; None means no dialog is marked.
        /// </summary>
        private enum TradeInquiryKind
        {
            None,
            IncomingRequest,
            TradeMenu,
            GoldPrompt,
            AddItemSelection,
            RemoveItemSelection,
            ItemQuantityPrompt,
            AddTroopSelection,
            RemoveTroopSelection,
            TroopQuantityPrompt,
            BtActionMenu
        }
    }
}
