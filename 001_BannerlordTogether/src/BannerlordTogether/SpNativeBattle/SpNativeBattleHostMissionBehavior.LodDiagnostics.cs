/*
 * Host-side battle logic with four jobs: logging how far enemy agents are from a reference agent,
 * broadcasting the host player's combat and equipment state, granting formation command to the
 * remote client, and forcing a pre-battle-wounded host hero down. Each distance snapshot reuses
 * one scratch list and is folded into a passed-in aggregate. Shared log helpers then print
 * averages, percentiles and distance-band histograms. For command grants, the host keeps the last
 * broadcast fields and an ack flag. BroadcastClientCommandAssignment sends on change and resends
 * while unacked; the ack and replay-request handlers set or clear that flag. The broadcast methods
 * take a frame delta and send only once their accumulators pass an interval.
 */
using System;
using System.Collections.Generic;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.ObjectSystem;
using BannerlordTogether.Network;
using Diagnostics;
using Spectating;
using TestCommands;

namespace BannerlordTogether.SpNativeBattle
{
    public sealed partial class SpNativeBattleHostMissionBehavior : MissionLogic
    {
        // Diagnostics only: logs how far enemy agents are from a reference agent.
        private void CaptureBattleLodDistanceSnapshot(
            string referenceName,
            Agent reference,
            DistanceAggregate aggregate,
            bool final,
            string reason)
        {
            Mission m = Mission;
            if (m == null)
            {
                return;
            }
            // An inactive reference or one without a character yields no snapshot, and nothing is
            // added to the aggregate.
            if (reference == null || !reference.IsActive() || reference.Character == null)
            {
                // The skip is logged only on the final call or before any sample exists, so
                // repeated interval skips after real samples do not flood the log.
                if (final || aggregate.SampleCount == 0)
                {
                    DiagnosticLog2.Debug("[HOST SPNATIVE LOD-DIST] battleId=" + CoopSession.SpNativeBattleId + " " +
                        string.Format("ref={0} skipped=1 reason=no-active-reference final={1} detail={2}",
                        referenceName, final ? 1 : 0, reason));
                }
                return;
            }

            // The scratch list is a reused field, so it must be cleared before each snapshot. Its
            // contents stay valid only until the next call.
            _lodDistanceScratch.Clear();
            // Counts every active agent with a character other than the reference, allies
            // included. Only enemies contribute distances and flags.
            int activeCharacters = 0;
            int enemies = 0;
            int targetingReference = 0;
            int combatAction = 0;
            int mounted = 0;
            // A fresh per-snapshot band array. Its length is the band count that
            // FormatDistanceBands walks.
            int[] bandCounts = new int[LodDistanceBandCount];

            foreach (Agent other in m.Agents)
            {
                if (other == null || other == reference || !other.IsActive() || other.Character == null)
                {
                    continue;
                }
                activeCharacters++;

                if (!IsEnemyForLodDistance(reference, other))
                {
                    continue;
                }
                enemies++;
                // Distance is planar, so height differences between agents do not affect the
                // bands.
                float distance = PlanarDistance(reference.Position, other.Position);
                _lodDistanceScratch.Add(distance);
                AddDistanceBandCount(bandCounts, distance);

                if (AgentTargetsReference(other, reference))
                {
                    targetingReference++;
                }
                if (IsAgentUsingCombatActionSafe(other))
                {
                    combatAction++;
                }
                if (other.HasMount)
                {
                    mounted++;
                }
            }

            // The snapshot is folded into the aggregate before logging, because the log call sorts
            // the scratch list in place.
            AddSnapshotToDistanceAggregate(
                aggregate,
                _lodDistanceScratch,
                bandCounts,
                targetingReference,
                combatAction,
                mounted);

            string phase = final ? "final-snapshot" : "interval";
            // aggregate.SampleCount already includes this snapshot, so the first logged interval
            // shows snapshots=1.
            LogBattleLodDistanceLine("LOD-DIST", referenceName, phase, reason, reference,
                activeCharacters, enemies, _lodDistanceScratch, bandCounts,
                targetingReference, combatAction, mounted, aggregate.SampleCount);
        }

        /// <summary>
        /// Adds one snapshot to a running aggregate. The three flag counts are stored in
        /// ClosestCount, FarCount and OutOfRangeCount, and LogBattleLodDistanceAggregate reads them
        /// back under the same pairing. Min and max only move when a sample crosses the current
        /// stored bounds.
        /// </summary>
        private void AddSnapshotToDistanceAggregate(
            DistanceAggregate aggregate,
            List<float> distances,
            int[] bandCounts,
            int targetingReference,
            int combatAction,
            int mounted)
        {
            aggregate.SampleCount++;
            aggregate.ClosestCount += targetingReference;
            aggregate.FarCount += combatAction;
            aggregate.OutOfRangeCount += mounted;
            // Bounded by both lengths, so arrays of different sizes never index out of range; any
            // extra bands are dropped.
            for (int i = 0; i < aggregate.BandHistogram.Length && i < bandCounts.Length; i++)
            {
                aggregate.BandHistogram[i] += bandCounts[i];
            }
            for (int i = 0; i < distances.Count; i++)
            {
                float d = distances[i];
                aggregate.Samples.Add(d);
                // InRangeCount ends up as the total number of distance samples over all snapshots.
                aggregate.InRangeCount++;
                aggregate.SumDistance += d;
                if (d < aggregate.MinDistance)
                {
                    aggregate.MinDistance = d;
                }
                if (d > aggregate.MaxDistance)
                {
                    aggregate.MaxDistance = d;
                }
            }
        }

