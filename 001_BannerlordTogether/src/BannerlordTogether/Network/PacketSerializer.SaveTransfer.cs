/*
 * Turns the save-transfer, character-roster, session-role, hero-creation and player-state packets
 * into byte arrays and back, using LiteNetLib's NetDataWriter and NetDataReader. Each Serialize
 * method starts a writer through CreateWriter with its PacketType, puts the packet's fields in a
 * fixed order and returns a copy of the written bytes. Each matching Deserialize method gets a
 * reader from CreateReader and must pull the same fields, with the same types, in the same order.
 * Null strings are written as empty strings, so a round trip turns null into an empty string.
 * Several packets read their trailing fields only while the reader still has data, and otherwise
 * fall back to 0, false or an empty string.
 */
using System;
using System.Linq;
using BannerlordTogether.Packets;
using LiteNetLib.Utils;

namespace BannerlordTogether.Network
{
    /// <summary>
    /// Packet serialization/deserialization using LiteNetLib's NetDataWriter/NetDataReader.
    /// </summary>
    public static partial class PacketSerializer
    {
        /// <summary>
        /// Writes the transfer header: name, total size, chunk size, hash and game id, then the
        /// hero-creation flag, the mode as one byte, the epoch and the selected slot. The last four
        /// fields come after the flag because DeserializeSaveTransferStart reads them as optional.
        /// Moving them earlier would shift every later read.
        /// </summary>
        public static byte[] SerializeSaveTransferStart(SaveTransferStartPacket pkt)
        {
            NetDataWriter w = CreateWriter(PacketType.SaveTransferStart);
            w.Put(pkt.SaveName ?? "");
            w.Put(pkt.TotalBytes);
            w.Put(pkt.ChunkSize);
            w.Put(pkt.Sha256 ?? "");
            w.Put(pkt.UniqueGameId ?? "");
            w.Put(pkt.RequiresClientHeroCreation);
            // Cast to byte because the reader takes exactly one byte for the mode.
            w.Put((byte)pkt.TransferMode);
            w.Put(pkt.TransferEpoch);
            w.Put(pkt.SelectedCharacterSlotId ?? "");
            w.Put(pkt.SelectedCharacterSlotIsEmpty);
            return w.CopyData();
        }

        /// <summary>
        /// Reads the fields in write order. TransferMode, TransferEpoch and the two slot fields are
        /// each read only if bytes remain. A payload that ends after RequiresClientHeroCreation
        /// yields mode 0, epoch 0, an empty slot id and false.
        /// </summary>
        public static SaveTransferStartPacket DeserializeSaveTransferStart(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            // The && short-circuits on EndOfData, so SelectedCharacterSlotIsEmpty becomes false
            // without touching the reader once the data has run out.
            return new SaveTransferStartPacket
            {
                SaveName = r.GetString(),
                TotalBytes = r.GetInt(),
                ChunkSize = r.GetInt(),
                Sha256 = r.GetString(),
                UniqueGameId = r.GetString(),
                RequiresClientHeroCreation = r.GetBool(),
                TransferMode = (SaveTransferMode)(r.EndOfData ? 0 : r.GetByte()),
                TransferEpoch = r.EndOfData ? 0 : r.GetInt(),
                SelectedCharacterSlotId = r.EndOfData ? "" : r.GetString(),
                SelectedCharacterSlotIsEmpty = !r.EndOfData && r.GetBool()
            };
        }

        /// <summary>
        /// Writes the protocol version, request id, epoch and hash, then a one-byte slot count
        /// followed by each slot through PutRosterSlotSummary.
        /// </summary>
        public static byte[] SerializeClientCharacterRosterSummary(ClientCharacterRosterSummaryPacket pkt)
        {
            NetDataWriter w = CreateWriter(PacketType.ClientCharacterRosterSummary);
            w.Put(pkt.ProtocolVersion);
            w.Put(pkt.RequestId);
            w.Put(pkt.RosterEpoch);
            w.Put(pkt.RosterHash ?? "");
            // A null Slots array counts as zero slots.
            int slotCount = pkt.Slots?.Length ?? 0;
            // At most six slots are sent, which also keeps the count within one byte. With eight
            // slots the count byte is 6 and the slots at indexes 6 and 7 are left out.
            if (slotCount > 6)
                slotCount = 6;
            w.Put((byte)slotCount);
            for (int i = 0; i < slotCount; i++)
                PutRosterSlotSummary(w, pkt.Slots[i]);
            return w.CopyData();
        }

