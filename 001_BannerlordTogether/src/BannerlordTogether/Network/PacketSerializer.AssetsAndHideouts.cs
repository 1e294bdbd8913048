/*
 * Converts game-state packets for player armies, bandit parties, hideouts, workshops, caravans,
 * client-owned war parties and shared-clan transitions to and from LiteNetLib byte buffers. Each
 * Serialize method starts a writer from CreateWriter with its PacketType, puts the fields in a
 * fixed order and returns a copied byte array. The matching Deserialize method opens the bytes
 * with CreateReader and reads the same fields back in the same order, so each pair of methods is
 * the wire format and both halves must change together. Null strings are written as empty strings
 * and null arrays as a zero count, so after a round trip they come back as "" and as empty arrays.
 * Variable-length lists go out as an int count followed by the elements, and on read that count
 * comes back through ReadElementCount.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using BannerlordTogether.Packets;
using LiteNetLib.Utils;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether.Network {
    public static partial class PacketSerializer {
        /// <summary>
        /// Reads IntentId as a uint, the action kind and both player kinds as one byte each, then
        /// Merge and Context, then two party refs. GetBattlePartyRef must consume exactly what
        /// PutBattlePartyRef wrote, or the second ref is read from the wrong offset. A byte that
        /// names no defined enum member still casts without error, so callers get an undefined enum
        /// value rather than an exception.
        /// </summary>
        public static PlayerArmyIntentPacket DeserializePlayerArmyIntent(byte[] data) {
            NetDataReader r = CreateReader(data);
            return new PlayerArmyIntentPacket
            {
                IntentId = r.GetUInt(),
                ActionKind = (PlayerArmyActionKind)r.GetByte(),
                LeaderKind = (PlayerArmyPlayerKind)r.GetByte(),
                MemberKind = (PlayerArmyPlayerKind)r.GetByte(),
                Merge = r.GetBool(),
                Context = r.GetString(),
                LeaderPartyRef = GetBattlePartyRef(r),
                MemberPartyRef = GetBattlePartyRef(r)
            };
        }

        /// <summary>
        /// Carries the intent's IntentId, kinds, Merge flag and party refs, plus
        /// MembershipRevision, Accepted and Reason. Its layout differs from the intent's:
        /// MembershipRevision follows IntentId directly and Accepted follows Merge.
        /// </summary>
        public static byte[] SerializePlayerArmyResult(PlayerArmyResultPacket packet) {
            NetDataWriter w = CreateWriter(PacketType.PlayerArmyResult);
            w.Put(packet.IntentId);
            w.Put(packet.MembershipRevision);
            // Each enum is narrowed to a single byte, matching the single GetByte on read; in the
            // default unchecked context only the low 8 bits of the value survive the cast.
            w.Put((byte)packet.ActionKind);
            w.Put((byte)packet.LeaderKind);
            w.Put((byte)packet.MemberKind);
            w.Put(packet.Merge);
            w.Put(packet.Accepted);
            // A null Reason goes out as "", so a decoded result never has a null Reason.
            w.Put(packet.Reason ?? "");
            PutBattlePartyRef(w, packet.LeaderPartyRef);
            PutBattlePartyRef(w, packet.MemberPartyRef);
            return w.CopyData();
        }

        /// <summary>
        /// Reads in exactly the order SerializePlayerArmyResult writes; moving any Put there
        /// requires moving the matching Get here.
        /// </summary>
        public static PlayerArmyResultPacket DeserializePlayerArmyResult(byte[] data) {
            NetDataReader r = CreateReader(data);
            return new PlayerArmyResultPacket
            {
                IntentId = r.GetUInt(),
                MembershipRevision = r.GetUInt(),
                ActionKind = (PlayerArmyActionKind)r.GetByte(),
                LeaderKind = (PlayerArmyPlayerKind)r.GetByte(),
                MemberKind = (PlayerArmyPlayerKind)r.GetByte(),
                Merge = r.GetBool(),
                Accepted = r.GetBool(),
                Reason = r.GetString(),
                LeaderPartyRef = GetBattlePartyRef(r),
                MemberPartyRef = GetBattlePartyRef(r)
            };
        }

        // BanditSpawn (type 60)
        private static void WriteBanditSpawn(NetDataWriter w, BanditSpawnPacket p) {
            // Shared body for both the standalone spawn packet and each entry of the full sync, so
            // any change here changes both wire formats at once.
            w.Put(p.StringId ?? "");
            w.Put(p.ClanStringId ?? "");
            w.Put(p.HomeHideoutStringId ?? "");
            w.Put(p.IsBossParty);
            w.Put(p.X);
            w.Put(p.Y);
            // The count comes from TroopTypeIds alone. TroopCounts is indexed with the same i, so
            // it must have at least n entries. A null TroopTypeIds sends 0 and TroopCounts is
            // never touched.
            int n = p.TroopTypeIds?.Length ?? 0;
            w.Put(n);
            // Troops go out as interleaved pairs rather than two separate arrays: ids {"a","b"}
            // with counts {3,5} produce 2, "a", 3, "b", 5.
            for (int i = 0; i < n; i++) { w.Put(p.TroopTypeIds[i] ?? ""); w.Put(p.TroopCounts[i]); }
        }
        /// <summary>
        /// Leaves the reader positioned just past the last troop pair, which
        /// DeserializeBanditFullSync relies on to start reading the next party.
        /// </summary>
        private static BanditSpawnPacket ReadBanditSpawn(NetDataReader r) {
            var p = new BanditSpawnPacket {
                StringId = r.GetString(), ClanStringId = r.GetString(),
                HomeHideoutStringId = r.GetString(), IsBossParty = r.GetBool(),
                X = r.GetFloat(), Y = r.GetFloat()
            };
            // Both arrays are sized from the single wire count, so an empty troop list comes back
            // as two zero-length arrays, not null.
            int n = ReadElementCount(r);
            p.TroopTypeIds = new string[n]; p.TroopCounts = new int[n];
            for (int i = 0; i < n; i++) { p.TroopTypeIds[i] = r.GetString(); p.TroopCounts[i] = r.GetInt(); }
            return p;
        }

        /// <summary>
        /// The body is appended after the header that CreateWriter writes for the BanditSpawn type,
        /// and DeserializeBanditSpawn reads that body right after CreateReader.
        /// </summary>
        public static byte[] SerializeBanditSpawn(BanditSpawnPacket p) {
            var w = CreateWriter(PacketType.BanditSpawn); WriteBanditSpawn(w, p); return w.CopyData();
        }
        public static BanditSpawnPacket DeserializeBanditSpawn(byte[] data) => ReadBanditSpawn(CreateReader(data));

        // BanditFullSync (type 61)
        public static byte[] SerializeBanditFullSync(BanditFullSyncPacket sync) {
            var w = CreateWriter(PacketType.BanditFullSync);
            // The parties are written back to back after one int count, with no per-entry length.
            // A reader can only reach entry k by decoding entries 0 to k-1. A null Parties array
            // sends 0, but every element present must be non-null, because WriteBanditSpawn
            // dereferences it.
            int n = sync.Parties?.Length ?? 0; w.Put(n);
            for (int i = 0; i < n; i++) WriteBanditSpawn(w, sync.Parties[i]);
            return w.CopyData();
        }
        public static BanditFullSyncPacket DeserializeBanditFullSync(byte[] data) {
            var r = CreateReader(data);
            // The array is sized from the wire count, and each ReadBanditSpawn call advances the
            // same reader through one full entry.
            int n = ReadElementCount(r); var arr = new BanditSpawnPacket[n];
            for (int i = 0; i < n; i++) arr[i] = ReadBanditSpawn(r);
            return new BanditFullSyncPacket { Parties = arr };
        }

        // Hideout Settlement Sync (type 210, 211)
        public static byte[] SerializeClientHideoutCleared(ClientHideoutClearedPacket packet) {
            // Writes the settlement id, an int defender count and a reason, in that order.
            NetDataWriter w = CreateWriter(PacketType.ClientHideoutCleared);
            w.Put(packet.SettlementStringId ?? "");
            w.Put(packet.ClientDestroyedDefenderCount);
            w.Put(packet.Reason ?? "");
            return w.CopyData();
        }

        /// <summary>
        /// HideoutDeactivated uses the same three-field layout, so only the PacketType given to
        /// CreateWriter tells the two payloads apart.
        /// </summary>
        public static ClientHideoutClearedPacket DeserializeClientHideoutCleared(byte[] data) {
            NetDataReader r = CreateReader(data);
            return new ClientHideoutClearedPacket {
                SettlementStringId = r.GetString(),
                ClientDestroyedDefenderCount = r.GetInt(),
                Reason = r.GetString()
            };
        }

        /// <summary>
        /// Same field order as the client-cleared packet; the int written here is read back by
        /// GetInt.
        /// </summary>
        public static byte[] SerializeHideoutDeactivated(HideoutDeactivatedPacket packet) {
            NetDataWriter w = CreateWriter(PacketType.HideoutDeactivated);
            w.Put(packet.SettlementStringId ?? "");
            w.Put(packet.DestroyedDefenderCount);
            w.Put(packet.Reason ?? "");
            return w.CopyData();
        }

        public static HideoutDeactivatedPacket DeserializeHideoutDeactivated(byte[] data) {
            NetDataReader r = CreateReader(data);
            return new HideoutDeactivatedPacket {
                SettlementStringId = r.GetString(),
                DestroyedDefenderCount = r.GetInt(),
                Reason = r.GetString()
            };
        }

        // Workshop packets (types 24, 27)
        public static byte[] SerializeWorkshopPacket(BannerlordTogether.Packets.WorkshopPacket pkt) {
            // Written under PacketType.WorkshopChanged. The field order is: settlement, index,
            // workshop type, owner hero, capital, warehouse input flag, stock ratio.
            NetDataWriter w = CreateWriter(PacketType.WorkshopChanged);
            w.Put(pkt.SettlementStringId ?? "");
            w.Put(pkt.WorkshopIndex);
            w.Put(pkt.WorkshopTypeStringId ?? "");
            w.Put(pkt.OwnerHeroStringId ?? "");
            w.Put(pkt.Capital);
            w.Put(pkt.WarehouseInputActive);
            // Read back with GetFloat, so this value has to go out as a 4-byte float; writing a
            // wider type would shift every later read.
            w.Put(pkt.WarehouseStockRatio);
            return w.CopyData();
        }

        /// <summary>
        /// Reads the seven fields in the order SerializeWorkshopPacket writes them.
        /// </summary>
        public static BannerlordTogether.Packets.WorkshopPacket DeserializeWorkshopPacket(byte[] data) {
            NetDataReader r = CreateReader(data);
            return new BannerlordTogether.Packets.WorkshopPacket {
                SettlementStringId = r.GetString(),
                WorkshopIndex = r.GetInt(),
                WorkshopTypeStringId = r.GetString(),
                OwnerHeroStringId = r.GetString(),
                Capital = r.GetInt(),
                WarehouseInputActive = r.GetBool(),
                WarehouseStockRatio = r.GetFloat()
            };
        }

        public static byte[] SerializeWorkshopFullSync(BannerlordTogether.Packets.WorkshopFullSyncPacket pkt) {
            NetDataWriter w = CreateWriter(PacketType.WorkshopFullSync);
            // The seven-field layout of SerializeWorkshopPacket is repeated inline here rather
            // than shared. A field added to one must also be added to this loop and to the loop in
            // DeserializeWorkshopFullSync. A null Workshops array sends 0.
            int n = pkt.Workshops?.Length ?? 0;
            w.Put(n);
            for (int i = 0; i < n; i++) {
                // Every element must be non-null, because its fields are read without a check.
                var ws = pkt.Workshops[i];
                w.Put(ws.SettlementStringId ?? "");
                w.Put(ws.WorkshopIndex);
                w.Put(ws.WorkshopTypeStringId ?? "");
                w.Put(ws.OwnerHeroStringId ?? "");
                w.Put(ws.Capital);
                w.Put(ws.WarehouseInputActive);
                w.Put(ws.WarehouseStockRatio);
            }
            return w.CopyData();
        }

        public static BannerlordTogether.Packets.WorkshopFullSyncPacket DeserializeWorkshopFullSync(byte[] data) {
            NetDataReader r = CreateReader(data);
            // The count written at the front of SerializeWorkshopFullSync sizes the result array.
            int n = ReadElementCount(r);
            var arr = new BannerlordTogether.Packets.WorkshopPacket[n];
            for (int i = 0; i < n; i++) {
                // Each entry is rebuilt in the same order its fields were put, with no separator
                // between entries.
                arr[i] = new BannerlordTogether.Packets.WorkshopPacket {
                    SettlementStringId = r.GetString(),
                    WorkshopIndex = r.GetInt(),
                    WorkshopTypeStringId = r.GetString(),
                    OwnerHeroStringId = r.GetString(),
                    Capital = r.GetInt(),
                    WarehouseInputActive = r.GetBool(),
                    WarehouseStockRatio = r.GetFloat()
                };
            }
            return new BannerlordTogether.Packets.WorkshopFullSyncPacket { Workshops = arr };
        }

        // Workshop warehouse input roster (type 180)
        public static byte[] SerializeWorkshopWarehouseRoster(BannerlordTogether.Packets.WorkshopWarehouseRosterPacket pkt) {
            // The settlement id comes first, then the stacks. ReadTradeItemStacks must read
            // exactly what WriteTradeItemStacks wrote, since the two helpers define the rest of
            // the payload.
            NetDataWriter w = CreateWriter(PacketType.WorkshopWarehouseRoster);
            w.Put(pkt.SettlementStringId ?? "");
            WriteTradeItemStacks(w, pkt.ItemStacks);
            return w.CopyData();
        }

        public static BannerlordTogether.Packets.WorkshopWarehouseRosterPacket DeserializeWorkshopWarehouseRoster(byte[] data) {
            NetDataReader r = CreateReader(data);
            // Object-initializer assignments run in source order, so SettlementStringId is read
            // before the stacks, just as it was written.
            return new BannerlordTogether.Packets.WorkshopWarehouseRosterPacket {
                SettlementStringId = r.GetString(),
                ItemStacks = ReadTradeItemStacks(r)
            };
        }

        // Caravan packets (types 25, 26, 119)
        public static byte[] SerializeCaravanSpawn(BannerlordTogether.Packets.CaravanSpawnPacket pkt) {
            // Spawn carries only the owner hero, the home settlement and two flags: no position
            // and no party sync id.
            NetDataWriter w = CreateWriter(PacketType.CaravanSpawned);
            w.Put(pkt.OwnerHeroStringId ?? "");
            w.Put(pkt.HomeSettlementStringId ?? "");
            w.Put(pkt.IsElite);
            w.Put(pkt.IsNaval);
            return w.CopyData();
        }

        /// <summary>
        /// Reads the two strings and then the two flags, mirroring SerializeCaravanSpawn.
        /// </summary>
        public static BannerlordTogether.Packets.CaravanSpawnPacket DeserializeCaravanSpawn(byte[] data) {
            NetDataReader r = CreateReader(data);
            return new BannerlordTogether.Packets.CaravanSpawnPacket {
                OwnerHeroStringId = r.GetString(),
                HomeSettlementStringId = r.GetString(),
                IsElite = r.GetBool(),
                IsNaval = r.GetBool()
            };
        }

        public static byte[] SerializeCaravanDisband(BannerlordTogether.Packets.CaravanDisbandPacket pkt) {
            // Identifies the caravan only by owner hero and home settlement id, unlike the client
            // disband request, which uses WorldPartySyncId.
            NetDataWriter w = CreateWriter(PacketType.CaravanDisbanded);
            w.Put(pkt.OwnerHeroStringId ?? "");
            w.Put(pkt.HomeSettlementStringId ?? "");
            return w.CopyData();
        }

        public static BannerlordTogether.Packets.CaravanDisbandPacket DeserializeCaravanDisband(byte[] data) {
            NetDataReader r = CreateReader(data);
            return new BannerlordTogether.Packets.CaravanDisbandPacket {
                OwnerHeroStringId = r.GetString(),
                HomeSettlementStringId = r.GetString()
            };
        }

        public static byte[] SerializeCaravanIncome(BannerlordTogether.Packets.CaravanIncomePacket pkt) {
            // The layout is Gold, then WorldPartySyncId as an 8-byte ulong, then four ints and the
            // snapshot flag. Since every value is read back at a fixed width, the body is 4 + 8 +
            // 16 + 1 = 29 bytes.
            NetDataWriter w = CreateWriter(PacketType.CaravanIncome);
            w.Put(pkt.Gold);
            w.Put(pkt.WorldPartySyncId);
            w.Put(pkt.Income);
            w.Put(pkt.Expense);
            w.Put(pkt.OwnerIncome);
            w.Put(pkt.Wage);
            w.Put(pkt.IsSnapshot);
            return w.CopyData();
        }

        /// <summary>
        /// Gold must be read first and the sync id second, matching the writer; swapping them would
        /// misread 12 bytes.
        /// </summary>
        public static BannerlordTogether.Packets.CaravanIncomePacket DeserializeCaravanIncome(byte[] data) {
            NetDataReader r = CreateReader(data);
            return new BannerlordTogether.Packets.CaravanIncomePacket {
                Gold = r.GetInt(),
                WorldPartySyncId = r.GetULong(),
                Income = r.GetInt(),
                Expense = r.GetInt(),
                OwnerIncome = r.GetInt(),
                Wage = r.GetInt(),
                IsSnapshot = r.GetBool()
            };
        }

        // Client caravan create request/result (types 160, 161)
        public static byte[] SerializeClientCaravanCreateRequest(BannerlordTogether.Packets.ClientCaravanCreateRequestPacket p) {
            // RequestId is followed by six strings (null becomes ""), then three flags, then
            // GoldCost as an int.
            var w = CreateWriter(PacketType.ClientCaravanCreateRequest);
            w.Put(p.RequestId);
            w.Put(p.HomeSettlementId   ?? "");
            w.Put(p.TemplateStringId   ?? "");
            w.Put(p.LeaderHeroId       ?? "");
            w.Put(p.LeaderCharacterId  ?? "");
            w.Put(p.LeaderName         ?? "");
            w.Put(p.LeaderCultureId    ?? "");
            w.Put(p.LeaderIsFemale);
            w.Put(p.IsElite);
            w.Put(p.IsNaval);
            w.Put(p.GoldCost);
            return w.CopyData();
        }
        public static BannerlordTogether.Packets.ClientCaravanCreateRequestPacket DeserializeClientCaravanCreateRequest(byte[] data) {
            var r = CreateReader(data);
            // The field order matches the Put calls one for one; the aligned layout here is only
            // formatting.
            return new BannerlordTogether.Packets.ClientCaravanCreateRequestPacket {
                RequestId        = r.GetUInt(),
                HomeSettlementId = r.GetString(),
                TemplateStringId = r.GetString(),
                LeaderHeroId     = r.GetString(),
                LeaderCharacterId= r.GetString(),
                LeaderName       = r.GetString(),
                LeaderCultureId  = r.GetString(),
                LeaderIsFemale   = r.GetBool(),
                IsElite          = r.GetBool(),
                IsNaval          = r.GetBool(),
                GoldCost         = r.GetInt(),
            };
        }
        public static byte[] SerializeClientCaravanCreateResult(BannerlordTogether.Packets.ClientCaravanCreateResultPacket p) {
            // The result's order differs from the request's: RequestId, Accepted, the new party's
            // WorldPartySyncId, home settlement, GoldCost, Reason.
            var w = CreateWriter(PacketType.ClientCaravanCreateResult);
            w.Put(p.RequestId);
            w.Put(p.Accepted);
            w.Put(p.WorldPartySyncId);
            w.Put(p.HomeSettlementId ?? "");
            w.Put(p.GoldCost);
            w.Put(p.Reason ?? "");
            return w.CopyData();
        }
        public static BannerlordTogether.Packets.ClientCaravanCreateResultPacket DeserializeClientCaravanCreateResult(byte[] data) {
            // Reads the six result fields in writer order; a null Reason on the sender arrives as
            // "".
            var r = CreateReader(data);
            return new BannerlordTogether.Packets.ClientCaravanCreateResultPacket {
                RequestId        = r.GetUInt(),
                Accepted         = r.GetBool(),
                WorldPartySyncId = r.GetULong(),
                HomeSettlementId = r.GetString(),
                GoldCost         = r.GetInt(),
                Reason           = r.GetString(),
            };
        }

        // Client caravan disband request/notification (types 168, 169)
        public static byte[] SerializeClientCaravanDisbandRequest(BannerlordTogether.Packets.ClientCaravanDisbandRequestPacket p) {
            // A disband request names the party only by its 8-byte WorldPartySyncId, plus a
            // reason.
            var w = CreateWriter(PacketType.ClientCaravanDisbandRequest);
            w.Put(p.WorldPartySyncId);
            w.Put(p.Reason ?? "");
            return w.CopyData();
        }
        public static BannerlordTogether.Packets.ClientCaravanDisbandRequestPacket DeserializeClientCaravanDisbandRequest(byte[] data) {
            var r = CreateReader(data);
            return new BannerlordTogether.Packets.ClientCaravanDisbandRequestPacket {
                WorldPartySyncId = r.GetULong(),
                Reason           = r.GetString(),
            };
        }
        public static byte[] SerializeClientCaravanDisbandNotification(BannerlordTogether.Packets.ClientCaravanDisbandNotificationPacket p) {
            // Same two fields as the disband request, with LeaderHeroId appended after Reason.
            var w = CreateWriter(PacketType.ClientCaravanDisbandNotification);
            w.Put(p.WorldPartySyncId);
            w.Put(p.Reason ?? "");
            w.Put(p.LeaderHeroId ?? "");
            return w.CopyData();
        }
        public static BannerlordTogether.Packets.ClientCaravanDisbandNotificationPacket DeserializeClientCaravanDisbandNotification(byte[] data) {
            var r = CreateReader(data);
            return new BannerlordTogether.Packets.ClientCaravanDisbandNotificationPacket {
                WorldPartySyncId = r.GetULong(),
                Reason           = r.GetString(),
                LeaderHeroId     = r.GetString(),
            };
        }

        // Client warparty create request/result (types 162, 163)
        public static byte[] SerializeClientWarPartyCreateRequest(BannerlordTogether.Packets.ClientWarPartyCreateRequestPacket p) {
            // Writes RequestId, four leader strings, the female flag, the spawn settlement, spawn
            // X and Y, the troop list, and LeaderGold last.
            var w = CreateWriter(PacketType.ClientWarPartyCreateRequest);
            w.Put(p.RequestId);
            w.Put(p.LeaderHeroId      ?? "");
            w.Put(p.LeaderCharacterId ?? "");
            w.Put(p.LeaderName        ?? "");
            w.Put(p.LeaderCultureId   ?? "");
            w.Put(p.LeaderIsFemale);
            w.Put(p.SpawnSettlementId ?? "");
            w.Put(p.SpawnX);
            w.Put(p.SpawnY);
            // The count is taken from Troops.Length; a TroopCount property on the packet is not
            // sent. A null Troops array sends 0.
            int n = p.Troops?.Length ?? 0;
            w.Put(n);
            // Each troop is a triple: id, count, wounded count. One troop with 10 men, 2 of them
            // wounded, gives "id", 10, 2.
            for (int i = 0; i < n; i++) { w.Put(p.Troops[i].StringId ?? ""); w.Put(p.Troops[i].Count); w.Put(p.Troops[i].WoundedCount); }
            // LeaderGold comes after the variable-length troop list, the last value in the
            // payload, which is what allows the reader to treat it as optional.
            w.Put(p.LeaderGold);
            return w.CopyData();
        }
        public static BannerlordTogether.Packets.ClientWarPartyCreateRequestPacket DeserializeClientWarPartyCreateRequest(byte[] data) {
            var r = CreateReader(data);
            // The fixed-size header fields are read before the troop list, in writer order.
            var p = new BannerlordTogether.Packets.ClientWarPartyCreateRequestPacket {
                RequestId       = r.GetUInt(),
                LeaderHeroId    = r.GetString(),
                LeaderCharacterId = r.GetString(),
                LeaderName      = r.GetString(),
                LeaderCultureId = r.GetString(),
                LeaderIsFemale  = r.GetBool(),
                SpawnSettlementId = r.GetString(),
                SpawnX          = r.GetFloat(),
                SpawnY          = r.GetFloat(),
            };
            // TroopCount is filled from the wire count, so after decoding it always equals
            // Troops.Length.
            int n = ReadElementCount(r); p.TroopCount = n;
            p.Troops = new BannerlordTogether.Packets.TroopEntry[n];
            // After this loop the reader sits on LeaderGold. The 4-byte check below matches the
            // size of an int: a payload that ends right after the last triple has 0 bytes left and
            // yields 0 gold.
            for (int i = 0; i < n; i++) p.Troops[i] = new BannerlordTogether.Packets.TroopEntry { StringId = r.GetString(), Count = r.GetInt(), WoundedCount = r.GetInt() };
            // Leniency for older receivers: only read LeaderGold if bytes remain.
            p.LeaderGold = r.AvailableBytes >= 4 ? r.GetInt() : 0;
            return p;
        }
        public static byte[] SerializeClientWarPartyCreateResult(BannerlordTogether.Packets.ClientWarPartyCreateResultPacket p) {
            // The result carries RequestId, Accepted, the assigned WorldPartySyncId and Reason.
            var w = CreateWriter(PacketType.ClientWarPartyCreateResult);
            w.Put(p.RequestId);
            w.Put(p.Accepted);
            w.Put(p.WorldPartySyncId);
            w.Put(p.Reason ?? "");
            return w.CopyData();
        }
        public static BannerlordTogether.Packets.ClientWarPartyCreateResultPacket DeserializeClientWarPartyCreateResult(byte[] data) {
            // Reads the four result fields in writer order.
            var r = CreateReader(data);
            return new BannerlordTogether.Packets.ClientWarPartyCreateResultPacket {
                RequestId        = r.GetUInt(),
                Accepted         = r.GetBool(),
                WorldPartySyncId = r.GetULong(),
                Reason           = r.GetString(),
            };
        }

        // Client warparty disband request/notification (types 164, 165)
        public static byte[] SerializeClientWarPartyDisbandRequest(BannerlordTogether.Packets.ClientWarPartyDisbandRequestPacket p) {
            // Same two-field layout as the caravan disband request, sent under its own PacketType.
            var w = CreateWriter(PacketType.ClientWarPartyDisbandRequest);
            w.Put(p.WorldPartySyncId);
            w.Put(p.Reason ?? "");
            return w.CopyData();
        }
        public static BannerlordTogether.Packets.ClientWarPartyDisbandRequestPacket DeserializeClientWarPartyDisbandRequest(byte[] data) {
            var r = CreateReader(data);
            return new BannerlordTogether.Packets.ClientWarPartyDisbandRequestPacket {
                WorldPartySyncId = r.GetULong(),
                Reason           = r.GetString(),
            };
        }
        public static byte[] SerializeClientWarPartyDisbandNotification(BannerlordTogether.Packets.ClientWarPartyDisbandNotificationPacket p) {
            // Like the caravan notification, but the trailing hero id field is CompanionHeroId
            // instead of LeaderHeroId.
            var w = CreateWriter(PacketType.ClientWarPartyDisbandNotification);
            w.Put(p.WorldPartySyncId);
            w.Put(p.Reason ?? "");
            w.Put(p.CompanionHeroId ?? "");
            return w.CopyData();
        }
        public static BannerlordTogether.Packets.ClientWarPartyDisbandNotificationPacket DeserializeClientWarPartyDisbandNotification(byte[] data) {
            // Reads sync id, reason and companion id in writer order.
            var r = CreateReader(data);
            return new BannerlordTogether.Packets.ClientWarPartyDisbandNotificationPacket {
                WorldPartySyncId = r.GetULong(),
                Reason           = r.GetString(),
                CompanionHeroId  = r.GetString(),
            };
        }

        // Client warparty finance snapshot (type 166)
        public static byte[] SerializeClientWarPartyFinanceSnapshot(BannerlordTogether.Packets.ClientWarPartyFinanceSnapshotPacket p) {
            // Same as the caravan income layout without Gold: the sync id comes first, then four
            // ints and the snapshot flag, for 8 + 16 + 1 = 25 bytes.
            var w = CreateWriter(PacketType.ClientWarPartyFinanceSnapshot);
            w.Put(p.WorldPartySyncId);
            w.Put(p.Income);
            w.Put(p.Expense);
            w.Put(p.OwnerIncome);
            w.Put(p.Wage);
            w.Put(p.IsSnapshot);
            return w.CopyData();
        }
        public static BannerlordTogether.Packets.ClientWarPartyFinanceSnapshotPacket DeserializeClientWarPartyFinanceSnapshot(byte[] data) {
            // Reads the six finance fields in writer order.
            var r = CreateReader(data);
            return new BannerlordTogether.Packets.ClientWarPartyFinanceSnapshotPacket {
                WorldPartySyncId = r.GetULong(),
                Income           = r.GetInt(),
                Expense          = r.GetInt(),
                OwnerIncome      = r.GetInt(),
                Wage             = r.GetInt(),
                IsSnapshot       = r.GetBool(),
            };
        }
        // Shared clan preflight request/result (types 170, 171)
        public static byte[] SerializeSharedClanPreflightRequest(BannerlordTogether.Packets.SharedClanPreflightRequestPacket p) {
            // The three slots and FiefPolicy are read back with GetByte, so each must go out as a
            // single byte for the offsets to line up.
            var w = CreateWriter(PacketType.SharedClanPreflightRequest);
            w.Put(p.RequestId);
            w.Put(p.InitiatorSlot);
            w.Put(p.JoiningSlot);
            w.Put(p.TargetSlot);
            w.Put(p.ScaryConfirmationAccepted);
            w.Put(p.FiefPolicy);
            // The asset count comes from Assets.Length; AssetCount is not sent and is rebuilt on
            // read.
            int n = p.Assets?.Length ?? 0;
            w.Put(n);
            for (int i = 0; i < n; i++) {
                // Each asset is an id string followed by three single bytes: Kind, OwnerSlot,
                // Authority.
                var a = p.Assets[i];
                w.Put(a.AssetId ?? "");
                w.Put(a.Kind);
                w.Put(a.OwnerSlot);
                w.Put(a.Authority);
            }
            return w.CopyData();
        }
        public static BannerlordTogether.Packets.SharedClanPreflightRequestPacket DeserializeSharedClanPreflightRequest(byte[] data) {
            var r = CreateReader(data);
            // Reads the fixed header, five single-byte fields after the uint RequestId, before the
            // asset list.
            var p = new BannerlordTogether.Packets.SharedClanPreflightRequestPacket {
                RequestId                = r.GetUInt(),
                InitiatorSlot            = r.GetByte(),
                JoiningSlot              = r.GetByte(),
                TargetSlot               = r.GetByte(),
                ScaryConfirmationAccepted= r.GetBool(),
                FiefPolicy               = r.GetByte(),
            };
            // AssetCount is set from the wire count, so it matches Assets.Length after decoding.
            int n = ReadElementCount(r); p.AssetCount = n;
            p.Assets = new BannerlordTogether.Packets.SharedClanTransitionAssetPacket[n];
            // Each asset is rebuilt from one string and three bytes, in writer order.
            for (int i = 0; i < n; i++) p.Assets[i] = new BannerlordTogether.Packets.SharedClanTransitionAssetPacket { AssetId = r.GetString(), Kind = r.GetByte(), OwnerSlot = r.GetByte(), Authority = r.GetByte() };
            return p;
        }
        public static byte[] SerializeSharedClanPreflightResult(BannerlordTogether.Packets.SharedClanPreflightResultPacket p) {
            // The fixed header is followed, in this order, by blocking reasons, warning lines,
            // confirmation lines and cleanup candidates; the reader depends on this sequence.
            var w = CreateWriter(PacketType.SharedClanPreflightResult);
            w.Put(p.RequestId);
            w.Put(p.Outcome);
            w.Put(p.AuthoritySlot);
            w.Put(p.PreserveLocalNativeLeaders);
            w.Put(p.HostNativeLeaderHeroId ?? "");
            w.Put(p.ClientNativeLeaderHeroId ?? "");
            w.Put(p.FiefPolicy);
            // BlockingReasons
            int n = p.BlockingReasons?.Length ?? 0;
            w.Put(n);
            // Each blocking reason is a record of code, message, asset id and a one-byte asset
            // kind, with null strings written as "".
            for (int i = 0; i < n; i++) { var br = p.BlockingReasons[i]; w.Put(br.Code ?? ""); w.Put(br.Message ?? ""); w.Put(br.AssetId ?? ""); w.Put(br.AssetKind); }
            // WarningLines
            PutStringArray(w, p.WarningLines);
            // ConfirmationLines
            PutStringArray(w, p.ConfirmationLines);
            // CleanupCandidates
            n = p.CleanupCandidates?.Length ?? 0;
            // The variable n is reused for the cleanup list. Each candidate is asset id, one-byte
            // kind and reason code, and a null list sends 0.
            w.Put(n);
            for (int i = 0; i < n; i++) { var cc = p.CleanupCandidates[i]; w.Put(cc.AssetId ?? ""); w.Put(cc.Kind); w.Put(cc.ReasonCode ?? ""); }
            return w.CopyData();
        }
        public static BannerlordTogether.Packets.SharedClanPreflightResultPacket DeserializeSharedClanPreflightResult(byte[] data) {
            // Rebuilds the result in the order SerializeSharedClanPreflightResult writes it.
            var r = CreateReader(data);
            var p = new BannerlordTogether.Packets.SharedClanPreflightResultPacket {
                RequestId                 = r.GetUInt(),
                Outcome                   = r.GetByte(),
                AuthoritySlot             = r.GetByte(),
                PreserveLocalNativeLeaders= r.GetBool(),
                HostNativeLeaderHeroId    = r.GetString(),
                ClientNativeLeaderHeroId  = r.GetString(),
                FiefPolicy                = r.GetByte(),
            };
            // BlockingReasonCount is taken from the wire count rather than from a sent field.
            int n = ReadElementCount(r); p.BlockingReasonCount = n;
            p.BlockingReasons = new BannerlordTogether.Packets.SharedClanPreflightBlockingReasonPacket[n];
            for (int i = 0; i < n; i++) p.BlockingReasons[i] = new BannerlordTogether.Packets.SharedClanPreflightBlockingReasonPacket { Code = r.GetString(), Message = r.GetString(), AssetId = r.GetString(), AssetKind = r.GetByte() };
            // The two string arrays sit between the blocking reasons and the cleanup list, so
            // GetStringArray must consume exactly what PutStringArray wrote.
            p.WarningLines       = GetStringArray(r);
            p.ConfirmationLines  = GetStringArray(r);
            // CleanupCandidateCount is set from this second count, which is read only after both
            // string arrays.
            int m = ReadElementCount(r); p.CleanupCandidateCount = m;
            p.CleanupCandidates = new BannerlordTogether.Packets.SharedClanPreflightCleanupCandidatePacket[m];
            for (int i = 0; i < m; i++) p.CleanupCandidates[i] = new BannerlordTogether.Packets.SharedClanPreflightCleanupCandidatePacket { AssetId = r.GetString(), Kind = r.GetByte(), ReasonCode = r.GetString() };
            return p;
        }

        // Shared Clan leave dormant preview request/result (types 172-173).
        public static byte[] SerializeSharedClanLeavePreviewRequest(BannerlordTogether.Packets.SharedClanLeavePreviewRequestPacket p) {
            // Sends RequestId and two single-byte slots.
            var w = CreateWriter(PacketType.SharedClanLeavePreviewRequest);
            w.Put(p.RequestId);
            w.Put(p.InitiatorSlot);
            w.Put(p.LeavingSlot);
            return w.CopyData();
        }
        public static BannerlordTogether.Packets.SharedClanLeavePreviewRequestPacket DeserializeSharedClanLeavePreviewRequest(byte[] data) {
            // Reads the uint and two bytes in writer order.
            var r = CreateReader(data);
            return new BannerlordTogether.Packets.SharedClanLeavePreviewRequestPacket {
                RequestId     = r.GetUInt(),
                InitiatorSlot = r.GetByte(),
                LeavingSlot   = r.GetByte(),
            };
        }
        public static byte[] SerializeSharedClanLeavePreviewResult(BannerlordTogether.Packets.SharedClanLeavePreviewResultPacket p) {
            // Five single-byte fields follow RequestId, then six clan strings, then tier (int),
            // renown and influence (floats), culture, two uint colors and strength (float), then
            // two string arrays.
            var w = CreateWriter(PacketType.SharedClanLeavePreviewResult);
            w.Put(p.RequestId);
            w.Put(p.Outcome);
            w.Put(p.AuthoritySlot);
            w.Put(p.LeavingSlot);
            w.Put(p.DormantState);
            w.Put(p.DormantOwnerSlot);
            w.Put(p.ClanId ?? "");
            w.Put(p.LogicalClanId ?? "");
            w.Put(p.ClanName ?? "");
            w.Put(p.ClanInformalName ?? "");
            w.Put(p.ClanBannerCode ?? "");
            w.Put(p.ClanOriginalBannerCode ?? "");
            w.Put(p.ClanTier);
            w.Put(p.ClanRenown);
            w.Put(p.ClanInfluence);
            w.Put(p.CultureId ?? "");
            w.Put(p.ClanColor);
            w.Put(p.ClanColor2);
            w.Put(p.CurrentStrength);
            PutStringArray(w, p.BlockingReasons);
            PutStringArray(w, p.PreviewLines);
            return w.CopyData();
        }
        /// <summary>
        /// Reads the fixed fields in exactly the writer's order; the two colors are read as uints
        /// and the three numeric stats as floats.
        /// </summary>
        public static BannerlordTogether.Packets.SharedClanLeavePreviewResultPacket DeserializeSharedClanLeavePreviewResult(byte[] data) {
            var r = CreateReader(data);
            var p = new BannerlordTogether.Packets.SharedClanLeavePreviewResultPacket {
                RequestId        = r.GetUInt(),
                Outcome          = r.GetByte(),
                AuthoritySlot    = r.GetByte(),
                LeavingSlot      = r.GetByte(),
                DormantState     = r.GetByte(),
                DormantOwnerSlot = r.GetByte(),
                ClanId           = r.GetString(),
                LogicalClanId    = r.GetString(),
                ClanName         = r.GetString(),
                ClanInformalName = r.GetString(),
                ClanBannerCode   = r.GetString(),
                ClanOriginalBannerCode = r.GetString(),
                ClanTier         = r.GetInt(),
                ClanRenown       = r.GetFloat(),
                ClanInfluence    = r.GetFloat(),
                CultureId        = r.GetString(),
                ClanColor        = r.GetUInt(),
                ClanColor2       = r.GetUInt(),
                CurrentStrength  = r.GetFloat(),
            };
            // Here BlockingReasons is a plain string array, not the structured records used by the
            // preflight result.
            p.BlockingReasons    = GetStringArray(r);
            // The count is derived from the decoded array's length rather than from a field on the
            // wire.
            p.BlockingReasonCount = p.BlockingReasons.Length;
            p.PreviewLines       = GetStringArray(r);
            return p;
        }

        // Shared Clan leave dormant apply request/result (types 178-179).
        public static byte[] SerializeSharedClanLeaveApplyRequest(BannerlordTogether.Packets.SharedClanLeaveApplyRequestPacket p) {
            // Sends RequestId, two slots and two flags: the confirmation flag and the
            // native-restore probe flag.
            var w = CreateWriter(PacketType.SharedClanLeaveApplyRequest);
            w.Put(p.RequestId);
            w.Put(p.InitiatorSlot);
            w.Put(p.LeavingSlot);
            w.Put(p.ScaryConfirmationAccepted);
            w.Put(p.NativeRestoreProbeRequested);
            return w.CopyData();
        }
        public static BannerlordTogether.Packets.SharedClanLeaveApplyRequestPacket DeserializeSharedClanLeaveApplyRequest(byte[] data) {
            // Reads the five fields in writer order.
            var r = CreateReader(data);
            return new BannerlordTogether.Packets.SharedClanLeaveApplyRequestPacket {
                RequestId                  = r.GetUInt(),
                InitiatorSlot              = r.GetByte(),
                LeavingSlot                = r.GetByte(),
                ScaryConfirmationAccepted  = r.GetBool(),
                NativeRestoreProbeRequested = r.GetBool(),
            };
        }
        public static byte[] SerializeSharedClanLeaveApplyResult(BannerlordTogether.Packets.SharedClanLeaveApplyResultPacket p) {
            // Same as the preview result except that NativeRestoreProbeRequested is inserted after
            // LeavingSlot, ResultLines takes the place of PreviewLines, and four spouse-migration
            // fields follow the string arrays.
            var w = CreateWriter(PacketType.SharedClanLeaveApplyResult);
            w.Put(p.RequestId);
            w.Put(p.Outcome);
            w.Put(p.AuthoritySlot);
            w.Put(p.LeavingSlot);
            // This flag comes between LeavingSlot and DormantState, so the result cannot be read
            // with the preview result's offsets.
            w.Put(p.NativeRestoreProbeRequested);
            w.Put(p.DormantState);
            w.Put(p.DormantOwnerSlot);
            w.Put(p.ClanId ?? "");
            w.Put(p.LogicalClanId ?? "");
            w.Put(p.ClanName ?? "");
            w.Put(p.ClanInformalName ?? "");
            w.Put(p.ClanBannerCode ?? "");
            w.Put(p.ClanOriginalBannerCode ?? "");
            w.Put(p.ClanTier);
            w.Put(p.ClanRenown);
            w.Put(p.ClanInfluence);
            w.Put(p.CultureId ?? "");
            w.Put(p.ClanColor);
            w.Put(p.ClanColor2);
            w.Put(p.CurrentStrength);
            PutStringArray(w, p.BlockingReasons);
            // The spouse-migration fields follow this array, so PutStringArray's output must be
            // fully consumed before a reader reaches them.
            PutStringArray(w, p.ResultLines);
            // Spouse/courting migration outcome (appended).
            w.Put(p.SpouseMigrationOutcome);
            w.Put(p.SpouseMigrationOwnerSlot);
            // The spouse hero id and target clan id are the final strings, and null values go out
            // as "".
            w.Put(p.SpouseMigrationSpouseHeroId ?? "");
            w.Put(p.SpouseMigrationTargetClanId ?? "");
            return w.CopyData();
        }

    }
}
