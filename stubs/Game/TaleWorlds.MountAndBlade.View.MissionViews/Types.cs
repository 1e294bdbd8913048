// Stand-in for the game's API: the views of a mission and the mission's screen. Nothing is drawn.
using System;
using System.Collections.Generic;
using TaleWorlds.Library;
using TaleWorlds.ScreenSystem;

namespace TaleWorlds.MountAndBlade.View.MissionViews
{
    /// <summary>A mission behavior that draws part of the mission on its screen.</summary>
    public abstract class MissionView : MissionBehavior
    {
        public MissionScreen MissionScreen { get; set; }
        public int ViewOrderPriority { get; set; }
        public bool IsSuspended { get; private set; }

        public override MissionBehaviorType BehaviorType => MissionBehaviorType.Other;

        public virtual void OnMissionScreenInitialize()
        {
        }

        public virtual void OnMissionScreenFinalize()
        {
        }

        public virtual void OnMissionScreenTick(float dt)
        {
        }

        public void SuspendView()
        {
            IsSuspended = true;
            OnSuspendView();
        }

        public void ResumeView()
        {
            IsSuspended = false;
            OnResumeView();
        }

        protected virtual void OnSuspendView()
        {
        }

        protected virtual void OnResumeView()
        {
        }
    }

    /// <summary>A camera's place in the scene.</summary>
    public class MissionCamera
    {
        public Vec3 Position { get; set; }
        public MatrixFrame Frame { get; set; }
    }

    /// <summary>The screen a mission is shown on: its camera, the agent it follows and its layers.</summary>
    public class MissionScreen : ScreenBase
    {
        private Func<Agent, List<Agent>> _customAgentListToSpectateGatherer;

        public Mission Mission { get; set; }
        public MissionCamera CombatCamera { get; } = new MissionCamera();
        public bool IsCheatGhostMode { get; set; }
        public bool LockCameraMovement { get; private set; }
        public Agent LastFollowedAgent { get; private set; }

        public void SetCameraLockState(bool isLocked)
        {
            LockCameraMovement = isLocked;
        }

        public void SetAgentToFollow(Agent agent)
        {
            LastFollowedAgent = agent;
        }

        public void SetCustomAgentListToSpectateGatherer(Func<Agent, List<Agent>> gatherer)
        {
            _customAgentListToSpectateGatherer = gatherer;
        }

        /// <summary>The agents the spectator camera can move to, from the custom gatherer when one is set.</summary>
        public List<Agent> GetAgentsToSpectate(Agent forcedAgentToInclude)
        {
            if (_customAgentListToSpectateGatherer != null) return _customAgentListToSpectateGatherer(forcedAgentToInclude);
            var agents = new List<Agent>();
            if (Mission == null) return agents;
            foreach (var agent in Mission.Agents)
            {
                if (agent.IsCameraAttachable() || agent == forcedAgentToInclude) agents.Add(agent);
            }
            return agents;
        }

        public void UpdateFreeCamera(MatrixFrame frame)
        {
            CombatCamera.Frame = frame;
        }
    }

    /// <summary>Shows labels over the player's troops.</summary>
    public class MissionAgentLabelView : MissionView
    {
        private bool IsAllyInAllyTeam(Agent agent)
        {
            return agent?.Team != null && Mission?.PlayerAllyTeam == agent.Team;
        }

        private bool IsAgentListeningToOrders(Agent agent)
        {
            var formation = agent?.Formation;
            var orderController = formation?.Team?.PlayerOrderController;
            return orderController != null && orderController.IsFormationListening(formation);
        }
    }

    public static class MBWindowManager
    {
        /// <summary>Where a world position falls on the screen; with nothing drawn, it is off screen.</summary>
        public static float WorldToScreenInsideUsableArea(MissionCamera camera, Vec3 worldSpacePosition, ref float screenX, ref float screenY, ref float w)
        {
            w = 0f;
            return 0f;
        }
    }
}