        /// <summary>
        /// Reads the fixed header, then the slot list. A payload that ends after RosterHash gives
        /// an empty, non-null Slots array.
        /// </summary>
        public static ClientCharacterRosterSummaryPacket DeserializeClientCharacterRosterSummary(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            var pkt = new ClientCharacterRosterSummaryPacket
            {
                ProtocolVersion = r.GetByte(),
                RequestId = r.GetInt(),
                RosterEpoch = r.GetInt(),
                RosterHash = r.GetString()
            };
            int slotCount = r.EndOfData ? 0 : r.GetByte();
            // Mirrors the writer's cap: a count byte of 9 still reads only six slots, and any
            // bytes after them stay unread.
            if (slotCount > 6)
                slotCount = 6;
            pkt.Slots = new ClientCharacterRosterSlotSummaryPacket[slotCount];
            for (int i = 0; i < slotCount; i++)
                pkt.Slots[i] = ReadRosterSlotSummary(r);
            return pkt;
        }

        /// <summary>
        /// Writes the selection request. Kind goes last as one byte so the reader can default it to
        /// 0 when it is absent.
        /// </summary>
        public static byte[] SerializeClientCharacterSlotSelection(ClientCharacterSlotSelectionPacket pkt)
        {
            NetDataWriter w = CreateWriter(PacketType.ClientCharacterSlotSelection);
            w.Put(pkt.RequestId);
            w.Put(pkt.RosterEpoch);
            w.Put(pkt.RosterHash ?? "");
            w.Put(pkt.DisplayIndex);
            w.Put(pkt.SlotId ?? "");
            w.Put((byte)pkt.Kind);
            return w.CopyData();
        }

        /// <summary>
        /// Reads the fields in write order. Only Kind is optional, and it takes the enum's zero
        /// value when the payload ends after SlotId.
        /// </summary>
        public static ClientCharacterSlotSelectionPacket DeserializeClientCharacterSlotSelection(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            return new ClientCharacterSlotSelectionPacket
            {
                RequestId = r.GetInt(),
                RosterEpoch = r.GetInt(),
                RosterHash = r.GetString(),
                DisplayIndex = r.GetInt(),
                SlotId = r.GetString(),
                Kind = (ClientCharacterSlotSelectionKind)(r.EndOfData ? 0 : r.GetByte())
            };
        }

        /// <summary>
        /// Writes the result with the status as one byte. RosterEpoch, RosterHash and Message come
        /// after the fixed fields because the reader treats them as optional.
        /// </summary>
        public static byte[] SerializeClientCharacterSlotSelectionResult(ClientCharacterSlotSelectionResultPacket pkt)
        {
            NetDataWriter w = CreateWriter(PacketType.ClientCharacterSlotSelectionResult);
            w.Put(pkt.RequestId);
            w.Put((byte)pkt.Status);
            w.Put(pkt.DisplayIndex);
            w.Put(pkt.SlotId ?? "");
            w.Put(pkt.RequiresClientHeroCreation);
            w.Put(pkt.RosterEpoch);
            w.Put(pkt.RosterHash ?? "");
            w.Put(pkt.Message ?? "");
            return w.CopyData();
        }

        /// <summary>
        /// Status and the fields through RequiresClientHeroCreation are always read. A payload that
        /// stops there gives epoch 0 and an empty hash and message.
        /// </summary>
        public static ClientCharacterSlotSelectionResultPacket DeserializeClientCharacterSlotSelectionResult(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            return new ClientCharacterSlotSelectionResultPacket
            {
                RequestId = r.GetInt(),
                Status = (ClientCharacterSlotSelectionStatus)r.GetByte(),
                DisplayIndex = r.GetInt(),
                SlotId = r.GetString(),
                RequiresClientHeroCreation = r.GetBool(),
                RosterEpoch = r.EndOfData ? 0 : r.GetInt(),
                RosterHash = r.EndOfData ? "" : r.GetString(),
                Message = r.EndOfData ? "" : r.GetString()
            };
        }

