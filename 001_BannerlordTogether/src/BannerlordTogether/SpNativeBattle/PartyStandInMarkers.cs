/*
 * Builds and parses the text markers that stand in for world parties. WorldParty packs a sync id,
 * a kind byte and a fallback string id into "<BT:WORLD:id:kind:fallback>", and TryParseWorldParty
 * reverses it, accepting only a nonzero id whose kind WorldPartyRegistry tracks.
 */
using System;
using System.Globalization;
using TestCommands;

namespace BannerlordTogether.SpNativeBattle
{
    public static class PartyStandInMarkers
    {
        public const string Client = "";
        public const string Host = "<BT:HOST>";
        public const string HideoutSettlement = "<BT:HIDEOUT>";
        private const string WorldPartyPrefix = "<BT:WORLD:";

        public static string WorldParty(ulong syncId, WorldPartyKind kind, string fallbackPartyStringId)
        {
            return WorldPartyPrefix +
                syncId.ToString(CultureInfo.InvariantCulture) + ":" +
                ((byte)kind).ToString(CultureInfo.InvariantCulture) + ":" +
                (fallbackPartyStringId ?? "") + ">";
        }

        public static bool TryParseWorldParty(
            string marker,
            out ulong syncId,
            out WorldPartyKind kind,
            out string fallbackPartyStringId)
        {
            syncId = 0;
            kind = WorldPartyKind.None;
            fallbackPartyStringId = string.Empty;
            if (string.IsNullOrEmpty(marker) ||
                !marker.StartsWith(WorldPartyPrefix, StringComparison.Ordinal) ||
                !marker.EndsWith(">", StringComparison.Ordinal))
            {
                return false;
            }

            // Strips the prefix and the closing '>', so "<BT:WORLD:7:2:abc>" yields the payload
            // "7:2:abc".
            string payload = marker.Substring(
                WorldPartyPrefix.Length,
                marker.Length - WorldPartyPrefix.Length - 1);
            // The split limit of 3 keeps any colons inside the fallback id in the third part, so
            // "7:2:a:b" gives "7", "2" and "a:b".
            string[] parts = payload.Split(new[] { ':' }, 3);
            if (parts.Length < 2)
            {
                return false;
            }
            if (!ulong.TryParse(parts[0], out syncId))
            {
                return false;
            }
            if (!byte.TryParse(parts[1], out byte rawKind))
            {
                return false;
            }
            kind = (WorldPartyKind)rawKind;
            fallbackPartyStringId = parts.Length >= 3 ? parts[2] : string.Empty;
            // A well-formed marker with id 0 or an untracked kind still returns false, even though
            // the out values are already filled in.
            return syncId != 0 && WorldPartyRegistry.IsTrackedKind(kind);
        }
    }
}
