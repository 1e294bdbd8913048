/*
 * Turns merged-siege, kingdom and clan, diplomacy, battle-link and scene-identity packets into
 * byte arrays with LiteNetLib, and turns them back. Each Serialize method starts a writer through
 * CreateWriter with its packet type, puts the fields in a fixed order and returns a copy of the
 * buffer. The matching Deserialize method opens a reader over the bytes and takes the same fields
 * back in the same order and with the same types, so the two halves of a pair must always change
 * together. Most string fields are sent as "" when null. Arrays go out as an int count followed by
 * that many entries, so a null array arrives as an empty one. The scene-identity reader also
 * accepts shorter packets: it checks for remaining data before each later group of fields and
 * fills in defaults when the data runs out.
 */
using System;
using System.IO;
using BannerlordTogether.BattleLink;
using BannerlordTogether.Packets;
using LiteNetLib.Utils;

namespace BannerlordTogether.Network
{
    /// <summary>
    /// Binary serializer/deserializer for the Bannerlord Together protocol messages.
    /// It relies on <see cref="LiteNetLib.Utils.NetDataWriter"/> and
    /// <see cref="LiteNetLib.Utils.NetDataReader"/> exclusively, obtaining a writer or
    /// reader for each call.
    /// </summary>
    /// <remarks>
    /// Throughout this class, reads mirror writes in the same order. When adding or
    /// removing a packet field, update both <c>Serialize…</c> and the corresponding
    /// <c>Deserialize…</c> method (and keep string / end-of-data guards consistent).
    /// </remarks>
    public static partial class PacketSerializer
    {
        // ────────────────────────────────────────────────
        // MergedSiegeTakeoverAck
        // ────────────────────────────────────────────────

        public static byte[] SerializeMergedSiegeTakeoverAck(MergedSiegeTakeoverAckPacket pkt)
        {
            // The packet type goes to CreateWriter first. Every later Put must match a Get in
            // DeserializeMergedSiegeTakeoverAck, both in position and in type.
            var writer = CreateWriter(PacketType.MergedSiegeTakeoverAck);
            // A null settlement ID is sent as "", so the receiver never sees null here and cannot
            // tell the two cases apart.
            writer.Put(pkt.SettlementStringId ?? "");
            // Mode is narrowed to one byte, so only enum values 0 to 255 survive the round trip;
            // the reader casts that byte straight back to MergedSiegeMode.
            writer.Put((byte)pkt.Mode);
            // The roster is written after the fixed-size fields, and ReadTroopRoster is likewise
            // called last on the receiving side, so nothing may be inserted between the two.
            PacketSerializer.WriteTroopRoster(writer, pkt.ClientTroopRoster);
            // CopyData returns a new array sized to the bytes written so far, so the returned
            // packet does not share storage with the writer.
            return writer.CopyData();
        }

        /// <summary>
        /// Reads the ack in write order: the settlement string, one mode byte, then the troop
        /// roster. Object-initializer members run in textual order, which is what lines the reads
        /// up with the writes.
        /// </summary>
        public static MergedSiegeTakeoverAckPacket DeserializeMergedSiegeTakeoverAck(byte[] data)
        {
            var reader = CreateReader(data);
            return new MergedSiegeTakeoverAckPacket
            {
                SettlementStringId = reader.GetString(),
                Mode = (MergedSiegeMode)reader.GetByte(),
                ClientTroopRoster = PacketSerializer.ReadTroopRoster(reader),
            };
        }

        // ────────────────────────────────────────────────
        // MergedSiege coordinator state broadcast (reference-only)
        // ────────────────────────────────────────────────

        public static byte[] SerializeMergedSiegeState(MergedSiegeStatePacket pkt)
        {
            // Sends three fields only: the settlement ID, a mode byte and a state byte. Both enums
            // are subject to the same one-byte limit as the mode in the takeover ack.
            var writer = CreateWriter(PacketType.MergedSiegeState);
            writer.Put(pkt.SettlementStringId ?? "");
            writer.Put((byte)pkt.Mode);
            writer.Put((byte)pkt.State);
            return writer.CopyData();
        }

        /// <summary>
        /// Mode must be read before State. Both are single bytes, so swapping them would still
        /// decode without any error, only into the wrong fields.
        /// </summary>
        public static MergedSiegeStatePacket DeserializeMergedSiegeState(byte[] data)
        {
            var reader = CreateReader(data);
            return new MergedSiegeStatePacket
            {
                SettlementStringId = reader.GetString(),
                Mode = (MergedSiegeMode)reader.GetByte(),
                State = (MergedSiegeStateKind)reader.GetByte(),
            };
        }

        public static byte[] SerializeMergedSiegeLeave(MergedSiegeLeavePacket pkt)
        {
            // Carries just the settlement ID, which is sent as "" when null.
            var writer = CreateWriter(PacketType.MergedSiegeLeave);
            writer.Put(pkt.SettlementStringId ?? "");
            return writer.CopyData();
        }

        public static MergedSiegeLeavePacket DeserializeMergedSiegeLeave(byte[] data)
        {
            var reader = CreateReader(data);
            return new MergedSiegeLeavePacket
            {
                SettlementStringId = reader.GetString(),
            };
        }