        /// <summary>
        /// Prints the accumulated samples of a reference across snapshots. Nothing is printed if no
        /// snapshot was ever recorded.
        /// </summary>
        private void LogBattleLodDistanceAggregate(
            string referenceName,
            DistanceAggregate aggregate,
            string reason)
        {
            if (aggregate.SampleCount == 0)
            {
                return;
            }
            // The null reference leaves the ref fields empty and activeChars reads 0. The enemies
            // field shows the total sample count, not a per-snapshot enemy count.
            LogBattleLodDistanceLine("LOD-DIST-FINAL", referenceName, "aggregate", reason,
                reference: null, activeCharacters: 0, enemies: aggregate.InRangeCount,
                distances: aggregate.Samples, bandCounts: aggregate.BandHistogram,
                targetingReference: aggregate.ClosestCount,
                combatAction: aggregate.FarCount,
                mounted: aggregate.OutOfRangeCount,
                snapshotCount: aggregate.SampleCount);
        }

        /// <summary>
        /// Agent-metric counterpart of AddSnapshotToDistanceAggregate. It stores combat, target and
        /// mounted source counts in ClosestCount, FarCount and OutOfRangeCount, and only keeps raw
        /// samples. Min, max and sum are left for the log line to compute from the samples.
        /// </summary>
        private void AddBattleLodAgentMetricSnapshot(
            LodAgentMetricAggregate aggregate,
            List<float> distances,
            int[] bandCounts,
            int combatSources,
            int targetSources,
            int mountedSources)
        {
            aggregate.SampleCount++;
            aggregate.InRangeCount += distances.Count;
            aggregate.ClosestCount += combatSources;
            aggregate.FarCount += targetSources;
            aggregate.OutOfRangeCount += mountedSources;
            for (int i = 0; i < aggregate.BandHistogram.Length && i < bandCounts.Length; i++)
            {
                aggregate.BandHistogram[i] += bandCounts[i];
            }
            for (int i = 0; i < distances.Count; i++)
            {
                aggregate.Samples.Add(distances[i]);
            }
        }

        /// <summary>
        /// Prints the aggregate for one metric. It is a no-op when no snapshot was recorded.
        /// </summary>
        private void LogBattleLodAgentMetricAggregate(
            string metric,
            LodAgentMetricAggregate aggregate,
            string reason)
        {
            if (aggregate.SampleCount == 0)
            {
                return;
            }
            LogBattleLodAgentMetricLine(metric, "aggregate", reason,
                activeCharacters: 0,
                distances: aggregate.Samples,
                bandCounts: aggregate.BandHistogram,
                combatSources: aggregate.ClosestCount,
                targetSources: aggregate.FarCount,
                mountedSources: aggregate.OutOfRangeCount,
                snapshotCount: aggregate.SampleCount);
        }

        /// <summary>
        /// Computes stats over the given samples and writes one LOD-AGENT debug line. With no
        /// samples, every stat prints as 0.0 and every band prints as 0/0.0%.
        /// </summary>
        private void LogBattleLodAgentMetricLine(
            string metric,
            string phase,
            string reason,
            int activeCharacters,
            List<float> distances,
            int[] bandCounts,
            int combatSources,
            int targetSources,
            int mountedSources,
            int snapshotCount)
        {
            int n = distances.Count;
            float min = 0f;
            float max = 0f;
            float avg = 0f;
            float p50 = 0f;
            float p75 = 0f;
            float p90 = 0f;
            float p95 = 0f;
            float p99 = 0f;
            if (n > 0)
            {
                // Sorts the caller's list in place, which includes an aggregate's Samples.
                // PercentileSortedOrZero relies on this ordering.
                distances.Sort();
                min = distances[0];
                max = distances[n - 1];
                float sum = 0f;
                for (int i = 0; i < n; i++) sum += distances[i];
                avg = sum / n;
                p50 = PercentileSortedOrZero(distances, 0.50f);
                p75 = PercentileSortedOrZero(distances, 0.75f);
                p90 = PercentileSortedOrZero(distances, 0.90f);
                p95 = PercentileSortedOrZero(distances, 0.95f);
                p99 = PercentileSortedOrZero(distances, 0.99f);
            }
            // t falls back to 0 when the mission is gone, so the line can still be written during
            // teardown.
            DiagnosticLog2.Debug("[HOST SPNATIVE LOD-AGENT] battleId=" + CoopSession.SpNativeBattleId + " " +
                string.Format("metric={0} phase={1} reason={2} t={3:F1}s ",
                    metric, phase, reason, Mission?.CurrentTime ?? 0f) +
                string.Format("snapshots={0} activeChars={1} samples={2} ",
                    snapshotCount, activeCharacters, n) +
                string.Format("avg={0:F1}m min={1:F1}m p50={2:F1}m p75={3:F1}m p90={4:F1}m ",
                    avg, min, p50, p75, p90) +
                string.Format("p95={0:F1}m p99={1:F1}m max={2:F1}m ", p95, p99, max) +
                string.Format("combatSources={0} targetSources={1} mountedSources={2} ",
                    combatSources, targetSources, mountedSources) +
                "bands=" + FormatDistanceBands(bandCounts, n));
        }

