using System.Reflection;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether.Patches
{
    /// <summary>
    /// Client-only steering of non-player parties toward the heading received from the host.
    /// </summary>
    [HarmonyPatch(typeof(MobileParty), "DoUpdatePosition")]
    internal static class MobilePartyDoUpdatePositionPatch
    {
        private static readonly MethodInfo BearingSetter = AccessTools.PropertySetter(typeof(MobileParty), nameof(MobileParty.Bearing));

        private static void Postfix(MobileParty __instance)
        {
            if (!CoopSession.IsClient)
            {
                return;
            }

            if (__instance == MobileParty.MainParty)
            {
                return;
            }

            // CoopPartyComponent solo marca la party; no define comportamiento de AI como bandit,
            // mercenary, lord ni caravan. Tampoco se salta solo por IsSpawned/IsDisabled/IsVisible y
            // HomeSettlement puede existir en parties vivas.
            if (__instance.PartyComponent is CoopPartyComponent)
            {
                return;
            }

            if (__instance.CurrentSettlement != null || __instance.MapEvent != null)
            {
                return;
            }

            // Solo partidas con AI activa relevante para movimiento: patrulla/escolta/ataque/enganche
            // o ir hacia un settlement/party. Las parties del jugador siguen construyendo ruta localmente.
            if (!HasActiveClientMovementAi(__instance))
            {
                return;
            }

            // Preferir la property directa del round-trip COURIER_POS.
            // Fallback: AiSyncBehavior.TryGetClientBearing (legacy courier path).
            // Si ninguna está disponible, no se toca el Bearing local.
            Vec2 bearing = default(Vec2);
            // The first source that yields a bearing wins; the second is asked only when the first
            // returns false or is absent.
            if (PartyMapSyncRuntime.Instance?.TryGetClientBearing(__instance.StringId, out bearing) != true &&
                AiSyncBehavior.Instance?.TryGetClientBearing(__instance.StringId, out bearing) != true)
            {
                return;
            }

            // A near-zero heading (length below 0.01) would place the target on the party itself,
            // so the local path is kept.
            if (bearing.LengthSquared <= 0.0001f)
            {
                return;
            }

            Vec2 position = __instance.Position.ToVec2();
            // Target is one bearing step ahead, e.g. position (10,5) with bearing (1,0) gives
            // (11,5), keeping the land or sea flag of the current position.
            __instance.NextTargetPosition = new CampaignVec2(position + bearing, __instance.Position.IsOnLand);

            try
            {
                // Bearing setter is non-public, so it is called through reflection; any failure is
                // swallowed so the map tick keeps running.
                BearingSetter?.Invoke(__instance, new object[] { bearing });
            }
            catch
            {
            }
        }

        /// <summary>
        /// True when any long- or short-term behaviour or target is set.
        /// </summary>
        private static bool HasActiveClientMovementAi(MobileParty party)
        {
            return party.DefaultBehavior != AiBehavior.None ||
                   party.ShortTermBehavior != AiBehavior.None ||
                   party.TargetParty != null ||
                   party.ShortTermTargetParty != null ||
                   party.TargetSettlement != null ||
                   party.ShortTermTargetSettlement != null;
        }
    }
}
