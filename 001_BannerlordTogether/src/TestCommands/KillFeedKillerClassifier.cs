using TaleWorlds.MountAndBlade;
using BannerlordTogether;
using BannerlordTogether.SpNativeBattle;

namespace TestCommands
{
    /// <summary>
    /// Resolves a killer Agent inside an spNative mission to its kill-feed identity,
    /// delegating to the host mission behaviour on the host and to the client mission
    /// behaviour on clients and spectators.
    /// </summary>
    internal static class KillFeedKillerClassifier
    {
        /// <summary>
        /// Returns true only when an attribution was produced (a role other than None).
        /// </summary>
        public static bool TryClassifyKiller(
            Agent affectorAgent,
            out KillFeedRole causedByKind,
            out ushort sourceIndex,
            out string sourceStringId)
        {
            // Defaults are written first so the out values are set on every early return.
            causedByKind = KillFeedRole.None;
            sourceIndex = ushort.MaxValue;
            sourceStringId = "none";
            if (!CoopSession.InSpNativeBattle || affectorAgent == null)
                return false;

            if (CoopSession.IsHost)
            {
                var host = SpNativeBattleHostMissionBehavior.Instance;
                if (host != null && host.TryClassifyKillFeedKiller(
                        affectorAgent,
                        out causedByKind,
                        out sourceIndex,
                        out sourceStringId))
                {
                    // A successful lookup that yields the None role still counts as no
                    // attribution.
                    return causedByKind != KillFeedRole.None;
                }
            }
            // The host branch falls through to here when its lookup fails, so a session that is
            // both host and client can still resolve on the client side.
            if (CoopSession.IsClient || CoopSession.IsSpectator)
            {
                var client = SpNativeBattleClientMissionBehavior.Instance;
                if (client != null && client.TryClassifyKillFeedKiller(
                        affectorAgent,
                        out causedByKind,
                        out sourceIndex,
                        out sourceStringId))
                {
                    return causedByKind != KillFeedRole.None;
                }
            }

            // Reset because a failed lookup may have left partial values in the out parameters;
            // "no-match" marks a lookup that ran but found nothing, unlike "none".
            causedByKind = KillFeedRole.None;
            sourceIndex = ushort.MaxValue;
            sourceStringId = "no-match";
            return false;
        }
    }
}
