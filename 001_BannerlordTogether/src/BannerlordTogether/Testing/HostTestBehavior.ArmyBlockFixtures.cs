/*
 * Supplies fixtures for host-side end-to-end tests: settlement lookups cached in fields, queue
 * helpers, and scans of Campaign.Current.MobileParties that pick idle parties with no army, map
 * event, attachment or target. Most queue helpers wrap a step object's Run (given Owner = this)
 * into the shared _steps queue, so nothing runs until the queue reaches it.
 * TryCreateArmySmokeFixture builds an army from a leader/member pair and returns their ids, and
 * CleanupArmySmokeFixture finds the same parties again through _armySmokeTarget. GetAiTarget and
 * GetPartySyncDesyncTarget share the _cachedAiTarget field, so whichever runs first fills it for
 * the other.
 */
using System;
using System.Linq;
using BannerlordTogether.Diagnostics;
using Diagnostics;
using TestCommands;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Caches the first town in Settlement.All order. The cache is refilled only while it is
        /// null, so with no town in the campaign every call rescans and returns null.
        /// </summary>
        private Settlement GetTown()
        {
            if (_cachedTown != null)
            {
                return _cachedTown;
            }

            _cachedTown = Settlement.All.FirstOrDefault(settlement => settlement.IsTown);
            return _cachedTown;
        }

        /// <summary>
        /// Same caching rule as GetTown, applied to the first castle.
        /// </summary>
        private Settlement GetCastle()
        {
            if (_cachedCastle != null)
            {
                return _cachedCastle;
            }

            _cachedCastle = Settlement.All.FirstOrDefault(settlement => settlement.IsCastle);
            return _cachedCastle;
        }

        /// <summary>
        /// Uncached, so each call rescans. The "== true" comparison turns a missing Town or
        /// garrison party into false instead of throwing.
        /// </summary>
        private static Settlement GetTownWithGarrison()
        {
            return Settlement.All.FirstOrDefault(settlement => settlement.IsTown && settlement.Town?.GarrisonParty?.IsActive == true);
        }

        private void QueueHostMainPartyArmyLeaderMatchesFixture(string testId)
        {
            var step = new HostArmyLeaderMatchStep { Owner = this, TestName = testId };
            // Only the step's Run delegate is queued; the check runs when the queue reaches it,
            // after the fixture steps enqueued before it.
            _steps.Enqueue(step.Run);
        }

        private void QueueRemoteArmyLeaderEmptyAfterCleanup(string testId)
        {
            var step = new ClearedLeaderCheckStep { Owner = this, TestName = testId };
            _steps.Enqueue(step.Run);
        }

        private void QueueRemoteArmyLeaderMatchesFixture(string testId)
        {
            var step = new LeaderMirrorCheckStep { Owner = this, TestName = testId };
            _steps.Enqueue(step.Run);
        }

        private void QueueClearSharedClanPartyArmyBlockTarget()
        {
            // The inline step clears the target and then calls RunNextStep itself, handing control
            // on to the next queued step within the same call.
            _steps.Enqueue(() =>
            {
                _sharedClanPartyArmyBlockLeaderPartyId = "";
                RunNextStep();
            });
        }

        private void QueueCreateHostMainPartyArmyBlockFixture(string prefix)
        {
            var step = new CreateArmyFixtureStep { ScenarioName = prefix, Owner = this };
            _steps.Enqueue(step.Run);
        }

        private void QueueCleanupHostMainPartyArmyBlockFixture(string prefix)
        {
            var step = new CleanArmyFixtureStep { ScenarioName = prefix, Owner = this };
            _steps.Enqueue(step.Run);
        }

        private void QueueCreateHostMainPartySiegeRaidBlockFixture(string prefix)
        {
            var step = new CreateHostSiegeRaidBlockStep { ScenarioName = prefix, Owner = this };
            _steps.Enqueue(step.Run);
        }

        private void QueueHostMainPartySiegeSettlementMatchesFixture(string testId)
        {
            var step = new HostSiegeSettlementMatchStep { Owner = this, TestName = testId };
            _steps.Enqueue(step.Run);
        }

        private void QueueCleanupHostMainPartySiegeRaidBlockFixture(string prefix)
        {
            var step = new CleanSiegeFixtureStep { ScenarioName = prefix, Owner = this };
            _steps.Enqueue(step.Run);
        }

        private void QueueRemoteSiegeRaidBlockSettlementInactive(string testId)
        {
            var step = new RemoteSiegeRaidBlockInactiveStep { Owner = this, TestName = testId };
            _steps.Enqueue(step.Run);
        }

        private void QueueClearSharedClanPartySiegeRaidBlockTarget()
        {
            _steps.Enqueue(() =>
            {
                // Clearing the cached siege target makes the next siege fixture lookup start from
                // nothing, not from the party chosen for the previous scenario.
                _cachedSiegeSmokeTarget = null;
                RunNextStep();
            });
        }

        private bool TryCreateArmySmokeFixture(out ArmySmokeTarget target, out string reason)
        {
            // target is assigned before any check, so callers get a non-null ArmySmokeTarget even
            // when false is returned.
            target = new ArmySmokeTarget();
            reason = "";
            if (!TryFindArmySmokeParties(out var leader, out var member, out reason))
            {
                return false;
            }

            // The Army constructor takes a Kingdom, so a leader whose map faction is not a kingdom
            // is rejected here with its own reason.
            if (!(leader.MapFaction is Kingdom kingdom))
            {
                reason = $"leader party '{leader.StringId}' has no kingdom map faction";
                return false;
            }

            try
            {
                // Both parties are put on hold before the army exists. Periodic army ticks are
                // then disabled on the new army, and the member joins through the debug helper,
                // which receives the log tag.
                leader.SetMoveModeHold();
                member.SetMoveModeHold();
                var army = new Army(kingdom, leader, Army.ArmyTypes.Patrolling);
                ArmySyncBehavior.DisableArmyPeriodicTicks(army);
                ArmySyncBehavior.AddPartyToArmyForDebug(
                    army,
                    member,
                    false,
                    $"e2e army-smoke");
                // ScenarioName carries the leader id and Tag the member id.
                // CleanupArmySmokeFixture looks the parties up through exactly these two fields.
                target = new ArmySmokeTarget
                {
                    ScenarioName = leader.StringId,
                    Tag = member.StringId
                };
                return true;
            }
            catch (Exception ex)
            {
                // Any exception during hold, army creation or attachment turns into false with the
                // exception message as the reason.
                reason = $"army fixture creation failed: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Filters out the main party, known clan parties, owned parties and companion-led parties.
        /// It also drops parties whose leader is a prisoner, and parties busy in a map event, army,
        /// attachment, siege, settlement, pursuit or guard-defence role. The rest are grouped by
        /// kingdom id, and groups are walked in key order. The first kingdom with two candidates
        /// supplies the pair, ordered by StringId. Example: kingdom "a" has one candidate and
        /// kingdom "b" has "lord_3" and "lord_1"; "a" is skipped, and "b" yields leader lord_1 and
        /// member lord_3.
        /// </summary>
        private static bool TryFindArmySmokeParties(out MobileParty leader, out MobileParty member, out string reason)
        {
            leader = null;
            member = null;
            reason = "";
            // A null Campaign.Current short-circuits to null, so the method fails with a reason
            // instead of throwing.
            var parties = Campaign.Current?.MobileParties;
            if (parties == null)
            {
                reason = "campaign parties not loaded";
                return false;
            }

            foreach (var kingdomGroup in parties
                         .Where(party => party != null &&
                                         party != MobileParty.MainParty &&
                                         party.IsActive &&
                                         party.IsLordParty &&
                                         party.MemberRoster.TotalManCount > 0 &&
                                         !PartyIdHelper.IsKnownClanPartyId(party.StringId) &&
                                         party.Party?.Owner == null &&
                                         party.LeaderHero?.PartyBelongedToAsPrisoner == null &&
                                         party.LeaderHero?.IsPlayerCompanion == false &&
                                         party.MapFaction is Kingdom &&
                                         party.MapEvent == null &&
                                         party.Party?.MapEventSide == null &&
                                         party.Army == null &&
                                         party.AttachedTo == null &&
                                         party.BesiegerCamp == null &&
                                         party.CurrentSettlement == null &&
                                         party.DefaultBehavior != AiBehavior.GoAttackNearbyParty &&
                                         (party.AttachedParties?.Count ?? 0) == 0 &&
                                         party.TargetParty == null &&
                                         party.ShortTermTargetParty == null &&
                                         !BannerLordSupport.ShouldPreserveDefendingPartyBehaviorForGuard(party) &&
                                         !BannerLordSupport.IsDefensiveEventDefenderPartyForGuard(party))
                         .GroupBy(party => (party.MapFaction as Kingdom)?.StringId ?? "")
                         .OrderBy(group => group.Key))
            {
                var pair = kingdomGroup
                    .OrderBy(party => party.StringId)
                    .Take(2)
                    .ToList();
                // Take(2) never yields more than two, so this test means the kingdom had at least
                // two candidates.
                if (pair.Count >= 2)
                {
                    leader = pair[0];
                    member = pair[1];
                    return true;
                }
            }

            reason = "no pair of clean AI lord parties from the same kingdom was found";
            return false;
        }

        /// <summary>
        /// Uses the same idle filters as TryFindArmySmokeParties, but excludes the leader and
        /// requires the leader's exact MapFaction, which need not be a kingdom. The nearest
        /// candidate by squared map distance wins, and ties go to the ordinally smallest StringId.
        /// </summary>
        private static bool TryFindCleanLordArmyMemberForSiege(MobileParty leader, out MobileParty member, out string reason)
        {
            member = null;
            reason = "";
            if (leader == null || leader.MapFaction == null)
            {
                reason = "leader party or faction missing";
                return false;
            }

            // With no Campaign.Current the whole chain yields null, so control falls to the
            // no-member reason below.
            member = Campaign.Current?.MobileParties
                .Where(party => party != null &&
                                party != MobileParty.MainParty &&
                                party != leader &&
                                party.IsActive &&
                                party.IsLordParty &&
                                party.MemberRoster.TotalManCount > 0 &&
                                party.Party?.Owner == null &&
                                party.LeaderHero?.PartyBelongedToAsPrisoner == null &&
                                party.LeaderHero?.IsPlayerCompanion == false &&
                                !PartyIdHelper.IsKnownClanPartyId(party.StringId) &&
                                party.MapFaction == leader.MapFaction &&
                                party.MapEvent == null &&
                                party.Party?.MapEventSide == null &&
                                party.Army == null &&
                                party.AttachedTo == null &&
                                party.BesiegerCamp == null &&
                                party.CurrentSettlement == null &&
                                party.DefaultBehavior != AiBehavior.GoAttackNearbyParty &&
                                (party.AttachedParties?.Count ?? 0) == 0 &&
                                party.TargetParty == null &&
                                party.ShortTermTargetParty == null &&
                                !BannerLordSupport.ShouldPreserveDefendingPartyBehaviorForGuard(party) &&
                                !BannerLordSupport.IsDefensiveEventDefenderPartyForGuard(party))
                .OrderBy(party => Vec2.DistanceSquared(party.Position.ToVec2(), leader.Position.ToVec2()))
                .ThenBy(party => party.StringId, StringComparer.Ordinal)
                .FirstOrDefault();
            if (member == null)
            {
                reason = $"no clean same-faction AI lord member found for leader '{leader.StringId}'";
                return false;
            }

            return true;
        }

        private static bool TryFindSpNativeLiveAiArmyCompositionParties(out MobileParty leader, out MobileParty member, out string reason)
        {
            // Delegates unchanged, so this returns the same pair, ordering and failure reasons as
            // the army smoke search.
            return TryFindArmySmokeParties(out leader, out member, out reason);
        }

        private static MobileParty FindPartyById(string partyId)
        {
            // A null, empty or whitespace id returns null without scanning; otherwise the first
            // exact StringId match is returned.
            if (string.IsNullOrWhiteSpace(partyId))
            {
                return null;
            }

            var parties = Campaign.Current?.MobileParties;
            return parties?.FirstOrDefault(party => party != null && party.StringId == partyId);
        }

        /// <summary>
        /// Reduces the roster to one troop type. It picks the most numerous non-hero, non-lord
        /// troop, breaking ties by ordinal id, and falls back to any non-lord entry. It then
        /// removes healthy and wounded counts from every non-lord entry and tops the chosen troop
        /// up to targetHealthy. The lord's entry is untouched and counts toward the total. Example:
        /// lord plus 30 recruits and 10 archers, target 20. Recruits are chosen, the clear leaves 1
        /// healthy (the lord), and 19 recruits are added, giving healthy 20.
        /// </summary>
        private static void ConstrainSpNativeLiveAiArmyPartyForSmoke(MobileParty party, int targetHealthy, string reason)
        {
            if (party?.MemberRoster == null || targetHealthy <= 0)
            {
                return;
            }

            var entries = party.MemberRoster.GetTroopRoster().ToList();
            var lordCharacter = party.LeaderHero?.CharacterObject;
            // When nothing matches, FirstOrDefault returns the default roster element, whose
            // Character is null. That null is what triggers the fallback below.
            var troopCharacter = entries
                .Where(entry => entry.Character != null && entry.Character != lordCharacter && !entry.Character.IsHero)
                .OrderByDescending(entry => entry.Number)
                .ThenBy(entry => entry.Character?.StringId ?? "", StringComparer.Ordinal)
                .FirstOrDefault().Character;
            troopCharacter ??= entries
                .Where(entry => entry.Character != null && entry.Character != lordCharacter)
                .OrderByDescending(entry => entry.Number)
                .ThenBy(entry => entry.Character?.StringId ?? "", StringComparer.Ordinal)
                .FirstOrDefault().Character;
            if (troopCharacter == null)
            {
                return;
            }

            // Captured only for the before->after figure in the log line.
            var before = party.MemberRoster.TotalHealthyCount;
            foreach (var entry in entries)
            {
                // Entries with nothing to remove are skipped, so AddToCounts is only called with
                // real deltas.
                if (entry.Character == null ||
                    entry.Character == lordCharacter ||
                    (entry.Number == 0 && entry.WoundedNumber == 0))
                {
                    continue;
                }

                // The loop walks the list copied before any change, so removing counts does not
                // disturb the iteration.
                party.MemberRoster.AddToCounts(entry.Character, -entry.Number, false, -entry.WoundedNumber);
            }

            var afterClear = party.MemberRoster.TotalHealthyCount;
            // If the lord alone already meets the target (for example a target of 1 with a healthy
            // lord), no troops are added back.
            if (afterClear < targetHealthy)
            {
                party.MemberRoster.AddToCounts(troopCharacter, targetHealthy - afterClear, false, 0);
            }

            // The roster was edited directly, so the troop cache is repaired and the party visual
            // is marked dirty before logging.
            BattleSyncBehavior.RepairTroopRosterCacheIfNeeded(party, reason);
            party.Party?.SetVisualAsDirty();
            DiagnosticLog2.SafeActionLog(
                $"[BT TEST] {reason}: constrained SP-native AI army composition party={party.StringId} " +
                $"troop={troopCharacter.StringId} healthy={before}->{party.MemberRoster.TotalHealthyCount}");
        }

        /// <summary>
        /// Does nothing when no fixture is recorded. Otherwise it detaches the member before
        /// disbanding the leader's army. A failure in either step is only logged as a warning, and
        /// the recorded target is cleared either way.
        /// </summary>
        private void CleanupArmySmokeFixture()
        {
            if (_armySmokeTarget == null)
            {
                return;
            }

            var parties = Campaign.Current?.MobileParties;
            var leader = parties?.FirstOrDefault(party => party.StringId == _armySmokeTarget.ScenarioName);
            var member = parties?.FirstOrDefault(party => party.StringId == _armySmokeTarget.Tag);
            try
            {
                if (member?.Army != null)
                {
                    ArmySyncBehavior.DetachPartyFromArmyIfPresent(member, "e2e army-smoke cleanup");
                }

                if (leader?.Army != null)
                {
                    DisbandArmyAction.ApplyByUnknownReason(leader.Army);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Warn($"E2E army-smoke cleanup failed: {ex.Message}");
            }

            _armySmokeTarget = null;
        }

        /// <summary>
        /// Picks the bandit party with the fewest men. On ties it prefers one outside a settlement,
        /// then the ordinally smallest id. Example: two 5-man bandit parties, one in a hideout and
        /// one on the map; the one on the map is chosen. A cached value is returned without
        /// rechecking the party.
        /// </summary>
        private AiPartyTarget GetAiTarget()
        {
            if (_cachedAiTarget != null)
            {
                return _cachedAiTarget;
            }

            var party = Campaign.Current?.MobileParties
                .Where(candidate => candidate != null &&
                                    candidate.IsActive &&
                                    candidate.IsBandit &&
                                    candidate.MemberRoster.TotalManCount > 0)
                .OrderBy(candidate => candidate.MemberRoster.TotalManCount)
                .ThenBy(candidate => candidate.CurrentSettlement == null ? 0 : 1)
                .ThenBy(candidate => candidate.StringId, StringComparer.Ordinal)
                .FirstOrDefault();
            if (party == null)
            {
                return null;
            }

            _cachedAiTarget = new AiPartyTarget
            {
                TargetId = party.StringId,
                AuxKey = party.LeaderHero?.StringId ?? "",
                AuxValue = (party.PartyComponent as VillagerPartyComponent)?.Village.Settlement.StringId ?? "",
                TroopTotal = party.MemberRoster.TotalManCount
            };
            return _cachedAiTarget;
        }

        /// <summary>
        /// A cached target is kept only while it resolves to a party that still passes
        /// IsReadyPartyMapRewriteTarget; a resolved but no longer ready target is dropped. If it
        /// does not resolve at all, the cache is left in place and a fresh scan runs. A found party
        /// overwrites the cache, while a failed scan returns null and leaves the old value
        /// untouched.
        /// </summary>
        private AiPartyTarget GetPartySyncDesyncTarget()
        {
            if (_cachedAiTarget != null && TryResolvePartySyncDesyncTarget(_cachedAiTarget, out var cachedParty))
            {
                if (IsReadyPartyMapRewriteTarget(cachedParty))
                {
                    return _cachedAiTarget;
                }

                _cachedAiTarget = null;
            }

            var party = Campaign.Current?.MobileParties
                .Where(IsReadyPartyMapRewriteTarget)
                .OrderBy(candidate => candidate.StringId, StringComparer.Ordinal)
                .FirstOrDefault();
            if (party == null)
            {
                return null;
            }

            _cachedAiTarget = new AiPartyTarget
            {
                TargetId = party.StringId,
                AuxKey = party.LeaderHero?.StringId ?? "",
                AuxValue = (party.PartyComponent as VillagerPartyComponent)?.Village.Settlement.StringId ?? "",
                TroopTotal = party.MemberRoster.TotalManCount,
                TimeoutSeconds = party.Position.X,
                PollIntervalSeconds = party.Position.Y
            };
            return _cachedAiTarget;
        }

        private static bool TrySelectPartyMapSettlementTransitionFixture(out MobileParty party, out Settlement settlement, out string reason)
        {
            party = null;
            settlement = null;
            reason = "";
            var parties = Campaign.Current?.MobileParties;
            if (parties == null)
            {
                reason = "campaign parties not loaded";
                return false;
            }

            // Pairs every party listed in each hideout with that hideout's settlement. A null
            // Parties list counts as empty. The first candidate by party id, then settlement id
            // (both ordinal), is selected.
            var candidates = Hideout.All
                .Where(candidate => candidate != null)
                .SelectMany(candidate => (candidate.Parties ?? new MBList<MobileParty>())
                    .Where(item => item != null)
                    .Select(item => new { Settlement = candidate.Settlement, Party = item }))
                .Where(item => IsPartyMapRewriteSettlementFixtureParty(item.Party, item.Settlement))
                .OrderBy(item => item.Party.StringId, StringComparer.Ordinal)
                .ThenBy(item => item.Settlement?.StringId ?? "", StringComparer.Ordinal)
                .ToList();
            if (candidates.Count == 0)
            {
                reason = "no suitable in-hideout bandit defender found";
                return false;
            }

            var selected = candidates[0];
            party = selected.Party;
            settlement = selected.Settlement;
            return true;
        }

        /// <summary>
        /// Accepts only an active, non-boss bandit party that sits in exactly the given settlement
        /// and is idle in every map sense. The party must also be neither a coop ghost, a
        /// CoopPartyComponent party, a tracked world-party kind, nor a PartyRegistry entry. A null
        /// MemberRoster makes the lifted "&lt;= 0" comparison false, so the man-count test does not
        /// exclude it.
        /// </summary>
        private static bool IsPartyMapRewriteSettlementFixtureParty(MobileParty party, Settlement settlement)
        {
            return party != null
                && party != MobileParty.MainParty
                && !string.IsNullOrEmpty(party.StringId)
                && !CoopSession.GhostPartyIds.Contains(party.StringId)
                && !(party.PartyComponent is CoopPartyComponent)
                && party.IsActive
                && party.Party?.IsActive == true
                && party.IsBandit
                && !party.IsBanditBossParty
                && party.MapFaction != null
                && !(party.MemberRoster?.TotalManCount <= 0)
                && party.CurrentSettlement == settlement
                && party.MapEvent == null
                && party.Party?.MapEventSide == null
                && party.Army == null
                && party.AttachedTo == null
                && party.BesiegerCamp == null
                && (party.AttachedParties?.Count ?? 0) == 0
                && party.TargetParty == null
                && party.ShortTermTargetParty == null
                && !WorldPartyRegistry.IsTrackedKind(WorldPartyRegistry.GetPartyKind(party))
                && !PartyRegistry.IsRegistered(party);
        }
    }
}