        /// <summary>
        /// Writes one roster slot as ten fields, in the order ReadRosterSlotSummary reads them. No
        /// slot field is optional, so any change here must be made in both places.
        /// </summary>
        private static void PutRosterSlotSummary(NetDataWriter w, ClientCharacterRosterSlotSummaryPacket slot)
        {
            w.Put(slot.DisplayIndex);
            w.Put(slot.SlotId ?? "");
            w.Put(slot.IsPopulated);
            w.Put(slot.IsUnsafe);
            w.Put(slot.RestoreSuppressed);
            w.Put(slot.IsLocked);
            w.Put(slot.LockedByPeerId);
            w.Put(slot.DisplayName ?? "");
            w.Put(slot.Gold);
            w.Put(slot.ClanTier);
        }

        /// <summary>
        /// Reads one slot with no end-of-data guards, so every slot must be complete. The slot
        /// count in DeserializeClientCharacterRosterSummary decides how many times this runs.
        /// </summary>
        private static ClientCharacterRosterSlotSummaryPacket ReadRosterSlotSummary(NetDataReader r)
        {
            return new ClientCharacterRosterSlotSummaryPacket
            {
                DisplayIndex = r.GetInt(),
                SlotId = r.GetString(),
                IsPopulated = r.GetBool(),
                IsUnsafe = r.GetBool(),
                RestoreSuppressed = r.GetBool(),
                IsLocked = r.GetBool(),
                LockedByPeerId = r.GetInt(),
                DisplayName = r.GetString(),
                Gold = r.GetInt(),
                ClanTier = r.GetInt()
            };
        }

        /// <summary>
        /// Writes the chunk index, an explicit byte length, the raw chunk bytes and then the epoch.
        /// The length is put separately so the reader knows where the data stops and the epoch
        /// begins.
        /// </summary>
        public static byte[] SerializeSaveTransferChunk(SaveTransferChunkPacket pkt)
        {
            NetDataWriter w = CreateWriter(PacketType.SaveTransferChunk);
            w.Put(pkt.Index);
            // Null data is sent as length 0 with no bytes after it.
            int len = pkt.Data?.Length ?? 0;
            w.Put(len);
            if (len > 0)
                w.Put(pkt.Data);
            w.Put(pkt.TransferEpoch);
            return w.CopyData();
        }

        /// <summary>
        /// Reads the index and length, copies exactly that many bytes, then reads the optional
        /// epoch.
        /// </summary>
        public static SaveTransferChunkPacket DeserializeSaveTransferChunk(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            int index = r.GetInt();
            int len = r.GetInt();
            // Rejects a length larger than what remains before allocating. For example, a length
            // of 1000 in a packet with 200 bytes left throws instead of creating a 1000-byte
            // array.
            if (len > r.AvailableBytes)
                throw new ArgumentOutOfRangeException(nameof(data), "Chunk length exceeds packet size.");
            // A length of zero or less gives an empty array and reads nothing, which leaves the
            // reader positioned at the epoch.
            byte[] bytes = len > 0 ? new byte[len] : Array.Empty<byte>();
            if (len > 0)
                r.GetBytes(bytes, 0, len);
            return new SaveTransferChunkPacket
            {
                Index = index,
                Data = bytes,
                TransferEpoch = r.EndOfData ? 0 : r.GetInt()
            };
        }

        /// <summary>
        /// Writes the end-of-transfer marker: chunk count, hash and epoch.
        /// </summary>
        public static byte[] SerializeSaveTransferComplete(SaveTransferCompletePacket pkt)
        {
            NetDataWriter w = CreateWriter(PacketType.SaveTransferComplete);
            w.Put(pkt.TotalChunks);
            w.Put(pkt.Sha256 ?? "");
            w.Put(pkt.TransferEpoch);
            return w.CopyData();
        }

        /// <summary>
        /// The epoch is optional; a payload ending after Sha256 gives epoch 0.
        /// </summary>
        public static SaveTransferCompletePacket DeserializeSaveTransferComplete(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            return new SaveTransferCompletePacket
            {
                TotalChunks = r.GetInt(),
                Sha256 = r.GetString(),
                TransferEpoch = r.EndOfData ? 0 : r.GetInt()
            };
        }

