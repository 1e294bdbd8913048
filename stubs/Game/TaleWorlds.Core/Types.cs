// Stand-in for the game's API: the types of TaleWorlds.Core that the modules use (members still to fill).
namespace TaleWorlds.Core
{
    public enum AgentControllerType
    {
        AI,
        None,
        Player,
    }

    public enum AgentState
    {
        Active,
        Deleted,
        Killed,
        None,
        Routed,
        Unconscious,
    }

    public class Banner
    {
    }

    public class BasicBattleAgentOrigin
    {
    }

    public enum BlowFlags
    {
        ShrugOff,
    }

    public class BodyProperties
    {
    }

    public enum BoneBodyPartType
    {
        Abdomen,
        ArmLeft,
        ArmRight,
        Chest,
        Head,
        Legs,
        Neck,
        None,
        ShoulderLeft,
        ShoulderRight,
    }

    public class CharacterAttribute
    {
    }

    public enum DamageTypes
    {
        Blunt,
        Cut,
    }

    public class Equipment
    {
    }

    public class EquipmentElement
    {
    }

    public class FaceGen
    {
    }

    public enum FormationClass
    {
        Cavalry,
        HorseArcher,
        Infantry,
        Ranged,
    }

    public class ItemObject
    {
    }

    public class ItemRosterElement
    {
    }

    public enum MissionMode
    {
        Deployment,
        StartUp,
    }

    public class MissionResult
    {
    }

    public class SkillObject
    {
    }

    public enum StrikeType
    {
        Swing,
        Thrust,
    }

    public struct UniqueTroopDescriptor
    {
    }

    public class WeaponComponentData
    {
    }
}