        public static byte[] SerializeMergedSiegeAftermath(MergedSiegeAftermathPacket pkt)
        {
            // Wire layout: settlement string, mode byte, aftermath-kind byte, the menu and
            // owner-clan strings, six bools, then the captor party ref. The reader takes them in
            // exactly this sequence.
            var writer = CreateWriter(PacketType.MergedSiegeAftermath);
            writer.Put(pkt.SettlementId ?? "");
            writer.Put((byte)pkt.Mode);
            writer.Put((byte)pkt.AftermathKind);
            writer.Put(pkt.AftermathMenuId ?? "");
            writer.Put(pkt.NewOwnerClanId ?? "");
            // The six flags from here on are all one-byte bools. Reordering any two of them on
            // only one side would decode cleanly but swap their meanings.
            writer.Put(pkt.MapsToLocalPlayerClan);
            writer.Put(pkt.ShouldRefreshTownState);
            writer.Put(pkt.ShouldRefreshOwnerState);
            writer.Put(pkt.ShouldClearSiegeEvent);
            writer.Put(pkt.ShouldEnterSettlement);
            writer.Put(pkt.IsMainHeroPrisoner);
            // The captor reference is written even when IsMainHeroPrisoner is false, and the
            // reader always consumes it with GetBattlePartyRef. Making it conditional on one side
            // alone would break the layout.
            PacketSerializer.PutBattlePartyRef(writer, pkt.CaptorPartyRef);
            return writer.CopyData();
        }

        /// <summary>
        /// Reads the aftermath fields back in write order and ends with GetBattlePartyRef for the
        /// captor, which is the last item in the body.
        /// </summary>
        public static MergedSiegeAftermathPacket DeserializeMergedSiegeAftermath(byte[] data)
        {
            var reader = CreateReader(data);
            return new MergedSiegeAftermathPacket
            {
                SettlementId = reader.GetString(),
                Mode = (MergedSiegeMode)reader.GetByte(),
                AftermathKind = (MergedSiegeAftermathKind)reader.GetByte(),
                AftermathMenuId = reader.GetString(),
                NewOwnerClanId = reader.GetString(),
                MapsToLocalPlayerClan = reader.GetBool(),
                ShouldRefreshTownState = reader.GetBool(),
                ShouldRefreshOwnerState = reader.GetBool(),
                ShouldClearSiegeEvent = reader.GetBool(),
                ShouldEnterSettlement = reader.GetBool(),
                IsMainHeroPrisoner = reader.GetBool(),
                CaptorPartyRef = PacketSerializer.GetBattlePartyRef(reader),
            };
        }

        // ────────────────────────────────────────────────
        // KingdomFullSync
        // ────────────────────────────────────────────────

        public static byte[] SerializeKingdomFullSync(KingdomFullSyncPacket pkt)
        {
            // Builds a full snapshot after the sequence number as five count-prefixed sections, in
            // this order: kingdoms, stances, clan memberships, alliances and call-to-war
            // agreements.
            var writer = CreateWriter(PacketType.KingdomFullSync);
            // The sequence number is read back with GetUInt, so it must stay a 4-byte unsigned
            // value on the writing side.
            writer.Put(pkt.SequenceNumber);

            // A null array counts as zero entries. Only the count 0 is written, and the receiver
            // then builds an empty array.
            int kingdomCount = pkt.Kingdoms?.Length ?? 0;
            writer.Put(kingdomCount);
            for (int i = 0; i < kingdomCount; i++)
            {
                var k = pkt.Kingdoms[i];
                writer.Put(k.StringId ?? "");
                writer.Put(k.IsEliminated);
                writer.Put(k.RulingClanStringId ?? "");
                // Each kingdom carries a nested policy list in the middle of its entry. For
                // example, two kingdoms where the first has three policies give: count 2, then ID,
                // bool, clan ID, 3, three policy strings and three wallet ints, then the second
                // kingdom's fields.
                int policyCount = k.PolicyStringIds?.Length ?? 0;
                writer.Put(policyCount);
                for (int j = 0; j < policyCount; j++)
                    writer.Put(k.PolicyStringIds[j] ?? "");
                // The three wallets are read with GetInt, so they must be written as ints in this
                // order.
                writer.Put(k.TributeWallet);
                writer.Put(k.KingdomBudgetWallet);
                writer.Put(k.CallToWarWallet);
            }

            // Stance entries have a fixed shape: two faction IDs, a war flag and two ints, read
            // back with GetString, GetBool and GetInt.
            int stanceCount = pkt.Stances?.Length ?? 0;
            writer.Put(stanceCount);
            for (int i = 0; i < stanceCount; i++)
            {
                var s = pkt.Stances[i];
                writer.Put(s.Faction1StringId ?? "");
                writer.Put(s.Faction2StringId ?? "");
                writer.Put(s.IsAtWar);
                writer.Put(s.DailyTributeFrom1To2);
                writer.Put(s.DailyTributeInstallments);
            }

            // Clan memberships mix types. Renown, CurrentTotalStrength and Influence are read as
            // floats, while Tier and MercenaryAwardMultiplier are read as ints, so the Put
            // overloads here must match those types.
            int memberCount = pkt.ClanMemberships?.Length ?? 0;
            writer.Put(memberCount);
            for (int i = 0; i < memberCount; i++)
            {
                var m = pkt.ClanMemberships[i];
                writer.Put(m.ClanStringId ?? "");
                writer.Put(m.KingdomStringId ?? "");
                writer.Put(m.Renown);
                writer.Put(m.Tier);
                writer.Put(m.CurrentTotalStrength);
                writer.Put(m.Influence);
                writer.Put(m.IsUnderMercenaryService);
                writer.Put(m.MercenaryAwardMultiplier);
            }

            int allianceCount = pkt.Alliances?.Length ?? 0;
            writer.Put(allianceCount);
            for (int i = 0; i < allianceCount; i++)
            {
                var a = pkt.Alliances[i];
                writer.Put(a.Kingdom1StringId ?? "");
                writer.Put(a.Kingdom2StringId ?? "");
                // EndTimeHours is read with GetDouble, so it takes 8 bytes on the wire; the same
                // holds for the call-to-war end time below.
                writer.Put(a.EndTimeHours);
            }

            // Call-to-war agreements are the last section. Anything appended after them must also
            // be appended at the end of DeserializeKingdomFullSync.
            int callToWarCount = pkt.CallToWarAgreements?.Length ?? 0;
            writer.Put(callToWarCount);
            for (int i = 0; i < callToWarCount; i++)
            {
                var ctw = pkt.CallToWarAgreements[i];
                writer.Put(ctw.CallingKingdomStringId ?? "");
                writer.Put(ctw.CalledKingdomStringId ?? "");
                writer.Put(ctw.KingdomToCallToWarAgainstStringId ?? "");
                writer.Put(ctw.EndTimeHours);
            }

            return writer.CopyData();
        }

