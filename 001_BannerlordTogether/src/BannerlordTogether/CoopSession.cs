/*
 * Holds the process-wide co-op session state as static fields behind plain properties: host and
 * client role, requested and accepted session roles, transport, time settings, battle-link and
 * duel markers, ghost-party sets, and a long list of diagnostic and performance switches.
 * ApplyCommandLineFlags reads launch arguments and then environment variables into those switches,
 * and it only ever sets them to true. StartHost, StartClient and StartSteamClient set the role
 * fields, reset logs and telemetry, then create or reuse a CoopServer or CoopClient and start it.
 * Reset stops networking before dropping those objects and returns session fields and other
 * subsystems' caches to idle. ClearVolatileRuntimeStateForResyncLoad clears only per-world caches
 * and keeps the connection. MainThreadQueue lets other threads run work on the thread that calls
 * Drain and block until that work finishes.
 */
using System.Collections.Generic;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;

namespace BannerlordTogether
{
    /// <summary>
    /// Central state for co-op session.
    /// </summary>
    public static class CoopSession
    {
        public const int Port = 47770;
        public const string ConnectionKey = "BTCoop";

        /// <summary>
        /// This is the only field declared volatile, so a write from one thread is seen by reads on
        /// another without a lock. Neither Reset nor ClearVolatileRuntimeStateForResyncLoad touches
        /// it, so once set it stays set until other code clears it.
        /// </summary>
        public static volatile bool HostDisconnectedMidBattle;

        /// <summary>
        /// Defaults to GameplayClient. StartClient and StartSteamClient overwrite it with Spectator
        /// or GameplayClient, and Reset puts it back to GameplayClient.
        /// </summary>
        private static CoopSessionRole _requestedSessionRole = CoopSessionRole.GameplayClient;
        /// <summary>
        /// Stays Unknown until something outside this class records the role the host accepted.
        /// Each client start and Reset set it back to Unknown.
        /// </summary>
        private static CoopSessionRole _acceptedSessionRole = CoopSessionRole.Unknown;
        private static string _requestedSpectatorDisplayName = "";
        /// <summary>
        /// Loopback default. StartClient also falls back to this address when given an empty or
        /// whitespace ip. Reset does not restore it, so the last address used survives a session
        /// reset.
        /// </summary>
        private static string _hostIp = "127.0.0.1";
        private static CoopHostMode _hostMode = CoopHostMode.DirectIp;
        /// <summary>
        /// Reset returns this to Idle. IsSessionReady compares it with Ready, and
        /// IsNoSaveHostingActive compares it with Hosting_NoSave.
        /// </summary>
        private static CoopSessionState _state = CoopSessionState.Idle;
        /// <summary>
        /// The test automation settings here and below have no launch flag in ApplyCommandLineFlags
        /// and are not restored by Reset. They keep whatever value was last assigned for the life
        /// of the process.
        /// </summary>
        private static float _testAutoDelaySeconds = 2f;
        private static float _testReadyTimeoutSeconds = 120f;
        private static string _testSuiteName = "default";
        private static string _testAutoLoadSaveName = "";
        /// <summary>
        /// These three fallback switches start true. Their launch flags and environment variables
        /// can only OR true into them, so within this class only a direct assignment through a
        /// setter can turn them off.
        /// </summary>
        private static bool _disableSpNativeClientMainAgentFallback = true;
        private static bool _disableSpNativeHostOwnedFallback = true;
        private static bool _disableSpNativeClientOwnedFallback = true;
        /// <summary>
        /// Starts false, while the two hideout switches below start true. ApplyCommandLineFlags
        /// never writes any of these three, so they change only through their setters.
        /// </summary>
        private static bool _spNativeHostAuthoritativeClientSpawn = false;
        private static bool _spNativeHostAuthoritativeHideoutBandits = true;
        private static bool _spNativeHostAuthoritativeHideoutReinforcements = true;

        /// <summary>
        /// Starts true, so UseAiInterpolationPartyCache is on by default. The
        /// --bt-perf-ai-interp-cache flag or BT_PERF_AI_INTERP_CACHE variable therefore changes
        /// nothing unless this was set false first. Only the separate disable switch turns the
        /// cache off.
        /// </summary>
        private static bool _enableAiInterpolationPartyCacheForPerf = true;

        /// <summary>
        /// Host and client flags are separate fields. The start methods set one and clear the
        /// other, and Reset clears both.
        /// </summary>
        private static bool _isHost;
        private static bool _isClient;
        /// <summary>
        /// StartHost sets None, StartClient sets LiteNetLibDirect, StartSteamClient sets
        /// SteamRelay, and Reset returns it to None.
        /// </summary>
        private static CoopTransportKind _activeTransport;
        private static ulong _hostSteamId;
        private static ulong _steamLobbyId;
        /// <summary>
        /// Pause, fast-forward, client time control and shared-save mode are all set false by
        /// Reset. No start method changes them.
        /// </summary>
        private static bool _isPaused;
        private static bool _isFastForward;
        private static bool _allowClientTimeControl;
        private static bool _sharedSaveMode;
        /// <summary>
        /// Created lazily by StartHost and the client start methods and reused on later calls while
        /// non-null. Reset sets both to null after optionally stopping them. The start methods
        /// never null the other role's object, so both can exist at once.
        /// </summary>
        private static CoopServer? _server;
        private static CoopClient? _client;
        private static bool _isTestMode;
        private static string? _testOutputPath;
        private static bool _testAutoRun;
        private static bool _testSpectatorTakeoverSoak;
        private static bool _showVerboseInGameMessages;
        private static bool _enableDebugHotkeys;
        /// <summary>
        /// Unlike the other launch-flag switches, Reset sets this one back to false. A value from
        /// --battlelink-use-packet-endpoint therefore lasts only until the first session reset.
        /// </summary>
        private static bool _battleLinkUsePacketEndpointOverride;
        /// <summary>
        /// From here to the battle-link markers, every switch can only be turned on by
        /// ApplyCommandLineFlags, and Reset leaves each one as it is.
        /// </summary>
        private static bool _enableVerboseLogging;
        private static bool _enableClientEncounterSuppressionDetailLogging;
        private static bool _tier2RecorderProbeEnabled;
        private static bool _tier2RecorderProbeFlipGameType;
        private static bool _tier2RecorderProbeBackupEnabled;
        private static bool _tier2RecorderProbeFullBootstrap;
        private static bool _enableSpNativeCrashBreadcrumbs;
        private static bool _disableSpNativeClientMissileSpawn;
        private static bool _disableSpNativeWieldApply;
        private static bool _disableSpNativeWieldSetIndexAsClient;
        private static bool _disableSpNativeWieldUpdateAgentStats;
        private static bool _disableSpNativeWieldTryWield;
        private static bool _disableSpNativeWieldSheath;
        private static bool _disableSpNativeWieldVisualRefresh;
        private static bool _enableSpNativeWieldVisualSuccessLogging;
        private static bool _enableSpNativeBattleLodDistanceDiagnostics;
        private static bool _disableSpNativeEmergencyTeleport;
        private static bool _disableSpNativeTargetAuthorityApply;
        private static bool _enableSpNativeTargetAuthoritySuppressionDetailLogging;
        private static bool _disableSpNativeDeadAgentQuarantine;
        private static bool _disableSpNativeEndBattleMissileSuppress;
        private static bool _disableSpNativeStateMovementApply;
        private static bool _disableSpNativeFootCatchup;
        private static bool _deferSpNativeOwnerFormationRemap;
        private static bool _enableSpNativeSpawnGuardDetailLogging;
        private static bool _disableSpNativeClientMissionEndSuppression;
        private static bool _disableSpNativeScoreboardSuppression;
        private static bool _disableSpNativeClientSiegeContourGuard;
        private static bool _disableAiPositionSyncForPerf;
        private static bool _disableBtLoggingForPerf;
        private static bool _enablePerfInstrumentation;
        private static bool _disableAiInterpolationPartyCacheForPerf;
        private static bool _enableAiInterpolationSingleVisualWriteForPerf;
        private static bool _enableAiInterpolationSkipTinyMoveForPerf;
        private static bool _enableAiInterpolationHzLimiterForPerf;
        private static bool _disablePartyMapClientPartyCacheForPerf;
        private static bool _disableHarmonyEncounterSuppressionForPerf;
        private static bool _disableHarmonyMapEventGuardsForPerf;
        private static bool _disableHarmonyFinanceHooksForPerf;
        private static bool _disableHarmonyWorldPartySuppressionForPerf;
        /// <summary>
        /// Battle-link, SP-native battle and duel markers. Reset clears all seven.
        /// ClearVolatileRuntimeStateForResyncLoad clears only the spectator-only flag and the two
        /// duel fields.
        /// </summary>
        private static bool _battleLinkPending;
        private static string? _battleLinkBattleId;
        private static bool _inSpNativeBattle;
        private static string? _spNativeBattleId;
        private static bool _spNativeBattleSpectatorOnly;
        private static bool _inFriendlyPvpDuel;
        private static string? _friendlyPvpDuelId;

