// Stand-in for the game's API: a kill feed item, and the campaign's saved order-of-battle layouts.
using System;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Library;

namespace TaleWorlds.MountAndBlade.ViewModelCollection.HUD.KillFeed.General
{
    /// <summary>One line of the kill feed: who took whom out.</summary>
    public class SPGeneralKillNotificationItemVM : ViewModel
    {
        /// <summary>The module patches this constructor to colour its own kills.</summary>
        public SPGeneralKillNotificationItemVM(Agent affectedAgent, Agent affectorAgent, bool isHeadshot, bool isUnconscious, bool isPlayerTeam, Action<SPGeneralKillNotificationItemVM> onRemove)
        {
            AffectedAgent = affectedAgent;
            AffectorAgent = affectorAgent;
            IsHeadshot = isHeadshot;
            IsUnconscious = isUnconscious;
            IsPlayerTeam = isPlayerTeam;
        }

        public Agent AffectedAgent { get; }
        public Agent AffectorAgent { get; }
        public bool IsHeadshot { get; }
        public bool IsUnconscious { get; }
        public bool IsPlayerTeam { get; }
        public Color BackgroundColor { get; set; }
    }

    /// <summary>The order-of-battle layout the player saved for each kind of battle.</summary>
    public class OrderOfBattleCampaignBehavior
    {
        public class OrderOfBattleFormationData
        {
        }

        private readonly Dictionary<(bool, bool), List<OrderOfBattleFormationData>> _formationInfos = new Dictionary<(bool, bool), List<OrderOfBattleFormationData>>();

        public OrderOfBattleFormationData GetFormationDataAtIndex(int formationIndex, bool isSiegeBattle, bool isInArmy)
        {
            return _formationInfos.TryGetValue((isSiegeBattle, isInArmy), out var infos) && formationIndex >= 0 && formationIndex < infos.Count
                ? infos[formationIndex]
                : null;
        }

        public void SetFormationInfos(List<OrderOfBattleFormationData> formationInfos, bool isSiegeBattle, bool isInArmy)
        {
            _formationInfos[(isSiegeBattle, isInArmy)] = formationInfos;
        }
    }
}