        /// <summary>
        /// Writes the receiver's progress: chunks received, total chunks, hash and epoch.
        /// </summary>
        public static byte[] SerializeSaveTransferChunkAck(SaveTransferChunkAckPacket pkt)
        {
            NetDataWriter w = CreateWriter(PacketType.SaveTransferChunkAck);
            w.Put(pkt.ChunksReceived);
            w.Put(pkt.TotalChunks);
            w.Put(pkt.Sha256 ?? "");
            w.Put(pkt.TransferEpoch);
            return w.CopyData();
        }

        /// <summary>
        /// Reads the progress in write order, with the epoch defaulting to 0 when absent.
        /// </summary>
        public static SaveTransferChunkAckPacket DeserializeSaveTransferChunkAck(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            return new SaveTransferChunkAckPacket
            {
                ChunksReceived = r.GetInt(),
                TotalChunks = r.GetInt(),
                Sha256 = r.GetString(),
                TransferEpoch = r.EndOfData ? 0 : r.GetInt()
            };
        }

        /// <summary>
        /// Writes the final acknowledgement: success flag, game id, error text and epoch.
        /// </summary>
        public static byte[] SerializeSaveTransferAck(SaveTransferAckPacket pkt)
        {
            NetDataWriter w = CreateWriter(PacketType.SaveTransferAck);
            w.Put(pkt.Success);
            w.Put(pkt.UniqueGameId ?? "");
            w.Put(pkt.Error ?? "");
            w.Put(pkt.TransferEpoch);
            return w.CopyData();
        }

        /// <summary>
        /// Success, UniqueGameId and Error are required; only the epoch may be missing.
        /// </summary>
        public static SaveTransferAckPacket DeserializeSaveTransferAck(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            return new SaveTransferAckPacket
            {
                Success = r.GetBool(),
                UniqueGameId = r.GetString(),
                Error = r.GetString(),
                TransferEpoch = r.EndOfData ? 0 : r.GetInt()
            };
        }

        /// <summary>
        /// Writes the error text followed by the epoch.
        /// </summary>
        public static byte[] SerializeSaveTransferError(SaveTransferErrorPacket pkt)
        {
            NetDataWriter w = CreateWriter(PacketType.SaveTransferError);
            w.Put(pkt.Error ?? "");
            w.Put(pkt.TransferEpoch);
            return w.CopyData();
        }

        /// <summary>
        /// Error is required, and the epoch falls back to 0 when the payload ends after it.
        /// </summary>
        public static SaveTransferErrorPacket DeserializeSaveTransferError(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            return new SaveTransferErrorPacket
            {
                Error = r.GetString(),
                TransferEpoch = r.EndOfData ? 0 : r.GetInt()
            };
        }

        /// <summary>
        /// Writes the state, message and epoch in the order DeserializeSessionStatus reads them.
        /// </summary>
        public static byte[] SerializeSessionStatus(SessionStatusPacket pkt)
        {
            NetDataWriter w = CreateWriter(PacketType.SessionStatus);
            w.Put(pkt.State);
            w.Put(pkt.Message ?? "");
            w.Put(pkt.TransferEpoch);
            return w.CopyData();
        }

        /// <summary>
        /// State and Message are required; the epoch defaults to 0.
        /// </summary>
        public static SessionStatusPacket DeserializeSessionStatus(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            return new SessionStatusPacket
            {
                State = r.GetByte(),
                Message = r.GetString(),
                TransferEpoch = r.EndOfData ? 0 : r.GetInt()
            };
        }

        /// <summary>
        /// Writes the role as one byte, then the client version and display name.
        /// </summary>
        public static byte[] SerializeSessionRoleHello(SessionRoleHelloPacket pkt)
        {
            NetDataWriter w = CreateWriter(PacketType.SessionRoleHello);
            w.Put((byte)pkt.Role);
            w.Put(pkt.ClientVersion ?? "");
            w.Put(pkt.DisplayName ?? "");
            return w.CopyData();
        }

        /// <summary>
        /// The role byte goes through ToSessionRole, so an unexpected value becomes Unknown rather
        /// than an undefined enum value. Version and display name default to empty strings when
        /// missing. Because of the field order, a name can only be present if the version is.
        /// </summary>
        public static SessionRoleHelloPacket DeserializeSessionRoleHello(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            return new SessionRoleHelloPacket
            {
                Role = ToSessionRole(r.GetByte()),
                ClientVersion = r.EndOfData ? "" : r.GetString(),
                DisplayName = r.EndOfData ? "" : r.GetString()
            };
        }