        /// <summary>Party StringIds whose membership has been replicated to this peer from the remote
        /// peer's logical world.</summary>
        public static readonly HashSet<string> GhostPartyIds = new HashSet<string>();

        /// <summary>
        /// Cleared alongside GhostPartyIds by both Reset and the resync clear. IsGhost does not
        /// consult this set, so ids held only here are not reported as ghosts by that check.
        /// </summary>
        public static readonly HashSet<string> SpectatorProjectionPartyIds = new HashSet<string>();

        /// <summary>Last-known movement speed (m/s) per ghost party, keyed by StringId.</summary>
        public static readonly Dictionary<string, float> GhostPartySpeeds = new Dictionary<string, float>();

        /// <summary>StringId of the well-known ghost hero used to construct ghost parties.</summary>
        private static string _ghostHeroStringId = "";

        /// <summary>
        /// StringId of the kingdom-less faction clan this client uses as Hero.Clan while
        /// its host counterpart lives inside the host's kingdom.
        /// </summary>
        private static string _remoteClanStringId = "";

        /// <summary>Caravan party StringIds synced via CaravanSpawnSync.</summary>
        public static readonly HashSet<string> SyncedCaravanIds = new HashSet<string>();
        public static bool IsHost
        {
            get => _isHost;
            set => _isHost = value;
        }

        public static bool IsClient
        {
            get => _isClient;
            set => _isClient = value;
        }

        /// <summary>
        /// True for either role. A failed StartHost leaves it false because IsHost is rolled back.
        /// A client start whose connect throws leaves it true because IsClient stays set.
        /// </summary>
        public static bool IsActive
        {
            get => IsHost || IsClient;
        }

        public static CoopSessionRole RequestedSessionRole
        {
            get => _requestedSessionRole;
            set => _requestedSessionRole = value;
        }

        public static CoopSessionRole AcceptedSessionRole
        {
            get => _acceptedSessionRole;
            set => _acceptedSessionRole = value;
        }

        public static string RequestedSpectatorDisplayName
        {
            get => _requestedSpectatorDisplayName;
            set => _requestedSpectatorDisplayName = value;
        }

        /// <summary>
        /// Host is never a spectator, because IsClient must be true. For a client, either role
        /// field being Spectator is enough. Example: requested GameplayClient with accepted
        /// Spectator gives true, and requested Spectator with accepted Unknown also gives true.
        /// </summary>
        public static bool IsSpectator
        {
            get => IsClient &&
                (RequestedSessionRole == CoopSessionRole.Spectator ||
                 AcceptedSessionRole == CoopSessionRole.Spectator);
        }

        public static string HostIp
        {
            get => _hostIp;
            set => _hostIp = value;
        }
        /// <summary>
        /// StartHost records this even when the server then fails to start, and Reset returns it to
        /// DirectIp.
        /// </summary>
        public static CoopHostMode HostMode { get => _hostMode; set => _hostMode = value; }
        public static CoopTransportKind ActiveTransport
        {
            get => _activeTransport;
            set => _activeTransport = value;
        }

        /// <summary>
        /// Written by StartSteamClient with the id it is given and set to zero by Reset.
        /// </summary>
        public static ulong HostSteamId
        {
            get => _hostSteamId;
            set => _hostSteamId = value;
        }

        /// <summary>
        /// Within this class only Reset writes this, setting it to zero.
        /// </summary>
        public static ulong SteamLobbyId
        {
            get => _steamLobbyId;
            set => _steamLobbyId = value;
        }
        public static bool IsPaused
        {
            get => _isPaused;
            set => _isPaused = value;
        }
        public static bool IsFastForward
        {
            get => _isFastForward;
            set => _isFastForward = value;
        }
        public static bool AllowClientTimeControl
        {
            get => _allowClientTimeControl;
            set => _allowClientTimeControl = value;
        }
        public static bool SharedSaveMode
        {
            get => _sharedSaveMode;
            set => _sharedSaveMode = value;
        }

        /// <summary>
        /// The start methods do not change this, so the state value they put in SessionStarted is
        /// whatever held before the start.
        /// </summary>
        public static CoopSessionState State
        {
            get => _state;
            set => _state = value;
        }

        /// <summary>
        /// Spectators never count as ready, even in the Ready state. Example: a client with
        /// accepted role Spectator and State Ready gives false, while a host in Ready gives true.
        /// </summary>
        public static bool IsSessionReady
        {
            get => State == CoopSessionState.Ready && !IsSpectator;
        }
        public static CoopServer? Server
        {
            get => _server;
            set => _server = value;
        }
        public static CoopClient? Client
        {
            get => _client;
            set => _client = value;
        }

        /// <summary>Enables hidden, deterministic two-client dogfood automation.</summary>
        public static bool IsTestMode
        {
            // Not set by ApplyCommandLineFlags and not cleared by Reset.
            get => _isTestMode;
            set => _isTestMode = value;
        }
        /// <summary>Optional stable ready/join/save marker path for client test runs.</summary>
        public static string? TestOutputPath
        {
            get => _testOutputPath;
            set => _testOutputPath = value;
        }
        /// <summary>Runs the automated host/client state loop without clicking Multiplayer.</summary>
        public static bool TestAutoRun
        {
            get => _testAutoRun;
            set => _testAutoRun = value;
        }
        /// <summary>
        /// Defaults to 2, and TestReadyTimeoutSeconds defaults to 120. Neither value is
        /// range-checked here, so zero or negative values reach readers unchanged.
        /// </summary>
        public static float TestAutoDelaySeconds
        {
            get => _testAutoDelaySeconds;
            set => _testAutoDelaySeconds = value;
        }

        public static float TestReadyTimeoutSeconds
        {
            get => _testReadyTimeoutSeconds;
            set => _testReadyTimeoutSeconds = value;
        }
        public static string TestSuiteName
        {
            get => _testSuiteName;
            set => _testSuiteName = value;
        }
        /// <summary>
        /// Optional save name the client driver should request before Campaign.Current exists. This keeps
        /// result stamping valid before MBSaveLoad fires, independently of load-diagnostics capture.
        /// </summary>
        public static string TestAutoLoadSaveName
        {
            get => _testAutoLoadSaveName;
            set => _testAutoLoadSaveName = value;
        }
        /// <summary>Client-only hidden probe: request Spectator, then later request GameplayClient.</summary>
        public static bool TestSpectatorTakeoverSoak
        {
            get => _testSpectatorTakeoverSoak;
            set => _testSpectatorTakeoverSoak = value;
        }
        /// <summary>
        /// Gameplay chat lines for join/connect errors and save progress. Defaults off so throttle box stays empty.
        /// </summary>
        public static bool ShowVerboseInGameMessages
        {
            get => _showVerboseInGameMessages;
            set => _showVerboseInGameMessages = value;
        }

        /// <summary>
        /// Legacy debug hotkeys (F9/F10/F11/End). Off by default so dogfood can't flood the SP command bus with [BT TP] logs;
        /// enable with launch arg <c>--coop-hotkeys</c> for local debugging only.
        /// </summary>
        public static bool EnableDebugHotkeys
        {
            get => _enableDebugHotkeys;
            set => _enableDebugHotkeys = value;
        }

        /// <summary>
        /// Set only by --battlelink-use-packet-endpoint, with no environment variable. Reset is the
        /// one place in this class that clears it.
        /// </summary>
        public static bool BattleLinkUsePacketEndpointOverride
        {
            get => _battleLinkUsePacketEndpointOverride;
            set => _battleLinkUsePacketEndpointOverride = value;
        }

        /// <summary>
        /// Enables verbose BT logs that are useful for one-off repro analysis but should not run during
        /// ordinary 30-minute dogfood sessions. Errors and explicit warning paths still log unconditionally.
        /// </summary>
        public static bool EnableVerboseLogging
        {
            // Set only by the --coop-verbose launch flag. No environment variable feeds it.
            get => _enableVerboseLogging;
            set => _enableVerboseLogging = value;
        }

        /// <summary>
        /// Set only by --bt-client-encounter-suppression-detail. No environment variable feeds it.
        /// </summary>
        public static bool EnableClientEncounterSuppressionDetailLogging
        {
            get => _enableClientEncounterSuppressionDetailLogging;
            set => _enableClientEncounterSuppressionDetailLogging = value;
        }

