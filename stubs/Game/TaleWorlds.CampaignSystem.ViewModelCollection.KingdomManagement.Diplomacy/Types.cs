// Stand-in for the game's API: the base of cultures, and the kingdom diplomacy view model.
using System;
using System.Linq;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement.Diplomacy
{
    using Clan = TaleWorlds.CampaignSystem.Clan;

    /// <summary>A culture.</summary>
    public class BasicCultureObject : MBObjectBase
    {
        public BasicCultureObject() { }
        public BasicCultureObject(string stringId) : base(stringId) { }

        public TextObject Name { get; set; }
    }

    /// <summary>The kingdom diplomacy screen's data: the selected kingdom and the support for war and peace.</summary>
    public class KingdomDiplomacyVM : ViewModel
    {
        private readonly Action<Election.KingdomDecision> _forceDecision;

        public KingdomDiplomacyVM(Action<Election.KingdomDecision> forceDecision) { _forceDecision = forceDecision; }

        public Kingdom SelectedKingdom { get; private set; }

        public void SelectKingdom(Kingdom kingdom) { SelectedKingdom = kingdom; }

        /// <summary>The share of the player's kingdom's clans at war with the faction.</summary>
        private int CalculateWarSupport(IFaction faction) => SupportOf(faction, true);

        private int CalculatePeaceSupport(IFaction faction, int dailyTributeToPay, int dailyTributeDuration) => SupportOf(faction, false);

        private static int SupportOf(IFaction faction, bool forWar)
        {
            Kingdom kingdom = Clan.PlayerClan?.Kingdom;
            if (kingdom == null || faction == null || kingdom.Clans.Count == 0) return 0;
            int atWar = kingdom.Clans.Count(c => FactionManager.IsAtWarAgainstFaction(c, faction));
            int share = (int)Math.Round(100.0 * atWar / kingdom.Clans.Count);
            return forWar ? share : 100 - share;
        }
    }
}
