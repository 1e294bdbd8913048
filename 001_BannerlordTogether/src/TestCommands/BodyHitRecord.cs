namespace TestCommands
{
    /// <summary>
    /// One controlled-body hit: attacker and victim host indices (Nt, NU), damage type (Nu),
    /// mission time (Nv) and damage.
    /// </summary>
    internal readonly struct BodyHitRecord
    {
        public readonly ushort Nt;
        public readonly ushort NU;
        public readonly byte Nu;
        public readonly float Nv;
        public readonly int InflictedDamage;

        public BodyHitRecord(ushort attackerHostIndex, ushort victimHostIndex, byte damageType, float missionTime, int inflictedDamage)
        {
            Nt = attackerHostIndex;
            NU = victimHostIndex;
            Nu = damageType;
            Nv = missionTime;
            InflictedDamage = inflictedDamage;
        }
    }
}
