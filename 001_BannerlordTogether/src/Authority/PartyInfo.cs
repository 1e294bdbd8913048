using System;

namespace Authority;

/// <summary>
/// Flat party record; every string is null-coalesced to empty so Serialize and the keys never see
/// null.
/// </summary>
internal readonly struct PartyInfo
{
    private readonly LayerKind side;
    private readonly string heroId;
    private readonly string heroName;
    private readonly string partyId;
    private readonly string partyName;
    private readonly string clanId;
    private readonly string clanName;
    private readonly int tier;
    private readonly float strength;
    private readonly float morale;
    private readonly string cultureId;
    private readonly string cultureName;
    private readonly string settlementId;
    private readonly string settlementName;
    private readonly string placeId;
    private readonly string placeName;
    private readonly uint rank;
    private readonly uint rankPoints;
    private readonly string tag;
    private readonly bool isMounted;
    private readonly float speed;

    public PartyInfo(LayerKind role, string localClanId, string localFactionId, string remoteClanId, string remoteFactionId, string clanIdSource, string featureFlags, int mainHeroLevel, float smithingProgress, float kingdomInfluence, string mapMode, string scene, string worldPosition, string currentLocalId, string rejoinLocalId = "", string worldPartySyncId = "", uint sceneRuntimeKey = 0u, uint placementProfileId = 0u, string recoveryState = "", bool recoveryComplete = false, float recoveryMobilePartyX = 0f)
    {
        side = role;
        heroId = localClanId ?? "";
        heroName = localFactionId ?? "";
        partyId = remoteClanId ?? "";
        partyName = remoteFactionId ?? "";
        clanId = clanIdSource ?? "";
        clanName = featureFlags ?? "";
        tier = mainHeroLevel;
        strength = smithingProgress;
        morale = kingdomInfluence;
        cultureId = mapMode ?? "";
        cultureName = scene ?? "";
        settlementId = worldPosition ?? "";
        settlementName = currentLocalId ?? "";
        placeId = rejoinLocalId ?? "";
        placeName = worldPartySyncId ?? "";
        rank = sceneRuntimeKey;
        rankPoints = placementProfileId;
        tag = recoveryState ?? "";
        isMounted = recoveryComplete;
        speed = recoveryMobilePartyX;
    }

    public LayerKind Side => side;

    public string HeroId => heroId;

    public string HeroName => heroName;

    public string PartyId => partyId;

    public string PartyName => partyName;

    public string ClanId => clanId;

    public string ClanName => clanName;

    public int Tier => tier;

    public float Strength => strength;

    public float Morale => morale;

    public string CultureId => cultureId;

    public string CultureName => cultureName;

    public string SettlementId => settlementId;

    public string SettlementName => settlementName;

    public string PlaceId => placeId;

    public string PlaceName => placeName;

    public uint Rank => rank;

    public uint RankPoints => rankPoints;

    public string Tag => tag;

    public bool IsMounted => isMounted;

    public float Speed => speed;

    /// <summary>
    /// Falls back to PartyId when PartyName is blank.
    /// </summary>
    public string PartyKey
    {
        get
        {
            if (string.IsNullOrWhiteSpace(PartyName))
            {
                return PartyId;
            }

            return PartyName;
        }
    }

    /// <summary>
    /// Only the key "player_faction" on a non-Value0 side gets the side as a prefix. This keeps
    /// both players' own factions from comparing equal. Example: side Value1 gives
    /// "Value1:player_faction".
    /// </summary>
    public string DisplayKey
    {
        get
        {
            string clanId = PartyKey;
            if (string.IsNullOrWhiteSpace(clanId))
            {
                return "";
            }

            if (Side == LayerKind.Value0 || !string.Equals(clanId, "player_faction", StringComparison.Ordinal))
            {
                return clanId;
            }

            return $"{Side}:{clanId}";
        }
    }

    /// <summary>
    /// Pipe-joined in field order. Floats use up to three decimals under the current culture, so
    /// 1.23456 becomes "1.235"; a '|' inside a field is not escaped.
    /// </summary>
    public string Serialize()
    {
        return string.Join("|",
            Side,
            HeroId,
            HeroName,
            PartyId,
            PartyName,
            ClanId,
            ClanName,
            Tier,
            Strength.ToString("0.###"),
            Morale.ToString("0.###"),
            CultureId,
            CultureName,
            SettlementId,
            SettlementName,
            PlaceId,
            PlaceName,
            Rank,
            RankPoints,
            Tag,
            IsMounted ? "1" : "0",
            Speed.ToString("0.###"));
    }
}
