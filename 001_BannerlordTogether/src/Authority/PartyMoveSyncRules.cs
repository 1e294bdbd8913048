/*
 * Decides from a party snapshot entry whether its map move target should be replicated.
 * ShouldSyncMoveTarget first applies the checks shared by both cases. It then hands the entry to a
 * point-only check or a settlement-allowed check, picked by the caller's flag. Both checks compare
 * the default and short-term behaviour bytes against small whitelists.
 */
namespace Authority
{
    internal static class PartyMoveSyncRules
    {
        private const byte MoveBehaviorNone = 0;
        private const byte MoveBehaviorGoToSettlement = 2;
        private const byte MoveBehaviorGoToPoint = 9;
        private const byte MoveBehaviorFleeToPoint = 10;

        /// <summary>
        /// Release entries, entries with no move target and any that target a party, including the
        /// player's, are rejected first. Both behaviours set to None is also rejected, though None
        /// on one side is accepted by either whitelist below.
        /// </summary>
        internal static bool ShouldSyncMoveTarget(BannerlordTogether.PartyMapSyncEntry entry, bool allowSettlementTarget)
        {
            if (entry.IsReleaseEntry)
            {
                return false;
            }

            if (!entry.HasMoveTarget)
            {
                return false;
            }

            if (entry.HasTargetParty || entry.TargetPartyIsPlayer)
            {
                return false;
            }

            if (HasNoBehavior(entry))
            {
                return false;
            }

            if (!allowSettlementTarget)
            {
                return IsPointMoveSyncable(entry);
            }

            return IsSettlementMoveSyncable(entry);
        }

        /// <summary>
        /// A point move must have no current settlement with a non-empty id and no party or
        /// settlement target, and both behaviours must be None, GoToPoint or FleeToPoint; for
        /// example, default GoToPoint with short-term None passes.
        /// </summary>
        private static bool IsPointMoveSyncable(BannerlordTogether.PartyMapSyncEntry entry)
        {
            if (entry.HasCurrentSettlement && !string.IsNullOrEmpty(entry.CurrentSettlementId))
            {
                return false;
            }

            if (entry.HasTargetParty || entry.HasTargetSettlement)
            {
                return false;
            }

            if (!IsPointBehavior(entry.DefaultBehavior))
            {
                return false;
            }

            if (!IsPointBehavior(entry.ShortTermBehavior))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A settlement target passes only when it carries an id, and the current settlement is not
        /// checked. FleeToPoint is missing from this whitelist, so a fleeing party is rejected
        /// whenever settlement targets are allowed.
        /// </summary>
        private static bool IsSettlementMoveSyncable(BannerlordTogether.PartyMapSyncEntry entry)
        {
            if (entry.HasTargetParty)
            {
                return false;
            }

            if (entry.HasTargetSettlement && string.IsNullOrEmpty(entry.TargetSettlementId))
            {
                return false;
            }

            if (!IsSettlementOrPointBehavior(entry.DefaultBehavior))
            {
                return false;
            }

            if (!IsSettlementOrPointBehavior(entry.ShortTermBehavior))
            {
                return false;
            }

            return true;
        }

        private static bool HasNoBehavior(BannerlordTogether.PartyMapSyncEntry entry)
        {
            return entry.DefaultBehavior == MoveBehaviorNone && entry.ShortTermBehavior == MoveBehaviorNone;
        }

        private static bool IsPointBehavior(byte behavior)
        {
            switch (behavior)
            {
                case MoveBehaviorNone:
                case MoveBehaviorGoToPoint:
                case MoveBehaviorFleeToPoint:
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsSettlementOrPointBehavior(byte behavior)
        {
            switch (behavior)
            {
                case MoveBehaviorNone:
                case MoveBehaviorGoToPoint:
                case MoveBehaviorGoToSettlement:
                    return true;
                default:
                    return false;
            }
        }
    }
}
