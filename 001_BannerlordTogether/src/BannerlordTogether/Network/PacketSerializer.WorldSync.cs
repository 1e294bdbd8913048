/*
 * Converts world-sync and end-to-end test packets to and from LiteNetLib byte buffers. Each
 * Serialize method gets a writer from CreateWriter with its packet type and writes fields in a
 * fixed order. The matching Deserialize method reads them back through CreateReader in exactly
 * that order. Optional data is gated in one of two ways: by checking for trailing bytes (ghost
 * companions, the composition sweep tail) or by per-entry flag bytes (AI positions, party map
 * sync), so writer and reader must test the same conditions. Every variable-length list carries an
 * int count that readers check with ReadCount or ValidateCount before allocating, and the AI
 * position, party map sync and composition batches also pass through CompressPayload and
 * DecompressPayload.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using LiteNetLib.Utils;
using BannerlordTogether.Testing;

namespace BannerlordTogether.Network
{
    public static partial class PacketSerializer
    {
        // ─── Ghost composition (T038) ────────────────────────────────────
        public static byte[] SerializeGhostComposition(GhostCompositionPacket packet)
        {
            // The troop count comes from TroopTypeIds alone, and TroopCounts and TroopWounded are
            // read at the same indices, so they are expected to be at least as long; a null
            // TroopTypeIds writes a count of 0.
            var writer = CreateWriter(PacketType.GhostComposition);
            int n = packet.TroopTypeIds?.Length ?? 0;
            writer.Put(n);
            for (int i = 0; i < n; i++)
            {
                // Null ids are written as empty strings, so on the receiving side a null id and an
                // empty id look the same.
                writer.Put(packet.TroopTypeIds[i] ?? "");
                writer.Put(packet.TroopCounts[i]);
                writer.Put(packet.TroopWounded[i]);
            }

            // T014: companion slot appended after existing troop data.
            // Readers check EndOfData so payloads without this slot still parse.
            int c = Math.Min(
                packet.CompanionHeroIds?.Length ?? 0,
                Math.Min(packet.CompanionNames?.Length ?? 0,
                Math.Min(packet.CompanionFirstNames?.Length ?? 0,
                Math.Min(packet.CompanionTemplateIds?.Length ?? 0,
                Math.Min(packet.CompanionIsFemale?.Length ?? 0,
                Math.Min(packet.CompanionCultureIds?.Length ?? 0,
                Math.Min(packet.CompanionAges?.Length ?? 0,
                Math.Min(packet.CompanionBodyPropertiesXml?.Length ?? 0,
                Math.Min(packet.CompanionBattleEquipmentCodes?.Length ?? 0,
                Math.Min(packet.CompanionCivilianEquipmentCodes?.Length ?? 0,
                packet.CompanionWounded?.Length ?? 0))))))))));
            // c is the shortest of the eleven companion arrays, with a null array counting as 0.
            // For example, ten arrays of length 3 and CompanionWounded of length 2 give c = 2, and
            // the third companion is dropped. If any array is null no companions are sent, but the
            // count 0 is still written so the slot is present.
            writer.Put(c);
            // Per-companion field order must match the read loop in DeserializeGhostComposition
            // exactly, since nothing tags individual fields and a bool or float read in the wrong
            // place shifts every later field.
            for (int i = 0; i < c; i++)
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

            // CopyData returns a new array holding only the bytes written so far, so the writer is
            // not referenced by the result.
            return writer.CopyData();
        }

        public static GhostCompositionPacket DeserializeGhostComposition(byte[] data)
        {
            var reader = CreateReader(data);
            // ReadCount rejects a negative count, or one larger than the bytes left, before any
            // array is allocated.
            int n = ReadCount(reader);
            var p = new GhostCompositionPacket
            {
                TroopTypeIds = new string[n],
                TroopCounts  = new int[n],
                TroopWounded = new int[n],
            };
            for (int i = 0; i < n; i++)
            {
                p.TroopTypeIds[i] = reader.GetString();
                p.TroopCounts[i]  = reader.GetInt();
                p.TroopWounded[i] = reader.GetInt();
            }

            // T014 companion slot: read only if trailing bytes are present.
            if (!reader.EndOfData)
            {
                // The companion arrays are only assigned inside this branch; when the payload ends
                // right after the troop list they keep whatever the packet initializes them to.
                int c = ReadCount(reader);
                p.CompanionHeroIds               = new string[c];
                p.CompanionNames                 = new string[c];
                p.CompanionFirstNames            = new string[c];
                p.CompanionTemplateIds           = new string[c];
                p.CompanionIsFemale              = new bool[c];
                p.CompanionCultureIds            = new string[c];
                p.CompanionAges                  = new float[c];
                p.CompanionBodyPropertiesXml     = new string[c];
                p.CompanionBattleEquipmentCodes  = new string[c];
                p.CompanionCivilianEquipmentCodes = new string[c];
                p.CompanionWounded               = new int[c];
                for (int i = 0; i < c; i++)
                {
                    // Reads mirror the writer one for one: four strings, the IsFemale bool, the
                    // culture string, the Ages float, three strings, then the wounded int.
                    p.CompanionHeroIds[i]               = reader.GetString();
                    p.CompanionNames[i]                 = reader.GetString();
                    p.CompanionFirstNames[i]            = reader.GetString();
                    p.CompanionTemplateIds[i]           = reader.GetString();
                    p.CompanionIsFemale[i]              = reader.GetBool();
                    p.CompanionCultureIds[i]            = reader.GetString();
                    p.CompanionAges[i]                  = reader.GetFloat();
                    p.CompanionBodyPropertiesXml[i]     = reader.GetString();
                    p.CompanionBattleEquipmentCodes[i]  = reader.GetString();
                    p.CompanionCivilianEquipmentCodes[i] = reader.GetString();
                    p.CompanionWounded[i]               = reader.GetInt();
                }
            }

            return p;
        }

        // ─── Ghost hero stats (T018) ──────────────────────────────────────
        public static byte[] SerializeGhostHeroStats(GhostHeroStatsPacket packet)
        {
            // Writes three count-prefixed sections in this order: skill id/value pairs, attribute
            // id/value pairs, then bare perk ids. Each count comes from the id array, and the
            // value arrays are indexed in step with it.
            var w = CreateWriter(PacketType.GhostHeroStats);
            int ns = packet.SkillIds?.Length ?? 0;
            w.Put(ns);
            for (int i = 0; i < ns; i++) { w.Put(packet.SkillIds[i] ?? ""); w.Put(packet.SkillValues[i]); }
            int na = packet.AttributeIds?.Length ?? 0;
            w.Put(na);
            for (int i = 0; i < na; i++) { w.Put(packet.AttributeIds[i] ?? ""); w.Put(packet.AttributeValues[i]); }
            int np = packet.PerkIds?.Length ?? 0;
            w.Put(np);
            for (int i = 0; i < np; i++) { w.Put(packet.PerkIds[i] ?? ""); }
            return w.CopyData();
        }

        public static GhostHeroStatsPacket DeserializeGhostHeroStats(byte[] data)
        {
            var r = CreateReader(data);
            // Each section's count is read and checked just before its elements, so sections must
            // be consumed in the same order the writer produced them.
            int ns = ReadCount(r);
            var skillIds    = new string[ns]; var skillVals  = new int[ns];
            for (int i = 0; i < ns; i++) { skillIds[i] = r.GetString(); skillVals[i] = r.GetInt(); }
            int na = ReadCount(r);
            var attrIds     = new string[na]; var attrVals   = new int[na];
            for (int i = 0; i < na; i++) { attrIds[i] = r.GetString(); attrVals[i] = r.GetInt(); }
            int np = ReadCount(r);
            var perkIds     = new string[np];
            for (int i = 0; i < np; i++) { perkIds[i] = r.GetString(); }
            // All five arrays are non-null here, empty when a count was 0, even if the sent packet
            // had null arrays.
            return new GhostHeroStatsPacket { SkillIds = skillIds, SkillValues = skillVals, AttributeIds = attrIds, AttributeValues = attrVals, PerkIds = perkIds };
        }

        // ─── Real Deterministic Behaviors: end-to-end test packets ──────
        public static byte[] SerializeTestCommand(BannerlordTogether.Testing.TestCommandPacket cmd)
        {
            // Mode and TargetKind are narrowed to a byte, so only enum values 0 to 255 survive the
            // trip; the reader casts the byte straight back to the enum type.
            var w = CreateWriter(PacketType.TestCommand);
            w.Put(cmd.TestId ?? "");
            w.Put((byte)cmd.Mode);
            w.Put((byte)cmd.TargetKind);
            w.Put(cmd.TargetId ?? "");
            w.Put(cmd.Key ?? "");
            w.Put(cmd.AuxValue ?? "");
            // ExpectedInt, ExpectedFloat and ExpectedString are all sent whatever the Mode, so the
            // layout is fixed apart from string lengths.
            w.Put(cmd.ExpectedInt);
            w.Put(cmd.ExpectedFloat);
            w.Put(cmd.ExpectedString ?? "");
            w.Put(cmd.Tolerance);
            w.Put(cmd.TimeoutSeconds);
            return w.CopyData();
        }

        public static BannerlordTogether.Testing.TestCommandPacket DeserializeTestCommand(byte[] data)
        {
            var r = CreateReader(data);
            // Object initializer assignments run top to bottom, so this list is the wire read
            // order and must stay aligned with SerializeTestCommand.
            return new BannerlordTogether.Testing.TestCommandPacket
            {
                TestId          = r.GetString(),
                Mode            = (BannerlordTogether.Testing.TestCommandMode)r.GetByte(),
                TargetKind      = (BannerlordTogether.Testing.TestTargetKind)r.GetByte(),
                TargetId        = r.GetString(),
                Key             = r.GetString(),
                AuxValue        = r.GetString(),
                ExpectedInt     = r.GetInt(),
                ExpectedFloat   = r.GetFloat(),
                ExpectedString  = r.GetString(),
                Tolerance       = r.GetFloat(),
                TimeoutSeconds  = r.GetFloat(),
            };
        }

        public static byte[] SerializeTestReport(BannerlordTogether.Testing.TestReportPacket report)
        {
            var w = CreateWriter(PacketType.TestReport);
            // Fixed layout: id, pass flag, then phase, expected, observed and fail-reason strings,
            // with nulls sent as empty strings.
            w.Put(report.TestId ?? "");
            w.Put(report.Passed);
            w.Put(report.Phase ?? "");
            w.Put(report.ExpectedValue ?? "");
            w.Put(report.ObservedValue ?? "");
            w.Put(report.FailReason ?? "");
            return w.CopyData();
        }

        public static BannerlordTogether.Testing.TestReportPacket DeserializeTestReport(byte[] data)
        {
            var r = CreateReader(data);
            // Reads in the same order as SerializeTestReport; a string that was null when sent
            // comes back empty.
            return new BannerlordTogether.Testing.TestReportPacket
            {
                TestId          = r.GetString(),
                Passed          = r.GetBool(),
                Phase           = r.GetString(),
                ExpectedValue   = r.GetString(),
                ObservedValue   = r.GetString(),
                FailReason      = r.GetString(),
            };
        }

        // ─── AI position batch (T0182) ───────────────────────────────────
        public static byte[] SerializeAiPositionBatch(AiPositionBatch batch)
        {
            // The payload is the sequence number and entry count, then for each entry a flag byte
            // followed only by the fields its flags announce.
            var w = CreateWriter(PacketType.AiPositionBatch);
            w.Put(batch.SequenceNumber);
            w.Put(batch.Parties.Length);
            foreach (var e in batch.Parties)
            {
                // Flag bits: 1 introduction, 2 party id present, 4 move target, 8 current
                // settlement, 16 behavior, 32 full detail, 64 essential targets.
                byte flags = 0;
                if (e.IsIntroductionEntry) flags |= 1;
                // Introduction entries always set bit 2, so an introduced party always ships its
                // PartyId; after deserializing, HasPartyId reads true for such entries even if it
                // was false when sent.
                if (e.HasPartyId || e.IsIntroductionEntry) flags |= 2;
                if (e.HasMoveTarget) flags |= 4;
                if (e.HasCurrentSettlement) flags |= 8;
                if (e.HasBehavior) flags |= 16;
                if (e.FullDetail) flags |= 32;

                // Target hints: a non-full-detail behavior entry that carries a target
                // ships the essential target fields so the client can recompute behavior.
                bool sendEssentialTargets = e.HasBehavior && !e.FullDetail
                    && (!string.IsNullOrEmpty(e.TargetPartyId)
                        || !string.IsNullOrEmpty(e.TargetSettlementId)
                        || e.TargetPartyIsPlayer);
                // Bit 64 can only be set when FullDetail is false, so at most one of the two
                // target blocks below is written for an entry.
                if (sendEssentialTargets) flags |= 64;

                // The flag byte goes first so the reader can decode it before any field it
                // governs.
                w.Put(flags);
                // Stable world-party handle.
                w.Put(e.PartyKey);
                // Stable native identity: sent before the introduction branch.
                w.Put(e.WorldPartySyncId);
                // The reader takes WorldPartyKind with GetByte, so this field has to serialize as
                // a single byte.
                w.Put(e.WorldPartyKind);
                // Tests the computed bit rather than HasPartyId so that introduction entries are
                // included.
                if ((flags & 2) != 0) w.Put(e.PartyId ?? "");
                // Introduction entries carry five identity strings; for other entries the reader
                // fills these with empty strings.
                if (e.IsIntroductionEntry)
                {
                    w.Put(e.LeaderHeroId ?? "");
                    w.Put(e.VillageStringId ?? "");
                    w.Put(e.CaravanOwnerHeroId ?? "");
                    w.Put(e.CaravanHomeSettlementId ?? "");
                    w.Put(e.MilitiaHomeSettlementId ?? "");
                }

                // Coordinates are scaled by 10 and truncated to a short, keeping one decimal. X =
                // 123.47 gives 1234, read back as 123.4, and -12.37 gives -123, read back as
                // -12.3. Values beyond about ±3276.7 do not fit a short.
                w.Put((short)(e.X * 10));
                w.Put((short)(e.Y * 10));

                // A move target adds two more scaled shorts; without bit 4 the reader reports 0,
                // 0.
                if (e.HasMoveTarget)
                {
                    w.Put((short)(e.MoveTargetX * 10));
                    w.Put((short)(e.MoveTargetY * 10));
                }
                if (e.HasCurrentSettlement) w.Put(e.CurrentSettlementId ?? "");
                if (e.HasBehavior)
                {
                    // The reader takes both behaviors with GetByte, so they have to serialize as
                    // single bytes.
                    w.Put(e.DefaultBehavior);
                    w.Put(e.ShortTermBehavior);
                }
                // The full-detail block sends four target ids and two player flags; the essential
                // block below sends only the long-term party id, settlement id and player flag.
                if (e.FullDetail)
                {
                    w.Put(e.TargetPartyId ?? "");
                    w.Put(e.ShortTermTargetPartyId ?? "");
                    w.Put(e.TargetSettlementId ?? "");
                    w.Put(e.ShortTermTargetSettlementId ?? "");
                    w.Put(e.TargetPartyIsPlayer);
                    w.Put(e.ShortTermTargetPartyIsPlayer);
                }
                else if (sendEssentialTargets)
                {
                    w.Put(e.TargetPartyId ?? "");
                    w.Put(e.TargetSettlementId ?? "");
                    w.Put(e.TargetPartyIsPlayer);
                }
            }
            // The whole written buffer is compressed, and DeserializeAiPositionBatch decompresses
            // it before creating its reader.
            return CompressPayload(w.CopyData());
        }

        public static AiPositionBatch DeserializeAiPositionBatch(byte[] data)
        {
            // DecompressPayload has to undo CompressPayload before any field can be read.
            var reader = CreateReader(DecompressPayload(data));
            var batch = new AiPositionBatch { SequenceNumber = reader.GetUInt() };
            int count = ReadCount(reader);
            batch.Parties = new AiPartyEntry[count];
            for (int i = 0; i < count; i++)
            {
                // Each flag bit is decoded once up front; every later conditional read tests these
                // booleans in the same order the writer used.
                byte flags = reader.GetByte();
                bool introduction = (flags & 1) != 0;
                bool hasPartyId = (flags & 2) != 0;
                bool hasMoveTarget = (flags & 4) != 0;
                bool hasSettlement = (flags & 8) != 0;
                bool hasBehavior = (flags & 16) != 0;
                bool fullDetail = (flags & 32) != 0;
                bool essentialTargets = (flags & 64) != 0;

                var partyKey = reader.GetUShort();
                // The key, sync id and kind are unconditional, matching the writer, which sends
                // them ahead of the optional party id and introduction block.
                var worldPartySyncId = reader.GetULong();
                var worldPartyKind = reader.GetByte();
                string partyId = hasPartyId ? reader.GetString() : "";
                string leaderHeroId = introduction ? reader.GetString() : "";
                string villageId = introduction ? reader.GetString() : "";
                string caravanOwnerId = introduction ? reader.GetString() : "";
                string caravanHomeId = introduction ? reader.GetString() : "";
                string militiaHomeId = introduction ? reader.GetString() : "";
                // Dividing by 10f restores the one-decimal coordinate, so a stored 1234 becomes
                // 123.4f.
                float x = reader.GetShort() / 10f;
                float y = reader.GetShort() / 10f;
                float moveX = hasMoveTarget ? reader.GetShort() / 10f : 0f;
                float moveY = hasMoveTarget ? reader.GetShort() / 10f : 0f;
                string currentSettlement = hasSettlement ? reader.GetString() : "";
                byte defaultBehavior = hasBehavior ? reader.GetByte() : (byte)0;
                byte shortTermBehavior = hasBehavior ? reader.GetByte() : (byte)0;
                // Target fields default to empty or false when neither bit 32 nor bit 64 is set,
                // so an empty id that was sent and a block that was never sent read the same.
                string targetPartyId = "";
                string shortTermTargetPartyId = "";
                string targetSettlementId = "";
                string shortTermTargetSettlementId = "";
                bool targetPartyIsPlayer = false;
                bool shortTermTargetPartyIsPlayer = false;
                // Full detail takes precedence over essential targets, mirroring the writer's
                // if/else.
                if (fullDetail)
                {
                    targetPartyId = reader.GetString();
                    shortTermTargetPartyId = reader.GetString();
                    targetSettlementId = reader.GetString();
                    shortTermTargetSettlementId = reader.GetString();
                    targetPartyIsPlayer = reader.GetBool();
                    shortTermTargetPartyIsPlayer = reader.GetBool();
                }
                else if (essentialTargets)
                {
                    targetPartyId = reader.GetString();
                    targetSettlementId = reader.GetString();
                    targetPartyIsPlayer = reader.GetBool();
                }

                // The presence flags are stored back on the entry so consumers can tell which
                // fields were transmitted rather than defaulted.
                batch.Parties[i] = new AiPartyEntry
                {
                    IsIntroductionEntry = introduction,
                    HasPartyId = hasPartyId,
                    PartyKey = partyKey,
                    WorldPartySyncId = worldPartySyncId,
                    WorldPartyKind = worldPartyKind,
                    PartyId = partyId,
                    LeaderHeroId = leaderHeroId,
                    VillageStringId = villageId,
                    CaravanOwnerHeroId = caravanOwnerId,
                    CaravanHomeSettlementId = caravanHomeId,
                    MilitiaHomeSettlementId = militiaHomeId,
                    X = x,
                    Y = y,
                    HasMoveTarget = hasMoveTarget,
                    MoveTargetX = moveX,
                    MoveTargetY = moveY,
                    HasCurrentSettlement = hasSettlement,
                    CurrentSettlementId = currentSettlement,
                    HasBehavior = hasBehavior,
                    DefaultBehavior = defaultBehavior,
                    ShortTermBehavior = shortTermBehavior,
                    TargetPartyId = targetPartyId,
                    ShortTermTargetPartyId = shortTermTargetPartyId,
                    TargetSettlementId = targetSettlementId,
                    ShortTermTargetSettlementId = shortTermTargetSettlementId,
                    TargetPartyIsPlayer = targetPartyIsPlayer,
                    ShortTermTargetPartyIsPlayer = shortTermTargetPartyIsPlayer,
                    FullDetail = fullDetail
                };
            }
            return batch;
        }

        /// <summary>
        /// Party map sync uses its own layout. Each entry has two flag bytes, an activity epoch, a
        /// correction sequence and behavior bytes that are always present, and separate bits for
        /// each target.
        /// </summary>
        public static byte[] SerializePartyMapSyncBatch(PartyMapSyncBatch batch)
        {
            var w = CreateWriter(PacketType.PartyMapSyncBatch);
            w.Put(batch.SequenceNumber);
            // A null Parties is written as a count of 0 and iterated as an empty array.
            w.Put(batch.Parties?.Length ?? 0);
            foreach (var e in batch.Parties ?? Array.Empty<PartyMapSyncEntry>())
            {
                byte flags = 0;
                byte statusFlags = 0;
                // hasIdentity uses the same condition as bit 2, so this writer always sets bits 2
                // and 128 together.
                bool hasIdentity = e.IsIntroductionEntry || e.HasPartyId;
                if (e.IsIntroductionEntry) flags |= 1;
                if (e.HasPartyId || e.IsIntroductionEntry) flags |= 2;
                if (e.HasMoveTarget) flags |= 4;
                if (e.HasCurrentSettlement) flags |= 8;
                if (e.HasTargetParty) flags |= 16;
                // TargetPartyIsPlayer travels only as bit 32 and adds no body bytes.
                if (e.TargetPartyIsPlayer) flags |= 32;
                if (e.HasTargetSettlement) flags |= 64;
                if (hasIdentity) flags |= 128;
                // All eight bits of flags are in use, so the release marker goes into a second
                // byte, statusFlags.
                if (e.IsReleaseEntry) statusFlags |= 1;

                w.Put(flags);
                w.Put(statusFlags);
                w.Put(e.PartyKey);
                if ((flags & 2) != 0) w.Put(e.PartyId ?? "");
                // The identity block carries the sync id, kind and five ids after PartyId; in the
                // AI position batch the sync id and kind are instead sent for every entry.
                if (hasIdentity)
                {
                    w.Put(e.WorldPartySyncId);
                    w.Put(e.WorldPartyKind);
                    w.Put(e.LeaderHeroId ?? "");
                    w.Put(e.CaravanOwnerHeroId ?? "");
                    w.Put(e.CaravanHomeSettlementId ?? "");
                    w.Put(e.VillageStringId ?? "");
                    w.Put(e.MilitiaHomeSettlementId ?? "");
                }
                // ActivityEpoch and CorrectionSequence are sent for every entry and read back as
                // uints.
                w.Put(e.ActivityEpoch);
                w.Put(e.CorrectionSequence);
                // Same tenths-in-a-short scaling as the AI position batch.
                w.Put((short)(e.X * 10));
                w.Put((short)(e.Y * 10));
                if (e.HasMoveTarget)
                {
                    w.Put((short)(e.MoveTargetX * 10));
                    w.Put((short)(e.MoveTargetY * 10));
                }
                if (e.HasCurrentSettlement) w.Put(e.CurrentSettlementId ?? "");
                // Behavior bytes are unconditional here, unlike the AI position batch, where bit
                // 16 gates them.
                w.Put(e.DefaultBehavior);
                w.Put(e.ShortTermBehavior);
                // Party and settlement targets have their own bits, 16 and 64, so an entry can
                // carry a settlement target without a party target.
                if (e.HasTargetParty) w.Put(e.TargetPartyId ?? "");
                if (e.HasTargetSettlement) w.Put(e.TargetSettlementId ?? "");
            }
            return CompressPayload(w.CopyData());
        }

        public static PartyMapSyncBatch DeserializePartyMapSyncBatch(byte[] data)
        {
            // Decompression has to happen before the reader is created, mirroring
            // SerializePartyMapSyncBatch.
            var reader = CreateReader(DecompressPayload(data));
            var batch = new PartyMapSyncBatch { SequenceNumber = reader.GetUInt() };
            var count = ReadCount(reader);
            batch.Parties = new PartyMapSyncEntry[count];
            for (var i = 0; i < count; i++)
            {
                var flags = reader.GetByte();
                // statusFlags is read right after flags, and its bit 1 is the release marker.
                var statusFlags = reader.GetByte();
                var introduction = (flags & 1) != 0;
                var release = (statusFlags & 1) != 0;
                var hasPartyId = (flags & 2) != 0;
                var hasMoveTarget = (flags & 4) != 0;
                var hasSettlement = (flags & 8) != 0;
                var hasTargetParty = (flags & 16) != 0;
                var targetPartyIsPlayer = (flags & 32) != 0;
                var hasTargetSettlement = (flags & 64) != 0;
                var hasIdentity = (flags & 128) != 0;

                var partyKey = reader.GetUShort();
                var partyId = hasPartyId ? reader.GetString() : "";
                // Without bit 128 the sync id and kind read as 0 and the identity strings as
                // empty.
                ulong worldPartySyncId = hasIdentity ? reader.GetULong() : 0;
                var worldPartyKind = hasIdentity ? reader.GetByte() : (byte)0;
                var leaderHeroId = hasIdentity ? reader.GetString() : "";
                var caravanOwnerHeroId = hasIdentity ? reader.GetString() : "";
                var caravanHomeSettlementId = hasIdentity ? reader.GetString() : "";
                var villageStringId = hasIdentity ? reader.GetString() : "";
                var militiaHomeSettlementId = hasIdentity ? reader.GetString() : "";
                // These two uints are read for every entry, matching the writer.
                var activityEpoch = reader.GetUInt();
                var correctionSequence = reader.GetUInt();
                var x = reader.GetShort() / 10f;
                var y = reader.GetShort() / 10f;
                var moveX = hasMoveTarget ? reader.GetShort() / 10f : 0f;
                var moveY = hasMoveTarget ? reader.GetShort() / 10f : 0f;
                var currentSettlement = hasSettlement ? reader.GetString() : "";
                // Both behavior bytes are always present in this packet.
                var defaultBehavior = reader.GetByte();
                var shortTermBehavior = reader.GetByte();
                var targetPartyId = hasTargetParty ? reader.GetString() : "";
                var targetSettlementId = hasTargetSettlement ? reader.GetString() : "";

                batch.Parties[i] = new PartyMapSyncEntry
                {
                    IsIntroductionEntry = introduction,
                    IsReleaseEntry = release,
                    HasPartyId = hasPartyId,
                    PartyKey = partyKey,
                    PartyId = partyId,
                    WorldPartySyncId = worldPartySyncId,
                    WorldPartyKind = worldPartyKind,
                    LeaderHeroId = leaderHeroId,
                    CaravanOwnerHeroId = caravanOwnerHeroId,
                    CaravanHomeSettlementId = caravanHomeSettlementId,
                    VillageStringId = villageStringId,
                    MilitiaHomeSettlementId = militiaHomeSettlementId,
                    ActivityEpoch = activityEpoch,
                    CorrectionSequence = correctionSequence,
                    X = x,
                    Y = y,
                    HasMoveTarget = hasMoveTarget,
                    MoveTargetX = moveX,
                    MoveTargetY = moveY,
                    HasCurrentSettlement = hasSettlement,
                    CurrentSettlementId = currentSettlement,
                    DefaultBehavior = defaultBehavior,
                    ShortTermBehavior = shortTermBehavior,
                    HasTargetParty = hasTargetParty,
                    TargetPartyId = targetPartyId,
                    TargetPartyIsPlayer = targetPartyIsPlayer,
                    HasTargetSettlement = hasTargetSettlement,
                    TargetSettlementId = targetSettlementId
                };
            }
            return batch;
        }

        /// <summary>
        /// Evidence batches are written uncompressed: the sequence number, the entry count, then
        /// fixed-order entries.
        /// </summary>
        public static byte[] SerializeHostAiEventEvidence(HostAiEventEvidenceBatch batch)
        {
            var w = CreateWriter(PacketType.HostAiEventEvidence);
            w.Put(batch.SequenceNumber);
            // A null Entries array is written as an empty batch.
            var count = batch.Entries?.Length ?? 0;
            w.Put(count);
            for (var i = 0; i < count; i++)
            {
                var e = batch.Entries[i];
                w.Put(e.PartyId ?? "");
                w.Put(e.LeaderHeroId ?? "");
                // The reader takes EventType and Side as bytes and BattleId as a uint, so these
                // fields must serialize at those widths.
                w.Put(e.EventType);
                w.Put(e.Side);
                w.Put(e.SettlementId ?? "");
                w.Put(e.BattleId);
                w.Put((short)(e.X * 10));
                w.Put((short)(e.Y * 10));
                // Distances use EncodeDistance's unsigned tenths with a sentinel, not the signed
                // short used for coordinates.
                w.Put(EncodeDistance(e.DistanceToHostPlayer));
                w.Put(EncodeDistance(e.DistanceToClientPlayer));
            }
            return w.CopyData();
        }

        /// <summary>
        /// Maps a distance to tenths in a ushort and reserves 65535 for "no distance". Negative,
        /// NaN or infinite input gives 65535. Otherwise 12.34 becomes 123, and 7000 becomes 70000,
        /// which is clamped to 65534, so a real distance never collides with the sentinel.
        /// </summary>
        private static ushort EncodeDistance(float value)
        {
            if (value < 0 || float.IsNaN(value) || float.IsInfinity(value)) return 65535;
            return (ushort)Math.Min(65534, Math.Max(0, (int)(value * 10f)));
        }

        /// <summary>
        /// Inverse of EncodeDistance: 65535 returns -1, and anything else is divided by 10, so 123
        /// gives 12.3 and 65534 gives 6553.4.
        /// </summary>
        private static float DecodeDistance(ushort value)
        {
            return value == 65535 ? -1f : value / 10f;
        }

        public static HostAiEventEvidenceBatch DeserializeHostAiEventEvidence(byte[] data)
        {
            var reader = CreateReader(data);
            var batch = new HostAiEventEvidenceBatch { SequenceNumber = reader.GetUInt() };
            var count = ReadCount(reader);
            batch.Entries = new HostAiEventEvidenceEntry[count];
            for (var i = 0; i < count; i++)
            {
                // Initializer order is the read order and mirrors the writer field by field.
                batch.Entries[i] = new HostAiEventEvidenceEntry
                {
                    PartyId = reader.GetString(),
                    LeaderHeroId = reader.GetString(),
                    EventType = reader.GetByte(),
                    Side = reader.GetByte(),
                    SettlementId = reader.GetString(),
                    BattleId = reader.GetUInt(),
                    X = reader.GetShort() / 10f,
                    Y = reader.GetShort() / 10f,
                    DistanceToHostPlayer = DecodeDistance(reader.GetUShort()),
                    DistanceToClientPlayer = DecodeDistance(reader.GetUShort())
                };
            }
            return batch;
        }

        // ─── AI party composition batch (T0183) ──────────────────────────
        public static byte[] SerializeAiCompositionBatch(AiPartyCompositionBatch batch)
        {
            // Layout: the sequence number, the party list, then the sweep tail.
            var w = CreateWriter(PacketType.AiCompositionBatch);
            w.Put(batch.SequenceNumber);
            // WriteTroopEntries writes its own party count, so the tail starts right after the
            // last troop of the last party.
            WriteTroopEntries(w, batch.Parties);
            // Full-sweep tail. Receivers that stop after the party entries ignore this suffix.
            w.Put(batch.SweepSequenceNumber);
            w.Put(batch.IsFullSweep);
            w.Put(batch.IsFullSweepComplete);
            // Compressed as a whole, and DeserializeAiCompositionBatch decompresses once before
            // either layout attempt.
            return CompressPayload(w.CopyData());
        }

        /// <summary>
        /// Accepts two layouts. The first is the tail layout written by
        /// SerializeAiCompositionBatch, with or without its six-byte tail; the second is the one
        /// parsed by DeserializeCompositionV0394, where the sweep fields come before the party
        /// count. The tail layout is tried first. Only exceptions that IsDecodeFailure accepts lead
        /// to the second attempt, and any other exception propagates.
        /// </summary>
        public static AiPartyCompositionBatch DeserializeAiCompositionBatch(byte[] data)
        {
            // Decompression is outside the guarded parsers so a layout retry cannot hide
            // a broken compression framing.
            byte[] payload = DecompressPayload(data);

            // Holds the first failure so the final error can report both attempts.
            Exception earlierLayoutFailure = null;
            try
            {
                return DeserializeCompositionTail(payload);
            }
            catch (Exception ex) when (IsDecodeFailure(ex))
            {
                earlierLayoutFailure = ex;
            }

            try
            {
                return DeserializeCompositionV0394(payload);
            }
            catch (Exception ex) when (IsDecodeFailure(ex))
            {
                // When both layouts fail, the thrown InvalidDataException carries both messages
                // and keeps the second failure as its inner exception.
                throw new InvalidDataException(
                    "Unable to deserialize AiCompositionBatch in tail or v0.3.9.4 header layout: tail="
                    + earlierLayoutFailure.Message + "; header=" + ex.Message,
                    ex);
            }
        }

        /// <summary>
        /// Reads the sequence number and party list, then expects either nothing or exactly six
        /// bytes (a uint and two bools). Any other remainder throws, which lets the caller fall
        /// back to the other layout instead of accepting a misaligned parse.
        /// </summary>
        private static AiPartyCompositionBatch DeserializeCompositionTail(byte[] payload)
        {
            var reader = CreateReader(payload);
            var batch = new AiPartyCompositionBatch { SequenceNumber = reader.GetUInt() };
            // ValidateCount caps parties at 10000 rather than comparing the count with the
            // remaining bytes.
            int partyCount = ValidateCount(reader.GetInt(), "party");
            batch.Parties = ReadTroopEntries(reader, partyCount);
            // A payload that ends right after the parties is accepted, with the sweep fields left
            // at their defaults.
            if (reader.EndOfData) return batch;
            // Fewer than six remaining bytes cannot hold the uint and two bools; for example, 3
            // stray bytes throw here rather than failing partway through a read.
            if (reader.AvailableBytes < 6)
                throw new InvalidDataException(string.Format(
                    "AiCompositionBatch tail metadata is truncated bytes={0}",
                    reader.AvailableBytes));
            batch.SweepSequenceNumber = reader.GetUInt();
            batch.IsFullSweep = reader.GetBool();
            batch.IsFullSweepComplete = reader.GetBool();
            // Anything beyond the six tail bytes means the payload is not in this layout.
            if (!reader.EndOfData)
                throw new InvalidDataException(string.Format(
                    "AiCompositionBatch has unexpected trailing bytes={0}",
                    reader.AvailableBytes));
            return batch;
        }

        /// <summary>
        /// This layout puts the sweep sequence and both sweep flags right after the sequence
        /// number, followed by the party list, and nothing may follow the list.
        /// </summary>
        private static AiPartyCompositionBatch DeserializeCompositionV0394(byte[] payload)
        {
            var reader = CreateReader(payload);
            // Initializer assignments run top to bottom, giving the read order uint, uint, bool,
            // bool.
            var batch = new AiPartyCompositionBatch
            {
                SequenceNumber = reader.GetUInt(),
                SweepSequenceNumber = reader.GetUInt(),
                IsFullSweep = reader.GetBool(),
                IsFullSweepComplete = reader.GetBool()
            };
            int partyCount = ValidateCount(reader.GetInt(), "party");
            batch.Parties = ReadTroopEntries(reader, partyCount);
            // Trailing bytes reject this layout too, so a payload only decodes when one reading
            // consumes it exactly.
            if (!reader.EndOfData)
                throw new InvalidDataException(string.Format(
                    "AiCompositionBatch v0.3.9.4 header layout has trailing bytes={0}",
                    reader.AvailableBytes));
            return batch;
        }

        /// <summary>
        /// Per party: sync id, kind, six id strings, then a count-prefixed list of type id, count
        /// and wounded triples. The troop count is taken from TroopTypeIds, and TroopCounts and
        /// TroopWounded are indexed in step with it.
        /// </summary>
        private static void WriteTroopEntries(LiteNetLib.Utils.NetDataWriter w, AiPartyTroopEntry[] parties)
        {
            int partyCount = parties?.Length ?? 0;
            w.Put(partyCount);
            for (int i = 0; i < partyCount; i++)
            {
                var entry = parties[i];
                w.Put(entry.WorldPartySyncId);
                w.Put(entry.WorldPartyKind);
                w.Put(entry.PartyId ?? "");
                w.Put(entry.LeaderHeroId ?? "");
                w.Put(entry.CaravanOwnerHeroId ?? "");
                w.Put(entry.CaravanHomeSettlementId ?? "");
                w.Put(entry.VillageStringId ?? "");
                w.Put(entry.MilitiaHomeSettlementId ?? "");

                int troopCount = entry.TroopTypeIds?.Length ?? 0;
                w.Put(troopCount);
                for (int j = 0; j < troopCount; j++)
                {
                    w.Put(entry.TroopTypeIds[j] ?? "");
                    w.Put(entry.TroopCounts[j]);
                    w.Put(entry.TroopWounded[j]);
                }
            }
        }

        /// <summary>
        /// Mirror of WriteTroopEntries: the caller has already validated partyCount, and each troop
        /// count is checked against the 2048 limit before its arrays are allocated.
        /// </summary>
        private static AiPartyTroopEntry[] ReadTroopEntries(
            LiteNetLib.Utils.NetDataReader r,
            int partyCount)
        {
            var parties = new AiPartyTroopEntry[partyCount];
            for (var i = 0; i < partyCount; i++)
            {
                var entry = new AiPartyTroopEntry
                {
                    WorldPartySyncId = r.GetULong(),
                    WorldPartyKind = r.GetByte(),
                    PartyId = r.GetString(),
                    LeaderHeroId = r.GetString(),
                    CaravanOwnerHeroId = r.GetString(),
                    CaravanHomeSettlementId = r.GetString(),
                    VillageStringId = r.GetString(),
                    MilitiaHomeSettlementId = r.GetString()
                };
                int troopCount = ValidateCount(r.GetInt(), "troop");
                entry.TroopTypeIds = new string[troopCount];
                entry.TroopCounts = new int[troopCount];
                entry.TroopWounded = new int[troopCount];
                for (int j = 0; j < troopCount; j++)
                {
                    entry.TroopTypeIds[j] = r.GetString();
                    entry.TroopCounts[j] = r.GetInt();
                    entry.TroopWounded[j] = r.GetInt();
                }
                parties[i] = entry;
            }
            return parties;
        }

        /// <summary>
        /// Range check for composition counts: 0 to 10000 when fieldName is exactly "party"
        /// (ordinal, case-sensitive), 0 to 2048 for any other name. For example, a troop count of
        /// 3000 throws InvalidDataException.
        /// </summary>
        private static int ValidateCount(int count, string fieldName)
        {
            int maximum = string.Equals(fieldName, "party", StringComparison.Ordinal)
                ? 10000
                : 2048;
            if (count < 0 || count > maximum)
                throw new InvalidDataException(string.Format(
                    "AiCompositionBatch {0} count out of range count={1} max={2}",
                    fieldName,
                    count,
                    maximum));
            return count;
        }

        /// <summary>
        /// Decides which exceptions mean "the payload did not fit this layout" and so justify
        /// trying the other composition layout. ArgumentException also covers its subclasses, such
        /// as ArgumentOutOfRangeException, and types outside this list escape the retry.
        /// </summary>
        private static bool IsDecodeFailure(Exception ex)
        {
            return ex is ArgumentException
                || ex is DecoderFallbackException
                || ex is EncoderFallbackException
                || ex is EndOfStreamException
                || ex is IndexOutOfRangeException
                || ex is InvalidOperationException
                || ex is InvalidDataException
                || ex is IOException;
        }

        // ─── Settlement ownership change (T0179) ─────────────────────────
        public static byte[] SerializeSettlementOwnerChanged(SettlementOwnerChangedPacket p)
        {
            // Fixed layout of three ids, an int detail and a bool, with nulls sent as empty
            // strings.
            var w = CreateWriter(PacketType.SettlementOwnerChanged);
            w.Put(p.SettlementStringId ?? "");
            w.Put(p.NewOwnerClanStringId ?? "");
            w.Put(p.CapturerHeroStringId ?? "");
            w.Put(p.Detail);
            w.Put(p.MapsToLocalPlayerClan);
            return w.CopyData();
        }

        public static SettlementOwnerChangedPacket DeserializeSettlementOwnerChanged(byte[] data)
        {
            var r = CreateReader(data);
            // Reads in the writer's order: three strings, an int, then the bool.
            return new SettlementOwnerChangedPacket
            {
                SettlementStringId = r.GetString(),
                NewOwnerClanStringId = r.GetString(),
                CapturerHeroStringId = r.GetString(),
                Detail = r.GetInt(),
                MapsToLocalPlayerClan = r.GetBool()
            };
        }

        // ─── Cohesive-army snapshot (T0187) ──────────────────────────────
        public static byte[] SerializeArmySnapshot(ArmySnapshot snap)
        {
            // Per army: leader id, type, kingdom and two id lists, then leader, member and merged
            // refs, then proxy flags. The ref lists and bool arrays carry their own counts and are
            // not tied to the id list lengths.
            var w = CreateWriter(PacketType.ArmyBatch);
            w.Put(snap.SequenceNumber);
            // IsPartial sits right after the sequence number and is read back from that position.
            w.Put(snap.IsPartial);
            int n = snap.Armies?.Length ?? 0;
            w.Put(n);
            for (int i = 0; i < n; i++)
            {
                var a = snap.Armies[i];
                w.Put(a.LeaderPartyId ?? "");
                // The reader takes ArmyType with GetByte, so it has to serialize as one byte.
                w.Put(a.ArmyType);
                w.Put(a.KingdomId ?? "");
                int m = a.MemberPartyIds?.Length ?? 0;
                w.Put(m);
                for (int j = 0; j < m; j++) { w.Put(a.MemberPartyIds[j] ?? ""); }
                int mg = a.MergedPartyIds?.Length ?? 0;
                w.Put(mg);
                for (int j = 0; j < mg; j++) { w.Put(a.MergedPartyIds[j] ?? ""); }

                // The leader ref has no count prefix because exactly one is always written.
                WriteArmyPartyRef(w, a.LeaderPartyRef);
                int mRefs = a.MemberPartyRefs?.Length ?? 0;
                w.Put(mRefs);
                for (int j = 0; j < mRefs; j++) WriteArmyPartyRef(w, a.MemberPartyRefs[j]);
                int gRefs = a.MergedPartyRefs?.Length ?? 0;
                w.Put(gRefs);
                for (int j = 0; j < gRefs; j++) WriteArmyPartyRef(w, a.MergedPartyRefs[j]);

                // The leader proxy flag is a single bool, while the member and merged flags are
                // count-prefixed arrays.
                w.Put(a.LeaderIsRemotePlayerProxy);
                WriteBoolArray(w, a.MemberIsRemotePlayerProxy);
                WriteBoolArray(w, a.MergedIsRemotePlayerProxy);
            }
            return w.CopyData();
        }

        public static ArmySnapshot DeserializeArmySnapshot(byte[] data)
        {
            var r = CreateReader(data);
            // The initializer reads the sequence number before IsPartial, matching the writer.
            var snap = new ArmySnapshot { SequenceNumber = r.GetUInt(), IsPartial = r.GetBool() };
            int n = ReadCount(r);
            snap.Armies = new ArmyEntry[n];
            for (int i = 0; i < n; i++)
            {
                var a = new ArmyEntry
                {
                    LeaderPartyId = r.GetString(),
                    ArmyType = r.GetByte(),
                    KingdomId = r.GetString()
                };
                // Each list count is checked by ReadCount before its array is allocated.
                int m = ReadCount(r);
                a.MemberPartyIds = new string[m];
                for (int j = 0; j < m; j++) { a.MemberPartyIds[j] = r.GetString(); }
                int mg = ReadCount(r);
                a.MergedPartyIds = new string[mg];
                for (int j = 0; j < mg; j++) { a.MergedPartyIds[j] = r.GetString(); }

                a.LeaderPartyRef = ReadArmyPartyRef(r);
                int mRefs = ReadCount(r);
                a.MemberPartyRefs = new ArmyPartyRef[mRefs];
                for (int j = 0; j < mRefs; j++) a.MemberPartyRefs[j] = ReadArmyPartyRef(r);
                int gRefs = ReadCount(r);
                a.MergedPartyRefs = new ArmyPartyRef[gRefs];
                for (int j = 0; j < gRefs; j++) a.MergedPartyRefs[j] = ReadArmyPartyRef(r);

                a.LeaderIsRemotePlayerProxy = r.GetBool();
                // ReadBoolArray always returns an array, so a null array that was sent comes back
                // empty.
                a.MemberIsRemotePlayerProxy = ReadBoolArray(r);
                a.MergedIsRemotePlayerProxy = ReadBoolArray(r);
                snap.Armies[i] = a;
            }
            return snap;
        }

        /// <summary>
        /// Field order must match ReadArmyPartyRef: sync id, kind, six strings, then IsPlayerParty
        /// last.
        /// </summary>
        private static void WriteArmyPartyRef(LiteNetLib.Utils.NetDataWriter w, ArmyPartyRef r)
        {
            w.Put(r.WorldPartySyncId);
            w.Put(r.WorldPartyKind);
            w.Put(r.PartyId ?? "");
            w.Put(r.LeaderHeroId ?? "");
            w.Put(r.CaravanOwnerHeroId ?? "");
            w.Put(r.CaravanHomeSettlementId ?? "");
            w.Put(r.VillageStringId ?? "");
            w.Put(r.MilitiaHomeSettlementId ?? "");
            w.Put(r.IsPlayerParty);
        }

        private static ArmyPartyRef ReadArmyPartyRef(LiteNetLib.Utils.NetDataReader r)
        {
            return new ArmyPartyRef
            {
                WorldPartySyncId = r.GetULong(),
                WorldPartyKind = r.GetByte(),
                PartyId = r.GetString(),
                LeaderHeroId = r.GetString(),
                CaravanOwnerHeroId = r.GetString(),
                CaravanHomeSettlementId = r.GetString(),
                VillageStringId = r.GetString(),
                MilitiaHomeSettlementId = r.GetString(),
                IsPlayerParty = r.GetBool()
            };
        }

        /// <summary>
        /// Count-prefixed bools; a null array writes count 0.
        /// </summary>
        private static void WriteBoolArray(LiteNetLib.Utils.NetDataWriter w, bool[] values)
        {
            var count = values?.Length ?? 0;
            w.Put(count);
            for (var i = 0; i < count; i++) w.Put(values[i]);
        }

        private static bool[] ReadBoolArray(LiteNetLib.Utils.NetDataReader r)
        {
            // The count is bounded by ReadCount, so a corrupt count cannot force an allocation
            // larger than the remaining payload.
            var count = ReadCount(r);
            var values = new bool[count];
            for (var i = 0; i < count; i++) values[i] = r.GetBool();
            return values;
        }

        // Every element occupies at least one byte, so a count larger than the
        // remaining payload cannot describe real data.
        private static int ReadCount(LiteNetLib.Utils.NetDataReader r)
        {
            // With 3 bytes left, a count of 5 throws. The check is only a cheap upper bound: it
            // does not prove the elements are complete, since ints and strings take more than one
            // byte each.
            int count = r.GetInt();
            if (count < 0 || count > r.AvailableBytes)
                throw new InvalidDataException(string.Format(
                    "Element count out of range count={0} available={1}",
                    count,
                    r.AvailableBytes));
            return count;
        }

        // ─── Client → host exact-party army intent ────────────────────────
        public static byte[] SerializePlayerArmyIntent(PlayerArmyIntentPacket p)
        {
            // Only the writer side is here; the two refs are encoded by PutBattlePartyRef, which
            // the reader has to undo in the same order.
            var w = CreateWriter(PacketType.PlayerArmyIntent);
            // The wire order is intent id, three kind bytes, merge, context, then leader and
            // member refs, each a full battle party ref as DeserializePlayerArmyIntent reads it.
            w.Put(p.IntentId);
            // The three kind enums are narrowed to bytes, so only values 0 to 255 are represented
            // on the wire.
            w.Put((byte)p.ActionKind);
            w.Put((byte)p.LeaderKind);
            w.Put((byte)p.MemberKind);
            w.Put(p.Merge);
            w.Put(p.Context ?? "");
            PutBattlePartyRef(w, p.LeaderPartyRef);
            PutBattlePartyRef(w, p.MemberPartyRef);
            return w.CopyData();
        }
    }
}
