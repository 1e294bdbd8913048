/*
 * Converts encounter, battle-result, battle-merge, takeover, client battle join and hero captivity
 * packets to byte arrays and back. Each Serialize method starts from CreateWriter with its packet
 * type, and the matching Deserialize method reads the same fields from CreateReader in exactly the
 * order they were written. Lists go on the wire as an int count followed by the elements. Null
 * arrays are written as a zero count and null strings as empty strings, so a round trip turns null
 * into empty. Party references go through PutBattlePartyRef/GetBattlePartyRef and troop rosters
 * through WriteTroopRoster/ReadTroopRoster.
 */
using LiteNetLib.Utils;

namespace BannerlordTogether.Network
{
    public static partial class PacketSerializer
    {
        public static byte[] SerializeEncounterHold(EncounterHoldPacket p)
        {
            // After the header the body is IsActive, PlayerPartyId, the party count, then one
            // BattlePartyRef per party; DeserializeEncounterHold reads them back in that order.
            var w = CreateWriter(PacketType.EncounterHold);
            w.Put(p.IsActive);
            w.Put(p.PlayerPartyId ?? "");
            // A null Parties array is sent as count 0, so the receiver gets a zero-length array
            // rather than null.
            int count = p.Parties?.Length ?? 0;
            w.Put(count);
            for (int i = 0; i < count; i++)
                PutBattlePartyRef(w, p.Parties[i]);
            return w.CopyData();
        }

        public static EncounterHoldPacket DeserializeEncounterHold(byte[] data)
        {
            var r = CreateReader(data);
            // Object-initializer assignments run in source order, so IsActive is read before
            // PlayerPartyId, matching the writer.
            var p = new EncounterHoldPacket { IsActive = r.GetBool(), PlayerPartyId = r.GetString() };
            // ReadElementCount rejects a negative count or one larger than the bytes left, so a
            // corrupt packet throws InvalidDataException instead of allocating a huge array.
            int count = ReadElementCount(r);
            p.Parties = new BattlePartyRef[count];
            for (int i = 0; i < count; i++)
                p.Parties[i] = GetBattlePartyRef(r);
            return p;
        }

        public static byte[] SerializeEncounterRequest(EncounterRequestPacket p)
        {
            var w = CreateWriter(PacketType.EncounterRequest);
            w.Put(p.AttackerPartyStringId ?? "");
            // Kind is narrowed to a single byte; the reader casts that byte back to EncounterKind.
            w.Put((byte)p.Kind);
            w.Put(p.SettlementStringId ?? "");
            // WorldPartySyncId is read back with GetULong and WorldPartyKind with GetByte, so the
            // values written here must keep those widths.
            w.Put(p.WorldPartySyncId);
            w.Put(p.WorldPartyKind);
            return w.CopyData();
        }

        public static EncounterRequestPacket DeserializeEncounterRequest(byte[] data)
        {
            var r = CreateReader(data);
            // There are no EndOfData checks here, so every field must be present, in the order
            // SerializeEncounterRequest writes them.
            return new EncounterRequestPacket
            {
                AttackerPartyStringId = r.GetString(),
                Kind = (EncounterKind)r.GetByte(),
                SettlementStringId = r.GetString(),
                WorldPartySyncId = r.GetULong(),
                WorldPartyKind = r.GetByte(),
            };
        }