        /// <summary>
        /// Shared formatter for the interval, final-snapshot and aggregate distance lines. The tag
        /// picks the log prefix, and a null reference drops the ref index, character and side
        /// fields.
        /// </summary>
        private void LogBattleLodDistanceLine(
            string tag,
            string referenceName,
            string phase,
            string reason,
            Agent reference,
            int activeCharacters,
            int enemies,
            List<float> distances,
            int[] bandCounts,
            int targetingReference,
            int combatAction,
            int mounted,
            int snapshotCount)
        {
            int n = distances.Count;
            float min = 0f;
            float max = 0f;
            float avg = 0f;
            float p50 = 0f;
            float p75 = 0f;
            float p90 = 0f;
            float p95 = 0f;
            float p99 = 0f;
            if (n > 0)
            {
                // In-place sort: the caller's scratch list or aggregate samples come back ordered.
                // Min and max are then read from the two ends.
                distances.Sort();
                min = distances[0];
                max = distances[n - 1];
                float sum = 0f;
                for (int i = 0; i < n; i++)
                {
                    sum += distances[i];
                }
                avg = sum / n;
                p50 = PercentileSortedOrZero(distances, 0.50f);
                p75 = PercentileSortedOrZero(distances, 0.75f);
                p90 = PercentileSortedOrZero(distances, 0.90f);
                p95 = PercentileSortedOrZero(distances, 0.95f);
                p99 = PercentileSortedOrZero(distances, 0.99f);
            }

            // A missing character or team prints as ? or null rather than throwing.
            string refFields = reference == null ? "" :
                string.Format(" refIdx={0} refChar={1} refSide={2}",
                    reference.Index,
                    reference.Character?.StringId ?? "?",
                    reference.Team?.Side.ToString() ?? "null");

            DiagnosticLog2.Debug("[HOST SPNATIVE " + tag + "] battleId=" + CoopSession.SpNativeBattleId + " " +
                string.Format("phase={0} reason={1} t={2:F1}s snapshots={3} ",
                    phase, reason, Mission?.CurrentTime ?? 0f, snapshotCount) +
                string.Format("ref={0}{1} activeChars={2} enemies={3} ",
                    referenceName, refFields, activeCharacters, enemies) +
                string.Format("samples={0} ", n) +
                string.Format("avg={0:F1}m min={1:F1}m p50={2:F1}m p75={3:F1}m p90={4:F1}m ",
                    avg, min, p50, p75, p90) +
                string.Format("p95={0:F1}m p99={1:F1}m max={2:F1}m ", p95, p99, max) +
                string.Format("targetingRef={0} combatAction={1} mounted={2} ",
                    targetingReference, combatAction, mounted) +
                "bands=" + FormatDistanceBands(bandCounts, n));
        }

        /// <summary>
        /// Puts a distance into the first band whose upper limit in LodDistanceBandMeters is at
        /// least that distance, so a value exactly on a limit counts in the lower band. A distance
        /// past every limit goes to slot 8, which GetDistanceBandLabel names gt300.
        /// </summary>
        private static void AddDistanceBandCount(int[] bandCounts, float distance)
        {
            for (int i = 0; i < LodDistanceBandMeters.Length; i++)
            {
                if (distance <= LodDistanceBandMeters[i])
                {
                    bandCounts[i]++;
                    return;
                }
            }
            bandCounts[8]++;
        }

