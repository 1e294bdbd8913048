/*
 * Converts clan-transition, marriage, world party, lord party and battle packets into byte arrays
 * and back with LiteNetLib writers and readers. Each Serialize method starts from CreateWriter
 * with its packet type, writes fields in a fixed order and returns CopyData. The matching
 * Deserialize method must read the same fields, with the same types, in the same order, or every
 * later field is misread. Null strings are sent as empty strings and null arrays as a zero count,
 * so receivers get empty values rather than null. Lists are written as an int count followed by
 * their items and read back through GetCount, which rejects counts that cannot fit the unread
 * bytes.
 */
using System.IO;
using BannerlordTogether.Packets;
using LiteNetLib.Utils;

namespace BannerlordTogether.Network
{
    public static partial class PacketSerializer
    {
        /// <summary>
        /// Reads a shared clan leave result in three stages: the header and clan snapshot in the
        /// object initializer, then the blocking reasons and result lines, then the spouse
        /// migration block. The sequence of reads here is the wire layout for this packet type.
        /// </summary>
        public static SharedClanLeaveApplyResultPacket DeserializeSharedClanLeaveApplyResult(byte[] data)
        {
            var reader = CreateReader(data);
            // Object initializer assignments run top to bottom and left to right, so their textual
            // order is the read order. Swapping two of them changes which bytes land in which
            // property.
            var p = new SharedClanLeaveApplyResultPacket
            {
                RequestId = reader.GetUInt(), Outcome = reader.GetByte(),
                AuthoritySlot = reader.GetByte(), LeavingSlot = reader.GetByte(),
                NativeRestoreProbeRequested = reader.GetBool(),
                DormantState = reader.GetByte(), DormantOwnerSlot = reader.GetByte(),
                ClanId = reader.GetString(), LogicalClanId = reader.GetString(),
                ClanName = reader.GetString(), ClanInformalName = reader.GetString(),
                ClanBannerCode = reader.GetString(), ClanOriginalBannerCode = reader.GetString(),
                ClanTier = reader.GetInt(), ClanRenown = reader.GetFloat(),
                ClanInfluence = reader.GetFloat(), CultureId = reader.GetString(),
                ClanColor = reader.GetUInt(), ClanColor2 = reader.GetUInt(),
                CurrentStrength = reader.GetFloat()
            };
            // BlockingReasonCount is not read from the wire. It is taken from the decoded array,
            // so a zero count gives an empty array and a count of 0, never null.
            p.BlockingReasons = GetStringArray(reader);
            p.BlockingReasonCount = p.BlockingReasons.Length;
            // ResultLines follows the reasons directly and uses the same count-then-strings layout
            // through GetStringArray.
            p.ResultLines = GetStringArray(reader);
            // The spouse migration fields come after both string lists, so they are only read
            // correctly once both lists have been fully consumed.
            p.SpouseMigrationOutcome = reader.GetByte();
            p.SpouseMigrationOwnerSlot = reader.GetByte();
            p.SpouseMigrationSpouseHeroId = reader.GetString();
            p.SpouseMigrationTargetClanId = reader.GetString();
            return p;
        }

        // ── Shared clan join apply preflight request (174) ────────────────────────
        public static byte[] SerializeSharedClanJoinApplyRequest(SharedClanJoinApplyRequestPacket p)
        {
            // The join request is seven scalar header fields followed by the asset list.
            // DeserializeSharedClanJoinApplyRequest reads them back in this same order.
            var w = CreateWriter(PacketType.SharedClanJoinApplyRequest);
            w.Put(p.RequestId);
            w.Put(p.InitiatorSlot);
            w.Put(p.JoiningSlot);
            w.Put(p.TargetSlot);
            w.Put(p.ScaryConfirmationAccepted);
            w.Put(p.NativeApplyProbeRequested);
            w.Put(p.FiefPolicy);
            // A null Assets array is sent as count 0, and the reader then builds an empty array
            // rather than null. Example: Assets = null writes 0, and the receiver gets Assets of
            // length 0 with AssetCount 0.
            int n = p.Assets?.Length ?? 0;
            w.Put(n);
            for (int i = 0; i < n; i++)
            {
                var a = p.Assets[i];
                // Each asset is four values in fixed order: the id string (null becomes empty),
                // then Kind, OwnerSlot and Authority. The reader constructs each entry in the same
                // order.
                w.Put(a.AssetId ?? "");
                w.Put(a.Kind);
                w.Put(a.OwnerSlot);
                w.Put(a.Authority);
            }
            return w.CopyData();
        }

        public static SharedClanJoinApplyRequestPacket DeserializeSharedClanJoinApplyRequest(byte[] data)
        {
            var r = CreateReader(data);
            var p = new SharedClanJoinApplyRequestPacket
            {
                RequestId = r.GetUInt(), InitiatorSlot = r.GetByte(), JoiningSlot = r.GetByte(),
                TargetSlot = r.GetByte(), ScaryConfirmationAccepted = r.GetBool(),
                NativeApplyProbeRequested = r.GetBool(), FiefPolicy = r.GetByte()
            };
            // The count is validated before the array is allocated. A negative count, or one
            // larger than the unread bytes, throws InvalidDataException instead of allocating.
            int n = GetCount(r);
            // AssetCount mirrors the decoded list length. No separate count field is on the wire.
            p.AssetCount = n;
            p.Assets = new SharedClanTransitionAssetPacket[n];
            for (int i = 0; i < n; i++)
            {
                // The initializer reads AssetId, Kind, OwnerSlot and Authority left to right,
                // which matches the write order in SerializeSharedClanJoinApplyRequest.
                p.Assets[i] = new SharedClanTransitionAssetPacket { AssetId = r.GetString(), Kind = r.GetByte(), OwnerSlot = r.GetByte(), Authority = r.GetByte() };
            }
            return p;
        }