        /// <summary>
        /// Tier-2 recorder-disable causal probe: runs a setter-identical content-based relocator stack immediately
        /// before Module.EditDataWithBackupAndEncryption in SingleSave() on one wave only (OpenBattle).
        /// </summary>
        public static bool Tier2RecorderProbeEnabled
        {
            // Turned on by --bt-tier2-recorder-probe and also by each of the -flip, -backup and
            // --bt-tier2-full-bootstrap flags. Any one of the four enables the probe.
            get => _tier2RecorderProbeEnabled;
            set => _tier2RecorderProbeEnabled = value;
        }

        /// <summary>
        /// Set by --bt-tier2-recorder-probe-flip and by --bt-tier2-full-bootstrap. Both of those
        /// flags also switch on Tier2RecorderProbeEnabled.
        /// </summary>
        public static bool Tier2RecorderProbeFlipGameType
        {
            get => _tier2RecorderProbeFlipGameType;
            set => _tier2RecorderProbeFlipGameType = value;
        }

        /// <summary>
        /// When enabled, the Tier-2 recorder-disable probe performs the identical relocator flip and then ALSO
        /// schedules one content-based (pre-open / post-close) backup-disable toggle.
        /// </summary>
        public static bool Tier2RecorderProbeBackupEnabled
        {
            // --bt-tier2-recorder-probe-backup sets this together with the probe itself, but not
            // the game-type flip.
            get => _tier2RecorderProbeBackupEnabled;
            set => _tier2RecorderProbeBackupEnabled = value;
        }

        /// <summary>
        /// Indirect stand-in for "host's longer MelManager.Init pass" (the asymmetry the boolean report
        /// cannot see directly). When enabled, the probe invokes
        /// SubModule.s_mainModuleToManage.LoadResourcesLazy(fallbackToNativeLoad: true) once per probe
        /// (gated per OpenBattle/CloseBattle wave) immediately before the relocator stack is applied,
        /// which forces ResourceLoader.LoadAssemInMemory for every relocated module in PATH LOAD ORDER
        /// rather than the merge trigger's tail order.
        /// </summary>
        public static bool Tier2RecorderProbeFullBootstrap
        {
            // Only --bt-tier2-full-bootstrap sets this, and it also sets the probe and the
            // game-type flip. From the command line this never comes on without those two.
            get => _tier2RecorderProbeFullBootstrap;
            set => _tier2RecorderProbeFullBootstrap = value;
        }

        /// <summary>
        /// Breadcrumb logging for SP-native missile lifecycle (events_sync.log) — separate from the hotkey
        /// <see cref="EnableDebugHotkeys"/> so diagnostics do not re-enable unsafe F10-style teleport logic.
        /// </summary>
        public static bool EnableSpNativeCrashBreadcrumbs
        {
            // Set by --bt-spnative-crash-breadcrumbs or by the BT_SPNATIVE_CRASH_BREADCRUMBS
            // variable. Either source is enough.
            get => _enableSpNativeCrashBreadcrumbs;
            set => _enableSpNativeCrashBreadcrumbs = value;
        }

        /// <summary>
        /// Safety valve for native SP command named missiles on battle-link clients. Normal clients suppress
        /// local <c>MissilePropertiesInfo.__createMissile*</c> clone bursts and apply host missile spawn
        /// records explicitly; set this only when isolating the scalar command-log detour or comparing
        /// native behavior without client-owned projectiles.
        /// </summary>
        public static bool DisableSpNativeClientMissileSpawn
        {
            // Set by --bt-spnative-disable-client-missile-spawn or
            // BT_SPNATIVE_DISABLE_CLIENT_MISSILE_SPAWN.
            get => _disableSpNativeClientMissileSpawn;
            set => _disableSpNativeClientMissileSpawn = value;
        }

        /// <summary>
        /// Safety valve for remote NetLoc/apply playback. Keeps rejected-field diagnostics and later state ticks,
        /// but stops native <c>Agent.ApplySyncablePropertiesOrDefer</c> from publishing hostile field families.
        /// </summary>
        public static bool DisableSpNativeWieldApply
        {
            // Set by --bt-spnative-disable-wield-apply or BT_SPNATIVE_DISABLE_WIELD_APPLY.
            get => _disableSpNativeWieldApply;
            set => _disableSpNativeWieldApply = value;
        }

        /// <summary>
        /// The wield switches from here through DisableSpNativeWieldVisualRefresh each have one
        /// --bt-spnative-disable-wield- flag and one BT_SPNATIVE_DISABLE_WIELD_ variable. Their
        /// suffixes are setindex, update-stats, try-wield, sheath and visual-refresh. Either source
        /// turns the switch on.
        /// </summary>
        public static bool DisableSpNativeWieldSetIndexAsClient
        {
            get => _disableSpNativeWieldSetIndexAsClient;
            set => _disableSpNativeWieldSetIndexAsClient = value;
        }

        public static bool DisableSpNativeWieldUpdateAgentStats
        {
            get => _disableSpNativeWieldUpdateAgentStats;
            set => _disableSpNativeWieldUpdateAgentStats = value;
        }

        public static bool DisableSpNativeWieldTryWield
        {
            get => _disableSpNativeWieldTryWield;
            set => _disableSpNativeWieldTryWield = value;
        }

        public static bool DisableSpNativeWieldSheath
        {
            get => _disableSpNativeWieldSheath;
            set => _disableSpNativeWieldSheath = value;
        }

        public static bool DisableSpNativeWieldVisualRefresh
        {
            get => _disableSpNativeWieldVisualRefresh;
            set => _disableSpNativeWieldVisualRefresh = value;
        }

        /// <summary>
        /// Set by --bt-spnative-log-wield-visual-success or BT_SPNATIVE_LOG_WIELD_VISUAL_SUCCESS.
        /// </summary>
        public static bool EnableSpNativeWieldVisualSuccessLogging
        {
            get => _enableSpNativeWieldVisualSuccessLogging;
            set => _enableSpNativeWieldVisualSuccessLogging = value;
        }

        /// <summary>
        /// Set by --bt-spnative-battle-lod-diagnostics or BT_SPNATIVE_BATTLE_LOD_DIAGNOSTICS.
        /// </summary>
        public static bool EnableSpNativeBattleLodDistanceDiagnostics
        {
            get => _enableSpNativeBattleLodDistanceDiagnostics;
            set => _enableSpNativeBattleLodDistanceDiagnostics = value;
        }

        /// <summary>
        /// Set by --bt-spnative-disable-emergency-teleport or
        /// BT_SPNATIVE_DISABLE_EMERGENCY_TELEPORT.
        /// </summary>
        public static bool DisableSpNativeEmergencyTeleport
        {
            get => _disableSpNativeEmergencyTeleport;
            set => _disableSpNativeEmergencyTeleport = value;
        }

        /// <summary>
        /// Final safety valve for native SP battle-link kind 5. When true, the Harmony prefix still observes
        /// TargetAuthority payloads and updates pending snapshots/deferrals, but never applies position/action
        /// goals or parent follow state locally. This is for proving whether remaining kind-5 repulse arcs come
        /// from native target-authority application rather than packet ingress, NetLoc playback, or agent apply.
        /// </summary>
        public static bool DisableSpNativeTargetAuthorityApply
        {
            // Set by --bt-spnative-disable-target-authority-apply or
            // BT_SPNATIVE_DISABLE_TARGET_AUTHORITY_APPLY.
            get => _disableSpNativeTargetAuthorityApply;
            set => _disableSpNativeTargetAuthorityApply = value;
        }

        /// <summary>
        /// Set by --bt-spnative-log-target-authority-suppression or
        /// BT_SPNATIVE_LOG_TARGET_AUTHORITY_SUPPRESSION.
        /// </summary>
        public static bool EnableSpNativeTargetAuthoritySuppressionDetailLogging
        {
            get => _enableSpNativeTargetAuthoritySuppressionDetailLogging;
            set => _enableSpNativeTargetAuthoritySuppressionDetailLogging = value;
        }

        /// <summary>
        /// The next four switches each pair a --bt-spnative-disable- flag with a
        /// BT_SPNATIVE_DISABLE_ variable. The suffixes are dead-agent-quarantine,
        /// end-battle-missile-suppress, state-movement-apply and foot-catchup.
        /// </summary>
        public static bool DisableSpNativeDeadAgentQuarantine
        {
            get => _disableSpNativeDeadAgentQuarantine;
            set => _disableSpNativeDeadAgentQuarantine = value;
        }

        public static bool DisableSpNativeEndBattleMissileSuppress
        {
            get => _disableSpNativeEndBattleMissileSuppress;
            set => _disableSpNativeEndBattleMissileSuppress = value;
        }

        public static bool DisableSpNativeStateMovementApply
        {
            get => _disableSpNativeStateMovementApply;
            set => _disableSpNativeStateMovementApply = value;
        }

