/*
 * Immutable result of SyncPolicy.Evaluate: an allow flag plus a reason that is never null.
 */
namespace BannerlordTogether.Diagnostics
{
    internal readonly struct SyncVerdict
    {
        public SyncVerdict(bool isAllowed, string reason)
        {
            IsAllowed = isAllowed;
            Reason = reason ?? string.Empty;
        }

        public bool IsAllowed { get; }
        public string Reason { get; }
    }
}
