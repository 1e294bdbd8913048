/*
 * Value type for one siege ladder's state: its mission object id, state and animation bytes, and
 * fall speed. It also holds an optional frame, as an origin plus three three-component rotation
 * vectors, along with animation index and progress and a free-text Reason.
 */
using BattleLinkCommonSvMp;

namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleSiegeLadderStatePacket
    {
        public string BattleId;
        public string SceneName;
        public ushort SequenceNumber;
        public int MissionObjectId;
        public bool CreatedAtRuntime;
        public byte State;
        public byte InitialState;
        public byte AnimationState;
        public float FallAngularSpeed;
        /// <summary>
        /// HasFrame is only a flag. The frame floats are still present and are zero by default when
        /// it is false.
        /// </summary>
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
        public int AnimationIndex;
        public float AnimationProgress;
        public string Reason;
    }
}
