/*
 * Snapshots of a town, a village and a raid, plus owner-change and raid-change events. Market,
 * garrison and village items are held as separate id and amount arrays named alike. Both role
 * enums are byte-backed with zero first, so unset raid fields read owner Host and role Attacker.
 */
namespace BannerlordTogether;

public struct TownSnapshot
{
    public string SettlementStringId;
    public float Security;
    public float Loyalty;
    public float Prosperity;
    public int Gold;
    public float FoodStocks;
    public float Militia;
    public string GovernorStringId;
    /// <summary>
    /// MarketItemIds goes with MarketItemAmounts by name, as GarrisonTroopIds goes with its counts
    /// and wounded arrays. The struct does not tie their lengths together.
    /// </summary>
    public string[] MarketItemIds;
    public int[] MarketItemAmounts;
    public string[] GarrisonTroopIds;
    public int[] GarrisonTroopCounts;
    public int[] GarrisonTroopWounded;
    public string[] NotableHeroIds;
    public string[] VolunteerTypeIds;
}

public struct VillageSnapshot
{
    public string SettlementStringId;
    public float Hearth;
    /// <summary>
    /// VillageState is a raw byte, the same type RaidSnapshot uses.
    /// </summary>
    public byte VillageState;
    public int TradeTaxAccumulated;
    public int Gold;
    public float Militia;
    public string[] ItemIds;
    public int[] ItemAmounts;
    public string[] NotableHeroIds;
    public string[] VolunteerTypeIds;
}

public struct SettlementOwnerChangedPacket
{
    public string SettlementStringId;
    public string NewOwnerClanStringId;
    public string CapturerHeroStringId;
    public int Detail;
    public bool MapsToLocalPlayerClan;
}

public struct RaidEventChangedPacket
{
    public string SettlementStringId;
    public bool IsRaidStarted;
    public RaidOwnerRole OwnerRole;
    public RaidParticipantRole ParticipantRole;
}

public enum RaidOwnerRole : byte
{
    Host = 0,
    Client = 1,
}

public enum RaidParticipantRole : byte
{
    Attacker = 0,
    Defender = 1,
}

public struct RaidSnapshot
{
    public string SettlementStringId;
    public byte VillageState;
    public float SettlementHitPoints;
    public float Hearth;
    public float RaidProgress;
    public RaidParticipantRole ParticipantRole;
}
