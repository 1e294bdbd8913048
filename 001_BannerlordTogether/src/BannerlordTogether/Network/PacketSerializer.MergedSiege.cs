/*
 * Serializes the merged-siege request, join window and takeover packets, each as a packet-type
 * header followed by fixed fields. MergedSiegeMode is sent as one byte and null strings as empty
 * ones.
 */
namespace BannerlordTogether.Network
{
    public static partial class PacketSerializer
    {
        public static byte[] SerializeMergedSiegeRequest(MergedSiegeRequestPacket pkt)
        {
            var w = CreateWriter(PacketType.MergedSiegeRequest);
            w.Put(pkt.SettlementStringId ?? "");
            // Mode is narrowed to a byte and cast back to MergedSiegeMode on read.
            w.Put((byte)pkt.Mode);
            w.Put(pkt.AllowActiveAssault);
            w.Put(pkt.Source ?? "");
            return w.CopyData();
        }

        public static MergedSiegeRequestPacket DeserializeMergedSiegeRequest(byte[] data)
        {
            var r = CreateReader(data);
            var pkt = new MergedSiegeRequestPacket
            {
                SettlementStringId = r.GetString(),
            };
            // Only the settlement id is required on read. Mode, AllowActiveAssault and Source are
            // each read only while bytes remain, so a body holding just the id yields a request
            // with those fields at their initial values.
            if (!r.EndOfData) pkt.Mode = (MergedSiegeMode)r.GetByte();
            if (!r.EndOfData) pkt.AllowActiveAssault = r.GetBool();
            if (!r.EndOfData) pkt.Source = r.GetString();
            return pkt;
        }

        public static byte[] SerializeSiegeJoinWindow(SiegeJoinWindowPacket pkt)
        {
            var w = CreateWriter(PacketType.SiegeJoinWindow);
            w.Put(pkt.SettlementStringId ?? "");
            w.Put((byte)pkt.Mode);
            w.Put(pkt.IsOpen);
            w.Put(pkt.IsActiveAssaultWindow);
            w.Put(pkt.MenuId ?? "");
            w.Put(pkt.Source ?? "");
            return w.CopyData();
        }

        public static SiegeJoinWindowPacket DeserializeSiegeJoinWindow(byte[] data)
        {
            var r = CreateReader(data);
            // The join-window and takeover readers make no EndOfData checks, so every field must
            // be present in the order it was written.
            return new SiegeJoinWindowPacket
            {
                SettlementStringId     = r.GetString(),
                Mode                   = (MergedSiegeMode)r.GetByte(),
                IsOpen                 = r.GetBool(),
                IsActiveAssaultWindow  = r.GetBool(),
                MenuId                 = r.GetString(),
                Source                 = r.GetString(),
            };
        }

        public static byte[] SerializeMergedSiegeTakeover(MergedSiegeTakeoverPacket pkt)
        {
            var w = CreateWriter(PacketType.MergedSiegeTakeover);
            w.Put(pkt.SettlementStringId ?? "");
            w.Put((byte)pkt.Mode);
            w.Put(pkt.AuthorityPartyId ?? "");
            w.Put(pkt.Reason ?? "");
            return w.CopyData();
        }

        public static MergedSiegeTakeoverPacket DeserializeMergedSiegeTakeover(byte[] data)
        {
            var r = CreateReader(data);
            return new MergedSiegeTakeoverPacket
            {
                SettlementStringId = r.GetString(),
                Mode               = (MergedSiegeMode)r.GetByte(),
                AuthorityPartyId   = r.GetString(),
                Reason             = r.GetString(),
            };
        }
    }
}
