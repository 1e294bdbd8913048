namespace TestCommands
{
    /// <summary>
    /// A shared-clan preflight's verdict. It travels as one byte in the preflight result packet.
    /// </summary>
    internal enum PreflightOutcome : byte
    {
        Blocked,
        Joining,
        Ready2,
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
        WorldPartySync
    }

    internal enum IssueKind
    {
        Standard,
        Tracked,
        Unnamed
    }
}
