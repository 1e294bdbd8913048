using System;
using System.Collections.Generic;
using BannerlordTogether.Network;
using Diagnostics;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TestCommands;

namespace BannerlordTogether.SpNativeBattle
{
    public sealed partial class SpNativeBattleHostMissionBehavior : MissionLogic
    {
        /// <summary>
        /// The host's per-frame work in a live battle: health snapshot first (so hits this frame
        /// can be undone), then control and input upkeep, native-state polls, and the throttled
        /// broadcasts to the other peers. In test mode the harness's waits tick before all of it,
        /// as the client's mission tick drives its commands.
        /// </summary>
        public override void OnMissionTick(float dt)
        {
            base.OnMissionTick(dt);
            if (CoopSession.IsTestMode)
            {
                BannerlordTogether.Testing.HostTestBehavior.Instance?.TickActiveWaitFromMission(dt);
                BattleJoinStateFixture.PulseOrderDriver(dt);
            }
            if (!CoopSession.IsHost || !CoopSession.InSpNativeBattle || CoopSession.Server == null || Mission == null)
                return;

            SnapshotCurrentHostAgentHealth();
            TryApplyHostPreBattleWoundedDown();
            RecoverDisconnectedOrStaleSpectatorControls();
            DrainClientCommandTeamRelocations("mission-tick");
            ApplyPendingInputToClientAgent();
            ApplyClientTransformPlayback();
            PollHideoutMainAgentRedirectIfDead();
            PollHideoutCoopForceChargeIfHostDead();
            PollEventFlagEdges();
            PollMountTransitions();
            BroadcastAgentStates(dt);
            BroadcastHostPlayerPresentation(dt);
            BroadcastClientCommandAssignment(dt);
            BroadcastTargetDiagnostics(dt);
            BroadcastMountTopologySnapshot(dt);
            BroadcastCompositionDiagnostics(dt);
            TickBattleLodDistanceDiagnostics(dt);
            LogSpNativePressureInterval(dt);
        }

        /// <summary>
        /// Sends every agent's state that changed past its thresholds (or is due a full resend),
        /// StateBroadcastIntervalSec apart, in unreliable chunks within the packet byte budget
        /// that share one sequence number.
        /// </summary>
        private void BroadcastAgentStates(float dt)
        {
            _stateAccumulator += dt;
            if (_stateAccumulator < GetSteamRelayPressureAdjustedInterval(StateBroadcastIntervalSec))
                return;
            _stateAccumulator = 0f;

            try
            {
                float now = Mission.CurrentTime;
                var entries = new List<BattleAgentStateEntry>();
                foreach (Agent agent in Mission.Agents)
                {
                    if (agent == null || !agent.IsActive() || agent.Character == null)
                        continue;
                    if (TryPrepareStateEntryForBroadcast(BuildStateEntry(agent), now, out BattleAgentStateEntry wireEntry))
                        entries.Add(wireEntry);
                }
                if (entries.Count == 0)
                    return;

                ushort sequence = ++_stateSequence;
                List<BattleAgentStateEntry[]> chunks = BuildStateChunksByByteBudget(entries, UnreliablePacketBudgetBytes);
                int maxEntries = 0;
                int maxBytes = 0;
                for (int i = 0; i < chunks.Count; i++)
                {
                    byte[] raw = PacketSerializer.SerializeSpNativeBattleAgentState(new BattleAgentStateBatchPacket
                    {
                        SequenceNumber = sequence,
                        Entries = chunks[i]
                    });
                    LogUnreliablePacketSizeIfNeeded("SpNativeBattleAgentState", sequence, i + 1, chunks.Count,
                        chunks[i].Length, entries.Count, raw.Length, 20);
                    CoopSession.Server.BroadcastRaw(raw);
                    maxEntries = Math.Max(maxEntries, chunks[i].Length);
                    maxBytes = Math.Max(maxBytes, raw.Length);
                }
                RecordPressureStateBatch(chunks.Count, maxEntries, maxBytes);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.DiagnosticOnly("[HOST SPNATIVE STATE] broadcast failed: " + ex.Message);
            }
        }