        /// <summary>
        /// Builds label=count/percent pairs, comma-separated, for every band index below
        /// LodDistanceBandCount. For example, 3 of 12 samples gives 3/25.0%. Indexes beyond the
        /// array print 0, and a zero total prints 0.0% instead of dividing.
        /// </summary>
        private static string FormatDistanceBands(int[] bandCounts, int total)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(160);
            for (int i = 0; i < LodDistanceBandCount; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(GetDistanceBandLabel(i));
                sb.Append('=');
                int c = i < bandCounts.Length ? bandCounts[i] : 0;
                sb.Append(c);
                sb.Append('/');
                sb.Append(total > 0 ? ((c * 100f / total).ToString("F1")) : "0.0");
                sb.Append('%');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Any index from 8 upward falls to the default label, which matches the overflow slot used
        /// by AddDistanceBandCount.
        /// </summary>
        private static string GetDistanceBandLabel(int index)
        {
            switch (index)
            {
                case 0: return "0_10";
                case 1: return "10_25";
                case 2: return "25_50";
                case 3: return "50_75";
                case 4: return "75_100";
                case 5: return "100_150";
                case 6: return "150_200";
                case 7: return "200_300";
                default: return "gt300";
            }
        }

        /// <summary>
        /// Nearest-rank percentile on an ascending list: index = ceil(p·count) − 1, clamped to the
        /// list. For 10 values and p=0.5 that is ceil(5)−1 = 4, the fifth smallest. For 4 values
        /// and p=0.75 it is ceil(3)−1 = 2, the third smallest. An empty list returns 0.
        /// </summary>
        private static float PercentileSortedOrZero(List<float> sortedValues, float percentile)
        {
            if (sortedValues.Count == 0)
            {
                return 0f;
            }
            if (percentile <= 0f)
            {
                return sortedValues[0];
            }
            if (percentile >= 1f)
            {
                return sortedValues[sortedValues.Count - 1];
            }
            // The two clamps guard against float rounding pushing the index just outside the list.
            int idx = (int)Math.Ceiling(percentile * sortedValues.Count) - 1;
            if (idx < 0)
            {
                idx = 0;
            }
            if (idx >= sortedValues.Count)
            {
                idx = sortedValues.Count - 1;
            }
            return sortedValues[idx];
        }

        /// <summary>
        /// Uses the engine's own enemy test first. If that call throws, the fallback treats two
        /// agents as enemies only when both have a team side, neither side is None, and the sides
        /// differ.
        /// </summary>
        private static bool IsEnemyForLodDistance(Agent reference, Agent candidate)
        {
            try
            {
                return reference.IsEnemyOf(candidate);
            }
            catch
            {
                BattleSideEnum a = reference.Team?.Side ?? BattleSideEnum.None;
                BattleSideEnum b = candidate.Team?.Side ?? BattleSideEnum.None;
                return a != BattleSideEnum.None &&
                    b != BattleSideEnum.None &&
                    a != b;
            }
        }

        /// <summary>
        /// Same result as IsEnemyForLodDistance.
        /// </summary>
        private static bool AreOpposingBattleSides(Agent reference, Agent candidate)
        {
            return IsEnemyForLodDistance(reference, candidate);
        }

        /// <summary>
        /// Looks up which player owns an agent by its index. Returns 255 when the index is negative
        /// or absent from _agentOwnerByIndex. The index is narrowed to ushort to match the map's
        /// key type.
        /// </summary>
        private byte GetAgentOwnerPlayerId(Agent agent)
        {
            if (agent.Index < 0)
            {
                return 255;
            }
            byte owner;
            return _agentOwnerByIndex.TryGetValue((ushort)agent.Index, out owner)
                ? owner
                : (byte)255;
        }

        /// <summary>
        /// Returns true only when a target exists. Both a null target and a thrown exception give
        /// false with a null out value.
        /// </summary>
        private static bool TryGetTargetAgentSafe(Agent agent, out Agent target)
        {
            try
            {
                target = agent.GetTargetAgent();
                return target != null;
            }
            catch
            {
                target = null;
                return false;
            }
        }

        /// <summary>
        /// An exception counts as not targeting, so a diagnostics pass never aborts on one agent.
        /// </summary>
        private static bool AgentTargetsReference(Agent agent, Agent reference)
        {
            try
            {
                return agent.GetTargetAgent() == reference;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks the current action types on channels 0 and 1. The agent counts as in combat if
        /// either falls in the accepted ranges, and any exception counts as not in combat.
        /// </summary>
        private static bool IsAgentUsingCombatActionSafe(Agent agent)
        {
            try
            {
                Agent.ActionCodeType movement = agent.GetCurrentActionType(0);
                Agent.ActionCodeType action = agent.GetCurrentActionType(1);
                return IsCombatActionTypeForLod((int)movement) ||
                    IsCombatActionTypeForLod((int)action);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Inclusive ranges 1–23 and 48–52 on the raw action-type value; every other value is not
        /// counted.
        /// </summary>
        private static bool IsCombatActionTypeForLod(int actionType)
        {
            return (actionType >= 1 &&
                    actionType <= 23) ||
                (actionType >= 48 &&
                    actionType <= 52);
        }

        /// <summary>
        /// Runs every frame with the frame delta. It does nothing without an active main agent or a
        /// running server. Both accumulators grow on every such call, but they are only checked
        /// once the relay-pressure-adjusted presentation interval has passed.
        /// </summary>
        private void BroadcastHostPlayerPresentation(float dt)
        {
            Agent player = Mission?.MainAgent;
            if (player == null || !player.IsActive())
            {
                return;
            }
            if (CoopSession.Server == null)
            {
                return;
            }

            _hostPlayerPresentationAccumulator += dt;
            _hostPlayerEquipmentHeartbeatAccumulator += dt;
            if (_hostPlayerPresentationAccumulator <
                GetSteamRelayPressureAdjustedInterval(PlayerPresentationIntervalSec))
            {
                return;
            }
            _hostPlayerPresentationAccumulator = 0f;

            try
            {
                // The sequence wraps from 65535 back to 0 instead of throwing, so receivers must
                // compare sequences with wrap in mind.
                _hostPlayerCombatSequence = unchecked((ushort)(_hostPlayerCombatSequence + 1));
                var presentation = PlayerCombatSync.BuildCombatPacket(
                    player,
                    0,
                    _hostPlayerCombatSequence);
                // The combat state is sent through the plain broadcast each interval. Equipment
                // below uses the reliable broadcast.
                CoopSession.Server.BroadcastRaw(PacketSerializer.SerializeSpNativeBattlePlayerCombatState(presentation));
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug("[HOST SPNATIVE PLAYER-COMBAT] send failed: " + ex.Message);
            }
            // A separate try keeps a failed combat send from blocking the equipment check, and the
            // reverse.
            try
            {
                // Builds with the next sequence number only as a candidate. The stored counter
                // advances only if the packet is actually sent.
                var equipment = PlayerCombatSync.BuildEquipmentPacket(
                    player,
                    0,
                    unchecked((ushort)(_hostPlayerEquipmentSequence + 1)));
                bool equipmentChanged = PlayerCombatSync.EquipmentChanged(
                    _lastHostPlayerEquipmentState,
                    equipment.Equipment,
                    _lastHostPlayerEquipmentMain,
                    _lastHostPlayerEquipmentOff,
                    _lastHostPlayerEquipmentUsage,
                    equipment.WieldedMainSlot,
                    equipment.WieldedOffSlot,
                    equipment.WieldedMainUsageIndex);
                bool heartbeatDue = _hostPlayerEquipmentHeartbeatAccumulator >= PlayerEquipmentHeartbeatSec;
                // The heartbeat resends unchanged equipment once PlayerEquipmentHeartbeatSec has
                // built up. Because it is only checked on presentation ticks, a resend can come up
                // to one presentation interval late.
                if (!equipmentChanged && !heartbeatDue)
                {
                    return;
                }
                _hostPlayerEquipmentSequence = unchecked((ushort)(_hostPlayerEquipmentSequence + 1));
                equipment.SequenceNumber = _hostPlayerEquipmentSequence;
                _hostPlayerEquipmentHeartbeatAccumulator = 0f;
                // Sent values become the new baseline for EquipmentChanged, so the next unchanged
                // tick is skipped until the heartbeat falls due.
                _lastHostPlayerEquipmentState = equipment.Equipment;
                _lastHostPlayerEquipmentMain = equipment.WieldedMainSlot;
                _lastHostPlayerEquipmentOff = equipment.WieldedOffSlot;
                _lastHostPlayerEquipmentUsage = equipment.WieldedMainUsageIndex;
                CoopSession.Server.BroadcastRawReliable(
                    PacketSerializer.SerializeSpNativeBattlePlayerEquipmentState(equipment));
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug("[HOST SPNATIVE PLAYER-EQUIP] send failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A formation is approved for the client when the client's agent is its player owner or
        /// captain. Otherwise it needs at least one client-owned unit and no host-owned unit, so a
        /// mixed formation is refused. A missing or inactive client agent refuses everything.
        /// </summary>
        public bool IsClientFormationCommandApproved(Formation formation)
        {
            Agent clientAgent = _clientControlledAgent;
            if (formation == null || clientAgent == null || !clientAgent.IsActive())
            {
                return false;
            }
            if (formation.PlayerOwner == clientAgent || formation.Captain == clientAgent)
            {
                return true;
            }
            return FormationHasClientOwnedUnit(formation) && !FormationHasHostOwnedUnit(formation);
        }

        /// <summary>
        /// Builds the client's command grant each interval and broadcasts it reliably. A changed
        /// grant is sent at once and resets the ack state. An unchanged grant is resent every
        /// interval until the client acknowledges it.
        /// </summary>
        private void BroadcastClientCommandAssignment(float dt)
        {
            if (_clientControlledAgent == null || !_clientControlledAgent.IsActive())
            {
                return;
            }
            if (CoopSession.Server == null || Mission == null)
            {
                return;
            }

            _commandAssignmentAccumulator += dt;
            // While the recorded mask equals ushort.MaxValue the interval is not waited for, so
            // every call goes on to build a packet.
            if (_commandAssignmentAccumulator < CommandAssignmentBroadcastIntervalSec && _lastClientCommandAssignmentMask != ushort.MaxValue)
            {
                return;
            }

            _commandAssignmentAccumulator = 0f;
            bool isArmyCommandMode = IsArmyCommandModeBattle();
            // Formation ownership is settled before the mask is built, because the mask is
            // computed from formation ownership.
            EnsureClientCommandFormationOwnership("command-assignment");
            BattleCommandAssignmentPacket packet = BuildClientCommandAssignmentPacket(isArmyCommandMode);
            // The match compares the mask, the mode flags, the side and the role only; a change in
            // battle id or player id alone does not count as changed.
            bool changed = !DoesPacketMatchLastClientCommandAssignment(packet);
            if (changed)
            {
                // Recording these fields is what later makes
                // DoesPacketMatchLastClientCommandAssignment treat the same grant as unchanged.
                _lastClientCommandAssignmentMask = packet.AllowedFormationMask;
                _lastClientCommandAssignmentArmyMode = packet.IsArmyCommandMode;
                _lastClientCommandAssignmentGeneral = packet.IsPlayerGeneral;
                _lastClientCommandAssignmentSergeant = packet.IsPlayerSergeant;
                _lastClientCommandAssignmentSide = packet.Side;
                _lastClientCommandAssignmentRole = packet.CommandTeamRole;
                _latestClientCommandAssignment = packet;
                _hasLatestClientCommandAssignment = true;
                // A new grant needs a fresh ack, and the replay counter restarts so its log
                // throttling starts over.
                _latestClientCommandAssignmentAcked = false;
                _clientCommandAssignmentReplaySendCount = 0;
                SendClientCommandAssignment(packet, "changed", logAlways: true);
                return;
            }

            // The newest build is always kept as the current grant, so later acks and replay
            // requests are compared against and resend it.
            _latestClientCommandAssignment = packet;
            _hasLatestClientCommandAssignment = true;
            if (_latestClientCommandAssignmentAcked)
            {
                return;
            }

            // Reliable replay until the client confirms this exact grant.
            SendClientCommandAssignment(packet, "replay-unacked", logAlways: false);
        }

        /// <summary>
        /// Compares a packet with the last broadcast grant field by field, leaving out the battle
        /// id and the player id.
        /// </summary>
        private bool DoesPacketMatchLastClientCommandAssignment(BattleCommandAssignmentPacket packet)
        {
            return packet.AllowedFormationMask == _lastClientCommandAssignmentMask &&
                packet.IsArmyCommandMode == _lastClientCommandAssignmentArmyMode &&
                packet.IsPlayerGeneral == _lastClientCommandAssignmentGeneral &&
                packet.IsPlayerSergeant == _lastClientCommandAssignmentSergeant &&
                packet.Side == _lastClientCommandAssignmentSide &&
                packet.CommandTeamRole == _lastClientCommandAssignmentRole;
        }

        /// <summary>
        /// Full equality used to validate acks, including the battle id (null treated as empty,
        /// ordinal) and the player id, so an ack for another battle or player is rejected.
        /// </summary>
        private static bool CommandAssignmentFieldsMatch(
            BattleCommandAssignmentPacket a,
            BattleCommandAssignmentPacket b)
        {
            return string.Equals(a.BattleId ?? "", b.BattleId ?? "", StringComparison.Ordinal) &&
                a.PlayerId == b.PlayerId &&
                a.Side == b.Side &&
                a.CommandTeamRole == b.CommandTeamRole &&
                a.AllowedFormationMask == b.AllowedFormationMask &&
                a.IsArmyCommandMode == b.IsArmyCommandMode &&
                a.IsPlayerGeneral == b.IsPlayerGeneral &&
                a.IsPlayerSergeant == b.IsPlayerSergeant;
        }

        /// <summary>
        /// Does nothing without a server or a client-controlled agent. The kind is forced to
        /// assignment because stored packets are resent through here.
        /// </summary>
        private void SendClientCommandAssignment(
            BattleCommandAssignmentPacket packet,
            string reason,
            bool logAlways)
        {
            if (CoopSession.Server == null || _clientControlledAgent == null)
            {
                return;
            }

            packet.MessageKind = BattleCommandAssignmentPacket.KindAssignment;
            CoopSession.Server.BroadcastRawReliable(PacketSerializer.SerializeSpNativeBattleCommandAssignment(packet));
            // Only the "changed" reason is logged in full. Every other reason counts as a replay.
            if (string.Equals(reason, "changed", StringComparison.Ordinal))
            {
                DiagnosticLog2.Debug("[HOST SPNATIVE COMMAND] broadcast assignment battleId=" + packet.BattleId + " " +
                    string.Format("armyMode={0} side={1} ", packet.IsArmyCommandMode, packet.Side) +
                    string.Format("role={0} mask=0x{1:X4} ",
                        (SpNativeCommandTeamRole)packet.CommandTeamRole,
                        packet.AllowedFormationMask) +
                    string.Format("clientAgent={0} general={1} sergeant={2}",
                        _clientControlledAgent.Index, packet.IsPlayerGeneral, packet.IsPlayerSergeant));
            }
            else
            {
                // The count includes client-requested resends. Logging happens on the first, on
                // every tenth, or whenever logAlways is set, which limits log volume during long
                // unacked stretches.
                _clientCommandAssignmentReplaySendCount++;
                if (logAlways || _clientCommandAssignmentReplaySendCount == 1 || (_clientCommandAssignmentReplaySendCount % 10) == 0)
                {
                    DiagnosticLog2.Debug("[HOST SPNATIVE COMMAND] replay assignment reason=" + reason + " " +
                        string.Format("count={0} battleId={1} ",
                            _clientCommandAssignmentReplaySendCount,
                            packet.BattleId) +
                        string.Format("armyMode={0} side={1} ", packet.IsArmyCommandMode, packet.Side) +
                        string.Format("role={0} mask=0x{1:X4} ",
                            (SpNativeCommandTeamRole)packet.CommandTeamRole,
                            packet.AllowedFormationMask) +
                        string.Format("acked={0}", _latestClientCommandAssignmentAcked));
                }
            }
        }

        /// <summary>
        /// Entry point for control messages that clients send back. It acts only on the host and
        /// only for ack and replay-request kinds; any other kind is ignored.
        /// </summary>
        public void HandleClientCommandAssignmentControl(BattleCommandAssignmentPacket packet, int peerId)
        {
            if (!CoopSession.IsHost)
            {
                return;
            }
            if (packet.MessageKind == BattleCommandAssignmentPacket.KindAck)
            {
                HandleClientCommandAssignmentAck(packet, peerId);
            }
            else if (packet.MessageKind == BattleCommandAssignmentPacket.KindReplayRequest)
            {
                HandleClientCommandAssignmentReplayRequest(packet, peerId);
            }
        }

        /// <summary>
        /// Accepts an ack only if it matches the current grant in every field. Stale or mismatched
        /// acks are logged and leave the flag unchanged, so replays continue.
        /// </summary>
        private void HandleClientCommandAssignmentAck(BattleCommandAssignmentPacket packet, int peerId)
        {
            if (!_hasLatestClientCommandAssignment)
            {
                DiagnosticLog2.Debug(string.Format("[HOST SPNATIVE COMMAND] ignored assignment ack peer={0} reason=no-current-assignment ", peerId) +
                    "battleId=" + packet.BattleId);
                return;
            }
            if (!CommandAssignmentFieldsMatch(packet, _latestClientCommandAssignment))
            {
                DiagnosticLog2.Debug(string.Format("[HOST SPNATIVE COMMAND] ignored assignment ack peer={0} reason=mismatch ", peerId) +
                    "ackBattleId=" + packet.BattleId +
                    " currentBattleId=" + _latestClientCommandAssignment.BattleId + " " +
                    string.Format("ackMask=0x{0:X4} currentMask=0x{1:X4} ",
                        packet.AllowedFormationMask,
                        _latestClientCommandAssignment.AllowedFormationMask) +
                    string.Format("ackRole={0} currentRole={1}",
                        (SpNativeCommandTeamRole)packet.CommandTeamRole,
                        (SpNativeCommandTeamRole)_latestClientCommandAssignment.CommandTeamRole));
                return;
            }
            // Repeated acks for the same grant are accepted quietly; only the first one is logged.
            if (!_latestClientCommandAssignmentAcked)
            {
                DiagnosticLog2.Debug(string.Format("[HOST SPNATIVE COMMAND] accepted assignment ack peer={0} ", peerId) +
                    string.Format("battleId={0} mask=0x{1:X4} ", packet.BattleId ?? "", packet.AllowedFormationMask) +
                    string.Format("role={0} replayCount={1}",
                        (SpNativeCommandTeamRole)packet.CommandTeamRole,
                        _clientCommandAssignmentReplaySendCount));
            }
            _latestClientCommandAssignmentAcked = true;
        }

        /// <summary>
        /// Handles a client asking for the grant again. A request naming a different battle is
        /// dropped as stale, but only when both ids are non-empty.
        /// </summary>
        private void HandleClientCommandAssignmentReplayRequest(BattleCommandAssignmentPacket packet, int peerId)
        {
            string currentBattleId = CoopSession.SpNativeBattleId ?? "";
            if (!string.IsNullOrEmpty(packet.BattleId) &&
                !string.IsNullOrEmpty(currentBattleId) &&
                !string.Equals(packet.BattleId, currentBattleId, StringComparison.Ordinal))
            {
                DiagnosticLog2.Debug(string.Format("[HOST SPNATIVE COMMAND] ignored assignment replay request peer={0} reason=stale ", peerId) +
                    "requestBattleId=" + packet.BattleId + " current=" + currentBattleId);
                return;
            }
            // Clearing the ack flag makes later interval broadcasts resend again, even if this
            // grant was acknowledged before.
            _latestClientCommandAssignmentAcked = false;
            DiagnosticLog2.Debug(string.Format("[HOST SPNATIVE COMMAND] received assignment replay request peer={0} ", peerId) +
                string.Format("battleId={0} hasCurrent={1}", packet.BattleId ?? "", _hasLatestClientCommandAssignment));
            if (_hasLatestClientCommandAssignment)
            {
                SendClientCommandAssignment(_latestClientCommandAssignment, "client-request", logAlways: true);
            }
            else
            {
                // With no grant built yet, the accumulator is filled so the zero-delta call passes
                // the interval gate and builds one right away. That call still returns early if
                // the client agent or the server is missing.
                _commandAssignmentAccumulator = CommandAssignmentBroadcastIntervalSec;
                BroadcastClientCommandAssignment(0f);
            }
        }

        /// <summary>
        /// Side is encoded as 1 for Defender and 0 otherwise. It falls back from the client agent's
        /// team to the mission player team and then to Attacker. Each approved formation with index
        /// 0–15 sets one bit; for example, approved formations 0 and 2 give mask 0x0005.
        /// </summary>
        private BattleCommandAssignmentPacket BuildClientCommandAssignmentPacket(bool isArmyCommandMode)
        {
            Agent clientAgent = _clientControlledAgent;
            byte side = (byte)((clientAgent?.Team?.Side ?? Mission?.PlayerTeam?.Side ?? BattleSideEnum.Attacker) == BattleSideEnum.Defender ? 1 : 0);
            const byte role = (byte)SpNativeCommandTeamRole.GameplayClientCommand;

            ushort mask = 0;
            bool isGeneral = false;
            if (Mission != null && clientAgent != null)
            {
                Team commandTeam;
                string routeReason;
                // If the command team cannot be resolved, the mask stays 0 and the client gets
                // neither the general nor the sergeant flag.
                if (!TeamRouter.TryResolveCommandTeam(Mission, role, side, out commandTeam, out routeReason)
                    || commandTeam == null
                    || commandTeam == Team.Invalid)
                {
                    DiagnosticLog2.Debug("[HOST SPNATIVE COMMAND] assignment unresolved client command team " +
                        string.Format("side={0} role={1} route={2}", side, (SpNativeCommandTeamRole)role, routeReason));
                }
                else
                {
                    isGeneral = commandTeam.GeneralAgent == clientAgent;
                    foreach (Formation formation in commandTeam.FormationsIncludingEmpty)
                    {
                        if (formation == null || !IsClientFormationCommandApproved(formation))
                        {
                            continue;
                        }
                        int index = (int)formation.FormationIndex;
                        // Indexes outside 0–15 cannot fit the 16-bit mask and are skipped.
                        if (index >= 0 && index < 16)
                        {
                            mask |= (ushort)(1 << index);
                        }
                    }
                }
            }

            // Without a formation, neither role is granted. Outside army mode, any formation makes
            // the client general. In army mode the client is general only as the team's
            // GeneralAgent; otherwise the client is sergeant.
            bool hasAssignedFormation = mask != 0;
            bool isNativePlayerGeneral = hasAssignedFormation && (!isArmyCommandMode || isGeneral);
            bool isAssignedSergeant = hasAssignedFormation && isArmyCommandMode && !isNativePlayerGeneral;
            return new BattleCommandAssignmentPacket
            {
                MessageKind = BattleCommandAssignmentPacket.KindAssignment,
                BattleId = CoopSession.SpNativeBattleId ?? "",
                PlayerId = 1,
                Side = side,
                CommandTeamRole = role,
                AllowedFormationMask = mask,
                IsArmyCommandMode = isArmyCommandMode,
                IsPlayerGeneral = isNativePlayerGeneral,
                IsPlayerSergeant = isAssignedSergeant,
            };
        }

        private static bool IsArmyCommandModeBattle()
        {
            // Looks for the map event in the active encounter first, then the player map event,
            // then the main party's event. With none found, the battle is not an army battle.
            MapEvent encounterMapEvent = TaleWorlds.CampaignSystem.Encounters.PlayerEncounter.Battle;
            MapEvent mapEvent = encounterMapEvent ?? MapEvent.PlayerMapEvent ?? MobileParty.MainParty?.MapEvent;
            if (mapEvent == null)
            {
                return false;
            }
            // The main party's army decides first; otherwise any party on the player's side
            // that belongs to an army makes this an army battle.
            if (MobileParty.MainParty?.Army != null)
            {
                return true;
            }
            MapEventSide side = mapEvent.GetMapEventSide(mapEvent.PlayerSide);
            if (side == null)
            {
                return false;
            }
            var sideParties = side.Parties;
            if (sideParties == null)
            {
                return false;
            }
            foreach (MapEventParty party in sideParties)
            {
                if (party?.Party?.MobileParty?.Army != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Called repeatedly until it succeeds once. It waits out deployment, a missing or inactive
        /// main agent, and a main agent whose hero is not the one flagged as wounded before battle.
        /// </summary>
        private void TryApplyHostPreBattleWoundedDown()
        {
            if (_hostPreBattleWoundedDownApplied)
            {
                return;
            }
            if (!SpNativeBattleBehavior.HostMainHeroWasPreBattleWounded)
            {
                return;
            }
            if (DeploymentGate.IsDeploymentMode())
            {
                return;
            }
            Agent main = Mission?.MainAgent ?? Agent.Main;
            if (main == null)
            {
                return;
            }
            if (!main.IsActive())
            {
                return;
            }
            string currentHeroId = "";
            MBObjectBase currentCharacter = main.Character as MBObjectBase;
            if (currentCharacter is CharacterObject co && co.HeroObject != null)
            {
                currentHeroId = co.HeroObject.StringId ?? "";
            }

            if (!SpNativeBattleBehavior.ShouldForceHostMainHeroWoundedResult(currentHeroId))
            {
                DiagnosticLog2.Debug("[HOST SPNATIVE PRE-WOUNDED] waiting for host main hero agent " +
                    string.Format("currentIdx={0} currentHero={1} ", main.Index, currentHeroId) +
                    "expectedHero=" + SpNativeBattleBehavior.HostPreBattleWoundedHeroStringId);
                return;
            }

            // The flag is set before the side effects, so later calls return early even if downing
            // the agent fails.
            _hostPreBattleWoundedDownApplied = true;
            // Negative indexes are clamped to 0 before narrowing to ushort.
            _hostPreBattleWoundedAgentIndex = (ushort)Math.Max(0, main.Index);
            InformationManager.DisplayMessage(new InformationMessage(
                "[BT] you were wounded before the start of this battle",
                new Color(1f, 0.85f, 0.35f, 1f)));
            // The host's formations are handed to the AI before the agent is downed.
            ReleaseHostMainFormationsToAi(main, "host-prebattle-wounded");
            SpNativeBattleBehavior.TryMarkHostPreBattleWoundedDownApplied("host-prebattle-wounded");
            DownHostPreBattleWoundedMainAgent(main);
        }

        /// <summary>
        /// Knocks the given agent unconscious. Any exception is caught and logged, so a failure
        /// here never escapes into the mission tick.
        /// </summary>
        private void DownHostPreBattleWoundedMainAgent(Agent hostMain)
        {
            try
            {
                if (hostMain == null || !hostMain.IsActive())
                {
                    return;
                }
                float healthBefore = hostMain.Health;
                // This always comes to 1: if HealthLimit is at least 1, Min gives 1; if it is
                // below 1, Max raises the result back to 1.
                hostMain.Health = Math.Max(1f, Math.Min(hostMain.HealthLimit, 1f));
                // Movement and event inputs are cleared so no queued input acts on the agent while
                // it is being downed.
                hostMain.MovementInputVector = Vec2.Zero;
                hostMain.MovementFlags = (Agent.MovementControlFlag)0;
                hostMain.EventControlFlags = (Agent.EventControlFlag)0;
                // The false argument asks MakeDead for a non-lethal down rather than a kill. The
                // log below records whether the agent is still active afterwards.
                hostMain.MakeDead(false, ActionIndexCache.act_none, -1);
                DiagnosticLog2.Debug("[HOST SPNATIVE PRE-WOUNDED] downed temporary host main agent " +
                    string.Format("idx={0} char={1} ", _hostPreBattleWoundedAgentIndex, hostMain.Character?.StringId ?? "?") +
                    string.Format("healthBefore={0:F1}/{1:F1} ", healthBefore, hostMain.HealthLimit) +
                    string.Format("stillActive={0} state={1}", hostMain.IsActive(), hostMain.State));
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug("[HOST SPNATIVE PRE-WOUNDED] down temporary host main agent failed idx=" +
                    (hostMain?.Index.ToString() ?? "null") + ": " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
