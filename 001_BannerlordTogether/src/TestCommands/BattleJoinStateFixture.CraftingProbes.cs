/*
 * Diagnostic probes for crafting replication, the daily crafting-order tick, settlement claimant
 * decisions for the remote synthetic clan, quarantine cleanup of stale lord parties and party-id
 * resolution. Each probe builds an OperationStatus from a short status word plus a
 * semicolon-separated key=value detail in ObservedValue. The boolean probes return true in every
 * outcome except a failed crafted-design build, so callers must read the status word for the
 * verdict. The crafting-tick, claimant and stale-entity probes change live campaign state
 * (crafting slots, private settlement fields, clan kingdom and mercenary state, quarantine and
 * registry entries) and undo those changes in finally blocks. The stale-entity probe stores its
 * first result in static fields and replays it on later calls.
 */
namespace TestCommands
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using TaleWorlds.CampaignSystem;
    using TaleWorlds.CampaignSystem.CampaignBehaviors;
    using TaleWorlds.CampaignSystem.CraftingSystem;
    using TaleWorlds.CampaignSystem.Party;
    using TaleWorlds.CampaignSystem.Roster;
    using TaleWorlds.CampaignSystem.Settlements;
    using TaleWorlds.Core;
    using TaleWorlds.Library;
    using TaleWorlds.ObjectSystem;

    internal static partial class BattleJoinStateFixture
    {
        /// <summary>
        /// Second argument to MBRandom.SetSeed in the crafting-tick probe, paired with the seed
        /// from FindLowProbeSeed.
        /// </summary>
        private const uint HashSeedBase = 0x59DA0438u;

        /// <summary>
        /// Set by CacheResult once RunStaleEntityProbe has produced any outcome, including invalid
        /// ones; while it is set, the probe returns CachedResult without running again.
        /// </summary>
        private static bool HasCachedResult;

        /// <summary>
        /// The stored stale-entity result; it is meaningful only when HasCachedResult is true.
        /// </summary>
        private static OperationStatus CachedResult;

        /// <summary>
        /// Used as the design key when building the replicated craft, and looked up as an item id
        /// by ResolveTestCraft.
        /// </summary>
        private const string ClientCraftTestKey = "bt_clientcraft_test";

        /// <summary>
        /// Builds the test crafted design, reconstructs and registers it locally,
        /// sends the definition to the other peers and reports whether the local
        /// item resolved.
        /// </summary>
        private static bool ReplicateCraftedItem(out OperationStatus result, out string error)
        {
            // The out parameter must be assigned on every path; the exception path leaves it empty
            // and reports the failure through result instead.
            error = "";
            try
            {
                BannerlordTogether.CraftedItemReplication.Definition definition;
                // This is the only path that returns false, and it sets both an unavailable result
                // and an error message.
                if (!TryBuildTestDefinition(ClientCraftTestKey, out definition))
                {
                    result = BuildUnavailableResult("");
                    error = "could not build crafted design";
                    return false;
                }
                // Reconstruction and registration happen locally before anything is sent, so
                // localResolved reflects only this peer's object manager.
                bool localResolved = BannerlordTogether.CraftedItemReplication.ReconstructAndRegister(definition);
                // When no behavior instance exists, nothing is sent, but the status is still
                // "replicated", so localResolved and the log line are the only evidence of what
                // happened.
                BannerlordTogether.CraftedItemReplicationBehavior.Instance?.SendDefinition(definition);
                result = BuildStringResult("replicated");
                // A definition with four piece ids that resolved locally gives a value like
                // "itemId=<id>;pieces=4;localResolved=True". A null PieceIds array counts as 0.
                result.ObservedValue = string.Format(
                    "itemId={0};pieces={1};localResolved={2}",
                    definition.ItemId,
                    definition.PieceIds?.Length ?? 0,
                    localResolved);
                global::Diagnostics.DiagnosticLog2.WriteLine("[CRAFTED-REPL] test replicate -> " + result.ObservedValue);
            }
            catch (Exception ex)
            {
                // Exceptions from building, reconstruction or sending become an "exception" status
                // with the type name and message, and the method still returns true.
                result = BuildStringResult("exception");
                result.ObservedValue = ex.GetType().Name + ":" + ex.Message;
            }
            return true;
        }

        /// <summary>
        /// Reports whether the test crafted item id resolves to a registered item.
        /// </summary>
        private static bool ResolveTestCraft(out OperationStatus result)
        {
            ItemObject item = MBObjectManager.Instance.GetObject<ItemObject>(ClientCraftTestKey);
            // The cast to object makes this a plain reference null check that does not go through
            // any equality operator defined on the item type.
            result = BuildStringResult((object)item != null ? "resolved" : "missing");
            result.ObservedValue = "item=" + (item?.StringId ?? "null");
            // Logs RawValue rather than ObservedValue, so the log line carries the status word and
            // not the item id.
            global::Diagnostics.DiagnosticLog2.WriteLine("[CRAFTED-REPL] host resolves test craft -> " + result.RawValue);
            return true;
        }

        /// <summary>
        /// Runs CraftingCampaignBehavior.DailyTick for the first town with order
        /// owner candidates while those candidates' settlements are temporarily
        /// cleared, under a fixed random seed. Crafting slots, settlements and the
        /// random state are restored afterwards.
        /// </summary>
        private static bool ProbeDailyCraftingTick(out OperationStatus result)
        {
            // Without the crafting behavior the probe reports invalid and touches no state.
            CraftingCampaignBehavior craftingBehavior = Campaign.Current?.GetCampaignBehavior<CraftingCampaignBehavior>();
            if (craftingBehavior == null)
            {
                result = BuildStringResult("invalid");
                result.ObservedValue = "CraftingCampaignBehavior missing";
                return true;
            }
            // DailyTick, InitializeLists and the two settlement backing fields are private, so
            // they are reached through reflection. Writing the fields directly bypasses any
            // property logic when the probe clears and restores them.
            MethodInfo dailyTick = typeof(CraftingCampaignBehavior).GetMethod(
                "DailyTick",
                BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo initializeLists = typeof(CraftingCampaignBehavior).GetMethod(
                "InitializeLists",
                BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo heroSettlementField = typeof(Hero).GetField(
                "_stayingInSettlement",
                BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo partySettlementField = typeof(MobileParty).GetField(
                "_currentSettlement",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (dailyTick == null || initializeLists == null || heroSettlementField == null || partySettlementField == null)
            {
                result = BuildStringResult("invalid");
                // For example, if only InitializeLists is missing, the detail reads "reflection
                // missing dailyTick=1;initialize=0;heroSettlement=1;partySettlement=1".
                result.ObservedValue = string.Format(
                    "reflection missing dailyTick={0};",
                    dailyTick != null ? 1 : 0)
                    + string.Format("initialize={0};", initializeLists != null ? 1 : 0)
                    + string.Format("heroSettlement={0};", heroSettlementField != null ? 1 : 0)
                    + string.Format("partySettlement={0}", partySettlementField != null ? 1 : 0);
                return true;
            }
            // If the order table has not been populated yet, InitializeLists fills it so that the
            // town loop has entries to walk.
            if (craftingBehavior.CraftingOrders.Count == 0)
            {
                initializeLists.Invoke(craftingBehavior, Array.Empty<object>());
            }
            // The random state is captured before any seeding, so that the finally block can put
            // the global generator back after the fixed-seed tick.
            if (!CaptureRandomState(
                    out MBFastRandom savedRandom,
                    out RandomSeedScope savedScope,
                    out string captureError))
            {
                result = BuildStringResult("invalid");
                result.ObservedValue = captureError;
                return true;
            }
            // Towns are sorted by StringId so the same town is chosen on every run. Only the first
            // qualifying town is probed, because every path inside the try returns.
            foreach (var townOrders in craftingBehavior.CraftingOrders.OrderBy(p0 => p0.Key.StringId))
            {
                Town town = townOrders.Key;
                Settlement targetSettlement = town.Settlement;
                if (targetSettlement == null)
                {
                    continue;
                }
                // Owner candidates are heroes without a party who are staying in this settlement,
                // plus parties with a leader hero that are currently in it. Both lists are sorted
                // by StringId for determinism.
                var heroes = targetSettlement.HeroesWithoutParty.Where(p0 => p0 != null && p0.StayingInSettlement == targetSettlement)
                    .OrderBy(p0 => p0.StringId)
                    .ToList();
                var parties = targetSettlement.Parties.Where(p0 => p0 != null && p0.LeaderHero != null && p0.CurrentSettlement == targetSettlement)
                    .OrderBy(p0 => p0.StringId)
                    .ToList();
                // Towns with no candidates are skipped before any state is saved or changed.
                if (heroes.Count == 0 && parties.Count == 0)
                {
                    continue;
                }
                // Every town's slot array is cloned, not only the target's, because the next step
                // clears the slots of all towns.
                var savedSlots = craftingBehavior.CraftingOrders.Select(p0 => new KeyValuePair<
                    CraftingCampaignBehavior.CraftingOrderSlots,
                    CraftingOrder[]>(p0.Value, (CraftingOrder[])p0.Value.Slots.Clone())).ToList();
                // Settlement values are read from the raw fields so the finally block can write
                // back exactly what was stored, including null.
                var savedHeroSettlements = heroes.Select(p0 => new KeyValuePair<Hero, Settlement>(p0, (Settlement)heroSettlementField.GetValue(p0))).ToList();
                var savedPartySettlements = parties.Select(p0 => new KeyValuePair<MobileParty, Settlement>(p0, (Settlement)partySettlementField.GetValue(p0))).ToList();
                try
                {
                    foreach (var slots in savedSlots)
                    {
                        ClearCraftingSlots(slots.Key);
                    }
                    // A settlement hero is preferred as owner. If there is none, the earlier skip
                    // guarantees that parties has at least one entry, so parties[0] exists.
                    Hero orderOwner = heroes.FirstOrDefault() ?? parties[0].LeaderHero;
                    // One town order is created per slot of the target town, so its slots hold
                    // orders owned by the chosen candidate when the tick runs.
                    for (int slotIndex = 0; slotIndex < townOrders.Value.Slots.Length; slotIndex++)
                    {
                        craftingBehavior.CreateTownOrder(orderOwner, slotIndex);
                    }
                    // If CreateTownOrder filled no slot, the probe reports invalid; the finally
                    // block still restores slots, settlements and randomness.
                    if (!townOrders.Value.Slots.Any(p0 => p0 != null))
                    {
                        result = BuildStringResult("invalid");
                        result.ObservedValue = "failed to create deterministic crafting orders town=" + town.StringId;
                        return true;
                    }
                    uint seed = FindLowProbeSeed();
                    // The generator is seeded only after orders are created, so only DailyTick
                    // runs under the probe seed.
                    MBRandom.SetSeed(seed, HashSeedBase);
                    // Clearing the settlement fields leaves every order-owner candidate with no
                    // current settlement while the tick replaces crafting orders.
                    foreach (var hero in heroes)
                    {
                        heroSettlementField.SetValue(hero, null);
                    }
                    foreach (var party in parties)
                    {
                        partySettlementField.SetValue(party, null);
                    }

                    // Invoke wraps any exception thrown inside DailyTick in a
                    // TargetInvocationException, which the first catch unwraps.
                    dailyTick.Invoke(craftingBehavior, Array.Empty<object>());

                    // If the tick finishes, the probe reports the passing status with the town,
                    // the candidate count and the seed used.
                    result = BuildStringResult("safe");
                    result.ObservedValue = "path=CraftingCampaignBehavior.DailyTick->ReplaceCraftingOrder->CreateTownOrder;"
                        + string.Format("town={0};ownerCandidates={1};", town.StringId, heroes.Count + parties.Count)
                        + string.Format("seed={0};result=completed", seed);
                    return true;
                }
                catch (TargetInvocationException invocationEx) when (invocationEx.InnerException != null)
                {
                    result = BuildStringResult("exception");
                    result.ObservedValue = "path=CraftingCampaignBehavior.DailyTick->ReplaceCraftingOrder->CreateTownOrder;"
                        + string.Format("town={0};ownerCandidates={1};", town.StringId, heroes.Count + parties.Count)
                        + "invalid=order-owner-current-settlement-null;ex="
                        + invocationEx.InnerException.GetType().Name + ":" + invocationEx.InnerException.Message;
                    return true;
                }
                catch (Exception ex)
                {
                    result = BuildStringResult("exception");
                    result.ObservedValue = "path=CraftingCampaignBehavior.DailyTick->ReplaceCraftingOrder->CreateTownOrder;"
                        + string.Format("town={0};ownerCandidates={1};", town.StringId, heroes.Count + parties.Count)
                        + "invalid=order-owner-current-settlement-null;ex="
                        + ex.GetType().Name + ":" + ex.Message;
                    return true;
                }
                finally
                {
                    // Settlements are restored first, then every town's slots from the clones,
                    // then the random state. This runs before any of the returns above takes
                    // effect.
                    foreach (var heroSettlement in savedHeroSettlements)
                    {
                        heroSettlementField.SetValue(heroSettlement.Key, heroSettlement.Value);
                    }
                    foreach (var partySettlement in savedPartySettlements)
                    {
                        partySettlementField.SetValue(partySettlement.Key, partySettlement.Value);
                    }
                    foreach (var slots in savedSlots)
                    {
                        FillCraftingSlots(slots.Key, slots.Value);
                    }
                    RestoreRandomState(savedRandom, savedScope);
                }
            }
            // Reached only when every town was skipped for lacking a settlement or owner
            // candidates; no state was changed in that case.
            result = BuildStringResult("invalid");
            result.ObservedValue = "no town with crafting order owner candidates found";
            return true;
        }

        /// <summary>
        /// Temporarily places the remote synthetic clan in a kingdom that owns a
        /// fief, with no faction mid-settlement, and checks that a settlement
        /// claimant decision for that fief neither lists the clan as a candidate
        /// nor gives it non-neutral support. The clan's state is restored afterwards.
        /// </summary>
        private static bool ProbeRemoteClanSettlement(out OperationStatus result)
        {
            // Both checks run before any clan state is read or changed, so a missing or
            // non-synthetic clan ends the probe without side effects.
            Clan remoteClan = global::BannerlordTogether.Marriage.RemoteClanSync.FindRemoteClan();
            if (remoteClan == null)
            {
                result = BuildStringResult("invalid");
                result.ObservedValue = "remote synthetic clan not found";
                return true;
            }
            if (!global::BannerlordTogether.Marriage.RemoteClanSync.IsRemoteKey(remoteClan.StringId))
            {
                result = BuildStringResult("invalid");
                result.ObservedValue = "remote clan is not synthetic id=" + remoteClan.StringId;
                return true;
            }
            // The clan's private mid-settlement field is cleared and restored through reflection.
            FieldInfo midSettlementField = typeof(Clan).GetField(
                "_midSettlement",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (midSettlementField == null)
            {
                result = BuildStringResult("invalid");
                result.ObservedValue = "reflection missing Clan._midSettlement";
                return true;
            }
            // Picks the ordinal-first town or castle whose owner clan is neither the remote clan
            // nor the player clan and belongs to a kingdom, so the result does not depend on
            // collection order.
            Settlement fief = Settlement.All.Where(p0 => (p0.IsTown || p0.IsCastle)
                    && p0.OwnerClan != null
                    && p0.OwnerClan != remoteClan
                    && p0.OwnerClan != Clan.PlayerClan
                    && p0.OwnerClan.Kingdom != null)
                .OrderBy(p0 => p0.StringId, StringComparer.Ordinal).FirstOrDefault();
            // The null-conditional chain also covers the case where no settlement matched.
            if (fief?.OwnerClan?.Kingdom == null)
            {
                result = BuildStringResult("invalid");
                result.ObservedValue = "no clean non-player kingdom fief found";
                return true;
            }
            Kingdom targetKingdom = fief.OwnerClan.Kingdom;
            // Every value that the probe or the calls below may change is captured here so that
            // the finally block can write it back.
            Kingdom originalKingdom = remoteClan.Kingdom;
            bool wasMercenary = remoteClan.IsUnderMercenaryService;
            int originalAwardMultiplier = remoteClan.MercenaryAwardMultiplier;
            CampaignTime originalStayUntil = remoteClan.ShouldStayInKingdomUntil;
            CampaignTime originalLastFactionChange = remoteClan.LastFactionChangeTime;
            float originalInfluence = remoteClan.Influence;
            var originalMidSettlement = midSettlementField.GetValue(remoteClan);
            try
            {
                // Mercenary service is ended before the kingdom is reassigned, so the clan joins
                // the target kingdom as a regular member.
                if (remoteClan.IsUnderMercenaryService)
                {
                    remoteClan.EndMercenaryService(true);
                }
                remoteClan.Kingdom = targetKingdom;
                // With the mid settlement cleared, the clan has no faction mid-settlement while
                // the decision evaluates it.
                midSettlementField.SetValue(remoteClan, null);
                // The decision is proposed by the target kingdom's ruling clan for the chosen
                // fief, with the two remaining constructor arguments passed as null.
                var decision = new TaleWorlds.CampaignSystem.Election.SettlementClaimantDecision(
                    targetKingdom.RulingClan,
                    fief,
                    null,
                    null);
                // Checks whether the remote clan appears among the claimant outcomes the decision
                // generates on its own.
                bool candidateIncluded = decision.DetermineInitialCandidates().OfType<TaleWorlds.CampaignSystem.Election.SettlementClaimantDecision.ClanAsDecisionOutcome>()
                    .ToList()
                    .Any(p0 => p0.Clan == remoteClan);
                // An outcome for the remote clan is built directly, so support can be measured
                // even when the clan was not made a candidate.
                var outcome = new TaleWorlds.CampaignSystem.Election.SettlementClaimantDecision.ClanAsDecisionOutcome(
                    remoteClan);
                float support = decision.DetermineSupport(remoteClan, outcome);
                // Support counts as neutral only when it is finite and within 0.001 of zero. For
                // example, 0.0005 is neutral, while 0.01 or NaN is not.
                bool neutral = !float.IsNaN(support) && !float.IsInfinity(support)
                    && Math.Abs(support) <= 0.001f;
                if (!candidateIncluded && neutral)
                {
                    result = BuildStringResult("safe");
                    result.ObservedValue = "path=SettlementClaimantDecision.DetermineSupport->"
                        + "DefaultSettlementValueModel.GeographicalAdvantageForFaction;"
                        + "settlement=" + fief.StringId + ";kingdom=" + targetKingdom.StringId + ";"
                        + "remoteClan=" + remoteClan.StringId + ";"
                        + string.Format("candidateIncluded=0;support={0:0.###};result=safe", support);
                    return true;
                }
                // When the clan is a candidate, the status names that first, even if support is
                // also non-neutral.
                result = BuildStringResult(candidateIncluded ? "candidate-included" : "support-non-neutral");
                result.ObservedValue = "path=SettlementClaimantDecision.DetermineSupport->"
                    + "DefaultSettlementValueModel.GeographicalAdvantageForFaction;"
                    + "settlement=" + fief.StringId + ";kingdom=" + targetKingdom.StringId + ";"
                    + "remoteClan=" + remoteClan.StringId + ";"
                    + string.Format(
                        "candidateIncluded={0};support={1:0.###};",
                        candidateIncluded ? 1 : 0,
                        support)
                    + "remoteFactionMid="
                    + (remoteClan.FactionMidSettlement?.StringId ?? "null");
                return true;
            }
            catch (NullReferenceException nullEx)
            {
                result = BuildStringResult("exception");
                result.ObservedValue = "path=SettlementClaimantDecision.DetermineSupport->"
                    + "DefaultSettlementValueModel.GeographicalAdvantageForFaction;"
                    + "settlement=" + fief.StringId + ";kingdom=" + targetKingdom.StringId + ";"
                    + "remoteClan=" + remoteClan.StringId + ";remoteFactionMid="
                    + (remoteClan.FactionMidSettlement?.StringId ?? "null")
                    + ";ex=" + nullEx.GetType().Name + ":" + nullEx.Message;
                return true;
            }
            catch (Exception ex)
            {
                result = BuildStringResult("exception");
                result.ObservedValue = "path=SettlementClaimantDecision.DetermineSupport->"
                    + "DefaultSettlementValueModel.GeographicalAdvantageForFaction;"
                    + "settlement=" + fief.StringId + ";kingdom=" + targetKingdom.StringId + ";"
                    + "remoteClan=" + remoteClan.StringId + ";remoteFactionMid="
                    + (remoteClan.FactionMidSettlement?.StringId ?? "null")
                    + ";ex=" + ex.GetType().Name + ":" + ex.Message;
                return true;
            }
            finally
            {
                // Any mercenary service active at this point is ended before the original kingdom
                // is restored.
                if (remoteClan.IsUnderMercenaryService)
                {
                    remoteClan.EndMercenaryService(true);
                }
                remoteClan.Kingdom = originalKingdom;
                remoteClan.MercenaryAwardMultiplier = originalAwardMultiplier;
                remoteClan.ShouldStayInKingdomUntil = originalStayUntil;
                // Mercenary service is restarted only when the clan had it and now has a kingdom
                // again.
                if (wasMercenary && remoteClan.Kingdom != null)
                {
                    remoteClan.StartMercenaryService();
                }
                // Influence and the last faction-change time are written after the kingdom and
                // service changes, so the captured values overwrite whatever those calls set.
                remoteClan.Influence = originalInfluence;
                remoteClan.LastFactionChangeTime = originalLastFactionChange;
                midSettlementField.SetValue(remoteClan, originalMidSettlement);
            }
        }

        /// <summary>
        /// Client-only probe whose result is cached after the first run: creates a
        /// known-bad and a protected shell lord party, quarantines both, runs the
        /// quarantine watchdog and checks that only the bad party was cleaned up
        /// while the protected one kept its leader, members and tracking.
        /// </summary>
        private static bool RunStaleEntityProbe(out OperationStatus result)
        {
            // Once any outcome has been cached, it is returned as is and no parties are created
            // again.
            if (HasCachedResult)
            {
                result = CachedResult;
                return true;
            }
            // Every early exit caches its result as well, so a probe first run on a host keeps
            // reporting invalid while the cache flag stays set.
            if (!BannerlordTogether.CoopSession.IsClient)
            {
                result = BuildStringResult("invalid");
                result.ObservedValue = "client-only probe";
                CacheResult(result);
                return true;
            }
            if (Campaign.Current == null || MobileParty.MainParty == null)
            {
                result = BuildStringResult("invalid");
                result.ObservedValue = "campaign or main party missing";
                CacheResult(result);
                return true;
            }
            BannerlordTogether.BattleSyncBehavior battleSync = BannerlordTogether.BattleSyncBehavior.Instance;
            if (battleSync == null)
            {
                result = BuildStringResult("invalid");
                result.ObservedValue = "battle sync behavior not active";
                CacheResult(result);
                return true;
            }
            // Both shell parties are created before anything is checked, so a failure of either
            // one can be cleaned up together.
            bool badCreated = CreateShellLordParty(
                "bt_e2e_stale_bad",
                out MobileParty badParty,
                out Hero badHero,
                out string badCreateDetail);
            bool protectedCreated = CreateShellLordParty(
                "bt_e2e_stale_protected",
                out MobileParty protectedParty,
                out Hero protectedHero,
                out string protectedCreateDetail);
            // This exit happens before the try, so the finally block does not run. Both shells are
            // removed here, including one that may have been created successfully.
            if (!badCreated || !protectedCreated)
            {
                result = BuildStringResult("invalid");
                result.ObservedValue = "createBad=" + badCreateDetail + ";createProtected=" + protectedCreateDetail;
                RemoveLordShell(badParty, badHero);
                RemoveLordShell(protectedParty, protectedHero);
                CacheResult(result);
                return true;
            }
            // The battle id used both for the protected party's battle membership and for the
            // quarantine entries.
            uint battleId = 0x59D89563u;
            try
            {
                // Only the bad party loses its leadership. The checks below then expect it to be
                // cleaned up while the protected party keeps its leader.
                ClearPartyLeadership(badParty);
                // Both parties are registered under their hero id, or an empty string when the
                // hero is null, so the watchdog can find them in the registry.
                global::BannerlordTogether.Diagnostics.PartyRegistry.Register(badHero?.StringId ?? "", badParty.StringId);
                global::BannerlordTogether.Diagnostics.PartyRegistry.Register(protectedHero?.StringId ?? "", protectedParty.StringId);
                // The protected party is added to battle membership and then excluded. The pass
                // condition later requires it to be both tracked and excluded.
                global::Diagnostics.BattleMembership.AddParty(battleId, protectedParty);
                global::Diagnostics.BattleMembership.Exclude(protectedParty.StringId);
                bool badQuarantined = MarkShellQuarantined(battleSync, badParty, 0x59D89563u, "e2e-known-bad", out string badQuarantineDetail);
                bool protectedQuarantined = MarkShellQuarantined(battleSync, protectedParty, battleId, "e2e-protected", out string protectedQuarantineDetail);
                if (!badQuarantined || !protectedQuarantined)
                {
                    result = BuildStringResult("invalid");
                    result.ObservedValue = "quarantineBad=" + badQuarantineDetail + ";quarantineProtected=" + protectedQuarantineDetail;
                    CacheResult(result);
                    return true;
                }
                // The watchdog runs once, and the state it leaves behind is inspected directly
                // afterwards.
                if (!RunQuarantineWatchdog(battleSync, out string watchdogDetail))
                {
                    result = BuildStringResult("invalid");
                    result.ObservedValue = "watchdog=" + watchdogDetail;
                    CacheResult(result);
                    return true;
                }

                bool badActive = IsPartyInCampaign(badParty);
                bool protectedActive = IsPartyInCampaign(protectedParty);
                bool badCleaned = !badActive;
                // -1 marks a party or roster that is null, keeping it apart from a roster that is
                // present but empty.
                int badMembers = badParty?.MemberRoster?.TotalManCount ?? -1;
                int protectedMembers = protectedParty?.MemberRoster?.TotalManCount ?? -1;
                bool protectedHasLeader = protectedParty?.LeaderHero != null;
                bool protectedHasMembers = protectedMembers > 0;
                bool protectedFrozen = protectedParty != null && global::Diagnostics.BattleMembership.IsExcluded(protectedParty.StringId);
                bool protectedTracked = protectedParty != null && global::Diagnostics.BattleMembership.IsTrackedParty(protectedParty.StringId);
                // Each flag is written as 1 or 0, and missing leader ids are formatted through
                // DescribeOrNone, so the detail has the same keys in every outcome.
                string detail = string.Format("badCleaned={0};badActive={1};", badCleaned ? 1 : 0, badActive ? 1 : 0)
                    + string.Format("protectedActive={0};badLeader={1};", protectedActive ? 1 : 0, DescribeOrNone(badParty?.LeaderHero?.StringId ?? ""))
                    + string.Format("badMembers={0};badPrisoners={1};", badMembers, badParty?.PrisonRoster?.TotalManCount ?? -1)
                    + string.Format("protectedLeader={0};protectedMembers={1};", DescribeOrNone(protectedParty?.LeaderHero?.StringId ?? ""), protectedMembers)
                    + string.Format("protectedFrozen={0};", protectedFrozen ? 1 : 0)
                    + string.Format("protectedBattleTracked={0}", protectedTracked ? 1 : 0);
                // All six conditions must hold to pass. Any other combination reports "stale"
                // together with the full detail.
                if (badCleaned && protectedActive && protectedHasLeader && protectedHasMembers && protectedFrozen && protectedTracked)
                {
                    result = BuildStringResult("safe");
                    result.ObservedValue = detail + ";result=safe";
                    CacheResult(result);
                    return true;
                }
                result = BuildStringResult("stale");
                result.ObservedValue = detail;
                CacheResult(result);
                return true;
            }
            catch (Exception ex)
            {
                result = BuildStringResult("exception");
                result.ObservedValue = "ex=" + ex.GetType().Name + ":" + ex.Message;
                CacheResult(result);
                return true;
            }
            finally
            {
                // Cleanup runs in reverse dependency order: quarantine entries first, then battle
                // membership, then registry aliases, and finally the shell parties and heroes
                // themselves.
                RemoveQuarantineEntry(battleSync, badParty?.StringId ?? "");
                RemoveQuarantineEntry(battleSync, protectedParty?.StringId ?? "");
                global::Diagnostics.BattleMembership.RemovePartyEverywhere(protectedParty?.StringId ?? "");
                if (badParty != null)
                {
                    global::BannerlordTogether.Diagnostics.PartyRegistry.RemoveByAlias(badParty.StringId);
                }
                if (protectedParty != null)
                {
                    global::BannerlordTogether.Diagnostics.PartyRegistry.RemoveByAlias(protectedParty.StringId);
                }
                RemoveLordShell(badParty, badHero);
                RemoveLordShell(protectedParty, protectedHero);
            }
        }

        /// <summary>
        /// The result is stored before the flag is set, so the flag never points at an unassigned
        /// result.
        /// </summary>
        private static void CacheResult(OperationStatus result)
        {
            CachedResult = result;
            HasCachedResult = true;
        }

        /// <summary>
        /// Strips the suffix from the hero id before lookup, and reports the stripped id, the
        /// resolver's detail and the resolved party's id, which is empty when no party was found.
        /// </summary>
        private static OperationStatus ResolvePartyProbe(string partyId, string heroId)
        {
            string strippedHeroId = StripPartyIdSuffix(heroId);
            MobileParty party = FindPartyForIds(partyId, strippedHeroId, out string resolveDetail);
            return BuildStringResult(
                party == null ? "missing" : "present",
                "party=" + partyId + ";hero=" + strippedHeroId + ";resolve=" + resolveDetail + ";resolvedParty=" + party?.StringId);
        }
    }
}
