using BannerlordTogether;
using BannerlordTogether.SpNativeBattle;
using TaleWorlds.CampaignSystem;
using TaleWorlds.MountAndBlade;

namespace TestCommands
{
    /// <summary>
    /// The host's view of its co-op partner in a live battle: the agent of the client's hero.
    /// </summary>
    internal static class CoopPartnerState
    {
        /// <summary>
        /// The agent the client controls on the host, or else the active agent of the client's
        /// hero; null when neither is in the mission.
        /// </summary>
        public static Agent FindHostAgent()
        {
            Agent controlled = SpNativeBattleHostMissionBehavior.Instance?.ClientControlledAgent;
            if (controlled != null && controlled.IsActive())
                return controlled;

            string heroId = CoopSession.GhostHeroStringId;
            Mission mission = Mission.Current;
            if (mission == null || string.IsNullOrEmpty(heroId))
                return null;
            foreach (Agent agent in mission.Agents)
            {
                if (agent != null && agent.IsActive() &&
                    (agent.Character as CharacterObject)?.HeroObject?.StringId == heroId)
                    return agent;
            }
            return null;
        }

        /// <summary>True while the host is in a live battle and the partner's agent is alive.</summary>
        public static bool IsPartnerActive()
        {
            return CoopSession.InSpNativeBattle && FindHostAgent() != null;
        }

        public static bool IsTakeoverActive() => IsPartnerActive();
    }
}
