/*
 * Defines a runtime character type and five network messages that the server sends: a join
 * identity, the mission scene setup, team cultures and names, one runtime character per message,
 * and one player slot assignment per message. Each message writes its properties in OnWrite and
 * reads them back in OnRead in the same order. The two methods of a message must therefore change
 * together, or every later field decodes wrong. Each message writes BattleId first. The character
 * and assignment messages convert to and from BattleLinkRuntimeCharacter and
 * BattleLinkPlayerAssignment, so an object built on the server can be rebuilt on the receiving
 * side.
 */
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.Network.Messages;

namespace BattleLinkCommonSvMp
{
    /// <summary>
    /// Extends the engine's BasicCharacterObject with a settable SpMaxHitPoints integer; nothing in
    /// this file sets or reads it.
    /// </summary>
    public class BattleLinkRuntimeCharacterObject : BasicCharacterObject
    {
        public int SpMaxHitPoints { get; set; }
    }

    /// <summary>
    /// Uses the FromServer send type, while the other messages here use DebugFromServer.
    /// </summary>
    [DefineGameNetworkMessageTypeForMod(GameNetworkMessageSendType.FromServer)]
    public sealed class BLClientJoinIdentityMessage : GameNetworkMessage
    {
        /// <summary>
        /// Slot travels as an integer from 0 to 2 inclusive, so a BattleLinkPlayerSlot must cast to
        /// 0, 1 or 2 to round-trip.
        /// </summary>
        private static readonly CompressionInfo.Integer SlotCompression =
            new CompressionInfo.Integer(0, 2, true);

        public string BattleId { get; private set; } = "";
        public BattleLinkPlayerSlot Slot { get; private set; }

        /// <summary>
        /// Stays empty so the message can exist before OnRead fills it; until then BattleId is ""
        /// and Slot is its default.
        /// </summary>
        public BLClientJoinIdentityMessage()
        {
        }

        public BLClientJoinIdentityMessage(string battleId, BattleLinkPlayerSlot slot)
        {
            // Null becomes "" so OnWrite always has a string to write.
            BattleId = battleId ?? "";
            Slot = slot;
        }

        protected override void OnWrite()
        {
            WriteStringToPacket(BattleId);
            // The enum goes out as its integer value and OnRead casts it back with the same
            // compression, so both sides must agree on the enum's values.
            WriteIntToPacket((int)Slot, SlotCompression);
        }

        protected override bool OnRead()
        {
            // ok starts true and is passed to every read call, which can clear it; no read is
            // skipped, and the result reports whether all fields decoded.
            var ok = true;
            BattleId = ReadStringFromPacket(ref ok);
            Slot = (BattleLinkPlayerSlot)ReadIntFromPacket(SlotCompression, ref ok);
            return ok;
        }

        protected override MultiplayerMessageFilter OnGetLogFilter()
        {
            // Puts this message under the detailed mission log filter, as every message in this
            // file does.
            return MultiplayerMessageFilter.MissionDetailed;
        }

        protected override string OnGetLogFormat()
        {
            return "BattleLink join identity: battle=" + BattleId + " slot=" + Slot;
        }
    }

    [DefineGameNetworkMessageTypeForMod(GameNetworkMessageSendType.DebugFromServer)]
    public sealed class BLMissionInitializerRecordMessage : GameNetworkMessage
    {
        /// <summary>
        /// Time of day is compressed into the 0 to 24 range, so the value read back can differ
        /// slightly from the one written, and a value outside the range cannot be sent as is.
        /// </summary>
        private static readonly CompressionInfo.Float TimeOfDayCompression =
            new CompressionInfo.Float(0f, 24f, 8);

        /// <summary>
        /// The setters are public and there is no custom constructor, so the sender fills the
        /// fields with an object initializer; any field left unset goes out as "".
        /// </summary>
        public string BattleId { get; set; } = "";
        public string SceneName { get; set; } = "";
        public string SceneLevels { get; set; } = "";
        public float TimeOfDay { get; set; }