        /// <summary>
        /// Writes the accepted role as one byte and an optional message.
        /// </summary>
        public static byte[] SerializeSessionRoleAccepted(SessionRoleAcceptedPacket pkt)
        {
            NetDataWriter w = CreateWriter(PacketType.SessionRoleAccepted);
            w.Put((byte)pkt.Role);
            w.Put(pkt.Message ?? "");
            return w.CopyData();
        }

        /// <summary>
        /// Uses the same role mapping as the hello packet; the message is empty when absent.
        /// </summary>
        public static SessionRoleAcceptedPacket DeserializeSessionRoleAccepted(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            return new SessionRoleAcceptedPacket
            {
                Role = ToSessionRole(r.GetByte()),
                Message = r.EndOfData ? "" : r.GetString()
            };
        }

        /// <summary>
        /// Writes the rejected role as one byte and the reason.
        /// </summary>
        public static byte[] SerializeSessionRoleRejected(SessionRoleRejectedPacket pkt)
        {
            NetDataWriter w = CreateWriter(PacketType.SessionRoleRejected);
            w.Put((byte)pkt.Role);
            w.Put(pkt.Reason ?? "");
            return w.CopyData();
        }

        /// <summary>
        /// The role is mapped through ToSessionRole, and the reason defaults to an empty string.
        /// </summary>
        public static SessionRoleRejectedPacket DeserializeSessionRoleRejected(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            return new SessionRoleRejectedPacket
            {
                Role = ToSessionRole(r.GetByte()),
                Reason = r.EndOfData ? "" : r.GetString()
            };
        }

        /// <summary>
        /// Maps a wire byte to a role and passes only 1 and 2 through. A byte of 2 gives
        /// (CoopSessionRole)2, while 0, 3 or 255 give CoopSessionRole.Unknown.
        /// </summary>
        private static CoopSessionRole ToSessionRole(byte value)
        {
            if (value != 1 && value != 2)
                return CoopSessionRole.Unknown;
            return (CoopSessionRole)value;
        }

        /// <summary>
        /// Writes only the Force flag.
        /// </summary>
        public static byte[] SerializeHeroCreationRequest(HeroCreationRequestPacket pkt)
        {
            NetDataWriter w = CreateWriter(PacketType.HeroCreationRequest);
            w.Put(pkt.Force);
            return w.CopyData();
        }

        /// <summary>
        /// Reads the single Force flag, which is required.
        /// </summary>
        public static HeroCreationRequestPacket DeserializeHeroCreationRequest(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            return new HeroCreationRequestPacket
            {
                Force = r.GetBool()
            };
        }

        /// <summary>
        /// Writes the hero's identity, appearance, equipment and clan fields, then two counted
        /// lists. Attributes are written as id and value, skills as id, value and focus. Each
        /// list's count comes from its id array, so the value arrays must be at least that long.
        /// </summary>
        public static byte[] SerializeHeroCreationData(HeroCreationDataPacket pkt)
        {
            NetDataWriter w = CreateWriter(PacketType.HeroCreationData);
            w.Put(pkt.FullName ?? "");
            w.Put(pkt.ShortName ?? "");
            w.Put(pkt.IsFemale);
            w.Put(pkt.CultureId ?? "");
            w.Put(pkt.BodyPropertiesXml ?? "");
            w.Put(pkt.Age);
            w.Put(pkt.BattleEquipmentCode ?? "");
            w.Put(pkt.CivilianEquipmentCode ?? "");
            w.Put(pkt.BannerCode ?? "");
            w.Put(pkt.ClanName ?? "");
            w.Put(pkt.ClanInformalName ?? "");
            w.Put(pkt.ClanCultureId ?? "");
            w.Put(pkt.ClanBannerCode ?? "");
            w.Put(pkt.ClanRenown);
            w.Put(pkt.ClanInfluence);
            w.Put(pkt.UnspentAttributePoints);
            w.Put(pkt.UnspentFocusPoints);
            // A null AttributeIds array is written as zero entries.
            int attributeCount = pkt.AttributeIds?.Length ?? 0;
            w.Put(attributeCount);
            for (int i = 0; i < attributeCount; i++)
            {
                w.Put(pkt.AttributeIds[i] ?? "");
                w.Put(pkt.AttributeValues[i]);
            }
            // Skills follow the same pattern, with three parallel arrays indexed by position.
            int skillCount = pkt.SkillIds?.Length ?? 0;
            w.Put(skillCount);
            for (int i = 0; i < skillCount; i++)
            {
                w.Put(pkt.SkillIds[i] ?? "");
                w.Put(pkt.SkillValues[i]);
                w.Put(pkt.SkillFocuses[i]);
            }
            return w.CopyData();
        }

