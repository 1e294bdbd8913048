/*
 * Treats a host hero id as changed when it is blank or differs ordinally from the local main hero
 * id.
 */
using System;

namespace BannerlordTogether.Marriage
{
    internal static class HeroIdChangeCheck
    {
        internal static bool IsIdChanged(string heroIdFromHost, string localMainHeroId)
        {
            return string.IsNullOrWhiteSpace(heroIdFromHost)
                   || !string.Equals(heroIdFromHost, localMainHeroId, StringComparison.Ordinal);
        }
    }
}
