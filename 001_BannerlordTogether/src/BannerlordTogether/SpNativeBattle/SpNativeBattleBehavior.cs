/*
 * Drives the co-op live battle flow on the campaign side: it adds the "Attack!" option to the
 * encounter, join-encounter and siege-strategy menus, and gates and starts the battle from those
 * menus. It keeps process-wide static state for the battle: client hideout scene and scoreboard
 * maxima, a per-battle cache of host spawn packets that can be replayed to spectator peers,
 * test-mode markers, and a host guard armed after a terminal defeat. Packets are filtered by
 * comparing their battle id with `CoopSession.SpNativeBattleId`. `OnSessionLaunched` must run
 * first: it publishes `Instance`, which `TickApplication` needs, and registers the menus. Campaign
 * ticks then clear the guard once its map event resolves and drive reward and cleanup work.
 */
using BattleLinkCommonSvMp;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using BannerlordTogether.Patches;
using BannerlordTogether.Testing;
using Diagnostics;
using Spectating;
using TestCommands;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.SaveSystem;

namespace BannerlordTogether.SpNativeBattle
{
    public partial class SpNativeBattleBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Set in `OnSessionLaunched`; until then it is null and `TickApplication` does nothing.
        /// </summary>
        public static SpNativeBattleBehavior Instance { get; private set; }

        public static bool NextHideoutIsAmbush { get; set; }

        /// <summary>
        /// Gates `CaptureClientHideoutComposition`: no composition is recorded until the client's
        /// hideout scene has been marked as observed.
        /// </summary>
        public static bool ClientHideoutSceneObserved { get; private set; }

        // Records that the client entered its co-op hideout scene.
        public static void MarkClientHideoutSceneObserved(string sceneName)
        {
            ClientHideoutSceneObserved = true;
            // A null scene name is stored as an empty string, so readers never see null.
            ClientHideoutSceneObservedName = sceneName ?? "";
        }

        /// <summary>
        /// Returns the client hideout tracking to its starting state, including every composition
        /// maximum. Because captures only ever raise those maxima, this reset is the only way to
        /// lower them between battles. It also resets related client state in other behaviors for
        /// the current battle id.
        /// </summary>
        public static void ResetClientHideoutSceneObserved()
        {
            ClientHideoutSceneObserved = false;
            ClientHideoutSceneObservedName = "";
            ClientHideoutCompCaptured = false;
            ClientHideoutCompHostHeroes = ClientHideoutCompClientHeroes = ClientHideoutCompFallback = 0;
            ClientHideoutCompHostAgents = ClientHideoutCompClientAgents = ClientHideoutCompAttackers = 0;
            ClientHideoutCompClientMainFallback = 0;
            HideoutStageSyncBehavior.ResetClientState();
            // With no active battle id, an empty string is passed rather than null.
            Patches.HideoutAmbushReinforcementContext.ClearForBattle(CoopSession.SpNativeBattleId ?? "");
            BanditSyncBehavior.ResetSpNativeWinLatchForBattle();
        }

        public static bool ClientHideoutCompCaptured { get; private set; }
        public static int ClientHideoutCompHostHeroes { get; private set; }
        public static int ClientHideoutCompClientHeroes { get; private set; }
        public static int ClientHideoutCompFallback { get; private set; }
        public static int ClientHideoutCompHostAgents { get; private set; }
        public static int ClientHideoutCompClientAgents { get; private set; }
        public static int ClientHideoutCompAttackers { get; private set; }
        public static int ClientHideoutCompClientMainFallback { get; private set; }

        /// <summary>
        /// Records the largest value seen for each composition counter across repeated calls. For
        /// example, if one capture reads LeftLosses 3 and a later one reads 2,
        /// `ClientHideoutCompHostHeroes` stays 3. Nothing is recorded before the scene is observed
        /// or while the scoreboard reports no right-side total.
        /// </summary>
        public static void CaptureClientHideoutComposition()
        {
            if (!ClientHideoutSceneObserved)
                return;

            var comp = AgentSpawnBinder.CaptureScoreboard();
            if (comp == null || comp.RightTotal <= 0)
                return;

            // The combined fallback count is the sum of three counters, so it is at least the
            // client-main count, which is also kept on its own below.
            int fallback = AgentSpawnBinder.GetClientMainFallbackCount()
                + AgentSpawnBinder.GetHostFallbackCount()
                + AgentSpawnBinder.GetClientFallbackCount();

            ClientHideoutCompHostHeroes = Math.Max(ClientHideoutCompHostHeroes, comp.LeftLosses);
            ClientHideoutCompClientHeroes = Math.Max(ClientHideoutCompClientHeroes, comp.RightLosses);
            ClientHideoutCompFallback = Math.Max(ClientHideoutCompFallback, fallback);
            ClientHideoutCompHostAgents = Math.Max(ClientHideoutCompHostAgents, comp.RightWins);
            ClientHideoutCompClientAgents = Math.Max(ClientHideoutCompClientAgents, comp.LeftCount);
            ClientHideoutCompAttackers = Math.Max(ClientHideoutCompAttackers, comp.RightTotal);
            ClientHideoutCompClientMainFallback = Math.Max(ClientHideoutCompClientMainFallback, AgentSpawnBinder.GetClientMainFallbackCount());
            // Set only after at least one capture passed both guards above, so readers can tell
            // real zeros from "never captured".
            ClientHideoutCompCaptured = true;
        }

