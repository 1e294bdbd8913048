/*
 * Finds the MobileParty that matches a set of sync keys, trying one key after another and stopping
 * at the first hit. ResolveDetailed first consults WorldPartyRegistry when a non-zero sync id
 * comes with a tracked kind. Otherwise it scans Campaign.Current.MobileParties by string id, then
 * tries the lord registry, leader hero, village, caravan owner, caravan home and militia
 * settlement. Each outcome becomes a ResolutionResult holding the party or null, a path label, a
 * block reason, a detail string from DescribeMatches and the PartyKindLabel summary. ResolveParty,
 * PartyKindLabel and JoinSyncKey take the same eight keys in the same order.
 */
using System;
using System.Linq;
using BannerlordTogether;
using BannerlordTogether.Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TestCommands;

namespace Authority
{
    /// <summary>
    /// Holds no fields, so every call reads the live campaign and both registries again, and the
    /// result reflects the world at the moment of the call.
    /// </summary>
    internal static class PartyResolver
    {
        /// <summary>
        /// Keeps only the matched party and drops the diagnostics. It returns null when the
        /// campaign is not loaded, when a sync-id lookup ends the search, or when every lookup
        /// misses.
        /// </summary>
        internal static MobileParty ResolveParty(ulong syncId, byte worldPartyKind, string stringId, string leaderHeroId, string caravanOwnerId, string caravanHomeSettlementId, string villageSettlementId, string militiaSettlementId)
        {
            return ResolveDetailed(syncId, worldPartyKind, stringId, leaderHeroId, caravanOwnerId, caravanHomeSettlementId, villageSettlementId, militiaSettlementId).ResolvedParty;
        }

