// Stand-in for the game's API: the views of a mission and the mission's screen. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Library;
using TaleWorlds.ScreenSystem;

namespace TaleWorlds.MountAndBlade.View.MissionViews
{
    /// <summary>A mission behavior that draws part of the mission on its screen.</summary>
    public abstract class MissionView : MissionBehavior
    {
        public MissionScreen MissionScreen { get; set; }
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

        protected virtual void OnSuspendView()
        {
        }

        protected virtual void OnResumeView()
        {
        }
    }

    /// <summary>The flag that marks where an order sends the selected formations.</summary>
    public class OrderFlag
    {
        public bool IsVisible { get; set; }
        public Vec3 Position { get; set; }
    }

    /// <summary>A camera's place in the scene.</summary>
    public class MissionCamera
    {
        public Vec3 Position { get; set; }
        public MatrixFrame Frame { get; set; }
    }

    /// <summary>The mission views a mission screen holds.</summary>
    public class MissionViewsContainer
    {
        private readonly List<MissionView> _missionViews = new List<MissionView>();
        private readonly List<MissionView> _missionViewsCopy = new List<MissionView>();

        public IReadOnlyList<MissionView> MissionViews => _missionViews;

        public void Add(MissionView view)
        {
            _missionViews.Add(view);
            _missionViewsCopy.Clear();
            _missionViewsCopy.AddRange(_missionViews);
        }
    }

    /// <summary>The screen a mission is shown on: its views, its camera, the agent it follows and its layers.</summary>
    public class MissionScreen : ScreenBase
    {
        private readonly MissionViewsContainer _missionViewsContainer = new MissionViewsContainer();

        private Func<Agent, List<Agent>> _customAgentListToSpectateGatherer;

        public Mission Mission { get; set; }
        public OrderFlag OrderFlag { get; } = new OrderFlag();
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

        public void UpdateFreeCamera(MatrixFrame frame)
        {
            CombatCamera.Frame = frame;
        }

        protected override void OnInitialize() => AddNewViews();

        /// <summary>Ticks the mission's views, the ones its behaviors added since first.</summary>
        protected override void OnFrameTick(float dt)
        {
            AddNewViews();
            foreach (MissionView view in _missionViewsContainer.MissionViews.ToList()) view.OnMissionScreenTick(dt);
        }

        protected override void OnFinalize()
        {
            foreach (MissionView view in _missionViewsContainer.MissionViews.ToList()) view.OnMissionScreenFinalize();
        }

        private void AddNewViews()
        {
            foreach (MissionView view in Mission?.MissionBehaviors.OfType<MissionView>().ToList() ?? new List<MissionView>())
            {
                if (_missionViewsContainer.MissionViews.Contains(view)) continue;
                view.MissionScreen = this;
                _missionViewsContainer.Add(view);
                view.OnMissionScreenInitialize();
            }
        }
    }

    /// <summary>A label shown over an agent.</summary>
    public class AgentLabel
    {
        public AgentLabel(Agent agent, TaleWorlds.Core.Banner banner)
        {
            Agent = agent;
            Banner = banner;
        }

        public Agent Agent { get; }
        public TaleWorlds.Core.Banner Banner { get; }
        public bool IsVisible { get; set; }
        public bool IsHighlighted { get; set; }
    }

    /// <summary>Shows labels over the player's troops; the labels of the formations listening to orders are visible.</summary>
    public class MissionAgentLabelView : MissionView
    {
        private readonly Dictionary<Agent, AgentLabel> _agentMeshes = new Dictionary<Agent, AgentLabel>();

        private AgentLabel InitAgentLabel(Agent agent, TaleWorlds.Core.Banner peerBanner = null)
        {
            var label = new AgentLabel(agent, peerBanner ?? agent?.Formation?.Banner);
            _agentMeshes[agent] = label;
            return label;
        }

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

        private void OrderController_OnSelectedFormationsChanged()
        {
            UpdateAllAgentMeshVisibilities();
        }

        private void UpdateAllAgentMeshVisibilities()
        {
            foreach (var pair in _agentMeshes)
            {
                pair.Value.IsVisible = pair.Key.IsActive() && IsAgentListeningToOrders(pair.Key);
            }
        }

        private void SetHighlightForAgents(bool highlight, bool useSiegeMachineUsers, bool useAllTeamAgents)
        {
            foreach (var pair in _agentMeshes)
            {
                pair.Value.IsHighlighted = highlight && (useAllTeamAgents || IsAgentListeningToOrders(pair.Key));
            }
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
