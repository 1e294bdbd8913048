using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace BannerlordTogether.Diagnostics
{
    internal static class WorkshopRepair
    {
        /// <summary>
        /// Looked up by name through reflection; if the field is not there this stays null and
        /// RepairWorkshopDataSlots reports "unavailable" instead of throwing.
        /// </summary>
        private static readonly FieldInfo WorkshopDataField = typeof(WorkshopsCampaignBehavior)
            .GetField("_workshopData", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo WarehouseField = typeof(WorkshopsCampaignBehavior)
            .GetField("_warehouseRosterPerSettlement", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// The nested record type is only reachable at runtime, so the constructor and field
        /// lookups below use ?. and become null together when the type is absent.
        /// </summary>
        private static readonly Type WorkshopDataType = typeof(WorkshopsCampaignBehavior)
            .GetNestedType("WorkshopData", BindingFlags.NonPublic);
        private static readonly ConstructorInfo WorkshopDataCtor = WorkshopDataType?.GetConstructor(
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null,
            new Type[] { typeof(Workshop) },
            null);
        private static readonly FieldInfo WorkshopDataWorkshopField = WorkshopDataType?.GetField(
            "Workshop",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Entry point: reads the main hero's workshops, brings the behavior's per-workshop records
        /// and per-settlement warehouse entries in line with them, and logs only when either pass
        /// changed something. Any exception is caught and logged with the reason, so callers never
        /// see a failure.
        /// </summary>
        internal static void RepairWorkshops(string reason)
        {
            try
            {
                var campaign = Campaign.Current;
                var hero = Hero.MainHero;
                // Without an active campaign or main hero there is nothing to repair.
                if (campaign == null || hero == null)
                {
                    return;
                }

                var behavior = campaign.GetCampaignBehavior<WorkshopsCampaignBehavior>();
                if (behavior == null)
                {
                    return;
                }

                // Keeps only non-null workshops whose Owner is still the hero, drops repeats, and
                // turns a null list into an empty one; both repair passes rely on this list being
                // distinct.
                var ownedWorkshops = hero.OwnedWorkshops?
                    .Where(workshop => workshop != null && workshop.Owner == hero)
                    .Distinct()
                    .ToList() ?? new List<Workshop>();
                if (ownedWorkshops.Count == 0)
                {
                    return;
                }

                // With no workshop model available the maximum is 0, so array sizes then come from
                // the owned count and the existing length alone.
                int maximum = campaign.Models?.WorkshopModel?.MaximumWorkshopsPlayerCanHave ?? 0;
                bool changedData = RepairWorkshopDataSlots(
                    behavior,
                    ownedWorkshops,
                    maximum,
                    out string dataSummary);
                bool changedWarehouses = RepairWarehouseSlots(
                    behavior,
                    ownedWorkshops,
                    maximum,
                    out string warehouseSummary);

                if (changedData || changedWarehouses)
                {
                    global::Diagnostics.DiagnosticLog2.WriteLine(
                        $"[WORKSHOP REPAIR] reason={reason} owned={ownedWorkshops.Count} " +
                        $"data={dataSummary} warehouse={warehouseSummary}");
                }
            }
            catch (Exception ex)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine(
                    $"[WORKSHOP REPAIR] failed reason={reason} ex={ex.GetType().Name}:{ex.Message}");
            }
        }

        /// <summary>
        /// Makes the private record array hold exactly one record per owned workshop: it grows the
        /// array if needed, clears records that are empty, point elsewhere or repeat, then fills
        /// free slots with new records for workshops still missing. It writes the array back only
        /// when something changed.
        /// </summary>
        private static bool RepairWorkshopDataSlots(
            WorkshopsCampaignBehavior behavior,
            List<Workshop> owned,
            int maximum,
            out string summary)
        {
            summary = "unchanged";
            if (WorkshopDataField == null || WorkshopDataType == null || WorkshopDataCtor == null || WorkshopDataWorkshopField == null)
            {
                summary = "unavailable";
                return false;
            }

            var existing = WorkshopDataField.GetValue(behavior) as Array;
            int oldLength = existing?.Length ?? 0;
            // The array never shrinks; for example maximum 2, three owned workshops and an old
            // length of 2 give a new length of 3.
            int newLength = Math.Max(Math.Max(maximum, owned.Count), oldLength);
            bool changed = false;
            bool resized = false;
            if (existing == null)
            {
                existing = Array.CreateInstance(WorkshopDataType, newLength);
                changed = true;
            }
            else if (existing.Length < newLength)
            {
                existing = ResizeArray(existing, WorkshopDataType, newLength);
                resized = true;
                changed = true;
            }

            var ownedSet = new HashSet<Workshop>(owned);
            var seen = new HashSet<Workshop>();
            int removed = 0;
            // seen.Add returns false on a second record for the same workshop, so the first
            // occurrence is kept and later copies are cleared.
            for (int i = 0; i < existing.Length; i++)
            {
                var record = existing.GetValue(i);
                if (record == null)
                {
                    continue;
                }

                var workshop = WorkshopDataWorkshopField.GetValue(record) as Workshop;
                if (workshop == null || workshop.Owner != Hero.MainHero || !ownedSet.Contains(workshop) || !seen.Add(workshop))
                {
                    existing.SetValue(null, i);
                    removed++;
                    changed = true;
                }
            }

            int added = 0;
            foreach (var workshop in owned)
            {
                // Workshops that already have a surviving record are skipped, so each gets at most
                // one.
                if (seen.Contains(workshop))
                {
                    continue;
                }
                int slot = FindEmptyIndex(existing);
                if (slot < 0)
                {
                    // Growth doubles the length, with a floor of one more slot: length 3 becomes 6
                    // and length 0 becomes 1.
                    int grownLength = Math.Max(existing.Length + 1, Math.Max(1, existing.Length * 2));
                    existing = ResizeArray(existing, WorkshopDataType, grownLength);
                    resized = true;
                    slot = FindEmptyIndex(existing);
                }
                existing.SetValue(WorkshopDataCtor.Invoke(new object[] { workshop }), slot);
                seen.Add(workshop);
                added++;
                changed = true;
            }

            if (changed)
            {
                // The write-back is needed when a new array was created or resized; in-place
                // SetValue calls already act on the stored array otherwise.
                WorkshopDataField.SetValue(behavior, existing);
            }
            summary = $"old={oldLength} new={existing.Length} resized={(resized ? 1 : 0)} added={added} removed={removed}";
            return changed;
        }

        /// <summary>
        /// Gives each distinct settlement of an owned workshop one warehouse entry with an empty
        /// ItemRoster when none exists. Entries for other settlements are left in place; only
        /// repeated settlements are cleared, which the summary reports as duplicates.
        /// </summary>
        private static bool RepairWarehouseSlots(
            WorkshopsCampaignBehavior behavior,
            List<Workshop> owned,
            int maximum,
            out string summary)
        {
            summary = "unchanged";
            if (WarehouseField == null)
            {
                summary = "unavailable";
                return false;
            }

            var settlements = owned
                .Select(workshop => workshop.Settlement)
                .Where(settlement => settlement != null)
                .Distinct()
                .ToList();
            // The as cast gives null if the field holds another type, and that case is handled
            // like a missing array by creating a new one.
            var existing = WarehouseField.GetValue(behavior) as KeyValuePair<Settlement, ItemRoster>[];
            int oldLength = existing?.Length ?? 0;
            int newLength = Math.Max(Math.Max(maximum, settlements.Count), oldLength);
            bool changed = false;
            bool resized = false;
            if (existing == null)
            {
                existing = new KeyValuePair<Settlement, ItemRoster>[newLength];
                changed = true;
            }
            else if (existing.Length < newLength)
            {
                Array.Resize(ref existing, newLength);
                resized = true;
                changed = true;
            }

            var seen = new HashSet<Settlement>();
            int removed = 0;
            for (int i = 0; i < existing.Length; i++)
            {
                var pair = existing[i];
                // An entry with a null key or null value counts as empty, not as a settlement
                // already covered, so a fresh entry can be written for that settlement later.
                if (pair.Key != null && pair.Value != null && !seen.Add(pair.Key))
                {
                    existing[i] = default(KeyValuePair<Settlement, ItemRoster>);
                    removed++;
                    changed = true;
                }
            }

            int added = 0;
            foreach (var settlement in settlements)
            {
                if (seen.Contains(settlement))
                {
                    continue;
                }
                int slot = FindEmptyIndex(existing);
                if (slot < 0)
                {
                    int oldArrayLength = existing.Length;
                    int grownLength = Math.Max(existing.Length + 1, Math.Max(1, existing.Length * 2));
                    Array.Resize(ref existing, grownLength);
                    resized = true;
                    // After Array.Resize the first new default slot sits at the old length, so no
                    // second scan is needed.
                    slot = oldArrayLength;
                }
                existing[slot] = new KeyValuePair<Settlement, ItemRoster>(settlement, new ItemRoster());
                seen.Add(settlement);
                added++;
                changed = true;
            }

            if (changed)
            {
                WarehouseField.SetValue(behavior, existing);
            }
            summary = $"old={oldLength} new={existing.Length} resized={(resized ? 1 : 0)} added={added} duplicates={removed}";
            return changed;
        }

        /// <summary>
        /// Array.CreateInstance is used because the element type is only known through reflection;
        /// the copy keeps existing items at their indices and leaves the added tail null.
        /// </summary>
        private static Array ResizeArray(Array source, Type itemType, int newLength)
        {
            Array resized = Array.CreateInstance(itemType, newLength);
            Array.Copy(source, resized, Math.Min(source.Length, resized.Length));
            return resized;
        }

        /// <summary>
        /// Returns the first null element's index, or -1 when the array is full or empty.
        /// </summary>
        private static int FindEmptyIndex(Array values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                if (values.GetValue(i) == null)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Same search for the warehouse array, where a default pair or one with either part null
        /// counts as a free slot.
        /// </summary>
        private static int FindEmptyIndex(KeyValuePair<Settlement, ItemRoster>[] entries)
        {
            for (int i = 0; i < entries.Length; i++)
            {
                if (entries[i].Key == null || entries[i].Value == null)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
