// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem.Actions that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem.Actions
{
    public class ChangeClanInfluenceAction
    {
    }

    public class ChangeKingdomAction
    {
    }

    public class ChangeOwnerOfSettlementAction
    {
    }

    public class ChangeRomanticStateAction
    {
    }

    public class ChangeVillageStateAction
    {
    }

    public class DeclareWarAction
    {
    }

    public class DestroyPartyAction
    {
    }

    public class DisbandArmyAction
    {
    }

    public class DisbandPartyAction
    {
    }

    public class EndCaptivityAction
    {
    }

    public class EndCaptivityDetail
    {
    }

    public class EndMercenaryServiceAction
    {
    }

    public class EnterSettlementAction
    {
    }

    public class GainRenownAction
    {
    }

    public class GiveGoldAction
    {
    }

    public class KillCharacterAction
    {
    }

    public class LeaveSettlementAction
    {
    }

    public class MakePeaceAction
    {
    }

    public class MarriageAction
    {
    }

    public class PartyTemplateObject
    {
    }

    public class StartBattleAction
    {
    }

    public class StartMercenaryServiceAction
    {
    }

    public class TakePrisonerAction
    {
    }

    public class Village
    {
    }
}
