using TaleWorlds.MountAndBlade;
using System.Collections.Generic;
using System;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Packets;
using TaleWorlds.Library;
using Spectating;
using Path = System.IO.Path;

namespace BannerlordTogether
{
    public partial class CoopSubModule : MBSubModuleBase
    {
        private readonly HashSet<ulong> _steamPasswordApprovedLobbies = new HashSet<ulong>();
        private readonly HashSet<ulong> _steamSpectatorWarningApprovedLobbies = new HashSet<ulong>();
        private SteamLobby[] _steamLobbyBrowserAllResults = Array.Empty<SteamLobby>();
        private SteamLobby[] _steamLobbyBrowserResults = Array.Empty<SteamLobby>();
        private string _steamLobbyBrowserSearchQuery = "";
        private readonly List<string> _mainMenuHostSaveLoadCancelSuiteLog = new List<string>();
        private DateTime _nextDiscordPresenceRetryUtc = DateTime.UtcNow;

        private static bool _backgroundTickWasActive;
        private static string _lastBackgroundTickReason = "";
        private static DateTime _nextBackgroundTickLogUtc = DateTime.MinValue;
        private static bool _backgroundTickReflectionMissingLogged;
        private static bool _backgroundTickSuppressedForLoadingLogged;
        private static bool _backgroundTickSuppressedForNoMapLogged;
        private static bool _backgroundTickDisabledDueToException;
        private static bool _backgroundTickPermanentlyDisabled;
        private static int _backgroundTickConsecutiveFailureCount;
        /// <summary>
        /// MinValue lets the first background tick run at once; after a failure the retry time is
        /// moved forward by BackgroundTickRetryCooldown.
        /// </summary>
        private static DateTime _backgroundTickRetryAfterUtc = DateTime.MinValue;
        /// <summary>
        /// -1 means no late AI tick count has been seen yet, so the first real count, including
        /// zero, always differs from it.
        /// </summary>
        private static int _backgroundTickLastLateAITickCount = -1;
        private static bool _mergedBattleAutoPauseActive;
        private static bool _townWalkaroundAutoPauseActive;
        private static bool _bothPlayersBattleAutoPauseActive;
        private static DateTime _nextBackgroundHostStatusUtc = DateTime.MinValue;
        private static DateTime _nextPauseStateHeartbeatUtc = DateTime.MinValue;
        private static string _lastPauseReasonDiagnosticSignature = "";
        /// <summary>
        /// A pause diagnostic whose signature matches the last one is repeated only after this
        /// time, which PauseDiagnosticRepeatInterval sets 30 seconds ahead.
        /// </summary>
        private static DateTime _nextPauseReasonDiagnosticRepeatUtc = DateTime.MinValue;
        private static DateTime _nextPauseStateHeartbeatLogUtc = DateTime.MinValue;
        private static DateTime _nextPauseStateApplyHeartbeatLogUtc = DateTime.MinValue;
        private static string _lastTimeControlInputIgnoredSignature = "";
        private static DateTime _nextTimeControlInputIgnoredLogUtc = DateTime.MinValue;
        private static readonly FlagCollection _pauseCoordinator = new FlagCollection();
        private static bool _remoteClientBattlePresenceActive;
        private static DateTime _remoteClientBattlePresenceReceivedUtc = DateTime.MinValue;
        private static string _remoteClientBattlePresenceActiveState = "";
        private static string _remoteClientBattlePresenceContext = "";
        private static uint _remoteClientBattlePresenceBattleId;
        private static uint _remoteClientBattlePresenceSequence;
        private static bool _lastClientBattlePresenceSentIsInBattle;
        private static uint _lastClientBattlePresenceSentBattleId;
        private static bool _clientBattlePresenceHasSent;
        private static uint _clientBattlePresenceSequence;
        private static DateTime _nextClientBattlePresenceSendUtc = DateTime.MinValue;
        /// <summary>
        /// Counts down the extra "not in battle" sends, spaced by the 350 ms inactive retry
        /// interval, so that leaving a battle is resent a few times.
        /// </summary>
        private static int _clientBattlePresenceInactiveSendsRemaining;