        /// <summary>
        /// Reads the fixed fields in write order, none of them optional. Then it reads the two
        /// lists, each sized by a count checked in ReadHeroCreationEntryCount.
        /// </summary>
        public static HeroCreationDataPacket DeserializeHeroCreationData(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            var pkt = new HeroCreationDataPacket
            {
                FullName = r.GetString(),
                ShortName = r.GetString(),
                IsFemale = r.GetBool(),
                CultureId = r.GetString(),
                BodyPropertiesXml = r.GetString(),
                Age = r.GetFloat(),
                BattleEquipmentCode = r.GetString(),
                CivilianEquipmentCode = r.GetString(),
                BannerCode = r.GetString(),
                ClanName = r.GetString(),
                ClanInformalName = r.GetString(),
                ClanCultureId = r.GetString(),
                ClanBannerCode = r.GetString(),
                ClanRenown = r.GetFloat(),
                ClanInfluence = r.GetFloat(),
                UnspentAttributePoints = r.GetInt(),
                UnspentFocusPoints = r.GetInt()
            };
            // The arrays are allocated only after the count passes its check.
            int attributeCount = ReadHeroCreationEntryCount(r);
            pkt.AttributeIds = new string[attributeCount];
            pkt.AttributeValues = new int[attributeCount];
            for (int i = 0; i < attributeCount; i++)
            {
                pkt.AttributeIds[i] = r.GetString();
                pkt.AttributeValues[i] = r.GetInt();
            }
            int skillCount = ReadHeroCreationEntryCount(r);
            pkt.SkillIds = new string[skillCount];
            pkt.SkillValues = new int[skillCount];
            pkt.SkillFocuses = new int[skillCount];
            for (int i = 0; i < skillCount; i++)
            {
                pkt.SkillIds[i] = r.GetString();
                pkt.SkillValues[i] = r.GetInt();
                pkt.SkillFocuses[i] = r.GetInt();
            }
            return pkt;
        }

        /// <summary>
        /// Reads a list count and rejects negatives and any count larger than the bytes left, since
        /// every entry takes at least one byte. A count of 50000 with 300 bytes remaining throws
        /// rather than allocating 50000-element arrays.
        /// </summary>
        private static int ReadHeroCreationEntryCount(NetDataReader r)
        {
            int count = r.GetInt();
            if (count < 0 || count > r.AvailableBytes)
                throw new ArgumentOutOfRangeException(nameof(count), "Entry count exceeds packet size.");
            return count;
        }

        /// <summary>
        /// Writes only the ForceFresh flag.
        /// </summary>
        public static byte[] SerializeClientPlayerStateRequest(ClientPlayerStateRequestPacket pkt)
        {
            NetDataWriter w = CreateWriter(PacketType.ClientPlayerStateRequest);
            w.Put(pkt.ForceFresh);
            return w.CopyData();
        }

        /// <summary>
        /// Reads the single required ForceFresh flag.
        /// </summary>
        public static ClientPlayerStateRequestPacket DeserializeClientPlayerStateRequest(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            return new ClientPlayerStateRequestPacket { ForceFresh = r.GetBool() };
        }

