/*
 * Keeps a clan's private hero-list caches free of duplicate and stale hero entries, reaching the
 * four fields named in CacheFieldNames through reflection. The entry points either deduplicate all
 * four caches, or first remove one hero by reference from the lord or companion caches and then
 * deduplicate. Every method returns how many entries it removed and writes one diagnostic line
 * when that count is above zero. Field lookups go through GetCacheField, which caches each
 * FieldInfo by name so the reflection lookup runs only once per field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TaleWorlds.CampaignSystem;

namespace Authority
{
    internal static class ClanCacheCleaner
    {
        /// <summary>
        /// These are private instance field names on Clan. A name that Clan lacks resolves to a
        /// null FieldInfo, and that cache is then skipped.
        /// </summary>
        private static readonly string[] CacheFieldNames = {
            "_companionsCache",
            "_heroesCache",
            "_aliveLordsCache",
            "_deadLordsCache",
        };

        /// <summary>
        /// Returns 0 for a null clan. The source argument only tags the log line.
        /// </summary>
        internal static int DeduplicateClanCaches(Clan clan, string source)
        {
            if (clan == null) return 0;
            int removed = 0;
            foreach (string field in CacheFieldNames)
                removed += DeduplicateCache(clan, field);

            if (removed > 0)
                global::Diagnostics.DiagnosticLog2.WriteLine("[CLAN CACHE] Deduplicated source=" + (source ?? "")
                    + " clan=" + clan.StringId
                    + string.Format(" removed={0}", removed));
            return removed;
        }

        internal static int RemoveLordCacheEntries(Clan clan, Hero hero, string source)
        {
            if (clan == null || hero == null) return 0;
            int removed = 0;
            removed += RemoveHeroFromCache(clan, "_aliveLordsCache", hero);
            removed += RemoveHeroFromCache(clan, "_deadLordsCache", hero);
            // Deduplication runs over all four caches, not only the lord caches. Its count is
            // added here, so the total and this log line cover both steps, and the inner call also
            // logs on its own.
            removed += DeduplicateClanCaches(clan, source);

            if (removed > 0)
                global::Diagnostics.DiagnosticLog2.WriteLine("[CLAN CACHE] RemovedLordCacheEntry source=" + source + " clan=" + clan.StringId
                    + string.Format(" hero={0} removed={1}", hero.StringId ?? "", removed));
            return removed;
        }

        internal static int RemoveCompanionCacheEntries(Clan clan, Hero hero, string source)
        {
            if (clan == null || hero == null) return 0;
            int removed = 0;
            removed += RemoveHeroFromCache(clan, "_companionsCache", hero);
            removed += DeduplicateClanCaches(clan, source);
            if (removed > 0)
                global::Diagnostics.DiagnosticLog2.WriteLine("[CLAN CACHE] RemovedCompanionCacheEntry source=" + source + " clan=" + clan.StringId
                    + string.Format(" hero={0} removed={1}", hero.StringId ?? "", removed));
            return removed;
        }

        private static int DeduplicateCache(Clan clan, string fieldName)
        {
            FieldInfo field = GetCacheField(fieldName);
            // A list of zero or one entry cannot hold duplicates. A missing field or a value that
            // is not an IList also yields 0.
            if (!(field?.GetValue(clan) is IList cacheList) || cacheList.Count <= 1)
                return 0;

            var seen = new HashSet<string>(StringComparer.Ordinal);
            int removed = 0;
            // Walking backwards keeps the unvisited indexes stable after RemoveAt and keeps the
            // last occurrence. For example, [A, B, A] visits A at 2, then B at 1, then drops the A
            // at 0, leaving [B, A].
            for (int i = cacheList.Count - 1; i >= 0; i--)
            {
                if (!(cacheList[i] is Hero hero)) continue;
                // A hero with an empty StringId is keyed by its hash code with a "ref:" prefix, so
                // it cannot collide with a real id. Entries that are not a Hero, including null,
                // are skipped and never removed.
                string key = string.IsNullOrEmpty(hero.StringId)
                    ? "ref:" + hero.GetHashCode().ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : hero.StringId;
                if (!seen.Add(key))
                {
                    cacheList.RemoveAt(i);
                    removed++;
                }
            }
            return removed;
        }

        private static int RemoveHeroFromCache(Clan clan, string fieldName, Hero hero)
        {
            FieldInfo field = GetCacheField(fieldName);
            if (!(field?.GetValue(clan) is IList cacheList) || cacheList.Count == 0)
                return 0;
            int removed = 0;
            for (int i = cacheList.Count - 1; i >= 0; i--)
            {
                // Both sides are typed object here, so this is reference equality. A different
                // Hero object with the same StringId is left in place.
                if (cacheList[i] == hero)
                {
                    cacheList.RemoveAt(i);
                    removed++;
                }
            }
            return removed;
        }

        private static readonly Dictionary<string, FieldInfo> FieldCache =
            new Dictionary<string, FieldInfo>(StringComparer.Ordinal);

        private static FieldInfo GetCacheField(string fieldName)
        {
            if (FieldCache.TryGetValue(fieldName, out FieldInfo cached))
                return cached;

            FieldInfo field = typeof(Clan).GetField(fieldName,
                BindingFlags.NonPublic | BindingFlags.Instance);
            // A null result is stored too, so a missing field is not looked up again.
            FieldCache[fieldName] = field;
            return field;
        }
    }
}
