/*
 * Applies a serialized banner and two colors to a live Clan, then marks the visuals of each of its
 * war parties as dirty so they redraw with the new look. A banner string that fails to parse is
 * logged and skipped, and the colors are still applied. Failures on a single party or while
 * enumerating the parties are logged and do not throw out of the call. Every log line carries the
 * caller's prefix.
 */
using System;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.Core;

namespace TestCommands
{
    internal static class ClanBannerSync
    {
        internal static void ApplyClanVisuals(Clan clan,
            string serializedBanner,
            uint color,
            uint color2,
            string logPrefix)
        {
            // A null clan is ignored. A null or whitespace banner string keeps the current banner,
            // but the colors below are still set.
            if (clan == null) return;

            if (!string.IsNullOrWhiteSpace(serializedBanner))
            {
                try
                {
                    // A clan with no banner gets a new Banner built from the string; otherwise the
                    // existing Banner is updated in place.
                    if (clan.Banner == null)
                        clan.Banner = new Banner(serializedBanner);
                    else
                        clan.Banner.Deserialize(serializedBanner);
                }
                catch (Exception ex)
                {
                    // Only the exception type name is logged, and execution continues to the color
                    // step.
                    DiagnosticLog2.WriteLine($"[CLAN-MODE] {logPrefix}BannerSkipped reason={ex.GetType().Name}");
                }
            }

            // The colors are stored on the clan and also pushed into its banner through
            // UpdateBannerColor.
            clan.Color = color;
            clan.Color2 = color2;
            clan.UpdateBannerColor(color, color2);
            // Runs last so that the parties marked dirty redraw with the banner and colors already
            // in place.
            ApplyCurrentVisuals(clan, logPrefix, color, color2);
        }

        private static void ApplyCurrentVisuals(Clan clan, string logPrefix, uint color, uint color2)
        {
            int dirtyParties = 0;
            int skippedParties = 0;

            try
            {
                // The outer try covers a failure while enumerating the collection. The inner try
                // isolates one party so the rest are still processed.
                foreach (WarPartyComponent component in clan.WarPartyComponents)
                {
                    try
                    {
                        PartyBase party = component?.Party;
                        // A null component or party is skipped silently and is not counted in
                        // either total.
                        if (party == null) continue;

                        party.SetVisualAsDirty();
                        dirtyParties++;
                    }
                    catch (Exception ex)
                    {
                        skippedParties++;
                        DiagnosticLog2.WriteLine($"[CLAN-MODE] {logPrefix}WarPartyVisualDirtyItemSkipped " +
                                 $"clan={clan.StringId} reason={ex.GetType().Name}");
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine($"[CLAN-MODE] {logPrefix}WarPartyVisualDirtySkipped " +
                         $"clan={clan.StringId} reason={ex.GetType().Name}");
                // Returning here means no BannerApplied summary line is written when enumeration
                // fails.
                return;
            }

            DiagnosticLog2.WriteLine($"[CLAN-MODE] {logPrefix}BannerApplied clan={clan.StringId} " +
                     $"bannerLen={clan.Banner?.BannerCode?.Length ?? 0} " +
                     $"color={color} color2={color2} " +
                     $"dirtiedWarParties={dirtyParties} skippedWarParties={skippedParties}");
        }
    }
}
