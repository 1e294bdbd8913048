/*
 * Serializes a siege start or end notice for one settlement. The body carries the settlement and
 * faction ids, the besieger party ids, and then a list of besieger party references.
 */
using System;

namespace BannerlordTogether.Network
{
    public static partial class PacketSerializer
    {
        public static byte[] SerializeSiegeEventChanged(SiegeEventChangedPacket pkt)
        {
            var w = CreateWriter(PacketType.SiegeEventChanged);
            w.Put(pkt.SettlementStringId ?? "");
            w.Put(pkt.IsSiegeStarted);
            w.Put(pkt.AttackerFactionId ?? "");
            w.Put(pkt.DefenderFactionId ?? "");
            int count = pkt.BesiegerPartyIds?.Length ?? 0;
            w.Put(count);
            for (int i = 0; i < count; i++) w.Put(pkt.BesiegerPartyIds[i] ?? "");
            // The reference list is written after the plain ids, and the reader treats it as
            // optional.
            int refCount = pkt.BesiegerPartyRefs?.Length ?? 0;
            w.Put(refCount);
            for (int i = 0; i < refCount; i++) PutBattlePartyRef(w, pkt.BesiegerPartyRefs[i]);
            return w.CopyData();
        }

        public static SiegeEventChangedPacket DeserializeSiegeEventChanged(byte[] data)
        {
            var r = CreateReader(data);
            var pkt = new SiegeEventChangedPacket
            {
                SettlementStringId = r.GetString(),
                IsSiegeStarted     = r.GetBool(),
                AttackerFactionId  = r.GetString(),
                DefenderFactionId  = r.GetString(),
            };
            // BesiegerPartyIds is always allocated here, so it is never null after reading.
            int count = ReadElementCount(r);
            pkt.BesiegerPartyIds = new string[count];
            for (int i = 0; i < count; i++) pkt.BesiegerPartyIds[i] = r.GetString();
            // If the body ends after the id list, BesiegerPartyRefs becomes an empty array rather
            // than null, so callers can iterate it without a null check.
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
    }
}
