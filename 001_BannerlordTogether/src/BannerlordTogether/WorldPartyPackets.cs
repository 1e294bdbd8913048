/*
 * Full-sync, request and upsert structs for world parties and lord parties, plus a lord-party
 * remove. World parties are keyed by a ulong WorldPartySyncId with a byte Kind, lord parties by
 * hero and party string ids. Each full-sync packet wraps an array of its upserts.
 */
namespace BannerlordTogether;

public enum WorldPartyKind : byte
{
    None = 0,
    Patrol = 1,
    Villager = 2,
    Caravan = 3,
    /// <summary>
    /// PlayerOrCompanion below shares the value 4. A cast of 4 cannot tell the two names apart,
    /// ToString may give either name, and a switch cannot list both as cases.
    /// </summary>
    WarParty = 4,
    /// <summary>
    /// The player's own and companion parties are the client-created war parties.
    /// </summary>
    PlayerOrCompanion = WarParty,
}

public struct WorldPartyFullSyncPacket
{
    public WorldPartyUpsertPacket[] Parties;
}

public struct WorldPartyFullSyncRequestPacket
{
    public string Reason;
    public string PartyId;
    public byte Kind;
}

public struct WorldPartyUpsertPacket
{
    public ulong WorldPartySyncId;
    /// <summary>
    /// Kind is a plain byte; WorldPartyKind is byte-backed, so its values cast in and out directly.
    /// </summary>
    public byte Kind;
    public string HomeSettlementId;
    public string VillageSettlementId;
    public string OwnerHeroId;
    public byte OwnerSlot;
    public string LeaderHeroId;
    public string LeaderName;
    public string TemplateStringId;
    public bool IsNaval;
    public bool IsElite;
    public float X;
    public float Y;
    public string CurrentSettlementId;
    public string[] TroopTypeIds;
    public int[] TroopCounts;
    public int[] TroopWounded;
}

public struct LordPartyFullSyncPacket
{
    public LordPartyUpsertPacket[] Parties;
}

public struct LordPartyFullSyncRequestPacket
{
    public string Reason;
    public string HeroId;
    public string PartyId;
    public string SettlementId;
}

public struct LordPartyRemovePacket
{
    public string HeroId;
    public string PartyId;
}

public struct LordPartyUpsertPacket
{
    public string HeroId;
    public string PartyId;
    public float X;
    public float Y;
    public string CurrentSettlementId;
    public string[] TroopTypeIds;
    public int[] TroopCounts;
    public int[] TroopWounded;
}
