/*
 * Holds an immutable record of a clan's identity and standing, replacing null strings with "" so
 * callers can test them with IsNullOrWhiteSpace without null checks. FromPacket fills it from a
 * PartyInfo by position, and the names do not line up: PartyKey goes into HeroName, DisplayKey
 * into HeroId, ClanInformalName into ClanStringId, ClanBannerCode into TierText and
 * ClanOriginalBannerCode into ClanNote. IsComplete is the check that leave evaluation and
 * restoring use before they trust a snapshot.
 */
using Authority;

namespace BannerlordTogether.Marriage;

internal readonly struct ClanSnapshot
{
    public ClanSnapshot(
        FormKind sessionMode,
        LayerKind slot,
        string heroName,
        string heroId,
        string clanName,
        string clanStringId,
        string tierText,
        string clanNote,
        int tier,
        float renown,
        float influence,
        string culture,
        uint color,
        uint color2,
        float currentStrength)
    {
        SessionMode = sessionMode;
        Slot = slot;
        HeroName = heroName ?? "";
        HeroId = heroId ?? "";
        ClanName = clanName ?? "";
        ClanStringId = clanStringId ?? "";
        TierText = tierText ?? "";
        ClanNote = clanNote ?? "";
        Tier = tier;
        Renown = renown;
        Influence = influence;
        Culture = culture ?? "";
        Color = color;
        Color2 = color2;
        CurrentStrength = currentStrength;
    }

    /// <summary>
    /// Uses the zero enum values and blank strings, so IsComplete is false for this value.
    /// </summary>
    public static ClanSnapshot Empty => new ClanSnapshot(
        FormKind.Value0, LayerKind.Value0, "", "", "", "", "", "", 0, 0f, 0f, "", 0u, 0u, 0f);

    public FormKind SessionMode { get; }

    public LayerKind Slot { get; }

    public string HeroName { get; }

    public string HeroId { get; }

    public string ClanName { get; }

    public string ClanStringId { get; }

    public string TierText { get; }

    public string ClanNote { get; }

    public int Tier { get; }

    public float Renown { get; }

    public float Influence { get; }

    public string Culture { get; }

    public uint Color { get; }

    public uint Color2 { get; }

    public float CurrentStrength { get; }

    /// <summary>
    /// Needs a nonzero mode and slot, a non-blank clan name, and either a hero name or a hero id; a
    /// snapshot with only HeroId set still passes.
    /// </summary>
    public bool IsComplete
        => this.SessionMode != FormKind.Value0
            && this.Slot != LayerKind.Value0
            && (!string.IsNullOrWhiteSpace(this.HeroName) || !string.IsNullOrWhiteSpace(this.HeroId))
            && !string.IsNullOrWhiteSpace(this.ClanName);

    /// <summary>
    /// The constructor is positional, so reordering its parameters changes which PartyInfo field
    /// lands in which property.
    /// </summary>
    internal static ClanSnapshot FromPacket(FormKind sessionMode, PartyInfo party)
    {
        return new ClanSnapshot(
            sessionMode,
            party.Side,
            party.PartyKey,
            party.DisplayKey,
            party.ClanName,
            party.ClanInformalName,
            party.ClanBannerCode,
            party.ClanOriginalBannerCode,
            party.ClanTier,
            party.ClanRenown,
            party.ClanInfluence,
            party.CultureId,
            party.ClanColor,
            party.ClanColor2,
            party.CurrentStrength);
    }
}
