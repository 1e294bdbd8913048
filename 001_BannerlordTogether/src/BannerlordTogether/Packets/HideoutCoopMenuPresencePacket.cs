/*
 * Reports whether a player is present in the hideout menu of one settlement.
 */
namespace BannerlordTogether.Packets
{
    public struct HideoutCoopMenuPresencePacket
    {
        public string SettlementStringId;
        public bool Present;
    }
}
