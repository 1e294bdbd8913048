/*
 * Coordinates the shared campaign clock of a co-op session, where the host alone changes pause and
 * speed. The hotkeys on 2 and 3 are handled only on the local campaign map: the host applies the
 * change directly, and a client sends a TimeControlCommandPacket that the host checks against both
 * its own state and the client's. Pause state packets drained from the out-of-band queues
 * overwrite the session's pause, fast-forward and permission flags and reapply the campaign's time
 * mode. The merged-battle, town-walkaround and both-players-battle auto-pauses each keep their own
 * flag, so they pause once on entry and release once on exit. Rate-limited diagnostic lines record
 * the role, state, menu, encounter and remote battle presence behind each decision.
 */
using System;
using Authority;
using BannerlordTogether.Diagnostics;
using Diagnostics;
using Spectating;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.Core;
using TaleWorlds.Core.ViewModelCollection.Information;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.GauntletUI.BaseTypes;
using TaleWorlds.GauntletUI.Data;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using BannerlordTogether.Network;
namespace BannerlordTogether
{
    public partial class CoopSubModule : MBSubModuleBase
    {
        // ── Pause-reason diagnostic logging ──────────────────────────────────

        private static void LogPauseReasonUpdate(bool requestedActive, string initiator, PauseReason reason, bool reasonChanged, bool wasPaused, bool wasFastForward, bool broadcast)
        {
            // wasPaused and wasFastForward were captured before the update, so these compare the
            // flags before and after it. Any change, or a changed reason, forces a log line even
            // when the signature repeats within the throttle window.
            bool stateChanged = wasPaused != CoopSession.IsPaused;
            bool speedChanged = wasFastForward != CoopSession.IsFastForward;
            bool shouldLogLifecycle = reasonChanged || stateChanged || speedChanged;
            // The signature includes the coordinator's description of its active reasons, so
            // identical repeated updates collapse into one line per PauseDiagnosticRepeatInterval
            // while any change in the active reasons produces a new line.
            string signature = $"{initiator}|{reason}|{requestedActive}|{CoopSession.IsPaused}|{CoopSession.IsFastForward}|{_pauseCoordinator.Describe()}";
            if (!ShouldLogPauseReasonDiagnostic(signature, shouldLogLifecycle))
                return;

            DiagnosticLog2.WriteLine($"[BT TIME] PauseReasonUpdate initiator={NormalizeDiagnosticValue(initiator)} reason={reason} " +
                  $"requestedActive={requestedActive} reasonChanged={reasonChanged} paused={CoopSession.IsPaused} " +
                  $"wasPaused={wasPaused} fast={CoopSession.IsFastForward} wasFast={wasFastForward} " +
                  $"broadcast={broadcast} activeReasons={_pauseCoordinator.Describe()} {BuildPauseDiagnosticContext()}");
        }

        /// <summary>
        /// Suppresses a line only when all three hold: it is not forced, its signature equals the
        /// last logged one (ordinal comparison), and the repeat deadline has not passed. Each
        /// logged line stores its signature and restarts the window. Example: A is logged at t0, so
        /// A again before t0 plus the interval returns false, B at any time returns true, and A
        /// right after B returns true again.
        /// </summary>
        private static bool ShouldLogPauseReasonDiagnostic(string signature, bool force)
        {
            DateTime now = DateTime.UtcNow;
            if (!force &&
                string.Equals(signature, _lastPauseReasonDiagnosticSignature, StringComparison.Ordinal) &&
                now < _nextPauseReasonDiagnosticRepeatUtc)
            {
                return false;
            }

            _lastPauseReasonDiagnosticSignature = signature;
            _nextPauseReasonDiagnosticRepeatUtc = now.Add(PauseDiagnosticRepeatInterval);
            return true;
        }