        public static byte[] SerializeBattleResult(BattleResultPacket p)
        {
            var w = CreateWriter(PacketType.BattleResult);
            w.Put(p.BattleId);
            // Each party outcome is written as party ref, destroyed flag, troop triples, prisoner
            // triples, renown, influence, then dead hero ids; the client section and the partial
            // flag follow after all parties.
            int count = p.Parties?.Length ?? 0;
            w.Put(count);
            for (int i = 0; i < count; i++)
            {
                var o = p.Parties[i];
                PutBattlePartyRef(w, o.Party);
                w.Put(o.IsDestroyed);
                // A destroyed party sends zero troops whatever its arrays hold: IsDestroyed with
                // three TroopTypeIds writes count 0, and the reader builds empty troop arrays.
                int tCount = o.IsDestroyed ? 0 : (o.TroopTypeIds?.Length ?? 0);
                w.Put(tCount);
                // The loop length comes from TroopTypeIds alone, so TroopCounts and TroopWounded
                // must hold at least that many entries.
                for (int ti = 0; ti < tCount; ti++) { w.Put(o.TroopTypeIds[ti] ?? ""); w.Put(o.TroopCounts[ti]); w.Put(o.TroopWounded[ti]); }
                int pCount = o.IsDestroyed ? 0 : (o.PrisonerTypeIds?.Length ?? 0);
                w.Put(pCount);
                // Prisoners follow the same rule: the count is zeroed for destroyed parties, and
                // PrisonerCounts and PrisonerWounded must be at least as long as PrisonerTypeIds.
                for (int pi = 0; pi < pCount; pi++) { w.Put(o.PrisonerTypeIds[pi] ?? ""); w.Put(o.PrisonerCounts[pi]); w.Put(o.PrisonerWounded[pi]); }
                w.Put(o.RenownGain);
                w.Put(o.InfluenceGain);
                // Unlike troops and prisoners, dead hero ids are sent even for destroyed parties.
                int hCount = o.DeadHeroIds?.Length ?? 0;
                w.Put(hCount);
                for (int hi = 0; hi < hCount; hi++) w.Put(o.DeadHeroIds[hi] ?? "");
            }
            w.Put(p.ClientParticipated);
            // The client block is written only when ClientParticipated is true; otherwise
            // IsPartialResult comes right after the flag, which is the layout
            // DeserializeBattleResult expects.
            if (p.ClientParticipated)
            {
                int tc = p.ClientTroopTypeIds?.Length ?? 0;
                w.Put(tc);
                // ClientTroopCounts and ClientTroopWounded are indexed up to the
                // ClientTroopTypeIds count, so both must be at least that long.
                for (int i = 0; i < tc; i++) { w.Put(p.ClientTroopTypeIds[i] ?? ""); w.Put(p.ClientTroopCounts[i]); w.Put(p.ClientTroopWounded[i]); }
                w.Put(p.ClientHeroCaptured);
                w.Put(p.ClientHeroCaptorPartyId ?? "");
                int lc = p.ClientLootItemIds?.Length ?? 0;
                w.Put(lc);
                // Each loot entry is an item id, a count and a modifier id. A null modifier id
                // goes out as an empty string, and the two parallel arrays must match
                // ClientLootItemIds in length.
                for (int i = 0; i < lc; i++) { w.Put(p.ClientLootItemIds[i] ?? ""); w.Put(p.ClientLootItemCounts[i]); w.Put(p.ClientLootItemModifierIds[i] ?? ""); }
                int xpc = p.ClientTroopXp?.Length ?? 0;
                w.Put(xpc);
                for (int i = 0; i < xpc; i++) { w.Put(p.ClientTroopXp[i]); }
                w.Put(p.ClientGoldGain);
            }
            // IsPartialResult is always the last value, after the optional client block.
            w.Put(p.IsPartialResult);
            return w.CopyData();
        }

        public static byte[] SerializeHeroCaptivity(HeroCaptivityPacket p)
        {
            var w = CreateWriter(PacketType.HeroCaptivity);
            w.Put(p.HeroId ?? "");
            w.Put(p.IsPrisoner);
            // The captor goes through PutBattlePartyRef, after the hero id and prisoner flag;
            // DeserializeHeroCaptivity reads the three values in that order.
            PutBattlePartyRef(w, p.CaptorParty);
            return w.CopyData();
        }

