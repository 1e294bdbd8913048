namespace BannerlordTogether.Marriage
{
    /// <summary>
    /// Marriage action a client asks the host for. Sent as a byte; None (0) fails validation.
    /// </summary>
    internal enum MarriageAction2 : byte
    {
        None,
        StartCourtship,
        RequestBetrothal,
        Apply,
        // Other names for the actions above.
        Marry = Apply,
        iT = StartCourtship,
        iU = RequestBetrothal,
        it = Apply
    }
}
