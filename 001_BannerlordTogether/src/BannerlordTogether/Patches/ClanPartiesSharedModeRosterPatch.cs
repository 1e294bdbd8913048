/*
 * After the native clan screen rebuilds its party list, removes entries whose mobile party the
 * world party registry reports as a ghost party, but only while a co-op session is detected. When
 * at least one entry is removed, it rewrites the parties, caravans and garrisons header texts from
 * the current collection sizes and logs the result. The removal is driven by a predicate, so
 * RemovePartyEntries is independent of what counts as a ghost.
 */
using System;
using System.Linq;
using Authority;
using Diagnostics;
using HarmonyLib;
using Helpers;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Overlay;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement;
using TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.Categories;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.CampaignSystem.Settlements.Locations;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
using TestCommands;

namespace BannerlordTogether.Patches
{
    [HarmonyPatch(typeof(ClanPartiesVM), "RefreshPartiesList")]
    internal static class ClanPartiesSharedModeRosterPatch
    {
        private static void Postfix(ClanPartiesVM __instance)
        {
            // Outside co-op the native list is left exactly as RefreshPartiesList built it.
            if (__instance == null || !IsCoopCampaignActive())
            {
                return;
            }

            // When nothing was removed, the header texts are left as they are, so they are
            // rewritten only when the collection actually changed.
            int removedCount = RemovePartyEntries(__instance, IsGhostPartyItem);
            if (removedCount == 0)
            {
                return;
            }

            // The header texts are rewritten after the removal, so each CURRENT value is read from
            // the trimmed collections.
            RefreshHeaderCounts(__instance);

            DiagnosticLog2.Log(
                $"[CLAN UI] PartyPresentationRepair mode={ClanModeSyncBehavior.Instance?.CurrentMode ?? ScopeKind.Value0} " +
                $"ghostParties={removedCount} parties={__instance.Parties.Count} caravans={__instance.Caravans.Count} " +
                $"garrisons={__instance.Garrisons.Count}");
        }

        private static bool IsCoopCampaignActive()
        {
            // Any one signal counts as co-op: a host or client flag, a resolved remote ghost hero,
            // or a non-blank ghost hero id. The id check lets the filter apply even before the
            // ghost hero object is available.
            return CoopSession.IsHost
                || CoopSession.IsClient
                || CoopCampaignBehavior.Instance?.RemoteGhostHero != null
                || !string.IsNullOrWhiteSpace(CoopSession.GhostHeroStringId);
        }

        private static int RemovePartyEntries(ClanPartiesVM vm, Func<ClanPartyItemVM, bool> shouldRemove)
        {
            int removedCount = 0;
            // Walks from the end so that RemoveAt does not shift entries not yet visited. For
            // example, with five entries, removing index 3 leaves indices 0 to 2 unchanged for the
            // rest of the loop.
            for (int i = vm.Parties.Count - 1; i >= 0; i--)
            {
                var item = vm.Parties[i];
                // Null entries are kept and are not counted as removed.
                if (item == null || !shouldRemove(item))
                {
                    continue;
                }

                vm.Parties.RemoveAt(i);
                removedCount++;
            }

            return removedCount;
        }

        private static bool IsGhostPartyItem(ClanPartyItemVM item)
        {
            // If the item or its Party is missing, the null-conditional chain passes null to the
            // registry.
            return WorldPartyRegistry.IsGhostParty(item?.Party?.MobileParty);
        }

        private static void RefreshHeaderCounts(ClanPartiesVM vm)
        {
            // CURRENT is a shared text variable reused for all three strings, so each SetVariable
            // must come right before the FindText that reads it. LIMIT falls back to 0 when there
            // is no player clan.
            GameTexts.SetVariable("CURRENT", vm.Parties.Count);
            GameTexts.SetVariable("LIMIT", Clan.PlayerClan?.CommanderLimit ?? 0);
            vm.PartiesText = GameTexts.FindText("str_clan_parties").ToString();

            GameTexts.SetVariable("CURRENT", vm.Caravans.Count);
            vm.CaravansText = GameTexts.FindText("str_clan_caravans").ToString();

            GameTexts.SetVariable("CURRENT", vm.Garrisons.Count);
            vm.GarrisonsText = GameTexts.FindText("str_clan_garrisons").ToString();
        }
    }
}
