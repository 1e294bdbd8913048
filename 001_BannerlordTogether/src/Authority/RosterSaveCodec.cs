/*
 * Serializes the client roster of save slots into one Base64 string and reads it back. The binary
 * layout is a header string, a version number, the active slot id and the slot count, then ten
 * fields per slot. BinaryWriter writes them and TryDecodeRoster reads them back in the same order
 * and types. EncodeSaveRoster enforces a size limit, falling back first to a compact roster and
 * then to an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Diagnostics;

namespace Authority
{
    internal static class RosterSaveCodec
    {
        private const string MagicBase64 = "BTCCR";
        private const int VersionBase64 = 1;
        /// <summary>
        /// The limit is checked against the Base64 text's UTF-8 byte count plus
        /// BinaryFieldCountBytes, not against the raw binary size.
        /// </summary>
        private const int MaxSaveRosterBytes = 32767;
        private const int BinaryFieldCountBytes = 4;
        private const int SaveSlotCount = 6;

        /// <summary>
        /// A null roster encodes as the empty state, and the full encoding is returned when it
        /// fits. An empty result means even the compact form was too large; both sizes are logged.
        /// </summary>
        public static string EncodeSaveRoster(ClientRoster roster)
        {
            if (roster == null)
            {
                roster = ClientRoster.EmptyState();
            }

            string encoded = EncodeForTradeProfile(roster);
            if (FitsInHumanClientStats(encoded))
            {
                return encoded;
            }

            // The compact form keeps six slot records but blanks every slot except the active one,
            // which trims names and stored hero and player state while keeping the slot layout.
            string compact = EncodeForTradeProfile(RosterWithOnlyActiveSlot(roster));
            if (FitsInHumanClientStats(compact))
            {
                DiagnosticLog2.File(
                    "[CLIENT ROSTER] Compacted save roster " +
                    "fullBytes=" + BinaryBase64FieldByteCount(encoded) + " " +
                    "compactBytes=" + BinaryBase64FieldByteCount(compact) + " " +
                    "activeSlot=" + (roster.ActiveSlotId ?? ""));
                return compact;
            }

            DiagnosticLog2.File(
                "[CLIENT ROSTER] Dropped oversized save roster " +
                "fullBytes=" + BinaryBase64FieldByteCount(encoded) + " " +
                "compactBytes=" + BinaryBase64FieldByteCount(compact) + " " +
                "activeSlot=" + (roster.ActiveSlotId ?? ""));
            return "";
        }

        private static string EncodeForTradeProfile(ClientRoster roster)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                // BinaryWriter prefixes each string with its length, and null strings are written
                // as "", so the reader can split fields without any separator.
                w.Write(MagicBase64);
                w.Write(VersionBase64);
                w.Write(roster.ActiveSlotId ?? "");
                w.Write(roster.Slots.Count);

                // Slots are written sorted by Index, so a decoded roster always lists them in
                // index order whatever order they were held in.
                foreach (var record in roster.Slots.OrderBy(x => x.Index))
                {
                    w.Write(record.SlotId ?? "");
                    w.Write(record.Index);
                    w.Write(record.DisplayName ?? "");
                    w.Write(record.ClanTier);
                    w.Write(record.Gold);
                    w.Write(record.HeroData ?? "");
                    w.Write(record.PlayerState ?? "");
                    w.Write(record.UnsafePlayerState ?? "");
                    w.Write(record.RestoreSuppressed);
                    w.Write(record.IsRequested);
                }

                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// Base64 text is ASCII, so its byte count equals its length. A text of 32763 characters
        /// counts 32767 and fits; one of 32764 counts 32768 and does not.
        /// </summary>
        private static bool FitsInHumanClientStats(string value)
        {
            return BinaryBase64FieldByteCount(value) <= MaxSaveRosterBytes;
        }

        private static int BinaryBase64FieldByteCount(string value)
        {
            return BinaryFieldCountBytes + Encoding.UTF8.GetByteCount(value ?? "");
        }

        /// <summary>
        /// Builds exactly SaveSlotCount slots indexed 0 to 5, naming the blank ones
        /// "slot-&lt;i&gt;" and cloning only the active record. If the roster has no active slot,
        /// the result is ClientRoster.EmptyState().
        /// </summary>
        private static ClientRoster RosterWithOnlyActiveSlot(ClientRoster roster)
        {
            RosterSlot activeRecord;
            if (!roster.TryGetActiveSlot(out activeRecord))
            {
                return ClientRoster.EmptyState();
            }

            var slots = new List<RosterSlot>(SaveSlotCount);
            for (int i = 0; i < SaveSlotCount; i++)
            {
                RosterSlot record = i == activeRecord.Index
                    ? activeRecord.Clone()
                    : new RosterSlot
                    {
                        SlotId = "slot-" + i,
                        Index = i
                    };
                slots.Add(record);
            }

            return new ClientRoster(slots, activeRecord.SlotId);
        }

        /// <summary>
        /// On any failure, roster stays the empty state. A wrong header or version returns false
        /// without a log entry, while truncated or malformed data throws inside the try and is
        /// logged by length.
        /// </summary>
        public static bool TryDecodeRoster(string encoded, out ClientRoster roster)
        {
            roster = ClientRoster.EmptyState();
            if (string.IsNullOrWhiteSpace(encoded))
            {
                return false;
            }

            try
            {
                byte[] bytes = Convert.FromBase64String(encoded);
                var ms = new MemoryStream(bytes);
                using (var r = new BinaryReader(ms, Encoding.UTF8))
                {
                    // The header is compared ordinally and must be followed by exactly
                    // VersionBase64; any other version is refused rather than read.
                    if (!string.Equals(r.ReadString(), MagicBase64, StringComparison.Ordinal) ||
                        r.ReadInt32() != VersionBase64)
                    {
                        return false;
                    }

                    string activeSlotKey = r.ReadString();
                    int count = r.ReadInt32();
                    // The count from the stream sizes both the list and the loop. Slots keep their
                    // stream order, which EncodeForTradeProfile writes by ascending Index.
                    var slots = new List<RosterSlot>(count);
                    for (int i = 0; i < count; i++)
                    {
                        var record = new RosterSlot();
                        record.SlotId = r.ReadString();
                        record.Index = r.ReadInt32();
                        record.DisplayName = r.ReadString();
                        record.ClanTier = r.ReadInt32();
                        record.Gold = r.ReadInt32();
                        record.HeroData = r.ReadString();
                        record.PlayerState = r.ReadString();
                        record.UnsafePlayerState = r.ReadString();
                        record.RestoreSuppressed = r.ReadBoolean();
                        record.IsRequested = r.ReadBoolean();
                        slots.Add(record);
                    }

                    // Bytes left over after the last slot are not checked.
                    roster = new ClientRoster(slots, activeSlotKey);
                    return true;
                }
            }
            catch (Exception e)
            {
                DiagnosticLog2.File(
                    "[CLIENT ROSTER] Decode failed " +
                    "len=" + (encoded == null ? 0 : encoded.Length) + " " +
                    "error=" + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }
    }
}
