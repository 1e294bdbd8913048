using System;
using Authority;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;

namespace TestCommands
{
    internal static partial class BattleJoinStateFixture
    {
        /// <summary>
        /// What the client knows about a party it may have spawned for the host: the caravan
        /// metadata recorded by PartyLookup (empty when none is recorded) and whether the party is
        /// bound to a host sync id in the world-party registry, which makes it the authoritative
        /// mirror of a host party rather than a local duplicate.
        /// </summary>
        private readonly struct ClientSpawnedHostMetadata
        {
            private readonly bool _hasMetadata;
            private readonly PartyLookup.CaravanAsset _metadata;
            private readonly string _componentOwnerId;

            public ClientSpawnedHostMetadata(bool hasMetadata, PartyLookup.CaravanAsset metadata, bool isAuthoritativeMirror, string componentOwnerId)
            {
                _hasMetadata = hasMetadata;
                _metadata = metadata;
                IsAuthoritativeMirror = isAuthoritativeMirror;
                _componentOwnerId = componentOwnerId ?? "";
            }

            public bool IsAuthoritativeMirror { get; }

            /// <summary>
            /// True when the recorded client leader or host owner, or the caravan component's
            /// owner, is the given hero. A null hero never matches.
            /// </summary>
            public bool ContainsRemoteHeroIdentity(Hero hero)
            {
                var heroId = hero?.StringId;
                if (string.IsNullOrEmpty(heroId))
                    return false;
                if (_hasMetadata &&
                    (string.Equals(_metadata.ClientLeader, heroId, StringComparison.Ordinal) ||
                     string.Equals(_metadata.HostOwner, heroId, StringComparison.Ordinal)))
                    return true;
                return string.Equals(_componentOwnerId, heroId, StringComparison.Ordinal);
            }
        }

        private static ClientSpawnedHostMetadata GetClientSpawnedHostMetadataOrDefault(MobileParty party)
        {
            if (party == null)
                return default;
            bool hasMetadata = PartyLookup.TryGetClientSpawnedHostMetadata(party, out var metadata);
            bool registered = WorldPartyRegistry.TryGetRegisteredParty(party, out _, out _);
            var ownerId = (party.PartyComponent as CaravanPartyComponent)?.Owner?.StringId ?? "";
            return new ClientSpawnedHostMetadata(hasMetadata, metadata, registered, ownerId);
        }
    }
}
