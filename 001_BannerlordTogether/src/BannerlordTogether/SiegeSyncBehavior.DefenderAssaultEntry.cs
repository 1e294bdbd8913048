/*
 * Runs the client's side of siege sync: it receives host siege start, end and snapshot packets,
 * sends the client's own siege start, end, snapshot and captured-owner packets, and moves the
 * local player into a native siege assault as a defender. Incoming starts that cannot be applied
 * yet are parked in _pendingSiegeStarts. Incoming snapshots are stored in _activeSiegeSnapshots
 * and, in the playable defender scenario, lead to repair of the settlement's garrison and militia
 * parties. Outgoing starts are rate-limited per settlement by time, and outgoing snapshots are
 * sent only when their fingerprint changes. A pending defender takeover, held in the three
 * _pendingClientDefenderAssault fields, is finalized by
 * TryFinalizePendingClientDefenderAssaultTakeover, which clears that state only once the player
 * reaches the encounter menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using BannerlordTogether.Network;
using Diagnostics;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;

using CampaignMenu = TaleWorlds.CampaignSystem.GameMenus.GameMenu;

namespace BannerlordTogether
{
    /// <summary>
    /// Synchronizes sieges between host and clients.
    /// Host detects siege events and sends snapshots; clients apply them locally.
    /// </summary>
    public partial class SiegeSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Returns false if preparation fails or an exception is thrown. Returns true if the
        /// settlement is already in this attacker's assault with a matching player encounter, or if
        /// StartSettlementEncounter returned without throwing. True does not prove the encounter
        /// now exists, so callers re-read the map event afterward. The source argument only labels
        /// log lines.
        /// </summary>
        private bool TryDriveClientDefenderAssaultEntry(
            Settlement settlement,
            MobileParty attacker,
            string source)
        {

            // Preparation of the mirrored attacker must succeed before any encounter is started.
            // On failure its reason is logged and nothing else changes.
            if (!TryPrepareMirroredAttackerForNativeAssault(
                    settlement,
                    attacker,
                    source,
                    out string prepReason))
            {
                DiagnosticLog2.Debug(
                    $"[SIEGE] Client: native defender assault prep failed " +
                    $"settlement={settlement.StringId} " +
                    $"attacker={attacker.StringId} " +
                    $"source={source} reason={prepReason}");
                return false;
            }

            try
            {
                // Every comparison here is by StringId with ordinal matching, so different object
                // instances with the same ids still count as a match. This flag needs the
                // settlement's map event to be a siege assault for this settlement whose attacker
                // leader is this attacker party.
                bool alreadyBoundToAssault =
                    settlement.Party?.MapEvent != null &&
                    settlement.Party.MapEvent.IsSiegeAssault &&
                    string.Equals(
                        settlement.Party.MapEvent.MapEventSettlement?.StringId,
                        settlement.StringId,
                        StringComparison.Ordinal) &&
                    string.Equals(
                        settlement.Party.MapEvent.AttackerSide?.LeaderParty?.MobileParty?.StringId,
                        attacker.StringId,
                        StringComparison.Ordinal);

                // This flag needs a current PlayerEncounter whose settlement and encountered party
                // are this settlement and attacker, and whose encountered battle belongs to this
                // settlement.
                bool alreadyInActiveEncounter =
                    PlayerEncounter.Current != null &&
                    string.Equals(
                        PlayerEncounter.EncounterSettlement?.StringId,
                        settlement.StringId,
                        StringComparison.Ordinal) &&
                    string.Equals(
                        PlayerEncounter.EncounteredParty?.MobileParty?.StringId,
                        attacker.StringId,
                        StringComparison.Ordinal) &&
                    string.Equals(
                        GetEncounteredBattleSafe()?.MapEventSettlement?.StringId,
                        settlement.StringId,
                        StringComparison.Ordinal);

                // Both flags must hold to skip the start. If either one fails,
                // StartSettlementEncounter runs again even when the other already holds.
                if (!alreadyBoundToAssault || !alreadyInActiveEncounter)
                {
                    // The encounter is started inside a SettlementAuthority encounter scope. The
                    // using block disposes the scope even if StartSettlementEncounter throws.
                    using (SettlementAuthority.BeginEncounterScope(
                               "SiegeSyncBehavior.ClientAttackerEncounter"))
                    {
                        EncounterManager.StartSettlementEncounter(attacker, settlement);
                    }

                    DiagnosticLog2.Debug(
                        $"[SIEGE] Client: requested native defender assault entry " +
                        $"settlement={settlement.StringId} " +
                        $"attacker={attacker.StringId} source={source}");
                }

                // Reaching this line means nothing threw, whether or not a new encounter was
                // requested.
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from the checks or the encounter start are logged with their message
                // only and reported as false, so callers simply stop and retry later.
                DiagnosticLog2.Debug(
                    $"[SIEGE] Client: native defender assault entry failed " +
                    $"settlement={settlement.StringId} " +
                    $"attacker={attacker.StringId} " +
                    $"source={source} ex={ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Client-only. Finishes a recorded defender takeover by finding a local siege assault for
        /// the pending settlement, checking that its attacker leader is the pending attacker, and
        /// binding the main party to it as defender or restarting the encounter. It then switches
        /// to the "encounter" menu and clears the pending state. Every early return leaves the
        /// pending fields untouched, so a later call with another source can retry. localMapEvent
        /// is an optional hint and is found locally when null.
        /// </summary>
        internal void TryFinalizePendingClientDefenderAssaultTakeover(
            string source,
            MapEvent localMapEvent = null)
        {
            if (!CoopSession.IsClient)
                return;

            // A pending takeover exists only when both ids are non-empty and the battle id is
            // non-zero. Beyond this zero check the battle id is used only in log lines.
            if (string.IsNullOrEmpty(_pendingClientDefenderAssaultSettlementId) ||
                string.IsNullOrEmpty(_pendingClientDefenderAssaultAttackerPartyId) ||
                _pendingClientDefenderAssaultBattleId == 0)
            {
                return;
            }

            string settlementId = _pendingClientDefenderAssaultSettlementId;

            Settlement settlement = Settlement.Find(settlementId);
            if (settlement == null)
                return;

            // The attacker is found by a linear scan of all campaign mobile parties for an active
            // party with the pending id. An inactive match, or no Campaign.Current, leaves
            // attacker null and takes the skip path below.
            MobileParty attacker =
                Campaign.Current?.MobileParties?
                    .FirstOrDefault(p =>
                        string.Equals(
                            p.StringId,
                            _pendingClientDefenderAssaultAttackerPartyId,
                            StringComparison.Ordinal) &&
                        p.IsActive);

            if (attacker == null)
            {
                DiagnosticLog2.Debug(
                    $"[SIEGE] Client: pending assault finalize skipped " +
                    $"settlement={settlementId} " +
                    $"battleId={_pendingClientDefenderAssaultBattleId} " +
                    $"reason=attacker-missing source={source}");

                return;
            }

            if (localMapEvent == null)
            {
                // Fallback order is the settlement's own map event, then the encountered battle,
                // then the main party's map event. The first non-null one wins even if it is not a
                // siege assault, which the next check catches.
                localMapEvent =
                    settlement.Party?.MapEvent
                    ?? GetEncounteredBattleSafe()
                    ?? MobileParty.MainParty?.MapEvent;
            }

            // If no siege assault for this settlement is found, the code tries to drive the native
            // defender entry once. It then re-reads the map event and returns silently if there is
            // still no match, leaving the takeover pending.
            if (localMapEvent == null ||
                !localMapEvent.IsSiegeAssault ||
                !string.Equals(
                    localMapEvent.MapEventSettlement?.StringId,
                    settlementId,
                    StringComparison.Ordinal))
            {
                if (TryDriveClientDefenderAssaultEntry(
                        settlement,
                        attacker,
                        "finalize:" + source))
                {
                    // The map event is re-read only when driving the entry reported success.
                    // Otherwise the earlier value, which already failed the check, stays and the
                    // method returns below.
                    localMapEvent =
                        settlement.Party?.MapEvent
                        ?? GetEncounteredBattleSafe()
                        ?? MobileParty.MainParty?.MapEvent;
                }

                if (localMapEvent == null ||
                    !localMapEvent.IsSiegeAssault ||
                    !string.Equals(
                        localMapEvent.MapEventSettlement?.StringId,
                        settlementId,
                        StringComparison.Ordinal))
                {
                    return;
                }
            }

            // The attacker side's leader must be an active mobile party. Without one the method
            // returns without logging.
            var localAttackerSide = localMapEvent.AttackerSide;
            var localAttackerParty = localAttackerSide?.LeaderParty;
            var localAttackerMobileParty = localAttackerParty?.MobileParty;

            if (localAttackerMobileParty == null || !localAttackerMobileParty.IsActive)
                return;

            // A leader other than the pending attacker is logged and the method returns. An
            // assault led by someone else is never taken over, and the pending state stays for the
            // expected attacker.
            if (!string.Equals(
                    localAttackerMobileParty.StringId,
                    _pendingClientDefenderAssaultAttackerPartyId,
                    StringComparison.Ordinal))
            {
                DiagnosticLog2.Debug(
                    $"[SIEGE] Client: pending assault finalize skipped " +
                    $"settlement={settlementId} " +
                    $"battleId={_pendingClientDefenderAssaultBattleId} " +
                    $"reason=attacker-mismatch " +
                    $"expected={_pendingClientDefenderAssaultAttackerPartyId} " +
                    $"actual={localAttackerMobileParty.StringId} source={source}");

                return;
            }

            // These checks use reference equality: the main party and encounter must point at this
            // exact MapEvent object, not just one with matching ids.
            bool mainPartyBoundToAssault =
                ReferenceEquals(MobileParty.MainParty?.MapEvent, localMapEvent);

            bool encounteredBattleMatches =
                ReferenceEquals(GetEncounteredBattleSafe(), localMapEvent);

            // This case covers the settlement taking part in the assault while the main party does
            // not yet, so the player must join on the defender side.
            bool settlementEventBoundButNotTakenOver =
                ReferenceEquals(settlement.Party?.MapEvent, localMapEvent) &&
                !mainPartyBoundToAssault;

            if (settlementEventBoundButNotTakenOver)
            {
                // A new player encounter is needed when there is none, or when it points at
                // another settlement or another attacker party.
                bool needsPlayerEncounterEntry =
                    PlayerEncounter.Current == null ||
                    !string.Equals(
                        PlayerEncounter.EncounterSettlement?.StringId,
                        settlementId,
                        StringComparison.Ordinal) ||
                    !string.Equals(
                        PlayerEncounter.EncounteredParty?.MobileParty?.StringId,
                        localAttackerMobileParty.StringId,
                        StringComparison.Ordinal);

                if (needsPlayerEncounterEntry)
                {
                    // Entry is driven with the leader found on the map event. The battle match is
                    // recomputed afterward because driving the entry can change which battle the
                    // encounter holds.
                    if (!TryDriveClientDefenderAssaultEntry(
                            settlement,
                            localAttackerMobileParty,
                            "active-assault:" + source))
                    {
                        return;
                    }

                    encounteredBattleMatches =
                        ReferenceEquals(GetEncounteredBattleSafe(), localMapEvent);
                }

                // The code joins only when a player encounter exists and its battle is this exact
                // event. Otherwise it logs the mismatch and waits for a later call.
                if (PlayerEncounter.Current == null ||
                    !encounteredBattleMatches)
                {
                    var encounteredBattle = GetEncounteredBattleSafe();

                    DiagnosticLog2.Debug(
                        $"[SIEGE] Client: pending assault finalize delayed " +
                        $"settlement={settlementId} " +
                        $"battleId={_pendingClientDefenderAssaultBattleId} " +
                        $"reason=encountered-battle-mismatch " +
                        $"source={source} " +
                        $"encounteredBattle={encounteredBattle?.StringId ?? "none"}");

                    return;
                }

                // Joining is checked right afterward. If the main party's map event is still not
                // this event, the takeover stays pending and the menu is not switched.
                PlayerEncounter.JoinBattle(BattleSideEnum.Defender);

                if (!ReferenceEquals(
                        MobileParty.MainParty?.MapEvent,
                        localMapEvent))
                {
                    DiagnosticLog2.Debug(
                        $"[SIEGE] Client: pending assault finalize delayed " +
                        $"settlement={settlementId} " +
                        $"battleId={_pendingClientDefenderAssaultBattleId} " +
                        $"reason=join-battle-not-bound " +
                        $"source={source} " +
                        $"mainMapEvent={MobileParty.MainParty?.MapEvent?.StringId ?? "none"}");

                    return;
                }
            }
            else if (!mainPartyBoundToAssault &&
                     (PlayerEncounter.Current == null ||
                      !ReferenceEquals(
                          PlayerEncounter.EncounteredParty,
                          localAttackerParty)))
            {
                // In this branch the settlement is not bound to this event, or the main party
                // already is. When the main party is unbound and the encounter is missing or faces
                // another party, the encounter is restarted against the attacker leader. Nothing
                // checks the result before the menu switch below.
                PlayerEncounter.RestartPlayerEncounter(
                    localAttackerParty,
                    PartyBase.MainParty,
                    false);
            }

            // Reached after the main party was already bound, joined successfully, or had its
            // encounter restarted. The log's mainMapEvent flag shows whether binding actually
            // happened, which can be false after a restart.
            CampaignMenu.SwitchToMenu("encounter");

            DiagnosticLog2.Debug(
                $"[SIEGE] Client: finalized local siege assault takeover " +
                $"settlement={settlementId} " +
                $"battleId={_pendingClientDefenderAssaultBattleId} " +
                $"attacker={localAttackerMobileParty.StringId} " +
                $"mainMapEvent={ReferenceEquals(MobileParty.MainParty?.MapEvent, localMapEvent)} " +
                $"menu=encounter source={source}");

            // This is the only place in the method that clears the pending takeover, so the whole
            // flow runs once per successful finalize.
            ClearPendingClientDefenderAssaultTakeover();
        }

        /// <summary>
        /// Checks four candidates in a fixed order: the main party's event, PlayerMapEvent, the
        /// settlement's event and the besieger camp leader's event. It returns the first one that
        /// is not finalized, has EventType Siege and belongs to this settlement. If none match, it
        /// scans every siege party of the besieger camp the same way. It returns null for a null
        /// settlement or when nothing matches.
        /// </summary>
        private static MapEvent FindLocalSiegeAssaultMapEvent(Settlement settlement)
        {
            if (settlement == null)
                return null;

            MapEvent[] candidates =
            {
                MobileParty.MainParty?.MapEvent,
                MapEvent.PlayerMapEvent,
                settlement.Party?.MapEvent,
                settlement.SiegeEvent?.BesiegerCamp?.LeaderParty?.MapEvent
            };

            foreach (MapEvent candidate in candidates)
            {
                if (candidate == null ||
                    candidate.IsFinalized ||
                    candidate.EventType != MapEvent.BattleTypes.Siege)
                {
                    continue;
                }

                if (!string.Equals(
                        candidate.MapEventSettlement?.StringId,
                        settlement.StringId,
                        StringComparison.Ordinal))
                {
                    continue;
                }

                return candidate;
            }

            // The null-conditional chain returns null when the settlement has no siege event or
            // besieger camp, instead of throwing.
            return settlement.SiegeEvent?.BesiegerCamp
                ?.GetInvolvedPartiesForEventType(
                    MapEvent.BattleTypes.Siege)
                ?.Select(party => party?.MapEvent)
                ?.FirstOrDefault(battle =>
                    battle != null &&
                    !battle.IsFinalized &&
                    battle.EventType == MapEvent.BattleTypes.Siege &&
                    string.Equals(
                        battle.MapEventSettlement?.StringId,
                        settlement.StringId,
                        StringComparison.Ordinal));
        }

        /// <summary>
        /// Client-only repair for fortifications. It creates a missing town garrison party, spawns
        /// a militia party when the militia value is at least 1 and no active militia party exists,
        /// and then links both to the settlement. Each step catches and logs its own failure, so a
        /// failed garrison repair does not stop the militia repair or the linking.
        /// </summary>
        private void EnsureClientSettlementDefenderShells(Settlement settlement)
        {
            if (!CoopSession.IsClient || settlement == null || !settlement.IsFortification)
                return;

            if (settlement.Town != null && settlement.Town.GarrisonParty == null)
            {
                try
                {
                    // Runs only for towns with no garrison party. The log reports created=true
                    // without re-reading GarrisonParty.
                    settlement.AddGarrisonParty();
                    DiagnosticLog2.Info(
                        $"[SIEGE] defender-shell repair settlement={settlement.StringId} shell=garrison created=true");
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.Debug(
                        $"[SIEGE] defender-shell repair failed settlement={settlement.StringId} shell=garrison ex={ex.Message}");
                }
            }

            // The threshold is 1: a militia value of 0.5 spawns nothing. An existing but inactive
            // militia party is treated as missing and respawned.
            if (settlement.Militia >= 1f &&
                (settlement.MilitiaPartyComponent?.MobileParty == null ||
                 !settlement.MilitiaPartyComponent.MobileParty.IsActive))
            {
                try
                {
                    // SpawnMilitiaParty is found by name through Harmony's AccessTools and invoked
                    // by reflection. If the lookup returns null, the ?. skips the call without
                    // throwing, and the log's created flag then shows only whether a militia party
                    // exists afterward.
                    AccessTools
                        .Method(typeof(Settlement), "SpawnMilitiaParty", null, null)
                        ?.Invoke(settlement, null);
                    DiagnosticLog2.Info(
                        $"[SIEGE] defender-shell repair settlement={settlement.StringId} " +
                        $"shell=militia created={settlement.MilitiaPartyComponent?.MobileParty != null}");
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.Debug(
                        $"[SIEGE] defender-shell repair failed settlement={settlement.StringId} shell=militia ex={ex.Message}");
                }
            }

            // Linking runs whatever the repairs above did, so parties that already existed are
            // also checked for correct settlement membership.
            EnsureSettlementDefenderPartyLinks(settlement, "client-defender-shells");
        }

        /// <summary>
        /// Unlike the shell repair, this method does not check the session role. The garrison and
        /// militia parties may be null, and EnsureDefenderPartyInSettlement ignores null parties.
        /// </summary>
        internal static void EnsureSettlementDefenderPartyLinks(
            Settlement settlement,
            string source)
        {
            if (settlement == null)
                return;

            EnsureDefenderPartyInSettlement(
                settlement,
                settlement.Town?.GarrisonParty,
                "garrison",
                source);
            EnsureDefenderPartyInSettlement(
                settlement,
                settlement.MilitiaPartyComponent?.MobileParty,
                "militia",
                source);
        }

        /// <summary>
        /// Returns how many parties had their MapEventSide set to the battle's defender side. Each
        /// party involved in the settlement's siege is classified by ModeResolver, and only Value0
        /// attaches. For example, if ResolveMode returns Value0 for two parties and Value3 for one,
        /// the result is 2 and the log shows skipped=1 with a skip-foreign-side entry. Decisions
        /// other than the four handled cases are neither counted nor listed.
        /// </summary>
        internal static int AttachSettlementDefendersToMapEventSide(
            MapEvent battle,
            Settlement settlement,
            string source)
        {
            if (battle == null || settlement == null)
                return 0;

            MapEventSide defenderSide = battle.DefenderSide;
            if (defenderSide == null)
                return 0;

            SiegeEvent siegeEvent = settlement.SiegeEvent;
            int attachedCount = 0;
            int skippedCount = 0;
            var details = new List<string>();
            IEnumerable<PartyBase> defenderParties;

            // Only the call that gets the involved parties is guarded. If it throws, the scan is
            // logged and 0 is returned with nothing attached.
            try
            {
                defenderParties = settlement.GetInvolvedPartiesForEventType(
                    MapEvent.BattleTypes.Siege);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    $"[MERGED SIEGE] Host: defender-attach scan failed " +
                    $"settlement={settlement.StringId} source={source} " +
                    $"ex={ex.GetType().Name}:{ex.Message}");
                return 0;
            }

            foreach (PartyBase defenderParty in defenderParties)
            {
                if (defenderParty == null)
                    continue;

                // Without a siege event every party counts as able to join. Otherwise the siege
                // event decides for the defender side.
                bool canJoinSide = siegeEvent == null ||
                    siegeEvent.CanPartyJoinSide(
                        defenderParty,
                        BattleSideEnum.Defender);
                // The five flags passed are: has a mobile party, is a settlement, is already on
                // this defender side, is on some other side, and can join.
                var decision = ModeResolver.ResolveMode(
                    defenderParty.MobileParty != null,
                    defenderParty.IsSettlement,
                    ReferenceEquals(defenderParty.MapEventSide, defenderSide),
                    defenderParty.MapEventSide != null &&
                        !ReferenceEquals(defenderParty.MapEventSide, defenderSide),
                    canJoinSide);
                // The log label prefers the mobile party id, then the party Id, then the literal
                // "shell".
                string partyId =
                    defenderParty.MobileParty?.StringId ??
                    defenderParty.Id ??
                    "shell";

                switch (decision)
                {
                    case OrderKind.Value0:
                        try
                        {
                            // Assigning MapEventSide is the attach itself. If it throws, the party
                            // is counted as skipped and its detail records the exception type.
                            defenderParty.MapEventSide = defenderSide;
                            attachedCount++;
                            details.Add(
                                $"{partyId}:healthy="
                                + $"{defenderParty.NumberOfHealthyMembers}");
                        }
                        catch (Exception ex)
                        {
                            skippedCount++;
                            details.Add($"{partyId}:attach-failed:{ex.GetType().Name}");
                        }
                        break;
                    // Value1 is counted as skipped but adds no detail entry.
                    case OrderKind.Value1:
                        skippedCount++;
                        break;
                    case OrderKind.Value3:
                        skippedCount++;
                        details.Add($"{partyId}:skip-foreign-side");
                        break;
                    case OrderKind.Value4:
                        skippedCount++;
                        details.Add($"{partyId}:skip-cannot-join");
                        break;
                }
            }

            // defenderSideTroops is read after all attaches, so it includes any parties attached
            // here.
            DiagnosticLog2.Debug(
                $"[MERGED SIEGE] Host: attached settlement defenders to MapEvent DefenderSide " +
                $"settlement={settlement.StringId} mapEvent={battle.StringId ?? "none"} source={source} " +
                $"attached={attachedCount} skipped={skippedCount} defenderSideTroops={defenderSide.TroopCount} " +
                $"parties=[{string.Join(",", details)}]");
            return attachedCount;
        }

        /// <summary>
        /// If the party's current settlement differs by id, it is set to this settlement and both
        /// parties' visuals are marked dirty. Membership in settlement.Parties is then checked and
        /// only logged: a party still missing from the list gets a warning, with no further repair.
        /// </summary>
        private static void EnsureDefenderPartyInSettlement(
            Settlement settlement,
            MobileParty party,
            string shell,
            string source)
        {
            if (settlement == null || party == null)
                return;

            bool currentSettlementMatches =
                string.Equals(
                    party.CurrentSettlement?.StringId,
                    settlement.StringId,
                    StringComparison.Ordinal);

            if (!currentSettlementMatches)
            {
                try
                {
                    party.CurrentSettlement = settlement;
                    party.Party?.SetVisualAsDirty();
                    settlement.Party?.SetVisualAsDirty();
                    DiagnosticLog2.Debug(
                        $"[SIEGE] defender-shell repair settlement={settlement.StringId} shell={shell} " +
                        $"source={source} action=attach-current-settlement party={party.StringId ?? "none"} " +
                        $"active={(party.IsActive ? 1 : 0)} healthy={party.Party?.NumberOfHealthyMembers ?? 0}");
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.Debug(
                        $"[SIEGE] defender-shell repair failed settlement={settlement.StringId} shell={shell} " +
                        $"source={source} action=attach-current-settlement party={party.StringId ?? "none"} " +
                        $"ex={ex.GetType().Name}:{ex.Message}");
                }
            }

            // The default is the id match from before the assignment, so if Contains throws, the
            // warning below depends on that earlier check.
            bool inSettlementParties = currentSettlementMatches;
            try
            {
                inSettlementParties =
                    settlement.Parties.Contains(party);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    $"[SIEGE] defender-shell repair warning settlement={settlement.StringId} shell={shell} " +
                    $"source={source} party={party.StringId ?? "none"} action=check-settlement-parties " +
                    $"ex={ex.GetType().Name}:{ex.Message}");
            }

            if (!inSettlementParties)
            {
                DiagnosticLog2.Debug(
                    $"[SIEGE] defender-shell repair warning settlement={settlement.StringId} shell={shell} " +
                    $"source={source} party={party.StringId ?? "none"} " +
                    $"currentSettlement={party.CurrentSettlement?.StringId ?? "none"} " +
                    $"reason=party-not-in-settlement-parties-after-attach");
            }
        }

        /// <summary>
        /// Sends a start only if no start for this settlement was sent within
        /// ClientSiegeStartDedupWindow. The timestamp is recorded before sending, even when no
        /// client connection exists, so a retry within the window is also suppressed. The packet
        /// names only the main party as besieger. Missing factions or a missing settlement become
        /// empty faction ids.
        /// </summary>
        private void SendClientSiegeStarted(string settlementId, MobileParty mainParty)
        {
            if (_clientRecentSiegeStartSentUtc.TryGetValue(settlementId, out DateTime lastSentUtc)
                && DateTime.UtcNow - lastSentUtc < ClientSiegeStartDedupWindow)
            {
                DiagnosticLog2.Debug($"[SIEGE] Client: suppressed duplicate siege start for {settlementId}");
                return;
            }

            _clientRecentSiegeStartSentUtc[settlementId] = DateTime.UtcNow;
            var packet = new SiegeEventChangedPacket
            {
                SettlementStringId = settlementId,
                IsSiegeStarted = true,
                AttackerFactionId = mainParty.MapFaction?.StringId ?? "",
                DefenderFactionId = Settlement.Find(settlementId)?.MapFaction?.StringId ?? "",
                BesiegerPartyIds = new[] { mainParty.StringId },
                BesiegerPartyRefs = new[] { BattleSyncBehavior.BuildPartyRef(mainParty) }
            };

            CoopSession.Client?.SendClientSiegeEventChanged(packet);
            DiagnosticLog2.Debug($"[SIEGE] Client: sent siege start for {settlementId}");
        }

        private void SendClientSiegeEnded(string settlementId)
        {
            // The end packet carries empty faction ids and empty party arrays. Only the settlement
            // id and IsSiegeStarted=false carry information.
            CoopSession.Client?.SendClientSiegeEventChanged(new SiegeEventChangedPacket
            {
                SettlementStringId = settlementId,
                IsSiegeStarted = false,
                AttackerFactionId = "",
                DefenderFactionId = "",
                BesiegerPartyIds = Array.Empty<string>(),
                BesiegerPartyRefs = Array.Empty<BattlePartyRef>()
            });
            // Clearing the fingerprint lets the first snapshot of a later siege be sent even if it
            // matches the last one. Clearing the timestamp lets a new start go out right away.
            _clientSiegeFingerprints.Remove(settlementId);
            _clientRecentSiegeStartSentUtc.Remove(settlementId);
            DiagnosticLog2.Debug($"[SIEGE] Client: sent siege end for {settlementId}");
        }

        /// <summary>
        /// Runs only on the client for a known town now owned by the player clan. It reports the
        /// ownership change as BySiege, with the clan leader as new owner and the main hero as
        /// capturer, unless a merged siege suppresses it.
        /// </summary>
        private static void TrySendClientCapturedSettlementOwner(string settlementId, string reason)
        {
            if (!CoopSession.IsClient || string.IsNullOrEmpty(settlementId))
                return;

            var settlement = Settlement.Find(settlementId);
            var town = settlement?.Town;
            if (town == null || town.OwnerClan != Clan.PlayerClan)
                return;

            string merged_restore_owner_clan;
            // Comparing with true makes a null Instance count as no suppression, so the owner sync
            // is still sent.
            if (Instance?.ShouldSuppressClientMergedSiegeOwnershipChange(
                settlementId,
                out merged_restore_owner_clan) == true)
            {
                DiagnosticLog2.Debug(
                    $"[SIEGE] Client: suppressed settlement owner sync during merged siege " +
                    $"settlement={settlementId} reason={reason} " +
                    $"restoreOwnerClan={merged_restore_owner_clan}");
                return;
            }

            TownSyncBehavior.Instance?.SendClientSettlementOwnerChanged(
                settlement,
                Clan.PlayerClan.Leader,
                Hero.MainHero,
                ChangeOwnerOfSettlementAction.ChangeOwnerOfSettlementDetail.BySiege,
                reason);
            DiagnosticLog2.Debug(
                $"[SIEGE] Client: sent settlement owner sync for {settlementId} " +
                $"reason={reason} ownerClan={town.OwnerClan?.StringId ?? "none"}");
        }

        /// <summary>
        /// Sends a snapshot only when the settlement has a siege event and the snapshot's
        /// fingerprint differs from the last one stored for that settlement. The fingerprint is
        /// stored before sending, so a snapshot dropped because no client connection exists is not
        /// retried until it changes or the siege-end path clears it.
        /// </summary>
        private void MaybeClientSendSiegeSnapshot(Settlement settlement)
        {

            object siegeEvent = GetSettlementSiegeEvent(settlement);
            if (siegeEvent == null)
                return;

            var snapshot = BuildSiegeSnapshot(settlement, siegeEvent);
            string fingerprint = ComputeFingerprint(snapshot);

            if (_clientSiegeFingerprints.TryGetValue(settlement.StringId, out var last)
                && last == fingerprint)
            {
                return;
            }

            _clientSiegeFingerprints[settlement.StringId] = fingerprint;
            CoopSession.Client?.SendClientSiegeSnapshot(snapshot);
        }

        /// <summary>
        /// Applies a siege event sent by the host.
        /// Client applies the settlement-level siege state.
        /// </summary>
        public void HandleSiegeEventChanged(byte[] data)
        {
            // Start packets are ignored, applied, or deferred. End packets drop any deferred start
            // and tear down the local siege.
            var packet = PacketSerializer.DeserializeSiegeEventChanged(data);

            if (packet.IsSiegeStarted)
            {
                // A siege whose besiegers are only the remote host player is not mirrored
                // natively. Any deferred start for that settlement is dropped as well.
                if (IsRemoteHostPlayerOnlySiegePacket(
                        packet.BesiegerPartyIds,
                        packet.BesiegerPartyRefs))
                {
                    _pendingSiegeStarts.Remove(packet.SettlementStringId);
                    DiagnosticLog2.Debug(
                        $"[SIEGE] Client: ignoring native siege mirror for remote host-player-only siege " +
                        $"settlement={packet.SettlementStringId} " +
                        $"parties={FormatPartyIds(packet.BesiegerPartyIds)} " +
                        $"refs={DescribeSiegePartyRefs(packet.BesiegerPartyIds, packet.BesiegerPartyRefs)}");
                    return;
                }

                if (!TryApplySiegeStartOnClient(packet, false))
                {
                    // A deferred start is keyed by settlement id, so a newer start for the same
                    // settlement replaces an older pending one.
                    _pendingSiegeStarts[packet.SettlementStringId] = packet;
                    DiagnosticLog2.Debug(
                        $"[SIEGE] Client: deferred siege start at {packet.SettlementStringId} " +
                        $"parties={FormatPartyIds(packet.BesiegerPartyIds)} " +
                        $"(safe leader/parties not ready yet)");
                    return;
                }

                DiagnosticLog2.Debug($"[SIEGE] Client: siege started at {packet.SettlementStringId} attacker={packet.AttackerFactionId} parties={FormatPartyIds(packet.BesiegerPartyIds)}");
            }
            else
            {
                // The deferred start is dropped before teardown, so no pending start stays queued
                // for a siege the host has ended.
                _pendingSiegeStarts.Remove(packet.SettlementStringId);

                // Whether a snapshot was recorded is read before ApplySiegeEndedOnClient runs and
                // is passed to it.
                bool hadSnapshot = _activeSiegeSnapshots.ContainsKey(packet.SettlementStringId);
                ApplySiegeEndedOnClient(packet.SettlementStringId, hadSnapshot);

                DiagnosticLog2.Debug($"[SIEGE] Client: siege ended at {packet.SettlementStringId}");
            }
        }

        /// <summary>
        /// Applies a detailed siege snapshot.
        /// This includes preparation/runtime stages (base hitpoints, breach wall).
        /// </summary>
        public void HandleSiegeSnapshot(byte[] data)
        {
            // A snapshot for a siege this client treats as locally authoritative is only used for
            // its visual state. It is not stored in _activeSiegeSnapshots and not applied as siege
            // state.
            var snapshot = PacketSerializer.DeserializeSiegeSnapshot(data);
            if (ShouldIgnoreRemoteSiegeSnapshot(snapshot.SettlementStringId))
            {
                bool visualApplied = TryCacheAndApplyClientPlayableSiegeVisualSnapshot(
                    snapshot,
                    "ignored-siege-snapshot");
                DiagnosticLog2.Debug(
                    "[SIEGE] Client: ignored remote snapshot for locally authoritative siege " +
                    $"settlement={snapshot.SettlementStringId} " +
                    $"prep={snapshot.SiegePreparationProgress:F2} " +
                    $"visualSnapshot={(visualApplied ? "applied" : "skipped")}");
                return;
            }

            // The latest snapshot replaces any earlier one for the settlement, and the settlement
            // is removed from the ghost visual snapshot set.
            _activeSiegeSnapshots[snapshot.SettlementStringId] = snapshot;
            _clientGhostVisualSnapshotIds.Remove(snapshot.SettlementStringId);

            ApplySiegeSnapshot(snapshot);
            TryApplyClientMergedSiegeWaitingVisualState(
                snapshot.SettlementStringId,
                "siege-snapshot");
            var settlement = Settlement.Find(snapshot.SettlementStringId);
            // Besieger parties are reconciled only when the local settlement is under siege. A
            // settlement not found locally skips this step.
            if (settlement?.IsUnderSiege == true)
            {
                try
                {
                    UpdateSiegingParties(
                        settlement,
                        snapshot.BesiegerPartyIds,
                        snapshot.BesiegerPartyRefs,
                        "HandleSiegeSnapshot");
                }
                catch (Exception ex)
                {
                    // On reconcile failure the client logs the error, shows it, and tears the
                    // local siege down. It then queues a start packet rebuilt from the snapshot's
                    // party ids and refs so the siege can be rebuilt through the deferred-start
                    // path. The attacker faction id is empty because the snapshot does not carry
                    // it here.
                    DiagnosticLog2.Debug(
                        $"[SIEGE] Client snapshot reconcile failed " +
                        $"settlement={snapshot.SettlementStringId} " +
                        $"parties={FormatPartyIds(snapshot.BesiegerPartyIds)} " +
                        $"resolved={DescribeResolvedParties(snapshot.BesiegerPartyIds, snapshot.BesiegerPartyRefs)} " +
                        $"ex={ex}");
                    ShowClientSiegeError(
                        "snapshot-reconcile-failed",
                        snapshot.SettlementStringId,
                        $"[BT SIEGE] Sync recovery at {snapshot.SettlementStringId} " +
                        "(snapshot reconcile failed)");
                    ForceTeardownClientSiege(
                        settlement,
                        $"snapshot reconcile failure for {snapshot.SettlementStringId}");
                    _pendingSiegeStarts[snapshot.SettlementStringId] = new SiegeEventChangedPacket
                    {
                        SettlementStringId = snapshot.SettlementStringId,
                        IsSiegeStarted = true,
                        AttackerFactionId = "",
                        DefenderFactionId = settlement.MapFaction?.StringId ?? "",
                        BesiegerPartyIds = snapshot.BesiegerPartyIds ?? Array.Empty<string>(),
                        BesiegerPartyRefs = snapshot.BesiegerPartyRefs ?? Array.Empty<BattlePartyRef>()
                    };
                }
            }

            // The authority context is built after any teardown above, so it reflects the current
            // local siege state.
            SiegeAuthorityContext authorityContext =
                BuildSiegeAuthorityContext(snapshot.SettlementStringId);
            if (SiegeAuthorityPlanner.ShouldApplyClientPlayableSiegeVisuals(
                    in authorityContext))
            {
                TryApplyClientPlayableSiegeVisualState(
                    snapshot.SettlementStringId,
                    "siege-snapshot");
            }

            // Shell repair and the defender menu repair both run only when the local layer is in
            // use and the scenario is a client playable defender. A settlement not found locally
            // skips the shell repair, but the menu repair still runs.
            if (SiegeAuthorityPlanner.ShouldUseClientPlayableLocalLayer(
                    in authorityContext) &&
                SiegeAuthorityPlanner.IsClientPlayableDefenderScenario(
                    in authorityContext))
            {
                if (settlement != null)
                {
                    EnsureClientSettlementDefenderShells(settlement);
                }

                TryRepairClientPlayableDefenderMenu("siege-snapshot");
            }
        }
    }
}
