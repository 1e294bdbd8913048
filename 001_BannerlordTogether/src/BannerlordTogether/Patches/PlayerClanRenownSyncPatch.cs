using Authority;
using Diagnostics;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Localization;

namespace BannerlordTogether.Patches
{
    [HarmonyPatch(typeof(Clan), nameof(Clan.AddRenown))]
    internal static class PlayerClanRenownSyncPatch
    {
        /// <summary>
        /// Runs after native renown is applied, so the local gain is never undone; this only
        /// decides whether to forward the delta.
        /// </summary>
        private static void Postfix(Clan __instance, float value)
        {
            // Clan separate, ambos, solo-mp tienen ledger propio.
            // Esto evita que el pool compartido pise fama individual de clan.
            if (!CoopSession.IsActive)
            {
                return;
            }

            // Solo player clan.
            if (__instance != Clan.PlayerClan)
            {
                return;
            }

            // Solo ganancias positivas; perdidas por penalidad/escandalo no se reparten.
            if (!(value > 0.001f) || float.IsNaN(value) || float.IsInfinity(value))
            {
                return;
            }

            // Evita bucle cuando renown fue aplicado por un paquete de sync.
            if (KingdomSyncBehavior.IsApplyingPlayerClanRenownSync)
            {
                return;
            }

            // In separate mode the gain stays local and is only logged.
            if (ClanModeSyncBehavior.Instance?.CurrentMode == ScopeKind.Value1)
            {
                DiagnosticLog2.LogVerbose($"[KINGDOM][RENOWN] SuppressedSend mode=Separate delta={value:F3} clan={__instance.StringId}");
                return;
            }

            DiagnosticLog2.Log(
                $"[KINGDOM][RENOWN] LocalGain role={(CoopSession.IsHost ? "host" : "client")} " +
                $"delta={value:F3} clan={__instance.StringId} renown={__instance.Renown:F3} " +
                $"tier={__instance.Tier} strength={__instance.CurrentTotalStrength:F1}");

            KingdomSyncBehavior.Instance?.SendPlayerClanRenown(value);
        }
    }
}