        /// <summary>
        /// Rebuilds the snapshot section by section in write order. Every array is allocated from
        /// its count before its loop runs, so a section written with zero entries comes back as an
        /// empty array rather than null. That includes a section whose source array was null.
        /// </summary>
        public static KingdomFullSyncPacket DeserializeKingdomFullSync(byte[] data)
        {
            var reader = CreateReader(data);
            var pkt = new KingdomFullSyncPacket { SequenceNumber = reader.GetUInt() };

            // ReadCount supplies each section's length, and the same helper reads the nested
            // policy count.
            int kingdomCount = ReadCount(reader);
            pkt.Kingdoms = new KingdomEntry[kingdomCount];
            for (int i = 0; i < kingdomCount; i++)
            {
                var k = new KingdomEntry
                {
                    StringId = reader.GetString(),
                    IsEliminated = reader.GetBool(),
                    RulingClanStringId = reader.GetString(),
                };
                // The policy list must be consumed here, between the ruling clan and the wallets,
                // because that is where the writer placed it.
                int policyCount = ReadCount(reader);
                k.PolicyStringIds = new string[policyCount];
                for (int j = 0; j < policyCount; j++)
                    k.PolicyStringIds[j] = reader.GetString();
                k.TributeWallet = reader.GetInt();
                k.KingdomBudgetWallet = reader.GetInt();
                k.CallToWarWallet = reader.GetInt();
                pkt.Kingdoms[i] = k;
            }

            int stanceCount = ReadCount(reader);
            pkt.Stances = new StanceEntry[stanceCount];
            for (int i = 0; i < stanceCount; i++)
            {
                pkt.Stances[i] = new StanceEntry
                {
                    Faction1StringId = reader.GetString(),
                    Faction2StringId = reader.GetString(),
                    IsAtWar = reader.GetBool(),
                    DailyTributeFrom1To2 = reader.GetInt(),
                    DailyTributeInstallments = reader.GetInt(),
                };
            }

            int memberCount = ReadCount(reader);
            pkt.ClanMemberships = new ClanKingdomEntry[memberCount];
            for (int i = 0; i < memberCount; i++)
            {
                pkt.ClanMemberships[i] = new ClanKingdomEntry
                {
                    ClanStringId = reader.GetString(),
                    KingdomStringId = reader.GetString(),
                    Renown = reader.GetFloat(),
                    Tier = reader.GetInt(),
                    CurrentTotalStrength = reader.GetFloat(),
                    Influence = reader.GetFloat(),
                    IsUnderMercenaryService = reader.GetBool(),
                    MercenaryAwardMultiplier = reader.GetInt(),
                };
            }

            int allianceCount = ReadCount(reader);
            pkt.Alliances = new AllianceEntry[allianceCount];
            for (int i = 0; i < allianceCount; i++)
            {
                pkt.Alliances[i] = new AllianceEntry
                {
                    Kingdom1StringId = reader.GetString(),
                    Kingdom2StringId = reader.GetString(),
                    EndTimeHours = reader.GetDouble(),
                };
            }

            int callToWarCount = ReadCount(reader);
            pkt.CallToWarAgreements = new CallToWarAgreementEntry[callToWarCount];
            for (int i = 0; i < callToWarCount; i++)
            {
                pkt.CallToWarAgreements[i] = new CallToWarAgreementEntry
                {
                    CallingKingdomStringId = reader.GetString(),
                    CalledKingdomStringId = reader.GetString(),
                    KingdomToCallToWarAgainstStringId = reader.GetString(),
                    EndTimeHours = reader.GetDouble(),
                };
            }

            return pkt;
        }

        // ────────────────────────────────────────────────
        // PlayerClanAction
        // ────────────────────────────────────────────────

        public static byte[] SerializePlayerClanAction(PlayerClanActionPacket pkt)
        {
            // ActionDetail goes first as an int, followed by the new and old kingdom IDs and then
            // the award factor as an int.
            var writer = CreateWriter(PacketType.PlayerClanAction);
            writer.Put(pkt.ActionDetail);
            writer.Put(pkt.KingdomStringId ?? "");
            writer.Put(pkt.OldKingdomStringId ?? "");
            writer.Put(pkt.MercenaryAwardFactor);
            return writer.CopyData();
        }

        /// <summary>
        /// Reads the four fields in write order. Kingdom IDs that were null on the sender arrive as
        /// "".
        /// </summary>
        public static PlayerClanActionPacket DeserializePlayerClanAction(byte[] data)
        {
            var reader = CreateReader(data);
            return new PlayerClanActionPacket
            {
                ActionDetail = reader.GetInt(),
                KingdomStringId = reader.GetString(),
                OldKingdomStringId = reader.GetString(),
                MercenaryAwardFactor = reader.GetInt(),
            };
        }

        // ────────────────────────────────────────────────
        // PlayerClanRenown / PlayerClanInfluence
        // ────────────────────────────────────────────────

        public static byte[] SerializePlayerClanRenown(PlayerClanRenownPacket pkt)
        {
            // A single-field packet; DeserializePlayerClanRenown reads the value back with
            // GetFloat.
            var writer = CreateWriter(PacketType.PlayerClanRenown);
            writer.Put(pkt.DeltaRenown);
            return writer.CopyData();
        }