        // ── Shared clan join apply preflight result (175) ────────────────────────
        public static byte[] SerializeSharedClanJoinApplyResult(SharedClanJoinApplyResultPacket p)
        {
            // The fields from DormantState through CurrentStrength follow the same order and types
            // as the clan block that DeserializeSharedClanLeaveApplyResult reads. Only the slots
            // and probe flag ahead of that block differ.
            var w = CreateWriter(PacketType.SharedClanJoinApplyResult);
            w.Put(p.RequestId);
            w.Put(p.Outcome);
            w.Put(p.AuthoritySlot);
            w.Put(p.JoiningSlot);
            w.Put(p.TargetSlot);
            w.Put(p.NativeApplyProbeRequested);
            w.Put(p.DormantState);
            w.Put(p.DormantOwnerSlot);
            w.Put(p.ClanId ?? "");
            w.Put(p.LogicalClanId ?? "");
            w.Put(p.ClanName ?? "");
            w.Put(p.ClanInformalName ?? "");
            w.Put(p.ClanBannerCode ?? "");
            w.Put(p.ClanOriginalBannerCode ?? "");
            // ClanTier is written as an int, while renown, influence and strength are written as
            // floats. The reader uses GetInt and GetFloat at these positions, so changing a
            // property's type changes the wire size and shifts every later field.
            w.Put(p.ClanTier);
            w.Put(p.ClanRenown);
            w.Put(p.ClanInfluence);
            w.Put(p.CultureId ?? "");
            w.Put(p.ClanColor);
            w.Put(p.ClanColor2);
            w.Put(p.CurrentStrength);
            // PutStringArray writes a count and then each string. The reader decodes it with
            // GetStringArray at the same point, directly before the cleanup candidate count.
            PutStringArray(w, p.BlockingReasons);
            // Cleanup candidates are written inline rather than through a helper. Each entry is
            // the asset id string, the Kind value and the reason code string, and a null array
            // becomes count 0.
            int n = p.CleanupCandidates?.Length ?? 0;
            w.Put(n);
            for (int i = 0; i < n; i++)
            {
                var c = p.CleanupCandidates[i];
                w.Put(c.AssetId ?? "");
                w.Put(c.Kind);
                w.Put(c.ReasonCode ?? "");
            }
            // The spouse migration block trails the candidate list, so the reader can only reach
            // it after decoding every candidate.
            w.Put(p.SpouseMigrationOutcome);
            w.Put(p.SpouseMigrationOwnerSlot);
            w.Put(p.SpouseMigrationSpouseHeroId ?? "");
            w.Put(p.SpouseMigrationTargetClanId ?? "");
            return w.CopyData();
        }

        public static SharedClanJoinApplyResultPacket DeserializeSharedClanJoinApplyResult(byte[] data)
        {
            var r = CreateReader(data);
            var p = new SharedClanJoinApplyResultPacket
            {
                RequestId = r.GetUInt(), Outcome = r.GetByte(), AuthoritySlot = r.GetByte(),
                JoiningSlot = r.GetByte(), TargetSlot = r.GetByte(),
                NativeApplyProbeRequested = r.GetBool(),
                DormantState = r.GetByte(), DormantOwnerSlot = r.GetByte(),
                ClanId = r.GetString(), LogicalClanId = r.GetString(),
                ClanName = r.GetString(), ClanInformalName = r.GetString(),
                ClanBannerCode = r.GetString(), ClanOriginalBannerCode = r.GetString(),
                ClanTier = r.GetInt(), ClanRenown = r.GetFloat(),
                ClanInfluence = r.GetFloat(), CultureId = r.GetString(),
                ClanColor = r.GetUInt(), ClanColor2 = r.GetUInt(),
                CurrentStrength = r.GetFloat()
            };
            // The reason list is decoded first, and its length supplies BlockingReasonCount,
            // because no count property is written for it.
            p.BlockingReasons = GetStringArray(r);
            p.BlockingReasonCount = p.BlockingReasons.Length;
            // The candidate count goes through GetCount, so an impossible count throws before the
            // array is sized.
            int n = GetCount(r);
            p.CleanupCandidateCount = n;
            p.CleanupCandidates = new SharedClanPreflightCleanupCandidatePacket[n];
            for (int i = 0; i < n; i++)
            {
                // Each candidate is read as id string, Kind byte and reason string, in the same
                // order SerializeSharedClanJoinApplyResult writes them.
                p.CleanupCandidates[i] = new SharedClanPreflightCleanupCandidatePacket
                {
                    AssetId = r.GetString(), Kind = r.GetByte(), ReasonCode = r.GetString()
                };
            }
            p.SpouseMigrationOutcome = r.GetByte();
            p.SpouseMigrationOwnerSlot = r.GetByte();
            p.SpouseMigrationSpouseHeroId = r.GetString();
            p.SpouseMigrationTargetClanId = r.GetString();
            return p;
        }

