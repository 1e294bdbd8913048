/*
 * Harmony prefixes that stop BanditPartyComponent's Name and PartyOwner getters from running when
 * the component has no MobileParty. With a party present, the prefix returns true and the original
 * getter runs. Otherwise it reports the component to
 * CoopCampaignBehavior.TrackMalformedBanditComponent, supplies a fallback result and returns false
 * to skip the original.
 */
using System;
using HarmonyLib;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.Localization;

namespace BannerlordTogether
{
    [HarmonyPatch(typeof(BanditPartyComponent), "get_Name")]
    internal static class BanditPartyComponentNameCrashGuardPatch
    {
        /// <summary>
        /// Each patch keeps its own next-log time, so each one logs at most once per 30 seconds,
        /// independently of the other.
        /// </summary>
        private static DateTime _nextLogUtc = DateTime.MinValue;

        private static bool Prefix(BanditPartyComponent __instance, ref TextObject __result)
        {
            if (__instance?.MobileParty != null)
            {
                return true;
            }

            CoopCampaignBehavior.TrackMalformedBanditComponent(__instance, "Name");
            // The {=...} part is a localization key, and the text after it, Bandits, is the
            // displayed fallback.
            __result = new TextObject("{=BT_INVALID_BANDIT_PARTY_NAME}Bandits");

            DateTime now = DateTime.UtcNow;
            if (now >= _nextLogUtc)
            {
                _nextLogUtc = now.AddSeconds(30);
                global::Diagnostics.DiagnosticLog2.WriteLine("[SAVE-REPAIR] Guarded BanditPartyComponent.Name with null MobileParty backpointer.");
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(BanditPartyComponent), "get_PartyOwner")]
    internal static class BanditPartyComponentPartyOwnerCrashGuardPatch
    {
        /// <summary>
        /// This throttle is separate from the Name patch's, so the two messages are rate-limited
        /// independently.
        /// </summary>
        private static DateTime _nextLogUtc = DateTime.MinValue;

        private static bool Prefix(BanditPartyComponent __instance, ref TaleWorlds.CampaignSystem.Hero __result)
        {
            if (__instance?.MobileParty != null)
            {
                return true;
            }

            CoopCampaignBehavior.TrackMalformedBanditComponent(__instance, "PartyOwner");
            // The fallback is a null owner, so callers see a bandit party with no owner.
            __result = null;

            DateTime now = DateTime.UtcNow;
            if (now >= _nextLogUtc)
            {
                _nextLogUtc = now.AddSeconds(30);
                global::Diagnostics.DiagnosticLog2.WriteLine("[SAVE-REPAIR] Guarded BanditPartyComponent.PartyOwner with null MobileParty backpointer.");
            }

            return false;
        }
    }
}