        /// <summary>
        /// One agent's full replicated state: position, facing, world velocity (none for the
        /// client's proxy while it is held stopped), movement flags and input, look direction,
        /// speed limit, gait modes and event flags.
        /// </summary>
        private BattleAgentStateEntry BuildStateEntry(Agent agent)
        {
            Vec3 position = agent.Position;
            Vec3 velocity = ShouldSuppressClientProxyVelocityForBroadcast(agent) ? Vec3.Zero : agent.Velocity;
            Vec2 input = agent.MovementInputVector;
            Vec3 look = agent.LookDirection;
            return new BattleAgentStateEntry
            {
                AgentIndex = (ushort)Math.Max(0, agent.Index),
                FieldMask = BattleAgentStateEntry.FullStateMask,
                PositionX = position.x,
                PositionY = position.y,
                PositionZ = position.z,
                LookAngle = agent.MovementDirectionAsAngle,
                VelocityX = velocity.x,
                VelocityY = velocity.y,
                MovementFlags = (uint)agent.MovementFlags,
                MoveInputX = (sbyte)Math.Max(-127, Math.Min(127, (int)Math.Round(input.x * 127f))),
                MoveInputY = (sbyte)Math.Max(-127, Math.Min(127, (int)Math.Round(input.y * 127f))),
                Action0Idx = -1,
                Action1Idx = -1,
                LookDirX = look.x,
                LookDirY = look.y,
                LookDirZ = look.z,
                MaxSpeed = agent.GetMaximumSpeedLimit(),
                WalkMode = agent.WalkMode,
                CrouchMode = agent.CrouchMode,
                EventControlFlags = (uint)agent.EventControlFlags
            };
        }

        /// <summary>
        /// With LOD distance diagnostics on, samples the enemy distances around the host's and the
        /// client's agents once per LodDistanceDiagnosticIntervalSec.
        /// </summary>
        private void TickBattleLodDistanceDiagnostics(float dt)
        {
            if (!CoopSession.EnableSpNativeBattleLodDistanceDiagnostics)
                return;
            _lodDistanceDiagnosticAccumulator += dt;
            if (_lodDistanceDiagnosticAccumulator < LodDistanceDiagnosticIntervalSec)
                return;
            _lodDistanceDiagnosticAccumulator = 0f;
            CaptureBattleLodDistanceSnapshot("host", Mission.MainAgent, _lodHostDistanceAggregate, false, "interval");
            CaptureBattleLodDistanceSnapshot("client", _clientControlledAgent, _lodClientDistanceAggregate, false, "interval");
        }

