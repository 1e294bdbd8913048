/*
 * Structs cover caravan creation, income, spawn and disbanding. The create result, income, disband
 * request and disband notification identify a caravan by a ulong WorldPartySyncId. The spawn and
 * disband packets name it by owner hero and home settlement string ids instead.
 */
namespace BannerlordTogether.Packets;

public struct ClientCaravanCreateRequestPacket
{
    /// <summary>
    /// A uint RequestId, the same name and type as in ClientCaravanCreateResultPacket.
    /// </summary>
    public uint RequestId;
    public string HomeSettlementId;
    public string TemplateStringId;
    public string LeaderHeroId;
    public string LeaderCharacterId;
    public string LeaderName;
    public string LeaderCultureId;
    public bool LeaderIsFemale;
    public bool IsElite;
    public bool IsNaval;
    /// <summary>
    /// GoldCost is an int both here and in the result.
    /// </summary>
    public int GoldCost;
}

public struct ClientCaravanCreateResultPacket
{
    public uint RequestId;
    public bool Accepted;
    public ulong WorldPartySyncId;
    public string HomeSettlementId;
    public int GoldCost;
    public string Reason;
}

public struct CaravanIncomePacket
{
    public int Gold;
    public ulong WorldPartySyncId;
    public int Income;
    public int Expense;
    public int OwnerIncome;
    public int Wage;
    public bool IsSnapshot;
}

public struct CaravanSpawnPacket
{
    public string OwnerHeroStringId;
    public string HomeSettlementStringId;
    public bool IsElite;
    public bool IsNaval;
}

public struct ClientCaravanDisbandRequestPacket
{
    public ulong WorldPartySyncId;
    public string Reason;
}

public struct CaravanDisbandPacket
{
    public string OwnerHeroStringId;
    public string HomeSettlementStringId;
}

public struct ClientCaravanDisbandNotificationPacket
{
    public ulong WorldPartySyncId;
    public string Reason;
    public string LeaderHeroId;
}
