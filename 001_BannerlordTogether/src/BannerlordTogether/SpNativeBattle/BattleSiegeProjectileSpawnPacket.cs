/*
 * Value type for one projectile launched from a siege mission object. It holds the source id, an
 * optional shooter agent and the missile item id. It also holds the start position, direction, a
 * nine-float orientation, base and current speed, and whether a rigid body is added.
 */
using BattleLinkCommonSvMp;

namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleSiegeProjectileSpawnPacket
    {
        /// <summary>
        /// Equals ushort.MaxValue, 65535, so a real agent index of 65535 could not be told apart
        /// from it.
        /// </summary>
        public const ushort NoShooterAgentIndex = 0xFFFF;

        public string BattleId;
        public string SceneName;
        public ushort SequenceNumber;
        public int SourceMissionObjectId;
        public bool SourceCreatedAtRuntime;
        public ushort ShooterAgentIndex;
        public string MissileItemStringId;
        public float PositionX;
        public float PositionY;
        public float PositionZ;
        public float DirectionX;
        public float DirectionY;
        public float DirectionZ;
        public float OrientationSx;
        public float OrientationSy;
        public float OrientationSz;
        public float OrientationFx;
        public float OrientationFy;
        public float OrientationFz;
        public float OrientationUx;
        public float OrientationUy;
        public float OrientationUz;
        public float BaseSpeed;
        public float Speed;
        public bool AddRigidBody;
        public string Reason;
    }
}
