/*
 * Keeps campaign sieges in step between the host and clients of a co-op session, as a campaign
 * behavior that listens to the frame tick, hourly tick, party-destroyed and session-launched
 * events. Every frame, clients run menu repair and pending siege-end and engine-visual steps, and
 * the host expires guards and enforces assault-pause rules. A two-second wall-clock throttle then
 * gates heavier polling: the host polls join windows, sieges and merged siege state, and clients
 * retry deferred siege starts and poll their main party. Most state is kept per settlement string
 * id, with timestamps that pace retries and logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LiteNetLib;
using SandBox;
using SandBox.View.Map;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Extensions;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Locations;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.CampaignSystem.SiegeEvent;
using TaleWorlds.CampaignSystem.ViewModelCollection.Encyclopedia;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;
using Diagnostics;
using BTColor = TaleWorlds.Library.Color;


namespace BannerlordTogether
{
    public partial class SiegeSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Ids of the two custom wait menus registered in OnSessionLaunched: one for a client
        /// waiting in the host's siege camp, one for a client waiting inside the settlement.
        /// </summary>
        private const string ClientMergedAttackerWaitMenuId = "bt_merged_siege_attacker_wait";
        private const string ClientMergedDefenderWaitMenuId = "bt_merged_siege_wait";
        private const int HostEmptyKeepOwnerNotAttackerRecoveryMinRetries = 3;
        private const double ClientSiegePreflightDeferSeconds = 5.0;
        private const double ClientMissingSiegeLordRepairIntervalSeconds = 2.0;

        private string _clientMainPartySiegeId;
        /// <summary>
        /// The host's active merged siege: its settlement, its mode and the clan that owned the
        /// settlement before it. TryE2EBlockHostEmptyLordsHallOwnerChangeCore reads these to decide
        /// whether to act and which clan to restore.
        /// </summary>
        private string _hostActiveMergedSiegeSettlementId;
        private MergedSiegeMode _hostActiveMergedSiegeMode;
        private bool _hostActiveMergedSiegeHostCommands;
        private string _hostActiveMergedSiegeOriginalOwnerClanId;
        /// <summary>
        /// Battle id of the host's active merged siege; in this file it only appears in the test
        /// block's log line.
        /// </summary>
        private uint _hostActiveMergedSiegeBattleId;
        private bool _hostActiveMergedSiegeBattleWasSallyOut;
        private string _hostMergedDefenderSallyOutRebaseGuardSettlementId;
        private uint _hostMergedDefenderSallyOutRebaseGuardBattleId;
        private string _hostEmptyKeepNativeCompletionSettlementId;
        private string _pendingHostSpNativeLordsHallAttackerVictorySettlementId;
        private string _pendingHostSpNativeLordsHallAttackerVictorySpNativeBattleId;
        private uint _pendingHostSpNativeLordsHallAttackerVictoryBattleId;
        private string _pendingHostSpNativeLordsHallAttackerVictorySource;
        private string _hostEmptyKeepOwnerNotAttackerRetrySettlementId;
        private uint _hostEmptyKeepOwnerNotAttackerRetryBattleId;
        private int _hostEmptyKeepOwnerNotAttackerRetryCount;
        private bool _hostEmptyKeepOwnerNotAttackerRecoveryAttempted;
        private string _clientPendingMergedSiegeSettlementId;
        private MergedSiegeMode _clientPendingMergedSiegeMode;
        private string _clientWaitingMergedSiegeSettlementId;
        private MergedSiegeMode _clientWaitingMergedSiegeMode;
        private string _clientMergedSiegeOriginalOwnerClanId;
        private string _clientSuspendedMergedSiegeInterruptionSettlementId;
        private MergedSiegeMode _clientSuspendedMergedSiegeInterruptionMode;
        private string _clientSuspendedMergedSiegeInterruptionOriginalOwnerClanId;
        private string _clientSuspendedMergedSiegeInterruptionBattleId;
        private byte _clientSuspendedMergedSiegeInterruptionSourceMapEventType;
        private string _clientRecentInterruptedMergedSiegeSettlementId;
        private MergedSiegeMode _clientRecentInterruptedMergedSiegeMode;
        private string _clientRecentInterruptedMergedSiegeOriginalOwnerClanId;
        private string _clientRecentInterruptedMergedSiegeBattleId;
        private byte _clientRecentInterruptedMergedSiegeSourceMapEventType;
        private SiegeRecord? _hostExpectedMergedSiegeState;
        private SiegeRecord? _clientExpectedMergedSiegeState;
        private string _clientPreAssaultSiegeJoinWindowSettlementId;
        private string _clientPreAssaultSiegeJoinWindowMenuId;
        private string _hostMergedActiveAssaultPauseSettlementId;
        private string _suppressClientSiegeEndSettlementId;
        private string _clientEncounterPromotedSiegeSettlementId;
        private string _pendingClientDefenderAssaultSettlementId;
        private string _pendingClientDefenderAssaultAttackerPartyId;
        private uint _pendingClientDefenderAssaultBattleId;
        private string _hostAiLedMergedAttackerWaitDiagnosticsSettlementId;
        private string _hostAiLedMergedAttackerWaitStatusLoggedSettlementId;

        /// <summary>
        /// Snapshots keyed by settlement id. AcquireHostPreAssaultSiegeJoinWindow adds one only
        /// when the key is missing, so an existing snapshot is never overwritten there.
        /// </summary>
        private readonly Dictionary<string, SiegeSnapshot> _activeSiegeSnapshots = new Dictionary<string, SiegeSnapshot>();
        private readonly Dictionary<string, SiegeEngineEntry[]> _deferredClientSiegeEngineVisuals = new Dictionary<string, SiegeEngineEntry[]>(StringComparer.Ordinal);
        /// <summary>
        /// Client-side siege starts that could not be applied yet. OnTick retries each one on every
        /// wall-clock poll and removes it only once the apply succeeds, so a failing entry stays
        /// queued.
        /// </summary>
        private readonly Dictionary<string, SiegeEventChangedPacket> _pendingSiegeStarts = new Dictionary<string, SiegeEventChangedPacket>();
        /// <summary>
        /// Cleared as a whole in OnMobilePartyDestroyed whenever a ghost party is destroyed, not
        /// per settlement.
        /// </summary>
        private readonly HashSet<string> _clientInitiatedSieges = new HashSet<string>();
        private readonly Dictionary<string, SiegeEventChangedPacket> _pendingClientSiegeStarts = new Dictionary<string, SiegeEventChangedPacket>();
        private readonly Dictionary<string, DateTime> _pendingClientSiegeStartAddedUtc = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly HashSet<string> _hostDeferredSiegeEndSettlements = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _hostFrozenSettlementSyncIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, HashSet<string>> _hostFrozenSettlementInvalidatedPartyIds = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        private readonly HashSet<string> _pendingClientSiegeEndApplies = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _pendingClientSiegeEndMainPartyTeardowns = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _clientPostSiegeMenuSafetyCleanedSettlements = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _clientGhostVisualSnapshotIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTime> _clientRecentSiegeStartSentUtc = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _clientSiegeFingerprints = new Dictionary<string, string>();
        private readonly Dictionary<string, DateTime> _pendingMergedSiegeTakeoversUtc = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// Host pre-assault join windows: settlement id mapped to the UTC time of the latest
        /// acquire or refresh. HostPollPreAssaultSiegeJoinWindows measures the TTL from that time.
        /// </summary>
        private readonly Dictionary<string, DateTime> _hostPreAssaultSiegeJoinWindowsUtc = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// DateTime.MinValue as the starting value of these timestamps means any current time is
        /// already past them.
        /// </summary>
        private DateTime _hostMergedDefenderSallyOutRebaseGuardUntilUtc = DateTime.MinValue;
        private readonly HashSet<string> _hostMergedDefenderSallyOutRebaseGuardPartyIds = new HashSet<string>(StringComparer.Ordinal);
        private DateTime _nextPendingHostSpNativeLordsHallAttackerVictoryLogUtc = DateTime.MinValue;
        private DateTime _hostEmptyKeepOwnerNotAttackerRetryStartedUtc = DateTime.MinValue;
        private DateTime _nextHostEmptyKeepOwnerNotAttackerRetryLogUtc = DateTime.MinValue;
        private DateTime _clientRecentInterruptedMergedSiegeRecordedUtc = DateTime.MinValue;
        private readonly HashSet<string> _clientInterruptedMergedSiegeTerminalCleanupKeys = new HashSet<string>(StringComparer.Ordinal);
        private DateTime _nextHostMergedSiegeValidationLogUtc = DateTime.MinValue;
        private DateTime _nextClientMergedSiegeValidationLogUtc = DateTime.MinValue;
        private DateTime _clientPreAssaultSiegeJoinWindowNextRefreshUtc = DateTime.MinValue;
        private DateTime _nextClientDefenderMenuRepairUtc = DateTime.MinValue;
        private readonly Dictionary<string, DateTime> _clientSiegeStartPreflightDeferredUntilUtc = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTime> _clientDefenderMenuRepairDeferredUntilUtc = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTime> _nextClientMissingSiegeLordRepairUtc = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private DateTime _nextClientMergedWaitMenuRefreshUtc = DateTime.MinValue;
        private DateTime _clientEncounterPromotedSiegeUntilUtc = DateTime.MinValue;
        private readonly Dictionary<uint, string> _clientDefenderAssaultDefenderSyncGuardsByBattle = new Dictionary<uint, string>();
        private readonly Dictionary<string, uint> _clientDefenderAssaultDefenderSyncGuardsBySettlement = new Dictionary<string, uint>(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTime> _nextClientMergedAttackerWaitCoherenceLogUtc = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private DateTime _hostAiLedMergedAttackerWaitStartedUtc = DateTime.MinValue;
        private DateTime _nextHostAiLedMergedAttackerWaitStallLogUtc = DateTime.MinValue;

        /// <summary>
        /// Set by the constructor, so the most recently built behavior wins. The static wrappers
        /// reach it through a null-conditional call and fall back to false when none exists.
        /// </summary>
        public static SiegeSyncBehavior Instance { get; private set; }
        public SiegeSyncBehavior()
        {
            Instance = this;
        }
        /// <summary>
        /// Test-mode host helper. An empty or null settlement id, a client, or a non-test session
        /// leaves the static field untouched; otherwise the id is stored for the drift hook and
        /// logged.
        /// </summary>
        public static void ArmE2EHostMergedAttackerParticipantDriftOnce(string settlementId)
        {
            if (!CoopSession.IsTestMode || !CoopSession.IsHost || string.IsNullOrEmpty(settlementId))
                return;

            _e2eHostMergedAttackerParticipantDriftSettlementId = settlementId;
            DiagnosticLog2.WriteLine("[SIEGE E2E] ArmedHostParticipantDrift settlement=" + settlementId);
        }

        /// <summary>
        /// Test-only helper. Arms a guard that restores the original owner when the native owner
        /// change fires for the host's active merged attacker siege.
        /// </summary>
        public static bool ArmE2EHostEmptyLordsHallOwnerNotAttackerBlock()
        {
            // Clients and non-test sessions return false without arming, so the block can only
            // affect a test-mode host.
            if (!CoopSession.IsTestMode || !CoopSession.IsHost)
                return false;

            _e2eBlockHostEmptyLordsHallNativeCompletion = true;
            DiagnosticLog2.WriteLine("[SIEGE E2E] ArmedHostEmptyLordsHallOwnerNotAttackerBlock");
            return true;
        }

        /// <summary>
        /// Static entry point for the owner-change hook; returns true only when the core method put
        /// the original owner back.
        /// </summary>
        public static bool TryE2EBlockHostEmptyLordsHallOwnerChange(Settlement settlement, Hero newOwner, Hero oldOwner, string source)
        {
            return Instance?.TryE2EBlockHostEmptyLordsHallOwnerChangeCore(settlement, newOwner, oldOwner, source) ?? false;
        }

        /// <summary>
        /// Returns true only after it has reassigned the town's owner clan. Any failed guard
        /// returns false and leaves ownership as the native change set it.
        /// </summary>
        private bool TryE2EBlockHostEmptyLordsHallOwnerChangeCore(Settlement settlement, Hero newOwner, Hero oldOwner, string source)
        {
            // All three conditions must hold: test mode, host role and the armed static flag.
            if (!CoopSession.IsTestMode || !CoopSession.IsHost || !_e2eBlockHostEmptyLordsHallNativeCompletion)
                return false;
            // Only towns qualify, because the restore writes Town.OwnerClan; the new owner must
            // also have a clan for the log line.
            if (settlement?.Town == null || newOwner?.Clan == null)
                return false;

            var settlementId = settlement.StringId ?? string.Empty;
            // Acts only on the settlement of the host's active merged siege and only while that
            // siege is in Attacker mode; defender-mode sieges pass through.
            if (string.IsNullOrEmpty(settlementId) ||
                !string.Equals(_hostActiveMergedSiegeSettlementId, settlementId, StringComparison.Ordinal) ||
                _hostActiveMergedSiegeMode != MergedSiegeMode.Attacker)
                return false;

            var originalOwnerClanId = _hostActiveMergedSiegeOriginalOwnerClanId ?? string.Empty;
            // The old owner's clan is preferred when its id matches the recorded original owner
            // clan id. Otherwise Clan.All is scanned for that id. For example, if the old owner
            // had changed clans before this event, the scan finds the recorded clan instead.
            var restoreTarget = oldOwner?.Clan;
            if (restoreTarget == null || !string.Equals(restoreTarget.StringId ?? string.Empty, originalOwnerClanId, StringComparison.Ordinal))
                restoreTarget = Clan.All.FirstOrDefault(c => c != null && string.Equals(c.StringId ?? string.Empty, originalOwnerClanId, StringComparison.Ordinal));

            // With no matching clan the method gives up and the native owner change stands.
            if (restoreTarget == null)
                return false;

            // Writing OwnerClan directly reverts the owner change that has just fired.
            settlement.Town.OwnerClan = restoreTarget;
            DiagnosticLog2.WriteLine("[SIEGE E2E] HostEmptyLordsHallOwnerNotAttackerBlock restored original owner after native owner event "
                + "settlement=" + settlementId
                + " newOwner=" + newOwner.Clan.StringId
                + " restoredOwner=" + restoreTarget.StringId
                + " " + $"battle={_hostActiveMergedSiegeBattleId} source={source}");
            return true;
        }

        /// <summary>
        /// Static, so these test arms outlive any single behavior instance and are shared by all
        /// instances.
        /// </summary>
        private static string _e2eHostMergedAttackerParticipantDriftSettlementId;
        private static bool _e2eBlockHostEmptyLordsHallNativeCompletion;

        /// <summary>
        /// Non-serialized listeners are not kept in save data, so they must be added each time the
        /// behavior is registered.
        /// </summary>
        public override void RegisterEvents()
        {
            CampaignEvents.TickEvent.AddNonSerializedListener(this, OnTick);
            CampaignEvents.HourlyTickEvent.AddNonSerializedListener(this, OnHourlyTick);
            CampaignEvents.MobilePartyDestroyed.AddNonSerializedListener(this, OnMobilePartyDestroyed);
            CampaignEvents.OnSessionLaunchedEvent.AddNonSerializedListener(this, OnSessionLaunched);
        }

        /// <summary>
        /// Ordering matters: per-frame work runs first, because the wall-clock throttle below
        /// returns early and would otherwise skip it on most frames.
        /// </summary>
        private void OnTick(float dt)
        {
            if (Campaign.Current == null) return;
            // Nothing runs until the session reports ready, so no sync happens during setup.
            if (!CoopSession.IsSessionReady) return;

            // Client work that runs every frame: join-window refresh, defender assault takeover,
            // pending siege-end applies, deferred engine visuals and the defender wait menu
            // refresh.
            if (CoopSession.IsClient)
            {
                RefreshClientPreAssaultSiegeJoinWindow("tick");
                TryFinalizePendingClientDefenderAssaultTakeover("tick", null);
                ProcessPendingClientSiegeEndApplies();
                ProcessDeferredClientSiegeEngineVisuals("tick");
                RefreshClientMergedDefenderWaitingMenu("tick");
            }

            // Host work that runs every frame: expiring the sally-out rebase guard, enforcing the
            // active-assault pause and completing any pending lords-hall attacker victory.
            if (CoopSession.IsHost)
            {
                ExpireHostMergedDefenderSallyOutRebaseGuard("tick");
                EnforceHostActiveAssaultPauseInvariant("tick");
                TryProcessPendingHostSpNativeLordsHallAttackerVictoryCompletion("tick");
            }

            // Wall-clock throttled sync.
            var now = DateTime.UtcNow;
            // Example: a poll at 10:00:00.0 sets the next allowed poll to 10:00:02.0, so frames in
            // between return here. Nothing below this line runs on those frames.
            if (now < _nextWallPollUtc) return;
            _nextWallPollUtc = now.AddSeconds(WallPollIntervalSeconds);

            if (CoopSession.IsHost)
            {
                // Join windows are expired before the siege and merged-state polls, so those polls
                // see windows that have already timed out removed.
                HostPollPreAssaultSiegeJoinWindows();
                HostPollSieges();
                HostPollMergedSiegeState();
                PollHostAiLedMergedAttackerWaitDiagnostics("tick");
            }

            if (CoopSession.IsClient)
            {
                if (_pendingSiegeStarts.Count > 0)
                {
                    // Keys are copied with ToList because successful entries are removed from the
                    // dictionary inside the loop.
                    foreach (var key in _pendingSiegeStarts.Keys.ToList())
                    {
                        var deferred = _pendingSiegeStarts[key];
                        if (TryApplySiegeStartOnClient(deferred, false))
                        {
                            _pendingSiegeStarts.Remove(key);
                            // Playable visual state is applied only after the start itself
                            // succeeds, using the same settlement key.
                            TryApplyClientPlayableSiegeVisualState(key, "deferred-siege-start");
                            DiagnosticLog2.WriteLine($"[SIEGE] Client: deferred siege start succeeded for {key}");
                        }
                    }
                }
                // These client polls run after deferred starts, so a start applied on this poll is
                // already visible to them.
                RefreshClientEncounterPromotedSiegeState("tick");
                TryRepairClientPlayableDefenderMenu("tick");
                ValidateClientMergedSiegeStateDiagnostics("tick");
                ClientPollMainPartySiege();
            }
        }

        // Periodic re-broadcast; only runs on the host.
        private double _lastPeriodicBroadcastHours = double.MinValue;
        private const double PeriodicIntervalHours = 1.0;
        private const double WallPollIntervalSeconds = 2.0;
        private DateTime _nextWallPollUtc = DateTime.MinValue;

        /// <summary>
        /// Host-only full resync. Example: last broadcast at campaign hour 100.0; a tick at 100.5
        /// returns early, and a tick at 101.0 broadcasts and records 101.0.
        /// </summary>
        private void OnHourlyTick()
        {
            if (!CoopSession.IsHost) return;
            if (Campaign.Current == null) return;

            var now = CampaignTime.Now.ToHours;
            if (now - _lastPeriodicBroadcastHours < PeriodicIntervalHours) return;
            _lastPeriodicBroadcastHours = now;

            BroadcastFullSyncInternal();
        }

        private void OnMobilePartyDestroyed(MobileParty party, PartyBase destroyerParty)
        {
            // Only the host tracks client-initiated sieges, and only destroyed ghost parties
            // trigger the clear.
            if (!CoopSession.IsHost) return;
            if (!CoopSession.GhostPartyIds.Contains(party.StringId)) return;

            // Every client-initiated siege is forgotten, even those unrelated to the destroyed
            // ghost.
            _clientInitiatedSieges.Clear();
            DiagnosticLog2.WriteLine($"[SIEGE] Host: ghost despawned — cleared _clientInitiatedSieges");
        }

        /// <summary>
        /// Registers the status and leave options on the native siege strategies menu and builds
        /// the two client wait menus. Each option's condition delegate decides whether it shows.
        /// </summary>
        private void OnSessionLaunched(CampaignGameStarter starter)
        {
            // Status options use index 0 so they appear first; leave options use index 9 and
            // isLeave true.
            starter.AddGameMenuOption(
                menuId: "menu_siege_strategies",
                optionId: "bt_merged_siege_wait_status",
                optionText: "{=bt_merged_siege_wait_status}You are waiting for the siege outcome.",
                condition: MergedSiegeWaitStatusCondition,
                consequence: null,
                isLeave: false,
                index: 0);

            starter.AddGameMenuOption(
                menuId: "menu_siege_strategies",
                optionId: "bt_ai_led_merged_siege_wait_status",
                optionText: "{=bt_ai_led_merged_siege_wait_status}Waiting for the AI siege leader to attack.",
                condition: HostAiLedMergedSiegeWaitStatusCondition,
                consequence: null,
                isLeave: false,
                index: 0);

            starter.AddGameMenuOption(
                menuId: "menu_siege_strategies",
                optionId: "bt_merged_siege_wait_leave",
                optionText: "{=bt_merged_siege_wait_leave}Leave merged siege",
                condition: MergedSiegeWaitLeaveCondition,
                consequence: MergedSiegeWaitLeaveConsequence,
                isLeave: true,
                index: 9);

            starter.AddGameMenu(
                ClientMergedAttackerWaitMenuId,
                "{=bt_merged_siege_wait_attacker_text}You are waiting in the host's siege camp. The host is commanding this siege. Please wait for the outcome.",
                MergedAttackerWaitMenuOnInit,
                ClientMergedWaitMenuOverlayType,
                GameMenu.MenuFlags.None);
            starter.AddGameMenuOption(
                menuId: ClientMergedAttackerWaitMenuId,
                optionId: "bt_merged_siege_wait_status_only",
                optionText: "{=bt_merged_siege_wait_status_only}Host is commanding this siege. Please wait for the outcome.",
                condition: MergedSiegeWaitStatusCondition,
                consequence: null,
                isLeave: false,
                index: 0);
            starter.AddGameMenuOption(
                menuId: ClientMergedAttackerWaitMenuId,
                optionId: "bt_merged_siege_wait_leave",
                optionText: "{=bt_merged_siege_wait_leave}Leave merged siege",
                condition: MergedSiegeWaitLeaveCondition,
                consequence: MergedSiegeWaitLeaveConsequence,
                isLeave: true,
                index: 9);

            // The defender wait menu gets only the status option and no leave option, so a client
            // waiting inside the settlement has no way to leave from this menu.
            starter.AddGameMenu(
                ClientMergedDefenderWaitMenuId,
                "{=bt_merged_siege_wait_defender_text}You are inside the settlement. The host is commanding this siege. Please wait for the outcome.",
                MergedDefenderWaitMenuOnInit,
                ClientMergedWaitMenuOverlayType,
                GameMenu.MenuFlags.None);
            starter.AddGameMenuOption(
                menuId: ClientMergedDefenderWaitMenuId,
                optionId: "bt_merged_siege_wait_status_only",
                optionText: "{=bt_merged_siege_wait_status_only}Host is commanding this siege. Please wait for the outcome.",
                condition: MergedSiegeWaitStatusCondition,
                consequence: null,
                isLeave: false,
                index: 0);
        }

        /// <summary>
        /// The overlay is parsed from this name on every property read; Enum.TryParse is
        /// case-sensitive here, and a name that fails to parse falls back to MenuOverlayType.None.
        /// </summary>
        public const string ClientMergedWaitMenuOverlayName = "None";
        private static GameMenu.MenuOverlayType ClientMergedWaitMenuOverlayType =>
            Enum.TryParse(ClientMergedWaitMenuOverlayName, out GameMenu.MenuOverlayType overlay)
                ? overlay
                : GameMenu.MenuOverlayType.None;

        /// <summary>
        /// Releases every join window whose last acquire or refresh is older than the TTL. The keys
        /// are copied first because release removes entries from the dictionary.
        /// </summary>
        private void HostPollPreAssaultSiegeJoinWindows()
        {
            if (!CoopSession.IsHost || _hostPreAssaultSiegeJoinWindowsUtc.Count == 0)
                return;

            var now = DateTime.UtcNow;
            foreach (var kv in _hostPreAssaultSiegeJoinWindowsUtc.ToList())
            {
                // The comparison is inclusive, so a window exactly at the TTL survives until the
                // next poll.
                if (now - kv.Value <= PreAssaultSiegeJoinWindowTtl)
                    continue;

                ReleaseHostPreAssaultSiegeJoinWindow(kv.Key, "timeout");
            }
        }

        /// <summary>
        /// Opens or refreshes a host pre-assault join window. Each call resets the TTL; settlement
        /// targets are invalidated only on the first acquire, while a refresh just logs.
        /// </summary>
        private void AcquireHostPreAssaultSiegeJoinWindow(string settlementId, MergedSiegeMode mode,
            bool isActiveAssaultWindow, string menuId, string source)
        {
            if (!CoopSession.IsHost || string.IsNullOrEmpty(settlementId))
                return;

            // Only Attacker mode opens a window; any other mode is logged as declined and leaves
            // the host state unchanged.
            if (mode != MergedSiegeMode.Attacker)
            {
                DiagnosticLog2.WriteLine($"[SIEGE JOIN] HostDeclined settlement={settlementId} " +
                    $"phase=pre-assault reason=unsupported-mode:{mode} source={source}");
                return;
            }

            // Checked before the write below, because the write would always make the key present.
            bool wasFresh = !_hostPreAssaultSiegeJoinWindowsUtc.ContainsKey(settlementId);
            _hostPreAssaultSiegeJoinWindowsUtc[settlementId] = DateTime.UtcNow;

            var settlement = Settlement.Find(settlementId);
            // A snapshot is built only if the settlement currently has a siege event and none is
            // stored yet.
            if (settlement?.SiegeEvent != null && !_activeSiegeSnapshots.ContainsKey(settlementId))
                _activeSiegeSnapshots[settlementId] = BuildSiegeSnapshot(settlement, settlement.SiegeEvent);

            if (wasFresh)
            {
                DiagnosticLog2.WriteLine($"[SIEGE JOIN] HostFreezeAcquire settlement={settlementId} " +
                    $"phase=pre-assault activeAssault={isActiveAssaultWindow} menu={menuId ?? "none"} " +
                    $"source={source}");
                // Frozen-settlement targets are invalidated once per window, and the source is
                // tagged so the log shows what opened the window.
                InvalidateHostFrozenSettlementTargets(settlementId,
                    "PreAssaultSiegeJoinWindow:" + source);
            }
            else
            {
                DiagnosticLog2.WriteLine($"[SIEGE JOIN] HostFreezeRefresh settlement={settlementId} " +
                    $"phase=pre-assault activeAssault={isActiveAssaultWindow} menu={menuId ?? "none"} " +
                    $"source={source}");
            }
            // The shadow decision is logged on both the fresh and the refresh path.
            LogPreAssaultFreezeShadowDecision(settlementId, mode, menuId, source);
        }

        /// <summary>
        /// Closes a join window. A settlement with no open window returns without logging, so a
        /// timeout after an explicit release, or a double release, does nothing.
        /// </summary>
        private void ReleaseHostPreAssaultSiegeJoinWindow(string settlementId, string reason)
        {
            if (!CoopSession.IsHost || string.IsNullOrEmpty(settlementId))
                return;

            if (!_hostPreAssaultSiegeJoinWindowsUtc.Remove(settlementId))
                return;

            DiagnosticLog2.WriteLine($"[SIEGE JOIN] FreezeRelease settlement={settlementId} " +
                $"phase=pre-assault reason={reason}");
            // Runs only after the window entry has been removed, with the reason tagged by origin.
            ReleaseHostFrozenSettlementInvalidationStateIfUnfrozen(settlementId,
                "PreAssaultSiegeJoinWindow:" + reason);
            LogShadowObservation("pre-assault-freeze-release", settlementId,
                MergedSiegeMode.Attacker, "release-freeze-lease",
                reason, nameof(ReleaseHostPreAssaultSiegeJoinWindow));
        }
    }
}
