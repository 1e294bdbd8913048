using System.Collections.Generic;
using BannerlordTogether.Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.SpNativeBattle
{
    public partial class SpNativeBattleBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Visited over a formation's units: the first active unit decides whether the formation
        /// belongs to the local client.
        /// </summary>
        private sealed class ClientOwnershipTracker
        {
            public SpNativeBattleClientMissionBehavior Tracker;
            public bool Resolved;
            public bool ClientOwned;

            public void Observe(Agent agent)
            {
                if (Resolved || agent == null || !agent.IsActive())
                    return;
                Resolved = true;
                ClientOwned = Tracker != null && Tracker.IsClientOwned(agent);
            }
        }

        /// <summary>Puts each unit it visits at its slot in its formation, counting them.</summary>
        private sealed class AgentFormationRefresher
        {
            public System.Action<Agent> Refresh;
            public int RefreshedCount;

            public void RefreshAgent(Agent agent)
            {
                Formation formation = agent?.Formation;
                if (formation == null || !agent.IsActive())
                    return;
                WorldPosition slot = formation.GetCurrentGlobalPositionOfUnit(agent, true);
                agent.TeleportToPosition(slot.GetGroundVec3());
                RefreshedCount++;
            }
        }

        /// <summary>
        /// Counts a formation's units by owner from the host's owner table: host (side zero),
        /// client (side one), other owners, and units not in the table.
        /// </summary>
        private sealed class AgentSideTally
        {
            public IReadOnlyDictionary<ushort, byte> SideByIndex;
            public bool HasSideZero;
            public bool HasSideOne;
            public int Total;
            public int UnknownCount;
            public int OtherCount;

            public void Tally(Agent agent)
            {
                if (agent == null)
                    return;
                Total++;
                if (SideByIndex == null || agent.Index < 0 || !SideByIndex.TryGetValue((ushort)agent.Index, out byte owner))
                    UnknownCount++;
                else if (owner == 0)
                    HasSideZero = true;
                else if (owner == 1)
                    HasSideOne = true;
                else
                    OtherCount++;
            }
        }

        private sealed partial class DelegateCache
        {
            public static readonly DelegateCache Instance10 = new DelegateCache();

            internal bool IsGhostParty(MobileParty party)
            {
                return party != null && CoopSession.GhostPartyIds.Contains(party.StringId ?? "");
            }
        }

        /// <summary>Reports the host entering a live battle to the gameplay-flow telemetry.</summary>
        private sealed class EnterFlowLogger
        {
            public bool GameplayClientParticipating;
            public string BattleId;
            public SceneIdentityPacket Scene;

            public void LogEnter()
            {
                TelemetryLog.LogEvent("GameplayFlow",
                    TelemetryLog.CreateField("flow", "spnative-battle-enter"),
                    TelemetryLog.CreateField("role", "Host"),
                    TelemetryLog.CreateField("battleId", BattleId),
                    TelemetryLog.CreateField("spectatorOnly", !GameplayClientParticipating),
                    TelemetryLog.CreateField("scene", Scene.SceneName),
                    TelemetryLog.CreateField("missionKind", Scene.MissionKind),
                    TelemetryLog.CreateField("reason", "start-live-battle"));
            }
        }

        /// <summary>Reports the end of the current battle's mission to the gameplay-flow telemetry.</summary>
        private static class MissionRehydrationState
        {
            public static void ClearMissionSpawnedForCurrentBattle(string reason)
            {
                TelemetryLog.LogEvent("GameplayFlow",
                    TelemetryLog.CreateField("flow", "spnative-battle-exit"),
                    TelemetryLog.CreateField("battleId", CoopSession.SpNativeBattleId),
                    TelemetryLog.CreateField("reason", reason));
            }
        }
    }
}