        public static BattleResultPacket DeserializeBattleResult(byte[] data)
        {
            var r = CreateReader(data);
            var p = new BattleResultPacket { BattleId = r.GetUInt() };
            // Each party's lists are read into local arrays first and then assembled into one
            // BattlePartyOutcome, following SerializeBattleResult's field order.
            int count = ReadElementCount(r);
            p.Parties = new BattlePartyOutcome[count];
            for (int i = 0; i < count; i++)
            {
                var party = GetBattlePartyRef(r);
                bool isDestroyed = r.GetBool();
                // For a destroyed party the writer sent zero here, so tc is 0 and the troop arrays
                // come back empty, not null.
                int tc = ReadElementCount(r);
                var tIds = new string[tc]; var tCnt = new int[tc]; var tWnd = new int[tc];
                for (int ti = 0; ti < tc; ti++) { tIds[ti] = r.GetString(); tCnt[ti] = r.GetInt(); tWnd[ti] = r.GetInt(); }
                int pc = ReadElementCount(r);
                var pIds = new string[pc]; var pCnt = new int[pc]; var pWnd = new int[pc];
                for (int pi = 0; pi < pc; pi++) { pIds[pi] = r.GetString(); pCnt[pi] = r.GetInt(); pWnd[pi] = r.GetInt(); }
                float renown = r.GetFloat();
                float influence = r.GetFloat();
                int hCount = ReadElementCount(r);
                var heroIds = new string[hCount];
                for (int hi = 0; hi < hCount; hi++) heroIds[hi] = r.GetString();
                p.Parties[i] = new BattlePartyOutcome
                {
                    Party = party, IsDestroyed = isDestroyed,
                    TroopTypeIds = tIds, TroopCounts = tCnt, TroopWounded = tWnd,
                    PrisonerTypeIds = pIds, PrisonerCounts = pCnt, PrisonerWounded = pWnd,
                    RenownGain = renown, InfluenceGain = influence, DeadHeroIds = heroIds,
                };
            }
            // Everything after the party list is optional on read. If the body ends here,
            // ClientParticipated, the client fields and IsPartialResult keep the packet object's
            // initial values.
            if (!r.EndOfData)
            {
                p.ClientParticipated = r.GetBool();
                if (p.ClientParticipated)
                {
                    int tc = ReadElementCount(r);
                    p.ClientTroopTypeIds  = new string[tc];
                    p.ClientTroopCounts   = new int[tc];
                    p.ClientTroopWounded  = new int[tc];
                    for (int i = 0; i < tc; i++)
                    {
                        p.ClientTroopTypeIds[i] = r.GetString();
                        p.ClientTroopCounts[i]  = r.GetInt();
                        p.ClientTroopWounded[i] = r.GetInt();
                    }
                    p.ClientHeroCaptured    = r.GetBool();
                    p.ClientHeroCaptorPartyId = r.GetString();
                    // Loot, troop XP and gold are each read only while bytes remain, so a client
                    // block that stops after the captor id still parses.
                    if (!r.EndOfData)
                    {
                        int lc = ReadElementCount(r);
                        p.ClientLootItemIds         = new string[lc];
                        p.ClientLootItemCounts      = new int[lc];
                        p.ClientLootItemModifierIds = new string[lc];
                        for (int i = 0; i < lc; i++)
                        {
                            p.ClientLootItemIds[i]         = r.GetString();
                            p.ClientLootItemCounts[i]      = r.GetInt();
                            p.ClientLootItemModifierIds[i] = r.GetString();
                        }
                    }
                    if (!r.EndOfData)
                    {
                        int xpc = ReadElementCount(r);
                        p.ClientTroopXp = new int[xpc];
                        for (int i = 0; i < xpc; i++)
                            p.ClientTroopXp[i] = r.GetInt();
                    }
                    if (!r.EndOfData)
                    {
                        p.ClientGoldGain = r.GetInt();
                    }
                }
            }
            // This is reached both when ClientParticipated was false and after the client block,
            // matching where the writer puts IsPartialResult.
            if (!r.EndOfData)
            {
                p.IsPartialResult = r.GetBool();
            }
            return p;
        }

        // ── TroopRosterSnapshot helpers ────────────────────────────────────────

        private static void WriteTroopRoster(NetDataWriter w, TroopRosterSnapshot rs)
        {
            // The roster is written as a count followed by (id, count) pairs. A null id list sends
            // an empty roster, and Counts must be at least as long as TroopTypeIds.
            int count = rs.TroopTypeIds?.Length ?? 0;
            w.Put(count);
            for (int i = 0; i < count; i++)
            {
                w.Put(rs.TroopTypeIds[i] ?? "");
                w.Put(rs.Counts[i]);
            }
        }

        private static TroopRosterSnapshot ReadTroopRoster(NetDataReader r)
        {
            // Reads back what WriteTroopRoster wrote and always returns non-null arrays of equal
            // length.
            int count = ReadElementCount(r);
            var ids = new string[count];
            var counts = new int[count];
            for (int i = 0; i < count; i++) { ids[i] = r.GetString(); counts[i] = r.GetInt(); }
            return new TroopRosterSnapshot { TroopTypeIds = ids, Counts = counts };
        }

        // ── Battle merge packets ───────────────────────────────────────────────

        public static byte[] SerializeBattleMergeRequest(BattleMergeRequestPacket p)
        {
            var w = CreateWriter(PacketType.BattleMergeRequest);
            w.Put(p.HostBattleId);
            // The roster follows the battle id; the reader's initializer evaluates HostBattleId
            // before ClientTroopRoster, which keeps that order.
            WriteTroopRoster(w, p.ClientTroopRoster);
            return w.CopyData();
        }
        public static BattleMergeRequestPacket DeserializeBattleMergeRequest(byte[] data)
        {
            var r = CreateReader(data);
            return new BattleMergeRequestPacket { HostBattleId = r.GetUInt(), ClientTroopRoster = ReadTroopRoster(r) };
        }

