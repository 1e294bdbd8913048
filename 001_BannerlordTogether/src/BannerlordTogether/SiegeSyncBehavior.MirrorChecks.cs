/*
 * Mirrors siege state between the co-op host and its clients. On a client, a host "siege ended"
 * message is either deferred while a mission, battle or merged-siege wait involves the settlement,
 * or applied at once: local tracking is cleared, the main party's besieger state is optionally
 * torn down, other besiegers are removed and walls are restored. A separate menu safety cleanup
 * resets the main party's besieger camp once per settlement when the captured menu state still
 * points at an ended siege. On the host, sieges are classified by who besieges them to decide
 * whether clients mirror them, and ghost parties are placed inside settlements. Most comparisons
 * of parties, settlements and camps fall back from reference equality to ordinal string ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Authority;
using Diagnostics;
using BannerlordTogether.Diagnostics;
using SandBox.View.Map;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether
{
    public partial class SiegeSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Checks run in a fixed order and the first match wins, writing a short tag into reason
        /// for logging. A host session or an empty id returns false with an empty reason, so only
        /// clients ever defer.
        /// </summary>
        private static bool ShouldDeferClientSiegeEndApply(
            string settlementStringId,
            out string reason)
        {
            reason = string.Empty;
            if (!CoopSession.IsClient || string.IsNullOrEmpty(settlementStringId))
                return false;
            // A pending merged-siege wait for this settlement outranks every other check.
            if (Instance?.IsClientMergedSiegeWaiting(settlementStringId) == true)
            {
                reason = "client-merged-waiting";
                return true;
            }
            // Any running mission defers the apply, even one unrelated to this settlement, unlike
            // the two map-event checks below, which compare the settlement id.
            if (Mission.Current != null)
            {
                reason = "mission-active";
                return true;
            }

            MapEvent mainMapEvent = MobileParty.MainParty?.MapEvent;
            if (mainMapEvent != null &&
                string.Equals(mainMapEvent.MapEventSettlement?.StringId, settlementStringId, StringComparison.Ordinal))
            {
                reason = $"main-map-event-active:{mainMapEvent.EventType}";
                return true;
            }

            MapEvent encounteredBattle = GetEncounteredBattleSafe();
            if (encounteredBattle != null &&
                string.Equals(encounteredBattle.MapEventSettlement?.StringId, settlementStringId,
                    StringComparison.Ordinal))
            {
                reason = $"encountered-battle-active:{encounteredBattle.EventType}";
                return true;
            }

            // Like the mission check, any battle simulation defers the apply, whatever its
            // settlement.
            if (PlayerEncounter.CurrentBattleSimulation != null)
            {
                reason = "battle-simulation-active";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Applies a host siege end on the client without further deferral checks. Tracking sets
        /// are cleared before the settlement lookup, so an id that no longer resolves still leaves
        /// no pending apply, snapshot, ghost visual or menu-cleanup mark behind.
        /// </summary>
        private void ApplySiegeEndedOnClientNow(
            string settlementStringId,
            string source,
            bool allowMainPartyTeardown = false)
        {
            _pendingClientSiegeEndApplies.Remove(settlementStringId);
            // The pending main-party teardown entry is dropped only when this call may actually
            // perform that teardown.
            if (allowMainPartyTeardown)
                _pendingClientSiegeEndMainPartyTeardowns.Remove(settlementStringId);
            _activeSiegeSnapshots.Remove(settlementStringId);
            _clientGhostVisualSnapshotIds.Remove(settlementStringId);
            _clientPostSiegeMenuSafetyCleanedSettlements.Remove(settlementStringId);
            ClearClientEncounterPromotedSiege(settlementStringId, source);
            ClearClientDefenderAssaultDefenderFieldSyncGuard(settlementStringId, source);
            Settlement settlement = Settlement.Find(settlementStringId);
            // Only the bookkeeping above is done when the settlement cannot be found.
            if (settlement == null) return;

            if (settlement.IsUnderSiege)
            {
                // True only when the local main party's own besieger camp targets this settlement.
                bool mainPartyLocal = MobileParty.MainParty?.BesiegerCamp?.SiegeEvent?.
          BesiegedSettlement?.StringId == settlementStringId;
                bool allowLocalMainPartyClear = mainPartyLocal && allowMainPartyTeardown;
                // When the main party besieges here but teardown is not allowed, neither branch
                // runs, so the local siege and its besieger camp stay in place.
                if (allowLocalMainPartyClear)
                {
                    try
                    {
                        // A failure here is logged once and the camp clear below still runs.
                        PlayerSiege.FinalizePlayerSiege();
                    }
                    catch (Exception ex)
                    {
                        LogSiegeOperationFailureOnce(
                            "client-siege-ended:finalize-player-siege",
                            ex,
                            MobileParty.MainParty,
                            settlement,
                            $"source={source}");
                    }

                    try
                    {
                        // The camp is cleared and the party put on hold so it does not keep moving
                        // under the ended siege; the detach check runs on both the success and the
                        // exception path.
                        MobileParty.MainParty.BesiegerCamp = null;
                        MobileParty.MainParty.SetMoveModeHold();
                        EnsureClientMainPartyDetachedFromEndedSiege(
                            settlementStringId,
                            "client-siege-ended:post-clear-main-besieger-camp",
                            $"source={source}");
                        DiagnosticLog2.Write($"[SIEGE] Client: cleared local main-party siege on " +
                                    $"host siege end settlement={settlementStringId} source={source}");
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog2.Write($"[SIEGE] Client: failed to clear local main-party siege on host " +
                                    $"siege end settlement={settlementStringId} source={source} ex={ex.Message}");
                        EnsureClientMainPartyDetachedFromEndedSiege(
                            settlementStringId,
                            "client-siege-ended:clear-main-besieger-camp-exception",
                            $"source={source} ex={ex.GetType().Name}:{ex.Message}");
                    }
                }
                else if (!mainPartyLocal)
                {
                    try
                    {
                        // The camp's RemoveAllSiegeParties is found by reflection over public and
                        // non-public instance methods; if none is found, no besieger is removed
                        // and nothing is logged.
                        BesiegerCamp bm = settlement.SiegeEvent?.BesiegerCamp;
                        var removeAllMethod = bm?.GetType().GetMethod(
                            "RemoveAllSiegeParties",
                            System.Reflection.BindingFlags.Instance |
                            System.Reflection.BindingFlags.Public |
                            System.Reflection.BindingFlags.NonPublic);
                        if (removeAllMethod != null)
                            removeAllMethod.Invoke(bm, null);
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog2.Write($"[SIEGE] RemoveAllSiegeParties error id={settlementStringId}: " +
                                    $"{ex.Message}");
                    }
                }
            }

            try
            {
                // Walls go back to full health (ratio 1) even when the settlement is no longer
                // under siege, and a failure here is logged without rethrowing.
                int n = GetWallSectionCount(settlement);
                for (int i = 0; i < n; i++)
                    SetWallSectionHpRatio(settlement, i, 1f);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Write($"[SIEGE] Wall-reset error id={settlementStringId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true only when the reset was applied. A settlement is cleaned at most once until
        /// ApplySiegeEndedOnClientNow removes it from the cleaned set. Without teardown permission,
        /// the cleanup needs a pending merged-siege wait for the settlement.
        /// </summary>
        private bool TryApplyClientPostSiegeMenuSafetyCleanup(
            string settlementStringId,
            string source,
            bool allowMainPartyTeardown)
        {
            if (!CoopSession.IsClient ||
                string.IsNullOrEmpty(settlementStringId))
                return false;

            if (_clientPostSiegeMenuSafetyCleanedSettlements.Contains(settlementStringId))
                return false;
            if (!allowMainPartyTeardown &&
                !IsClientMergedSiegeWaiting(settlementStringId))
                return false;

            MobileParty main = MobileParty.MainParty;
            if (main == null)
                return false;

            MenuGuardState menu = MenuGuard.CaptureMenuState(
                "menu_siege_strategies",
                source);
            // Any one of the besieger camp, player siege or main-party besieged ids matching the
            // ended settlement is enough.
            bool menuStateReferencesEndedSettlement =
                string.Equals(menu.BesiegerCampId, settlementStringId, StringComparison.Ordinal) ||
                string.Equals(menu.PlayerSiegeSettlementId, settlementStringId, StringComparison.Ordinal) ||
                string.Equals(menu.MainPartyBesiegedId, settlementStringId, StringComparison.Ordinal);
            if (!menuStateReferencesEndedSettlement)
                return false;

            // While a mission, main map event, encounter battle or simulation is active the
            // cleanup is skipped and not recorded, so a later call can retry it.
            if (menu.HasMission ||
                menu.HasMainMapEvent ||
                menu.HasEncounterBattle ||
                menu.HasSimulation)
            {
                DiagnosticLog2.Write("[POST-SIEGE MENU GUARD] ClientMenuSafetyCleanup skip " +
                            $"settlement={settlementStringId} source={source} " +
                            $"reason=active-native-state {menu}");
                return false;
            }

            ClearClientEncounterPromotedSiege(
                settlementStringId,
                $"post-siege-menu-safety:{source}");
            ClearClientDefenderAssaultDefenderFieldSyncGuard(
                settlementStringId,
                $"post-siege-menu-safety:{source}");

            try
            {
                ForceResetPartyBesiegerCampState(
                    main,
                    $"post-siege-menu-safety:{settlementStringId}:{source}");
                main.SetMoveModeHold();
                // The settlement is marked only after the reset and hold succeed; an exception
                // leaves it unmarked and open to retry.
                _clientPostSiegeMenuSafetyCleanedSettlements.Add(settlementStringId);
                DiagnosticLog2.Write("[POST-SIEGE MENU GUARD] ClientMenuSafetyCleanup applied " +
                            $"settlement={settlementStringId} " +
                            $"allowMainPartyTeardown={(allowMainPartyTeardown ? 1 : 0)} {menu}");
                return true;
            }
            catch (Exception ex)
            {
                LogSiegeOperationFailureOnce(
                    "post-siege-menu-safety:clear-main-besieger-camp",
                    ex,
                    main,
                    Settlement.Find(settlementStringId),
                    $"source={source} facts={menu}");
                return false;
            }
        }

        /// <summary>
        /// Returns false, with default flags, unless this is the host, both arguments and their ids
        /// are present and the settlement's decisions are frozen. Otherwise every flag is filled
        /// from the party's current relation to the settlement, and IsBesieging is always set.
        /// </summary>
        private bool TryBuildHostFrozenSettlementDecisionContext(
            MobileParty party,
            Settlement settlement,
            out SiegeContextFlags context)
        {
            context = default(SiegeContextFlags);
            if (!CoopSession.IsHost || party == null || settlement == null)
                return false;

            string partyId = party.StringId;
            string settlementId = settlement.StringId;
            if (string.IsNullOrEmpty(partyId) || string.IsNullOrEmpty(settlementId))
                return false;
            if (!IsHostSettlementDecisionFrozen(settlementId))
                return false;

            MapEvent playerMapEvent = MapEvent.PlayerMapEvent;
            bool isMainParty = ReferenceEquals(party, MobileParty.MainParty);
            bool isGhostParty = CoopSession.GhostPartyIds.Contains(partyId);
            bool isWhitelistedFrozenParticipant =
                IsWhitelistedFrozenSettlementParticipant(party, settlement, playerMapEvent);
            bool isActive = party.IsActive;
            // Only a map event other than the player's own counts as external; a party in the
            // player's battle gives false.
            bool hasExternalMapEvent =
                party.MapEvent != null && !ReferenceEquals(party.MapEvent, playerMapEvent);
            bool isPartyHostileToSettlement = IsPartyHostileToSettlement(party, settlement);
            bool sameBesiegerCamp = IsSameBesiegerCamp(party.BesiegerCamp, settlement.SiegeEvent?.BesiegerCamp);
            bool sameBesiegedSettlement = IsSameSettlement(party.BesiegedSettlement, settlement);
            // A default or short-term target counts only while the matching behavior is one of the
            // siege-related behaviors in HasSiegeSettlementBehavior.
            bool sameDefaultTarget = HasSiegeSettlementBehavior(party.DefaultBehavior) &&
                                     IsSameSettlement(party.TargetSettlement, settlement);
            bool sameShortTermTarget = HasSiegeSettlementBehavior(party.ShortTermBehavior) &&
                                       IsSameSettlement(party.ShortTermTargetSettlement, settlement);
            bool sameShortTermPartyTarget = party.ShortTermBehavior == AiBehavior.EngageParty &&
                                            IsSettlementSiegePartyTarget(
                                                party.ShortTermTargetParty,
                                                settlement);

            // Each computed fact goes into the field assigned below (for example IsRaiding holds
            // "is main party", IsDefending "is ghost", IsInCamp "has an external map event"), so
            // readers must use this mapping, not the field names.
            SiegeContextFlags flags = default(SiegeContextFlags);
            flags.IsBesieging = true;
            flags.IsRaiding = isMainParty;
            flags.IsDefending = isGhostParty;
            flags.IsSallying = isWhitelistedFrozenParticipant;
            flags.IsInSettlement = isActive;
            flags.IsInCamp = hasExternalMapEvent;
            flags.HasBattleWindow = isPartyHostileToSettlement;
            flags.IsEngaged = sameBesiegerCamp;
            flags.HasTargetSettlement = sameBesiegedSettlement;
            flags.IsTargetLocked = sameDefaultTarget;
            flags.HasShortTarget = sameShortTermTarget;
            flags.HasSiegePartyTarget = sameShortTermPartyTarget;
            context = flags;
            return true;
        }

        /// <summary>
        /// Returns the first active party whose id is in the ghost set, or null; with several
        /// ghosts the order of MobileParty.All decides which one.
        /// </summary>
        private static MobileParty FindGhostParty()
        {
            return MobileParty.All.FirstOrDefault(p =>
                       p.IsActive &&
                       CoopSession.GhostPartyIds.Contains(p.StringId));
        }

        /// <summary>
        /// A party listed as a battle-window participant for the settlement passes at once.
        /// Otherwise the player's map event must exist, be in a siege stage and have an active
        /// battle window for this settlement; the party then passes if it shares that event, is one
        /// of its involved parties, or is a tracked battle party whose own map event is at this
        /// settlement.
        /// </summary>
        private static bool IsWhitelistedFrozenSettlementParticipant(
            MobileParty party,
            Settlement settlement,
            MapEvent playerMapEvent)
        {
            if (BattleSyncBehavior.IsHostSettlementBattleWindowParticipant(settlement.StringId, party.StringId))
                return true;

            if (playerMapEvent == null ||
                !SiegeContextMatcher.IsSiegeStage((int)playerMapEvent.EventType) ||
                !BattleSyncBehavior.IsHostSettlementBattleWindowActive(settlement.StringId))
                return false;

            if (ReferenceEquals(party.MapEvent, playerMapEvent))
                return true;

            if (playerMapEvent.InvolvedParties.Any(inv =>
                    IsSameParty(inv?.MobileParty, party)))
                return true;

            if (BattleMembership.IsTrackedParty(party.StringId))
            {
                return string.Equals(
                    party.MapEvent?.MapEventSettlement?.StringId,
                    settlement.StringId,
                    StringComparison.Ordinal);
            }

            return false;
        }

        /// <summary>
        /// False when either side has no map faction, so a faction-less party never counts as
        /// hostile.
        /// </summary>
        private static bool IsPartyHostileToSettlement(
            MobileParty party,
            Settlement settlement)
        {
            return party.MapFaction != null &&
                   settlement.MapFaction != null &&
                   party.MapFaction.IsAtWarWith(settlement.MapFaction);
        }

        /// <summary>
        /// Only these four behaviors let a target settlement count as siege-related.
        /// </summary>
        private static bool HasSiegeSettlementBehavior(AiBehavior behavior)
        {
            return behavior == AiBehavior.BesiegeSettlement ||
                   behavior == AiBehavior.GoToSettlement ||
                   behavior == AiBehavior.FleeToGate ||
                   behavior == AiBehavior.DefendSettlement;
        }

        /// <summary>
        /// A target party matches when it is either the besieger camp's leader or the settlement's
        /// last attacker.
        /// </summary>
        private static bool IsSettlementSiegePartyTarget(
            MobileParty targetParty,
            Settlement settlement)
        {
            if (targetParty == null)
                return false;

            return IsSameParty(
                       targetParty,
                       settlement.SiegeEvent?.BesiegerCamp?.LeaderParty) ||
                   IsSameParty(
                       targetParty,
                       settlement.LastAttackerParty);
        }

        /// <summary>
        /// Distinct instances with the same StringId count as equal; a null on either side is never
        /// equal.
        /// </summary>
        private static bool IsSameSettlement(
            Settlement a,
            Settlement b)
        {
            if (a == null || b == null)
                return false;
            return ReferenceEquals(a, b) ||
                   string.Equals(a.StringId, b.StringId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Same rule as IsSameSettlement: reference match or ordinal id match, and null never
        /// matches.
        /// </summary>
        private static bool IsSameParty(MobileParty a, MobileParty b)
        {
            if (a == null || b == null)
                return false;
            return ReferenceEquals(a, b) ||
                   string.Equals(a.StringId, b.StringId, StringComparison.Ordinal);
        }

        /// <summary>
        /// True if any ghost party leads or is listed on either side of the map event.
        /// </summary>
        private static bool MapEventContainsAnyGhostParty(MapEvent mapEvent)
        {
            if (mapEvent == null)
                return false;

            return MapEventContainsPartyWhere(
                mapEvent,
                party => party != null &&
                         CoopSession.GhostPartyIds.Contains(party.StringId));
        }

        private static bool MapEventContainsMobileParty(
            MapEvent mapEvent,
            MobileParty party)
        {
            if (mapEvent == null || party == null)
                return false;

            return MapEventContainsPartyWhere(
                mapEvent,
                candidate => IsSameParty(candidate, party));
        }

        /// <summary>
        /// Side leaders are tested first, then every listed party on both sides. The predicate can
        /// receive null, so each predicate passed in must handle it, as the ghost check and
        /// IsSameParty do.
        /// </summary>
        private static bool MapEventContainsPartyWhere(
            MapEvent mapEvent,
            Func<MobileParty, bool> predicate)
        {
            if (predicate(mapEvent.AttackerSide?.LeaderParty?.MobileParty) ||
                predicate(mapEvent.DefenderSide?.LeaderParty?.MobileParty))
                return true;

            return MapEventSideContainsPartyWhere(mapEvent.AttackerSide, predicate) ||
                   MapEventSideContainsPartyWhere(mapEvent.DefenderSide, predicate);
        }

        private static bool MapEventSideContainsPartyWhere(
            MapEventSide side,
            Func<MobileParty, bool> predicate)
        {
            if (side == null)
                return false;

            foreach (MapEventParty entry in side.Parties)
            {
                if (predicate(entry?.Party?.MobileParty))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Camps match by reference or same leader party; failing both, they still match when they
        /// besiege the same settlement. Example: two camp objects with different leaders around the
        /// same town compare equal, while a null camp never does.
        /// </summary>
        private static bool IsSameBesiegerCamp(
            BesiegerCamp a,
            BesiegerCamp b)
        {
            if (a == null || b == null)
                return false;
            if (!ReferenceEquals(a, b) &&
                !IsSameParty(a.LeaderParty, b.LeaderParty))
            {
                return IsSameSettlement(
                    a.SiegeEvent?.BesiegedSettlement,
                    b.SiegeEvent?.BesiegedSettlement);
            }
            return true;
        }

        /// <summary>
        /// Client-only test for a besieger list made up entirely of the player party. An entry
        /// counts as the player when its ref is flagged as a player party or either its label or
        /// its ref id equals the local main party id. Entries with no label and no usable ref are
        /// skipped; an empty or fully skipped list returns false.
        /// </summary>
        private static bool IsRemoteHostPlayerOnlySiegePacket(
            IEnumerable<string> besiegerPartyIds,
            BattlePartyRef[] besiegerPartyRefs)
        {
            if (!CoopSession.IsClient)
                return false;

            string mainPartyId = MobileParty.MainParty?.StringId;
            if (string.IsNullOrEmpty(mainPartyId))
                return false;

            bool sawParty = false;
            bool allPartiesAreHostPlayer = true;

            BattlePartyRef[] refs = besiegerPartyRefs;
            // A null id sequence becomes an empty array so only the refs are walked.
            string[] ids = (besiegerPartyIds ?? Array.Empty<string>()).ToArray();
            foreach (var item in BuildSiegePartyRefItems(refs, ids))
            {
                string partyId = item.Label;
                BattlePartyRef partyRef = item.Party;
                if (string.IsNullOrEmpty(partyId) && !HasUsablePartyRef(partyRef))
                    continue;

                sawParty = true;
                bool isHostPlayerParty =
                    partyRef.IsPlayerParty ||
                    string.Equals(partyId, mainPartyId, StringComparison.Ordinal) ||
                    string.Equals(partyRef.PartyId, mainPartyId, StringComparison.Ordinal);
                if (!isHostPlayerParty)
                {
                    allPartiesAreHostPlayer = false;
                    break;
                }
            }

            return sawParty && allPartiesAreHostPlayer;
        }

        /// <summary>
        /// The verdict's IsMainParty field carries the mirror decision.
        /// </summary>
        private static bool ShouldMirrorHostSiegeToClient(object siegeEvent)
        {
            return ClassifyHostSiegeMirror(siegeEvent).IsMainParty;
        }

        /// <summary>
        /// Besieger parties and the camp leader are read by member name through reflection helpers,
        /// which is why the siege event arrives as object. Non-host sessions and a missing main
        /// party return mirror=true. Cases are tested in order: ghost-only besiegers are not
        /// mirrored, then host leads, then host participates, else AI-led. Example: besiegers
        /// [ghost, AI lord] give one safe party, so not ghost-only; with the host absent the siege
        /// is "ai-led" and mirrored.
        /// </summary>
        private static HostSiegeMirrorVerdict ClassifyHostSiegeMirror(object siegeEvent)
        {
            if (!CoopSession.IsHost)
                return new HostSiegeMirrorVerdict(true, "non-host", "not-host-session", "none", 0, false, false, false, 0);

            MobileParty mainParty = MobileParty.MainParty;
            if (string.IsNullOrEmpty(mainParty?.StringId))
                return new HostSiegeMirrorVerdict(true, "no-main-party", "main-party-missing", "none", 0, false, false, false, 0);

            List<MobileParty> persistedBesiegerParties = GetDirectBesiegerParties(siegeEvent);
            object besiegerCamp = GetMemberByTypeName(siegeEvent, "BesiegerCamp");
            MobileParty persistedBesiegerLeaderParty = besiegerCamp != null
                ? GetMemberByName(besiegerCamp, "_leaderParty", "LeaderParty") as MobileParty
                : null;
            bool mainPartyInSiegeParties = persistedBesiegerParties.Any(p =>
                                                p != null &&
                                                string.Equals(p.StringId, mainParty.StringId, StringComparison.Ordinal));
            bool mainPartyLeadsSiege = IsSameParty(persistedBesiegerLeaderParty, mainParty);
            bool ghostPartyInSiegeParties = persistedBesiegerParties.Any(p =>
                                             p != null &&
                                             CoopSession.GhostPartyIds.Contains(p.StringId));
            // Counts besiegers that are neither null, the host main party nor a ghost party.
            int safeNonPlayerBesiegerPartyCount = persistedBesiegerParties.Count(p =>
                                                      p != null &&
                                                      !string.Equals(p.StringId, mainParty.StringId, StringComparison.Ordinal) &&
                                                      !CoopSession.GhostPartyIds.Contains(p.StringId));

            string kind;
            string reason;
            bool shouldMirror = true;
            if (ghostPartyInSiegeParties &&
                !mainPartyInSiegeParties &&
                safeNonPlayerBesiegerPartyCount == 0)
            {
                kind = "client-ghost-only";
                reason = "client-authority-ghost-siege";
                shouldMirror = false;
            }
            else if (mainPartyLeadsSiege)
            {
                // A host-led siege is "with-ai" as soon as one such other party is present.
                kind = safeNonPlayerBesiegerPartyCount > 0
                    ? "host-player-led-with-ai"
                    : "host-player-only";
                reason = "host-player-leader";
            }
            else if (mainPartyInSiegeParties)
            {
                kind = "ai-led-with-host-participant";
                reason = "host-player-present-but-not-leader";
            }
            else
            {
                kind = "ai-led";
                reason = "no-host-player-besieger";
            }

            return new HostSiegeMirrorVerdict(
                shouldMirror,
                kind,
                reason,
                persistedBesiegerLeaderParty?.StringId ?? "none",
                persistedBesiegerParties.Count,
                mainPartyInSiegeParties,
                mainPartyLeadsSiege,
                ghostPartyInSiegeParties,
                safeNonPlayerBesiegerPartyCount);
        }

        /// <summary>
        /// Labels are taken from the verdict fields as assigned by ClassifyHostSiegeMirror: kind
        /// from PartyId, reason from OwnerClanId, leader from BattleId, besieger count from
        /// SourceMapEventType, and the three presence flags and safe count from the remaining
        /// fields.
        /// </summary>
        private static string DescribeHostSiegeMirrorDecision(HostSiegeMirrorVerdict decision)
        {
            return $"mirror={decision.IsMainParty} kind={decision.PartyId} reason={decision.OwnerClanId} " +
                   $"leader={decision.BattleId} besiegers={decision.SourceMapEventType} " +
                   $"mainPresent={decision.IsSuspended} mainLeads={decision.IsRanged} " +
                   $"ghostPresent={decision.IsFinalized} safeNonPlayer={decision.SlotIndex}";
        }

        /// <summary>
        /// Matches on the kind string held in PartyId; the "non-host" and "no-main-party" kinds,
        /// and any other string, map to Unknown.
        /// </summary>
        private static PlannerMirrorKind ToPlannerMirrorKind(HostSiegeMirrorVerdict decision)
        {
            switch (decision.PartyId)
            {
                case "ai-led":
                    return PlannerMirrorKind.AiLed;
                case "ai-led-with-host-participant":
                    return PlannerMirrorKind.AiLedWithHostParticipant;
                case "host-player-led-with-ai":
                    return PlannerMirrorKind.HostPlayerLedWithAi;
                case "host-player-only":
                    return PlannerMirrorKind.HostPlayerOnly;
                case "client-ghost-only":
                    return PlannerMirrorKind.ClientGhostOnly;
                default:
                    return PlannerMirrorKind.Unknown;
            }
        }

        /// <summary>
        /// Returns the party's current settlement only when it is a fortification with an active
        /// siege event; otherwise null.
        /// </summary>
        private static Settlement GetDefenderSiegeSettlement(MobileParty party)
        {
            Settlement settlement = party?.CurrentSettlement;
            if (settlement == null || !settlement.IsFortification)
                return null;
            if (settlement.SiegeEvent == null)
                return null;
            return settlement;
        }

        /// <summary>
        /// Moves the ghost into the settlement only when it is not already there, doing leave then
        /// enter inside a settlement-authority scope. A failed leave is logged and enter is still
        /// attempted. The AI behavior and target are then written through reflected fields, skipped
        /// if a field is null, and visuals marked dirty; any later exception is logged, not
        /// rethrown.
        /// </summary>
        private static void ApplyGhostPartySettlementState(
            MobileParty ghostParty,
            Settlement settlement,
            string reason)
        {
            if (ghostParty == null || settlement == null)
                return;

            try
            {
                bool alreadyInSettlement = string.Equals(
                    ghostParty.CurrentSettlement?.StringId,
                    settlement.StringId,
                    StringComparison.Ordinal);
                if (!alreadyInSettlement)
                {
                    using (SettlementAuthority.BeginSettlementScope("SiegeSyncBehavior.ApplyGhostPartySettlementState"))
                    {
                        try
                        {
                            LeaveSettlementAction.ApplyForParty(ghostParty);
                        }
                        catch (Exception leaveEx)
                        {
                            LogSiegeOperationFailureOnce(
                                "ghost-settlement-state:leave-before-enter",
                                leaveEx,
                                ghostParty,
                                settlement,
                                $"reason={reason}");
                        }
                        EnterSettlementAction.ApplyForParty(ghostParty, settlement);
                    }
                }

                // The ghost is given FleeToGate with this settlement as target on every call,
                // including when it was already inside.
                MobilePartyDefaultBehaviorField?.SetValue(ghostParty, AiBehavior.FleeToGate);
                MobilePartyTargetSettlementField?.SetValue(ghostParty, settlement);
                ghostParty.Party.SetVisualAsDirty();
                settlement.Party.SetLevelMaskIsDirty();
                settlement.Party.SetVisualAsDirty();
                DiagnosticLog2.WriteVerbose("[MERGED SIEGE] Host: ghost settlement state applied " +
                            $"settlement={settlement.StringId} ghost={DescribeParty(ghostParty)} reason={reason}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Write("[MERGED SIEGE] Host: ghost settlement state failed " +
                            $"settlement={settlement.StringId} ghost={DescribeParty(ghostParty)} reason={reason} ex={ex.Message}");
            }
        }

        /// <summary>
        /// Passes every identity field of the ref to PartyResolver so a party can be found by
        /// whichever key it carries.
        /// </summary>
        private static MobileParty ResolveMergedAftermathPartyRef(BattlePartyRef partyRef)
        {
            return PartyResolver.ResolveParty(
                partyRef.WorldPartySyncId,
                partyRef.WorldPartyKind,
                partyRef.PartyId,
                partyRef.LeaderHeroId,
                partyRef.CaravanOwnerHeroId,
                partyRef.CaravanHomeSettlementId,
                partyRef.VillageStringId,
                partyRef.MilitiaHomeSettlementId);
        }

        /// <summary>
        /// Host only, and only for towns and castles; villages and unknown ids return without
        /// broadcasting. Owner evidence, when requested, is sent before the town snapshot.
        /// </summary>
        private static void TryBroadcastTownRefresh(string settlementId, string reason, bool broadcastOwnerEvidence = true)
        {
            if (!CoopSession.IsHost)
                return;

            Settlement settlement = Settlement.Find(settlementId);
            if (settlement == null || (!settlement.IsTown && !settlement.IsCastle))
                return;

            if (broadcastOwnerEvidence)
                BroadcastHostSettlementOwnerEvidence(settlement, "town-refresh:" + reason);

            CoopSession.Server?.BroadcastTownSnapshot(TownSyncBehavior.BuildTownSnapshot(settlement));
            DiagnosticLog2.WriteDebug($"Town refresh broadcast: {settlementId} reason={reason}");
        }

        /// <summary>
        /// Screens a party before it joins a siege; checks run in order and the first failure
        /// writes its tag into reason, while success leaves reason empty. The main party and ghost
        /// parties are always refused, and the leader hero must belong to this very party.
        /// </summary>
        private static bool CanSafelyJoinSiege(
            MobileParty party,
            Settlement settlement,
            out string reason)
        {
            if (party == null)
            {
                reason = "party-null";
                return false;
            }

            if (!party.IsActive)
            {
                reason = "inactive";
                return false;
            }

            if (party.IsMainParty)
            {
                reason = "main-party";
                return false;
            }

            if (party.Party == null)
            {
                reason = "partybase-null";
                return false;
            }

            if (CoopSession.GhostPartyIds.Contains(party.StringId))
            {
                reason = "ghost-party";
                return false;
            }

            if (party.LeaderHero == null ||
                !ReferenceEquals(party.LeaderHero.PartyBelongedTo, party))
            {
                reason = party.LeaderHero == null
                    ? "leaderhero-null"
                    : "leader-partybelongedto-mismatch";
                return false;
            }

            if (party.MapFaction == null)
            {
                reason = "mapfaction-null";
                return false;
            }

            // A party whose besieger-camp reset is considered stuck is refused so it is not pulled
            // into another siege.
            if (IsPartyBesiegerCampStateStuck(party))
            {
                reason = "besieger-reset-stuck";
                return false;
            }

            // A party inside this settlement with a map event is refused; a party with a map event
            // elsewhere passes this check.
            if (ReferenceEquals(party.CurrentSettlement, settlement) &&
                party.MapEvent != null)
            {
                reason = "party-in-settlement-mapevent";
                return false;
            }

            reason = "";
            return true;
        }
    }
}
