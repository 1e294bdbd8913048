// Stand-in for the game's API: the clan screen's parties list.
using System.Linq;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Library;

namespace TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement
{
    using Clan = TaleWorlds.CampaignSystem.Clan;

    /// <summary>What a clan screen card selection returns.</summary>
    public class ClanCardSelectionInfo
    {
    }

    public class ClanPartyItemVM : ViewModel
    {
        public ClanPartyItemVM(PartyBase party) { Party = party; }
        public PartyBase Party { get; private set; }
    }

    /// <summary>The player clan's parties, caravans and garrisons.</summary>
    public class ClanPartiesVM : ViewModel
    {
        public ClanPartiesVM() { RefreshPartiesList(); }

        public MBBindingList<ClanPartyItemVM> Parties { get; set; } = new MBBindingList<ClanPartyItemVM>();
        public MBBindingList<ClanPartyItemVM> Caravans { get; set; } = new MBBindingList<ClanPartyItemVM>();
        public MBBindingList<ClanPartyItemVM> Garrisons { get; set; } = new MBBindingList<ClanPartyItemVM>();
        public string PartiesText { get; set; }
        public string CaravansText { get; set; }
        public string GarrisonsText { get; set; }

        private void RefreshPartiesList()
        {
            Parties.Clear();
            Caravans.Clear();
            Garrisons.Clear();
            Clan clan = Clan.PlayerClan;
            if (clan == null) return;
            foreach (MobileParty party in MobileParty.All.Where(p => p.ActualClan == clan))
            {
                var item = new ClanPartyItemVM(party.Party);
                if (party.IsCaravan) Caravans.Add(item);
                else if (party.IsGarrison) Garrisons.Add(item);
                else Parties.Add(item);
            }
        }
    }
}
