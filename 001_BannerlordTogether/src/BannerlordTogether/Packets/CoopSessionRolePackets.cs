/*
 * Join-time role handshake: a hello names the requested role, version and display name, and an
 * accepted or rejected reply carries a role with a message or reason.
 */
namespace BannerlordTogether.Packets
{
    /// <summary>
    /// Join-time role negotiation.
    /// </summary>
    public enum CoopSessionRole : byte
    {
        /// <summary>
        /// Unknown is zero, so a role left unset in any of these packets reads as Unknown.
        /// </summary>
        Unknown = 0,
        GameplayClient = 1,
        Spectator = 2
    }

    public struct SessionRoleHelloPacket
    {
        public CoopSessionRole Role;
        public string ClientVersion;
        public string DisplayName;
    }

    public struct SessionRoleAcceptedPacket
    {
        public CoopSessionRole Role;
        public string Message;
    }

    public struct SessionRoleRejectedPacket
    {
        public CoopSessionRole Role;
        public string Reason;
    }
}