        /// <summary>
        /// Writes the live state of the player's hero and party in one fixed sequence. It starts
        /// with scalar hero and party fields, then counted lists for party members, prisoners,
        /// items, skills, attributes, perks, workshops, companions and troop experience. Flags for
        /// encounters, army, captivity, siege and clan service follow. Each list is a count
        /// followed by its entries, so a reader must walk the same sequence to stay aligned.
        /// </summary>
        public static byte[] SerializeClientPlayerStateData(ClientPlayerStateDataPacket pkt)
        {
            NetDataWriter w = CreateWriter(PacketType.ClientPlayerStateData);

            w.Put(pkt.UnsupportedDueToCaptivity);
            w.Put(pkt.HeroGold);
            w.Put(pkt.HeroCurrentHitPoints);
            w.Put(pkt.PartyCurrentSettlementId ?? "");
            w.Put(pkt.PartyPositionX);
            w.Put(pkt.PartyPositionY);

            // The count comes from the troop id array alone. The count and wounded arrays are
            // indexed with it, so they must be at least as long.
            int partyCount = pkt.PartyMemberTroopIds?.Length ?? 0;
            w.Put(partyCount);
            for (int i = 0; i < partyCount; i++)
            {
                w.Put(pkt.PartyMemberTroopIds[i] ?? "");
                w.Put(pkt.PartyMemberCounts[i]);
                w.Put(pkt.PartyMemberWounded[i]);
            }

            // Prisoners use the same three-array layout as party members.
            int prisonerCount = pkt.PartyPrisonerTroopIds?.Length ?? 0;
            w.Put(prisonerCount);
            for (int i = 0; i < prisonerCount; i++)
            {
                w.Put(pkt.PartyPrisonerTroopIds[i] ?? "");
                w.Put(pkt.PartyPrisonerCounts[i]);
                w.Put(pkt.PartyPrisonerWounded[i]);
            }

            // Each item writes id, count and modifier id; a null modifier id goes out as an empty
            // string.
            int itemCount = pkt.PartyItemIds?.Length ?? 0;
            w.Put(itemCount);
            for (int i = 0; i < itemCount; i++)
            {
                w.Put(pkt.PartyItemIds[i] ?? "");
                w.Put(pkt.PartyItemCounts[i]);
                w.Put(pkt.PartyItemModifierIds[i] ?? "");
            }

            // Four parallel skill arrays, sized by LiveSkillIds.
            int skillCount = pkt.LiveSkillIds?.Length ?? 0;
            w.Put(skillCount);
            for (int i = 0; i < skillCount; i++)
            {
                w.Put(pkt.LiveSkillIds[i] ?? "");
                w.Put(pkt.LiveSkillValues[i]);
                w.Put(pkt.LiveSkillXpProgress[i]);
                w.Put(pkt.LiveSkillFocuses[i]);
            }

            // Attributes are id and value pairs, followed by the two unspent point totals outside
            // the list.
            int attrCount = pkt.LiveAttributeIds?.Length ?? 0;
            w.Put(attrCount);
            for (int i = 0; i < attrCount; i++)
            {
                w.Put(pkt.LiveAttributeIds[i] ?? "");
                w.Put(pkt.LiveAttributeValues[i]);
            }
            w.Put(pkt.LiveUnspentAttributePoints);
            w.Put(pkt.LiveUnspentFocusPoints);

            // Perks are a counted list of ids only.
            int perkCount = pkt.LivePerkIds?.Length ?? 0;
            w.Put(perkCount);
            for (int i = 0; i < perkCount; i++)
            {
                w.Put(pkt.LivePerkIds[i] ?? "");
            }

            w.Put(pkt.LiveBattleEquipmentCode ?? "");
            w.Put(pkt.LiveCivilianEquipmentCode ?? "");
            w.Put(pkt.LiveBannerCode ?? "");

            // The workshop count is the length of the shortest of the four arrays, with a null
            // array counting as 0, so indexing stays inside all of them. With 3 settlement ids and
            // 2 entries in each other array, two workshops are written and the third id is
            // dropped.
            int workshopCount = Math.Min(
                pkt.OwnedWorkshopSettlementIds?.Length ?? 0,
                Math.Min(pkt.OwnedWorkshopIndexes?.Length ?? 0, Math.Min(pkt.OwnedWorkshopTypeIds?.Length ?? 0, pkt.OwnedWorkshopCapitals?.Length ?? 0)));
            w.Put(workshopCount);
            for (int i = 0; i < workshopCount; i++)
            {
                w.Put(pkt.OwnedWorkshopSettlementIds[i] ?? "");
                w.Put(pkt.OwnedWorkshopIndexes[i]);
                w.Put(pkt.OwnedWorkshopTypeIds[i] ?? "");
                w.Put(pkt.OwnedWorkshopCapitals[i]);
            }

            w.Put(pkt.LiveSpouseHeroId ?? "");

            // The same rule applies across the eleven companion arrays: the smallest length wins.
            // If any one array is null, no companions are written at all.
            int companionCount = new[]
            {
                pkt.CompanionHeroIds?.Length ?? 0,
                pkt.CompanionNames?.Length ?? 0,
                pkt.CompanionFirstNames?.Length ?? 0,
                pkt.CompanionTemplateIds?.Length ?? 0,
                pkt.CompanionIsFemale?.Length ?? 0,
                pkt.CompanionCultureIds?.Length ?? 0,
                pkt.CompanionAges?.Length ?? 0,
                pkt.CompanionBodyPropertiesXml?.Length ?? 0,
                pkt.CompanionBattleEquipmentCodes?.Length ?? 0,
                pkt.CompanionCivilianEquipmentCodes?.Length ?? 0,
                pkt.CompanionInMainParty?.Length ?? 0
            }.Min();
            w.Put(companionCount);
            for (int i = 0; i < companionCount; i++)
            {
                w.Put(pkt.CompanionHeroIds[i] ?? "");
                w.Put(pkt.CompanionNames[i] ?? "");
                w.Put(pkt.CompanionFirstNames[i] ?? "");
                w.Put(pkt.CompanionTemplateIds[i] ?? "");
                w.Put(pkt.CompanionIsFemale[i]);
                w.Put(pkt.CompanionCultureIds[i] ?? "");
                w.Put(pkt.CompanionAges[i]);
                w.Put(pkt.CompanionBodyPropertiesXml[i] ?? "");
                w.Put(pkt.CompanionBattleEquipmentCodes[i] ?? "");
                w.Put(pkt.CompanionCivilianEquipmentCodes[i] ?? "");
                w.Put(pkt.CompanionInMainParty[i]);
            }
            // Each status flag is paired with the id it refers to. Ids are written as empty
            // strings when null, whatever the flag says.
            w.Put(pkt.ActiveEncounter);
            w.Put(pkt.ActiveEncounterId ?? "");
            w.Put(pkt.ActiveMapEvent);
            w.Put(pkt.ActiveMapEventId ?? "");
            w.Put(pkt.InArmy);
            w.Put(pkt.ArmyLeaderPartyId ?? "");
            w.Put(pkt.IsPrisoner);
            w.Put(pkt.PrisonerPartyId ?? "");
            w.Put(pkt.IsFugitive);
            w.Put(pkt.InSiegeOrRaid);
            w.Put(pkt.SiegeOrRaidSettlementId ?? "");
            w.Put(pkt.PlayerClanStateCaptured);
            w.Put(pkt.PlayerClanKingdomId ?? "");
            w.Put(pkt.PlayerClanIsUnderMercenaryService);
            w.Put(pkt.PlayerClanMercenaryAwardMultiplier);
            w.Put(pkt.PlayerClanRenown);
            w.Put(pkt.PlayerClanTier);
            w.Put(pkt.PlayerClanInfluence);
            w.Put(pkt.PlayerClanCurrentTotalStrength);
            w.Put(pkt.PlayerClanShouldStayInKingdomUntilHours);
            w.Put(pkt.PlayerClanLastFactionChangeTimeHours);
            w.Put(pkt.PlayerClanMercenaryServiceNextRenewalDay);

            // Experience entries are bounded by the shorter of the troop id and xp arrays, so 4
            // ids with 3 values writes 3 pairs.
            int xpCount = Math.Min(pkt.PartyMemberXpTroopIds?.Length ?? 0, pkt.PartyMemberXp?.Length ?? 0);
            w.Put(xpCount);
            for (int i = 0; i < xpCount; i++)
            {
                w.Put(pkt.PartyMemberXpTroopIds[i] ?? "");
                w.Put(pkt.PartyMemberXp[i]);
            }

            // Level and total experience close the packet after the experience list.
            w.Put(pkt.LiveHeroLevel);
            w.Put(pkt.LiveHeroTotalXp);

            return w.CopyData();
        }
    }
}