        private static bool IsPauseHeartbeatInitiator(string initiator)
        {
            // Exact, case-sensitive match, so only the literal initiator "HostHeartbeat" counts.
            return string.Equals(initiator, "HostHeartbeat", StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds one space-separated key=value line. Each getter that reads game state is wrapped
        /// in SafeDiagnosticValue, so a getter that throws writes "error:" plus the exception type
        /// instead of aborting the whole log line.
        /// </summary>
        private static string BuildPauseDiagnosticContext()
        {
            DateTime now = DateTime.UtcNow;
            // Freshness is computed inline here rather than through
            // IsRemoteClientBattlePresenceFresh. That method clears the presence on timeout, so
            // building a diagnostic line never changes the remote battle state.
            bool remoteBattleFresh = _remoteClientBattlePresenceActive &&
                (now - _remoteClientBattlePresenceReceivedUtc) <= RemoteClientBattlePresenceTimeout;

            return $"role={DescribeSessionRole()} " +
                   $"state={SafeDiagnosticValue((Func<string>)(() => BannerlordTogetherSaveState.GetCompactDiagnosticState()))} " +
                   $"menu={SafeDiagnosticValue((Func<string>)(() => BannerlordTogetherSaveState.GetCompactActiveMenu()))} " +
                   $"mode={SafeDiagnosticValue((Func<string>)(() => GetCampaignTimeControlModeDiagnostic()))} " +
                   $"simpleMode={SafeDiagnosticValue((Func<string>)(() => GetCampaignSimpleTimeControlModeDiagnostic()))} " +
                   $"lock={SafeDiagnosticValue((Func<string>)(() => GetCampaignTimeControlLockDiagnostic()))} " +
                   $"dt={SafeDiagnosticValue((Func<string>)(() => GetCampaignDeltaTimeDiagnostic()))} " +
                   $"allowClientTime={CoopSession.AllowClientTimeControl} inSpNative={CoopSession.InSpNativeBattle} " +
                   $"spBattle={NormalizeDiagnosticValue((CoopSession.SpNativeBattleId ?? "none"))} mission={Mission.Current != null} " +
                   $"encounter={SafeDiagnosticValue((Func<string>)(() => GetEncounterDiagnosticContext()))} " +
                   $"mainPartyMapEvent={SafeDiagnosticValue((Func<string>)(() => GetMainPartyMapEventDiagnosticContext()))} " +
                   $"playerMapEvent={SafeDiagnosticValue((Func<string>)(() => GetPlayerMapEventDiagnosticContext()))} " +
                   $"mergedClient={BattleSyncBehavior.Instance?.IsMergedClientParticipating ?? false} " +
                   $"remoteBattleActive={_remoteClientBattlePresenceActive} remoteBattleFresh={remoteBattleFresh} " +
                   $"remoteBattleId={_remoteClientBattlePresenceBattleId} " +
                   $"remoteState={NormalizeDiagnosticValue(_remoteClientBattlePresenceActiveState)} " +
                   $"remoteContext={NormalizeDiagnosticValue(_remoteClientBattlePresenceContext)}";
        }

        /// <summary>
        /// Checks host, then client, then spectator, and the first match wins. When none of them is
        /// set the role reads "solo".
        /// </summary>
        private static string DescribeSessionRole()
        {
            if (CoopSession.IsHost) return "host";
            if (CoopSession.IsClient) return "client";
            if (CoopSession.IsSpectator) return JoinModeSpectator;
            return "solo";
        }

        /// <summary>
        /// A successful value is still normalized, so a null or blank result prints "none". Any
        /// exception becomes "error:" plus its type name, for example
        /// "error:NullReferenceException".
        /// </summary>
        private static string SafeDiagnosticValue(Func<string> getValue)
        {
            try
            {
                return NormalizeDiagnosticValue(getValue());
            }
            catch (Exception ex)
            {
                return "error:" + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Gate for local time hotkeys: input proceeds only on the campaign map with no mission
        /// running. Otherwise the reason is logged through the throttled ignore log and the caller
        /// drops the key press.
        /// </summary>
        private static bool TryBeginTimeControlInput(string inputName)
        {
            if (IsLocalCampaignMapTimeControlContext(out string reason))
            {
                return true;
            }

            LogTimeControlInputIgnored(inputName, reason);
            return false;
        }

        /// <summary>
        /// Uses the same throttling scheme as ShouldLogPauseReasonDiagnostic, but with no force
        /// option and with separate fields, so ignored-input lines and pause-reason lines never
        /// suppress each other. The signature joins input, reason, compact state and mission
        /// presence, so a change in any of them logs at once.
        /// </summary>
        private static void LogTimeControlInputIgnored(string inputName, string reason)
        {
            string signature = $"{NormalizeDiagnosticValue(inputName)}|{NormalizeDiagnosticValue(reason)}|{SafeDiagnosticValue((Func<string>)(() => BannerlordTogetherSaveState.GetCompactDiagnosticState()))}|{Mission.Current != null}";
            DateTime now = DateTime.UtcNow;
            if (string.Equals(signature, _lastTimeControlInputIgnoredSignature, StringComparison.Ordinal) &&
                now < _nextTimeControlInputIgnoredLogUtc)
            {
                return;
            }

            _lastTimeControlInputIgnoredSignature = signature;
            _nextTimeControlInputIgnoredLogUtc = now.Add(PauseDiagnosticRepeatInterval);
            DiagnosticLog2.WriteLine($"[BT TIME] LocalInputIgnored input={NormalizeDiagnosticValue(inputName)} " +
                  $"reason={NormalizeDiagnosticValue(reason)} {BuildLocalTimeControlContext()}");
        }

        /// <summary>
        /// Decides whether the host's pause hotkey may act during a battle. The host must be in a
        /// battle mission, and no fresh remote client battle presence may exist. The freshness
        /// check can clear a timed-out presence as a side effect.
        /// </summary>
        private static bool TryBeginHostBattlePauseInput(out string reason)
        {
            if (!CoopSession.IsHost)
            {
                reason = "not-host";
                return false;
            }
            if (!IsHostBattleTimeControlContext(out reason))
            {
                return false;
            }
            if (IsRemoteClientBattlePresenceFresh())
            {
                reason = "remote-client-in-battle";
                // Logged under the fixed input name "pause-hotkey", whatever input triggered this
                // check.
                LogTimeControlInputIgnored("pause-hotkey", reason);
                return false;
            }
            reason = "host-battle-client-not-in-battle";
            return true;
        }

        private static bool IsHostBattleTimeControlContext(out string reason)
        {
            if (Campaign.Current == null)
            {
                reason = "campaign-null";
                return false;
            }

            // Mission context is accepted from any of three signals: a MissionState as the active
            // game state, a current Mission, or the session's SP-native battle flag. Any one of
            // them is enough to go on to the battle check.
            GameState activeState = GameStateManager.Current?.ActiveState;
            bool missionContext = activeState is MissionState || Mission.Current != null || CoopSession.InSpNativeBattle;
            if (!missionContext)
            {
                reason = "host-not-in-mission";
                return false;
            }

            if (HasLocalBattleContextForTimeControl())
            {
                reason = "host-battle";
                return true;
            }

            // The reason carries the active state's type name, for example
            // "host-mission-not-battle:MissionState", or "null" when no state manager or active
            // state exists.
            reason = "host-mission-not-battle:" + (activeState?.GetType().Name ?? "null");
            return false;
        }

        /// <summary>
        /// Three independent probes, each in its own try block, so an exception in one is logged
        /// and the next probe still runs. Raid map events are excluded, so a raid alone never
        /// counts as a battle context.
        /// </summary>
        private static bool HasLocalBattleContextForTimeControl()
        {
            try
            {
                if (PlayerEncounter.CurrentBattleSimulation != null)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine("[BT TIME] HostBattlePauseContext currentBattleSimulation failed error=" + ex.GetType().Name + ": " + ex.Message);
            }

            try
            {
                var playerMapEvent = TaleWorlds.CampaignSystem.MapEvents.MapEvent.PlayerMapEvent;
                if (playerMapEvent != null && !playerMapEvent.IsRaid)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine("[BT TIME] HostBattlePauseContext playerMapEvent failed error=" + ex.GetType().Name + ": " + ex.Message);
            }

            try
            {
                var mainPartyMapEvent = TaleWorlds.CampaignSystem.Party.MobileParty.MainParty?.MapEvent;
                if (mainPartyMapEvent != null && !mainPartyMapEvent.IsRaid)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine("[BT TIME] HostBattlePauseContext mainPartyMapEvent failed error=" + ex.GetType().Name + ": " + ex.Message);
            }

            return false;
        }

        private static string NormalizeDiagnosticValue(string? value)
        {
            // Null, empty and whitespace-only values all print "none". Spaces, tabs, CR and LF
            // become underscores so each value stays one token in a key=value line; for example
            // "Map State\n" becomes "Map_State_".
            if (string.IsNullOrWhiteSpace(value)) return "none";
            return value.Replace(' ', '_').Replace('\t', '_').Replace('\r', '_').Replace('\n', '_');
        }

        /// <summary>
        /// Turns the two flags into one campaign mode. Paused takes priority, so (paused true,
        /// fastForward true) gives Stop. The mode lock ends up set only while paused. Nothing
        /// happens when no campaign exists.
        /// </summary>
        private static void ApplyTimeState(bool paused, bool fastForward)
        {
            Campaign campaign = Campaign.Current;
            if (campaign == null) return;

            // Release any prior host lock briefly so the new mode can be applied
            // before the lock is set again for the paused state.
            campaign.SetTimeControlModeLock(false);

            if (paused)
            {
                campaign.TimeControlMode = CampaignTimeControlMode.Stop;
            }
            else if (fastForward)
            {
                campaign.TimeControlMode = CampaignTimeControlMode.UnstoppableFastForward;
            }
            else
            {
                campaign.TimeControlMode = CampaignTimeControlMode.UnstoppablePlay;
            }

            // The lock is set after the mode is assigned, so a paused campaign is held at Stop. A
            // running campaign is left unlocked.
            campaign.SetTimeControlModeLock(paused);
        }

        /// <summary>
        /// Speed 0 toggles the manual pause, 1 sets normal speed and 2 sets fast-forward. Any other
        /// value returns false with nothing changed. With requireHostMapContext false, client
        /// requests skip the host's own map-state check but still need host role and a campaign.
        /// </summary>
        public static bool TryApplyHostTimeControlCommand(int selectedTimeSpeed, string initiator, bool showMessage, bool toggleFastForward, bool requireHostMapContext = true)
        {
            if (!CanHostControlCampaignTime(requireHostMapContext, out string reason))
            {
                return false;
            }

            switch (selectedTimeSpeed)
            {
                case 0:
                    // The result can still be false here, because ToggleHostManualPause repeats
                    // the host-control check itself.
                    return ToggleHostManualPause(initiator, showMessage, requireHostMapContext);
                case 1:
                    ApplyHostNormalSpeed(initiator, showMessage);
                    return true;
                case 2:
                    ApplyHostFastForward(initiator, showMessage, toggleFastForward);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The hotkeys' form: a user action shows the feedback messages and pause sends the pause
        /// command. A client's command goes to the host only, so it is never broadcast.
        /// </summary>
        public static bool TrySendClientTimeControlCommand(int selectedTimeSpeed, string initiator, bool userAction, bool broadcast, bool pause, bool toggleFastForward = false)
        {
            // Forwards userAction as showMessage and pause as togglePause to the full overload.
            return TrySendClientTimeControlCommand(selectedTimeSpeed, initiator, userAction, toggleFastForward, pause);
        }

        /// <summary>
        /// Client-side checks run in this order: connected client, local map context, host
        /// permission, session Ready. Each failure returns false, and only the last two show a
        /// message, and only when showMessage is set. True means the packet was sent, not that the
        /// host applied it, because the host checks the request again.
        /// </summary>
        public static bool TrySendClientTimeControlCommand(int selectedTimeSpeed, string initiator, bool showMessage, bool toggleFastForward, bool togglePause = false)
        {
            if (!CoopSession.IsClient || CoopSession.Client == null)
            {
                return false;
            }

            // A client that is off the map is only logged, never shown a message, because the
            // hotkeys already filter this case out.
            if (!IsLocalCampaignMapTimeControlContext(out string reason))
            {
                DiagnosticLog2.WriteLine($"[BT TIME] ClientCommandNotSent reason={NormalizeDiagnosticValue(reason)} " +
                      $"speed={selectedTimeSpeed} togglePause={togglePause} toggleFast={toggleFastForward} " +
                      $"initiator={NormalizeDiagnosticValue(initiator ?? "Client")} {BuildLocalTimeControlContext()}");
                return false;
            }

            if (!CoopSession.AllowClientTimeControl)
            {
                if (showMessage)
                {
                    InformationManager.DisplayMessage(new InformationMessage("[BT] Client time controls are disabled by the host.", Colors.Yellow));
                }
                return false;
            }

            if (CoopSession.State != CoopSessionState.Ready)
            {
                if (showMessage)
                {
                    InformationManager.DisplayMessage(new InformationMessage("[BT] Time controls are unavailable until the co-op session is ready.", Colors.Yellow));
                }
                return false;
            }

            // The packet carries the client's active state type name and mission flag so the host
            // can check the client's map context itself. A missing game state sends an empty name,
            // which the host rejects as "client-context-missing".
            TimeControlCommandPacket pkt = new TimeControlCommandPacket
            {
                SelectedTimeSpeed = selectedTimeSpeed,
                TogglePause = togglePause,
                ToggleFastForward = toggleFastForward,
                Initiator = initiator ?? "Client",
                ClientActiveState = GameStateManager.Current?.ActiveState?.GetType().Name ?? "",
                ClientMissionActive = Mission.Current != null,
                ClientContext = BuildLocalTimeControlContext()
            };
            // The command goes to the host only, as raw serialized bytes; nothing is applied
            // locally until the host's pause state arrives back.
            CoopSession.Client.SendRaw(PacketSerializer.SerializeTimeControlCommand(pkt));
            DiagnosticLog2.WriteLine($"[BT TIME] ClientCommandSent speed={selectedTimeSpeed} togglePause={togglePause} " +
                  $"toggleFast={toggleFastForward} initiator={initiator ?? "Client"} " +
                  $"clientState={NormalizeDiagnosticValue(pkt.ClientActiveState)} clientMission={pkt.ClientMissionActive}");
            return true;
        }

        /// <summary>
        /// Runs on the host only, and every other role ignores the packet. Host battle context and
        /// client map context are both evaluated, and OutcomeSelector combines them with the
        /// permission and Ready flags. Each of the four listed rejections logs its reason and
        /// returns, and every other outcome goes on to apply the command.
        /// </summary>
        public static void HandleClientTimeControlCommand(TimeControlCommandPacket pkt)
        {
            if (!CoopSession.IsHost)
            {
                return;
            }

            DiagnosticLog2.WriteLine($"[BT TIME] ClientCommandReceived speed={pkt.SelectedTimeSpeed} " +
                  $"togglePause={pkt.TogglePause} toggleFast={pkt.ToggleFastForward} " +
                  $"initiator={NormalizeDiagnosticValue(pkt.Initiator ?? "")} clientState={NormalizeDiagnosticValue(pkt.ClientActiveState)} " +
                  $"clientMission={pkt.ClientMissionActive} clientContext={NormalizeDiagnosticValue(pkt.ClientContext)}");

            bool hostBattleContext = IsHostBattleTimeControlContext(out string hostBattleReason);
            bool clientMapContext = IsClientTimeControlCommandMapContext(pkt, out string clientMapReason);
            Outcome decision = OutcomeSelector.SelectOutcome(
                CoopSession.AllowClientTimeControl,
                CoopSession.State == CoopSessionState.Ready,
                hostBattleContext,
                clientMapContext);
            switch (decision)
            {
                case Outcome.Rejected_DisabledByHost:
                    DiagnosticLog2.WriteLine("[BT TIME] ClientCommandRejected reason=disabled");
                    return;
                case Outcome.Rejected_SessionNotReady:
                    DiagnosticLog2.WriteLine($"[BT TIME] ClientCommandRejected reason=session-not-ready state={CoopSession.State}");
                    return;
                case Outcome.Rejected_HostInBattle:
                    DiagnosticLog2.WriteLine($"[BT TIME] ClientCommandRejected reason=host-in-battle:{NormalizeDiagnosticValue(hostBattleReason)} " +
                          $"clientState={NormalizeDiagnosticValue(pkt.ClientActiveState)} clientMission={pkt.ClientMissionActive}");
                    return;
                case Outcome.Rejected_ClientNotMapState:
                    DiagnosticLog2.WriteLine($"[BT TIME] ClientCommandRejected reason={NormalizeDiagnosticValue(clientMapReason)} " +
                          $"clientState={NormalizeDiagnosticValue(pkt.ClientActiveState)} clientMission={pkt.ClientMissionActive} " +
                          $"clientContext={NormalizeDiagnosticValue(pkt.ClientContext)}");
                    return;
            }

            bool applied;
            // A pause toggle goes straight to ToggleHostManualPause. Every other request passes
            // through TryApplyHostTimeControlCommand, where speed 0 still toggles pause through
            // case 0. The initiator is always "Client", whatever the packet says, so a client
            // request can never release a LootHold.
            if (pkt.SelectedTimeSpeed == 0 && pkt.TogglePause)
            {
                applied = ToggleHostManualPause("Client", showMessage: false, requireHostMapContext: false);
            }
            else
            {
                // requireHostMapContext false lets the host apply a client's request while the
                // host itself sits in a menu or other non-map state.
                applied = TryApplyHostTimeControlCommand(pkt.SelectedTimeSpeed, "Client", showMessage: false, pkt.ToggleFastForward, requireHostMapContext: false);
            }

            // A false result here comes from the host-side checks or from an unknown speed value,
            // and it is logged under one generic reason.
            if (!applied)
            {
                DiagnosticLog2.WriteLine("[BT TIME] ClientCommandRejected reason=host-time-control-unavailable");
                return;
            }

            DiagnosticLog2.WriteLine($"[BT TIME] ClientCommandApplied paused={CoopSession.IsPaused} " +
                  $"fastForward={CoopSession.IsFastForward}");
        }

        /// <summary>
        /// enabled is always set: to the current value on failure and to the new value on success.
        /// reason is empty unless the caller is not the host.
        /// </summary>
        public static bool ToggleClientTimeControlPermission(out bool enabled, out string reason)
        {
            enabled = CoopSession.AllowClientTimeControl;
            reason = "";
            if (!CoopSession.IsHost)
            {
                reason = "Only the host can change time-control permissions.";
                return false;
            }

            CoopSession.AllowClientTimeControl = !CoopSession.AllowClientTimeControl;
            enabled = CoopSession.AllowClientTimeControl;
            // The broadcast is forced so clients receive the new permission even though pause and
            // speed have not changed.
            BroadcastPauseState("ClientTimeControlToggle", force: true);
            DiagnosticLog2.WriteLine($"[BT TIME] ClientControlToggled enabled={enabled}");
            return true;
        }

        /// <summary>
        /// Both short overloads end in the full version with requireHostMapContext true, so by
        /// default the host must be on the campaign map itself.
        /// </summary>
        private static bool CanHostControlCampaignTime()
        {
            return CanHostControlCampaignTime(out string _);
        }

        private static bool CanHostControlCampaignTime(out string reason)
        {
            return CanHostControlCampaignTime(requireHostMapContext: true, out reason);
        }

        /// <summary>
        /// Checks run in order: host role, then campaign, then, only when required, the map
        /// context. When the map check is skipped, the reason reads
        /// "host-authoritative-client-request".
        /// </summary>
        private static bool CanHostControlCampaignTime(bool requireHostMapContext, out string reason)
        {
            if (!CoopSession.IsHost)
            {
                reason = "not-host";
                return false;
            }
            if (Campaign.Current == null)
            {
                reason = "campaign-null";
                return false;
            }

            if (!requireHostMapContext)
            {
                reason = "host-authoritative-client-request";
                return true;
            }

            return IsLocalCampaignMapTimeControlContext(out reason);
        }

        /// <summary>
        /// Requires a campaign, a non-null active game state that is a MapState, and no current
        /// Mission. A mission can exist while MapState is active, which is why the last check is
        /// separate.
        /// </summary>
        private static bool IsLocalCampaignMapTimeControlContext(out string reason)
        {
            if (Campaign.Current == null)
            {
                reason = "campaign-null";
                return false;
            }

            GameState activeState = GameStateManager.Current?.ActiveState;
            if (activeState == null)
            {
                reason = "active-state-null";
                return false;
            }
            if (!(activeState is MapState))
            {
                // The reason carries the state's type name, for example
                // "active-state-MissionState".
                reason = "active-state-" + activeState.GetType().Name;
                return false;
            }
            if (Mission.Current != null)
            {
                reason = "mission-current";
                return false;
            }

            reason = "map-state";
            return true;
        }

        private static bool IsClientTimeControlCommandMapContext(TimeControlCommandPacket pkt, out string reason)
        {
            // An empty or whitespace-only state name fails first, before the name is compared.
            if (string.IsNullOrWhiteSpace(pkt.ClientActiveState))
            {
                // Backward compatibility with older clients. Current clients send context.
                reason = "client-context-missing";
                return false;
            }
            // The client sends GetType().Name, so this ordinal comparison only accepts the exact
            // type name "MapState".
            if (!string.Equals(pkt.ClientActiveState, "MapState", StringComparison.Ordinal))
            {
                reason = "client-active-state-" + pkt.ClientActiveState;
                return false;
            }
            if (pkt.ClientMissionActive)
            {
                reason = "client-mission-active";
                return false;
            }

            reason = "client-map-state";
            return true;
        }

        /// <summary>
        /// A shorter form of BuildPauseDiagnosticContext, limited to local state. It goes into
        /// client packets and ignored-input lines, where remote battle presence and time modes are
        /// not needed.
        /// </summary>
        private static string BuildLocalTimeControlContext()
        {
            return $"state={SafeDiagnosticValue((Func<string>)(() => BannerlordTogetherSaveState.GetCompactDiagnosticState()))} " +
                   $"mission={Mission.Current != null} " +
                   $"menu={SafeDiagnosticValue((Func<string>)(() => BannerlordTogetherSaveState.GetCompactActiveMenu()))} " +
                   $"encounter={SafeDiagnosticValue((Func<string>)(() => GetEncounterDiagnosticContext()))} " +
                   $"mainPartyMapEvent={SafeDiagnosticValue((Func<string>)(() => GetMainPartyMapEventDiagnosticContext()))} " +
                   $"playerMapEvent={SafeDiagnosticValue((Func<string>)(() => GetPlayerMapEventDiagnosticContext()))} " +
                   $"inSpNative={CoopSession.InSpNativeBattle}";
        }

        // ---- Manual pause handlers -----------------------------------------

        /// <summary>
        /// forcePause toggles the manual pause outside the host's map context as well (the battle
        /// hotkey); broadcast false keeps the change on the host.
        /// </summary>
        private static bool ToggleHostManualPause(string initiator, bool showMessage = true, bool requireHostMapContext = true, bool forcePause = false, bool broadcast = true)
        {
            // forcePause drops the map-context requirement but keeps the host and campaign checks.
            // The discarded reason means a failed toggle is silent here.
            if (!CanHostControlCampaignTime(requireHostMapContext && !forcePause, out string _))
            {
                return false;
            }

            // Without this branch, a toggle with LootHold active and ManualPause absent would add
            // ManualPause, keeping the game paused and needing a second press to resume. A
            // "Client" initiator never takes this branch, so a client cannot release a loot hold.
            if (_pauseCoordinator.Contains(PauseReason.LootHold) &&
                !_pauseCoordinator.Contains(PauseReason.ManualPause) &&
                !string.Equals(initiator, "Client", StringComparison.Ordinal))
            {
                // Host unpause should still override loot-only holds. This is the
                // safety valve for a missed loot/pause handoff: the host sees the
                // menu is closed and releases LootHold even if the client's paired
                // menu command was lost.
                ApplyHostManualPauseState(false, initiator, showMessage, broadcast);
                return true;
            }

            // A toggle: when ManualPause is present the request is an unpause, and otherwise it is
            // a pause.
            ApplyHostManualPauseState(!_pauseCoordinator.Contains(PauseReason.ManualPause), initiator, showMessage, broadcast);
            return true;
        }

        /// <summary>
        /// The flags are captured before the change so the message appears only when pause or
        /// fast-forward actually changed. On unpause the host's loot hold is cleared first, so
        /// LootHold is gone before SetPaused runs.
        /// </summary>
        private static void ApplyHostManualPauseState(bool paused, string initiator, bool showMessage, bool broadcast = true)
        {
            bool wasPaused = CoopSession.IsPaused;
            bool wasFastForward = CoopSession.IsFastForward;
            if (!paused)
            {
                ClearHostLootPauseForManualUnpause(initiator);
            }

            SetPaused(paused, initiator, broadcast);

            if (showMessage)
            {
                if (wasPaused != CoopSession.IsPaused || wasFastForward != CoopSession.IsFastForward)
                {
                    DisplayHostTimeControlMessage(CoopSession.IsPaused, CoopSession.IsFastForward);
                }
            }
        }

        /// <summary>
        /// Clears the host loot hold, drops ManualPause, then derives IsPaused from whatever
        /// reasons the coordinator still holds. The game stays paused if any other reason remains;
        /// for example, a "Client" request leaves LootHold in place, so IsPaused stays true.
        /// Fast-forward is always cleared and the state is broadcast with force.
        /// </summary>
        private static void ApplyHostNormalSpeed(string initiator, bool showMessage)
        {
            bool wasPaused = CoopSession.IsPaused;
            bool wasFastForward = CoopSession.IsFastForward;
            ClearHostLootPauseForManualUnpause(initiator);
            _pauseCoordinator.SetFlag(PauseReason.ManualPause, false);
            CoopSession.IsPaused = _pauseCoordinator.HasFlags;
            CoopSession.IsFastForward = false;
            ApplyTimeState(CoopSession.IsPaused, fastForward: false);
            BroadcastPauseState(initiator ?? "Host", force: true);

            // The message appears when the pause state changed or when fast-forward was on before,
            // since the latter is always switched off here.
            if (showMessage && (wasPaused != CoopSession.IsPaused || wasFastForward))
            {
                DisplayHostTimeControlMessage(CoopSession.IsPaused, CoopSession.IsFastForward);
            }
        }

        /// <summary>
        /// Skipped when no LootHold exists or when the initiator is exactly "Client", so only
        /// host-side actions override a loot pause.
        /// </summary>
        private static void ClearHostLootPauseForManualUnpause(string initiator)
        {
            if (!_pauseCoordinator.Contains(PauseReason.LootHold) ||
                string.Equals(initiator, "Client", StringComparison.Ordinal))
            {
                return;
            }

            // LootHold is dropped whatever OverrideHostLootPause returns; its result is only
            // logged as sessionCleared.
            bool cleared = SpNativeRewardController.OverrideHostLootPause(initiator);
            _pauseCoordinator.SetFlag(PauseReason.LootHold, false);
            DiagnosticLog2.WriteLine("[BT TIME] HostManualUnpauseClearedLootPause " +
                  "initiator=" + (initiator ?? "Host") + " " +
                  $"sessionCleared={cleared}");
        }

        private static void ApplyHostFastForward(string initiator, bool showMessage, bool toggleFastForward)
        {
            // Fast-forward cannot lift a pause: while paused, the request is ignored without
            // feedback or broadcast.
            if (CoopSession.IsPaused)
            {
                return;
            }

            bool wasFastForward = CoopSession.IsFastForward;
            // Toggle mode flips the current state, and otherwise fast-forward is forced on.
            // Example: with fast-forward already on, a toggle switches it off, while a non-toggle
            // request keeps it on and shows no message because nothing changed.
            bool requestedFastForward = toggleFastForward ? !wasFastForward : true;
            CoopSession.IsFastForward = requestedFastForward;
            ApplyTimeState(paused: false, requestedFastForward);
            BroadcastPauseState(initiator ?? "Host", force: true);

            if (showMessage && wasFastForward != requestedFastForward)
            {
                if (requestedFastForward)
                {
                    DisplayHostTimeControlMessage(paused: false, fastForward: true);
                }
                else
                {
                    InformationManager.DisplayMessage(new InformationMessage("[BT] Fast-forward OFF", Colors.Green));
                }
            }
        }

        /// <summary>
        /// Paused has priority over fast-forward, the same order ApplyTimeState uses.
        /// </summary>
        private static void DisplayHostTimeControlMessage(bool paused, bool fastForward)
        {
            string message;
            Color color;
            if (paused)
            {
                message = "[BT] Game paused";
                color = Colors.Yellow;
            }
            else if (fastForward)
            {
                message = "[BT] Fast-forward ON (2x)";
                color = Colors.Green;
            }
            else
            {
                message = "[BT] Game resumed";
                color = Colors.Green;
            }

            InformationManager.DisplayMessage(new InformationMessage(message, color));
        }

        // ---- Out-of-band packet processing ---------------------------------

        /// <summary>
        /// Drains packets that the server or client set aside as out-of-band
        /// (BattleLinkResult, SpNativeBattleLootDone, PauseState) and handles them.
        /// </summary>
        private void ProcessOutOfBandPackets()
        {
            // Host and client queues are checked independently, and each loop drains until its
            // queue is empty, so every packet waiting at the time of the call is handled in that
            // call.
            if (CoopSession.IsHost && CoopSession.Server != null)
            {
                byte[]? data;
                while (CoopSession.Server.TryDequeueOutOfBand(out data))
                    HandleOutOfBandPacket(data);
            }
            if (CoopSession.IsClient && CoopSession.Client != null)
            {
                byte[]? data;
                while (CoopSession.Client.TryDequeueOutOfBand(out data))
                    HandleOutOfBandPacket(data);
            }
        }

        private static void HandleOutOfBandPacket(byte[] data)
        {
            // Empty or null payloads are dropped before dispatch. Any type other than the three
            // handled below is dropped too.
            if (data == null || data.Length == 0) return;
            PacketType type = PacketSerializer.Dispatch(data);
            if (type == PacketType.BattleLinkResult)
            {
                BattleLink.BattleLinkResultApplier.Instance?.HandleBattleLinkResult(PacketSerializer.DeserializeBattleLinkResult(data));
                return;
            }
            if (type == PacketType.SpNativeBattleLootDone)
            {
                SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleBattleLootDone(PacketSerializer.DeserializeSpNativeBattleLootDone(data));
                return;
            }
            if (type != PacketType.PauseState)
                return;
            PauseStatePacket pkt = PacketSerializer.DeserializePauseState(data);
            // Change detection uses the session flags before they are overwritten, so the message
            // logic below compares old state with the packet.
            bool pauseChanged = CoopSession.IsPaused != pkt.IsPaused ||
                                CoopSession.IsFastForward != pkt.IsFastForward;
            bool clientControlChanged = CoopSession.AllowClientTimeControl != pkt.AllowClientTimeControl;

            // The packet's flags replace the session flags and the campaign mode is reapplied on
            // whichever role received it, so the receiver matches the sender.
            CoopSession.IsPaused = pkt.IsPaused;
            CoopSession.IsFastForward = pkt.IsFastForward;
            CoopSession.AllowClientTimeControl = pkt.AllowClientTimeControl;
            ApplyTimeState(pkt.IsPaused, pkt.IsFastForward);
            LogPauseStateApplied(pkt, pauseChanged, clientControlChanged);

            // Only clients see a message, and only when something changed. When pause and
            // permission both change in one packet, only the pause message is shown.
            if (CoopSession.IsClient && (pauseChanged || clientControlChanged))
            {
                string msg;
                Color color;

                if (pauseChanged)
                {
                    // The loot wording depends on the exact initiator string "Loot". Any other
                    // paused state reads as paused by host.
                    if (pkt.IsPaused && string.Equals(pkt.Initiator, "Loot", StringComparison.Ordinal))
                    {
                        msg = "[BT] Game paused until both players finish looting";
                        color = Colors.Yellow;
                    }
                    else if (pkt.IsPaused)
                    {
                        msg = "[BT] Game paused by host";
                        color = Colors.Yellow;
                    }
                    else if (pkt.IsFastForward)
                    {
                        msg = "[BT] Fast-forward";
                        color = Colors.Green;
                    }
                    else
                    {
                        msg = "[BT] Game resumed";
                        color = Colors.Green;
                    }
                }
                else
                {
                    msg = pkt.AllowClientTimeControl
                        ? "[BT] Client time controls enabled by host"
                        : "[BT] Client time controls disabled by host";
                    color = pkt.AllowClientTimeControl ? Colors.Green : Colors.Yellow;
                }

                InformationManager.DisplayMessage(new InformationMessage(msg, color));
            }
        }

        // ---- Fast-forward and normal-speed hotkeys ---------------------------

        private void HandleFastForwardHotkey()
        {
            // On 3: if the map gate fails, the method returns and 2 is not checked in that frame.
            // A client also returns after sending, while the host goes on to check 2.
            if (Input.IsKeyPressed(InputKey.D3))
            {
                if (!TryBeginTimeControlInput("fast-forward-hotkey")) return;
                if (CoopSession.IsClient)
                {
                    // Client speed-2 requests always toggle, so pressing 3 again asks the host to
                    // turn fast-forward off.
                    TrySendClientTimeControlCommand(selectedTimeSpeed: 2, initiator: "Client", showMessage: true, toggleFastForward: true);
                    return;
                }
                else
                {
                    TryApplyHostTimeControlCommand(selectedTimeSpeed: 2, initiator: "Host", showMessage: true, toggleFastForward: true);
                }
            }

            // Speed 1 clears the manual pause and fast-forward on the host, but any other
            // remaining pause reason keeps the game paused.
            if (Input.IsKeyPressed(InputKey.D2))
            {
                if (!TryBeginTimeControlInput("normal-speed-fast-cancel-hotkey")) return;
                if (CoopSession.IsClient)
                {
                    TrySendClientTimeControlCommand(selectedTimeSpeed: 1, initiator: "Client", showMessage: true, toggleFastForward: false);
                }
                else
                {
                    TryApplyHostTimeControlCommand(selectedTimeSpeed: 1, initiator: "Host", showMessage: true, toggleFastForward: false);
                }
            }
        }

        // ---- Merged battle auto-pause (host mode) -------------------------

        /// <summary>
        /// While the host is in a mission and a remote client takes part in the
        /// merged battle, auto-pause the simulation so the campaign clock does
        /// not advance. When that ends, release the pause.
        /// </summary>
        private static void HandleMergedBattleAutoPause()
        {
            // Each auto-pause handler runs on the host only and changes the pause only on a
            // transition, tracked by its own flag, so SetPaused is not called on every tick.
            if (!CoopSession.IsHost)
            {
                return;
            }

            // Both conditions are needed: a remote client taking part in the merged battle, and a
            // MissionState as the host's active game state.
            bool mergedBattleActive =
                (BattleSyncBehavior.Instance?.IsMergedClientParticipating ?? false) &&
                GameStateManager.Current?.ActiveState is MissionState;

            if (mergedBattleActive && !_mergedBattleAutoPauseActive)
            {
                _mergedBattleAutoPauseActive = true;
                SetPaused(paused: true, initiator: "Battle", broadcast: true);
                DiagnosticLog2.WriteLine($"[HOST] Merged battle started — auto-pausing simulation");
            }
            else if (!mergedBattleActive && _mergedBattleAutoPauseActive)
            {
                _mergedBattleAutoPauseActive = false;
                SetPaused(paused: false, initiator: "Battle", broadcast: true);
                DiagnosticLog2.WriteLine($"[HOST] Merged battle ended — released battle auto-pause");
            }
        }

        private static void HandleTownWalkaroundAutoPause()
        {
            if (!CoopSession.IsHost)
            {
                return;
            }
            bool walkaroundActive = false;
            TownWalkaroundSyncBehavior? walkaroundSync = TownWalkaroundSyncBehavior.Instance;
            // walkaroundActive stays false unless the sync instance exists, an active mission
            // context is found, and that context allows an agent. Only then is the remote side
            // checked for the same settlement, location and scene.
            if (walkaroundSync != null && TownWalkaroundSyncBehavior.TryGetActiveMissionContext(out SettlementContext missionContext))
            {
                if (missionContext.IsAgentAllowed())
                {
                    walkaroundActive = walkaroundSync.IsRemoteWalkaroundActiveFor(
                        missionContext.SettlementId(),
                        missionContext.LocationId(),
                        missionContext.SceneName());
                }
            }

            if (walkaroundActive && !_townWalkaroundAutoPauseActive)
            {
                _townWalkaroundAutoPauseActive = true;
                SetPaused(paused: true, initiator: "TownWalk", broadcast: true);
                DiagnosticLog2.WriteLine($"[HOST] Both players are in supported walkaround missions — auto-pausing simulation");
            }
            else if (!walkaroundActive && _townWalkaroundAutoPauseActive)
            {
                _townWalkaroundAutoPauseActive = false;
                SetPaused(paused: false, initiator: "TownWalk", broadcast: true);
                DiagnosticLog2.WriteLine($"[HOST] Shared walkaround pause ended — released walkaround auto-pause");
            }
        }

        private static void HandleBothPlayersBattleAutoPause()
        {
            if (!CoopSession.IsHost)
            {
                return;
            }

            string hostContextSummary = "";
            // hostContextSummary is filled by the battle check and used only in the log line when
            // the pause starts.
            bool hostInBattle = IsLocalPlayerBattleContextActive(out hostContextSummary);
            uint hostBattleId = hostInBattle ? GetLocalPlayerTrackedBattleId() : 0u;
            // A host battle id of 0 means the host is not tracked in a battle. The nonzero check
            // keeps a missing id on both sides (0 == 0) from counting as the same battle. Example:
            // host 42 and fresh remote 42 pause the game; once the remote presence times out the
            // pause is released.
            bool sameTrackedBattle = hostBattleId != 0 && hostBattleId == _remoteClientBattlePresenceBattleId;
            bool bothPlayersInBattle = IsRemoteClientBattlePresenceFresh() && hostInBattle && sameTrackedBattle;

            if (bothPlayersInBattle && !_bothPlayersBattleAutoPauseActive)
            {
                _bothPlayersBattleAutoPauseActive = true;
                SetPaused(paused: true, initiator: "BothPlayersBattle", broadcast: true);
                DiagnosticLog2.WriteLine($"[HOST] Both players in same battle — auto-pausing simulation " +
                      $"battleId={hostBattleId} hostContext={hostContextSummary} " +
                      $"clientState={_remoteClientBattlePresenceActiveState} clientContext={_remoteClientBattlePresenceContext}");
            }
            else if (!bothPlayersInBattle && _bothPlayersBattleAutoPauseActive)
            {
                _bothPlayersBattleAutoPauseActive = false;
                SetPaused(paused: false, initiator: "BothPlayersBattle", broadcast: true);
                DiagnosticLog2.WriteLine($"[HOST] Both-player battle pause ended — released battle auto-pause");
            }
        }

        /// <summary>
        /// Fresh means presence is active and was received within the timeout, boundary included.
        /// On expiry the presence is logged and cleared with "timeout", so later calls fail at the
        /// first check until new presence arrives. Callers of this method can therefore clear
        /// state.
        /// </summary>
        internal static bool IsRemoteClientBattlePresenceFresh()
        {
            if (!_remoteClientBattlePresenceActive)
            {
                return false;
            }

            if (DateTime.UtcNow - _remoteClientBattlePresenceReceivedUtc <= RemoteClientBattlePresenceTimeout)
            {
                return true;
            }

            DiagnosticLog2.WriteLine($"[HOST] Remote client battle presence timed out " +
                  $"lastSeq={_remoteClientBattlePresenceSequence} " +
                  $"battleId={_remoteClientBattlePresenceBattleId} context={_remoteClientBattlePresenceContext}");
            ClearRemoteClientBattlePresence("timeout");
            return false;
        }

        private static float _lastApplicationTickDt;

        private static string GetCampaignTimeControlModeDiagnostic()
        {
            return Campaign.Current?.TimeControlMode.ToString() ?? "no-campaign";
        }

        /// <summary>
        /// Folds the campaign's time control modes into stop, play and fast-forward.
        /// </summary>
        private static string GetCampaignSimpleTimeControlModeDiagnostic()
        {
            // Reads the mode's name: a name containing "FastForward" gives fast-forward, otherwise
            // a name containing "Play" gives play, and anything else gives stop. For example,
            // UnstoppableFastForward gives fast-forward, UnstoppablePlay gives play and Stop gives
            // stop.
            Campaign campaign = Campaign.Current;
            if (campaign == null) return "no-campaign";
            string mode = campaign.TimeControlMode.ToString();
            if (mode.Contains("FastForward")) return "fast-forward";
            return mode.Contains("Play") ? "play" : "stop";
        }

        /// <summary>
        /// ApplyTimeState locks the mode exactly while the shared pause holds.
        /// </summary>
        private static string GetCampaignTimeControlLockDiagnostic()
        {
            if (Campaign.Current == null) return "no-campaign";
            // The value is inferred from the session's pause flag rather than read from the
            // campaign's lock.
            return CoopSession.IsPaused ? "locked" : "unlocked";
        }

        private static string GetCampaignDeltaTimeDiagnostic()
        {
            // Three decimals with the invariant culture, so 0.0166 prints "0.017" with a dot
            // whatever the system locale.
            return _lastApplicationTickDt.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string GetEncounterDiagnosticContext()
        {
            // When an encounter exists, the battle and settlement StringIds are listed, and each
            // falls back to "none".
            if (PlayerEncounter.Current == null) return "none";
            return "battle=" + (PlayerEncounter.Battle?.StringId ?? "none") +
                   ",settlement=" + (PlayerEncounter.EncounterSettlement?.StringId ?? "none");
        }

        private static string GetMainPartyMapEventDiagnosticContext()
        {
            return DescribeMapEventForDiagnostic(MobileParty.MainParty?.MapEvent);
        }

        private static string GetPlayerMapEventDiagnosticContext()
        {
            return DescribeMapEventForDiagnostic(MapEvent.PlayerMapEvent);
        }

        private static string DescribeMapEventForDiagnostic(MapEvent mapEvent)
        {
            if (mapEvent == null) return "none";
            // Prints the map event's id and its event type, joined by a colon; a missing id prints
            // "none".
            return (mapEvent.StringId ?? "none") + ":" + mapEvent.EventType;
        }

        /// <summary>
        /// Short descriptions of the session and campaign state for the time-control logs.
        /// </summary>
        private static class BannerlordTogetherSaveState
        {
            internal static string GetCompactDiagnosticState()
            {
                // Joins the session state and the active game state's name with a slash.
                return CoopSession.State + "/" + GetActiveStateName(GameStateManager.Current);
            }

            internal static string GetCompactActiveMenu()
            {
                // Any null link from campaign to menu id yields "none".
                return Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none";
            }
        }
    }
}
