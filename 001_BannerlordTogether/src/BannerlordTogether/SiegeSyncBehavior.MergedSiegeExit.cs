/*
 * Tears down merged-siege participation when a siege ends or is abandoned, on both the client and
 * the host side. On the client, LeaveClientMergedSiegeWaitingState clears the waiting and pending
 * merged-siege fields, can send a leave packet, and unwinds the native state step by step: menu,
 * player siege, encounter, besieger camp, ghost visual and movement. An interrupted siege is
 * handled in two steps: PreserveClientMergedSiegeInterruptionContextForTerminalCleanup copies the
 * suspended interruption context into a timestamped "recent" slot.
 * TryRunClientInterruptedMergedSiegeTerminalCleanup then uses that slot once per settlement,
 * battle and terminal reason, within a time limit, so the preserve call must come first. On the
 * host, the active-assault join menu and encounter hooks pause the merged siege, redirect it into
 * the encounter, cancel it, rebase it or resolve it, all based on the host's active merged-siege
 * fields.
 */
using System;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Network;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether;

public partial class SiegeSyncBehavior : CampaignBehaviorBase
{
    /// <summary>
    /// Acts only when settlementId equals the client's waiting id or its pending id; any other id
    /// is ignored. notifyHost decides whether a leave packet is sent. The reason is logged and also
    /// decides, through ShouldClearRemoteHostVisualOnMergedExit, whether the host ghost visual is
    /// cleared. Each native teardown step has its own try block, so a failure is logged once and
    /// the later steps still run.
    /// </summary>
    internal void LeaveClientMergedSiegeWaitingState(string settlementId, bool notifyHost, string reason)
    {
        if (!CoopSession.IsClient)
        {
            return;
        }

        if (!string.Equals(this._clientWaitingMergedSiegeSettlementId, settlementId, StringComparison.Ordinal)
            && !string.Equals(this._clientPendingMergedSiegeSettlementId, settlementId, StringComparison.Ordinal))
        {
            return;
        }

        // When both ids match, the waiting mode is used before the pending mode. The mode is
        // captured here, before the fields are reset below, because the encounter finish, camp
        // clear and movement reset steps all branch on it.
        var leavingMode = string.Equals(this._clientWaitingMergedSiegeSettlementId, settlementId, StringComparison.Ordinal)
            ? this._clientWaitingMergedSiegeMode
            : this._clientPendingMergedSiegeMode;
        // The expected state is checked against locally built facts only for the shadow log. The
        // decision does not change any of the teardown steps that follow.
        if (this._clientExpectedMergedSiegeState.HasValue)
        {
            // The field is a Nullable of a value type, so Value yields a copy; nothing here writes
            // that copy back.
            var expected = this._clientExpectedMergedSiegeState.Value;
            var local = BuildCurrentMergedSiegeStateFacts(expected, false, false, 0U);
            var decision = SiegeSyncValidator.Validate(expected, local);
            LogShadowDecision("client-leave", expected, local, decision, false, reason, true);
        }
        else
        {
            LogShadowObservation("client-leave", settlementId, leavingMode, "notify-host-and-clear-wait", reason, nameof(LeaveClientMergedSiegeWaitingState));
        }

        // Both modes fall back to Attacker whenever their ids are null, the same default used by
        // the other context-clearing methods.
        this._clientPendingMergedSiegeSettlementId = null;
        this._clientPendingMergedSiegeMode = MergedSiegeMode.Attacker;
        this._clientWaitingMergedSiegeSettlementId = null;
        this._clientWaitingMergedSiegeMode = MergedSiegeMode.Attacker;
        this._clientMergedSiegeOriginalOwnerClanId = null;
        this._clientExpectedMergedSiegeState = null;
        // This is the only field set to the settlement rather than reset, so it keeps naming this
        // settlement after the wait state is gone.
        this._suppressClientSiegeEndSettlementId = settlementId;
        if (notifyHost)
        {
            // The null-conditional on Client means no packet is sent when there is no client
            // connection, but the log line below is still written.
            CoopSession.Client?.SendRaw(PacketSerializer.SerializeMergedSiegeLeave(new MergedSiegeLeavePacket
            {
                SettlementStringId = settlementId
            }));
            DiagnosticLog2.Info($"[MERGED SIEGE] Client: sent leave settlement={settlementId} mode={leavingMode}");
        }

        var settlement = Settlement.Find(settlementId);
        try
        {
            // The current menu decides the exit. The strategies menu and the attacker wait menu
            // exit to the previous menu. The defender wait menu goes to prisoner_wait when the
            // hero is captive or the main party is inactive, to the settlement interior otherwise,
            // or back to the previous menu when the settlement can't be found. Any other menu is
            // left alone.
            var currentMenu = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId;
            if (currentMenu == "menu_siege_strategies" || IsMergedAttackerWaitMenu(currentMenu))
            {
                GameMenu.ExitToLast();
            }
            else if (IsMergedDefenderWaitMenu(currentMenu))
            {
                var mainHero = Hero.MainHero;
                // IsActive == false holds only when the main party exists and is inactive, so a
                // null main party does not trigger the prisoner menu.
                if (mainHero?.IsPrisoner == true || MobileParty.MainParty?.IsActive == false)
                {
                    GameMenu.SwitchToMenu("prisoner_wait");
                }
                else if (settlement != null)
                {
                    GameMenu.SwitchToMenu(GetSettlementInteriorMenuId(settlement));
                }
                else
                {
                    GameMenu.ExitToLast();
                }
            }
        }
        catch (Exception ex)
        {
            LogSiegeOperationFailureOnce("merged-wait-exit:switch-menu", ex, MobileParty.MainParty, settlement, $"mode={leavingMode} reason={reason}");
        }

        try
        {
            // Still runs if the menu switch above threw, because that failure is only logged.
            PlayerSiege.FinalizePlayerSiege();
        }
        catch (Exception ex)
        {
            LogSiegeOperationFailureOnce("merged-wait-exit:finalize-player-siege", ex, MobileParty.MainParty, settlement, $"mode={leavingMode} reason={reason}");
        }
        TryFinishClientMergedSiegeEncounterAfterExit(settlementId, leavingMode, reason);

        try
        {
            // Clears the camp only in Attacker mode and only when the main party's camp besieges
            // this same settlement. A camp at a different siege is kept.
            if (leavingMode == MergedSiegeMode.Attacker && MobileParty.MainParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId == settlementId)
            {
                MobileParty.MainParty.BesiegerCamp = null;
            }
        }
        catch (Exception ex)
        {
            LogSiegeOperationFailureOnce("merged-wait-exit:clear-main-besieger-camp", ex, MobileParty.MainParty, settlement, $"mode={leavingMode} reason={reason}");
        }
        // Runs whether or not the camp clear above succeeded or applied.
        EnsureClientMainPartyDetachedFromEndedSiege(settlementId, "merged-wait-exit:post-clear-main-besieger-camp", $"mode={leavingMode} reason={reason}");
        if (ShouldClearRemoteHostVisualOnMergedExit(reason))
        {
            ClearRemoteHostPlayerVisualSiege(settlementId, FindGhostParty(), $"merged-wait-exit:{reason}");
        }
        TryResetClientMainPartyMovementAfterMergedSiegeExit(settlementId, leavingMode, reason);

        DiagnosticLog2.Info($"[MERGED SIEGE] Client: cleared waiting state settlement={settlementId} mode={leavingMode} reason={reason}");
    }

