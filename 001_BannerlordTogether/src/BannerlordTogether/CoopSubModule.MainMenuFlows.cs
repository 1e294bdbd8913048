/*
 * Drives the co-op main-menu flows. For the host, chained inquiry dialogs cover the transport
 * choice (Steam invite, public Steam lobby with an optional password, or Direct IP) and then the
 * campaign source; for joiners they cover the role, the spectator name, and either a Steam lobby
 * search or a Direct IP prompt. Hosting an existing save starts the network session and then opens
 * the save picker, which is watched each frame so an orphaned host session can be reset if the
 * picker is dismissed. Hosting a fresh Sandbox campaign is parked in _pendingFreshSandboxHostStart
 * until character creation is reported finished and the first save completes, and only then does
 * the network session start. OnApplicationTick is the per-frame driver that advances these pending
 * steps, in a fixed order, next to networking, battle, spectator, test-harness and pause upkeep.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.Library;
using BannerlordTogether;
using BannerlordTogether.BattleLink;
using BannerlordTogether.SpNativeBattle;
using BannerlordTogether.UI;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using BannerlordTogether.Patches;
using BannerlordTogether.Testing;
using BannerlordTogether.Diagnostics;
using Diagnostics;
using Authority;
using Spectating;
using TestCommands;
using SandBox.View;
using SandBox;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ScreenSystem;
using TaleWorlds.Localization;
using System.Diagnostics;
using Module = TaleWorlds.MountAndBlade.Module;

namespace BannerlordTogether
{
    public partial class CoopSubModule : MBSubModuleBase
    {
        /// <summary>
        /// Replaces a built-in main-menu entry with one that keeps its id and order index but whose
        /// visibility callback always reports hidden, so the player never sees or triggers it. The
        /// action and disabled callbacks below exist to fill the constructor's callback slots.
        /// </summary>
        private static void HideVanillaMainMenuOption(string id, TextObject name, int orderIndex)
        {
            Module.CurrentModule.OverrideInitialStateOption(
                id,
                new InitialStateOption(
                    id,
                    name,
                    orderIndex,
                    NoOpHiddenVanillaMainMenuAction,
                    IsHiddenVanillaMainMenuOptionDisabled,
                    null,
                    IsVanillaMainMenuOptionHidden));
        }

        private static void NoOpHiddenVanillaMainMenuAction()
        {
        }

        private static (bool, TextObject) IsHiddenVanillaMainMenuOptionDisabled()
        {
            // Never reports the hidden entry as disabled, so the empty text is the reason paired
            // with that not-disabled result.
            return (false, new TextObject("", null));
        }

        private static bool IsVanillaMainMenuOptionHidden()
        {
            return true;
        }

        private static void OpenCreditsScreen()
        {
            // Pushes the credits screen instead of replacing the current one, so the main menu
            // stays beneath it.
            ScreenManager.PushScreen(new MainMenuCreditsScreen());
        }

        private static (bool, TextObject) IsCoopMenuDisabled()
        {
            // The co-op entry is greyed out, with the localized reason, only while the module
            // reports that just core content is enabled; in every other case it is enabled with an
            // empty reason.
            if (Module.CurrentModule.IsOnlyCoreContentEnabled)
            {
                return (true, new TextObject("{=V8BXjyYq}Disabled during installation.", null));
            }

            return (false, new TextObject("", null));
        }

        private static void OpenDiscordInvite()
        {
            try
            {
                // UseShellExecute hands the invite link to the operating system's default handler
                // instead of trying to run it as an executable file.
                Process.Start(new ProcessStartInfo
                {
                    FileName = DiscordInviteUrl,
                    UseShellExecute = true
                });
                DiagnosticLog2.Write("[MAIN MENU] Opened Discord invite url=https://invite.example/coop");
            }
            catch (Exception ex)
            {
                // Any exception from launching is logged with its type and message, and the link
                // is shown in red so the player can open it by hand.
                DiagnosticLog2.Write("[MAIN MENU] OpenDiscordInviteFailed error=" + ex.GetType().Name + ": " + ex.Message);
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Could not open Discord invite: https://invite.example/coop",
                    Colors.Red));
            }
        }

        /// <summary>
        /// First hosting step. Both Steam entries are built with their enabled flag set to
        /// _steamInitialized, so without Steam only Direct IP can be picked. The Steam entries use
        /// string ids while Direct IP uses a CoopHostMode value as its id, which is why the
        /// callback tests the identifier for both types.
        /// </summary>
        private void StartHostMenuFlow()
        {
            var options = new List<InquiryElement>
            {
                new InquiryElement("steam-invite", "Steam Invite", null, _steamInitialized, ""),
                new InquiryElement("steam-public", "Steam Lobby", null, _steamInitialized, ""),
                new InquiryElement(CoopHostMode.DirectIp, "Direct IP - port 47770", null)
            };

            MBInformationManager.ShowMultiSelectionInquiry(
                new MultiSelectionInquiryData(
                    "Host Co-op",
                    "Choose how other players can find this session.",
                    options,
                    true,
                    1,
                    1,
                    "Host",
                    "Cancel",
                    selected =>
                    {
                        // Only the Direct IP entry carries a CoopHostMode identifier. For the
                        // string-id entries, or an empty selection, hostMode falls to the enum
                        // default, and it is used only if neither string branch returns.
                        var hostMode = selected != null && selected.Count > 0 && selected[0].Identifier is CoopHostMode identifierHostMode
                            ? identifierHostMode
                            : default(CoopHostMode);

                        // Both Steam choices host in CoopHostMode.Both, so Direct IP stays
                        // available beside the Steam relay. The two differ only in lobby
                        // visibility and in whether a password is asked for.
                        if (selected != null && selected.Count > 0 && selected[0].Identifier is string modeId)
                        {
                            if (modeId == "steam-public")
                            {
                                ShowPublicSteamLobbyPasswordPrompt();
                                return;
                            }

                            if (modeId == "steam-invite")
                            {
                                ShowHostCampaignSourcePrompt(CoopHostMode.Both, NetworkDefaults.FriendsOnly, "");
                                return;
                            }
                        }

                        // Reached for the Direct IP entry, whose CoopHostMode.DirectIp makes
                        // BeginHostNetworkSession skip every Steam step.
                        ShowHostCampaignSourcePrompt(hostMode, NetworkDefaults.FriendsOnly, "");
                    },
                    null,
                    "",
                    false),
                false,
                false);
        }

        /// <summary>
        /// Asks for an optional password before a public Steam lobby. Accepting continues to the
        /// campaign-source prompt with Public visibility and the password, with null turned into
        /// empty. Cancelling reopens the transport menu instead of leaving the flow.
        /// </summary>
        private void ShowPublicSteamLobbyPasswordPrompt()
        {
            InformationManager.ShowTextInquiry(
                new TextInquiryData(
                    "Public Steam Lobby",
                    "Enter a lobby password, or leave blank for no password.",
                    true,
                    true,
                    "Host",
                    "Cancel",
                    password =>
                    {
                        ShowHostCampaignSourcePrompt(CoopHostMode.Both, NetworkDefaults.Public, password ?? "");
                    },
                    () =>
                    {
                        StartHostMenuFlow();
                    },
                    false,
                    ValidateLobbyPassword,
                    "",
                    ""),
                false,
                false);
        }

        /// <summary>
        /// Length check run by the text inquiry. Null counts as empty, so blank input passes as "no
        /// password". A 64-character password passes and a 65-character one is rejected with the
        /// message shown.
        /// </summary>
        private static Tuple<bool, string> ValidateLobbyPassword(string input)
        {
            if ((input ?? "").Length > 64)
            {
                return Tuple.Create(false, "Password must be 64 characters or fewer");
            }

            return Tuple.Create(true, "");
        }

        /// <summary>
        /// Shorthand overload that hosts with friends-only visibility and no password.
        /// </summary>
        private void StartHostMenuFlow(CoopHostMode hostMode)
        {
            StartHostMenuFlow(hostMode, NetworkDefaults.FriendsOnly, "");
        }

        /// <summary>
        /// Second hosting step: load an existing save or create a new Sandbox campaign. The
        /// visibility and password chosen earlier are carried unchanged into whichever branch runs.
        /// </summary>
        private void ShowHostCampaignSourcePrompt(
            CoopHostMode hostMode,
            NetworkDefaults steamLobbyVisibility,
            string lobbyPassword)
        {
            var options = new List<InquiryElement>
            {
                new InquiryElement("load-existing", "Load existing save", null),
                new InquiryElement("create-sandbox", "Create Sandbox Co-op", null)
            };

            MBInformationManager.ShowMultiSelectionInquiry(
                new MultiSelectionInquiryData(
                    "Host Co-op",
                    "Choose the campaign to host.",
                    options,
                    true,
                    1,
                    1,
                    "Continue",
                    "Back",
                    selected =>
                    {
                        // An empty selection counts as load-existing. Any id other than
                        // create-sandbox, including a null one, also falls through to the save
                        // picker.
                        var modeId = selected != null && selected.Count > 0 ? selected[0]?.Identifier as string : "load-existing";
                        if (modeId == "create-sandbox")
                        {
                            StartFreshSandboxHostFlow(hostMode, steamLobbyVisibility, lobbyPassword);
                            return;
                        }

                        StartHostMenuFlow(hostMode, steamLobbyVisibility, lobbyPassword);
                    },
                    selected =>
                    {
                        // Back drops the current transport choice and password and restarts at the
                        // transport menu.
                        StartHostMenuFlow();
                    },
                    "",
                    false),
                false,
                false);
        }

        /// <summary>
        /// Hosts an existing save. The network session starts before the picker opens, so with no
        /// campaign loaded the state is Hosting_NoSave at this point. The pushed screen is
        /// remembered and the cancel timer is zeroed so that TickPendingHostSaveLoadCancel can tell
        /// a loaded save apart from a dismissed picker.
        /// </summary>
        private void StartHostMenuFlow(CoopHostMode hostMode, NetworkDefaults steamLobbyVisibility, string lobbyPassword)
        {
            BeginHostNetworkSession(hostMode, steamLobbyVisibility, lobbyPassword);

            var screen = SandBoxViewCreator.CreateSaveLoadScreen(false);
            _pendingHostSaveLoadScreen = screen;
            _pendingHostSaveLoadCancelElapsed = 0f;
            ScreenManager.PushScreen(screen);
        }

        /// <summary>
        /// Shared by both hosting paths. It turns on shared-save mode, derives the host state from
        /// whether a campaign is loaded, and starts the server. The Steam relay and lobby are added
        /// only for CoopHostMode.Both when Steam is available.
        /// </summary>
        private void BeginHostNetworkSession(
            CoopHostMode hostMode,
            NetworkDefaults steamLobbyVisibility,
            string lobbyPassword)
        {
            CoopSession.SharedSaveMode = true;
            CoopSession.State = Campaign.Current == null
                ? CoopSessionState.Hosting_NoSave
                : CoopSessionState.Hosting_SaveLoaded;
            CoopSession.StartHost(hostMode);
            // Clearing this flag makes OnApplicationTick rewrite the window title with the host
            // prefix on a later frame.
            _windowTitleSet = false;

            InformationManager.DisplayMessage(new InformationMessage(
                "[BT] Host listening on port 47770",
                Colors.Green));

            if (hostMode == CoopHostMode.Both && _steamInitialized)
            {
                // A missing server and a failed relay start are handled the same way: this is true
                // only when StartSteamRelay returns true.
                var steamRelayStarted = CoopSession.Server?.StartSteamRelay() == true;
                var steamVisibilityDescription = steamLobbyVisibility == NetworkDefaults.Public
                    ? "public Steam lobby"
                    : "Steam invite lobby";
                if (steamRelayStarted)
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        $"[BT] Creating {steamVisibilityDescription} for this co-op session...",
                        Colors.Green));
                    InformationManager.DisplayMessage(new InformationMessage(
                        "[BT] Steam relay ready. No port forwarding required for Steam joins.",
                        Colors.Green));
                    // The lobby is created only after the relay has started. An absent password is
                    // passed as empty.
                    SteamLobbyManager.CreateHostLobby(hostMode, steamLobbyVisibility, lobbyPassword ?? "", true);
                }
                else
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        "[BT] Steam relay failed to start; no Steam lobby was created. Hosting by Direct IP only.",
                        Colors.Yellow));
                }
            }
            else if (hostMode == CoopHostMode.Both)
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Steam unavailable; hosting Direct IP only.",
                    Colors.Yellow));
            }

            // Applies only when a campaign is already loaded. The fresh Sandbox path arrives here
            // with its campaign in place; the save-picker path can arrive before any campaign
            // exists.
            if (Campaign.Current != null)
            {
                Campaign.Current.SpeedUpMultiplier = 2;
            }

            // Battle-link hosting is enabled only for host sessions that are not in test mode.
            if (CoopSession.IsHost && !CoopSession.IsTestMode)
            {
                BattleLinkServerManager.Instance.EnableForHostSession();
            }
        }

        /// <summary>
        /// Starts a brand-new Sandbox campaign. Hosting is deferred until the character exists and
        /// the first save has been written.
        /// </summary>
        private void StartFreshSandboxHostFlow(
            CoopHostMode hostMode,
            NetworkDefaults steamLobbyVisibility,
            string lobbyPassword)
        {
            // A stale save-less host session is torn down so the new flow can proceed. Any other
            // active session blocks the request and leaves the existing session untouched.
            if (CoopSession.IsActive)
            {
                if (CoopSession.IsNoSaveHostingActive(Campaign.Current != null))
                {
                    DiagnosticLog2.Info(
                        "[BT HOSTING] " +
                        $"FreshSandboxClearingStaleNoSaveHostSession state={CoopSession.State} transport={CoopSession.ActiveTransport}");
                    ResetMainMenuSessionState("FreshSandboxStaleNoSaveHostSession");
                }
                else
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        "[BT] A co-op session is already active.",
                        Colors.Yellow));
                    return;
                }
            }

            // The pending record carries the request to later frames. LobbyInfo holds the Steam
            // visibility and SessionName holds the lobby password;
            // TickPendingFreshSandboxHostStart passes both back to BeginHostNetworkSession in the
            // same positions. SavePath is built from local time down to the second, so hosts
            // started in different seconds get distinct save names.
            _pendingFreshSandboxHostStart = new FreshSandboxHostStart
            {
                HostMode = hostMode,
                LobbyInfo = steamLobbyVisibility,
                SessionName = lobbyPassword ?? "",
                SavePath = $"bt_coop_host_{DateTime.Now:yyyyMMdd_HHmmss}"
            };
            InformationManager.DisplayMessage(new InformationMessage(
                "[BT] Create your Sandbox character. Hosting will start after the campaign is saved.",
                Colors.Green));
            DiagnosticLog2.Info(
                "[BT HOSTING] " +
                $"FreshSandboxStartRequested mode={hostMode} visibility={steamLobbyVisibility} " +
                $"save={_pendingFreshSandboxHostStart.SavePath}");
            // Launches the new game with a sandbox manager whose initialization callback only logs
            // the pending start.
            MBGameManager.StartNewGame(new SandBoxGameManager(InitializeSandboxCampaignForFreshCoopHost));
        }

        /// <summary>
        /// Returns false when no fresh-host start is pending. Otherwise it sets UseSavedSession,
        /// the flag TickPendingFreshSandboxHostStart waits on before it saves, and returns true.
        /// </summary>
        internal static bool NotifyFreshSandboxCharacterCreationFinished()
        {
            if (_pendingFreshSandboxHostStart == null)
            {
                return false;
            }

            _pendingFreshSandboxHostStart.UseSavedSession = true;
            DiagnosticLog2.Info(
                "[BT HOSTING] " +
                $"FreshSandboxCharacterCreationFinished save={_pendingFreshSandboxHostStart.SavePath}");
            InformationManager.DisplayMessage(new InformationMessage(
                "[BT] Character created. Saving campaign before hosting...",
                Colors.Cyan));
            return true;
        }

        /// <summary>
        /// Per-frame state machine for a fresh Sandbox host, driven by two flags on the pending
        /// record. UseSavedSession means character creation has finished, and IsSpectator serves
        /// here as the save-requested marker. The first eligible frame calls SaveAs and returns;
        /// later frames wait while the save handler reports saving, then start hosting. Each wait
        /// returns early and retries on the next tick.
        /// </summary>
        private void TickPendingFreshSandboxHostStart()
        {
            var start = _pendingFreshSandboxHostStart;
            if (start == null || !start.UseSavedSession)
            {
                return;
            }

            // A session was started in the meantime, so the pending fresh host is dropped instead
            // of starting a second one.
            if (CoopSession.IsActive)
            {
                DiagnosticLog2.Info("[BT HOSTING] FreshSandboxStartCancelled reason=session-already-active");
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Fresh co-op hosting cancelled because a co-op session is already active.",
                    Colors.Red));
                _pendingFreshSandboxHostStart = null;
                return;
            }

            if (Campaign.Current == null)
            {
                return;
            }

            // Saving and hosting wait until the campaign map is the active state, so nothing
            // starts while another game state is active.
            var activeGameState = GameStateManager.Current?.ActiveState;
            if (!(activeGameState is MapState))
            {
                return;
            }

            if (!start.IsSpectator)
            {
                // No new save is requested while one is already in progress.
                if (Campaign.Current.SaveHandler?.IsSaving == true)
                {
                    return;
                }

                if (Campaign.Current.SaveHandler == null)
                {
                    DiagnosticLog2.Info("[BT HOSTING] FreshSandboxStartFailed reason=save-handler-missing");
                    InformationManager.DisplayMessage(new InformationMessage(
                        "[BT] Could not save the new Sandbox campaign; hosting was not started.",
                        Colors.Red));
                    _pendingFreshSandboxHostStart = null;
                    return;
                }

                // The save is marked as requested before SaveAs is called, so the next tick goes
                // to the wait-for-completion branch instead of saving again.
                start.IsSpectator = true;
                DiagnosticLog2.Info($"[BT HOSTING] FreshSandboxSaveRequested save={start.SavePath}");
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Saving new co-op campaign as " + start.SavePath + "...",
                    Colors.Cyan));
                Campaign.Current.SaveHandler.SaveAs(start.SavePath);
                return;
            }

            // Second phase: hold until the requested save is no longer reported as saving.
            if (Campaign.Current.SaveHandler?.IsSaving == true)
            {
                return;
            }

            // The pending record is cleared before hosting begins, so no later tick can start this
            // host again.
            _pendingFreshSandboxHostStart = null;
            BeginHostNetworkSession(start.HostMode, start.LobbyInfo, start.SessionName);
            // Set explicitly after BeginHostNetworkSession, because the campaign now exists as a
            // save.
            CoopSession.State = CoopSessionState.Hosting_SaveLoaded;
            // Unpauses with the SaveSync reason, which matches the message that the host can play
            // while waiting for a client.
            SetPaused(false, "SaveSync", true);
            InformationManager.DisplayMessage(new InformationMessage(
                "[BT] Hosting ready. You can play while waiting for a client.",
                Colors.Green));
            DiagnosticLog2.Info(
                "[BT HOSTING] " +
                $"FreshSandboxHostReady mode={start.HostMode} " +
                $"visibility={start.LobbyInfo} save={start.SavePath}");
        }

        /// <summary>
        /// Watches the save picker opened for hosting an existing save. Each frame it checks
        /// whether the picker is still the top screen, whether a loading state is active and
        /// whether a campaign exists, and adds dt to the elapsed timer.
        /// PartyCategoryResolver.Classify then weighs these against
        /// HostSaveLoadCancelDebounceSeconds. Elapsed time keeps growing only across WaitForGrace
        /// results, because StopTracking and the reset cases zero it.
        /// </summary>
        private void TickPendingHostSaveLoadCancel(float dt)
        {
            var screen = _pendingHostSaveLoadScreen;
            if (screen == null)
            {
                return;
            }

            var campaignActive = Campaign.Current != null;
            var activeScreenStillOpen = ScreenManager.TopScreen == screen;
            var loadingStatePresent = GameStateManager.Current?.ActiveState is { } activeState && IsLoadingState(activeState);
            _pendingHostSaveLoadCancelElapsed += dt;
            switch (PartyCategoryResolver.Classify(
                        activeScreenStillOpen,
                        loadingStatePresent,
                        campaignActive,
                        _pendingHostSaveLoadCancelElapsed,
                        HostSaveLoadCancelDebounceSeconds))
            {
                // Classified as no longer needing to be watched, so tracking ends without touching
                // the session.
                case PartyCategory.StopTracking:
                    _pendingHostSaveLoadScreen = null;
                    _pendingHostSaveLoadCancelElapsed = 0f;
                    break;
                // A pending loading handoff and an explicit reset both restart the debounce timer,
                // but the screen stays watched.
                case PartyCategory.WaitForLoadingHandoff:
                case PartyCategory.ResetElapsed:
                    _pendingHostSaveLoadCancelElapsed = 0f;
                    break;
                case PartyCategory.WaitForGrace:
                    break;
                // Any other result means the picker closed without a save being loaded. Tracking
                // stops first. The session is reset only if this process is the host and still has
                // no campaign; otherwise the host session would be left with nothing to serve.
                default:
                    _pendingHostSaveLoadScreen = null;
                    _pendingHostSaveLoadCancelElapsed = 0f;
                    if (CoopSession.IsHost && Campaign.Current == null)
                    {
                        DiagnosticLog2.Info(
                            "[BT HOSTING] HostSaveLoadCancelled reason=save-picker-dismissed; " +
                            "resetting orphaned host session to prevent host softlock");
                        // Steam lobbies are left before the reset so they stop advertising the
                        // abandoned session.
                        if (_steamInitialized)
                        {
                            SteamLobbyManager.LeaveLobbies();
                        }
                        ResetMainMenuSessionState("host-save-load-cancelled");
                        InformationManager.DisplayMessage(new InformationMessage(
                            "[BT] Host cancelled - co-op session reset. You can host again.",
                            Colors.Yellow));
                    }
                    break;
            }
        }

        /// <summary>
        /// First join step: pick a role. The companion entry is built disabled, so only player and
        /// spectator can be chosen, and an empty selection counts as player.
        /// </summary>
        private void StartJoinMenuFlow()
        {
            var options = new List<InquiryElement>
            {
                new InquiryElement(JoinModePlayer, "Player Mode", null, true, "Join as a Full Character On The Map, Controlling Everything"),
                new InquiryElement(JoinModeSpectator, "Play as a Soldier", null, true, "No Character, spectate players and jump into battles as a Companion or Soldier!"),
                new InquiryElement(JoinModeCompanion, "Companion (COMING SOON)", null, false, "(COMING SOON) Join as a Companion for the Host, Controlling your gear, Levels, and Perks, Joining in Battles and Optionally Act as a Commander In Battles")
            };

            MBInformationManager.ShowMultiSelectionInquiry(
                new MultiSelectionInquiryData(
                    "Select Mode",
                    "Choose how to join this co-op session.",
                    options,
                    true,
                    1,
                    1,
                    "Continue",
                    "Cancel",
                    selected =>
                    {
                        var modeId = selected != null && selected.Count > 0
                            ? selected[0].Identifier as string
                            : JoinModePlayer;

                        if (modeId == JoinModeSpectator)
                        {
                            StartJoinSpectatorMenuFlow();
                            return;
                        }

                        // Anything other than the spectator id, including a null identifier, joins
                        // as a gameplay client.
                        StartJoinPlayerMenuFlow();
                    },
                    null,
                    "",
                    false),
                false,
                false);
        }

        /// <summary>
        /// With Steam, the lobby browser's results, search text, page index and search-progress
        /// counters are cleared and a lobby query is started. The method then returns without
        /// showing a prompt of its own. Without Steam it falls back to the Direct IP prompt for a
        /// gameplay client.
        /// </summary>
        private void StartJoinPlayerMenuFlow()
        {
            CoopSession.RequestedSessionRole = CoopSessionRole.GameplayClient;
            if (_steamInitialized)
            {
                _steamLobbyBrowserAllResults = Array.Empty<SteamLobby>();
                _steamLobbyBrowserResults = Array.Empty<SteamLobby>();
                _steamLobbyBrowserSearchQuery = "";
                _steamLobbyBrowserPageIndex = 0;
                _steamLobbyBrowserSearchInProgress = false;
                _steamLobbyBrowserSearchBucketsComplete = 0;
                _steamLobbyBrowserSearchBucketCount = 0;
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Searching Steam lobbies...",
                    Colors.Green));
                SteamLobbyManager.QueryLobbies();
                return;
            }

            ShowIpPrompt(requestedRole: CoopSessionRole.GameplayClient);
        }

        /// <summary>
        /// Spectators must give a name first. Only after the name prompt is accepted does the same
        /// browser reset and lobby query run, or, without Steam, the spectator Direct IP prompt. No
        /// cancel action is passed, so cancelling the name prompt ends the flow.
        /// </summary>
        private void StartJoinSpectatorMenuFlow()
        {
            CoopSession.RequestedSessionRole = CoopSessionRole.Spectator;
            ShowSpectatorNamePrompt(() =>
            {
                if (_steamInitialized)
                {
                    _steamLobbyBrowserAllResults = Array.Empty<SteamLobby>();
                    _steamLobbyBrowserResults = Array.Empty<SteamLobby>();
                    _steamLobbyBrowserSearchQuery = "";
                    _steamLobbyBrowserPageIndex = 0;
                    _steamLobbyBrowserSearchInProgress = false;
                    _steamLobbyBrowserSearchBucketsComplete = 0;
                    _steamLobbyBrowserSearchBucketCount = 0;
                    InformationManager.DisplayMessage(new InformationMessage(
                        "[BT] Searching Steam lobbies for spectator mode...",
                        Colors.Green));
                    SteamLobbyManager.QueryLobbies();
                    return;
                }

                ShowIpPrompt("Join as Spectator", "Enter host IP address.", CoopSessionRole.Spectator);
            });
        }

        /// <summary>
        /// Stores the spectator display name in CoopSession before calling onAccepted. The field is
        /// prefilled with the previous name, or with Spectator when none is set.
        /// </summary>
        private static void ShowSpectatorNamePrompt(Action onAccepted, Action onCanceled = null)
        {
            InformationManager.ShowTextInquiry(
                new TextInquiryData(
                    "Spectator Name",
                    "Enter the name to show over your controlled companion.",
                    true,
                    true,
                    "Continue",
                    "Cancel",
                    input =>
                    {
                        // The validator already rejects blank input, so the fallback to Spectator
                        // is a second guard. Otherwise surrounding whitespace is trimmed; for
                        // example, "  Rider " becomes "Rider".
                        CoopSession.RequestedSpectatorDisplayName =
                            string.IsNullOrWhiteSpace(input) ? "Spectator" : input.Trim();
                        onAccepted();
                    },
                    onCanceled,
                    false,
                    ValidateSpectatorDisplayName,
                    "",
                    string.IsNullOrWhiteSpace(CoopSession.RequestedSpectatorDisplayName) ? "Spectator" : CoopSession.RequestedSpectatorDisplayName),
                false,
                false);
        }

        private static Tuple<bool, string> ValidateSpectatorDisplayName(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return Tuple.Create(false, "Spectator name required");
            }

            return Tuple.Create(true, "");
        }

        /// <summary>
        /// Runs onConfirmed at once when no warning applies. Otherwise it shows the warning and
        /// runs onConfirmed only if Join is pressed; Cancel has no action, so the join is
        /// abandoned.
        /// </summary>
        private static void ConfirmHighSpectatorCountIfNeeded(int knownSpectatorCount, Action onConfirmed)
        {
            if (!ShouldShowHighSpectatorWarning(knownSpectatorCount))
            {
                onConfirmed?.Invoke();
                return;
            }

            InformationManager.ShowInquiry(new InquiryData(
                "Spectator Warning",
                SpectatorOverEightWarning,
                true,
                true,
                "Join",
                "Cancel",
                () => onConfirmed?.Invoke(),
                null),
                false,
                false);
        }

        /// <summary>
        /// Warns only for spectator joins and only from 8 known spectators: a count of 7 gives no
        /// warning, and 8 does.
        /// </summary>
        private static bool ShouldShowHighSpectatorWarning(int knownSpectatorCount)
        {
            return CoopSession.RequestedSessionRole == CoopSessionRole.Spectator
                && knownSpectatorCount >= 8;
        }

        /// <summary>
        /// Direct IP join prompt used by both the player flow and the spectator flow.
        /// </summary>
        private void ShowIpPrompt(
            string titleOverride = null,
            string promptOverride = null,
            CoopSessionRole requestedRole = CoopSessionRole.GameplayClient)
        {
            // Any role other than Spectator is turned into GameplayClient, so only these two roles
            // reach BeginClientConnect.
            requestedRole = requestedRole == CoopSessionRole.Spectator
                ? CoopSessionRole.Spectator
                : CoopSessionRole.GameplayClient;

            var title = titleOverride ?? new TextObject("{=bt_join_coop}Join Co-op", null).ToString();
            var prompt = promptOverride ?? new TextObject("{=bt_join_prompt}Enter host IP address", null).ToString();
            var action = new TextObject("{=bt_join_action}Join", null).ToString();
            var cancel = new TextObject("{=3CpNUnVl}Cancel", null).ToString();
            // The prefill starts as CoopSession.HostIp and is replaced by the last saved address
            // when that file holds non-blank text. Read errors are ignored so the prompt still
            // opens.
            var defaultIp = CoopSession.HostIp;
            try { if (File.Exists(_lastIpPath)) { var last = File.ReadAllText(_lastIpPath).Trim(); if (!string.IsNullOrEmpty(last)) defaultIp = last; } } catch { }

            InformationManager.ShowTextInquiry(
                new TextInquiryData(
                    title,
                    prompt,
                    true,
                    true,
                    action,
                    cancel,
                    input =>
                    {
                        BeginClientConnect(input, requestedRole);
                    },
                    null,
                    false,
                    ValidateJoinIp,
                    "",
                    defaultIp),
                false,
                false);
        }

        /// <summary>
        /// Only blank input is rejected. No address-format check happens here, so any non-blank
        /// text goes on to StartClient.
        /// </summary>
        private static Tuple<bool, string> ValidateJoinIp(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return Tuple.Create(false, "Host IP required");
            }

            return Tuple.Create(true, "");
        }

        private static void BeginClientConnect(string ip, CoopSessionRole requestedRole = CoopSessionRole.GameplayClient)
        {
            // Repeats the validator's blank check, so callers that skip the prompt cannot start a
            // client without an address either.
            if (string.IsNullOrWhiteSpace(ip))
            {
                return;
            }

            // Remembers the address for the next ShowIpPrompt prefill. Creating the directory
            // first lets the first write succeed, and any file error is ignored so the connection
            // still proceeds.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_lastIpPath));
                File.WriteAllText(_lastIpPath, ip);
            }
            catch
            {
            }

            CoopSession.RequestedSessionRole = requestedRole == CoopSessionRole.Spectator
                ? CoopSessionRole.Spectator
                : CoopSessionRole.GameplayClient;
            // Shared-save mode is on for gameplay clients and off for spectators. The state is set
            // to Client_WaitingSave before StartClient runs.
            CoopSession.SharedSaveMode = CoopSession.RequestedSessionRole != CoopSessionRole.Spectator;
            CoopSession.State = CoopSessionState.Client_WaitingSave;
            CoopSession.StartClient(ip, CoopSession.RequestedSessionRole);

            InformationManager.DisplayMessage(new InformationMessage(
                CoopSession.RequestedSessionRole == CoopSessionRole.Spectator
                    ? "[BT] Connecting as spectator by Direct IP..."
                    : "[BT] Connecting by Direct IP...",
                Colors.Green));
        }

        /// <summary>
        /// Per-frame driver for the mod, called on application ticks whether or not a campaign is
        /// loaded.
        /// </summary>
        protected override void OnApplicationTick(float dt)
        {
            base.OnApplicationTick(dt);
            _lastApplicationTickDt = dt;
            // The main-thread queue is drained before the shutdown check, so queued work still
            // runs on the frame the shutdown flag is set. Everything after the check is skipped
            // while shutting down.
            CoopSession.MainQueue.Drain();
            if (_isShuttingDown)
            {
                return;
            }
            if (_steamInitialized)
            {
                SteamLobbyManager.SteamLobbies();
            }
            EnsureDiscordPresence();
            HandleMockSteamLobbyBrowserHotkey();
            NetworkStatsLogger.AccumulateTime(dt);
            // Server and client are polled before the packet processors below, so anything they
            // receive this frame can be handled in the same tick.
            CoopSession.Server?.Poll();
            CoopSession.Client?.Poll();
            ProcessOutOfBandPackets();
            SaveTransferCoordinator.TickSaveTransfer();
            SpNativeBattleBehavior.TickApplication(dt);
            // Fresh-host progress runs before the save-picker watcher, and each acts only on its
            // own pending field.
            TickPendingFreshSandboxHostStart();
            TickPendingHostSaveLoadCancel(dt);
            // Spectators and gameplay participants use separate packet routers, so at most one of
            // the two runs per frame.
            if (CoopSession.IsSpectator)
            {
                SpectatorStandinManager.TickUpkeep(dt);
                SpectatorPacketRouter.ProcessIncomingPackets();
            }
            else
            {
                CoopCampaignBehavior.Instance?.ProcessIncomingPackets();
            }
            SpNativeRewardController.ProcessClientRewardQueue();
            SpNativeRewardController.TickHostLoot();
            HideoutParityLogger.LogHideoutParity();
            // The main-menu cancel test suite takes priority: the test save auto-load runs only on
            // frames where the suite returns false.
            if (!TickMainMenuHostSaveLoadCancelSuite(dt))
            {
                TickTestAutoLoadSave(dt);
            }
            RealtimePauseTimer.TickRealtimeCountdown(dt);
            TickTestHarnessOutsideCampaignEvents(dt);
            BattleLinkBehavior.Instance?.TickBattleLinkPending(dt);
            BattleLinkServerManager.Instance.Tick(dt);

            SendClientBattlePresenceIfNeeded();
            HandlePauseToggleHotkey();
            HandleFastForwardHotkey();
            HandleMergedBattleAutoPause();
            HandleTownWalkaroundAutoPause();
            HandleBothPlayersBattleAutoPause();
            CoopCampaignBehavior.EnforcePlaySpeed();
            SpectatorMapShellPresentationGuard.Tick();
            _discordRichPresence?.UpdatePresence(GetDiscordPresenceTextLine3());
            HostMenuTimeRestorer.LogStateIfNeeded("ApplicationTick");
            PartyScreenInteractionGuard.Tick();
            SpectatorWorldInteractionGuard.Tick();
            CoopConversationScreenGuard.Tick();

            TryBackgroundCampaignTick(dt);
            BroadcastPauseStateHeartbeatIfNeeded();

            // The title is written once, until BeginHostNetworkSession clears the flag. While the
            // main window handle is still zero, the write is retried on the next frame. Host takes
            // precedence over spectator, then client, and with no role the prefix is empty.
            if (!_windowTitleSet)
            {
                var hwnd = Process.GetCurrentProcess().MainWindowHandle;
                if (hwnd != IntPtr.Zero)
                {
                    var prefix = CoopSession.IsHost ? "[HOST] " : CoopSession.IsSpectator ? "[SPECTATOR] " : CoopSession.IsClient ? "[CLIENT] " : "";
                    SetWindowText(hwnd, prefix + "Mount & Blade II: Bannerlord");
                    _windowTitleSet = true;
                }
            }
        }

        /// <summary>
        /// Test-harness ticks outside missions. They require test mode, a loaded campaign, no
        /// active mission and a game state that is not loading.
        /// </summary>
        private static void TickTestHarnessOutsideCampaignEvents(float dt)
        {
            if (!CoopSession.IsTestMode || Campaign.Current == null || Mission.Current != null)
            {
                return;
            }

            var manager = GameStateManager.Current;
            var activeState = manager?.ActiveState;
            if (manager == null || activeState == null)
            {
                return;
            }
            if (IsLoadingState(activeState))
            {
                return;
            }

            // The host's auto-run tick fires for any such state, including the map.
            if (CoopSession.IsHost)
            {
                HostTestBehavior.Instance?.TickAutoRunFromApplicationTick(dt);
            }

            // An enabled map state stops here. A map state disabled by the user goes on to the
            // next check, like any other state.
            if (activeState is MapState && !manager.ActiveStateDisabledByUser)
            {
                return;
            }

            // Only inventory or party states, or states for which HasMapInStateStack holds, reach
            // the wait and command ticks.
            if (!(activeState is InventoryState || activeState is PartyState)
                && !HasMapInStateStack(activeState))
            {
                return;
            }

            // The host advances its active wait and a client its active command; a session that is
            // neither gets no tick.
            if (CoopSession.IsHost)
            {
                HostTestBehavior.Instance?.TickActiveWaitFromApplicationTick(dt);
            }
            else if (CoopSession.IsClient)
            {
                ClientTestBehavior.Instance?.TickActiveCommandFromApplicationTick(dt);
            }
        }

        /// <summary>
        /// Runs when the sandbox game manager sets up the new campaign for a pending fresh co-op
        /// host. The session has not started yet; hosting waits for character creation and the
        /// first save.
        /// </summary>
        private static void InitializeSandboxCampaignForFreshCoopHost()
        {
            // Does nothing when no fresh co-op host is pending; otherwise it only logs the pending
            // mode and save name.
            if (_pendingFreshSandboxHostStart == null)
            {
                return;
            }

            DiagnosticLog2.Info(
                "[BT HOSTING] " +
                $"FreshSandboxCampaignInitialized mode={_pendingFreshSandboxHostStart.HostMode} " +
                $"save={_pendingFreshSandboxHostStart.SavePath}");
        }
    }
}
