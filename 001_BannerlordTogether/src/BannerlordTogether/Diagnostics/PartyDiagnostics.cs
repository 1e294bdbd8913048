using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using System.Reflection;

namespace BannerlordTogether.Diagnostics
{
    internal static class PartyDiagnostics
    {
        /// <summary>
        /// Private fields are looked up by name; if a field is not found, the lookup gives null and
        /// the callers fall back to "null" or "unknown".
        /// </summary>
        private static readonly FieldInfo IgnoredUntilTimeField =
            HarmonyLib.AccessTools.Field(typeof(MobileParty), "_ignoredUntilTime");
        private static readonly FieldInfo AiMobilePartyField =
            HarmonyLib.AccessTools.Field(typeof(MobilePartyAi), "_mobileParty");

        internal static MobileParty GetPartyFromAi(MobilePartyAi ai)
        {
            if (ai == null || AiMobilePartyField == null)
            {
                return null;
            }

            try
            {
                // A reflection failure gives null rather than throwing, so a describe call cannot
                // break the diagnostic it feeds.
                return AiMobilePartyField.GetValue(ai) as MobileParty;
            }
            catch
            {
                return null;
            }
        }

        internal static string DescribeMainPartyState()
        {
            MobileParty main = MobileParty.MainParty;
            string menuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none";
            string encounteredId = PlayerEncounter.EncounteredMobileParty?.StringId ?? "none";
            bool hasEncounter = PlayerEncounter.Current != null;
            bool playerPrisoner = Hero.MainHero?.IsPrisoner ?? false;
            bool tracked = main != null && global::Diagnostics.BattleMembership.IsTrackedParty(main.StringId);
            return $"menu={menuId} encounter={hasEncounter} encountered={encounteredId} prisoner={playerPrisoner} mainMapEvent={main?.MapEvent != null} mainTracked={tracked}";
        }

        internal static string DescribeAi(MobilePartyAi ai)
        {
            if (ai == null)
            {
                return "ai=null";
            }

            string partyId = GetPartyFromAi(ai)?.StringId ?? "null";
            string ignored = Time(ai.DoNotAttackMainPartyUntil);
            return "party=" + partyId + " doNotAttackMainPartyUntil=" + ignored;
        }

        internal static string DescribeParty(MobileParty party)
        {
            if (party == null)
            {
                return "party=null";
            }

            string ignored = "unknown";
            // The raw field and the Ai value are both shown, so a gap between the stored time and
            // the API value can be seen.
            var objectValue = IgnoredUntilTimeField?.GetValue(party);
            if (objectValue is CampaignTime fieldIgnored)
            {
                ignored = Time(fieldIgnored);
            }

            string ignoredApi = party.Ai != null
                ? Time(party.Ai.DoNotAttackMainPartyUntil)
                : "none";
            return
                $"party={party.StringId} main={party == MobileParty.MainParty} " +
                $"active={party.IsActive} " +
                $"faction={(party.MapFaction as IFaction)?.StringId ?? "none"} " +
                $"shouldIgnore={party.ShouldBeIgnored} ignoredUntil={ignored} " +
                $"doNotAttackMainPartyUntil={ignoredApi} " +
                $"prisoner={party.LeaderHero?.IsPrisoner ?? false} " +
                $"mapEvent={party.MapEvent != null} mapEventSide={party.MapEventSide != null} " +
                $"settlement={party.CurrentSettlement?.StringId ?? "none"} " +
                $"targetParty={party.TargetParty?.StringId ?? "none"} " +
                $"defaultBehavior={party.DefaultBehavior} shortTermBehavior={party.ShortTermBehavior}";
        }

        private static string Time(CampaignTime value)
        {
            // Example: a time 3.5 hours from now shows its absolute hours, then
            // rem=3.50h,future=True.
            return $"{value.ToHours:F2}h(rem={value.RemainingHoursFromNow:F2}h,future={value.IsFuture})";
        }
    }
}