    /// <summary>
    /// Matches reason prefixes with ordinal comparison, so reason must not be null. For example,
    /// "host-terminal:x" from TryLeaveClientMergedSiegeForTerminalEvidence matches and clears the
    /// ghost visual, while a reason without one of these five prefixes keeps it.
    /// </summary>
    private static bool ShouldClearRemoteHostVisualOnMergedExit(string reason)
    {
        return reason.StartsWith("host-cancelled", StringComparison.Ordinal)
            || reason.StartsWith("host-resolved", StringComparison.Ordinal)
            || reason.StartsWith("host-aftermath", StringComparison.Ordinal)
            || reason.StartsWith("host-terminal", StringComparison.Ordinal)
            || reason.StartsWith("stale-host-authority", StringComparison.Ordinal);
    }

    /// <summary>
    /// Does nothing when no suspend context exists. A null or empty settlementId clears any
    /// context; a non-empty id clears it only when it matches.
    /// </summary>
    private void ClearClientMergedSiegeInterruptionSuspendContext(string settlementId, string reason)
    {
        if (string.IsNullOrEmpty(this._clientSuspendedMergedSiegeInterruptionSettlementId))
        {
            return;
        }
        if (!string.IsNullOrEmpty(settlementId)
            && !string.Equals(this._clientSuspendedMergedSiegeInterruptionSettlementId, settlementId, StringComparison.Ordinal))
        {
            return;
        }

        // The log is written before the reset so that it records the values being discarded.
        DiagnosticLog2.Info($"[MERGED SIEGE INTERRUPT] Client: cleared suspend context settlement={this._clientSuspendedMergedSiegeInterruptionSettlementId} battleId={this._clientSuspendedMergedSiegeInterruptionBattleId} mode={this._clientSuspendedMergedSiegeInterruptionMode} originalOwner={this._clientSuspendedMergedSiegeInterruptionOriginalOwnerClanId} sourceEvent={(MapEvent.BattleTypes)this._clientSuspendedMergedSiegeInterruptionSourceMapEventType} reason={reason}");
        this._clientSuspendedMergedSiegeInterruptionSettlementId = null;
        this._clientSuspendedMergedSiegeInterruptionMode = MergedSiegeMode.Attacker;
        this._clientSuspendedMergedSiegeInterruptionOriginalOwnerClanId = null;
        this._clientSuspendedMergedSiegeInterruptionBattleId = null;
        this._clientSuspendedMergedSiegeInterruptionSourceMapEventType = 0;
    }