        public static PlayerClanRenownPacket DeserializePlayerClanRenown(byte[] data)
        {
            var reader = CreateReader(data);
            return new PlayerClanRenownPacket { DeltaRenown = reader.GetFloat() };
        }

        public static byte[] SerializePlayerClanInfluence(PlayerClanInfluencePacket pkt)
        {
            // Shares the renown packet's shape: one value, read back with GetFloat.
            var writer = CreateWriter(PacketType.PlayerClanInfluence);
            writer.Put(pkt.DeltaInfluence);
            return writer.CopyData();
        }

        public static PlayerClanInfluencePacket DeserializePlayerClanInfluence(byte[] data)
        {
            var reader = CreateReader(data);
            return new PlayerClanInfluencePacket { DeltaInfluence = reader.GetFloat() };
        }

        // ────────────────────────────────────────────────
        // Diplomacy
        // ────────────────────────────────────────────────

        public static byte[] SerializeWarDeclaration(WarDeclarationPacket pkt)
        {
            // Sends the two faction IDs followed by DeclareWarDetail as an int, and
            // DeserializeWarDeclaration reads them in the same order.
            var writer = CreateWriter(PacketType.WarDeclaration);
            writer.Put(pkt.Faction1StringId);
            writer.Put(pkt.Faction2StringId);
            writer.Put(pkt.DeclareWarDetail);
            return writer.CopyData();
        }

        public static WarDeclarationPacket DeserializeWarDeclaration(byte[] data)
        {
            var reader = CreateReader(data);
            return new WarDeclarationPacket
            {
                Faction1StringId = reader.GetString(),
                Faction2StringId = reader.GetString(),
                DeclareWarDetail = reader.GetInt(),
            };
        }

        public static byte[] SerializePeaceDeclaration(PeaceDeclarationPacket pkt)
        {
            // After the two faction IDs come three ints in a fixed order: the daily tribute, its
            // duration and the peace detail. Swapping any two of them would still decode without
            // an error.
            var writer = CreateWriter(PacketType.PeaceDeclaration);
            writer.Put(pkt.Faction1StringId);
            writer.Put(pkt.Faction2StringId);
            writer.Put(pkt.DailyTributeFrom1To2);
            writer.Put(pkt.DailyTributeDuration);
            writer.Put(pkt.MakePeaceDetail);
            return writer.CopyData();
        }

        public static PeaceDeclarationPacket DeserializePeaceDeclaration(byte[] data)
        {
            var reader = CreateReader(data);
            return new PeaceDeclarationPacket
            {
                Faction1StringId = reader.GetString(),
                Faction2StringId = reader.GetString(),
                DailyTributeFrom1To2 = reader.GetInt(),
                DailyTributeDuration = reader.GetInt(),
                MakePeaceDetail = reader.GetInt(),
            };
        }

        // ────────────────────────────────────────────────
        // BattleLink
        // ────────────────────────────────────────────────

        public static byte[] SerializeBattleLinkInit(BattleLinkInitPacket p)
        {
            // Sends the battle ID, the server address, port and name, the endpoint-override flag
            // and the host-side flag. The port is read back with GetInt.
            var writer = CreateWriter(PacketType.BattleLinkInit);
            writer.Put(p.BattleId ?? "");
            writer.Put(p.ServerAddress ?? "");
            writer.Put(p.ServerPort);
            writer.Put(p.ServerName ?? "");
            writer.Put(p.UseServerEndpointOverride);
            writer.Put(p.HostIsAttacker);
            return writer.CopyData();
        }

        public static BattleLinkInitPacket DeserializeBattleLinkInit(byte[] data)
        {
            var reader = CreateReader(data);
            return new BattleLinkInitPacket
            {
                BattleId = reader.GetString(),
                ServerAddress = reader.GetString(),
                ServerPort = reader.GetInt(),
                ServerName = reader.GetString(),
                UseServerEndpointOverride = reader.GetBool(),
                HostIsAttacker = reader.GetBool(),
            };
        }

        public static byte[] SerializeBattleLinkResult(BattleLinkResultPacket p)
        {
            // The result XML travels as one string between the battle ID and the ghost party ID;
            // all three fall back to "" when null.
            var writer = CreateWriter(PacketType.BattleLinkResult);
            writer.Put(p.BattleId ?? "");
            writer.Put(p.ResultXml ?? "");
            writer.Put(p.GhostPartyId ?? "");
            return writer.CopyData();
        }

        public static BattleLinkResultPacket DeserializeBattleLinkResult(byte[] data)
        {
            var reader = CreateReader(data);
            return new BattleLinkResultPacket
            {
                BattleId = reader.GetString(),
                ResultXml = reader.GetString(),
                GhostPartyId = reader.GetString(),
            };
        }

        public static byte[] SerializeBattleLinkAbort(BattleLinkAbortPacket p)
        {
            // Carries the battle ID and a reason string, both defaulting to "".
            var writer = CreateWriter(PacketType.BattleLinkAbort);
            writer.Put(p.BattleId ?? "");
            writer.Put(p.Reason ?? "");
            return writer.CopyData();
        }

        public static BattleLinkAbortPacket DeserializeBattleLinkAbort(byte[] data)
        {
            var reader = CreateReader(data);
            return new BattleLinkAbortPacket
            {
                BattleId = reader.GetString(),
                Reason = reader.GetString(),
            };
        }

        public static byte[] SerializeBattleLinkReady(BattleLinkReadyPacket p)
        {
            // Only the battle ID is sent. The mission-ended packet has the same body, so the
            // packet type given to CreateWriter is all that tells them apart.
            var writer = CreateWriter(PacketType.BattleLinkReady);
            writer.Put(p.BattleId ?? "");
            return writer.CopyData();
        }