        // ── Marriage actions (176–177) ────────────────────────────────────────────
        public static byte[] SerializeMarriageActionRequest(MarriageActionRequestPacket p)
        {
            // The marriage request has no lists, so its wire form is just these seven values in
            // order. Null hero ids and context are sent as empty strings.
            var w = CreateWriter(PacketType.MarriageActionRequest);
            w.Put(p.RequestId);
            w.Put(p.Action);
            w.Put(p.InitiatorSlot);
            w.Put(p.ProposerHeroId ?? "");
            w.Put(p.ProposedSpouseHeroId ?? "");
            w.Put(p.Context ?? "");
            w.Put(p.NativeApplyRequested);
            return w.CopyData();
        }

        /// <summary>
        /// Returns the packet straight from the initializer, whose left-to-right evaluation matches
        /// the write order above.
        /// </summary>
        public static MarriageActionRequestPacket DeserializeMarriageActionRequest(byte[] data)
        {
            var r = CreateReader(data);
            return new MarriageActionRequestPacket
            {
                RequestId = r.GetUInt(), Action = r.GetByte(), InitiatorSlot = r.GetByte(),
                ProposerHeroId = r.GetString(), ProposedSpouseHeroId = r.GetString(),
                Context = r.GetString(), NativeApplyRequested = r.GetBool()
            };
        }

        public static byte[] SerializeMarriageActionResult(MarriageActionResultPacket p)
        {
            // The marriage result is a long flat positional record. Three string lists sit at
            // fixed points: the native repair blockers, the clan-after-cleanup blockers, and
            // BlockingReasons at the end.
            var w = CreateWriter(PacketType.MarriageActionResult);
            w.Put(p.RequestId);
            w.Put(p.Action);
            w.Put(p.Outcome);
            w.Put(p.AuthoritySlot);
            w.Put(p.InitiatorSlot);
            w.Put(p.ProposerHeroId ?? "");
            w.Put(p.ProposedSpouseHeroId ?? "");
            w.Put(p.Context ?? "");
            w.Put(p.NativeApplyRequested);
            w.Put(p.NativeApplied);
            w.Put(p.NativePreflightEvaluated);
            w.Put(p.NativePreflightPassed);
            w.Put(p.ClanAfterMarriageId ?? "");
            w.Put(p.NativePreflightProposerHeroId ?? "");
            w.Put(p.NativePreflightProposedSpouseHeroId ?? "");
            w.Put(p.ProposerClanWillChange);
            w.Put(p.ProposedSpouseClanWillChange);
            w.Put(p.NativeRepairPlanCaptured);
            w.Put(p.NativeRepairProductionReady);
            // Required and completed repair step counts are sent as plain ints. The receiver gets
            // them exactly as set, without relating them to each other.
            w.Put(p.NativeRepairRequiredSteps);
            w.Put(p.NativeRepairCompletedSteps);
            // NativeRepairBlockingReasonCount is written as its own int ahead of the list, and
            // PutStringArray then writes the list's own length. The reader keeps both values as
            // received, so this code does not tie them together.
            w.Put(p.NativeRepairBlockingReasonCount);
            PutStringArray(w, p.NativeRepairBlockingReasons);
            w.Put(p.NativeStateSnapshotCaptured);
            w.Put(p.NativeStateMatchesResult);
            w.Put(p.ProposerSpouseHeroIdAfter ?? "");
            w.Put(p.ProposedSpouseSpouseHeroIdAfter ?? "");
            w.Put(p.ProposerClanIdAfter ?? "");
            w.Put(p.ProposedSpouseClanIdAfter ?? "");
            w.Put(p.NativeRomanceSnapshotCaptured);
            // NativeRomanceLevelAfter is read back with GetByte. The property therefore has to
            // keep a one-byte Put overload, or every field after it shifts.
            w.Put(p.NativeRomanceLevelAfter);
            w.Put(p.NativeRomanceMarriageLevelMatches);
            w.Put(p.NativeRelationSnapshotCaptured);
            // Relation before, after and delta are three independent ints. The reader takes the
            // delta as sent rather than recomputing it from the other two.
            w.Put(p.NativeRelationBefore);
            w.Put(p.NativeRelationAfter);
            w.Put(p.NativeRelationDelta);
            w.Put(p.MarriageCompletionApplied);
            w.Put(p.MarriageCompletionMatchesResult);
            w.Put(p.MarriageCompletionProposerHeroId ?? "");
            w.Put(p.MarriageCompletionProposedSpouseHeroId ?? "");
            w.Put(p.MarriageCompletionKnownDesyncs ?? "");
            // The cleanup step count and blocker count are written as separate ints before the
            // blocker list. As with the repair blockers, the list also carries its own length.
            w.Put(p.MarriageCompletionClanAfterCleanupSteps);
            w.Put(p.MarriageCompletionClanAfterCleanupBlockerCount);
            PutStringArray(w, p.MarriageCompletionClanAfterCleanupBlockers);
            w.Put(p.RomanceStateApplied);
            w.Put(p.RomanceStateMatchesResult);
            w.Put(p.RomanceLevelApplied);
            w.Put(p.RomanceStateProposerHeroId ?? "");
            w.Put(p.RomanceStateProposedSpouseHeroId ?? "");
            w.Put(p.UserMessage ?? "");
            w.Put(p.ShowAsError);
            // BlockingReasons is the last item on the wire, after ShowAsError. The reader decodes
            // it after the initializer and derives its count from it.
            PutStringArray(w, p.BlockingReasons);
            return w.CopyData();
        }

