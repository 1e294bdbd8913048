/*
 * Lets the host overwrite a chat packet's sender role from the connected peer, replacing the
 * packet's own claim. Accepted spectators get their sanitized, cleaned spectator name, and
 * accepted gameplay clients keep their name or get "Client" if it is blank.
 */
using System;
using System.Linq;
using BannerlordTogether.Packets;
using Spectating;

namespace Diagnostics
{
    internal static class SenderSanitizer
    {
        private const int MaxNameLength = 64;

        public static void ApplySenderRole(ref PlayerChatPacket packet, PeerSession peer)
        {
            // A null or not-accepted peer leaves the packet as received.
            if (peer?.GetAccepted() != true) return;
            if (peer.IsSpectator()) { packet.SenderSide = PlayerChatSenderSide.Spectator; packet.SenderHeroName = NormalizeName(SpectatorNameSanitizer.SanitizeName(peer.GetSpectatorName())); return; }
            if (peer.IsGameplayClient()) { packet.SenderSide = PlayerChatSenderSide.Client; if (string.IsNullOrWhiteSpace(packet.SenderHeroName)) packet.SenderHeroName = "Client"; }
        }

        private static string NormalizeName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            string name = new string(value.Where(ch => !char.IsControl(ch) || ch == '\t').Select(ch => ch == '\t' ? ' ' : ch).ToArray()).Trim();
            if (name.Length > MaxNameLength) name = name.Substring(0, MaxNameLength).Trim();
            return name;
        }
    }
}
