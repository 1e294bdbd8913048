/*
 * Encodes and decodes the battle reward, loot, input, hideout stage and hideout co-op packets as
 * flat LiteNetLib byte streams. Each Serialize method starts a writer tagged with its packet type
 * and appends fields in a fixed order. The matching Deserialize method reads the same fields in
 * the same order and at the same widths, so the two sides must change together. Variable-length
 * lists are written as a count followed by that many entries. Missing strings are written as empty
 * strings, so decoded strings come back empty rather than null. The last field of two hideout
 * packets is read only when enough bytes remain, so shorter payloads still decode.
 */
#nullable disable
using BannerlordTogether.SpNativeBattle;
using LiteNetLib.Utils;

namespace BannerlordTogether.Network
{
    public static partial class PacketSerializer
    {
        public static BattleRewardPacket DeserializeSpNativeBattleReward(byte[] data)
        {
            // Reads identifiers, the source byte and gold first, then three counted lists. Member
            // and prisoner rewards share the troop entry layout, and troop XP comes last.
            NetDataReader reader = CreateReader(data);
            return new BattleRewardPacket
            {
                BattleId = reader.GetString(),
                MapEventId = reader.GetString(),
                Source = reader.GetByte(),
                GoldGain = reader.GetInt(),
                Items = ReadRewardItems(reader),
                MemberRewards = ReadRewardTroops(reader),
                PrisonerRewards = ReadRewardTroops(reader),
                TroopXp = ReadRewardXp(reader)
            };
        }


        public static byte[] SerializeSpNativeBattleLootDone(BattleLootDonePacket p)
        {
            // BattleId falls back to an empty string. PlayerId is read back with GetByte, so it
            // has to stay a single byte for the layout to line up.
            NetDataWriter writer = CreateWriter(Network.PacketType.SpNativeBattleLootDone);
            writer.Put(p.BattleId ?? "");
            writer.Put(p.PlayerId);
            return writer.CopyData();
        }


        public static BattleLootDonePacket DeserializeSpNativeBattleLootDone(byte[] data)
        {
            // Reads BattleId and then PlayerId, in the order SerializeSpNativeBattleLootDone
            // writes them.
            NetDataReader reader = CreateReader(data);
            return new BattleLootDonePacket
            {
                BattleId = reader.GetString(),
                PlayerId = reader.GetByte()
            };
        }


        private static void WriteRewardItems(NetDataWriter writer, BattleRewardItemEntry[] entries)
        {
            // A null array is written as a count of 0 with no entries, so the reader gets an empty
            // array, not null.
            int num = entries != null ? entries.Length : 0;
            // The count prefix is a ushort. ReadRewardItems reads it back with GetUShort before
            // any entry.
            writer.Put((ushort)num);
            for (int i = 0; i < num; i++)
            {
                writer.Put(entries[i].ItemStringId ?? "");
                writer.Put(entries[i].ItemModifierId ?? "");
                // ReadRewardItems takes this field with GetUShort, so the two sides match only
                // while Count is a ushort.
                writer.Put(entries[i].Count);
            }
        }


        private static BattleRewardItemEntry[] ReadRewardItems(NetDataReader reader)
        {
            // Allocates exactly the prefixed number of entries. A count of 0 yields an empty
            // array, so callers never see null here.
            int num = reader.GetUShort();
            BattleRewardItemEntry[] array = new BattleRewardItemEntry[num];
            for (int i = 0; i < num; i++)
            {
                array[i] = new BattleRewardItemEntry
                {
                    ItemStringId = reader.GetString(),
                    ItemModifierId = reader.GetString(),
                    Count = reader.GetUShort()
                };
            }
            return array;
        }


        private static void WriteRewardTroops(NetDataWriter writer, BattleRewardTroopEntry[] entries)
        {
            // Uses the same ushort-count-then-entries scheme as WriteRewardItems, with three
            // fields per troop entry.
            int num = entries != null ? entries.Length : 0;
            writer.Put((ushort)num);
            for (int i = 0; i < num; i++)
            {
                writer.Put(entries[i].TroopStringId ?? "");
                // Healthy and wounded counts are read back as ushorts, so both fields must stay
                // ushort-sized.
                writer.Put(entries[i].HealthyCount);
                writer.Put(entries[i].WoundedCount);
            }
        }