        public static BattleLinkReadyPacket DeserializeBattleLinkReady(byte[] data)
        {
            var reader = CreateReader(data);
            return new BattleLinkReadyPacket
            {
                BattleId = reader.GetString()
            };
        }

        public static byte[] SerializeBattleLinkMissionEnded(BattleLinkMissionEndedPacket p)
        {
            // Has the same single-string body as the ready packet and is distinguished only by its
            // packet type.
            var writer = CreateWriter(PacketType.BattleLinkMissionEnded);
            writer.Put(p.BattleId ?? "");
            return writer.CopyData();
        }

        public static BattleLinkMissionEndedPacket DeserializeBattleLinkMissionEnded(byte[] data)
        {
            var reader = CreateReader(data);
            return new BattleLinkMissionEndedPacket
            {
                BattleId = reader.GetString()
            };
        }

        // SpNativeBattle scene identity

        public static byte[] SerializeSpNativeBattleSceneIdentity(BannerlordTogether.SpNativeBattle.SceneIdentityPacket p)
        {
            // The body has a fixed head, followed by groups marked v2 to v5 appended in order. The
            // writer always emits every group, while DeserializeSpNativeBattleSceneIdentity
            // accepts packets that stop after several of these groups.
            var writer = CreateWriter(PacketType.SpNativeBattleSceneIdentity);
            writer.Put(p.BattleId ?? "");
            writer.Put(p.SceneName ?? "");
            writer.Put(p.RandomTerrainSeed);
            writer.Put(p.PatchPosX);
            writer.Put(p.PatchPosY);
            writer.Put(p.PatchEncounterDir);
            writer.Put(p.TerrainType);
            // CampaignTimeTicks is read with GetLong, so it takes 8 bytes. BattleMode, further
            // down, is read as a single byte.
            writer.Put(p.CampaignTimeTicks);
            writer.Put(p.TimeOfDay);
            writer.Put(p.RainDensity);
            writer.Put(p.SnowDensity);
            writer.Put(p.HostIsAttacker);
            writer.Put(p.ClientIsHostAlly);
            writer.Put(p.BattleMode);
            writer.Put(p.NoDurableOutcome);

            // The attacker and defender party ID lists close the head. Each is a count followed by
            // the strings, with nulls sent as "".
            int atkCount = p.AttackerPartyStringIds?.Length ?? 0;
            writer.Put(atkCount);
            for (int i = 0; i < atkCount; i++) writer.Put(p.AttackerPartyStringIds[i] ?? "");

            int defCount = p.DefenderPartyStringIds?.Length ?? 0;
            writer.Put(defCount);
            for (int i = 0; i < defCount; i++) writer.Put(p.DefenderPartyStringIds[i] ?? "");

            // The trailing groups start here. Their order must match the nested EndOfData checks
            // in the reader, which treats each later group as optional.
            writer.Put(p.MissionKind);          // v2
            writer.Put(p.SettlementId ?? "");   // v2
            writer.Put(p.SceneUpgradeLevel);    // v3
            writer.Put(p.HasAnySiegeTower);     // v3
            writer.Put(p.IsSallyOut);           // v3
            writer.Put(p.IsReliefForceAttack);  // v3
            // Wall percentages are a count followed by floats, and a null array is sent as count
            // 0.
            int wallCount = p.WallHitPointPercentages?.Length ?? 0;
            writer.Put(wallCount);              // v3
            for (int i = 0; i < wallCount; i++) writer.Put(p.WallHitPointPercentages[i]);
            // Siege engines for each side are written through WriteSiegeEngines as a count
            // followed by four-field entries.
            PacketSerializer.WriteSiegeEngines(writer, p.AttackerSiegeEngines);           // v4
            PacketSerializer.WriteSiegeEngines(writer, p.DefenderSiegeEngines);           // v4
            writer.Put(p.HideoutIsAmbush);                                // v4
            {                                                             // v4
                // Troop IDs and counts travel as pairs, driven by the length of the ID array, and
                // a missing or shorter count array fills in 0. For example, IDs {a, b, c} with
                // counts {5} are written as 3, a, 5, b, 0, c, 0.
                int hideoutCount = p.HideoutTroopCharacterIds?.Length ?? 0;
                writer.Put(hideoutCount);
                for (int i = 0; i < hideoutCount; i++)
                {
                    writer.Put(p.HideoutTroopCharacterIds[i] ?? "");
                    writer.Put(p.HideoutTroopCounts != null && i < p.HideoutTroopCounts.Length ? p.HideoutTroopCounts[i] : 0);
                }
            }
            {                                                             // Bandit hideout LordsHall defenders
                // Follows the same pairing rule as the hideout troops and sits between them and
                // the atmosphere flag.
                int count = p.LordsHallDefenderTroopCharacterIds?.Length ?? 0;
                writer.Put(count);
                for (int i = 0; i < count; i++)
                {
                    writer.Put(p.LordsHallDefenderTroopCharacterIds[i] ?? "");
                    writer.Put(p.LordsHallDefenderTroopCounts != null && i < p.LordsHallDefenderTroopCounts.Length ? p.LordsHallDefenderTroopCounts[i] : 0);
                }
            }
            // This flag is written on its own; no snapshot data follows it at this point.
            writer.Put(p.HasAtmosphereSnapshot);                          // v4
            // Party reference arrays for each side, written through WritePartyRefs as a count
            // followed by the references.
            PacketSerializer.WritePartyRefs(writer, p.AttackerPartyRefs);               // v4
            PacketSerializer.WritePartyRefs(writer, p.DefenderPartyRefs);               // v4
            // SourceMapEventType is read back as a byte, and the three merged-siege interruption
            // fields follow it.
            writer.Put(p.SourceMapEventType);                             // v5
            writer.Put(p.IsMergedSiegeInterruption);
            writer.Put(p.MergedSiegeInterruptionSettlementId ?? "");
            writer.Put(p.MergedSiegeInterruptionClientParticipates);
            // The full-snapshot flag comes before the snapshot so the reader can decide whether to
            // read it. When the flag is false, nothing follows and the body ends.
            writer.Put(p.HasFullAtmosphereSnapshot);                   // v5
            if (p.HasFullAtmosphereSnapshot)
            {
                PacketSerializer.WriteAtmosphereSnapshot(writer, p.AtmosphereSnapshot);         // v5
            }

            return writer.CopyData();
        }

