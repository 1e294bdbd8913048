namespace TestCommands
{
    /// <summary>
    /// A shared-clan preflight's verdict. It travels as one byte in the preflight result packet.
    /// Ready2, the plan that may join now, is the default: EvaluatePreflight lets only the default
    /// through, and the clan merge hands off assets only for it (Handoff).
    /// </summary>
    internal enum PreflightOutcome : byte
    {
        Ready2,
        Joining,
        Blocked,
        // Other names the callers use for the outcomes above.
        Blocked2 = Blocked,
        Handoff = Ready2
    }

    /// <summary>
    /// What the preflight does with one player asset when the clans are merged.
    /// </summary>
    internal enum MigrationStepKind
    {
        Supported,
        Preserved,
        PreserveForClientTeardown,
        Cleanup,
        Skipped,
        Blocked
    }

    /// <summary>
    /// Who holds authority over a player asset.
    /// </summary>
    internal enum AssetAuthority : byte
    {
        Native,
        Host,
        // The host's world-party sync is the host's authority: the collectors' name for Host.
        WorldPartySync = Host
    }

    internal enum IssueKind
    {
        Standard,
        Tracked,
        Unnamed
    }
}