        /// <summary>
        /// Returns at the first match, so a party found by an earlier key wins even if a later key
        /// would point elsewhere. A non-zero sync id with a tracked kind never falls through to the
        /// name-based scans: it ends with either the registered party or a specific miss reason.
        /// String ids are compared with ==, so matching is ordinal and case-sensitive.
        /// </summary>
        internal static ResolutionResult ResolveDetailed(ulong syncId, byte worldPartyKind, string stringId, string leaderHeroId, string caravanOwnerId, string caravanHomeSettlementId, string villageSettlementId, string militiaSettlementId)
        {
            // The kind label is computed up front so that even the campaign-null result carries
            // it.
            string syncKeysSummary = PartyKindLabel(syncId, worldPartyKind, stringId, leaderHeroId, caravanOwnerId, caravanHomeSettlementId, villageSettlementId, militiaSettlementId);
            if (Campaign.Current == null)
                return new ResolutionResult(null, "none", "campaign-null", "campaignReady=false", syncKeysSummary, null, null);

            // Any byte value casts to the enum. Values that IsTrackedKind rejects go on to the
            // key-based scans below.
            WorldPartyKind kind = (WorldPartyKind)worldPartyKind;
            if (syncId != 0UL && WorldPartyRegistry.IsTrackedKind(kind))
            {
                // On a registry hit the detail marks syncResolved=true, and LeaderHeroCandidate
                // and MilitiaCandidate stay null.
                MobileParty syncResolved = WorldPartyRegistry.FindRegisteredParty(syncId, kind);
                if (syncResolved != null)
                    return new ResolutionResult(syncResolved, "resolved-by-sync-id", "none", DescribeMatches(syncId, kind, stringId, leaderHeroId, caravanOwnerId, caravanHomeSettlementId, villageSettlementId, militiaSettlementId, true, false, false, false, false, false), syncKeysSummary, null, null);

                WorldPartyRegistry.RegistryEntry syncEntry;
                WorldPartyRegistry.PendingEntry removedEntry;
                // The id is bound, but FindRegisteredParty returned null. Either the entry was
                // registered under another kind or its bound party no longer resolves, and the
                // entry's kind and party id are appended to the detail to tell which.
                if (WorldPartyRegistry.TryGetEntry(syncId, out syncEntry))
                {
                    string syncKmsg = syncEntry.Kind != kind ? "worldparty-kind-mismatch" : "sync-id-bound-party-missing";
                    return new ResolutionResult(null, "none", syncKmsg, DescribeMatches(syncId, kind, stringId, leaderHeroId, caravanOwnerId, caravanHomeSettlementId, villageSettlementId, militiaSettlementId, false, false, false, false, false, false) + $";syncEntryKind={syncEntry.Kind};boundPartyId={syncEntry.PartyId}", syncKeysSummary, null, null);
                }

                // A pending entry for this id and kind is reported as already removed, together
                // with the label, kind and reason stored for it.
                if (WorldPartyRegistry.TryGetPendingEntry(syncId, kind, out removedEntry))
                {
                    return new ResolutionResult(
                        null,
                        "none",
                        "worldparty-already-removed",
                        DescribeMatches(syncId, kind, stringId, leaderHeroId, caravanOwnerId, caravanHomeSettlementId, villageSettlementId, militiaSettlementId, false, false, false, false, false, false) +
                        $";removedPartyId={removedEntry.PartyLabel};removedKind={removedEntry.Kind};removedReason={removedEntry.Reason}",
                        syncKeysSummary,
                        null,
                        null);
                }

                // With neither a bound nor a pending entry, the result is a miss rather than a
                // guess from the other keys.
                return new ResolutionResult(null, "none", "client-worldparty-not-created-yet", DescribeMatches(syncId, kind, stringId, leaderHeroId, caravanOwnerId, caravanHomeSettlementId, villageSettlementId, militiaSettlementId, false, false, false, false, false, false) + ";syncEntry=missing", syncKeysSummary, null, null);
            }

            // Reached only when kind 0 is not a tracked kind. A sync id without a kind is rejected
            // here instead of being matched by name, and DescribeMiss gives the same reason for
            // this case.
            if (syncId != 0UL && worldPartyKind == 0)
                return new ResolutionResult(null, "none", "worldparty-kind-none", DescribeMatches(syncId, kind, stringId, leaderHeroId, caravanOwnerId, caravanHomeSettlementId, villageSettlementId, militiaSettlementId, false, false, false, false, false, false), syncKeysSummary, null, null);

            // This is the first fallback: an exact StringId match over all mobile parties, where
            // the first match in list order wins.
            MobileParty byStringId = TaleWorlds.CampaignSystem.Campaign.Current.MobileParties.FirstOrDefault(
                delegate(MobileParty p) { return p.StringId == stringId; });
            if (byStringId != null)
                return new ResolutionResult(byStringId, "resolved-by-stringid", "none", DescribeMatches(syncId, kind, stringId, leaderHeroId, caravanOwnerId, caravanHomeSettlementId, villageSettlementId, militiaSettlementId, false, true, false, false, false, false), syncKeysSummary, null, null);

            // The suffix outlives this block so the final miss result can still report which party
            // the lord registry had on file.
            MobileParty lordRegistryFallback = null;
            string lordRegistrySuffix = "";
            if (!string.IsNullOrEmpty(leaderHeroId))
            {
                // A live party found through the hero's registry entry wins over the leader scan,
                // and it is also returned as LeaderHeroCandidate.
                lordRegistryFallback = BannerlordTogether.Diagnostics.PartyRegistry.FindMobileParty(leaderHeroId);
                if (lordRegistryFallback != null)
                    return new ResolutionResult(lordRegistryFallback, "resolved-by-lord-registry", "none", DescribeMatches(syncId, kind, stringId, leaderHeroId, caravanOwnerId, caravanHomeSettlementId, villageSettlementId, militiaSettlementId, false, false, true, false, false, false) + ";lordRegistryParty=" + lordRegistryFallback.StringId, syncKeysSummary, lordRegistryFallback, null);

                BannerlordTogether.Diagnostics.PartyRegistry.RegistryEntry lordRegistry;
                // An entry exists but its party no longer resolves. On a client with a non-empty
                // Alias, the entry is removed so later lookups stop hitting it. The suffix still
                // uses the entry as read before the removal.
                if (BannerlordTogether.Diagnostics.PartyRegistry.TryGetEntry(leaderHeroId, out lordRegistry))
                {
                    if (CoopSession.IsClient && !string.IsNullOrEmpty(lordRegistry.Alias()))
                    {
                        BannerlordTogether.Diagnostics.PartyRegistry.RegistryEntry cleared;
                        BannerlordTogether.Diagnostics.PartyRegistry.TryRemoveEntry(leaderHeroId, out cleared);
                        global::Diagnostics.DiagnosticLog2.WriteLine("[LORDSYNC] healed stale registry hero=" + leaderHeroId + " staleParty=" + cleared.Alias());
                    }

                    lordRegistrySuffix = ";lordRegistryParty=" + lordRegistry.Alias();
                }
            }

            // Scans for a party whose current leader hero has this id. The null-conditional skips
            // parties without a leader.
            MobileParty byLeaderHero = null;
            if (!string.IsNullOrEmpty(leaderHeroId))
            {
                byLeaderHero = TaleWorlds.CampaignSystem.Campaign.Current.MobileParties.FirstOrDefault(
                    delegate(MobileParty p) { return p.LeaderHero?.StringId == leaderHeroId; });
            }
            if (byLeaderHero != null)
                return new ResolutionResult(byLeaderHero, "resolved-by-leaderhero", "none", DescribeMatches(syncId, kind, stringId, leaderHeroId, caravanOwnerId, caravanHomeSettlementId, villageSettlementId, militiaSettlementId, false, false, true, false, false, false), syncKeysSummary, byLeaderHero, null);

            // Villager parties are matched by their village's settlement. From here on,
            // byLeaderHero is always null when it is passed as a candidate, because any non-null
            // value has already returned above.
            MobileParty byVillage = null;
            if (!string.IsNullOrEmpty(villageSettlementId))
            {
                byVillage = TaleWorlds.CampaignSystem.Campaign.Current.MobileParties.FirstOrDefault(
                    delegate(MobileParty p)
                    {
                        // A failed cast yields null, which never equals the non-empty id that the
                        // guard requires.
                        VillagerPartyComponent vpc = p.PartyComponent as VillagerPartyComponent;
                        return vpc?.Village.Settlement.StringId == villageSettlementId;
                    });
            }
            if (byVillage != null)
                return new ResolutionResult(byVillage, "resolved-by-village", "none", DescribeMatches(syncId, kind, stringId, leaderHeroId, caravanOwnerId, caravanHomeSettlementId, villageSettlementId, militiaSettlementId, false, false, false, true, false, false), syncKeysSummary, byLeaderHero, null);

            // Caravans are matched first by owner hero, then by home settlement. Both kinds of hit
            // set the same caravanResolved flag in the detail.
            MobileParty byCaravanOwner = null;
            if (!string.IsNullOrEmpty(caravanOwnerId))
            {
                byCaravanOwner = TaleWorlds.CampaignSystem.Campaign.Current.MobileParties.FirstOrDefault(
                    delegate(MobileParty p)
                    {
                        CaravanPartyComponent cpc = p.PartyComponent as CaravanPartyComponent;
                        return cpc?.Owner?.StringId == caravanOwnerId;
                    });
            }
            if (byCaravanOwner != null)
                return new ResolutionResult(byCaravanOwner, "resolved-by-caravan-owner", "none", DescribeMatches(syncId, kind, stringId, leaderHeroId, caravanOwnerId, caravanHomeSettlementId, villageSettlementId, militiaSettlementId, false, false, false, false, true, false), syncKeysSummary, byLeaderHero, null);

            // This scan only runs when the owner key was empty or matched nothing.
            MobileParty byCaravanHome = null;
            if (!string.IsNullOrEmpty(caravanHomeSettlementId))
            {
                byCaravanHome = TaleWorlds.CampaignSystem.Campaign.Current.MobileParties.FirstOrDefault(
                    delegate(MobileParty p)
                    {
                        CaravanPartyComponent cpc = p.PartyComponent as CaravanPartyComponent;
                        return cpc?.Settlement?.StringId == caravanHomeSettlementId;
                    });
            }
            if (byCaravanHome != null)
                return new ResolutionResult(byCaravanHome, "resolved-by-caravan-home", "none", DescribeMatches(syncId, kind, stringId, leaderHeroId, caravanOwnerId, caravanHomeSettlementId, villageSettlementId, militiaSettlementId, false, false, false, false, true, false), syncKeysSummary, byLeaderHero, null);

            // Militia parties are matched by their settlement. This is the only path that fills
            // MilitiaCandidate.
            MobileParty byMilitia = null;
            if (!string.IsNullOrEmpty(militiaSettlementId))
            {
                byMilitia = TaleWorlds.CampaignSystem.Campaign.Current.MobileParties.FirstOrDefault(
                    delegate(MobileParty p)
                    {
                        MilitiaPartyComponent mpc = p.PartyComponent as MilitiaPartyComponent;
                        return mpc?.Settlement.StringId == militiaSettlementId;
                    });
            }
            if (byMilitia != null)
                return new ResolutionResult(byMilitia, "resolved-by-militia-home", "none", DescribeMatches(syncId, kind, stringId, leaderHeroId, caravanOwnerId, caravanHomeSettlementId, villageSettlementId, militiaSettlementId, false, false, false, false, false, true), syncKeysSummary, byLeaderHero, byMilitia);

            // When everything has missed, DescribeMiss picks the block reason from the keys that
            // were supplied. The lord-registry suffix is appended when an entry was found above.
            return new ResolutionResult(null, "none", DescribeMiss(syncId, kind, stringId, leaderHeroId, caravanOwnerId, caravanHomeSettlementId, villageSettlementId, militiaSettlementId), DescribeMatches(syncId, kind, stringId, leaderHeroId, caravanOwnerId, caravanHomeSettlementId, villageSettlementId, militiaSettlementId, false, false, byLeaderHero != null, byVillage != null, byCaravanOwner != null || byCaravanHome != null, byMilitia != null) + lordRegistrySuffix, syncKeysSummary, byLeaderHero, byMilitia);
        }