        private static BattleRewardTroopEntry[] ReadRewardTroops(NetDataReader reader)
        {
            // Each entry is read as a string and two ushorts, mirroring WriteRewardTroops. For
            // example, a count of 2 is followed by two such triples.
            int num = reader.GetUShort();
            BattleRewardTroopEntry[] array = new BattleRewardTroopEntry[num];
            for (int i = 0; i < num; i++)
            {
                array[i] = new BattleRewardTroopEntry
                {
                    TroopStringId = reader.GetString(),
                    HealthyCount = reader.GetUShort(),
                    WoundedCount = reader.GetUShort()
                };
            }
            return array;
        }


        private static void WriteRewardXp(NetDataWriter writer, BattleRewardXpEntry[] entries)
        {
            // Each XP entry is a troop id followed by Xp, which the reader takes as a 4-byte int.
            int num = entries != null ? entries.Length : 0;
            writer.Put((ushort)num);
            for (int i = 0; i < num; i++)
            {
                writer.Put(entries[i].TroopStringId ?? "");
                writer.Put(entries[i].Xp);
            }
        }


        private static BattleRewardXpEntry[] ReadRewardXp(NetDataReader reader)
        {
            // Mirrors WriteRewardXp and returns an empty array for a count of 0.
            int num = reader.GetUShort();
            BattleRewardXpEntry[] array = new BattleRewardXpEntry[num];
            for (int i = 0; i < num; i++)
            {
                array[i] = new BattleRewardXpEntry
                {
                    TroopStringId = reader.GetString(),
                    Xp = reader.GetInt()
                };
            }
            return array;
        }


        private static void WriteTroopCasualties(NetDataWriter writer, BattleResultTroopCasualty[] entries)
        {
            // Writes a casualty list as a ushort count followed by id/count pairs.
            // ReadTroopCasualties reads Count back as a ushort.
            int num = entries != null ? entries.Length : 0;
            writer.Put((ushort)num);
            for (int i = 0; i < num; i++)
            {
                writer.Put(entries[i].TroopStringId ?? "");
                writer.Put(entries[i].Count);
            }
        }


        private static BattleResultTroopCasualty[] ReadTroopCasualties(NetDataReader reader)
        {
            // Reads the pairs written by WriteTroopCasualties in the same order.
            int num = reader.GetUShort();
            BattleResultTroopCasualty[] array = new BattleResultTroopCasualty[num];
            for (int i = 0; i < num; i++)
            {
                array[i] = new BattleResultTroopCasualty
                {
                    TroopStringId = reader.GetString(),
                    Count = reader.GetUShort()
                };
            }
            return array;
        }


        public static BattleAbortPacket DeserializeSpNativeBattleAbort(byte[] data)
        {
            // The abort payload is two strings, BattleId followed by Reason.
            NetDataReader reader = CreateReader(data);
            return new BattleAbortPacket
            {
                BattleId = reader.GetString(),
                Reason = reader.GetString()
            };
        }

        public static byte[] SerializeSpNativeBattleInput(BattleInputPacket p)
        {
            // The payload after the writer's header is 42 bytes: a 2-byte sequence number, four
            // 4-byte floats, two 4-byte flag words, and four more floats for position and facing.
            NetDataWriter writer = CreateWriter(Network.PacketType.SpNativeBattleInput);
            writer.Put(p.SequenceNumber);
            writer.Put(p.MovementInputX);
            writer.Put(p.MovementInputY);
            writer.Put(p.LookBearing);
            writer.Put(p.LookElevation);
            writer.Put(p.MovementFlags);
            writer.Put(p.EventControlFlags);
            writer.Put(p.PositionX);
            writer.Put(p.PositionY);
            writer.Put(p.PositionZ);
            writer.Put(p.BodyFacingAngle);
            return writer.CopyData();
        }


        public static BattleInputPacket DeserializeSpNativeBattleInput(byte[] data)
        {
            // Reads the fields in the exact order and widths used by SerializeSpNativeBattleInput.
            // Reordering either side scrambles movement and position.
            NetDataReader reader = CreateReader(data);
            return new BattleInputPacket
            {
                SequenceNumber = reader.GetUShort(),
                MovementInputX = reader.GetFloat(),
                MovementInputY = reader.GetFloat(),
                LookBearing = reader.GetFloat(),
                LookElevation = reader.GetFloat(),
                MovementFlags = reader.GetUInt(),
                EventControlFlags = reader.GetUInt(),
                PositionX = reader.GetFloat(),
                PositionY = reader.GetFloat(),
                PositionZ = reader.GetFloat(),
                BodyFacingAngle = reader.GetFloat()
            };
        }


