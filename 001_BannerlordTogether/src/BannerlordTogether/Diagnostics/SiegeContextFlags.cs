/*
 * Carries twelve independent boolean observations about a party's siege situation, set by the
 * caller and read by SiegeContextMatcher; no combination is rejected, so contradictory flags can
 * coexist.
 */
namespace BannerlordTogether.Diagnostics;
internal struct SiegeContextFlags
{
    public bool IsBesieging { get; set; }

    public bool IsRaiding { get; set; }

    public bool IsDefending { get; set; }

    public bool IsSallying { get; set; }

    public bool IsInSettlement { get; set; }

    public bool IsInCamp { get; set; }

    public bool HasBattleWindow { get; set; }

    public bool IsEngaged { get; set; }

    public bool HasTargetSettlement { get; set; }

    public bool IsTargetLocked { get; set; }

    public bool HasShortTarget { get; set; }

    public bool HasSiegePartyTarget { get; set; }
}
