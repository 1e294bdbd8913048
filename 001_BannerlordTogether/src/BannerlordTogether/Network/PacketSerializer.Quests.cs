/*
 * Serializes quest-availability traffic: a snapshot of notable ids, a request carrying one
 * settlement id, and a conflict notice carrying one notable hero id. Lists go out as a count
 * followed by strings, with null arrays sent as zero entries and null strings as empty ones.
 */
namespace BannerlordTogether.Network
{
    public static partial class PacketSerializer
    {
        public static byte[] SerializeQuestAvailabilitySnapshot(BannerlordTogether.Packets.QuestAvailabilitySnapshot snap)
        {
            var w = CreateWriter(PacketType.QuestAvailabilitySnapshot);
            // A snapshot with null AvailableNotableIds is sent as zero ids, so the receiver sees
            // an empty array.
            int count = snap.AvailableNotableIds?.Length ?? 0;
            w.Put(count);
            for (int i = 0; i < count; i++) w.Put(snap.AvailableNotableIds[i] ?? "");
            return w.CopyData();
        }

        public static BannerlordTogether.Packets.QuestAvailabilitySnapshot DeserializeQuestAvailabilitySnapshot(byte[] data)
        {
            var r = CreateReader(data);
            int count = ReadElementCount(r);
            var ids = new string[count];
            for (int i = 0; i < count; i++) ids[i] = r.GetString();
            return new BannerlordTogether.Packets.QuestAvailabilitySnapshot { AvailableNotableIds = ids };
        }

        public static byte[] SerializeQuestAvailabilityRequest(string settlementId)
        {
            var w = CreateWriter(PacketType.QuestAvailabilityRequest);
            w.Put(settlementId ?? "");
            return w.CopyData();
        }

        /// <summary>
        /// The request body is only the settlement id string, so the reader returns it directly
        /// without building a packet object.
        /// </summary>
        public static string DeserializeQuestAvailabilityRequest(byte[] data) => CreateReader(data).GetString();

        public static byte[] SerializeQuestConflict(BannerlordTogether.Packets.QuestConflictPacket pkt)
        {
            var w = CreateWriter(PacketType.QuestConflictNotify);
            w.Put(pkt.NotableHeroId ?? "");
            return w.CopyData();
        }

        public static BannerlordTogether.Packets.QuestConflictPacket DeserializeQuestConflict(byte[] data)
        {
            var r = CreateReader(data);
            return new BannerlordTogether.Packets.QuestConflictPacket { NotableHeroId = r.GetString() };
        }

        // ── Client-initiated snapshot (reuses same wire format as host snapshot) ──

        public static byte[] SerializeClientActiveQuestSnapshot(BannerlordTogether.Packets.QuestAvailabilitySnapshot snap)
        {
            // The body is the same as SerializeQuestAvailabilitySnapshot; only the PacketType
            // given to CreateWriter differs, so a layout change to one must be made to both.
            var w = CreateWriter(PacketType.ClientActiveQuestSnapshot);
            int count = snap.AvailableNotableIds?.Length ?? 0;
            w.Put(count);
            for (int i = 0; i < count; i++) w.Put(snap.AvailableNotableIds[i] ?? "");
            return w.CopyData();
        }

        public static BannerlordTogether.Packets.QuestAvailabilitySnapshot DeserializeClientActiveQuestSnapshot(byte[] data)
        {
            var r = CreateReader(data);
            // The reader always returns a non-null id array; a count of zero gives an empty one.
            int count = ReadElementCount(r);
            var ids = new string[count];
            for (int i = 0; i < count; i++) ids[i] = r.GetString();
            return new BannerlordTogether.Packets.QuestAvailabilitySnapshot { AvailableNotableIds = ids };
        }
    }
}
