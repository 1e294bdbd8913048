/*
 * Supports the co-op merged-siege flow. Game-menu conditions and init callbacks keep a client, or
 * an AI-led host, parked in a non-interactive wait menu while another side commands the siege.
 * Other helpers repair the client's settlement encounter before switching it into the defender
 * wait menu. Leaving is routed through state-clearing calls, and on the host the expected state is
 * validated and logged before it is cancelled. Further helpers capture siege data (walls,
 * besiegers, engines, preparation) into packets and a string fingerprint, and copy a client's
 * regular troops onto a ghost party. Many game internals are read or written by reflection, and
 * those paths swallow exceptions and fall back to empty or zero values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using Authority;
using Diagnostics;

namespace BannerlordTogether
{
    public partial class SiegeSyncBehavior : CampaignBehaviorBase
    {
        #region Siege Debug / Verbose

        /// <summary>
        /// Builds one log line from a party's AI behaviours, settlement and target references and
        /// map event. A null party yields the text null, and each missing reference prints as none.
        /// </summary>
        private static string DescribeVerboseSiegePartyState(MobileParty party)
        {
            if (party == null) return "null";

            string activeEvent;
            // The map event id is read inside its own try so that a throwing Id getter downgrades
            // that field to active or none instead of losing the whole description.
            try
            {
                activeEvent = party.MapEvent?.Id.ToString() ?? "none";
            }
            catch
            {
                activeEvent = party.MapEvent != null ? "active" : "none";
            }

            // targetParty prints TargetParty, else ShortTermTargetParty, else none. A missing Ai
            // object reports doNotMakeNewDecisions=false.
            return DescribeParty(party) + " " +
                   $"default={party.DefaultBehavior} short={party.ShortTermBehavior} " +
                   $"currentSettlement={party.CurrentSettlement?.StringId ?? "none"} " +
                   $"besieged={party.BesiegedSettlement?.StringId ?? "none"} " +
                   $"targetSettlement={party.TargetSettlement?.StringId ?? "none"} " +
                   $"shortTargetSettlement={party.ShortTermTargetSettlement?.StringId ?? "none"} " +
                   $"targetParty={party.TargetParty?.StringId ?? party.ShortTermTargetParty?.StringId ?? "none"} " +
                   $"mapEventId={activeEvent} " +
                   $"doNotMakeNewDecisions={party.Ai?.DoNotMakeNewDecisions ?? false}";
        }
        #endregion

        #region Siege UI Error Handling

        /// <summary>
        /// Shows a red on-screen error on clients only, at most once per kind and settlement pair
        /// within the ClientSiegeErrorThrottle window. Hosts return immediately.
        /// </summary>
        private static void ShowClientSiegeError(string kind, string settlementId, string message)
        {
            if (!CoopSession.IsClient) return;

            // Kind and settlement id are joined with a colon, so kind assault with settlement x
            // forms the key assault:x, and only repeats of that exact pair are suppressed.
            var key = kind + ":" + settlementId;
            var now = DateTime.UtcNow;
            // The shared static dictionary is locked while it is checked and updated. A suppressed
            // call returns before writing, so repeated suppressed calls never push the window
            // further out.
            lock (_nextClientSiegeErrorUtcByKey)
            {
                if (_nextClientSiegeErrorUtcByKey.TryGetValue(key, out var nextAllowed) &&
                    now < nextAllowed)
                {
                    return;
                }

                _nextClientSiegeErrorUtcByKey[key] = now.Add(ClientSiegeErrorThrottle);
            }

            InformationManager.DisplayMessage(
                new InformationMessage(message, Colors.Red));
        }
        #endregion

        #region Client Merged Siege Wait State

        /// <summary>
        /// Menu condition for the passive status option. It is visible only while the client is
        /// merged-waiting, and it is shown with the wait icon and disabled so it cannot be clicked.
        /// </summary>
        private bool MergedSiegeWaitStatusCondition(MenuCallbackArgs args)
        {
            if (!IsClientMergedSiegeWaiting()) return false;
            args.optionLeaveType = GameMenuOption.LeaveType.Wait;
            args.IsEnabled = false;
            return true;
        }

        /// <summary>
        /// Host-side counterpart, shown while the host waits in a merged attacker siege led by AI.
        /// It also logs the passive wait state once per settlement.
        /// </summary>
        private bool HostAiLedMergedSiegeWaitStatusCondition(MenuCallbackArgs args)
        {
            if (!CoopSession.IsHost || string.IsNullOrEmpty(_hostActiveMergedSiegeSettlementId)) return false;
            if (!IsHostWaitingInAiLedMergedAttackerSiege(_hostActiveMergedSiegeSettlementId)) return false;
            args.optionLeaveType = GameMenuOption.LeaveType.Wait;
            args.IsEnabled = false;

            // The last-logged settlement id makes this log fire once per settlement rather than on
            // every menu refresh. The id is stored even when Settlement.Find returns null, so a
            // missing settlement is not retried.
            if (!string.Equals(
                    _hostAiLedMergedAttackerWaitStatusLoggedSettlementId,
                    _hostActiveMergedSiegeSettlementId,
                    StringComparison.Ordinal))
            {
                var settlement = Settlement.Find(_hostActiveMergedSiegeSettlementId);
                if (settlement != null)
                {
                    LogHostAiLedMergedAttackerWaitState(
                        settlement,
                        "PassiveWaitStatus",
                        "menu_siege_strategies",
                        "hostCommands=false",
                        TimeSpan.Zero,
                        normalLog: true);
                }

                _hostAiLedMergedAttackerWaitStatusLoggedSettlementId =
                    _hostActiveMergedSiegeSettlementId;
            }
            return true;
        }

        /// <summary>
        /// Handles the host leaving an AI-led merged attacker siege through a native menu. It logs
        /// how the observed state compares with the expected one, then cancels the host merged
        /// state and tells the player.
        /// </summary>
        internal void NoteHostAiLedMergedAttackerNativeLeave(string reason)
        {
            if (!CoopSession.IsHost || string.IsNullOrEmpty(_hostActiveMergedSiegeSettlementId)) return;
            if (!IsHostWaitingInAiLedMergedAttackerSiege(_hostActiveMergedSiegeSettlementId)) return;

            var settlementId = _hostActiveMergedSiegeSettlementId ?? string.Empty;
            if (string.IsNullOrEmpty(settlementId)) return;
            // With an expected state, current facts are rebuilt with outcomeApplied false and
            // battle id 0, then run through SiegeSyncValidator so the log shows what it would
            // decide at leave time. Without an expected state, only a plain observation is logged.
            // Both branches only log, and cancellation below happens either way.
            if (_hostExpectedMergedSiegeState != null)
            {
                var expectedState = _hostExpectedMergedSiegeState.Value;
                var observedFacts = BuildCurrentMergedSiegeStateFacts(
                    expectedState,
                    isHostState: true,
                    outcomeApplied: false,
                    currentBattleIdOverride: 0);
                var observedDecision = SiegeSyncValidator.Validate(
                    expectedState,
                    observedFacts);
                LogShadowDecision(
                    "host-leave",
                    expectedState,
                    observedFacts,
                    observedDecision,
                    isHostState: true,
                    source: reason,
                    normalLog: true);
            }
            else
            {
                LogShadowObservation(
                    "host-leave",
                    settlementId,
                    MergedSiegeMode.Attacker,
                    proposedAction: "send-cancelled-and-clear-host-state",
                    detail: reason,
                    source: nameof(NoteHostAiLedMergedAttackerNativeLeave));
            }
            // Cancellation comes after logging so the logged facts still describe the state before
            // it is cleared. The reason is prefixed with state-machine:native-leave.
            CancelHostMergedSiegeState(
                settlementId,
                MergedSiegeMode.Attacker,
                $"state-machine:native-leave:{reason}");
            InformationManager.DisplayMessage(
                new InformationMessage("[BT] You left the merged siege.", Colors.Yellow));
            DiagnosticLog2.LogSiege($"[MERGED SIEGE] Host: cleared AI-led merged attacker state for native leave settlement={settlementId} reason={reason}");
        }
        /// <summary>
        /// Menu ids are compared ordinally against the exact ids used for the merged wait menus.
        /// </summary>
        private static bool IsMergedDefenderWaitMenu(string menuId)
        {
            return string.Equals(menuId, ClientMergedDefenderWaitMenuId, StringComparison.Ordinal);
        }

        private static bool IsMergedAttackerWaitMenu(string menuId)
        {
            return string.Equals(menuId, ClientMergedAttackerWaitMenuId, StringComparison.Ordinal);
        }

        private static bool IsMergedWaitMenu(string menuId)
        {
            return IsMergedAttackerWaitMenu(menuId) ||
                   IsMergedDefenderWaitMenu(menuId);
        }

        /// <summary>
        /// True only on a client that is merged-waiting in attacker mode. The defender check below
        /// differs only in the mode it tests.
        /// </summary>
        private bool IsClientMergedAttackerWaiting()
        {
            return CoopSession.IsClient &&
                   IsClientMergedSiegeWaiting() &&
                   _clientWaitingMergedSiegeMode == MergedSiegeMode.Attacker;
        }

        private bool IsClientMergedDefenderWaiting()
        {
            return CoopSession.IsClient &&
                   IsClientMergedSiegeWaiting() &&
                   _clientWaitingMergedSiegeMode == MergedSiegeMode.DefenderInsideSettlement;
        }

        /// <summary>
        /// Any settlement that is not a town maps to the castle menu id.
        /// </summary>
        private static string GetSettlementInteriorMenuId(Settlement settlement)
        {
            return settlement.IsTown ? "town" : "castle";
        }

        /// <summary>
        /// The init callbacks only set the wait leave type, and only when the matching client mode
        /// is active, so the same menus opened in other states are left untouched.
        /// </summary>
        private void MergedAttackerWaitMenuOnInit(MenuCallbackArgs args)
        {
            if (!IsClientMergedAttackerWaiting()) return;
            args.optionLeaveType = GameMenuOption.LeaveType.Wait;
        }

        private void MergedDefenderWaitMenuOnInit(MenuCallbackArgs args)
        {
            if (!IsClientMergedDefenderWaiting()) return;
            args.optionLeaveType = GameMenuOption.LeaveType.Wait;
        }

        /// <summary>
        /// Puts a waiting defender client back into the defender wait menu when something has
        /// switched it away. The attempt is skipped during a mission or a main-party map event,
        /// when that menu is already open, and more often than once per 500 ms.
        /// </summary>
        private void RefreshClientMergedDefenderWaitingMenu(string source)
        {
            if (!CoopSession.IsClient || !IsClientMergedDefenderWaiting()) return;
            if (DateTime.UtcNow < _nextClientMergedWaitMenuRefreshUtc) return;
            if (Mission.Current != null || MobileParty.MainParty?.MapEvent != null) return;

            var settlementId = _clientWaitingMergedSiegeSettlementId ?? string.Empty;
            if (string.IsNullOrEmpty(settlementId)) return;
            var settlement = Settlement.Find(settlementId);
            if (settlement == null) return;

            // With no campaign or menu context the id reads none, which is not a wait menu, so the
            // restore goes ahead.
            var currentMenuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId
                ?? "none";
            if (IsMergedDefenderWaitMenu(currentMenuId))
            {
                return;
            }

            // The throttle is set before the repair and switch are attempted, so a failing repair
            // is retried at most every 500 ms instead of on every call.
            _nextClientMergedWaitMenuRefreshUtc = DateTime.UtcNow.AddMilliseconds(500);
            // The encounter is repaired first because TrySwitchClientMergedDefenderWaitMenu
            // refuses unless both the encounter settlement and the hero's settlement equal this
            // settlement.
            if (!EnsureClientSettlementEncounterForMergedWait(
                    settlement,
                    source + ":refresh"))
            {
                return;
            }

            try
            {
                if (!TrySwitchClientMergedDefenderWaitMenu(
                        settlement,
                        "restore-defender-wait-menu"))
                {
                    return;
                }

                DiagnosticLog2.LogSiege(
                    $"[MERGED SIEGE] Client: restored defender wait menu settlement={settlementId} source={source} previousMenu={currentMenuId}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogSiege(
                    $"[MERGED SIEGE] Client: defender wait menu restore failed settlement={settlementId} " +
                    $"source={source} previousMenu={currentMenuId} ex={ex}");
            }
        }

        /// <summary>
        /// Switches to the attacker wait menu, returning true straight away if it is already open.
        /// Failures are logged and reported as false. Unlike the defender switch, no settlement
        /// context is checked here.
        /// </summary>
        private bool TrySwitchClientMergedAttackerWaitMenu(
            Settlement settlement,
            string source)
        {
            if (!CoopSession.IsClient || settlement == null) return false;

            var settlementId = settlement.StringId;
            var currentMenuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId
                ?? "none";
            if (IsMergedAttackerWaitMenu(currentMenuId))
            {
                return true;
            }

            try
            {
                GameMenu.SwitchToMenu(ClientMergedAttackerWaitMenuId);
                DiagnosticLog2.LogSiege(
                    $"[MERGED SIEGE] Client: switched attacker BT wait menu settlement={settlementId} source={source} previousMenu={currentMenuId} overlay=None");
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogSiege(
                    $"[MERGED SIEGE] Client: attacker BT wait menu switch failed settlement={settlementId} " +
                    $"source={source} previousMenu={currentMenuId} overlay={ClientMergedWaitMenuOverlayName} ex={ex}");
                return false;
            }
        }

        /// <summary>
        /// Switches to the defender wait menu only when both the player encounter settlement and
        /// the main hero's settlement match the target. The current-settlement and main-party ids
        /// are gathered only for the log lines.
        /// </summary>
        private bool TrySwitchClientMergedDefenderWaitMenu(
            Settlement settlement,
            string source)
        {
            if (!CoopSession.IsClient || settlement == null) return false;

            var settlementId = settlement.StringId;
            var currentMenuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId
                ?? "none";
            var encounterSettlementId = PlayerEncounter.EncounterSettlement?.StringId ?? "none";
            var heroSettlementId = Hero.MainHero?.CurrentSettlement?.StringId ?? "none";
            var currentSettlementId = Settlement.CurrentSettlement?.StringId ?? "none";
            var mainPartySettlementId = MobileParty.MainParty?.CurrentSettlement?.StringId ?? "none";
            var hasEncounterSettlement = string.Equals(
                encounterSettlementId,
                settlementId,
                StringComparison.Ordinal);
            var inSettlement = string.Equals(
                heroSettlementId,
                settlementId,
                StringComparison.Ordinal);
            // For example, a hero at settlement A with no encounter settlement has encounter id
            // none, fails the first test, and the switch is skipped with reason
            // invalid-settlement-context and a false result.
            if (!hasEncounterSettlement ||
                !inSettlement)
            {
                DiagnosticLog2.LogSiege(
                    $"[MERGED SIEGE] Client: defender wait menu switch skipped settlement={settlementId} " +
                    $"source={source} reason=invalid-settlement-context menu={currentMenuId} " +
                    $"encounterSettlement={encounterSettlementId} heroSettlement={heroSettlementId} " +
                    $"currentSettlement={currentSettlementId} mainPartySettlement={mainPartySettlementId}");
                return false;
            }

            try
            {
                GameMenu.SwitchToMenu(ClientMergedDefenderWaitMenuId);
                DiagnosticLog2.LogSiege(
                    $"[MERGED SIEGE] Client: switched defender wait menu settlement={settlementId} " +
                    $"source={source} previousMenu={currentMenuId} overlay=None " +
                    $"encounterSettlement={encounterSettlementId} heroSettlement={heroSettlementId} " +
                    $"currentSettlement={currentSettlementId} mainPartySettlement={mainPartySettlementId}");
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogSiege(
                    $"[MERGED SIEGE] Client: defender wait menu switch failed settlement={settlementId} " +
                    $"source={source} previousMenu={currentMenuId} overlay={ClientMergedWaitMenuOverlayName} ex={ex}");
                return false;
            }
        }

        /// <summary>
        /// Repairs the client's settlement state for defender waiting. It starts a settlement
        /// encounter when none exists or the current one points elsewhere, then enters the
        /// settlement if the hero is not inside. Any exception is logged and returns false.
        /// </summary>
        private bool EnsureClientSettlementEncounterForMergedWait(
            Settlement settlement,
            string source)
        {
            if (!CoopSession.IsClient || settlement == null) return false;

            try
            {
                if (PlayerEncounter.Current == null ||
                    !string.Equals(
                        PlayerEncounter.EncounterSettlement?.StringId,
                        settlement.StringId,
                        StringComparison.Ordinal))
                {
                    // The encounter is started inside a SettlementAuthority encounter scope. When
                    // the main party belongs to an army, the army's leader party starts it instead
                    // of the main party.
                    using (SettlementAuthority.BeginEncounterScope("SiegeSyncBehavior.RestoreClientSettlementEncounter"))
                    {
                        EncounterManager.StartSettlementEncounter(
                            MobileParty.MainParty?.Army != null
                                ? MobileParty.MainParty.Army.LeaderParty
                                : MobileParty.MainParty,
                            settlement);
                    }
                }

                // Entering is a separate step because an encounter may already match while the
                // hero is still outside. Hero.MainHero is dereferenced without a null check, so a
                // missing hero lands in the catch and returns false.
                if (!string.Equals(
                        Hero.MainHero.CurrentSettlement?.StringId,
                        settlement.StringId,
                        StringComparison.Ordinal))
                {
                    PlayerEncounter.EnterSettlement();
                }

                DiagnosticLog2.LogSiegeVerbose(
                    $"[MERGED SIEGE] Client: ensured defender wait encounter settlement={settlement.StringId} source={source} menu={Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none"}");
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogSiege(
                    $"[MERGED SIEGE] Client: settlement wait encounter repair failed settlement={settlement.StringId} " +
                    $"source={source} ex={ex}");
                return false;
            }
        }

        /// <summary>
        /// The leave option is offered to every merged-waiting client, but the consequence below
        /// ignores it in defender mode.
        /// </summary>
        private bool MergedSiegeWaitLeaveCondition(MenuCallbackArgs args)
        {
            if (!IsClientMergedSiegeWaiting()) return false;
            args.optionLeaveType = GameMenuOption.LeaveType.Leave;
            return true;
        }

        private void MergedSiegeWaitLeaveConsequence(MenuCallbackArgs args)
        {
            if (!CoopSession.IsClient ||
                string.IsNullOrEmpty(_clientWaitingMergedSiegeSettlementId))
            {
                return;
            }

            // Defender waiting stays under host authority, so a defender leave is only logged,
            // with no state change and no message.
            if (_clientWaitingMergedSiegeMode == MergedSiegeMode.DefenderInsideSettlement)
            {
                DiagnosticLog2.LogSiege(
                    $"[MERGED SIEGE] Client: ignored merged wait leave settlement={_clientWaitingMergedSiegeSettlementId} " +
                    $"mode={_clientWaitingMergedSiegeMode} reason=defender-host-authority");
                return;
            }

            // Only attacker waiting reaches this point. The host is notified, and the player is
            // told the host keeps command.
            var settlementId = _clientWaitingMergedSiegeSettlementId;
            LeaveClientMergedSiegeWaitingState(settlementId, notifyHost: true, reason: "menu-leave");
            InformationManager.DisplayMessage(
                new InformationMessage("[BT] You left the merged siege. The host continues in command.", Colors.Yellow));
        }
        /// <summary>
        /// Captures the main party's regular troops as parallel arrays of troop id and count,
        /// skipping heroes and zero counts. Wounded troops are not counted separately. For example,
        /// a roster with a hero, 10 recruits and 0 archers gives one id with count 10. With no main
        /// party the default value is returned.
        /// </summary>
        private static TroopRosterSnapshot BuildClientTroopSnapshot()
        {
            var party = MobileParty.MainParty;
            if (party == null) return default;
            var typeIds = new List<string>();
            var counts = new List<int>();
            foreach (var element in party.MemberRoster.GetTroopRoster())
            {
                if (element.Character != null && !element.Character.IsHero && element.Number > 0)
                {
                    typeIds.Add(element.Character.StringId);
                    counts.Add(element.Number);
                }
            }
            return new TroopRosterSnapshot { TroopTypeIds = typeIds.ToArray(), Counts = counts.ToArray() };
        }

        /// <summary>
        /// Replaces a ghost party's regular troops with the snapshot. Every non-hero entry, wounded
        /// included, is removed first, then the snapshot counts are added as healthy troops. Heroes
        /// are kept.
        /// </summary>
        private static void ApplyTroopRosterSnapshotToGhost(
            MobileParty ghostParty,
            TroopRosterSnapshot snapshot)
        {
            if (ghostParty == null || snapshot.TroopTypeIds == null) return;
            // The roster is copied with ToList so the removal loop does not iterate a roster it is
            // changing.
            var currentRoster = ghostParty.MemberRoster.GetTroopRoster().ToList();
            foreach (var element in currentRoster)
            {
                if (element.Character != null && !element.Character.IsHero)
                    ghostParty.MemberRoster.AddToCounts(element.Character, -element.Number, woundedCount: -element.WoundedNumber);
            }
            ghostParty.MemberRoster.RemoveZeroCounts();
            for (var i = 0; i < snapshot.TroopTypeIds.Length; i++)
            {
                var charObj = global::TaleWorlds.CampaignSystem.CharacterObject.Find(snapshot.TroopTypeIds[i]);
                if (charObj == null) continue;
                // A missing count reads as 0, and ids that no longer resolve are skipped, so
                // mismatched arrays or unknown ids drop entries without failing. For example, ids
                // a, b, c with counts 5, 3 adds 5 of a and 3 of b, and c is skipped.
                var count = i < snapshot.Counts.Length ? snapshot.Counts[i] : 0;
                if (count > 0)
                    ghostParty.MemberRoster.AddToCounts(charObj, count);
            }
            // The party's visual is marked dirty after the roster change so it is rebuilt from the
            // new troops.
            ghostParty.Party.SetVisualAsDirty();
        }

        /// <summary>
        /// Writes the camp's _leaderParty field by reflection. A missing field or any exception is
        /// silently ignored, so callers cannot tell whether the write took effect.
        /// </summary>
        private static void SetBesiegerCampLeader(object camp, MobileParty leaderParty)
        {
            if (camp == null || leaderParty == null) return;
            try
            {
                camp.GetType().GetField("_leaderParty",
                    BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)
                    ?.SetValue(camp, leaderParty);
            }
            catch { }
        }
        #endregion

        #region Siege Snapshot

        /// <summary>
        /// Collects the full siege state for a settlement. Besiegers come from the expanded party
        /// list here, while BuildSiegeEventChanged uses only direct besiegers.
        /// </summary>
        private static SiegeSnapshot BuildSiegeSnapshot(Settlement settlement, object siegeEvent)
        {
            var besiegers = GetExpandedBesiegerParties(siegeEvent);
            return new SiegeSnapshot
            {
                SettlementStringId = settlement.StringId,
                WallSectionHpRatios = GetWallSectionHpRatios(settlement),
                BesiegerPartyIds = besiegers.Select(p => p.StringId).ToArray(),
                BesiegerPartyRefs = besiegers.Select(BattleSyncBehavior.BuildPartyRef).ToArray(),
                SiegeStartTimeHours = GetSiegeStartTimeHours(siegeEvent),
                SiegeEngines = GetSiegeEngines(siegeEvent).ToArray(),
                SiegePreparationProgress = GetSiegePreparationProgress(siegeEvent)
            };
        }

        /// <summary>
        /// Reports siege engines and preparation progress for a siege map event. The outputs stay
        /// empty and 0 when the event is not a siege or the settlement has no siege event. It
        /// returns true only when there is at least one engine or some progress.
        /// </summary>
        internal static bool TryBuildBattleStartSiegeVisualState(
            MapEvent mapEvent,
            out SiegeEngineEntry[] siegeEngines,
            out float siegePreparationProgress)
        {
            siegeEngines = Array.Empty<SiegeEngineEntry>();
            siegePreparationProgress = 0f;
            if (mapEvent == null || mapEvent.EventType != MapEvent.BattleTypes.Siege) return false;
            var settlement = mapEvent.MapEventSettlement;
            var siegeEvent = settlement?.SiegeEvent;
            if (settlement == null || siegeEvent == null) return false;

            siegeEngines = GetSiegeEngines(siegeEvent).ToArray();
            siegePreparationProgress = GetSiegePreparationProgress(siegeEvent);
            return siegeEngines.Length > 0 || siegePreparationProgress > 0f;
        }

        /// <summary>
        /// Builds the start or end notice for a siege. On end, the besieger lists and both faction
        /// ids are empty. On start, the attacker faction comes from the besieger camp leader, read
        /// by field or property name.
        /// </summary>
        private static SiegeEventChangedPacket BuildSiegeEventChanged(
            Settlement settlement,
            object siegeEvent,
            bool started)
        {
            var besiegers = started
                ? GetDirectBesiegerParties(siegeEvent)
                : new List<MobileParty>();

            string attackerFactionId = "";
            if (started)
            {
                var besiegeCamp = GetMemberByTypeName(siegeEvent, "BesiegerCamp");
                // If the camp or its leader cannot be found, or the member is not a MobileParty,
                // the attacker faction stays empty rather than failing.
                var campLeader = (besiegeCamp != null
                    ? GetMemberByName(besiegeCamp, "_leaderParty", "LeaderParty")
                    : null) as MobileParty;
                if (campLeader != null)
                    attackerFactionId = campLeader.MapFaction?.StringId ?? "";
            }

            return new SiegeEventChangedPacket
            {
                SettlementStringId = settlement.StringId,
                IsSiegeStarted = started,
                AttackerFactionId = attackerFactionId,
                DefenderFactionId = started ? (settlement.MapFaction?.StringId ?? "") : "",
                BesiegerPartyIds = besiegers.Select(p => p.StringId).ToArray(),
                BesiegerPartyRefs = besiegers.Select(BattleSyncBehavior.BuildPartyRef).ToArray()
            };
        }

        /// <summary>
        /// Flattens a snapshot into a string for change detection, so equal fingerprints mean no
        /// covered field changed beyond rounding. Preparation is rounded to 3 decimals, wall ratios
        /// to 2, and engine hit points to whole numbers, using the current culture. Values are
        /// appended without separators, so wall ratios 0.5 and 1 produce 0.501.00.
        /// </summary>
        private static string ComputeFingerprint(SiegeSnapshot snap)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(snap.SettlementStringId);
            sb.Append("|prep=").Append(snap.SiegePreparationProgress.ToString("F3"));
            if (snap.WallSectionHpRatios != null)
                foreach (var v in snap.WallSectionHpRatios)
                    sb.Append(v.ToString("F2"));
            if (snap.BesiegerPartyIds != null)
                foreach (var p in snap.BesiegerPartyIds)
                    sb.Append(p);
            if (snap.BesiegerPartyRefs != null)
                foreach (var p in snap.BesiegerPartyRefs)
                    sb.Append($"{p.WorldPartySyncId}:{p.WorldPartyKind}:{p.PartyId}:{p.LeaderHeroId}");
            if (snap.SiegeEngines != null)
                foreach (var e in snap.SiegeEngines)
                    sb.Append($"{e.BattleSide}{e.IsRanged}{e.SlotIndex}{e.SiegeEngineTypeId}" +
                              $"{e.IsDestroyed}{e.Hitpoints:F0}");
            return sb.ToString();
        }

        /// <summary>
        /// Reads the wall section hit-point ratios by reflection. Settlements that are neither town
        /// nor castle, a missing property, a null value or any exception all yield an empty array.
        /// </summary>
        private static float[] GetWallSectionHpRatios(Settlement settlement)
        {
            try
            {
                if (!settlement.IsTown && !settlement.IsCastle) return Array.Empty<float>();
                var t = settlement.GetType();
                var prop = t.GetProperty("SettlementWallSectionHitPointsRatioList",
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (prop == null) return Array.Empty<float>();
                var val = prop.GetValue(settlement);
                if (val == null) return Array.Empty<float>();
                // A typed float sequence is copied directly, while an untyped one keeps only the
                // items that are floats.
                return val is IEnumerable<float> fe ? fe.ToArray() :
                       val is IEnumerable ie ? ie.OfType<float>().ToArray() : Array.Empty<float>();
            }
            catch { return Array.Empty<float>(); }
        }

        /// <summary>
        /// Counts the same list without checking item types, and any failure reads as 0 sections.
        /// </summary>
        private static int GetWallSectionCount(Settlement settlement)
        {
            try
            {
                var prop = settlement.GetType().GetProperty("SettlementWallSectionHitPointsRatioList",
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (prop == null) return 0;
                var val = prop.GetValue(settlement);
                if (val == null) return 0;
                return val is ICollection col ? col.Count : val is IEnumerable ie ? ie.Cast<object>().Count() : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Calls the settlement's wall-section setter by reflection with an exact int and float
        /// signature. If the method is missing or throws, nothing happens and no error surfaces.
        /// </summary>
        private static void SetWallSectionHpRatio(Settlement settlement, int index, float ratio)
        {
            try
            {
                settlement.GetType()
                    .GetMethod("SetWallSectionHitPointsRatioAtIndex",
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic,
                        null, new[] { typeof(int), typeof(float) }, null)
                    ?.Invoke(settlement, new object[] { index, ratio });
            }
            catch { }
        }

        /// <summary>
        /// Reads the siege start time by either member name and converts it through its ToHours
        /// property. Any missing piece or failure gives 0.
        /// </summary>
        private static double GetSiegeStartTimeHours(object siegeEvent)
        {
            try
            {
                var ct = GetMemberByName(siegeEvent, "SiegeStartTime", "_siegeStartTime");
                if (ct == null) return 0;
                var toHours = ct.GetType().GetProperty("ToHours");
                return toHours != null ? (double)toHours.GetValue(ct) : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Lists deployed engines in a fixed order: attacker ranged, attacker melee, then defender
        /// ranged. Defender melee engines are not collected. Anything that is not a SiegeEvent
        /// gives an empty list.
        /// </summary>
        private static List<SiegeEngineEntry> GetSiegeEngines(object siegeEvent)
        {
            var entries = new List<SiegeEngineEntry>();
            if (!(siegeEvent is SiegeEvent se)) return entries;
            AddDeployedSiegeEngines(entries, se, BattleSideEnum.Attacker, isRanged: true);
            AddDeployedSiegeEngines(entries, se, BattleSideEnum.Attacker, isRanged: false);
            AddDeployedSiegeEngines(entries, se, BattleSideEnum.Defender, isRanged: true);
            return entries;
        }
        #endregion
    }
}
