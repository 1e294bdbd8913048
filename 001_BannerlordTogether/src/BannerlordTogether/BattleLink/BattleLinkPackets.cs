/*
 * Five structs carry battle-link messages, and each has a string BattleId. Init adds the server
 * endpoint and the host's side, result adds result XML and a ghost party id, and abort adds a
 * reason.
 */
namespace BannerlordTogether.BattleLink;

public struct BattleLinkAbortPacket
{
    public string BattleId;
    public string Reason;
}

public struct BattleLinkInitPacket
{
    public string BattleId;
    public string ServerAddress;
    public int ServerPort;
    public string ServerName;
    public bool UseServerEndpointOverride;
    public bool HostIsAttacker;
}

public struct BattleLinkMissionEndedPacket
{
    public string BattleId;
}

public struct BattleLinkReadyPacket
{
    public string BattleId;
}

public struct BattleLinkResultPacket
{
    public string BattleId;
    public string ResultXml;
    public string GhostPartyId;
}
