namespace BannerlordTogether.Network;

// How a host-to-spectator packet participates in Bannerlord's own connection
// data-rate budget. Immediate traffic remains truly immediate; half-rate
// traffic is the optional adaptive-cadence lane; Blocked is rejected before
// the native peer sees it. Intentionally has no game-API dependency.
public enum HostToSpectatorCadence
{
    /// <summary>
    /// Rejected before the native peer sees it.
    /// </summary>
    Blocked = 0,
    Immediate = 1,
    /// <summary>
    /// Sent at a reduced rate when the budget is tight.
    /// </summary>
    HalfRate = 2,
}