        public static byte[] SerializeHideoutStage(HideoutStagePacket p)
        {
            // Always writes AmbushAreaIndex as the last field. The reader treats that field as
            // optional.
            NetDataWriter writer = CreateWriter(Network.PacketType.HideoutStageSync);
            writer.Put(p.BattleId ?? "");
            writer.Put(p.Kind);
            writer.Put(p.IsAmbush);
            writer.Put(p.TransitionDuration);
            writer.Put(p.StateDuration);
            writer.Put(p.CinematicDuration);
            writer.Put(p.ForceDismountAgents);
            writer.Put(p.HostUtcTicks);
            writer.Put(p.BossAgentIndex);
            writer.Put(p.AmbushAreaIndex);
            return writer.CopyData();
        }


        public static HideoutStagePacket DeserializeHideoutStage(byte[] data)
        {
            // AmbushAreaIndex is read only when at least 4 bytes remain and is otherwise set to
            // -1, so a payload ending after BossAgentIndex still decodes.
            NetDataReader reader = CreateReader(data);
            return new HideoutStagePacket
            {
                BattleId = reader.GetString(),
                Kind = reader.GetByte(),
                IsAmbush = reader.GetBool(),
                TransitionDuration = reader.GetFloat(),
                StateDuration = reader.GetFloat(),
                CinematicDuration = reader.GetFloat(),
                ForceDismountAgents = reader.GetBool(),
                HostUtcTicks = reader.GetLong(),
                BossAgentIndex = reader.GetInt(),
                AmbushAreaIndex = reader.AvailableBytes >= 4 ? reader.GetInt() : -1
            };
        }

        // --- hideout.coop.assault.* (Host <-> Client) ---

        public static byte[] SerializeHideoutCoopMenuPresence(Packets.HideoutCoopMenuPresencePacket p)
        {
            // A settlement id followed by one presence flag.
            NetDataWriter writer = CreateWriter(Network.PacketType.HideoutCoopMenuPresence);
            writer.Put(p.SettlementStringId ?? "");
            writer.Put(p.Present);
            return writer.CopyData();
        }


        public static Packets.HideoutCoopMenuPresencePacket DeserializeHideoutCoopMenuPresence(byte[] data)
        {
            // Reads the settlement id and then the flag, matching
            // SerializeHideoutCoopMenuPresence.
            NetDataReader reader = CreateReader(data);
            return new Packets.HideoutCoopMenuPresencePacket
            {
                SettlementStringId = reader.GetString(),
                Present = reader.GetBool()
            };
        }


        public static byte[] SerializeHideoutCoopAssaultRequest(Packets.HideoutCoopAssaultRequestPacket p)
        {
            // A settlement id followed by the ambush flag.
            NetDataWriter writer = CreateWriter(Network.PacketType.HideoutCoopAssaultRequest);
            writer.Put(p.SettlementStringId ?? "");
            writer.Put(p.IsAmbush);
            return writer.CopyData();
        }


        public static Packets.HideoutCoopAssaultRequestPacket DeserializeHideoutCoopAssaultRequest(byte[] data)
        {
            NetDataReader reader = CreateReader(data);
            return new Packets.HideoutCoopAssaultRequestPacket
            {
                SettlementStringId = reader.GetString(),
                IsAmbush = reader.GetBool()
            };
        }


        public static byte[] SerializeHideoutCoopStartTroopSelection(Packets.HideoutCoopStartTroopSelectionPacket p)
        {
            // MaxCount is written before MinCount, and DeserializeHideoutCoopStartTroopSelection
            // reads them in that same order.
            NetDataWriter writer = CreateWriter(Network.PacketType.HideoutCoopStartTroopSelection);
            writer.Put(p.SettlementStringId ?? "");
            writer.Put(p.IsAmbush);
            writer.Put(p.MaxCount);
            writer.Put(p.MinCount);
            return writer.CopyData();
        }


