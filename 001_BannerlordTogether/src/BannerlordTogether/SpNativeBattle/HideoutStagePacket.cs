/*
 * Value type for a hideout stage change, with its timing durations, a dismount flag, the host's
 * UTC ticks, and boss and ambush area indices.
 */
using BattleLinkCommonSvMp;

namespace BannerlordTogether.SpNativeBattle
{
    public enum HideoutStageKind : byte
    {
        CinematicStart = 0,
        BossDialogStart = 1,
        BossDialogEnd = 2,
        AmbushBattleStart = 3
    }

    public struct HideoutStagePacket
    {
        public string BattleId;
        /// <summary>
        /// A plain byte holding a HideoutStageKind value, so a default of 0 reads as
        /// CinematicStart.
        /// </summary>
        public byte Kind;
        public bool IsAmbush;

        public float TransitionDuration;
        public float StateDuration;
        public float CinematicDuration;

        public bool ForceDismountAgents;

        public long HostUtcTicks;
        public int BossAgentIndex;
        public int AmbushAreaIndex;
    }
}
