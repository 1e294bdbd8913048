/*
 * Asks to start a hideout assault at the settlement given by string id, flagged as ambush or not.
 */
namespace BannerlordTogether.Packets
{
    public struct HideoutCoopAssaultRequestPacket
    {
        public string SettlementStringId;
        public bool IsAmbush;
    }
}
