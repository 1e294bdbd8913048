using System;
using Diagnostics;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.SpNativeBattle
{
    public sealed partial class SpNativeBattleHostMissionBehavior : MissionLogic
    {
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
                DiagnosticLog2.D($"[HOST SPNATIVE CADENCE] steam relay cadence active={(relay ? 1 : 0)} " +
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
            DiagnosticLog2.D(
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
            DiagnosticLog2.D(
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
