/*
 * Builds the header, row and detail text for a list of lobbies and decides which lobbies a given
 * session role can see. A lobby is shown only when it is joinable and listed, meaning it has
 * session data and a nonzero id. Even then it is shown only if it accepts the role's kind of slot.
 * Every method is static and reads only the SteamLobby and arguments it is given.
 */
using System;
using BannerlordTogether.Packets;

namespace Spectating
{
    // Pure join-list membership/filtering rules.
    internal static class SessionListFormatter
    {
        private const int NameColumnWidth = 20;

        /// <summary>
        /// Any role other than Spectator, including Unknown, is judged by AcceptsPlayers.
        /// </summary>
        public static bool IsVisibleToRole(SteamLobby entry, CoopSessionRole role)
        {
            if (!entry.IsJoinable || !IsListed(entry)) return false;
            return role == CoopSessionRole.Spectator ? entry.AcceptsSpectators : entry.AcceptsPlayers;
        }

        public static bool IsListed(SteamLobby entry)
        {
            return entry.HasSessionData && entry.LobbyId != 0UL;
        }

        /// <summary>
        /// Player slots take priority: a lobby accepting both players and spectators reports
        /// GameplayClient, and one accepting neither reports Unknown.
        /// </summary>
        public static CoopSessionRole GetSessionRole(SteamLobby entry)
        {
            if (entry.AcceptsPlayers) return CoopSessionRole.GameplayClient;
            return entry.AcceptsSpectators ? CoopSessionRole.Spectator : CoopSessionRole.Unknown;
        }

        public static string GetListHeader()
        {
            return "Name | Players | Spectators";
        }

        /// <summary>
        /// The password marker " *" trails the spectator count, so a locked lobby renders like
        /// "Name | 2/4 | 0/8 *".
        /// </summary>
        public static string FormatSessionRow(SteamLobby entry)
        {
            var marker = entry.HasPassword ? " *" : "";
            return $"{Truncate(entry.Name, NameColumnWidth)} | {entry.PlayerCount}/{entry.MaxPlayers} | {entry.SpectatorCount}/{entry.MaxSpectators}{marker}";
        }

        public static string FormatUnavailableRow(SteamLobby entry)
        {
            return $"{Truncate(entry.Name, NameColumnWidth)} | {entry.PlayerCount}/{entry.MaxPlayers} | {entry.SpectatorCount}/{entry.MaxSpectators} | unavailable";
        }

        /// <summary>
        /// Only Spectator gets the spectator-slot wording, and every other role gets the
        /// player-slot wording.
        /// </summary>
        public static string FormatSessionDetails(SteamLobby entry, CoopSessionRole role)
        {
            var roleDescription = role == CoopSessionRole.Spectator
                ? "Play as a Soldier uses spectator slots."
                : "Player Mode uses the co-op player slot.";
            var passwordNote = entry.HasPassword ? " Password required." : "";
            return $"Hosted by {entry.HostName}. {roleDescription} Players {entry.PlayerCount}/{entry.MaxPlayers}; spectators {entry.SpectatorCount}/{entry.MaxSpectators}.{passwordNote}";
        }

        /// <summary>
        /// A blank or whitespace filter matches every lobby. Otherwise the trimmed filter must
        /// appear anywhere in the name, ignoring case, and a null name matches no nonblank filter.
        /// </summary>
        public static bool MatchesNameFilter(SteamLobby entry, string filter)
        {
            if (string.IsNullOrWhiteSpace(filter)) return true;
            return (entry.Name ?? "").IndexOf(filter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Text longer than width is cut to width - 3 characters plus "...". A 25-character name at
        /// width 20 becomes its first 17 characters and the ellipsis, exactly 20 long, and null
        /// becomes empty.
        /// </summary>
        private static string Truncate(string text, int width)
        {
            text = text ?? "";
            return text.Length <= width ? text : text.Substring(0, width - 3) + "...";
        }
    }
}