        public static bool DisableSpNativeFootCatchup
        {
            get => _disableSpNativeFootCatchup;
            set => _disableSpNativeFootCatchup = value;
        }

        /// <summary>
        /// Starts true through its backing field. The --bt-spnative-disable-client-main-fallback
        /// flag and BT_SPNATIVE_DISABLE_CLIENT_MAIN_FALLBACK can only confirm that. The host-owned
        /// and client-owned fallbacks below behave the same way.
        /// </summary>
        public static bool DisableSpNativeClientMainAgentFallback
        {
            get => _disableSpNativeClientMainAgentFallback;
            set => _disableSpNativeClientMainAgentFallback = value;
        }

        public static bool DisableSpNativeHostOwnedFallback
        {
            get => _disableSpNativeHostOwnedFallback;
            set => _disableSpNativeHostOwnedFallback = value;
        }

        public static bool DisableSpNativeClientOwnedFallback
        {
            get => _disableSpNativeClientOwnedFallback;
            set => _disableSpNativeClientOwnedFallback = value;
        }

        /// <summary>
        /// Set only by --bt-spnative-defer-owner-formation-remap. Unlike its neighbours it has no
        /// environment variable.
        /// </summary>
        public static bool DeferSpNativeOwnerFormationRemap
        {
            get => _deferSpNativeOwnerFormationRemap;
            set => _deferSpNativeOwnerFormationRemap = value;
        }

        public static bool SpNativeHostAuthoritativeClientSpawn
        {
            get => _spNativeHostAuthoritativeClientSpawn;
            set => _spNativeHostAuthoritativeClientSpawn = value;
        }

        public static bool SpNativeHostAuthoritativeHideoutBandits
        {
            get => _spNativeHostAuthoritativeHideoutBandits;
            set => _spNativeHostAuthoritativeHideoutBandits = value;
        }

        public static bool SpNativeHostAuthoritativeHideoutReinforcements
        {
            get => _spNativeHostAuthoritativeHideoutReinforcements;
            set => _spNativeHostAuthoritativeHideoutReinforcements = value;
        }

        /// <summary>
        /// Set by --bt-spnative-log-spawn-guard or BT_SPNATIVE_LOG_SPAWN_GUARD.
        /// </summary>
        public static bool EnableSpNativeSpawnGuardDetailLogging
        {
            get => _enableSpNativeSpawnGuardDetailLogging;
            set => _enableSpNativeSpawnGuardDetailLogging = value;
        }

        /// <summary>
        /// The mission-end, scoreboard and siege-contour switches each take a
        /// --bt-spnative-disable- flag or the matching BT_SPNATIVE_DISABLE_ variable.
        /// </summary>
        public static bool DisableSpNativeClientMissionEndSuppression
        {
            get => _disableSpNativeClientMissionEndSuppression;
            set => _disableSpNativeClientMissionEndSuppression = value;
        }

        public static bool DisableSpNativeScoreboardSuppression
        {
            get => _disableSpNativeScoreboardSuppression;
            set => _disableSpNativeScoreboardSuppression = value;
        }

        public static bool DisableSpNativeClientSiegeContourGuard
        {
            get => _disableSpNativeClientSiegeContourGuard;
            set => _disableSpNativeClientSiegeContourGuard = value;
        }

        /// <summary>
        /// The performance switches from here on take --bt-perf- flags or BT_PERF_ variables with
        /// matching names. Example: --bt-perf-disable-logging and BT_PERF_DISABLE_LOGGING both set
        /// DisableBtLoggingForPerf.
        /// </summary>
        public static bool DisableAiPositionSyncForPerf
        {
            get => _disableAiPositionSyncForPerf;
            set => _disableAiPositionSyncForPerf = value;
        }

        public static bool DisableBtLoggingForPerf
        {
            get => _disableBtLoggingForPerf;
            set => _disableBtLoggingForPerf = value;
        }

        public static bool EnablePerfInstrumentation
        {
            get => _enablePerfInstrumentation;
            set => _enablePerfInstrumentation = value;
        }

        public static bool EnableAiInterpolationPartyCacheForPerf
        {
            get => _enableAiInterpolationPartyCacheForPerf;
            set => _enableAiInterpolationPartyCacheForPerf = value;
        }

        public static bool DisableAiInterpolationPartyCacheForPerf
        {
            get => _disableAiInterpolationPartyCacheForPerf;
            set => _disableAiInterpolationPartyCacheForPerf = value;
        }

        /// <summary>
        /// The disable switch always wins over the enable switch. Example: by default enable is
        /// true and disable is false, giving true. Adding --bt-perf-disable-ai-interp-cache makes
        /// it false, even if --bt-perf-ai-interp-cache is also given.
        /// </summary>
        public static bool UseAiInterpolationPartyCache
        {
            get => EnableAiInterpolationPartyCacheForPerf && !DisableAiInterpolationPartyCacheForPerf;
        }

        public static bool EnableAiInterpolationSingleVisualWriteForPerf
        {
            get => _enableAiInterpolationSingleVisualWriteForPerf;
            set => _enableAiInterpolationSingleVisualWriteForPerf = value;
        }

        public static bool EnableAiInterpolationSkipTinyMoveForPerf
        {
            get => _enableAiInterpolationSkipTinyMoveForPerf;
            set => _enableAiInterpolationSkipTinyMoveForPerf = value;
        }

        public static bool EnableAiInterpolationHzLimiterForPerf
        {
            get => _enableAiInterpolationHzLimiterForPerf;
            set => _enableAiInterpolationHzLimiterForPerf = value;
        }

        public static bool DisablePartyMapClientPartyCacheForPerf
        {
            get => _disablePartyMapClientPartyCacheForPerf;
            set => _disablePartyMapClientPartyCacheForPerf = value;
        }

        public static bool DisableHarmonyEncounterSuppressionForPerf
        {
            get => _disableHarmonyEncounterSuppressionForPerf;
            set => _disableHarmonyEncounterSuppressionForPerf = value;
        }

        public static bool DisableHarmonyMapEventGuardsForPerf
        {
            get => _disableHarmonyMapEventGuardsForPerf;
            set => _disableHarmonyMapEventGuardsForPerf = value;
        }

        public static bool DisableHarmonyFinanceHooksForPerf
        {
            get => _disableHarmonyFinanceHooksForPerf;
            set => _disableHarmonyFinanceHooksForPerf = value;
        }

        public static bool DisableHarmonyWorldPartySuppressionForPerf
        {
            get => _disableHarmonyWorldPartySuppressionForPerf;
            set => _disableHarmonyWorldPartySuppressionForPerf = value;
        }

        /// <summary>
        /// True after the client applies a host-sent <see cref="BattleLinkStart"/> until the matching
        /// mission launch or a local mission/encounter surface wins
        /// again. Gates screen-manager handoff guards that were blocking host-synced
        /// encounter entry.
        /// </summary>
        public static bool BattleLinkPending
        {
            get => _battleLinkPending;
            set => _battleLinkPending = value;
        }

        /// <summary>
        /// Reset sets this to null, and the resync clear leaves it as it is.
        /// </summary>
        public static string? BattleLinkBattleId
        {
            get => _battleLinkBattleId;
            set => _battleLinkBattleId = value;
        }

        /// <summary>
        /// True while both sides are authoritatively inside the same embedded-native battle. Keeps the
        /// client briefly outside the generic engagement hold after the host-led battle enters Playing/TWBT
        /// without polluting the normal remote-ahead guard.
        /// </summary>
        public static bool InSpNativeBattle
        {
            get => _inSpNativeBattle;
            set => _inSpNativeBattle = value;
        }

        /// <summary>
        /// Reset sets this to null, and the resync clear leaves it as it is, like InSpNativeBattle.
        /// </summary>
        public static string? SpNativeBattleId
        {
            get => _spNativeBattleId;
            set => _spNativeBattleId = value;
        }

        /// <summary>
        /// Client-local BattleSide.None overlay mode. True when this client joined an in-progress SP-native
        /// battle and should render/spectate with local ownership forced to BattleSide.None.
        /// </summary>
        public static bool SpNativeBattleSpectatorOnly
        {
            get => _spNativeBattleSpectatorOnly;
            set => _spNativeBattleSpectatorOnly = value;
        }

        /// <summary>
        /// True after the client applies a host-sent <see cref="FriendlyPvpDuelStart"/>. While active,
        /// the client keeps normal encounter / main-menu surfaces available even though remote battle
        /// state is still live; this lets co-op friendly duels open immediately rather than waiting for
        /// the generic SP-native no-dual-surface guard to clear.
        /// </summary>
        public static bool InFriendlyPvpDuel
        {
            get => _inFriendlyPvpDuel;
            set => _inFriendlyPvpDuel = value;
        }

