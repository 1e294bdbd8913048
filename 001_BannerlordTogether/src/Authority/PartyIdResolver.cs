/*
 * Finds the hero id a party should be attributed to across host and clients. It tries a fixed
 * order of lookups in PartyRegistry, WorldPartyRegistry and PartyLookup, then falls back to the
 * party's own heroes. ResolveSyncId only replaces the supplied owner id for kind 4, picking a host
 * or client branch from the CoopSession role. TryResolveClientOwner holds the client branch. Its
 * first check uses the instance id alone, so it does not need the party to be registered.
 */
using TaleWorlds.CampaignSystem.Party;
using TestCommands;

namespace Authority
{
    internal static class PartyIdResolver
    {
        /// <summary>
        /// The leader hero id, in this order: the registry's client leader, then a war-party label,
        /// then a caravan's client leader, then the party's leader hero; empty string when none
        /// applies.
        /// </summary>
        internal static string ResolveLeaderHeroId(MobileParty party)
        {
            if (party == null)
            {
                return "";
            }

            // TryGetClientLeader runs PartyRegistry.TryGetRecord, which can move a pending proxy
            // into the host table, so this lookup may change registry state.
            if (PartyRegistry.TryGetClientLeader(party, out var heir))
            {
                return heir;
            }

            // Only war-party registrations qualify. A war-party label whose host owner is empty
            // falls through to the caravan check.
            if (WorldPartyRegistry.TryGetRegisteredParty(party, out var instanceId, out var kind) && kind == BannerlordTogether.WorldPartyKind.WarParty
                && WorldPartyRegistry.TryGetWarPartyLabel(instanceId, out var hostOwner, out _)
                && !string.IsNullOrEmpty(hostOwner))
            {
                return hostOwner;
            }

            if (PartyLookup.TryGetClientCaravanMetadata(party, out var caravan) && !string.IsNullOrEmpty(caravan.ClientLeader)) {
                return caravan.ClientLeader;
            }
            // A party with no leader hero yields an empty string, never null.
            return party.LeaderHero?.StringId ?? "";
        }

        internal static string ResolveSyncId(MobileParty party, string ownerId, ulong instanceId, byte kind)
        {
            // A null owner id becomes an empty string, so every path below returns a non-null
            // string.
            string text = ownerId ?? "";
            // Any kind other than 4 returns the supplied owner id unchanged.
            if (kind != 4)
            {
                return text;
            }

            // On the host, a registry record wins only when its HostProxy is non-empty; otherwise
            // the supplied owner id is kept.
            if (BannerlordTogether.CoopSession.IsHost && PartyRegistry.TryGetRecord(party, out var record)
                && !string.IsNullOrEmpty(record.HostProxy()))
            {
                return record.HostProxy();
            }

            // When the session is neither host nor client, or no client owner resolves, the
            // supplied owner id is returned.
            if (BannerlordTogether.CoopSession.IsClient && TryResolveClientOwner(party, instanceId, out var result))
            {
                return result;
            }

            return text;
        }

        private static bool TryResolveClientOwner(MobileParty localParty, ulong instanceId, out string ownerId)
        {
            ownerId = "";
            // The label is looked up by the instance id passed in, not by the party.
            if (WorldPartyRegistry.TryGetWarPartyLabel(instanceId, out var hostOwner, out var _) && !string.IsNullOrEmpty(hostOwner))
            {
                ownerId = hostOwner;
                return true;
            }

            // On failure TryGetClientLeader leaves ownerId empty, and the next step overwrites it
            // anyway.
            if (PartyRegistry.TryGetClientLeader(localParty, out ownerId) && !string.IsNullOrEmpty(ownerId))
            {
                return true;
            }

            ownerId = localParty?.LeaderHero?.StringId ?? "";
            if (!string.IsNullOrEmpty(ownerId))
            {
                return true;
            }

            // Last resort is the LordPartyComponent owner. Any other component type yields an
            // empty string and false.
            ownerId = (localParty?.PartyComponent as TaleWorlds.CampaignSystem.Party.PartyComponents.LordPartyComponent)?.Owner?.StringId ?? "";
            return !string.IsNullOrEmpty(ownerId);
        }
    }
}
