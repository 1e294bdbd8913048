/*
 * Value type pairing an agent index with a spectator peer id and display name, with IsActive to
 * turn the label on or off.
 */
using BattleLinkCommonSvMp;

namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleSpectatorControlLabelPacket
    {
        public string BattleId;
        public ushort SequenceNumber;
        public ushort AgentIndex;
        public int SpectatorPeerId;
        public string DisplayName;
        public bool IsActive;
    }
}
