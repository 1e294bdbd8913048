/*
 * Decides from caller-supplied flags whether the campaign map is in a plain, idle state. It
 * returns false with a short reason code at the first failed condition, and "map-safe" otherwise.
 */
namespace Authority
{
    internal static class MapSafetyGate
    {
        /// <summary>
        /// Checks run in a fixed order and the first failure wins. A state that is loading and also
        /// outside the map state reports "loading:&lt;state&gt;", not "state:&lt;state&gt;". Only
        /// those two checks embed the active state name.
        /// </summary>
        internal static bool EvaluateMapSafety(
            bool hasCampaign,
            bool hasMapScene,
            string activeStateName,
            bool isInLoadingState,
            bool isInMapState,
            bool isMapStateDisabled,
            bool hasMissionCurrent,
            bool hasPlayerMapEvent,
            bool hasPlayerEncounter,
            out string reason)
        {
            if (!hasCampaign)
            {
                reason = "campaign-null";
                return false;
            }

            if (!hasMapScene)
            {
                reason = "map-scene-null";
                return false;
            }

            if (string.IsNullOrEmpty(activeStateName))
            {
                reason = "active-state-null";
                return false;
            }

            if (isInLoadingState)
            {
                reason = "loading:" + activeStateName;
                return false;
            }

            if (!isInMapState)
            {
                reason = "state:" + activeStateName;
                return false;
            }

            if (isMapStateDisabled)
            {
                reason = "map-state-disabled";
                return false;
            }

            // Mission, player map event and player encounter are checked only once the map state
            // is confirmed and enabled.
            if (hasMissionCurrent)
            {
                reason = "mission-current";
                return false;
            }

            if (hasPlayerMapEvent)
            {
                reason = "player-map-event";
                return false;
            }

            if (hasPlayerEncounter)
            {
                reason = "player-encounter";
                return false;
            }

            reason = "map-safe";
            return true;
        }
    }
}
