/*
 * Skips ROT's FactionHelperPatches.Postfix, itself a Harmony postfix, while character creation is
 * active and the player's culture id is vlandia, by adding a prefix to it at runtime. The policy
 * class holds the test on plain strings, so it depends on no game state; the patch class reads the
 * active state name and culture, applies the policy, and throttles its log line per state and
 * culture pair. TryApply also reports success when ROT's type is absent, and false only when that
 * type exists but a method cannot be found.
 */
using System;
using System.Reflection;
using BannerlordTogether.Diagnostics;
using Diagnostics;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;

namespace BannerlordTogether.Patches
{
    internal static class RotCharacterCreationClanNameGuardPolicy
    {
        internal static bool ShouldSkipRotFactionHelperPostfix(string? activeStateName, string? playerCultureId)
        {
            // Both comparisons are exact and case-sensitive; null or any other value does not
            // match, so ROT's postfix keeps running.
            return string.Equals(activeStateName, "CharacterCreationState", StringComparison.Ordinal)
                && string.Equals(playerCultureId, "vlandia", StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Skips ROT's faction helper postfix during Vlandian character creation,
    /// where it can hit a null-settlement crash.
    /// </summary>
    public static class RotCharacterCreationClanNameGuardPatch
    {
        private static readonly TimeSpan LogInterval = TimeSpan.FromSeconds(10);
        private static readonly LogThrottle LogGate = new();
        private static bool _isPatched;

        public static bool TryApply(Harmony harmony)
        {
            if (_isPatched) return true;

            var rotHelperType = AccessTools.TypeByName("ROT.HarmonyPatches.Core.FactionHelperPatches");
            if (rotHelperType == null)
            {
                DiagnosticLog2.WriteLine("[ROT CHARACTER] ClanNameGuard skipped reason=rot-factionhelper-patch-not-loaded");
                // With ROT absent there is nothing to guard, so this still counts as success.
                return true;
            }

            var target = AccessTools.Method(rotHelperType, "Postfix");
            var prefix = typeof(RotCharacterCreationClanNameGuardPatch)
                .GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static);
            if (target == null || prefix == null)
            {
                DiagnosticLog2.WriteLine("[ROT CHARACTER] ClanNameGuard failed reason=method-not-found");
                return false;
            }

            harmony.Patch(target, prefix: new HarmonyMethod(prefix));
            // _isPatched is set only after Patch succeeds, so a failed attempt can be tried again.
            _isPatched = true;
            DiagnosticLog2.WriteLine("[ROT CHARACTER] ClanNameGuard applied target=ROT.HarmonyPatches.Core.FactionHelperPatches.Postfix");
            return true;
        }

        /// <summary>
        /// Returning false from this prefix skips the body of ROT's postfix.
        /// </summary>
        private static bool Prefix()
        {
            try
            {
                // A missing state or culture becomes an empty string, which never matches the
                // policy, so the postfix runs.
                var activeStateName = GameStateManager.Current?.ActiveState?.GetType().Name ?? "";
                var playerCultureId = CharacterObject.PlayerCharacter?.Culture?.StringId ?? "";
                if (!RotCharacterCreationClanNameGuardPolicy.ShouldSkipRotFactionHelperPostfix(
                        activeStateName,
                        playerCultureId))
                {
                    return true;
                }

                // The key combines state and culture, so LogGate throttles each pair separately
                // over LogInterval.
                if (LogGate.TryAcquire("rot-clan-name-guard|" + activeStateName + "|" + playerCultureId, DateTime.UtcNow, LogInterval))
                {
                    DiagnosticLog2.WriteLine(
                        "[ROT CHARACTER] ClanNamePostfixSkipped reason=vlandia-null-settlement-crash "
                        + "activeState=" + activeStateName
                        + " playerCulture=" + playerCultureId);
                }
                return false;
            }
            catch (Exception ex)
            {
                // Fails open: after any exception ROT's postfix runs as if no guard existed.
                DiagnosticLog2.WriteLine("[ROT CHARACTER] ClanNameGuard failed-open error=" + ex.GetType().Name + ": " + ex.Message);
                return true;
            }
        }
    }
}
