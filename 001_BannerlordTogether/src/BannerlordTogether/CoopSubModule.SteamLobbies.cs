/*
 * Tracks, on the host, the battle presence that the client reports, and sends the host's pause
 * state to clients on a two-second heartbeat with rate-limited diagnostic logging. It also runs
 * the Steam join flow: a paged lobby browser built from lobby results, a name search that restarts
 * a bucketed Steam query, and password and spectator-count confirmations. After joining, a relay
 * connect or a fallback to Direct IP follows. Approval sets keyed by lobby id carry a user's
 * browser-side confirmations across the asynchronous join, so OnSteamLobbyJoined does not ask
 * again. ResetMainMenuSessionState returns all of this shared static and instance state to its
 * starting values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using BannerlordTogether.BattleLink;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using Diagnostics;
using Spectating;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether
{
    public partial class CoopSubModule : MBSubModuleBase
    {
        /// <summary>
        /// Host-only. The change check runs against the stored fields before they are overwritten.
        /// Null strings become "" so the next comparison and later logs are consistent.
        /// </summary>
        internal static void HandleClientBattlePresence(ClientBattlePresencePacket packet) {
            if (!CoopSession.IsHost) {
                return;
            }

            // Only the in-battle flag, battle id or context trigger a log line. A new sequence
            // number or active state alone is stored silently, so a steady stream of identical
            // packets does not flood the log.
            bool flag = _remoteClientBattlePresenceActive != packet.IsInBattle
                        || _remoteClientBattlePresenceBattleId != packet.BattleId
                        || !string.Equals(_remoteClientBattlePresenceContext, packet.BattleContext ?? "", StringComparison.Ordinal);
            _remoteClientBattlePresenceActive = packet.IsInBattle;
            // Refreshed on every packet, changed or not, so this records when the client was last
            // heard from.
            _remoteClientBattlePresenceReceivedUtc = DateTime.UtcNow;
            _remoteClientBattlePresenceActiveState = packet.ActiveState ?? "";
            _remoteClientBattlePresenceContext = packet.BattleContext ?? "";
            _remoteClientBattlePresenceBattleId = packet.BattleId;
            _remoteClientBattlePresenceSequence = packet.SequenceNumber;

            if (flag) {
                DiagnosticLog2.Write($"[HOST] ClientBattlePresence active={packet.IsInBattle} seq={packet.SequenceNumber} "
                              + $"battleId={_remoteClientBattlePresenceBattleId} state={_remoteClientBattlePresenceActiveState} "
                              + $"context={_remoteClientBattlePresenceContext}");
            }
        }

        /// <summary>
        /// Returns early when nothing has ever been recorded: inactive and timestamp still
        /// MinValue. Repeated resets therefore write no duplicate log lines. A stored "not in
        /// battle" packet still has a timestamp, so it is cleared and logged.
        /// </summary>
        internal static void ClearRemoteClientBattlePresence(string reason) {
            if (!_remoteClientBattlePresenceActive && _remoteClientBattlePresenceReceivedUtc == DateTime.MinValue) {
                return;
            }

            _remoteClientBattlePresenceActive = false;
            _remoteClientBattlePresenceReceivedUtc = DateTime.MinValue;
            _remoteClientBattlePresenceActiveState = "";
            _remoteClientBattlePresenceContext = "";
            _remoteClientBattlePresenceBattleId = 0;
            _remoteClientBattlePresenceSequence = 0;
            DiagnosticLog2.Write("[HOST] Cleared client battle presence reason=" + reason);
        }

        /// <summary>
        /// Called repeatedly. It sends only once the deadline set by the last broadcast has passed,
        /// and it forces the send so the same deadline check inside BroadcastPauseState cannot drop
        /// it.
        /// </summary>
        private static void BroadcastPauseStateHeartbeatIfNeeded() {
            if (!CoopSession.IsHost) {
                return;
            }

            if (CoopSession.Server == null) {
                return;
            }

            if (DateTime.UtcNow < _nextPauseStateHeartbeatUtc) {
                return;
            }

            BroadcastPauseState("HostHeartbeat", force: true);
        }

        /// <summary>
        /// Non-forced calls share the heartbeat deadline, so they are dropped within two seconds of
        /// any previous send. For example, after a send at t=0, a non-forced call at t=1.5 does
        /// nothing, while a forced call at t=1.5 sends and pushes the next heartbeat to t=3.5.
        /// </summary>
        private static void BroadcastPauseState(string initiator, bool force) {
            if (!CoopSession.IsHost) {
                return;
            }

            if (CoopSession.Server == null) {
                return;
            }

            if (!force && DateTime.UtcNow < _nextPauseStateHeartbeatUtc) {
                return;
            }

            // A null initiator is sent as "Host", so receivers and the send log always see a name.
            var pkt = new PauseStatePacket {
                IsPaused = CoopSession.IsPaused,
                IsFastForward = CoopSession.IsFastForward,
                AllowClientTimeControl = CoopSession.AllowClientTimeControl,
                Initiator = initiator ?? "Host",
            };

            byte[] payload = PacketSerializer.SerializePauseState(pkt);
            CoopSession.Server.BroadcastRawReliableOrdered(payload);
            // Set after every send, forced or not, so any explicit broadcast also postpones the
            // next heartbeat.
            _nextPauseStateHeartbeatUtc = DateTime.UtcNow.AddSeconds(2.0);

            LogPauseStateSent(pkt, force);
        }

        /// <summary>
        /// Heartbeat-initiated sends are logged only while paused, and at most once per
        /// PauseDiagnosticRepeatInterval. Sends from any other initiator fall through and are
        /// always logged.
        /// </summary>
        private static void LogPauseStateSent(PauseStatePacket pkt, bool force) {
            if (IsPauseHeartbeatInitiator(pkt.Initiator ?? "")) {
                if (!pkt.IsPaused) {
                    return;
                }

                DateTime utcNow = DateTime.UtcNow;
                if (utcNow < _nextPauseStateHeartbeatLogUtc) {
                    return;
                }

                _nextPauseStateHeartbeatLogUtc = utcNow.Add(PauseDiagnosticRepeatInterval);
            }

            DiagnosticLog2.Write("[BT TIME] PauseStateSend initiator=" + NormalizeDiagnosticValue(pkt.Initiator) + " "
                          + $"paused={pkt.IsPaused} fast={pkt.IsFastForward} allowClientTime={pkt.AllowClientTimeControl} "
                          + $"force={force} activeReasons={_pauseCoordinator.ActiveReasonList()} {BuildPauseDiagnosticContext()}");
        }

        /// <summary>
        /// Uses its own throttle timestamp, separate from the send log. A heartbeat is throttled
        /// only when it changed neither the pause state nor the client time-control permission. A
        /// heartbeat that changed either one is always logged.
        /// </summary>
        private static void LogPauseStateApplied(PauseStatePacket pkt, bool stateChanged, bool timeControlPermissionChanged) {
            if (IsPauseHeartbeatInitiator(pkt.Initiator ?? "")
                && !stateChanged
                && !timeControlPermissionChanged) {
                if (!pkt.IsPaused) {
                    return;
                }

                DateTime utcNow = DateTime.UtcNow;
                if (utcNow < _nextPauseStateApplyHeartbeatLogUtc) {
                    return;
                }

                _nextPauseStateApplyHeartbeatLogUtc = utcNow.Add(PauseDiagnosticRepeatInterval);
            }

            DiagnosticLog2.Write("[BT TIME] PauseStateApply initiator=" + NormalizeDiagnosticValue(pkt.Initiator) + " "
                          + $"paused={pkt.IsPaused} fast={pkt.IsFastForward} allowClientTime={pkt.AllowClientTimeControl} "
                          + $"stateChanged={stateChanged} permissionChanged={timeControlPermissionChanged} {BuildPauseDiagnosticContext()}");
        }

        /// <summary>
        /// The battle link server, save transfer and spectator routing are stopped before
        /// CoopSession.Reset. Then every browser, pause, background-tick and presence field is
        /// returned to its starting value. Deadlines set to DateTime.MinValue make the next time
        /// check pass on its first evaluation.
        /// </summary>
        private void ResetMainMenuSessionState(string reason = "ResetMainMenuSessionState") {
            BattleLinkServerManager.Instance.DisableAndStop(reason);
            SaveTransferCoordinator.ResetTransferState();
            SpectatorPacketRouter.Reset();
            CoopSession.Reset(true);
            _pendingFreshSandboxHostStart = null;
            _pendingHostSaveLoadScreen = null;
            _pendingHostSaveLoadCancelElapsed = 0f;
            // Emptying both approval sets keeps a confirmation from an earlier session from
            // skipping a prompt in the next one.
            _steamPasswordApprovedLobbies.Clear();
            _steamSpectatorWarningApprovedLobbies.Clear();
            _steamLobbyBrowserAllResults = Array.Empty<SteamLobby>();
            _steamLobbyBrowserResults = Array.Empty<SteamLobby>();
            _steamLobbyBrowserSearchQuery = "";
            _steamLobbyBrowserPageIndex = 0;
            _steamLobbyBrowserSearchInProgress = false;
            _steamLobbyBrowserSearchBucketsComplete = 0;
            _steamLobbyBrowserSearchBucketCount = 0;
            _windowTitleSet = false;
            _backgroundTickWasActive = false;
            _mergedBattleAutoPauseActive = false;
            _townWalkaroundAutoPauseActive = false;
            _bothPlayersBattleAutoPauseActive = false;
            _pauseCoordinator.Reset();
            // Logs only if presence had been recorded, per the early return in that method.
            ClearRemoteClientBattlePresence("session-reset");
            _lastClientBattlePresenceSentIsInBattle = false;
            _lastClientBattlePresenceSentBattleId = 0;
            _clientBattlePresenceHasSent = false;
            _clientBattlePresenceSequence = 0;
            _nextClientBattlePresenceSendUtc = DateTime.MinValue;
            _clientBattlePresenceInactiveSendsRemaining = 0;
            _lastBackgroundTickReason = "";
            _nextBackgroundTickLogUtc = DateTime.MinValue;
            _backgroundTickReflectionMissingLogged = false;
            _backgroundTickSuppressedForLoadingLogged = false;
            _backgroundTickSuppressedForNoMapLogged = false;
            _backgroundTickDisabledDueToException = false;
            _backgroundTickPermanentlyDisabled = false;
            _backgroundTickConsecutiveFailureCount = 0;
            _backgroundTickRetryAfterUtc = DateTime.MinValue;
            _backgroundTickLastLateAITickCount = -1;
            _nextBackgroundHostStatusUtc = DateTime.MinValue;
            // MinValue lets the first heartbeat of a new host session go out on its first check
            // rather than after a two-second wait.
            _nextPauseStateHeartbeatUtc = DateTime.MinValue;
            _lastPauseReasonDiagnosticSignature = "";
            _nextPauseReasonDiagnosticRepeatUtc = DateTime.MinValue;
            _nextPauseStateHeartbeatLogUtc = DateTime.MinValue;
            _nextPauseStateApplyHeartbeatLogUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Only displays a message. On failure nothing is torn down here, and the message tells the
        /// user that Direct IP hosting remains available.
        /// </summary>
        private void OnSteamLobbyCreated(bool success) {
            if (success) {
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Steam relay lobby ready.",
                    Colors.Green
                ));
            } else {
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Steam lobby creation failed; Direct IP hosting is still active.",
                    Colors.Yellow
                ));
            }
        }

        /// <summary>
        /// Final results of a query. The search flag is read before it is cleared, so the open
        /// inquiry is hidden and replaced only when it was the "searching" view. resetPage is
        /// false, so the user keeps their page, and ShowSteamLobbyBrowserPage clamps it if the list
        /// shrank.
        /// </summary>
        private void OnSteamLobbiesFound(SteamLobby[] lobbies) {
            bool wasSearchingCurrentQuery = _steamLobbyBrowserSearchInProgress;
            _steamLobbyBrowserSearchInProgress = false;
            _steamLobbyBrowserSearchBucketsComplete = 0;
            _steamLobbyBrowserSearchBucketCount = 0;
            SetSteamLobbyBrowserLobbies(lobbies, false);
            ShowSteamLobbyBrowserPage(replaceActiveInquiry: wasSearchingCurrentQuery);
        }

        /// <summary>
        /// Ignored once the search flag is false, either after the cancel callback or after final
        /// results have arrived. Partial results then cannot redraw a browser the user has closed.
        /// </summary>
        private void OnSteamLobbyBucketQueryProgress(SteamLobby[] lobbies, int completedBuckets, int totalBuckets) {
            if (!_steamLobbyBrowserSearchInProgress) {
                return;
            }

            // Negative counts from the query are clamped to zero before they are displayed as
            // progress.
            _steamLobbyBrowserSearchBucketsComplete = Math.Max(0, completedBuckets);
            _steamLobbyBrowserSearchBucketCount = Math.Max(0, totalBuckets);
            SetSteamLobbyBrowserLobbies(lobbies, false);
            // With zero completed buckets the page is shown without hiding the current inquiry.
            // From the first completed bucket on, each progress update replaces the open list.
            ShowSteamLobbyBrowserPage(replaceActiveInquiry: completedBuckets > 0);
        }

        /// <summary>
        /// Any requested role other than Spectator is filtered as GameplayClient. Sorting puts
        /// lobbies with a server first (true sorts first under descending order), then those
        /// without a password, then names compared case-insensitively, with the lobby id as a final
        /// tiebreak so equal rows keep a fixed order between refreshes.
        /// </summary>
        private void SetSteamLobbyBrowserLobbies(SteamLobby[] lobbies, bool resetPage) {
            CoopSessionRole requestedRole = CoopSession.RequestedSessionRole == CoopSessionRole.Spectator
                ? CoopSessionRole.Spectator
                : CoopSessionRole.GameplayClient;
            // A null array is treated as no lobbies.
            _steamLobbyBrowserAllResults = (lobbies ?? new SteamLobby[0])
                                           .Where(lobby => SessionListFormatter.IsVisibleToRole(lobby, requestedRole))
                                           .OrderByDescending(lobby => lobby.HasServer)
                                           .ThenBy(lobby => lobby.HasPassword)
                                           .ThenBy(lobby => lobby.LobbyName, StringComparer.OrdinalIgnoreCase)
                                           .ThenBy(lobby => lobby.LobbyId)
                                           .ToArray();
            ApplySteamLobbyBrowserSearch(resetPage);
        }

        /// <summary>
        /// Filters the full sorted list by the current name query. The page index moves back to the
        /// first page only when the caller asks, so refreshes during a search keep the user's page.
        /// </summary>
        private void ApplySteamLobbyBrowserSearch(bool resetPage) {
            _steamLobbyBrowserResults = _steamLobbyBrowserAllResults
                                        .Where(lobby => SessionListFormatter.MatchesNameFilter(lobby, _steamLobbyBrowserSearchQuery))
                                        .ToArray();

            if (resetPage) {
                _steamLobbyBrowserPageIndex = 0;
            }
        }

        /// <summary>
        /// Builds the whole inquiry each time from the two result arrays and the page index. The
        /// page index is clamped here, so callers may step it freely.
        /// </summary>
        private void ShowSteamLobbyBrowserPage(bool replaceActiveInquiry = false) {
            var elements = new List<InquiryElement>();
            int totalLobbies = _steamLobbyBrowserResults.Length;
            int loadedLobbies = _steamLobbyBrowserAllResults.Length;
            bool hasSearch = !string.IsNullOrWhiteSpace(_steamLobbyBrowserSearchQuery);
            // The progress row and the locked search row appear only for a name search. A plain
            // browse with the in-progress flag set shows neither.
            bool searchInProgress = hasSearch && _steamLobbyBrowserSearchInProgress;
            // Ceiling division with a minimum of one page. If the page size were 10, 25 matches
            // would give (25 + 9) / 10 = 3 pages, and 0 matches would give 1 page. The clamp then
            // keeps a stale index, such as 4 after results shrink, inside 0..pageCount-1.
            int pageCount = Math.Max(1, (totalLobbies + SteamLobbyBrowserPageSize - 1) / SteamLobbyBrowserPageSize);
            _steamLobbyBrowserPageIndex = Math.Max(0, Math.Min(_steamLobbyBrowserPageIndex, pageCount - 1));
            CoopSessionRole requestedRole = CoopSession.RequestedSessionRole == CoopSessionRole.Spectator
                ? CoopSessionRole.Spectator
                : CoopSessionRole.GameplayClient;
            int startIndex = _steamLobbyBrowserPageIndex * SteamLobbyBrowserPageSize;
            // For an empty list, startIndex and endIndex are both 0. The description branches only
            // use the "x-y of n" text when totalLobbies is above zero.
            int endIndex = Math.Min(startIndex + SteamLobbyBrowserPageSize, totalLobbies);

            // The search row is disabled while a bucket search runs, so a second query cannot
            // start over the first.
            elements.Add(new InquiryElement(
                "search-lobbies",
                hasSearch ? "Search: " + TrimSteamLobbySearchQueryForDisplay(_steamLobbyBrowserSearchQuery) : "Search by lobby name...",
                null,
                !searchInProgress,
                searchInProgress
                    ? "Wait for the current Steam bucket search to finish, or cancel it."
                    : hasSearch
                        ? "Edit or clear the current lobby name search."
                        : "Search Steam lobby buckets by lobby name."
            ));
            if (searchInProgress) {
                // The completed count is capped at the total, so the row never shows more buckets
                // done than exist. Before any total is known it shows 0/64.
                string progressText = _steamLobbyBrowserSearchBucketCount > 0
                    ? $"{Math.Min(_steamLobbyBrowserSearchBucketsComplete, _steamLobbyBrowserSearchBucketCount)}/{_steamLobbyBrowserSearchBucketCount}"
                    : "0/64";
                elements.Add(new InquiryElement(
                    "steam-lobby-searching",
                    "Searching Steam... " + progressText,
                    null,
                    false,
                    "Loading Steam lobby buckets one at a time."
                ));
            }
            // The column header is added only when at least one lobby row follows.
            if (totalLobbies > 0) {
                elements.Add(new InquiryElement(
                    "steam-lobby-browser-header",
                    SessionListFormatter.GetListHeader(),
                    null,
                    false,
                    ""
                ));
            }
            // The SteamLobby object itself is the row identifier, so the selection callback tells
            // lobby rows from the string-keyed control rows by type.
            foreach (SteamLobby lobby in _steamLobbyBrowserResults
                                              .Skip(startIndex)
                                              .Take(SteamLobbyBrowserPageSize)) {
                // Lobbies that IsListed rejects still appear, but as disabled rows with an
                // explanation, rather than vanishing from the list.
                bool hasCapacity = SessionListFormatter.IsListed(lobby);
                string label = hasCapacity
                    ? SessionListFormatter.FormatSessionRow(lobby)
                    : SessionListFormatter.FormatUnavailableRow(lobby);
                string hint = hasCapacity
                    ? SessionListFormatter.FormatSessionDetails(lobby, requestedRole)
                    : "This lobby did not publish a usable route.";
                elements.Add(new InquiryElement(lobby, label, null, hasCapacity, hint));
            }
            // Paging rows appear only with more than one page. Each is disabled at its own end of
            // the range.
            if (pageCount > 1) {
                elements.Add(new InquiryElement(
                    "prev-page",
                    "Previous page",
                    null,
                    _steamLobbyBrowserPageIndex > 0,
                    "Show the previous lobby page."
                ));
                elements.Add(new InquiryElement(
                    "next-page",
                    "Next page",
                    null,
                    _steamLobbyBrowserPageIndex < pageCount - 1,
                    "Show the next lobby page."
                ));
            }
            // Always added, so a user with an empty or failed lobby list can still connect.
            elements.Add(new InquiryElement("direct-ip", "Direct IP...", null));

            string roleLabel = requestedRole == CoopSessionRole.Spectator
                ? "Play as a Soldier"
                : "Player Mode";
            string description;
            if (searchInProgress) {
                string progressText = _steamLobbyBrowserSearchBucketCount > 0
                    ? $"{Math.Min(_steamLobbyBrowserSearchBucketsComplete, _steamLobbyBrowserSearchBucketCount)}/{_steamLobbyBrowserSearchBucketCount}"
                    : "0/64";
                description = totalLobbies == 0
                    ? "Searching Steam lobby buckets for \"" + _steamLobbyBrowserSearchQuery + "\" in " + roleLabel + ". Progress " + progressText + "."
                    : $"Searching Steam lobby buckets for \"{_steamLobbyBrowserSearchQuery}\" in {roleLabel}. Progress {progressText}; showing {startIndex + 1}-{endIndex} of {totalLobbies} matches so far.";
            }
            else if (hasSearch) {
                description = totalLobbies == 0
                    ? "No loaded Steam lobbies for " + roleLabel + " match \"" + _steamLobbyBrowserSearchQuery + "\"."
                    : $"Showing {startIndex + 1}-{endIndex} of {totalLobbies} matching Steam lobbies for {roleLabel}. Loaded {loadedLobbies}.";
            }
            else {
                description = totalLobbies == 0
                    ? "No Steam lobbies with open slots for " + roleLabel + ". You can still connect by Direct IP."
                    : $"Showing {startIndex + 1}-{endIndex} of {totalLobbies} Steam lobbies for {roleLabel}.";
            }

            // Single selection: at least one and at most one row must be chosen before Select.
            var data = new MultiSelectionInquiryData(
                "Join Co-op",
                description,
                elements,
                true,
                1,
                1,
                "Select",
                "Cancel",
                selected => {
                    // String identifiers are control rows and SteamLobby identifiers start a join.
                    // Any other identifier, or an unknown string, is ignored.
                    if (selected == null || selected.Count == 0) {
                        return;
                    }
                    object selectedId = selected[0].Identifier;
                    if (selectedId is string textId) {
                        if (textId == "search-lobbies") {
                            ShowSteamLobbySearchPrompt();
                            return;
                        }
                        if (textId == "direct-ip") {
                        // The role is re-read at selection time rather than taken from the
                        // captured requestedRole, so it matches the session's current request.
                        CoopSessionRole requestedRoleForDirectIp = CoopSession.RequestedSessionRole == CoopSessionRole.Spectator
                            ? CoopSessionRole.Spectator
                            : CoopSessionRole.GameplayClient;
                        ShowIpPrompt(
                            requestedRoleForDirectIp == CoopSessionRole.Spectator ? "Join as Spectator" : null,
                            requestedRoleForDirectIp == CoopSessionRole.Spectator ? "Enter host IP address." : null,
                            requestedRoleForDirectIp);
                            return;
                        }
                        // The index may step past either end here; the redraw's clamp corrects it.
                        if (textId == "prev-page") {
                            _steamLobbyBrowserPageIndex--;
                            ShowSteamLobbyBrowserPage();
                            return;
                        }
                        if (textId == "next-page") {
                            _steamLobbyBrowserPageIndex++;
                            ShowSteamLobbyBrowserPage();
                            return;
                        }
                        return;
                    }
                    if (selectedId is SteamLobby lobby) {
                        // Mock lobbies open no connection; the browser is simply shown again.
                        if (IsMockSteamLobby(lobby)) {
                            InformationManager.DisplayMessage(new InformationMessage(
                                "[BT DEBUG] Mock Steam lobby selected; no network connection started.",
                                Colors.Yellow
                            ));
                            ShowSteamLobbyBrowserPage();
                            return;
                        }

                        // Password lobbies go to the prompt before any Steam join. The prompt's
                        // confirm path adds the password and spectator approvals.
                        if (lobby.HasPassword) {
                            ShowSteamLobbyPasswordPrompt(lobby, false);
                            return;
                        }

                        // The lobby id is marked approved before joining, so OnSteamLobbyJoined
                        // connects without showing the spectator-count confirmation again.
                        ConfirmHighSpectatorCountIfNeeded(lobby.SpectatorCount, () => {
                            _steamSpectatorWarningApprovedLobbies.Add(lobby.LobbyId);
                            SteamLobbyManager.JoinLobby(lobby.LobbyId, false);
                        });
                    }
                },
                _ => {
                    if (!_steamLobbyBrowserSearchInProgress) {
                        return;
                    }

                    _steamLobbyBrowserSearchInProgress = false;
                    _steamLobbyBrowserSearchBucketsComplete = 0;
                    _steamLobbyBrowserSearchBucketCount = 0;
                    SteamLobbyManager.CancelQuery();
                }
            );

            // Hiding first makes the new list replace the open one instead of opening a second
            // inquiry.
            if (replaceActiveInquiry) {
                InformationManager.HideInquiry();
            }
            MBInformationManager.ShowMultiSelectionInquiry(data);
        }

        /// <summary>
        /// A blank query filters the already loaded lobbies locally, with no network call. A
        /// non-blank query empties the lists and starts a fresh bucket query, whose progress and
        /// final callbacks refill them. Cancel redraws the browser unchanged.
        /// </summary>
        private void ShowSteamLobbySearchPrompt() {
            InformationManager.ShowTextInquiry(new TextInquiryData(
                "Search Steam Lobbies",
                "Enter part of a lobby name. Leave blank to show all loaded lobbies.",
                true,
                true,
                "Search",
                "Cancel",
                query => {
                    // Trimmed, so a query of only spaces takes the blank, local-filter branch.
                    _steamLobbyBrowserSearchQuery = (query ?? "").Trim();

                    if (string.IsNullOrWhiteSpace(_steamLobbyBrowserSearchQuery)) {
                        _steamLobbyBrowserSearchInProgress = false;
                        _steamLobbyBrowserSearchBucketsComplete = 0;
                        _steamLobbyBrowserSearchBucketCount = 0;
                        ApplySteamLobbyBrowserSearch(resetPage: true);
                        ShowSteamLobbyBrowserPage();
                        return;
                    }

                    // The old results are dropped before the query so the progress callbacks build
                    // the list from scratch for this query.
                    _steamLobbyBrowserAllResults = Array.Empty<SteamLobby>();
                    _steamLobbyBrowserResults = Array.Empty<SteamLobby>();
                    _steamLobbyBrowserPageIndex = 0;
                    _steamLobbyBrowserSearchInProgress = true;
                    _steamLobbyBrowserSearchBucketsComplete = 0;
                    // This total is shown until the first progress callback reports the real
                    // count.
                    _steamLobbyBrowserSearchBucketCount = 64;
                    ShowSteamLobbyBrowserPage();

                    InformationManager.DisplayMessage(new InformationMessage(
                        "[BT] Searching Steam lobby buckets by name...",
                        Colors.Cyan
                    ));
                    SteamLobbyManager.QueryLobbyBuckets(true);
                },
                () => ShowSteamLobbyBrowserPage(),
                false,
                null,
                "",
                _steamLobbyBrowserSearchQuery ?? ""
            ));
        }

        /// <summary>
        /// Queries longer than 24 characters become the first 21 characters plus "...", so the
        /// displayed text is at most 24 characters. A 30-character query shows as 21 + 3 = 24.
        /// </summary>
        private static string TrimSteamLobbySearchQueryForDisplay(string query) {
            query = query ?? "";
            return query.Length > 24
                ? query.Substring(0, 21) + "..."
                : query;
        }

        /// <summary>
        /// Debug-only hotkey that opens the mock browser. It works only on the initial main-menu
        /// state with no active session or campaign, while Ctrl and Shift are held and L is pressed
        /// this frame.
        /// </summary>
        private void HandleMockSteamLobbyBrowserHotkey() {
            if (!CoopSession.EnableDebugHotkeys) {
                return;
            }

            if (CoopSession.IsActive || Campaign.Current != null) {
                return;
            }

            if (!(GameStateManager.Current?.ActiveState is InitialState)) {
                return;
            }

            if (!IsAnyControlDown() || !IsAnyShiftDown()) {
                return;
            }

            if (!Input.IsKeyPressed(InputKey.L)) {
                return;
            }

            ShowMockSteamLobbyBrowser();
        }

        private static bool IsMockSteamLobby(SteamLobby lobby) {
            return MockSteamLobbies.IsMock(lobby);
        }

        /// <summary>
        /// Mocks go through the same path as real results, so sorting, filtering and paging behave
        /// as they do for live lobbies.
        /// </summary>
        private void ShowMockSteamLobbyBrowser() {
            OnSteamLobbiesFound(MockSteamLobbies.CreateMocks(MockSteamLobbyCount));
            InformationManager.DisplayMessage(new InformationMessage(
                $"[BT DEBUG] Loaded {MockSteamLobbyCount} mock Steam lobbies.",
                Colors.Cyan
            ));
            DiagnosticLog2.LogInfo($"[STEAM MOCK] Injected mock lobby browser results count={MockSteamLobbyCount}");
        }

        private static bool IsAnyControlDown() {
            return Input.IsKeyDown(InputKey.LeftControl)
                   || Input.IsKeyDown(InputKey.RightControl);
        }

        private static bool IsAnyShiftDown() {
            return Input.IsKeyDown(InputKey.LeftShift)
                   || Input.IsKeyDown(InputKey.RightShift);
        }


        /// <summary>
        /// alreadyJoined selects between two callers: before the Steam join, from the browser, and
        /// after it, from OnSteamLobbyJoined. It changes the button label and what happens on
        /// cancel or a wrong password. The validator runs as text is entered, so Join stays
        /// unavailable until the password verifies.
        /// </summary>
        private void ShowSteamLobbyPasswordPrompt(SteamLobby lobby, bool alreadyJoined) {
            InformationManager.ShowTextInquiry(new TextInquiryData(
                "Lobby Password",
                "Enter password for " + lobby.LobbyName + ".",
                true,
                true,
                alreadyJoined ? "Connect" : "Join",
                "Cancel",
                password => ContinueSteamLobbyJoinWithPassword(lobby, password, alreadyJoined),
                () => CancelSteamLobbyPasswordPrompt(alreadyJoined),
                false,
                password => ValidateSteamLobbyPassword(lobby, password),
                "",
                ""
            ));
        }

        /// <summary>
        /// Returns the pair the text inquiry validator expects: whether the input is accepted, and
        /// the message shown when it is not.
        /// </summary>
        private static Tuple<bool, string> ValidateSteamLobbyPassword(SteamLobby lobby, string password) {
            if (string.IsNullOrEmpty(password)) {
                return Tuple.Create(false, "Password required");
            }

            if (!SteamLobbyManager.VerifyPassword(lobby, password)) {
                return Tuple.Create(false, "Incorrect password");
            }

            return Tuple.Create(true, "");
        }

        private void ContinueSteamLobbyJoinWithPassword(SteamLobby lobby, string password, bool alreadyJoined) {
            // The password is verified again on confirm, independently of the validator. After a
            // failed attempt, an already-joined user leaves the lobby instead of staying in it
            // unconnected.
            if (!SteamLobbyManager.VerifyPassword(lobby, password)) {
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Incorrect lobby password.",
                    Colors.Yellow
                ));

                if (alreadyJoined) {
                    SteamLobbyManager.LeaveLobbies();
                }

                return;
            }

            if (alreadyJoined) {
                ConfirmHighSpectatorCountIfNeeded(lobby.SpectatorCount, () => ConnectToSteamLobby(lobby));
            } else {
                // Recorded before the join so OnSteamLobbyJoined skips its own password prompt for
                // this lobby.
                _steamPasswordApprovedLobbies.Add(lobby.LobbyId);
                ConfirmHighSpectatorCountIfNeeded(
                    lobby.SpectatorCount,
                    () => {
                        _steamSpectatorWarningApprovedLobbies.Add(lobby.LobbyId);
                        SteamLobbyManager.JoinLobby(lobby.LobbyId, false);
                    }
                );
            }
        }

        /// <summary>
        /// Leaves only if the Steam lobby was already joined. Cancelling before the join needs no
        /// cleanup.
        /// </summary>
        private static void CancelSteamLobbyPasswordPrompt(bool alreadyJoined) {
            if (alreadyJoined) {
                SteamLobbyManager.LeaveLobbies();
            }
        }

        /// <summary>
        /// Steps run in a fixed order: a route check, invite role selection, the spectator name,
        /// the password, the spectator-count confirmation, then the connect. Each prompt either
        /// re-enters this method or completes the remaining steps through its callbacks.
        /// </summary>
        private void OnSteamLobbyJoined(SteamLobby lobby) {
            // A joined lobby without an id, a server or a host Steam id has no relay route. The
            // client leaves it and falls back to Direct IP as a gameplay client.
            if (lobby.LobbyId == 0 || !lobby.HasServer || lobby.HostSteamId == 0) {
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Steam lobby joined, but no Steam relay route was available. Use Direct IP instead.",
                    Colors.Yellow
                ));
                SteamLobbyManager.LeaveLobbies();
                ShowIpPrompt(null, null, CoopSessionRole.GameplayClient);
                return;
            }

            // When the manager reports auto role, the lobby's free slots decide the role. A full
            // lobby stops the flow, and TryApplySteamInviteRole has already left it.
            if (SteamLobbyManager.JoinAutoRole() && !TryApplySteamInviteRole(lobby)) {
                return;
            }

            if (CoopSession.RequestedSessionRole == CoopSessionRole.Spectator
                && string.IsNullOrWhiteSpace(CoopSession.RequestedSpectatorDisplayName)) {
                // Confirming the name re-runs this whole method, so the password and spectator
                // checks still apply afterwards.
                ShowSpectatorNamePrompt(
                    () => OnSteamLobbyJoined(lobby),
                    () => CancelSteamLobbyAfterJoinedPrompt(lobby.LobbyId));
                return;
            }

            // Lobbies already approved in the browser's password path skip this. Otherwise the
            // prompt runs in already-joined mode, and cancelling it leaves the lobby.
            if (lobby.HasPassword && !_steamPasswordApprovedLobbies.Contains(lobby.LobbyId)) {
                ShowSteamLobbyPasswordPrompt(lobby, true);
                return;
            }

            // Browser-side approval means the user already confirmed the spectator count, so the
            // connect happens directly.
            if (_steamSpectatorWarningApprovedLobbies.Contains(lobby.LobbyId)) {
                ConnectToSteamLobby(lobby);
            }
            else {
                ConfirmHighSpectatorCountIfNeeded(lobby.SpectatorCount, () => ConnectToSteamLobby(lobby));
            }
        }

        private static bool TryApplySteamInviteRole(SteamLobby lobby) {
            CoopSessionRole role = SessionListFormatter.GetSessionRole(lobby);
            // Unknown is the sign that neither a player slot nor a spectator slot is free.
            if (role == CoopSessionRole.Unknown) {
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Steam invite lobby is full for both player and spectator mode.",
                    Colors.Yellow
                ));
                SteamLobbyManager.LeaveLobbies();
                DiagnosticLog2.LogInfo($"[CLIENT STEAM] Invite lobby full lobby={lobby.LobbyId} "
                                         + $"players={lobby.PlayerCount}/{lobby.PlayerCapacity} "
                                         + $"spectators={lobby.SpectatorCount}/{lobby.SpectatorCapacity}");
                return false;
            }

            // Every role other than Spectator turns on shared save mode, so joining as a player
            // through an invite enables it.
            CoopSession.RequestedSessionRole = role;
            CoopSession.SharedSaveMode = role != CoopSessionRole.Spectator;
            DiagnosticLog2.LogInfo($"[CLIENT STEAM] Invite role selected lobby={lobby.LobbyId} role={role} "
                                     + $"players={lobby.PlayerCount}/{lobby.PlayerCapacity} "
                                     + $"spectators={lobby.SpectatorCount}/{lobby.SpectatorCapacity}");
            InformationManager.DisplayMessage(new InformationMessage(
                role == CoopSessionRole.Spectator
                    ? "[BT] Steam invite lobby player slot is full. Joining as spectator..."
                    : "[BT] Steam invite lobby has a player slot open. Joining as player...",
                Colors.Green
            ));
            return true;
        }

        /// <summary>
        /// Both approvals are removed first, so they count for one connection only; joining the
        /// same lobby again asks again. The host and lobby ids are stored before the route check,
        /// so they stay set even when the fallback path runs.
        /// </summary>
        private void ConnectToSteamLobby(SteamLobby lobby) {
            _steamPasswordApprovedLobbies.Remove(lobby.LobbyId);
            _steamSpectatorWarningApprovedLobbies.Remove(lobby.LobbyId);

            CoopSession.HostSteamId = lobby.HostSteamId;
            CoopSession.SteamLobbyId = lobby.LobbyId;

            // Checked again because the already-joined password path reaches this method without
            // going through OnSteamLobbyJoined's route check.
            if (!lobby.HasServer || lobby.HostSteamId == 0) {
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Steam lobby has no relay route. Use Direct IP instead.",
                    Colors.Yellow
                ));
                SteamLobbyManager.LeaveLobbies();
                ShowIpPrompt(null, null, CoopSessionRole.GameplayClient);
                return;
            }

            InformationManager.DisplayMessage(new InformationMessage(
                "[BT] Steam lobby selected. Connecting by Steam relay...",
                Colors.Green
            ));
            BeginSteamRelayConnect(lobby);
            DiagnosticLog2.LogInfo($"[CLIENT STEAM] Joined lobby={lobby.LobbyId} hostSteamId={lobby.HostSteamId} "
                                     + $"transport=SteamRelay role={CoopSession.RequestedSessionRole}");
        }

        /// <summary>
        /// Undoes the approvals for this lobby and leaves it, so a later attempt starts the
        /// confirmations again.
        /// </summary>
        private void CancelSteamLobbyAfterJoinedPrompt(ulong lobbyId) {
            _steamPasswordApprovedLobbies.Remove(lobbyId);
            _steamSpectatorWarningApprovedLobbies.Remove(lobbyId);
            SteamLobbyManager.LeaveLobbies();
            InformationManager.DisplayMessage(new InformationMessage(
                "[BT] Spectator join canceled.",
                Colors.Yellow
            ));
        }
    }
}
