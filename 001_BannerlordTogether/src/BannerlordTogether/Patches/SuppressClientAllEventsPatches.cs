/*
 * Harmony prefixes that stop the villager and caravan campaign behavior handlers from running on a
 * co-op client. A prefix that returns false skips the game's handler, and one that returns true
 * lets it run unchanged. The villager handlers ask WorldPartySuppressionHelper, which currently
 * just reports CoopSession.IsClient. The caravan handlers test CoopSession.IsClient directly.
 */
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.Core.ViewModelCollection.Information;

namespace BannerlordTogether.Patches;

// Suppression of villager and caravan event handlers on the client.

// === Villager ===

[HarmonyPatch(typeof(VillagerCampaignBehavior), "OnSettlementEntered")]
internal static class SuppressClientVillagerSettlementEnteredPatch
{
    /// <summary>
    /// The prefix takes no parameters, so Harmony binds it whatever the handler's signature is.
    /// </summary>
    private static bool Prefix() => !WorldPartySuppressionHelper.ShouldSuppressAllClientWorldPartyMutation();
}

[HarmonyPatch(typeof(VillagerCampaignBehavior), "DailyTick")]
internal static class SuppressClientVillagerDailyTickPatch
{
    private static bool Prefix() => !WorldPartySuppressionHelper.ShouldSuppressAllClientWorldPartyMutation();
}

[HarmonyPatch(typeof(VillagerCampaignBehavior), "OnMobilePartyDestroyed")]
internal static class SuppressClientVillagerPartyDestroyedPatch
{
    private static bool Prefix() => !WorldPartySuppressionHelper.ShouldSuppressAllClientWorldPartyMutation();
}

[HarmonyPatch(typeof(VillagerCampaignBehavior), "OnLootDistributedToParty")]
internal static class SuppressClientVillagerLootPatch
{
    private static bool Prefix() => !WorldPartySuppressionHelper.ShouldSuppressAllClientWorldPartyMutation();
}

// === Caravan ===

[HarmonyPatch(typeof(CaravansCampaignBehavior), "OnNewGameCreatedPartialFollowUpEndEvent")]
internal static class SuppressClientNpcCaravanNewGamePatch
{
    /// <summary>
    /// This tests the session flag directly, so a later change to WorldPartySuppressionHelper's
    /// rule does not affect the caravan patches.
    /// </summary>
    private static bool Prefix() => !CoopSession.IsClient;
}

[HarmonyPatch(typeof(CaravansCampaignBehavior), "DailyTickHero")]
internal static class SuppressClientNpcCaravanDailyHeroPatch
{
    private static bool Prefix() => !CoopSession.IsClient;
}