    /// <summary>
    /// Acts only on the client and only when the suspended context's settlement equals
    /// settlementId. The suspended fields are left as they are; this copies them and stamps the
    /// current UTC time, which TryRunClientInterruptedMergedSiegeTerminalCleanup later checks
    /// against its time limit.
    /// </summary>
    private void PreserveClientMergedSiegeInterruptionContextForTerminalCleanup(string settlementId, string reason)
    {
        if (!CoopSession.IsClient || string.IsNullOrEmpty(settlementId))
        {
            return;
        }
        if (string.IsNullOrEmpty(this._clientSuspendedMergedSiegeInterruptionSettlementId))
        {
            return;
        }
        if (!string.Equals(this._clientSuspendedMergedSiegeInterruptionSettlementId, settlementId, StringComparison.Ordinal))
        {
            return;
        }

        this._clientRecentInterruptedMergedSiegeSettlementId = this._clientSuspendedMergedSiegeInterruptionSettlementId;
        this._clientRecentInterruptedMergedSiegeMode = this._clientSuspendedMergedSiegeInterruptionMode;
        this._clientRecentInterruptedMergedSiegeOriginalOwnerClanId = this._clientSuspendedMergedSiegeInterruptionOriginalOwnerClanId;
        this._clientRecentInterruptedMergedSiegeBattleId = this._clientSuspendedMergedSiegeInterruptionBattleId;
        this._clientRecentInterruptedMergedSiegeSourceMapEventType = this._clientSuspendedMergedSiegeInterruptionSourceMapEventType;
        this._clientRecentInterruptedMergedSiegeRecordedUtc = DateTime.UtcNow;
        DiagnosticLog2.Info($"[MERGED SIEGE INTERRUPT CLEANUP] ContextPreserved role=Client settlement={this._clientRecentInterruptedMergedSiegeSettlementId} battle={ValueOrNone(this._clientRecentInterruptedMergedSiegeBattleId)} sourceEvent={(MapEvent.BattleTypes)this._clientRecentInterruptedMergedSiegeSourceMapEventType} mode={this._clientRecentInterruptedMergedSiegeMode} originalOwner={ValueOrNone(this._clientRecentInterruptedMergedSiegeOriginalOwnerClanId)} reason={reason}");
    }

