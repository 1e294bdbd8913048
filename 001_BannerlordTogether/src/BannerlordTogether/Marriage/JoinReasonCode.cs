using System;

namespace BannerlordTogether.Marriage
{
    /// <summary>What keeps a spouse from migrating with a shared-clan join or leave.</summary>
    [Flags]
    internal enum JoinReasonCode
    {
        None = 0,
        UnsafeSpouseIdentity = 1 << 0,
        Governor = 1 << 1,
        Prisoner = 1 << 2,
        PartyLeader = 1 << 3,
        ArmyMember = 1 << 4,
        ActiveQuest = 1 << 5,
        Encounter = 1 << 6,
        PregnancyLifecyclePending = 1 << 7
    }
}
