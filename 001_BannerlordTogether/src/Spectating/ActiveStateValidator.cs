/*
 * Checks a sequence of readiness conditions and reports the first one that fails as a short reason
 * string. When readiness is not required it returns true at once without looking at the other
 * inputs. The check order sets which reason is reported when several conditions fail.
 */
namespace Spectating
{
    internal static class ActiveStateValidator
    {
        public static bool TryValidateReadiness(bool isRequired, bool roleAccepted, bool thumbnailManagerReady, bool hasGameStateManager, string activeStateName, out string failureReason)
        {
            // failureReason is always assigned, and it stays empty on every success path.
            failureReason = "";
            if (!isRequired)
            {
                return true;
            }
            if (!roleAccepted)
            {
                failureReason = "role-not-accepted";
                return false;
            }
            if (!thumbnailManagerReady)
            {
                failureReason = "thumbnail-manager-not-ready";
                return false;
            }
            if (!hasGameStateManager)
            {
                failureReason = "game-state-manager-null";
                return false;
            }
            // A null, empty or whitespace-only state name counts as missing.
            if (string.IsNullOrWhiteSpace(activeStateName))
            {
                failureReason = "active-state-null";
                return false;
            }
            // The comparison is case-sensitive. For example, "PreloadState" produces
            // "active-state-PreloadState".
            if (activeStateName == "PreloadState" || activeStateName == "GameLoadingState")
            {
                failureReason = "active-state-" + activeStateName;
                return false;
            }
            return true;
        }
    }
}