        /// <summary>
        /// Reads the head unconditionally, then walks the trailing groups and checks EndOfData
        /// before each one, so shorter packets still decode. For example, a packet that ends right
        /// after the wall percentages leaves the siege-engine arrays, HasAtmosphereSnapshot and
        /// HasFullAtmosphereSnapshot unassigned. HideoutIsAmbush is false, the troop and party-ref
        /// arrays are empty, and the v5 fields are 0, false and "".
        /// </summary>
        public static BannerlordTogether.SpNativeBattle.SceneIdentityPacket DeserializeSpNativeBattleSceneIdentity(byte[] data)
        {
            var reader = CreateReader(data);
            var p = new BannerlordTogether.SpNativeBattle.SceneIdentityPacket
            {
                BattleId = reader.GetString(),
                SceneName = reader.GetString(),
                RandomTerrainSeed = reader.GetInt(),
                PatchPosX = reader.GetFloat(),
                PatchPosY = reader.GetFloat(),
                PatchEncounterDir = reader.GetFloat(),
                TerrainType = reader.GetInt(),
                CampaignTimeTicks = reader.GetLong(),
                TimeOfDay = reader.GetFloat(),
                RainDensity = reader.GetFloat(),
                SnowDensity = reader.GetFloat(),
                HostIsAttacker = reader.GetBool(),
                ClientIsHostAlly = reader.GetBool(),
                BattleMode = reader.GetByte(),
                NoDurableOutcome = reader.GetBool()
            };

            // The party ID lists belong to the head and are read without an EndOfData check.
            int atkCount = ReadCount(reader);
            p.AttackerPartyStringIds = new string[atkCount];
            for (int i = 0; i < atkCount; i++) p.AttackerPartyStringIds[i] = reader.GetString();

            int defCount = ReadCount(reader);
            p.DefenderPartyStringIds = new string[defCount];
            for (int i = 0; i < defCount; i++) p.DefenderPartyStringIds[i] = reader.GetString();

            // v2 trailing fields. Short packets from a v1 mod default to 0 / "" so the client
            // treats the battle as a generic field encounter — exactly what v1 sent.
            if (!reader.EndOfData)
            {
                // MissionKind is read as a byte, matching the writer. Once any v2 data is present,
                // everything up to and including the wall percentages is read as one block.
                p.MissionKind = reader.GetByte();
                p.SettlementId = reader.GetString();
                // HideoutSettlementId receives the same value as SettlementId, and the branch with
                // no trailing data sets both to "".
                p.HideoutSettlementId = p.SettlementId;          // legacy alias
                // v3 siege trailing fields
                p.SceneUpgradeLevel = reader.GetInt();
                p.HasAnySiegeTower = reader.GetBool();
                p.IsSallyOut = reader.GetBool();
                p.IsReliefForceAttack = reader.GetBool();
                int wallCount = ReadCount(reader);
                p.WallHitPointPercentages = new float[wallCount];
                for (int i = 0; i < wallCount; i++) p.WallHitPointPercentages[i] = reader.GetFloat();
                // v4 siege engine and hideout troop trailing fields (absent in v3 packets)
                if (!reader.EndOfData)
                {
                    // Siege engines are read only when bytes remain after the walls. Otherwise
                    // both arrays keep whatever the new packet holds.
                    p.AttackerSiegeEngines = ReadSiegeEngines(reader);
                    p.DefenderSiegeEngines = ReadSiegeEngines(reader);
                }
                // ReadBoolIfAvailable returns false when no bytes remain, so HideoutIsAmbush needs
                // no separate branch.
                p.HideoutIsAmbush = ReadBoolIfAvailable(reader);
                if (!reader.EndOfData)
                {
                    // The ID and count arrays are allocated together from one count, so they
                    // always have equal length on the receiving side, whatever lengths the sender
                    // held.
                    int hideoutCount = ReadCount(reader);
                    p.HideoutTroopCharacterIds = new string[hideoutCount];
                    p.HideoutTroopCounts = new int[hideoutCount];
                    for (int i = 0; i < hideoutCount; i++)
                    {
                        p.HideoutTroopCharacterIds[i] = reader.GetString();
                        p.HideoutTroopCounts[i] = reader.GetInt();
                    }
                }
                else
                {
                    // When the hideout group is absent both fields become empty arrays, so they
                    // are never null after this method.
                    p.HideoutTroopCharacterIds = Array.Empty<string>();
                    p.HideoutTroopCounts = Array.Empty<int>();
                }
                if (!reader.EndOfData)
                {
                    int count = ReadCount(reader);
                    p.LordsHallDefenderTroopCharacterIds = new string[count];
                    p.LordsHallDefenderTroopCounts = new int[count];
                    for (int i = 0; i < count; i++)
                    {
                        p.LordsHallDefenderTroopCharacterIds[i] = reader.GetString();
                        p.LordsHallDefenderTroopCounts[i] = reader.GetInt();
                    }
                }
                else
                {
                    p.LordsHallDefenderTroopCharacterIds = Array.Empty<string>();
                    p.LordsHallDefenderTroopCounts = Array.Empty<int>();
                }
                // HasAtmosphereSnapshot is read only when bytes remain; otherwise it keeps
                // whatever the new packet holds.
                if (!reader.EndOfData)
                {
                    p.HasAtmosphereSnapshot = reader.GetBool();
                }
                // v4 BattlePartyRef arrays
                if (!reader.EndOfData)
                {
                    // Party refs are handled as a pair: both arrays are read once any byte is
                    // left, or both become empty.
                    p.AttackerPartyRefs = ReadPartyRefs(reader);
                    p.DefenderPartyRefs = ReadPartyRefs(reader);
                }
                else
                {
                    p.AttackerPartyRefs = Array.Empty<BattlePartyRef>();
                    p.DefenderPartyRefs = Array.Empty<BattlePartyRef>();
                }
                // v5 trailing fields
                if (!reader.EndOfData)
                {
                    // Inside the v5 group each later field is guarded again: the two bools through
                    // ReadBoolIfAvailable and the settlement ID by an EndOfData test. A packet
                    // that ends anywhere after SourceMapEventType therefore still decodes, with ""
                    // and false for whatever is missing.
                    p.SourceMapEventType = reader.GetByte();
                    p.IsMergedSiegeInterruption = ReadBoolIfAvailable(reader);
                    p.MergedSiegeInterruptionSettlementId = !reader.EndOfData ? reader.GetString() : "";
                    p.MergedSiegeInterruptionClientParticipates = ReadBoolIfAvailable(reader);
                }
                else
                {
                    // Sets explicit defaults for packets that stop before the v5 group.
                    p.SourceMapEventType = 0;
                    p.IsMergedSiegeInterruption = false;
                    p.MergedSiegeInterruptionSettlementId = "";
                    p.MergedSiegeInterruptionClientParticipates = false;
                }
                // v5 continuous atmosphere snapshot
                if (!reader.EndOfData)
                {
                    // The snapshot is read only when the flag is true and data remains. A true
                    // flag with no data left keeps HasFullAtmosphereSnapshot true and leaves
                    // AtmosphereSnapshot unassigned.
                    p.HasFullAtmosphereSnapshot = reader.GetBool();
                    if (p.HasFullAtmosphereSnapshot && !reader.EndOfData)
                    {
                        p.AtmosphereSnapshot = ReadAtmosphereSnapshot(reader);
                    }
                }
            }
            else
            {
                // With no trailing data at all, every trailing array is set to an empty array and
                // every trailing scalar to 0, false or "". The siege-engine arrays,
                // HasAtmosphereSnapshot and AtmosphereSnapshot are not touched.
                p.MissionKind = 0;
                p.SettlementId = "";
                p.HideoutSettlementId = "";
                p.WallHitPointPercentages = Array.Empty<float>();
                p.HideoutTroopCharacterIds = Array.Empty<string>();
                p.HideoutTroopCounts = Array.Empty<int>();
                p.LordsHallDefenderTroopCharacterIds = Array.Empty<string>();
                p.LordsHallDefenderTroopCounts = Array.Empty<int>();
                p.AttackerPartyRefs = Array.Empty<BattlePartyRef>();
                p.DefenderPartyRefs = Array.Empty<BattlePartyRef>();
                p.SourceMapEventType = 0;
                p.IsMergedSiegeInterruption = false;
                p.MergedSiegeInterruptionSettlementId = "";
                p.MergedSiegeInterruptionClientParticipates = false;
                p.HasFullAtmosphereSnapshot = false;
            }
            return p;
        }

