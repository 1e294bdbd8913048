/*
 * Classifies a SiegeContextFlags snapshot with layered predicates: a base settlement test, a
 * battle-window test built on it, and further filters on the camp and target flags.
 * DescribeContext produces a label from a fixed priority order of the target flags and does not
 * use the predicates.
 */
namespace BannerlordTogether.Diagnostics;
internal static class SiegeContextMatcher
{
    /// <summary>
    /// True only for stages 5, 7 and 8; every other integer, negative ones included, gives false.
    /// </summary>
    internal static bool IsSiegeStage(int stage)
    {
        switch (stage)
        {
            case 5:
            case 7:
                return true;
        }

        return stage == 8;
    }

    /// <summary>
    /// This is the strictest test: the battle window holds, neither IsEngaged nor
    /// HasTargetSettlement is set, and at least one of the three target flags is set.
    /// </summary>
    internal static bool IsStrictSettlementBattle(in SiegeContextFlags context)
    {
        return MatchesBattleWindow(in context) && !IsCampOrBesieged(in context) && HasAnyTarget(in context);
    }

    internal static bool IsSettlementBattle(in SiegeContextFlags context)
    {
        return MatchesBattleWindow(in context);
    }

    internal static bool IsTargetContext(in SiegeContextFlags context)
    {
        return MatchesBattleWindow(in context) && !IsCampOrBesieged(in context);
    }

    /// <summary>
    /// Unlike the battle tests, this one ignores HasBattleWindow.
    /// </summary>
    internal static bool IsCampContext(in SiegeContextFlags context)
    {
        return MatchesSettlementBase(in context);
    }

    /// <summary>
    /// The window itself is not tested here, so any context with none of the five target flags set
    /// is reported as settlement-battle-window.
    /// </summary>
    internal static string DescribeWindow(in SiegeContextFlags context)
    {
        string description = DescribeContext(in context);
        if (description == "no-match")
        {
            return "settlement-battle-window";
        }

        return description;
    }

    /// <summary>
    /// The first set flag wins, so a context with both IsEngaged and IsTargetLocked set reads
    /// besieger-camp; the base flags are never consulted.
    /// </summary>
    internal static string DescribeContext(in SiegeContextFlags context)
    {
        if (context.IsEngaged)
        {
            return "besieger-camp";
        }

        if (context.HasTargetSettlement)
        {
            return "besieged-settlement";
        }

        if (context.IsTargetLocked)
        {
            return "target-settlement";
        }

        if (context.HasShortTarget)
        {
            return "short-target-settlement";
        }

        if (context.HasSiegePartyTarget)
        {
            return "engage-siege-party";
        }

        return "no-match";
    }

    private static bool MatchesBattleWindow(in SiegeContextFlags context)
    {
        return context.IsBesieging && !context.IsRaiding && !context.IsDefending && !context.IsSallying && context.IsInSettlement && !context.IsInCamp && context.HasBattleWindow;
    }

    private static bool MatchesSettlementBase(in SiegeContextFlags context)
    {
        return context.IsBesieging && !context.IsRaiding && !context.IsDefending && !context.IsSallying && context.IsInSettlement && !context.IsInCamp;
    }

    private static bool HasAnyTarget(in SiegeContextFlags context)
    {
        return context.IsTargetLocked || context.HasShortTarget || context.HasSiegePartyTarget;
    }

    private static bool IsCampOrBesieged(in SiegeContextFlags context)
    {
        return context.IsEngaged || context.HasTargetSettlement;
    }
}
