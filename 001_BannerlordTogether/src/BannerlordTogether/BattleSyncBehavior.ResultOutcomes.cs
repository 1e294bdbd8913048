/*
 * Applies a battle result packet to the local campaign on either host or client. Each party
 * outcome is first resolved to a local MobileParty; unresolved outcomes are counted by family, and
 * on the host unsafe outcomes are dropped. The surviving outcomes then drive, in order: a possible
 * release of the local main hero, dead-hero kills, release of hero prisoners the packet no longer
 * assigns, hero prisoner transfers, and finally renown, influence, destruction or roster restore
 * for each party. The `_clientBtCapturedMainHero*` fields form a client-side guard.
 * `RecordClientBtCapturedMainHero` sets it, `ClearClientBtCapturedMainHeroState` resets it, and
 * the two skip checks read it to keep the main hero captive when a result should not free them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using Diagnostics;
using Authority;

namespace BannerlordTogether
{
    // Campaign behavior that syncs battles from host to clients.
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Runs in three phases over `result.Parties`. The phases share two collections built in
        /// phase 1: `resolvedPartyByOutcome` and `outcomeParty`. On the host, a non-null
        /// `takeoverContext` switches the per-outcome safety check to the takeover variant and
        /// feeds its counters; clients ignore the checks entirely.
        /// </summary>
        private void ApplyBattleResultOutcomes(BattleResultPacket result, HostTakeoverCleanupContext takeoverContext = null)
        {
            // A null outcome list applies nothing and writes no summary log either.
            if (result.Parties == null) return;

            string tag = CoopSession.IsHost ? "HOST" : "CLIENT";
            // Holds only resolved parties that are neither the local main party nor a ghost party.
            // Only these receive dead-hero kills, renown, destruction or roster restore in the
            // later phases.
            var resolvedPartyByOutcome = new List<PendingPartyOutcome>();
            // Maps each accepted outcome to the party that should own its hero prisoners.
            // Player-party refs map to their ghost party and other refs to the resolved party. The
            // main party and ghosts resolved from non-player refs never get an entry, and outcomes
            // dropped as unsafe never appear here.
            var outcomeParty = new Dictionary<BattlePartyOutcome, MobileParty>();

            // Per-family counters keyed by `diagnosis.GetSyncKey()` with ordinal comparison. The
            // summaries below read the keys "lord", "militia" and "deserter" by name and fold the
            // remaining known keys into "other".
            var unresolvedByFamily = new Dictionary<string, int>(StringComparer.Ordinal);
            var idempotentByFamily = new Dictionary<string, int>(StringComparer.Ordinal);
            var missingDestroyedNoCreateByFamily = new Dictionary<string, int>(StringComparer.Ordinal);
            var missingSurvivedFutureUpsertByFamily = new Dictionary<string, int>(StringComparer.Ordinal);
            int resolvedCount = 0;
            int unresolvedCount = 0;
            int idempotentRemovedCount = 0;
            int missingDestroyedNoCreateCount = 0;
            int missingSurvivedFutureUpsertCount = 0;

            // Phase 1: Resolve all outcomes to local parties
            foreach (var outcome in result.Parties)
            {
                var partyRef = outcome.Party;
                // The diagnosis is taken before resolution so it is still available for
                // classification and logging when resolution fails.
                var diagnosis = DiagnoseBattleRef(partyRef);
                // `viaPath` records which lookup matched and only appears in log lines and in the
                // pending entry's reason.
                var resolved = ResolveBattleOutcomeParty(partyRef, result.BattleId, out string viaPath);
                if (resolved == null)
                {
                    // A destroyed outcome whose party is already gone counts as idempotent, so a
                    // repeated or late result for a removed party is not reported as missing.
                    if (TryClassifyAlreadyRemovedDestroyedOutcome(outcome, diagnosis, out string alreadyRemovedDetail))
                    {
                        idempotentRemovedCount++;
                        IncrementBattleFamilyCount(idempotentByFamily, diagnosis.GetSyncKey());
                        DiagnosticLog2.WriteLine(
                            $"[{tag}] BattleResult: RESOLVED-ALREADY-REMOVED battleId={result.BattleId} " +
                            $"family={diagnosis.GetSyncKey()} partyId={partyRef.PartyId} worldPartySyncId={partyRef.WorldPartySyncId} " +
                            $"worldPartyKind={(WorldPartyKind)partyRef.WorldPartyKind} via=already-removed-destroyed " +
                            "detail=" + alreadyRemovedDetail
                        );
                        continue;
                    }

                    // Missing mirrors are only counted and logged here; nothing is created. A
                    // destroyed one needs no local party, and a surviving one is tallied for a
                    // later upsert.
                    string missingClass = outcome.IsDestroyed ? "destroyed-no-create" : "survived-needs-upsert";
                    // Null troop counts give 0; counts of {5, 3} give 8.
                    int survivorTroops = outcome.TroopCounts?.Sum() ?? 0;
                    if (outcome.IsDestroyed)
                    {
                        missingDestroyedNoCreateCount++;
                        IncrementBattleFamilyCount(missingDestroyedNoCreateByFamily, diagnosis.GetSyncKey());
                    }
                    else
                    {
                        missingSurvivedFutureUpsertCount++;
                        IncrementBattleFamilyCount(missingSurvivedFutureUpsertByFamily, diagnosis.GetSyncKey());
                    }

                    // Only the detailed MISSING-MIRROR log is gated by this check; the outcome is
                    // skipped by the continue below either way.
                    if (ShouldLogUnresolvedRef(result.BattleId, $"result:{partyRef.PartyId}", 10000))
                    {
                        DiagnosticLog2.WriteLine(
                            $"[{tag}] BattleResult: MISSING-MIRROR battleId={result.BattleId} family={diagnosis.GetSyncKey()} missingClass={missingClass} destroyed={outcome.IsDestroyed} survivorTroops={survivorTroops} " +
                            $"partyId={partyRef.PartyId} worldPartySyncId={partyRef.WorldPartySyncId} worldPartyKind={(WorldPartyKind)partyRef.WorldPartyKind} leaderHeroId={ValueOrNone(partyRef.LeaderHeroId)} " +
                            $"militiaHomeSettlementId={ValueOrNone(partyRef.MilitiaHomeSettlementId)} villageStringId={ValueOrNone(partyRef.VillageStringId)} caravanOwnerHeroId={ValueOrNone(partyRef.CaravanOwnerHeroId)} pos=({partyRef.X:F2},{partyRef.Y:F2}) " +
                            $"reason={diagnosis.GetBlockReason()} candidates={diagnosis.GetDetail()}"
                        );
                        LogBattleRefCandidateDetail("BattleResult", result.BattleId, partyRef, diagnosis);
                    }
                    continue;
                }
                // Main-party and ghost resolutions still count as resolved. They are kept out of
                // `resolvedPartyByOutcome` and, for non-player refs, out of `outcomeParty` too.
                bool isMain = resolved == MobileParty.MainParty;
                bool isGhost = CoopSession.GhostPartyIds.Contains(resolved.StringId);
                bool safeToApply = true;
                string skipReason = "";
                string activeTrackedBattles = "none";
                string activeMapEventBattleId = "none";
                // Only the host vets outcomes; on a client `safeToApply` stays true. With no
                // takeover context, a destroyed outcome goes through the destroyed-specific check
                // and a surviving one through the general resolved check.
                if (CoopSession.IsHost)
                {
                    safeToApply = takeoverContext != null
                        ? ShouldApplyHostTakeoverOutcome(result.BattleId, outcome, resolved, takeoverContext, out skipReason, out activeTrackedBattles, out activeMapEventBattleId)
                        : outcome.IsDestroyed
                            ? ShouldApplyHostDestroyedOutcome(result.BattleId, resolved, out skipReason, out activeTrackedBattles, out activeMapEventBattleId)
                            : ShouldApplyResolvedBattleOutcome(result.BattleId, resolved, out skipReason, out activeTrackedBattles, out activeMapEventBattleId);
                }

                // A dropped outcome lands in neither collection. No later phase touches its party,
                // and it cannot trigger the main-hero release.
                if (!safeToApply)
                {
                    if (takeoverContext != null)
                    {
                        takeoverContext.roundCount++;
                        LogDroppedUnsafeTakeoverOutcome(result.BattleId, outcome, resolved, skipReason, activeTrackedBattles, activeMapEventBattleId, takeoverContext);
                    }
                    else
                    {
                        LogDroppedStaleBattleOutcome(result.BattleId, outcome, resolved, skipReason, activeTrackedBattles, activeMapEventBattleId);
                    }
                    DiagnosticLog2.WriteLine($"[{tag}] BattleResult: STALE-SKIP partyId={partyRef.PartyId} -> {resolved.StringId} via={viaPath} reason={skipReason} activeTrackedBattles={activeTrackedBattles} activeMapEventBattleId={activeMapEventBattleId}");
                    continue;
                }

                resolvedCount++;
                
                // For a player party the ghost found by PartyId becomes the prisoner owner instead
                // of the resolved party. If no ghost is found, the outcome gets no captor entry at
                // all.
                if (partyRef.IsPlayerParty)
                {
                    var ghost = FindGhostParty(partyRef.PartyId);
                    if (ghost != null)
                    {
                        outcomeParty[outcome] = ghost;
                    }
                }
                else if (!isMain && !isGhost)
                {
                    outcomeParty[outcome] = resolved;
                }

                    // Excluding the main party and ghosts here keeps the local player's own party
                    // out of the kill, destroy and roster-overwrite steps.
                    if (!(isMain || isGhost))
                {
                    DiagnosticLog2.WriteLine($"[{tag}] BattleResult: RESOLVED partyId={partyRef.PartyId} → {resolved.StringId} via={viaPath}");
                    resolvedPartyByOutcome.Add(new PendingPartyOutcome { outcome = outcome, party = resolved, reason = viaPath });
                }
            }

            // Each summary folds "other", "bandit", "patrol", "villager" and "caravan" into one
            // value. For example, bandit=2 and caravan=1 with no other keys logs other=3.
            if (unresolvedByFamily.Count > 0)
            {
                DiagnosticLog2.WriteLine(
                    $"[{tag}] BATTLE_UNRESOLVED_SUMMARY battleId={result.BattleId} " +
                    $"lords={GetBattleFamilyCount(unresolvedByFamily, "lord")} militia={GetBattleFamilyCount(unresolvedByFamily, "militia")} " +
                    $"deserter={GetBattleFamilyCount(unresolvedByFamily, "deserter")} other={GetBattleFamilyCount(unresolvedByFamily, "other") + GetBattleFamilyCount(unresolvedByFamily, "bandit") + GetBattleFamilyCount(unresolvedByFamily, "patrol") + GetBattleFamilyCount(unresolvedByFamily, "villager") + GetBattleFamilyCount(unresolvedByFamily, "caravan")}"
                );
            }

            if (idempotentByFamily.Count > 0)
            {
                DiagnosticLog2.WriteLine(
                    $"[{tag}] BATTLE_IDEMPOTENT_REMOVED_SUMMARY battleId={result.BattleId} " +
                    $"lords={GetBattleFamilyCount(idempotentByFamily, "lord")} militia={GetBattleFamilyCount(idempotentByFamily, "militia")} " +
                    $"deserter={GetBattleFamilyCount(idempotentByFamily, "deserter")} other={GetBattleFamilyCount(idempotentByFamily, "other") + GetBattleFamilyCount(idempotentByFamily, "bandit") + GetBattleFamilyCount(idempotentByFamily, "patrol") + GetBattleFamilyCount(idempotentByFamily, "villager") + GetBattleFamilyCount(idempotentByFamily, "caravan")}"
                );
            }

            if (missingDestroyedNoCreateByFamily.Count > 0)
            {
                DiagnosticLog2.WriteLine(
                    $"[{tag}] BATTLE_MISSING_DESTROYED_NO_CREATE_SUMMARY battleId={result.BattleId} " +
                    $"lords={GetBattleFamilyCount(missingDestroyedNoCreateByFamily, "lord")} militia={GetBattleFamilyCount(missingDestroyedNoCreateByFamily, "militia")} " +
                    $"deserter={GetBattleFamilyCount(missingDestroyedNoCreateByFamily, "deserter")} other={GetBattleFamilyCount(missingDestroyedNoCreateByFamily, "other") + GetBattleFamilyCount(missingDestroyedNoCreateByFamily, "bandit") + GetBattleFamilyCount(missingDestroyedNoCreateByFamily, "patrol") + GetBattleFamilyCount(missingDestroyedNoCreateByFamily, "villager") + GetBattleFamilyCount(missingDestroyedNoCreateByFamily, "caravan")}"
                );
            }

            if (missingSurvivedFutureUpsertByFamily.Count > 0)
            {
                DiagnosticLog2.WriteLine(
                    $"[{tag}] BATTLE_MISSING_SURVIVED_FUTURE_UPSERT_SUMMARY battleId={result.BattleId} " +
                    $"lords={GetBattleFamilyCount(missingSurvivedFutureUpsertByFamily, "lord")} militia={GetBattleFamilyCount(missingSurvivedFutureUpsertByFamily, "militia")} " +
                    $"deserter={GetBattleFamilyCount(missingSurvivedFutureUpsertByFamily, "deserter")} other={GetBattleFamilyCount(missingSurvivedFutureUpsertByFamily, "other") + GetBattleFamilyCount(missingSurvivedFutureUpsertByFamily, "bandit") + GetBattleFamilyCount(missingSurvivedFutureUpsertByFamily, "patrol") + GetBattleFamilyCount(missingSurvivedFutureUpsertByFamily, "villager") + GetBattleFamilyCount(missingSurvivedFutureUpsertByFamily, "caravan")}"
                );
            }

            // Runs before any kill or prisoner change. It sees only outcomes that passed the
            // safety check, through `outcomeParty`.
            TryReleaseLocalMainHeroFromBattleResultIfFreed(result, outcomeParty, tag);

            // Phase 2: Handle ownership transitions (BEFORE roster updates to ensure proper cleanup)
            var prisonersByHeroId = new Dictionary<string, MobileParty>();
            // Caches the Hero found for each id so the transfer loop can usually skip a second
            // lookup.
            var prisonerHeroLookup = new Dictionary<string, Hero>();
            // A set, because a party can come from both `resolvedPartyByOutcome` and
            // `outcomeParty` and must be scanned only once in the release loop.
            var updatesByParty = new HashSet<MobileParty>();
            foreach (var entry in resolvedPartyByOutcome)
            {
                updatesByParty.Add(entry.party);
            }

            // Map prisoner hero IDs to their new owner parties (BEFORE applying roster changes)
            foreach (var updatePair in outcomeParty)
            {
                var outcome = updatePair.Key;
                var party = updatePair.Value;
                
                // Captor parties, including ghosts, are added so their prison rosters are also
                // checked for heroes to release.
                updatesByParty.Add(party);

                // Only hero prisoners are mapped here; non-hero prisoners are rewritten per party
                // by `ApplyPrisonerRoster` in phase 3. If two outcomes list the same hero, the one
                // enumerated last wins.
                if (outcome.PrisonerTypeIds != null)
                {
                    for (int i = 0; i < outcome.PrisonerTypeIds.Length; i++)
                    {
                        var troopId = outcome.PrisonerTypeIds[i];
                        var troopChar = CharacterObject.Find(troopId);
                        if (troopChar != null && troopChar.IsHero)
                        {
                            var hero = troopChar.HeroObject;
                            if (hero != null)
                            {
                                prisonersByHeroId[hero.StringId] = party;
                                prisonerHeroLookup[hero.StringId] = hero;
                            }
                        }
                    }
                }
            }

            // Apply dead heroes BEFORE roster updates (so dead heroes don't show up as prisoners)
            foreach (var entry in resolvedPartyByOutcome)
            {
                var outcome = entry.outcome;
                if (outcome.DeadHeroIds != null)
                {
                    foreach (var heroId in outcome.DeadHeroIds)
                    {
                        var hero = CharacterObject.Find(heroId)?.HeroObject;
                        if (hero != null && hero != Hero.MainHero && !hero.IsDead)
                        {
                            try
                            {
                                KillCharacterAction.ApplyByBattle(hero, null, false);
                            }
                            catch (Exception ex)
                            {
                                DiagnosticLog2.WriteLine($"[{tag}] BattleResult: KillCharacterAction failed for {heroId}: {ex.Message}");
                            }
                        }
                    }
                }
            }

            // Release captured heroes that were freed (BEFORE roster updates)
            foreach (var party in updatesByParty)
            {
                // The roster is copied with `ToList` because `EndCaptivityAction` removes entries
                // from this same prison roster during the loop.
                foreach (var element in party.PrisonRoster.GetTroopRoster().ToList())
                {
                    if (element.Character != null && element.Character.IsHero)
                    {
                        var hero = element.Character.HeroObject;
                        if (hero != null && hero != Hero.MainHero)
                        {
                            // A hero stays only when the packet assigns them to this very party.
                            // Example: party P holds heroes A and B and the packet lists only A
                            // for P, so B is released here and A is kept.
                            if (prisonersByHeroId.TryGetValue(hero.StringId, out var newOwner) && newOwner == party)
                            {
                                continue;
                            }
                            
                            try
                            {
                                EndCaptivityAction.ApplyByReleasedAfterBattle(hero);
                            }
                            catch (Exception ex)
                            {
                                DiagnosticLog2.WriteLine($"[{tag}] BattleResult: EndCaptivityAction failed for {hero.StringId}: {ex.Message}");
                            }
                        }
                    }
                }
            }

            // Apply prisoner transfers
            foreach (var kvp in prisonersByHeroId)
            {
                var heroId = kvp.Key;
                var currentCaptor = kvp.Value;
                // Falls back to a fresh lookup if the hero is missing from the cache.
                var hero = prisonerHeroLookup.TryGetValue(heroId, out var mappedHero)
                    ? mappedHero
                    : CharacterObject.Find(heroId)?.HeroObject;
                // Heroes already held by the target captor's `PartyBase` are left alone, so
                // re-applying the same result moves nobody.
                if (hero != null && hero != Hero.MainHero && !hero.IsDead && hero.PartyBelongedToAsPrisoner != currentCaptor.Party)
                {
                    // A hero held by some other party is released first and then taken. Each
                    // action has its own try, so a failed release still attempts the capture.
                    if (hero.IsPrisoner && hero.PartyBelongedToAsPrisoner != null && hero.PartyBelongedToAsPrisoner != currentCaptor.Party)
                    {
                        try
                        {
                            EndCaptivityAction.ApplyByReleasedAfterBattle(hero);
                        }
                        catch (Exception ex)
                        {
                            DiagnosticLog2.WriteLine($"EndCaptivityAction failed for {hero.StringId}: {ex.Message}");
                        }
                    }
                    try
                    {
                        TakePrisonerAction.Apply(currentCaptor.Party, hero);
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog2.WriteLine($"[{tag}] BattleResult: TakePrisonerAction failed for {hero.StringId}: {ex.Message}");
                    }
                }
            }

            // Phase 3: Apply all outcomes (render effects and roster/kill logic)
            foreach (var entry in resolvedPartyByOutcome)
            {
                var outcome = entry.outcome;
                var party = entry.party;
                if (takeoverContext != null)
                {
                    takeoverContext.defenderCount++;
                }

                // Render effects
                ApplyRenownAndInfluence(outcome, party);

                if (outcome.IsDestroyed)
                {
                    BattleMembership.Include(party.StringId);

                    // Clients take one of three paths, each of which may defer. Parties whose
                    // shell must be preserved are quarantined, parties with a leader hero have
                    // their roster zeroed, and all others are destroyed. The host destroys
                    // directly with `DestroyPartyAction`.
                    if (CoopSession.IsClient && ShouldPreserveDestroyedPartyShellOnClient(party))
                    {
                        ClientQuarantineDestroyedPartyOrDefer(
                            party,
                            "ApplyBattleResultOutcomes",
                            result.BattleId,
                            DeferredCleanupUrgentForceAfter,
                            DeferredCleanupUrgentRetryInterval);
                    }
                    else if (CoopSession.IsClient && party.LeaderHero != null)
                    {
                        ClientZeroRosterOrDefer(
                            party,
                            "ApplyBattleResultOutcomes",
                            DeferredCleanupUrgentForceAfter,
                            DeferredCleanupUrgentRetryInterval,
                            result.BattleId);
                    }
                    else
                    {
                        if (CoopSession.IsClient)
                        {
                            ClientDestroyOrDefer(
                                party,
                                "ApplyBattleResultOutcomes",
                                DeferredCleanupUrgentForceAfter,
                                DeferredCleanupUrgentRetryInterval,
                                result.BattleId);
                        }
                        else
                        {
                            if (takeoverContext != null)
                            {
                                DiagnosticLog2.WriteLine($"[HOST TAKEOVER] Cleanup apply battleId={result.BattleId} party={party.StringId} action=destroy");
                            }
                            DiagnosticLog2.WriteLine($"[{tag}] BattleResult: destroying {party.StringId}");
                            try
                            {
                                DestroyPartyAction.Apply(null, party);
                            }
                            catch (Exception ex)
                            {
                                DiagnosticLog2.WriteLine($"  DestroyPartyAction failed for {party.StringId}: {ex.Message}");
                            }
                        }
                    }
                }
                else
                {
                    if (takeoverContext != null)
                    {
                            DiagnosticLog2.WriteLine($"[HOST TAKEOVER] Cleanup apply battleId={result.BattleId} party={party.StringId} action=update");
                    }
                    DiagnosticLog2.WriteLine($"[{tag}] BattleResult: updating roster for {party.StringId} ({outcome.TroopTypeIds?.Length ?? 0} types)");
                    // The sync id resolved here scopes both the roster restore and the leader
                    // restore that follow.
                    var bannerScope = PartyIdResolver.ResolveSyncId(party, outcome.Party.LeaderHeroId, outcome.Party.WorldPartySyncId, outcome.Party.WorldPartyKind);
                    // Troops are restored before the leader and before the prisoner roster, so the
                    // leader step and the prisoner step see the packet's troop roster.
                    PartyRosters.RestoreRosterCounts(party, outcome.TroopTypeIds, outcome.TroopCounts, outcome.TroopWounded, bannerScope, false);
                    PartyRosters.RestoreLeader(party, bannerScope, "[BATTLE]");

                    // Apply prisoners to this party (per-outcome, not a loop override)
                    ApplyPrisonerRoster(outcome, party);
                }
            }

            // Always written once the outcome list is non-null, even when nothing resolved.
            DiagnosticLog2.WriteLine(
                $"[{tag}] BATTLE_RESULT_APPLY_SUMMARY battleId={result.BattleId} " +
                $"outcomes={result.Parties.Length} resolved={resolvedCount} " +
                $"idempotentAlreadyRemoved={idempotentRemovedCount} unresolved={unresolvedCount} " +
                $"missingDestroyedNoCreate={missingDestroyedNoCreateCount} missingSurvivedFutureUpsert={missingSurvivedFutureUpsertCount} " +
                $"clientParticipated={result.ClientParticipated}"
            );

            // Removes non-hero prisoners from the party, then adds each non-hero prisoner type
            // with its count and wounded number from the packet. Heroes are left to the transfer
            // phase. `PrisonerCounts` and `PrisonerWounded` are indexed in step with
            // `PrisonerTypeIds`. If the id array is null, the party simply ends with no non-hero
            // prisoners. Example: ids {a, b} with counts {4, 2} and wounded {1, 0} add 4 of a (1
            // wounded) and 2 of b.
            void ApplyPrisonerRoster(BattlePartyOutcome outcome, MobileParty party)
            {
                ClearNonHeroPrisoners(party);
                if (outcome.PrisonerTypeIds != null)
                {
                    for (int j = 0; j < outcome.PrisonerTypeIds.Length; j++)
                    {
                        var prisonerChar = CharacterObject.Find(outcome.PrisonerTypeIds[j]);
                        if (prisonerChar != null && !prisonerChar.IsHero)
                        {
                            party.PrisonRoster.AddToCounts(prisonerChar, outcome.PrisonerCounts[j], false,
                                outcome.PrisonerWounded[j], 0, true, -1);
                        }
                    }
                    party.PrisonRoster.RemoveZeroCounts();
                }
            }

            // Does nothing for a leaderless party. Gains of 0.001 or less are ignored, and larger
            // ones are rounded to two decimals, so 1.2345 renown is applied as 1.23. Each change
            // runs inside the matching `KingdomSyncBehavior` guard for player clan renown or
            // influence.
            void ApplyRenownAndInfluence(BattlePartyOutcome outcome, MobileParty party)
            {
                var hero = party.LeaderHero;
                if (hero == null) return;

                if (outcome.RenownGain > 0.001f)
                {
                    KingdomSyncBehavior.RunWithPlayerClanRenownSyncGuard(() =>
                    {
                        GainRenownAction.Apply(hero, (float)Math.Round(outcome.RenownGain, 2), true);
                        DiagnosticLog2.WriteLine($"  +Renown ({outcome.RenownGain:F2}) for {hero.StringId}");
                    });
                }

                if (outcome.InfluenceGain > 0.001f)
                {
                    KingdomSyncBehavior.RunWithPlayerClanInfluenceSyncGuard(() =>
                    {
                        hero.AddInfluenceWithKingdom((float)Math.Round(outcome.InfluenceGain, 2));
                        DiagnosticLog2.WriteLine($"  +Influence ({outcome.InfluenceGain:F2}) for {hero.StringId}");
                    });
                }
            }
        }

        /// <summary>
        /// Acts only while the local main hero is alive and held by a mobile party. The first
        /// outcome whose mapped party is that exact captor object decides the case, and the method
        /// returns after it. The release is skipped if either guard check says so. The hero also
        /// stays captive if the captor survived and still lists the hero as a prisoner. Otherwise
        /// the hero is released and the client capture guard is cleared for that captor. If no
        /// outcome maps to the captor, nothing happens.
        /// </summary>
        private static void TryReleaseLocalMainHeroFromBattleResultIfFreed(
            BattleResultPacket result,
            Dictionary<BattlePartyOutcome, MobileParty> safeCaptorByOutcome,
            string role)
        {
            var mainHero = Hero.MainHero;
            var currentCaptor = mainHero?.PartyBelongedToAsPrisoner?.MobileParty;
            if (mainHero == null || mainHero.IsDead || !mainHero.IsPrisoner || currentCaptor == null)
            {
                return;
            }

            // `Instance` may be null. In that case no decision log is written and both skip checks
            // count as false.
            foreach (var pair in safeCaptorByOutcome)
            {
                var outcome = pair.Key;
                if (!ReferenceEquals(pair.Value, currentCaptor))
                {
                    continue;
                }

                Instance?.LogClientBtCaptureReleaseDecision(result, currentCaptor, outcome, mainHero, role);
                if ((Instance?.ShouldSkipSameBattleClientBtCapturedRelease(result, currentCaptor, outcome) ?? false)
                    || (Instance?.ShouldSkipUncorrelatedClientBtCaptivityRelease(result, currentCaptor, outcome) ?? false))
                {
                    return;
                }

                // Example: the captor survives and its outcome's prisoner list contains the hero's
                // id, so the hero stays captive. If the captor is destroyed, or survives without
                // listing the hero, the hero is released.
                if (!outcome.IsDestroyed
                    && OutcomeListsHeroAsPrisoner(outcome, mainHero))
                {
                    DiagnosticLog2.WriteLine(
                        $"[{role}] BattleResult: local main hero remains captive " +
                        $"battleId={result.BattleId} captor={currentCaptor.StringId}");
                    return;
                }

                try
                {
                    EndCaptivityAction.ApplyByReleasedAfterBattle(mainHero);
                    // Passing the captor id means the guard is cleared only when it names this
                    // same captor.
                    Instance?.ClearClientBtCapturedMainHeroState(
                        $"battle-result-release:{result.BattleId}",
                        currentCaptor.StringId);
                    DiagnosticLog2.WriteLine(
                        $"[{role}] BattleResult: released local main hero after co-op rescue " +
                        $"battleId={result.BattleId} captor={currentCaptor.StringId} " +
                        $"destroyed={(outcome.IsDestroyed ? 1 : 0)}");
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.WriteLine(
                        $"[{role}] BattleResult: local main hero release failed " +
                        $"battleId={result.BattleId} captor={currentCaptor.StringId} ex={ex.Message}");
                }
                // Returns after the first matching outcome even if the release failed, so later
                // outcomes are never tried.
                return;
            }
        }

        /// <summary>
        /// Client-only, and requires a non-blank captor id. Overwrites any earlier guard with this
        /// battle id, captor and the current UTC time, which the skip checks and the guard-age logs
        /// later read.
        /// </summary>
        private void RecordClientBtCapturedMainHero(uint battleId, string captorPartyId)
        {
            if (!CoopSession.IsClient || string.IsNullOrWhiteSpace(captorPartyId))
            {
                return;
            }

            _clientBtCapturedMainHeroActive = true;
            _clientBtCapturedMainHeroBattleId = battleId;
            _clientBtCapturedMainHeroCaptorPartyId = captorPartyId;
            _clientBtCapturedMainHeroRecordedUtc = DateTime.UtcNow;
            DiagnosticLog2.WriteLine(
                $"[CLIENT CAPTURE OUTCOME] GuardRecorded battleId={battleId} " +
                $"captor={captorPartyId}");
        }

        /// <summary>
        /// Does nothing when no guard is active. A blank `captorPartyId` clears the guard
        /// unconditionally, while a non-blank one must match the guarded captor exactly (ordinal).
        /// On clearing, every guard field returns to its default: 0, empty, or `DateTime.MinValue`.
        /// </summary>
        private void ClearClientBtCapturedMainHeroState(string reason, string captorPartyId)
        {
            if (!_clientBtCapturedMainHeroActive)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(captorPartyId)
                && !string.Equals(_clientBtCapturedMainHeroCaptorPartyId, captorPartyId, StringComparison.Ordinal))
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT CAPTURE OUTCOME] GuardClearSkipped reason={reason} " +
                    $"captor={captorPartyId} guardedCaptor={_clientBtCapturedMainHeroCaptorPartyId} " +
                    $"captureBattleId={_clientBtCapturedMainHeroBattleId}");
                return;
            }

            DiagnosticLog2.WriteLine(
                $"[CLIENT CAPTURE OUTCOME] GuardCleared reason={reason} " +
                $"captureBattleId={_clientBtCapturedMainHeroBattleId} " +
                $"captor={_clientBtCapturedMainHeroCaptorPartyId}");

            _clientBtCapturedMainHeroActive = false;
            _clientBtCapturedMainHeroBattleId = 0;
            _clientBtCapturedMainHeroCaptorPartyId = "";
            _clientBtCapturedMainHeroRecordedUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Diagnostic log of the inputs to the release decision, written on clients only. The guard
        /// age is -1 when no capture time has been recorded.
        /// </summary>
        private void LogClientBtCaptureReleaseDecision(BattleResultPacket result, MobileParty captorParty, BattlePartyOutcome outcome, Hero hero, string role)
        {
            if (!CoopSession.IsClient)
            {
                return;
            }

            var captorPartyId = captorParty.StringId ?? "";
            var ageSec = _clientBtCapturedMainHeroRecordedUtc == DateTime.MinValue
                ? -1d
                : (DateTime.UtcNow - _clientBtCapturedMainHeroRecordedUtc).TotalSeconds;
            DiagnosticLog2.WriteLine(
                $"[CLIENT CAPTURE OUTCOME] ReleaseDecision role={role} " +
                $"battleId={result.BattleId} captureBattleId={_clientBtCapturedMainHeroBattleId} " +
                $"guardActive={(_clientBtCapturedMainHeroActive ? 1 : 0)} " +
                $"clientParticipated={(result.ClientParticipated ? 1 : 0)} clientCaptured={(result.ClientHeroCaptured ? 1 : 0)} " +
                $"captor={captorPartyId} guardedCaptor={_clientBtCapturedMainHeroCaptorPartyId} " +
                $"packetCaptor={ValueOrNone(result.ClientHeroCaptorPartyId)} destroyed={(outcome.IsDestroyed ? 1 : 0)} " +
                $"listsHeroPrisoner={(OutcomeListsHeroAsPrisoner(outcome, hero) ? 1 : 0)} guardAgeSec={ageSec:F1}");
        }

        /// <summary>
        /// Returns true, keeping the main hero captive, only when all of the following hold: this
        /// is a client, the guard is active, and the packet says the client both participated and
        /// was captured. The battle id and captor must also match the guard, and the packet's own
        /// captor id must be blank or equal to the captor. In that case this result is the battle
        /// that captured the hero, so it must not free them.
        /// </summary>
        private bool ShouldSkipSameBattleClientBtCapturedRelease(
            BattleResultPacket result,
            MobileParty captorParty,
            BattlePartyOutcome outcome)
        {
            if (!CoopSession.IsClient
                || !_clientBtCapturedMainHeroActive
                || !result.ClientParticipated
                || !result.ClientHeroCaptured)
            {
                return false;
            }

            if (result.BattleId != _clientBtCapturedMainHeroBattleId)
            {
                return false;
            }

            var captorPartyId = captorParty.StringId ?? "";
            if (!string.Equals(_clientBtCapturedMainHeroCaptorPartyId, captorPartyId, StringComparison.Ordinal))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(result.ClientHeroCaptorPartyId)
                && !string.Equals(result.ClientHeroCaptorPartyId, captorPartyId, StringComparison.Ordinal))
            {
                return false;
            }

            var ageSec = _clientBtCapturedMainHeroRecordedUtc == DateTime.MinValue
                ? -1d
                : (DateTime.UtcNow - _clientBtCapturedMainHeroRecordedUtc).TotalSeconds;
            DiagnosticLog2.WriteLine(
                $"[CLIENT CAPTURE OUTCOME] ReleaseSkipped reason=same-battle-client-captured " +
                $"battleId={result.BattleId} captureBattleId={_clientBtCapturedMainHeroBattleId} " +
                $"captor={captorPartyId} packetCaptor={ValueOrNone(result.ClientHeroCaptorPartyId)} " +
                $"destroyed={(outcome.IsDestroyed ? 1 : 0)} " +
                $"listsHeroPrisoner={(OutcomeListsHeroAsPrisoner(outcome, Hero.MainHero) ? 1 : 0)} " +
                $"guardAgeSec={ageSec:F1}");
            return true;
        }

        /// <summary>
        /// Returns true when the guard is active and names this captor but the result comes from a
        /// different battle. Combined with the same-battle check, while such a guard is active a
        /// battle result can release the hero only if it carries the guarded battle id without the
        /// participated or captured flags, or with a different packet captor.
        /// </summary>
        private bool ShouldSkipUncorrelatedClientBtCaptivityRelease(
            BattleResultPacket result,
            MobileParty captorParty,
            BattlePartyOutcome outcome)
        {
            if (!CoopSession.IsClient || !_clientBtCapturedMainHeroActive)
            {
                return false;
            }

            var captorPartyId = captorParty.StringId ?? "";
            if (!string.Equals(_clientBtCapturedMainHeroCaptorPartyId, captorPartyId, StringComparison.Ordinal))
            {
                return false;
            }

            if (result.BattleId == _clientBtCapturedMainHeroBattleId)
            {
                return false;
            }

            var ageSec = _clientBtCapturedMainHeroRecordedUtc == DateTime.MinValue
                ? -1d
                : (DateTime.UtcNow - _clientBtCapturedMainHeroRecordedUtc).TotalSeconds;
            DiagnosticLog2.WriteLine(
                $"[CLIENT CAPTURE OUTCOME] skip release reason=uncorrelated-captor-result " +
                $"battleId={result.BattleId} captureBattleId={_clientBtCapturedMainHeroBattleId} " +
                $"captor={captorPartyId} destroyed={(outcome.IsDestroyed ? 1 : 0)} " +
                $"listsHeroPrisoner={(OutcomeListsHeroAsPrisoner(outcome, Hero.MainHero) ? 1 : 0)} " +
                $"guardAgeSec={ageSec:F1}");
            return true;
        }

        /// <summary>
        /// Matches the hero by either its hero id or its character id, using ordinal comparison. A
        /// null or empty prisoner list always gives false.
        /// </summary>
        private static bool OutcomeListsHeroAsPrisoner(BattlePartyOutcome outcome, Hero hero)
        {
            var prisonerIds = outcome.PrisonerTypeIds;
            if (prisonerIds == null || prisonerIds.Length == 0)
            {
                return false;
            }

            var heroId = hero.StringId ?? "";
            var characterId = hero.CharacterObject?.StringId ?? "";
            return prisonerIds.Any(id =>
                string.Equals(id, heroId, StringComparison.Ordinal)
                || string.Equals(id, characterId, StringComparison.Ordinal));
        }
    }
}