    /// <summary>
    /// Cleans up after an interrupted siege ends, for the client only. It needs a recent context
    /// for this same settlement that has not expired, and runs once per key. The ghost visual and
    /// ghost camp are always cleared. The main party's camp is reset only when no mission, map
    /// event, encounter battle or battle simulation is active.
    /// </summary>
    private void TryRunClientInterruptedMergedSiegeTerminalCleanup(string settlementId, string terminalReason)
    {
        if (!CoopSession.IsClient || string.IsNullOrEmpty(settlementId))
        {
            return;
        }
        if (string.IsNullOrEmpty(this._clientRecentInterruptedMergedSiegeSettlementId)
            || !string.Equals(this._clientRecentInterruptedMergedSiegeSettlementId, settlementId, StringComparison.Ordinal))
        {
            return;
        }
        // A recorded time of DateTime.MinValue means no timestamp was set, so the age check is
        // skipped. When the context is too old, it is logged, cleared and nothing else is done.
        if (this._clientRecentInterruptedMergedSiegeRecordedUtc != DateTime.MinValue
            && DateTime.UtcNow - this._clientRecentInterruptedMergedSiegeRecordedUtc > ClientRecentInterruptedMergedSiegeTtl)
        {
            DiagnosticLog2.Info($"[MERGED SIEGE INTERRUPT CLEANUP] Blocked role=Client settlement={settlementId} battle={ValueOrNone(this._clientRecentInterruptedMergedSiegeBattleId)} terminal={terminalReason} reason=context-expired ageSec={(DateTime.UtcNow - this._clientRecentInterruptedMergedSiegeRecordedUtc).TotalSeconds:F0}");
            this.ClearClientRecentInterruptedMergedSiegeContext();
            return;
        }

        var battleId = this._clientRecentInterruptedMergedSiegeBattleId ?? string.Empty;
        // A null battle id becomes empty, so settlement "s1" with terminal reason "host-resolved"
        // and no battle gives the key "s1||host-resolved".
        var cleanupKey = string.Concat(settlementId, "|", battleId, "|", terminalReason);
        // A repeated key returns here without clearing the recent context. Keys are never removed
        // in this method, so each combination is cleaned up at most once.
        if (!this._clientInterruptedMergedSiegeTerminalCleanupKeys.Add(cleanupKey))
        {
            return;
        }

        var settlement = Settlement.Find(settlementId);
        // A settlement that is missing or is not a fortification drops the context without
        // touching any party or visual.
        if (settlement?.IsFortification != true)
        {
            DiagnosticLog2.Info($"[MERGED SIEGE INTERRUPT CLEANUP] Blocked role=Client settlement={settlementId} battle={ValueOrNone(battleId)} terminal={terminalReason} reason=settlement-missing-or-not-fortification");
            this.ClearClientRecentInterruptedMergedSiegeContext();
            return;
        }

        var mainParty = MobileParty.MainParty;
        var ghostParty = FindGhostParty();
        // These flags describe the state before cleanup and are logged in the Begin line.
        // mainCampBefore and the four activity flags also decide whether the main camp may be
        // reset.
        var ghostVisualSnapshotWasPresent = this._clientGhostVisualSnapshotIds.Contains(settlementId);
        var ghostCampBefore = PartyBesiegerCampMatches(ghostParty, settlementId);
        var mainCampBefore = PartyBesiegerCampMatches(mainParty, settlementId);
        var missionActive = Mission.Current != null;
        var mainPartyMapEventActive = mainParty?.MapEvent != null;
        var battleRefActive = GetEncounteredBattleSafe() != null;
        var simulationActive = PlayerEncounter.CurrentBattleSimulation != null;
        var projectionPartyCount = CoopSession.SpectatorProjectionPartyIds.Count;
        DiagnosticLog2.Info($"[MERGED SIEGE INTERRUPT CLEANUP] Begin role=Client settlement={settlementId} battle={ValueOrNone(battleId)} sourceEvent={(MapEvent.BattleTypes)this._clientRecentInterruptedMergedSiegeSourceMapEventType} terminal={terminalReason} ghostVisual={(ghostVisualSnapshotWasPresent ? 1 : 0)} ghostCamp={(ghostCampBefore ? 1 : 0)} mainCamp={(mainCampBefore ? 1 : 0)} mission={(missionActive ? 1 : 0)} mapEvent={(mainPartyMapEventActive ? 1 : 0)} encounter={(battleRefActive ? 1 : 0)} simulation={(simulationActive ? 1 : 0)} projectionParties={projectionPartyCount}");

        this.ClearRemoteHostPlayerVisualSiege(settlementId, ghostParty, $"interrupted-terminal:{terminalReason}:battle={ValueOrNone(battleId)}");

        var clearedGhostCamp = false;
        // The ghost party's camp is checked again here rather than using ghostCampBefore, because
        // the visual clear just above runs first.
        if (PartyBesiegerCampMatches(ghostParty, settlementId))
        {
            DetachPartyFromBesiegerCamp(ghostParty, $"interrupted-terminal:{terminalReason}:battle={ValueOrNone(battleId)}");
            clearedGhostCamp = true;
        }

        var clearedMainCamp = false;
        // The main camp is reset only when there is no mission, map event, encounter battle or
        // simulation. Otherwise the reset is skipped and the reason is logged, so the camp is
        // never reset while native battle state is still running.
        if (mainCampBefore
            && !missionActive
            && !mainPartyMapEventActive
            && !battleRefActive
            && !simulationActive)
        {
            try
            {
                ForceResetPartyBesiegerCampState(mainParty, $"interrupted-terminal:{terminalReason}:battle={ValueOrNone(battleId)}");
                // clearedMainCamp is set only if both the camp reset and the switch to hold
                // movement complete without throwing.
                mainParty?.SetMoveModeHold();
                clearedMainCamp = true;
            }
            catch (Exception ex)
            {
                LogSiegeOperationFailureOnce("interrupted-terminal-cleanup:clear-main-besieger-camp", ex, mainParty, settlement, $"battle={ValueOrNone(battleId)} terminal={terminalReason}");
            }
        }
        else if (mainCampBefore)
        {
            DiagnosticLog2.Info($"[MERGED SIEGE INTERRUPT CLEANUP] Blocked role=Client settlement={settlementId} battle={ValueOrNone(battleId)} terminal={terminalReason} reason=active-native-state mission={(missionActive ? 1 : 0)} mapEvent={(mainPartyMapEventActive ? 1 : 0)} encounter={(battleRefActive ? 1 : 0)} simulation={(simulationActive ? 1 : 0)}");
        }

        // After the snapshot id is removed, the settlement and both parties are marked dirty so
        // their map visuals and level mask are rebuilt.
        this._clientGhostVisualSnapshotIds.Remove(settlementId);
        settlement.Party.SetLevelMaskIsDirty();
        settlement.Party.SetVisualAsDirty();
        ghostParty?.Party.SetVisualAsDirty();
        mainParty?.Party.SetVisualAsDirty();

        // The after-state is computed again so the Result line can show what actually changed;
        // clearedVisual is 1 only if a snapshot existed before and is gone now.
        var ghostVisualAfter = this._clientGhostVisualSnapshotIds.Contains(settlementId);
        var ghostCampAfter = PartyBesiegerCampMatches(ghostParty, settlementId);
        var mainCampAfter = PartyBesiegerCampMatches(mainParty, settlementId);
        DiagnosticLog2.Info($"[MERGED SIEGE INTERRUPT CLEANUP] Result role=Client settlement={settlementId} battle={ValueOrNone(battleId)} terminal={terminalReason} clearedVisual={(ghostVisualSnapshotWasPresent && !ghostVisualAfter ? 1 : 0)} clearedGhostCamp={(clearedGhostCamp ? 1 : 0)} clearedMainCamp={(clearedMainCamp ? 1 : 0)} afterGhostVisual={(ghostVisualAfter ? 1 : 0)} afterGhostCamp={(ghostCampAfter ? 1 : 0)} afterMainCamp={(mainCampAfter ? 1 : 0)} projectionParties={projectionPartyCount}");

        // Every path that gets past the duplicate-key check ends by dropping the recent context.
        this.ClearClientRecentInterruptedMergedSiegeContext();
    }

