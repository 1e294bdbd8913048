namespace BannerlordTogether;

public enum CoopTransportKind
{
    None = 0,
    LiteNetLibDirect = 1,
    SteamRelay = 2,
}

/// <summary>
/// Both means direct-IP and Steam connections are accepted together.
/// </summary>
public enum CoopHostMode
{
    DirectIp = 0,
    Both = 1,
    Steam = 2,
}

/// <summary>
/// Values are part of the session protocol; keep them stable.
/// </summary>
public enum CoopSessionState
{
    Idle = 0,
    Hosting_NoSave = 1,
    Hosting_SaveLoaded = 2,
    Client_WaitingSave = 3,
    Transferring = 4,
    Client_Loading = 5,
    Client_HeroCreation = 6,
    Ready = 7,
    Error = 8,
}

/// <summary>
/// Why campaign time is held. Each reason is one flag of the host's pause coordinator; time runs
/// only while none is set.
/// </summary>
public enum PauseReason
{
    ManualPause,
    ManualSaveSync,
    HeroCreation,
    Battle,
    TownWalk,
    BothPlayersBattle,
    LootHold,
}

/// <summary>
/// The host's answer to a client's time control command.
/// </summary>
public enum Outcome
{
    Rejected_DisabledByHost,
    Rejected_SessionNotReady,
    Rejected_HostInBattle,
    Rejected_ClientNotMapState,
    Accepted,
}