        // ── private helpers shared by the scene-identity serializer above ──

        private static void WriteAtmosphereSnapshot(LiteNetLib.Utils.NetDataWriter w, BannerlordTogether.SpNativeBattle.SceneAtmosphereSnapshot a)
        {
            // Writes 44 values in an order that ReadAtmosphereSnapshot reads back one for one.
            // There is no count or marker inside the snapshot, so any field added here must be
            // added at the same position there. Seed is read back as a uint.
            w.Put(a.Seed);
            // Both atmosphere names fall back to "" when null, so the reader always gets a string.
            w.Put(a.AtmosphereName ?? "");
            w.Put(a.InterpolatedAtmosphereName ?? "");
            w.Put(a.SunAltitude);
            w.Put(a.SunAngle);
            w.Put(a.SunColorX);
            w.Put(a.SunColorY);
            w.Put(a.SunColorZ);
            w.Put(a.SunBrightness);
            w.Put(a.SunMaxBrightness);
            w.Put(a.SunSize);
            w.Put(a.SunRayStrength);
            w.Put(a.RainDensity);
            w.Put(a.SnowDensity);
            w.Put(a.AmbientEnvironmentMultiplier);
            w.Put(a.AmbientColorX);
            w.Put(a.AmbientColorY);
            w.Put(a.AmbientColorZ);
            w.Put(a.AmbientMieScatterStrength);
            w.Put(a.AmbientRayleighConstant);
            w.Put(a.FogDensity);
            w.Put(a.FogColorX);
            w.Put(a.FogColorY);
            w.Put(a.FogColorZ);
            w.Put(a.FogFalloff);
            w.Put(a.SkyBrightness);
            w.Put(a.NauticalWaveStrength);
            w.Put(a.NauticalWindVectorX);
            w.Put(a.NauticalWindVectorY);
            // The four nautical flags are read back with GetInt, so they travel as 4-byte ints
            // rather than one-byte bools.
            w.Put(a.NauticalCanUseLowAltitudeAtmosphere);
            w.Put(a.NauticalUseSceneWindDirection);
            w.Put(a.NauticalIsRiverBattle);
            w.Put(a.NauticalIsInsideStorm);
            w.Put(a.TimeOfDay);
            w.Put(a.NightTimeFactor);
            w.Put(a.DrynessFactor);
            w.Put(a.WinterTimeFactor);
            // Season is read with GetInt between two float groups, so changing its type on one
            // side shifts every later field.
            w.Put(a.Season);
            w.Put(a.AreaTemperature);
            w.Put(a.AreaHumidity);
            w.Put(a.PostProcessMinExposure);
            w.Put(a.PostProcessMaxExposure);
            w.Put(a.PostProcessBrightpassThreshold);
            w.Put(a.PostProcessMiddleGray);
        }

