/*
 * Works out what happens after a merged siege and keeps client siege state in line with the host.
 * On the host, SendMergedSiegeAftermath decides whether the defenders held or were captured, then
 * broadcasts the owner change (if any), a town refresh and a MergedSiegeAftermathPacket, and then
 * tidies the ghost party's settlement and camp state. On the client, the helpers rebuild the
 * settlement encounter and menu from that packet. They also create and clear ghost-led visual
 * sieges and apply siege-start and wall snapshot packets. Two shared collections link these paths:
 * _activeSiegeSnapshots, and _clientGhostVisualSnapshotIds, which marks snapshots that only back a
 * ghost visual. TryApplySiegeStartOnClient returns false to ask for a retry and uses
 * _clientSiegeStartPreflightDeferredUntilUtc to space those retries out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ScreenSystem;
using BannerlordTogether.Network;
using BannerlordTogether.Diagnostics;
using Authority;
using Diagnostics;
using Helpers;

namespace BannerlordTogether
{
    public partial class SiegeSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Host-only aftermath builder for a finished merged siege. It gathers capture evidence
        /// from several sources: the owner clan, the main hero's prisoner state, the current menu,
        /// the ghost leader and the recorded battle outcome. From that evidence it picks one
        /// aftermath kind and sends the packets that let clients apply the same result.
        /// </summary>
        private void SendMergedSiegeAftermath(
            Settlement settlement,
            MergedSiegeMode mode,
            string originalOwnerClanId,
            uint completedBattleId)
        {
            // Clients and a null settlement do nothing, so only the host can send an aftermath.
            if (!CoopSession.IsHost || settlement == null)
                return;

            // A missing town or owner clan becomes an empty string, so the ordinal comparison
            // below never sees null.
            string currentOwnerClanId = settlement.Town?.OwnerClan?.StringId ?? string.Empty;
            // An owner change only counts when the original owner is known. For example, "a" to
            // "b" is a change, while an empty original never is, even if the settlement now has an
            // owner.
            bool ownerChanged = !string.IsNullOrEmpty(originalOwnerClanId) &&
                                !string.Equals(originalOwnerClanId, currentOwnerClanId, StringComparison.Ordinal);
            // The current menu id is later used as capture evidence ("prisoner_wait") and as a
            // menu to keep in DetermineHostMergedDefenseAftermathMenuId.
            string currentMenuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? string.Empty;
            MobileParty ghostParty = FindGhostParty();
            bool capturedLocalPlayer = false;
            string winnerPartyId = string.Empty;
            // The outcome is looked up by the completed battle id. If BattleSyncBehavior.Instance
            // is null, the call is skipped, hasOutcome is false, and the out values keep their
            // defaults of false and empty.
            bool hasOutcome = BattleSyncBehavior.Instance?.TryGetLastMergedClientBattleOutcome(
                completedBattleId,
                out capturedLocalPlayer,
                out winnerPartyId) ?? false;
            bool clientCaptured = Hero.MainHero?.IsPrisoner == true ||
                                  string.Equals(currentMenuId, "prisoner_wait", StringComparison.Ordinal);
            // && binds tighter than ||, so the recorded outcome only counts as ghost capture when
            // an outcome was found and it says the local player was captured.
            bool ghostCaptured = ghostParty?.LeaderHero?.IsPrisoner == true ||
                                 hasOutcome && capturedLocalPlayer;
            // Only DefenderInsideSettlement mode can produce DefendersCaptured, so Attacker mode
            // always reports DefenderHeldSettlement even when the owner changed.
            bool defendersCaptured = mode == MergedSiegeMode.DefenderInsideSettlement &&
                                     (ownerChanged || clientCaptured || ghostCaptured);
            MergedSiegeAftermathKind aftermathKind = defendersCaptured
                ? MergedSiegeAftermathKind.DefendersCaptured
                : MergedSiegeAftermathKind.DefenderHeldSettlement;
            // This is logged before ghostCaptured is adjusted below, so the log shows the kind but
            // not the final prisoner flag.
            LogShadowObservation(
                "send-aftermath",
                settlement.StringId,
                mode,
                "client-should-apply-aftermath",
                aftermathKind.ToString(),
                "SendMergedSiegeAftermath");

            // Captured defenders imply a captured ghost. This forces IsMainHeroPrisoner to true,
            // ShouldEnterSettlement to false and the menu to prisoner_wait.
            if (!ghostCaptured && defendersCaptured)
                ghostCaptured = true;

            // The winner is found by a linear ordinal StringId match over all mobile parties. With
            // no id, or no match, it is null.
            MobileParty winnerParty = !string.IsNullOrEmpty(winnerPartyId)
                ? Campaign.Current?.MobileParties.FirstOrDefault(p =>
                    string.Equals(p.StringId, winnerPartyId, StringComparison.Ordinal))
                : null;
            // The captor fallback order is: the ghost leader's captor party, then the battle
            // winner, then the main hero's captor party, then the settlement's last attacker. The
            // first non-null one is used.
            MobileParty captorParty = ghostParty?.LeaderHero?.PartyBelongedToAsPrisoner?.MobileParty ??
                                      winnerParty ??
                                      Hero.MainHero?.PartyBelongedToAsPrisoner?.MobileParty ??
                                      settlement.LastAttackerParty;
            // ghostCaptured is passed as the clientCaptured argument, so any captured case here
            // resolves to prisoner_wait.
            string aftermathMenuId = DetermineHostMergedDefenseAftermathMenuId(
                settlement,
                currentMenuId,
                aftermathKind,
                ghostCaptured);

            // Broadcast the owner change before the merged aftermath packet.
            if (ownerChanged && !string.IsNullOrEmpty(currentOwnerClanId))
            {
                // No capturer hero or detail is sent. MapsToLocalPlayerClan is judged on the host,
                // against the host's own player clan.
                var ownerPkt = new SettlementOwnerChangedPacket
                {
                    SettlementStringId = settlement.StringId,
                    NewOwnerClanStringId = currentOwnerClanId,
                    CapturerHeroStringId = string.Empty,
                    Detail = 0,
                    MapsToLocalPlayerClan = settlement.Town?.OwnerClan == Clan.PlayerClan
                };
                // This owner-change packet goes out before the town refresh and the aftermath
                // packet.
                CoopSession.Server?.BroadcastRawReliable(PacketSerializer.SerializeSettlementOwnerChanged(ownerPkt));
            }

            // Owner evidence is only carried by the town refresh when no separate owner-change
            // packet was sent above.
            TryBroadcastTownRefresh(
                settlement.StringId,
                $"merged-siege-aftermath:{aftermathKind}",
                broadcastOwnerEvidence: !ownerChanged);

            // The client applies the aftermath from these flags. It always refreshes town state
            // and always clears the siege event, and it refreshes owner state only when the owner
            // changed.
            var pkt = new MergedSiegeAftermathPacket
            {
                SettlementId = settlement.StringId,
                Mode = mode,
                AftermathKind = aftermathKind,
                AftermathMenuId = aftermathMenuId,
                NewOwnerClanId = currentOwnerClanId,
                MapsToLocalPlayerClan = settlement.Town?.OwnerClan == Clan.PlayerClan,
                ShouldRefreshTownState = true,
                ShouldRefreshOwnerState = ownerChanged,
                ShouldClearSiegeEvent = true,
                ShouldEnterSettlement = !ghostCaptured && aftermathKind == MergedSiegeAftermathKind.DefenderHeldSettlement,
                IsMainHeroPrisoner = ghostCaptured,
                CaptorPartyRef = captorParty == null ? default : BattleSyncBehavior.BuildPartyRef(captorParty)
            };

            // The packet is sent before the host cleanup, because the cleanup reads the kind from
            // the packet just sent.
            CoopSession.Server?.BroadcastRawReliable(PacketSerializer.SerializeMergedSiegeAftermath(pkt));
            CleanupHostMergedDefenseGhostState(settlement, pkt);
            DiagnosticLog2.WriteLine(
                $"[MERGED SIEGE] Host: sent aftermath settlement={settlement.StringId} mode={mode} " +
                $"kind={aftermathKind} menu={aftermathMenuId} ownerChanged={ownerChanged} prisoner={ghostCaptured}");
        }

        /// <summary>
        /// Picks the menu a client should show after a merged defense. Capture wins over everything
        /// else. Next, a current menu of siege_attacker_left, siege_attacker_defeated or
        /// prisoner_wait is kept as is. Otherwise a held settlement maps to its interior menu, and
        /// any other case gets an empty id, which clients skip. From SendMergedSiegeAftermath a
        /// DefendersCaptured kind always arrives with clientCaptured true, so it never reaches the
        /// empty-string branch.
        /// </summary>
        private static string DetermineHostMergedDefenseAftermathMenuId(
            Settlement settlement,
            string currentMenuId,
            MergedSiegeAftermathKind aftermathKind,
            bool clientCaptured)
        {
            if (clientCaptured)
                return "prisoner_wait";

            if (string.Equals(currentMenuId, "siege_attacker_left", StringComparison.Ordinal) ||
                string.Equals(currentMenuId, "siege_attacker_defeated", StringComparison.Ordinal) ||
                string.Equals(currentMenuId, "prisoner_wait", StringComparison.Ordinal))
            {
                return currentMenuId;
            }

            return aftermathKind == MergedSiegeAftermathKind.DefenderHeldSettlement
                ? GetSettlementInteriorMenuId(settlement)
                : string.Empty;
        }

        /// <summary>
        /// Brings the host's ghost party in line with the aftermath it just sent. It detaches the
        /// ghost from any besieger camp, then either removes it from the lost settlement or places
        /// it inside the held one. With no ghost party it does nothing.
        /// </summary>
        private void CleanupHostMergedDefenseGhostState(
            Settlement settlement,
            MergedSiegeAftermathPacket pkt)
        {
            MobileParty ghost = FindGhostParty();
            if (ghost == null)
                return;

            // The ghost is detached for every aftermath kind, before any settlement change.
            DetachPartyFromBesiegerCamp(
                ghost,
                $"merged-aftermath {settlement.StringId}:{pkt.AftermathKind}");

            // If the defenders did not hold, the ghost is pulled out only when it is currently
            // inside this very settlement; a ghost elsewhere is left where it is.
            if (pkt.AftermathKind != MergedSiegeAftermathKind.DefenderHeldSettlement)
            {
                if (string.Equals(ghost.CurrentSettlement?.StringId, settlement.StringId, StringComparison.Ordinal))
                {
                    // The leave action runs inside a settlement authority scope. A failure is
                    // logged once and does not stop the forced clear below.
                    using (SettlementAuthority.BeginSettlementScope("SiegeSyncBehavior.CleanupHostMergedDefenseGhostState"))
                    {
                        try
                        {
                            LeaveSettlementAction.ApplyForParty(ghost);
                        }
                        catch (Exception ex)
                        {
                            LogSiegeOperationFailureOnce("merged-defense-cleanup:leave-ghost-settlement", ex, ghost, settlement,
                                $"aftermath={pkt.AftermathKind}");
                        }
                    }

                    try
                    {
                        // CurrentSettlement is cleared directly, even if the leave action already
                        // did so or failed, so the ghost is left outside the settlement either
                        // way. It has its own guard so a failure here still marks the visual
                        // dirty.
                        ghost.CurrentSettlement = null;
                    }
                    catch (Exception ex)
                    {
                        LogSiegeOperationFailureOnce("merged-defense-cleanup:clear-ghost-current-settlement", ex, ghost, settlement,
                            $"aftermath={pkt.AftermathKind}");
                    }
                    ghost.Party.SetVisualAsDirty();
                }
            }
            else
            {
                // For a held settlement the ghost is put back into the settlement state instead of
                // being removed.
                ApplyGhostPartySettlementState(
                    ghost,
                    settlement,
                    $"merged-aftermath {pkt.AftermathKind}");
            }
        }

        /// <summary>
        /// Client side: puts the main party back inside the settlement after an aftermath packet.
        /// It first makes sure a player encounter exists for this settlement, then enters it, then
        /// switches to the packet's menu. Any exception is logged and swallowed, so a failed
        /// restore leaves the current state as is.
        /// </summary>
        private static void TryRestoreClientSettlementAftermath(
            Settlement settlement,
            MergedSiegeAftermathPacket pkt)
        {
            try
            {
                // A new encounter is started when there is none, or when the current one is for a
                // different settlement, so the EnterSettlement call below runs against this
                // settlement's encounter.
                if (PlayerEncounter.Current == null ||
                    !string.Equals(PlayerEncounter.EncounterSettlement?.StringId, settlement.StringId, StringComparison.Ordinal))
                {
                    using (SettlementAuthority.BeginEncounterScope("SiegeSyncBehavior.TryRestoreClientSettlementAftermath"))
                    {
                        // When the main party is in an army, the army leader's party starts the
                        // encounter instead of the main party.
                        EncounterManager.StartSettlementEncounter(
                            MobileParty.MainParty?.Army != null ? MobileParty.MainParty.Army.LeaderParty : MobileParty.MainParty,
                            settlement);
                    }
                }

                // EnterSettlement is skipped when the main hero is already in this settlement, so
                // repeated packets do not enter twice.
                if (!string.Equals(Hero.MainHero.CurrentSettlement?.StringId, settlement.StringId, StringComparison.Ordinal))
                    PlayerEncounter.EnterSettlement();

                // An empty menu id (see DetermineHostMergedDefenseAftermathMenuId) leaves the
                // current menu in place.
                if (!string.IsNullOrEmpty(pkt.AftermathMenuId))
                    GameMenu.SwitchToMenu(pkt.AftermathMenuId);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine(
                    $"[MERGED SIEGE] Client: aftermath settlement restore failed settlement={settlement.StringId} " +
                    $"kind={pkt.AftermathKind} ex={ex.Message}");
            }
        }

        /// <summary>
        /// Switches the client menu for an aftermath. An empty id is a no-op, and a failed switch
        /// is only logged.
        /// </summary>
        private static void TrySwitchClientAftermathMenu(
            string menuId,
            string settlementId,
            MergedSiegeAftermathKind aftermathKind)
        {
            if (string.IsNullOrEmpty(menuId))
                return;

            try
            {
                GameMenu.SwitchToMenu(menuId);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine(
                    $"[MERGED SIEGE] Client: aftermath menu switch failed settlement={settlementId} " +
                    $"kind={aftermathKind} menu={menuId} ex={ex.Message}");
            }
        }

        /// <summary>
        /// UI entry point: the player clicked a ghost party paired with the main
        /// party in a siege. The host begins the merged siege takeover directly;
        /// a client sends a merge request to the host.
        /// </summary>
        internal bool TryHandleMergedSiegeGhostClick(MobileParty attacker, MobileParty defender)
        {
            // A false return means the click was not a merged-siege ghost click. Every path past
            // the pairing checks returns true, even when the merge is refused.
            if (!CoopSession.IsActive || attacker == null || defender == null)
                return false;

            // The pair must be one ghost party and the main party, in either order. The ghost side
            // is kept, and its camp names the settlement.
            MobileParty attackerSide = null;
            if (CoopSession.GhostPartyIds.Contains(attacker.StringId) && defender.IsMainParty)
                attackerSide = attacker;
            else if (CoopSession.GhostPartyIds.Contains(defender.StringId) && attacker.IsMainParty)
                attackerSide = defender;

            if (attackerSide == null)
                return false;

            // A ghost that is not in a besieger camp with a besieged settlement gives an empty id,
            // and the click is left unhandled.
            string id = attackerSide.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? string.Empty;
            if (string.IsNullOrEmpty(id))
                return false;

            // A running battle or simulation blocks the merge. The click still counts as handled,
            // so only the message is shown.
            if (IsBattleOrSimulationActive())
            {
                InformationManager.DisplayMessage(
                    new InformationMessage("[BT] Cannot merge sieges while a battle or simulation is already running.",
                        Color.FromUint(0xAAAAAAFF)));
                return true;
            }

            if (CoopSession.IsHost)
            {
                // A host-side rejection is only logged; the player gets no message on this path.
                if (!CanBeginMergedSiege(id, MergedSiegeMode.Attacker, out var reason))
                {
                    DiagnosticLog2.WriteLine(
                        $"[MERGED SIEGE] Host: click merge rejected settlement={id} reason={reason}");
                    return true;
                }
                BeginHostMergedSiegeTakeover(id, MergedSiegeMode.Attacker, "host-click");
                return true;
            }

            if (CoopSession.IsClient)
            {
                if (!CanClientRequestMergedSiege(id))
                    return true;

                // The pending settlement and mode are recorded on this behavior before the request
                // is sent.
                _clientPendingMergedSiegeSettlementId = id;
                _clientPendingMergedSiegeMode = MergedSiegeMode.Attacker;
                // Ghost clicks always ask to join as attacker, and they never allow joining an
                // assault that is already running.
                var pkt = new MergedSiegeRequestPacket
                {
                    SettlementStringId = id,
                    Mode = MergedSiegeMode.Attacker,
                    AllowActiveAssault = false,
                    Source = "ghost-click"
                };
                CoopSession.Client?.SendRaw(PacketSerializer.SerializeMergedSiegeRequest(pkt));
                InformationManager.DisplayMessage(
                    new InformationMessage("[BT] Requested to join the host's siege under their command.",
                        Colors.Yellow));
                DiagnosticLog2.WriteLine(
                    $"[MERGED SIEGE] Client: sent merge request settlement={id}");
                DiagnosticLog2.WriteLine(
                    $"[SIEGE JOIN] RequestSent settlement={id} side=Attacker phase=pre-assault menu=ghost-click source=ghost-click");
                return true;
            }

            // With a session that is neither host nor client, the click is not handled.
            return false;
        }

        /// <summary>
        /// Client only: shows a remote host player's siege by making the host's ghost party besiege
        /// the settlement locally. It skips settlements that are not fortifications and settlements
        /// the local main party is already besieging. It records a ghost-only snapshot when none
        /// exists, then either joins the existing camp or starts a ghost-led siege event.
        /// </summary>
        internal void EnsureRemoteHostPlayerVisualSiege(
            string settlementId,
            MobileParty ghostParty)
        {
            if (!CoopSession.IsClient)
                return;

            if (ghostParty == null || string.IsNullOrEmpty(settlementId))
                return;

            var settlement = Settlement.Find(settlementId);
            if (settlement == null || !settlement.IsFortification)
                return;

            if (string.Equals(
                    MobileParty.MainParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId,
                    settlementId,
                    StringComparison.Ordinal))
                return;

            // A presentation-role plan is built from the ghost's camp state and always logged.
            SiegePlanInput presentationInput = default(SiegePlanInput);
            presentationInput.SetIsClient(true);
            presentationInput.SetSettlementId(settlementId);
            presentationInput.SetClientRole(SiegeClientRole.Presentation);
            // Both flags come from the same test: whether the ghost's camp is besieging this
            // settlement.
            presentationInput.SetGhostVisualAtSettlement(ghostParty.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId == settlementId);
            presentationInput.SetGhostPositionIsCamp(ghostParty.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId == settlementId);
            SiegePlanResult presentationPlan = SiegePlanner.Plan(in presentationInput);
            LogSiegePlan(
                "RemotePresentation",
                in presentationInput,
                in presentationPlan,
                "EnsureRemoteHostPlayerVisualSiege",
                forceLog: true);

            // An existing snapshot, such as a canonical one from a siege start, is never
            // overwritten. Only a snapshot created here is marked in
            // _clientGhostVisualSnapshotIds, so ClearRemoteHostPlayerVisualSiege knows it may drop
            // it.
            if (!_activeSiegeSnapshots.ContainsKey(settlementId))
            {
                _activeSiegeSnapshots[settlementId] = new SiegeSnapshot
                {
                    SettlementStringId = settlementId,
                    WallSectionHpRatios = Array.Empty<float>(),
                    BesiegerPartyIds = new[] { ghostParty.StringId },
                    BesiegerPartyRefs = new[] { BattleSyncBehavior.BuildPartyRef(ghostParty) },
                    SiegeStartTimeHours = 0,
                    SiegeEngines = Array.Empty<SiegeEngineEntry>()
                };
                _clientGhostVisualSnapshotIds.Add(settlementId);
                DiagnosticLog2.WriteLine($"[SIEGE] Client: recorded ghost-only visual siege snapshot settlement={settlementId} ghost={ghostParty.StringId}");
            }

            try
            {
                // If a siege already runs, the ghost joins that camp rather than starting a second
                // siege event.
                if (settlement.IsUnderSiege)
                {
                    var existingCamp = settlement.SiegeEvent?.BesiegerCamp;
                    if (existingCamp != null && ghostParty.BesiegerCamp != existingCamp)
                    {
                        ghostParty.BesiegerCamp = existingCamp;
                        DiagnosticLog2.WriteLine($"[SIEGE] Client: attached ghost visual siege party={ghostParty.StringId} settlement={settlementId} existingLeader={existingCamp.LeaderParty?.StringId ?? "none"}");
                    }
                }
                else
                {
                    // A ghost with no leader hero defers the visual. This returns before the war
                    // stance, defender shells and the private-field setup below.
                    if (ghostParty.LeaderHero == null)
                    {
                        DiagnosticLog2.WriteLine($"[SIEGE] Client: visual siege deferred settlement={settlementId} reason=ghost-leader-null");
                        return;
                    }

                    Campaign.Current.SiegeEventManager.StartSiegeEvent(settlement, ghostParty);
                    DiagnosticLog2.WriteLine($"[SIEGE] Client: created ghost-led visual siege settlement={settlementId} ghost={ghostParty.StringId} troops={ghostParty.MemberRoster.TotalManCount}");
                }

                EnsureMergedAttackerWarStance(ghostParty, settlement, "client-remote-visual");
                EnsureClientSettlementDefenderShells(settlement);

                // The private AI fields are set by reflection. If a field name is not found,
                // AccessTools returns null and that step is skipped silently.
                AccessTools.Field(typeof(MobileParty), "_defaultBehavior")
                    ?.SetValue(ghostParty, AiBehavior.BesiegeSettlement);
                AccessTools.Field(typeof(MobileParty), "_targetSettlement")
                    ?.SetValue(ghostParty, settlement);
                RepairClientPlayerArmySiegeTarget(ghostParty, settlement);
                ghostParty.Party.SetVisualAsDirty();
                // The settlement's level mask and visuals are marked dirty, so the map redraws it
                // in siege state.
                settlement.Party.SetLevelMaskIsDirty();
                settlement.Party.SetVisualAsDirty();
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine($"[SIEGE] Client: EnsureRemoteHostPlayerVisualSiege failed settlement={settlementId} ghost={DescribeParty(ghostParty)} ex={ex}");
            }
        }

        /// <summary>
        /// Client only: points the player's army at the besieged settlement when that army mirrors
        /// the host's siege. For the army to count, its leader must be the ghost or the local main
        /// party, and the main party must be linked to that army or to the ghost. Nothing changes
        /// when the target already matches.
        /// </summary>
        private static void RepairClientPlayerArmySiegeTarget(
            MobileParty ghostParty,
            Settlement settlement)
        {
            if (!CoopSession.IsClient || MobileParty.MainParty == null)
                return;

            var army = ghostParty.Army;
            var mainParty = MobileParty.MainParty;
            // When ghostParty has no army, both comparisons are false: ghostParty and mainParty
            // are non-null here, and null equals neither. So army is non-null past the next
            // return.
            bool mirrorsHostSiege = army?.LeaderParty == ghostParty ||
                                    army?.LeaderParty == mainParty;
            if (!mirrorsHostSiege)
                return;
            // The main party is linked when it is in the army, attached to the ghost, or attached
            // to a party in the army. Otherwise the army belongs to someone else and is left
            // alone.
            if (mainParty.Army != army &&
                mainParty.AttachedTo != ghostParty &&
                mainParty.AttachedTo?.Army != army)
                return;
            if (army.AiBehaviorObject == settlement)
                return;

            army.AiBehaviorObject = settlement;
            DiagnosticLog2.WriteLine(
                $"[CLIENT] Repaired player army siege target leader={army.LeaderParty?.StringId ?? "none"} " +
                $"ghost={ghostParty.StringId} settlement={settlement.StringId}");
        }

        /// <summary>
        /// Client only: removes a remote host visual siege set up by
        /// EnsureRemoteHostPlayerVisualSiege. It does nothing when the local main party besieges
        /// this settlement itself. Exceptions are logged and swallowed.
        /// </summary>
        internal void ClearRemoteHostPlayerVisualSiege(
            string settlementId,
            MobileParty ghostParty,
            string reason)
        {
            if (!CoopSession.IsClient || string.IsNullOrEmpty(settlementId))
                return;

            var settlement = Settlement.Find(settlementId);
            if (settlement == null)
                return;

            try
            {
                if (string.Equals(
                        MobileParty.MainParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId,
                        settlementId,
                        StringComparison.Ordinal))
                {
                    // The client's own siege camp is live here; leave it alone.
                    return;
                }

                // If the camp is led by a ghost, the siege is taken to come from a remote merge,
                // not from a local or AI siege.
                var currentSemanticLeader =
                    settlement.SiegeEvent?.BesiegerCamp?.LeaderParty;
                bool ownedByRemoteSemanticMerge =
                    currentSemanticLeader != null &&
                    CoopSession.GhostPartyIds.Contains(currentSemanticLeader.StringId);
                bool hadVisualSnapshot = _clientGhostVisualSnapshotIds.Contains(settlementId);

                // A terminal cleanup-role plan is built and always logged under the caller's
                // reason.
                SiegePlanInput cleanupInput = default(SiegePlanInput);
                cleanupInput.SetIsClient(true);
                cleanupInput.SetSettlementId(settlementId);
                cleanupInput.SetClientRole(SiegeClientRole.Cleanup);
                cleanupInput.SetGhostVisualAtSettlement(true);
                cleanupInput.SetGhostPositionIsCamp(ghostParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId == settlementId);
                cleanupInput.SetIsTerminal(true);
                SiegePlanResult cleanupPlan = SiegePlanner.Plan(in cleanupInput);
                LogSiegePlan(
                    "RemotePresentation",
                    in cleanupInput,
                    in cleanupPlan,
                    "ClearRemoteHostPlayerVisualSiege:" + reason,
                    forceLog: true);

                // A ghost-led camp backed only by a ghost visual snapshot has nothing local to
                // keep, so the whole client siege is torn down.
                if (ownedByRemoteSemanticMerge && hadVisualSnapshot)
                {
                    ForceTeardownClientSiege(settlement, "remote-host-visual-clear: " + reason);
                }
                else if (ghostParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId == settlementId)
                {
                    // Before detaching a ghost that leads the camp, leadership passes to the first
                    // safe party from the stored snapshot, if one resolves. This keeps the camp
                    // from losing its leader.
                    if (ownedByRemoteSemanticMerge &&
                        _activeSiegeSnapshots.TryGetValue(settlementId, out var semanticSnapshot) &&
                        TryResolveFirstSafeSiegeParty(
                            settlement,
                            semanticSnapshot.BesiegerPartyIds,
                            semanticSnapshot.BesiegerPartyRefs,
                            out var replacementLeader))
                    {
                        SetBesiegerCampLeader(settlement.SiegeEvent?.BesiegerCamp, replacementLeader);
                        DiagnosticLog2.WriteLine(
                            $"[SIEGE] Client: replaced ghost visual siege leader during clear settlement={settlementId} " +
                            $"replacement={DescribeParty(replacementLeader)} reason={reason}");
                    }
                    DetachPartyFromBesiegerCamp(ghostParty, "remote-host-visual-clear: " + reason);
                }

                // Remove reports whether the id was marked. Only a ghost-only snapshot is dropped;
                // a canonical snapshot from a siege start stays.
                hadVisualSnapshot = _clientGhostVisualSnapshotIds.Remove(settlementId);
                if (hadVisualSnapshot)
                    _activeSiegeSnapshots.Remove(settlementId);
                else
                    DiagnosticLog2.WriteLine($"[SIEGE] Client: preserved canonical siege snapshot during ghost visual clear settlement={settlementId} reason={reason}");
                settlement.Party.SetLevelMaskIsDirty();
                settlement.Party.SetVisualAsDirty();

                DiagnosticLog2.WriteLine($"[SIEGE] Client: cleared remote host visual siege settlement={settlementId} reason={reason} ghost={(ghostParty != null ? DescribeParty(ghostParty) : "null")}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine($"[SIEGE] Client: ClearRemoteHostPlayerVisualSiege failed settlement={settlementId} reason={reason} ex={ex}");
            }
        }

        // ------------------------------------------------------------------
        // Client-side application
        // ------------------------------------------------------------------
        private bool TryApplySiegeStartOnClient(
            SiegeEventChangedPacket pkt,
            bool allowEncounterPromotion = false)
        {
            var settlement = Settlement.Find(pkt.SettlementStringId);
            // An unknown settlement is treated as done, so the packet is dropped rather than
            // retried.
            if (settlement == null) return true;
            var authorityContext = BuildSiegeAuthorityContext(pkt.SettlementStringId);
            bool keepClientSiegePresentationOnly = ShouldKeepClientSiegePresentationOnly(pkt.SettlementStringId);

            var ids = pkt.BesiegerPartyIds ?? Array.Empty<string>();
            var refs = pkt.BesiegerPartyRefs ?? Array.Empty<BattlePartyRef>();
            string localMainPartyId = MobileParty.MainParty?.StringId;
            DiagnosticLog2.WriteLine(
                $"[SIEGE AUTH] Client siege-start settlement={pkt.SettlementStringId} " +
                $"layer={SiegeAuthorityPlanner.DetermineAuthorityLayer(authorityContext)} " +
                $"scenario={SiegeAuthorityPlanner.DetermineScenario(authorityContext)} " +
                $"presentationOnly={keepClientSiegePresentationOnly} parties={FormatPartyIds(ids)} " +
                DescribeSiegeAuthorityContext(authorityContext));

            // After a failed preflight, retries return false until the deadline passes, and then
            // the entry is cleared.
            if (_clientSiegeStartPreflightDeferredUntilUtc.TryGetValue(pkt.SettlementStringId, out var preflightRetryAfterUtc))
            {
                if (DateTime.UtcNow < preflightRetryAfterUtc)
                {
                    DiagnosticLog2.WriteLine(
                        $"[SIEGE] Client: siege start preflight still deferred settlement={pkt.SettlementStringId} " +
                        $"remaining={(preflightRetryAfterUtc - DateTime.UtcNow).TotalSeconds:F1}s");
                    return false;
                }
                _clientSiegeStartPreflightDeferredUntilUtc.Remove(pkt.SettlementStringId);
            }

            MobileParty leader = null;
            bool sawLocalMainParty = false;
            bool hasRemoteBesieger = false;

            // It walks the listed besiegers in order, stopping at the first party that resolves
            // and can safely join; that party becomes the siege leader.
            foreach (var item in BuildSiegePartyRefItems(refs, ids))
            {
                // Entries with neither a label nor a usable party ref are ignored entirely.
                if (string.IsNullOrEmpty(item.Label) && !HasUsablePartyRef(item.Party))
                    continue;

                // Any entry that is not the player party and not labelled with the local main
                // party id counts as a remote besieger, whether or not it resolves.
                if (!item.Party.IsPlayerParty &&
                    !string.Equals(item.Label, localMainPartyId, StringComparison.Ordinal))
                    hasRemoteBesieger = true;

                if (!TryResolveSiegeParty(item, out var p, out var reason))
                {
                    if (reason == "local-main-party")
                        sawLocalMainParty = true;
                    continue;
                }

                // Any party that resolves also sets this flag, not only the main party, so it
                // means at least one listed besieger exists locally.
                sawLocalMainParty = true;
                if (CanSafelyJoinSiege(p, settlement, out _))
                {
                    leader = p;
                    break;
                }
            }

            // A non-empty list where nothing resolved is deferred until those parties load. An
            // empty list goes on with no leader.
            if (!sawLocalMainParty && ids.Length > 0)
            {
                DiagnosticLog2.WriteLine(
                    $"[SIEGE AUTH] Client siege-start deferred settlement={pkt.SettlementStringId} " +
                    $"reason=no-besieger-party-loaded parties={FormatPartyIds(ids)}");
                return false;
            }

            // An existing snapshot, including a ghost-only one, is kept as it is.
            if (!_activeSiegeSnapshots.ContainsKey(pkt.SettlementStringId))
            {
                _activeSiegeSnapshots[pkt.SettlementStringId] = new SiegeSnapshot
                {
                    SettlementStringId = pkt.SettlementStringId,
                    WallSectionHpRatios = Array.Empty<float>(),
                    BesiegerPartyIds = pkt.BesiegerPartyIds ?? Array.Empty<string>(),
                    BesiegerPartyRefs = pkt.BesiegerPartyRefs ?? Array.Empty<BattlePartyRef>(),
                    SiegeStartTimeHours = 0,
                    SiegeEngines = Array.Empty<SiegeEngineEntry>()
                };
            }
            // Removing the ghost-visual mark makes the snapshot canonical, so a later ghost visual
            // clear keeps it.
            _clientGhostVisualSnapshotIds.Remove(pkt.SettlementStringId);

            // A new siege event is started only when a leader exists and the settlement is not
            // under siege yet. With a leader and a siege already running, it goes straight to the
            // presentation/defender tail.
            if (leader != null && !settlement.IsUnderSiege)
            {
                if (!TryValidateClientNativeSiegeStartGraph(
                        settlement,
                        leader,
                        "siege-start-sync:" + pkt.SettlementStringId,
                        out var preflightReason,
                        out var preflightDetail))
                {
                    // A failed preflight sets a retry deadline ClientSiegePreflightDeferSeconds
                    // from now, checked at the top of this method.
                    _clientSiegeStartPreflightDeferredUntilUtc[pkt.SettlementStringId] =
                        DateTime.UtcNow.AddSeconds(ClientSiegePreflightDeferSeconds);
                    DiagnosticLog2.WriteLine(
                        $"[SIEGE] Client: siege start deferred " +
                        $"settlement={pkt.SettlementStringId} reason={preflightReason} " +
                        $"detail={preflightDetail} leader={DescribeParty(leader)} " +
                        $"parties={FormatPartyIds(pkt.BesiegerPartyIds)} " +
                        $"deferSec={5d:F1}");
                    // In a client-playable defender scenario, the defender menu repair is deferred
                    // too, with the same preflight reason.
                    if (SiegeAuthorityPlanner.IsClientPlayableDefenderScenario(authorityContext))
                        DeferClientDefenderMenuRepair(
                            settlement,
                            "siege-start-sync",
                            preflightReason,
                            preflightDetail);
                    return false;
                }
                try
                {
                    Campaign.Current.SiegeEventManager.StartSiegeEvent(settlement, leader);
                }
                catch (Exception ex)
                {
                    // Roll back the partial siege camp state so a later sync can
                    // retry cleanly.
                    ForceResetPartyBesiegerCampState(leader, "client siege start failure at " + pkt.SettlementStringId);
                    ForceTeardownClientSiege(settlement, "client siege start failure for " + pkt.SettlementStringId);
                    DiagnosticLog2.WriteLine($"[SIEGE] TryApplySiegeStart failed settlement={pkt.SettlementStringId} parties={FormatPartyIds(pkt.BesiegerPartyIds)} leader={DescribeParty(leader)} resolved={DescribeResolvedParties(pkt.BesiegerPartyIds, pkt.BesiegerPartyRefs)} ex={ex}");
                    ShowClientSiegeError(
                        "start-failed",
                        pkt.SettlementStringId,
                        "[BT SIEGE] Sync recovery at " + pkt.SettlementStringId + " (siege start failed)");
                    // Returning false defers the start so it can be retried.
                    return false;
                }
            }
            else if (leader == null && ids.Length > 0)
            {
                // With no usable leader, a settlement that is already under siege needs nothing
                // more.
                if (settlement.IsUnderSiege)
                    return true;
                // When every listed besieger is the local player or main party, no local camp is
                // built and the packet is done.
                if (!hasRemoteBesieger)
                {
                    DiagnosticLog2.WriteLine(
                        $"[SIEGE] Client: host-player-only siege at {pkt.SettlementStringId}; skipping local camp creation");
                    return true;
                }
                DiagnosticLog2.WriteLine(
                    $"[SIEGE] Client: no safe siege leader yet for settlement={pkt.SettlementStringId} " +
                    $"presentationOnly={keepClientSiegePresentationOnly} parties={FormatPartyIds(pkt.BesiegerPartyIds)} " +
                    $"resolved={DescribeResolvedParties(pkt.BesiegerPartyIds, pkt.BesiegerPartyRefs)}");
                return false;
            }

            // A presentation-only siege is only logged. A playable defender siege gets defender
            // shells and a menu repair, unless the caller allows encounter promotion.
            if (keepClientSiegePresentationOnly)
            {
                DiagnosticLog2.WriteLine(
                    $"[SIEGE AUTH] Client presentation-only settlement={pkt.SettlementStringId} " +
                    $"scenario={SiegeAuthorityPlanner.DetermineScenario(authorityContext)} " +
                    $"layer={SiegeAuthorityPlanner.DetermineAuthorityLayer(authorityContext)}");
            }
            else if (SiegeAuthorityPlanner.IsClientPlayableDefenderScenario(authorityContext) &&
                     !allowEncounterPromotion)
            {
                EnsureClientSettlementDefenderShells(settlement);
                TryRepairClientPlayableDefenderMenu("siege-start-sync");
            }

            return true;
        }

        /// <summary>
        /// Applies wall section health ratios from a snapshot. Only the overlap between snapshot
        /// and settlement is applied. For example, 4 ratios against 2 walls sets sections 0 and 1
        /// and logs the mismatch. A null or empty ratio array changes nothing.
        /// </summary>
        private static void ApplySiegeSnapshot(SiegeSnapshot snap)
        {
            var settlement = Settlement.Find(snap.SettlementStringId);
            if (settlement == null)
            {
                DiagnosticLog2.WriteLine($"[SIEGE] ApplySiegeSnapshot: settlement not found id={snap.SettlementStringId}");
                return;
            }

            if (snap.WallSectionHpRatios == null || snap.WallSectionHpRatios.Length == 0)
                return;

            try
            {
                int wallCount = GetWallSectionCount(settlement);
                int applyCount = Math.Min(snap.WallSectionHpRatios.Length, wallCount);
                if (applyCount != snap.WallSectionHpRatios.Length)
                    DiagnosticLog2.WriteLine($"[SIEGE] Wall section count mismatch: snap={snap.WallSectionHpRatios.Length} settlement={wallCount} id={snap.SettlementStringId}");
                for (int i = 0; i < applyCount; i++)
                    SetWallSectionHpRatio(settlement, i, snap.WallSectionHpRatios[i]);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine($"[SIEGE] ApplySiegeSnapshot error id={snap.SettlementStringId}: {ex.Message}");
                ShowClientSiegeError(
                    "apply-snapshot-error",
                    snap.SettlementStringId,
                    "[BT SIEGE] Sync error at " + snap.SettlementStringId + " (snapshot apply error)");
            }
        }

        /// <summary>
        /// This only applies on a client with a settlement id; the answer then comes from the siege
        /// authority planner for that settlement's context.
        /// </summary>
        private bool ShouldApplyClientPlayableSiegeVisuals(string settlementId)
        {
            if (!CoopSession.IsClient || string.IsNullOrEmpty(settlementId))
                return false;

            var authorityContext = BuildSiegeAuthorityContext(settlementId);
            return SiegeAuthorityPlanner.ShouldApplyClientPlayableSiegeVisuals(authorityContext);
        }
    }
}