    /// <summary>
    /// An empty settlementId never matches. A null party, or any null link in the camp chain, gives
    /// a null id, which is never equal to a non-empty settlementId.
    /// </summary>
    private static bool PartyBesiegerCampMatches(MobileParty party, string settlementId)
    {
        return !string.IsNullOrEmpty(settlementId)
            && string.Equals(party?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId, settlementId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Resets the context to the empty state tested by
    /// TryRunClientInterruptedMergedSiegeTerminalCleanup: a null id, the Attacker mode, a zero
    /// event type and a MinValue timestamp, which turns off the age check.
    /// </summary>
    private void ClearClientRecentInterruptedMergedSiegeContext()
    {
        this._clientRecentInterruptedMergedSiegeSettlementId = null;
        this._clientRecentInterruptedMergedSiegeMode = MergedSiegeMode.Attacker;
        this._clientRecentInterruptedMergedSiegeOriginalOwnerClanId = null;
        this._clientRecentInterruptedMergedSiegeBattleId = null;
        this._clientRecentInterruptedMergedSiegeSourceMapEventType = 0;
        this._clientRecentInterruptedMergedSiegeRecordedUtc = DateTime.MinValue;
    }

    /// <summary>
    /// Applies the client siege end only after TryLeaveClientMergedSiegeForTerminalEvidence has
    /// actually left the merged wait. This needs a client session, a non-empty settlement id and
    /// IsClientMergedSiegeSuppressed to be true for that settlement.
    /// </summary>
    internal void HandleClientMergedSiegeTerminalEvidence(string settlementId, string reason)
    {
        if (!CoopSession.IsClient || string.IsNullOrEmpty(settlementId))
        {
            return;
        }

        if (!this.TryLeaveClientMergedSiegeForTerminalEvidence(settlementId, reason))
        {
            return;
        }

        this.ApplySiegeEndedOnClient(settlementId, true);
    }

    private bool TryLeaveClientMergedSiegeForTerminalEvidence(string settlementId, string reason)
    {
        if (!CoopSession.IsClient || string.IsNullOrEmpty(settlementId) || !this.IsClientMergedSiegeSuppressed(settlementId))
        {
            return false;
        }

        // notifyHost is false, and the "host-terminal:" prefix makes
        // ShouldClearRemoteHostVisualOnMergedExit clear the host ghost visual.
        this.LeaveClientMergedSiegeWaitingState(settlementId, false, $"host-terminal:{reason}");
        return true;
    }

    /// <summary>
    /// Finishes a leftover player encounter after an exit, in Attacker mode only. It skips the
    /// finish while a mission, simulation or main-party map event is running, or when there is no
    /// encounter at all.
    /// </summary>
    private static void TryFinishClientMergedSiegeEncounterAfterExit(string settlementId, MergedSiegeMode mode, string reason)
    {
        if (!CoopSession.IsClient || mode != MergedSiegeMode.Attacker)
        {
            return;
        }

        if (Mission.Current != null || PlayerEncounter.CurrentBattleSimulation != null)
        {
            return;
        }

        if (MobileParty.MainParty?.MapEvent != null || PlayerEncounter.Current == null)
        {
            return;
        }

        var settlement = Settlement.Find(settlementId);
        var menuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId;
        var encounterMatches = string.Equals(PlayerEncounter.EncounterSettlement?.StringId, settlementId, StringComparison.Ordinal);
        var encounteredSettlementMatches = settlement != null
            && IsSettlementEncounterDriverForParty(PlayerEncounter.EncounteredMobileParty, settlement);
        var mergedJoinMenu = SiegeContext.IsSiegeMenu(menuId)
            || string.Equals(menuId, "join_siege_event", StringComparison.Ordinal)
            || string.Equals(menuId, "menu_siege_strategies", StringComparison.Ordinal);
        // At least one link to this siege is needed before finishing: the encounter settlement
        // matches, the encountered party drives this settlement's encounter, or the current menu
        // is a siege, join or strategies menu.
        if (!encounterMatches && !encounteredSettlementMatches && !mergedJoinMenu)
        {
            return;
        }

        try
        {
            var encounteredPartyId = PlayerEncounter.EncounteredMobileParty?.StringId ?? "none";
            PlayerEncounter.Finish(false);
            DiagnosticLog2.Info($"[MERGED SIEGE] Client: finished stale merged siege encounter after exit settlement={settlementId} reason={reason} menu={menuId ?? "none"} encountered={encounteredPartyId}");
        }
        catch (Exception ex)
        {
            DiagnosticLog2.Info($"[MERGED SIEGE] Client: failed to finish stale merged siege encounter after exit settlement={settlementId} reason={reason} ex={ex.Message}");
        }
    }

    /// <summary>
    /// Uses the same checks as TryFinishClientMergedSiegeEncounterAfterExit, except that the only
    /// menu accepted is join_siege_event. After the finish it also resets the main party's
    /// movement, using the Attacker mode.
    /// </summary>
    private static void TryCloseClientUnsupportedActiveAssaultJoinEncounter(string settlementId, string source)
    {
        if (!CoopSession.IsClient
            || Mission.Current != null
            || PlayerEncounter.CurrentBattleSimulation != null
            || MobileParty.MainParty?.MapEvent != null
            || PlayerEncounter.Current == null)
        {
            return;
        }

        var settlement = Settlement.Find(settlementId);
        var menuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId;
        var encounterMatches = string.Equals(PlayerEncounter.EncounterSettlement?.StringId, settlementId, StringComparison.Ordinal);
        var encounteredSettlementMatches = settlement != null
            && IsSettlementEncounterDriverForParty(PlayerEncounter.EncounteredMobileParty, settlement);
        var joinSiegeMenu = string.Equals(menuId, "join_siege_event", StringComparison.Ordinal);
        if (!encounterMatches && !encounteredSettlementMatches && !joinSiegeMenu)
        {
            return;
        }

        try
        {
            var encounteredPartyId = PlayerEncounter.EncounteredMobileParty?.StringId ?? "none";
            PlayerEncounter.Finish(false);
            TryResetClientMainPartyMovementAfterMergedSiegeExit(settlementId, MergedSiegeMode.Attacker, "active-assault-unsupported");
            DiagnosticLog2.Info($"[SIEGE JOIN] Client: closed unsupported active assault join encounter settlement={settlementId} menu={menuId ?? "none"} encountered={encounteredPartyId} source={source}");
        }
        catch (Exception ex)
        {
            DiagnosticLog2.Info($"[SIEGE JOIN] Client: failed to close unsupported active assault join encounter settlement={settlementId} source={source} ex={ex.Message}");
        }
    }

    /// <summary>
    /// Reports true when a mission, a battle simulation or a main-party map event exists. It does
    /// not look at PlayerEncounter.Current.
    /// </summary>
    private static bool IsBattleOrSimulationActive()
    {
        if (Mission.Current != null)
        {
            return true;
        }

        if (PlayerEncounter.CurrentBattleSimulation != null)
        {
            return true;
        }

        if (MobileParty.MainParty?.MapEvent != null)
        {
            return true;
        }

        return false;
    }

    internal void NoteMergedSiegeActiveAssaultJoinMenuOpened(string source)
    {
        // Looks for the settlement in the current settlement first, then the encounter settlement,
        // then SiegeContext. The settlement must be a fortification with a siege event whose
        // assault is active.
        var merged = Settlement.CurrentSettlement ?? PlayerEncounter.EncounterSettlement ?? SiegeContext.FindCurrentSettlement();
        if (merged == null || !merged.IsFortification || merged.SiegeEvent == null)
        {
            return;
        }

        var settlementId = merged.StringId;
        if (!IsSettlementActiveSiegeAssault(merged))
        {
            return;
        }

        // The client wait check comes before the host check, so a client that should keep waiting
        // is sent back to the merged attacker wait menu.
        if (this.ShouldClientStayWaitingForMergedSiegeAssault(settlementId))
        {
            this.TryRestoreClientMergedAttackerWaitingMenu(settlementId, source);
            DiagnosticLog2.Info($"[MERGED SIEGE] Client: redirected active assault join menu back to merged wait settlement={settlementId} source={source}");
            return;
        }

        // The host pauses only when it is running a merged siege for this settlement in Attacker
        // mode.
        if (!CoopSession.IsHost
            || !this.IsHostMergedSiegeActive(settlementId)
            || this._hostActiveMergedSiegeMode != MergedSiegeMode.Attacker)
        {
            return;
        }

        this.BeginHostMergedActiveAssaultPause(settlementId, source);
        DiagnosticLog2.Info($"[MERGED SIEGE] Host: active assault join menu opened settlement={settlementId} source={source} hostCommands={this._hostActiveMergedSiegeHostCommands}");
    }

    /// <summary>
    /// Returns true when it has handled the join consequence: the client was sent back to its wait
    /// menu, or the host joined as attacker and switched to the encounter menu. It returns false
    /// when no merged siege applies or the host redirect throws.
    /// </summary>
    internal bool TryHandleMergedSiegeActiveAssaultJoinMenuConsequence(string source)
    {
        var merged = Settlement.CurrentSettlement ?? PlayerEncounter.EncounterSettlement ?? SiegeContext.FindCurrentSettlement();
        if (merged == null || !merged.IsFortification || merged.SiegeEvent == null)
        {
            return false;
        }

        var settlementId = merged.StringId;
        if (!IsSettlementActiveSiegeAssault(merged))
        {
            return false;
        }

        if (this.ShouldClientStayWaitingForMergedSiegeAssault(settlementId))
        {
            this.TryRestoreClientMergedAttackerWaitingMenu(settlementId, source);
            DiagnosticLog2.Info($"[MERGED SIEGE] Client: suppressed active assault join consequence settlement={settlementId} source={source}");
            return true;
        }

        if (!CoopSession.IsHost
            || !this.IsHostMergedSiegeActive(settlementId)
            || this._hostActiveMergedSiegeMode != MergedSiegeMode.Attacker)
        {
            return false;
        }

        // The pause starts before JoinBattle. If the join or the menu switch throws, the pause
        // stays in place and false is returned.
        this.BeginHostMergedActiveAssaultPause(settlementId, source);
        try
        {
            PlayerEncounter.JoinBattle(BattleSideEnum.Attacker);
            GameMenu.SwitchToMenu("encounter");
            DiagnosticLog2.Info($"[MERGED SIEGE] Host: redirected active merged attacker assault to encounter settlement={settlementId} source={source} hostCommands={this._hostActiveMergedSiegeHostCommands}");
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticLog2.Info($"[MERGED SIEGE] Host: active assault redirect failed settlement={settlementId} source={source} ex={ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Runs only when the host has a paused settlement. If the merged attacker siege is still
    /// active, the host state is cancelled instead of the pause being released. Otherwise the pause
    /// is released with the menu-leave reason.
    /// </summary>
    internal void NoteMergedSiegeActiveAssaultJoinMenuLeave(string source)
    {
        if (!CoopSession.IsHost || string.IsNullOrEmpty(this._hostMergedActiveAssaultPauseSettlementId))
        {
            return;
        }

        var settlementId = this._hostMergedActiveAssaultPauseSettlementId ?? string.Empty;
        if (string.IsNullOrEmpty(settlementId))
        {
            return;
        }

        if (this.IsHostMergedSiegeActive(settlementId) && this._hostActiveMergedSiegeMode == MergedSiegeMode.Attacker)
        {
            if (this._hostExpectedMergedSiegeState.HasValue)
            {
                var expected = this._hostExpectedMergedSiegeState.Value;
                // The expected state is a Nullable value type, so changing its target to
                // PhaseKind.Value2 and its update time only edits a copy. That is why it is stored
                // back before the facts are built and checked for the shadow log.
                expected.SetTarget(PhaseKind.Value2);
                expected.SetUpdated(DateTime.UtcNow);
                this._hostExpectedMergedSiegeState = expected;
                var local = BuildCurrentMergedSiegeStateFacts(expected, true, false, 0U);
                var decision = SiegeSyncValidator.Validate(expected, local);
                LogShadowDecision("active-assault-leave", expected, local, decision, true, source, true);
            }
            else
            {
                LogShadowObservation("active-assault-leave", settlementId, this._hostActiveMergedSiegeMode, "send-cancelled-and-clear-host-state", "menu-leave", source);
            }

            this.CancelHostMergedSiegeState(settlementId, this._hostActiveMergedSiegeMode, $"state-machine:active-assault-menu-leave:{source}");
            return;
        }

        this.ReleaseHostMergedActiveAssaultPause(settlementId, $"menu-leave:{source}", true);
    }

    /// <summary>
    /// Uses the paused settlement id first, then the active merged siege id. It acts only while the
    /// host's merged siege for that settlement is active in Attacker mode.
    /// </summary>
    internal void NoteMergedSiegeActiveAssaultEncounterLeave(string source)
    {
        if (!CoopSession.IsHost)
        {
            return;
        }

        var settlementId = this._hostMergedActiveAssaultPauseSettlementId ?? this._hostActiveMergedSiegeSettlementId ?? string.Empty;
        if (string.IsNullOrEmpty(settlementId))
        {
            return;
        }

        if (!this.IsHostMergedSiegeActive(settlementId) || this._hostActiveMergedSiegeMode != MergedSiegeMode.Attacker)
        {
            return;
        }

        var settlement = Settlement.Find(settlementId);
        var originalOwner = this._hostActiveMergedSiegeOriginalOwnerClanId ?? string.Empty;
        // When the siege is still running and the owner clan has not changed, the siege is rebased
        // instead of resolved. A missing settlement, an ended siege event or a new owner goes on
        // to the resolve below.
        if (settlement?.SiegeEvent != null && !HasMergedSiegeOwnerChanged(settlement, originalOwner))
        {
            var battleId = this._hostActiveMergedSiegeBattleId;
            if (!this.TryRebaseHostMergedSiegeAfterNonTerminalAssault(
                settlementId,
                this._hostActiveMergedSiegeMode,
                settlement,
                battleId,
                $"active-assault-encounter-leave:{source}",
                "same-siege-still-active"))
            {
                // A failed rebase is only logged; the active merged siege state is left in place.
                DiagnosticLog2.Info($"[SIEGE STATE] Reconcile side=host action=hold-active-after-rebase-failed settlement={settlementId} mode={this._hostActiveMergedSiegeMode} battle={battleId} reason=same-siege-still-active source=active-assault-encounter-leave:{source}");
            }
            return;
        }

        var batId = this._hostActiveMergedSiegeBattleId;
        // Resolves the host siege after the battle, passing true as the last argument only when
        // the active battle id is nonzero.
        this.TryResolveHostMergedSiegeAfterBattleCompletion(settlementId, batId, $"active-assault-encounter-leave:{source}", batId != 0U && batId == this._hostActiveMergedSiegeBattleId);
    }
}
