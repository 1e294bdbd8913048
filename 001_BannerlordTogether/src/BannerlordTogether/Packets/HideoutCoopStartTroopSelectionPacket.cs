/*
 * Opens hideout troop selection for one settlement with integer bounds MinCount and MaxCount. The
 * struct itself does not check their order.
 */
namespace BannerlordTogether.Packets
{
    public struct HideoutCoopStartTroopSelectionPacket
    {
        public string SettlementStringId;
        public bool IsAmbush;
        public int MaxCount;
        public int MinCount;
    }
}
