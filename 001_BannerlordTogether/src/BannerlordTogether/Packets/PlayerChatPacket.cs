/*
 * Chat message with an id, the sender's side, hero name and text.
 */
namespace BannerlordTogether.Packets
{
    public enum PlayerChatSenderSide : byte
    {
        /// <summary>
        /// Host is zero, so an unset sender side reads as Host.
        /// </summary>
        Host = 0,
        Client = 1,
        Spectator = 2
    }

    public struct PlayerChatPacket
    {
        public string MessageId;
        public PlayerChatSenderSide SenderSide;
        public string SenderHeroName;
        public string Text;
    }
}
