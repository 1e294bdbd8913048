/*
 * Converts siege snapshots to bytes and back, for a single host snapshot, a client-originated
 * snapshot, and a full sync that packs many snapshots into one packet. WriteSiegeSnapshot and
 * ReadSiegeSnapshot hold the one layout all three use, so they must change together. The
 * client-originated siege event has the same body as SiegeEventChanged under a different packet
 * type. The state request's body is only a settlement id.
 */
using System;
using LiteNetLib.Utils;

namespace BannerlordTogether.Network
{
    public static partial class PacketSerializer
    {
        /// <summary>
        /// Writes settlement id, wall HP ratios, siege engines, besieger ids, start time,
        /// preparation progress and besieger refs, in that order. It adds no header, so callers
        /// create the writer first.
        /// </summary>
        private static void WriteSiegeSnapshot(NetDataWriter w, SiegeSnapshot snap)
        {
            w.Put(snap.SettlementStringId ?? "");
            int wallCount = snap.WallSectionHpRatios?.Length ?? 0;
            w.Put(wallCount);
            for (int i = 0; i < wallCount; i++) w.Put(snap.WallSectionHpRatios[i]);
            int engCount = snap.SiegeEngines?.Length ?? 0;
            w.Put(engCount);
            for (int i = 0; i < engCount; i++)
            {
                // Each engine has seven fields, which ReadSiegeSnapshot reads back in the same
                // order; BattleSide is read with GetByte, so it must be written as one byte.
                w.Put(snap.SiegeEngines[i].BattleSide);
                w.Put(snap.SiegeEngines[i].IsRanged);
                w.Put(snap.SiegeEngines[i].SlotIndex);
                w.Put(snap.SiegeEngines[i].SiegeEngineTypeId ?? "");
                w.Put(snap.SiegeEngines[i].Progress);
                w.Put(snap.SiegeEngines[i].Hitpoints);
                w.Put(snap.SiegeEngines[i].IsDestroyed);
            }
            int pCount = snap.BesiegerPartyIds?.Length ?? 0;
            w.Put(pCount);
            for (int i = 0; i < pCount; i++) w.Put(snap.BesiegerPartyIds[i] ?? "");
            // SiegeStartTimeHours is read back as a double and SiegePreparationProgress as a
            // float, so the values written here must match those types.
            w.Put(snap.SiegeStartTimeHours);
            w.Put(snap.SiegePreparationProgress);
            int refCount = snap.BesiegerPartyRefs?.Length ?? 0;
            w.Put(refCount);
            for (int i = 0; i < refCount; i++) PutBattlePartyRef(w, snap.BesiegerPartyRefs[i]);
        }

        /// <summary>
        /// Returns a snapshot whose arrays are never null: each list count comes from
        /// ReadElementCount, and a missing reference list becomes an empty array.
        /// </summary>
        private static SiegeSnapshot ReadSiegeSnapshot(NetDataReader r)
        {
            var snap = new SiegeSnapshot { SettlementStringId = r.GetString() };
            int wallCount = ReadElementCount(r);
            snap.WallSectionHpRatios = new float[wallCount];
            for (int i = 0; i < wallCount; i++) snap.WallSectionHpRatios[i] = r.GetFloat();
            int engCount = ReadElementCount(r);
            snap.SiegeEngines = new SiegeEngineEntry[engCount];
            for (int i = 0; i < engCount; i++)
            {
                snap.SiegeEngines[i] = new SiegeEngineEntry
                {
                    BattleSide         = r.GetByte(),
                    IsRanged           = r.GetBool(),
                    SlotIndex          = r.GetInt(),
                    SiegeEngineTypeId  = r.GetString(),
                    Progress           = r.GetFloat(),
                    Hitpoints          = r.GetFloat(),
                    IsDestroyed        = r.GetBool(),
                };
            }
            int pCount = ReadElementCount(r);
            snap.BesiegerPartyIds = new string[pCount];
            for (int i = 0; i < pCount; i++) snap.BesiegerPartyIds[i] = r.GetString();
            snap.SiegeStartTimeHours = r.GetDouble();
            snap.SiegePreparationProgress = r.GetFloat();
            // EndOfData looks at the whole packet, not this snapshot. Inside SiegeFullSync the
            // fallback can therefore apply only to the last snapshot, and every earlier one must
            // carry its reference list for the next snapshot to start in the right place.
            if (!r.EndOfData)
            {
                int refCount = ReadElementCount(r);
                snap.BesiegerPartyRefs = new BattlePartyRef[refCount];
                for (int i = 0; i < refCount; i++) snap.BesiegerPartyRefs[i] = GetBattlePartyRef(r);
            }
            else
            {
                snap.BesiegerPartyRefs = Array.Empty<BattlePartyRef>();
            }
            return snap;
        }