        /// <summary>
        /// Classifies a key set for logs without reading the campaign. A tracked kind with a
        /// non-zero sync id maps straight to its label, while a tracked kind outside the four cases
        /// falls through to the key checks. Example: syncId 0 with both leaderHeroId and
        /// militiaSettlementId set gives lord, because the leader is tested first.
        /// </summary>
        internal static string PartyKindLabel(ulong syncId, byte worldPartyKind, string stringId, string leaderHeroId, string caravanOwnerId, string caravanHomeSettlementId, string villageSettlementId, string militiaSettlementId)
        {
            WorldPartyKind kind = (WorldPartyKind)worldPartyKind;
            if (syncId != 0UL && WorldPartyRegistry.IsTrackedKind(kind))
            {
                switch (kind)
                {
                    case WorldPartyKind.Patrol:
                        return "patrol";
                    case WorldPartyKind.Villager:
                        return "villager";
                    case WorldPartyKind.Caravan:
                        return "caravan";
                    case WorldPartyKind.WarParty:
                        return "warparty";
                }
            }

            // The first non-empty key decides, in the order leader, militia, village, then the
            // caravan keys.
            if (!string.IsNullOrEmpty(leaderHeroId)) return "lord";
            if (!string.IsNullOrEmpty(militiaSettlementId)) return "militia";
            if (!string.IsNullOrEmpty(villageSettlementId)) return "villager";
            if (!string.IsNullOrEmpty(caravanOwnerId) || !string.IsNullOrEmpty(caravanHomeSettlementId)) return "caravan";

            // These are case-sensitive substring tests on the id as given, and deserter is tested
            // before the bandit names.
            string idLower = stringId ?? string.Empty;
            if (idLower.Contains("deserter")) return "deserter";
            if (idLower.Contains("looters") ||
                idLower.Contains("bandit") ||
                idLower.Contains("sea_raider") ||
                idLower.Contains("mountain_bandit") ||
                idLower.Contains("forest_bandit") ||
                idLower.Contains("steppe_bandit")) return "bandit";

            return "other";
        }