        public static MarriageActionResultPacket DeserializeMarriageActionResult(byte[] data)
        {
            var r = CreateReader(data);
            // GetStringArray is called inside the initializer for the two embedded lists. Because
            // initializer members evaluate in order, each list is consumed exactly at its written
            // position between the surrounding scalar fields.
            var p = new MarriageActionResultPacket
            {
                RequestId = r.GetUInt(), Action = r.GetByte(), Outcome = r.GetByte(),
                AuthoritySlot = r.GetByte(), InitiatorSlot = r.GetByte(),
                ProposerHeroId = r.GetString(), ProposedSpouseHeroId = r.GetString(),
                Context = r.GetString(), NativeApplyRequested = r.GetBool(),
                NativeApplied = r.GetBool(), NativePreflightEvaluated = r.GetBool(),
                NativePreflightPassed = r.GetBool(), ClanAfterMarriageId = r.GetString(),
                NativePreflightProposerHeroId = r.GetString(),
                NativePreflightProposedSpouseHeroId = r.GetString(),
                ProposerClanWillChange = r.GetBool(), ProposedSpouseClanWillChange = r.GetBool(),
                NativeRepairPlanCaptured = r.GetBool(), NativeRepairProductionReady = r.GetBool(),
                NativeRepairRequiredSteps = r.GetInt(), NativeRepairCompletedSteps = r.GetInt(),
                NativeRepairBlockingReasonCount = r.GetInt(),
                NativeRepairBlockingReasons = GetStringArray(r),
                NativeStateSnapshotCaptured = r.GetBool(), NativeStateMatchesResult = r.GetBool(),
                ProposerSpouseHeroIdAfter = r.GetString(),
                ProposedSpouseSpouseHeroIdAfter = r.GetString(),
                ProposerClanIdAfter = r.GetString(), ProposedSpouseClanIdAfter = r.GetString(),
                NativeRomanceSnapshotCaptured = r.GetBool(), NativeRomanceLevelAfter = r.GetByte(),
                NativeRomanceMarriageLevelMatches = r.GetBool(),
                NativeRelationSnapshotCaptured = r.GetBool(), NativeRelationBefore = r.GetInt(),
                NativeRelationAfter = r.GetInt(), NativeRelationDelta = r.GetInt(),
                MarriageCompletionApplied = r.GetBool(), MarriageCompletionMatchesResult = r.GetBool(),
                MarriageCompletionProposerHeroId = r.GetString(),
                MarriageCompletionProposedSpouseHeroId = r.GetString(),
                MarriageCompletionKnownDesyncs = r.GetString(),
                MarriageCompletionClanAfterCleanupSteps = r.GetInt(),
                MarriageCompletionClanAfterCleanupBlockerCount = r.GetInt(),
                MarriageCompletionClanAfterCleanupBlockers = GetStringArray(r),
                RomanceStateApplied = r.GetBool(), RomanceStateMatchesResult = r.GetBool(),
                RomanceLevelApplied = r.GetByte(),
                RomanceStateProposerHeroId = r.GetString(),
                RomanceStateProposedSpouseHeroId = r.GetString(),
                UserMessage = r.GetString(), ShowAsError = r.GetBool()
            };
            // Only this final list gets its count from the decoded array. For the two earlier
            // lists the counts come from separate wire fields.
            p.BlockingReasons = GetStringArray(r);
            p.BlockingReasonCount = p.BlockingReasons.Length;
            return p;
        }

        /// <summary>
        /// A null array is written as count 0, and each null element is written as an empty string.
        /// Example: {"a", null} writes 2, "a", "".
        /// </summary>
        private static void PutStringArray(NetDataWriter w, string[] values)
        {
            int n = values?.Length ?? 0;
            w.Put(n);
            for (int i = 0; i < n; i++) w.Put(values[i] ?? "");
        }

        /// <summary>
        /// Never returns null. A count of 0 yields a zero-length array, and every element is a
        /// string as read from the buffer.
        /// </summary>
        private static string[] GetStringArray(NetDataReader r)
        {
            int n = GetCount(r);
            var values = new string[n];
            for (int i = 0; i < n; i++) values[i] = r.GetString();
            return values;
        }

        /// <summary>
        /// Reads an int count and throws InvalidDataException if it is negative or larger than
        /// AvailableBytes. Every list element in this file takes at least one byte, so a larger
        /// count cannot fit, and the check caps array allocation at the packet size. Example: a
        /// count of 500 with 120 bytes left throws, while a count of 3 passes.
        /// </summary>
        private static int GetCount(NetDataReader r)
        {
            int n = r.GetInt();
            if (n < 0 || n > r.AvailableBytes)
                throw new InvalidDataException("Element count " + n + " does not fit the remaining packet data.");
            return n;
        }

