/*
 * Filters parties before MapScreen.StepSounds runs during a co-op session. It skips the native
 * step for null, inactive, hidden or empty parties, and for any party whose visual lookup throws
 * KeyNotFoundException. Outside a session every call passes through untouched. Skips for inactive
 * parties and for parties without a visual are logged. They are throttled to one line per party
 * and reason every 30 seconds through a shared, locked dictionary.
 */
using System;
using System.Collections.Generic;
using Diagnostics;
using HarmonyLib;
using SandBox.View.Map;
using SandBox.View.Map.Managers;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;

namespace BannerlordTogether.Patches
{
    // MapScreen.StepSounds looks up the MobilePartyVisual of each MobileParty.
    // Remote snapshot stubs can be visible parties without a local party visual,
    // which throws in MobilePartyVisualManager.GetPartyVisual.
    [HarmonyPatch(typeof(MapScreen), "StepSounds")]
    internal static class MapStepSoundsCrashGuardPatch
    {
        /// <summary>
        /// Next allowed log time for each party|reason key. Entries are overwritten but never
        /// removed.
        /// </summary>
        private static readonly Dictionary<string, DateTime> NextLogUtcByKey =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private static readonly TimeSpan LogInterval = TimeSpan.FromSeconds(30);

        [HarmonyPrefix]
        private static bool Prefix(MobileParty party)
        {
            if (!CoopSession.IsActive)
                return true;

            if (party == null)
                return false;

            if (!party.IsActive)
            {
                LogSkip(party, "inactive");
                return false;
            }

            // Hidden or empty parties are skipped without a log line.
            if (!party.IsVisible || party.MemberRoster.TotalManCount <= 0)
                return false;

            try
            {
                // The visual is fetched only to see whether it exists, and the return value is
                // discarded. Exception types other than KeyNotFoundException still propagate to
                // the caller.
                MobilePartyVisualManager.Current.GetPartyVisual(party.Party);
                return true;
            }
            catch (KeyNotFoundException)
            {
                LogSkip(party, "missing-visual");
                return false;
            }
        }

        private static void LogSkip(MobileParty party, string reason)
        {
            string partyId = party?.StringId ?? "null";
            string key = partyId + "|" + reason;
            // The throttle check comes first, so the long detail strings are built only when a
            // line will actually be written.
            if (!ShouldLog(key, LogInterval))
                return;

            string ownerId = GetOwnerHeroId(party);
            string componentType = party?.PartyComponent?.GetType().Name ?? "none";
            DiagnosticLog2.Log(
                $"[MAPVIS] StepSoundsSkip role={GetRole()} reason={reason} party={partyId} " +
                $"leader={ValueOrNone(party?.LeaderHero?.StringId)} " +
                $"owner={ValueOrNone(ownerId)} component={componentType} members={party?.MemberRoster.TotalManCount ?? 0} " +
                $"settlement={ValueOrNone(party?.CurrentSettlement?.StringId)} mapEvent={party?.MapEvent != null} " +
                $"isLord={party?.IsLordParty ?? false} isMilitia={party?.PartyComponent is MilitiaPartyComponent} " +
                $"isCaravan={party?.PartyComponent is CaravanPartyComponent} isVillager={party?.PartyComponent is VillagerPartyComponent}");
            // A second, verbose-only line with movement and targeting detail for the same skip.
            DiagnosticLog2.LogVerbose(
                $"[MAPVIS] StepSoundsDetail role={GetRole()} reason={reason} party={partyId} " +
                $"default={party?.DefaultBehavior} short={party?.ShortTermBehavior} " +
                $"armyLeader={ValueOrNone(party?.Army?.LeaderParty?.StringId)} attachedTo={ValueOrNone(party?.AttachedTo?.StringId)} " +
                $"targetSettlement={ValueOrNone(party?.TargetSettlement?.StringId)} targetParty={ValueOrNone(party?.TargetParty?.StringId)} " +
                $"mapEventSide={party?.Party?.MapEventSide != null}");
        }

        /// <summary>
        /// Finds the owner by component type. Lords and caravans report their owner hero, militia
        /// and villagers report the leader of the settlement's owner clan, and any other party
        /// reports the leader of its actual clan. Missing values become an empty string, which
        /// ValueOrNone prints as none.
        /// </summary>
        private static string GetOwnerHeroId(MobileParty party)
        {
            if (party?.PartyComponent is LordPartyComponent lordComponent)
                return lordComponent.Owner?.StringId ?? "";
            if (party?.PartyComponent is CaravanPartyComponent caravanComponent)
                return caravanComponent.Owner?.StringId ?? "";
            if (party?.PartyComponent is MilitiaPartyComponent militiaComponent)
                return militiaComponent.Settlement?.OwnerClan?.Leader?.StringId ?? "";
            if (party?.PartyComponent is VillagerPartyComponent villagerComponent)
                return villagerComponent.Village?.Settlement?.OwnerClan?.Leader?.StringId ?? "";
            return party?.ActualClan?.Leader?.StringId ?? "";
        }

        /// <summary>
        /// The check and the update happen under one lock. The first call for a key returns true
        /// and sets the next time to now plus the interval. With 30 seconds, a call 20 seconds
        /// later returns false and a call 30 seconds later returns true again.
        /// </summary>
        private static bool ShouldLog(string key, TimeSpan interval)
        {
            DateTime now = DateTime.UtcNow;
            lock (NextLogUtcByKey)
            {
                if (NextLogUtcByKey.TryGetValue(key, out DateTime nextLogUtc) && now < nextLogUtc)
                    return false;
                NextLogUtcByKey[key] = now.Add(interval);
                return true;
            }
        }

        private static string ValueOrNone(string value)
        {
            return string.IsNullOrEmpty(value) ? "none" : value;
        }

        private static string GetRole()
        {
            if (CoopSession.IsHost)
                return "host";
            // A session that is neither host nor client reports coop.
            return CoopSession.IsClient ? "client" : "coop";
        }
    }
}
