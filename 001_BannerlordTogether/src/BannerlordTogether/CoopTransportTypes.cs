/*
 * Three enums name the transport kind, host mode and session state. Each has an explicit zero, so
 * default fields read None, DirectIp or Idle.
 */
namespace BannerlordTogether;

public enum CoopTransportKind
{
    None = 0,
    LiteNetLibDirect = 1,
    SteamRelay = 2,
}

public enum CoopHostMode
{
    DirectIp = 0,
    Both = 1,
    Steam = 2,
}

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
