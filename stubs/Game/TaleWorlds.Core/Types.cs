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

    public enum BlowFlags
    {
        ShrugOff,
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

    public enum DamageTypes
    {
        Blunt,
        Cut,
    }

    public enum FormationClass
    {
        Cavalry,
        HorseArcher,
        Infantry,
        Ranged,
    }

    public enum MissionMode
    {
        Deployment,
        StartUp,
    }

    public enum StrikeType
    {
        Swing,
        Thrust,
    }
}
