namespace BannerlordTogether.Diagnostics
{
    /// <summary>What the host does with a client's time control command.</summary>
    internal enum Outcome
    {
        Accepted,
        Rejected_DisabledByHost,
        Rejected_SessionNotReady,
        Rejected_HostInBattle,
        Rejected_ClientNotMapState,
        // The names OutcomeSelector gives the same outcomes.
        AuthoritativeHostControlled = Accepted,
        BaseSingleplayer = Rejected_DisabledByHost,
        MainParty = Rejected_SessionNotReady,
        GhostCoopSpectator = Rejected_HostInBattle,
        SuspendedNonAuthoritative = Rejected_ClientNotMapState
    }
}
