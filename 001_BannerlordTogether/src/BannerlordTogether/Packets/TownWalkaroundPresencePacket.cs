/*
 * Marks a player as active or not in one town location and scene, ordered by a uint sequence
 * number.
 */
namespace BannerlordTogether.Packets
{
    public struct TownWalkaroundPresencePacket
    {
        public string SettlementId;
        public string LocationId;
        public string SceneName;
        public bool IsActive;
        public uint SequenceNumber;
    }
}
