/*
 * Manages the pre-assault window in which a co-op client may join a siege led by the host's party,
 * and checks whether the client's merged-attacker waiting menu has complete siege data. On the
 * client, opening a siege join menu records the settlement and sends an open packet. The packet is
 * resent every five seconds while the same siege menu stays up. Leaving the menu, being refused or
 * receiving a takeover clears that state and sends a close packet. The host answers open and close
 * packets by acquiring or releasing its own join window, and answers a merge request either with a
 * Declined state or by starting a takeover, which the client acknowledges with a snapshot of its
 * troops. Most entry points check CoopSession.IsHost or IsClient first and return early on the
 * other side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BannerlordTogether.Network;
using HarmonyLib;
using BannerlordTogether.Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using Diagnostics;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether
{
    public partial class SiegeSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Checks on a client that the siege data behind the merged-attacker waiting menu is
        /// complete. It needs a camp leader, at least one usable attacker and defender party, and,
        /// during a merged wait for this settlement or when requireWaitingState is set, both the
        /// main party and the ghost party among the attackers. On failure it logs the first failing
        /// check and returns false; on success it logs only when logWhenOk is set.
        /// </summary>
        private bool TryValidateClientMergedAttackerWaitingMenuInputs(
            Settlement settlement,
            string source,
            bool logWhenOk = false,
            bool requireWaitingState = false)
        {
            // Host and offline sessions pass the check by returning true without inspecting
            // anything.
            if (!CoopSession.IsClient)
            {
                return true;
            }

            string settlementId = settlement.StringId;
            // Falls back to "none" so the detail line stays fully populated when no menu is open.
            string menuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none";
            // These two match flags and the war check below only feed the detail string; none of
            // them affects the result.
            bool playerSiegeMatch = ReferenceEquals(PlayerSiege.PlayerSiegeEvent, settlement.SiegeEvent);
            bool mainPartyCampMatch = ReferenceEquals(MobileParty.MainParty?.BesiegerCamp, settlement.SiegeEvent?.BesiegerCamp);
            BesiegerCamp camp = settlement.SiegeEvent?.BesiegerCamp;
            PartyBase leaderParty = camp?.LeaderParty?.Party;
            TaleWorlds.CampaignSystem.IFaction besiegerFaction = camp?.MapFaction;
            TaleWorlds.CampaignSystem.IFaction settlementFaction = settlement.MapFaction;
            bool besiegerAtWar = besiegerFaction != null && settlementFaction != null &&
                FactionManager.IsAtWarAgainstFaction(besiegerFaction, settlementFaction);

            // The lists start empty so the Any checks below still run, and fail, if enumeration
            // throws.
            List<PartyBase> attackers = new List<PartyBase>();
            List<PartyBase> defenders = new List<PartyBase>();
            string involvedPartyError = string.Empty;
            try
            {
                // A missing camp yields an empty attacker list, which later fails the attacker
                // check instead of throwing.
                attackers = camp?.GetInvolvedPartiesForEventType(MapEvent.BattleTypes.Siege)?.ToList() ?? new List<PartyBase>();
                defenders = settlement.GetInvolvedPartiesForEventType(MapEvent.BattleTypes.Siege)?.ToList()
                    ?? new List<PartyBase>();
            }
            catch (Exception ex)
            {
                // The exception becomes a reason string, so it is reported and logged rather than
                // propagated, and it takes precedence over every other failure reason.
                involvedPartyError = "involved-party-enumeration:" + ex.GetBaseException().Message;
            }

            bool hasCampLeader = leaderParty != null;
            bool hasAttackerInvolvedParty = attackers.Any(IsValidNativeSiegeOverlayParty);
            bool hasDefenderInvolvedParty = defenders.Any(IsValidNativeSiegeOverlayParty);
            // requireWaitingState applies the waiting checks below whatever the waiting fields say.
            bool isClientMergedAttackerWait = requireWaitingState ||
                string.Equals(_clientWaitingMergedSiegeSettlementId, settlementId, StringComparison.Ordinal) ||
                string.Equals(_clientPendingMergedSiegeSettlementId, settlementId, StringComparison.Ordinal);
            // Outside a merged wait this check and the ghost check are forced true, so only the
            // leader and involved-party checks apply. Inside one, the client's own main party and
            // the ghost party must both be in the attacker list, and a null ghost party fails.
            bool hasMainAttacker = !isClientMergedAttackerWait || attackers.Any(p => p.IsMobile && p.MobileParty == MobileParty.MainParty);
            MobileParty ghostAttacker = isClientMergedAttackerWait ? FindGhostParty() : null;
            bool hasGhostAttacker = !isClientMergedAttackerWait ||
                (ghostAttacker != null && attackers.Any(p => p.IsMobile && p.MobileParty == ghostAttacker));

            bool defenderPartiesCoherent = string.IsNullOrEmpty(involvedPartyError) &&
                hasCampLeader &&
                hasAttackerInvolvedParty &&
                hasDefenderInvolvedParty &&
                hasMainAttacker &&
                hasGhostAttacker;

            // Records the raw inputs, with flags as 1 or 0 and militia to one decimal, so a single
            // log line shows why the check passed or failed.
            string detail =
                "settlement=" + settlementId +
                " source=" + source +
                " currentMenu=" + menuId +
                " " + string.Format(
                    "playerSiegeMatch={0} mainPartyCampMatch={1} ",
                    playerSiegeMatch ? 1 : 0,
                    mainPartyCampMatch ? 1 : 0) +
                "besiegerFaction=" + (besiegerFaction?.StringId ?? "none") +
                " settlementFaction=" + (settlementFaction?.StringId ?? "none") +
                " " + string.Format("besiegerAtWar={0} ", besiegerAtWar ? 1 : 0) +
                string.Format("mainAttacker={0} ghostAttacker={1} ", hasMainAttacker ? 1 : 0, hasGhostAttacker ? 1 : 0) +
                "leader=" + DescribePartyBaseForNativeOverlay(leaderParty) +
                " attackers=" + DescribePartyBaseListForNativeOverlay(attackers) +
                " defenders=" + DescribePartyBaseListForNativeOverlay(defenders) +
                " garrison=" + DescribeDefenderMobilePartyForNativeOverlay(((Fief)settlement.Town)?.GarrisonParty, besiegerFaction) +
                " militiaParty=" + DescribeDefenderMobilePartyForNativeOverlay(((PartyComponent)settlement.MilitiaPartyComponent)?.MobileParty, besiegerFaction) +
                " " + string.Format("militia={0:F1}", settlement.Militia);

            if (!defenderPartiesCoherent)
            {
                // Only the first failing check in this order is reported. For example, a missing
                // camp leader hides a missing defender party, because the chain stops at the first
                // false test.
                string reason = !string.IsNullOrEmpty(involvedPartyError)
                    ? involvedPartyError
                    : !hasCampLeader
                        ? "missing-camp-leader"
                        : !hasAttackerInvolvedParty
                            ? "missing-attacker-involved-party"
                            : !hasDefenderInvolvedParty
                                ? "missing-defender-involved-party"
                                : !hasMainAttacker
                                    ? "missing-main-attacker"
                                    : "missing-ghost-attacker";
                LogClientMergedAttackerWaitCoherence(settlementId, false, reason, detail);
                return false;
            }

            // Success is logged only on request, and still goes through the same per-key throttle
            // as failures.
            if (logWhenOk)
            {
                LogClientMergedAttackerWaitCoherence(settlementId, true, "ready", detail);
            }

            return true;
        }

        /// <summary>
        /// Throttles coherence logs per settlement and outcome. The key is the settlement id plus
        /// "ready" or the failure reason, and each key logs at most once every five seconds. For
        /// example, a missing-ghost-attacker entry logged at t=0 is suppressed at t=3 and logged
        /// again at t=5, while a different reason for the same settlement logs at once.
        /// </summary>
        private void LogClientMergedAttackerWaitCoherence(string settlementId, bool ready, string reason, string detail)
        {
            string key = settlementId + ":" + (ready ? "ready" : reason);
            DateTime now = DateTime.UtcNow;
            if (_nextClientMergedAttackerWaitCoherenceLogUtc.TryGetValue(key, out DateTime nextLog) && now < nextLog)
            {
                return;
            }

            // The next allowed time is stored before writing the log; entries are not removed
            // here, so one stays for each key seen.
            _nextClientMergedAttackerWaitCoherenceLogUtc[key] = now.AddSeconds(5.0);
            DiagnosticLog2.LogHostOnly(
                string.Format("[MERGED SIEGE] Client: attacker wait native menu coherence ready={0} ", ready ? 1 : 0) +
                "reason=" + reason + " " + detail);
        }

        /// <summary>
        /// A party counts only when it is non-null, active and has at least one healthy member, so
        /// a party made up only of wounded troops is rejected.
        /// </summary>
        private static bool IsValidNativeSiegeOverlayParty(PartyBase party)
        {
            if (party == null)
            {
                return false;
            }

            if (!party.IsActive)
            {
                return false;
            }

            return party.NumberOfHealthyMembers > 0;
        }

        /// <summary>
        /// Formats parties as a bracketed, semicolon-separated list; null gives "[]", the same
        /// output as an empty list.
        /// </summary>
        private static string DescribePartyBaseListForNativeOverlay(IEnumerable<PartyBase> parties)
        {
            if (parties == null)
            {
                return "[]";
            }

            return "[" + string.Join("; ", parties.Select(DescribePartyBaseForNativeOverlay)) + "]";
        }

        /// <summary>
        /// Builds a one-line summary for logs. The id falls back from the party id to the mobile
        /// party's id, then the settlement's, then "unknown"; the roster count reads 0 when there
        /// is no roster.
        /// </summary>
        private static string DescribePartyBaseForNativeOverlay(PartyBase party)
        {
            if (party == null)
            {
                return "null";
            }

            string id = party.Id ??
                        (party.MobileParty as MBObjectBase)?.StringId ??
                        (party.Settlement as MBObjectBase)?.StringId ??
                        "unknown";
            string mobileId = (party.MobileParty as MBObjectBase)?.StringId ?? "none";
            string leaderId = (party.LeaderHero as MBObjectBase)?.StringId ?? party.MobileParty?.LeaderHero?.StringId ?? "none";
            bool active = party.IsActive;
            return string.Format("{0}(mobile={1},leader={2},active={3},", id, mobileId, leaderId, active ? 1 : 0) +
                   string.Format("healthy={0},roster={1})", party.NumberOfHealthyMembers, party.MemberRoster?.TotalManCount ?? 0);
        }

        /// <summary>
        /// Like the party summary, but for a garrison or militia party, adding its current
        /// settlement, its faction and whether that faction is at war with the besieger. The war
        /// flag is 0 when either faction is missing.
        /// </summary>
        private static string DescribeDefenderMobilePartyForNativeOverlay(
            MobileParty party,
            TaleWorlds.CampaignSystem.IFaction besiegerFaction)
        {
            if (party == null)
            {
                return "null";
            }

            var partyFaction = party.MapFaction;
            bool atWarWithBesieger = partyFaction != null && besiegerFaction != null &&
                FactionManager.IsAtWarAgainstFaction(partyFaction, besiegerFaction);
            return (party.StringId ?? "none") +
                   "(currentSettlement=" + (party.CurrentSettlement?.StringId ?? "none") + "," +
                   string.Format("active={0},faction={1},", party.IsActive ? 1 : 0, partyFaction?.StringId ?? "none") +
                   string.Format("atWarWithBesieger={0},healthy={1},", atWarWithBesieger ? 1 : 0, party.Party?.NumberOfHealthyMembers ?? 0) +
                   string.Format("roster={0})", party.MemberRoster?.TotalManCount ?? 0);
        }

        /// <summary>
        /// Runs when a pre-assault siege join menu opens. The settlement comes from the current
        /// settlement, then the encounter settlement, then SiegeContext, and nothing happens unless
        /// it is a fortification under siege. The host acquires its own window, and the client
        /// announces its window to the host once per settlement.
        /// </summary>
        internal void NotePreAssaultSiegeJoinWindowOpened(string source)
        {
            Settlement settlement = Settlement.CurrentSettlement ?? PlayerEncounter.EncounterSettlement ?? SiegeContext.FindCurrentSettlement();
            if (settlement == null || !settlement.IsFortification || settlement.SiegeEvent == null)
            {
                return;
            }

            string settlementId = settlement.StringId;
            bool isActiveAssaultWindow = IsSettlementActiveSiegeAssault(settlement);
            // Falls back to the join menu id so the window always records a menu.
            string menuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "join_siege_event";

            if (CoopSession.IsHost)
            {
                // The host reacts only when its ghost party besieges this same settlement; any
                // other siege menu is ignored.
                var ghostSettlement = FindGhostParty()?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement;
                if (!string.Equals(ghostSettlement?.StringId, settlementId, StringComparison.Ordinal))
                {
                    return;
                }

                // The host takes no window during an active assault; only the pre-assault phase
                // acquires one here.
                if (!isActiveAssaultWindow)
                {
                    AcquireHostPreAssaultSiegeJoinWindow(
                        settlementId,
                        MergedSiegeMode.Attacker,
                        false,
                        menuId,
                        source);
                }

                return;
            }

            if (!CoopSession.IsClient)
            {
                return;
            }

            // A client already waiting for the merged assault keeps that state and sends nothing.
            if (ShouldClientStayWaitingForMergedSiegeAssault(settlementId))
            {
                return;
            }

            if (!IsClientRemoteHostSiegeJoinCandidate(settlementId))
            {
                return;
            }

            // A window already open for this settlement is not announced again; periodic resends
            // happen in RefreshClientPreAssaultSiegeJoinWindow.
            if (string.Equals(_clientPreAssaultSiegeJoinWindowSettlementId, settlementId, StringComparison.Ordinal))
            {
                return;
            }

            // The recorded menu id is later compared with the live menu to detect that the player
            // left, and the first resend is due five seconds after opening.
            _clientPreAssaultSiegeJoinWindowSettlementId = settlementId;
            _clientPreAssaultSiegeJoinWindowMenuId = menuId;
            _clientPreAssaultSiegeJoinWindowNextRefreshUtc = DateTime.UtcNow.AddSeconds(5.0);
            // The open packet is sent even during an active assault; HandleSiegeJoinWindow on the
            // host drops such windows.
            SendSiegeJoinWindow(settlementId, true, isActiveAssaultWindow, menuId, source);
        }

        /// <summary>
        /// Runs when the join menu closes. The settlement id falls back to the one the client
        /// recorded on opening, and an empty id ends the call.
        /// </summary>
        internal void NotePreAssaultSiegeJoinWindowClosed(string source)
        {
            Settlement settlement = Settlement.CurrentSettlement ??
                                      PlayerEncounter.EncounterSettlement ??
                                      SiegeContext.FindCurrentSettlement();
            string settlementId = settlement?.StringId ?? _clientPreAssaultSiegeJoinWindowSettlementId ?? string.Empty;
            if (string.IsNullOrEmpty(settlementId))
            {
                return;
            }

            if (CoopSession.IsHost)
            {
                ReleaseHostPreAssaultSiegeJoinWindow(settlementId, source);
                // Unless the session is paused, the host then unlocks time control and resumes
                // unstoppable play, or unstoppable fast-forward when the session is in
                // fast-forward.
                if (!CoopSession.IsPaused && Campaign.Current != null)
                {
                    Campaign.Current.SetTimeControlModeLock(false);
                    Campaign.Current.TimeControlMode = CoopSession.IsFastForward
                        ? CampaignTimeControlMode.UnstoppableFastForward
                        : CampaignTimeControlMode.UnstoppablePlay;
                }
                return;
            }

            if (CoopSession.IsClient)
            {
                ClearClientPreAssaultSiegeJoinWindow(sendClose: true, source);
            }
        }

        /// <summary>
        /// Keeps the client's open window announced. If the live menu is not a siege menu or
        /// differs from the one recorded on opening, the window is closed and a close packet sent.
        /// Otherwise the open packet is resent at most every five seconds, with a freshly computed
        /// active-assault flag.
        /// </summary>
        private void RefreshClientPreAssaultSiegeJoinWindow(string source)
        {
            if (!CoopSession.IsClient || string.IsNullOrEmpty(_clientPreAssaultSiegeJoinWindowSettlementId))
            {
                return;
            }

            // A missing menu becomes an empty id, which fails the siege-menu test and closes the
            // window.
            string menuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? string.Empty;
            if (!SiegeContext.IsSiegeMenu(menuId) ||
                !string.Equals(menuId, _clientPreAssaultSiegeJoinWindowMenuId, StringComparison.Ordinal))
            {
                ClearClientPreAssaultSiegeJoinWindow(sendClose: true, source);
                return;
            }

            if (DateTime.UtcNow < _clientPreAssaultSiegeJoinWindowNextRefreshUtc)
            {
                return;
            }

            string settlementId = _clientPreAssaultSiegeJoinWindowSettlementId;
            // The deadline is measured from this resend. For example, a window opened at t=0 and
            // refreshed at t=6 next resends at or after t=11.
            _clientPreAssaultSiegeJoinWindowNextRefreshUtc = DateTime.UtcNow.AddSeconds(5.0);
            bool isActiveAssaultWindow = IsSettlementActiveSiegeAssault(Settlement.Find(settlementId));
            SendSiegeJoinWindow(settlementId, true, isActiveAssaultWindow, menuId, "join-window-refresh");
        }

        /// <summary>
        /// Clears all three window fields and then, if asked, sends the close packet. The id and
        /// menu are copied first because the packet needs them. With no open window it does
        /// nothing, so repeated clears send only one close.
        /// </summary>
        private void ClearClientPreAssaultSiegeJoinWindow(bool sendClose, string reason)
        {
            if (!CoopSession.IsClient || string.IsNullOrEmpty(_clientPreAssaultSiegeJoinWindowSettlementId))
            {
                return;
            }

            string settlementId = _clientPreAssaultSiegeJoinWindowSettlementId;
            string menuId = _clientPreAssaultSiegeJoinWindowMenuId ?? "";
            _clientPreAssaultSiegeJoinWindowSettlementId = null;
            _clientPreAssaultSiegeJoinWindowMenuId = null;
            _clientPreAssaultSiegeJoinWindowNextRefreshUtc = DateTime.MinValue;

            if (sendClose)
            {
                SendSiegeJoinWindow(settlementId, false, false, menuId, reason);
            }
        }

        /// <summary>
        /// Always sends Attacker mode and puts an empty string in the packet for a null menu or
        /// source. With no client connection the null-conditional skips the send, but the log line
        /// is still written.
        /// </summary>
        private static void SendSiegeJoinWindow(
            string settlementId,
            bool isOpen,
            bool isActiveAssaultWindow,
            string menuId,
            string source)
        {
            var packet = new SiegeJoinWindowPacket
            {
                SettlementStringId = settlementId,
                Mode = MergedSiegeMode.Attacker,
                IsOpen = isOpen,
                IsActiveAssaultWindow = isActiveAssaultWindow,
                MenuId = menuId ?? "",
                Source = source ?? ""
            };
            CoopSession.Client?.SendRaw(PacketSerializer.SerializeSiegeJoinWindow(packet));
            DiagnosticLog2.LogHostOnly(
                "[SIEGE JOIN] ClientWindow " +
                (isOpen ? "Open" : "Close") +
                " settlement=" + settlementId + " " +
                string.Format("phase=pre-assault activeAssault={0} menu={1} source={2}", isActiveAssaultWindow, menuId ?? "none", source));
        }

        /// <summary>
        /// A client may join when IsClientMergedSiegeSuppressed reports this settlement, or when
        /// the ghost party's besieger camp targets this same settlement. A non-client or an empty
        /// id gives false.
        /// </summary>
        private bool IsClientRemoteHostSiegeJoinCandidate(string settlementId)
        {
            if (!CoopSession.IsClient || string.IsNullOrEmpty(settlementId))
            {
                return false;
            }

            if (IsClientMergedSiegeSuppressed(settlementId))
            {
                return true;
            }

            var ghostSettlement = FindGhostParty()?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement;
            return string.Equals(ghostSettlement?.StringId, settlementId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Handles the player choosing the join option in a pre-assault siege menu. It returns true
        /// when the choice was handled here and false otherwise, finding the settlement the same
        /// way as the window methods.
        /// </summary>
        internal bool TryHandlePreAssaultSiegeJoinMenuConsequence(string source)
        {
            Settlement settlement = Settlement.CurrentSettlement ??
                                      PlayerEncounter.EncounterSettlement ??
                                      SiegeContext.FindCurrentSettlement();
            if (settlement == null || !settlement.IsFortification || settlement.SiegeEvent == null)
            {
                return false;
            }

            string settlementId = settlement.StringId;
            bool isActiveAssaultWindow = IsSettlementActiveSiegeAssault(settlement);

            if (CoopSession.IsHost)
            {
                // The host can start a takeover only of its own ghost-party siege, and never
                // during an active assault.
                var ghostSettlement = FindGhostParty()?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement;
                if (!string.Equals(ghostSettlement?.StringId, settlementId, StringComparison.Ordinal) ||
                    isActiveAssaultWindow)
                {
                    return false;
                }

                string declineReason;
                // A host-side refusal is only logged, and returning false leaves the menu choice
                // unhandled.
                if (!CanBeginMergedSiege(settlementId, MergedSiegeMode.Attacker, out declineReason))
                {
                    DiagnosticLog2.LogHostOnly(
                        "[SIEGE JOIN] HostDeclined settlement=" + settlementId +
                        " phase=pre-assault reason=" + declineReason + " source=" + source);
                    return false;
                }

                BeginHostMergedSiegeTakeover(settlementId, MergedSiegeMode.Attacker, source);
                return true;
            }

            if (!CoopSession.IsClient)
            {
                return false;
            }

            // A client already waiting for the merged assault gets its waiting menu restored, and
            // the choice counts as handled.
            if (ShouldClientStayWaitingForMergedSiegeAssault(settlementId))
            {
                TryRestoreClientMergedAttackerWaitingMenu(settlementId, source);
                return true;
            }

            if (!IsClientRemoteHostSiegeJoinCandidate(settlementId))
            {
                return false;
            }

            // Joining during an active assault is refused on the client before any request goes
            // out: the player is told, a window close is sent and the join encounter is closed.
            if (isActiveAssaultWindow)
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Joining an active siege battle is not ready yet. Wait for this assault to finish.",
                    Color.FromUint(2863311615u)));
                DiagnosticLog2.LogHostOnly(
                    "[SIEGE JOIN] ClientDeclined settlement=" + settlementId +
                    " phase=active-assault reason=unsupported-active-assault source=" + source);
                ClearClientPreAssaultSiegeJoinWindow(sendClose: true, "active-assault-unsupported");
                TryCloseClientUnsupportedActiveAssaultJoinEncounter(settlementId, source);
                return true;
            }

            string declineReason2;
            // A local refusal also closes the window, using the decline reason as the close source
            // so the host log shows it.
            if (!CanClientRequestMergedSiege(settlementId, out declineReason2))
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Could not join that siege right now.",
                    Color.FromUint(2863311615u)));
                DiagnosticLog2.LogHostOnly(
                    "[SIEGE JOIN] ClientDeclined settlement=" + settlementId +
                    " phase=pre-assault reason=" + declineReason2 + " source=" + source);
                ClearClientPreAssaultSiegeJoinWindow(sendClose: true, declineReason2);
                return true;
            }

            // The pending fields are set before sending;
            // TryValidateClientMergedAttackerWaitingMenuInputs treats a pending id for a
            // settlement as a merged wait.
            _clientPendingMergedSiegeSettlementId = settlementId;
            _clientPendingMergedSiegeMode = MergedSiegeMode.Attacker;
            // AllowActiveAssault is always false on this path, in line with the active-assault
            // refusal above, and the host declines any request that sets it.
            var request = new MergedSiegeRequestPacket
            {
                SettlementStringId = settlementId,
                Mode = MergedSiegeMode.Attacker,
                AllowActiveAssault = false,
                Source = source
            };
            CoopSession.Client?.SendRaw(PacketSerializer.SerializeMergedSiegeRequest(request));
            LogShadowObservation(
                "client-merge-request",
                settlementId,
                MergedSiegeMode.Attacker,
                "host-should-open-pending-takeover",
                "request-sent",
                source);
            // The close packet is sent after the request, using "request-sent" as its source.
            ClearClientPreAssaultSiegeJoinWindow(sendClose: true, "request-sent");
            InformationManager.DisplayMessage(new InformationMessage(
                "[BT] Requested to join the host's siege under their command.",
                Colors.Yellow));
            DiagnosticLog2.LogHostOnly(
                "[SIEGE JOIN] RequestSent settlement=" + settlementId +
                " side=Attacker phase=pre-assault menu=" +
                (Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none") +
                " source=" + source);
            return true;
        }

        /// <summary>
        /// Host handler for a client's window packet. An open packet for a pre-assault window
        /// acquires the host's window in the packet's mode. An open packet during an active assault
        /// is logged and dropped, and a close packet releases the window with a source prefixed by
        /// client-window-close.
        /// </summary>
        public void HandleSiegeJoinWindow(byte[] data)
        {
            if (!CoopSession.IsHost)
            {
                return;
            }

            var packet = PacketSerializer.DeserializeSiegeJoinWindow(data);
            string settlementId = packet.SettlementStringId ?? "";
            if (string.IsNullOrEmpty(settlementId))
            {
                return;
            }

            if (packet.IsOpen)
            {
                if (packet.IsActiveAssaultWindow)
                {
                    DiagnosticLog2.LogHostOnly(
                        "[SIEGE JOIN] HostWindowIgnored settlement=" + settlementId +
                        " phase=active-assault reason=no-pre-assault-freeze menu=" + (packet.MenuId ?? "none") +
                        " source=" + (packet.Source ?? "none"));
                    return;
                }

                // IsActiveAssaultWindow is always false at this point, because the true case
                // returned above.
                AcquireHostPreAssaultSiegeJoinWindow(
                    settlementId,
                    packet.Mode,
                    packet.IsActiveAssaultWindow,
                    packet.MenuId,
                    packet.Source);
                return;
            }

            ReleaseHostPreAssaultSiegeJoinWindow(settlementId, "client-window-close:" + (packet.Source ?? "none"));
        }

        /// <summary>
        /// Host handler for a client's merge request. After the mode and active-assault checks, an
        /// accepted request starts the takeover, with the source defaulting to client-request when
        /// the packet has none.
        /// </summary>
        public void HandleMergedSiegeRequest(byte[] data)
        {
            if (!CoopSession.IsHost)
            {
                return;
            }

            var packet = PacketSerializer.DeserializeMergedSiegeRequest(data);
            string settlementId = packet.SettlementStringId ?? "";
            if (string.IsNullOrEmpty(settlementId))
            {
                return;
            }

            MergedSiegeMode mode = packet.Mode;
            // Only the Attacker and DefenderInsideSettlement modes are accepted. Every decline
            // path tells the client the siege state is Declined and releases the host's join
            // window.
            if (mode != MergedSiegeMode.Attacker && mode != MergedSiegeMode.DefenderInsideSettlement)
            {
                DiagnosticLog2.LogHostOnly($"[SIEGE JOIN] HostDeclined settlement={settlementId} phase=pre-assault reason=unsupported-mode:{mode} source={(packet.Source ?? "none")}");
                SendMergedSiegeState(settlementId, mode, MergedSiegeStateKind.Declined, "unspecified");
                ReleaseHostPreAssaultSiegeJoinWindow(settlementId, "unsupported-mode");
                return;
            }

            // A request that sets AllowActiveAssault is declined whatever the siege state.
            if (packet.AllowActiveAssault)
            {
                DiagnosticLog2.LogHostOnly(
                    "[SIEGE JOIN] HostDeclined settlement=" + settlementId +
                    " phase=active-assault reason=unsupported-active-assault source=" + (packet.Source ?? "none"));
                SendMergedSiegeState(settlementId, mode, MergedSiegeStateKind.Declined, "unspecified");
                ReleaseHostPreAssaultSiegeJoinWindow(settlementId, "active-assault-unsupported");
                return;
            }

            string declineReason;
            // CanBeginMergedSiege decides acceptance. Its reason goes to the log and to the window
            // release, while the client only receives the Declined state with the reason
            // "unspecified".
            if (!CanBeginMergedSiege(settlementId, mode, out declineReason))
            {
                DiagnosticLog2.LogHostOnly($"[MERGED SIEGE] Host: declined client merge request settlement={settlementId} reason={declineReason}");
                DiagnosticLog2.LogHostOnly("[SIEGE JOIN] HostDeclined settlement=" + settlementId + " phase=pre-assault reason=" + declineReason + " source=" + (packet.Source ?? "none"));
                SendMergedSiegeState(settlementId, mode, MergedSiegeStateKind.Declined, "unspecified");
                ReleaseHostPreAssaultSiegeJoinWindow(settlementId, declineReason);
                return;
            }

            DiagnosticLog2.LogHostOnly($"[MERGED SIEGE] Host: accepted client merge request settlement={settlementId}");
            BeginHostMergedSiegeTakeover(settlementId, mode, string.IsNullOrEmpty(packet.Source) ? "client-request" : packet.Source);
        }

        /// <summary>
        /// Client handler for the host's takeover notice. It records the takeover as pending,
        /// closes its own join window, gives up siege control for the settlement if the settlement
        /// is found, and acknowledges with a snapshot of its troop roster.
        /// </summary>
        public void HandleMergedSiegeTakeover(byte[] data)
        {
            if (!CoopSession.IsClient)
            {
                return;
            }

            var packet = PacketSerializer.DeserializeMergedSiegeTakeover(data);
            string settlementId = packet.SettlementStringId ?? "";
            if (string.IsNullOrEmpty(settlementId))
            {
                return;
            }

            // A takeover that arrives during a battle or simulation is dropped without an ack.
            if (IsBattleOrSimulationActive())
            {
                DiagnosticLog2.LogHostOnly($"[MERGED SIEGE] Client: ignoring takeover settlement={settlementId} reason=battle-or-sim-active");
                return;
            }

            _clientPendingMergedSiegeSettlementId = settlementId;
            // The host's mode overwrites whatever mode the client recorded when it sent its
            // request.
            _clientPendingMergedSiegeMode = packet.Mode;
            ClearClientPreAssaultSiegeJoinWindow(sendClose: true, "takeover-received");
            InformationManager.DisplayMessage(new InformationMessage(
                "[BT] Host is taking command of this siege.",
                Colors.Yellow));

            // An unknown settlement id skips giving up siege control, but the ack is still sent.
            Settlement settlement = Settlement.Find(settlementId);
            if (settlement != null)
            {
                ExitClientSiegeAuthorityForMergedTakeover(settlement, packet.Mode);
            }

            TroopRosterSnapshot troopSnapshot = BuildClientTroopSnapshot();
            var ack = new MergedSiegeTakeoverAckPacket
            {
                SettlementStringId = settlementId,
                Mode = packet.Mode,
                ClientTroopRoster = troopSnapshot
            };
            CoopSession.Client?.SendRaw(PacketSerializer.SerializeMergedSiegeTakeoverAck(ack));
            // troopTypes counts the snapshot's troop type ids and logs 0 when that array is null.
            DiagnosticLog2.LogHostOnly(
                $"[MERGED SIEGE] Client: sent takeover ack settlement={settlementId} " +
                $"mode={packet.Mode} troopTypes={troopSnapshot.TroopTypeIds?.Length ?? 0} reason={packet.Reason ?? "none"}");
        }
    }
}