        protected override void OnWrite()
        {
            WriteStringToPacket(BattleId);
            WriteStringToPacket(SceneName);
            WriteStringToPacket(SceneLevels);
            WriteFloatToPacket(TimeOfDay, TimeOfDayCompression);
        }

        protected override bool OnRead()
        {
            var ok = true;
            BattleId = ReadStringFromPacket(ref ok);
            SceneName = ReadStringFromPacket(ref ok);
            SceneLevels = ReadStringFromPacket(ref ok);
            TimeOfDay = ReadFloatFromPacket(TimeOfDayCompression, ref ok);
            return ok;
        }

        protected override MultiplayerMessageFilter OnGetLogFilter()
        {
            return MultiplayerMessageFilter.MissionDetailed;
        }

        protected override string OnGetLogFormat()
        {
            return "BattleLink mission initializer: battle=" + BattleId + " scene=" + SceneName;
        }
    }

    [DefineGameNetworkMessageTypeForMod(GameNetworkMessageSendType.DebugFromServer)]
    public sealed class BLInitTeamMessage : GameNetworkMessage
    {
        /// <summary>
        /// Only 0 and 1 are ever written with this compression, one value per battle side.
        /// </summary>
        private static readonly CompressionInfo.Integer TeamSideCompression =
            new CompressionInfo.Integer(0, 1);

        public string BattleId { get; set; } = "";
        public string AttackerCultureId { get; set; } = "";
        public string DefenderCultureId { get; set; } = "";
        public string AttackerName { get; set; } = "";
        public string DefenderName { get; set; } = "";
        public BattleSideEnum PlayerSide { get; set; }

        protected override void OnWrite()
        {
            WriteStringToPacket(BattleId);
            WriteStringToPacket(AttackerCultureId);
            WriteStringToPacket(DefenderCultureId);
            // Only Defender is sent as 1; Attacker and any other side, such as None, go out as 0
            // and are read back as Attacker.
            WriteIntToPacket(PlayerSide == BattleSideEnum.Defender ? 1 : 0, TeamSideCompression);
            // The names follow the side value rather than the culture ids, and OnRead keeps this
            // same order.
            WriteStringToPacket(AttackerName);
            WriteStringToPacket(DefenderName);
        }

        protected override bool OnRead()
        {
            var ok = true;
            BattleId = ReadStringFromPacket(ref ok);
            AttackerCultureId = ReadStringFromPacket(ref ok);
            DefenderCultureId = ReadStringFromPacket(ref ok);
            PlayerSide = ReadIntFromPacket(TeamSideCompression, ref ok) == 1
                ? BattleSideEnum.Defender
                : BattleSideEnum.Attacker;
            AttackerName = ReadStringFromPacket(ref ok);
            DefenderName = ReadStringFromPacket(ref ok);
            return ok;
        }

        protected override MultiplayerMessageFilter OnGetLogFilter()
        {
            return MultiplayerMessageFilter.MissionDetailed;
        }

        protected override string OnGetLogFormat()
        {
            return "BattleLink team init: battle=" + BattleId + " playerSide=" + PlayerSide;
        }
    }

    [DefineGameNetworkMessageTypeForMod(GameNetworkMessageSendType.DebugFromServer)]
    public sealed class BLInitCharactersMessage : GameNetworkMessage
    {
        /// <summary>
        /// DefaultFormationGroup must lie in 0 to 8 inclusive to fit this range.
        /// </summary>
        private static readonly CompressionInfo.Integer GroupCompression =
            new CompressionInfo.Integer(0, 8, true);

        public string BattleId { get; set; } = "";
        public string RuntimeId { get; set; } = "";
        public string BaseCharacterId { get; set; } = "";
        public string HeroId { get; set; } = "";
        public string PartyId { get; set; } = "";
        public string Name { get; set; } = "";
        public string CultureId { get; set; } = "";
        public string BodyPropertiesXml { get; set; } = "";
        public string BattleEquipmentCode { get; set; } = "";
        public bool IsFemale { get; set; }
        public int DefaultFormationGroup { get; set; }
        public uint GuidValue { get; set; }

