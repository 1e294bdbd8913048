/*
 * Measures how far client-side agents sit from host-reported positions and logs the results, and
 * applies host health and death packets to locally bound agents. CaptureDriftDiagnostic builds
 * per-snapshot samples, LogDriftDiagnostics summarises them and lists the worst, and
 * AccumulateDriftBucket folds them into a time window (_driftBucket) that rolls over on mission
 * time and is flushed on demand. The bucket, the host-index maps and the dead and death-pending
 * index sets are state shared with the rest of the partial class. A fatal health packet holds an
 * agent at one hit point until a death packet arrives. A death packet then applies a synthetic
 * fatal blow, waits in a queue until the agent is bound, or puts the local main agent into
 * pseudo-death.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Diagnostics;
using TestCommands;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether.SpNativeBattle
{
    /// <summary>
    /// Client-side SP-native agent registry. Owns the host→local agent map,
    /// per-agent sequence-number filtering, smoothing target writes, and the
    /// "fall back on anything weird" rules from §5.5/§10.
    /// </summary>
    public sealed partial class SpNativeBattleClientMissionBehavior : MissionBehavior
    {
        /// <summary>
        /// Builds one DriftSample for a bound agent by comparing its local position with the host
        /// position and gathering ownership, formation and target details. The sample's fields
        /// carry these values under the names assigned below: for example, Morale holds the planar
        /// distance, IsArmed the main-agent flag, IsMounted client ownership and IsCivilian
        /// HasMount. If anything in the outer try throws, the failure is logged and no sample is
        /// added, so callers can receive fewer samples than agents.
        /// </summary>
        private void CaptureDriftDiagnostic(
            List<DriftSample> samples,
            BattleAgentStateEntry entry,
            Agent agent,
            Vec3 hostPos,
            bool isMainAgent)
        {
            try
            {
                var localPos = agent.Position;
                var dx = localPos.x - hostPos.x;
                var dy = localPos.y - hostPos.y;
                // Distance uses only x and y, so height differences are ignored: a local position
                // of (3,4) against a host position of (0,0) gives 5 m.
                var distance = (float)Math.Sqrt(dx * dx + dy * dy);
                // Host speed is also planar, taken from the packet's velocity components, and it
                // is logged beside the local agent's full velocity length.
                var hostSpeed = (float)Math.Sqrt(
                    entry.VelocityX * entry.VelocityX +
                    entry.VelocityY * entry.VelocityY);
                // 0xFF marks an agent with no recorded owner, and the controlling id below uses
                // the same marker, so either value prints as 255 in the log when absent.
                var hostPlayerId = _ownerPlayerIdByHostIndex.TryGetValue(entry.AgentIndex, out var hostPidByte)
                    ? hostPidByte
                    : (byte)0xFF;
                var effectivePlayerId = _controllingPlayerIdByHostIndex.TryGetValue(entry.AgentIndex, out var effectivePidByte)
                    ? effectivePidByte
                    : (byte)0xFF;
                // Formation values start as sentinels (-1, false, "?"), so a sample is still
                // produced for agents without a formation.
                var formation = agent.Formation;
                var formationOrder = "?";
                var formationIndex = -1;
                var formationCount = -1;
                var formationAi = false;
                var formationPlayerOwned = false;
                if (formation != null)
                {
                    formationIndex = (int)formation.FormationIndex;
                    // Each formation property is read in its own try, so one getter that throws
                    // does not lose the values already read or those still to be read.
                    try { formationCount = formation.CountOfUnits; } catch { }
                    try { formationAi = formation.IsAIControlled; } catch { }
                    try { formationPlayerOwned = formation.PlayerOwner != null; } catch { }
                    try
                    {
                        var order = formation.GetReadonlyMovementOrderReference();
                        formationOrder = order.OrderType.ToString();
                    }
                    catch { }
                }
                var targetLocalIndex = -1;
                // 0xFFFF marks that no local target agent was found.
                var targetHostIndex = (ushort)0xFFFF;
                try
                {
                    var target = agent.GetTargetAgent();
                    if (target != null)
                    {
                        targetLocalIndex = target.Index;
                        _hostIndexByAgent.TryGetValue(target, out targetHostIndex);
                    }
                }
                catch { }
                // This is the host's last reported target for this agent. When none has arrived,
                // hostTargetIndex is set to the no-target marker and no mismatch is judged.
                var hasHostTarget = _latestHostTargetByAgentIndex.TryGetValue(entry.AgentIndex, out var hostTargetIndex);
                if (!hasHostTarget)
                    hostTargetIndex = BattleAgentTargetEntry.NoTargetAgentIndex;
                var targetMismatch = false;
                if (hasHostTarget)
                {
                    // If the host reports no target, any local target counts as a mismatch.
                    // Otherwise a mismatch is any difference between the local target's host index
                    // and the host's target index.
                    targetMismatch = hostTargetIndex == BattleAgentTargetEntry.NoTargetAgentIndex
                        ? targetLocalIndex >= 0
                        : targetHostIndex != hostTargetIndex;
                }

                // Fields are reused to carry these values, and LogDriftDiagnostics and
                // AddDriftBucketSample read them back by the same names, so any change here must
                // be mirrored in both methods.
                samples.Add(new DriftSample
                {
                    EquipmentIndex = entry.AgentIndex,
                    HitPoints = agent.Index,
                    ItemId = (agent.Character as MBObjectBase)?.StringId ?? "?",
                    MainHandSlot = hostPlayerId,
                    OffHandSlot = effectivePlayerId,
                    IsMounted = _clientOwnedAgents.Contains(agent),
                    IsArmed = isMainAgent,
                    IsCivilian = agent.HasMount,
                    ControllerType = agent.Controller,
                    MountId = agent.Team?.Side.ToString() ?? "null",
                    MountIndex = formationIndex,
                    MaxHealth = formationCount,
                    IsRunning = formationAi,
                    IsCrouched = formationPlayerOwned,
                    ActionName = formationOrder,
                    Kills = targetLocalIndex,
                    SideIndex = targetHostIndex,
                    IsDead = hasHostTarget,
                    FormationIndex = hostTargetIndex,
                    IsAiming = targetMismatch,
                    Weight = localPos.x,
                    MoveSpeed = localPos.y,
                    TurnRate = hostPos.x,
                    Stamina = hostPos.y,
                    Morale = distance,
                    Scale = agent.Velocity.Length,
                    Armor = hostSpeed,
                });
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log(
                    $"[CLIENT SPNATIVE DRIFT-DIAG] capture failed hostIdx={entry.AgentIndex}: {ex.Message}");
            }
        }

        /// <summary>
        /// Summarises one snapshot's samples in a single line, then logs the eight largest drifts
        /// in detail. Each sample falls into exactly one group, checked in this order: main agent
        /// (IsArmed), then client-owned (IsMounted), then host-driven.
        /// </summary>
        private void LogDriftDiagnostics(ushort sequenceNumber, List<DriftSample> samples)
        {
            // An empty list still writes a line, so snapshots with no sampled agents stay visible
            // in the log.
            if (samples.Count == 0)
            {
                DiagnosticLog2.Log(
                    $"[CLIENT SPNATIVE DRIFT-DIAG] seq={sequenceNumber} no active bound agents sampled");
                return;
            }

            var clientOwnedCount = 0;
            var hostDrivenCount = 0;
            var mainCount = 0;
            float clientOwnedMax = 0f;
            float hostDrivenMax = 0f;
            float mainMax = 0f;
            float clientOwnedSum = 0f;
            float hostDrivenSum = 0f;
            float mainSum = 0f;
            var over2 = 0;
            var over5 = 0;
            var over10 = 0;
            var targetDiagCount = 0;
            var targetMismatchCount = 0;
            foreach (var s in samples)
            {
                // The thresholds are cumulative: a 6 m drift counts in over2 and over5 but not in
                // over10.
                if (s.Morale >= 2f) over2++;
                if (s.Morale >= 5f) over5++;
                if (s.Morale >= 10f) over10++;
                // Only samples with a received host target count toward the target totals, which
                // matches how CaptureDriftDiagnostic decides a mismatch.
                if (s.IsDead)
                {
                    targetDiagCount++;
                    if (s.IsAiming) targetMismatchCount++;
                }
                if (s.IsArmed)
                {
                    mainCount++;
                    mainSum += s.Morale;
                    if (s.Morale > mainMax) mainMax = s.Morale;
                }
                else if (s.IsMounted)
                {
                    clientOwnedCount++;
                    clientOwnedSum += s.Morale;
                    if (s.Morale > clientOwnedMax) clientOwnedMax = s.Morale;
                }
                else
                {
                    hostDrivenCount++;
                    hostDrivenSum += s.Morale;
                    if (s.Morale > hostDrivenMax) hostDrivenMax = s.Morale;
                }
            }

            // Empty groups report an average of 0 instead of dividing by zero.
            var clientOwnedAvg = clientOwnedCount > 0 ? clientOwnedSum / clientOwnedCount : 0f;
            var hostDrivenAvg = hostDrivenCount > 0 ? hostDrivenSum / hostDrivenCount : 0f;
            var mainAvg = mainCount > 0 ? mainSum / mainCount : 0f;

            DiagnosticLog2.Log(
                $"[CLIENT SPNATIVE DRIFT-DIAG] seq={sequenceNumber} sampled={samples.Count} " +
                $"clientOwned={clientOwnedCount} avg={clientOwnedAvg:F2}m max={clientOwnedMax:F2}m " +
                $"hostDriven={hostDrivenCount} avg={hostDrivenAvg:F2}m max={hostDrivenMax:F2}m " +
                $"mainAgent={mainCount} avg={mainAvg:F2}m max={mainMax:F2}m " +
                $"over2m={over2} over5m={over5} over10m={over10} " +
                $"targetDiag={targetDiagCount} targetMismatch={targetMismatchCount}");

            // Samples are taken largest distance first, at most eight lines; with fewer samples,
            // all of them are listed.
            foreach (var s in samples.OrderByDescending(s => s.Morale).Take(8))
            {
                // The local target prints as local/hostN when it maps back to a host index, as the
                // bare local index otherwise, and as null when there is no target.
                var localTarget = s.Kills < 0
                    ? "null"
                    : (s.SideIndex != 0xFFFF ? $"{s.Kills}/host{s.SideIndex}" : $"{s.Kills}");
                // The host target stays "unknown" when no host target was received, and shows
                // "missing" when that host index has no bound local agent.
                var hostTargetText = "unknown";
                if (s.IsDead)
                {
                    if (s.FormationIndex == 0xFFFF)
                        hostTargetText = "null";
                    else if (_agentsByHostIndex.TryGetValue(s.FormationIndex, out var hostTargetLocal) && hostTargetLocal != null)
                        hostTargetText = $"{hostTargetLocal.Index}/host{s.FormationIndex}";
                    else
                        hostTargetText = $"host{s.FormationIndex}/missing";
                }

                DiagnosticLog2.Log(
                    $"[CLIENT SPNATIVE DRIFT-DIAG-TOP] seq={sequenceNumber} " +
                    $"hostIdx={s.EquipmentIndex} localIdx={s.HitPoints} char={s.ItemId} " +
                    $"owner={s.MainHandSlot} ctrl={s.OffHandSlot} clientOwned={s.IsMounted} main={s.IsArmed} " +
                    $"team={s.MountId} form={s.MountIndex} formCount={s.MaxHealth} " +
                    $"formAI={s.IsRunning} formPlayerOwned={s.IsCrouched} order={s.ActionName} " +
                    $"target={localTarget} hostTarget={hostTargetText} targetMismatch={s.IsAiming} " +
                    $"mounted={s.IsCivilian} controller={s.ControllerType} " +
                    $"local=({s.Weight:F1},{s.MoveSpeed:F1}) host=({s.TurnRate:F1},{s.Stamina:F1}) " +
                    $"dist={s.Morale:F2}m localSpeed={s.Scale:F2} hostSpeed={s.Armor:F2}");
            }
        }

        /// <summary>
        /// Adds one snapshot's samples and per-snapshot counters to the current time window, after
        /// first logging and rolling every window whose end is at or before missionNow. Nothing is
        /// recorded while EnableDriftBucketDiagnostics is off.
        /// </summary>
        private void AccumulateDriftBucket(
            float missionNow,
            ushort sequenceNumber,
            List<DriftSample> samples,
            int softCatchup,
            int gaitRun,
            int combatSkip,
            int catchupSuppressed,
            int largeQueued)
        {
            if (!EnableDriftBucketDiagnostics)
                return;

            EnsureDriftBucket(missionNow);
            // The loop can close several windows in a row when time has jumped. If the interval
            // were 10 s, an open 20–30 window with missionNow at 52 logs 20–30, 30–40 and 40–50,
            // and leaves 50–60 open.
            while (_driftBucket.HasWindow && missionNow >= _driftBucket.WindowEndSec)
            {
                LogDriftBucket(sequenceNumber, missionNow);
                // The next window starts exactly at the previous end, so windows stay contiguous
                // and aligned rather than restarting at missionNow.
                _driftBucket.Reset(_driftBucket.WindowEndSec, _driftBucket.WindowEndSec + DriftBucketIntervalSec);
            }

            // Samples are added after the roll, so they belong to the window that contains
            // missionNow.
            foreach (var sample in samples)
                AddDriftBucketSample(sample);

            // The caller's counts go into the bucket counters that the bucket log prints as soft,
            // gaitRun, combatSkip, catchupSuppressed and largeQueued.
            _driftBucket.HeightCount += softCatchup;
            _driftBucket.StallCount += gaitRun;
            _driftBucket.RecoverCount += combatSkip;
            _driftBucket.RetryCount += catchupSuppressed;
            _driftBucket.ReplayCount += largeQueued;
        }

        /// <summary>
        /// Counts one emergency snap in the current window, opening a window first if none is open.
        /// </summary>
        private void RecordDriftBucketEmergencySnap(float missionNow)
        {
            if (!EnableDriftBucketDiagnostics)
                return;

            EnsureDriftBucket(missionNow);
            _driftBucket.LandCount++;
        }

        /// <summary>
        /// A lead with mode "fallback-look" counts as a fallback lead, and any other mode counts as
        /// predictive. Both kinds add to the shared sum and max, and the log averages that sum over
        /// both counts together.
        /// </summary>
        private void RecordDriftBucketPredictiveLead(float missionNow, string leadMode, float leadMeters)
        {
            if (!EnableDriftBucketDiagnostics)
                return;

            EnsureDriftBucket(missionNow);
            if (leadMode == "fallback-look")
                _driftBucket.ClampCount++;
            else
                _driftBucket.LandRetryCount++;
            _driftBucket.ClampSum += leadMeters;
            if (leadMeters > _driftBucket.ClampMax)
                _driftBucket.ClampMax = leadMeters;
        }

        /// <summary>
        /// Opens a window aligned to a multiple of DriftBucketIntervalSec. If the interval were 10
        /// s, missionNow 37.4 would give a 30–40 window. A window that is already open is left
        /// untouched.
        /// </summary>
        private void EnsureDriftBucket(float missionNow)
        {
            if (_driftBucket.HasWindow)
                return;

            var bucketStart = (float)Math.Floor(missionNow / DriftBucketIntervalSec) * DriftBucketIntervalSec;
            _driftBucket.Reset(bucketStart, bucketStart + DriftBucketIntervalSec);
        }

        /// <summary>
        /// Logs the open window with sequence 0 and the given reason, then marks it closed so the
        /// next record opens a freshly aligned window. Does nothing when no window is open.
        /// </summary>
        private void FlushDriftBucket(string reason, float missionNow)
        {
            if (!_driftBucket.HasWindow)
                return;

            LogDriftBucket(0, missionNow, reason);
            _driftBucket.HasWindow = false;
        }

        /// <summary>
        /// Folds one sample's distance into the window total, the list used for percentiles and the
        /// threshold counters. It also adds the distance to one ownership group (main, client-owned
        /// or host-driven, in that priority) and, independently, to a mounted or on-foot split.
        /// </summary>
        private void AddDriftBucketSample(DriftSample sample)
        {
            var dist = sample.Morale;
            _driftBucket.SampleCount++;
            _driftBucket.DriftSum += dist;
            _driftBucket.Samples.Add(dist);
            if (dist > _driftBucket.DriftMax)
                _driftBucket.DriftMax = dist;
            // The thresholds stack: a 12 m drift increments the 2, 3, 5 and 10 m counters but not
            // the 20 m one.
            if (dist >= 2f) _driftBucket.OverCount++;
            if (dist >= 3f) _driftBucket.ResyncCount++;
            if (dist >= 5f) _driftBucket.SnapCount++;
            if (dist >= 10f) _driftBucket.SkipCount++;
            if (dist >= 20f) _driftBucket.HoldCount++;

            if (sample.IsArmed)
            {
                _driftBucket.PositionCount++;
                _driftBucket.SpeedSum += dist;
                if (dist > _driftBucket.SpeedMax)
                    _driftBucket.SpeedMax = dist;
            }
            else if (sample.IsMounted)
            {
                _driftBucket.ErrorCount++;
                _driftBucket.PositionSum += dist;
                if (dist > _driftBucket.PositionMax)
                    _driftBucket.PositionMax = dist;
            }
            else
            {
                _driftBucket.FadeCount++;
                _driftBucket.ErrorSum += dist;
                if (dist > _driftBucket.ErrorMax)
                    _driftBucket.ErrorMax = dist;
            }

            // IsCivilian carries HasMount, so this second split is mounted versus on foot and does
            // not depend on the ownership group chosen above.
            if (sample.IsCivilian)
            {
                _driftBucket.YawCount++;
                _driftBucket.HeightSum += dist;
                if (dist > _driftBucket.HeightMax)
                    _driftBucket.HeightMax = dist;
            }
            else
            {
                _driftBucket.SpeedCount++;
                _driftBucket.YawSum += dist;
                if (dist > _driftBucket.YawMax)
                    _driftBucket.YawMax = dist;
            }
        }

        /// <summary>
        /// Writes one line for the current window: the average via AverageOrZero, percentiles over
        /// the window's stored distances, and counts, averages and maxima per group. When
        /// finalReason is given, "final=1" and the reason are appended.
        /// </summary>
        private void LogDriftBucket(ushort sequenceNumber, float missionNow, string finalReason = null)
        {
            var avg = AverageOrZero(_driftBucket.DriftSum, _driftBucket.SampleCount);
            // Each percentile call sorts its own new list built from the samples, so each log line
            // runs three sorts.
            var p50 = PercentileOrZero(_driftBucket.Samples, 0.50f);
            var p90 = PercentileOrZero(_driftBucket.Samples, 0.90f);
            var p99 = PercentileOrZero(_driftBucket.Samples, 0.99f);
            var finalText = finalReason == null ? "" : $" final=1 reason={finalReason}";
            DiagnosticLog2.Log(
                $"[CLIENT SPNATIVE DRIFT-BUCKET] battleT={_driftBucket.WindowEndSec:F0}s " +
                $"window={_driftBucket.WindowStartSec:F0}-{_driftBucket.WindowEndSec:F0}s " +
                $"missionT={missionNow:F1}s seq={sequenceNumber} sampled={_driftBucket.SampleCount} " +
                $"avg={avg:F2}m p50={p50:F2}m p90={p90:F2}m p99={p99:F2}m max={_driftBucket.DriftMax:F2}m " +
                $"over2={_driftBucket.OverCount} over3={_driftBucket.ResyncCount} over5={_driftBucket.SnapCount} " +
                $"over10={_driftBucket.SkipCount} over15={_driftBucket.HoldCount} " +
                $"hostDriven={_driftBucket.FadeCount} hostAvg={AverageOrZero(_driftBucket.ErrorSum, _driftBucket.FadeCount):F2}m hostMax={_driftBucket.ErrorMax:F2}m " +
                $"clientOwned={_driftBucket.ErrorCount} clientAvg={AverageOrZero(_driftBucket.PositionSum, _driftBucket.ErrorCount):F2}m clientMax={_driftBucket.PositionMax:F2}m " +
                $"main={_driftBucket.PositionCount} mainAvg={AverageOrZero(_driftBucket.SpeedSum, _driftBucket.PositionCount):F2}m mainMax={_driftBucket.SpeedMax:F2}m " +
                $"foot={_driftBucket.SpeedCount} footAvg={AverageOrZero(_driftBucket.YawSum, _driftBucket.SpeedCount):F2}m footMax={_driftBucket.YawMax:F2}m " +
                $"mounted={_driftBucket.YawCount} mountedAvg={AverageOrZero(_driftBucket.HeightSum, _driftBucket.YawCount):F2}m mountedMax={_driftBucket.HeightMax:F2}m " +
                $"soft={_driftBucket.HeightCount} gaitRun={_driftBucket.StallCount} combatSkip={_driftBucket.RecoverCount} " +
                $"catchupSuppressed={_driftBucket.RetryCount} largeQueued={_driftBucket.ReplayCount} " +
                $"predictLead={_driftBucket.LandRetryCount} fallbackLead={_driftBucket.ClampCount} " +
                $"leadAvg={AverageOrZero(_driftBucket.ClampSum, _driftBucket.LandRetryCount + _driftBucket.ClampCount):F2}m leadMax={_driftBucket.ClampMax:F2}m " +
                $"emergencySnap={_driftBucket.LandCount}{finalText}");
        }

        private static float AverageOrZero(float sum, int count)
        {
            // A count of zero or less returns 0, which lets LogDriftBucket print averages for
            // groups that received no samples.
            return count <= 0 ? 0f : sum / count;
        }

        /// <summary>
        /// Picks a value without interpolation, at index floor((n-1)*p) after passing p through
        /// ClampFloat with bounds 0 and 1. With 10 samples, p50 picks index 4 (the fifth smallest),
        /// and p90 and p99 both pick index 8. An empty list returns 0.
        /// </summary>
        private static float PercentileOrZero(List<float> values, float percentile)
        {
            if (values.Count == 0)
                return 0f;
            var sorted = values.OrderBy(v => v).ToList();
            var index = (int)Math.Floor((sorted.Count - 1) * ClampFloat(percentile, 0f, 1f));
            return sorted[index];
        }

        private static bool IsSequenceStale(ushort incoming, ushort lastApplied)
        {
            // Standard 16-bit serial number arithmetic.
            var diff = (ushort)(incoming - lastApplied);
            // A value is stale when it lies more than half the 16-bit range behind lastApplied, so
            // wrap-around reads as newer. Incoming 5 after 65530 gives a diff of 11 (fresh);
            // incoming 100 after 200 gives 65436 (stale); equal numbers give 0 and are not stale.
            return diff > 32768;
        }

        /// <summary>
        /// Applies a host health value to the bound local agent, skipping agents that are dead,
        /// unbound or inactive. The local main agent or our hero keeps its own health, except that
        /// a spectator's controlled body receiving fatal health is released and then handled like
        /// any other agent. Fatal values do not kill the agent here; it is held at one hit point
        /// and marked death-pending.
        /// </summary>
        public void HandleAgentHealth(BattleAgentHealthPacket packet)
        {
            if (_deadHostAgentIndices.Contains(packet.AgentIndex))
                return;

            if (!_agentsByHostIndex.TryGetValue(packet.AgentIndex, out var agent) || agent == null)
                return;
            if (!agent.IsActive())
                return;

            try
            {
                var localMain = Mission.Current?.MainAgent == agent || agent == _ourHeroAgent;
                // In the spectator case, a fatal value releases the controlled body and falls
                // through with localMain cleared, while a non-fatal value is ignored.
                if (CoopSession.IsSpectator && localMain)
                {
                    if (packet.Health < 1f)
                    {
                        ReleaseSpectatorLocalBattleControlBodyForDown(packet.AgentIndex, agent, "host-health-replay");
                        localMain = false;
                        DiagnosticLog2.Log(
                            "[CLIENT SPNATIVE DEATH-GUARD] spectator controlled body released before host fatal health replay " +
                            $"hostIdx={packet.AgentIndex} packetHealth={packet.Health:F1} localIdx={agent.Index}");
                    }
                    else
                    {
                        DiagnosticLog2.Log(
                            "[CLIENT SPNATIVE DEATH-GUARD] ignored host health for spectator controlled body " +
                            $"hostIdx={packet.AgentIndex} packetHealth={packet.Health:F1} localHealth={agent.Health:F1}");
                        return;
                    }
                }

                // Any local main agent left at this point ignores host health, so its local health
                // is never overwritten by a packet.
                if (localMain)
                {
                    DiagnosticLog2.Log(
                        $"[CLIENT SPNATIVE DEATH-GUARD] ignored host health for local main hostIdx={packet.AgentIndex} " +
                        $"packetHealth={packet.Health:F1} localHealth={agent.Health:F1}");
                    return;
                }

                // Host health is clamped into 0..HealthLimit before the fatal check, so a packet
                // value of -5 becomes 0 and takes the fatal path.
                var clampedHealth = Math.Max(0f, Math.Min(agent.HealthLimit, packet.Health));
                if (clampedHealth < 1f)
                {
                    // This evaluates to 1 for any numeric HealthLimit, so the shadow agent stays
                    // alive at one hit point. The authoritative health map receives the same
                    // value.
                    var pendingHealth = Math.Max(1f, Math.Min(agent.HealthLimit, 1f));
                    _deathPendingHostAgentIndices.Add(packet.AgentIndex);
                    _authoritativeHealthByAgent[agent] = pendingHealth;
                    agent.Health = pendingHealth;
                    DiagnosticLog2.Log(
                        $"[CLIENT SPNATIVE DEATH-PENDING] held active shadow above zero hostIdx={packet.AgentIndex} " +
                        $"packetHealth={packet.Health:F1} heldHealth={pendingHealth:F1}/{agent.HealthLimit:F1} " +
                        $"state={agent.State}");
                    return;
                }

                // A non-fatal value clears the death-pending mark and writes the clamped health to
                // both the authoritative map and the agent.
                _deathPendingHostAgentIndices.Remove(packet.AgentIndex);
                _authoritativeHealthByAgent[agent] = clampedHealth;
                agent.Health = clampedHealth;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log(
                    $"[CLIENT SPNATIVE] Agent health apply idx={packet.AgentIndex} failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Routes a host death packet. Stale packets are dropped; a repeat for an index already
        /// dead only clears leftover queued and pending state; an agent not yet bound is queued
        /// with reason "unbound"; all others are applied immediately.
        /// </summary>
        public void HandleAgentDeath(BattleAgentDeathPacket packet)
        {
            if (SpNativeBattleBehavior.ShouldDropStaleAgentDeath(packet, IsSpectatorPresentation ? "BT SPECTATOR" : "CLIENT"))
                return;

            if (_deadHostAgentIndices.Contains(packet.AgentIndex))
            {
                RemovePendingDeath(packet.AgentIndex);
                _deathPendingHostAgentIndices.Remove(packet.AgentIndex);
                DiagnosticLog2.Log(
                    $"[CLIENT SPNATIVE DEATH] skip: hostIdx={packet.AgentIndex} already marked dead " +
                    $"battleId={packet.BattleId}");
                return;
            }

            if (!_agentsByHostIndex.TryGetValue(packet.AgentIndex, out var agent) || agent == null)
            {
                EnqueuePendingDeath(packet, "unbound");
                return;
            }

            RemovePendingDeath(packet.AgentIndex);
            ApplyAgentDeathNow(packet, agent);
        }

        /// <summary>
        /// Applies a death to a bound agent. An already inactive agent is only recorded as dead and
        /// quarantined, and the local main agent enters pseudo-death instead of teardown. Other
        /// agents get a synthetic fatal blow from a resolved affector, an optional corpse snap and
        /// a state correction; a missing affector, a still-active agent or a thrown exception each
        /// end in MarkDeathApplyFallback.
        /// </summary>
        private void ApplyAgentDeathNow(BattleAgentDeathPacket packet, Agent agent)
        {
            // TaleWorlds sometimes kills and despawns an agent during the same
            // tick we already transitioned it to Killed (alarms, killed-trigger
            // huts on siege maps — pattern observed in v4.1.0 first dedi
            // session). Once IsActive() returns false the remaining manual
            // calls (ResetLookAgent, ForceRegisterKill, vfx list cleanup) all
            // throw on the deactivated agent and the exception ripples out of
            // the packet processor. Just record the death and bail.
            if (!agent.IsActive())
            {
                RemovePendingDeath(packet.AgentIndex);
                _deathPendingHostAgentIndices.Remove(packet.AgentIndex);
                // Adding the index to the dead set makes later health and death packets for it
                // return early in HandleAgentHealth and HandleAgentDeath.
                _deadHostAgentIndices.Add(packet.AgentIndex);
                RecordRecentDeathDiagnostic(packet.AgentIndex, agent, packet.AffectorAgentIndex, "already-inactive");
                LogTargetAuthorityStaleOnDeath(packet.AgentIndex, agent, "already-inactive");
                QuarantineDeadAgent(packet.AgentIndex, agent, "already-inactive");
                DiagnosticLog2.Log(
                    $"[CLIENT SPNATIVE DEATH] skip: agent hostIdx={packet.AgentIndex} already inactive; quarantined");
                return;
            }

            // Clearing the death-pending mark here ends the one-hit-point hold set by
            // HandleAgentHealth, whichever branch follows.
            RemovePendingDeath(packet.AgentIndex);
            _deathPendingHostAgentIndices.Remove(packet.AgentIndex);

            var localMain = Mission.Current?.MainAgent == agent || agent == _ourHeroAgent;
            // A spectator's controlled body is released first and then handled as an ordinary
            // agent, so it receives the full death replay below.
            if (CoopSession.IsSpectator && localMain)
            {
                ReleaseSpectatorLocalBattleControlBodyForDown(packet.AgentIndex, agent, "host-death-replay");
                localMain = false;
                DiagnosticLog2.Log(
                    "[CLIENT SPNATIVE DEATH] spectator controlled body released before host death replay " +
                    $"hostIdx={packet.AgentIndex} localIdx={agent.Index} " +
                    $"packetState={(AgentState)packet.AgentState} isKilled={packet.IsKilled}");
            }

            if (localMain)
            {
                // Version-tolerant fallback (ROADMAP C3): classic (<=3.5.0) clients
                // cannot safely apply a replayed KilledAndRagdollOnly death onto the
                // local main agent — RegisterBlow synthesizes a strike, MissionFighter
                // HandleShootEvent/HandleStrikeEvent runs Sync*Animation + UpdateCaches,
                // and that aborted BoneBodyTransform on the local main agent is the
                // classic pre-3.5 main-agent death crash. 3.5.0 protected
                // the local agent by accident (host main killed by bypassing
                // RegisterBlow + path-B targeting); we protect deliberately by never
                // touching the local main agent's world state from a death packet.
                //
                // Enter a local pseudo-death: the local fighter stays active and
                // visibly present, gets the host's death POSE via the same
                // ActionIndex/SetAction channel normal state replay uses, and is
                // held against world-state churn by killed-death protection. The
                // spectator camera follows the replayed corpse; the server still
                // coordinates and delivers the authentic outcome via
                // HeroOnBattleResultPacket::Now(playerWon). Only the mechanical
                // agent teardown is skipped — never the visual death.
                LogTargetAuthorityStaleOnDeath(packet.AgentIndex, agent, "local-main-death-guard");
                // Pseudo-death returns early, so the synthetic blow and the dead-set bookkeeping
                // below never run for the local main agent.
                EnterLocalMainPseudoDeath(packet.AgentIndex, agent, packet);
                return;
            }

            try
            {
                // When no usable affector exists, the blow is not attempted and the death goes
                // straight to the fallback path.
                if (!TryResolveSyntheticDeathAffector(packet, agent, out var affectorAgent, out var affectorSource))
                {
                    MarkDeathApplyFallback(
                        packet.AgentIndex,
                        agent,
                        localMain,
                        $"no usable synthetic death affector packetAffectorIdx={FormatAffectorIndex(packet.AffectorAgentIndex)}");
                    return;
                }

                var vanillaAffectorAgent = affectorAgent;
                // Health and state are captured before the blow so the applied log line can show
                // before and after values.
                var healthBeforeDeath = agent.Health;
                var stateBeforeDeath = agent.State;
                SpNativeFormProbe.LogBattleState("death-replay");
                if (DiagnosticLog2.Brief())
                {
                    DiagnosticLog2.Log(
                        $"[CLIENT SPNATIVE DEATH] applying hostIdx={packet.AgentIndex} " +
                        $"packetState={(AgentState)packet.AgentState} isKilled={packet.IsKilled} " +
                        $"finalDamage={packet.FinalBlowDamage} " +
                        $"affectorIdx={FormatAffectorIndex(packet.AffectorAgentIndex)} " +
                        $"localAffectorIdx={vanillaAffectorAgent.Index} affectorChar={(vanillaAffectorAgent.Character as MBObjectBase)?.StringId ?? "?"} " +
                        $"affectorSource={affectorSource} " +
                        $"{DescribeDeathAgent(agent, "pre")}");
                }

                SpNativeFormProbe.LogAgentEvent(
                    "death-replay-before",
                    agent,
                    packet.AgentIndex,
                    $"affectorHost={FormatAffectorIndex(packet.AffectorAgentIndex)} " +
                    $"affectorLocal={vanillaAffectorAgent.Index} state={(AgentState)packet.AgentState} killed={(packet.IsKilled ? 1 : 0)}");

                // The snap runs only in hideout battles, only for agents on foot, and only for
                // packets that carry a death position.
                if (packet.HasDeathPosition && !agent.HasMount && HideoutMissionChecks.IsHideoutBattleActive())
                {
                    // v4.1.11: corpse-position snap. Host enqueued this death packet AFTER
                    // applying ragdoll physics to the agent, so host's Position now
                    // encodes the ragdoll fall arc (hold up to ~1.5s on slopes
                    // because host delays death by 35 ticks for animation sync).
                    // Client agent still sits at last-agent-replay position which
                    // is mid-walk because host's snapshot stopped updating the
                    // moment Health <= 0. RegisterBlow/RegisterDismount then
                    // applies host-side ragdoll physics (which goes full-frame on
                    // host, where the agent is being simulated honestly by host's
                    // ragdoll physics) against the client's mid-walk position,
                    // producing the airborne-corpse / disappearing-mid-skin bug
                    // on slopes (host+client both corpses show fine on flat).
                    //
                    // Fix: overwrite the corpse's position with the host's final
                    // ragdoll position at death time before applying the death.
                    // Guard against snapping by > 10m to filter odd positional
                    // glitches at battle start.
                    try
                    {
                        var hostDeathPos = new Vec3(
                            packet.DeathPositionX,
                            packet.DeathPositionY,
                            packet.DeathPositionZ);
                        var drift = (agent.Position - hostDeathPos).LengthSquared;
                        // drift is a squared length, so only corpses between 0.2 m and 10 m from
                        // the host death position are moved; anything closer is left where it is.
                        if (drift > 0.04f && drift < 100f)
                        {
                            agent.TeleportToPosition(hostDeathPos);
                            DiagnosticLog2.Log(
                                $"[CLIENT SPNATIVE DEATH] snapped corpse to host death position hostIdx={packet.AgentIndex} " +
                                $"drift={Math.Sqrt(drift):F2}m");
                        }
                    }
                    catch (Exception snapEx)
                    {
                        DiagnosticLog2.Log(
                            $"[CLIENT SPNATIVE DEATH] corpse position snap failed hostIdx={packet.AgentIndex}: " +
                            $"{snapEx.GetType().Name}: {snapEx.Message}");
                    }
                }

                ClearDeathReplayVisualRiskCaches(packet.AgentIndex, agent, "pre-RegisterBlow");
                // The depth counter brackets the blow and is decremented in finally, so it returns
                // to its earlier value even when the blow throws.
                _authoritativeDeathApplyDepth++;
                try
                {
                    ApplySyntheticFatalBlow(
                        agent,
                        vanillaAffectorAgent,
                        packet.IsKilled,
                        packet.FinalBlowDamage);
                }
                finally
                {
                    _authoritativeDeathApplyDepth--;
                }
                var healthAfterDeath = agent.Health;
                var stateAfterDeath = agent.State;
                var stillActive = agent.IsActive();
                var packetState = (AgentState)packet.AgentState;
                // State is overwritten only when the blow has already deactivated the agent, the
                // host reported Killed or Unconscious, and the local state disagrees. For example,
                // a host Unconscious against a local Killed is rewritten to Unconscious.
                if (!stillActive &&
                    (packetState == AgentState.Killed || packetState == AgentState.Unconscious) &&
                    stateAfterDeath != packetState)
                {
                    try
                    {
                        agent.State = packetState;
                        DiagnosticLog2.Log(
                            $"[CLIENT SPNATIVE DEATH] corrected post-replay state hostIdx={packet.AgentIndex} " +
                            $"from={stateAfterDeath} to={packetState}");
                        stateAfterDeath = agent.State;
                    }
                    catch (Exception stateFixEx)
                    {
                        DiagnosticLog2.Log(
                            $"[CLIENT SPNATIVE DEATH] post-replay state correction failed hostIdx={packet.AgentIndex} " +
                            $"from={stateAfterDeath} to={packetState}: {stateFixEx.GetType().Name}: {stateFixEx.Message}");
                    }
                }
                var mainAfter = Mission.Current?.MainAgent;
                // Only a deactivated agent is recorded as dead; an agent still active after the
                // blow goes to the fallback instead.
                if (!stillActive)
                {
                    _deadHostAgentIndices.Add(packet.AgentIndex);
                    RecordRecentDeathDiagnostic(packet.AgentIndex, agent, packet.AffectorAgentIndex, "RegisterBlow-applied");
                    LogTargetAuthorityStaleOnDeath(packet.AgentIndex, agent, "RegisterBlow-applied");
                    QuarantineDeadAgent(packet.AgentIndex, agent, "RegisterBlow-applied");
                    if (localMain)
                    {
                        // Should not happen here: the local main agent is
                        // skipped before replay because TaleWorlds' own
                        // CheckAgents pass can nil Mission.MainAgent during a
                        // local synthetic death/despawn window. Keep this as a
                        // defensive marker if the replay ever does report
                        // non-active through another path.
                        _mainAgentDeathReceived = true;
                        try
                        {
                            if (Mission.Current?.MainAgent == agent)
                                Mission.Current.MainAgent = null;

                            agent.OnMainAgentWieldedItemChange = null;
                        }
                        catch
                        {
                        }
                    }
                }
                else
                {
                    MarkDeathApplyFallback(
                        packet.AgentIndex,
                        agent,
                        localMain,
                        "synthetic fatal blow left agent active");
                }
                if (DiagnosticLog2.Brief())
                {
                    DiagnosticLog2.Log(
                        $"[CLIENT SPNATIVE DEATH] applied hostIdx={packet.AgentIndex} " +
                        $"char={(agent.Character as MBObjectBase)?.StringId ?? "?"} " +
                        $"packetState={(AgentState)packet.AgentState} isKilled={packet.IsKilled} " +
                        $"healthBefore={healthBeforeDeath:F1} healthAfter={healthAfterDeath:F1} " +
                        $"stateBefore={stateBeforeDeath} stateAfter={stateAfterDeath} stillActive={stillActive} " +
                        $"mainAfter={(mainAfter != null ? mainAfter.Index.ToString() : "null")} " +
                        $"controller={agent.Controller} path=RegisterBlow localMain={localMain} " +
                        $"localAffectorIdx={vanillaAffectorAgent.Index} affectorSource={affectorSource}");
                }
                SpNativeFormProbe.LogAgentEvent(
                    "death-replay-after",
                    agent,
                    packet.AgentIndex,
                    $"affectorHost={FormatAffectorIndex(packet.AffectorAgentIndex)} affectorLocal={vanillaAffectorAgent.Index} stateBefore={stateBeforeDeath} stateAfter={stateAfterDeath} stillActive={(stillActive ? 1 : 0)}");
            }
            catch (Exception ex)
            {
                // Exceptions from the blow or the logging around it are logged with full detail
                // and sent to the same fallback used when no affector is found.
                SpNativeFormProbe.LogAgentEvent(
                    "death-replay-exception",
                    agent,
                    packet.AgentIndex,
                    $"affectorHost={FormatAffectorIndex(packet.AffectorAgentIndex)} type={ex.GetType().Name}");
                DiagnosticLog2.Log(
                    $"[CLIENT SPNATIVE DEATH] apply failed idx={packet.AgentIndex} RegisterBlow: {ex.GetType().Name}: {ex.Message} " +
                    $"{DescribeDeathAgent(agent, "exception-pre-fallback")}" +
                    $" detail={ex}");
                MarkDeathApplyFallback(
                    packet.AgentIndex,
                    agent,
                    localMain,
                    $"RegisterBlow exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Chooses the agent credited with the synthetic blow: the packet's affector when it is
        /// bound and passes IsUsableSyntheticDeathAffector, otherwise the first usable bound agent
        /// in the map's enumeration order. source records which rule applied, and a return of false
        /// with a null affector means no agent qualified.
        /// </summary>
        private bool TryResolveSyntheticDeathAffector(
            BattleAgentDeathPacket packet,
            Agent victim,
            out Agent affectorAgent,
            out string source)
        {
            affectorAgent = null;
            source = "none";

            if (packet.AffectorAgentIndex != BattleAgentDeathPacket.NoAffectorAgentIndex &&
                _agentsByHostIndex.TryGetValue(packet.AffectorAgentIndex, out var packetAffectorAgent) &&
                IsUsableSyntheticDeathAffector(victim, packetAffectorAgent))
            {
                affectorAgent = packetAffectorAgent;
                source = "packet";
                return true;
            }

            // The fallback scan takes the first usable bound agent, so the credited local affector
            // may differ from the host's killer; source tells a missing packet affector apart from
            // an unusable one.
            foreach (var candidate in _agentsByHostIndex.Values)
            {
                if (!IsUsableSyntheticDeathAffector(victim, candidate))
                    continue;
                affectorAgent = candidate;
                source = packet.AffectorAgentIndex == BattleAgentDeathPacket.NoAffectorAgentIndex
                    ? "fallback-no-packet-affector"
                    : "fallback-packet-affector-unusable";
                return true;
            }

            return false;
        }

        // RegisterKilled / ForceRegisterKill / Mission.OnAgentRemoved calls
        // were removed from here in v4.1.7. Every variant of that sequence
        // crashed at MissionCombatMechanicsHelper.RegisterAgentKilled when
        // the local hero died on a siege-with-ladders map; the bug is the
        // same one seen in classic BLSE — the killed/removed
        // agent may be the local MainAgent, and once Mission.OnAgentRemoved
        // runs the rest of the helper dies on the nulled MainAgent. We
        // lose: kill ticker entry attribution (host shows kill feed),
        // Hero.HeroDied corpse-despawn, MainAgent watcher fire on death.
        // We keep: agent visually dies + ragdolls + healthbar turns red +
        // mission ticks. Server-side authoritative tracking owns intel.
    }
}
