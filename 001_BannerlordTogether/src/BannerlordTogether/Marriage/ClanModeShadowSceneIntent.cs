/*
 * Sorts companion roster entries into categories from their flags and the local player's side. It
 * then counts how many entries are family overlaps and how many remote shared entries lack a
 * mirror. ClassifyRoster runs ClassifyOne on each entry and hands the array to RosterReport, which
 * computes both counts once when built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Authority;

namespace BannerlordTogether.Marriage
{
    /// <summary>
    /// Entry ids are never null: a null id is stored as an empty string.
    /// </summary>
    internal readonly struct RosterEntry
    {
        public RosterEntry(string entryId, LayerKind ownerSlot, bool isMainHero, bool isFamily, bool isNative, bool isMirror, bool isRemoteShared)
        {
            this.EntryId = entryId ?? "";
            this.OwnerSlot = ownerSlot;
            this.IsMainHero = isMainHero;
            this.IsFamily = isFamily;
            this.IsNative = isNative;
            this.IsMirror = isMirror;
            this.IsRemoteShared = isRemoteShared;
        }

        public string EntryId { get; }
        public LayerKind OwnerSlot { get; }
        public bool IsMainHero { get; }
        public bool IsFamily { get; }
        public bool IsNative { get; }
        public bool IsMirror { get; }
        public bool IsRemoteShared { get; }
    }

    internal readonly struct RosterClassification
    {
        public RosterClassification(RosterEntry entry, RosterCategory category, string reason)
        {
            this.Entry = entry;
            this.Category = category;
            this.Reason = reason ?? "";
        }

        public RosterEntry Entry { get; }
        public RosterCategory Category { get; }
        public string Reason { get; }
        public bool IsFamilyOverlap => this.Category == RosterCategory.Bow;
    }

    internal readonly struct RosterReport
    {
        public RosterReport(IReadOnlyList<RosterClassification> entries)
        {
            entries = entries ?? Array.Empty<RosterClassification>();
            this.Entries = entries;
            // Counts are fixed at construction: OverlapCount tallies Bow entries and
            // MissingMirrorCount tallies Spear entries. A null list gives an empty report with
            // zero for both.
            this.OverlapCount = entries.Count(entry => entry.IsFamilyOverlap);
            this.MissingMirrorCount = entries.Count(entry => entry.Category == RosterCategory.Spear);
        }

        public IReadOnlyList<RosterClassification> Entries { get; }
        public int OverlapCount { get; }
        public int MissingMirrorCount { get; }
        public bool HasNoOverlap => this.OverlapCount == 0;
    }

    internal static class RosterClassifier
    {
        internal static RosterReport ClassifyRoster(LayerKind localSlot, IEnumerable<RosterEntry> entries)
        {
            // A null sequence yields an empty report; ToArray runs the classifier once, so reading
            // the report later doesn't classify again.
            return new RosterReport((entries ?? Array.Empty<RosterEntry>()).Select(entry => ClassifyOne(localSlot, entry)).ToArray());
        }

        /// <summary>
        /// Rules run in order and the first match wins, so an entry that is both family and native
        /// is always Bow. Example: IsMirror, IsNative and IsFamily all true gives Bow, while
        /// IsMirror and IsNative alone give Axe.
        /// </summary>
        internal static RosterClassification ClassifyOne(LayerKind localSlot, RosterEntry entry)
        {
            if (entry.IsFamily && entry.IsNative)
            {
                return new RosterClassification(entry, RosterCategory.Bow, "companion-family-overlap");
            }
            if (entry.IsMainHero && entry.IsFamily && !entry.IsNative)
            {
                return new RosterClassification(entry, RosterCategory.Dagger, "main-hero-family");
            }
            if (entry.IsMirror && entry.IsNative && !entry.IsFamily)
            {
                return new RosterClassification(entry, RosterCategory.Axe, "bt-mirror-companion");
            }
            // Example: with localSlot Value1, an entry owned by Value2 that is remote shared and
            // not native is Spear; the same entry owned by Value1 falls through to Fist.
            if (entry.OwnerSlot != LayerKind.Value0 && entry.OwnerSlot != localSlot && entry.IsRemoteShared && !entry.IsNative)
            {
                return new RosterClassification(entry, RosterCategory.Spear, "remote-shared-companion-missing-mirror");
            }
            if (entry.IsNative)
            {
                return new RosterClassification(entry, RosterCategory.Sword, "native-local-companion");
            }
            // Only non-native entries reach this line, since every native one was caught above.
            return new RosterClassification(entry, RosterCategory.Fist, "unknown-roster-entry");
        }
    }
}
