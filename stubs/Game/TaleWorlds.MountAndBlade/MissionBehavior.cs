// Stand-in for the game's API: the behaviors a mission holds and calls on its events.
using TaleWorlds.CampaignSystem.AgentOrigins;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace TaleWorlds.MountAndBlade
{
    public enum MissionBehaviorType
    {
        Logic,
        Other,
    }

    public abstract class MissionBehavior
    {
        public Mission Mission { get; internal set; }

        public abstract MissionBehaviorType BehaviorType { get; }

        public virtual void OnBehaviorInitialize()
        {
        }

        public virtual void AfterStart()
        {
        }

        public virtual void OnRemoveBehavior()
        {
        }

        public virtual void OnMissionTick(float dt)
        {
        }

        protected virtual void OnEndMission()
        {
        }

        internal void OnEndMissionInternal()
        {
            OnEndMission();
        }

        public virtual void OnMissionResultReady(MissionResult missionResult)
        {
        }

        public virtual void OnAgentCreated(Agent agent)
        {
        }

        public virtual void OnAgentBuild(Agent agent, Banner banner)
        {
        }

        public virtual void OnAgentHit(Agent affectedAgent, Agent affectorAgent, in MissionWeapon affectorWeapon, in Blow blow, in AttackCollisionData attackCollisionData)
        {
        }

        public virtual void OnAgentRemoved(Agent affectedAgent, Agent affectorAgent, AgentState agentState, KillingBlow blow)
        {
        }

        public virtual void OnAgentShootMissile(Agent shooterAgent, EquipmentIndex weaponIndex, Vec3 position, Vec3 velocity, Mat3 orientation, bool hasRigidBody, int forcedMissileIndex)
        {
        }

        public virtual void OnAgentDismount(Agent agent)
        {
        }

        public virtual void OnAgentInteraction(Agent userAgent, Agent agent, sbyte agentBoneIndex)
        {
        }

        public virtual void OnAgentAlarmedStateChanged(Agent agent, Agent.AIStateFlag flag)
        {
        }

        public virtual void OnFocusGained(Agent agent, IFocusable focusableObject, bool isInteractable)
        {
        }

        public virtual void OnFocusLost(Agent agent, IFocusable focusableObject)
        {
        }

        public virtual void OnObjectUsed(Agent userAgent, UsableMissionObject usedObject)
        {
        }
    }

    public abstract class MissionLogic : MissionBehavior
    {
        public override MissionBehaviorType BehaviorType => MissionBehaviorType.Logic;

        /// <summary>True when this logic has decided the mission is over, with its result.</summary>
        public virtual bool MissionEnded(ref MissionResult missionResult)
        {
            return false;
        }
    }
}
