namespace TestCommands
{
    /// <summary>
    /// One controlled-body hit: attacker and victim host indices, damage type, mission time and
    /// damage.
    /// </summary>
    internal readonly struct BodyHitRecord
    {
        public readonly ushort AttackerHostIndex;
        public readonly ushort VictimHostIndex;
        public readonly byte DamageType;
        public readonly float MissionTime;
        public readonly int InflictedDamage;

        public BodyHitRecord(ushort attackerHostIndex, ushort victimHostIndex, byte damageType, float missionTime, int inflictedDamage)
        {
            AttackerHostIndex = attackerHostIndex;
            VictimHostIndex = victimHostIndex;
            DamageType = damageType;
            MissionTime = missionTime;
            InflictedDamage = inflictedDamage;
        }
    }
}
