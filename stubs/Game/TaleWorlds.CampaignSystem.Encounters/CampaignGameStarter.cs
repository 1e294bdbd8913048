// Stand-in for the game's API: the game starter that adds the modules' behaviors and menus to the campaign.
using System.Collections.Generic;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.MountAndBlade.View.Screens;

namespace TaleWorlds.CampaignSystem.Encounters
{
    /// <summary>What the game gives the modules to add their behaviors and menus to the campaign.</summary>
    public class CampaignGameStarter : IGameStarter
    {
        private readonly List<CampaignBehaviorBase> _campaignBehaviors = new List<CampaignBehaviorBase>();
        private readonly Campaign _campaign;

        public CampaignGameStarter() : this(null) { }

        /// <summary>A starter for the campaign (Campaign.Current when none is given).</summary>
        public CampaignGameStarter(Campaign campaign) { _campaign = campaign; }

        private Campaign TargetCampaign => _campaign ?? Campaign.Current;

        public IEnumerable<CampaignBehaviorBase> CampaignBehaviors => _campaignBehaviors;

        /// <summary>Adds the behavior to the campaign, which lets it register its events.</summary>
        public void AddBehavior(CampaignBehaviorBase campaignBehavior)
        {
            if (campaignBehavior == null) return;
            _campaignBehaviors.Add(campaignBehavior);
            TargetCampaign?.AddCampaignBehavior(campaignBehavior);
        }

        public GameMenu AddGameMenu(string menuId, string menuText, OnInitDelegate initDelegate,
            GameMenu.MenuOverlayType overlay = GameMenu.MenuOverlayType.None, GameMenu.MenuFlags menuFlags = GameMenu.MenuFlags.None, object relatedObject = null)
        {
            var menu = new GameMenu(menuId, menuText, initDelegate, overlay, menuFlags, relatedObject);
            TargetCampaign?.GameMenuManager?.AddGameMenu(menu);
            return menu;
        }

        public void AddGameMenuOption(string menuId, string optionId, string optionText, GameMenuOption.OnConditionDelegate condition,
            GameMenuOption.OnConsequenceDelegate consequence, bool isLeave = false, int index = -1, bool isRepeatable = false, object relatedObject = null)
        {
            GameMenu menu = TargetCampaign?.GameMenuManager?.GetGameMenu(menuId);
            menu?.AddOption(new GameMenuOption(optionId, optionText, condition, consequence, isLeave, isRepeatable, relatedObject), index);
        }
    }
}
