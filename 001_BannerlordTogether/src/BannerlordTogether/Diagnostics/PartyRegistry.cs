/*
 * Keeps a two-way map between hero ids and party ids in static dictionaries, so either id can look
 * up the other. A hero's party id can also be turned into a live campaign party. Register, the
 * removal methods and Clear update both dictionaries together. The lookups normalise null ids to
 * empty strings.
 */
using System.Collections.Generic;

namespace BannerlordTogether.Diagnostics
{
    internal static class PartyRegistry
    {
        /// <summary>
        /// Keyed by hero id; each entry holds that hero's party id as its alias.
        /// </summary>
        private static readonly Dictionary<string, RegistryEntry> HeroToParty = new Dictionary<string, RegistryEntry>();
        /// <summary>
        /// Reverse index from party id back to hero id.
        /// </summary>
        private static readonly Dictionary<string, string> PartyToHero = new Dictionary<string, string>();

        /// <summary>
        /// This returns the dictionary's live value collection, not a copy, so registering or
        /// removing while enumerating it throws InvalidOperationException.
        /// </summary>
        internal static IEnumerable<RegistryEntry> GetAllEntries
        {
            get { return HeroToParty.Values; }
        }

        internal static void Register(string heroId, string partyId)
        {
            // Null ids become empty, and an empty id on either side makes the call do nothing.
            heroId = heroId ?? string.Empty;
            partyId = partyId ?? string.Empty;
            if (string.IsNullOrEmpty(heroId) || string.IsNullOrEmpty(partyId))
                return;

            // A re-registered hero loses its old reverse link: Register(h1, p1) followed by
            // Register(h1, p2) leaves only p2 pointing to h1.
            if (HeroToParty.TryGetValue(heroId, out RegistryEntry previous)
                && !string.IsNullOrEmpty(previous.Alias()))
            {
                PartyToHero.Remove(previous.Alias());
            }

            var schedule = new RegistryEntry(heroId, partyId);
            HeroToParty[heroId] = schedule;
            // An existing mapping of this party id is overwritten to point at the new hero.
            PartyToHero[partyId] = heroId;
        }

        internal static bool TryGetEntry(string heroId, out RegistryEntry schedule)
        {
            return HeroToParty.TryGetValue(heroId ?? string.Empty, out schedule);
        }

        internal static bool TryGetKeyForAlias(string partyId, out string heroId)
        {
            return PartyToHero.TryGetValue(partyId ?? string.Empty, out heroId);
        }

        internal static TaleWorlds.CampaignSystem.Party.MobileParty FindMobileParty(string heroId)
        {
            if (!HeroToParty.TryGetValue(heroId ?? string.Empty, out RegistryEntry schedule))
                return null;

            // Returns null when the hero has no entry.
            return FindMobilePartyById(schedule.Alias());
        }

        internal static TaleWorlds.CampaignSystem.Party.MobileParty FindMobilePartyById(string partyStringId)
        {
            if (TaleWorlds.CampaignSystem.Campaign.Current == null || string.IsNullOrEmpty(partyStringId))
                return null;

            // A linear scan by StringId, so its cost grows with the number of parties; with no
            // campaign or an empty id it returns null.
            foreach (TaleWorlds.CampaignSystem.Party.MobileParty mobileParty in TaleWorlds.CampaignSystem.Campaign.Current.MobileParties)
            {
                if (mobileParty.StringId == partyStringId)
                    return mobileParty;
            }

            return null;
        }

        internal static bool IsRegistered(TaleWorlds.CampaignSystem.Party.MobileParty party)
        {
            if (party == null)
                return false;

            // Membership is decided by the reverse map alone.
            return PartyToHero.ContainsKey(party.StringId ?? string.Empty);
        }

        internal static bool TryRemoveEntry(string heroId, out RegistryEntry schedule)
        {
            heroId = heroId ?? string.Empty;
            if (!HeroToParty.TryGetValue(heroId, out schedule))
                return false;

            // Both maps are updated, and the out value keeps the entry that was removed.
            RemoveByKey(heroId);
            return true;
        }

        internal static void RemoveByKey(string heroId)
        {
            heroId = heroId ?? string.Empty;
            if (string.IsNullOrEmpty(heroId))
                return;

            if (HeroToParty.TryGetValue(heroId, out RegistryEntry schedule)
                && !string.IsNullOrEmpty(schedule.Alias()))
            {
                PartyToHero.Remove(schedule.Alias());
            }

            HeroToParty.Remove(heroId);
        }

        internal static void RemoveByAlias(string partyId)
        {
            partyId = partyId ?? string.Empty;
            if (string.IsNullOrEmpty(partyId))
                return;

            // The reverse entry decides which hero's forward entry is dropped.
            if (PartyToHero.TryGetValue(partyId, out string heroId))
                HeroToParty.Remove(heroId);

            PartyToHero.Remove(partyId);
        }

        internal static void Clear()
        {
            HeroToParty.Clear();
            PartyToHero.Clear();
        }

        /// <summary>
        /// Key is the hero id and Alias the party id; the constructor turns nulls into empty
        /// strings.
        /// </summary>
        internal readonly struct RegistryEntry
        {
            private readonly string alias;

            public RegistryEntry(string key, string alias)
            {
                Key = key ?? string.Empty;
                this.alias = alias ?? string.Empty;
            }

            public string Key { get; }
            public string Alias() => alias;
        }
    }
}