        /// <summary>
        /// Joins all eight keys with | in parameter order, writing nulls as empty strings. Example:
        /// syncId 42, kind 2, stringId p1 and the rest null give 42|2|p1|||||.
        /// </summary>
        internal static string JoinSyncKey(ulong syncId, byte worldPartyKind, string stringId, string leaderHeroId, string caravanOwnerId, string caravanHomeSettlementId, string villageSettlementId, string militiaSettlementId)
        {
            return string.Join("|", new[]
            {
                syncId.ToString(),
                worldPartyKind.ToString(),
                stringId ?? "",
                leaderHeroId ?? "",
                caravanOwnerId ?? "",
                caravanHomeSettlementId ?? "",
                villageSettlementId ?? "",
                militiaSettlementId ?? ""
            });
        }

        /// <summary>
        /// Picks one block reason by key priority: leader hero, militia, village, caravan owner,
        /// caravan home, then string id. This order differs from ResolveDetailed's search order.
        /// </summary>
        private static string DescribeMiss(ulong syncId, WorldPartyKind worldPartyKind, string stringId, string leaderHeroId, string caravanOwnerId, string caravanHomeSettlementId, string villageSettlementId, string militiaSettlementId)
        {
            // This repeats the early kind-none rule of ResolveDetailed, so this method gives the
            // matching reason on its own.
            if (syncId != 0UL && worldPartyKind == 0)
                return "worldparty-kind-none";
            // With a leader id, the reason separates a registry entry whose party is gone from a
            // hero that no registry entry knows.
            if (!string.IsNullOrEmpty(leaderHeroId))
            {
                BannerlordTogether.Diagnostics.PartyRegistry.RegistryEntry lordEntry;
                if (BannerlordTogether.Diagnostics.PartyRegistry.TryGetEntry(leaderHeroId, out lordEntry))
                    return "lord-registry-party-missing";
                return "leaderhero-miss";
            }
            if (!string.IsNullOrEmpty(militiaSettlementId))
                return "militia-settlement-miss";
            if (!string.IsNullOrEmpty(villageSettlementId))
                return "village-settlement-miss";
            if (!string.IsNullOrEmpty(caravanOwnerId))
                return "caravan-owner-miss";
            if (!string.IsNullOrEmpty(caravanHomeSettlementId))
                return "caravan-home-miss";
            if (!string.IsNullOrEmpty(stringId))
                return "stringid-miss";
            return "no-match-keys";
        }

