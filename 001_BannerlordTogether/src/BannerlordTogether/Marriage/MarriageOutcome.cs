namespace BannerlordTogether.Marriage
{
    /// <summary>
    /// Host decision on a marriage request. Sent as a byte; Blocked is 0, so an unset outcome never
    /// reads as accepted.
    /// </summary>
    internal enum MarriageOutcome : byte
    {
        Blocked,
        Planned,
        // Other names for the outcomes above.
        ValidatedDryRun = Planned,
        iV = Planned,
        iu = Blocked
    }
}
