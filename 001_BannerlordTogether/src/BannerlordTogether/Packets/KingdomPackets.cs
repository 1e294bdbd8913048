/*
 * Three entries hold an alliance, a call-to-war agreement, and a clan's kingdom membership with
 * its standing. The two agreement entries store their end as a double count of hours.
 */
namespace BannerlordTogether.Packets;

public struct AllianceEntry
{
    public string Kingdom1StringId;
    public string Kingdom2StringId;
    public double EndTimeHours;
}

public struct CallToWarAgreementEntry
{
    public string CallingKingdomStringId;
    public string CalledKingdomStringId;
    public string KingdomToCallToWarAgainstStringId;
    public double EndTimeHours;
}

public struct ClanKingdomEntry
{
    public string ClanStringId;
    public string KingdomStringId;
    public float Renown;
    public int Tier;
    public float CurrentTotalStrength;
    public float Influence;
    public bool IsUnderMercenaryService;
    public int MercenaryAwardMultiplier;
}
