/*
 * Immutable result of a shell operation: a kind, a detail text and three counts. Only Success
 * carries counts; Skipped, Blocked and Failed always set all three counts to zero. Callers check
 * Kind, or IsBlocking for the one kind that blocks.
 */
namespace Spectating
{
    internal struct ShellOutcome
    {
        private readonly ShellKind _kind;
        private readonly string _detail;
        private readonly int _count;
        private readonly int _woundedCount;
        private readonly int _healthyCount;

        public ShellOutcome(
            ShellKind kind,
            string detail,
            int count,
            int woundedCount,
            int healthyCount)
        {
            _kind = kind;
            // A null detail is stored as an empty string. A default(ShellOutcome), which skips
            // this constructor, still has a null Detail.
            _detail = detail ?? string.Empty;
            _count = count;
            _woundedCount = woundedCount;
            _healthyCount = healthyCount;
        }

        public ShellKind Kind { get { return _kind; } }
        public string Detail { get { return _detail; } }
        public int Count { get { return _count; } }
        public int WoundedCount { get { return _woundedCount; } }
        public int HealthyCount { get { return _healthyCount; } }

        /// <summary>
        /// Only Blocked blocks. Failed and Skipped outcomes report false here.
        /// </summary>
        public bool IsBlocking { get { return Kind == ShellKind.Blocked; } }

        /// <summary>
        /// The counts are optional, so a plain Success("x") records zero for all three.
        /// </summary>
        public static ShellOutcome Success(string detail, int count = 0, int woundedCount = 0, int healthyCount = 0)
        {
            return new ShellOutcome(
                ShellKind.Success,
                detail,
                count,
                woundedCount,
                healthyCount);
        }

        public static ShellOutcome Skipped(string detail)
        {
            return new ShellOutcome(
                ShellKind.Skipped,
                detail,
                0,
                0,
                0);
        }

        public static ShellOutcome Blocked(string detail)
        {
            return new ShellOutcome(
                ShellKind.Blocked,
                detail,
                0,
                0,
                0);
        }

        public static ShellOutcome Failed(string detail)
        {
            return new ShellOutcome(
                ShellKind.Failed,
                detail,
                0,
                0,
                0);
        }
    }
}
