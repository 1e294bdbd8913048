/*
 * Turns game-state packets into flat LiteNetLib byte buffers and back, and every buffer starts
 * with a one-byte packet type. Each Serialize method gets a writer from CreateWriter, appends its
 * fields in a fixed order and copies the buffer out. Its Deserialize partner opens a reader
 * through CreateReader, which skips the type byte, and reads the same fields in the same order, so
 * each pair must be edited together. Dispatch peeks at the leading byte so the caller can pick the
 * matching deserializer. Arrays travel as an int count followed by their elements, and some
 * readers check EndOfData so shorter packets still decode with default values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BannerlordTogether.Packets;
using Diagnostics;
using LiteNetLib;
using LiteNetLib.Utils;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.GauntletUI.Data;
using TaleWorlds.Library;

namespace BannerlordTogether.Network
{
    public static partial class PacketSerializer
    {
        /// <summary>
        /// Reads only the first byte, without parsing the rest of the buffer, so the caller can
        /// route the buffer to the matching Deserialize method.
        /// </summary>
        public static PacketType Dispatch(byte[] data)
        {
            // A null or empty buffer has no type byte to read, so the call logs and returns
            // instead of throwing on data[0].
            if (data == null || data.Length == 0)
            {
                DiagnosticLog2.Debug("Dispatch: received empty or null packet data");
                // The zero is cast to PacketType, so the caller gets whatever member has the value
                // 0 rather than an error.
                return 0;
            }

            // The cast does not check the value, so a byte that no PacketType member uses still
            // comes back as a PacketType.
            return (PacketType)data[0];
        }

        private static NetDataWriter CreateWriter(PacketType type)
        {
            var writer = new NetDataWriter();
            // The type byte always comes first, which is what lets Dispatch and CreateReader find
            // it at offset 0 in every packet built here.
            writer.Put((byte)type);
            return writer;
        }

        private static NetDataReader CreateReader(byte[] data)
        {
            var reader = new NetDataReader(data);
            // Reads past the type byte so that the first Get call in each Deserialize method lands
            // on the first payload field written after CreateWriter.
            reader.GetByte();
            return reader;
        }

        /// <summary>
        /// Every array reader calls this to read its length prefix. Every element the matching
        /// writers emit takes at least one byte, so a count larger than the bytes left cannot be
        /// genuine. For example, a count of 1,000,000 with 40 bytes remaining throws
        /// InvalidDataException before the caller allocates the array. A negative count is rejected
        /// the same way. A count of zero passes and produces an empty array.
        /// </summary>
        private static int ReadElementCount(NetDataReader reader)
        {
            int count = reader.GetInt();
            if (count < 0 || count > reader.AvailableBytes)
            {
                throw new InvalidDataException("Element count " + count + " does not fit the remaining packet data");
            }

            return count;
        }

        private static void WriteTradeItemStacks(NetDataWriter writer, TradeItemStack[] stacks)
        {
            // A null array is written as a count of 0, so the reader gets an empty array back, not
            // null.
            int count = stacks?.Length ?? 0;
            writer.Put(count);
            for (int i = 0; i < count; i++)
            {
                // Null ids are sent as empty strings, so after a round trip a missing id and an
                // empty id look the same.
                writer.Put(stacks[i].ItemId ?? "");
                writer.Put(stacks[i].ModifierId ?? "");
                writer.Put(stacks[i].Count);
            }
        }

        private static TradeItemStack[] ReadTradeItemStacks(NetDataReader reader)
        {
            // The count is validated before the array is allocated, and each stack is then rebuilt
            // by reading ItemId, ModifierId and Count in the order WriteTradeItemStacks wrote
            // them.
            int count = ReadElementCount(reader);
            var stacks = new TradeItemStack[count];
            for (int i = 0; i < count; i++)
            {
                stacks[i] = new TradeItemStack
                {
                    ItemId = reader.GetString(),
                    ModifierId = reader.GetString(),
                    Count = reader.GetInt(),
                };
            }

            return stacks;
        }

        /// <summary>
        /// Writes one crafted-item definition as four strings followed by a piece count and then
        /// one (id, scale) pair per piece. This method writes no count of its own, so the caller
        /// decides how many definitions surround it.
        /// </summary>
        private static void WriteCraftedItemDefinition(NetDataWriter writer, CraftedItemReplication.Definition definition)
        {
            writer.Put(definition.ItemId ?? "");
            writer.Put(definition.TemplateId ?? "");
            writer.Put(definition.WeaponName ?? "");
            writer.Put(definition.CultureId ?? "");

            // The piece count comes only from PieceIds, and PieceScales is read by position
            // alongside it.
            int pieceCount = definition.PieceIds?.Length ?? 0;
            writer.Put(pieceCount);
            for (int i = 0; i < pieceCount; i++)
            {
                writer.Put(definition.PieceIds[i] ?? "");
                // If PieceScales is null or shorter than PieceIds, the missing scales are written
                // as 100, so every piece id still has an int after it. For example, with three
                // piece ids and two scales, the third pair is sent with a scale of 100.
                writer.Put(definition.PieceScales != null && i < definition.PieceScales.Length
                    ? definition.PieceScales[i]
                    : 100);
            }
        }

        /// <summary>
        /// Reads a definition in exactly the order WriteCraftedItemDefinition wrote it. The four
        /// strings come first, then the count-prefixed pairs.
        /// </summary>
        private static CraftedItemReplication.Definition ReadCraftedItemDefinition(NetDataReader reader)
        {
            var definition = new CraftedItemReplication.Definition
            {
                ItemId = reader.GetString(),
                TemplateId = reader.GetString(),
                WeaponName = reader.GetString(),
                CultureId = reader.GetString()
            };

            // Both arrays are allocated with the same validated count, so the PieceIds and
            // PieceScales that come back always have matching lengths.
            int pieceCount = ReadElementCount(reader);
            string[] pieceIds = new string[pieceCount];
            int[] pieceScales = new int[pieceCount];
            for (int i = 0; i < pieceCount; i++)
            {
                pieceIds[i] = reader.GetString();
                pieceScales[i] = reader.GetInt();
            }

            definition.PieceIds = pieceIds;
            definition.PieceScales = pieceScales;
            return definition;
        }

        /// <summary>
        /// Writes an int count and then each definition back to back, and a null array is sent as
        /// zero definitions.
        /// </summary>
        private static void WriteCraftedItemDefinitions(
            NetDataWriter writer,
            CraftedItemReplication.Definition[] definitions)
        {
            int definitionCount = definitions?.Length ?? 0;
            writer.Put(definitionCount);
            for (int i = 0; i < definitionCount; i++)
            {
                WriteCraftedItemDefinition(writer, definitions[i]);
            }
        }

        private static CraftedItemReplication.Definition[] ReadCraftedItemDefinitions(NetDataReader reader)
        {
            // If the packet ends before this block, the reader returns an empty array instead of
            // failing on a missing count. This lets senders that leave the block out still be
            // read.
            if (reader.EndOfData)
            {
                return Array.Empty<CraftedItemReplication.Definition>();
            }

            int definitionCount = ReadElementCount(reader);
            var definitions = new CraftedItemReplication.Definition[definitionCount];
            for (int i = 0; i < definitionCount; i++)
            {
                definitions[i] = ReadCraftedItemDefinition(reader);
            }

            return definitions;
        }

        /// <summary>
        /// Uses the same layout as the item stacks, minus the modifier: a count, then an id string
        /// and an int for each troop stack, with null ids sent as empty strings.
        /// </summary>
        private static void WriteTradeTroopStacks(NetDataWriter writer, TradeTroopStack[] stacks)
        {
            int count = stacks?.Length ?? 0;
            writer.Put(count);
            for (int i = 0; i < count; i++)
            {
                writer.Put(stacks[i].TroopId ?? "");
                writer.Put(stacks[i].Count);
            }
        }

        /// <summary>
        /// The validated count sizes the array, then each entry reads TroopId and then Count,
        /// matching the order in the writer.
        /// </summary>
        private static TradeTroopStack[] ReadTradeTroopStacks(NetDataReader reader)
        {
            int count = ReadElementCount(reader);
            var stacks = new TradeTroopStack[count];
            for (int i = 0; i < count; i++)
            {
                stacks[i] = new TradeTroopStack { TroopId = reader.GetString(), Count = reader.GetInt() };
            }

            return stacks;
        }

        /// <summary>
        /// Compresses everything after the type byte with Deflate and keeps byte 0 unchanged at the
        /// front. Dispatch can therefore read the type of a compressed buffer without inflating it.
        /// For example, a 101-byte packet becomes one type byte followed by the deflated form of
        /// the other 100 bytes. The input needs at least the type byte, because data[0] and
        /// data.Length - 1 are used directly.
        /// </summary>
        private static byte[] CompressPayload(byte[] data)
        {
            using var ms = new MemoryStream();
            byte[] compressedData;
            using (var deflateStream = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionLevel.Fastest))
            {
                // The offset of 1 and the length of data.Length - 1 skip the type byte, so only
                // the payload is compressed.
                deflateStream.Write(data, 1, data.Length - 1);
            }

            // This runs after the deflate stream's using block has closed, which flushes the final
            // compressed block into ms. MemoryStream.ToArray still works after the stream is
            // closed, so the full output can be read here.
            compressedData = ms.ToArray();
            byte[] result = new byte[1 + compressedData.Length];
            // The original type byte is copied to the front of the result, and the deflated bytes
            // follow from offset 1.
            result[0] = data[0];
            Array.Copy(compressedData, 0, result, 1, compressedData.Length);
            return result;
        }

        /// <summary>
        /// Reverses CompressPayload by inflating every byte after the first and putting the
        /// untouched type byte back at offset 0. The output has the same layout CreateReader
        /// expects.
        /// </summary>
        private static byte[] DecompressPayload(byte[] data)
        {
            // The Deflate data is copied out without the type byte, because a type byte left in
            // front would not be valid Deflate data.
            byte[] deflateBytes = new byte[data.Length - 1];
            Array.Copy(data, 1, deflateBytes, 0, deflateBytes.Length);
            using var ms = new MemoryStream(deflateBytes);
            using var deflateStream = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress);
            using var output = new MemoryStream();
            // CopyTo inflates until the compressed stream ends, so the result can be any length
            // and is not limited to a size stored in the packet.
            deflateStream.CopyTo(output);
            byte[] decompressedData = output.ToArray();

            byte[] result = new byte[1 + decompressedData.Length];
            // Copies the type byte back to the front, so the result can go straight to Dispatch
            // and the Deserialize methods.
            result[0] = data[0];
            Array.Copy(decompressedData, 0, result, 1, decompressedData.Length);
            return result;
        }

        // World map snapshot
        public static byte[] SerializeWorldSnapshot(WorldSnapshot snap)
        {
            // Writes seventeen core fields, then six trailing state flags.
            // DeserializeWorldSnapshot treats those six flags as an optional block, so any new
            // field has to go after them and needs its own EndOfData check on the reading side.
            var writer = CreateWriter(PacketType.WorldSnapshot);
            writer.Put(snap.PartyId ?? "");
            writer.Put(snap.X);
            writer.Put(snap.Y);
            writer.Put(snap.MoveTargetX);
            writer.Put(snap.MoveTargetY);
            writer.Put(snap.BearingX);
            writer.Put(snap.BearingY);
            writer.Put(snap.Name ?? "");
            writer.Put(snap.TroopCount);
            // CampaignTimeHours is a double here and is read back with GetDouble. Both sides must
            // keep the 8-byte width, or every later field shifts.
            writer.Put(snap.CampaignTimeHours);   // campaign time for time sync
            writer.Put(snap.SequenceNumber);
            writer.Put(snap.IsOnHorse);
            writer.Put(snap.CurrentSettlementId ?? "");
            writer.Put(snap.IsInBattle);
            writer.Put(snap.Speed);
            writer.Put(snap.ActiveSiegeSettlementId ?? "");
            writer.Put(snap.ActiveRaidSettlementId ?? "");
            // This is the first of the six flags the reader accepts as optional, and they must
            // stay in this order and at the end of the packet.
            writer.Put(snap.ActiveEncounter);
            writer.Put(snap.ActiveMapEvent);
            writer.Put(snap.ActiveMission);
            writer.Put(snap.ActiveConversation);
            writer.Put(snap.MapStateReady);
            writer.Put(snap.IsCaptive);
            return writer.CopyData();
        }

        public static WorldSnapshot DeserializeWorldSnapshot(byte[] data)
        {
            var reader = CreateReader(data);
            // The reader takes the seventeen fields in the order SerializeWorldSnapshot wrote
            // them. The initializer evaluates its assignments top to bottom, so the order of the
            // lines here is the order of the reads.
            var snap = new WorldSnapshot
            {
                PartyId = reader.GetString(),
                X = reader.GetFloat(),
                Y = reader.GetFloat(),
                MoveTargetX = reader.GetFloat(),
                MoveTargetY = reader.GetFloat(),
                BearingX = reader.GetFloat(),
                BearingY = reader.GetFloat(),
                Name = reader.GetString(),
                TroopCount = reader.GetInt(),
                CampaignTimeHours = reader.GetDouble(),  // campaign time
                SequenceNumber = reader.GetUInt(),
                IsOnHorse = reader.GetBool(),
                CurrentSettlementId = reader.GetString(),
                IsInBattle = reader.GetBool(),
                Speed = reader.GetFloat(),
                ActiveSiegeSettlementId = reader.GetString(),
                ActiveRaidSettlementId = reader.GetString()
            };
            // The six flags are read as one block whenever any data remains after
            // ActiveRaidSettlementId.
            if (!reader.EndOfData)
            {
                snap.ActiveEncounter = reader.GetBool();
                snap.ActiveMapEvent = reader.GetBool();
                snap.ActiveMission = reader.GetBool();
                snap.ActiveConversation = reader.GetBool();
                snap.MapStateReady = reader.GetBool();
                snap.IsCaptive = reader.GetBool();
            }
            else
            {
                // When the flags are missing, encounter and map-event activity copy IsInBattle. A
                // sender that reports a battle is then treated as being in an encounter and a map
                // event.
                snap.ActiveEncounter = snap.IsInBattle;
                snap.ActiveMapEvent = snap.IsInBattle;
                snap.ActiveMission = false;
                snap.ActiveConversation = false;
                // Without the flags, the map state is assumed ready, and mission, conversation and
                // captivity are assumed inactive.
                snap.MapStateReady = true;
                snap.IsCaptive = false;
            }
            return snap;
        }
        /// <summary>
        /// Sends the party id first and then the appearance, culture, banner and equipment fields,
        /// with null strings sent as empty.
        /// </summary>
        public static byte[] SerializePlayerHeroData(PlayerHeroDataPacket pkt)
        {
            var w = CreateWriter(PacketType.PlayerHeroData);
            w.Put(pkt.PartyId ?? "");
            w.Put(pkt.BodyPropertiesXml ?? "");
            w.Put(pkt.CultureId ?? "");
            w.Put(pkt.IsFemale);
            w.Put(pkt.BannerCode ?? "");
            w.Put(pkt.BattleEquipmentCode ?? "");
            w.Put(pkt.CivilianEquipmentCode ?? "");
            return w.CopyData();
        }

        /// <summary>
        /// Reads the seven fields in the order SerializePlayerHeroData wrote them. Nothing here is
        /// optional, so a shorter packet fails inside the reader.
        /// </summary>
        public static PlayerHeroDataPacket DeserializePlayerHeroData(byte[] data)
        {
            var r = CreateReader(data);
            return new PlayerHeroDataPacket
            {
                PartyId               = r.GetString(),
                BodyPropertiesXml     = r.GetString(),
                CultureId             = r.GetString(),
                IsFemale              = r.GetBool(),
                BannerCode            = r.GetString(),
                BattleEquipmentCode   = r.GetString(),
                CivilianEquipmentCode = r.GetString(),
            };
        }

        /// <summary>
        /// Every spectator projection packet starts its payload with these four fields, so each
        /// Deserialize method for those packets calls ReadProjectionHeader first and reads its own
        /// body afterwards.
        /// </summary>
        private static void WriteProjectionHeader(
            NetDataWriter writer,
            string sourceKey,
            SpectatorProjectionSourceKind sourceKind,
            uint sequenceNumber,
            string sourcePartyId)
        {
            writer.Put(sourceKey ?? "");
            // The kind travels as one byte, so only enum values from 0 to 255 come back unchanged.
            writer.Put((byte)sourceKind);
            writer.Put(sequenceNumber);
            writer.Put(sourcePartyId ?? "");
        }

        /// <summary>
        /// Reads the header in the same order WriteProjectionHeader writes it. The out parameters
        /// let each caller fill its packet initializer without repeating the four reads.
        /// </summary>
        private static void ReadProjectionHeader(
            NetDataReader reader,
            out string sourceKey,
            out SpectatorProjectionSourceKind sourceKind,
            out uint sequenceNumber,
            out string sourcePartyId)
        {
            sourceKey = reader.GetString();
            sourceKind = (SpectatorProjectionSourceKind)reader.GetByte();
            sequenceNumber = reader.GetUInt();
            sourcePartyId = reader.GetString();
        }

        /// <summary>
        /// After the shared header, the body repeats the world snapshot fields except
        /// SequenceNumber, which the header already carries. Unlike DeserializeWorldSnapshot, the
        /// reader of this packet expects the six trailing flags every time.
        /// </summary>
        public static byte[] SerializeSpectatorPlayerProjectionMovement(SpectatorPlayerProjectionMovementPacket pkt)
        {
            var w = CreateWriter(PacketType.SpectatorPlayerProjectionMovement);
            WriteProjectionHeader(w, pkt.SourceKey, pkt.SourceKind, pkt.SequenceNumber, pkt.SourcePartyId);
            w.Put(pkt.X);
            w.Put(pkt.Y);
            w.Put(pkt.MoveTargetX);
            w.Put(pkt.MoveTargetY);
            w.Put(pkt.BearingX);
            w.Put(pkt.BearingY);
            w.Put(pkt.Name ?? "");
            w.Put(pkt.TroopCount);
            w.Put(pkt.CampaignTimeHours);
            w.Put(pkt.IsOnHorse);
            w.Put(pkt.CurrentSettlementId ?? "");
            w.Put(pkt.IsInBattle);
            w.Put(pkt.Speed);
            w.Put(pkt.ActiveSiegeSettlementId ?? "");
            w.Put(pkt.ActiveRaidSettlementId ?? "");
            w.Put(pkt.ActiveEncounter);
            w.Put(pkt.ActiveMapEvent);
            w.Put(pkt.ActiveMission);
            w.Put(pkt.ActiveConversation);
            w.Put(pkt.MapStateReady);
            w.Put(pkt.IsCaptive);
            return w.CopyData();
        }

        public static SpectatorPlayerProjectionMovementPacket DeserializeSpectatorPlayerProjectionMovement(byte[] data)
        {
            var r = CreateReader(data);
            ReadProjectionHeader(
                r,
                out string sourceKey,
                out SpectatorProjectionSourceKind sourceKind,
                out uint sequenceNumber,
                out string sourcePartyId);
            // The header values come from the out variables, and the body fields are read top to
            // bottom in the order the serializer put them.
            return new SpectatorPlayerProjectionMovementPacket
            {
                SourceKey = sourceKey,
                SourceKind = sourceKind,
                SequenceNumber = sequenceNumber,
                SourcePartyId = sourcePartyId,
                X = r.GetFloat(),
                Y = r.GetFloat(),
                MoveTargetX = r.GetFloat(),
                MoveTargetY = r.GetFloat(),
                BearingX = r.GetFloat(),
                BearingY = r.GetFloat(),
                Name = r.GetString(),
                TroopCount = r.GetInt(),
                CampaignTimeHours = r.GetDouble(),
                IsOnHorse = r.GetBool(),
                CurrentSettlementId = r.GetString(),
                IsInBattle = r.GetBool(),
                Speed = r.GetFloat(),
                ActiveSiegeSettlementId = r.GetString(),
                ActiveRaidSettlementId = r.GetString(),
                ActiveEncounter = r.GetBool(),
                ActiveMapEvent = r.GetBool(),
                ActiveMission = r.GetBool(),
                ActiveConversation = r.GetBool(),
                MapStateReady = r.GetBool(),
                IsCaptive = r.GetBool()
            };
        }

        /// <summary>
        /// Sends the shared header followed by the same appearance, banner and equipment fields as
        /// PlayerHeroData, without the party id, which the header carries as SourcePartyId.
        /// </summary>
        public static byte[] SerializeSpectatorPlayerProjectionHeroData(SpectatorPlayerProjectionHeroDataPacket pkt)
        {
            var w = CreateWriter(PacketType.SpectatorPlayerProjectionHeroData);
            WriteProjectionHeader(w, pkt.SourceKey, pkt.SourceKind, pkt.SequenceNumber, pkt.SourcePartyId);
            w.Put(pkt.BodyPropertiesXml ?? "");
            w.Put(pkt.CultureId ?? "");
            w.Put(pkt.IsFemale);
            w.Put(pkt.BannerCode ?? "");
            w.Put(pkt.BattleEquipmentCode ?? "");
            w.Put(pkt.CivilianEquipmentCode ?? "");
            return w.CopyData();
        }

        /// <summary>
        /// Reads the header and then the six hero fields in the order
        /// SerializeSpectatorPlayerProjectionHeroData wrote them.
        /// </summary>
        public static SpectatorPlayerProjectionHeroDataPacket DeserializeSpectatorPlayerProjectionHeroData(byte[] data)
        {
            var r = CreateReader(data);
            ReadProjectionHeader(
                r,
                out string sourceKey,
                out SpectatorProjectionSourceKind sourceKind,
                out uint sequenceNumber,
                out string sourcePartyId);
            return new SpectatorPlayerProjectionHeroDataPacket
            {
                SourceKey = sourceKey,
                SourceKind = sourceKind,
                SequenceNumber = sequenceNumber,
                SourcePartyId = sourcePartyId,
                BodyPropertiesXml = r.GetString(),
                CultureId = r.GetString(),
                IsFemale = r.GetBool(),
                BannerCode = r.GetString(),
                BattleEquipmentCode = r.GetString(),
                CivilianEquipmentCode = r.GetString()
            };
        }

        /// <summary>
        /// Writes the party's troop types as parallel (id, count, wounded) triples, then its
        /// companions as records of eleven fields each. Both lists are prefixed with an int count.
        /// </summary>
        public static byte[] SerializeSpectatorPlayerProjectionComposition(
            SpectatorPlayerProjectionCompositionPacket packet)
        {
            var writer = CreateWriter(PacketType.SpectatorPlayerProjectionComposition);
            WriteProjectionHeader(
                writer,
                packet.SourceKey,
                packet.SourceKind,
                packet.SequenceNumber,
                packet.SourcePartyId);

            // The count comes from TroopTypeIds alone, and TroopCounts and TroopWounded are read
            // at the same positions. They need at least as many entries as TroopTypeIds.
            int troopTypeCount = packet.TroopTypeIds?.Length ?? 0;
            writer.Put(troopTypeCount);
            for (int i = 0; i < troopTypeCount; i++)
            {
                writer.Put(packet.TroopTypeIds[i] ?? "");
                writer.Put(packet.TroopCounts[i]);
                writer.Put(packet.TroopWounded[i]);
            }

            // Limits the companions sent to the shortest of the eleven companion arrays, and a
            // null array counts as length 0. For example, if every array holds three entries
            // except CompanionAges with two, only two companion records are written. If any single
            // array is null, no companions are sent.
            int compCount = Math.Min(
                Math.Min(
                    Math.Min(packet.CompanionHeroIds?.Length ?? 0, packet.CompanionNames?.Length ?? 0),
                    Math.Min(packet.CompanionFirstNames?.Length ?? 0, packet.CompanionTemplateIds?.Length ?? 0)),
                Math.Min(
                    Math.Min(packet.CompanionIsFemale?.Length ?? 0, packet.CompanionCultureIds?.Length ?? 0),
                    Math.Min(
                        Math.Min(packet.CompanionAges?.Length ?? 0, packet.CompanionBodyPropertiesXml?.Length ?? 0),
                        Math.Min(
                            Math.Min(packet.CompanionBattleEquipmentCodes?.Length ?? 0, packet.CompanionCivilianEquipmentCodes?.Length ?? 0),
                            packet.CompanionWounded?.Length ?? 0))));
            // Every companion then gets all eleven fields, so the reader can treat each record as
            // a fixed sequence.
            writer.Put(compCount);
            for (int i = 0; i < compCount; i++)
            {
                writer.Put(packet.CompanionHeroIds[i] ?? "");
                writer.Put(packet.CompanionNames[i] ?? "");
                writer.Put(packet.CompanionFirstNames[i] ?? "");
                writer.Put(packet.CompanionTemplateIds[i] ?? "");
                writer.Put(packet.CompanionIsFemale[i]);
                writer.Put(packet.CompanionCultureIds[i] ?? "");
                writer.Put(packet.CompanionAges[i]);
                writer.Put(packet.CompanionBodyPropertiesXml[i] ?? "");
                writer.Put(packet.CompanionBattleEquipmentCodes[i] ?? "");
                writer.Put(packet.CompanionCivilianEquipmentCodes[i] ?? "");
                writer.Put(packet.CompanionWounded[i]);
            }

            return writer.CopyData();
        }

        public static SpectatorPlayerProjectionCompositionPacket DeserializeSpectatorPlayerProjectionComposition(
            byte[] data)
        {
            var reader = CreateReader(data);
            ReadProjectionHeader(
                reader,
                out string sourceKey,
                out SpectatorProjectionSourceKind sourceKind,
                out uint sequenceNumber,
                out string sourcePartyId);

            // The troop count is validated before the three parallel arrays are allocated in the
            // packet initializer, which gives them matching lengths.
            int troopTypeCount = ReadElementCount(reader);
            var packet = new SpectatorPlayerProjectionCompositionPacket
            {
                SourceKey = sourceKey,
                SourceKind = sourceKind,
                SequenceNumber = sequenceNumber,
                SourcePartyId = sourcePartyId,
                TroopTypeIds = new string[troopTypeCount],
                TroopCounts = new int[troopTypeCount],
                TroopWounded = new int[troopTypeCount]
            };
            for (int i = 0; i < troopTypeCount; i++)
            {
                packet.TroopTypeIds[i] = reader.GetString();
                packet.TroopCounts[i] = reader.GetInt();
                packet.TroopWounded[i] = reader.GetInt();
            }

            // All eleven companion arrays are allocated with the same validated count, so the
            // packet's companion arrays line up by index when it is returned.
            int compCount = ReadElementCount(reader);
            packet.CompanionHeroIds = new string[compCount];
            packet.CompanionNames = new string[compCount];
            packet.CompanionFirstNames = new string[compCount];
            packet.CompanionTemplateIds = new string[compCount];
            packet.CompanionIsFemale = new bool[compCount];
            packet.CompanionCultureIds = new string[compCount];
            packet.CompanionAges = new float[compCount];
            packet.CompanionBodyPropertiesXml = new string[compCount];
            packet.CompanionBattleEquipmentCodes = new string[compCount];
            packet.CompanionCivilianEquipmentCodes = new string[compCount];
            packet.CompanionWounded = new int[compCount];
            for (int i = 0; i < compCount; i++)
            {
                packet.CompanionHeroIds[i] = reader.GetString();
                packet.CompanionNames[i] = reader.GetString();
                packet.CompanionFirstNames[i] = reader.GetString();
                packet.CompanionTemplateIds[i] = reader.GetString();
                packet.CompanionIsFemale[i] = reader.GetBool();
                packet.CompanionCultureIds[i] = reader.GetString();
                packet.CompanionAges[i] = reader.GetFloat();
                packet.CompanionBodyPropertiesXml[i] = reader.GetString();
                packet.CompanionBattleEquipmentCodes[i] = reader.GetString();
                packet.CompanionCivilianEquipmentCodes[i] = reader.GetString();
                packet.CompanionWounded[i] = reader.GetInt();
            }

            return packet;
        }

        /// <summary>
        /// Writes three count-prefixed lists after the header: skills as (id, value) pairs,
        /// attributes as (id, value) pairs and perks as bare ids.
        /// </summary>
        public static byte[] SerializeSpectatorPlayerProjectionHeroStats(
            SpectatorPlayerProjectionHeroStatsPacket packet)
        {
            var writer = CreateWriter(PacketType.SpectatorPlayerProjectionHeroStats);
            WriteProjectionHeader(
                writer,
                packet.SourceKey,
                packet.SourceKind,
                packet.SequenceNumber,
                packet.SourcePartyId);

            int skillCount = packet.SkillIds?.Length ?? 0;
            writer.Put(skillCount);
            for (int i = 0; i < skillCount; i++)
            {
                writer.Put(packet.SkillIds[i] ?? "");
                // SkillValues is indexed in step with SkillIds, so it needs at least as many
                // entries, and the same holds for AttributeValues alongside AttributeIds.
                writer.Put(packet.SkillValues[i]);
            }

            int attributeCount = packet.AttributeIds?.Length ?? 0;
            writer.Put(attributeCount);
            for (int i = 0; i < attributeCount; i++)
            {
                writer.Put(packet.AttributeIds[i] ?? "");
                writer.Put(packet.AttributeValues[i]);
            }

            // A null id array in any of the three lists is sent as a count of 0.
            int perkCount = packet.PerkIds?.Length ?? 0;
            writer.Put(perkCount);
            for (int i = 0; i < perkCount; i++)
            {
                writer.Put(packet.PerkIds[i] ?? "");
            }

            return writer.CopyData();
        }

        public static SpectatorPlayerProjectionHeroStatsPacket DeserializeSpectatorPlayerProjectionHeroStats(byte[] data)
        {
            var reader = CreateReader(data);
            ReadProjectionHeader(
                reader,
                out string sourceKey,
                out SpectatorProjectionSourceKind sourceKind,
                out uint sequenceNumber,
                out string sourcePartyId);

            // Each list's count is checked and its arrays are filled before the next count is
            // read, because the lists sit back to back with no markers between them.
            int skillCount = ReadElementCount(reader);
            string[] skillIds = new string[skillCount];
            int[] skillValues = new int[skillCount];
            for (int i = 0; i < skillCount; i++)
            {
                skillIds[i] = reader.GetString();
                skillValues[i] = reader.GetInt();
            }

            int attributeCount = ReadElementCount(reader);
            string[] attributeIds = new string[attributeCount];
            int[] attributeValues = new int[attributeCount];
            for (int i = 0; i < attributeCount; i++)
            {
                attributeIds[i] = reader.GetString();
                attributeValues[i] = reader.GetInt();
            }

            int perkCount = ReadElementCount(reader);
            string[] perkIds = new string[perkCount];
            for (int i = 0; i < perkCount; i++)
            {
                perkIds[i] = reader.GetString();
            }

            return new SpectatorPlayerProjectionHeroStatsPacket
            {
                SourceKey = sourceKey,
                SourceKind = sourceKind,
                SequenceNumber = sequenceNumber,
                SourcePartyId = sourcePartyId,
                SkillIds = skillIds,
                SkillValues = skillValues,
                AttributeIds = attributeIds,
                AttributeValues = attributeValues,
                PerkIds = perkIds
            };
        }

        /// <summary>
        /// A despawn carries nothing beyond the shared header except a reason string, and a null
        /// reason is sent as empty.
        /// </summary>
        public static byte[] SerializeSpectatorPlayerProjectionDespawn(
            SpectatorPlayerProjectionDespawnPacket packet)
        {
            var writer = CreateWriter(PacketType.SpectatorPlayerProjectionDespawn);
            WriteProjectionHeader(
                writer,
                packet.SourceKey,
                packet.SourceKind,
                packet.SequenceNumber,
                packet.SourcePartyId);
            writer.Put(packet.Reason ?? "");
            return writer.CopyData();
        }

        public static SpectatorPlayerProjectionDespawnPacket DeserializeSpectatorPlayerProjectionDespawn(byte[] data)
        {
            var reader = CreateReader(data);
            ReadProjectionHeader(
                reader,
                out string sourceKey,
                out SpectatorProjectionSourceKind sourceKind,
                out uint sequenceNumber,
                out string sourcePartyId);
            return new SpectatorPlayerProjectionDespawnPacket
            {
                SourceKey = sourceKey,
                SourceKind = sourceKind,
                SequenceNumber = sequenceNumber,
                SourcePartyId = sourcePartyId,
                Reason = reader.GetString()
            };
        }

        /// <summary>
        /// Unlike the other packets here, this one puts SequenceNumber first. Any change to the
        /// layout has to keep the field order in DeserializePlayerClanIdentitySnapshot in step.
        /// </summary>
        public static byte[] SerializePlayerClanIdentitySnapshot(PlayerClanIdentitySnapshotPacket pkt)
        {
            var writer = CreateWriter(PacketType.PlayerClanIdentity);
            writer.Put(pkt.SequenceNumber);
            // The reader takes Slot back with GetByte, so the value written here must take exactly
            // one byte for the following fields to line up.
            writer.Put(pkt.Slot);
            writer.Put(pkt.PlayerHeroId ?? "");
            writer.Put(pkt.PlayerPartyId ?? "");
            writer.Put(pkt.PlayerClanId ?? "");
            writer.Put(pkt.HeroClanId ?? "");
            writer.Put(pkt.ClanName ?? "");
            writer.Put(pkt.ClanBannerCode ?? "");
            writer.Put(pkt.ClanTier);
            writer.Put(pkt.ClanRenown);
            writer.Put(pkt.ClanInfluence);
            writer.Put(pkt.KingdomId ?? "");
            writer.Put(pkt.CultureId ?? "");
            writer.Put(pkt.GameMode ?? "");
            writer.Put(pkt.GameType ?? "");
            writer.Put(pkt.ClanInformalName ?? "");
            writer.Put(pkt.ClanLeaderHeroId ?? "");
            // The two colours are read back with GetUInt, so they have to be written as 4-byte
            // unsigned values.
            writer.Put(pkt.ClanColor);
            writer.Put(pkt.ClanColor2);
            writer.Put(pkt.ClanOriginalBannerCode ?? "");
            writer.Put(pkt.IsUnderMercenaryService);
            writer.Put(pkt.CurrentStrength);
            return writer.CopyData();
        }

        public static PlayerClanIdentitySnapshotPacket DeserializePlayerClanIdentitySnapshot(byte[] data)
        {
            // Reads all twenty-two fields in the writer's order. No field is optional, so a
            // truncated packet fails inside the reader.
            var reader = CreateReader(data);
            return new PlayerClanIdentitySnapshotPacket
            {
                SequenceNumber = reader.GetUInt(),
                Slot = reader.GetByte(),
                PlayerHeroId = reader.GetString(),
                PlayerPartyId = reader.GetString(),
                PlayerClanId = reader.GetString(),
                HeroClanId = reader.GetString(),
                ClanName = reader.GetString(),
                ClanBannerCode = reader.GetString(),
                ClanTier = reader.GetInt(),
                ClanRenown = reader.GetFloat(),
                ClanInfluence = reader.GetFloat(),
                KingdomId = reader.GetString(),
                CultureId = reader.GetString(),
                GameMode = reader.GetString(),
                GameType = reader.GetString(),
                ClanInformalName = reader.GetString(),
                ClanLeaderHeroId = reader.GetString(),
                ClanColor = reader.GetUInt(),
                ClanColor2 = reader.GetUInt(),
                ClanOriginalBannerCode = reader.GetString(),
                IsUnderMercenaryService = reader.GetBool(),
                CurrentStrength = reader.GetFloat()
            };
        }

        /// <summary>
        /// Sends the settlement, location and scene strings, an active flag and a sequence number,
        /// which comes last here.
        /// </summary>
        public static byte[] SerializeTownWalkaroundPresence(TownWalkaroundPresencePacket pkt)
        {
            var writer = CreateWriter(PacketType.TownWalkaroundPresence);
            writer.Put(pkt.SettlementId ?? "");
            writer.Put(pkt.LocationId ?? "");
            writer.Put(pkt.SceneName ?? "");
            writer.Put(pkt.IsActive);
            writer.Put(pkt.SequenceNumber);
            return writer.CopyData();
        }

        /// <summary>
        /// Reads the five presence fields back in the writer's order.
        /// </summary>
        public static TownWalkaroundPresencePacket DeserializeTownWalkaroundPresence(byte[] data)
        {
            var reader = CreateReader(data);
            return new TownWalkaroundPresencePacket
            {
                SettlementId = reader.GetString(),
                LocationId = reader.GetString(),
                SceneName = reader.GetString(),
                IsActive = reader.GetBool(),
                SequenceNumber = reader.GetUInt()
            };
        }

        /// <summary>
        /// Writes the same three location strings as the presence packet, then nine floats for
        /// position, look and movement, four state flags, two wielded-slot ints and three unsigned
        /// sequence counters.
        /// </summary>
        public static byte[] SerializeTownWalkaroundPose(TownWalkaroundPosePacket pkt)
        {
            var writer = CreateWriter(PacketType.TownWalkaroundPose);
            writer.Put(pkt.SettlementId ?? "");
            writer.Put(pkt.LocationId ?? "");
            writer.Put(pkt.SceneName ?? "");
            writer.Put(pkt.PositionX);
            writer.Put(pkt.PositionY);
            writer.Put(pkt.PositionZ);
            writer.Put(pkt.LookX);
            writer.Put(pkt.LookY);
            writer.Put(pkt.LookZ);
            writer.Put(pkt.MoveX);
            writer.Put(pkt.MoveY);
            writer.Put(pkt.MoveSpeed);
            writer.Put(pkt.UseWalkMode);
            writer.Put(pkt.IsMoving);
            writer.Put(pkt.IsJumping);
            writer.Put(pkt.IsMounted);
            writer.Put(pkt.PrimaryWieldedSlot);
            writer.Put(pkt.OffhandWieldedSlot);
            writer.Put(pkt.JumpSequence);
            writer.Put(pkt.MountTransitionSequence);
            writer.Put(pkt.SequenceNumber);
            return writer.CopyData();
        }

        /// <summary>
        /// Reads the pose fields in the writer's order. The floats, bools, ints and uints must keep
        /// their widths on both sides, or every later field is misread.
        /// </summary>
        public static TownWalkaroundPosePacket DeserializeTownWalkaroundPose(byte[] data)
        {
            var reader = CreateReader(data);
            return new TownWalkaroundPosePacket
            {
                SettlementId = reader.GetString(),
                LocationId = reader.GetString(),
                SceneName = reader.GetString(),
                PositionX = reader.GetFloat(),
                PositionY = reader.GetFloat(),
                PositionZ = reader.GetFloat(),
                LookX = reader.GetFloat(),
                LookY = reader.GetFloat(),
                LookZ = reader.GetFloat(),
                MoveX = reader.GetFloat(),
                MoveY = reader.GetFloat(),
                MoveSpeed = reader.GetFloat(),
                UseWalkMode = reader.GetBool(),
                IsMoving = reader.GetBool(),
                IsJumping = reader.GetBool(),
                IsMounted = reader.GetBool(),
                PrimaryWieldedSlot = reader.GetInt(),
                OffhandWieldedSlot = reader.GetInt(),
                JumpSequence = reader.GetUInt(),
                MountTransitionSequence = reader.GetUInt(),
                SequenceNumber = reader.GetUInt()
            };
        }

        /// <summary>
        /// Writes the same three location strings, then the hour as a float, the storm flag and the
        /// sequence number.
        /// </summary>
        public static byte[] SerializeTownWalkaroundTimeOfDay(TownWalkaroundTimeOfDayPacket pkt)
        {
            var writer = CreateWriter(PacketType.TownWalkaroundTimeOfDay);
            writer.Put(pkt.SettlementId ?? "");
            writer.Put(pkt.LocationId ?? "");
            writer.Put(pkt.SceneName ?? "");
            writer.Put(pkt.TimeOfDayHours);
            writer.Put(pkt.WithStorm);
            writer.Put(pkt.SequenceNumber);
            return writer.CopyData();
        }

        /// <summary>
        /// Reads the time-of-day fields in the order SerializeTownWalkaroundTimeOfDay wrote them.
        /// </summary>
        public static TownWalkaroundTimeOfDayPacket DeserializeTownWalkaroundTimeOfDay(byte[] data)
        {
            var reader = CreateReader(data);
            return new TownWalkaroundTimeOfDayPacket
            {
                SettlementId = reader.GetString(),
                LocationId = reader.GetString(),
                SceneName = reader.GetString(),
                TimeOfDayHours = reader.GetFloat(),
                WithStorm = reader.GetBool(),
                SequenceNumber = reader.GetUInt()
            };
        }

        /// <summary>
        /// Takes plain values rather than a packet object and writes just the flag and the state
        /// string after the type byte.
        /// </summary>
        public static byte[] SerializeBackgroundTickStatus(bool isActive, string activeState)
        {
            var writer = CreateWriter(PacketType.BackgroundTickStatus);
            writer.Put(isActive);
            writer.Put(activeState ?? "");
            return writer.CopyData();
        }

        /// <summary>
        /// Returns a tuple instead of a packet type, with the flag read before the string to match
        /// the writer.
        /// </summary>
        public static (bool isActive, string activeState) DeserializeBackgroundTickStatus(byte[] data)
        {
            var reader = CreateReader(data);
            bool isActive = reader.GetBool();
            string activeState = reader.GetString();
            return (isActive, activeState);
        }

        /// <summary>
        /// Sends the battle flag, the BattleId as an unsigned int, two context strings and the
        /// sequence number, in that order.
        /// </summary>
        public static byte[] SerializeClientBattlePresence(ClientBattlePresencePacket pkt)
        {
            var writer = CreateWriter(PacketType.ClientBattlePresence);
            writer.Put(pkt.IsInBattle);
            writer.Put(pkt.BattleId);
            writer.Put(pkt.ActiveState ?? "");
            writer.Put(pkt.BattleContext ?? "");
            writer.Put(pkt.SequenceNumber);
            return writer.CopyData();
        }

        /// <summary>
        /// Reads the five battle presence fields in the writer's order.
        /// </summary>
        public static ClientBattlePresencePacket DeserializeClientBattlePresence(byte[] data)
        {
            var reader = CreateReader(data);
            return new ClientBattlePresencePacket
            {
                IsInBattle = reader.GetBool(),
                BattleId = reader.GetUInt(),
                ActiveState = reader.GetString(),
                BattleContext = reader.GetString(),
                SequenceNumber = reader.GetUInt()
            };
        }

        /// <summary>
        /// AllowClientTimeControl is written last, which lets the reader treat it as optional.
        /// </summary>
        public static byte[] SerializePauseState(PauseStatePacket pkt)
        {
            var writer = CreateWriter(PacketType.PauseState);
            writer.Put(pkt.IsPaused);
            writer.Put(pkt.IsFastForward);
            writer.Put(pkt.Initiator ?? "");
            writer.Put(pkt.AllowClientTimeControl);
            return writer.CopyData();
        }

        public static PauseStatePacket DeserializePauseState(byte[] data)
        {
            var reader = CreateReader(data);
            // Because of short-circuiting, GetBool runs only when bytes remain, so a packet that
            // ends after Initiator decodes with AllowClientTimeControl set to false.
            return new PauseStatePacket
            {
                IsPaused = reader.GetBool(),
                IsFastForward = reader.GetBool(),
                Initiator = reader.GetString(),
                AllowClientTimeControl = !reader.EndOfData && reader.GetBool()
            };
        }

        /// <summary>
        /// The last three fields are written after Initiator, and the reader checks for each one
        /// separately before reading it.
        /// </summary>
        public static byte[] SerializeTimeControlCommand(TimeControlCommandPacket pkt)
        {
            var writer = CreateWriter(PacketType.TimeControlCommand);
            writer.Put(pkt.SelectedTimeSpeed);
            writer.Put(pkt.TogglePause);
            writer.Put(pkt.ToggleFastForward);
            writer.Put(pkt.Initiator ?? "");
            writer.Put(pkt.ClientActiveState ?? "");
            writer.Put(pkt.ClientMissionActive);
            writer.Put(pkt.ClientContext ?? "");
            return writer.CopyData();
        }

        /// <summary>
        /// The first four fields are always read. Each trailing field is read only if data remains
        /// and otherwise keeps the value a new TimeControlCommandPacket starts with.
        /// </summary>
        public static TimeControlCommandPacket DeserializeTimeControlCommand(byte[] data)
        {
            var reader = CreateReader(data);
            var packet = new TimeControlCommandPacket
            {
                SelectedTimeSpeed = reader.GetInt(),
                TogglePause = reader.GetBool(),
                ToggleFastForward = reader.GetBool(),
                Initiator = reader.GetString()
            };
            // Each check covers one field, so a packet that ends after ClientActiveState still
            // decodes, with only the later two fields left unset.
            if (!reader.EndOfData)
            {
                packet.ClientActiveState = reader.GetString();
            }

            if (!reader.EndOfData)
            {
                packet.ClientMissionActive = reader.GetBool();
            }

            // ClientContext is the last optional field, so a new field must go after it and needs
            // its own EndOfData check.
            if (!reader.EndOfData)
            {
                packet.ClientContext = reader.GetString();
            }

            return packet;
        }

        /// <summary>
        /// Sends the client version and the mod list hash as two strings, with null values sent as
        /// empty.
        /// </summary>
        public static byte[] SerializeSaveTransferRequest(SaveTransferRequestPacket pkt)
        {
            var w = CreateWriter(PacketType.SaveTransferRequest);
            w.Put(pkt.ClientVersion ?? "");
            w.Put(pkt.ModListHash ?? "");
            return w.CopyData();
        }

        /// <summary>
        /// Reads the two strings in the writer's order, so a null sent from the other side arrives
        /// as an empty string.
        /// </summary>
        public static SaveTransferRequestPacket DeserializeSaveTransferRequest(byte[] data)
        {
            var r = CreateReader(data);
            return new SaveTransferRequestPacket
            {
                ClientVersion = r.GetString(),
                ModListHash = r.GetString(),
            };
        }
    }
}
