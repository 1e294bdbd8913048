using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace BannerlordTogether.BattleLink
{
    /// <summary>A battle as the host exports it for the battle server.</summary>
    public class BattleLinkExport
    {
        public string BattleId { get; set; } = "";
        public long CampaignTimeTicks { get; set; }
        public string SceneName { get; set; } = "";
        public bool HostIsAttacker { get; set; }
        public BattleSideExport Attacker { get; set; } = new BattleSideExport();
        public BattleSideExport Defender { get; set; } = new BattleSideExport();
        public List<BattleLinkRuntimeCharacterExport> RuntimeCharacters { get; set; } = new List<BattleLinkRuntimeCharacterExport>();
        public List<BattleLinkHumanSlotExport> HumanSlots { get; set; } = new List<BattleLinkHumanSlotExport>();
    }

    public class BattleSideExport
    {
        public string LeadPartyId { get; set; } = "";
        public string CultureId { get; set; } = "";
        public List<PartyExport> Parties { get; set; } = new List<PartyExport>();
    }

    public class PartyExport
    {
        public string PartyId { get; set; } = "";
        public string PartyName { get; set; } = "";
        public bool IsPlayerParty { get; set; }
        public bool IsGhostParty { get; set; }
        public List<TroopExport> Troops { get; set; } = new List<TroopExport>();
    }

    public class TroopExport
    {
        public string TroopId { get; set; } = "";
        public string CultureId { get; set; } = "";
        public int Count { get; set; }
        public bool IsHero { get; set; }
        public int HitPoints { get; set; }
        public int FormationClass { get; set; }
    }

    /// <summary>A player's hero as the battle server builds it for one battle.</summary>
    public class BattleLinkRuntimeCharacterExport
    {
        public string RuntimeId { get; set; } = "";
        public string SlotId { get; set; } = "";
        public string BaseCharacterId { get; set; } = "";
        public string HeroId { get; set; } = "";
        public string PartyId { get; set; } = "";
        public string Name { get; set; } = "";
        public string CultureId { get; set; } = "";
        public bool IsFemale { get; set; }
        public int DefaultFormationGroup { get; set; }
        public int MaxHitPoints { get; set; }
        public string BodyPropertiesXml { get; set; } = "";
        public string BattleEquipmentCode { get; set; } = "";
    }

    public class BattleLinkHumanSlotExport
    {
        public string SlotId { get; set; } = "";
        public string RuntimeCharacterId { get; set; } = "";
        public string HeroId { get; set; } = "";
        public string PartyId { get; set; } = "";
        public string BaseCharacterId { get; set; } = "";
    }

    /// <summary>The battle server's result: the winning side ("Attacker" or "Defender") and each party's losses.</summary>
    public class BattleLinkResult
    {
        public string BattleId { get; set; } = "";
        public string Winner { get; set; } = "";
        public bool HostIsAttacker { get; set; }
        public int XpPerSurvivor { get; set; }
        public List<PartyResultExport> PartyResults { get; set; } = new List<PartyResultExport>();
    }

    public class PartyResultExport
    {
        public string PartyId { get; set; } = "";
        public List<CasualtyRecord> Killed { get; set; } = new List<CasualtyRecord>();
        public List<CasualtyRecord> Wounded { get; set; } = new List<CasualtyRecord>();
        public List<CasualtyRecord> Routed { get; set; } = new List<CasualtyRecord>();
        public List<string> CapturedHeroIds { get; set; } = new List<string>();
        public string CaptorPartyId { get; set; } = "";
        /// <summary>The leader's hit points left, as a fraction of the maximum; negative when not known.</summary>
        public float HeroHpPercent { get; set; } = -1f;
    }

    public class CasualtyRecord
    {
        public string TroopId { get; set; } = "";
        public int Count { get; set; }
    }

    /// <summary>
    /// The exchange files with the battle server: BL_{id}_Export.xml in the pending folder,
    /// BL_{id}_Result.xml in the finished folder.
    /// </summary>
    public static class BattleLinkIO
    {
        private static string ExportPath(string folder, string battleId) => Path.Combine(folder, "BL_" + battleId + "_Export.xml");

        private static string ResultPath(string folder, string battleId) => Path.Combine(folder, "BL_" + battleId + "_Result.xml");

        public static void WriteExport(BattleLinkExport export, string folder)
        {
            Directory.CreateDirectory(folder);
            using var writer = new StreamWriter(ExportPath(folder, export.BattleId));
            new XmlSerializer(typeof(BattleLinkExport)).Serialize(writer, export);
        }

        public static bool ResultExists(string folder, string battleId) => File.Exists(ResultPath(folder, battleId));

        public static BattleLinkResult ReadResult(string folder, string battleId)
        {
            using var xmlReader = XmlReader.Create(ResultPath(folder, battleId), new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            });
            return (BattleLinkResult)new XmlSerializer(typeof(BattleLinkResult)).Deserialize(xmlReader);
        }
    }
}
