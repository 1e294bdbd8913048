namespace BannerlordTogether.Marriage
{
    /// <summary>
    /// Shared-clan join state: a preflight is Enabled or Disabled, an apply is Applied or Blocked.
    /// Sent as a byte; Blocked is 0, so an unset outcome never reads as applied.
    /// </summary>
    internal enum JoinApplyOutcome : byte
    {
        Blocked,
        Applied,
        Disabled,
        Enabled
    }
}
