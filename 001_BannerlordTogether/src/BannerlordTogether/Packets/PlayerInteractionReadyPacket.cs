/*
 * Ready toggle in an interaction session, with the sending side and the selected action id.
 */
namespace BannerlordTogether.Packets
{
    public struct PlayerInteractionReadyPacket
    {
        public string SessionId;
        public TradePeerSide SenderSide;
        public bool IsReady;
        public string SelectedActionId;
    }
}