        /// <summary>
        /// Needed so the message can be created empty and filled by OnRead.
        /// </summary>
        public BLInitCharactersMessage()
        {
        }

        /// <summary>
        /// Copies every field of runtimeCharacter, which must not be null, and tags the copy with
        /// battleId.
        /// </summary>
        public BLInitCharactersMessage(
            string battleId,
            BattleLinkRuntimeCharacter runtimeCharacter)
        {
            BattleId = battleId;
            RuntimeId = runtimeCharacter.RuntimeId;
            BaseCharacterId = runtimeCharacter.BaseCharacterId;
            HeroId = runtimeCharacter.HeroId;
            PartyId = runtimeCharacter.PartyId;
            Name = runtimeCharacter.Name;
            CultureId = runtimeCharacter.CultureId;
            BodyPropertiesXml = runtimeCharacter.BodyPropertiesXml;
            BattleEquipmentCode = runtimeCharacter.BattleEquipmentCode;
            IsFemale = runtimeCharacter.IsFemale;
            DefaultFormationGroup = runtimeCharacter.DefaultFormationGroup;
            GuidValue = runtimeCharacter.GuidValue;
        }

        /// <summary>
        /// Builds a new runtime character from the decoded fields; BattleId is not part of the
        /// result, so a caller that needs it must read it from the message.
        /// </summary>
        public BattleLinkRuntimeCharacter ToRuntimeCharacter()
        {
            return new BattleLinkRuntimeCharacter
            {
                RuntimeId = RuntimeId,
                BaseCharacterId = BaseCharacterId,
                HeroId = HeroId,
                PartyId = PartyId,
                Name = Name,
                CultureId = CultureId,
                BodyPropertiesXml = BodyPropertiesXml,
                BattleEquipmentCode = BattleEquipmentCode,
                IsFemale = IsFemale,
                DefaultFormationGroup = DefaultFormationGroup,
                GuidValue = GuidValue
            };
        }

        protected override void OnWrite()
        {
            WriteStringToPacket(BattleId);
            WriteStringToPacket(RuntimeId);
            WriteStringToPacket(BaseCharacterId);
            WriteStringToPacket(HeroId);
            WriteStringToPacket(PartyId);
            WriteStringToPacket(Name);
            WriteStringToPacket(CultureId);
            WriteStringToPacket(BodyPropertiesXml);
            WriteStringToPacket(BattleEquipmentCode);
            // The bool, formation group and GUID follow all nine strings, and OnRead reads them in
            // that same order.
            WriteBoolToPacket(IsFemale);
            WriteIntToPacket(DefaultFormationGroup, GroupCompression);
            // The GUID uses the engine's shared GUID compression, so both ends encode it
            // identically.
            WriteUintToPacket(GuidValue, CompressionBasic.GUIDCompressionInfo);
        }

        protected override bool OnRead()
        {
            var ok = true;
            BattleId = ReadStringFromPacket(ref ok);
            RuntimeId = ReadStringFromPacket(ref ok);
            BaseCharacterId = ReadStringFromPacket(ref ok);
            HeroId = ReadStringFromPacket(ref ok);
            PartyId = ReadStringFromPacket(ref ok);
            Name = ReadStringFromPacket(ref ok);
            CultureId = ReadStringFromPacket(ref ok);
            BodyPropertiesXml = ReadStringFromPacket(ref ok);
            BattleEquipmentCode = ReadStringFromPacket(ref ok);
            IsFemale = ReadBoolFromPacket(ref ok);
            DefaultFormationGroup = ReadIntFromPacket(GroupCompression, ref ok);
            GuidValue = ReadUintFromPacket(CompressionBasic.GUIDCompressionInfo, ref ok);
            return ok;
        }

