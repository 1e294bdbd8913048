/*
 * General value type for one siege mission object, whose kind is given by ObjectKind. State, hit
 * points, distance, fall speed, ammo, projectile index, aiming angles and an optional frame hold
 * its state. The struct does not say which fields apply to which kind; the reading code decides
 * that.
 */
using BattleLinkCommonSvMp;

namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleSiegeObjectStatePacket
    {
        public string BattleId;
        public string SceneName;
        public ushort SequenceNumber;
        public int MissionObjectId;
        public bool CreatedAtRuntime;
        public byte ObjectKind;
        public int State;
        public int ForceMissionObjectId;
        /// <summary>
        /// This struct gives Bool1 and Bool2 no fixed meaning.
        /// </summary>
        public bool Bool1;
        public bool Bool2;
        public float HitPoint;
        public float MaxHitPoint;
        public float Distance;
        public float FallAngularSpeed;
        public int AmmoCount;
        public int ProjectileIndex;
        public float TargetDirection;
        public float TargetReleaseAngle;
        public bool HasFrame;
        public float FrameOriginX;
        public float FrameOriginY;
        public float FrameOriginZ;
        public float FrameRotationSx;
        public float FrameRotationSy;
        public float FrameRotationSz;
        public float FrameRotationFx;
        public float FrameRotationFy;
        public float FrameRotationFz;
        public float FrameRotationUx;
        public float FrameRotationUy;
        public float FrameRotationUz;
        public string Reason;
    }
}