        public static byte[] SerializeBattleMergeConfirm(BattleMergeConfirmPacket p)
        {
            var w = CreateWriter(PacketType.BattleMergeConfirm);
            w.Put(p.BattleId);
            return w.CopyData();
        }
        public static BattleMergeConfirmPacket DeserializeBattleMergeConfirm(byte[] data)
        {
            var r = CreateReader(data);
            return new BattleMergeConfirmPacket { BattleId = r.GetUInt() };
        }

        public static byte[] SerializeBattleTakeover(BattleTakeoverPacket p)
        {
            var w = CreateWriter(PacketType.BattleTakeover);
            w.Put(p.ClientBattleId);
            // Enemy party ids are a plain count followed by strings; null entries become empty
            // strings.
            int count = p.EnemyPartyIds?.Length ?? 0;
            w.Put(count);
            for (int i = 0; i < count; i++) w.Put(p.EnemyPartyIds[i] ?? "");
            return w.CopyData();
        }
        public static BattleTakeoverPacket DeserializeBattleTakeover(byte[] data)
        {
            var r = CreateReader(data);
            // Reading into locals fixes the order: the id must come off the reader before the
            // count and the ids.
            uint id = r.GetUInt();
            int count = ReadElementCount(r);
            var ids = new string[count];
            for (int i = 0; i < count; i++) ids[i] = r.GetString();
            return new BattleTakeoverPacket { ClientBattleId = id, EnemyPartyIds = ids };
        }

        public static byte[] SerializeBattleTakeoverAck(BattleTakeoverAckPacket p)
        {
            var w = CreateWriter(PacketType.BattleTakeoverAck);
            w.Put(p.ClientBattleId);
            // Same layout as the merge request: a uint battle id followed by the client's troop
            // roster.
            WriteTroopRoster(w, p.ClientTroopRoster);
            return w.CopyData();
        }
        public static BattleTakeoverAckPacket DeserializeBattleTakeoverAck(byte[] data)
        {
            var r = CreateReader(data);
            return new BattleTakeoverAckPacket { ClientBattleId = r.GetUInt(), ClientTroopRoster = ReadTroopRoster(r) };
        }

        public static byte[] SerializeBattleMergeDecline(BattleMergeDeclinePacket p)
        {
            var w = CreateWriter(PacketType.BattleMergeDecline);
            w.Put(p.HostBattleId);
            return w.CopyData();
        }
        public static BattleMergeDeclinePacket DeserializeBattleMergeDecline(byte[] data)
        {
            var r = CreateReader(data);
            return new BattleMergeDeclinePacket { HostBattleId = r.GetUInt() };
        }

        public static byte[] SerializeBattlePreEncounterTakeover(BattlePreEncounterTakeoverPacket p)
        {
            var w = CreateWriter(PacketType.BattlePreEncounterTakeover);
            w.Put(p.RequestId);
            int count = p.EnemyPartyIds?.Length ?? 0;
            w.Put(count);
            for (int i = 0; i < count; i++) w.Put(p.EnemyPartyIds[i] ?? "");
            return w.CopyData();
        }
        public static BattlePreEncounterTakeoverPacket DeserializeBattlePreEncounterTakeover(byte[] data)
        {
            var r = CreateReader(data);
            uint id = r.GetUInt();
            int count = ReadElementCount(r);
            var ids = new string[count];
            for (int i = 0; i < count; i++) ids[i] = r.GetString();
            return new BattlePreEncounterTakeoverPacket { RequestId = id, EnemyPartyIds = ids };
        }

        public static byte[] SerializeBattlePreEncounterMergeRequest(BattlePreEncounterMergeRequestPacket p)
        {
            var w = CreateWriter(PacketType.BattlePreEncounterMergeRequest);
            w.Put(p.RequestId);
            int count = p.EnemyPartyIds?.Length ?? 0;
            w.Put(count);
            for (int i = 0; i < count; i++) w.Put(p.EnemyPartyIds[i] ?? "");
            // Unlike the pre-encounter takeover packet, this one appends the client's troop roster
            // after the enemy ids.
            WriteTroopRoster(w, p.ClientTroopRoster);
            return w.CopyData();
        }
        public static BattlePreEncounterMergeRequestPacket DeserializeBattlePreEncounterMergeRequest(byte[] data)
        {
            var r = CreateReader(data);
            uint id = r.GetUInt();
            int count = ReadElementCount(r);
            var ids = new string[count];
            for (int i = 0; i < count; i++) ids[i] = r.GetString();
            // ClientTroopRoster is read inside the initializer, after the loop above has consumed
            // all enemy ids.
            return new BattlePreEncounterMergeRequestPacket { RequestId = id, EnemyPartyIds = ids, ClientTroopRoster = ReadTroopRoster(r) };
        }

        // ── Full client battle join ────────────────────────────────────────────

