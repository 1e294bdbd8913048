// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.Settlements.Workshops that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.Settlements.Workshops
{
    public class ChangeOwnerOfWorkshopAction
    {
    }

    public class ChangeProductionTypeOfWorkshopAction
    {
    }

    public class ChangeRulingClanAction
    {
    }

    public class Workshop
    {
    }

    public class WorkshopType
    {
    }

    public class WorkshopsCampaignBehavior
    {
    }
}
