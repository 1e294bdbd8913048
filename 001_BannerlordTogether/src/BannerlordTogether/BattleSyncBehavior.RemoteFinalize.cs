/*
 * Finalizes battles whose authority lies with the remote peer, and decides on the client which
 * parties are still unsafe to hand back to normal map behavior. TryFinalizeRemoteBattle waits for
 * several conditions: the battle is marked remote-authority, its end has arrived, and a pending
 * result exists. It also holds off while a takeover request or adoption is open, or while the
 * client's game state is unsafe. It then applies outcomes, clears or defers map-event sides,
 * unfreezes host parties, and drops lifecycle and membership state. On the client it also arms
 * timed village-interrupt release guards, and ProcessClientVillageInterruptReleaseGuards releases
 * those later. The calls share per-battle sets and dictionaries keyed by party StringId for
 * deferred cleanup, quarantined lord shells and guards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Diagnostics;
using Authority;
using TestCommands;
using BannerlordTogether.UI;
using HarmonyLib;
using Steamworks;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Inventory;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.TroopSuppliers;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether
{
    /// <summary>
    /// Campaign behavior that hooks into native battle lifecycle to synchronize
    /// map-level battles between host and client.
    /// </summary>
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Returns true only for a destroyed outcome whose party has a nonzero sync id of a tracked
        /// kind and a pending registry entry. Detail then holds the block reason, the removed
        /// label, kind and reason, and the entry's age; a record 12.34 seconds old is written as
        /// ageSec=12.3. On false, detail stays empty.
        /// </summary>
        private static bool TryClassifyAlreadyRemovedDestroyedOutcome(
            BattlePartyOutcome outcome,
            PartyResolver.ResolutionResult diagnostic,
            out string detail)
        {
            detail = "";
            if (!outcome.IsDestroyed)
            {
                return false;
            }

            BattlePartyRef party = outcome.Party;
            WorldPartyKind partyKind = (WorldPartyKind)party.WorldPartyKind;
            // A zero sync id or an untracked kind is never looked up in the registry, so such
            // outcomes are left unclassified.
            if (party.WorldPartySyncId == 0 || !WorldPartyRegistry.IsTrackedKind(partyKind))
            {
                return false;
            }

            WorldPartyRegistry.PendingEntry removedRecord;
            if (!WorldPartyRegistry.TryGetPendingEntry(party.WorldPartySyncId, partyKind, out removedRecord))
            {
                return false;
            }

            TimeSpan removedAge = DateTime.UtcNow - removedRecord.RecordedAt;
            detail =
                "reason=" + diagnostic.GetBlockReason() +
                ";removedPartyId=" + ValueOrNone(removedRecord.PartyLabel) +
                ";" + string.Format(
                    "removedKind={0};removedReason={1};ageSec={2:F1}",
                    removedRecord.Kind,
                    ValueOrNone(removedRecord.Reason),
                    removedAge.TotalSeconds);
            return true;
        }

        /// <summary>
        /// Removes every non-hero prisoner stack by adding the negated total and wounded counts,
        /// and leaves hero prisoners in place. The loop walks a copied list so that the count
        /// changes cannot disturb the enumeration.
        /// </summary>
        private static void ClearNonHeroPrisoners(MobileParty party)
        {
            foreach (var element in party.PrisonRoster.GetTroopRoster().ToList())
            {
                if (element.Character != null && !element.Character.IsHero)
                {
                    party.PrisonRoster.AddToCounts(element.Character, -element.Number, false, -element.WoundedNumber);
                }
            }

            // Drops the stacks that the negative adjustments brought to zero.
            party.PrisonRoster.RemoveZeroCounts();
        }

        /// <summary>
        /// Zeroes every member stack except the leader hero's own character, so other heroes in the
        /// roster are zeroed as well. Null characters are skipped, then non-hero prisoners are
        /// cleared through ClearNonHeroPrisoners.
        /// </summary>
        private static void ZeroNonHeroRoster(MobileParty party)
        {
            CharacterObject leader = party.LeaderHero?.CharacterObject;
            foreach (var element in party.MemberRoster.GetTroopRoster().ToList())
            {
                if (element.Character == null)
                {
                    continue;
                }

                if (leader != null && element.Character == leader)
                {
                    continue;
                }

                party.MemberRoster.AddToCounts(element.Character, -element.Number, false, -element.WoundedNumber);
            }

            ClearNonHeroPrisoners(party);
        }

        /// <summary>
        /// Every guard below returns without changing state, so a later call can finish the battle
        /// once the missing piece arrives. The first four checks need the battle to be unfinalized,
        /// remote-authority, with its end received and a pending result stored.
        /// </summary>
        private void TryFinalizeRemoteBattle(uint battleId)
        {
            if (_finalizedRemoteBattles.Contains(battleId))
                return;

            if (!_remoteAuthorityBattles.Contains(battleId))
                return;

            if (!_receivedBattleEnds.Contains(battleId))
                return;

            if (!_pendingResults.TryGetValue(battleId, out BattleResultPacket pendingResult))
                return;

            // Worked out once up front and reused for both critical-transition log lines, so the
            // start and complete entries come as a pair.
            bool hadLocalPlayerParticipant = pendingResult.ClientParticipated ||
                                             IsPlayerRelevantBattle(battleId);

            // A takeover request sent for this battle is still open, so finalizing waits for it.
            if (_sentTakeoverBattleIds.Contains(battleId))
            {
                DiagnosticLog.Debug($"[HOST MERGE] DeferRemoteBattleFinalize battleId={battleId} reason=takeover-request-in-flight");
                return;
            }

            if (_pendingBattleAdoptions.TryGetValue(battleId, out PendingBattleAdoption pendingAdoption))
            {
                DiagnosticLog.Debug(
                    $"[BATTLE ADOPT] DeferRemoteBattleFinalize battleId={battleId} " +
                    $"kind={pendingAdoption.Session} " +
                    $"age={(DateTime.UtcNow - pendingAdoption.StartTime).TotalSeconds:F1}s");
                return;
            }

            string clientFinalizeReason;
            // On the client, finalizing waits until the map is judged safe. The Add call succeeds
            // only the first time for a battle, so the reason and the first-deferral time are
            // recorded once and not overwritten on each retry.
            if (CoopSession.IsClient &&
                !CanFinalizeClientRemoteBattleNow(out clientFinalizeReason))
            {
                if (_clientUnsafeRemoteBattleFinalizeLogged.Add(battleId))
                {
                    _clientUnsafeRemoteBattleFinalizeReasonByBattle[battleId] = clientFinalizeReason;
                    _clientUnsafeRemoteBattleFinalizeFirstUtcByBattle[battleId] = DateTime.UtcNow;
                    DiagnosticLog.Info($"[CLIENT] DeferRemoteBattleFinalize battleId={battleId} " +
                             $"reason={clientFinalizeReason} " +
                             $"pendingResult=True receivedBattleEnd=True");
                }

                return;
            }

            // Once safe, the flush logs how long the battle waited, and the logged flag is removed
            // so the deferral bookkeeping for this battle ends here.
            if (CoopSession.IsClient)
            {
                LogClientTransitionBacklogFlush(battleId, pendingResult);
                _clientUnsafeRemoteBattleFinalizeLogged.Remove(battleId);
            }

            if (hadLocalPlayerParticipant)
            {
                LogCriticalBattleTransition(
                    "finalize-start",
                    battleId,
                    $"outcomes={pendingResult.Parties?.Length ?? 0} " +
                    $"outOfOrderEnd={_outOfOrderBattleEnds.Contains(battleId)}",
                    SlotKind.Value0);
            }

            // Remove returns true only if the end had been flagged as out of order, and the
            // counter tracks how many such battles were later completed.
            if (_outOfOrderBattleEnds.Remove(battleId))
            {
                _outOfOrderBattleEndRecoveredCount++;
                DiagnosticLog.Info($"  Battle {battleId}: finalizing after delayed BattleResult arrived");
            }

            // Guards are armed before outcomes are applied and before lifecycle state is cleared,
            // while the per-battle sets checked inside the arming method still describe this
            // battle.
            TryArmClientVillageInterruptReleaseGuards(battleId, pendingResult);
            ApplyBattleResultOutcomes(pendingResult, null);

            ReleaseBattleSimIgnore(battleId);

            if (CoopSession.IsClient)
            {
                // Client only: each member party other than the main party that still holds a
                // map-event side is either cleared or dropped as stale. Each id is found by a
                // linear scan over all mobile parties.
                foreach (string partyId in BattleMembership.GetPartiesOf(battleId))
                {
                    MobileParty party = Campaign.Current?.MobileParties
                        .FirstOrDefault(p => p.StringId == partyId);
                    if (party != null &&
                        party != MobileParty.MainParty &&
                        party.MapEventSide != null)
                    {
                        string unmappedDropReason;
                        string activeTrackedBattles;
                        string activeMapEventBattleId;
                        // A party now tied to a different battle keeps its side. The drop is
                        // logged and a recovery is attempted, and the loop moves on to the next
                        // party.
                        if (!ShouldApplyResolvedBattleOutcome(
                                battleId,
                                party,
                                out unmappedDropReason,
                                out activeTrackedBattles,
                                out activeMapEventBattleId))
                        {
                            DiagnosticLog.Info(
                                $"[CLIENT][BATTLE STALE RESULT] DropMapEventSideClear " +
                                $"resultBattleId={battleId} " +
                                $"resolvedParty={party.StringId} " +
                                $"remotePartyId={party.StringId} " +
                                $"partyMapEvent={party.MapEvent != null} " +
                                $"activeMapEventBattleId={activeMapEventBattleId} " +
                                $"activeTrackedBattles={activeTrackedBattles} " +
                                $"reason={unmappedDropReason} " +
                                $"activeState={GetActiveStateName()}");
                            TryRecoverDroppedMapEventSideClear(
                                battleId,
                                party,
                                unmappedDropReason,
                                activeTrackedBattles,
                                activeMapEventBattleId);
                            continue;
                        }

                        DiagnosticLog.Info("  BattleEnd: clearing MapEventSide for " + party.StringId);
                        // Uses the urgent force-after and retry intervals and pins the expected
                        // battle id, so a deferred clear stays tied to this battle.
                        ClientClearMapEventSideOrDefer(
                            party,
                            "ApplyBattleEnd",
                            DeferredCleanupUrgentForceAfter,
                            DeferredCleanupUrgentRetryInterval,
                            expectedBattleId: battleId);
                    }
                }
                ExitClientHostTakeoverWait(battleId, "remote-finalize");
            }
            // Only the host unfreezes parties of the remote battle here.
            if (CoopSession.IsHost)
            {
                UnfreezeRemoteBattleParties(battleId);
            }

            // Membership is removed only after the client loop above has read the battle's parties
            // from it.
            ClearRemoteBattleLifecycleState(battleId, true);
            BattleMembership.RemoveBattle(battleId);

            if (hadLocalPlayerParticipant)
            {
                LogCriticalBattleTransition(
                    "finalize-complete",
                    battleId,
                    "lifecycleCleared=True trackerEnded=True",
                    SlotKind.Value0);
            }
        }

        /// <summary>
        /// Logs only when this battle was deferred earlier with a recorded reason, and removes both
        /// per-battle deferral entries. If the first-deferral time is missing, the current time is
        /// used, so the logged age is 0.0.
        /// </summary>
        private void LogClientTransitionBacklogFlush(uint battleId, BattleResultPacket result)
        {
            if (!CoopSession.IsClient)
                return;

            string previousReason;
            if (!_clientUnsafeRemoteBattleFinalizeReasonByBattle.TryGetValue(battleId, out previousReason))
                return;

            _clientUnsafeRemoteBattleFinalizeReasonByBattle.Remove(battleId);
            DateTime firstUtc;
            DateTime ageSinceFirstUtc = _clientUnsafeRemoteBattleFinalizeFirstUtcByBattle
                .TryGetValue(battleId, out firstUtc)
                ? firstUtc
                : DateTime.UtcNow;
            _clientUnsafeRemoteBattleFinalizeFirstUtcByBattle.Remove(battleId);

            int outcomeCount = result.Parties?.Length ?? 0;
            // A null Parties array gives zero for the outcome, destroyed and dead-hero counts.
            int destroyedOutcomeCount = result.Parties?.Count(outcome => outcome.IsDestroyed) ?? 0;
            int deadHeroTotal = result.Parties?.Sum(outcome => outcome.DeadHeroIds.Length) ?? 0;
            DiagnosticLog.Info(
                $"[CLIENT CLEANUP] TransitionBacklogFlush battleId={battleId} previousReason={previousReason} " +
                $"activeState={GetActiveStateName()} pendingResults={_pendingResults.Count} " +
                $"receivedBattleEnds={_receivedBattleEnds.Count} deferredCleanup={_clientDeferredCleanup.Count} " +
                $"quarantinedLordShells={_quarantinedLordShells.Count} outcomes={outcomeCount} " +
                $"destroyed={destroyedOutcomeCount} deadHeroes={deadHeroTotal} " +
                $"ageSinceFirstDeferredSec={(DateTime.UtcNow - ageSinceFirstUtc).TotalSeconds:F1}");
        }

        /// <summary>
        /// Takes a snapshot of the campaign, scene wrapper and active state, plus loading or
        /// preload status, map state, user-disabled state, mission, player map event and encounter.
        /// MapSafetyGate decides from these and supplies the reason. The preload state is matched
        /// by its type name, ordinally.
        /// </summary>
        private static bool CanFinalizeClientRemoteBattleNow(out string reason)
        {
            Campaign campaign = Campaign.Current;
            GameState activeState = GameStateManager.Current?.ActiveState;
            return MapSafetyGate.EvaluateMapSafety(
                campaign != null,
                campaign?.MapSceneWrapper != null,
                activeState?.GetType().Name,
                activeState is GameLoadingState || string.Equals(activeState?.GetType().Name, "PreloadState", StringComparison.Ordinal),
                activeState is MapState,
                GameStateManager.Current?.ActiveStateDisabledByUser == true,
                Mission.Current != null,
                MapEvent.PlayerMapEvent != null,
                PlayerEncounter.Current != null,
                out reason);
        }

        /// <summary>
        /// True only on the client for lord parties, flagged either way, that are neither the main
        /// party nor a ghost party; false for null.
        /// </summary>
        private static bool ShouldPreserveDestroyedPartyShellOnClient(MobileParty party)
        {
            if (!CoopSession.IsClient || party == null)
            {
                return false;
            }

            if (party == MobileParty.MainParty)
            {
                return false;
            }

            if (CoopSession.GhostPartyIds.Contains(party.StringId))
            {
                return false;
            }

            return party.IsLordParty ||
                   party.PartyComponent is LordPartyComponent;
        }

        internal bool IsClientLordShellQuarantined(MobileParty party)
        {
            if (!CoopSession.IsClient || party == null)
            {
                return false;
            }

            // A party with a null StringId is looked up under the empty string.
            return _quarantinedLordShells.ContainsKey(party.StringId ?? "");
        }

        internal bool IsClientPartyPendingDeferredCleanup(MobileParty party)
        {
            if (!CoopSession.IsClient || party == null)
            {
                return false;
            }

            string partyId = party.StringId ?? "";
            return _clientDeferredCleanup.ContainsKey(partyId);
        }

        /// <summary>
        /// The public overload always includes the village-interrupt guard check.
        /// </summary>
        internal bool IsClientPartyUnsafeForInteractionRestore(
            MobileParty party,
            out string reason)
        {
            return IsClientPartyUnsafeForInteractionRestore(
                party,
                out reason,
                includeVillageInterruptGuard: true);
        }

        /// <summary>
        /// Off the client this never reports unsafe. A null party is unsafe with missing-party,
        /// while the main party and ghost parties are always treated as safe. The checks then run
        /// in a fixed order and the first hit sets the single reported reason, so reordering them
        /// changes which reason callers see.
        /// </summary>
        private bool IsClientPartyUnsafeForInteractionRestore(
            MobileParty party,
            out string reason,
            bool includeVillageInterruptGuard)
        {
            reason = "";
            if (!CoopSession.IsClient)
            {
                return false;
            }

            if (party == null)
            {
                reason = "missing-party";
                return true;
            }

            if (party == MobileParty.MainParty)
            {
                return false;
            }

            if (CoopSession.GhostPartyIds.Contains(party.StringId ?? ""))
            {
                return false;
            }

            string partyId = party.StringId ?? "";
            string villageGuardReason;
            // Guard processing passes false here, so a party's own expired guard cannot block its
            // release.
            if (includeVillageInterruptGuard &&
                IsClientVillageInterruptReleaseGuarded(party, out villageGuardReason))
            {
                reason = villageGuardReason;
                return true;
            }

            if (HasClientRecentCaptivityCaptorGrace(party))
            {
                reason = "recent-captivity-captor-grace";
                return true;
            }

            // Inactive parties are unsafe before any quarantine, deferral or membership state is
            // consulted.
            if (!party.IsActive)
            {
                reason = "inactive-party";
                return true;
            }

            QuarantinedLordShell quarantineRecord;
            if (_quarantinedLordShells.TryGetValue(partyId, out quarantineRecord))
            {
                reason = $"quarantined-lord-shell:battleId={quarantineRecord.BattleId}:ctx={ValueOrNone(quarantineRecord.Context)}";
                return true;
            }

            DeferredCleanupEntry deferred;
            if (_clientDeferredCleanup.TryGetValue(partyId, out deferred))
            {
                reason = $"pending-deferred-cleanup:actions={deferred.Actions2}:expectedBattleId={deferred.ExpectedBattleId}:ctx={ValueOrNone(deferred.Contexts)}";
                return true;
            }

            if (BattleMembership.IsTrackedParty(partyId))
            {
                reason = "battle-tracked";
                return true;
            }

            // A map event that exists but is already finalized does not block.
            if (party.MapEvent != null && !party.MapEvent.IsFinalized)
            {
                reason = "active-map-event";
                return true;
            }

            if (IsClientLeaderlessLordShell(party))
            {
                reason = $"leaderless-lord-shell:members={party.MemberRoster.TotalManCount}:prisoners={party.PrisonRoster.TotalManCount}";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds two leader checks to the interaction-restore rules: a captive leader (prisoner or
        /// held by a party) and a fugitive leader. Off the client, or for a null party, only the
        /// inner result counts.
        /// </summary>
        internal bool IsClientPartyUnsafeForArmyMirror(
            MobileParty party,
            out string reason)
        {
            if (IsClientPartyUnsafeForInteractionRestore(party, out reason))
            {
                return true;
            }

            if (!CoopSession.IsClient || party == null)
            {
                return false;
            }

            Hero leader = party.LeaderHero;
            if (leader != null &&
                (leader.IsPrisoner || leader.PartyBelongedToAsPrisoner != null))
            {
                // A captive leader with no captor party id reports the captor through ValueOrNone
                // of an empty string.
                reason =
                    "leader-captive:hero=" + leader.StringId +
                    ":captor=" + ValueOrNone(leader.PartyBelongedToAsPrisoner?.MobileParty?.StringId ?? "");
                return true;
            }

            if (leader != null &&
                leader.IsFugitive)
            {
                reason = "leader-fugitive:hero=" + leader.StringId;
                return true;
            }

            return false;
        }

        /// <summary>
        /// True only on the client for a lord-like party with no leader hero, excluding the main
        /// party, ghost parties and null.
        /// </summary>
        private static bool IsClientLeaderlessLordShell(MobileParty party)
        {
            if (!CoopSession.IsClient || party == null)
            {
                return false;
            }

            if (party == MobileParty.MainParty)
            {
                return false;
            }

            if (CoopSession.GhostPartyIds.Contains(party.StringId ?? ""))
            {
                return false;
            }

            bool lordLike = party.IsLordParty ||
                party.PartyComponent is LordPartyComponent;
            if (!lordLike)
            {
                return false;
            }

            return party.LeaderHero == null;
        }

        /// <summary>
        /// Builds a one-line diagnostic of roster sizes, activity, map event, settlement, army,
        /// attachment, tracked battles, deferral and quarantine. A missing party yields
        /// state=missing, and an empty battle list prints none.
        /// </summary>
        private string DescribeClientCleanupState(MobileParty party)
        {
            if (party == null)
            {
                return "state=missing";
            }

            string partyId = party.StringId ?? "";
            string battleIds = string.Join(
                ",",
                BattleMembership.GetBattlesOf(partyId));
            if (string.IsNullOrEmpty(battleIds))
            {
                battleIds = "none";
            }

            DeferredCleanupEntry deferred;
            string deferredText = _clientDeferredCleanup.TryGetValue(partyId, out deferred)
                ? $"{deferred.Actions2}/battle={deferred.ExpectedBattleId}/ctx={ValueOrNone(deferred.Contexts)}"
                : "none";

            QuarantinedLordShell quarantine;
            string quarantineText = _quarantinedLordShells.TryGetValue(partyId, out quarantine)
                ? $"battle={quarantine.BattleId}/ctx={ValueOrNone(quarantine.Context)}/age={(DateTime.UtcNow - quarantine.QuarantinedAtUtc).TotalSeconds:F1}s"
                : "none";

            return
                $"leader={ValueOrNone(party.LeaderHero?.StringId ?? "")} " +
                $"members={party.MemberRoster.TotalManCount} " +
                $"prisoners={party.PrisonRoster.TotalManCount} " +
                $"active={party.IsActive} " +
                $"mapEvent=" + (party.MapEvent != null ? GetMapEventId(party.MapEvent) : "none") + " " +
                $"mapEventSide={party.Party.MapEventSide != null} " +
                $"settlement={ValueOrNone(party.CurrentSettlement?.StringId ?? "")} " +
                $"armyLeader={ValueOrNone(party.Army?.LeaderParty?.StringId ?? "")} " +
                $"attachedTo={ValueOrNone(party.AttachedTo?.StringId ?? "")} " +
                $"battleIds={battleIds} " +
                $"deferred={deferredText} " +
                $"quarantine={quarantineText}";
        }

        /// <summary>
        /// Any stored guard counts, expired or not, until
        /// ProcessClientVillageInterruptReleaseGuards removes it. The remaining time is clamped at
        /// 0.0 seconds, and the guard's PartyId field carries the settlement id stored at arming.
        /// </summary>
        private bool IsClientVillageInterruptReleaseGuarded(
            MobileParty party,
            out string reason)
        {
            reason = "";
            if (!CoopSession.IsClient || party == null)
            {
                return false;
            }

            string partyId = party.StringId ?? "";
            VillageInterruptReleaseGuard guard;
            if (!_clientVillageInterruptReleaseGuards.TryGetValue(partyId, out guard))
            {
                return false;
            }

            double remainingSeconds = Math.Max(
                0.0,
                (guard.EndTime - DateTime.UtcNow).TotalSeconds);
            reason =
                $"village-interrupt-release-guard:battleId={guard.BattleId}:settlement={ValueOrNone(guard.PartyId)}:" +
                $"remaining={remainingSeconds:F1}s:ctx={ValueOrNone(guard.MapEventId)}";
            return true;
        }

        /// <summary>
        /// Arms guards only when several conditions hold: the client is running, has outcomes and
        /// did not take part; the battle is remote-authority and player-involved; its stored type
        /// is 1; a recent host raid context exists within the window; and the host player outcome
        /// has no survivors.
        /// </summary>
        private void TryArmClientVillageInterruptReleaseGuards(
            uint battleId,
            BattleResultPacket result)
        {
            if (!CoopSession.IsClient || result.Parties == null || result.ClientParticipated)
            {
                return;
            }

            if (!_remoteAuthorityBattles.Contains(battleId) ||
                !_playerInvolvedRemoteBattles.Contains(battleId))
            {
                return;
            }

            byte battleType;
            if (!_battleTypesById.TryGetValue(battleId, out battleType) ||
                battleType != 1)
            {
                return;
            }

            string settlementId;
            double raidAgeSeconds;
            bool activeRaid;
            RaidParticipantRole role;
            if (RaidSyncBehavior.Instance?.TryGetRecentRemoteHostRaidContext(
                    RecentRemoteHostVillageRaidContextWindow,
                    out settlementId,
                    out role,
                    out raidAgeSeconds,
                    out activeRaid) != true)
            {
                return;
            }

            string playerPartyId;
            int playerSurvivorTotal;
            if (!HasEmptyHostPlayerOutcome(
                    result,
                    out playerPartyId,
                    out playerSurvivorTotal))
            {
                return;
            }

            // Collects distinct non-empty party ids, excluding the player party and ghost parties;
            // ids "a", "a", "" and the player id reduce to just "a".
            string[] guardPartyIds = result.Parties
                .Select(party => party.Party.PartyId ?? "")
                .Where(id => !string.IsNullOrEmpty(id))
                .Where(id => !string.Equals(id, playerPartyId, StringComparison.Ordinal))
                .Where(id => !CoopSession.GhostPartyIds.Contains(id))
                .Distinct(StringComparer.Ordinal)
                .ToArray();

            if (guardPartyIds.Length == 0)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            string context =
                $"field-battle-player-empty-result activeRaid={activeRaid} " +
                $"raidAge={raidAgeSeconds:F1}s " +
                $"playerParty={ValueOrNone(playerPartyId)} " +
                $"playerSurvivors={playerSurvivorTotal}";
            foreach (string partyId in guardPartyIds)
            {
                // Arming a party that already has a guard replaces it and restarts its timer.
                // IsResolved stores whether the raid was active, and Progress stores the raid age
                // in seconds.
                _clientVillageInterruptReleaseGuards[partyId] =
                    new VillageInterruptReleaseGuard
                    {
                        BattleId = battleId,
                        PartyId = settlementId,
                        StartTime = now,
                        EndTime = now + ClientVillageInterruptReleaseGuardDuration,
                        MapEventId = context,
                        IsResolved = activeRaid,
                        Progress = raidAgeSeconds
                    };

                // Parties found locally, other than the main party, are frozen so they stay put
                // while the guard holds.
                MobileParty guardParty = FindMobilePartyById(partyId);
                if (guardParty != null &&
                    guardParty != MobileParty.MainParty)
                {
                    ApplyRemoteBattleFreezeState(guardParty);
                }
            }

            DiagnosticLog.Info(
                $"[VILLAGE INTERRUPT GUARD] armed battleId={battleId} settlement={settlementId} " +
                $"activeRaid={(activeRaid ? 1 : 0)} raidAge={raidAgeSeconds:F1}s " +
                $"clientParticipated=0 playerParty={ValueOrNone(playerPartyId)} playerSurvivors={playerSurvivorTotal} " +
                $"guarded=" + string.Join(",", guardPartyIds));
        }

        /// <summary>
        /// Finds the first outcome flagged as the player party, or whose id matches the local main
        /// party, and sums its troop counts. Counts of 0 and 0 give 0, which is empty and returns
        /// true; 3 and 1 give 4, which returns false. Null counts sum to 0, and with no player
        /// outcome it returns false with a total of -1.
        /// </summary>
        private static bool HasEmptyHostPlayerOutcome(
            BattleResultPacket result,
            out string playerPartyId,
            out int survivorTotal)
        {
            playerPartyId = "";
            survivorTotal = -1;
            foreach (BattlePartyOutcome party in result.Parties ?? Array.Empty<BattlePartyOutcome>())
            {
                BattlePartyRef partyRef = party.Party;
                if (!partyRef.IsPlayerParty &&
                    !string.Equals(partyRef.PartyId, MobileParty.MainParty?.StringId ?? "", StringComparison.Ordinal))
                {
                    continue;
                }

                playerPartyId = partyRef.PartyId ?? "";
                survivorTotal = party.TroopCounts?.Sum() ?? 0;
                return survivorTotal <= 0;
            }

            return false;
        }

        /// <summary>
        /// Walks a copy of the guards because entries are removed or replaced during the loop.
        /// Unexpired guards are skipped.
        /// </summary>
        private void ProcessClientVillageInterruptReleaseGuards(DateTime now)
        {
            if (!CoopSession.IsClient || _clientVillageInterruptReleaseGuards.Count == 0)
            {
                return;
            }

            foreach (KeyValuePair<string, VillageInterruptReleaseGuard> pair in _clientVillageInterruptReleaseGuards.ToList())
            {
                VillageInterruptReleaseGuard guard = pair.Value;
                if (now < guard.EndTime)
                {
                    continue;
                }

                // A guard whose party no longer exists is dropped without further steps.
                MobileParty party = FindMobilePartyById(pair.Key);
                if (party == null)
                {
                    _clientVillageInterruptReleaseGuards.Remove(pair.Key);
                    DiagnosticLog.Info(
                        $"[VILLAGE INTERRUPT GUARD] drop battleId={guard.BattleId} settlement={guard.PartyId} " +
                        $"party={pair.Key} reason=missing-party");
                    continue;
                }

                string blockedReason;
                // If the party is still unsafe for another reason, the end time moves out by the
                // retry interval and the updated guard is stored back.
                if (IsClientPartyUnsafeForInteractionRestore(
                        party,
                        out blockedReason,
                        includeVillageInterruptGuard: false))
                {
                    guard.EndTime = now + ClientVillageInterruptReleaseGuardRetry;
                    _clientVillageInterruptReleaseGuards[pair.Key] = guard;
                    DiagnosticLog.Info(
                        $"[VILLAGE INTERRUPT GUARD] release-deferred battleId={guard.BattleId} settlement={guard.PartyId} " +
                        $"party={party.StringId} reason={blockedReason}");
                    continue;
                }

                // Releases the guard, restores membership, AI decisions and visibility to other
                // parties, and holds movement. Each step has its own try so one failure does not
                // skip the others.
                _clientVillageInterruptReleaseGuards.Remove(pair.Key);
                BattleMembership.Include(party.StringId);
                try
                {
                    party.Ai?.SetDoNotMakeNewDecisions(false);
                }
                catch (Exception ex)
                {
                    LogFreezeOperationFailureOnce(
                        party,
                        "village-interrupt-guard-release:restore-decisions",
                        ex);
                }
                try
                {
                    party.IgnoreByOtherPartiesTill(CampaignTime.Now);
                }
                catch (Exception ex)
                {
                    LogFreezeOperationFailureOnce(
                        party,
                        "village-interrupt-guard-release:restore-ignore",
                        ex);
                }
                try
                {
                    party.SetMoveModeHold();
                }
                catch (Exception ex)
                {
                    LogFreezeOperationFailureOnce(
                        party,
                        "village-interrupt-guard-release:set-move-hold",
                        ex);
                }

                DiagnosticLog.Info(
                    $"[VILLAGE INTERRUPT GUARD] release battleId={guard.BattleId} settlement={guard.PartyId} " +
                    $"party={party.StringId} held={(now - guard.StartTime).TotalSeconds:F1}s " +
                    "forcedRethink=0");
            }
        }

        /// <summary>
        /// While the party still has a map event, clearing is deferred through DeferClientCleanup
        /// with the given overrides and expected battle id. Otherwise the side is cleared at once
        /// and the visual marked dirty; a failure is only logged.
        /// </summary>
        private void ClientClearMapEventSideOrDefer(
            MobileParty party,
            string context,
            TimeSpan? forceAfterOverride = null,
            TimeSpan? retryIntervalOverride = null,
            bool requireStaleUnmappedMapEventSideGuard = false,
            uint expectedBattleId = 0)
        {
            if (!CoopSession.IsClient || party == null)
            {
                return;
            }

            if (party.MapEvent != null)
            {
                DeferClientCleanup(
                    party,
                    CleanupAction.ClearMapEventSide,
                    context,
                    forceAfterOverride,
                    retryIntervalOverride,
                    requireStaleUnmappedMapEventSideGuard,
                    expectedBattleId);
                return;
            }

            try
            {
                party.Party.MapEventSide = null;
                party.Party.SetVisualAsDirty();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Info($"[CLIENT] MapEventSide clear failed party={party.StringId} ctx={context}: {ex.Message}");
            }
        }

    }
}
