/*
 * Maps campaign MobileParty string IDs to numeric sync IDs for patrols, villagers, caravans and
 * war parties, and stores each entry's kind, authority and a colon-separated label describing the
 * party. GetPartyKind classifies a party. On the host, TryRegisterParty hands out the next sync
 * ID. UpdateRegistration upserts an entry under a sync ID and owner supplied by the caller. Two
 * dictionaries map in both directions and are updated together. Removed entries move into a
 * pending table whose records expire after ten minutes. When a stored party ID no longer resolves,
 * FindRegisteredParty parses the label and rebinds the entry to an unclaimed party with matching
 * attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;

namespace TestCommands
{
    internal static class WorldPartyRegistry
    {
        /// <summary>
        /// None doubles as "no filter" for the optional kind parameters below. With the default
        /// None, for example, FindRegisteredParty skips its kind check.
        /// </summary>
        internal static bool IsTrackedKind(
            BannerlordTogether.WorldPartyKind particularKind)
        {
            if (particularKind != BannerlordTogether.WorldPartyKind.None)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The zero-valued LayerKind is never active. A host accepts only Value1 and a client only
        /// Value2. When the session is neither, the method returns false.
        /// </summary>
        internal static bool IsActiveAuthority(LayerKind cwWarOwnerKind)
        {
            if (cwWarOwnerKind == default(LayerKind))
            {
                return false;
            }
            if (BannerlordTogether.CoopSession.IsHost)
            {
                return cwWarOwnerKind == LayerKind.Value1;
            }
            if (BannerlordTogether.CoopSession.IsClient && cwWarOwnerKind == LayerKind.Value2)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A party passes only if it is registered, matches expectedKind (None skips this test) and
        /// has an authority that is active on this side of the session.
        /// </summary>
        internal static bool IsTrackedParty(MobileParty party, BannerlordTogether.WorldPartyKind expectedKind = BannerlordTogether.WorldPartyKind.None)
        {
            if (party == null)
            {
                return false;
            }
            ulong syncId;
            BannerlordTogether.WorldPartyKind partyKind;
            if (!TryGetRegisteredParty(party, out syncId, out partyKind))
            {
                return false;
            }
            if (IsTrackedKind(expectedKind) && partyKind != expectedKind)
            {
                return false;
            }
            RegistryEntry registeredParty;
            // A second lookup is needed because TryGetRegisteredParty does not return the entry's
            // Authority.
            if (!EntriesBySyncId.TryGetValue(syncId, out registeredParty))
            {
                return false;
            }
            return IsActiveAuthority(registeredParty.Authority);
        }

        /// <summary>
        /// Checks run in a fixed order. Ghosts are excluded first, then the component type decides
        /// the kind, and war parties are tested last. A caravan needs a non-null owner that is not
        /// the main hero, unless it is the host's own caravan in clan mode. A caravan that fails
        /// this falls through to the war-party checks.
        /// </summary>
        internal static BannerlordTogether.WorldPartyKind GetPartyKind(MobileParty party)
        {
            if (party == null)
            {
                return BannerlordTogether.WorldPartyKind.None;
            }
            if (IsGhostParty(party))
            {
                return BannerlordTogether.WorldPartyKind.None;
            }
            if (party.PartyComponent is PatrolPartyComponent)
            {
                return BannerlordTogether.WorldPartyKind.Patrol;
            }
            if (party.PartyComponent is VillagerPartyComponent)
            {
                return BannerlordTogether.WorldPartyKind.Villager;
            }
            if (party.PartyComponent is CaravanPartyComponent caravanPartyComponent)
            {
                if (caravanPartyComponent.Owner != null
                    && (caravanPartyComponent.Owner != Hero.MainHero
                        || IsHostOwnedClanCaravan(caravanPartyComponent)))
                {
                    return BannerlordTogether.WorldPartyKind.Caravan;
                }
            }
            if (PartyRegistry.IsTracked(party)
                || IsClanModeWarParty(party))
            {
                return BannerlordTogether.WorldPartyKind.WarParty;
            }
            return BannerlordTogether.WorldPartyKind.None;
        }

        private static bool IsHostOwnedClanCaravan(CaravanPartyComponent component)
        {
            // A missing behavior instance counts as Value0. Only Value1 and Value2 are accepted as
            // clan modes.
            ScopeKind mode = BannerlordTogether.ClanModeSyncBehavior.Instance?.CurrentMode ?? ScopeKind.Value0;
            if (BannerlordTogether.CoopSession.IsHost
                && (mode == ScopeKind.Value1 || mode == ScopeKind.Value2))
            {
                return component.Owner == Hero.MainHero;
            }
            return false;
        }

        /// <summary>
        /// A party is a ghost if the session's ghost ID set lists it or if its ID starts with
        /// "bt_ghost_". A null StringId fails the prefix test.
        /// </summary>
        internal static bool IsGhostParty(MobileParty party)
        {
            if (party == null)
            {
                return false;
            }
            if (!BannerlordTogether.CoopSession.GhostPartyIds.Contains(party.StringId))
            {
                return party.StringId?.StartsWith("bt_ghost_", StringComparison.Ordinal) == true;
            }
            return true;
        }

        /// <summary>
        /// Host-only. The main party, ghosts and any mode other than Value1/Value2 are rejected
        /// before the companion test.
        /// </summary>
        internal static bool IsClanModeWarParty(MobileParty party)
        {
            if (party == null || party == MobileParty.MainParty || !BannerlordTogether.CoopSession.IsHost)
            {
                return false;
            }
            if (IsGhostParty(party))
            {
                return false;
            }
            ScopeKind mode = BannerlordTogether.ClanModeSyncBehavior.Instance?.CurrentMode ?? ScopeKind.Value0;
            if (mode != ScopeKind.Value1 && mode != ScopeKind.Value2)
            {
                return false;
            }
            return IsLordCompanionParty(party);
        }

        /// <summary>
        /// Requires a lord component and a party not already in PartyRegistry. The owner falls back
        /// to the leader hero and must not be the main hero. It must belong to the player clan as
        /// companion, as player companion or as clan member.
        /// </summary>
        internal static bool IsLordCompanionParty(MobileParty party)
        {
            if (party == null || party == MobileParty.MainParty)
            {
                return false;
            }
            if (IsGhostParty(party))
            {
                return false;
            }
            LordPartyComponent component = party.PartyComponent as LordPartyComponent;
            if (component == null)
            {
                return false;
            }
            if (PartyRegistry.IsTracked(party))
            {
                return false;
            }
            Hero owner = component.Owner ?? party.LeaderHero;
            if (owner == null || owner == Hero.MainHero)
            {
                return false;
            }
            return owner.CompanionOf == Clan.PlayerClan
                || owner.IsPlayerCompanion
                || owner.Clan == Clan.PlayerClan;
        }

        /// <summary>
        /// The formats produced here are the ones the TryParse*Label methods read back during
        /// repair. For example, a land patrol homed at town_A yields "patrol:town_A:False", and
        /// bool.TryParse accepts "False".
        /// </summary>
        internal static string BuildPartyDebugLabel(MobileParty party)
        {
            if (party == null)
            {
                return "null";
            }
            switch (GetPartyKind(party))
            {
                case BannerlordTogether.WorldPartyKind.Patrol:
                    return string.Format("patrol:{0}:{1}", party.PatrolPartyComponent?.HomeSettlement?.StringId ?? "unknown", party.PatrolPartyComponent?.IsNaval ?? false);
                case BannerlordTogether.WorldPartyKind.Villager:
                    return "villager:" + (party.VillagerPartyComponent?.Village?.Settlement?.StringId ?? "unknown");
                case BannerlordTogether.WorldPartyKind.Caravan:
                    CaravanPartyComponent component = party.PartyComponent as CaravanPartyComponent;
                    return "caravan:" + (component?.Owner?.StringId ?? "unknown") + ":" + (component?.HomeSettlement?.StringId ?? "unknown");
                case BannerlordTogether.WorldPartyKind.WarParty:
                    // With a PartyRegistry record, the label holds the client leader and the host
                    // proxy. Otherwise it holds the leader or lord owner and then the main hero
                    // ID. In both cases the leader sits in the second field, which
                    // TryParseWarPartyLabel reads as the leader.
                    if (PartyRegistry.TryGetRecord(party, out PartyRegistry.PartyRecord activeEntry))
                    {
                        return "warparty:" + (activeEntry.ClientLeader() ?? "unknown") + ":" + (activeEntry.HostProxy() ?? "unknown");
                    }
                    LordPartyComponent warComponent = party.PartyComponent as LordPartyComponent;
                    string warKey = (party.LeaderHero?.StringId ?? warComponent?.Owner?.StringId ?? "unknown");
                    return "warparty:" + warKey + ":" + (Hero.MainHero?.StringId ?? "main_hero");
                default:
                    return "untracked:" + party.StringId;
            }
        }

        /// <summary>
        /// Builds the same formats from an upsert packet's fields, so a label from either source
        /// parses the same way. Untracked kinds fall back to the sync ID.
        /// </summary>
        internal static string BuildPacketLabel(BannerlordTogether.WorldPartyUpsertPacket packet)
        {
            switch ((BannerlordTogether.WorldPartyKind)packet.Kind)
            {
                case BannerlordTogether.WorldPartyKind.Patrol:
                    return string.Format("patrol:{0}:{1}", packet.HomeSettlementId ?? "unknown", packet.IsNaval);
                case BannerlordTogether.WorldPartyKind.Villager:
                    return "villager:" + (packet.VillageSettlementId ?? "unknown");
                case BannerlordTogether.WorldPartyKind.Caravan:
                    return "caravan:" + (packet.OwnerHeroId ?? "unknown") + ":" + (packet.HomeSettlementId ?? "unknown");
                case BannerlordTogether.WorldPartyKind.WarParty:
                    return "warparty:" + (packet.LeaderHeroId ?? "unknown") + ":" + (packet.OwnerHeroId ?? "unknown");
                default:
                    return string.Format("untracked:{0}", packet.WorldPartySyncId);
            }
        }

        /// <summary>
        /// Both maps must agree. The party ID has to lead to a sync ID, and that sync ID must have
        /// an entry. The kind comes from the stored entry, not from GetPartyKind.
        /// </summary>
        internal static bool TryGetRegisteredParty(MobileParty party, out ulong syncId, out BannerlordTogether.WorldPartyKind partyKind)
        {
            syncId = 0UL;
            partyKind = BannerlordTogether.WorldPartyKind.None;
            if (party == null)
            {
                return false;
            }
            RegistryEntry registeredParty;
            if (SyncIdsByPartyId.TryGetValue(party.StringId, out syncId) && EntriesBySyncId.TryGetValue(syncId, out registeredParty))
            {
                partyKind = registeredParty.Kind;
                if (registeredParty.PartyId != party.StringId)
                {
                    registeredParty.PartyId = party.StringId;
                    // RegistryEntry is a struct, so the corrected PartyId reaches the dictionary
                    // only through this write-back.
                    EntriesBySyncId[syncId] = registeredParty;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// The kind is resolved first, so partyKind is filled in even when the call returns false.
        /// Only the host registers, and only tracked kinds. An existing registration returns its
        /// stored sync ID and kind unchanged.
        /// </summary>
        internal static bool TryRegisterParty(MobileParty party, out ulong syncId, out BannerlordTogether.WorldPartyKind partyKind)
        {
            syncId = 0UL;
            BannerlordTogether.WorldPartyKind resolvedKind = GetPartyKind(party);
            partyKind = resolvedKind;
            if (party == null || !BannerlordTogether.CoopSession.IsHost || !IsTrackedKind(resolvedKind))
            {
                return false;
            }
            if (TryGetRegisteredParty(party, out syncId, out partyKind))
            {
                return true;
            }
            partyKind = resolvedKind;
            // Post-increment starting from 1 keeps 0 free as the "no ID" value that other methods
            // reject. After ClearAll, the first party gets 1 and the next gets 2.
            syncId = nextSyncId++;
            var state = new RegistryEntry
            {
                SyncId = syncId,
                Kind = partyKind,
                PartyId = party.StringId,
                DebugLabel = BuildPartyDebugLabel(party),
                Authority = LayerKind.Value0
            };
            EntriesBySyncId[syncId] = state;
            SyncIdsByPartyId[party.StringId] = syncId;
            // Gaining a live entry cancels any pending record for the same sync ID.
            _ = PendingEntries.Remove(syncId);
            Diagnostics.DiagnosticLog2.WriteLine($"[WORLDPARTY] register syncId={syncId} kind={partyKind} debug={state.DebugLabel} party={party.StringId}");
            return true;
        }

        /// <summary>
        /// Has no host check and replaces the whole entry, label and authority included. If this
        /// sync ID pointed at a different party ID, that reverse mapping is dropped so the old ID
        /// no longer resolves to it.
        /// </summary>
        internal static void UpdateRegistration(ulong syncId, BannerlordTogether.WorldPartyKind partyKind, MobileParty party, string debugLabel, LayerKind ownerKind = LayerKind.Value0)
        {
            if (syncId == 0UL || party == null || !IsTrackedKind(partyKind))
            {
                return;
            }
            if (EntriesBySyncId.TryGetValue(syncId, out RegistryEntry existing)
                && !string.IsNullOrEmpty(existing.PartyId)
                && existing.PartyId != party.StringId)
            {
                _ = SyncIdsByPartyId.Remove(existing.PartyId);
            }
            RegistryEntry upsert = new RegistryEntry{SyncId = syncId, Kind = partyKind, PartyId = party.StringId, DebugLabel = debugLabel, Authority = ownerKind};
            EntriesBySyncId[syncId] = upsert;
            SyncIdsByPartyId[party.StringId] = syncId;
            _ = PendingEntries.Remove(syncId);
        }

        /// <summary>
        /// Zero, unknown IDs, a kind mismatch (when filtered) and empty party IDs return null.
        /// Otherwise the method scans the campaign's parties by StringId and falls back to
        /// label-based repair.
        /// </summary>
        internal static MobileParty FindRegisteredParty(
            ulong syncId,
            BannerlordTogether.WorldPartyKind particularKind = BannerlordTogether.WorldPartyKind.None)
        {
            if (syncId == 0UL)
            {
                return null;
            }
            if (!EntriesBySyncId.TryGetValue(syncId, out var registeredParty))
            {
                return null;
            }
            if (IsTrackedKind(particularKind))
            {
                if (registeredParty.Kind != particularKind)
                {
                    return null;
                }
            }
            if (string.IsNullOrEmpty(registeredParty.PartyId))
            {
                return null;
            }
            var directPartyOrNull = Campaign.Current?.MobileParties.FirstOrDefault(p => p.StringId == registeredParty.PartyId);
            if (directPartyOrNull != null)
            {
                return directPartyOrNull;
            }
            // Passing by ref lets TryRepairEntry update this copy as well as the dictionary.
            var repairedPartyOrNull = TryRepairEntry(syncId, ref registeredParty);
            if (repairedPartyOrNull != null)
            {
                return repairedPartyOrNull;
            }
            return null;
        }

        internal static bool TryGetEntry(ulong syncId, out RegistryEntry registeredParty)
        {
            return EntriesBySyncId.TryGetValue(syncId, out registeredParty);
        }

        /// <summary>
        /// Expired records are pruned first, so they are never returned. On a kind mismatch, ghost
        /// is still filled in but the result is false.
        /// </summary>
        internal static bool TryGetPendingEntry(ulong syncId, BannerlordTogether.WorldPartyKind particularKind, out PendingEntry ghost)
        {
            ghost = default;
            PruneExpiredPending(DateTime.UtcNow);
            if (syncId == 0UL || !PendingEntries.TryGetValue(syncId, out ghost))
            {
                return false;
            }
            if (IsTrackedKind(particularKind) && ghost.Kind != particularKind)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Yields the two label fields only for war-party entries; otherwise both outputs stay
        /// empty. The second field holds the host proxy or the main hero ID, depending on how the
        /// label was built.
        /// </summary>
        internal static bool TryGetWarPartyLabel(ulong syncId, out string componentThirdPartyId, out string componentThirdPartyArchetypeId)
        {
            componentThirdPartyId = string.Empty;
            componentThirdPartyArchetypeId = string.Empty;
            if (syncId == 0UL)
            {
                return false;
            }
            RegistryEntry parkedWarParty;
            if (!EntriesBySyncId.TryGetValue(syncId, out parkedWarParty))
            {
                return false;
            }
            if (parkedWarParty.Kind != BannerlordTogether.WorldPartyKind.WarParty)
            {
                return false;
            }
            return TryParseWarPartyLabel(
                parkedWarParty.DebugLabel,
                out componentThirdPartyId,
                out componentThirdPartyArchetypeId);
        }

        /// <summary>
        /// Looks up the sync ID through the reverse map. An unregistered party is ignored.
        /// </summary>
        internal static void UnregisterParty(MobileParty party)
        {
            if (party == null)
            {
                return;
            }
            if (SyncIdsByPartyId.TryGetValue(party.StringId, out ulong syncId))
            {
                RemoveEntry(syncId);
            }
        }

        /// <summary>
        /// The entry is always deleted. Only when it has a party ID is it also unmapped and parked
        /// as pending, with PartyId passed as partyLabel and DebugLabel as ownerLabel.
        /// </summary>
        internal static void RemoveEntry(ulong syncId)
        {
            if (syncId == 0UL)
            {
                return;
            }
            if (EntriesBySyncId.TryGetValue(syncId, out RegistryEntry registeredParty)
                && !string.IsNullOrEmpty(registeredParty.PartyId))
            {
                _ = SyncIdsByPartyId.Remove(registeredParty.PartyId);
                PutPendingEntry(
                    syncId,
                    registeredParty.Kind,
                    registeredParty.PartyId,
                    registeredParty.DebugLabel,
                    "registry-remove");
            }
            _ = EntriesBySyncId.Remove(syncId);
        }

        /// <summary>
        /// Returns the live dictionary view. Registering or removing entries while enumerating it
        /// makes the enumerator throw.
        /// </summary>
        internal static IEnumerable<RegistryEntry> Entries()
        {
            return EntriesBySyncId.Values;
        }

        /// <summary>
        /// Empties all three tables and restarts sync IDs at 1, so IDs handed out earlier can be
        /// issued again.
        /// </summary>
        internal static void ClearAll()
        {
            EntriesBySyncId.Clear();
            SyncIdsByPartyId.Clear();
            PendingEntries.Clear();
            nextSyncId = 1UL;
        }

        /// <summary>
        /// Overwrites any earlier pending record for the same sync ID and restamps it with the
        /// current UTC time. Null strings are stored as empty, and untracked kinds are ignored.
        /// </summary>
        internal static void PutPendingEntry(ulong syncId, BannerlordTogether.WorldPartyKind partyKind, string partyLabel, string ownerLabel, string reason)
        {
            if (syncId == 0UL || !IsTrackedKind(partyKind))
            {
                return;
            }
            PruneExpiredPending(DateTime.UtcNow);
            PendingEntries[syncId] = new PendingEntry
            {
                SyncId = syncId,
                Kind = partyKind,
                PartyLabel = partyLabel ?? string.Empty,
                OwnerLabel = ownerLabel ?? string.Empty,
                Reason = reason ?? string.Empty,
                RecordedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Expired keys are copied with ToList before removal, because removing from a Dictionary
        /// while enumerating it throws. The comparison is strict: an entry 10 minutes 1 second old
        /// is removed, while one exactly 10 minutes old survives.
        /// </summary>
        private static void PruneExpiredPending(DateTime now)
        {
            if (PendingEntries.Count == 0)
            {
                return;
            }
            foreach (ulong expiredSyncId in PendingEntries.Where(pair => now - pair.Value.RecordedAt > PendingEntryLifetime).Select(pair => pair.Key).ToList())
            {
                _ = PendingEntries.Remove(expiredSyncId);
            }
        }

        /// <summary>
        /// When a replacement is found, the stale reverse mapping is removed. The entry then takes
        /// the new party ID and a label rebuilt from that party, and both maps are rewritten.
        /// </summary>
        private static MobileParty TryRepairEntry(ulong syncId, ref RegistryEntry registeredParty)
        {
            MobileParty party = FindReplacementParty(syncId, registeredParty);
            if (party == null)
            {
                return null;
            }
            if (!string.IsNullOrEmpty(registeredParty.PartyId))
            {
                _ = SyncIdsByPartyId.Remove(registeredParty.PartyId);
            }
            registeredParty.PartyId = party.StringId;
            registeredParty.DebugLabel = BuildPartyDebugLabel(party);
            EntriesBySyncId[syncId] = registeredParty;
            SyncIdsByPartyId[party.StringId] = syncId;
            Diagnostics.DiagnosticLog2.WriteLine($"[WORLDPARTY] repair syncId={syncId} kind={registeredParty.Kind} party={party.StringId} debug={registeredParty.DebugLabel}");
            return party;
        }

        /// <summary>
        /// Each kind parses its own label and only considers parties not claimed by another sync
        /// ID. Patrols and villagers take the first match. Caravans try owner plus home, then a
        /// unique owner match, then a unique home match; two candidates at a step mean no result
        /// from it. War parties take the first lord party matching the leader.
        /// </summary>
        private static MobileParty FindReplacementParty(ulong syncId, RegistryEntry registeredParty)
        {
            MBReadOnlyList<MobileParty> parties = Campaign.Current?.MobileParties;
            if (parties == null)
            {
                return null;
            }
            switch (registeredParty.Kind)
            {
                case BannerlordTogether.WorldPartyKind.Patrol:
                    if (TryParsePatrolLabel(registeredParty.DebugLabel, out string patrolHomeSettlementId, out bool isNaval))
                    {
                        return parties.FirstOrDefault(p => p.PartyComponent is PatrolPartyComponent patrol
                            && IsUnclaimedOrSameSync(syncId, p)
                            && patrol.HomeSettlement?.StringId == patrolHomeSettlementId
                            && patrol.IsNaval == isNaval);
                    }
                    break;
                case BannerlordTogether.WorldPartyKind.Villager:
                    if (TryParseVillagerLabel(registeredParty.DebugLabel, out string villageSettlementId))
                    {
                        return parties.FirstOrDefault(p => p.PartyComponent is VillagerPartyComponent villager
                            && IsUnclaimedOrSameSync(syncId, p)
                            && villager.Village?.Settlement?.StringId == villageSettlementId);
                    }
                    break;
                case BannerlordTogether.WorldPartyKind.Caravan:
                    if (TryParseCaravanLabel(registeredParty.DebugLabel, out string ownerHeroId, out string caravanHomeSettlementId))
                    {
                        MobileParty exactMatch = parties.FirstOrDefault(p => p.PartyComponent is CaravanPartyComponent caravan
                            && IsUnclaimedOrSameSync(syncId, p)
                            && caravan.Owner?.StringId == ownerHeroId
                            && caravan.HomeSettlement?.StringId == caravanHomeSettlementId
                            && IsCaravanAuthorityMatch(registeredParty, caravan));
                        if (exactMatch != null)
                        {
                            return exactMatch;
                        }
                        List<MobileParty> ownerMatches = parties.Where(p => p.PartyComponent is CaravanPartyComponent caravan
                            && IsUnclaimedOrSameSync(syncId, p)
                            && caravan.Owner?.StringId == ownerHeroId
                            && IsCaravanAuthorityMatch(registeredParty, caravan)).ToList();
                        if (ownerMatches.Count == 1)
                        {
                            return ownerMatches[0];
                        }
                        List<MobileParty> homeMatches = parties.Where(p => p.PartyComponent is CaravanPartyComponent caravan
                            && IsUnclaimedOrSameSync(syncId, p)
                            && caravan.HomeSettlement?.StringId == caravanHomeSettlementId
                            && IsCaravanAuthorityMatch(registeredParty, caravan)).ToList();
                        if (homeMatches.Count == 1)
                        {
                            return homeMatches[0];
                        }
                    }
                    break;
                case BannerlordTogether.WorldPartyKind.WarParty:
                    if (TryParseWarPartyLabel(registeredParty.DebugLabel, out string warPartyLeaderId, out string _))
                    {
                        return parties.FirstOrDefault(p => MatchesWarPartyLeader(syncId, p, warPartyLeaderId));
                    }
                    break;
            }
            return null;
        }

        /// <summary>
        /// Caravans not owned by the main hero always pass. The main hero's caravan passes only for
        /// a Value1 entry while the host is in clan mode.
        /// </summary>
        private static bool IsCaravanAuthorityMatch(RegistryEntry registeredParty, CaravanPartyComponent component)
        {
            if (component.Owner != Hero.MainHero)
            {
                return true;
            }
            return registeredParty.Authority == LayerKind.Value1 && IsHostOwnedClanCaravan(component);
        }

        /// <summary>
        /// Uses TryGetRegisteredParty, which may rewrite a stale PartyId in the entry as a side
        /// effect of this check.
        /// </summary>
        private static bool IsUnclaimedOrSameSync(ulong syncId, MobileParty party)
        {
            ulong existingSyncId;
            BannerlordTogether.WorldPartyKind existingKind;
            if (!TryGetRegisteredParty(party, out existingSyncId, out existingKind))
            {
                return true;
            }
            return existingSyncId == syncId;
        }

        /// <summary>
        /// The leader ID may match the party's leader hero, the lord owner or the client leader in
        /// a PartyRegistry record.
        /// </summary>
        private static bool MatchesWarPartyLeader(ulong syncId, MobileParty party, string leaderHeroStringId)
        {
            if (!IsUnclaimedOrSameSync(syncId, party))
            {
                return false;
            }
            LordPartyComponent component = party.PartyComponent as LordPartyComponent;
            if (component == null)
            {
                return false;
            }
            if (party.LeaderHero?.StringId == leaderHeroStringId || component.Owner?.StringId == leaderHeroStringId)
            {
                return true;
            }
            return PartyRegistry.TryGetRecord(party, out PartyRegistry.PartyRecord record) && record.ClientLeader() == leaderHeroStringId;
        }

        /// <summary>
        /// Needs exactly three colon-separated fields, with "patrol" first. The home ID may be
        /// empty, and the third field must parse as a bool.
        /// </summary>
        private static bool TryParsePatrolLabel(string debugLabel, out string homeStringId, out bool isDebugPatrol)
        {
            homeStringId = string.Empty;
            isDebugPatrol = false;
            if (string.IsNullOrEmpty(debugLabel))
            {
                return false;
            }
            string[] bannerlordTogether = debugLabel.Split(new char[]
            {
                ':'
            });
            if (bannerlordTogether.Length != 3)
            {
                return false;
            }
            if (!string.Equals(bannerlordTogether[0], "patrol", StringComparison.Ordinal))
            {
                return false;
            }
            homeStringId = bannerlordTogether[1];
            return bool.TryParse(bannerlordTogether[2], out isDebugPatrol);
        }

        /// <summary>
        /// Needs exactly two fields, "villager" first, and a non-empty village ID.
        /// </summary>
        private static bool TryParseVillagerLabel(string debugLabel, out string villageStringId)
        {
            villageStringId = string.Empty;
            if (string.IsNullOrEmpty(debugLabel))
            {
                return false;
            }
            string[] bannerlordTogether = debugLabel.Split(new char[]
            {
                ':'
            });
            if (bannerlordTogether.Length != 2)
            {
                return false;
            }
            if (!string.Equals(bannerlordTogether[0], "villager", StringComparison.Ordinal))
            {
                return false;
            }
            villageStringId = bannerlordTogether[1];
            return !string.IsNullOrEmpty(villageStringId);
        }

        /// <summary>
        /// Needs exactly three fields, "caravan" first, and non-empty owner and home IDs.
        /// </summary>
        private static bool TryParseCaravanLabel(string debugLabel, out string ownerHeroStringId, out string homeSettlementStringId)
        {
            ownerHeroStringId = string.Empty;
            homeSettlementStringId = string.Empty;
            if (string.IsNullOrEmpty(debugLabel))
            {
                return false;
            }
            string[] bannerlordTogether = debugLabel.Split(new char[]
            {
                ':'
            });
            if (bannerlordTogether.Length != 3)
            {
                return false;
            }
            if (!string.Equals(bannerlordTogether[0], "caravan", StringComparison.Ordinal))
            {
                return false;
            }
            ownerHeroStringId = bannerlordTogether[1];
            homeSettlementStringId = bannerlordTogether[2];
            return !string.IsNullOrEmpty(ownerHeroStringId) && !string.IsNullOrEmpty(homeSettlementStringId);
        }

        /// <summary>
        /// Needs exactly three fields, "warparty" first, and a non-empty leader. The owner field
        /// may be empty.
        /// </summary>
        private static bool TryParseWarPartyLabel(string debugLabel, out string leaderHeroStringId, out string ownerHeroStringId)
        {
            leaderHeroStringId = string.Empty;
            ownerHeroStringId = string.Empty;
            if (string.IsNullOrEmpty(debugLabel))
            {
                return false;
            }
            string[] bannerlordTogether = debugLabel.Split(new char[]
            {
                ':'
            });
            if (bannerlordTogether.Length != 3)
            {
                return false;
            }
            if (!string.Equals(bannerlordTogether[0], "warparty", StringComparison.Ordinal))
            {
                return false;
            }
            leaderHeroStringId = bannerlordTogether[1];
            ownerHeroStringId = bannerlordTogether[2];
            return !string.IsNullOrEmpty(leaderHeroStringId);
        }

        /// <summary>
        /// Primary store keyed by sync ID.
        /// </summary>
        private static readonly Dictionary<ulong, RegistryEntry> EntriesBySyncId = new Dictionary<ulong, RegistryEntry>();
        /// <summary>
        /// Reverse map from party StringId to sync ID. It must stay consistent with
        /// EntriesBySyncId; every mutation above updates both.
        /// </summary>
        private static readonly Dictionary<string, ulong> SyncIdsByPartyId = new Dictionary<string, ulong>();
        /// <summary>
        /// Records of removed entries, kept until PendingEntryLifetime passes.
        /// </summary>
        private static readonly Dictionary<ulong, PendingEntry> PendingEntries = new Dictionary<ulong, PendingEntry>();
        /// <summary>
        /// Next ID handed out by TryRegisterParty. It is reset by ClearAll.
        /// </summary>
        private static ulong nextSyncId = 1UL;
        private static readonly TimeSpan PendingEntryLifetime = TimeSpan.FromMinutes(10.0);

        /// <summary>
        /// A mutable struct. Changes to a copy are lost unless it is stored back into
        /// EntriesBySyncId.
        /// </summary>
        internal struct RegistryEntry
        {
            public ulong SyncId;
            public BannerlordTogether.WorldPartyKind Kind;
            public string PartyId;
            public string DebugLabel;
            public LayerKind Authority;
        }

        internal struct PendingEntry
        {
            public ulong SyncId;
            public BannerlordTogether.WorldPartyKind Kind;
            public string PartyLabel;
            public string OwnerLabel;
            public string Reason;
            public DateTime RecordedAt;
        }
    }
}