        /// <summary>
        /// Cleared to null by both Reset and the resync clear.
        /// </summary>
        public static string? FriendlyPvpDuelId
        {
            get => _friendlyPvpDuelId;
            set => _friendlyPvpDuelId = value;
        }

        /// <summary>StringId of the well-known ghost hero used to construct ghost parties.</summary>
        public static string GhostHeroStringId
        {
            get => _ghostHeroStringId;
            set => _ghostHeroStringId = value;
        }

        /// <summary>
        /// Cleared to an empty string by both Reset and the resync clear.
        /// </summary>
        public static string RemoteClanStringId
        {
            get => _remoteClanStringId;
            set => _remoteClanStringId = value;
        }

        /// <summary>
        /// Parse BT CLI flags into <see cref="CoopSession"/> (called once from subgame Harmony patch).
        /// </summary>
        public static void ApplyCommandLineFlags(string[]? args)
        {
            // With null args the method returns before the environment variables below are read,
            // so no BT_ variable takes effect on that call. An empty array still reaches them.
            if (args == null)
            {
                return;
            }

            // Each argument must equal a flag exactly apart from letter case. A flag with a value
            // suffix such as =1 matches nothing and is ignored. Repeats are harmless because every
            // branch only assigns true.
            foreach (string arg in args)
            {
                // Two spellings map to the same switch here, and likewise for the hotkey flag
                // below.
                if (string.Equals(arg, "--coop-chat", System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(arg, "--coop-verbose-chat", System.StringComparison.OrdinalIgnoreCase))
                {
                    ShowVerboseInGameMessages = true;
                }
                else if (string.Equals(arg, "--coop-hotkeys", System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(arg, "--coop-debug-hotkeys", System.StringComparison.OrdinalIgnoreCase))
                {
                    EnableDebugHotkeys = true;
                }
                else if (string.Equals(arg, "--battlelink-use-packet-endpoint", System.StringComparison.OrdinalIgnoreCase))
                {
                    BattleLinkUsePacketEndpointOverride = true;
                }
                else if (string.Equals(arg, "--coop-verbose", System.StringComparison.OrdinalIgnoreCase))
                {
                    EnableVerboseLogging = true;
                }
                else if (string.Equals(arg, "--bt-client-encounter-suppression-detail", System.StringComparison.OrdinalIgnoreCase))
                {
                    EnableClientEncounterSuppressionDetailLogging = true;
                }
                else if (string.Equals(arg, "--bt-tier2-recorder-probe", System.StringComparison.OrdinalIgnoreCase))
                {
                    Tier2RecorderProbeEnabled = true;
                }
                else if (string.Equals(arg, "--bt-tier2-recorder-probe-flip", System.StringComparison.OrdinalIgnoreCase))
                {
                    // The flip flag also enables the base probe, so the flip never runs with the
                    // probe itself off.
                    Tier2RecorderProbeEnabled = true;
                    Tier2RecorderProbeFlipGameType = true;
                }
                else if (string.Equals(arg, "--bt-tier2-recorder-probe-backup", System.StringComparison.OrdinalIgnoreCase))
                {
                    Tier2RecorderProbeEnabled = true;
                    Tier2RecorderProbeBackupEnabled = true;
                }
                else if (string.Equals(arg, "--bt-tier2-full-bootstrap", System.StringComparison.OrdinalIgnoreCase))
                {
                    // One flag turns on three switches, so passing it alone is the same as passing
                    // the probe, flip and full-bootstrap settings together.
                    Tier2RecorderProbeEnabled = true;
                    Tier2RecorderProbeFlipGameType = true;
                    Tier2RecorderProbeFullBootstrap = true;
                }
                else if (string.Equals(arg, "--bt-spnative-crash-breadcrumbs", System.StringComparison.OrdinalIgnoreCase))
                {
                    EnableSpNativeCrashBreadcrumbs = true;
                }
                else if (string.Equals(arg, "--bt-spnative-disable-client-missile-spawn", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisableSpNativeClientMissileSpawn = true;
                }
                else if (string.Equals(arg, "--bt-spnative-disable-wield-apply", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisableSpNativeWieldApply = true;
                }
                else if (string.Equals(arg, "--bt-spnative-disable-wield-setindex", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisableSpNativeWieldSetIndexAsClient = true;
                }
                else if (string.Equals(arg, "--bt-spnative-disable-wield-update-stats", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisableSpNativeWieldUpdateAgentStats = true;
                }
                else if (string.Equals(arg, "--bt-spnative-disable-wield-try-wield", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisableSpNativeWieldTryWield = true;
                }
                else if (string.Equals(arg, "--bt-spnative-disable-wield-sheath", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisableSpNativeWieldSheath = true;
                }
                else if (string.Equals(arg, "--bt-spnative-disable-wield-visual-refresh", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisableSpNativeWieldVisualRefresh = true;
                }
                else if (string.Equals(arg, "--bt-spnative-log-wield-visual-success", System.StringComparison.OrdinalIgnoreCase))
                {
                    EnableSpNativeWieldVisualSuccessLogging = true;
                }
                else if (string.Equals(arg, "--bt-spnative-battle-lod-diagnostics", System.StringComparison.OrdinalIgnoreCase))
                {
                    EnableSpNativeBattleLodDistanceDiagnostics = true;
                }
                else if (string.Equals(arg, "--bt-spnative-disable-emergency-teleport", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisableSpNativeEmergencyTeleport = true;
                }
                else if (string.Equals(arg, "--bt-spnative-disable-target-authority-apply", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisableSpNativeTargetAuthorityApply = true;
                }
                else if (string.Equals(arg, "--bt-spnative-log-target-authority-suppression", System.StringComparison.OrdinalIgnoreCase))
                {
                    EnableSpNativeTargetAuthoritySuppressionDetailLogging = true;
                }
                else if (string.Equals(arg, "--bt-spnative-disable-dead-agent-quarantine", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisableSpNativeDeadAgentQuarantine = true;
                }
                else if (string.Equals(arg, "--bt-spnative-disable-end-battle-missile-suppress", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisableSpNativeEndBattleMissileSuppress = true;
                }
                else if (string.Equals(arg, "--bt-spnative-disable-state-movement-apply", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisableSpNativeStateMovementApply = true;
                }
                else if (string.Equals(arg, "--bt-spnative-disable-foot-catchup", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisableSpNativeFootCatchup = true;
                }
                else if (string.Equals(arg, "--bt-spnative-disable-client-main-fallback", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisableSpNativeClientMainAgentFallback = true;
                }
                else if (string.Equals(arg, "--bt-spnative-disable-host-owned-fallback", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisableSpNativeHostOwnedFallback = true;
                }
                else if (string.Equals(arg, "--bt-spnative-disable-client-owned-fallback", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisableSpNativeClientOwnedFallback = true;
                }
                else if (string.Equals(arg, "--bt-spnative-defer-owner-formation-remap", System.StringComparison.OrdinalIgnoreCase))
                {
                    DeferSpNativeOwnerFormationRemap = true;
                }
                else if (string.Equals(arg, "--bt-spnative-log-spawn-guard", System.StringComparison.OrdinalIgnoreCase))
                {
                    EnableSpNativeSpawnGuardDetailLogging = true;
                }
                else if (string.Equals(arg, "--bt-spnative-disable-client-mission-end-suppression", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisableSpNativeClientMissionEndSuppression = true;
                }
                else if (string.Equals(arg, "--bt-spnative-disable-scoreboard-suppression", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisableSpNativeScoreboardSuppression = true;
                }
                else if (string.Equals(arg, "--bt-spnative-disable-client-siege-contour-guard", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisableSpNativeClientSiegeContourGuard = true;
                }
                else if (string.Equals(arg, "--bt-perf-disable-ai-position-sync", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisableAiPositionSyncForPerf = true;
                }
                else if (string.Equals(arg, "--bt-perf-disable-logging", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisableBtLoggingForPerf = true;
                }
                else if (string.Equals(arg, "--bt-perf-instrumentation", System.StringComparison.OrdinalIgnoreCase))
                {
                    EnablePerfInstrumentation = true;
                }
                else if (string.Equals(arg, "--bt-perf-ai-interp-cache", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Because the enable switch already starts true, this branch changes nothing
                    // unless code reset the switch to false earlier.
                    EnableAiInterpolationPartyCacheForPerf = true;
                }
                else if (string.Equals(arg, "--bt-perf-disable-ai-interp-cache", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisableAiInterpolationPartyCacheForPerf = true;
                }
                else if (string.Equals(arg, "--bt-perf-ai-interp-single-visual-write", System.StringComparison.OrdinalIgnoreCase))
                {
                    EnableAiInterpolationSingleVisualWriteForPerf = true;
                }
                else if (string.Equals(arg, "--bt-perf-ai-interp-skip-tiny-move", System.StringComparison.OrdinalIgnoreCase))
                {
                    EnableAiInterpolationSkipTinyMoveForPerf = true;
                }
                else if (string.Equals(arg, "--bt-perf-ai-interp-hz-limiter", System.StringComparison.OrdinalIgnoreCase))
                {
                    EnableAiInterpolationHzLimiterForPerf = true;
                }
                else if (string.Equals(arg, "--bt-perf-disable-partymap-client-cache", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisablePartyMapClientPartyCacheForPerf = true;
                }
                else if (string.Equals(arg, "--bt-perf-disable-harmony-encounter-suppression", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisableHarmonyEncounterSuppressionForPerf = true;
                }
                else if (string.Equals(arg, "--bt-perf-disable-harmony-mapevent-guards", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisableHarmonyMapEventGuardsForPerf = true;
                }
                else if (string.Equals(arg, "--bt-perf-disable-harmony-finance-hooks", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisableHarmonyFinanceHooksForPerf = true;
                }
                else if (string.Equals(arg, "--bt-perf-disable-harmony-worldparty-suppression", System.StringComparison.OrdinalIgnoreCase))
                {
                    DisableHarmonyWorldPartySuppressionForPerf = true;
                }
            }

            // Environment variables are ORed in after the argument loop. They can add a switch the
            // arguments did not set but can never clear one, so a variable set to 0 leaves an
            // argument-set switch true. Only SP-native and performance switches have variables.
            // The chat, hotkey, packet-endpoint, verbose, encounter-detail, Tier-2 probe and
            // owner-formation-remap switches come from arguments alone.
            EnableSpNativeCrashBreadcrumbs |= EnvFlagBool("BT_SPNATIVE_CRASH_BREADCRUMBS");
            DisableSpNativeClientMissileSpawn |= EnvFlagBool("BT_SPNATIVE_DISABLE_CLIENT_MISSILE_SPAWN");
            DisableSpNativeWieldApply |= EnvFlagBool("BT_SPNATIVE_DISABLE_WIELD_APPLY");
            DisableSpNativeWieldSetIndexAsClient |= EnvFlagBool("BT_SPNATIVE_DISABLE_WIELD_SETINDEX");
            DisableSpNativeWieldUpdateAgentStats |= EnvFlagBool("BT_SPNATIVE_DISABLE_WIELD_UPDATE_STATS");
            DisableSpNativeWieldTryWield |= EnvFlagBool("BT_SPNATIVE_DISABLE_WIELD_TRY_WIELD");
            DisableSpNativeWieldSheath |= EnvFlagBool("BT_SPNATIVE_DISABLE_WIELD_SHEATH");
            DisableSpNativeWieldVisualRefresh |= EnvFlagBool("BT_SPNATIVE_DISABLE_WIELD_VISUAL_REFRESH");
            EnableSpNativeWieldVisualSuccessLogging |= EnvFlagBool("BT_SPNATIVE_LOG_WIELD_VISUAL_SUCCESS");
            EnableSpNativeBattleLodDistanceDiagnostics |= EnvFlagBool("BT_SPNATIVE_BATTLE_LOD_DIAGNOSTICS");
            DisableSpNativeEmergencyTeleport |= EnvFlagBool("BT_SPNATIVE_DISABLE_EMERGENCY_TELEPORT");
            DisableSpNativeTargetAuthorityApply |= EnvFlagBool("BT_SPNATIVE_DISABLE_TARGET_AUTHORITY_APPLY");
            EnableSpNativeTargetAuthoritySuppressionDetailLogging |= EnvFlagBool("BT_SPNATIVE_LOG_TARGET_AUTHORITY_SUPPRESSION");
            DisableSpNativeDeadAgentQuarantine |= EnvFlagBool("BT_SPNATIVE_DISABLE_DEAD_AGENT_QUARANTINE");
            DisableSpNativeEndBattleMissileSuppress |= EnvFlagBool("BT_SPNATIVE_DISABLE_END_BATTLE_MISSILE_SUPPRESS");
            DisableSpNativeStateMovementApply |= EnvFlagBool("BT_SPNATIVE_DISABLE_STATE_MOVEMENT_APPLY");
            DisableSpNativeFootCatchup |= EnvFlagBool("BT_SPNATIVE_DISABLE_FOOT_CATCHUP");
            DisableSpNativeClientMainAgentFallback |= EnvFlagBool("BT_SPNATIVE_DISABLE_CLIENT_MAIN_FALLBACK");
            DisableSpNativeHostOwnedFallback |= EnvFlagBool("BT_SPNATIVE_DISABLE_HOST_OWNED_FALLBACK");
            DisableSpNativeClientOwnedFallback |= EnvFlagBool("BT_SPNATIVE_DISABLE_CLIENT_OWNED_FALLBACK");
            EnableSpNativeSpawnGuardDetailLogging |= EnvFlagBool("BT_SPNATIVE_LOG_SPAWN_GUARD");
            DisableSpNativeClientMissionEndSuppression |= EnvFlagBool("BT_SPNATIVE_DISABLE_CLIENT_MISSION_END_SUPPRESSION");
            DisableSpNativeScoreboardSuppression |= EnvFlagBool("BT_SPNATIVE_DISABLE_SCOREBOARD_SUPPRESSION");
            DisableSpNativeClientSiegeContourGuard |= EnvFlagBool("BT_SPNATIVE_DISABLE_CLIENT_SIEGE_CONTOUR_GUARD");
            DisableAiPositionSyncForPerf |= EnvFlagBool("BT_PERF_DISABLE_AI_POSITION_SYNC");
            DisableBtLoggingForPerf |= EnvFlagBool("BT_PERF_DISABLE_LOGGING");
            EnablePerfInstrumentation |= EnvFlagBool("BT_PERF_INSTRUMENTATION");
            EnableAiInterpolationPartyCacheForPerf |= EnvFlagBool("BT_PERF_AI_INTERP_CACHE");
            DisableAiInterpolationPartyCacheForPerf |= EnvFlagBool("BT_PERF_DISABLE_AI_INTERP_CACHE");
            EnableAiInterpolationSingleVisualWriteForPerf |= EnvFlagBool("BT_PERF_AI_INTERP_SINGLE_VISUAL_WRITE");
            EnableAiInterpolationSkipTinyMoveForPerf |= EnvFlagBool("BT_PERF_AI_INTERP_SKIP_TINY_MOVE");
            EnableAiInterpolationHzLimiterForPerf |= EnvFlagBool("BT_PERF_AI_INTERP_HZ_LIMITER");
            DisablePartyMapClientPartyCacheForPerf |= EnvFlagBool("BT_PERF_DISABLE_PARTYMAP_CLIENT_CACHE");
            DisableHarmonyEncounterSuppressionForPerf |= EnvFlagBool("BT_PERF_DISABLE_HARMONY_ENCOUNTER_SUPPRESSION");
            DisableHarmonyMapEventGuardsForPerf |= EnvFlagBool("BT_PERF_DISABLE_HARMONY_MAPEVENT_GUARDS");
            DisableHarmonyFinanceHooksForPerf |= EnvFlagBool("BT_PERF_DISABLE_HARMONY_FINANCE_HOOKS");
            DisableHarmonyWorldPartySuppressionForPerf |= EnvFlagBool("BT_PERF_DISABLE_HARMONY_WORLDPARTY_SUPPRESSION");
        }

        /// <summary>
        /// Reads one environment variable as a boolean. After trimming, 1, true, yes or on in any
        /// letter case mean true. Anything else, including unset, empty, 0, false, off or 2, means
        /// false. Example: " On " trims to On and matches on, giving true.
        /// </summary>
        private static bool EnvFlagBool(string name)
        {
            string? raw = System.Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            raw = raw.Trim();
            return raw == "1"
                || raw.Equals("true", System.StringComparison.OrdinalIgnoreCase)
                || raw.Equals("yes", System.StringComparison.OrdinalIgnoreCase)
                || raw.Equals("on", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Enters host mode and starts listening. Calling it again while already hosting with a
        /// Server object returns at once.
        /// </summary>
        public static void StartHost(CoopHostMode hostMode = CoopHostMode.DirectIp)
        {
            // The guard needs both the flag and the object. IsHost true with a null Server still
            // goes on to create one. A Server kept from an earlier failed start is reused and
            // started again rather than replaced.
            if (IsHost && Server != null)
                return;
            IsHost = true;
            IsClient = false;
            HostMode = hostMode;
            ActiveTransport = CoopTransportKind.None;
            // The diagnostic log and telemetry are reset before the server starts, so a start
            // failure is written to the fresh log.
            global::Diagnostics.DiagnosticLog2.InitializeLog();
            TelemetryLog.ResetState();
            try
            {
                if (Server == null)
                {
                    Server = new CoopServer();
                }
                Server.Start();
            }
            catch (System.Exception ex)
            {
                // On failure only IsHost is rolled back. IsClient stays false, HostMode keeps the
                // requested mode, ActiveTransport stays None, and no SessionStarted event is sent.
                global::Diagnostics.DiagnosticLog2.WriteLine("[BT] Host start failed error=" +
                    ex.GetType().Name + ": " + ex.Message);
                IsHost = false;
                return;
            }
            // Reached only after Server.Start returns. The event records the host mode, State and
            // whether Campaign.Current exists at this moment.
            TelemetryLog.SafeInvoke(() => TelemetryLog.LogEvent(
                "SessionStarted",
                TelemetryLog.CreateField("role", "Host"),
                TelemetryLog.CreateField("hostMode", hostMode),
                TelemetryLog.CreateField("transportIntent", "listen"),
                TelemetryLog.CreateField("state", State),
                TelemetryLog.CreateField("campaignLoaded", TaleWorlds.CampaignSystem.Campaign.Current != null),
                TelemetryLog.CreateField("sharedSaveMode", SharedSaveMode)));
        }

        /// <summary>
        /// True only for a pure host, with IsClient false, in the Hosting_NoSave state when the
        /// request is local. Example: a host in Hosting_NoSave with isRemoteRequest true gets
        /// false, and the same host with a local request gets true.
        /// </summary>
        internal static bool IsNoSaveHostingActive(bool isRemoteRequest)
        {
            return IsHost && !IsClient && State == CoopSessionState.Hosting_NoSave && !isRemoteRequest;
        }

        public static void StartClient(string ip, CoopSessionRole requestedRole = CoopSessionRole.GameplayClient)
        {
            // Returns early only when an existing client reports IsConnected. A client object that
            // exists but is disconnected goes through the whole setup again, and Connect is called
            // on the same instance.
            if (IsClient && Client != null && Client.IsConnected)
                return;
            IsClient = true;
            IsHost = false;
            // Normalises the role: only Spectator is kept, and any other value, including Unknown,
            // becomes GameplayClient.
            RequestedSessionRole = requestedRole == CoopSessionRole.Spectator
                ? CoopSessionRole.Spectator
                : CoopSessionRole.GameplayClient;
            // The accepted role is cleared here, so during connection IsSpectator rests on the
            // requested role alone.
            AcceptedSessionRole = CoopSessionRole.Unknown;
            // Empty or whitespace input becomes loopback, and the address is stored before
            // connecting, so HostIp holds it even if Connect throws.
            HostIp = string.IsNullOrWhiteSpace(ip) ? "127.0.0.1" : ip;
            ActiveTransport = CoopTransportKind.LiteNetLibDirect;
            global::Diagnostics.DiagnosticLog2.InitializeLog();
            TelemetryLog.ResetState();
            try
            {
                if (Client == null)
                {
                    Client = new CoopClient();
                }
                // Any exception from construction or Connect is discarded without a log line here.
                // IsClient stays true and the SessionStarted event below is still sent, so a
                // failed connect shows only in the client's own connection state.
                Client.Connect(HostIp);
            }
            catch
            {
            }
            // Records the requested role and the transport chosen above along with State and
            // campaign presence.
            TelemetryLog.SafeInvoke(() => TelemetryLog.LogEvent(
                "SessionStarted",
                TelemetryLog.CreateField("role", "Client"),
                TelemetryLog.CreateField("requestedRole", RequestedSessionRole),
                TelemetryLog.CreateField("transportIntent", ActiveTransport),
                TelemetryLog.CreateField("state", State),
                TelemetryLog.CreateField("campaignLoaded", TaleWorlds.CampaignSystem.Campaign.Current != null),
                TelemetryLog.CreateField("sharedSaveMode", SharedSaveMode)));
        }

        /// <summary>
        /// Follows the same sequence as StartClient, but records the host's Steam id and the relay
        /// transport and calls ConnectSteam. HostIp is left as it was.
        /// </summary>
        public static void StartSteamClient(ulong hostSteamId, CoopSessionRole requestedRole = CoopSessionRole.GameplayClient)
        {
            if (IsClient && Client != null && Client.IsConnected)
                return;
            IsClient = true;
            IsHost = false;
            RequestedSessionRole = requestedRole == CoopSessionRole.Spectator
                ? CoopSessionRole.Spectator
                : CoopSessionRole.GameplayClient;
            AcceptedSessionRole = CoopSessionRole.Unknown;
            // The id is stored without any check, so zero is passed to ConnectSteam as given.
            HostSteamId = hostSteamId;
            ActiveTransport = CoopTransportKind.SteamRelay;
            global::Diagnostics.DiagnosticLog2.InitializeLog();
            TelemetryLog.ResetState();
            try
            {
                if (Client == null)
                {
                    Client = new CoopClient();
                }
                // As in StartClient, an exception here is discarded and the session-start
                // telemetry below still runs.
                Client.ConnectSteam(hostSteamId);
            }
            catch
            {
            }
            TelemetryLog.SafeInvoke(() => TelemetryLog.LogEvent(
                "SessionStarted",
                TelemetryLog.CreateField("role", "Client"),
                TelemetryLog.CreateField("requestedRole", RequestedSessionRole),
                TelemetryLog.CreateField("transportIntent", ActiveTransport),
                TelemetryLog.CreateField("state", State),
                TelemetryLog.CreateField("campaignLoaded", TaleWorlds.CampaignSystem.Campaign.Current != null),
                TelemetryLog.CreateField("sharedSaveMode", SharedSaveMode)));
        }

        /// <summary>
        /// Returns the session to idle. With stopNetworking false the Client and Server references
        /// are dropped without Stop being called on them. Diagnostic switches, test settings,
        /// HostIp and HostDisconnectedMidBattle keep their values.
        /// </summary>
        public static void Reset(bool stopNetworking = true)
        {
            // Stop the live connection BEFORE we drop the Client reference.
            if (stopNetworking)
            {
                // StopNetworking reads the Client and Server properties, so it has to run before
                // they are nulled below. In the other order it would find null and stop nothing.
                StopNetworking();
            }
            // With both references null, the next StartHost or client start builds fresh objects
            // instead of reusing these.
            Client = null;
            Server = null;
            IsHost = false;
            IsClient = false;
            // Role fields go back to the same defaults their backing fields start with.
            RequestedSessionRole = CoopSessionRole.GameplayClient;
            AcceptedSessionRole = CoopSessionRole.Unknown;
            RequestedSpectatorDisplayName = "";
            IsPaused = false;
            IsFastForward = false;
            AllowClientTimeControl = false;
            SharedSaveMode = false;
            HostMode = CoopHostMode.DirectIp;
            ActiveTransport = CoopTransportKind.None;
            HostSteamId = 0;
            SteamLobbyId = 0;
            State = CoopSessionState.Idle;
            TelemetryLog.ResetState();
            // The same per-world caches as ClearVolatileRuntimeStateForResyncLoad are cleared
            // here. Reset skips the town, world-party, lord-party, siege and trade behaviours and
            // the remote battle-presence clear that the resync path performs.
            GhostPartyIds.Clear();
            SpectatorProjectionPartyIds.Clear();
            GhostPartySpeeds.Clear();
            GhostHeroStringId = "";
            RemoteClanStringId = "";
            SyncedCaravanIds.Clear();
            global::TestCommands.WorldPartyRegistry.ClearAll();
            global::Authority.PartyLookup.ResetState();
            global::Authority.PartyRegistry.Clear();
            global::Authority.CompanionMirror.ClearMirrors();
            global::Authority.CompanionHeroGuard.ClearState();
            global::Authority.CaravanFinanceCache.Clear();
            global::Diagnostics.WarPartyFinanceBridge.ClearCache();
            ClientCaravanCreationBehavior.ResetRuntimeState();
            ClientWarPartyCreationBehavior.ResetRuntimeState();
            BattleLinkPending = false;
            BattleLinkBattleId = null;
            // Clears a launch-flag switch, so --battlelink-use-packet-endpoint no longer applies
            // after any Reset.
            BattleLinkUsePacketEndpointOverride = false;
            InSpNativeBattle = false;
            SpNativeBattleId = null;
            SpNativeBattleSpectatorOnly = false;
            InFriendlyPvpDuel = false;
            FriendlyPvpDuelId = null;
            KingdomSyncBehavior.ResetRuntimeState();
            Patches.DeferredBattleSensitiveKingdomChangeHelper.Clear();
            // The behaviour instances may be null; the null-conditional calls skip any that are.
            AiSyncBehavior.Instance?.ClearRuntimeStateForResync("session-reset");
            BattleSyncBehavior.Instance?.ClearPendingBattleAdoptions();
            PlayerInteractionBehavior.Instance?.ClearRuntimeStateForResync("session-reset");
            PvpDuelBehavior.Instance?.ClearRuntimeStateForResync("session-reset");
        }

        /// <summary>
        /// Stops the client first and then the server, each inside its own try. An exception from
        /// one is logged and neither prevents stopping the other nor aborts the caller's reset.
        /// </summary>
        private static void StopNetworking()
        {
            if (Client != null)
            {
                try
                {
                    Client.Stop();
                }
                catch (System.Exception ex)
                {
                    // Best-effort: state is already being reset by the caller.
                    global::Diagnostics.DiagnosticLog2.WriteLine("[BT] Client stop failed during session reset error=" +
                        ex.GetType().Name + ": " + ex.Message);
                }
            }
            // When both objects exist, both are stopped, since the start methods never null the
            // other role's object.
            if (Server != null)
            {
                try
                {
                    Server.Stop();
                }
                catch (System.Exception ex)
                {
                    global::Diagnostics.DiagnosticLog2.WriteLine("[BT] Host stop failed during session reset error=" +
                        ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Clears state tied to the loaded world before a resync load. It keeps the connection,
        /// roles, session State and the battle-link and SP-native battle markers. Each behaviour
        /// receives the reason string, and the same string ends the log line.
        /// </summary>
        public static void ClearVolatileRuntimeStateForResyncLoad(string reason)
        {
            GhostPartyIds.Clear();
            SpectatorProjectionPartyIds.Clear();
            GhostPartySpeeds.Clear();
            GhostHeroStringId = "";
            RemoteClanStringId = "";
            SyncedCaravanIds.Clear();
            global::TestCommands.WorldPartyRegistry.ClearAll();
            global::Authority.PartyLookup.ResetState();
            global::Authority.PartyRegistry.Clear();
            global::Authority.CompanionMirror.ClearMirrors();
            global::Authority.CompanionHeroGuard.ClearState();
            global::Authority.CaravanFinanceCache.Clear();
            global::Diagnostics.WarPartyFinanceBridge.ClearCache();
            ClientCaravanCreationBehavior.ResetRuntimeState();
            ClientWarPartyCreationBehavior.ResetRuntimeState();
            // These town, world-party, lord-party and siege clears are the calls Reset does not
            // make.
            TownSyncBehavior.Instance?.ClearPendingClientStateForResync(reason);
            WorldPartySyncBehavior.Instance?.ClearPendingClientStateForResync(reason);
            LordPartySyncBehavior.Instance?.ClearPendingClientStateForResync(reason);
            SiegeSyncBehavior.Instance?.ClearClientRuntimeStateForResync(reason);
            KingdomSyncBehavior.ResetRuntimeState();
            Patches.DeferredBattleSensitiveKingdomChangeHelper.Clear();
            AiSyncBehavior.Instance?.ClearRuntimeStateForResync(reason);
            BattleSyncBehavior.Instance?.ClearPendingBattleAdoptions();
            // Among the battle markers only the duel pair and the spectator-only overlay are
            // cleared. BattleLinkPending, InSpNativeBattle and SpNativeBattleId survive a resync.
            InFriendlyPvpDuel = false;
            FriendlyPvpDuelId = null;
            SpNativeBattleSpectatorOnly = false;
            PlayerTradeBehavior.Instance?.ClearRuntimeStateForResync(reason);
            PlayerInteractionBehavior.Instance?.ClearRuntimeStateForResync(reason);
            PvpDuelBehavior.Instance?.ClearRuntimeStateForResync(reason);
            CoopSubModule.ClearRemoteClientBattlePresence(reason);
            // Written only after every clear call returns. An exception from any of them
            // propagates and skips both the remaining clears and this line.
            global::Diagnostics.DiagnosticLog2.WriteLine("[BT RESYNC] Cleared volatile runtime state reason=" + reason);
        }

        /// <summary>
        /// Campaign work handed over from other threads runs here, on the game's main thread.
        /// </summary>
        internal static MainThreadQueue MainQueue { get; } = new MainThreadQueue();

        public static bool IsGhost(string partyId)
        {
            // Null or empty ids short-circuit to false before the lookup. The set uses the default
            // string comparer, so the match is ordinal and case-sensitive.
            return !string.IsNullOrEmpty(partyId) && GhostPartyIds.Contains(partyId);
        }

        /// <summary>
        /// An empty string when there is no main party, so callers comparing it with a real
        /// StringId get no match instead of a null.
        /// </summary>
        public static string MyPartyId => TaleWorlds.CampaignSystem.Party.MobileParty.MainParty?.StringId ?? "";

        /// <summary>
        /// A companion in the co-op companion form CompanionMirror gives a mirror of the other
        /// side's hero (and the harness fixture gives its companions): the player clan's companion
        /// with no clan of its own, on either side.
        /// </summary>
        internal static bool IsClientWorldStateMirror(TaleWorlds.CampaignSystem.Hero hero)
        {
            // All three conditions are needed: a non-null hero with no Clan whose CompanionOf is
            // the same object as Clan.PlayerClan. A companion with its own clan, or one attached
            // to another clan, returns false.
            return hero != null && hero.Clan == null && ReferenceEquals(hero.CompanionOf, TaleWorlds.CampaignSystem.Clan.PlayerClan);
        }

        /// <summary>
        /// Called when a transport goes live for this role; records the start for the logs and
        /// telemetry.
        /// </summary>
        internal static void BeginActiveSession(string role)
        {
            // Reads ActiveTransport and State when called, so they need to be set beforehand for
            // the log line and the SessionActive event to show the live values.
            global::Diagnostics.DiagnosticLog2.Info(
                $"[BT] ActiveSessionBegin role={role} transport={ActiveTransport} state={State}");
            TelemetryLog.SafeInvoke(() => TelemetryLog.LogEvent(
                "SessionActive",
                TelemetryLog.CreateField("role", role),
                TelemetryLog.CreateField("transport", ActiveTransport),
                TelemetryLog.CreateField("state", State)));
        }
    }

    /// <summary>
    /// Hands actions to the main thread and waits for them. On the main thread, or before the
    /// first drain has identified it, an action runs at once.
    /// </summary>
    internal sealed class MainThreadQueue
    {
        /// <summary>
        /// A concurrent queue shared by waiting threads and the draining thread. Each item is a
        /// wrapper built in EnqueueAndWait.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<System.Action> _pending =
            new System.Collections.Concurrent.ConcurrentQueue<System.Action>();
        /// <summary>
        /// Zero until the first Drain and overwritten with the draining thread's id on every Drain.
        /// Managed thread ids are positive, so zero means no Drain has run yet.
        /// </summary>
        private int _mainThreadId;

        /// <summary>
        /// Example: after the first Drain on thread 1, a call from thread 5 enqueues a wrapper and
        /// blocks. The next Drain on thread 1 runs the action and sets the event, and thread 5 then
        /// returns or rethrows.
        /// </summary>
        internal void EnqueueAndWait(System.Action action)
        {
            // Running inline on the main thread keeps a main-thread caller from waiting on an
            // event that only its own later Drain could set. Before any Drain, actions run on the
            // caller's thread.
            if (_mainThreadId == 0 || System.Environment.CurrentManagedThreadId == _mainThreadId)
            {
                action();
                return;
            }

            // Captured by the closure so an exception thrown on the main thread can be handed back
            // to the waiting caller.
            System.Exception error = null;
            using (var done = new System.Threading.ManualResetEventSlim(false))
            {
                // The wrapper catches everything, so Drain never sees an exception from it. It
                // sets the event in finally, so the caller is released whether the action succeeds
                // or throws.
                _pending.Enqueue(() =>
                {
                    try { action(); }
                    catch (System.Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                // Blocks with no timeout until a Drain runs the wrapper. The event is disposed
                // only after Wait returns, by which point Set has already run.
                done.Wait();
            }

            if (error != null)
            {
                // Rethrows the original exception object with its main-thread stack trace kept,
                // rather than wrapping it.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        /// <summary>
        /// Runs every queued action; called once per frame from the main thread.
        /// </summary>
        internal void Drain()
        {
            // Recording the id on each call makes whichever thread drains count as the main thread
            // for EnqueueAndWait.
            _mainThreadId = System.Environment.CurrentManagedThreadId;
            // Loops until TryDequeue finds the queue empty, so actions enqueued by other threads
            // during draining run in the same call.
            while (_pending.TryDequeue(out System.Action action))
            {
                // Actions run one at a time in enqueue order, so a slow action delays every waiter
                // queued behind it.
                action();
            }
        }
    }
}
