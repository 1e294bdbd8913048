// Stand-in for the game's API: the order of battle screen's data, where the player assigns heroes
// and captains to formations before a battle.
using System.Collections.Generic;
using TaleWorlds.DotNet;
using TaleWorlds.Library;

namespace TaleWorlds.MountAndBlade.ViewModelCollection.OrderOfBattle
{
    public class OrderOfBattleHeroItemVM : ViewModel
    {
        public OrderOfBattleHeroItemVM(Agent agent)
        {
            Agent = agent;
        }

        public Agent Agent { get; }
    }

    public class OrderOfBattleFormationItemVM : ViewModel
    {
        public OrderOfBattleFormationItemVM(Formation formation)
        {
            Formation = formation;
        }

        public Formation Formation { get; private set; }
        public DeploymentFormationClass FormationClass { get; private set; }
        public int TroopCount { get; private set; }

        public void RefreshFormation(Formation formation, DeploymentFormationClass overriddenClass = DeploymentFormationClass.Any, bool mustExist = false)
        {
            Formation = formation;
            FormationClass = overriddenClass;
            OnSizeChanged();
        }

        public void OnSizeChanged()
        {
            TroopCount = Formation?.CountOfUnits ?? 0;
        }
        public OrderOfBattleHeroItemVM Captain { get; set; }
        public bool HasCaptain => Captain != null;
        public MBBindingList<OrderOfBattleHeroItemVM> HeroTroops { get; } = new MBBindingList<OrderOfBattleHeroItemVM>();

        public void UnassignCaptain()
        {
            Captain = null;
        }

        public void RemoveHeroTroop(OrderOfBattleHeroItemVM heroItem)
        {
            HeroTroops.Remove(heroItem);
        }
    }

    /// <summary>The order of battle screen: the player's formations and heroes, and the button that begins the battle.</summary>
    public class OrderOfBattleVM : ViewModel
    {
        private List<OrderOfBattleHeroItemVM> _allHeroes = new List<OrderOfBattleHeroItemVM>();
        private List<OrderOfBattleFormationItemVM> _allFormations = new List<OrderOfBattleFormationItemVM>();

        public MBBindingList<OrderOfBattleHeroItemVM> UnassignedHeroes { get; } = new MBBindingList<OrderOfBattleHeroItemVM>();
        public bool CanStartMission { get; set; } = true;
        public string BeginMissionText { get; set; } = string.Empty;
        public bool IsMissionStarted { get; private set; }
        public bool IsPlayerDeployed { get; private set; }

        /// <summary>Lists the player team's formations and its hero agents, every hero unassigned at first.</summary>
        public void Initialize(Mission mission)
        {
            _allFormations = new List<OrderOfBattleFormationItemVM>();
            _allHeroes = new List<OrderOfBattleHeroItemVM>();
            UnassignedHeroes.Clear();
            var team = mission?.PlayerTeam;
            if (team == null) return;
            foreach (var formation in team.FormationsIncludingEmpty) _allFormations.Add(new OrderOfBattleFormationItemVM(formation));
            foreach (var agent in team.ActiveAgents)
            {
                if (agent.Character == null || !agent.Character.IsHero) continue;
                var hero = new OrderOfBattleHeroItemVM(agent);
                _allHeroes.Add(hero);
                UnassignedHeroes.Add(hero);
            }
            RefreshValues();
        }

        public virtual void RefreshValues()
        {
        }

        public void ExecuteBeginMission()
        {
            if (CanStartMission) IsMissionStarted = true;
        }

        public void OnDeploymentFinalized(bool playerDeployed)
        {
            IsPlayerDeployed = playerDeployed;
        }
    }
}
