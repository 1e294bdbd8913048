// Stand-in for the game's API: the types of TaleWorlds.CampaignSystem that the modules use (members still to fill).
namespace TaleWorlds.CampaignSystem
{
    public class Campaign
    {
    }

    public class CampaignBehaviorBase
    {
    }

    public class CampaignEventDispatcher
    {
    }

    public class CampaignEvents
    {
    }

    public class CampaignMission
    {
    }

    public class CampaignTime
    {
    }

    public enum CampaignTimeControlMode
    {
        Stop,
        UnstoppableFastForward,
        UnstoppablePlay,
    }

    public class CampaignVec2
    {
    }

    public class CharacterObject
    {
    }

    public class Clan
    {
    }

    public class ConversationContext
    {
    }

    public class CultureObject
    {
    }

    public class DefaultItems
    {
    }

    public class FactionManager
    {
    }

    public class Hero
    {
    }

    public interface IDataStore
    {
    }

    public interface IFaction
    {
    }

    public class Kingdom
    {
    }

    public class Occupation
    {
    }

    public class Romance
    {
    }
}
