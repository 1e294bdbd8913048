// Stand-in for the game's API: a mission team with its formations, player roles and order controller.
using System;
using System.Collections.Generic;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace TaleWorlds.MountAndBlade
{
    public class Team
    {
        /// <summary>The team that stands for "no team".</summary>
        public static readonly Team Invalid = new Team(-1, BattleSideEnum.None, uint.MaxValue, uint.MaxValue, null);

        private readonly HashSet<Team> _enemies = new HashSet<Team>();
        private readonly MBList<Formation> _formations = new MBList<Formation>();

        public Team(int index, BattleSideEnum side, uint color, uint color2, Banner banner)
        {
            TeamIndex = index;
            Side = side;
            Color = color;
            Color2 = color2;
            Banner = banner;
            foreach (FormationClass formationClass in Enum.GetValues(typeof(FormationClass)))
            {
                if ((int)formationClass >= 0 && GetFormationOrNull(formationClass) == null) _formations.Add(new Formation(this, formationClass));
            }
            PlayerOrderController = new OrderController(this);
        }

        public int TeamIndex { get; }
        public BattleSideEnum Side { get; }
        public BattleSideEnum TeamSide => Side;
        public uint Color { get; }
        public uint Color2 { get; }
        public Banner Banner { get; set; }
        public bool IsValid => TeamIndex >= 0;
        public Agent GeneralAgent { get; set; }
        public bool IsPlayerGeneral { get; private set; }
        public bool IsPlayerSergeant { get; private set; }
        public bool IsPlayerTeam => Mission.Current != null && Mission.Current.PlayerTeam == this;
        public bool IsPlayerAlly => Mission.Current?.PlayerTeam != null && IsFriendOf(Mission.Current.PlayerTeam);
        public OrderController PlayerOrderController { get; }
        public MBReadOnlyList<Formation> FormationsIncludingEmpty => _formations;

        public event Action<Team, Formation> OnFormationsChanged;

        /// <summary>The active agents of this team in the current mission.</summary>
        public MBReadOnlyList<Agent> ActiveAgents
        {
            get
            {
                var agents = new MBList<Agent>();
                if (Mission.Current == null) return agents;
                foreach (var agent in Mission.Current.Agents)
                {
                    if (agent.Team == this) agents.Add(agent);
                }
                return agents;
            }
        }

        public void TriggerOnFormationsChanged(Formation formation)
        {
            OnFormationsChanged?.Invoke(this, formation);
        }

        public Formation GetFormation(FormationClass formationClass)
        {
            return GetFormationOrNull(formationClass);
        }

        private Formation GetFormationOrNull(FormationClass formationClass)
        {
            foreach (var formation in _formations)
            {
                if (formation.FormationIndex == formationClass) return formation;
            }
            return null;
        }

        public bool IsEnemyOf(Team otherTeam) => otherTeam != null && _enemies.Contains(otherTeam);

        public bool IsFriendOf(Team otherTeam) => otherTeam != null && (otherTeam == this || !IsEnemyOf(otherTeam));

        /// <summary>Makes the two teams enemies or friends of each other.</summary>
        public void SetIsEnemyOf(Team otherTeam, bool isEnemyOf)
        {
            if (otherTeam == null || otherTeam == this) return;
            if (isEnemyOf)
            {
                _enemies.Add(otherTeam);
                otherTeam._enemies.Add(this);
            }
            else
            {
                _enemies.Remove(otherTeam);
                otherTeam._enemies.Remove(this);
            }
        }

        public void SetPlayerRole(bool isPlayerGeneral, bool isPlayerSergeant)
        {
            IsPlayerGeneral = isPlayerGeneral;
            IsPlayerSergeant = isPlayerSergeant;
        }

        /// <summary>Hands every formation's command to the AI.</summary>
        public void DelegateCommandToAI()
        {
            foreach (var formation in _formations)
            {
                formation.SetControlledByAI(true);
            }
        }

        public override string ToString() => "Team " + TeamIndex + " (" + Side + ")";
    }
}