        // ── World party sync (132–134) ────────────────────────────────────────────
        private static void PutWorldPartyUpsert(NetDataWriter w, WorldPartyUpsertPacket p)
        {
            // The sync id is a ulong, which GetWorldPartyUpsert reads with GetULong. It is the
            // only key a WorldPartyRemove sends alongside Kind.
            w.Put(p.WorldPartySyncId);
            w.Put(p.Kind);
            w.Put(p.HomeSettlementId ?? "");
            w.Put(p.VillageSettlementId ?? "");
            w.Put(p.OwnerHeroId ?? "");
            w.Put(p.OwnerSlot);
            w.Put(p.LeaderHeroId ?? "");
            w.Put(p.LeaderName ?? "");
            w.Put(p.TemplateStringId ?? "");
            w.Put(p.IsNaval);
            w.Put(p.IsElite);
            // Map position is written as two floats, X then Y. The reader restores them with
            // GetFloat in the same order.
            w.Put(p.X);
            w.Put(p.Y);
            w.Put(p.CurrentSettlementId ?? "");
            // The troop list is three parallel arrays sent as one interleaved triple per troop.
            // TroopTypeIds sets the count, so TroopCounts and TroopWounded must be at least that
            // long when this runs.
            int n = p.TroopTypeIds?.Length ?? 0;
            w.Put(n);
            for (int i = 0; i < n; i++)
            {
                w.Put(p.TroopTypeIds[i] ?? "");
                w.Put(p.TroopCounts[i]);
                w.Put(p.TroopWounded[i]);
            }
        }

        private static WorldPartyUpsertPacket GetWorldPartyUpsert(NetDataReader r)
        {
            // Reads the upsert body in the same order PutWorldPartyUpsert writes it. Because it
            // takes a reader rather than a byte array, both the single upsert and the full sync
            // can call it at their current position.
            var p = new WorldPartyUpsertPacket
            {
                WorldPartySyncId = r.GetULong(),
                Kind = r.GetByte(),
                HomeSettlementId = r.GetString(),
                VillageSettlementId = r.GetString(),
                OwnerHeroId = r.GetString(),
                OwnerSlot = r.GetByte(),
                LeaderHeroId = r.GetString(),
                LeaderName = r.GetString(),
                TemplateStringId = r.GetString(),
                IsNaval = r.GetBool(),
                IsElite = r.GetBool(),
                X = r.GetFloat(),
                Y = r.GetFloat(),
                CurrentSettlementId = r.GetString()
            };
            // All three arrays are sized from one validated count, so after decoding their lengths
            // are always equal.
            int n = GetCount(r);
            p.TroopTypeIds = new string[n];
            p.TroopCounts = new int[n];
            p.TroopWounded = new int[n];
            for (int i = 0; i < n; i++)
            {
                p.TroopTypeIds[i] = r.GetString();
                p.TroopCounts[i] = r.GetInt();
                p.TroopWounded[i] = r.GetInt();
            }
            return p;
        }

        /// <summary>
        /// Single upserts and full-sync entries share PutWorldPartyUpsert, so a full-sync entry has
        /// exactly the body a single upsert writes after CreateWriter.
        /// </summary>
        public static byte[] SerializeWorldPartyUpsert(WorldPartyUpsertPacket p)
        {
            var w = CreateWriter(PacketType.WorldPartyUpsert);
            PutWorldPartyUpsert(w, p);
            return w.CopyData();
        }

        public static WorldPartyUpsertPacket DeserializeWorldPartyUpsert(byte[] data) =>
            GetWorldPartyUpsert(CreateReader(data));

        /// <summary>
        /// A remove carries only the sync id and Kind. Nothing else about the party is sent.
        /// </summary>
        public static byte[] SerializeWorldPartyRemove(WorldPartyRemovePacket p)
        {
            var w = CreateWriter(PacketType.WorldPartyRemove);
            w.Put(p.WorldPartySyncId);
            w.Put(p.Kind);
            return w.CopyData();
        }

        public static WorldPartyRemovePacket DeserializeWorldPartyRemove(byte[] data)
        {
            var r = CreateReader(data);
            return new WorldPartyRemovePacket { WorldPartySyncId = r.GetULong(), Kind = r.GetByte() };
        }

        /// <summary>
        /// Entries are written back to back after one count, with no per-entry length. The receiver
        /// can only find entry i+1 by fully reading entry i.
        /// </summary>
        public static byte[] SerializeWorldPartyFullSync(WorldPartyFullSyncPacket p)
        {
            var w = CreateWriter(PacketType.WorldPartyFullSync);
            int n = p.Parties?.Length ?? 0;
            w.Put(n);
            for (int i = 0; i < n; i++)
                PutWorldPartyUpsert(w, p.Parties[i]);
            return w.CopyData();
        }

        public static WorldPartyFullSyncPacket DeserializeWorldPartyFullSync(byte[] data)
        {
            var r = CreateReader(data);
            // The party count is validated, and each GetWorldPartyUpsert call then advances the
            // shared reader past one complete entry.
            int n = GetCount(r);
            var p = new WorldPartyFullSyncPacket { Parties = new WorldPartyUpsertPacket[n] };
            for (int i = 0; i < n; i++)
                p.Parties[i] = GetWorldPartyUpsert(r);
            return p;
        }

        /// <summary>
        /// The full-sync request carries a reason string, an optional party id (null sent as empty)
        /// and a kind byte.
        /// </summary>
        public static byte[] SerializeWorldPartyFullSyncRequest(WorldPartyFullSyncRequestPacket p)
        {
            var w = CreateWriter(PacketType.WorldPartyFullSyncRequest);
            w.Put(p.Reason ?? "");
            w.Put(p.PartyId ?? "");
            w.Put(p.Kind);
            return w.CopyData();
        }

        public static WorldPartyFullSyncRequestPacket DeserializeWorldPartyFullSyncRequest(byte[] data)
        {
            var r = CreateReader(data);
            return new WorldPartyFullSyncRequestPacket
            {
                Reason = r.GetString(),
                PartyId = r.GetString(),
                Kind = r.GetByte()
            };
        }

