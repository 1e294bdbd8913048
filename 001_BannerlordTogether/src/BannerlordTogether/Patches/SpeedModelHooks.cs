/*
 * Two Harmony prefixes bypass the party speed model for parties whose string id is in the
 * session's ghost or spectator-projection sets. For those parties, base speed comes from the
 * session's stored speed and final speed keeps its incoming value, so local modifiers never touch
 * them. All other parties fall through to the original methods. Each call records a timing probe
 * noting whether it suppressed.
 */
using System;
using System.Linq;
using BannerlordTogether.Diagnostics;
using HarmonyLib;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether.Patches;
[HarmonyPatch(typeof(DefaultPartySpeedCalculatingModel), "CalculateFinalSpeed")]
public static class SpeedModelFinalSpeedPatch
{
   private static bool Prefix(MobileParty mobileParty, ref ExplainedNumber __result, ExplainedNumber finalSpeed)
   {
       long _P = PerfProbe.StartTimestamp();
      if (CoopSession.GhostPartyIds.Contains(mobileParty.StringId) || CoopSession.SpectatorProjectionPartyIds.Contains(mobileParty.StringId)) {
         // The incoming value is handed back unchanged.
         __result = finalSpeed;
       PerfProbe.RecordSuppression(_P, "speed-model-hooks", "CalculateFinalSpeed", true, "");
         // Returning false skips the original, which leaves __result as the answer.
         return false;
      }
       PerfProbe.RecordSuppression(_P, "speed-model-hooks", "CalculateFinalSpeed", false, "");
      return true;
   }
}

[HarmonyPatch(typeof(DefaultPartySpeedCalculatingModel), "CalculateBaseSpeed")]
public static class SpeedModelBaseSpeedPatch
{
   private static bool Prefix(MobileParty mobileParty, ref ExplainedNumber __result)
   {
       long _P = PerfProbe.StartTimestamp();
      if (CoopSession.GhostPartyIds.Contains(mobileParty.StringId) || CoopSession.SpectatorProjectionPartyIds.Contains(mobileParty.StringId)) {
         // A listed party with no stored speed, such as a projection not yet synced, moves at 1.0.
         float speed = CoopSession.GhostPartySpeeds.TryGetValue(mobileParty.StringId, out var s) ? s : 1.0f;
         __result = new ExplainedNumber(speed);
       PerfProbe.RecordSuppression(_P, "speed-model-hooks", "CalculateBaseSpeed", true, "");
         return false;
      }
       PerfProbe.RecordSuppression(_P, "speed-model-hooks", "CalculateBaseSpeed", false, "");
      return true;
   }
}