        protected override MultiplayerMessageFilter OnGetLogFilter()
        {
            return MultiplayerMessageFilter.MissionDetailed;
        }

        protected override string OnGetLogFormat()
        {
            return "BattleLink runtime character: battle=" + BattleId + " id=" + RuntimeId;
        }
    }

    [DefineGameNetworkMessageTypeForMod(GameNetworkMessageSendType.DebugFromServer)]
    public sealed class BLPlayerAssignmentMessage : GameNetworkMessage
    {
        /// <summary>
        /// This is the same 0 to 2 range as in the join identity message, so a slot that fits one
        /// message fits the other.
        /// </summary>
        private static readonly CompressionInfo.Integer SlotCompression =
            new CompressionInfo.Integer(0, 2, true);
        /// <summary>
        /// This is the same 0/1 side encoding as in the team message.
        /// </summary>
        private static readonly CompressionInfo.Integer TeamSideCompression =
            new CompressionInfo.Integer(0, 1);

        public string BattleId { get; set; } = "";
        public BattleLinkPlayerSlot Slot { get; set; }
        public string RuntimeCharacterId { get; set; } = "";
        public string PartyId { get; set; } = "";
        public string BaseCharacterId { get; set; } = "";
        public BattleSideEnum TeamSide { get; set; }

        public BLPlayerAssignmentMessage()
        {
        }

        /// <summary>
        /// Copies the assignment's fields, which must not be null, and adds battleId, which the
        /// assignment itself does not hold.
        /// </summary>
        public BLPlayerAssignmentMessage(
            string battleId,
            BattleLinkPlayerAssignment assignment)
        {
            BattleId = battleId;
            Slot = assignment.Slot;
            RuntimeCharacterId = assignment.RuntimeCharacterId;
            PartyId = assignment.PartyId;
            BaseCharacterId = assignment.BaseCharacterId;
            TeamSide = assignment.TeamSide;
        }

        /// <summary>
        /// Rebuilds the assignment from the decoded fields and drops BattleId.
        /// </summary>
        public BattleLinkPlayerAssignment ToAssignment()
        {
            return new BattleLinkPlayerAssignment
            {
                Slot = Slot,
                RuntimeCharacterId = RuntimeCharacterId,
                PartyId = PartyId,
                BaseCharacterId = BaseCharacterId,
                TeamSide = TeamSide
            };
        }

        protected override void OnWrite()
        {
            WriteStringToPacket(BattleId);
            WriteIntToPacket((int)Slot, SlotCompression);
            WriteStringToPacket(RuntimeCharacterId);
            WriteStringToPacket(PartyId);
            WriteStringToPacket(BaseCharacterId);
            // Only Defender is sent as 1, so any other TeamSide comes back as Attacker.
            WriteIntToPacket(TeamSide == BattleSideEnum.Defender ? 1 : 0, TeamSideCompression);
        }

        protected override bool OnRead()
        {
            var ok = true;
            BattleId = ReadStringFromPacket(ref ok);
            Slot = (BattleLinkPlayerSlot)ReadIntFromPacket(SlotCompression, ref ok);
            RuntimeCharacterId = ReadStringFromPacket(ref ok);
            PartyId = ReadStringFromPacket(ref ok);
            BaseCharacterId = ReadStringFromPacket(ref ok);
            // Any decoded value other than 1 becomes Attacker.
            TeamSide = ReadIntFromPacket(TeamSideCompression, ref ok) == 1
                ? BattleSideEnum.Defender
                : BattleSideEnum.Attacker;
            return ok;
        }

        protected override MultiplayerMessageFilter OnGetLogFilter()
        {
            return MultiplayerMessageFilter.MissionDetailed;
        }

        protected override string OnGetLogFormat()
        {
            // Logs the battle, slot and runtime character id so that assignments can be told
            // apart.
            return "BattleLink assignment: battle=" + BattleId
                   + " slot=" + Slot
                   + " char=" + RuntimeCharacterId;
        }
    }
}