        // ── Lord party sync (135–137) ─────────────────────────────────────────────
        private static void PutLordPartyUpsert(NetDataWriter w, LordPartyUpsertPacket p)
        {
            // Lord parties are keyed by hero id and party id strings rather than a numeric sync
            // id. The body is otherwise the position, settlement and troop triples.
            w.Put(p.HeroId ?? "");
            w.Put(p.PartyId ?? "");
            w.Put(p.X);
            w.Put(p.Y);
            w.Put(p.CurrentSettlementId ?? "");
            // As with world parties, TroopCounts and TroopWounded are indexed directly up to the
            // TroopTypeIds length, so they must be at least that long.
            int n = p.TroopTypeIds?.Length ?? 0;
            w.Put(n);
            for (int i = 0; i < n; i++)
            {
                w.Put(p.TroopTypeIds[i] ?? "");
                w.Put(p.TroopCounts[i]);
                w.Put(p.TroopWounded[i]);
            }
        }

        /// <summary>
        /// Mirrors PutLordPartyUpsert field for field and reads from the caller's reader, so
        /// LordPartyFullSync can decode several bodies in sequence.
        /// </summary>
        private static LordPartyUpsertPacket GetLordPartyUpsert(NetDataReader r)
        {
            var p = new LordPartyUpsertPacket
            {
                HeroId = r.GetString(),
                PartyId = r.GetString(),
                X = r.GetFloat(),
                Y = r.GetFloat(),
                CurrentSettlementId = r.GetString()
            };
            // The three troop arrays share one validated count, so they always come out the same
            // length.
            int n = GetCount(r);
            p.TroopTypeIds = new string[n];
            p.TroopCounts = new int[n];
            p.TroopWounded = new int[n];
            for (int i = 0; i < n; i++)
            {
                p.TroopTypeIds[i] = r.GetString();
                p.TroopCounts[i] = r.GetInt();
                p.TroopWounded[i] = r.GetInt();
            }
            return p;
        }

        /// <summary>
        /// Writes one lord party body after the LordPartyUpsert packet type, with the same layout
        /// each full-sync entry uses.
        /// </summary>
        public static byte[] SerializeLordPartyUpsert(LordPartyUpsertPacket p)
        {
            var w = CreateWriter(PacketType.LordPartyUpsert);
            PutLordPartyUpsert(w, p);
            return w.CopyData();
        }

        public static LordPartyUpsertPacket DeserializeLordPartyUpsert(byte[] data) =>
            GetLordPartyUpsert(CreateReader(data));

        /// <summary>
        /// A lord party remove identifies the party only by hero id and party id, each sent as an
        /// empty string when null.
        /// </summary>
        public static byte[] SerializeLordPartyRemove(LordPartyRemovePacket p)
        {
            var w = CreateWriter(PacketType.LordPartyRemove);
            w.Put(p.HeroId ?? "");
            w.Put(p.PartyId ?? "");
            return w.CopyData();
        }

        public static LordPartyRemovePacket DeserializeLordPartyRemove(byte[] data)
        {
            var r = CreateReader(data);
            return new LordPartyRemovePacket { HeroId = r.GetString(), PartyId = r.GetString() };
        }

        /// <summary>
        /// Same layout rule as the world party full sync: one count, then complete bodies with no
        /// separators, and a null Parties array becomes 0.
        /// </summary>
        public static byte[] SerializeLordPartyFullSync(LordPartyFullSyncPacket p)
        {
            var w = CreateWriter(PacketType.LordPartyFullSync);
            int n = p.Parties?.Length ?? 0;
            w.Put(n);
            for (int i = 0; i < n; i++)
                PutLordPartyUpsert(w, p.Parties[i]);
            return w.CopyData();
        }

        public static LordPartyFullSyncPacket DeserializeLordPartyFullSync(byte[] data)
        {
            var r = CreateReader(data);
            // GetCount bounds the party array by the bytes left before any body is read.
            int n = GetCount(r);
            var p = new LordPartyFullSyncPacket { Parties = new LordPartyUpsertPacket[n] };
            for (int i = 0; i < n; i++)
                p.Parties[i] = GetLordPartyUpsert(r);
            return p;
        }

        /// <summary>
        /// The request is four strings in fixed order, each null sent as empty, so the receiver
        /// always gets non-null values.
        /// </summary>
        public static byte[] SerializeLordPartyFullSyncRequest(LordPartyFullSyncRequestPacket p)
        {
            var w = CreateWriter(PacketType.LordPartyFullSyncRequest);
            w.Put(p.Reason ?? "");
            w.Put(p.HeroId ?? "");
            w.Put(p.PartyId ?? "");
            w.Put(p.SettlementId ?? "");
            return w.CopyData();
        }

        public static LordPartyFullSyncRequestPacket DeserializeLordPartyFullSyncRequest(byte[] data)
        {
            var r = CreateReader(data);
            return new LordPartyFullSyncRequestPacket
            {
                Reason = r.GetString(),
                HeroId = r.GetString(),
                PartyId = r.GetString(),
                SettlementId = r.GetString()
            };
        }

