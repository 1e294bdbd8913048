/*
 * Converts between packet objects and LiteNetLib byte buffers for player state, player-to-player
 * trade, the interaction picker, duels, chat, crafted items, and town, village and raid snapshots.
 * Most Serialize methods start a buffer with CreateWriter and a PacketType, then write fields with
 * Put in a fixed order. The matching Deserialize method opens the buffer with CreateReader and
 * must read the same fields in the same order and width. This file's own lists are sent as a count
 * followed by entries, and on read each count passes ReadEntryCount before any array is allocated.
 * Trailing fields that a sender may omit are read only while EndOfData is false, so they keep
 * their defaults when absent.
 */
using BannerlordTogether.Packets;
using LiteNetLib.Utils;
using System.Text;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace BannerlordTogether.Network
{
    public static partial class PacketSerializer
    {
        /// <summary>
        /// Reads an int entry count and rejects it unless it is non-negative and small enough that
        /// that many entries of at least minBytesPerEntry bytes could fit in the bytes still
        /// unread. This bounds array allocation before any loop runs, but says nothing about the
        /// entries' real contents. Zero passes and gives empty arrays. minBytesPerEntry must be
        /// positive, since it is used as a divisor.
        /// </summary>
        private static int ReadEntryCount(NetDataReader reader, int minBytesPerEntry)
        {
            int count = reader.GetInt();
            // Dividing cannot overflow, unlike count * minBytesPerEntry, yet for non-negative
            // integers the test is exactly count * minBytesPerEntry <= available bytes. Example:
            // 55 bytes left with a floor of 10 gives 55 / 10 = 5, so counts 0 to 5 pass and 6
            // throws.
            if (count < 0 || count > reader.AvailableBytes / minBytesPerEntry)
            {
                throw new System.IO.InvalidDataException("Entry count exceeds packet length.");
            }
            return count;
        }

        /// <summary>
        /// Reads a client's full player-state report. A bad value in the header or the three party
        /// lists throws out of this method. Everything from skills onward sits in nested try
        /// blocks, so an exception there is absorbed, and each catch level resets some fields of
        /// its own section. Inside the workshop block, the later groups are each guarded by
        /// EndOfData, so a buffer that simply ends early leaves those fields at their defaults
        /// without entering a catch.
        /// </summary>
        public static ClientPlayerStateDataPacket DeserializeClientPlayerStateData(byte[] data)
        {
            NetDataReader reader = PacketSerializer.CreateReader(data);
            // Fixed header read in this exact order: captivity flag, gold, hit points, settlement
            // id, then X and Y position. A sender must write the same sequence.
            ClientPlayerStateDataPacket clientPlayerStateDataPacket = new ClientPlayerStateDataPacket
            {
                UnsupportedDueToCaptivity = reader.GetBool(),
                HeroGold = reader.GetInt(),
                HeroCurrentHitPoints = reader.GetInt(),
                PartyCurrentSettlementId = reader.GetString(),
                PartyPositionX = reader.GetFloat(),
                PartyPositionY = reader.GetFloat()
            };
            //============PARTY==============
            int num = ReadEntryCount(reader, 10);
            // Members, prisoners and items are each stored as parallel arrays sharing one index,
            // so entry i of the ids, counts and wounded arrays describes one troop. The floor of
            // 10 counts a string as 2 bytes, an int or float as 4 and a bool as 1. Every
            // ReadEntryCount floor in this file follows that accounting.
            clientPlayerStateDataPacket.PartyMemberTroopIds = new string[num];
            clientPlayerStateDataPacket.PartyMemberCounts = new int[num];
            clientPlayerStateDataPacket.PartyMemberWounded = new int[num];
            for (int i = 0; i < num; i++)
            {
                clientPlayerStateDataPacket.PartyMemberTroopIds[i] = reader.GetString();
                clientPlayerStateDataPacket.PartyMemberCounts[i] = reader.GetInt();
                clientPlayerStateDataPacket.PartyMemberWounded[i] = reader.GetInt();
            }
            // Prisoners use the same three-field layout and 10-byte floor as members.
            int num2 = ReadEntryCount(reader, 10);
            clientPlayerStateDataPacket.PartyPrisonerTroopIds = new string[num2];
            clientPlayerStateDataPacket.PartyPrisonerCounts = new int[num2];
            clientPlayerStateDataPacket.PartyPrisonerWounded = new int[num2];
            for (int i2 = 0; i2 < num2; i2++)
            {
                clientPlayerStateDataPacket.PartyPrisonerTroopIds[i2] = reader.GetString();
                clientPlayerStateDataPacket.PartyPrisonerCounts[i2] = reader.GetInt();
                clientPlayerStateDataPacket.PartyPrisonerWounded[i2] = reader.GetInt();
            }
            // Item entries are id, count and modifier id: two strings and an int, hence 2 + 4 + 2
            // = 8.
            int num3 = ReadEntryCount(reader, 8);
            clientPlayerStateDataPacket.PartyItemIds = new string[num3];
            clientPlayerStateDataPacket.PartyItemCounts = new int[num3];
            clientPlayerStateDataPacket.PartyItemModifierIds = new string[num3];
            for (int i3 = 0; i3 < num3; i3++)
            {
                clientPlayerStateDataPacket.PartyItemIds[i3] = reader.GetString();
                clientPlayerStateDataPacket.PartyItemCounts[i3] = reader.GetInt();
                clientPlayerStateDataPacket.PartyItemModifierIds[i3] = reader.GetString();
            }
            //============SKILLS==============
            try {
                // Start of the skill section. An exception from here down that no inner block
                // catches lands in the outermost empty catch, which keeps every field already
                // filled; arrays allocated before the failure may then hold null or zero entries.
                // Each skill is an id plus value, XP progress and focus: 2 + 4 + 4 + 4 = 14.
                int num4 = ReadEntryCount(reader, 14);
                clientPlayerStateDataPacket.LiveSkillIds = new string[num4];
                clientPlayerStateDataPacket.LiveSkillValues = new int[num4];
                clientPlayerStateDataPacket.LiveSkillXpProgress = new int[num4];
                clientPlayerStateDataPacket.LiveSkillFocuses = new int[num4];
                for (int i4 = 0; i4 < num4; i4++)
                {
                    clientPlayerStateDataPacket.LiveSkillIds[i4] = reader.GetString();
                    clientPlayerStateDataPacket.LiveSkillValues[i4] = reader.GetInt();
                    clientPlayerStateDataPacket.LiveSkillXpProgress[i4] = reader.GetInt();
                    clientPlayerStateDataPacket.LiveSkillFocuses[i4] = reader.GetInt();
                }

                // Attribute entries are an id and an int value. The two unspent point totals after
                // the list are single ints, not part of any list.
                int num5 = ReadEntryCount(reader, 6);
                clientPlayerStateDataPacket.LiveAttributeIds = new string[num5];
                clientPlayerStateDataPacket.LiveAttributeValues = new int[num5];
                for (int i5 = 0; i5 < num5; i5++)
                {
                    clientPlayerStateDataPacket.LiveAttributeIds[i5] = reader.GetString();
                    clientPlayerStateDataPacket.LiveAttributeValues[i5] = reader.GetInt();
                }

                clientPlayerStateDataPacket.LiveUnspentAttributePoints = reader.GetInt();
                clientPlayerStateDataPacket.LiveUnspentFocusPoints = reader.GetInt();

                // Perks are bare id strings, so the floor is the 2 bytes of one string.
                int num6 = ReadEntryCount(reader, 2);
                clientPlayerStateDataPacket.LivePerkIds = new string[num6];
                for (int i6 = 0; i6 < num6; i6++)
                {
                    clientPlayerStateDataPacket.LivePerkIds[i6] = reader.GetString();
                }
                //============EQUIPMENT==============
                try {
                    // If reading any of these three strings throws, the middle catch sets all
                    // three, plus the spouse id, to empty strings, overwriting any that were
                    // already read.
                    clientPlayerStateDataPacket.LiveBattleEquipmentCode = reader.GetString();
                    clientPlayerStateDataPacket.LiveCivilianEquipmentCode = reader.GetString();
                    clientPlayerStateDataPacket.LiveBannerCode = reader.GetString();
                    //============OWNED WORKSHOPS==============
                    try {
                        // Workshop entries are settlement id, index, type id and capital (2 + 4 +
                        // 2 + 4 = 12). A failure here or in any later group of this block goes to
                        // the innermost catch, not the equipment one.
                        int wsCount = ReadEntryCount(reader, 12);
                        clientPlayerStateDataPacket.OwnedWorkshopSettlementIds = new string[wsCount];
                        clientPlayerStateDataPacket.OwnedWorkshopIndexes = new int[wsCount];
                        clientPlayerStateDataPacket.OwnedWorkshopTypeIds = new string[wsCount];
                        clientPlayerStateDataPacket.OwnedWorkshopCapitals = new int[wsCount];
                        for (int wi = 0; wi < wsCount; wi++)
                        {
                            clientPlayerStateDataPacket.OwnedWorkshopSettlementIds[wi] = reader.GetString();
                            clientPlayerStateDataPacket.OwnedWorkshopIndexes[wi] = reader.GetInt();
                            clientPlayerStateDataPacket.OwnedWorkshopTypeIds[wi] = reader.GetString();
                            clientPlayerStateDataPacket.OwnedWorkshopCapitals[wi] = reader.GetInt();
                        }
                        // Spouse hero (optional - may not be present in old clients)
                        if (!reader.EndOfData) clientPlayerStateDataPacket.LiveSpouseHeroId = reader.GetString();
                        // Companions
                        if (!reader.EndOfData) {
                            // Read only if bytes remain after the spouse id. Each companion fills
                            // eleven parallel arrays in the order below, and its 22-byte floor is
                            // eight strings, two bools and one float.
                            int compCount = ReadEntryCount(reader, 22);
                            clientPlayerStateDataPacket.CompanionHeroIds = new string[compCount];
                            clientPlayerStateDataPacket.CompanionNames = new string[compCount];
                            clientPlayerStateDataPacket.CompanionFirstNames = new string[compCount];
                            clientPlayerStateDataPacket.CompanionTemplateIds = new string[compCount];
                            clientPlayerStateDataPacket.CompanionIsFemale = new bool[compCount];
                            clientPlayerStateDataPacket.CompanionCultureIds = new string[compCount];
                            clientPlayerStateDataPacket.CompanionAges = new float[compCount];
                            clientPlayerStateDataPacket.CompanionBodyPropertiesXml = new string[compCount];
                            clientPlayerStateDataPacket.CompanionBattleEquipmentCodes = new string[compCount];
                            clientPlayerStateDataPacket.CompanionCivilianEquipmentCodes = new string[compCount];
                            clientPlayerStateDataPacket.CompanionInMainParty = new bool[compCount];
                            for (int ci = 0; ci < compCount; ci++) {
                                clientPlayerStateDataPacket.CompanionHeroIds[ci] = reader.GetString();
                                clientPlayerStateDataPacket.CompanionNames[ci] = reader.GetString();
                                clientPlayerStateDataPacket.CompanionFirstNames[ci] = reader.GetString();
                                clientPlayerStateDataPacket.CompanionTemplateIds[ci] = reader.GetString();
                                clientPlayerStateDataPacket.CompanionIsFemale[ci] = reader.GetBool();
                                clientPlayerStateDataPacket.CompanionCultureIds[ci] = reader.GetString();
                                clientPlayerStateDataPacket.CompanionAges[ci] = reader.GetFloat();
                                clientPlayerStateDataPacket.CompanionBodyPropertiesXml[ci] = reader.GetString();
                                clientPlayerStateDataPacket.CompanionBattleEquipmentCodes[ci] = reader.GetString();
                                clientPlayerStateDataPacket.CompanionCivilianEquipmentCodes[ci] = reader.GetString();
                                clientPlayerStateDataPacket.CompanionInMainParty[ci] = reader.GetBool();
                            }
                        }
                        // Encounter/Combat/War/Captivity (optional — older clients do not send these)
                        if (!reader.EndOfData) {
                            // The encounter, army, captivity and siege group passes one EndOfData
                            // check and then reads all eleven values unconditionally. A sender
                            // must write the whole group or none of it.
                            clientPlayerStateDataPacket.ActiveEncounter = reader.GetBool();
                            clientPlayerStateDataPacket.ActiveEncounterId = reader.GetString();
                            clientPlayerStateDataPacket.ActiveMapEvent = reader.GetBool();
                            clientPlayerStateDataPacket.ActiveMapEventId = reader.GetString();
                            clientPlayerStateDataPacket.InArmy = reader.GetBool();
                            clientPlayerStateDataPacket.ArmyLeaderPartyId = reader.GetString();
                            clientPlayerStateDataPacket.IsPrisoner = reader.GetBool();
                            clientPlayerStateDataPacket.PrisonerPartyId = reader.GetString();
                            clientPlayerStateDataPacket.IsFugitive = reader.GetBool();
                            clientPlayerStateDataPacket.InSiegeOrRaid = reader.GetBool();
                            clientPlayerStateDataPacket.SiegeOrRaidSettlementId = reader.GetString();
                        }
                        if (!reader.EndOfData) {
                            // Clan group, entered only if bytes remain. Its first ten values are
                            // read as one unit, while the mercenary renewal day after them has its
                            // own EndOfData guard, so a sender may stop just before it.
                            clientPlayerStateDataPacket.PlayerClanStateCaptured = reader.GetBool();
                            clientPlayerStateDataPacket.PlayerClanKingdomId = reader.GetString();
                            clientPlayerStateDataPacket.PlayerClanIsUnderMercenaryService = reader.GetBool();
                            clientPlayerStateDataPacket.PlayerClanMercenaryAwardMultiplier = reader.GetInt();
                            clientPlayerStateDataPacket.PlayerClanRenown = reader.GetFloat();
                            clientPlayerStateDataPacket.PlayerClanTier = reader.GetInt();
                            clientPlayerStateDataPacket.PlayerClanInfluence = reader.GetFloat();
                            clientPlayerStateDataPacket.PlayerClanCurrentTotalStrength = reader.GetFloat();
                            clientPlayerStateDataPacket.PlayerClanShouldStayInKingdomUntilHours = reader.GetDouble();
                            clientPlayerStateDataPacket.PlayerClanLastFactionChangeTimeHours = reader.GetDouble();
                            if (!reader.EndOfData) {
                                clientPlayerStateDataPacket.PlayerClanMercenaryServiceNextRenewalDay = reader.GetFloat();
                            }
                        }
                        if (!reader.EndOfData) {
                            // Per-troop XP entries are an id and an int, kept in their own
                            // parallel arrays apart from PartyMemberTroopIds.
                            int xpMemberCount = ReadEntryCount(reader, 6);
                            clientPlayerStateDataPacket.PartyMemberXpTroopIds = new string[xpMemberCount];
                            clientPlayerStateDataPacket.PartyMemberXp = new int[xpMemberCount];
                            for (int i7 = 0; i7 < xpMemberCount; i7++) {
                                clientPlayerStateDataPacket.PartyMemberXpTroopIds[i7] = reader.GetString();
                                clientPlayerStateDataPacket.PartyMemberXp[i7] = reader.GetInt();
                            }
                        }
                        // Live hero progression (optional - older clients do not send these)
                        if (!reader.EndOfData) clientPlayerStateDataPacket.LiveHeroLevel = reader.GetInt();
                        // Level and total XP are checked separately, so a buffer ending right
                        // after the level leaves LiveHeroTotalXp at its default.
                        if (!reader.EndOfData) clientPlayerStateDataPacket.LiveHeroTotalXp = reader.GetInt();
                    }
                    catch
                    {
                        // Empty workshops - older client
                        clientPlayerStateDataPacket.OwnedWorkshopSettlementIds = null;
                        // This catch runs on any exception in the workshop block. It sets the
                        // workshop, companion and troop-XP arrays to null, the spouse and kingdom
                        // ids to empty strings, and the captured flag to false. Fields of the
                        // block not named here keep whatever value they held when the exception
                        // occurred.
                        clientPlayerStateDataPacket.OwnedWorkshopIndexes = null;
                        clientPlayerStateDataPacket.OwnedWorkshopTypeIds = null;
                        clientPlayerStateDataPacket.OwnedWorkshopCapitals = null;
                        clientPlayerStateDataPacket.LiveSpouseHeroId = "";
                        clientPlayerStateDataPacket.CompanionHeroIds = null;
                        clientPlayerStateDataPacket.CompanionNames = null;
                        clientPlayerStateDataPacket.CompanionFirstNames = null;
                        clientPlayerStateDataPacket.CompanionTemplateIds = null;
                        clientPlayerStateDataPacket.CompanionIsFemale = null;
                        clientPlayerStateDataPacket.CompanionCultureIds = null;
                        clientPlayerStateDataPacket.CompanionAges = null;
                        clientPlayerStateDataPacket.CompanionBodyPropertiesXml = null;
                        clientPlayerStateDataPacket.CompanionBattleEquipmentCodes = null;
                        clientPlayerStateDataPacket.CompanionCivilianEquipmentCodes = null;
                        clientPlayerStateDataPacket.CompanionInMainParty = null;
                        clientPlayerStateDataPacket.PartyMemberXpTroopIds = null;
                        clientPlayerStateDataPacket.PartyMemberXp = null;
                        clientPlayerStateDataPacket.PlayerClanStateCaptured = false;
                        clientPlayerStateDataPacket.PlayerClanKingdomId = "";
                    }
                }
                catch
                {
                    // Empty equipment - older client
                    clientPlayerStateDataPacket.LiveBattleEquipmentCode = "";
                    // This catch wraps the workshop block's own try/catch, so it runs only for
                    // failures while reading the three equipment strings.
                    clientPlayerStateDataPacket.LiveCivilianEquipmentCode = "";
                    clientPlayerStateDataPacket.LiveBannerCode = "";
                    clientPlayerStateDataPacket.LiveSpouseHeroId = "";
                }
            }
            catch
            {
                // Empty skills list - older client
            }
            // Once the party item list has been read, the packet is returned in every case. Only
            // failures in the header or the three party lists reach the caller.
            return clientPlayerStateDataPacket;
        }

        //============GENERIC PLAYER-TO-PLAYER TRADE==============
        public static byte[] SerializePlayerTradeRequest(PlayerTradeRequestPacket pkt)
        {
            // Request layout: initiator side as one byte, requester party id, X and Y position,
            // settlement id, then the in-battle and captive flags. Null strings are written as
            // empty ones, so a null id arrives as an empty string.
            NetDataWriter writer = CreateWriter(PacketType.PlayerTradeRequest);
            writer.Put((byte)pkt.InitiatorSide);
            writer.Put(pkt.RequesterPartyId ?? "");
            writer.Put(pkt.PartyPositionX);
            writer.Put(pkt.PartyPositionY);
            writer.Put(pkt.SettlementId ?? "");
            writer.Put(pkt.IsRequesterInBattle);
            writer.Put(pkt.IsRequesterCaptive);
            return writer.CopyData();
        }

        public static PlayerTradeRequestPacket DeserializePlayerTradeRequest(byte[] data)
        {
            NetDataReader reader = CreateReader(data);
            // Reads the request in the order SerializePlayerTradeRequest writes it. The side byte
            // is cast straight to TradePeerSide, and a C# enum cast does not reject values outside
            // the declared members.
            return new PlayerTradeRequestPacket
            {
                InitiatorSide = (TradePeerSide)reader.GetByte(),
                RequesterPartyId = reader.GetString(),
                PartyPositionX = reader.GetFloat(),
                PartyPositionY = reader.GetFloat(),
                SettlementId = reader.GetString(),
                IsRequesterInBattle = reader.GetBool(),
                IsRequesterCaptive = reader.GetBool()
            };
        }

        public static byte[] SerializePlayerTradeResponse(PlayerTradeResponsePacket pkt)
        {
            // Response layout: responder side byte, accepted flag, session id and reason.
            // DeserializePlayerTradeResponse reads the same four fields in the same order.
            NetDataWriter writer = CreateWriter(PacketType.PlayerTradeResponse);
            writer.Put((byte)pkt.ResponderSide);
            writer.Put(pkt.Accepted);
            writer.Put(pkt.SessionId ?? "");
            writer.Put(pkt.Reason ?? "");
            return writer.CopyData();
        }

        public static PlayerTradeResponsePacket DeserializePlayerTradeResponse(byte[] data)
        {
            NetDataReader reader = CreateReader(data);
            return new PlayerTradeResponsePacket
            {
                ResponderSide = (TradePeerSide)reader.GetByte(),
                Accepted = reader.GetBool(),
                SessionId = reader.GetString(),
                Reason = reader.GetString()
            };
        }

        public static byte[] SerializePlayerTradeOffer(PlayerTradeOfferPacket pkt)
        {
            // Offer layout: session id, sender side, revision, offered gold, then item stacks,
            // troop stacks and crafted item definitions through the shared Write helpers. Those
            // helpers' formats must match the Read helpers used by DeserializePlayerTradeOffer.
            NetDataWriter writer = CreateWriter(PacketType.PlayerTradeOffer);
            writer.Put(pkt.SessionId ?? "");
            writer.Put((byte)pkt.SenderSide);
            writer.Put(pkt.Revision);
            writer.Put(pkt.OfferedGold);
            WriteTradeItemStacks(writer, pkt.ItemStacks);
            WriteTradeTroopStacks(writer, pkt.TroopStacks);
            WriteCraftedItemDefinitions(writer, pkt.CraftedItemDefinitions);
            return writer.CopyData();
        }

        public static PlayerTradeOfferPacket DeserializePlayerTradeOffer(byte[] data)
        {
            NetDataReader reader = CreateReader(data);
            // Object initializer members are evaluated in textual order, so the three Read helper
            // calls consume the buffer in the same sequence the serializer wrote it. Reordering
            // these lines changes the wire format.
            return new PlayerTradeOfferPacket
            {
                SessionId = reader.GetString(),
                SenderSide = (TradePeerSide)reader.GetByte(),
                Revision = reader.GetUInt(),
                OfferedGold = reader.GetInt(),
                ItemStacks = ReadTradeItemStacks(reader),
                TroopStacks = ReadTradeTroopStacks(reader),
                CraftedItemDefinitions = ReadCraftedItemDefinitions(reader)
            };
        }

        public static byte[] SerializePlayerTradeReady(PlayerTradeReadyPacket pkt)
        {
            // Ready layout: session id, sender side byte, then the ready flag.
            NetDataWriter writer = CreateWriter(PacketType.PlayerTradeReady);
            writer.Put(pkt.SessionId ?? "");
            writer.Put((byte)pkt.SenderSide);
            writer.Put(pkt.IsReady);
            return writer.CopyData();
        }

        public static PlayerTradeReadyPacket DeserializePlayerTradeReady(byte[] data)
        {
            NetDataReader reader = CreateReader(data);
            return new PlayerTradeReadyPacket
            {
                SessionId = reader.GetString(),
                SenderSide = (TradePeerSide)reader.GetByte(),
                IsReady = reader.GetBool()
            };
        }

        public static byte[] SerializePlayerTradeCancel(PlayerTradeCancelPacket pkt)
        {
            // Cancel layout: session id, sender side byte and reason text, with null strings sent
            // as empty.
            NetDataWriter writer = CreateWriter(PacketType.PlayerTradeCancel);
            writer.Put(pkt.SessionId ?? "");
            writer.Put((byte)pkt.SenderSide);
            writer.Put(pkt.Reason ?? "");
            return writer.CopyData();
        }

        public static PlayerTradeCancelPacket DeserializePlayerTradeCancel(byte[] data)
        {
            NetDataReader reader = CreateReader(data);
            return new PlayerTradeCancelPacket
            {
                SessionId = reader.GetString(),
                SenderSide = (TradePeerSide)reader.GetByte(),
                Reason = reader.GetString()
            };
        }

        public static byte[] SerializePlayerTradeResult(PlayerTradeResultPacket pkt)
        {
            // A result carries both sides of the finished trade. It holds the success flag and
            // reason, then the host's gold, items and troops, then the client's in the same order,
            // then one crafted-definition list for the whole result.
            NetDataWriter writer = CreateWriter(PacketType.PlayerTradeResult);
            writer.Put(pkt.SessionId ?? "");
            writer.Put(pkt.Success);
            writer.Put(pkt.Reason ?? "");
            writer.Put(pkt.HostOfferedGold);
            WriteTradeItemStacks(writer, pkt.HostOfferedItems);
            WriteTradeTroopStacks(writer, pkt.HostOfferedTroops);
            writer.Put(pkt.ClientOfferedGold);
            WriteTradeItemStacks(writer, pkt.ClientOfferedItems);
            WriteTradeTroopStacks(writer, pkt.ClientOfferedTroops);
            WriteCraftedItemDefinitions(writer, pkt.CraftedItemDefinitions);
            return writer.CopyData();
        }

        public static PlayerTradeResultPacket DeserializePlayerTradeResult(byte[] data)
        {
            NetDataReader reader = CreateReader(data);
            // Host fields are read before client fields. Both groups share one layout, so swapping
            // them in either method would still parse but would hand one side's offer to the
            // other.
            return new PlayerTradeResultPacket
            {
                SessionId = reader.GetString(),
                Success = reader.GetBool(),
                Reason = reader.GetString(),
                HostOfferedGold = reader.GetInt(),
                HostOfferedItems = ReadTradeItemStacks(reader),
                HostOfferedTroops = ReadTradeTroopStacks(reader),
                ClientOfferedGold = reader.GetInt(),
                ClientOfferedItems = ReadTradeItemStacks(reader),
                ClientOfferedTroops = ReadTradeTroopStacks(reader),
                CraftedItemDefinitions = ReadCraftedItemDefinitions(reader)
            };
        }

        //============INTERACTION PICKER HANDSHAKE==============
        public static byte[] SerializePlayerInteractionOpen(PlayerInteractionOpenPacket pkt)
        {
            // Open layout: session id, initiator side byte, and IsResponse written last so that
            // the reader can treat it as optional.
            NetDataWriter w = CreateWriter(PacketType.PlayerInteractionOpen);
            w.Put(pkt.SessionId ?? "");
            w.Put((byte)pkt.InitiatorSide);
            w.Put(pkt.IsResponse);
            return w.CopyData();
        }
        public static PlayerInteractionOpenPacket DeserializePlayerInteractionOpen(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            PlayerInteractionOpenPacket pkt = new PlayerInteractionOpenPacket
            {
                SessionId = r.GetString(),
                InitiatorSide = (TradePeerSide)r.GetByte()
            };
            // IsResponse is read only if bytes remain. A buffer without it leaves the property at
            // its default value.
            if (!r.EndOfData) pkt.IsResponse = r.GetBool();
            return pkt;
        }
        public static byte[] SerializePlayerInteractionReady(PlayerInteractionReadyPacket pkt)
        {
            // Ready layout: session id, sender side byte, ready flag, then the selected action id
            // as the final string.
            NetDataWriter w = CreateWriter(PacketType.PlayerInteractionReady);
            w.Put(pkt.SessionId ?? "");
            w.Put((byte)pkt.SenderSide);
            w.Put(pkt.IsReady);
            // SelectedActionId is optional; older peers ignore the extra bytes.
            w.Put(pkt.SelectedActionId ?? "");
            return w.CopyData();
        }
        public static PlayerInteractionReadyPacket DeserializePlayerInteractionReady(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            PlayerInteractionReadyPacket pkt = new PlayerInteractionReadyPacket
            {
                SessionId = r.GetString(),
                SenderSide = (TradePeerSide)r.GetByte(),
                IsReady = r.GetBool()
            };
            // A buffer ending after IsReady leaves SelectedActionId unset instead of failing.
            if (!r.EndOfData) pkt.SelectedActionId = r.GetString();
            return pkt;
        }
        public static byte[] SerializePlayerInteractionCancel(PlayerInteractionCancelPacket pkt)
        {
            // Cancel layout matches the trade cancel: session id, sender side byte, reason.
            NetDataWriter w = CreateWriter(PacketType.PlayerInteractionCancel);
            w.Put(pkt.SessionId ?? "");
            w.Put((byte)pkt.SenderSide);
            w.Put(pkt.Reason ?? "");
            return w.CopyData();
        }
        public static PlayerInteractionCancelPacket DeserializePlayerInteractionCancel(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            return new PlayerInteractionCancelPacket
            {
                SessionId = r.GetString(),
                SenderSide = (TradePeerSide)r.GetByte(),
                Reason = r.GetString()
            };
        }

        //============PVP DUEL==============
        public static byte[] SerializePvpDuelPrepare(PvpDuelPreparePacket pkt)
        {
            // Duel prepare carries only the duel id and the initiator's side as one byte.
            NetDataWriter w = CreateWriter(PacketType.PvpDuelPrepare);
            w.Put(pkt.DuelId ?? "");
            w.Put((byte)pkt.InitiatorSide);
            return w.CopyData();
        }
        public static PvpDuelPreparePacket DeserializePvpDuelPrepare(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            return new PvpDuelPreparePacket
            {
                DuelId = r.GetString(),
                InitiatorSide = (TradePeerSide)r.GetByte()
            };
        }
        public static byte[] SerializePvpDuelAbort(PvpDuelAbortPacket pkt)
        {
            // Abort layout: duel id, sender side byte, reason, with nulls sent as empty strings.
            NetDataWriter w = CreateWriter(PacketType.PvpDuelAbort);
            w.Put(pkt.DuelId ?? "");
            w.Put((byte)pkt.SenderSide);
            w.Put(pkt.Reason ?? "");
            return w.CopyData();
        }
        public static PvpDuelAbortPacket DeserializePvpDuelAbort(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            return new PvpDuelAbortPacket
            {
                DuelId = r.GetString(),
                SenderSide = (TradePeerSide)r.GetByte(),
                Reason = r.GetString()
            };
        }

        //============PLAYER CHAT==============
        public static byte[] SerializePlayerChat(PlayerChatPacket pkt)
        {
            // Chat layout: message id, sender side byte, sender hero name, text. Unlike the trade
            // and duel packets, the side byte is read back as PlayerChatSenderSide.
            NetDataWriter w = CreateWriter(PacketType.PlayerChat);
            w.Put(pkt.MessageId ?? "");
            w.Put((byte)pkt.SenderSide);
            w.Put(pkt.SenderHeroName ?? "");
            w.Put(pkt.Text ?? "");
            return w.CopyData();
        }
        public static PlayerChatPacket DeserializePlayerChat(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            return new PlayerChatPacket
            {
                MessageId = r.GetString(),
                SenderSide = (PlayerChatSenderSide)r.GetByte(),
                SenderHeroName = r.GetString(),
                Text = r.GetString()
            };
        }

        public static byte[] SerializeCraftedItemDefinition(CraftedItemReplication.Definition d)
        {
            // Writes one definition through WriteCraftedItemDefinition under its own packet type.
            // DeserializeCraftedItemDefinition reads it back with ReadCraftedItemDefinition, so
            // those two routines define the layout.
            NetDataWriter w = CreateWriter(PacketType.CraftedItemDefinition);
            WriteCraftedItemDefinition(w, d);
            return w.CopyData();
        }

        public static CraftedItemReplication.Definition DeserializeCraftedItemDefinition(byte[] data)
        {
            return ReadCraftedItemDefinition(CreateReader(data));
        }

        /// <summary>
        /// Built by hand as a one-byte array rather than through CreateWriter, so this packet
        /// carries nothing beyond that single byte.
        /// </summary>
        public static byte[] SerializePlayerDespawn() => new byte[1] { (byte)11 };
        public static byte[] SerializeTownStateRequest(string settlementId)
        {
            // A town state request is only the settlement id, with null sent as an empty string.
            // DeserializeTownStateRequest returns that string directly.
            NetDataWriter writer = CreateWriter(PacketType.TownStateRequest);
            writer.Put(settlementId ?? "");
            return writer.CopyData();
        }

        public static string DeserializeTownStateRequest(byte[] data)
        {
            return CreateReader(data).GetString();
        }

        public static byte[] SerializeTownSnapshot(TownSnapshot snap)
        {
            // Town header: settlement id, security, loyalty, prosperity, gold, food stocks,
            // militia and governor id, in the order DeserializeTownSnapshot reads them.
            NetDataWriter writer = CreateWriter(PacketType.TownSnapshot);
            writer.Put(snap.SettlementStringId ?? "");
            writer.Put(snap.Security);
            writer.Put(snap.Loyalty);
            writer.Put(snap.Prosperity);
            writer.Put(snap.Gold);
            writer.Put(snap.FoodStocks);
            writer.Put(snap.Militia);
            writer.Put(snap.GovernorStringId ?? "");

            // Each list writes its count first, taken from its id array, and a null id array
            // writes a zero count. MarketItemAmounts is indexed with the same i, so it must be at
            // least as long as MarketItemIds.
            int marketCount = snap.MarketItemIds?.Length ?? 0;
            writer.Put(marketCount);
            for (int i = 0; i < marketCount; i++)
            {
                writer.Put(snap.MarketItemIds[i] ?? "");
                writer.Put(snap.MarketItemAmounts[i]);
            }

            // Garrison entries are troop id, count and wounded count, read across three parallel
            // arrays sized by GarrisonTroopIds.
            int garrisonCount = snap.GarrisonTroopIds?.Length ?? 0;
            writer.Put(garrisonCount);
            for (int k = 0; k < garrisonCount; k++)
            {
                writer.Put(snap.GarrisonTroopIds[k] ?? "");
                writer.Put(snap.GarrisonTroopCounts[k]);
                writer.Put(snap.GarrisonTroopWounded[k]);
            }

            // Notable ids follow their count. The reader's 14-byte floor per notable assumes six
            // volunteer strings per notable later in the buffer.
            int notableCount = snap.NotableHeroIds?.Length ?? 0;
            writer.Put(notableCount);
            for (int k = 0; k < notableCount; k++)
            {
                writer.Put(snap.NotableHeroIds[k] ?? "");
            }
            // Volunteer ids have no count of their own, because the reader expects exactly six per
            // notable. VolunteerTypeIds must therefore hold NotableHeroIds.Length * 6 entries for
            // the buffer to parse back. For example, 3 notables need 18 volunteer strings, written
            // after all three notable ids.
            int volunteerCount = snap.VolunteerTypeIds?.Length ?? 0;
            for (int k = 0; k < volunteerCount; k++)
            {
                writer.Put(snap.VolunteerTypeIds[k] ?? "");
            }
            return writer.CopyData();
        }

        public static TownSnapshot DeserializeTownSnapshot(byte[] data)
        {
            // Reads the header in serializer order, then the three lists. Each count is checked
            // before its arrays are allocated, and a bad count throws out of this method because
            // nothing here catches it.
            NetDataReader reader = CreateReader(data);
            TownSnapshot snap = new TownSnapshot();
            snap.SettlementStringId = reader.GetString();
            snap.Security = reader.GetFloat();
            snap.Loyalty = reader.GetFloat();
            snap.Prosperity = reader.GetFloat();
            snap.Gold = reader.GetInt();
            snap.FoodStocks = reader.GetFloat();
            snap.Militia = reader.GetFloat();
            snap.GovernorStringId = reader.GetString();

            // Market entries are an id plus an int amount, so the floor is 6 bytes.
            int marketCount = ReadEntryCount(reader, 6);
            snap.MarketItemIds = new string[marketCount];
            snap.MarketItemAmounts = new int[marketCount];
            for (int i = 0; i < marketCount; i++)
            {
                snap.MarketItemIds[i] = reader.GetString();
                snap.MarketItemAmounts[i] = reader.GetInt();
            }

            // Garrison entries are an id plus two ints, so the floor is 10 bytes.
            int garrisonCount = ReadEntryCount(reader, 10);
            snap.GarrisonTroopIds = new string[garrisonCount];
            snap.GarrisonTroopCounts = new int[garrisonCount];
            snap.GarrisonTroopWounded = new int[garrisonCount];
            for (int k = 0; k < garrisonCount; k++)
            {
                snap.GarrisonTroopIds[k] = reader.GetString();
                snap.GarrisonTroopCounts[k] = reader.GetInt();
                snap.GarrisonTroopWounded[k] = reader.GetInt();
            }

            // The floor per notable covers its own id plus its six volunteer strings, at 2 bytes
            // per string: 7 * 2 = 14.
            int notableCount = ReadEntryCount(reader, 14);
            snap.NotableHeroIds = new string[notableCount];
            // Because notableCount is already bounded by the remaining bytes, the product stays
            // small. All notable ids are read first, then the volunteer ids as one flat run; with
            // 4 notables, 24 volunteer strings are read.
            snap.VolunteerTypeIds = new string[notableCount * 6];
            for (int k = 0; k < notableCount; k++)
            {
                snap.NotableHeroIds[k] = reader.GetString();
            }
            for (int k = 0; k < notableCount * 6; k++)
            {
                snap.VolunteerTypeIds[k] = reader.GetString();
            }
            return snap;
        }
        public static byte[] SerializeVillageStateRequest(string settlementId)
        {
            // A village state request mirrors the town one: a single settlement id.
            NetDataWriter writer = CreateWriter(PacketType.VillageStateRequest);
            writer.Put(settlementId ?? "");
            return writer.CopyData();
        }

        public static string DeserializeVillageStateRequest(byte[] data)
        {
            return CreateReader(data).GetString();
        }

        public static byte[] SerializeVillageSnapshot(VillageSnapshot snap)
        {
            // Village header: settlement id, hearth, village state, trade tax, gold and militia.
            // The reader takes VillageState as a single byte.
            NetDataWriter writer = CreateWriter(PacketType.VillageSnapshot);
            writer.Put(snap.SettlementStringId ?? "");
            writer.Put(snap.Hearth);
            writer.Put(snap.VillageState);
            writer.Put(snap.TradeTaxAccumulated);
            writer.Put(snap.Gold);
            writer.Put(snap.Militia);
            // Item list: the count comes from ItemIds, then an id and an amount per entry, with
            // ItemAmounts indexed alongside.
            int itemCount = snap.ItemIds?.Length ?? 0;
            writer.Put(itemCount);
            for (int i = 0; i < itemCount; i++)
            {
                writer.Put(snap.ItemIds[i] ?? "");
                writer.Put(snap.ItemAmounts[i]);
            }
            int notableCount = snap.NotableHeroIds?.Length ?? 0;
            writer.Put(notableCount);
            for (int k = 0; k < notableCount; k++)
            {
                writer.Put(snap.NotableHeroIds[k] ?? "");
            }
            // As in the town snapshot, the volunteer ids follow with no count, and the reader
            // expects exactly six per notable.
            int volunteerCount = snap.VolunteerTypeIds?.Length ?? 0;
            for (int k = 0; k < volunteerCount; k++)
            {
                writer.Put(snap.VolunteerTypeIds[k] ?? "");
            }
            return writer.CopyData();
        }

        public static VillageSnapshot DeserializeVillageSnapshot(byte[] data)
        {
            NetDataReader reader = CreateReader(data);
            VillageSnapshot snap = new VillageSnapshot();
            snap.SettlementStringId = reader.GetString();
            snap.Hearth = reader.GetFloat();
            snap.VillageState = reader.GetByte();
            snap.TradeTaxAccumulated = reader.GetInt();
            snap.Gold = reader.GetInt();
            snap.Militia = reader.GetFloat();
            // Item entries are an id plus an int, a 6-byte floor. The notables below use the same
            // 14-byte floor and six-per-notable volunteer run as towns.
            int itemCount = ReadEntryCount(reader, 6);
            snap.ItemIds = new string[itemCount];
            snap.ItemAmounts = new int[itemCount];
            for (int i = 0; i < itemCount; i++)
            {
                snap.ItemIds[i] = reader.GetString();
                snap.ItemAmounts[i] = reader.GetInt();
            }
            int notableCount = ReadEntryCount(reader, 14);
            snap.NotableHeroIds = new string[notableCount];
            snap.VolunteerTypeIds = new string[notableCount * 6];
            for (int k = 0; k < notableCount; k++)
            {
                snap.NotableHeroIds[k] = reader.GetString();
            }
            for (int k = 0; k < notableCount * 6; k++)
            {
                snap.VolunteerTypeIds[k] = reader.GetString();
            }
            return snap;
        }

        public static byte[] SerializeRaidEventChanged(RaidEventChangedPacket packet)
        {
            // Raid event layout: settlement id, started flag, owner role byte, participant role
            // byte.
            NetDataWriter writer = CreateWriter(PacketType.RaidEventChanged);
            writer.Put(packet.SettlementStringId ?? "");
            writer.Put(packet.IsRaidStarted);
            writer.Put((byte)packet.OwnerRole);
            writer.Put((byte)packet.ParticipantRole);
            return writer.CopyData();
        }

        public static RaidEventChangedPacket DeserializeRaidEventChanged(byte[] data)
        {
            NetDataReader reader = CreateReader(data);
            RaidEventChangedPacket packet = new RaidEventChangedPacket();
            packet.SettlementStringId = reader.GetString();
            packet.IsRaidStarted = reader.GetBool();
            packet.OwnerRole = (RaidOwnerRole)reader.GetByte();
            // The participant role is the last byte and optional. When the buffer ends first, it
            // becomes the enum value whose underlying number is zero.
            packet.ParticipantRole = (RaidParticipantRole)(reader.EndOfData ? (byte)0 : reader.GetByte());
            return packet;
        }

        public static byte[] SerializeClientRaidEventChanged(RaidEventChangedPacket packet)
        {
            // Same byte layout as SerializeRaidEventChanged under a different packet type, so both
            // directions share one RaidEventChangedPacket shape.
            NetDataWriter writer = CreateWriter(PacketType.ClientRaidEventChanged); // type 156
            writer.Put(packet.SettlementStringId ?? "");
            writer.Put(packet.IsRaidStarted);
            writer.Put((byte)packet.OwnerRole);
            writer.Put((byte)packet.ParticipantRole);
            return writer.CopyData();
        }

        public static RaidEventChangedPacket DeserializeClientRaidEventChanged(byte[] data)
        {
            // Identical to DeserializeRaidEventChanged, including the zero fallback for a missing
            // participant role.
            NetDataReader reader = CreateReader(data);
            RaidEventChangedPacket packet = new RaidEventChangedPacket();
            packet.SettlementStringId = reader.GetString();
            packet.IsRaidStarted = reader.GetBool();
            packet.OwnerRole = (RaidOwnerRole)reader.GetByte();
            packet.ParticipantRole = (RaidParticipantRole)(reader.EndOfData ? (byte)0 : reader.GetByte());
            return packet;
        }

        public static byte[] SerializeRaidSnapshot(RaidSnapshot snapshot)
        {
            // Raid snapshot layout: settlement id, village state, settlement hit points, hearth,
            // raid progress, then the participant role byte last.
            NetDataWriter writer = CreateWriter(PacketType.RaidSnapshot);
            writer.Put(snapshot.SettlementStringId ?? "");
            writer.Put(snapshot.VillageState);
            writer.Put(snapshot.SettlementHitPoints);
            writer.Put(snapshot.Hearth);
            writer.Put(snapshot.RaidProgress);
            writer.Put((byte)snapshot.ParticipantRole);
            return writer.CopyData();
        }

        public static RaidSnapshot DeserializeRaidSnapshot(byte[] data)
        {
            NetDataReader reader = CreateReader(data);
            RaidSnapshot snapshot = new RaidSnapshot();
            snapshot.SettlementStringId = reader.GetString();
            snapshot.VillageState = reader.GetByte();
            snapshot.SettlementHitPoints = reader.GetFloat();
            snapshot.Hearth = reader.GetFloat();
            snapshot.RaidProgress = reader.GetFloat();
            // A snapshot without the trailing role byte decodes with role zero instead of
            // throwing.
            snapshot.ParticipantRole = (RaidParticipantRole)(reader.EndOfData ? (byte)0 : reader.GetByte());
            return snapshot;
        }

        public static byte[] SerializeClientRaidSnapshot(RaidSnapshot snapshot)
        {
            // Same fields and order as SerializeRaidSnapshot, under a different packet type.
            NetDataWriter writer = CreateWriter(PacketType.ClientRaidSnapshot); // type 157
            writer.Put(snapshot.SettlementStringId ?? "");
            writer.Put(snapshot.VillageState);
            writer.Put(snapshot.SettlementHitPoints);
            writer.Put(snapshot.Hearth);
            writer.Put(snapshot.RaidProgress);
            writer.Put((byte)snapshot.ParticipantRole);
            return writer.CopyData();
        }

        public static RaidSnapshot DeserializeClientRaidSnapshot(byte[] data)
        {
            // Reads the same layout as DeserializeRaidSnapshot, with the same optional trailing
            // role byte.
            NetDataReader reader = CreateReader(data);
            RaidSnapshot snapshot = new RaidSnapshot();
            snapshot.SettlementStringId = reader.GetString();
            snapshot.VillageState = reader.GetByte();
            snapshot.SettlementHitPoints = reader.GetFloat();
            snapshot.Hearth = reader.GetFloat();
            snapshot.RaidProgress = reader.GetFloat();
            snapshot.ParticipantRole = (RaidParticipantRole)(reader.EndOfData ? (byte)0 : reader.GetByte());
            return snapshot;
        }
    }
}
