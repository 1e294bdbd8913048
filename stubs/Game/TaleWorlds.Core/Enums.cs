// Stand-in for the game's API: the enumerations of TaleWorlds.Core that the modules use.
using System;

namespace TaleWorlds.Core
{
    public enum AgentControllerType
    {
        None,
        AI,
        Player,
    }

    public enum AgentState
    {
        None,
        Active,
        Routed,
        Unconscious,
        Killed,
        Deleted,
    }

    [Flags]
    public enum BlowFlags
    {
        ShrugOff = 1,
    }

    public enum BoneBodyPartType
    {
        None = -1,
        Head,
        Neck,
        Chest,
        Abdomen,
        ShoulderLeft,
        ShoulderRight,
        ArmLeft,
        ArmRight,
        Legs,
    }

    public enum DamageTypes
    {
        Cut,
        Blunt,
    }

    public enum FormationClass
    {
        Infantry,
        Ranged,
        Cavalry,
        HorseArcher,
    }

    public enum MissionMode
    {
        StartUp,
        Deployment,
    }

    public enum StrikeType
    {
        Swing,
        Thrust,
    }
}