        private static readonly TimeSpan BackgroundTickRetryCooldown = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan DiscordPresenceReconnectInterval = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan DiscordPresenceDebugLogInterval = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan ClientBattlePresenceHeartbeatInterval = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan ClientBattlePresenceInactiveRetryInterval = TimeSpan.FromMilliseconds(350);
        /// <summary>
        /// Remote battle presence older than 3 seconds counts as gone; with 1 second heartbeats
        /// that allows about two missed packets.
        /// </summary>
        private static readonly TimeSpan RemoteClientBattlePresenceTimeout = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan PauseDiagnosticRepeatInterval = TimeSpan.FromSeconds(30);
        private static DateTime _nextDiscordPresenceDebugLogUtc = DateTime.MinValue;
        private static DateTime _nextDiscordPresenceLine3LogUtc = DateTime.MinValue;
        private static string _lastPresenceTextLine3 = "";
        /// <summary>
        /// Remembered host address, kept in the user's Documents folder next to the game's own
        /// data.
        /// </summary>
        private static readonly string _lastIpPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "Mount and Blade II Bannerlord",
            "BannerlordTogether",
            "last_ip.txt");

        private static void BeginSteamRelayConnect(SteamLobby lobby)
        {
            // Any requested role other than Spectator joins as a gameplay client, so an unset or
            // host role never reaches StartSteamClient.
            var role = CoopSession.RequestedSessionRole == CoopSessionRole.Spectator
                ? CoopSessionRole.Spectator
                : CoopSessionRole.GameplayClient;
            // Spectators do not take part in the shared save; only gameplay clients turn
            // SharedSaveMode on.
            CoopSession.SharedSaveMode = role != CoopSessionRole.Spectator;
            // State is set to waiting-for-save before the client starts, so anything the
            // connection raises at once already sees the client state.
            CoopSession.State = CoopSessionState.Client_WaitingSave;
            // lobby.HostSteamId is passed through as it stands; the relay connection is keyed on
            // it rather than on an address.
            CoopSession.StartSteamClient(lobby.HostSteamId, role);
            InformationManager.DisplayMessage(new InformationMessage("[BT] Connecting through Steam relay...", Colors.Green));
        }

        private sealed class FreshSandboxHostStart
        {
            public CoopHostMode HostMode;
            public NetworkDefaults LobbyInfo;
            public bool UseSavedSession;
            public bool IsSpectator;
            public string SessionName = "";
            public string SavePath = "";
        }

        private struct HarmonyPatchSummary
        {
            public int FailureCount;
            public int RetryCount;
            public int ReconnectCount;
            public int InactiveCount;
            public int SendCount;
            public int SuppressedCount;
        }

        /// <summary>
        /// Debug lobby browser entries (Ctrl+Shift+L on the main menu). Their lobby ids sit in a
        /// reserved top range that real Steam ids never reach, which is how they are told apart.
        /// </summary>
        private static class MockSteamLobbies
        {
            private const ulong MockLobbyIdBase = 0xFFFF000000000000UL;

            internal static bool IsMock(SteamLobby lobby)
            {
                return lobby.LobbyId >= MockLobbyIdBase;
            }

            internal static SteamLobby[] CreateMocks(int count)
            {
                var lobbies = new SteamLobby[Math.Max(0, count)];
                for (int i = 0; i < lobbies.Length; i++)
                {
                    int gameplayPlayers = 1 + i % 2;
                    int spectators = i % 10;
                    lobbies[i] = new SteamLobby(
                        MockLobbyIdBase + (ulong)i,
                        "Mock Host " + (i + 1),
                        "Mock Lobby " + (i + 1),
                        0UL,
                        true,
                        true,
                        i % 7 == 0,
                        gameplayPlayers + spectators,
                        SpectatorWarningThreshold + 2,
                        "",
                        "",
                        gameplayPlayers,
                        2,
                        spectators,
                        SpectatorWarningThreshold,
                        gameplayPlayers < 2,
                        spectators < SpectatorWarningThreshold);
                }
                return lobbies;
            }
        }

        /// <summary>
        /// Logs the host's campaign time control whenever the menu, mode or shared pause it
        /// shows changes, so time left stopped after a menu can be traced.
        /// </summary>
        private static class HostMenuTimeRestorer
        {
            private static string _lastState = "";

            internal static void LogStateIfNeeded(string source)
            {
                Campaign campaign = Campaign.Current;
                if (!CoopSession.IsHost || campaign == null)
                {
                    return;
                }

                string state = "menu=" + (campaign.CurrentMenuContext?.GameMenu?.StringId ?? "none") +
                               " mode=" + campaign.TimeControlMode +
                               " paused=" + CoopSession.IsPaused;
                if (string.Equals(state, _lastState, StringComparison.Ordinal))
                {
                    return;
                }

                _lastState = state;
                global::Diagnostics.DiagnosticLog2.Info("[BT TIME] HostMenuTimeState source=" + source + " " + state);
            }
        }
    }
}
