namespace BannerlordTogether.Marriage
{
    /// <summary>Shared-clan leave plan result. Sent as a byte; Blocked is 0.</summary>
    internal enum LeaveOutcome : byte
    {
        Blocked,
        Clean
    }
}
