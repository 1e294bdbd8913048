// Stand-in for the game's API: the sandbox's scoreboard, map tracker and nameplate view models.
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.ViewModelCollection.Scoreboard;

namespace SandBox.ViewModelCollection
{
    public class SPScoreboardVM : ScoreboardBaseVM
    {
        public override void Initialize(Mission mission)
        {
        }

        public override void OnTick(float dt)
        {
        }

        public override void OnBattleOver()
        {
            base.OnBattleOver();
        }

        public void BattleResultsReady()
        {
        }
    }
}

namespace SandBox.ViewModelCollection.Map.Tracker
{
    /// <summary>A marker tracked on the map's edge.</summary>
    public class MapMarkerTrackerItemVM : ViewModel
    {
        protected MapMarker TrackedObject;

        private bool IsVisibleOnMap()
        {
            return TrackedObject != null;
        }
    }
}

namespace SandBox.ViewModelCollection.Nameplate
{
    public class PartyNameplatesVM : ViewModel
    {
        public PartyNameplatesVM()
        {
        }

        public virtual void RefreshValues()
        {
        }

        public override void OnFinalize()
        {
        }
    }

    public class SettlementNameplatesVM : ViewModel
    {
        public SettlementNameplatesVM()
        {
        }

        public void RefreshRelationsOfNameplates()
        {
        }

        public override void OnFinalize()
        {
        }
    }

    /// <summary>The quest and event markers over a settlement's nameplate.</summary>
    public class SettlementNameplateEventsVM : ViewModel
    {
        private bool _areQuestsDirty = true;

        public void Tick()
        {
            _areQuestsDirty = false;
        }
    }
}