        // ── Battle sync (90–91, 248) ──────────────────────────────────────────────
        private static void PutBattlePartyRef(NetDataWriter w, BattlePartyRef m)
        {
            // A battle party reference combines the world-party sync id and kind with string ids
            // for lord, caravan, village and militia lookups, plus position, side and roster
            // tallies.
            w.Put(m.WorldPartySyncId);
            w.Put(m.WorldPartyKind);
            w.Put(m.PartyId ?? "");
            w.Put(m.LeaderHeroId ?? "");
            w.Put(m.CaravanOwnerHeroId ?? "");
            w.Put(m.CaravanHomeSettlementId ?? "");
            w.Put(m.VillageStringId ?? "");
            w.Put(m.MilitiaHomeSettlementId ?? "");
            w.Put(m.IsPlayerParty);
            w.Put(m.X);
            w.Put(m.Y);
            w.Put(m.BattleSide);
            // The five roster tallies are sent as given ints. The reader does not check them
            // against the troop list that follows.
            w.Put(m.MemberCount);
            w.Put(m.WoundedCount);
            w.Put(m.HealthyCount);
            w.Put(m.HealthyRegularCount);
            w.Put(m.HealthyHeroCount);
            w.Put(m.TroopRosterHash ?? "");
            // Unlike the world and lord party helpers, the companion arrays here may be null or
            // shorter than TroopTypeIds. Missing counts are written as 0 and missing names as
            // empty strings. Example: three type ids with TroopHeroNames = null writes three empty
            // names, and the reader returns five arrays of length three.
            int n = m.TroopTypeIds?.Length ?? 0;
            w.Put(n);
            for (int i = 0; i < n; i++)
            {
                w.Put(m.TroopTypeIds[i] ?? "");
                w.Put(m.TroopCounts != null && i < m.TroopCounts.Length ? m.TroopCounts[i] : 0);
                w.Put(m.TroopWounded != null && i < m.TroopWounded.Length ? m.TroopWounded[i] : 0);
                // A null name inside an existing array is also written as an empty string, so each
                // troop entry always has exactly five values.
                w.Put(m.TroopHeroNames != null && i < m.TroopHeroNames.Length ? (m.TroopHeroNames[i] ?? "") : "");
                w.Put(m.TroopHeroFirstNames != null && i < m.TroopHeroFirstNames.Length ? (m.TroopHeroFirstNames[i] ?? "") : "");
            }
        }

        private static BattlePartyRef GetBattlePartyRef(NetDataReader r)
        {
            // Reads the fixed part of the reference in write order, from the ulong sync id through
            // TroopRosterHash, before the troop list.
            var m = new BattlePartyRef
            {
                WorldPartySyncId = r.GetULong(),
                WorldPartyKind = r.GetByte(),
                PartyId = r.GetString(),
                LeaderHeroId = r.GetString(),
                CaravanOwnerHeroId = r.GetString(),
                CaravanHomeSettlementId = r.GetString(),
                VillageStringId = r.GetString(),
                MilitiaHomeSettlementId = r.GetString(),
                IsPlayerParty = r.GetBool(),
                X = r.GetFloat(),
                Y = r.GetFloat(),
                BattleSide = r.GetByte(),
                MemberCount = r.GetInt(),
                WoundedCount = r.GetInt(),
                HealthyCount = r.GetInt(),
                HealthyRegularCount = r.GetInt(),
                HealthyHeroCount = r.GetInt(),
                TroopRosterHash = r.GetString()
            };
            // One validated count sizes all five troop arrays, so they are always equal in length
            // after decoding.
            int n = GetCount(r);
            m.TroopTypeIds = new string[n];
            m.TroopCounts = new int[n];
            m.TroopWounded = new int[n];
            m.TroopHeroNames = new string[n];
            m.TroopHeroFirstNames = new string[n];
            for (int i = 0; i < n; i++)
            {
                m.TroopTypeIds[i] = r.GetString();
                m.TroopCounts[i] = r.GetInt();
                m.TroopWounded[i] = r.GetInt();
                m.TroopHeroNames[i] = r.GetString();
                m.TroopHeroFirstNames[i] = r.GetString();
            }
            return m;
        }

        /// <summary>
        /// The battle start layout is the header, the siege engine list, SiegePreparationProgress,
        /// the attacker list and then the defender list. Each list has its own count.
        /// </summary>
        public static byte[] SerializeBattleStart(BattleStartPacket p)
        {
            var w = CreateWriter(PacketType.BattleStart);
            w.Put(p.BattleId);
            w.Put(p.IsHostAuthority);
            w.Put(p.IsPlayerInvolved);
            w.Put(p.BattleType);
            w.Put(p.SettlementId ?? "");
            // Each siege engine is seven values: side byte, ranged flag, slot index int, type id
            // string, progress and hitpoints floats, and destroyed flag. A null array writes count
            // 0.
            int ns = p.SiegeEngines?.Length ?? 0;
            w.Put(ns);
            for (int i = 0; i < ns; i++)
            {
                w.Put(p.SiegeEngines[i].BattleSide);
                w.Put(p.SiegeEngines[i].IsRanged);
                w.Put(p.SiegeEngines[i].SlotIndex);
                w.Put(p.SiegeEngines[i].SiegeEngineTypeId ?? "");
                w.Put(p.SiegeEngines[i].Progress);
                w.Put(p.SiegeEngines[i].Hitpoints);
                w.Put(p.SiegeEngines[i].IsDestroyed);
            }
            // SiegePreparationProgress sits between the engine list and the party lists, so it is
            // only read correctly after every engine has been consumed.
            w.Put(p.SiegePreparationProgress);
            int na = p.AttackerParties?.Length ?? 0;
            w.Put(na);
            // Attackers are written before defenders, and each side starts with its own count. The
            // reader relies on this order to assign each party to its side.
            for (int i = 0; i < na; i++) PutBattlePartyRef(w, p.AttackerParties[i]);
            int nd = p.DefenderParties?.Length ?? 0;
            w.Put(nd);
            for (int i = 0; i < nd; i++) PutBattlePartyRef(w, p.DefenderParties[i]);
            return w.CopyData();
        }

