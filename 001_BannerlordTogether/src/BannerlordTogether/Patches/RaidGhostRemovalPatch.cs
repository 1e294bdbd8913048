/*
 * On the host, keeps a ghost party in place while a client-authored raid is mirrored, by
 * cancelling two native removal paths for that one party. Both prefixes ask
 * RaidSyncBehavior.Instance whether the party must be kept; when no instance exists or the answer
 * is not true, the native code runs unchanged. When a removal is blocked, the party gets the same
 * visible, held state through PreserveGhostPartyState, and a diagnostic line names the party and
 * the raid settlement.
 */
using Diagnostics;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether.Patches
{
    /// <summary>
    /// Host-only mirrored raids need the remote dispatcher's party to
    /// remain readable for the whole client-authored battle, so suppress the
    /// native removal paths only for that party.
    /// </summary>
    [HarmonyPatch(typeof(DestroyPartyAction), "ApplyInternal")]
    internal static class PreserveGhostDuringMirroredRaidDestroyPartyPatch
    {
        private static bool Prefix(PartyBase destroyerParty, MobileParty destroyedParty)
        {
            // Comparing with != true treats a missing behaviour instance (null) as "do not
            // prevent", so destruction proceeds normally.
            if (RaidSyncBehavior.Instance?.ShouldPreventGhostDestroyDuringMirroredRaid(destroyedParty) != true)
                return true;

            PreserveGhostPartyState(destroyedParty);
            DiagnosticLog2.WriteLine("[RAID] Host: prevented ghost DestroyPartyAction during mirrored client raid party="
                + destroyedParty.StringId
                + " destroyer=" + GetPartyBaseId(destroyerParty)
                + " settlement=" + (RaidSyncBehavior.Instance?.GetRemoteClientRaidSettlementIdForDebug() ?? "none"));
            return false;
        }

        internal static void PreserveGhostPartyState(MobileParty party)
        {
            // Keep the remote attack readable even when native visual state is racing.
            try { party.IsActive = true; } catch { }
            // Each setter is wrapped on its own so one throwing does not stop the rest; failures
            // are ignored.
            try { party.IsVisible = true; } catch { }
            try { party.IsInspected = true; } catch { }
            // Clearing the settlement and map event side leaves the party standing free on the
            // map, and hold mode keeps it from moving.
            try { party.CurrentSettlement = null; } catch { }
            try { party.Party.MapEventSide = null; } catch { }
            try { party.SetMoveModeHold(); } catch { }
            try { party.Party.SetVisualAsDirty(); } catch { }
        }

        /// <summary>
        /// Falls back from the mobile party id to the settlement id to "none", so a null or
        /// settlement destroyer still logs.
        /// </summary>
        private static string GetPartyBaseId(PartyBase? party)
            => party?.MobileParty?.StringId ?? party?.Settlement?.StringId ?? "none";
    }

    [HarmonyPatch(typeof(MobileParty), "RemoveParty")]
    internal static class PreserveGhostDuringMirroredRaidRemovePartyPatch
    {
        private static bool Prefix(MobileParty __instance)
        {
            // Same guard as the DestroyPartyAction patch, but asked through
            // ShouldPreventGhostRemoveParty, so the two paths can be allowed separately.
            if (RaidSyncBehavior.Instance?.ShouldPreventGhostRemoveParty(__instance) != true)
                return true;

            PreserveGhostDuringMirroredRaidDestroyPartyPatch.PreserveGhostPartyState(__instance);
            DiagnosticLog2.WriteLine("[RAID] Host: prevented ghost RemoveParty during mirrored client raid party="
                + __instance.StringId
                + " settlement=" + (RaidSyncBehavior.Instance?.GetRemoteClientRaidSettlementIdForDebug() ?? "none"));
            return false;
        }
    }
}
