namespace Spectating
{
    /// <summary>Kind of a shell step result; see ShellOutcome.</summary>
    internal enum ShellKind
    {
        Success,
        Skipped,
        Blocked,
        Failed
    }
}
