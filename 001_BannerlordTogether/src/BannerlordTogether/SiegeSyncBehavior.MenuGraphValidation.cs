/*
 * Checks, on a coop client, that a besieged settlement, its besieger leader, its defending parties
 * and the local main party agree with one another before a defender siege menu or a siege start is
 * used. It also clears leftover siege links from parties and settlements when a siege ends or is
 * cancelled. Each validator runs its checks in a fixed order and stops at the first failure,
 * returning a short reason code and a detail string with the ids involved for logging. The
 * defender-menu validator first checks the snapshot and the siege event, then hands off to the
 * shared native-graph core, then checks the main party and its settlement anchors. Cleanup helpers
 * write the public properties first and fall back to reflection on private MobileParty fields,
 * logging party state before and after. Repeated failures are logged once per operation, party,
 * settlement and exception type.
 */
using Diagnostics;
using HarmonyLib;
using Helpers;
using SandBox.CampaignBehaviors;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.CampaignSystem.Settlements;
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
        /// Gate for opening the defender siege menu on a client. Checks run in a set order because
        /// later reads depend on earlier ones: the settlement, its SiegeEvent and BesiegerCamp must
        /// be non-null before the leader party and factions are read. It returns at the first
        /// failure, so reason names exactly one failed check. On success, reason stays "ok" and
        /// detail holds a summary for the log.
        /// </summary>
        private bool TryValidateClientDefenderSiegeMenuGraph(Settlement settlement, string source, out string reason, out string detail)
        {
            reason = "ok";
            detail = "";
            // On the host or any other non-client session, every check is skipped and the method
            // reports success with reason "ok" and an empty detail.
            if (!CoopSession.IsClient)
            {
                return true;
            }

            if (settlement == null)
            {
                reason = "missing-settlement";
                detail = "source=" + source;
                return false;
            }

            // A snapshot stored under the settlement's StringId in _activeSiegeSnapshots is
            // required, so a local siege with no stored snapshot is rejected.
            if (!_activeSiegeSnapshots.ContainsKey(settlement.StringId))
            {
                reason = "missing-snapshot";
                detail = "source=" + source + " settlement=" + settlement.StringId;
                return false;
            }

            if (settlement.SiegeEvent == null)
            {
                reason = "no-siege-event";
                detail = "source=" + source + " settlement=" + settlement.StringId;
                return false;
            }

            if (settlement.SiegeEvent.BesiegerCamp == null)
            {
                reason = "no-besieger-camp";
                detail = "source=" + source + " settlement=" + settlement.StringId;
                return false;
            }

            // Rejects a SiegeEvent on this settlement whose BesiegedSettlement is a different
            // settlement. The detail names that settlement, or "none".
            if (settlement.SiegeEvent.BesiegedSettlement != settlement)
            {
                reason = "siege-event-settlement-mismatch";
                detail = "source=" + source + " settlement=" + settlement.StringId + " siegeSettlement=" + (settlement.SiegeEvent.BesiegedSettlement?.StringId ?? "none");
                return false;
            }

            MobileParty leaderParty = settlement.SiegeEvent.BesiegerCamp.LeaderParty;
            // Uses the relaxed leader rules of the menu variant, with a "defender-menu:" prefix
            // added to the source. On failure, the core's reason and detail pass through
            // unchanged.
            if (!TryValidateClientDefenderSiegeMenuNativeGraph(settlement, leaderParty, "defender-menu:" + source, out reason, out detail))
            {
                return false;
            }

            MobileParty mainParty = MobileParty.MainParty;
            if (mainParty == null)
            {
                reason = "main-party-null";
                detail = "source=" + source + " settlement=" + settlement.StringId;
                return false;
            }

            if (mainParty.Party == null)
            {
                reason = "main-party-partybase-null";
                detail = "source=" + source + " settlement=" + settlement.StringId;
                return false;
            }

            if (mainParty.MapFaction == null)
            {
                reason = "main-party-mapfaction-null";
                detail = "source=" + source + " settlement=" + settlement.StringId;
                return false;
            }

            IFaction besiegerFaction = settlement.SiegeEvent.BesiegerCamp.MapFaction;
            if (besiegerFaction == null)
            {
                reason = "besieger-camp-mapfaction-null";
                detail = "source=" + source + " settlement=" + settlement.StringId + " leader=" + DescribeParty(leaderParty);
                return false;
            }

            // This is a defender menu, so the player's faction must be at war with the besieger
            // camp's faction, not just with the settlement's enemies.
            if (!mainParty.MapFaction.IsAtWarWith(besiegerFaction))
            {
                reason = "main-party-not-at-war-with-besieger";
                detail = "source=" + source + " settlement=" + settlement.StringId + " mainFaction=" + (mainParty.MapFaction.StringId ?? "none") + " besiegerFaction=" + (besiegerFaction.StringId ?? "none");
                return false;
            }

            // A main party already in a map event, or holding a besieger camp of its own, cannot
            // open the defender menu. The camp detail names the settlement that camp besieges, or
            // "unknown".
            if (mainParty.MapEvent != null)
            {
                reason = "main-party-map-event";
                detail = "source=" + source + " settlement=" + settlement.StringId + " mapEvent=" + mainParty.MapEvent.EventType;
                return false;
            }

            if (mainParty.BesiegerCamp != null)
            {
                reason = "main-party-besieger-camp";
                detail = "source=" + source + " settlement=" + settlement.StringId + " camp=" + (mainParty.BesiegerCamp.SiegeEvent?.BesiegedSettlement?.StringId ?? "unknown");
                return false;
            }

            // Each anchor passes when it is null or when its StringId matches the settlement's.
            // The short-circuit || stops at the first mismatch and keeps that anchor's reason and
            // detail in the out parameters. Example: if the encounter settlement is X while
            // validating Y, the reason is "encounter-settlement-mismatch" and the later anchors
            // are not checked.
            if (!ValidateOptionalSettlementAnchor(PlayerEncounter.EncounterSettlement, settlement, "encounter-settlement", source, out reason, out detail)
                || !ValidateOptionalSettlementAnchor(Hero.MainHero?.CurrentSettlement, settlement, "hero-settlement", source, out reason, out detail)
                || !ValidateOptionalSettlementAnchor(mainParty.CurrentSettlement, settlement, "main-party-settlement", source, out reason, out detail)
                || !ValidateOptionalSettlementAnchor(Settlement.CurrentSettlement, settlement, "current-settlement", source, out reason, out detail)
                || !ValidateOptionalSettlementAnchor(PlayerSiege.PlayerSiegeEvent?.BesiegedSettlement, settlement, "player-siege", source, out reason, out detail))
            {
                return false;
            }

            // An existing player siege is accepted only when the player is on the Defender side.
            // An attacker-side player siege fails here even though its settlement anchor matched
            // above.
            if (PlayerSiege.PlayerSiegeEvent != null && PlayerSiege.PlayerSide != BattleSideEnum.Defender)
            {
                reason = "player-siege-not-defender";
                detail = "source=" + source + " settlement=" + settlement.StringId + " playerSiege=" + (PlayerSiege.PlayerSiegeEvent.BesiegedSettlement?.StringId ?? "none");
                return false;
            }

            // On success, detail is rebuilt from scratch, replacing the native-graph detail with
            // the leader and the three settlement anchors.
            detail = "source=" + source + " settlement=" + settlement.StringId
                + " leader=" + DescribeParty(leaderParty)
                + " encounter=" + (PlayerEncounter.EncounterSettlement?.StringId ?? "none")
                + " heroSettlement=" + (Hero.MainHero?.CurrentSettlement?.StringId ?? "none")
                + " mainSettlement=" + (mainParty.CurrentSettlement?.StringId ?? "none");
            return true;
        }

        /// <summary>
        /// Lighter leader check used only for reading the defender menu. It rejects, in this order:
        /// null, inactive, the main party, a missing PartyBase, a ghost id, a null faction, a set
        /// camp-reset flag, and a leader that is inside this settlement while in a map event.
        /// Reason is empty on success.
        /// </summary>
        private static bool CanSafelyReadSiegeMenuLeader(MobileParty party, Settlement settlement, out string reason)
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

            // Ghost parties are matched by StringId against CoopSession.GhostPartyIds.
            if (CoopSession.GhostPartyIds.Contains(party.StringId))
            {
                reason = "ghost-party";
                return false;
            }

            if (party.MapFaction == null)
            {
                reason = "mapfaction-null";
                return false;
            }

            if (IsPartyBesiegerCampStateStuck(party))
            {
                reason = "besieger-reset-stuck";
                return false;
            }

            // Both conditions must hold. A leader in a map event somewhere else, or one sitting in
            // this settlement with no map event, still passes.
            if (party.CurrentSettlement == settlement && party.MapEvent != null)
            {
                reason = "party-in-settlement-mapevent";
                return false;
            }

            reason = "";
            return true;
        }

        /// <summary>
        /// Menu variant: the leader only has to pass CanSafelyReadSiegeMenuLeader.
        /// </summary>
        private static bool TryValidateClientDefenderSiegeMenuNativeGraph(Settlement settlement, MobileParty leaderParty, string source, out string reason, out string detail)
        {
            return TryValidateClientNativeSiegeGraphCore(settlement, leaderParty, source, false, out reason, out detail);
        }

        /// <summary>
        /// Siege-start variant: the leader must pass the stricter CanSafelyJoinSiege.
        /// </summary>
        private static bool TryValidateClientNativeSiegeStartGraph(Settlement settlement, MobileParty leaderParty, string source, out string reason, out string detail)
        {
            return TryValidateClientNativeSiegeGraphCore(settlement, leaderParty, source, true, out reason, out detail);
        }

        /// <summary>
        /// Shared core for both variants. It checks the settlement's fortification, Town, PartyBase
        /// and faction. It then checks the leader according to requireLeaderHero, requires war
        /// between the settlement's faction and the leader's faction, and scans every party in the
        /// settlement. Any defender candidate without a PartyBase fails the scan. Success detail
        /// records the scan counts.
        /// </summary>
        private static bool TryValidateClientNativeSiegeGraphCore(Settlement settlement, MobileParty leaderParty, string source, bool requireLeaderHero, out string reason, out string detail)
        {
            reason = "ok";
            detail = "";
            if (!CoopSession.IsClient)
            {
                return true;
            }

            if (settlement == null)
            {
                reason = "missing-settlement";
                detail = "source=" + source;
                return false;
            }

            // IsFortification alone is not enough. Town must be non-null because the defender scan
            // below reads settlement.Town.InRebelliousState.
            if (!settlement.IsFortification || settlement.Town == null)
            {
                reason = "not-fortification";
                detail = "source=" + source + " settlement=" + settlement.StringId;
                return false;
            }

            if (settlement.Party == null)
            {
                reason = "settlement-party-null";
                detail = "source=" + source + " settlement=" + settlement.StringId;
                return false;
            }

            if (settlement.MapFaction == null)
            {
                reason = "settlement-mapfaction-null";
                detail = "source=" + source + " settlement=" + settlement.StringId;
                return false;
            }

            string leaderReason;
            bool leaderSafe = requireLeaderHero
                ? CanSafelyJoinSiege(leaderParty, settlement, out leaderReason)
                : CanSafelyReadSiegeMenuLeader(leaderParty, settlement, out leaderReason);
            if (!leaderSafe)
            {
                reason = "unsafe-leader:" + leaderReason;
                detail = "source=" + source + " settlement=" + settlement.StringId + " leader=" + DescribeParty(leaderParty);
                return false;
            }

            // On the menu path, CanSafelyJoinSiege is still run, only to annotate detail. If it
            // fails with "leaderhero-null" or "leader-partybelongedto-mismatch", that reason is
            // appended as menuLeaderRelaxation and the menu is still allowed. Any other join
            // failure leaves no trace here.
            string menuLeaderRelaxation = "";
            if (!requireLeaderHero && !CanSafelyJoinSiege(leaderParty, settlement, out string menuRelaxationReason))
            {
                if (string.Equals(menuRelaxationReason, "leaderhero-null", StringComparison.Ordinal)
                    || string.Equals(menuRelaxationReason, "leader-partybelongedto-mismatch", StringComparison.Ordinal))
                {
                    menuLeaderRelaxation = " menuLeaderRelaxation=" + menuRelaxationReason;
                }
            }

            IFaction besiegerFaction = leaderParty.MapFaction;
            if (besiegerFaction == null)
            {
                reason = "leader-mapfaction-null";
                detail = "source=" + source + " settlement=" + settlement.StringId + " leader=" + DescribeParty(leaderParty);
                return false;
            }

            if (!settlement.MapFaction.IsAtWarWith(besiegerFaction))
            {
                reason = "settlement-not-at-war-with-besieger";
                detail = "source=" + source + " settlement=" + settlement.StringId + " settlementFaction=" + (settlement.MapFaction.StringId ?? "none") + " besiegerFaction=" + (besiegerFaction.StringId ?? "none") + " leader=" + DescribeParty(leaderParty);
                return false;
            }

            int checkedParties = 0;
            int defenderCandidates = 0;
            // Every entry is counted, including skipped ones, so the logged index of
            // checkedParties minus one is the entry's zero-based position in settlement.Parties.
            foreach (MobileParty party in settlement.Parties)
            {
                checkedParties++;
                if (party == null)
                {
                    reason = "settlement-party-entry-null";
                    detail = "source=" + source + " settlement=" + settlement.StringId + " index=" + (checkedParties - 1);
                    return false;
                }

                if (party.MapFaction == null)
                {
                    reason = "defender-party-mapfaction-null";
                    detail = "source=" + source + " settlement=" + settlement.StringId + " party=" + DescribeParty(party) + " index=" + (checkedParties - 1);
                    return false;
                }

                // A party counts as a defender candidate when it is active, is not a villager or
                // caravan party, and is at war with the besieger. Militia count unless the town is
                // rebellious. Non-candidates only need a non-null faction. Example: two hostile
                // lord parties and a caravan give checkedParties=3 and candidateDefenders=2.
                bool defenderCandidate = party.IsActive
                    && !party.IsVillager
                    && !party.IsCaravan
                    && (!party.IsMilitia || !settlement.Town.InRebelliousState)
                    && party.MapFaction.IsAtWarWith(besiegerFaction);
                if (!defenderCandidate)
                {
                    continue;
                }

                defenderCandidates++;
                if (party.Party == null)
                {
                    reason = "defender-party-partybase-null";
                    detail = "source=" + source + " settlement=" + settlement.StringId + " party=" + DescribeParty(party);
                    return false;
                }
            }

            // The format's third slot is empty unless a relaxation was recorded. Example result:
            // "checkedParties=3 candidateDefenders=2 menuLeaderRelaxation=leaderhero-null".
            detail = "source=" + source + " settlement=" + settlement.StringId + " leader=" + DescribeParty(leaderParty)
                + " " + string.Format("checkedParties={0} candidateDefenders={1}{2}", checkedParties, defenderCandidates, menuLeaderRelaxation);
            return true;
        }

        /// <summary>
        /// A null anchor passes, so only non-null anchors can veto. Settlements are compared by
        /// ordinal StringId, not by reference. The expected settlement is dereferenced without a
        /// check, so callers pass a non-null one.
        /// </summary>
        private static bool ValidateOptionalSettlementAnchor(Settlement anchor, Settlement expected, string anchorName, string source, out string reason, out string detail)
        {
            reason = "ok";
            detail = "";
            if (anchor == null)
            {
                return true;
            }

            if (string.Equals(anchor.StringId, expected.StringId, StringComparison.Ordinal))
            {
                return true;
            }

            reason = anchorName + "-mismatch";
            detail = "source=" + source + " expected=" + expected.StringId + " " + anchorName + "=" + (anchor.StringId ?? "none");
            return false;
        }

        /// <summary>
        /// Returns true when a siege start mirrored from the host should be skipped. That happens
        /// when this settlement already has an active local siege assault, or when the ghost party
        /// has a map event side or a map event. ghostParty itself is dereferenced, so it must be
        /// non-null.
        /// </summary>
        private static bool ShouldIgnoreClientSiegeStartForHostMirror(Settlement settlement, MobileParty ghostParty, out string reason)
        {
            if (IsSettlementActiveSiegeAssault(settlement))
            {
                reason = "client-local-active-assault";
                return true;
            }

            if (ghostParty.Party?.MapEventSide != null || ghostParty.MapEvent != null)
            {
                reason = "ghost-map-event:" + (ghostParty.MapEvent?.MapEventSettlement?.StringId ?? "unknown");
                return true;
            }

            reason = "";
            return false;
        }

        /// <summary>
        /// Only looks at the map event on the settlement's own PartyBase. A null settlement or
        /// party yields false.
        /// </summary>
        private static bool IsSettlementActiveSiegeAssault(Settlement settlement)
        {
            return IsActiveSiegeAssaultMapEventForSettlement(settlement?.Party?.MapEvent, settlement);
        }

        /// <summary>
        /// Wider check that also matches the main party's map event and the global player map
        /// event. Any one match for this settlement is enough.
        /// </summary>
        private static bool IsAnyLocalActiveSiegeAssaultForSettlement(Settlement settlement)
        {
            return IsSettlementActiveSiegeAssault(settlement)
                || IsActiveSiegeAssaultMapEventForSettlement(MobileParty.MainParty?.MapEvent, settlement)
                || IsActiveSiegeAssaultMapEventForSettlement(MapEvent.PlayerMapEvent, settlement);
        }

        /// <summary>
        /// Finalized events and events that are not siege assaults never count. The settlement is
        /// matched by ordinal StringId.
        /// </summary>
        private static bool IsActiveSiegeAssaultMapEventForSettlement(MapEvent mapEvent, Settlement settlement)
        {
            return mapEvent != null
                && !mapEvent.IsFinalized
                && mapEvent.IsSiegeAssault
                && string.Equals(mapEvent.MapEventSettlement?.StringId, settlement?.StringId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Steps run in order: leave the map event side, drop the besieger camp, then hold. All
        /// three log the same composed reason so their log lines can be matched.
        /// </summary>
        private static void ClearHostGhostAfterMergedAttackerCancel(MobileParty ghostParty, Settlement settlement, string settlementId, string reason)
        {
            TryClearGhostMapEventSideForSettlement(ghostParty, settlement, "merged-siege-cancel " + settlementId + ": " + reason);
            DetachPartyFromBesiegerCamp(ghostParty, "merged-siege-cancel " + settlementId + ": " + reason);
            TryResetPartyToHold(ghostParty, "merged-siege-cancel " + settlementId + ": " + reason);
        }

        /// <summary>
        /// Clears the ghost's side only when that side's map event is on this settlement. Returns
        /// true only when the side was actually cleared. A missing side, a different settlement, or
        /// a thrown exception returns false, and exceptions are logged.
        /// </summary>
        private static bool TryClearGhostMapEventSideForSettlement(MobileParty ghostParty, Settlement settlement, string reason)
        {
            if (ghostParty?.Party?.MapEventSide == null)
            {
                return false;
            }

            MapEvent mapEvent = ghostParty.Party.MapEventSide.MapEvent;
            if (settlement == null || !string.Equals(mapEvent?.MapEventSettlement?.StringId, settlement.StringId, StringComparison.Ordinal))
            {
                return false;
            }

            try
            {
                string before = DescribeVerboseSiegePartyState(ghostParty);
                ghostParty.Party.MapEventSide = null;
                // Marks the party visual dirty so the map redraws it without its battle state.
                ghostParty.Party.SetVisualAsDirty();
                DiagnosticLog2.DebugLog("[SIEGE] Host: cleared ghost map event side settlement=" + settlement.StringId + " reason=" + reason + " before=" + before + " after=" + DescribeVerboseSiegePartyState(ghostParty));
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.DebugLog("[SIEGE] Host: failed to clear ghost map event side settlement=" + settlement.StringId + " reason=" + reason + " ghost=" + DescribeParty(ghostParty) + " ex=" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The primary path is SetMoveModeHold. If it throws, the reflected default-behavior field,
        /// target-settlement field and short-term-behavior method set AI behavior None with no
        /// target. Any of these reflected members that is null is skipped through ?.
        /// </summary>
        private static void TryResetPartyToHold(MobileParty party, string reason)
        {
            if (party == null)
            {
                return;
            }

            try
            {
                party.SetMoveModeHold();
                party.Party?.SetVisualAsDirty();
                DiagnosticLog2.DebugHostOnly("[SIEGE HOLD] Reset party movement to hold reason=" + reason + " party=" + DescribeVerboseSiegePartyState(party));
            }
            catch (Exception ex)
            {
                try
                {
                    MobilePartyDefaultBehaviorField?.SetValue(party, AiBehavior.None);
                    MobilePartyTargetSettlementField?.SetValue(party, null);
                    MobilePartySetShortTermBehaviorMethod?.Invoke(party, new object[] { AiBehavior.None, null });
                    party.Party?.SetVisualAsDirty();
                }
                catch (Exception fallbackEx)
                {
                    // A failed fallback is logged through the once-only logger, keyed by
                    // operation, party and exception type, so repeated resets of the same party do
                    // not flood the log.
                    LogSiegeOperationFailureOnce("reset-party-movement:fallback-reflection", fallbackEx, party, null, "reason=" + reason + " primary=" + ex.GetType().Name + ":" + ex.Message);
                }

                // Written whenever the primary hold path threw, whether or not the reflection
                // fallback then succeeded.
                DiagnosticLog2.DebugLog("[SIEGE HOLD] Reset party movement to hold fallback reason=" + reason + " party=" + DescribeParty(party) + " ex=" + ex.Message);
            }
        }

        /// <summary>
        /// This applies only to a client in Attacker mode. Movement is left alone
        /// while a mission, a battle simulation or a main-party battle is running.
        /// </summary>
        private static void TryResetClientMainPartyMovementAfterMergedSiegeExit(string settlementId, MergedSiegeMode mode, string reason)
        {
            if (!CoopSession.IsClient || mode != MergedSiegeMode.Attacker)
            {
                return;
            }

            MobileParty mainParty = MobileParty.MainParty;
            if (mainParty == null || Mission.Current != null || PlayerEncounter.CurrentBattleSimulation != null || mainParty.MapEvent != null)
            {
                return;
            }

            try
            {
                // Party state is captured before and after the hold, so the log shows what the
                // reset changed.
                string before = DescribeVerboseSiegePartyState(mainParty);
                mainParty.SetMoveModeHold();
                mainParty.Party?.SetVisualAsDirty();
                DiagnosticLog2.DebugLog("[MERGED SIEGE] Client: reset main party movement after merged siege exit settlement=" + settlementId + " reason=" + reason + " before=" + before + " after=" + DescribeVerboseSiegePartyState(mainParty));
            }
            catch (Exception ex)
            {
                DiagnosticLog2.DebugLog("[MERGED SIEGE] Client: failed to reset main party movement after merged siege exit settlement=" + settlementId + " reason=" + reason + " ex=" + ex.Message);
            }
        }

        /// <summary>
        /// Reads the private MobileParty field "_besiegerCampResetStarted" by reflection on every
        /// call. It returns true only for a boxed bool true. A missing field, a non-bool value or
        /// any exception gives false. DescribeParty calls this too, so every party description pays
        /// for this lookup.
        /// </summary>
        private static bool IsPartyBesiegerCampStateStuck(MobileParty party)
        {
            try
            {
                object raw = AccessTools.Field(typeof(MobileParty), "_besiegerCampResetStarted")?.GetValue(party);
                return raw is bool status && status;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only when residue from the ended siege existed and was gone after cleanup.
        /// It returns false on non-clients, for an empty id, for a null main party, when there was
        /// no residue, or when residue remains. The camp fields are force-reset before the hold,
        /// then residue is checked again.
        /// </summary>
        private static bool EnsureClientMainPartyDetachedFromEndedSiege(string settlementId, string operation, string details)
        {
            if (!CoopSession.IsClient || string.IsNullOrEmpty(settlementId))
            {
                return false;
            }

            MobileParty mainParty = MobileParty.MainParty;
            if (mainParty == null)
            {
                return false;
            }

            string before = DescribeVerboseSiegePartyStateSafe(mainParty);
            if (!MainPartyHasEndedSiegeResidue(mainParty, settlementId))
            {
                return false;
            }

            ForceResetPartyBesiegerCampState(mainParty, operation + " " + settlementId + ": " + details);
            TryResetPartyToHold(mainParty, operation + " " + settlementId + ": " + details);

            bool stillHasResidue = MainPartyHasEndedSiegeResidue(mainParty, settlementId);
            string after = DescribeVerboseSiegePartyStateSafe(mainParty);
            if (stillHasResidue)
            {
                DiagnosticLog2.DebugLog("[SIEGE WARN] " + operation + " force-reset left ended siege residue settlement=" + settlementId + " partyBefore=" + before + " partyAfter=" + after + " " + details);
                return false;
            }

            DiagnosticLog2.DebugLog("[SIEGE] Client: force-cleared ended main-party siege residue settlement=" + settlementId + " partyBefore=" + before + " partyAfter=" + after + " " + details);
            return true;
        }

        /// <summary>
        /// Residue means the party's camp besieges this settlement, or the party's
        /// BesiegedSettlement is this settlement. If reading either link throws, a set camp-reset
        /// flag is treated as residue instead.
        /// </summary>
        private static bool MainPartyHasEndedSiegeResidue(MobileParty party, string settlementId)
        {
            try
            {
                if (string.Equals(party.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId, settlementId, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            catch
            {
                if (IsPartyBesiegerCampStateStuck(party))
                {
                    return true;
                }
            }

            try
            {
                if (string.Equals(party.BesiegedSettlement?.StringId, settlementId, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            catch
            {
                if (IsPartyBesiegerCampStateStuck(party))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Never throws. It falls back to DescribeParty, then to the StringId or "null", and
        /// appends the type and message of the first exception.
        /// </summary>
        private static string DescribeVerboseSiegePartyStateSafe(MobileParty party)
        {
            try
            {
                return DescribeVerboseSiegePartyState(party);
            }
            catch (Exception ex)
            {
                string fallback;
                try
                {
                    fallback = DescribeParty(party);
                }
                catch
                {
                    fallback = party?.StringId ?? "null";
                }

                return fallback + " describe-failed=" + ex.GetType().Name + ":" + ex.Message;
            }
        }

        /// <summary>
        /// Null and the main party are ignored. A set camp is cleared through the BesiegerCamp
        /// property. With no camp, or if clearing throws, the private fields are reset directly.
        /// </summary>
        internal static void DetachPartyFromBesiegerCamp(MobileParty party, string reason)
        {
            if (party == null || party == MobileParty.MainParty)
            {
                return;
            }

            DiagnosticLog2.DebugHostOnly("[SIEGE HOLD] DetachPartyFromBesiegerCamp begin reason=" + reason + " party=" + DescribeVerboseSiegePartyState(party));

            try
            {
                if (party.BesiegerCamp != null)
                {
                    party.BesiegerCamp = null;
                    DiagnosticLog2.DebugHostOnly("[SIEGE HOLD] DetachPartyFromBesiegerCamp applied reason=" + reason + " mode=clear-besieger-camp party=" + DescribeVerboseSiegePartyState(party));
                }
                else
                {
                    DiagnosticLog2.DebugHostOnly("[SIEGE HOLD] DetachPartyFromBesiegerCamp fallback reason=" + reason + " mode=force-reset-no-camp party=" + DescribeVerboseSiegePartyState(party));
                    ForceResetPartyBesiegerCampState(party, reason);
                }
            }
            catch
            {
                DiagnosticLog2.DebugHostOnly("[SIEGE HOLD] DetachPartyFromBesiegerCamp fallback reason=" + reason + " mode=force-reset-exception party=" + DescribeVerboseSiegePartyState(party));
                ForceResetPartyBesiegerCampState(party, reason);
            }
        }

        /// <summary>
        /// Writes the private "_besiegerCamp" field to null and "_besiegerCampResetStarted" to
        /// false directly, without going through the BesiegerCamp property. Afterwards
        /// IsPartyBesiegerCampStateStuck reads false. Failures are logged and swallowed.
        /// </summary>
        private static void ForceResetPartyBesiegerCampState(MobileParty party, string reason)
        {
            if (party == null)
            {
                return;
            }

            try
            {
                string before = DescribeVerboseSiegePartyStateSafe(party);
                AccessTools.Field(typeof(MobileParty), "_besiegerCamp")?.SetValue(party, null);
                AccessTools.Field(typeof(MobileParty), "_besiegerCampResetStarted")?.SetValue(party, false);
                party.Party?.SetVisualAsDirty();
                DiagnosticLog2.DebugHostOnly("[SIEGE HOLD] ForceResetPartyBesiegerCampState reason=" + reason + " before=" + before + " after=" + DescribeVerboseSiegePartyStateSafe(party));
                DiagnosticLog2.DebugLog("[SIEGE] ForceResetPartyBesiegerCampState party=" + DescribeParty(party) + " reason=" + reason);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.DebugLog("[SIEGE] ForceResetPartyBesiegerCampState failed party=" + DescribeParty(party) + " reason=" + reason + " ex=" + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing for a null settlement, or when the settlement is neither under siege nor
        /// has an event from GetSettlementSiegeEvent. Otherwise it resets each besieger's camp
        /// fields, then finalizes the siege event. If anything throws, it nulls SiegeEvent and
        /// marks the level mask and visuals dirty.
        /// </summary>
        private static void ForceTeardownClientSiege(Settlement settlement, string reason)
        {
            if (settlement == null)
            {
                return;
            }

            if (!settlement.IsUnderSiege && GetSettlementSiegeEvent(settlement) == null)
            {
                return;
            }

            try
            {
                // The ids are copied into an array before FinalizeSiegeEvent changes the siege.
                // Each id is found by a linear search of MobileParty.All, and an id with no match
                // passes null, which the reset ignores.
                string[] besiegerIds = GetBesiegerPartyIds(settlement.SiegeEvent).ToArray();
                foreach (string besiegerId in besiegerIds)
                {
                    ForceResetPartyBesiegerCampState(MobileParty.All.FirstOrDefault(candidate => string.Equals(candidate.StringId, besiegerId, StringComparison.Ordinal)), "teardown " + settlement.StringId + ": " + reason);
                }

                settlement.FinalizeSiegeEvent();
                DiagnosticLog2.DebugLog("[SIEGE] ForceTeardownClientSiege settlement=" + settlement.StringId + " reason=" + reason);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.DebugLog("[SIEGE] ForceTeardownClientSiege failed settlement=" + settlement.StringId + " reason=" + reason + " ex=" + ex.Message);
                try
                {
                    settlement.SiegeEvent = null;
                    settlement.Party.SetLevelMaskIsDirty();
                    settlement.Party.SetVisualAsDirty();
                }
                catch (Exception fallbackEx)
                {
                    LogSiegeOperationFailureOnce("force-teardown-client-siege:fallback-clear-siege", fallbackEx, null, settlement, "reason=" + reason + " primary=" + ex.GetType().Name + ":" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Null input gives "[]", and null or empty ids are dropped. Example: "a", "", null, "b"
        /// gives "[a, b]".
        /// </summary>
        private static string FormatPartyIds(IEnumerable<string> ids)
        {
            if (ids == null)
            {
                return "[]";
            }

            return "[" + string.Join(", ", ids.Where(id => !string.IsNullOrEmpty(id))) + "]";
        }

        /// <summary>
        /// Returns "[]" only when both the ids and the refs are empty. Otherwise the items come
        /// from BuildSiegePartyRefItems, joined with "; ".
        /// </summary>
        private static string DescribeSiegePartyRefs(IEnumerable<string> ids, BattlePartyRef[] refs)
        {
            string[] idArray = ids?.ToArray() ?? Array.Empty<string>();
            if (idArray.Length == 0 && (refs == null || refs.Length == 0))
            {
                return "[]";
            }

            return "[" + string.Join("; ", BuildSiegePartyRefItems(refs, idArray).Select(DescribeSiegePartyRef)) + "]";
        }

        private static string DescribeResolvedParties(IEnumerable<string> ids, BattlePartyRef[] refs = null)
        {
            string[] idArray = ids?.ToArray() ?? Array.Empty<string>();
            if (idArray.Length == 0 && (refs == null || refs.Length == 0))
            {
                return "[]";
            }

            // Each item is written as the resolved party's description, or "null" if it cannot be
            // resolved, then a slash, then the ref's own description.
            return "[" + string.Join("; ", BuildSiegePartyRefItems(refs, idArray).Select(item => (TryResolveSiegeParty(item, out MobileParty party, out _) ? DescribeParty(party) : "null") + "/" + DescribeSiegePartyRef(item))) + "]";
        }

        /// <summary>
        /// One-line party summary for logs. The stuck field reports the private camp-reset flag
        /// read by reflection.
        /// </summary>
        private static string DescribeParty(MobileParty party)
        {
            if (party == null)
            {
                return "null";
            }

            string leader = party.LeaderHero?.StringId ?? "null";
            string faction = party.MapFaction?.StringId ?? "null";
            string camp = party.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "none";
            bool stuck = IsPartyBesiegerCampStateStuck(party);
            return $"{party.StringId}(leader={leader}, active={party.IsActive}, faction={faction}, mapEvent={party.MapEvent != null}, camp={camp}, stuck={stuck})";
        }

        /// <summary>
        /// Logs each failure once per key, made of the operation, party id, settlement id and base
        /// exception type. A different message with the same key is not logged again. The lock
        /// guards only the set, and the log line is written outside it.
        /// </summary>
        private static void LogSiegeOperationFailureOnce(string operation, Exception ex, MobileParty party = null, Settlement settlement = null, string details = null)
        {
            Exception baseException = ex.GetBaseException();
            string partyId = party?.StringId ?? "none";
            string settlementId = settlement?.StringId ?? "none";
            string key = operation + "|" + partyId + "|" + settlementId + "|" + baseException.GetType().Name;
            lock (LoggedSiegeOperationFailuresLock)
            {
                if (!LoggedSiegeOperationFailures.Add(key))
                {
                    return;
                }
            }

            string suffix = string.IsNullOrEmpty(details) ? "" : " " + details;
            DiagnosticLog2.DebugLog("[SIEGE WARN] " + operation + " failed party=" + DescribeParty(party) + " settlement=" + settlementId + suffix + " ex=" + baseException.GetType().Name + ":" + baseException.Message);
        }
    }
}