        /// <summary>
        /// Over the Steam relay every periodic broadcast runs SteamRelayPressureCadenceMultiplier
        /// times slower, so the relay's narrower send budget is not saturated.
        /// </summary>
        private float GetSteamRelayPressureAdjustedInterval(float baseIntervalSec)
        {
            bool relay = CoopSession.ActiveTransport == CoopTransportKind.SteamRelay;
            if (relay != _lastSteamRelayPressureCadenceActive)
            {
                _lastSteamRelayPressureCadenceActive = relay;
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE CADENCE] steam relay cadence active={(relay ? 1 : 0)} " +
                                 $"multiplier={SteamRelayPressureCadenceMultiplier:F1}");
            }
            return relay ? baseIntervalSec * SteamRelayPressureCadenceMultiplier : baseIntervalSec;
        }

        private void ResetBattleLodAgentMetricAggregates()
        {
            _lodNearestEnemyAggregate.Reset();
            _lodTargetDistanceAggregate.Reset();
            _lodNearestHostOwnedAggregate.Reset();
            _lodNearestClientOwnedAggregate.Reset();
        }

        /// <summary>
        /// Writes the final LOD distance snapshots and every aggregate of the battle, then clears
        /// them, so a second call logs nothing.
        /// </summary>
        private void FlushBattleLodDistanceDiagnostics(string reason)
        {
            if (!CoopSession.EnableSpNativeBattleLodDistanceDiagnostics)
                return;

            CaptureBattleLodDistanceSnapshot("host", Mission?.MainAgent, _lodHostDistanceAggregate, true, reason);
            CaptureBattleLodDistanceSnapshot("client", _clientControlledAgent, _lodClientDistanceAggregate, true, reason);
            LogBattleLodDistanceAggregate("host", _lodHostDistanceAggregate, reason);
            LogBattleLodDistanceAggregate("client", _lodClientDistanceAggregate, reason);
            LogBattleLodDistanceAggregate("sample-infantry", _lodSampleInfantryDistanceAggregate, reason);
            LogBattleLodDistanceAggregate("sample-archer", _lodSampleArcherDistanceAggregate, reason);
            LogBattleLodDistanceAggregate("sample-cavalry", _lodSampleCavalryDistanceAggregate, reason);
            LogBattleLodAgentMetricAggregate("nearest-enemy", _lodNearestEnemyAggregate, reason);
            LogBattleLodAgentMetricAggregate("target-distance", _lodTargetDistanceAggregate, reason);
            LogBattleLodAgentMetricAggregate("nearest-host-owned", _lodNearestHostOwnedAggregate, reason);
            LogBattleLodAgentMetricAggregate("nearest-client-owned", _lodNearestClientOwnedAggregate, reason);
            _lodDistanceDiagnosticAccumulator = 0f;
            _lodHostDistanceAggregate.Reset();
            _lodClientDistanceAggregate.Reset();
            _lodSampleInfantryDistanceAggregate.Reset();
            _lodSampleArcherDistanceAggregate.Reset();
            _lodSampleCavalryDistanceAggregate.Reset();
            ResetBattleLodAgentMetricAggregates();
        }

        /// <summary>
        /// Logs the host's side of a siege it defended and lost, as the campaign sees it at this
        /// stage of the result.
        /// </summary>
        private static void LogDefenderSiegeLossResultDiagnostics(MissionResult missionResult, string stage)
        {
            MapEvent battle = PlayerEncounter.Battle;
            if (missionResult == null || battle == null || missionResult.PlayerVictory ||
                battle.PlayerSide != BattleSideEnum.Defender || battle.EventType != MapEvent.BattleTypes.Siege)
                return;

            Settlement settlement = battle.MapEventSettlement;
            DiagnosticLog2.WriteLine(
                "[HOST SPNATIVE END] defender siege loss stage=" + stage +
                $" battleState={missionResult.BattleState} playerDefeated={(missionResult.PlayerDefeated ? 1 : 0)} " +
                $"enemyRetreated={(missionResult.EnemyRetreated ? 1 : 0)} settlement={settlement?.StringId ?? "none"} " +
                $"siegeState={settlement?.CurrentSiegeState.ToString() ?? "none"} " +
                $"campaignDefeat={(PlayerEncounter.CampaignBattleResult?.PlayerDefeat ?? false ? 1 : 0)}");
        }

        /// <summary>Who won a friendly duel, from the host's side of the mission result.</summary>
        private static string BuildFriendlyPvpOutcomeText(MissionResult missionResult)
        {
            if (missionResult.PlayerVictory)
                return "host won";
            if (missionResult.PlayerDefeated)
                return "client won";
            return missionResult.EnemyRetreated ? "client retreated" : "no winner";
        }

        /// <summary>
        /// When the host attacked a lord's hall and won, remembers the settlement and battle so
        /// OnEndMission can report the keep taken to the merged siege once the campaign is
        /// restored.
        /// </summary>
        private void ArmMergedSiegeLordsHallAttackerVictoryCompletion(MissionResult missionResult, string battleId)
        {
            MapEvent battle = PlayerEncounter.Battle;
            Settlement settlement = battle?.MapEventSettlement ?? PlayerEncounter.EncounterSettlement;
            if (missionResult == null || !missionResult.PlayerVictory || battle == null ||
                battle.PlayerSide != BattleSideEnum.Attacker || settlement == null ||
                settlement.CurrentSiegeState != Settlement.SiegeState.InTheLordsHall)
                return;

            _completeMergedSiegeLordsHallAttackerVictoryOnEndMission = true;
            _completeMergedSiegeLordsHallBattleId = battleId ?? "";
            _completeMergedSiegeLordsHallSettlementId = settlement.StringId ?? "";
            DiagnosticLog2.WriteLine(
                "[HOST SPNATIVE END] armed lord's hall attacker victory completion battleId=" + battleId +
                " settlement=" + settlement.StringId);
        }

        /// <summary>Creates the control state of a spectator peer seen for the first time.</summary>
        private sealed class SpectatorControlStateFactories
        {
            public static readonly SpectatorControlStateFactories Shared = new SpectatorControlStateFactories();

            public SpectatorControlState Create(int peerId)
            {
                return new SpectatorControlState();
            }
        }
    }
}
