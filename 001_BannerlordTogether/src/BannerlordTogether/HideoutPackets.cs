/*
 * Two structs share the same three fields, settlement id, destroyed defender count and reason, for
 * a cleared and a deactivated hideout.
 */
namespace BannerlordTogether;

public struct ClientHideoutClearedPacket
{
    public string SettlementStringId;
    public int ClientDestroyedDefenderCount;
    public string Reason;
}

public struct HideoutDeactivatedPacket
{
    public string SettlementStringId;
    public int DestroyedDefenderCount;
    public string Reason;
}