        /// <summary>
        /// Each optional key reports none when empty, otherwise resolved or miss from its flag,
        /// while the string id only reports set or none. Both caravan keys read the single
        /// caravanResolved flag. Example: with only leaderHeroId given and matched, the detail has
        /// leaderHero=resolved and none for village, caravan and militia.
        /// </summary>
        private static string DescribeMatches(ulong syncId, WorldPartyKind worldPartyKind, string stringId, string leaderHeroId, string caravanOwnerId, string caravanHomeSettlementId, string villageSettlementId, string militiaSettlementId, bool syncResolved, bool stringResolved, bool leaderHeroResolved, bool villageResolved, bool caravanResolved, bool militiaResolved)
        {
            return $"syncId={syncId};kind={worldPartyKind};partyId={(string.IsNullOrEmpty(stringId) ? "none" : "set")};"
                + $"leaderHero={(string.IsNullOrEmpty(leaderHeroId) ? "none" : leaderHeroResolved ? "resolved" : "miss")};"
                + $"village={(string.IsNullOrEmpty(villageSettlementId) ? "none" : villageResolved ? "resolved" : "miss")};"
                + $"caravanOwner={(string.IsNullOrEmpty(caravanOwnerId) ? "none" : caravanResolved ? "resolved" : "miss")};"
                + $"caravanHome={(string.IsNullOrEmpty(caravanHomeSettlementId) ? "none" : caravanResolved ? "resolved" : "miss")};"
                + $"militia={(string.IsNullOrEmpty(militiaSettlementId) ? "none" : militiaResolved ? "resolved" : "miss")};"
                + $"syncResolved={syncResolved};stringResolved={stringResolved}";
        }

        /// <summary>
        /// On success ResolvedParty is set and the block reason is none. On failure ResolvedParty
        /// is null, the kind is none and the block reason names the cause. LeaderHeroCandidate is
        /// non-null only on the lord-registry and leader-hero paths, and MilitiaCandidate only on
        /// the militia path.
        /// </summary>
        internal readonly struct ResolutionResult
        {
            private readonly MobileParty resolvedParty;
            private readonly string resolutionKind;
            private readonly string blockReason;
            private readonly string detail;
            private readonly string syncKey;
            private readonly MobileParty leaderHeroCandidate;
            private readonly MobileParty militiaCandidate;

            /// <summary>
            /// The parameter names differ from the accessors: resolutionPath feeds
            /// GetResolutionKind, candidateMiss feeds GetBlockReason and debugCounterSnapshot feeds
            /// GetDetail.
            /// </summary>
            public ResolutionResult(MobileParty resolvedParty, string resolutionPath, string candidateMiss, string debugCounterSnapshot, string syncKeysSummary, MobileParty leaderHeroCandidate, MobileParty militiaCandidate)
            {
                this.resolvedParty = resolvedParty;
                resolutionKind = resolutionPath;
                blockReason = candidateMiss;
                detail = debugCounterSnapshot;
                syncKey = syncKeysSummary;
                this.leaderHeroCandidate = leaderHeroCandidate;
                this.militiaCandidate = militiaCandidate;
            }

            public MobileParty ResolvedParty => resolvedParty;
            /// <summary>
            /// Returns the same party as ResolvedParty.
            /// </summary>
            public MobileParty Witness => resolvedParty;
            public string GetResolutionKind() => resolutionKind;
            public string GetBlockReason() => blockReason;
            public string GetDetail() => detail;
            public string GetSyncKey() => syncKey;
            public MobileParty LeaderHeroCandidate => leaderHeroCandidate;
            public MobileParty MilitiaCandidate => militiaCandidate;
        }
    }
}