        private BattleCommandAssignmentPacket _bufferedCommandAssignment;
        private bool _hasBufferedCommandAssignment;
        private PendingRosterGate _pendingPreOpenRosterGate;
        private bool _resumePreOpenRosterGateOnce;
        /// <summary>
        /// The guard state is static: an active flag, the number of syncs suppressed while armed
        /// (which throttles logging), and the map event captured when the guard was armed.
        /// </summary>
        private static bool _hostTerminalDefeatRosterGuardActive;
        private static int _hostTerminalDefeatRosterGuardSuppressed;
        private static MapEvent _hostTerminalDefeatRosterGuardMapEvent;
        private static MapEvent _friendlyPvpSyntheticMapEvent;
        private static SceneIdentityPacket? _activeHostSceneIdentity;
        private static bool _e2eForceNextLordsHallEmptyDefenderRoster;
        private static bool _e2eForceNextSiegeMissionOpenBadMapState;
        private static bool _e2eSiegeMissionOpenBadMapStateApplied;
        private static bool _e2eMissionOpenGuardReportSent;
        private static bool _e2eLastMissionOpenGuardRejected;
        private static bool _e2eClientKeepDefenderPreflightCleanupObserved;
        /// <summary>
        /// These strings use the "{=id}text" localization form that `TextObject` accepts;
        /// `AttackLiveCondition` wraps some of them in `TextObject` for menu tooltips.
        /// </summary>
        private const string SpectatorShellNotReadyForLiveBattleTooltip = "{=bt_spnative_spectator_shell_not_ready}Waiting for the spectator to finish loading the save shell.";
        private const string SiegeEquipmentNotReadyTooltip = "{=bCuxzp1N}You need to wait for the siege equipment to be prepared.";
        private const string SiegeNoCommandTooltip = "{=1Hd19nq5}You are not in command of this siege.";
        private const string NoActiveMapEventTooltip = "{=bt_spnative_no_active_map_event}No Active MapEvent :(";
        private const string SiegeNoKeepDefendersTooltip = "{=bt_spnative_siege_no_keep_defenders}No healthy defenders remain in the keep.";
        private const double PreOpenRosterFreshnessWaitSeconds = 1.25;
        private const int PreOpenRosterFreshnessMaxRetries = 1;
        /// <summary>
        /// Lifetime of the terminal defeat guard, counted from arming; after it passes, the next
        /// suppression check clears the guard.
        /// </summary>
        private const double HostTerminalDefeatRosterGuardSeconds = 60.0;

        /// <summary>
        /// Returns the dictionary instance itself, so callers that change it change the shared
        /// pre-battle rosters.
        /// </summary>
        public static Dictionary<string, Dictionary<string, int>> PreBattleRosters => _preBattleRosters;

        internal static bool HostMainHeroWasPreBattleWounded => _hostPreBattleWoundedState.IsDefeated;
        internal static string HostPreBattleWoundedHeroStringId => _hostPreBattleWoundedState.PartyId;

        /// <summary>
        /// Binds the replay cache to a battle (null becomes "") and empties it under the lock, so
        /// spawns from an earlier battle can never be replayed.
        /// </summary>
        internal static void ResetHostSpawnReplayCache(string battleId)
        {
            lock (_hostSpawnReplayLock)
            {
                _hostSpawnReplayBattleId = battleId ?? "";
                _hostSpawnReplayPackets.Clear();
            }
        }

        /// <summary>
        /// Unbinds the cache from any battle as well as emptying it; a log line is written only
        /// when packets were actually dropped.
        /// </summary>
        internal static void ClearHostSpawnReplayCache(string reason)
        {
            lock (_hostSpawnReplayLock)
            {
                int count = _hostSpawnReplayPackets.Count;
                _hostSpawnReplayBattleId = "";
                _hostSpawnReplayPackets.Clear();
                if (count > 0)
                    DiagnosticLog2.Write($"[BT SPECTATOR ADMIT] cleared spawn replay cache count={count} reason={reason}");
            }
        }

