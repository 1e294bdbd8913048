/*
 * Keeps parties from immediately re-engaging after battles, captivity releases and held
 * encounters, by setting temporary AI flags and timed bookkeeping entries that are later undone.
 * On the client, parties beaten in bandit-like battles and a releasing bandit captor get short
 * local grace windows, timed in UtcNow and pruned lazily. Local encounter holds freeze the parties
 * named by hold references and unfreeze them on the next refresh that drops them. On the host,
 * hostile third parties that target protected parties inside the ghost radius get
 * blocked-encounter cooldowns. Those cooldowns store each party's prior ignore-until and decision
 * state first, so ProcessBlockedEncounterCooldowns can restore them once campaign time passes the
 * expiry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using Diagnostics;
using Authority;
using TestCommands;

namespace BannerlordTogether
{
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Client-only short local hold for recently resolved third-party/bandit
        /// battles.
        /// </summary>
        private void ArmClientRecentLocalBanditBattleHold(BattleResultPacket result, string source)
        {
            // The host has nothing to hold locally, so only clients arm these battle holds.
            if (!CoopSession.IsClient)
                return;

            // One timestamp is used for both pruning and the new expiry, so entries armed by this
            // result all expire together.
            var now = DateTime.UtcNow;
            PruneClientRecentLocalBanditBattleHolds(now);

            var until = now.AddSeconds(ClientRecentLocalBanditBattleHoldSeconds);
            // Tracks ids armed by this result so a party listed twice in the outcome list is
            // locked and logged only once.
            var armed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var outcome in result.Parties ?? Array.Empty<BattlePartyOutcome>())
            {
                var partyRef = outcome.Party;
                // Parties that still have healthy troops are skipped; only destroyed or fully
                // wounded parties get the hold.
                if (!HasNoHealthySurvivors(outcome, out var healthySurvivors))
                    continue;

                var party = PartyResolver.ResolveParty(
                    partyRef.WorldPartySyncId,
                    partyRef.WorldPartyKind,
                    partyRef.PartyId,
                    partyRef.LeaderHeroId,
                    partyRef.CaravanOwnerHeroId,
                    partyRef.CaravanHomeSettlementId,
                    partyRef.VillageStringId,
                    partyRef.MilitiaHomeSettlementId);

                if (party == null)
                {
                    // An unresolved bandit-like reference is only logged, because there is no
                    // local party to lock.
                    if (IsBanditLikeRef(partyRef))
                        DiagnosticLog.Info(
                            $"[CLIENT] RecentLocalBanditBattleHold unresolved battleId={result.BattleId} " +
                            $"source={source} party={ValueOrNone(partyRef.PartyId)} destroyed={outcome.IsDestroyed} " +
                            $"healthySurvivors={healthySurvivors}");
                    continue;
                }

                // The player's own party and ghost parties are not held, since their movement
                // comes from elsewhere.
                if (party == MobileParty.MainParty ||
                    CoopSession.GhostPartyIds.Contains(party.StringId))
                    continue;

                if (!IsDisposableBanditLikeForClientLocalBattleHold(party))
                    continue;

                // A duplicate id already armed in this pass stops here, before the expiry and lock
                // are written again.
                if (!armed.Add(party.StringId))
                    continue;

                // Rewriting the entry pushes the expiry forward if the party was already held from
                // an earlier result.
                _clientRecentLocalBanditBattleHoldUntilUtc[party.StringId] = until;
                ApplyClientRecentLocalBanditBattleLock(
                    party,
                    "recent-local-bandit-battle:arm:" + source);
                DiagnosticLog.Info(
                    $"[CLIENT] RecentLocalBanditBattleHold set party={party.StringId} " +
                    $"battleId={result.BattleId} source={source} destroyed={outcome.IsDestroyed} " +
                    $"healthySurvivors={healthySurvivors} " +
                    $"duration={ClientRecentLocalBanditBattleHoldSeconds:F1}s " +
                    $"troops={party.MemberRoster?.TotalManCount ?? -1} " +
                    $"mapEvent={party.MapEvent != null} tracked={BattleMembership.IsTrackedParty(party.StringId)} " +
                    $"frozen={BattleMembership.IsExcluded(party.StringId)}");
            }
        }

        /// <summary>
        /// Counts troops that are neither killed nor wounded. Example: counts [10, 5] and wounded
        /// [10] give max(0, 10-10) + max(0, 5-0) = 5, so the method returns false.
        /// </summary>
        private static bool HasNoHealthySurvivors(BattlePartyOutcome outcome, out int healthySurvivors)
        {
            // A destroyed party counts as having no survivors whatever its troop arrays hold.
            if (outcome.IsDestroyed)
            {
                healthySurvivors = 0;
                return true;
            }

            // Null arrays count as empty, so a non-destroyed outcome with no troop data yields
            // zero survivors and true.
            var troopCounts = outcome.TroopCounts ?? Array.Empty<int>();
            var troopWounded = outcome.TroopWounded ?? Array.Empty<int>();
            healthySurvivors = 0;
            for (var i = 0; i < troopCounts.Length; i++)
            {
                // Slots past the end of the wounded array count as unwounded, and Math.Max keeps a
                // larger wounded figure from lowering the total.
                var wounded = i < troopWounded.Length ? troopWounded[i] : 0;
                healthySurvivors += Math.Max(0, troopCounts[i] - wounded);
            }
            return healthySurvivors <= 0;
        }

        /// <summary>
        /// Removes holds whose UtcNow expiry has passed; it runs only when a new hold is armed, so
        /// stale entries can sit in the map until then.
        /// </summary>
        private void PruneClientRecentLocalBanditBattleHolds(DateTime nowUtc)
        {
            if (_clientRecentLocalBanditBattleHoldUntilUtc.Count == 0)
                return;

            // Keys are copied with ToList because entries are removed from the dictionary while it
            // is being walked.
            foreach (var partyId in _clientRecentLocalBanditBattleHoldUntilUtc.Keys.ToList())
            {
                if (nowUtc >= _clientRecentLocalBanditBattleHoldUntilUtc[partyId])
                    _clientRecentLocalBanditBattleHoldUntilUtc.Remove(partyId);
            }
        }

        /// <summary>
        /// Holds last six in-game hours: the party is told not to attack the main party with value
        /// 6, and other parties ignore it for six hours. Each step is wrapped separately so one
        /// failure does not skip the other.
        /// </summary>
        private static void ApplyClientRecentLocalBanditBattleLock(
            MobileParty party,
            string operation)
        {
            try { party.Ai?.SetDoNotAttackMainParty(6); }
            catch (Exception ex) { LogFreezeOperationFailureOnce(party, operation + ":set-main-party-grace", ex); }

            try { party.IgnoreByOtherPartiesTill(CampaignTime.HoursFromNow(6f)); }
            catch (Exception ex) { LogFreezeOperationFailureOnce(party, operation + ":set-ignore", ex); }
        }

        /// <summary>
        /// Parties count as disposable through the bandit flags, a BanditPartyComponent, or the
        /// deserter rule below.
        /// </summary>
        private static bool IsDisposableBanditLikeForClientLocalBattleHold(MobileParty party)
        {
            if (party == null)
                return false;

            if (party.IsBandit || party.IsBanditBossParty)
                return true;

            if (party.PartyComponent is BanditPartyComponent)
                return true;

            // A deserter match needs both the clan id "deserters" and "deserter" somewhere in the
            // party id, compared without case; a null id is treated as empty.
            var partyId = party.StringId ?? string.Empty;
            return string.Equals(party.ActualClan?.StringId, "deserters", StringComparison.OrdinalIgnoreCase) &&
                   partyId.IndexOf("deserter", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Same expiry sweep as the bandit holds, but for the per-captor grace map written on
        /// captivity release.
        /// </summary>
        private void ExpireClientRecentCaptivityCaptorGrace(DateTime nowUtc)
        {
            if (_clientRecentCaptivityCaptorGraceUntilUtc.Count == 0)
                return;

            foreach (var partyId in _clientRecentCaptivityCaptorGraceUntilUtc.Keys.ToList())
            {
                if (nowUtc >= _clientRecentCaptivityCaptorGraceUntilUtc[partyId])
                    _clientRecentCaptivityCaptorGraceUntilUtc.Remove(partyId);
            }
        }

        /// <summary>
        /// Runs on the client when the main hero leaves captivity. A bandit captor, or the captor
        /// recorded by the bandit-capture guard, gets both global and per-party peace grace, and
        /// the host is sent an inactive hold naming that captor.
        /// </summary>
        internal void HandleClientMainHeroCaptivityRelease(
            MobileParty captor,
            EndCaptivityDetail detail)
        {
            if (!CoopSession.IsClient || MobileParty.MainParty == null)
                return;

            // The guard match is read before ClearClientBtCapturedMainHeroState runs, because
            // clearing resets the active flag and stored captor id this test needs.
            var matchedBtCaptorGuard =
                _clientBtCapturedMainHeroActive &&
                captor != null &&
                string.Equals(_clientBtCapturedMainHeroCaptorPartyId, captor.StringId ?? "", StringComparison.Ordinal);
            // Clearing happens for every release, including a null or ghost captor, so stale
            // capture state does not outlive the captivity.
            ClearClientBtCapturedMainHeroState(
                $"captivity-release:{detail}",
                captor?.StringId ?? "");

            if (captor == null || CoopSession.GhostPartyIds.Contains(captor.StringId))
                return;

            // A captor recorded by the capture guard counts as bandit-like even when IsBandit is
            // false.
            var isBanditLikeCaptor = captor.IsBandit || matchedBtCaptorGuard;
            if (!isBanditLikeCaptor)
                return;

            // Release can arrive before the host's next replay has caught up. Keep
            // the previous captor at peace with local-only grace so a native
            // encounter prompt cannot immediately recapture the client.
            _clientPeaceGraceUntilUtc = DateTime.UtcNow.AddSeconds(ClientPeaceGraceSeconds);
            _clientRecentCaptivityCaptorGraceUntilUtc[captor.StringId] = DateTime.UtcNow.AddSeconds(ClientRecentCaptivityCaptorGraceSeconds);

            try { captor.Ai?.SetDoNotAttackMainParty(6); }
            catch (Exception ex) { LogFreezeOperationFailureOnce(captor, "captivity-release-grace:set-main-party-grace", ex); }

            try { captor.IgnoreByOtherPartiesTill(CampaignTime.HoursFromNow(PeaceGraceHours)); }
            catch (Exception ex) { LogFreezeOperationFailureOnce(captor, "captivity-release-grace:set-ignore", ex); }

            ApplyClientLocalPeaceGrace();
            // IsActive false together with the captor reference tells the host about the release
            // for that party.
            SendEncounterHold(new EncounterHoldPacket
            {
                IsActive = false,
                PlayerPartyId = MobileParty.MainParty.StringId,
                Parties = new[] { BuildPartyRef(captor) }
            });

            DiagnosticLog.Info(
                $"[CLIENT] Captivity release grace applied captor={captor.StringId} detail={detail} " +
                $"matchedBtCaptureGuard={(matchedBtCaptorGuard ? 1 : 0)} " +
                $"clientPeaceGrace={ClientPeaceGraceSeconds:F1}s captorGrace={8.0:F1}s " +
                $"mainHeroPrisoner={(Hero.MainHero?.IsPrisoner ?? false ? 1 : 0)} " +
                $"captorPrisoners={captor.PrisonRoster?.TotalManCount ?? 0} " +
                $"captorState={DescribeFreezePartyState(captor)}");
        }

        /// <summary>
        /// Syncs _localEncounterHeldPartyIds with the ids in holdRefs. The first loop releases held
        /// ids that are missing from the refs or now skippable; the second loop freezes new ids
        /// that pass every filter.
        /// </summary>
        private void RefreshLocalEncounterHeldParties(
            BattlePartyRef[] holdRefs,
            Settlement activeSiegeSettlement)
        {
            if (Campaign.Current == null)
                return;

            // Only the plain PartyId of each reference is used here, unlike the host path, which
            // resolves the full reference.
            var resolvedIds = new HashSet<string>(
                (holdRefs ?? Array.Empty<BattlePartyRef>())
                    .Select(static p => p.PartyId)
                    .Where(static id => !string.IsNullOrEmpty(id)),
                StringComparer.Ordinal);

            // Iterates a copy because held ids are removed inside the loop.
            foreach (var partyId in _localEncounterHeldPartyIds.ToList())
            {
                // A still-listed party stays held unless it now resolves and
                // ShouldSkipLocalEncounterHoldParty rejects it. A listed id with no matching party
                // also stays held.
                if (resolvedIds.Contains(partyId))
                {
                    var resolvedParty = Campaign.Current.MobileParties.FirstOrDefault(p => p.StringId == partyId);
                    if (resolvedParty == null || !ShouldSkipLocalEncounterHoldParty(resolvedParty, activeSiegeSettlement, allowActiveSiegeParticipants: true))
                        continue;
                }

                // Release runs before the id leaves the set, so the release logic still has the id
                // to act on.
                ReleaseLocalEncounterHeldParty(partyId, "refresh");
                _localEncounterHeldPartyIds.Remove(partyId);
                // Dropping the id from resolvedIds as well stops the second loop from freezing a
                // party that was just released as skippable.
                resolvedIds.Remove(partyId);
            }

            // Ids already held were either kept or released above, so only new ids reach
            // ApplyLocalEncounterHoldParty.
            foreach (var partyId in resolvedIds)
            {
                if (_localEncounterHeldPartyIds.Contains(partyId))
                    continue;

                var party = Campaign.Current.MobileParties.FirstOrDefault(p => p.StringId == partyId);
                if (party == null ||
                    !party.IsActive ||
                    party == MobileParty.MainParty ||
                    CoopSession.GhostPartyIds.Contains(party.StringId) ||
                    ShouldSkipLocalEncounterHoldParty(party, activeSiegeSettlement, allowActiveSiegeParticipants: true))
                    continue;

                // Do not start a second encounter-hold wrapper for a party
                // that native has already put into a map event or a settlement.
                if (party.MapEvent != null || party.CurrentSettlement != null)
                    continue;

                // Parties already frozen by battle membership are left alone, because the hold
                // would also exclude them.
                if (BattleMembership.IsExcluded(party.StringId))
                    continue;

                DiagnosticLog2.Debug("[HOLD APPLY] source=LocalEncounterHold reason=encounter-refresh " +
                          $"settlement={activeSiegeSettlement?.StringId ?? "none"} party={DescribeFreezePartyState(party)}");
                ApplyLocalEncounterHoldParty(party);
                _localEncounterHeldPartyIds.Add(partyId);
            }
        }

        /// <summary>
        /// Host-only. Every mobile party that passes the candidate filter, targets the player party
        /// or a resolved hold party within the ghost radius, and is hostile to that target gets a
        /// blocked-encounter cooldown.
        /// </summary>
        private void ApplyHostEncounterHoldThirdPartyCooldowns(
            BattlePartyRef[] holdRefs,
            MobileParty protectedPlayerParty,
            string source,
            string reason)
        {
            if (!CoopSession.IsHost || Campaign.Current == null || protectedPlayerParty == null)
                return;

            // The player party is protected even when holdRefs is null or empty.
            var protectedParties = new List<MobileParty> { protectedPlayerParty };
            foreach (var holdRef in holdRefs ?? Array.Empty<BattlePartyRef>())
            {
                var party = PartyResolver.ResolveParty(
                    holdRef.WorldPartySyncId,
                    holdRef.WorldPartyKind,
                    holdRef.PartyId,
                    holdRef.LeaderHeroId,
                    holdRef.CaravanOwnerHeroId,
                    holdRef.CaravanHomeSettlementId,
                    holdRef.VillageStringId,
                    holdRef.MilitiaHomeSettlementId);
                // Unresolved, inactive, main-party and ghost references are dropped; the protected
                // player party added above is kept whatever it is.
                if (party != null && party.IsActive && party != MobileParty.MainParty && !CoopSession.GhostPartyIds.Contains(party.StringId))
                    protectedParties.Add(party);
            }

            // Ids feed the candidate filter, so protected parties are never themselves put on
            // cooldown.
            var protectedIds = new HashSet<string>(
                protectedParties.Select(static p => p.StringId).Where(static id => !string.IsNullOrEmpty(id)),
                StringComparer.Ordinal);
            var radius = GetFreezeNearGhostRadius();

            // Walks every mobile party in the campaign, so the filter comes first to reject most
            // parties cheaply.
            foreach (var party in Campaign.Current.MobileParties)
            {
                if (!CanApplyEncounterHoldThirdPartyCooldownCandidate(party, protectedIds))
                    continue;

                // A party without a current target, or whose target is not protected or is outside
                // the radius, gets no cooldown.
                var target = FindEncounterHoldThirdPartyCooldownTarget(party, protectedParties, radius);
                if (target == null || !IsHostileEncounterHoldThirdParty(party, target))
                    continue;

                ApplyBlockedEncounterCooldown(party, target, source, reason);
            }
        }

        /// <summary>
        /// Rejects candidates that are inactive, the main party, unnamed, protected, ghosts, in a
        /// settlement or map event, in a siege, tracked or frozen by battle membership, or of a
        /// kind tracked by WorldPartyRegistry.
        /// </summary>
        private static bool CanApplyEncounterHoldThirdPartyCooldownCandidate(
            MobileParty party,
            HashSet<string> protectedIds)
        {
            if (party == null ||
                !party.IsActive ||
                party == MobileParty.MainParty ||
                party.IsMainParty)
                return false;

            if (string.IsNullOrEmpty(party.StringId))
                return false;

            if (protectedIds.Contains(party.StringId))
                return false;

            if (CoopSession.GhostPartyIds.Contains(party.StringId))
                return false;

            if (party.CurrentSettlement != null ||
                party.MapEvent != null)
                return false;

            if (party.BesiegerCamp?.SiegeEvent != null || party.BesiegedSettlement != null)
                return false;

            if (BattleMembership.IsTrackedParty(party.StringId) ||
                BattleMembership.IsExcluded(party.StringId))
                return false;

            if (WorldPartyRegistry.IsTrackedKind(WorldPartyRegistry.GetPartyKind(party)))
                return false;

            return true;
        }

        /// <summary>
        /// Returns the protected party that the candidate is heading for, or null.
        /// </summary>
        private static MobileParty FindEncounterHoldThirdPartyCooldownTarget(
            MobileParty party,
            IReadOnlyList<MobileParty> protectedParties,
            float radius)
        {
            // The first non-null of the direct target, the short-term target and the AI behavior
            // target is used; later ones are never checked once an earlier one is set.
            var targetParty = party.TargetParty ?? party.ShortTermTargetParty ?? party.Ai?.AiBehaviorPartyBase?.MobileParty;
            if (targetParty == null)
                return null;

            foreach (var protectedParty in protectedParties)
            {
                if (!IsSameParty(targetParty, protectedParty))
                    continue;

                // Distance is measured from the candidate to the protected party, so a candidate
                // farther than the radius from its target is not touched.
                var distance = party.Position.ToVec2().Distance(protectedParty.Position.ToVec2());
                if (distance <= radius)
                    return protectedParty;
            }

            return null;
        }

        /// <summary>
        /// Bandits are always hostile. Otherwise war is judged against the main party's faction
        /// when the target is the main party, and against the target's own faction otherwise.
        /// </summary>
        private static bool IsHostileEncounterHoldThirdParty(MobileParty party, MobileParty target)
        {
            if (party.IsBandit || party.IsBanditBossParty)
                return true;

            if (party.MapFaction == null)
                return false;

            // Both MobileParty.MainParty and IsMainParty are checked, so either form of main party
            // takes the main-faction branch.
            if (target == MobileParty.MainParty || target.IsMainParty)
            {
                var main = MobileParty.MainParty?.MapFaction;
                return main != null && main.IsAtWarWith(party.MapFaction);
            }

            return target.MapFaction != null && target.MapFaction.IsAtWarWith(party.MapFaction);
        }

        /// <summary>
        /// Freezes a party for a local encounter hold: excluded from battle membership, no new AI
        /// decisions, movement set to hold, interaction target cleared, and ignored by other
        /// parties.
        /// </summary>
        private static void ApplyLocalEncounterHoldParty(MobileParty party)
        {
            if (party == null || party == MobileParty.MainParty)
                return;

            var behavior = Instance;
            // The original ignore-until and decision flag are stored only on the first hold, so
            // refreshing a held party does not overwrite its pre-hold state.
            if (behavior != null && !behavior._localEncounterHeldEntries.ContainsKey(party.StringId))
            {
                behavior._localEncounterHeldEntries[party.StringId] = new LocalEncounterHeldEntry
                {
                    Time = TryGetIgnoredUntil(party),
                    IsSet = party.Ai?.DoNotMakeNewDecisions ?? false
                };
            }

            // Exclusion runs even when the singleton Instance is null and no entry could be
            // recorded.
            BattleMembership.Exclude(party.StringId);

            try { party.Ai?.SetDoNotMakeNewDecisions(true); }
            catch (Exception ex) { LogFreezeOperationFailureOnce(party, "local-encounter-hold:set-decisions", ex); }

            try { party.SetMoveModeHold(); }
            catch (Exception ex) { LogFreezeOperationFailureOnce(party, "local-encounter-hold:set-move-hold", ex); }

            try
            {
                if (party.Ai != null)
                    party.Ai.AiBehaviorInteractable = null;
            }
            catch (Exception ex) { LogFreezeOperationFailureOnce(party, "local-encounter-hold:clear-interactable", ex); }

            // 99999 hours keeps the party ignored until the hold is released.
            try { party.IgnoreByOtherPartiesTill(CampaignTime.HoursFromNow(99999f)); }
            catch (Exception ex) { LogFreezeOperationFailureOnce(party, "local-encounter-hold:set-ignore", ex); }
        }

        /// <summary>
        /// Static entry point that forwards to the singleton; it does nothing when there is no
        /// instance.
        /// </summary>
        internal static void ApplyBlockedEncounterCooldown(
            MobileParty partyToCooldown,
            MobileParty blockedTarget,
            string source,
            string reason)
        {
            Instance?.ApplyBlockedEncounterCooldownInternal(partyToCooldown, blockedTarget, source, reason);
        }

        /// <summary>
        /// Reports an active cooldown for logging. The labels match what the internal path stores:
        /// PartyId holds the blocked target, TargetId the source and OriginId the reason.
        /// </summary>
        internal static string DescribeBlockedEncounterCooldownForParty(MobileParty party)
        {
            if (party == null || string.IsNullOrEmpty(party.StringId))
                return "none";

            var behavior = Instance;
            if (behavior == null || !behavior._blockedEncounterCooldowns.TryGetValue(party.StringId, out var entry))
                return "none";

            return $"active(target={ValueOrNone(entry.PartyId)},source={ValueOrNone(entry.TargetId)}," +
                   $"reason={ValueOrNone(entry.OriginId)},remainingHours={entry.ArrivalTime.RemainingHoursFromNow:F2})";
        }

        /// <summary>
        /// Starts or extends a blocked-encounter cooldown: the party drops its current target and
        /// interaction, keeps its original decision flag, is told not to attack the main party, and
        /// is ignored until the expiry.
        /// </summary>
        private void ApplyBlockedEncounterCooldownInternal(
            MobileParty partyToCooldown,
            MobileParty blockedTarget,
            string source,
            string reason)
        {
            if (!CoopSession.IsActive)
                return;

            if (Campaign.Current == null)
                return;

            if (partyToCooldown == null)
                return;

            string skipReason;
            if (!CanApplyBlockedEncounterCooldown(partyToCooldown, out skipReason))
            {
                DiagnosticLog2.Debug("[BLOCKED ENCOUNTER COOLDOWN] Skip " +
                          $"party={partyToCooldown.StringId ?? "none"} " +
                          $"target={blockedTarget?.StringId ?? "none"} " +
                          $"source={source} reason={reason} skip={skipReason}");
                return;
            }

            // A repeat call for the same party pushes the expiry to BlockedEncounterCooldownHours
            // from now.
            var cooldownUntil = CampaignTime.HoursFromNow(BlockedEncounterCooldownHours);
            BlockedCooldownEntry entry;
            // Only a new entry snapshots ignore-until into DepartureTime and the decision flag
            // into IsArrived. These pre-cooldown values are what release restores, so a later call
            // must not replace them.
            var isNew = !_blockedEncounterCooldowns.TryGetValue(partyToCooldown.StringId, out entry);
            if (isNew)
            {
                entry = new BlockedCooldownEntry
                {
                    DepartureTime = TryGetIgnoredUntil(partyToCooldown),
                    IsArrived = partyToCooldown.Ai?.DoNotMakeNewDecisions ?? false
                };
                _blockedEncounterCooldowns[partyToCooldown.StringId] = entry;
            }

            // Target, source and reason are overwritten on every call, so they describe the latest
            // trigger.
            entry.ArrivalTime = cooldownUntil;
            entry.PartyId = blockedTarget?.StringId ?? "";
            entry.TargetId = source ?? "";
            entry.OriginId = reason ?? "";

            try { partyToCooldown.SetMoveModeHold(); }
            catch (Exception ex) { LogFreezeOperationFailureOnce(partyToCooldown, "blocked-encounter-cooldown:clear-current-target", ex); }
            try
            {
                if (partyToCooldown.Ai != null)
                    partyToCooldown.Ai.AiBehaviorInteractable = null;
            }
            catch (Exception ex) { LogFreezeOperationFailureOnce(partyToCooldown, "blocked-encounter-cooldown:clear-interactable", ex); }
            // The stored original decision flag is set again after the target is cleared, so the
            // cooldown itself does not freeze decisions.
            try { partyToCooldown.Ai?.SetDoNotMakeNewDecisions(entry.IsArrived); }
            catch (Exception ex) { LogFreezeOperationFailureOnce(partyToCooldown, "blocked-encounter-cooldown:restore-decisions-after-target-clear", ex); }
            // Main-party grace uses value 1 here, against 6 for the bandit and captor holds.
            try { partyToCooldown.Ai?.SetDoNotAttackMainParty(1); }
            catch (Exception ex) { LogFreezeOperationFailureOnce(partyToCooldown, "blocked-encounter-cooldown:set-main-party-grace", ex); }
            try { partyToCooldown.IgnoreByOtherPartiesTill(cooldownUntil); }
            catch (Exception ex) { LogFreezeOperationFailureOnce(partyToCooldown, "blocked-encounter-cooldown:set-ignore", ex); }

            // A rethink is requested so the party picks a new goal right away instead of waiting
            // with no target.
            RequestReleasedPartyAiRethink(partyToCooldown, "blocked-encounter-cooldown-apply");

            // Only the first apply is logged at info level; extensions are silent.
            if (isNew)
            {
                DiagnosticLog.Info("[BLOCKED ENCOUNTER COOLDOWN] Apply " +
                          $"party={partyToCooldown.StringId} target={blockedTarget?.StringId ?? "none"} " +
                          $"source={source} reason={reason} " +
                          $"durationHours={1f:F1} rethink=requested " +
                          $"partyState={DescribeFreezePartyState(partyToCooldown)}");
            }
        }

        /// <summary>
        /// Same eligibility as the candidate filter, minus the protected-id, siege and registry
        /// checks, and it names the first failed check as a skip reason for the log.
        /// </summary>
        private static bool CanApplyBlockedEncounterCooldown(MobileParty party, out string reason)
        {
            reason = "";

            if (party == null)
            {
                reason = "party-null";
                return false;
            }

            if (!party.IsActive)
            {
                reason = "party-inactive";
                return false;
            }

            if (party == MobileParty.MainParty || party.IsMainParty)
            {
                reason = "main-party";
                return false;
            }

            if (string.IsNullOrEmpty(party.StringId))
            {
                reason = "party-id-empty";
                return false;
            }

            if (CoopSession.GhostPartyIds.Contains(party.StringId))
            {
                reason = "ghost-party";
                return false;
            }

            if (party.CurrentSettlement != null)
            {
                reason = "current-settlement";
                return false;
            }

            if (party.MapEvent != null)
            {
                reason = "map-event";
                return false;
            }

            if (BattleMembership.IsTrackedParty(party.StringId))
            {
                reason = "battle-tracked";
                return false;
            }

            if (BattleMembership.IsExcluded(party.StringId))
            {
                reason = "battle-frozen";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs the expiry pass for blocked-encounter cooldowns against campaign time, not UtcNow.
        /// </summary>
        private void ProcessBlockedEncounterCooldowns()
        {
            if (_blockedEncounterCooldowns.Count == 0 || Campaign.Current == null)
                return;

            foreach (var kvp in _blockedEncounterCooldowns.ToList())
            {
                var partyId = kvp.Key;
                var entry = kvp.Value;
                // Entries whose expiry has not passed are left untouched.
                if (CampaignTime.Now < entry.ArrivalTime)
                    continue;

                var party = Campaign.Current.MobileParties.FirstOrDefault(p => p.StringId == partyId);
                // A party gone from the campaign has nothing to restore, so its entry is dropped
                // and logged.
                if (party == null)
                {
                    _blockedEncounterCooldowns.Remove(partyId);
                    DiagnosticLog.Info("[BLOCKED ENCOUNTER COOLDOWN] Release " +
                              $"party={partyId} target={entry.PartyId} " +
                              $"source={entry.TargetId} reason={entry.OriginId} rethink=skipped skip=party-missing");
                    continue;
                }

                // When release is refused, the entry is kept and rechecked after 0.05 hours, which
                // is three in-game minutes, until the party becomes eligible or disappears.
                if (ReleaseBlockedEncounterCooldownParty(party, entry))
                    _blockedEncounterCooldowns.Remove(partyId);
                else
                    entry.ArrivalTime = CampaignTime.HoursFromNow(0.05f);
            }
        }

        /// <summary>
        /// Restores the pre-cooldown decision flag and ignore-until and requests an AI rethink; it
        /// returns false without changing anything when CanReleaseBlockedEncounterCooldown refuses.
        /// </summary>
        private static bool ReleaseBlockedEncounterCooldownParty(
            MobileParty party,
            BlockedCooldownEntry entry)
        {
            string skipReason;
            if (!CanReleaseBlockedEncounterCooldown(party, out skipReason))
            {
                DiagnosticLog2.Debug("[BLOCKED ENCOUNTER COOLDOWN] Release " +
                          $"party={party.StringId} target={entry.PartyId} " +
                          $"source={entry.TargetId} reason={entry.OriginId} rethink=skipped skip={skipReason} " +
                          $"partyState={DescribeFreezePartyState(party)}");
                return false;
            }

            // IsArrived holds the decision flag captured when the entry was first created.
            try { party.Ai?.SetDoNotMakeNewDecisions(entry.IsArrived); }
            catch (Exception ex) { LogFreezeOperationFailureOnce(party, "blocked-encounter-cooldown:restore-decisions", ex); }

            // ChooseBlockedEncounterCooldownIgnoreRestore picks the ignore-until value from the
            // party and its entry, instead of always using the stored DepartureTime.
            var originalIgnoredUntil = ChooseBlockedEncounterCooldownIgnoreRestore(party, entry);
            try { party.IgnoreByOtherPartiesTill(originalIgnoredUntil); }
            catch (Exception ex) { LogFreezeOperationFailureOnce(party, "blocked-encounter-cooldown:restore-ignore", ex); }

            RequestReleasedPartyAiRethink(party, "blocked-encounter-cooldown");
            DiagnosticLog.Info("[BLOCKED ENCOUNTER COOLDOWN] Release " +
                      $"party={party.StringId} target={entry.PartyId} " +
                      $"source={entry.TargetId} reason={entry.OriginId} rethink=requested " +
                      $"partyState={DescribeFreezePartyState(party)}");

            return true;
        }
    }
}
