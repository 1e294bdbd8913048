/*
 * Applies the results of merged co-op battles to the client's campaign state and runs the client's
 * takeover of a battle against AI parties. A ghost-loot handler flattens a ghost party's winnings
 * into three parallel arrays. ApplyMergedClientBattleOutcome restores the main party's roster,
 * imprisonment and troop XP from a result packet. Takeover runs in two phases:
 * InitiateClientBattleTakeover opens a Disabled adoption shell and sends a join request, and
 * ContinueAcceptedClientBattleJoinAck must follow once the host acknowledges, before a local
 * MapEvent is started or reused and mapped in _battleIds. Later the join surface is either
 * promoted to a local outcome or aborted when the player leaves the join_encounter menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using BannerlordTogether.Patches;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether
{
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Runs only while a merged client battle is in progress and the winner is a mobile party
        /// listed as a ghost party. It flattens the loot roster into three parallel arrays that
        /// share one index. For example, 3 unmodified items of type A and 0 of type B give ids=[A],
        /// counts=[3], modifiers=[""].
        /// </summary>
        private void OnCollectGhostLootItems(PartyBase winnerParty, ItemRoster gainedLoots)
        {
            if (!_mergedClientParticipating)
                return;

            var winnerMp = winnerParty.MobileParty;
            // A winner with no mobile party, such as a settlement-only party, cannot be in the
            // ghost id set, so it is ignored.
            if (winnerMp == null)
                return;
            if (!CoopSession.GhostPartyIds.Contains(winnerMp.StringId))
                return;

            var ids       = new List<string>();
            var counts    = new List<int>();
            var modifiers = new List<string>();

            foreach (var el in gainedLoots)
            {
                // Non-positive amounts and null items are skipped before anything is added, so all
                // three lists always grow together and stay aligned by index.
                if (el.Amount <= 0)
                    continue;
                var item = el.EquipmentElement.Item;
                if (item == null)
                    continue;
                ids.Add(item.StringId);
                counts.Add(el.Amount);
                // An empty string marks "no modifier", so the modifier array keeps one entry per
                // item even when most items have none.
                modifiers.Add(el.EquipmentElement.ItemModifier?.StringId ?? "");
            }

            // The fields are replaced, not appended to, so a second call during the same battle
            // discards the earlier capture.
            _mergedGhostLootItemIds  = ids.ToArray();
            _mergedGhostLootCounts   = counts.ToArray();
            _mergedGhostLootModifierIds = modifiers.ToArray();

            DiagnosticLog.Log($"[HOST MERGE] Ghost loot captured: {ids.Count} item types");
        }

        /// <summary>
        /// Clears the wait panel and merged-battle flags, then restores MainParty's roster from the
        /// packet's parallel troop arrays. The last restore argument is false when the hero was
        /// captured. It then imprisons the hero with the named captor or shows a survivor message,
        /// and finally adds per-type troop XP. Before-and-after roster summaries bracket these
        /// changes in the log.
        /// </summary>
        private void ApplyMergedClientBattleOutcome(BattleResultPacket packet)
        {
            ClearClientMergedFieldBattleWaitPanel(
                packet.BattleId,
                "merged-client-outcome");
            // Resetting this flag also stops OnCollectGhostLootItems from capturing any further
            // loot for the finished battle.
            _mergedClientParticipating = false;
            _mergedClientBattleId = 0;

            DiagnosticLog.Log(
                $"[CLIENT CAPTURE OUTCOME] MergedOutcome before battleId={packet.BattleId} " +
                $"clientParticipated={(packet.ClientParticipated ? 1 : 0)} " +
                $"captured={(packet.ClientHeroCaptured ? 1 : 0)} " +
                $"troopTypes={packet.ClientTroopTypeIds?.Length ?? 0} " +
                $"survivorTotal={packet.ClientTroopCounts?.Sum() ?? 0} " +
                $"captor={packet.ClientHeroCaptorPartyId} " +
                BuildMainPartyCaptureRosterSummary());

            // Only write back ClientTroopTypeIds when the client actually had troops present in
            // this battle.
            if (packet.ClientTroopTypeIds != null && packet.ClientTroopTypeIds.Length > 0
                && MobileParty.MainParty != null)
                PartyRosters.RestoreRosterCounts(
                    MobileParty.MainParty,
                    packet.ClientTroopTypeIds,
                    packet.ClientTroopCounts,
                    packet.ClientTroopWounded,
                    Hero.MainHero?.StringId,
                    !packet.ClientHeroCaptured);
            else if (packet.ClientParticipated && !packet.ClientHeroCaptured)
                DiagnosticLog.Log("[CLIENT MERGE] WARN: ClientTroopTypeIds empty/null with clientParticipated=true — skipping roster apply to protect MainParty");

            // This is the sum of the packet's survivor counts, for example [5, 2] gives 7, or 0
            // when the array is null. It is computed even when the roster write-back above was
            // skipped.
            int survived = packet.ClientTroopCounts?.Sum() ?? 0;

            if (packet.ClientHeroCaptured)
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Battle lost — you have been captured.",
                    Colors.Red));

                // With an empty captor id, or a captor party that no longer exists locally, only
                // the red message is shown and the hero is not imprisoned here.
                if (!string.IsNullOrEmpty(packet.ClientHeroCaptorPartyId))
                {
                    var captorParty = Campaign.Current?.MobileParties
                        .FirstOrDefault(p => p.StringId == packet.ClientHeroCaptorPartyId);
                    if (captorParty != null)
                    {
                        try
                        {
                            TakePrisonerAction.Apply(captorParty.Party, Hero.MainHero);
                            // The capture is recorded only when the action left the hero
                            // imprisoned by exactly that party, not merely because the action
                            // returned.
                            if (Hero.MainHero?.IsPrisoner == true &&
                                Hero.MainHero.PartyBelongedToAsPrisoner == captorParty.Party)
                            {
                                RecordClientBtCapturedMainHero(
                                    packet.BattleId,
                                    captorParty.StringId);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed capture is logged and swallowed, so the XP step and the
                            // closing logs still run.
                            DiagnosticLog.Log($"[CLIENT MERGE] TakePrisonerAction failed: {ex.Message}");
                        }
                    }
                }
            }
            else
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    $"[BT] Battle concluded: {survived} troops survived.",
                    Colors.Green));
            }

            // Apply client troop XP
            if (packet.ClientTroopXp != null && packet.ClientTroopXp.Length > 0
                && MobileParty.MainParty != null)
            {
                // XP entries are matched by index to ClientTroopTypeIds, so only the shorter
                // length is walked. For example, 4 ids and 3 XP values give 3 iterations, and null
                // ids give 0, so the ids array is never indexed when null.
                int xpCount = Math.Min(packet.ClientTroopTypeIds?.Length ?? 0, packet.ClientTroopXp.Length);
                var xpApplied = new List<string>();
                for (int ti = 0; ti < xpCount; ti++)
                {
                    // Zero or negative XP is skipped, and an unknown troop id is logged and
                    // skipped, so one bad entry does not stop the rest.
                    if (packet.ClientTroopXp[ti] <= 0) continue;
                    var troopType = MBObjectManager.Instance.GetObject<CharacterObject>(packet.ClientTroopTypeIds[ti]);
                    if (troopType == null)
                    {
                        DiagnosticLog.Log($"[CLIENT MERGE] XP: troop not found: {packet.ClientTroopTypeIds[ti]}");
                        continue;
                    }
                    MobileParty.MainParty.MemberRoster.AddXpToTroop(troopType, packet.ClientTroopXp[ti]);
                    xpApplied.Add($"{packet.ClientTroopTypeIds[ti]}+{packet.ClientTroopXp[ti]}xp");
                }
                DiagnosticLog.Log($"[CLIENT MERGE] Applied battle XP for {xpApplied.Count} troop types: [{string.Join(", ", xpApplied)}]");
            }

            DiagnosticLog.Log(
                $"[CLIENT CAPTURE OUTCOME] MergedOutcome after battleId={packet.BattleId} " +
                $"clientParticipated={(packet.ClientParticipated ? 1 : 0)} " +
                $"captured={(packet.ClientHeroCaptured ? 1 : 0)} " +
                $"captor={packet.ClientHeroCaptorPartyId} " +
                BuildMainPartyCaptureRosterSummary());
            DiagnosticLog.Log(
                $"[CLIENT MERGE] ApplyMergedClientBattleOutcome: survived={survived} captured={packet.ClientHeroCaptured}");
        }

        /// <summary>
        /// Builds a one-line diagnostic of the main party and hero that tolerates every null along
        /// the way. mainHeroCount is -1 when the hero has no character object, which keeps
        /// "unknown" apart from a real count of 0.
        /// </summary>
        private static string BuildMainPartyCaptureRosterSummary()
        {
            var mainParty = MobileParty.MainParty;
            var mainHero = Hero.MainHero;
            int members = mainParty?.MemberRoster?.TotalManCount ?? 0;
            int regularMembers = CountRosterCharacters(
                mainParty?.MemberRoster,
                includeHeroes: false,
                woundedOnly: false);
            int regularWounded = CountRosterCharacters(
                mainParty?.MemberRoster,
                includeHeroes: false,
                woundedOnly: true);
            int heroMembers = CountRosterCharacters(
                mainParty?.MemberRoster,
                includeHeroes: true,
                woundedOnly: false);
            int prisoners = mainParty?.PrisonRoster?.TotalManCount ?? 0;
            int nonHeroPrisoners = CountRosterCharacters(
                mainParty?.PrisonRoster,
                includeHeroes: false,
                woundedOnly: false);
            int heroPrisoners = CountRosterCharacters(
                mainParty?.PrisonRoster,
                includeHeroes: true,
                woundedOnly: false);
            int mainHeroCount = mainHero?.CharacterObject != null
                ? mainParty?.MemberRoster?.GetTroopCount(mainHero.CharacterObject) ?? 0
                : -1;
            // The captor is reported as the mobile party's id if the hero is held by one,
            // otherwise as the settlement's id, otherwise as an empty string.
            string liveCaptorPartyId =
                mainHero?.PartyBelongedToAsPrisoner?.MobileParty?.StringId
                ?? mainHero?.PartyBelongedToAsPrisoner?.Settlement?.StringId
                ?? "";
            // Either signal counts, so a hero flagged as a prisoner with no prison party, or held
            // without the flag, still shows isPrisoner=1.
            bool isPrisoner =
                mainHero?.IsPrisoner == true ||
                mainHero?.PartyBelongedToAsPrisoner != null;
            return
                $"party={mainParty?.StringId ?? "none"} active={(mainParty?.IsActive ?? false ? 1 : 0)} " +
                $"leader={mainParty?.LeaderHero?.StringId ?? "none"} " +
                $"mapEvent={mainParty?.MapEvent?.StringId ?? "none"} " +
                $"members={members} regularMembers={regularMembers} regularWounded={regularWounded} " +
                $"heroMembers={heroMembers} mainHeroCount={mainHeroCount} prisoners={prisoners} " +
                $"nonHeroPrisoners={nonHeroPrisoners} heroPrisoners={heroPrisoners} " +
                $"isPrisoner={(isPrisoner ? 1 : 0)} liveCaptor={liveCaptorPartyId}";
        }

        /// <summary>
        /// Sums either healthy-plus-wounded numbers or wounded numbers only, for one class of
        /// character. includeHeroes selects heroes only or non-heroes only; it does not mean "also
        /// heroes". For example, 10 regulars (3 wounded) and 1 hero give 10 for (false,false), 3
        /// for (false,true) and 1 for (true,false). A null roster gives 0.
        /// </summary>
        private static int CountRosterCharacters(
            TroopRoster roster,
            bool includeHeroes,
            bool woundedOnly)
        {
            if (roster == null)
                return 0;
            int total = 0;
            foreach (var element in roster.GetTroopRoster())
            {
                // Because IsHero is compared for equality, entries of the other class and entries
                // with a null character are excluded.
                if (element.Character == null || element.Character.IsHero != includeHeroes)
                    continue;
                total += woundedOnly ? element.WoundedNumber : element.Number;
            }
            return total;
        }

        /// <summary>
        /// Client-only first phase of a takeover. It picks a fallback opposing party, validates a
        /// participant snapshot, opens a Disabled adoption shell, registers a pending request,
        /// clears the pending encounter and sends the join request. A true result only means the
        /// request was sent; the battle opens later in ContinueAcceptedClientBattleJoinAck.
        /// </summary>
        internal bool InitiateClientBattleTakeover(
            uint battleId,
            MobileParty encounteredParty)
        {
            if (!CoopSession.IsActive || !CoopSession.IsClient)
                return false;

            DiagnosticLog.Log(
                $"[CLIENT TAKEOVER] InitiateClientBattleTakeover: battleId={battleId} " +
                $"encounteredParty={encounteredParty.StringId}");

            // Find the AI enemy party from the battle
            MobileParty otherParty = null;
            // Takes the first party of the battle, in membership order, that is not the
            // encountered party and exists locally. If none resolves, otherParty stays null and
            // the snapshot builder decides whether that is acceptable.
            foreach (var pid in BattleMembership.GetPartiesOf(battleId))
            {
                if (pid == encounteredParty.StringId) continue;
                otherParty = Campaign.Current?.MobileParties
                    .FirstOrDefault(p => p.StringId == pid);
                if (otherParty != null) break;
            }
            DiagnosticLog.Log($"[CLIENT TAKEOVER] otherParty={otherParty?.StringId ?? "null"}");
            if (!TryBuildClientTakeoverParticipantSnapshot(
                    battleId,
                    encounteredParty,
                    otherParty,
                    out var participantSnapshot,
                    out var snapshotReason))
            {
                DiagnosticLog.Log(
                    $"[CLIENT TAKEOVER] Blocked battleId={battleId} encounteredParty={encounteredParty.StringId} " +
                    $"reason={snapshotReason}");
                return false;
            }
            // The Disabled state is what IsClientTakeoverJoinSurfaceBattle looks for. From here
            // on, leaving the join menu can be traced back to this battle and aborted. The
            // snapshot's TroopTypeIds and PrisonerTypeIds are the same lists later attached as the
            // attacker and defender sides.
            BeginBattleAdoptionShell(
                battleId,
                BattleSyncBehavior.AdoptionState.Disabled,
                participantSnapshot.TroopTypeIds,
                participantSnapshot.PrisonerTypeIds);
            // With no fallback the id is stored as empty, which
            // ContinueAcceptedClientBattleJoinAck treats as having no fallback party.
            ClientAiBattleJoinCoordinator.AddPendingRequest(
                battleId,
                encounteredParty.StringId,
                otherParty?.StringId ?? string.Empty);
            // Battle interruption is allowed only at this pre-request stage; the post-ack clear
            // passes false.
            if (!ClearClientTakeoverPendingEncounter(
                    battleId,
                    encounteredParty,
                    "client-takeover-awaiting-host-ack",
                    allowBattleInterruption: true))
            {
                // Both registrations made above are undone before returning. Otherwise a stale
                // Disabled shell would keep the battle looking like a join surface with no request
                // ever sent.
                ClientAiBattleJoinCoordinator.RemovePendingRequest(battleId);
                _pendingBattleAdoptions.Remove(battleId);
                DiagnosticLog.Log(
                    $"[CLIENT TAKEOVER] Blocked battleId={battleId} encounteredParty={encounteredParty.StringId} " +
                    "reason=pending-encounter-clear-failed-before-request");
                return false;
            }
            // The join request goes out only after the local shell and pending request exist, so
            // the host's acknowledgement always finds them.
            SendClientBattleJoin(battleId, participantSnapshot);
            DiagnosticLog.Log(
                $"[CLIENT TAKEOVER] Awaiting host join ack battleId={battleId} encountered={encounteredParty.StringId} " +
                $"fallbackOther={otherParty?.StringId ?? "null"}");
            return true;
        }

        /// <summary>
        /// Removes only the adoption shell; the coordinator's pending request and surface state are
        /// left as they are.
        /// </summary>
        internal void DiscardClientBattleAdoption(uint battleId)
        {
            _pendingBattleAdoptions.Remove(battleId);
        }

        /// <summary>
        /// Second phase, run after the host accepts. The encountered party must still be active,
        /// and the side ids and a freshly rebuilt snapshot must be valid. A battle start is then
        /// built from the ack with host authority and no player involvement, then rosters and
        /// manifest are applied, the battle is registered and the shell is expanded. Every failure
        /// before that goes through AbortClientBattleJoinAfterHostAck.
        /// </summary>
        internal void ContinueAcceptedClientBattleJoinAck(
            ClientBattleJoinAckPacket packet,
            string pendingEncounteredPartyId,
            string pendingFallbackOtherPartyId)
        {
            var encounteredParty = FindMobilePartyById(pendingEncounteredPartyId);
            var fallbackOther = string.IsNullOrEmpty(pendingFallbackOtherPartyId)
                ? null
                : FindMobilePartyById(pendingFallbackOtherPartyId);
            // An inactive party is handled the same as a missing one, because the encounter cannot
            // be reopened for it.
            if (encounteredParty == null || !encounteredParty.IsActive)
            {
                DiagnosticLog.Log(
                    $"[CLIENT TAKEOVER] Join ack failed battleId={packet.BattleId} " +
                    "reason=encountered-party-missing party=" + pendingEncounteredPartyId);
                AbortClientBattleJoinAfterHostAck(
                    packet.BattleId,
                    "encountered-party-missing");
                return;
            }

            StoreBattleSidePartyIds(
                packet.BattleId,
                packet.AttackerParties,
                packet.DefenderParties);
            if (!ClearClientTakeoverPendingEncounter(
                    packet.BattleId,
                    encounteredParty,
                    "client-takeover-host-ack-before-adoption",
                    allowBattleInterruption: false))
            {
                AbortClientBattleJoinAfterHostAck(
                    packet.BattleId,
                    "pending-encounter-clear-failed-after-ack");
                return;
            }
            // The snapshot is rebuilt because parties may have changed while the request was in
            // flight; the fallback party comes from the original request.
            if (!TryBuildClientTakeoverParticipantSnapshot(
                    packet.BattleId,
                    encounteredParty,
                    fallbackOther,
                    out var participantSnapshot,
                    out var snapshotReason))
            {
                DiagnosticLog.Log(
                    $"[CLIENT TAKEOVER] Join ack failed battleId={packet.BattleId} " +
                    "reason=" + snapshotReason);
                AbortClientBattleJoinAfterHostAck(
                    packet.BattleId,
                    snapshotReason);
                return;
            }

            // The ack carries no siege state, so engines are empty and progress is 0. Null side
            // arrays become empty arrays so later code can enumerate them.
            var battleStart = new BattleStartPacket
            {
                BattleId = packet.BattleId,
                IsHostAuthority = true,
                IsPlayerInvolved = false,
                BattleType = packet.BattleType,
                SettlementId = packet.SettlementId ?? string.Empty,
                SiegeEngines = Array.Empty<SiegeEngineEntry>(),
                SiegePreparationProgress = 0f,
                AttackerParties = packet.AttackerParties ?? Array.Empty<BattlePartyRef>(),
                DefenderParties = packet.DefenderParties ?? Array.Empty<BattlePartyRef>(),
            };
            ApplyHostBattleStartParticipantRosters(battleStart);
            ApplyClientRemoteHostBattleManifest(
                battleStart,
                "client-join-ack");
            RegisterLocalBattle(battleStart);
            // The snapshot's DeadHeroIds are passed as the authoritative party id list and become
            // both of the shell's id sets.
            ExpandClientBattleAdoptionShell(
                packet.BattleId,
                participantSnapshot.DeadHeroIds);
            // The pending request is removed only once the shell is expanded. Earlier failures
            // leave its cleanup to AbortClientBattleJoinAfterHostAck.
            ClientAiBattleJoinCoordinator.RemovePendingRequest(packet.BattleId);
            ContinueClientBattleTakeoverAfterHostAck(
                packet.BattleId,
                encounteredParty,
                participantSnapshot);
        }

        /// <summary>
        /// Does nothing if the shell has already been discarded or aborted. Otherwise both id sets
        /// are replaced with the given ids, skipping empty entries. For example, ["p2", "", "p1"]
        /// fills both sets with p2 and p1, and the log lists them as "p1,p2" because of the ordinal
        /// sort. A null list leaves both sets empty.
        /// </summary>
        private void ExpandClientBattleAdoptionShell(
            uint battleId,
            string[] authoritativePartyIds)
        {
            if (!_pendingBattleAdoptions.TryGetValue(
                    battleId,
                    out var adoption))
                return;
            adoption.ParticipantIds.Clear();
            adoption.DeadHeroIds.Clear();
            foreach (var partyId in authoritativePartyIds
                         ?? Array.Empty<string>())
            {
                if (string.IsNullOrEmpty(partyId))
                    continue;
                adoption.ParticipantIds.Add(partyId);
                adoption.DeadHeroIds.Add(partyId);
            }
            DiagnosticLog.Log(
                $"[CLIENT TAKEOVER] Expanded adoption shell battleId={battleId} " +
                "parties=" + string.Join(
                    ",",
                    adoption.ParticipantIds.OrderBy(
                        pid => pid,
                        StringComparer.Ordinal)));
        }

        /// <summary>
        /// Unfreezes the snapshot's parties, then starts a new encounter unless a presentation
        /// MapEvent that is not yet finalized can be reused. It chooses the local MapEvent,
        /// attaches the authoritative sides and maps the MapEvent to battleId. It then opens the
        /// join surface, or aborts if no MapEvent exists or side attachment fails.
        /// </summary>
        private void ContinueClientBattleTakeoverAfterHostAck(
            uint battleId,
            MobileParty encounteredParty,
            ParticipantSnapshot participantSnapshot)
        {
            // Ids with no matching local party are skipped. Rethink is not requested during this
            // setup.
            foreach (var pid in participantSnapshot.DeadHeroIds)
            {
                var freezeParty = Campaign.Current?.MobileParties
                    .FirstOrDefault(p => p.StringId == pid);
                if (freezeParty != null)
                    UnfreezePartyForTakeover(
                        freezeParty,
                        requestRethink: false,
                        source: "client-takeover-setup");
            }

            _clientRemoteHostBattlePresentationMapEvents.TryGetValue(
                battleId,
                out var reusedPresentationMapEvent);
            if (reusedPresentationMapEvent == null ||
                reusedPresentationMapEvent.IsFinalized)
            {
                try
                {
                    // The flag is raised only for the duration of StartPartyEncounter, so code
                    // that reads it during that call sees it set. The finally block clears it even
                    // if the call throws.
                    _isInitiatingClientBattle = true;
                    EncounterManager.StartPartyEncounter(
                        participantSnapshot.Party.Party,
                        participantSnapshot.PreviousParty.Party);
                }
                finally
                {
                    _isInitiatingClientBattle = false;
                }
            }
            else
            {
                DiagnosticLog.Log(
                    $"[CLIENT TAKEOVER] Reusing frozen presentation MapEvent battleId={battleId} " +
                    $"mapEvent={reusedPresentationMapEvent.StringId}");
            }

            // Priority order: the reusable presentation event, then the snapshot party's MapEvent,
            // then the previous party's, then the encountered party's. The first non-null one is
            // used.
            var localTakeoverMapEvent = (reusedPresentationMapEvent != null &&
                                          !reusedPresentationMapEvent.IsFinalized
                                             ? reusedPresentationMapEvent
                                             : null) ??
                                         participantSnapshot.Party.MapEvent ??
                                         participantSnapshot.PreviousParty.MapEvent ??
                                         encounteredParty.MapEvent;
            if (localTakeoverMapEvent != null)
            {
                if (!AttachClientTakeoverSideParties(
                        battleId,
                        localTakeoverMapEvent,
                        participantSnapshot))
                {
                    DiagnosticLog.Log(
                        $"[CLIENT TAKEOVER] Aborting join surface battleId={battleId} " +
                        "reason=authoritative-side-attachment-failed");
                    AbortClientBattleJoinAfterHostAck(
                        battleId,
                        "authoritative-side-attachment-failed");
                    return;
                }
                // This mapping is how TryPromoteClientTakeoverJoinSurfaceForLocalOutcome and
                // TryResolveClientTakeoverJoinSurfaceBattleId later recognise this MapEvent. It is
                // written only after both sides attach successfully.
                _battleIds[localTakeoverMapEvent] = battleId;
                DiagnosticLog.Log($"[CLIENT TAKEOVER] Pre-registered new MapEvent with battleId={battleId}");
                TrackClientLocalTakeoverMapEventParticipants(
                    battleId,
                    localTakeoverMapEvent,
                    "client-battle-takeover-pre-registered");
                NoteClientLocalMapEventCountsBeforeMission(
                    battleId,
                    localTakeoverMapEvent,
                    "client-battle-takeover-pre-registered");
            }
            else
            {
                // All four candidates were null at this point, not only the encountered party's
                // MapEvent as the message says.
                DiagnosticLog.Log("[CLIENT TAKEOVER] WARN: encounteredParty.MapEvent is null after StartPartyEncounter");
                AbortClientBattleJoinAfterHostAck(
                    battleId,
                    "local-map-event-missing-after-start");
                return;
            }

            DiagnosticLog.Log(
                $"[CLIENT TAKEOVER] Host ack accepted; opening local pre-battle encounter " +
                $"battleId={battleId} attackerHealthy={participantSnapshot.WoundedCount} " +
                $"defenderHealthy={participantSnapshot.PrisonerCount} hash={participantSnapshot.Note}");
            LogClientTakeoverEncounterSnapshot(
                "HostAckAccepted:before-join-surface",
                battleId,
                localTakeoverMapEvent,
                encounteredParty,
                "");
            PrepareClientTakeoverJoinSurface(
                battleId,
                encounteredParty);
        }

        /// <summary>
        /// Finds the battle from the encounter or the main party's MapEvent. It promotes the battle
        /// only when it is mapped in _battleIds and still counts as a takeover join surface;
        /// otherwise it does nothing.
        /// </summary>
        internal void TryPromoteClientTakeoverJoinSurfaceForLocalOutcome(string source)
        {
            if (!CoopSession.IsClient)
                return;
            MapEvent battle =
                PlayerEncounter.Battle ??
                PlayerEncounter.EncounteredBattle ??
                MobileParty.MainParty?.MapEvent;
            if (battle == null)
                return;
            if (!_battleIds.TryGetValue(
                    battle,
                    out var battleId) ||
                !IsClientTakeoverJoinSurfaceBattle(battleId))
                return;

            PromoteClientTakeoverMapEventForLocalOutcome(
                battleId,
                battle,
                source);
        }

        /// <summary>
        /// Turns a frozen join-surface MapEvent into one the client resolves itself. It is removed
        /// from the frozen set with finalize permission set false, and its presentation entry is
        /// dropped only if it is this same event. The coordinator then marks the battle committed,
        /// which makes the finish handler below ignore it.
        /// </summary>
        private void PromoteClientTakeoverMapEventForLocalOutcome(
            uint battleId,
            MapEvent mapEvent,
            string source)
        {
            if (!CoopSession.IsClient ||
                battleId == 0 ||
                mapEvent == null)
                return;

            // wasFrozen only records whether the event was in the frozen set, for the logs;
            // promotion continues either way.
            bool wasFrozen = FreezeJoinBattleMapEventPatch
                .ClientFrozenMapEvents
                .Remove(mapEvent);
            FreezeJoinBattleMapEventPatch
                .SetClientFrozenMapEventFinalizeAllowed(
                    mapEvent,
                    false);
            if (_clientRemoteHostBattlePresentationMapEvents.TryGetValue(
                    battleId,
                    out var presentationMapEvent) &&
                presentationMapEvent == mapEvent)
            {
                _clientRemoteHostBattlePresentationMapEvents.Remove(
                    battleId);
            }
            ClientAiBattleJoinCoordinator.MarkCommitted(
                battleId);
            ClientAiBattleJoinCoordinator.RemoveSurfaceTimestamp(
                battleId);

            DiagnosticLog.Log(
                "[CLIENT TAKEOVER] Promoted presentation MapEvent for local outcome " +
                $"battleId={battleId} source={source} mapEvent={mapEvent.StringId} " +
                $"wasFrozen={(wasFrozen ? 1 : 0)}");
            LogClientTakeoverEncounterSnapshot(
                "JoinBattle:promoted-local-outcome",
                battleId,
                mapEvent,
                null,
                $"source={source} wasFrozen={(wasFrozen ? 1 : 0)}");
        }

        /// <summary>
        /// Reacts only on a client, only when the menu just left was join_encounter, and only while
        /// no mission is current. A battle already committed to a local outcome is logged and left
        /// alone; otherwise the join surface is aborted and the host is told.
        /// </summary>
        internal void TryAbortClientTakeoverJoinSurfaceOnEncounterFinish(
            string beforeMenu,
            MapEvent beforeBattle,
            MobileParty beforeEncounteredParty)
        {
            if (!CoopSession.IsClient)
                return;
            if (!string.Equals(beforeMenu, "join_encounter", StringComparison.Ordinal))
                return;
            if (Mission.Current != null)
                return;

            if (!TryResolveClientTakeoverJoinSurfaceBattleId(
                    beforeBattle,
                    beforeEncounteredParty,
                    out var battleId,
                    out var reason))
            {
                DiagnosticLog.Log(
                    "[CLIENT TAKEOVER] Join surface finish ignored " +
                    $"menu={beforeMenu} reason={reason}");
                return;
            }

            if (ClientAiBattleJoinCoordinator.IsCommitted(battleId))
            {
                DiagnosticLog.Log(
                    $"[CLIENT TAKEOVER] Join surface finish ignored battleId={battleId} " +
                    $"menu={beforeMenu} reason=already-committed-to-local-outcome");
                LogClientTakeoverEncounterSnapshot(
                    "PlayerEncounter.Finish:ignored-committed",
                    battleId,
                    beforeBattle,
                    beforeEncounteredParty,
                    "");
                return;
            }

            LogClientTakeoverEncounterSnapshot(
                "PlayerEncounter.Finish:abort-join-surface",
                battleId,
                beforeBattle,
                beforeEncounteredParty,
                "");
            AbortClientBattleJoinSurface(
                battleId,
                "join-encounter-leave");
        }

        /// <summary>
        /// Tries four MapEvent candidates in order: the event before the finish, the encountered
        /// battle, the encountered party's event and the main party's event. If none maps to a
        /// join-surface battle, it falls back to the membership index of the encountered party. On
        /// failure the reason lists the armed surface ids for the log.
        /// </summary>
        private bool TryResolveClientTakeoverJoinSurfaceBattleId(
            MapEvent beforeBattle,
            MobileParty beforeEncounteredParty,
            out uint battleId,
            out string reason)
        {
            battleId = 0;
            reason = string.Empty;

            foreach (var candidate in new[]
                     {
                         beforeBattle,
                         PlayerEncounter.EncounteredBattle,
                         beforeEncounteredParty?.MapEvent,
                         MobileParty.MainParty?.MapEvent,
                     })
            {
                if (candidate != null &&
                    _battleIds.TryGetValue(
                        candidate,
                        out battleId) &&
                    IsClientTakeoverJoinSurfaceBattle(
                        battleId))
                {
                    return true;
                }
            }

            if (beforeEncounteredParty != null)
            {
                // This fallback covers the case where none of the MapEvents is mapped in
                // _battleIds, for example when the event object has already been replaced.
                foreach (var indexedBattleId in
                         BattleMembership.GetBattlesOf(
                                 beforeEncounteredParty.StringId))
                {
                    if (IsClientTakeoverJoinSurfaceBattle(
                            indexedBattleId))
                    {
                        battleId = indexedBattleId;
                        return true;
                    }
                }
            }

            reason =
                $"no-owned-client-takeover beforeBattle={beforeBattle != null} " +
                $"encountered={beforeEncounteredParty?.StringId ?? "none"} " +
                $"armed={ClientAiBattleJoinCoordinator.GetSurfaceBattleIds()}";
            return false;
        }

        /// <summary>
        /// Id 0 never matches. A battle qualifies if the coordinator holds a surface timestamp for
        /// it or it still has a Disabled adoption shell.
        /// </summary>
        private bool IsClientTakeoverJoinSurfaceBattle(uint battleId)
        {
            return battleId != 0 &&
                   (ClientAiBattleJoinCoordinator.HasSurfaceTimestamp(battleId) ||
                    (_pendingBattleAdoptions.TryGetValue(
                         battleId,
                         out var adoption) &&
                     adoption.Session ==
                         BattleSyncBehavior.AdoptionState
                             .Disabled));
        }

        /// <summary>
        /// Client-only. Local state is cleared first: the pending request, the adoption shell, the
        /// coordinator state and the local freeze, released without rethink. The abort is sent to
        /// the host only after that.
        /// </summary>
        private void AbortClientBattleJoinSurface(
            uint battleId,
            string reason)
        {
            if (!CoopSession.IsClient || battleId == 0)
                return;

            ClientAiBattleJoinCoordinator.RemovePendingRequest(battleId);
            _pendingBattleAdoptions.Remove(battleId);
            ClientAiBattleJoinCoordinator.ClearBattleState(battleId);
            ReleaseClientTakeoverLocalFreeze(
                battleId,
                reason,
                requestRethink: false);
            SendClientBattleJoinAbort(battleId, reason);
            DiagnosticLog.Log(
                $"[CLIENT TAKEOVER] Join surface aborted battleId={battleId} reason={reason}");
        }

        /// <summary>
        /// Both sides are attached in separate calls before the results are combined, so a failure
        /// on one side does not skip the other. The log then reports both outcomes next to the
        /// MapEvent's actual party ids.
        /// </summary>
        private bool AttachClientTakeoverSideParties(
            uint battleId,
            MapEvent mapEvent,
            ParticipantSnapshot snapshot)
        {
            if (mapEvent == null)
                return false;
            var attackersAttached = AttachClientTakeoverSideParties(
                battleId,
                mapEvent.AttackerSide,
                snapshot.TroopTypeIds,
                "attacker");
            var defendersAttached = AttachClientTakeoverSideParties(
                battleId,
                mapEvent.DefenderSide,
                snapshot.PrisonerTypeIds,
                "defender");
            DiagnosticLog.Log(
                $"[CLIENT TAKEOVER] Authoritative side attachment battleId={battleId} " +
                $"attackersOk={(attackersAttached ? 1 : 0)} defendersOk={(defendersAttached ? 1 : 0)} " +
                "attackerIds=" + string.Join(",", snapshot.TroopTypeIds) +
                " defenderIds=" + string.Join(",", snapshot.PrisonerTypeIds) +
                " mapEventAttackers=" + string.Join(",", GetMapEventPartyIds(mapEvent.AttackerSide)) +
                " mapEventDefenders=" + string.Join(",", GetMapEventPartyIds(mapEvent.DefenderSide)));
            // Succeeds only when both sides attached; the caller aborts the join on false.
            return attackersAttached && defendersAttached;
        }
    }
}
