// Stand-in for the game's API: the ambush boss-fight cutscene and the stealth failure counter.
using System;
using TaleWorlds.MountAndBlade;

namespace SandBox.Missions
{
    public class HideoutAmbushBossFightCinematicController : MissionLogic
    {
        public bool IsCinematicActive { get; private set; }

        public void StartCinematic(Action cinematicFinishedCallback, float transitionDuration = 0.4f, float stateDuration = 0.2f, float cinematicDuration = 8f, bool forceDismountAgents = false)
        {
            IsCinematicActive = false;
            cinematicFinishedCallback?.Invoke();
        }
    }

    /// <summary>Counts how often the player was spotted in a stealth mission.</summary>
    public class StealthFailCounterMissionLogic : MissionLogic
    {
        public int FailCount { get; private set; }

        public override void OnMissionTick(float dt)
        {
        }

        public override void OnAgentAlarmedStateChanged(Agent agent, Agent.AIStateFlag flag)
        {
            if ((flag & Agent.AIStateFlag.Alarmed) != 0) FailCount++;
        }

        private void ShowMissionFailedPopup()
        {
        }
    }
}
