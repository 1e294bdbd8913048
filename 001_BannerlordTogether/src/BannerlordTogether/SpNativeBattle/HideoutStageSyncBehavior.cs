/*
 * Keeps the client's hideout mission in step with the host by sending stage events over the coop
 * session and replaying them locally. On the host, the Broadcast methods build a
 * HideoutStagePacket stamped with the battle id and the host's UTC ticks and send it reliably to
 * all peers. On a client, ApplyStage checks the battle id, works out lag from the timestamp and
 * dispatches by kind. A regular-assault cinematic start is held as pending state until the boss
 * index from BossDialogStart and the local agents and teams are ready, retried by
 * PollRegularAssaultCinematicStartIfPending for up to 8 seconds. Boss dialogs lock the client's
 * main agent until BossDialogEnd or a 45-second recovery poll, and ambush battle starts invoke the
 * game's own transition by reflection. All state is static, and ResetClientState returns it to its
 * starting values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Diagnostics;
using BannerlordTogether.Network;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using SandBox.Missions.MissionLogics.Hideout;

namespace BannerlordTogether.SpNativeBattle
{
    /// <summary>
    /// Instance methods send and apply stages, but every field they touch is static, so all state
    /// is shared across instances and lasts until ResetClientState.
    /// </summary>
    public sealed class HideoutStageSyncBehavior
    {
        public static HideoutStageSyncBehavior Instance { get; private set; }

        /// <summary>
        /// Creates the shared instance on the first call; later calls leave the existing instance
        /// unchanged.
        /// </summary>
        public static void Initialize()
        {
            if (Instance == null)
            {
                Instance = new HideoutStageSyncBehavior();
            }
        }

        /// <summary>
        /// Host-side count of stage packets that were serialized and handed to the server without
        /// throwing; ResetClientState also zeroes it.
        /// </summary>
        public static int HostStagesBroadcast { get; private set; }
        /// <summary>
        /// Client-side record of the most recent packet with a known kind, written at the end of
        /// ApplyStage whether or not that kind's handler acted on it.
        /// </summary>
        public static int ClientStagesApplied { get; private set; }
        public static byte ClientLastStageKind { get; private set; }
        public static long ClientLastHostUtcTicks { get; private set; }
        public static long ClientLastAppliedUtcTicks { get; private set; }
        public static float ClientLastTransitionDuration { get; private set; }
        public static float ClientLastStateDuration { get; private set; }
        public static float ClientLastCinematicDuration { get; private set; }
        /// <summary>
        /// Lag in seconds as returned by ComputeLagSeconds, so always within 0 to 5.
        /// </summary>
        public static float ClientLastLagCompensationSeconds { get; private set; }
        public static bool ClientLastIsAmbush { get; private set; }
        /// <summary>
        /// -1 when the packet carried no boss, which is the case for every kind except
        /// BossDialogStart.
        /// </summary>
        public static int ClientLastBossAgentIndex { get; private set; }
        /// <summary>
        /// Set by ApplyStage after the matching handler runs and cleared only by ResetClientState,
        /// so each flag records that such a packet was seen at least once.
        /// </summary>
        public static bool ClientObservedCinematicStart { get; private set; }
        public static bool ClientObservedBossDialogStart { get; private set; }
        public static bool ClientObservedBossDialogEnd { get; private set; }
        /// <summary>
        /// Unlike the other observed flags, this is set inside ApplyAmbushBattleStart and only when
        /// the reflected transition call returned without throwing; once true it makes later
        /// AmbushBattleStart packets be ignored.
        /// </summary>
        public static bool ClientObservedAmbushBattleStart { get; private set; }
        /// <summary>
        /// True only while the reflected ChangeHideoutMissionModeToBattle call runs, so code that
        /// runs during that call can tell the transition was driven by the host packet.
        /// </summary>
        public static bool IsApplyingHostAmbushBattleStart { get; private set; }
        public static int ClientAmbushBattleStartApplied { get; private set; }
        public static int ClientLocalAmbushBattleTransitionSuppressions { get; private set; }
        public static int ClientLastAmbushBattleStartAreaIndex { get; private set; }
        /// <summary>
        /// Regular-assault cinematic counters: starts counts StartCinematic calls that returned,
        /// callbacks counts fade-out callbacks, finishes counts end callbacks, and failures counts
        /// both the 8-second timeout and StartCinematic exceptions.
        /// </summary>
        public static int ClientRegularAssaultCinematicStarts { get; private set; }
        public static int ClientRegularAssaultCinematicCallbacks { get; private set; }
        public static int ClientRegularAssaultCinematicFinishes { get; private set; }
        public static int ClientRegularAssaultCinematicStartFailures { get; private set; }
        public static int ClientFollowerMissionTickSuppressions { get; private set; }
        public static int ClientAssaultCheckBattleResolvedSuppressions { get; private set; }
        public static int ClientUnexpectedLocalAssaultBossBattleSyncs { get; private set; }

        /// <summary>
        /// Counter hooks for code outside this class; each only increments its counter and has no
        /// other effect.
        /// </summary>
        public static void RecordFollowerSuppression() { ClientFollowerMissionTickSuppressions++; }
        public static void RecordClientAssaultCheckBattleResolvedSuppression() { ClientAssaultCheckBattleResolvedSuppressions++; }
        public static void RecordUnexpectedLocalAssaultBossBattleSync() { ClientUnexpectedLocalAssaultBossBattleSyncs++; }
        public static void RecordClientLocalAmbushBattleTransitionSuppression() { ClientLocalAmbushBattleTransitionSuppressions++; }

        /// <summary>
        /// UTC ticks when the client locked its main agent for a boss dialog; 0 means no lock is
        /// waiting for recovery.
        /// </summary>
        private static long _clientBossDialogLockedAtUtcTicks;
        /// <summary>
        /// Host-side agent index of the boss taken from a regular-assault BossDialogStart; while it
        /// is -1 a pending cinematic start keeps deferring.
        /// </summary>
        private static int _clientBossAgentIndex = -1;
        /// <summary>
        /// Seconds after the lock before PollBossDialogRecoveryIfStuck gives control back without a
        /// BossDialogEnd.
        /// </summary>
        private const double ClientBossDialogLockRecoveryTimeoutSeconds = 45.0;

        /// <summary>
        /// Pending state for a regular-assault CinematicStart that could not be applied yet: the
        /// packet, its lag, when it was received and the earliest time of the next retry.
        /// _fcPendingCinematicStartApplied stays true after one successful start until
        /// ResetClientState, so later CinematicStart packets are stored but
        /// TryApplyPendingRegularAssaultCinematicStart returns at once for them.
        /// </summary>
        private static bool _fcPendingCinematicStart;
        private static HideoutStagePacket _fcPendingCinematicStartPacket;
        private static float _fcPendingCinematicStartLagCompensationSeconds;
        private static long _fcPendingCinematicStartAtUtcTicks;
        private static long _fcPendingCinematicStartDeferredUntilUtcTicks;
        private static bool _fcPendingCinematicStartApplied;
        /// <summary>
        /// Age limit, measured from receipt, after which a pending start is dropped and counted as
        /// a failure; the retry interval below is the gap enforced after each deferral.
        /// </summary>
        private const double FcPendingCinematicStartTimeoutSeconds = 8.0;
        private const double FcPendingCinematicStartRetryIntervalSeconds = 0.25;

        /// <summary>
        /// Intended to be polled on a client; gives player control back if a boss dialog lock has
        /// lasted 45 seconds without a BossDialogEnd having been observed.
        /// </summary>
        public static void PollBossDialogRecoveryIfStuck()
        {
            if (CoopSession.IsHost)
            {
                return;
            }

            if (_clientBossDialogLockedAtUtcTicks == 0)
            {
                return;
            }

            // ClientObservedBossDialogEnd stays true from the first BossDialogEnd until
            // ResetClientState, so after that point this poll always returns here.
            if (ClientObservedBossDialogEnd)
            {
                return;
            }

            // Example: locked at T and polled at T+44.9 s returns below; polled at T+45 s or later
            // proceeds to recovery.
            TimeSpan elapsed = DateTime.UtcNow - new DateTime(_clientBossDialogLockedAtUtcTicks, DateTimeKind.Utc);
            if (elapsed.TotalSeconds < ClientBossDialogLockRecoveryTimeoutSeconds)
            {
                return;
            }

            // Without a main agent there is nothing to unlock, so the latch is cleared to stop
            // further attempts for this lock.
            Agent mainAgent = Mission.Current?.MainAgent;
            if (mainAgent == null)
            {
                _clientBossDialogLockedAtUtcTicks = 0;
                DiagnosticLog2.WriteLine("[CLIENT HIDEOUT STAGE] boss-dialog lock recovery skipped: no MainAgent " +
                         $"(elapsed={elapsed.TotalSeconds:F1}s) - clearing latch");
                return;
            }

            try
            {
                // The latch is cleared after the controller assignment succeeds, and the catch
                // below clears it as well, so recovery is attempted once per lock either way.
                mainAgent.Controller = AgentControllerType.Player;
                _clientBossDialogLockedAtUtcTicks = 0;
                DiagnosticLog2.WriteLine($"[CLIENT HIDEOUT STAGE] boss-dialog lock recovery: BossDialogEnd never arrived " +
                         $"after {elapsed.TotalSeconds:F1}s - restored MainAgent idx={mainAgent.Index}");

                // The on-screen notice is best effort; a failure to show it is swallowed so it
                // does not reach the outer catch after control was already restored.
                try
                {
                    InformationManager.DisplayMessage(
                        new InformationMessage(
                            "[BT] Boss-dialog timeout: input restored. Finish the fight to end the mission.",
                            new TaleWorlds.Library.Color(1f, 0.6f, 0.3f, 1f)));
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine("[CLIENT HIDEOUT STAGE] boss-dialog lock recovery threw: " + ex.GetBaseException().Message);
                _clientBossDialogLockedAtUtcTicks = 0;
            }
        }

        /// <summary>
        /// Retry driver for the deferred regular-assault cinematic start. It does nothing on the
        /// host, outside a battle, when nothing is pending, after a start has succeeded, or before
        /// the retry time set by DeferPendingRegularAssaultCinematicStart.
        /// </summary>
        public static void PollRegularAssaultCinematicStartIfPending()
        {
            if (!CoopSession.IsClient || !CoopSession.InSpNativeBattle)
            {
                return;
            }

            if (!_fcPendingCinematicStart || _fcPendingCinematicStartApplied)
            {
                return;
            }

            // A deadline of 0, as set when the packet is received, always passes this check.
            if (DateTime.UtcNow.Ticks < _fcPendingCinematicStartDeferredUntilUtcTicks)
            {
                return;
            }

            TryApplyPendingRegularAssaultCinematicStart("poll");
        }

        /// <summary>
        /// Returns every static field to its starting value, including the host broadcast counter
        /// and the -1 sentinels for the boss and ambush area indexes, so counters, latches and
        /// pending state all start fresh.
        /// </summary>
        internal static void ResetClientState()
        {
            HostStagesBroadcast = 0;
            ClientStagesApplied = 0;
            ClientLastStageKind = 0xFF;
            ClientLastHostUtcTicks = 0;
            ClientLastAppliedUtcTicks = 0;
            ClientLastTransitionDuration = 0f;
            ClientLastStateDuration = 0f;
            ClientLastCinematicDuration = 0f;
            ClientLastLagCompensationSeconds = 0f;
            ClientLastIsAmbush = false;
            ClientLastBossAgentIndex = -1;
            ClientObservedCinematicStart = false;
            ClientObservedBossDialogStart = false;
            ClientObservedBossDialogEnd = false;
            ClientObservedAmbushBattleStart = false;
            IsApplyingHostAmbushBattleStart = false;
            ClientAmbushBattleStartApplied = 0;
            ClientLocalAmbushBattleTransitionSuppressions = 0;
            ClientLastAmbushBattleStartAreaIndex = -1;
            ClientRegularAssaultCinematicStarts = 0;
            ClientRegularAssaultCinematicCallbacks = 0;
            ClientRegularAssaultCinematicFinishes = 0;
            ClientRegularAssaultCinematicStartFailures = 0;
            ClientFollowerMissionTickSuppressions = 0;
            ClientAssaultCheckBattleResolvedSuppressions = 0;
            ClientUnexpectedLocalAssaultBossBattleSyncs = 0;
            _clientBossDialogLockedAtUtcTicks = 0;
            _fcPendingCinematicStart = false;
            _fcPendingCinematicStartPacket = default;
            _fcPendingCinematicStartLagCompensationSeconds = 0f;
            _fcPendingCinematicStartAtUtcTicks = 0;
            _fcPendingCinematicStartDeferredUntilUtcTicks = 0;
            _fcPendingCinematicStartApplied = false;
            _clientBossAgentIndex = -1;
        }

        /// <summary>
        /// Host: announces the cinematic start with the three stage durations the client's
        /// HideoutCinematicController should use; the client later shortens them by lag and waiting
        /// time.
        /// </summary>
        public void BroadcastCinematicStart(
            bool isAmbush,
            float transitionDuration,
            float stateDuration,
            float cinematicDuration,
            bool forceDismountAgents)
        {
            // A null battle id is sent as an empty string; ApplyStage maps a null local id the
            // same way, so both sides compare like for like.
            BroadcastStage(new HideoutStagePacket
            {
                BattleId = CoopSession.SpNativeBattleId ?? "",
                Kind = (byte)HideoutStageKind.CinematicStart,
                IsAmbush = isAmbush,
                TransitionDuration = transitionDuration,
                StateDuration = stateDuration,
                CinematicDuration = cinematicDuration,
                ForceDismountAgents = forceDismountAgents,
                HostUtcTicks = DateTime.UtcNow.Ticks,
                BossAgentIndex = -1
            }, "CinematicStart");
        }

        /// <summary>
        /// The boss index is the host's agent index; clients translate it through
        /// GetAgentByHostIndex rather than matching their own Agent.Index.
        /// </summary>
        public void BroadcastBossDialogStart(bool isAmbush, int bossAgentIndex)
        {
            BroadcastStage(new HideoutStagePacket
            {
                BattleId = CoopSession.SpNativeBattleId ?? "",
                Kind = (byte)HideoutStageKind.BossDialogStart,
                IsAmbush = isAmbush,
                HostUtcTicks = DateTime.UtcNow.Ticks,
                BossAgentIndex = bossAgentIndex
            }, "BossDialogStart");
        }

        /// <summary>
        /// Host: tells clients the boss dialog ended so they restore team hostility, assault orders
        /// and player control.
        /// </summary>
        public void BroadcastBossDialogEnd(bool isAmbush)
        {
            BroadcastStage(new HideoutStagePacket
            {
                BattleId = CoopSession.SpNativeBattleId ?? "",
                Kind = (byte)HideoutStageKind.BossDialogEnd,
                IsAmbush = isAmbush,
                HostUtcTicks = DateTime.UtcNow.Ticks,
                BossAgentIndex = -1
            }, "BossDialogEnd");
        }

        /// <summary>
        /// Always marked as ambush because ApplyAmbushBattleStart rejects packets whose IsAmbush is
        /// false; in this class the area index is only logged and stored in
        /// ClientLastAmbushBattleStartAreaIndex.
        /// </summary>
        public void BroadcastAmbushBattleStart(int areaIndex)
        {
            BroadcastStage(new HideoutStagePacket
            {
                BattleId = CoopSession.SpNativeBattleId ?? "",
                Kind = (byte)HideoutStageKind.AmbushBattleStart,
                IsAmbush = true,
                HostUtcTicks = DateTime.UtcNow.Ticks,
                BossAgentIndex = -1,
                AmbushAreaIndex = areaIndex
            }, "AmbushBattleStart");
        }

        /// <summary>
        /// Sends only from the host with a live server while CoopSession.InSpNativeBattle is true;
        /// otherwise the packet is dropped without a log entry.
        /// </summary>
        private static void BroadcastStage(HideoutStagePacket packet, string marker)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null)
            {
                return;
            }

            if (!CoopSession.InSpNativeBattle)
            {
                return;
            }

            try
            {
                // HostStagesBroadcast is incremented only after the send returns, so a throwing
                // serializer or send leaves the count unchanged and is only logged.
                CoopSession.Server.BroadcastRawReliable(Network.PacketSerializer.SerializeHideoutStage(packet));
                HostStagesBroadcast++;
                DiagnosticLog2.WriteLine($"[HOST HIDEOUT STAGE] broadcast {marker} battleId={packet.BattleId} " +
                         $"ambush={packet.IsAmbush} trans={packet.TransitionDuration:F2} " +
                         $"state={packet.StateDuration:F2} cin={packet.CinematicDuration:F2} " +
                         $"force={packet.ForceDismountAgents} bossIdx={packet.BossAgentIndex} " +
                         $"hostUtc={packet.HostUtcTicks}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine($"[HOST HIDEOUT STAGE] broadcast {marker} failed: {ex.GetBaseException().Message}");
            }
        }

        /// <summary>
        /// Client entry point for a received stage packet. Packets arriving outside a battle, or
        /// whose battle id differs by ordinal comparison from the local one, are logged as stale
        /// and dropped before any state changes.
        /// </summary>
        public void ApplyStage(HideoutStagePacket packet)
        {
            if (!CoopSession.IsClient)
            {
                return;
            }

            if (!CoopSession.InSpNativeBattle
                || !string.Equals(packet.BattleId ?? "", CoopSession.SpNativeBattleId ?? "", StringComparison.Ordinal))
            {
                DiagnosticLog2.WriteLine($"[CLIENT HIDEOUT STAGE] reject stale kind={packet.Kind} " +
                         $"pktBattle={packet.BattleId} localBattle={CoopSession.SpNativeBattleId} " +
                         $"inSpNative={CoopSession.InSpNativeBattle}");
                return;
            }

            // Lag is computed once from the receipt time; only CinematicStart uses it, but it is
            // stored in ClientLastLagCompensationSeconds for every known kind.
            long nowTicks = DateTime.UtcNow.Ticks;
            float lagCompensationSeconds = ComputeLagSeconds(packet.HostUtcTicks, nowTicks);
            // CinematicStart, BossDialogStart and BossDialogEnd set their observed flag after the
            // handler returns, even if the handler found no mission or agent or the cinematic was
            // an ambush; unknown kinds return before the shared bookkeeping below.
            switch ((HideoutStageKind)packet.Kind)
            {
                case HideoutStageKind.CinematicStart:
                    ApplyCinematicStart(packet, lagCompensationSeconds);
                    ClientObservedCinematicStart = true;
                    break;
                case HideoutStageKind.BossDialogStart:
                    ApplyBossDialogStart(packet);
                    ClientObservedBossDialogStart = true;
                    break;
                case HideoutStageKind.BossDialogEnd:
                    ApplyBossDialogEnd(packet);
                    ClientObservedBossDialogEnd = true;
                    break;
                case HideoutStageKind.AmbushBattleStart:
                    ApplyAmbushBattleStart(packet);
                    break;
                default:
                    DiagnosticLog2.WriteLine($"[CLIENT HIDEOUT STAGE] unknown kind={packet.Kind}");
                    return;
            }

            // Reached for all four known kinds, including an AmbushBattleStart that its handler
            // rejected or ignored as a duplicate.
            ClientStagesApplied++;
            ClientLastStageKind = packet.Kind;
            ClientLastHostUtcTicks = packet.HostUtcTicks;
            ClientLastAppliedUtcTicks = nowTicks;
            ClientLastTransitionDuration = packet.TransitionDuration;
            ClientLastStateDuration = packet.StateDuration;
            ClientLastCinematicDuration = packet.CinematicDuration;
            ClientLastLagCompensationSeconds = lagCompensationSeconds;
            ClientLastIsAmbush = packet.IsAmbush;
            ClientLastBossAgentIndex = packet.BossAgentIndex;
            ClientLastAmbushBattleStartAreaIndex = packet.AmbushAreaIndex;
        }

        /// <summary>
        /// Converts the host's send timestamp into one-way delay seconds, clamped to 0..5. Example:
        /// host ticks 10,000,000 below the receiver (1 s) gives 1f; 7 s apart gives 5f; a missing
        /// timestamp (0) or a receiver clock at or behind the host's gives 0f. The result depends
        /// on both machines' UTC clocks agreeing.
        /// </summary>
        internal static float ComputeLagSeconds(long hostUtcTicks, long receiverUtcTicks)
        {
            if (hostUtcTicks <= 0 || receiverUtcTicks <= hostUtcTicks)
            {
                return 0f;
            }

            double raw = TimeSpan.FromTicks(receiverUtcTicks - hostUtcTicks).TotalSeconds;
            if (raw < 0)
            {
                return 0f;
            }
            if (raw > 5.0)
            {
                return 5f;
            }

            return (float)raw;
        }

        /// <summary>
        /// The effective durations computed here are only logged; the values passed to
        /// StartCinematic are recomputed in ComputeEffectiveRegularAssaultStageDurations, which
        /// also subtracts how long the start waited.
        /// </summary>
        private static void ApplyCinematicStart(HideoutStagePacket packet, float lagCompensationSeconds)
        {
            float effectiveTransition = Math.Max(0f, packet.TransitionDuration - lagCompensationSeconds);
            float effectiveState = Math.Max(0f, packet.StateDuration - lagCompensationSeconds);
            float effectiveCinematic = Math.Max(0f, packet.CinematicDuration - lagCompensationSeconds);
            DiagnosticLog2.WriteLine($"[CLIENT HIDEOUT STAGE] cinematicStart battleId={packet.BattleId} " +
                     $"ambush={packet.IsAmbush} trans={packet.TransitionDuration:F2}->{effectiveTransition:F2} " +
                     $"state={packet.StateDuration:F2}->{effectiveState:F2} " +
                     $"cin={packet.CinematicDuration:F2}->{effectiveCinematic:F2} lag={lagCompensationSeconds:F2}s");

            // An ambush cinematic start goes no further than the log and ApplyStage's bookkeeping;
            // a regular assault is stored as pending and tried at once.
            if (!packet.IsAmbush)
            {
                _fcPendingCinematicStartPacket = packet;
                _fcPendingCinematicStartLagCompensationSeconds = lagCompensationSeconds;
                _fcPendingCinematicStartAtUtcTicks = DateTime.UtcNow.Ticks;
                _fcPendingCinematicStart = true;
                // Deadline 0 lets the immediate attempt, and the next poll if that attempt defers,
                // run without waiting.
                _fcPendingCinematicStartDeferredUntilUtcTicks = 0;
                TryApplyPendingRegularAssaultCinematicStart("cinematicStart");
            }
        }

        /// <summary>
        /// For a regular assault, records the boss's host index and retries a pending cinematic
        /// start, since a pending start defers until this index is known. For both hideout types it
        /// then locks the main agent by removing its controller.
        /// </summary>
        private static void ApplyBossDialogStart(HideoutStagePacket packet)
        {
            if (!packet.IsAmbush)
            {
                _clientBossAgentIndex = packet.BossAgentIndex;
                TryApplyPendingRegularAssaultCinematicStart("bossDialogStart");
            }

            Agent mainAgent = Mission.Current?.MainAgent;
            if (mainAgent != null)
            {
                try
                {
                    // The lock time is recorded only after the controller change succeeds, so a
                    // failed lock does not start a recovery timer.
                    mainAgent.Controller = AgentControllerType.None;
                    _clientBossDialogLockedAtUtcTicks = DateTime.UtcNow.Ticks;
                    DiagnosticLog2.WriteLine("[CLIENT HIDEOUT STAGE] bossDialogStart locked MainAgent " +
                             $"idx={mainAgent.Index} bossIdx={packet.BossAgentIndex} ambush={packet.IsAmbush}");
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.WriteLine("[CLIENT HIDEOUT STAGE] bossDialogStart lock failed: " + ex.GetBaseException().Message);
                }
            }
            else
            {
                DiagnosticLog2.WriteLine($"[CLIENT HIDEOUT STAGE] bossDialogStart no MainAgent (mission={Mission.Current != null}) " +
                         $"bossIdx={packet.BossAgentIndex}");
            }
        }

        /// <summary>
        /// Order of undoing: team hostility first, then for a regular assault the alarmed watch
        /// state and charge orders, then clearing the recovery latch and returning the main agent
        /// to the player.
        /// </summary>
        private static void ApplyBossDialogEnd(HideoutStagePacket packet)
        {
            RestoreHostileTeamsForAssault(packet);
            if (!packet.IsAmbush)
            {
                RestoreRegularAssaultFacingAfterBossDialog(packet);
            }

            // Cleared before the agent lookup so the recovery poll stops even when there is no
            // main agent to restore.
            _clientBossDialogLockedAtUtcTicks = 0;
            Agent mainAgent = Mission.Current?.MainAgent;
            if (mainAgent != null)
            {
                try
                {
                    mainAgent.Controller = AgentControllerType.Player;
                    DiagnosticLog2.WriteLine("[CLIENT HIDEOUT STAGE] bossDialogEnd restored MainAgent " +
                             $"idx={mainAgent.Index} ambush={packet.IsAmbush}");
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.WriteLine("[CLIENT HIDEOUT STAGE] bossDialogEnd restore failed: " + ex.GetBaseException().Message);
                }
            }
            else
            {
                DiagnosticLog2.WriteLine($"[CLIENT HIDEOUT STAGE] bossDialogEnd no MainAgent (mission={Mission.Current != null})");
            }
        }

        /// <summary>
        /// Attempts the pending regular-assault start once, labelled by trigger for the log. Each
        /// missing precondition (boss index, mission or cinematic controller, active player agent,
        /// active local boss agent, two distinct teams) defers a retry by 0.25 s; after 8 s from
        /// receipt the attempt is abandoned.
        /// </summary>
        private static void TryApplyPendingRegularAssaultCinematicStart(string trigger)
        {
            if (!_fcPendingCinematicStart || _fcPendingCinematicStartApplied)
            {
                return;
            }

            HideoutStagePacket packet = _fcPendingCinematicStartPacket;
            if (packet.IsAmbush)
            {
                return;
            }

            long nowTicks = DateTime.UtcNow.Ticks;
            // Age since this client received the packet; the packet's own network lag is handled
            // separately in the duration calculation.
            double ageSeconds = _fcPendingCinematicStartAtUtcTicks > 0
                ? TimeSpan.FromTicks(nowTicks - _fcPendingCinematicStartAtUtcTicks).TotalSeconds
                : 0.0;
            // Example: received at T and deferred every 0.25 s; the first attempt after T+8 s
            // clears pending and counts a failure instead of starting.
            if (ageSeconds > FcPendingCinematicStartTimeoutSeconds)
            {
                ClientRegularAssaultCinematicStartFailures++;
                DiagnosticLog2.WriteLine($"[CLIENT HIDEOUT STAGE] regular assault cinematic start failed: timed out waiting for boss binding " +
                         $"battleId={packet.BattleId} bossIdx={_clientBossAgentIndex} age={ageSeconds:F1}s trigger={trigger}");
                _fcPendingCinematicStart = false;
                return;
            }

            if (_clientBossAgentIndex < 0)
            {
                DeferPendingRegularAssaultCinematicStart();
                return;
            }

            Mission mission = Mission.Current;
            SandBox.Missions.MissionLogics.Hideout.HideoutCinematicController controller =
                mission?.GetMissionBehavior<SandBox.Missions.MissionLogics.Hideout.HideoutCinematicController>();
            if (mission == null || controller == null)
            {
                DeferPendingRegularAssaultCinematicStart();
                return;
            }
            // If the cinematic is already running locally, the pending start is marked applied
            // without incrementing the start counter, so it will not be started a second time.
            if (controller.IsCinematicActive)
            {
                _fcPendingCinematicStart = false;
                _fcPendingCinematicStartApplied = true;
                DiagnosticLog2.WriteLine($"[CLIENT HIDEOUT STAGE] regular assault cinematic already active battleId={packet.BattleId} trigger={trigger}");
                return;
            }

            // Agent.Main is used when the mission has no MainAgent set.
            Agent playerAgent = mission.MainAgent ?? Agent.Main;
            if (playerAgent == null || !playerAgent.IsActive())
            {
                DeferPendingRegularAssaultCinematicStart();
                return;
            }

            // The host index must map to a local agent; an unmapped or inactive boss waits for a
            // later retry instead of failing.
            if (!TryResolveRemoteAgentByHostIndex(_clientBossAgentIndex, out var bossAgent) || bossAgent == null || !bossAgent.IsActive())
            {
                DeferPendingRegularAssaultCinematicStart();
                return;
            }

            // Mission team properties are preferred, falling back to the agents' own teams; the
            // cinematic requires two different, non-null teams.
            Team playerTeam = mission.PlayerTeam ?? playerAgent.Team;
            Team enemyTeam = mission.PlayerEnemyTeam ?? bossAgent.Team;
            if (playerTeam == null || enemyTeam == null || enemyTeam == playerTeam)
            {
                DeferPendingRegularAssaultCinematicStart();
                return;
            }

            // Durations are shortened by both the network lag and the time spent pending, so
            // waiting here does not lengthen the sequence.
            ComputeEffectiveRegularAssaultStageDurations(
                packet,
                _fcPendingCinematicStartLagCompensationSeconds,
                ageSeconds,
                out float effectiveTransition,
                out float effectiveState,
                out float effectiveCinematic);

            // The callback captures the mission, agents and packet of this attempt;
            // HandleCinematicCallback looks the boss up again when it fires.
            SandBox.Missions.MissionLogics.Hideout.HideoutCinematicController.OnInitialFadeOutFinished onInitialFadeOut =
                (ref Agent mainAgentForRestore,
                 ref List<Agent> playerFormationTeammates,
                 ref Agent bossAgentForRestore,
                 ref List<Agent> enemyFormationTeammates,
                 ref float initialSoundFadeOutDuration,
                 ref float soundFadeOutDuration) =>
                    HandleCinematicCallback(
                        mission,
                        playerAgent,
                        bossAgent,
                        packet,
                        ref mainAgentForRestore,
                        ref playerFormationTeammates,
                        ref bossAgentForRestore,
                        ref enemyFormationTeammates,
                        ref initialSoundFadeOutDuration,
                        ref soundFadeOutDuration);
            try
            {
                // Pending is cleared and the applied flag set only after StartCinematic returns;
                // if it throws, pending is cleared as well, so an exception ends the attempt with
                // no retry.
                controller.StartCinematic(
                    onInitialFadeOut,
                    OnRegularAssaultCinematicFinished,
                    effectiveTransition,
                    effectiveState,
                    effectiveCinematic,
                    packet.ForceDismountAgents);
                ClientRegularAssaultCinematicStarts++;
                _fcPendingCinematicStart = false;
                _fcPendingCinematicStartApplied = true;
                DiagnosticLog2.WriteLine("[CLIENT HIDEOUT STAGE] regular assault cinematic start applied " +
                         $"battleId={packet.BattleId} trigger={trigger} bossHostIdx={_clientBossAgentIndex} " +
                         $"bossLocalIdx={bossAgent.Index} mainIdx={playerAgent.Index} " +
                         $"trans={effectiveTransition:F2} state={effectiveState:F2} cin={effectiveCinematic:F2} " +
                         $"age={ageSeconds:F2}s starts={ClientRegularAssaultCinematicStarts}");
            }
            catch (Exception ex)
            {
                ClientRegularAssaultCinematicStartFailures++;
                _fcPendingCinematicStart = false;
                DiagnosticLog2.WriteLine($"[CLIENT HIDEOUT STAGE] regular assault cinematic start failed battleId={packet.BattleId} " +
                         $"trigger={trigger}: {ex.GetBaseException().GetType().Name}: {ex.GetBaseException().Message}");
            }
        }

        /// <summary>
        /// Pushes the next retry 0.25 s into the future; the receipt time is untouched, so
        /// deferrals never extend the 8-second limit.
        /// </summary>
        private static void DeferPendingRegularAssaultCinematicStart()
        {
            DateTime deferredUntil = DateTime.UtcNow;
            deferredUntil = deferredUntil.AddSeconds(FcPendingCinematicStartRetryIntervalSeconds);
            _fcPendingCinematicStartDeferredUntilUtcTicks = deferredUntil.Ticks;
        }

        /// <summary>
        /// Negative values, including the -1 sentinel, and values above ushort.MaxValue are
        /// rejected before the cast, which would otherwise wrap. Also returns false when the client
        /// mission behavior is absent or has no agent for that index.
        /// </summary>
        private static bool TryResolveRemoteAgentByHostIndex(int hostAgentIndex, out Agent agent)
        {
            agent = null;
            if (hostAgentIndex < 0 || hostAgentIndex > ushort.MaxValue)
            {
                return false;
            }

            agent = SpNativeBattleClientMissionBehavior.Instance?.GetAgentByHostIndex((ushort)hostAgentIndex);
            return agent != null;
        }

        /// <summary>
        /// Lag is subtracted from each stage separately, clamped at 0; the pending age is then
        /// spent across the stages in order. Example: durations 2/1/3 with lag 0.5 become
        /// 1.5/0.5/2.5; an age of 2.0 takes 1.5 from transition (0), then 0.5 from state (0),
        /// leaving 0 for the cinematic, which stays 2.5.
        /// </summary>
        private static void ComputeEffectiveRegularAssaultStageDurations(
            HideoutStagePacket packet,
            float packetLagCompensationSeconds,
            double pendingAgeSeconds,
            out float effectiveTransition,
            out float effectiveState,
            out float effectiveCinematic)
        {
            // A negative age is treated as no waiting time.
            double remainingLag = Math.Max(0.0, pendingAgeSeconds);
            effectiveTransition = Math.Max(0f, packet.TransitionDuration - packetLagCompensationSeconds);
            effectiveState = Math.Max(0f, packet.StateDuration - packetLagCompensationSeconds);
            effectiveCinematic = Math.Max(0f, packet.CinematicDuration - packetLagCompensationSeconds);

            float remainingConsumed = (float)Math.Min(effectiveTransition, remainingLag);
            effectiveTransition -= remainingConsumed;
            remainingLag -= remainingConsumed;

            remainingConsumed = (float)Math.Min(effectiveState, remainingLag);
            effectiveState -= remainingConsumed;
            remainingLag -= remainingConsumed;

            remainingConsumed = (float)Math.Min(effectiveCinematic, remainingLag);
            effectiveCinematic -= remainingConsumed;
        }

        /// <summary>
        /// Collects active, human, AI-controlled agents other than exceptAgent that are on team.
        /// With includeClientOwned, agents owned by this client that sit on another team of the
        /// same side also count. A null team yields an empty list.
        /// </summary>
        private static List<Agent> GetLivingHumanTeammates(Mission mission, Team team, Agent exceptAgent, bool includeClientOwned)
        {
            if (team == null)
            {
                return new List<Agent>();
            }

            // Looked up once outside the predicate; stays null when client-owned agents are not
            // wanted.
            SpNativeBattleClientMissionBehavior clientBehavior = includeClientOwned ? SpNativeBattleClientMissionBehavior.Instance : null;
            return mission.Agents.Where(agent =>
            {
                if (agent == null || agent == exceptAgent || !agent.IsActive() || !agent.IsHuman || !agent.IsAIControlled)
                {
                    return false;
                }

                if (agent.Team == team)
                {
                    return true;
                }

                return includeClientOwned
                    && clientBehavior != null
                    && clientBehavior.IsClientOwned(agent)
                    && agent.Team != null
                    && agent.Team.Side == team.Side;
            }).ToList();
        }

        /// <summary>
        /// Makes the agent let go of any game object it is using before the cinematic; a failure is
        /// logged and ignored so the callback can finish filling its results.
        /// </summary>
        private static void StopUsingGameObjectSafely(Agent agent)
        {
            try
            {
                if (agent.IsUsingGameObject)
                {
                    agent.StopUsingGameObject(false, Agent.StopUsingGameObjectFlags.AutoAttachAfterStoppingUsingGameObject);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine("[CLIENT HIDEOUT STAGE] regular assault cinematic stop-use skipped " +
                         $"idx={agent.Index}: {ex.GetBaseException().Message}");
            }
        }

        /// <summary>
        /// Applies to every AI-controlled agent in the mission, not only the two teams in the
        /// cinematic.
        /// </summary>
        private static void ApplyWatchStateToAIAgents(Mission mission, Agent.WatchState watchState)
        {
            foreach (Agent agent in mission.Agents)
            {
                if (agent != null && agent.IsAIControlled)
                {
                    agent.SetWatchState(watchState);
                }
            }
        }

        /// <summary>
        /// Invoked by the cinematic controller after its initial fade-out; fills the ref arguments
        /// with the agents the controller should place and later restore. The two sound fade-out
        /// durations are passed through unchanged.
        /// </summary>
        private static void HandleCinematicCallback(
            Mission mission,
            Agent mainAgent,
            Agent bossAgent,
            HideoutStagePacket packet,
            ref Agent mainAgentForRestore,
            ref List<Agent> playerFormationTeammates,
            ref Agent bossAgentForRestore,
            ref List<Agent> enemyFormationTeammates,
            ref float initialSoundFadeOutDuration,
            ref float soundFadeOutDuration)
        {
            ClientRegularAssaultCinematicCallbacks++;

            Agent playerAgent = mission.MainAgent ?? mainAgent;
            Agent resolvedBossAgent;
            // The boss index is looked up again at callback time; if it no longer maps to an
            // active agent, the boss captured when the start was applied is used.
            if (!TryResolveRemoteAgentByHostIndex(_clientBossAgentIndex, out resolvedBossAgent) || resolvedBossAgent == null || !resolvedBossAgent.IsActive())
            {
                resolvedBossAgent = bossAgent;
            }

            Team playerTeam = mission.PlayerTeam ?? playerAgent.Team;
            Team enemyTeam = mission.PlayerEnemyTeam ?? resolvedBossAgent.Team;
            // Teams are made non-hostile for the cinematic; RestoreHostileTeamsForAssault makes
            // them enemies again on BossDialogEnd.
            if (playerTeam != null && enemyTeam != null && playerTeam != enemyTeam)
            {
                playerTeam.SetIsEnemyOf(enemyTeam, false);
                enemyTeam.SetIsEnemyOf(playerTeam, false);
            }

            // This Patrolling state is switched back to Alarmed by
            // RestoreRegularAssaultFacingAfterBossDialog.
            ApplyWatchStateToAIAgents(mission, Agent.WatchState.Patrolling);
            StopUsingGameObjectSafely(playerAgent);

            mainAgentForRestore = playerAgent;
            // Client-owned agents on the player's side join the player's group; the boss's group
            // takes only agents on the enemy team itself.
            playerFormationTeammates = GetLivingHumanTeammates(mission, playerTeam, playerAgent, includeClientOwned: true);
            bossAgentForRestore = resolvedBossAgent;
            enemyFormationTeammates = GetLivingHumanTeammates(mission, enemyTeam, resolvedBossAgent, includeClientOwned: false);

            DiagnosticLog2.WriteLine("[CLIENT HIDEOUT STAGE] regular assault cinematic callback " +
                     $"battleId={packet.BattleId} callbacks={ClientRegularAssaultCinematicCallbacks} " +
                     $"mainIdx={playerAgent.Index} bossIdx={resolvedBossAgent.Index} " +
                     $"playerCompanions={playerFormationTeammates.Count} bossCompanions={enemyFormationTeammates.Count}");
        }

        /// <summary>
        /// Re-enables mutual hostility between the player team and an enemy team, for both ambush
        /// and regular hideouts.
        /// </summary>
        private static void RestoreHostileTeamsForAssault(HideoutStagePacket packet)
        {
            Mission mission = Mission.Current;
            if (mission == null)
            {
                DiagnosticLog2.WriteLine($"[CLIENT HIDEOUT STAGE] bossDialogEnd hostility skipped: no mission ambush={packet.IsAmbush}");
                return;
            }

            try
            {
                Team playerTeam = mission.PlayerTeam ?? mission.MainAgent?.Team;
                Team enemyTeam = mission.PlayerEnemyTeam;
                // When the mission's enemy team is missing or equals the player team, the first
                // valid team on a different side is used instead.
                if (enemyTeam == null || enemyTeam == playerTeam)
                {
                    enemyTeam = playerTeam == null
                        ? null
                        : mission.Teams.FirstOrDefault(team => team != null
                            && team != playerTeam
                            && team.IsValid
                            && team.Side != playerTeam.Side);
                }

                if (playerTeam == null || enemyTeam == null || enemyTeam == playerTeam)
                {
                    DiagnosticLog2.WriteLine("[CLIENT HIDEOUT STAGE] bossDialogEnd hostility skipped: " +
                             $"playerTeam={playerTeam?.TeamIndex.ToString() ?? "none"} " +
                             $"enemyTeam={enemyTeam?.TeamIndex.ToString() ?? "none"} " +
                             $"ambush={packet.IsAmbush}");
                    return;
                }

                // Both directions are set, matching the two calls that cleared hostility in
                // HandleCinematicCallback; the before and after values go to the log.
                bool wasEnemy = playerTeam.IsEnemyOf(enemyTeam);
                playerTeam.SetIsEnemyOf(enemyTeam, true);
                enemyTeam.SetIsEnemyOf(playerTeam, true);
                DiagnosticLog2.WriteLine("[CLIENT HIDEOUT STAGE] bossDialogEnd restored hostility " +
                         $"playerTeam={playerTeam.TeamIndex} enemyTeam={enemyTeam.TeamIndex} " +
                         $"wasEnemy={(wasEnemy ? 1 : 0)} " +
                         $"nowPlayerEnemy={(playerTeam.IsEnemyOf(enemyTeam) ? 1 : 0)} " +
                         $"nowEnemyPlayer={(enemyTeam.IsEnemyOf(playerTeam) ? 1 : 0)} " +
                         $"ambush={packet.IsAmbush}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine("[CLIENT HIDEOUT STAGE] bossDialogEnd hostility restore failed: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// For a regular assault after the boss dialog: every AI agent goes back to Alarmed, and
        /// each non-empty formation of each valid team on the player's side gets a charge order and
        /// fire at will.
        /// </summary>
        private static void RestoreRegularAssaultFacingAfterBossDialog(HideoutStagePacket packet)
        {
            Mission mission = Mission.Current;
            if (mission == null)
            {
                DiagnosticLog2.WriteLine($"[CLIENT HIDEOUT STAGE] bossDialogEnd orders skipped: no mission battleId={packet.BattleId}");
                return;
            }

            try
            {
                ApplyWatchStateToAIAgents(mission, Agent.WatchState.Alarmed);
                Team currentTeam = mission.PlayerTeam ?? mission.MainAgent?.Team;
                if (currentTeam == null)
                {
                    DiagnosticLog2.WriteLine($"[CLIENT HIDEOUT STAGE] bossDialogEnd orders skipped: no player team battleId={packet.BattleId}");
                    return;
                }

                int ordersApplied = 0;
                int sideTeamsApplied = 0;
                foreach (Team team in mission.Teams)
                {
                    if (team == null || !team.IsValid || team.Side != currentTeam.Side)
                    {
                        continue;
                    }

                    sideTeamsApplied++;
                    foreach (Formation formation in team.FormationsIncludingEmpty)
                    {
                        if (formation.CountOfUnits <= 0)
                        {
                            continue;
                        }

                        formation.SetMovementOrder(MovementOrder.MovementOrderCharge);
                        formation.SetFiringOrder(FiringOrder.FiringOrderFireAtWill);
                        ordersApplied++;
                    }
                }

                // Fallback when no valid team in mission.Teams shares the player's side: the
                // orders go to the player team's own formations.
                if (sideTeamsApplied == 0)
                {
                    foreach (Formation formation in currentTeam.FormationsIncludingEmpty)
                    {
                        if (formation.CountOfUnits <= 0)
                        {
                            continue;
                        }

                        formation.SetMovementOrder(MovementOrder.MovementOrderCharge);
                        formation.SetFiringOrder(FiringOrder.FiringOrderFireAtWill);
                        ordersApplied++;
                    }
                }

                DiagnosticLog2.WriteLine("[CLIENT HIDEOUT STAGE] bossDialogEnd restored regular assault orders " +
                         $"battleId={packet.BattleId} teams={sideTeamsApplied} formations={ordersApplied}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine("[CLIENT HIDEOUT STAGE] bossDialogEnd regular assault orders failed " +
                         $"battleId={packet.BattleId}: {ex.GetBaseException().Message}");
            }
        }

        /// <summary>
        /// End-of-cinematic callback passed to StartCinematic; it only counts and logs.
        /// </summary>
        private static void OnRegularAssaultCinematicFinished()
        {
            ClientRegularAssaultCinematicFinishes++;
            DiagnosticLog2.WriteLine($"[CLIENT HIDEOUT STAGE] regular assault cinematic finished " +
                     $"finishes={ClientRegularAssaultCinematicFinishes}");
        }

        /// <summary>
        /// Runs the game's own switch of the ambush mission into battle mode on the client, at most
        /// once per reset. It rejects non-ambush packets, ignores duplicates after a success, and
        /// gives up if the controller or the private method cannot be found; a call that throws
        /// leaves ClientObservedAmbushBattleStart false, so a later packet can try again.
        /// </summary>
        private static void ApplyAmbushBattleStart(HideoutStagePacket packet)
        {
            if (!packet.IsAmbush)
            {
                DiagnosticLog2.WriteLine($"[CLIENT HIDEOUT STAGE] ambushBattleStart rejected: IsAmbush=0 battleId={packet.BattleId}");
                return;
            }

            if (ClientObservedAmbushBattleStart)
            {
                DiagnosticLog2.WriteLine($"[CLIENT HIDEOUT STAGE] ambushBattleStart duplicate ignored battleId={packet.BattleId} " +
                         $"area={packet.AmbushAreaIndex} applied={ClientAmbushBattleStartApplied}");
                return;
            }

            Mission mission = Mission.Current;
            HideoutAmbushMissionController controller = mission?.GetMissionBehavior<HideoutAmbushMissionController>();
            if (controller == null)
            {
                DiagnosticLog2.WriteLine($"[CLIENT HIDEOUT STAGE] ambushBattleStart failed: no HideoutAmbushMissionController battleId={packet.BattleId}");
                return;
            }

            // The private method is looked up by name on every packet rather than cached.
            MethodInfo method = AccessTools.Method(typeof(HideoutAmbushMissionController), "ChangeHideoutMissionModeToBattle");
            if (method == null)
            {
                DiagnosticLog2.WriteLine($"[CLIENT HIDEOUT STAGE] ambushBattleStart failed: missing ChangeHideoutMissionModeToBattle reflection target battleId={packet.BattleId}");
                return;
            }

            DiagnosticLog2.WriteLine($"[CLIENT HIDEOUT STAGE] ambushBattleStart apply begin battleId={packet.BattleId} " +
                     $"area={packet.AmbushAreaIndex} suppressions={ClientLocalAmbushBattleTransitionSuppressions}");

            try
            {
                // Raised only for the duration of the call; the finally lowers it even when Invoke
                // throws.
                IsApplyingHostAmbushBattleStart = true;
                method.Invoke(controller, null);
                ClientObservedAmbushBattleStart = true;
                ClientAmbushBattleStartApplied++;
                DiagnosticLog2.WriteLine($"[CLIENT HIDEOUT STAGE] ambushBattleStart apply end battleId={packet.BattleId} " +
                         $"area={packet.AmbushAreaIndex} applied={ClientAmbushBattleStartApplied}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine($"[CLIENT HIDEOUT STAGE] ambushBattleStart apply failed battleId={packet.BattleId} " +
                         $"area={packet.AmbushAreaIndex}: {ex.GetBaseException().GetType().Name}: {ex.GetBaseException().Message}");
            }
            finally
            {
                IsApplyingHostAmbushBattleStart = false;
            }
        }

        /// <summary>
        /// Given a spawned agent and its spawn packet: once the ambush battle start has been
        /// applied locally, an agent whose spawn context marks it as a hideout ambush reinforcement
        /// is released from its target frame and scripted movement and, if AI-controlled, set
        /// Cautious and Alarmed. Before that point, or for other spawn contexts, it does nothing.
        /// </summary>
        public static void ReleaseLateAmbushReinforcementIfNeeded(Agent agent, BattleAgentSpawnPacket packet)
        {
            if (!ClientObservedAmbushBattleStart || agent == null)
            {
                return;
            }

            if (packet.SpawnContext != BattleAgentSpawnContexts.HideoutAmbushReinforcement)
            {
                return;
            }

            try
            {
                agent.ClearTargetFrame();
                agent.DisableScriptedMovement();
                if (agent.IsAIControlled)
                {
                    agent.SetAlarmState(Agent.AIStateFlag.Cautious | Agent.AIStateFlag.Alarmed);
                }

                DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE HIDEOUT REINF] released late host reinforcement after battle-start " +
                         $"area={packet.HideoutReinforcementAreaIndex} hostIdx={packet.AgentIndex} localIdx={agent.Index}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE HIDEOUT REINF] late reinforcement release failed " +
                         $"area={packet.HideoutReinforcementAreaIndex} hostIdx={packet.AgentIndex}: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