        /// <summary>
        /// Host-only and only during a live battle; empty payloads are ignored. The battle id comes
        /// from the packet, then from the session. If neither has one the spawn is not cached,
        /// because replay needs a battle id to match.
        /// </summary>
        internal static void RecordHostAgentSpawnForReplay(BattleAgentSpawnPacket packet, byte[] bytes)
        {
            if (!CoopSession.IsHost || !CoopSession.InSpNativeBattle || bytes == null || bytes.Length == 0)
                return;

            string battleId = packet.BattleId ?? CoopSession.SpNativeBattleId ?? "";
            if (string.IsNullOrEmpty(battleId))
                return;

            lock (_hostSpawnReplayLock)
            {
                // Recording for a different battle rebinds the cache and discards the old entries.
                // The cache therefore holds one battle's spawns, in arrival order.
                if (!string.Equals(_hostSpawnReplayBattleId, battleId, StringComparison.Ordinal))
                {
                    _hostSpawnReplayBattleId = battleId;
                    _hostSpawnReplayPackets.Clear();
                }

                // Copy before retaining so later peers receive this exact spawn identity.
                var copy = new byte[bytes.Length];
                Buffer.BlockCopy(bytes, 0, copy, 0, bytes.Length);
                _hostSpawnReplayPackets.Add(copy);
            }
        }

