namespace BannerlordTogether.Diagnostics
{
    /// <summary>What to do with a save picker the host is watching for a cancel.</summary>
    internal enum PartyCategory
    {
        StopTracking,
        ResetElapsed,
        WaitForLoadingHandoff,
        WaitForGrace,
        Cancelled,
        // The names PartyCategoryResolver gives the same results.
        MirrorControlled = StopTracking,
        NotClient = ResetElapsed,
        NotValidRemote = WaitForLoadingHandoff,
        SilenceNotElapsed = WaitForGrace,
        HostAuthoritativePresentationClear = Cancelled
    }
}
