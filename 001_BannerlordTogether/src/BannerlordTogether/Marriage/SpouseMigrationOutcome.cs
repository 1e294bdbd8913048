namespace BannerlordTogether.Marriage
{
    /// <summary>
    /// Result of a spouse migration check: no spouse to move, safe to move, or blocked. Sent as a
    /// byte.
    /// </summary>
    internal enum SpouseMigrationOutcome : byte
    {
        NoSpouse,
        SafeToMigrate,
        Blocked,
        // Other names the callers use for the outcomes above.
        None = NoSpouse,
        NoOp = NoSpouse,
        Empty = NoSpouse,
        ApplySafe = SafeToMigrate,
        Safe = SafeToMigrate,
        Clean = SafeToMigrate
    }
}
