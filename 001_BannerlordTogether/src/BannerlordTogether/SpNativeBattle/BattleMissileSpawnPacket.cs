/*
 * Missile launch: index, shooter agent, weapon slot, position, velocity, three orientation
 * vectors, rigid body and primary shot flags, and a damage bonus.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleMissileSpawnPacket
    {
        public int MissileIndex;
        public ushort ShooterAgentIndex;
        public byte WeaponIndex;
        public float PositionX;
        public float PositionY;
        public float PositionZ;
        public float VelocityX;
        public float VelocityY;
        public float VelocityZ;
        /// <summary>
        /// Orientation is three float triples with suffixes s, f and u, nine floats in all.
        /// </summary>
        public float OrientationSx;
        public float OrientationSy;
        public float OrientationSz;
        public float OrientationFx;
        public float OrientationFy;
        public float OrientationFz;
        public float OrientationUx;
        public float OrientationUy;
        public float OrientationUz;
        public bool HasRigidBody;
        public bool IsPrimaryWeaponShot;
        public float DamageBonus;
    }
}