        /// <summary>
        /// Reads the snapshot written by WriteAtmosphereSnapshot. It is called only after the
        /// full-snapshot flag has been read as true and some data remains.
        /// </summary>
        private static BannerlordTogether.SpNativeBattle.SceneAtmosphereSnapshot ReadAtmosphereSnapshot(LiteNetLib.Utils.NetDataReader r)
        {
            return new BannerlordTogether.SpNativeBattle.SceneAtmosphereSnapshot
            {
                Seed = r.GetUInt(),
                AtmosphereName = r.GetString(),
                InterpolatedAtmosphereName = r.GetString(),
                SunAltitude = r.GetFloat(),
                SunAngle = r.GetFloat(),
                SunColorX = r.GetFloat(),
                SunColorY = r.GetFloat(),
                SunColorZ = r.GetFloat(),
                SunBrightness = r.GetFloat(),
                SunMaxBrightness = r.GetFloat(),
                SunSize = r.GetFloat(),
                SunRayStrength = r.GetFloat(),
                RainDensity = r.GetFloat(),
                SnowDensity = r.GetFloat(),
                AmbientEnvironmentMultiplier = r.GetFloat(),
                AmbientColorX = r.GetFloat(),
                AmbientColorY = r.GetFloat(),
                AmbientColorZ = r.GetFloat(),
                AmbientMieScatterStrength = r.GetFloat(),
                AmbientRayleighConstant = r.GetFloat(),
                FogDensity = r.GetFloat(),
                FogColorX = r.GetFloat(),
                FogColorY = r.GetFloat(),
                FogColorZ = r.GetFloat(),
                FogFalloff = r.GetFloat(),
                SkyBrightness = r.GetFloat(),
                NauticalWaveStrength = r.GetFloat(),
                NauticalWindVectorX = r.GetFloat(),
                NauticalWindVectorY = r.GetFloat(),
                NauticalCanUseLowAltitudeAtmosphere = r.GetInt(),
                NauticalUseSceneWindDirection = r.GetInt(),
                NauticalIsRiverBattle = r.GetInt(),
                NauticalIsInsideStorm = r.GetInt(),
                TimeOfDay = r.GetFloat(),
                NightTimeFactor = r.GetFloat(),
                DrynessFactor = r.GetFloat(),
                WinterTimeFactor = r.GetFloat(),
                Season = r.GetInt(),
                AreaTemperature = r.GetFloat(),
                AreaHumidity = r.GetFloat(),
                PostProcessMinExposure = r.GetFloat(),
                PostProcessMaxExposure = r.GetFloat(),
                PostProcessBrightpassThreshold = r.GetFloat(),
                PostProcessMiddleGray = r.GetFloat(),
            };
        }

        /// <summary>
        /// Writes an int count, then each reference through PutBattlePartyRef; a null array writes
        /// count 0 and nothing else.
        /// </summary>
        private static void WritePartyRefs(LiteNetLib.Utils.NetDataWriter w, BattlePartyRef[] refs)
        {
            int count = refs?.Length ?? 0;
            w.Put(count);
            for (int i = 0; i < count; i++) PutBattlePartyRef(w, refs[i]);
        }

        /// <summary>
        /// Reads the data written by WritePartyRefs and returns an empty array, not null, when the
        /// count is 0.
        /// </summary>
        private static BattlePartyRef[] ReadPartyRefs(LiteNetLib.Utils.NetDataReader r)
        {
            int count = ReadCount(r);
            var arr = new BattlePartyRef[count];
            for (int i = 0; i < count; i++) arr[i] = GetBattlePartyRef(r);
            return arr;
        }

        /// <summary>
        /// Each engine entry has a fixed shape: type ID string, int index, float hit points and
        /// float maximum, written in array order with a null type ID sent as "".
        /// </summary>
        private static void WriteSiegeEngines(LiteNetLib.Utils.NetDataWriter w, BannerlordTogether.SpNativeBattle.SceneSiegeEngineEntry[] entries)
        {
            int count = entries?.Length ?? 0;
            w.Put(count);
            for (int i = 0; i < count; i++)
            {
                w.Put(entries[i].SiegeEngineTypeId ?? "");
                w.Put(entries[i].Index);
                w.Put(entries[i].Hitpoints);
                w.Put(entries[i].MaxHitpoints);
            }
        }

        /// <summary>
        /// Rebuilds the engine list in the sender's array order and returns an empty array when the
        /// count is 0.
        /// </summary>
        private static BannerlordTogether.SpNativeBattle.SceneSiegeEngineEntry[] ReadSiegeEngines(LiteNetLib.Utils.NetDataReader r)
        {
            int count = ReadCount(r);
            var entries = new BannerlordTogether.SpNativeBattle.SceneSiegeEngineEntry[count];
            for (int i = 0; i < count; i++)
            {
                entries[i] = new BannerlordTogether.SpNativeBattle.SceneSiegeEngineEntry
                {
                    SiegeEngineTypeId = r.GetString(),
                    Index = r.GetInt(),
                    Hitpoints = r.GetFloat(),
                    MaxHitpoints = r.GetFloat(),
                };
            }
            return entries;
        }

        /// <summary>
        /// Returns false instead of reading when no byte is left, so optional trailing flags
        /// default without a separate EndOfData branch. It tests AvailableBytes directly rather
        /// than EndOfData.
        /// </summary>
        private static bool ReadBoolIfAvailable(LiteNetLib.Utils.NetDataReader r)
        {
            if (r.AvailableBytes < 1) return false;
            return r.GetBool();
        }
    }
}
