/*
 * Tracks host-side ownership records for caravans created for remote clients, kept in two static
 * collections shared by every method. A caravan request is first queued in pendingMetadata with
 * its host owner and home settlement. The first lookup of a matching caravan party moves that
 * record into hostParties, keyed by the party's StringId. BuildClientCaravanMetadataSnapshot
 * writes the records as newline-separated lines and ApplyClientCaravanMetadataSnapshot reads them
 * back. AuditGeneratedCaravanOwnershipInvariant rebuilds records for caravans of claimed owners
 * that have none. ResetState clears both collections, and the alias methods all route to the same
 * lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BannerlordTogether.Marriage;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;

namespace Authority
{
    // Host-side ownership metadata for caravans run on behalf of remote clients.
    internal static class PartyLookup
    {
        // Queues host metadata for an AI caravan created while processing a client request.
        internal static void RecordClientCaravanOwnershipForNextCreate(Hero hostOwner, string home, string clientLeader, uint requestId, int goldCost)
        {
            // A null owner drops the request silently and queues nothing.
            if (hostOwner == null)
                return;

            // The queued entry has no party ID yet; TryGetClientCaravanMetadata later pairs it
            // with a caravan by owner and home. It stays queued until it is matched or ResetState
            // runs.
            pendingMetadata.Add(new CaravanAsset(LayerKind.Value2, clientLeader, hostOwner.StringId, home, requestId, goldCost));
        }

        // Keeps host-side ownership and client-leader identity current after AI refresh.
        internal static void RegisterHostParty(MobileParty party, CaravanAsset metadata)
        {
            if (party == null)
                return;

            // An existing record for the same party ID is replaced.
            hostParties[party.StringId] = metadata;
            DiagnosticLog2.WriteLine($"[CLIENT CARAVAN] RegisterHostParty party={party.StringId} ownerSlot={metadata.OwnerSlot()} " +
                       $"hostOwner={metadata.HostOwner} clientLeader={metadata.ClientLeader} " +
                       $"home={metadata.Home} request={metadata.RequestId}");
        }

        // Resolves metadata by party ID first, then by owner and home for fresh caravans.
        internal static bool TryGetClientCaravanMetadata(MobileParty party, out CaravanAsset metadata)
        {
            metadata = default(CaravanAsset);
            if (party == null)
                return false;

            // A miss here still leaves metadata at its default value, because TryGetValue resets
            // it.
            if (hostParties.TryGetValue(party.StringId, out metadata))
                return true;

            if (!(party.PartyComponent is CaravanPartyComponent component))
                return false;

            // Scans from newest to oldest, so when two queued requests share an owner and home,
            // the most recent one is claimed first. A matched entry is removed so no second
            // caravan can claim it.
            for (var index = pendingMetadata.Count - 1; index >= 0; index--)
            {
                var candidate = pendingMetadata[index];
                if (!string.Equals(component.Owner?.StringId, candidate.HostOwner, StringComparison.Ordinal))
                    continue;
                if (!string.Equals(component.HomeSettlement?.StringId, candidate.Home, StringComparison.Ordinal))
                    continue;

                pendingMetadata.RemoveAt(index);
                RegisterHostParty(party, candidate);
                metadata = candidate;
                return true;
            }

            return false;
        }

        internal static bool IsVerifiedCaravan(MobileParty party)
        {
            // The lookup can consume a queued entry and register the party as a side effect, so
            // even this check changes state.
            return TryGetClientCaravanMetadata(party, out _);
        }

        // Called before removing a claimed host party so metadata cannot outlive its caravan.
        internal static void ForgetParty(MobileParty party)
        {
            if (party == null)
                return;

            // Removes only the party-ID record; queued entries are not touched.
            hostParties.Remove(party.StringId);
        }

        internal static string BuildClientCaravanMetadataSnapshot()
        {
            if (Campaign.Current == null || hostParties.Count == 0)
                return "";

            var records = new List<string>();
            // Records are ordered by party ID with ordinal comparison, so the same state always
            // yields the same text.
            foreach (var pair in hostParties.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                var party = Campaign.Current.MobileParties.FirstOrDefault(candidate =>
                    candidate.StringId == pair.Key);
                // Records for parties that no longer exist, are inactive or are no longer caravans
                // are left out of the snapshot but stay in hostParties.
                if (party == null ||
                    !party.IsActive ||
                    !(party.PartyComponent is CaravanPartyComponent))
                    continue;

                var metadata = pair.Value;
                // Field order must match the indices read in TryParseRecord: 0 party ID, 1 role, 2
                // client leader, 3 host owner, 4 home, 5 request ID, 6 gold cost. The role is
                // written as a byte to match byte.TryParse on restore.
                records.Add(FieldCodec.JoinFields(new[]
                {
                    pair.Key,
                    ((byte)metadata.OwnerSlot()).ToString(),
                    metadata.ClientLeader,
                    metadata.HostOwner,
                    metadata.Home,
                    metadata.RequestId.ToString(),
                    metadata.GoldCost.ToString()
                }));
            }

            return string.Join("\n", records);
        }

        /// <summary>
        /// Returns the number of records restored. Each line is trimmed and parsed on its own, so
        /// one bad line counts as invalid and the rest still load. A record whose party is absent,
        /// inactive or not a caravan counts as missing and is not stored.
        /// </summary>
        internal static int ApplyClientCaravanMetadataSnapshot(string records, string source)
        {
            if (string.IsNullOrWhiteSpace(records) || Campaign.Current == null)
                return 0;

            var restored = 0;
            var missing = 0;
            var invalid = 0;
            foreach (var line in records.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!TryParseRecord(line.Trim(), out var metadata))
                {
                    invalid++;
                    continue;
                }

                var party = Campaign.Current.MobileParties.FirstOrDefault(candidate =>
                    candidate.StringId == metadata.Key);
                if (party == null ||
                    !party.IsActive ||
                    !(party.PartyComponent is CaravanPartyComponent))
                {
                    missing++;
                    continue;
                }

                // Overwrites any entry already present, including one added by
                // AuditGeneratedCaravanOwnershipInvariant.
                hostParties[party.StringId] = metadata.Metadata;
                restored++;
            }

            DiagnosticLog2.WriteLine($"[CLIENT CARAVAN] RestorePersistentMetadata source={source} restored={restored} " +
                       $"missing={missing} invalid={invalid}");
            return restored;
        }

        // Saved caravans can carry native caravan ownership without the client-leader ownership
        // sidecar. Reconstruct it only from the native caravan owner.
        internal static int AuditGeneratedCaravanOwnershipInvariant(string source)
        {
            // Runs only on the host with a live campaign; otherwise it recovers nothing and
            // returns 0.
            if (!BannerlordTogether.CoopSession.IsHost || Campaign.Current == null)
                return 0;

            var recovered = 0;
            // Iterates over a copied list, so registering parties during the loop cannot disturb
            // the campaign's collection.
            foreach (var party in Campaign.Current.MobileParties.ToList())
            {
                if (party == null || !party.IsActive)
                    continue;
                // Parties that already have a record are never overwritten by recovery.
                if (hostParties.ContainsKey(party.StringId))
                    continue;
                if (!(party.PartyComponent is CaravanPartyComponent component))
                    continue;
                if (!IsClaimedOwner(component.Owner))
                    continue;

                const byte recoveredRole = 2;
                // The client leader is taken from the party's leader hero, then the caravan owner,
                // and is "" when both are missing.
                var leader = party.LeaderHero?.StringId ??
                             component.Owner?.StringId ?? "";
                // Request ID and gold cost cannot be recovered from a saved caravan, so both are
                // stored as 0.
                var metadata = new CaravanAsset(
                    role: (LayerKind)recoveredRole,
                    clientLeader: leader,
                    hostOwner: component.Owner?.StringId ?? "",
                    home: component.HomeSettlement?.StringId ?? "",
                    requestId: 0,
                    goldCost: 0);
                RegisterHostParty(party, metadata);
                recovered++;
            }

            if (recovered > 0)
                DiagnosticLog2.WriteLine($"[CLIENT CARAVAN] RecoverOrphanMetadata source={source} recovered={recovered}");
            return recovered;
        }

        // Other names the callers use for the lookups above.
        internal static bool TryGetPlayerCaravan(MobileParty party, out CaravanAsset metadata) => TryGetClientCaravanMetadata(party, out metadata);
        internal static bool TryReadMetadata(MobileParty party, out CaravanAsset metadata) => TryGetClientCaravanMetadata(party, out metadata);
        internal static bool TryGetClaim(MobileParty party, out CaravanAsset metadata) => TryGetClientCaravanMetadata(party, out metadata);
        internal static bool TryGetClientSpawnedHostMetadata(MobileParty party, out CaravanAsset metadata) => TryGetClientCaravanMetadata(party, out metadata);
        internal static bool IsClientCaravan(MobileParty party) => IsVerifiedCaravan(party);
        internal static bool IsClientCaravanParty(MobileParty party) => IsVerifiedCaravan(party);

        /// <summary>
        /// Clears both the registered records and the queued requests, so no queued entry can match
        /// a caravan created later.
        /// </summary>
        internal static void ResetState()
        {
            hostParties.Clear();
            pendingMetadata.Clear();
        }

        // An owner counts as claimed when its clan is a remote client's clan, or when it is a dead
        // hero whose character has the matching occupation.
        private static bool IsClaimedOwner(Hero owner)
        {
            if (owner == null)
                return false;
            if (owner.Clan != null && RemoteClanSync.IsRemoteKey(owner.Clan.StringId))
                return true;
            if (!owner.IsDead)
                return false;
            var template = owner.CharacterObject;
            return template != null && template.Occupation == Occupation.Gangster;
        }

        private static bool TryParseRecord(string line, out CaravanRecord record)
        {
            record = default(CaravanRecord);
            // The line must split into seven fields in the order
            // BuildClientCaravanMetadataSnapshot writes them.
            if (!FieldCodec.TrySplitFields(line, 7, out var fields))
                return false;
            // A role that does not parse rejects the whole record, while a bad request ID or gold
            // cost only falls back to 0.
            if (!byte.TryParse(fields[1], out var role))
                return false;
            if (!uint.TryParse(fields[5], out var requestId))
                requestId = 0;
            if (!int.TryParse(fields[6], out var goldCost))
                goldCost = 0;

            var metadata = new CaravanAsset((LayerKind)role, fields[2], fields[3], fields[4], requestId, goldCost);
            record = new CaravanRecord(fields[0], metadata);
            // A record with an empty party ID counts as a failed parse, even though record has
            // already been filled in.
            return !string.IsNullOrEmpty(record.Key);
        }

        /// <summary>
        /// Ownership records for registered caravans, keyed by MobileParty.StringId.
        /// </summary>
        private static readonly Dictionary<string, CaravanAsset> hostParties = new Dictionary<string, CaravanAsset>();
        /// <summary>
        /// Queued records waiting for their caravan, in the order they were added.
        /// </summary>
        private static readonly List<CaravanAsset> pendingMetadata = new List<CaravanAsset>();

        /// <summary>
        /// Null strings are stored as "", so snapshot fields and ordinal comparisons never meet
        /// null.
        /// </summary>
        internal readonly struct CaravanAsset
        {
            private readonly LayerKind role;
            private readonly string clientLeader;
            private readonly string hostOwner;
            private readonly string home;
            private readonly uint requestId;
            private readonly int goldCost;
            public CaravanAsset(LayerKind role, string clientLeader, string hostOwner, string home, uint requestId, int goldCost)
            {
                this.role = role;
                this.clientLeader = clientLeader ?? "";
                this.hostOwner = hostOwner ?? "";
                this.home = home ?? "";
                this.requestId = requestId;
                this.goldCost = goldCost;
            }

            public LayerKind OwnerSlot() => role;

            public string ClientLeader => clientLeader;

            public string HostOwner => hostOwner;

            public string Home => home;

            public uint RequestId => requestId;

            public int GoldCost => goldCost;

            // Other names the callers use for the fields above.
            public LayerKind GetMode() => role;
            public string LeaderHeroId() => clientLeader;
            public string GetClientLeaderHeroId() => clientLeader;
            public string ClientLeaderHeroId => clientLeader;
            public string OwnerHeroId => hostOwner;
        }

        /// <summary>
        /// Pairs a parsed party ID with its metadata before ApplyClientCaravanMetadataSnapshot
        /// resolves the party.
        /// </summary>
        internal readonly struct CaravanRecord
        {
            private readonly string key;
            private readonly CaravanAsset metadata;
            public CaravanRecord(string id, CaravanAsset metadata)
            {
                key = id ?? "";
                this.metadata = metadata;
            }

            public string Key => key;

            public CaravanAsset Metadata => metadata;
        }
    }
}