        /// <summary>
        /// Sends every cached spawn for the current battle to one spectator peer and returns how
        /// many sends succeeded. For example, 5 cached packets with one failed send returns 4 and
        /// logs sent=4/5. It returns 0 for non-hosts, non-spectator peers, or when the cache is
        /// bound to another battle or is empty.
        /// </summary>
        internal static int ReplayCachedAgentSpawnsToPeer(int peerId, string reason)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null || !CoopSession.InSpNativeBattle)
                return 0;
            if (!CoopSession.Server.IsSpectatorPeer(peerId))
                return 0;

            string battleId = CoopSession.SpNativeBattleId ?? "";
            if (string.IsNullOrEmpty(battleId))
                return 0;

            byte[][] snapshot;
            lock (_hostSpawnReplayLock)
            {
                if (!string.Equals(_hostSpawnReplayBattleId, battleId, StringComparison.Ordinal) ||
                    _hostSpawnReplayPackets.Count == 0)
                {
                    return 0;
                }

                // The snapshot array references the same buffers as the cache. Taking it under the
                // lock lets the sends below run without holding the lock.
                snapshot = _hostSpawnReplayPackets.Select(bytes => bytes).ToArray();
            }

            int sent = 0;
            foreach (var bytes in snapshot)
            {
                if (CoopSession.Server.SendToPeerReliableOrdered(peerId, bytes))
                    sent++;
            }

            DiagnosticLog2.Write($"[BT SPECTATOR ADMIT] replayed spawn cache peerId={peerId} battleId={battleId} " +
                $"sent={sent}/{snapshot.Length} reason={reason}");
            return sent;
        }

        /// <summary>
        /// A spawn is dropped only when both battle ids are present and differ. A missing id on
        /// either side means the packet is kept. For example, a packet for "b2" arriving during
        /// "b3" is dropped and logged, while a packet with no id is applied.
        /// </summary>
        internal static bool ShouldDropStaleAgentSpawn(BattleAgentSpawnPacket packet, string roleTag)
        {
            string packetBattleId = packet.BattleId ?? "";
            string currentBattleId = CoopSession.SpNativeBattleId ?? "";
            if (string.IsNullOrEmpty(packetBattleId) ||
                string.IsNullOrEmpty(currentBattleId) ||
                string.Equals(packetBattleId, currentBattleId, StringComparison.Ordinal))
            {
                return false;
            }

            DiagnosticLog2.Write($"[{roleTag} SPNATIVE SPAWN] ignored stale battleId={packetBattleId} " +
                  $"current={currentBattleId} hostIdx={packet.AgentIndex}");
            return true;
        }

        /// <summary>
        /// Uses the same rule as `ShouldDropStaleAgentSpawn`, applied to death packets.
        /// </summary>
        internal static bool ShouldDropStaleAgentDeath(BattleAgentDeathPacket packet, string roleTag)
        {
            string packetBattleId = packet.BattleId ?? "";
            string currentBattleId = CoopSession.SpNativeBattleId ?? "";
            if (string.IsNullOrEmpty(packetBattleId) ||
                string.IsNullOrEmpty(currentBattleId) ||
                string.Equals(packetBattleId, currentBattleId, StringComparison.Ordinal))
            {
                return false;
            }

            DiagnosticLog2.Write($"[{roleTag} SPNATIVE DEATH] ignored stale battleId={packetBattleId} " +
                  $"current={currentBattleId} hostIdx={packet.AgentIndex}");
            return true;
        }

        /// <summary>
        /// True only if the host's main hero was wounded before the battle and `heroStringId`
        /// matches the stored id by ordinal comparison; an empty id never matches.
        /// </summary>
        internal static bool ShouldForceHostMainHeroWoundedResult(string heroStringId)
        {
            return _hostPreBattleWoundedState.IsDefeated &&
                   !string.IsNullOrEmpty(heroStringId) &&
                   string.Equals(heroStringId, _hostPreBattleWoundedState.PartyId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Test-mode only. Arming also clears the previous cleanup observation, so a later
        /// observation belongs to this run.
        /// </summary>
        internal static void ArmE2ENextLordsHallEmptyDefenderRoster()
        {
            if (!CoopSession.IsTestMode)
                return;

            _e2eForceNextLordsHallEmptyDefenderRoster = true;
            _e2eClientKeepDefenderPreflightCleanupObserved = false;
            _e2eClientKeepDefenderPreflightCleanupDetail = "";
            DiagnosticLog2.Write("[BT TEST] Armed next lord's hall SceneIdentity with empty defender roster");
        }

        /// <summary>
        /// Test-mode only. It resets the applied, report-sent and rejection markers, so the next
        /// armed open can produce exactly one fresh report.
        /// </summary>
        internal static void ArmE2ENextSiegeMissionOpenBadMapState()
        {
            if (!CoopSession.IsTestMode)
                return;

            _e2eForceNextSiegeMissionOpenBadMapState = true;
            _e2eSiegeMissionOpenBadMapStateApplied = false;
            _e2eMissionOpenGuardReportSent = false;
            _e2eLastMissionOpenGuardRejected = false;
            _e2eLastMissionOpenGuardRejectionDetail = "";
            DiagnosticLog2.Write("[BT TEST] Armed next siege mission open with bad map state");
        }

        /// <summary>
        /// One-shot consumer: the arm flag is cleared and the applied flag set.
        /// `ReportE2EMissionOpenGuardResult` requires the applied flag before it will report.
        /// </summary>
        internal static bool TryConsumeE2ENextSiegeMissionOpenBadMapState(out string detail)
        {
            detail = "";
            if (!CoopSession.IsTestMode || !_e2eForceNextSiegeMissionOpenBadMapState)
                return false;

            _e2eForceNextSiegeMissionOpenBadMapState = false;
            _e2eSiegeMissionOpenBadMapStateApplied = true;
            detail = "clear-main-party-map-event-side-before-native-siege-open";
            return true;
        }

        internal static bool E2ELastMissionOpenGuardRejected => _e2eLastMissionOpenGuardRejected;

        internal static string E2ELastMissionOpenGuardRejectionDetail => _e2eLastMissionOpenGuardRejectionDetail;

        internal static void MarkE2EMissionOpenGuardRejected(string detail)
        {
            if (!CoopSession.IsTestMode)
                return;

            _e2eLastMissionOpenGuardRejected = true;
            _e2eLastMissionOpenGuardRejectionDetail = detail ?? "";
            DiagnosticLog2.Write("[BT TEST] Observed mission open guard rejection detail=" + detail);
        }

        /// <summary>
        /// Sends at most one report per arming, and only after the bad map state was applied. The
        /// test passes only if a guard rejection was recorded and the client's live-siege state is
        /// clear. `FailReason` tells apart "no rejection seen" from "state not clear".
        /// </summary>
        internal static void ReportE2EMissionOpenGuardResult(string battleId, Exception ex = null)
        {
            if (!CoopSession.IsTestMode || !_e2eSiegeMissionOpenBadMapStateApplied || _e2eMissionOpenGuardReportSent)
                return;

            _e2eMissionOpenGuardReportSent = true;
            string clientStateDetail;
            bool clientStateClear = IsE2EClientLiveSiegeStateClear(out clientStateDetail);
            bool passed = _e2eLastMissionOpenGuardRejected && clientStateClear;
            string observed =
                $"rejected={(_e2eLastMissionOpenGuardRejected ? 1 : 0)};" +
                $"guardRejected={(_e2eLastMissionOpenGuardRejected ? 1 : 0)};" +
                $"detail={_e2eLastMissionOpenGuardRejectionDetail};" +
                $"exception={(ex == null ? "none" : ex.GetType().Name)};" +
                $"clientStateClear={(clientStateClear ? 1 : 0)};" +
                $"clientState={clientStateDetail};" +
                $"battleId={battleId}";

            // If there is no client connection, nothing is sent, but the report-sent flag is
            // already set, so this arming produces no report at all.
            CoopSession.Client?.SendTestReport(new TestReportPacket
            {
                TestId = "SpNativeLiveSiegeMissionOpenGuardRed_ClientMissionOpenGuardRejected",
                Passed = passed,
                Phase = "client-mission-open-guard",
                ExpectedValue = "1",
                ObservedValue = observed,
                FailReason = passed ? "" :
                    !_e2eLastMissionOpenGuardRejected
                        ? "native siege mission open threw before final guard rejection"
                        : "client live-siege state was not clear after guard rejection"
            });
            DiagnosticLog2.Write($"[BT TEST] SpNativeLiveSiegeMissionOpenGuardRed_ClientMissionOpenGuardRejected: immediate mission-open guard report " +
                  $"passed={(passed ? 1 : 0)} observed={observed}");
        }

        internal static void ReportE2EMissionOpenGuardResultAfterException(string battleId, Exception ex)
        {
            ReportE2EMissionOpenGuardResult(battleId, ex);
        }

        /// <summary>
        /// The state counts as clear only when all nine checks hold: out of the live battle, and
        /// with no mission, encounter, player or main-party map event, map event side, player
        /// siege, besieger camp or current settlement. The detail string records each item either
        /// way, so a failing report shows which one remained.
        /// </summary>
        private static bool IsE2EClientLiveSiegeStateClear(out string detail)
        {
            MobileParty main = MobileParty.MainParty;
            bool notInSpNative = !CoopSession.InSpNativeBattle;
            bool noMission = Mission.Current == null;
            bool noPlayerEncounter = PlayerEncounter.Current == null && PlayerEncounter.Battle == null;
            bool noPlayerMapEvent = MapEvent.PlayerMapEvent == null;
            bool noMainMapEvent = main?.MapEvent == null;
            bool noMainMapEventSide = main?.Party?.MapEventSide == null;
            bool noPlayerSiege = PlayerSiege.PlayerSiegeEvent == null;
            bool noBesiegerCamp = main?.BesiegerCamp == null;
            bool noCurrentSettlement = main?.CurrentSettlement == null;
            bool clear = notInSpNative &&
                         noMission &&
                         noPlayerEncounter &&
                         noPlayerMapEvent &&
                         noMainMapEvent &&
                         noMainMapEventSide &&
                         noPlayerSiege &&
                         noBesiegerCamp &&
                         noCurrentSettlement;

            detail =
                $"inSpNative={(!notInSpNative ? 1 : 0)}," +
                $"mission={(!noMission ? 1 : 0)}," +
                $"encounter={(PlayerEncounter.Current != null ? 1 : 0)}," +
                $"battle={PlayerEncounter.Battle?.StringId ?? "none"}," +
                $"playerMapEvent={MapEvent.PlayerMapEvent?.StringId ?? "none"}," +
                $"mainMapEvent={main?.MapEvent?.StringId ?? "none"}," +
                $"mapEventSide={(main?.Party?.MapEventSide != null ? 1 : 0)}," +
                $"playerSiege={PlayerSiege.PlayerSiegeEvent?.BesiegedSettlement?.StringId ?? "none"}," +
                $"besiegerCamp={main?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "none"}," +
                $"currentSettlement={main?.CurrentSettlement?.StringId ?? "none"}";
            return clear;
        }

        internal static bool E2EClientKeepDefenderPreflightCleanupObserved => _e2eClientKeepDefenderPreflightCleanupObserved;

        internal static string E2EClientKeepDefenderPreflightCleanupDetail => _e2eClientKeepDefenderPreflightCleanupDetail;

        internal static void MarkE2EClientKeepDefenderPreflightCleanup(string detail)
        {
            if (!CoopSession.IsTestMode)
                return;

            _e2eClientKeepDefenderPreflightCleanupObserved = true;
            _e2eClientKeepDefenderPreflightCleanupDetail = detail ?? "";
            DiagnosticLog2.Write("[BT TEST] Observed client keep defender preflight cleanup detail=" + detail);
        }

        /// <summary>
        /// The checks are ordered. The disable switch or being out of a live battle releases
        /// callbacks. A host suppresses until its mission behavior has broadcast the authoritative
        /// result. A client suppresses until its mission behavior allows release. A session that is
        /// neither host nor client always suppresses.
        /// </summary>
        public static bool ShouldSuppressScoreboardCallbacks()
        {
            if (CoopSession.DisableSpNativeScoreboardSuppression)
                return false;

            if (!CoopSession.InSpNativeBattle)
                return false;

            if (CoopSession.IsHost)
                return SpNativeBattleHostMissionBehavior.Instance?.AuthoritativeResultBroadcast != true;

            if (CoopSession.IsClient)
            {
                var clientMission = SpNativeBattleClientMissionBehavior.Instance;
                return clientMission == null || !clientMission.CanReleaseScoreboardCallbacks;
            }

            return true;
        }

        internal static bool ShouldSuppressClientMissionEndCallbacks()
        {
            // The disable switch overrides every other condition and always lets the callbacks
            // through.
            if (CoopSession.DisableSpNativeClientMissionEndSuppression)
                return false;

            bool resultReceived = SpNativeBattleClientMissionBehavior.Instance?.AuthoritativeResultReceived == true;
            // Client mission-end callbacks are suppressed whenever this side is in the battle and
            // acting as client, also before the authoritative result arrives: AllFlags ignores its
            // third flag, so resultReceived does not change the answer.
            return SpNativeEndWaitGate.AllFlags(
                CoopSession.InSpNativeBattle,
                CoopSession.IsClient,
                resultReceived);
        }

        /// <summary>
        /// Arms the guard only on a host, for a hostile battle the player side lost without the
        /// enemy retreating. It starts a 60-second window, records the battle id and current player
        /// map event, resets the suppression count, and immediately moves healthy members of ghost
        /// parties on the player's side to wounded.
        /// </summary>
        internal static void ArmHostTerminalDefeatRosterGuard(MissionResult missionResult, string battleId)
        {
            if (!CoopSession.IsHost || missionResult == null)
                return;

            // The terminal-defeat guard is for hostile battles only; friendly PvP losses are not guarded.
            if (CoopSession.InFriendlyPvpDuel)
                return;

            // Only a player-side defeat without an enemy retreat arms the guard.
            if (!missionResult.PlayerDefeated || missionResult.EnemyRetreated)
                return;

            _hostTerminalDefeatRosterGuardActive = true;
            _hostTerminalDefeatRosterGuardBattleId = battleId ?? "";
            _hostTerminalDefeatRosterGuardUntilUtc =
                DateTime.UtcNow.AddSeconds(HostTerminalDefeatRosterGuardSeconds);
            _hostTerminalDefeatRosterGuardSuppressed = 0;
            // This captured map event is compared by reference on later checks; if it is null
            // here, the first check clears the guard.
            _hostTerminalDefeatRosterGuardMapEvent = GetCurrentPlayerMapEvent();
            int woundedGhosts = WoundRemoteGhostPartiesOnPlayerSide("terminal-defeat-arm");

            DiagnosticLog2.Write($"[HOST SPNATIVE END] terminal defeat roster guard armed battleId={_hostTerminalDefeatRosterGuardBattleId} " +
                  $"battleState={missionResult.BattleState} " +
                  $"mapEvent={_hostTerminalDefeatRosterGuardMapEvent?.StringId ?? "(none)"} " +
                  $"ghostHealthyWounded={woundedGhosts}");
        }

        /// <summary>
        /// Checks run in a fixed order: expiry clears the guard, then a changed or resolved map
        /// event clears it, and only then is the sync suppressed and counted. Logging is throttled
        /// to the first suppression and every tenth one after it; for example, 25 suppressions log
        /// at 1, 10 and 20.
        /// </summary>
        internal static bool ShouldSuppressHostTerminalDefeatRemoteRosterSync(string source)
        {
            if (!_hostTerminalDefeatRosterGuardActive || !CoopSession.IsHost)
                return false;

            if (DateTime.UtcNow > _hostTerminalDefeatRosterGuardUntilUtc)
            {
                ClearHostTerminalDefeatRosterGuard("expired:" + source);
                return false;
            }

            if (!HostTerminalDefeatMapEventStillActive())
            {
                ClearHostTerminalDefeatRosterGuard("resolved:" + source);
                return false;
            }

            _hostTerminalDefeatRosterGuardSuppressed++;
            if (_hostTerminalDefeatRosterGuardSuppressed == 1 ||
                _hostTerminalDefeatRosterGuardSuppressed % 10 == 0)
            {
                DiagnosticLog2.Write($"[HOST SPNATIVE END] suppressed remote roster sync during terminal defeat aftermath " +
                      $"source={source} battleId={_hostTerminalDefeatRosterGuardBattleId} " +
                      $"count={_hostTerminalDefeatRosterGuardSuppressed}");
            }

            return true;
        }

        /// <summary>
        /// The event stays active while the player's current map event is the same object that was
        /// captured at arming; with no captured event, this reports inactive.
        /// </summary>
        private static bool HostTerminalDefeatMapEventStillActive()
        {
            MapEvent armedEvent = _hostTerminalDefeatRosterGuardMapEvent;
            if (armedEvent == null)
                return false;
            return GetCurrentPlayerMapEvent() == armedEvent;
        }

        /// <summary>
        /// Safe to call repeatedly; when the guard is already inactive it neither logs nor touches
        /// state. Otherwise every guard field returns to its unarmed value.
        /// </summary>
        private static void ClearHostTerminalDefeatRosterGuard(string reason)
        {
            if (!_hostTerminalDefeatRosterGuardActive)
                return;

            DiagnosticLog2.Write($"[HOST SPNATIVE END] terminal defeat roster guard cleared reason={reason} " +
                  $"battleId={_hostTerminalDefeatRosterGuardBattleId} " +
                  $"suppressed={_hostTerminalDefeatRosterGuardSuppressed}");
            _hostTerminalDefeatRosterGuardActive = false;
            _hostTerminalDefeatRosterGuardBattleId = "";
            _hostTerminalDefeatRosterGuardUntilUtc = DateTime.MinValue;
            _hostTerminalDefeatRosterGuardSuppressed = 0;
            _hostTerminalDefeatRosterGuardMapEvent = null;
        }

        /// <summary>
        /// While an encounter exists, its battle is returned even if that battle is null. Otherwise
        /// the global player map event is used, then the main party's map event.
        /// </summary>
        private static MapEvent GetCurrentPlayerMapEvent()
        {
            if (PlayerEncounter.Current != null)
                return PlayerEncounter.Battle;
            return MapEvent.PlayerMapEvent ??
                   (MobileParty.MainParty != null ? MobileParty.MainParty.MapEvent : null);
        }

        /// <summary>
        /// Prefers the map event captured at arming. It returns 0 when there is no event or no
        /// ghost parties. The player's side comes from the encounter, or from the main party when
        /// there is no encounter.
        /// </summary>
        private static int WoundRemoteGhostPartiesOnPlayerSide(string reason)
        {
            MapEvent mapEvent = _hostTerminalDefeatRosterGuardMapEvent ?? GetCurrentPlayerMapEvent();
            if (mapEvent == null || CoopSession.GhostPartyIds.Count == 0)
                return 0;

            BattleSideEnum playerSide = PlayerEncounter.Current?.PlayerSide
                ?? PartyBase.MainParty.Side;

            return WoundRemoteGhostPartiesOnSide(mapEvent.GetMapEventSide(playerSide), reason);
        }

        /// <summary>
        /// Only parties whose string id is in the ghost party set are touched. The result is the
        /// total number of members moved from healthy to wounded, and each touched party's before
        /// and after counts are logged.
        /// </summary>
        private static int WoundRemoteGhostPartiesOnSide(MapEventSide side, string reason)
        {
            if (side?.Parties == null)
                return 0;

            int woundedHealthyMembers = 0;
            foreach (var mapParty in side.Parties)
            {
                var party = mapParty?.Party?.MobileParty;
                if (party?.MemberRoster == null ||
                    string.IsNullOrEmpty(party.StringId) ||
                    !CoopSession.GhostPartyIds.Contains(party.StringId))
                {
                    continue;
                }

                int before = party.MemberRoster.TotalHealthyCount;
                int beforeWounded = party.MemberRoster.TotalWounded;
                woundedHealthyMembers += WoundHealthyRosterMembers(party.MemberRoster);
                int after = party.MemberRoster.TotalHealthyCount;
                DiagnosticLog2.Write($"[HOST SPNATIVE END] terminal defeat ghost roster wounded reason={reason} " +
                      $"party={party.StringId} healthy={before}->{after} wounded={beforeWounded}->{party.MemberRoster.TotalWounded}");
            }

            return woundedHealthyMembers;
        }

        /// <summary>
        /// Iterates over a `ToList` copy because `AddToCounts` changes the roster inside the loop.
        /// For each entry, healthy = Number - WoundedNumber, floored at 0. For example, 10 troops
        /// with 3 wounded gives 7, and adding 7 wounded leaves all 10 wounded.
        /// </summary>
        private static int WoundHealthyRosterMembers(TroopRoster roster)
        {
            int wounded = 0;
            foreach (var element in roster.GetTroopRoster().ToList())
            {
                var character = element.Character;
                if (character == null)
                    continue;

                int healthy = Math.Max(0, element.Number - element.WoundedNumber);
                if (healthy <= 0)
                    continue;

                // A hero is wounded through the hero object rather than the roster counts. One
                // already wounded is skipped and not counted.
                if (character.IsHero)
                {
                    var hero = character.HeroObject;
                    if (hero != null && !hero.IsWounded)
                    {
                        hero.MakeWounded(null);
                        wounded += healthy;
                    }
                }
                else
                {
                    roster.AddToCounts(character, 0, false, healthy, 0, true, -1);
                    wounded += healthy;
                }
            }

            // Clears any entries left with zero counts after the adjustments.
            roster.RemoveZeroCounts();
            return wounded;
        }

        /// <summary>
        /// The listeners are non-serialized and `SyncData` stores nothing, so none of this
        /// behavior's state is saved with the campaign.
        /// </summary>
        public override void RegisterEvents()
        {
            CampaignEvents.OnSessionLaunchedEvent.AddNonSerializedListener(this, OnSessionLaunched);
            CampaignEvents.TickEvent.AddNonSerializedListener(this, OnCampaignTick);
        }

        public override void SyncData(IDataStore dataStore)
        {
        }

        /// <summary>
        /// Application-level tick entry point; it calls through `Instance`, so it has no effect
        /// before the session launches.
        /// </summary>
        public static void TickApplication(float dt)
        {
            Instance?.TickPendingPreOpenRosterGate();
        }

        /// <summary>
        /// Registers the same option id, text, condition and consequence on three menus: index 4 in
        /// the encounter menus and index 1 in the siege strategy menu.
        /// </summary>
        private void OnSessionLaunched(CampaignGameStarter starter)
        {
            Instance = this;

            starter.AddGameMenuOption(
                "encounter",
                "spnative_attack",
                "{=spn_attack}Attack! (SP Co-op Battle)",
                new GameMenuOption.OnConditionDelegate(AttackLiveCondition),
                new GameMenuOption.OnConsequenceDelegate(AttackLiveConsequence),
                false, 4, false, null);

            starter.AddGameMenuOption(
                "join_encounter",
                "spnative_attack",
                "{=spn_attack}Attack! (SP Co-op Battle)",
                new GameMenuOption.OnConditionDelegate(AttackLiveCondition),
                new GameMenuOption.OnConsequenceDelegate(AttackLiveConsequence),
                false, 4, false, null);

            starter.AddGameMenuOption(
                "menu_siege_strategies",
                "spnative_attack",
                "{=spn_attack}Attack! (SP Co-op Battle)",
                new GameMenuOption.OnConditionDelegate(AttackLiveCondition),
                new GameMenuOption.OnConsequenceDelegate(AttackLiveConsequence),
                false, 1, false, null);
        }

        private void OnCampaignTick(float dt)
        {
            // The guard is also cleared here, once its map event resolves, even if no roster sync
            // ever queries it.
            if (_hostTerminalDefeatRosterGuardActive &&
                !HostTerminalDefeatMapEventStillActive())
            {
                ClearHostTerminalDefeatRosterGuard("campaign-tick-resolved");
            }

            SpNativeRewardController.ProcessClientRewardQueue();
            SpNativeRewardController.TickHostLoot();
            ClientSiegeSync.RunDeferredCleanup();
            SpNativeBattleClientMissionBehavior.TickDeferredClientHideoutCampaignStateCleanup();
        }

        /// <summary>
        /// Returning false hides the option. That happens when the live-attack policy refuses, or
        /// when the siege strategy gate fails. A handled siege assault shows the option and skips
        /// the later checks. Otherwise the option is shown but may be disabled with a tooltip.
        /// </summary>
        private bool AttackLiveCondition(MenuCallbackArgs args)
        {
            args.optionLeaveType = GameMenuOption.LeaveType.HostileAction;
            bool isClient = IsGameplayClientParticipatingInCurrentBattle();
            bool spectatorShellActive = CoopSession.Server?.HasSpectators == true;
            bool hasReadyClient = CoopSession.Server?.HasReadySpectators == true;

            if (!ClientGhostPolicy.CanShowLiveAttack(
                    CoopSession.IsHost,
                    CoopSession.IsActive,
                    CoopSession.BattleLinkPending,
                    CoopSession.InSpNativeBattle,
                    PlayerEncounter.Current != null || IsLiveSiegeAssaultMenuContext(),
                    isClient,
                    spectatorShellActive,
                    hasReadyClient))
            {
                return false;
            }

            bool handledLiveSiegeAssault;
            if (!ApplyLiveSiegeStrategyAssaultGate(args, out handledLiveSiegeAssault))
            {
                return false;
            }
            if (handledLiveSiegeAssault)
            {
                return true;
            }

            // An encounter without a battle map event leaves nothing to fight, so the option stays
            // visible but disabled, and the admission log is written once.
            if (PlayerEncounter.Current != null && PlayerEncounter.Battle == null)
            {
                LogVillageAdmissionNoMapEventOnce();
                args.IsEnabled = false;
                args.Tooltip = new TextObject(NoActiveMapEventTooltip);
                return true;
            }

            // Village or raid status is checked only on the host side. Such battles skip the
            // requirement for a ready spectator shell; other host battles stay disabled until one
            // is ready.
            bool villageOrRaidEncounter = !isClient && IsCurrentPlayerEncounterVillageOrRaidBattle();
            if (!isClient && !villageOrRaidEncounter &&
                !ClientGhostPolicy.IsSpectatorShellReady(isClient, hasReadyClient))
            {
                args.IsEnabled = false;
                args.Tooltip = new TextObject(SpectatorShellNotReadyForLiveBattleTooltip);
                return true;
            }

            return true;
        }

        /// <summary>
        /// Siege preparation must succeed before the battle starts; on failure the reason is logged
        /// and shown in yellow. Any exception is caught, logged and shown in red, so it does not
        /// escape the menu callback.
        /// </summary>
        private void AttackLiveConsequence(MenuCallbackArgs args)
        {
            try
            {
                string failureReason;
                if (!TryPrepareLiveSiegeStrategyAssault(out failureReason))
                {
                    DiagnosticLog2.Write($"[HOST SPNATIVE SIEGE] AttackLiveConsequence blocked: {failureReason}");
                    InformationManager.DisplayMessage(new InformationMessage(
                        $"[Live Battle] Cannot start co-op siege: {failureReason}",
                        new TaleWorlds.Library.Color(1f, 0.85f, 0.35f, 1f)));
                    return;
                }

                StartLiveBattle();
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Write($"[HOST SPNATIVE] AttackLiveConsequence failed: {ex}");
                InformationManager.DisplayMessage(new InformationMessage(
                    $"[Live Battle] Failed to start: {ex.Message}",
                    new TaleWorlds.Library.Color(1f, 0f, 0f, 1f)));
            }
        }
    }
}
