/*
 * Immutable description of one player's party and clan, used to compare the local and remote
 * sides. The constructor turns null strings into empty ones, but a default instance skips the
 * constructor and keeps nulls. PartyKey picks the clan id, and DisplayKey makes the shared
 * player_faction id distinct per side. Serialize flattens every field into one pipe-delimited
 * line.
 */
using System;

namespace Authority;

internal readonly struct PartyInfo
{
    private readonly LayerKind side;
    private readonly string playerHeroId;
    private readonly string playerPartyId;
    private readonly string playerClanId;
    private readonly string heroClanId;
    private readonly string clanName;
    private readonly string clanBannerCode;
    private readonly int clanTier;
    private readonly float clanRenown;
    private readonly float clanInfluence;
    private readonly string kingdomId;
    private readonly string cultureId;
    private readonly string gameMode;
    private readonly string gameType;
    private readonly string clanInformalName;
    private readonly string clanLeaderHeroId;
    private readonly uint clanColor;
    private readonly uint clanColor2;
    private readonly string clanOriginalBannerCode;
    private readonly bool isUnderMercenaryService;
    private readonly float currentStrength;

    /// <summary>
    /// The trailing parameters are optional, so callers can leave out the extended clan data;
    /// omitted colors and strength become 0.
    /// </summary>
    public PartyInfo(LayerKind side, string playerHeroId, string playerPartyId, string playerClanId, string heroClanId, string clanName, string clanBannerCode, int clanTier, float clanRenown, float clanInfluence, string kingdomId, string cultureId, string gameMode, string gameType, string clanInformalName = "", string clanLeaderHeroId = "", uint clanColor = 0u, uint clanColor2 = 0u, string clanOriginalBannerCode = "", bool isUnderMercenaryService = false, float currentStrength = 0f)
    {
        this.side = side;
        this.playerHeroId = playerHeroId ?? "";
        this.playerPartyId = playerPartyId ?? "";
        this.playerClanId = playerClanId ?? "";
        this.heroClanId = heroClanId ?? "";
        this.clanName = clanName ?? "";
        this.clanBannerCode = clanBannerCode ?? "";
        this.clanTier = clanTier;
        this.clanRenown = clanRenown;
        this.clanInfluence = clanInfluence;
        this.kingdomId = kingdomId ?? "";
        this.cultureId = cultureId ?? "";
        this.gameMode = gameMode ?? "";
        this.gameType = gameType ?? "";
        this.clanInformalName = clanInformalName ?? "";
        this.clanLeaderHeroId = clanLeaderHeroId ?? "";
        this.clanColor = clanColor;
        this.clanColor2 = clanColor2;
        this.clanOriginalBannerCode = clanOriginalBannerCode ?? "";
        this.isUnderMercenaryService = isUnderMercenaryService;
        this.currentStrength = currentStrength;
    }

    public LayerKind Side => side;

    public string PlayerHeroId => playerHeroId;

    public string PlayerPartyId => playerPartyId;

    public string PlayerClanId => playerClanId;

    public string HeroClanId => heroClanId;

    public string ClanName => clanName;

    public string ClanBannerCode => clanBannerCode;

    public int ClanTier => clanTier;

    public float ClanRenown => clanRenown;

    public float ClanInfluence => clanInfluence;

    public string KingdomId => kingdomId;

    public string CultureId => cultureId;

    public string GameMode => gameMode;

    public string GameType => gameType;

    public string ClanInformalName => clanInformalName;

    public string ClanLeaderHeroId => clanLeaderHeroId;

    public uint ClanColor => clanColor;

    public uint ClanColor2 => clanColor2;

    public string ClanOriginalBannerCode => clanOriginalBannerCode;

    public bool IsUnderMercenaryService => isUnderMercenaryService;

    public float CurrentStrength => currentStrength;

    /// <summary>
    /// Falls back to PlayerClanId when HeroClanId is blank.
    /// </summary>
    public string PartyKey
    {
        get
        {
            if (string.IsNullOrWhiteSpace(HeroClanId))
            {
                return PlayerClanId;
            }

            return HeroClanId;
        }
    }

    /// <summary>
    /// This is the key used to compare clans, and it is empty when PartyKey is blank. The literal
    /// player_faction gets the side as a prefix unless the side is Value0, so players on different
    /// sides do not match: side Value1 gives "Value1:player_faction". Any other id, such as clan_x,
    /// is returned unchanged.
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
    /// Writes 21 fields in a fixed order, separated by '|'. Enums appear by name, floats keep at
    /// most three decimals (12.34567 becomes "12.346" and 5 becomes "5"), and the mercenary flag is
    /// written as 1 or 0.
    /// </summary>
    public string Serialize()
    {
        return string.Join("|",
            Side,
            PlayerHeroId,
            PlayerPartyId,
            PlayerClanId,
            HeroClanId,
            ClanName,
            ClanBannerCode,
            ClanTier,
            ClanRenown.ToString("0.###"),
            ClanInfluence.ToString("0.###"),
            KingdomId,
            CultureId,
            GameMode,
            GameType,
            ClanInformalName,
            ClanLeaderHeroId,
            ClanColor,
            ClanColor2,
            ClanOriginalBannerCode,
            IsUnderMercenaryService ? "1" : "0",
            CurrentStrength.ToString("0.###"));
    }
}
