/*
 * Time of day in hours and a storm flag for one town location and scene, ordered by a uint
 * sequence number.
 */
namespace BannerlordTogether.Packets
{
    public struct TownWalkaroundTimeOfDayPacket
    {
        public string SettlementId;
        public string LocationId;
        public string SceneName;
        public float TimeOfDayHours;
        public bool WithStorm;
        public uint SequenceNumber;
    }
}