        public static Packets.HideoutCoopStartTroopSelectionPacket DeserializeHideoutCoopStartTroopSelection(byte[] data)
        {
            NetDataReader reader = CreateReader(data);
            return new Packets.HideoutCoopStartTroopSelectionPacket
            {
                SettlementStringId = reader.GetString(),
                IsAmbush = reader.GetBool(),
                MaxCount = reader.GetInt(),
                MinCount = reader.GetInt()
            };
        }


        public static byte[] SerializeHideoutCoopReady(Packets.HideoutCoopReadyPacket p)
        {
            NetDataWriter writer = CreateWriter(Network.PacketType.HideoutCoopReady);
            writer.Put(p.SettlementStringId ?? "");
            writer.Put(p.IsAmbush);
            // Unlike the reward lists, this count is a 4-byte int. Counts is indexed in step with
            // CharacterStringIds, so it must hold at least as many entries.
            int num = p.CharacterStringIds?.Length ?? 0;
            writer.Put(num);
            for (int i = 0; i < num; i++)
            {
                writer.Put(p.CharacterStringIds[i] ?? "");
                writer.Put(p.Counts[i]);
            }
            // The explicit hero flag goes after the pairs. DeserializeHideoutCoopReady reads it
            // only when data remains.
            writer.Put(p.IncludesPlayerHero);
            return writer.CopyData();
        }

        public static byte[] SerializeHideoutCoopBossBattleSync(Packets.HideoutCoopBossBattleSyncPacket p)
        {
            // The payload is a single ambush flag.
            NetDataWriter writer = CreateWriter(Network.PacketType.HideoutCoopBossBattleSync);
            writer.Put(p.IsAmbush);
            return writer.CopyData();
        }

        public static Packets.HideoutCoopBossBattleSyncPacket DeserializeHideoutCoopBossBattleSync(byte[] data)
        {
            NetDataReader reader = CreateReader(data);
            return new Packets.HideoutCoopBossBattleSyncPacket
            {
                IsAmbush = reader.GetBool()
            };
        }

        public static byte[] SerializeHideoutStealthReinforcementCall(string battleId, int areaIndex)
        {
            // Carries the battle id and area index without a packet class. The reader returns them
            // as a tuple in this order.
            NetDataWriter writer = CreateWriter(Network.PacketType.HideoutStealthReinforcementCall);
            writer.Put(battleId ?? "");
            writer.Put(areaIndex);
            return writer.CopyData();
        }

        public static (string BattleId, int AreaIndex) DeserializeHideoutStealthReinforcementCall(byte[] data)
        {
            NetDataReader reader = CreateReader(data);
            // Tuple elements are evaluated left to right, so the string is read before the int,
            // matching the writer.
            return (reader.GetString(), reader.GetInt());
        }

        public static Packets.HideoutCoopReadyPacket DeserializeHideoutCoopReady(byte[] data)
        {
            NetDataReader reader = CreateReader(data);
            Packets.HideoutCoopReadyPacket result = new Packets.HideoutCoopReadyPacket
            {
                SettlementStringId = reader.GetString(),
                IsAmbush = reader.GetBool()
            };
            // A count outside 0..256 returns empty arrays immediately and reads no pairs or
            // trailing flag. IncludesPlayerHero then keeps its default value.
            int num = reader.GetInt();
            if (num < 0 || num > 256)
            {
                result.CharacterStringIds = System.Array.Empty<string>();
                result.Counts = System.Array.Empty<int>();
                return result;
            }
            result.CharacterStringIds = new string[num];
            result.Counts = new int[num];
            for (int i = 0; i < num; i++)
            {
                result.CharacterStringIds[i] = reader.GetString();
                result.Counts[i] = reader.GetInt();
                // While reading, any character id equal to "main_hero" (ordinal comparison) marks
                // the hero as included.
                if (string.Equals(result.CharacterStringIds[i], "main_hero", System.StringComparison.Ordinal))
                {
                    result.IncludesPlayerHero = true;
                }
            }
            // A trailing flag, when present, overwrites the value inferred in the loop. For
            // example, ids ["main_hero"] followed by false decode with IncludesPlayerHero false.
            if (!reader.EndOfData)
            {
                result.IncludesPlayerHero = reader.GetBool();
            }
            return result;
        }
    }
}
