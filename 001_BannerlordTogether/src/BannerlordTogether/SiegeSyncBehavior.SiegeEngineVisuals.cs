/*
 * Keeps client-side siege state in step with host snapshots. It writes siege engine slots and
 * preparation progress into the local siege event, reconciles a settlement's besieger camp with
 * the host's party references, blocks defender admission until those references resolve, and runs
 * siege-end teardown, deferring it when needed. Snapshots are cached per settlement in
 * _activeSiegeSnapshots so later calls can reapply them by id alone. Engine visuals are parked in
 * _deferredClientSiegeEngineVisuals while a mission or native battle runs, and siege-end applies
 * wait in _pendingClientSiegeEndApplies; both are replayed by their Process methods. Party
 * references flow through BuildSiegePartyRefItems into TryResolveSiegeParty, which tries the
 * structured reference first and the legacy string id second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Authority;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether
{
    public partial class SiegeSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Accepts a newly received snapshot. It works only on a client with a non-empty settlement
        /// id, when the planner allows playable visuals and the local settlement already has a
        /// siege event. In every failing case it returns false without caching, so a snapshot for a
        /// settlement that is not besieged locally is not stored.
        /// </summary>
        private bool TryCacheAndApplyClientPlayableSiegeVisualSnapshot(SiegeSnapshot snap, string source)
        {
            if (!CoopSession.IsClient || string.IsNullOrEmpty(snap.SettlementStringId))
            {
                return false;
            }

            SiegeAuthorityContext ctx = BuildSiegeAuthorityContext(snap.SettlementStringId);
            if (!SiegeAuthorityPlanner.ShouldApplyClientPlayableSiegeVisuals(ctx))
            {
                return false;
            }

            var settlement = Settlement.Find(snap.SettlementStringId);
            if (settlement?.SiegeEvent == null)
            {
                return false;
            }

            // The snapshot is cached before applying so the two reapply methods below can use it
            // later without a new message; the scenario is computed only for the log line.
            _activeSiegeSnapshots[snap.SettlementStringId] = snap;
            SiegeScenarioKind scenario = SiegeAuthorityPlanner.DetermineScenario(ctx);
            ApplyClientPlayableSiegeVisualState(settlement, snap, source);
            DiagnosticLog2.Info($"[SIEGE] Client: applied playable siege visuals settlement={snap.SettlementStringId} " +
                $"scenario={scenario} source={source} engines={snap.SiegeEngines?.Length ?? 0} " +
                $"prep={snap.SiegePreparationProgress:F2}");
            return true;
        }

        /// <summary>
        /// Walks references in order and returns the first party that both resolves and passes
        /// CanSafelyJoinSiege, discarding the resolve and skip reasons. With no refs or no
        /// acceptable party, the out value stays null and the result is false.
        /// </summary>
        private static bool TryResolveFirstSafeSiegeParty(Settlement settlement, string[] currentIds, BattlePartyRef[] currentRefs, out MobileParty party)
        {
            party = null;
            foreach (SiegePartyRefItem item in BuildSiegePartyRefItems(currentRefs, currentIds))
            {
                string resolve;
                if (!TryResolveSiegeParty(item, out MobileParty candidate, out resolve))
                {
                    continue;
                }

                string skip;
                if (!CanSafelyJoinSiege(candidate, settlement, out skip))
                {
                    continue;
                }

                party = candidate;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reapplies the cached snapshot for a settlement. It does nothing when playable visuals
        /// are disallowed or no snapshot was cached by
        /// TryCacheAndApplyClientPlayableSiegeVisualState.
        /// </summary>
        private void TryApplyClientPlayableSiegeVisualState(string settlementId, string source)
        {
            if (!ShouldApplyClientPlayableSiegeVisuals(settlementId) ||
                !_activeSiegeSnapshots.TryGetValue(settlementId, out SiegeSnapshot snap))
            {
                return;
            }

            Settlement settlement = Settlement.Find(settlementId);
            if (settlement?.SiegeEvent == null)
            {
                return;
            }

            SiegeAuthorityContext ctx = BuildSiegeAuthorityContext(settlementId);
            SiegeScenarioKind scenario = SiegeAuthorityPlanner.DetermineScenario(ctx);
            ApplyClientPlayableSiegeVisualState(settlement, snap, source);
            DiagnosticLog2.Info($"[SIEGE] Client: applied playable siege visuals settlement={settlementId} " +
                $"scenario={scenario} source={source} engines={snap.SiegeEngines?.Length ?? 0} " +
                $"prep={snap.SiegePreparationProgress:F2}");
        }

        /// <summary>
        /// Same reapply path, but gated by ShouldClientStayWaitingForMergedSiegeAssault instead of
        /// the playable-visuals check; it reports whether anything was applied.
        /// </summary>
        private bool TryApplyClientMergedSiegeWaitingVisualState(string settlementId, string source)
        {
            if (!ShouldClientStayWaitingForMergedSiegeAssault(settlementId) ||
                !_activeSiegeSnapshots.TryGetValue(settlementId, out SiegeSnapshot snap))
            {
                return false;
            }

            Settlement settlement = Settlement.Find(settlementId);
            if (settlement?.SiegeEvent == null)
            {
                return false;
            }

            ApplyClientPlayableSiegeVisualState(settlement, snap, source);
            DiagnosticLog2.Info($"[MERGED SIEGE] Client: applied waiting siege visuals settlement={settlementId} " +
                $"source={source} engines={snap.SiegeEngines?.Length ?? 0} " +
                $"prep={snap.SiegePreparationProgress:F2}");
            return true;
        }

        /// <summary>
        /// Applies engine slots first (which may only be deferred), then writes preparation
        /// progress by reflection. Progress is written only while the settlement reports
        /// IsUnderSiege, but engine slots are attempted regardless because
        /// ApplySiegeEngineVisualState checks SiegeEvent itself.
        /// </summary>
        private void ApplyClientPlayableSiegeVisualState(Settlement settlement, SiegeSnapshot snap, string source)
        {
            ApplySiegeEngineVisualState(settlement, snap.SiegeEngines, source);
            if (!settlement.IsUnderSiege)
            {
                return;
            }

            try
            {
                // Reflection walks siege event, then the member typed BesiegerCamp, then
                // SiegeEngines, then SiegePreparations; any null link stops the walk and is logged
                // as expected instead of throwing.
                object siegeEvent = GetSettlementSiegeEvent(settlement);
                object besieger = siegeEvent != null ? GetMemberByTypeName(siegeEvent, "BesiegerCamp") : null;
                object engines = besieger != null ? GetMemberByName(besieger, "SiegeEngines") : null;
                object prep = engines != null ? GetMemberByName(engines, "SiegePreparations") : null;
                if (prep == null)
                {
                    DiagnosticLog2.Expected(
                        "[SIEGE] Client: siege engine preparations unavailable for prep-progress visual apply settlement=" +
                        settlement.StringId + " source=" + source);
                    return;
                }

                // GetSetMethod(true) also returns a non-public setter, so a Progress property
                // without a public setter can still be written.
                MethodInfo setter = prep.GetType()
                    .GetProperty("Progress", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.GetSetMethod(true);
                if (setter == null)
                {
                    DiagnosticLog2.Expected(
                        "[SIEGE] Client: siege engine preparation Progress setter unavailable settlement=" +
                        settlement.StringId + " source=" + source);
                    return;
                }

                // Any exception from the reflection chain or the setter is caught below and logged
                // at info level; engine slots applied above are left in place.
                setter.Invoke(prep, new object[] { snap.SiegePreparationProgress });
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info($"[SIEGE] Client: preparation progress visual apply failed settlement={settlement.StringId} " +
                    $"source={source} ex={ex.GetType().Name}:{ex.Message}");
            }
        }

        /// <summary>
        /// A null entries array is treated as empty, which clears every deployed engine in the slot
        /// groups handled below. While a native battle or mission is active, nothing is touched;
        /// the list is copied and stored per settlement, and a later call overwrites an earlier
        /// one.
        /// </summary>
        private void ApplySiegeEngineVisualState(Settlement settlement, SiegeEngineEntry[] entries, string source)
        {
            SiegeEvent siegeEvent = settlement.SiegeEvent;
            if (siegeEvent == null)
            {
                return;
            }

            SiegeEngineEntry[] desiredEntries = entries ?? Array.Empty<SiegeEngineEntry>();
            if (CoopSession.InSpNativeBattle || Mission.Current != null)
            {
                _deferredClientSiegeEngineVisuals[settlement.StringId] = desiredEntries.ToArray();
                DiagnosticLog2.Info("[SIEGE] Client: deferred siege-engine visual slots settlement=" + settlement.StringId +
                    " source=" + source + " engines=" + desiredEntries.Length +
                    " inSpNative=" + CoopSession.InSpNativeBattle +
                    " missionCurrent=" + (Mission.Current != null));
                return;
            }

            // BattleSide 0 maps to attacker and 1 to defender, and entries with other values are
            // ignored. Only three groups are reconciled: attacker ranged, attacker melee and
            // defender ranged; defender melee slots are not written here.
            ApplySiegeEngineSlots(siegeEvent, BattleSideEnum.Attacker, true,
                desiredEntries.Where(entry => entry.BattleSide == 0 && entry.IsRanged));
            ApplySiegeEngineSlots(siegeEvent, BattleSideEnum.Attacker, false,
                desiredEntries.Where(entry => entry.BattleSide == 0 && !entry.IsRanged));
            ApplySiegeEngineSlots(siegeEvent, BattleSideEnum.Defender, true,
                desiredEntries.Where(entry => entry.BattleSide == 1 && entry.IsRanged));
            // Marks the settlement party's visual dirty so the map picks up the changed engines.
            settlement.Party.SetVisualAsDirty();
        }

        /// <summary>
        /// Replays deferred engine lists once no mission or native battle is active. It iterates a
        /// ToList copy because keys are removed inside the loop. Settlements whose siege event is
        /// gone are dropped without applying.
        /// </summary>
        private void ProcessDeferredClientSiegeEngineVisuals(string source)
        {
            if (_deferredClientSiegeEngineVisuals.Count == 0)
            {
                return;
            }

            if (CoopSession.InSpNativeBattle || Mission.Current != null)
            {
                return;
            }

            foreach (KeyValuePair<string, SiegeEngineEntry[]> kvp in _deferredClientSiegeEngineVisuals.ToList())
            {
                Settlement settlement = Settlement.Find(kvp.Key);
                if (settlement?.SiegeEvent == null)
                {
                    _deferredClientSiegeEngineVisuals.Remove(kvp.Key);
                    continue;
                }

                // This call does not re-defer, because the same mission check just passed, so
                // removing the key afterwards does not discard newer state.
                ApplySiegeEngineVisualState(settlement, kvp.Value, "deferred:" + source);
                _deferredClientSiegeEngineVisuals.Remove(kvp.Key);
                DiagnosticLog2.Expected(
                    "[SIEGE] Client: applied deferred siege-engine visual slots settlement=" + kvp.Key +
                    " source=" + source + " engines=" + kvp.Value.Length);
            }
        }

        /// <summary>
        /// Reconciles one slot array with the desired entries. Entries with a negative SlotIndex
        /// are dropped, and for duplicate slots the last entry wins. For each slot an absent or
        /// destroyed entry empties it, a matching engine is kept, and anything else is replaced by
        /// a newly built, fully constructed engine. Entries with indexes beyond the array length
        /// are never used.
        /// </summary>
        private static void ApplySiegeEngineSlots(SiegeEvent siegeEvent, BattleSideEnum side, bool isRanged, IEnumerable<SiegeEngineEntry> desiredEntries)
        {
            ISiegeEventSide siegeSide = siegeEvent.GetSiegeEventSide(side);
            SiegeEvent.SiegeEnginesContainer container = siegeSide?.SiegeEngines;
            if (container == null)
            {
                return;
            }

            Dictionary<int, SiegeEngineEntry> bySlot = desiredEntries
                .Where(entry => entry.SlotIndex >= 0)
                .GroupBy(entry => entry.SlotIndex)
                .ToDictionary(group => group.Key, group => group.Last());
            SiegeEvent.SiegeEngineConstructionProgress[] slots = isRanged
                ? container.DeployedRangedSiegeEngines
                : container.DeployedMeleeSiegeEngines;

            for (int slotIdx = 0; slotIdx < slots.Length; slotIdx++)
            {
                bySlot.TryGetValue(slotIdx, out SiegeEngineEntry desired);
                SiegeEvent.SiegeEngineConstructionProgress current = slots[slotIdx];

                // Empties the slot when the desired entry is destroyed or its SlotIndex does not
                // equal this slot.
                if (desired.SlotIndex != slotIdx || desired.IsDestroyed)
                {
                    if (current != null)
                    {
                        container.RemoveDeployedSiegeEngine(slotIdx, isRanged, false);
                    }
                    continue;
                }

                // On a match the existing engine is kept as is; only a missing native ranged
                // object is created.
                if (CurrentSiegeEngineMatches(current, desired, isRanged))
                {
                    EnsureNativeSiegeEngineObject(siegeEvent, siegeSide, current);
                    continue;
                }

                if (current != null)
                {
                    container.RemoveDeployedSiegeEngine(slotIdx, isRanged, false);
                }

                // An empty or unknown type id leaves the slot empty, since any previous engine was
                // already removed above.
                SiegeEngineType engineType = ResolveSiegeEngineType(desired.SiegeEngineTypeId);
                if (engineType == null)
                {
                    continue;
                }

                // Base hit points come from the campaign's siege event model; if any link in that
                // chain is null, the desired hit points floored at 1 are used. Desired hit points
                // are then clamped to the range 0 to baseHp, so desired 350 with baseHp 300 gives
                // 300, and desired -5 gives 0.
                float baseHp = TaleWorlds.CampaignSystem.Campaign.Current?.Models?.SiegeEventModel?
                    .GetSiegeEngineHitPoints(siegeEvent, engineType, side) ?? Math.Max(desired.Hitpoints, 1f);
                float capped = Math.Max(0f, Math.Min(desired.Hitpoints, baseHp));
                // The engine starts at zero progress and is then set to 1, so it appears fully
                // built instead of under construction, with baseHp as its maximum and the clamped
                // value as its current hit points.
                var progress = new SiegeEvent.SiegeEngineConstructionProgress(engineType, 0f, baseHp);
                progress.SetProgress(1f);
                progress.SetHitpoints(capped);
                container.DeploySiegeEngineAtIndex(progress, slotIdx);
                EnsureNativeSiegeEngineObject(siegeEvent, siegeSide, progress);
            }
        }

        /// <summary>
        /// Destroyed entries never match, so their slot gets cleared. Type ids are compared
        /// ordinally, with a null engine type counting as an empty string. Hit points within 0.1
        /// count as equal, so 199.95 against 200 matches and 199.5 does not. Ranged slots also need
        /// an existing RangedSiegeEngine; without one, the engine is rebuilt.
        /// </summary>
        private static bool CurrentSiegeEngineMatches(SiegeEvent.SiegeEngineConstructionProgress current, SiegeEngineEntry desired, bool isRanged)
        {
            if (current == null || desired.IsDestroyed)
            {
                return false;
            }

            if (!string.Equals(current.SiegeEngine?.StringId ?? "", desired.SiegeEngineTypeId, StringComparison.Ordinal))
            {
                return false;
            }

            if (Math.Abs(current.Hitpoints - desired.Hitpoints) >= 0.1f)
            {
                return false;
            }

            return !isRanged || current.RangedSiegeEngine != null;
        }

        /// <summary>
        /// Creates the native siege object only for an active progress whose engine type is ranged
        /// and has no ranged object yet; melee and inactive engines are left alone.
        /// </summary>
        private static void EnsureNativeSiegeEngineObject(SiegeEvent siegeEvent, ISiegeEventSide siegeSide, SiegeEvent.SiegeEngineConstructionProgress progress)
        {
            if (siegeSide == null || progress == null || !progress.IsActive)
            {
                return;
            }

            if (progress.SiegeEngine?.IsRanged == true && progress.RangedSiegeEngine == null)
            {
                siegeEvent.CreateSiegeObject(progress, siegeSide);
            }
        }

        /// <summary>
        /// Looks the type up in the object manager. An empty id or any exception during the lookup
        /// gives null, which the slot code treats as leaving the slot empty.
        /// </summary>
        private static SiegeEngineType ResolveSiegeEngineType(string siegeEngineTypeId)
        {
            if (string.IsNullOrEmpty(siegeEngineTypeId))
            {
                return null;
            }

            try
            {
                return MBObjectManager.Instance.GetObject<SiegeEngineType>(siegeEngineTypeId);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The first pass resolves each ref, attaches acceptable parties to the local camp,
        /// detaches rejected ones (ghosts are only skipped) and counts refs that could not be
        /// resolved. The second pass detaches camp members missing from the desired set. It runs
        /// only when every ref either resolved or was an intentional skip.
        /// </summary>
        private void UpdateSiegingParties(Settlement settlement, string[] currentIds, BattlePartyRef[] currentRefs, string context)
        {
            if (settlement?.SiegeEvent?.BesiegerCamp == null)
            {
                return;
            }

            HashSet<string> desired = new HashSet<string>(StringComparer.Ordinal);
            BesiegerCamp camp = settlement.SiegeEvent.BesiegerCamp;
            int unresolvedDesired = 0;
            foreach (SiegePartyRefItem item in BuildSiegePartyRefItems(currentRefs, currentIds))
            {
                string resolve;
                if (!TryResolveSiegeParty(item, out MobileParty party, out resolve))
                {
                    if (!IsIntentionallySkippedSiegePartyResolve(resolve))
                    {
                        unresolvedDesired++;
                        DiagnosticLog2.Expected(
                            "[SIEGE] " + context + ": unresolved besieger party settlement=" + settlement.StringId +
                            " " + DescribeSiegePartyRef(item) + " resolve=" + resolve);
                        // On a client, an unresolved plain lord party also triggers a rate-limited
                        // full-sync request to the host.
                        if (CoopSession.IsClient && IsMissingLordSiegePartyRepairCandidate(item))
                        {
                            RequestMissingSiegeLordRepair(settlement, item, resolve, context);
                        }
                    }

                    continue;
                }

                string skip;
                if (!CanSafelyJoinSiege(party, settlement, out skip))
                {
                    // Ghost parties are passed over without being detached; any other skip reason
                    // detaches the party and shows a client error.
                    if (string.Equals(skip, "ghost-party", StringComparison.Ordinal))
                    {
                        DiagnosticLog2.Info(
                            "[SIEGE] " + context + ": skipped ghost besieger settlement=" + settlement.StringId + " party=" + DescribeParty(party) + " reason=" + skip);
                        continue;
                    }

                    DiagnosticLog2.Expected(
                        "[SIEGE] " + context + ": skipping unsafe besieger settlement=" + settlement.StringId + " party=" + DescribeParty(party) + " reason=" + skip);
                    DetachPartyFromBesiegerCamp(party, context + " unsafe party at " + settlement.StringId + ": " + skip);
                    ShowClientSiegeError("unsafe-besieger-skip", settlement.StringId,
                        "[BT SIEGE] Unsafe besieger skipped at " + settlement.StringId + " (" + skip + ")");
                    continue;
                }

                desired.Add(party.StringId);
                // Logged when the legacy label differs from the resolved local id, meaning
                // resolution found the party under another local id.
                if (!string.IsNullOrEmpty(item.Label) && !string.Equals(item.Label, party.StringId, StringComparison.Ordinal))
                {
                    DiagnosticLog2.Expected(
                        "[SIEGE] " + context + ": resolved besieger settlement=" + settlement.StringId +
                        " legacy=" + item.Label + " local=" + party.StringId +
                        " syncId=" + item.Party.WorldPartySyncId + " kind=" + (WorldPartyKind)item.Party.WorldPartyKind +
                        " resolve=" + resolve);
                }
                if (party.BesiegerCamp != camp)
                {
                    try
                    {
                        // If assigning the camp throws, the party's besieger state is reset and
                        // the exception is rethrown, so it still leaves this method.
                        party.BesiegerCamp = camp;
                    }
                    catch
                    {
                        ForceResetPartyBesiegerCampState(party, context + " join failure at " + settlement.StringId);
                        throw;
                    }
                }
            }

            // Removal is skipped while any ref is unresolved; otherwise besiegers whose refs could
            // not yet be matched would look absent and be detached.
            if (unresolvedDesired > 0)
            {
                DiagnosticLog2.Info(
                    "[SIEGE] " + context + ": removal deferred settlement=" + settlement.StringId +
                    " unresolvedDesired=" + unresolvedDesired);
                return;
            }

            foreach (string partyId in GetBesiegerPartyIds(settlement.SiegeEvent))
            {
                if (desired.Contains(partyId))
                {
                    continue;
                }

                // Linear search over all mobile parties by id; missing parties and the local main
                // party are never detached here.
                MobileParty party = MobileParty.All.FirstOrDefault(p => string.Equals(p.StringId, partyId, StringComparison.Ordinal));
                if (party == null || party == MobileParty.MainParty)
                {
                    continue;
                }

                // Ghost parties stay attached for their visuals even when the host list does not
                // include them.
                if (CoopSession.GhostPartyIds.Contains(party.StringId))
                {
                    DiagnosticLog2.Info(
                        "[SIEGE] " + context + ": preserved ghost visual besieger during roster reconcile settlement=" +
                        settlement.StringId + " party=" + DescribeParty(party));
                    continue;
                }

                DetachPartyFromBesiegerCamp(party, context + " leave failure at " + settlement.StringId);
            }
        }

        /// <summary>
        /// Returns true when not a client, when the settlement is null, or when every ref resolves
        /// or is an intentional skip. Otherwise it counts unresolved refs, requests lord repairs
        /// where they qualify, and builds detail listing at most six missing entries. It logs,
        /// optionally messages the player and returns false.
        /// </summary>
        private bool TryEnsureClientSiegeRefsReadyForDefenderAdmission(Settlement settlement, string[] currentIds, BattlePartyRef[] currentRefs, string context, bool showPlayerMessage, out string detail)
        {
            detail = "";
            if (!CoopSession.IsClient || settlement == null)
            {
                return true;
            }

            int unresolved = 0;
            int repairRequests = 0;
            List<string> missing = new List<string>();
            foreach (SiegePartyRefItem item in BuildSiegePartyRefItems(currentRefs, currentIds))
            {
                string resolve;
                if (!TryResolveSiegeParty(item, out MobileParty _, out resolve))
                {
                    if (IsIntentionallySkippedSiegePartyResolve(resolve))
                    {
                        continue;
                    }

                    unresolved++;
                    bool lordCandidate = IsMissingLordSiegePartyRepairCandidate(item);
                    if (lordCandidate && RequestMissingSiegeLordRepair(settlement, item, resolve, context))
                    {
                        repairRequests++;
                    }
                    // Each missing entry reads kind:leaderHero:partyId:label:resolve, with "none"
                    // standing for empty fields.
                    missing.Add((lordCandidate ? "lord" : "party") + ":" + ValueOrNone(item.Party.LeaderHeroId) + ":" + ValueOrNone(item.Party.PartyId) + ":" + ValueOrNone(item.Label) + ":" + resolve);
                }
            }

            if (unresolved == 0)
            {
                return true;
            }

            detail = "unresolved=" + unresolved +
                " repairRequests=" + repairRequests +
                " missing=" + string.Join(",", missing.Take(6));
            DiagnosticLog2.Expected(
                "[SIEGE] Client: defender admission blocked settlement=" + settlement.StringId +
                " context=" + context + " detail=" + detail);
            if (showPlayerMessage)
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Could not enter that siege yet. Waiting for the host to resync the attackers.",
                    Color.FromUint(0xAAAAAAFF)));
            }
            return false;
        }

        /// <summary>
        /// Throttled per settlement, hero and party key, so each key gets at most one request per
        /// ClientMissingSiegeLordRepairIntervalSeconds. The next allowed time is stored before the
        /// call, so a request that fails also waits out the interval. Returns true only when
        /// LordPartySyncBehavior.Instance exists and reports the request as sent.
        /// </summary>
        private bool RequestMissingSiegeLordRepair(Settlement settlement, SiegePartyRefItem item, string resolve, string context)
        {
            if (!CoopSession.IsClient || settlement == null)
            {
                return false;
            }

            string heroId = item.Party.LeaderHeroId ?? "";
            // The party id falls back to the legacy label. With both the hero and party ids empty
            // there is nothing to request.
            string partyId = item.Party.PartyId ?? item.Label ?? "";
            if (string.IsNullOrEmpty(heroId) && string.IsNullOrEmpty(partyId))
            {
                return false;
            }

            string repairKey = settlement.StringId + "|" + heroId + "|" + partyId;
            DateTime now = DateTime.UtcNow;
            if (_nextClientMissingSiegeLordRepairUtc.TryGetValue(repairKey, out DateTime next) && now < next)
            {
                return false;
            }

            _nextClientMissingSiegeLordRepairUtc[repairKey] = now.AddSeconds(ClientMissingSiegeLordRepairIntervalSeconds);

            bool requested = LordPartySyncBehavior.Instance?.RequestFullSyncFromHost(
                heroId,
                partyId,
                settlement.StringId,
                "siege:" + context + ":" + resolve) == true;

            DiagnosticLog2.Expected("[SIEGE] Client: missing lord repair request settlement=" + settlement.StringId +
                " context=" + context +
                " requested=" + requested +
                " hero=" + heroId +
                " party=" + partyId +
                " resolve=" + resolve);
            return requested;
        }

        /// <summary>
        /// Only plain lord parties qualify: they need a leader hero id and WorldPartyKind 0, with
        /// no caravan, village or militia key set.
        /// </summary>
        private static bool IsMissingLordSiegePartyRepairCandidate(SiegePartyRefItem item)
        {
            BattlePartyRef r = item.Party;
            if (string.IsNullOrEmpty(r.LeaderHeroId))
            {
                return false;
            }
            if (r.WorldPartyKind != 0)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(r.CaravanOwnerHeroId) ||
                !string.IsNullOrEmpty(r.CaravanHomeSettlementId) ||
                !string.IsNullOrEmpty(r.VillageStringId) ||
                !string.IsNullOrEmpty(r.MilitiaHomeSettlementId))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// When the structured ref carries no key at all, the legacy id is copied into PartyId so
        /// the ref path of TryResolveSiegeParty can try it too.
        /// </summary>
        private static SiegePartyRefItem BuildSiegePartyRefItem(BattlePartyRef partyRef, string legacyPartyId)
        {
            if (!HasUsablePartyRef(partyRef) && !string.IsNullOrEmpty(legacyPartyId))
            {
                partyRef.PartyId = legacyPartyId;
            }

            return new SiegePartyRefItem(partyRef, legacyPartyId);
        }

        /// <summary>
        /// Pairs refs and legacy ids by index up to the longer array, and null arrays count as
        /// length zero. For example, 2 refs and 3 ids give 3 items, and the third gets a new empty
        /// ref whose PartyId is then taken from the third id. Items are produced lazily.
        /// </summary>
        private static IEnumerable<SiegePartyRefItem> BuildSiegePartyRefItems(BattlePartyRef[] partyRefs, string[] legacyPartyIds)
        {
            int count = Math.Max(partyRefs?.Length ?? 0, legacyPartyIds?.Length ?? 0);
            for (int i = 0; i < count; i++)
            {
                BattlePartyRef partyRef = i < partyRefs?.Length ? partyRefs[i] : new BattlePartyRef();
                string legacyPartyId = i < legacyPartyIds?.Length ? legacyPartyIds[i] : null;
                yield return BuildSiegePartyRefItem(partyRef, legacyPartyId);
            }
        }

        /// <summary>
        /// Tries the structured ref through PartyResolver, then the legacy string id. Hits on the
        /// main party or a ghost party fail with "local-main-party" or "ghost-party". A failed ref
        /// path keeps its block reason unless the legacy path succeeds or sets its own reason. If
        /// neither path had anything to try, the result is "no-match-keys".
        /// </summary>
        private static bool TryResolveSiegeParty(SiegePartyRefItem item, out MobileParty party, out string resolve)
        {
            party = null;
            resolve = "none";
            if (TaleWorlds.CampaignSystem.Campaign.Current == null)
            {
                resolve = "campaign-null";
                return false;
            }

            BattlePartyRef r = item.Party;
            if (HasUsablePartyRef(r))
            {
                PartyResolver.ResolutionResult resolution = PartyResolver.ResolveDetailed(
                    r.WorldPartySyncId,
                    r.WorldPartyKind,
                    r.PartyId,
                    r.LeaderHeroId,
                    r.CaravanOwnerHeroId,
                    r.CaravanHomeSettlementId,
                    r.VillageStringId,
                    r.MilitiaHomeSettlementId);
                if (resolution.ResolvedParty != null && resolution.ResolvedParty != MobileParty.MainParty)
                {
                    if (CoopSession.GhostPartyIds.Contains(resolution.ResolvedParty.StringId))
                    {
                        resolve = "ghost-party";
                        return false;
                    }
                    party = resolution.ResolvedParty;
                    resolve = resolution.GetResolutionKind();
                    return true;
                }

                resolve = resolution.ResolvedParty == MobileParty.MainParty ? "local-main-party" : resolution.GetBlockReason();
            }

            if (!string.IsNullOrEmpty(item.Label))
            {
                MobileParty legacy = TaleWorlds.CampaignSystem.Campaign.Current.MobileParties
                    .FirstOrDefault(p => string.Equals(p.StringId, item.Label, StringComparison.Ordinal));
                if (legacy == MobileParty.MainParty)
                {
                    resolve = "local-main-party";
                    return false;
                }
                if (legacy != null && CoopSession.GhostPartyIds.Contains(legacy.StringId))
                {
                    resolve = "ghost-party";
                    return false;
                }
                if (legacy != null)
                {
                    party = legacy;
                    resolve = "legacy-stringid";
                    return true;
                }
            }

            if (resolve == "none")
            {
                resolve = "no-match-keys";
            }
            return false;
        }

        /// <summary>
        /// These two reasons mark parties that were deliberately left out, so callers neither count
        /// them as unresolved nor request repairs for them.
        /// </summary>
        private static bool IsIntentionallySkippedSiegePartyResolve(string resolve)
        {
            return string.Equals(resolve, "local-main-party", StringComparison.Ordinal) ||
                string.Equals(resolve, "ghost-party", StringComparison.Ordinal);
        }

        /// <summary>
        /// A ref counts as usable when any one key is set: a nonzero sync id or any non-empty id
        /// string.
        /// </summary>
        private static bool HasUsablePartyRef(BattlePartyRef partyRef)
        {
            return partyRef.WorldPartySyncId != 0 ||
                !string.IsNullOrEmpty(partyRef.PartyId) ||
                !string.IsNullOrEmpty(partyRef.LeaderHeroId) ||
                !string.IsNullOrEmpty(partyRef.CaravanOwnerHeroId) ||
                !string.IsNullOrEmpty(partyRef.CaravanHomeSettlementId) ||
                !string.IsNullOrEmpty(partyRef.VillageStringId) ||
                !string.IsNullOrEmpty(partyRef.MilitiaHomeSettlementId);
        }

        private static string DescribeSiegePartyRef(SiegePartyRefItem item)
        {
            return "legacy=" + ValueOrNone(item.Label) +
                " partyId=" + ValueOrNone(item.Party.PartyId) +
                " syncId=" + item.Party.WorldPartySyncId + " kind=" + (WorldPartyKind)item.Party.WorldPartyKind +
                " leader=" + ValueOrNone(item.Party.LeaderHeroId);
        }

        private static string ValueOrNone(string value)
        {
            return !string.IsNullOrEmpty(value) ? value : "none";
        }

        /// <summary>
        /// Drops any pending start and preserves merged-siege context first; leaving a merged siege
        /// turns on main-party teardown. If ShouldDeferClientSiegeEndApply says to wait, only menu
        /// cleanup runs now and the settlement is queued for ProcessPendingClientSiegeEndApplies,
        /// along with its teardown flag. Otherwise the cached snapshots are cleared and teardown
        /// runs at once.
        /// </summary>
        private void ApplySiegeEndedOnClient(string settlementStringId, bool allowMainPartyTeardown = false)
        {
            _pendingSiegeStarts.Remove(settlementStringId);
            PreserveClientMergedSiegeInterruptionContextForTerminalCleanup(settlementStringId, "siege-ended");
            if (TryLeaveClientMergedSiegeForTerminalEvidence(settlementStringId, "siege-ended"))
            {
                allowMainPartyTeardown = true;
            }

            if (ShouldDeferClientSiegeEndApply(settlementStringId, out string deferReason))
            {
                TryApplyClientPostSiegeMenuSafetyCleanup(settlementStringId, "ApplySiegeEndedOnClient:deferred:" + deferReason, allowMainPartyTeardown);
                if (allowMainPartyTeardown)
                {
                    _pendingClientSiegeEndMainPartyTeardowns.Add(settlementStringId);
                }

                // HashSet.Add returns false for a settlement already queued, so the deferral is
                // logged once per pending settlement.
                if (_pendingClientSiegeEndApplies.Add(settlementStringId))
                {
                    DiagnosticLog2.Expected(
                        "[SIEGE] Client: deferred siege-end teardown settlement=" + settlementStringId + " reason=" + deferReason);
                }
                return;
            }

            // Cached snapshot state is cleared only on this immediate path; the deferred path does
            // not clear it here.
            _activeSiegeSnapshots.Remove(settlementStringId);
            _clientGhostVisualSnapshotIds.Remove(settlementStringId);
            ApplySiegeEndedOnClientNow(settlementStringId, "ApplySiegeEndedOnClient", allowMainPartyTeardown);
            TryRunClientInterruptedMergedSiegeTerminalCleanup(settlementStringId, "siege-ended");
        }

        /// <summary>
        /// Retries queued siege-end teardowns, iterating a copy because entries are removed in the
        /// loop. Settlements that must still wait get another menu cleanup with their recorded
        /// teardown flag and stay queued. Ready ones are dequeued, their teardown flag is consumed
        /// and passed on, and they are torn down.
        /// </summary>
        private void ProcessPendingClientSiegeEndApplies()
        {
            if (!CoopSession.IsClient || _pendingClientSiegeEndApplies.Count == 0)
            {
                return;
            }

            foreach (string settlementStringId in _pendingClientSiegeEndApplies.ToList())
            {
                if (ShouldDeferClientSiegeEndApply(settlementStringId, out string deferReason))
                {
                    bool keepMainPartyTeardown = _pendingClientSiegeEndMainPartyTeardowns.Contains(settlementStringId);
                    TryApplyClientPostSiegeMenuSafetyCleanup(
                        settlementStringId,
                        "ProcessPendingClientSiegeEndApplies:deferred:" + deferReason,
                        keepMainPartyTeardown);
                    continue;
                }

                _pendingClientSiegeEndApplies.Remove(settlementStringId);
                bool hadMainPartyTeardown = _pendingClientSiegeEndMainPartyTeardowns.Remove(settlementStringId);
                ApplySiegeEndedOnClientNow(settlementStringId, "DeferredSiegeEndApply", hadMainPartyTeardown);
                TryRunClientInterruptedMergedSiegeTerminalCleanup(settlementStringId, "deferred-siege-ended");
                DiagnosticLog2.Expected(
                    "[SIEGE] Client: applied deferred siege-end teardown settlement=" + settlementStringId);
            }
        }
    }
}
