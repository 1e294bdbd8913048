/*
 * Complete list of workshops, sent as one array of WorkshopPacket values.
 */
namespace BannerlordTogether.Packets
{
    public struct WorkshopFullSyncPacket
    {
        public WorkshopPacket[] Workshops;
    }
}
