/*
 * Holds the ghost hero id, ghost party ids and owner clan id for a sync snapshot, plus a signature
 * string for comparing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Authority;

internal readonly struct GhostPartyList
{
    private readonly string heroId;
    private readonly string[] partyIds;
    private readonly string clanId;

    public GhostPartyList(string governorHeroId, IEnumerable<string> ghostPartyIds, string ownerClanId)
    {
        heroId = governorHeroId ?? "";
        // Blank ids are dropped and the rest are deduplicated and sorted ordinally, so input order
        // does not change Signature. For example, b, a, a and a blank id become a, b.
        partyIds = (ghostPartyIds ?? Array.Empty<string>())
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToArray();
        clanId = ownerClanId ?? "";
    }

    public string HeroId()
    {
        return heroId;
    }

    public string[] PartyIds()
    {
        return partyIds;
    }

    public string ClanId()
    {
        return clanId;
    }

    public bool HasGhosts()
    {
        return !string.IsNullOrWhiteSpace(HeroId()) || PartyIds().Length > 0 || !string.IsNullOrWhiteSpace(ClanId());
    }

    public string Signature()
    {
        // For example, hero h, parties a and b, and clan c give "h|a,b|c".
        return string.Join("|", HeroId(), string.Join(",", PartyIds()), ClanId());
    }
}