        public static BattleStartPacket DeserializeBattleStart(byte[] data)
        {
            var r = CreateReader(data);
            var p = new BattleStartPacket
            {
                BattleId = r.GetUInt(),
                IsHostAuthority = r.GetBool(),
                IsPlayerInvolved = r.GetBool(),
                BattleType = r.GetByte(),
                SettlementId = r.GetString()
            };
            // The engine count is validated, and each entry is rebuilt with its seven fields in
            // write order.
            int ns = GetCount(r);
            p.SiegeEngines = new SiegeEngineEntry[ns];
            for (int i = 0; i < ns; i++)
            {
                p.SiegeEngines[i] = new SiegeEngineEntry
                {
                    BattleSide = r.GetByte(),
                    IsRanged = r.GetBool(),
                    SlotIndex = r.GetInt(),
                    SiegeEngineTypeId = r.GetString(),
                    Progress = r.GetFloat(),
                    Hitpoints = r.GetFloat(),
                    IsDestroyed = r.GetBool()
                };
            }
            // Read at the same point the writer placed it, right after the last engine.
            p.SiegePreparationProgress = r.GetFloat();
            int na = GetCount(r);
            p.AttackerParties = new BattlePartyRef[na];
            for (int i = 0; i < na; i++) p.AttackerParties[i] = GetBattlePartyRef(r);
            int nd = GetCount(r);
            p.DefenderParties = new BattlePartyRef[nd];
            for (int i = 0; i < nd; i++) p.DefenderParties[i] = GetBattlePartyRef(r);
            return p;
        }

        /// <summary>
        /// A battle end carries only the battle id, which is read back with GetUInt.
        /// </summary>
        public static byte[] SerializeBattleEnd(BattleEndPacket p)
        {
            var w = CreateWriter(PacketType.BattleEnd);
            w.Put(p.BattleId);
            return w.CopyData();
        }

        public static BattleEndPacket DeserializeBattleEnd(byte[] data)
        {
            var r = CreateReader(data);
            return new BattleEndPacket { BattleId = r.GetUInt() };
        }

        /// <summary>
        /// The pending village battle context is thirteen scalar and string fields followed by
        /// attacker and defender lists, using the same BattlePartyRef layout as BattleStart.
        /// </summary>
        public static byte[] SerializeVillageBattlePendingContext(VillageBattlePendingContextPacket packet)
        {
            var w = CreateWriter(PacketType.VillageBattlePendingContext);
            // SequenceNumber and ContextId are read with GetUInt, so their properties must write
            // four-byte unsigned values for the following fields to line up.
            w.Put(packet.SequenceNumber);
            w.Put(packet.IsActive);
            w.Put(packet.ContextId);
            w.Put(packet.SettlementId ?? "");
            w.Put(packet.IsRaid);
            w.Put(packet.EventType);
            w.Put(packet.PlayerSide);
            w.Put(packet.HostMenuId ?? "");
            w.Put(packet.HostInEncounter);
            w.Put(packet.HostInSimulation);
            w.Put(packet.HostInMission);
            w.Put(packet.GhostAttached);
            w.Put(packet.AttachDecision ?? "");
            w.Put(packet.AttachBlockedReason ?? "");
            // Null party arrays are sent as count 0 and come back as empty arrays. Attackers
            // always precede defenders.
            int attackers = packet.AttackerParties?.Length ?? 0;
            w.Put(attackers);
            for (int i = 0; i < attackers; i++)
                PutBattlePartyRef(w, packet.AttackerParties[i]);
            int defenders = packet.DefenderParties?.Length ?? 0;
            w.Put(defenders);
            for (int i = 0; i < defenders; i++)
                PutBattlePartyRef(w, packet.DefenderParties[i]);
            return w.CopyData();
        }

        public static VillageBattlePendingContextPacket DeserializeVillageBattlePendingContext(byte[] data)
        {
            var r = CreateReader(data);
            var packet = new VillageBattlePendingContextPacket
            {
                SequenceNumber = r.GetUInt(),
                IsActive = r.GetBool(),
                ContextId = r.GetUInt(),
                SettlementId = r.GetString(),
                IsRaid = r.GetBool(),
                EventType = r.GetByte(),
                PlayerSide = r.GetByte(),
                HostMenuId = r.GetString(),
                HostInEncounter = r.GetBool(),
                HostInSimulation = r.GetBool(),
                HostInMission = r.GetBool(),
                GhostAttached = r.GetBool(),
                AttachDecision = r.GetString(),
                AttachBlockedReason = r.GetString()
            };
            // Both side counts are validated separately before allocation, and each
            // GetBattlePartyRef call consumes one full reference from the shared reader.
            int attackers = GetCount(r);
            packet.AttackerParties = new BattlePartyRef[attackers];
            for (int i = 0; i < attackers; i++)
                packet.AttackerParties[i] = GetBattlePartyRef(r);
            int defenders = GetCount(r);
            packet.DefenderParties = new BattlePartyRef[defenders];
            for (int i = 0; i < defenders; i++)
                packet.DefenderParties[i] = GetBattlePartyRef(r);
            return packet;
        }
    }
}