        public static byte[] SerializeSiegeSnapshot(SiegeSnapshot snap)
        {
            var w = CreateWriter(PacketType.SiegeSnapshot);
            WriteSiegeSnapshot(w, snap);
            return w.CopyData();
        }

        public static SiegeSnapshot DeserializeSiegeSnapshot(byte[] data)
        {
            return ReadSiegeSnapshot(CreateReader(data));
        }

        public static byte[] SerializeSiegeStateRequest(string settlementId)
        {
            var w = CreateWriter(PacketType.SiegeStateRequest);
            w.Put(settlementId ?? "");
            return w.CopyData();
        }

        /// <summary>
        /// A state request is only the settlement id string, returned without a wrapper object.
        /// </summary>
        public static string DeserializeSiegeStateRequest(byte[] data)
        {
            return CreateReader(data).GetString();
        }

        public static byte[] SerializeSiegeFullSync(SiegeSnapshot[] snaps)
        {
            var w = CreateWriter(PacketType.SiegeFullSync);
            // A null array is sent as zero snapshots. Elements are written back to back with no
            // per-snapshot length or type header, so the reader depends on each snapshot being
            // read completely.
            int count = snaps != null ? snaps.Length : 0;
            w.Put(count);
            for (int i = 0; i < count; i++) WriteSiegeSnapshot(w, snaps[i]);
            return w.CopyData();
        }

        public static SiegeSnapshot[] DeserializeSiegeFullSync(byte[] data)
        {
            var r = CreateReader(data);
            int count = ReadElementCount(r);
            var snaps = new SiegeSnapshot[count];
            // Snapshots are read in sequence from the one reader, each ReadSiegeSnapshot call
            // starting where the previous one stopped.
            for (int i = 0; i < count; i++) snaps[i] = ReadSiegeSnapshot(r);
            return snaps;
        }

        // Client-originated siege events
        public static byte[] SerializeClientSiegeEventChanged(SiegeEventChangedPacket pkt)
        {
            // The body is the same as SerializeSiegeEventChanged; only the PacketType passed to
            // CreateWriter differs, so a layout change to one must be made here too.
            var w = CreateWriter(PacketType.ClientSiegeEventChanged);
            w.Put(pkt.SettlementStringId ?? "");
            w.Put(pkt.IsSiegeStarted);
            w.Put(pkt.AttackerFactionId ?? "");
            w.Put(pkt.DefenderFactionId ?? "");
            int count = pkt.BesiegerPartyIds?.Length ?? 0;
            w.Put(count);
            for (int i = 0; i < count; i++) w.Put(pkt.BesiegerPartyIds[i] ?? "");
            int refCount = pkt.BesiegerPartyRefs?.Length ?? 0;
            w.Put(refCount);
            for (int i = 0; i < refCount; i++) PutBattlePartyRef(w, pkt.BesiegerPartyRefs[i]);
            return w.CopyData();
        }

        public static SiegeEventChangedPacket DeserializeClientSiegeEventChanged(byte[] data)
        {
            var r = CreateReader(data);
            var pkt = new SiegeEventChangedPacket
            {
                SettlementStringId = r.GetString(),
                IsSiegeStarted     = r.GetBool(),
                AttackerFactionId  = r.GetString(),
                DefenderFactionId  = r.GetString(),
            };
            int count = ReadElementCount(r);
            pkt.BesiegerPartyIds = new string[count];
            for (int i = 0; i < count; i++) pkt.BesiegerPartyIds[i] = r.GetString();
            // As in DeserializeSiegeEventChanged, an absent reference list yields an empty array.
            if (!r.EndOfData)
            {
                int refCount = ReadElementCount(r);
                pkt.BesiegerPartyRefs = new BattlePartyRef[refCount];
                for (int i = 0; i < refCount; i++) pkt.BesiegerPartyRefs[i] = GetBattlePartyRef(r);
            }
            else
            {
                pkt.BesiegerPartyRefs = Array.Empty<BattlePartyRef>();
            }
            return pkt;
        }

        public static byte[] SerializeClientSiegeSnapshot(SiegeSnapshot snap)
        {
            // Uses the shared snapshot layout under the ClientSiegeSnapshot type tag.
            var w = CreateWriter(PacketType.ClientSiegeSnapshot);
            WriteSiegeSnapshot(w, snap);
            return w.CopyData();
        }

        public static SiegeSnapshot DeserializeClientSiegeSnapshot(byte[] data)
        {
            return ReadSiegeSnapshot(CreateReader(data));
        }
    }
}