        public static byte[] SerializeClientBattleJoin(ClientBattleJoinPacket p)
        {
            var w = CreateWriter(PacketType.ClientBattleJoin);
            w.Put(p.BattleId);
            // Attacker ids come first, then defender ids, then the two healthy counts and the
            // snapshot hash, in that order.
            int ac = p.AttackerPartyIds?.Length ?? 0;
            w.Put(ac);
            for (int i = 0; i < ac; i++) w.Put(p.AttackerPartyIds[i] ?? "");
            int dc = p.DefenderPartyIds?.Length ?? 0;
            w.Put(dc);
            for (int i = 0; i < dc; i++) w.Put(p.DefenderPartyIds[i] ?? "");
            w.Put(p.AttackerHealthyCount);
            w.Put(p.DefenderHealthyCount);
            w.Put(p.SnapshotHash ?? "");
            return w.CopyData();
        }
        public static ClientBattleJoinPacket DeserializeClientBattleJoin(byte[] data)
        {
            var r = CreateReader(data);
            var p = new ClientBattleJoinPacket { BattleId = r.GetUInt() };
            int ac = ReadElementCount(r);
            p.AttackerPartyIds = new string[ac];
            for (int i = 0; i < ac; i++) p.AttackerPartyIds[i] = r.GetString();
            int dc = ReadElementCount(r);
            p.DefenderPartyIds = new string[dc];
            for (int i = 0; i < dc; i++) p.DefenderPartyIds[i] = r.GetString();
            p.AttackerHealthyCount = r.GetInt();
            p.DefenderHealthyCount = r.GetInt();
            p.SnapshotHash = r.GetString();
            return p;
        }

        public static byte[] SerializeClientBattleJoinAck(ClientBattleJoinAckPacket p)
        {
            var w = CreateWriter(PacketType.ClientBattleJoinAck);
            // Header fields (id, accepted flag, reason, battle type, settlement id) come first,
            // then the attacker and defender party refs, each list prefixed by its count.
            w.Put(p.BattleId); w.Put(p.Accepted); w.Put(p.Reason ?? "");
            w.Put(p.BattleType); w.Put(p.SettlementId ?? "");
            int ac = p.AttackerParties?.Length ?? 0;
            w.Put(ac); for (int i = 0; i < ac; i++) PutBattlePartyRef(w, p.AttackerParties[i]);
            int dc = p.DefenderParties?.Length ?? 0;
            w.Put(dc); for (int i = 0; i < dc; i++) PutBattlePartyRef(w, p.DefenderParties[i]);
            return w.CopyData();
        }
        public static ClientBattleJoinAckPacket DeserializeClientBattleJoinAck(byte[] data)
        {
            var r = CreateReader(data);
            var p = new ClientBattleJoinAckPacket
            {
                BattleId = r.GetUInt(), Accepted = r.GetBool(), Reason = r.GetString(),
                BattleType = r.GetByte(), SettlementId = r.GetString(),
            };
            // Both side lists are always built, even as zero-length arrays, whatever Accepted
            // holds.
            int ac = ReadElementCount(r); p.AttackerParties = new BattlePartyRef[ac];
            for (int i = 0; i < ac; i++) p.AttackerParties[i] = GetBattlePartyRef(r);
            int dc = ReadElementCount(r); p.DefenderParties = new BattlePartyRef[dc];
            for (int i = 0; i < dc; i++) p.DefenderParties[i] = GetBattlePartyRef(r);
            return p;
        }

        public static byte[] SerializeClientBattleJoinAbort(ClientBattleJoinAbortPacket p)
        {
            // This packet is tagged with PacketType.BattleMergeEntryAbort; its body is the battle
            // id followed by the reason string.
            var w = CreateWriter(PacketType.BattleMergeEntryAbort);
            w.Put(p.BattleId);
            w.Put(p.Reason ?? "");
            return w.CopyData();
        }
        public static ClientBattleJoinAbortPacket DeserializeClientBattleJoinAbort(byte[] data)
        {
            var r = CreateReader(data);
            return new ClientBattleJoinAbortPacket { BattleId = r.GetUInt(), Reason = r.GetString() };
        }

        public static HeroCaptivityPacket DeserializeHeroCaptivity(byte[] data)
        {
            var r = CreateReader(data);
            // Locals keep the read order explicit: hero id, prisoner flag, then the captor party
            // ref.
            string heroId = r.GetString();
            bool isPrisoner = r.GetBool();
            var captor = GetBattlePartyRef(r);
            return new HeroCaptivityPacket { HeroId = heroId, IsPrisoner = isPrisoner, CaptorParty = captor };
        }
    }
}
