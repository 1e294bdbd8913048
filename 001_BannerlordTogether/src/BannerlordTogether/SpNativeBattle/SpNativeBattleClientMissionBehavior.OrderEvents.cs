/*
 * Keeps the client's native battle UI and its outgoing orders in step with host command authority
 * during a coop battle that runs on the native single-player mission. Label refresh works through
 * reflection on the native MissionAgentLabelView: it creates any missing labels for agents in the
 * selected formations, then reruns the view's own selection, visibility and highlight handlers. A
 * periodic role check either reapplies the host's command assignment or, before one arrives,
 * rewires MainAgent, PlayerTeam, the order controller owner and formation owners to the local
 * hero. Orders come in through a single OnOrderIssued subscription on the current
 * PlayerOrderController. Each one is decoded into a BattleOrderPacket variant, cut down to the
 * host-approved formation mask, and sent after a fresh formation membership snapshot. Shared state
 * includes _subscribedOrderController, the _hasHostCommandAssignment group of host assignment
 * fields, _outgoingOrderSequence and several counters that limit logging.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BannerlordTogether.Network;
using Diagnostics;
using TestCommands;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.SpNativeBattle
{
    /// <summary>
    /// Client-side SP Native battle mission behavior.
    /// </summary>
    public sealed partial class SpNativeBattleClientMissionBehavior : MissionBehavior
    {
        /// <summary>
        /// Looks for the first mission behavior whose runtime type is the native label view and
        /// pushes the current order-controller selection into it. Success and failure each go to
        /// their own log stream with a cap, tagged with the caller's reason and the
        /// selected-formation mask.
        /// </summary>
        private void RefreshMissionAgentLabelSelectionView(Mission mission, string reason)
        {
            var refreshed = false;
            var detail = "view-not-found";
            // Worked out before the try block so that the mask also appears in the failure log
            // when reflection throws. For example, selected formations 0 and 2 are logged as
            // selectedMask=0x0005.
            var selectedMask = BuildSelectedFormationMask(
                mission.PlayerTeam?.PlayerOrderController?.SelectedFormations);
            try
            {
                foreach (var behavior in mission.MissionBehaviors)
                {
                    var behaviorType = behavior.GetType();
                    // The label view is matched by its full type name with an ordinal comparison,
                    // so the name must match exactly, including case.
                    if (!string.Equals(
                            behaviorType.FullName,
                            "TaleWorlds.MountAndBlade.View.MissionViews.MissionAgentLabelView",
                            StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Runs before the native handlers, so labels created here are already in the
                    // view's dictionary when those handlers are invoked.
                    var labelsEnsured = EnsureSelectedAgentLabels(behavior);

                    // The exact native call used by the player's own
                    // OnSelectedFormationsChanged path. A DTO/order event can
                    // arrive outside that event, so calling this keeps native
                    // MissionAgentLabelView meshes in sync with the selected
                    // mission model. Do not call OnBattleSizeChanged here: it
                    // rebuilds labels and rearms native's delayed label update.
                    var refresh = FindInstanceMethod(behaviorType, "OrderController_OnSelectedFormationsChanged", 0);
                    // If the handler is missing, the loop keeps scanning. Unless another behavior
                    // matches, refreshed stays false and this detail is what the failure log
                    // reports.
                    if (refresh == null)
                    {
                        detail = "refresh-method-missing";
                        continue;
                    }
                    refresh.Invoke(behavior, null);

                    // Native selection changes also enforce label mesh/control
                    // visibility. This second call makes only the already
                    // selected/watched mask visible after those property
                    // changes and does not rebuild labels.
                    FindInstanceMethod(behaviorType, "UpdateAllAgentMeshVisibilities", 0)?.Invoke(behavior, null);

                    // Persistent friendly highlight is deliberately separate
                    // from the label mesh. Apply the native highlight to the
                    // agents of the selected formations.
                    var highlight = FindInstanceMethod(behaviorType, "SetHighlightForAgents", 3);
                    // The highlight call is optional. When it is missing, the refresh still counts
                    // as done and only the detail text records the gap.
                    highlight?.Invoke(behavior, new object[] { true, false, false });

                    refreshed = true;
                    detail = highlight == null
                        ? $"ok labelsEnsured={labelsEnsured} highlight-method-missing"
                        : $"ok labelsEnsured={labelsEnsured}";
                    // Only one matching view is refreshed per call.
                    break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside a method called through MethodInfo.Invoke arrive
                // wrapped in TargetInvocationException, so the detail usually shows that wrapper's
                // name and message and not the inner exception's.
                detail = ex.GetType().Name + ":" + ex.Message;
            }

            if (refreshed)
            {
                // Post-increment compares the value before counting. With a limit of 3, successes
                // 1 to 3 are logged and later ones are silent, although the counter keeps rising.
                if (_selectionVisualRefreshProofLogs++ < SelectionVisualRefreshProofLogLimit)
                {
                    DiagnosticLog2.Log("[CLIENT SPNATIVE SELECT-VIS] label refresh reason=" + reason +
                                  " " + $"selectedMask=0x{selectedMask:X4} detail={detail}");
                }
                return;
            }
            // The counter is incremented before the verbose check because || evaluates its left
            // side first. The first 24 failures are logged, and after that only in verbose mode.
            if (_selectionVisualRefreshFailureLogs++ < 24 || DiagnosticLog2.IsVerbose())
            {
                DiagnosticLog2.LogDebug("[CLIENT SPNATIVE SELECT-VIS] label refresh failed reason=" + reason +
                                   " " + $"selectedMask=0x{selectedMask:X4} detail={detail}");
            }
        }

        /// <summary>
        /// Creates labels for active agents of the selected formations that have no entry yet in
        /// the view's private _agentMeshes dictionary, and returns how many it created. It returns
        /// 0 when there is no current mission, no selection, no dictionary or no InitAgentLabel
        /// method. Repeat calls add nothing for agents that already have a label.
        /// </summary>
        private static int EnsureSelectedAgentLabels(MissionBehavior labelView)
        {
            var mission = Mission.Current;
            var controller = mission?.PlayerTeam?.PlayerOrderController;
            if (mission == null || controller?.SelectedFormations == null)
            {
                return 0;
            }

            var field = FindInstanceField(labelView.GetType(), "_agentMeshes");
            var value = field?.GetValue(labelView);
            // The non-generic IDictionary pattern also matches a generic Dictionary, whose
            // Contains(agent) checks keys. This lets the code test for agents without knowing the
            // label type.
            if (!(value is System.Collections.IDictionary labels))
            {
                return 0;
            }

            // InitAgentLabel is private in native MissionAgentLabelView.
            // Preserve its cached-banner override when supplied; otherwise
            // fall back to the one-argument path.
            var init = FindInstanceMethod(labelView.GetType(), "InitAgentLabel", 2) ??
                       FindInstanceMethod(labelView.GetType(), "InitAgentLabel", 1);
            if (init == null)
            {
                return 0;
            }

            var rebuilt = 0;
            foreach (var formation in controller.SelectedFormations)
            {
                if (formation == null)
                {
                    continue;
                }

                // Labels must be created with the same banner the native UI
                // uses when the player originally selects a formation.
                var formationBanner = ResolveFormationLabelBanner(formation);
                formation.ApplyActionOnEachUnit(agent =>
                {
                    // Inactive agents and agents that already have a label are skipped. This keeps
                    // a second call from replacing a label the view already owns.
                    if (!agent.IsActive() || labels.Contains(agent))
                    {
                        return;
                    }

                    // The parameter count of the chosen overload decides whether the formation
                    // banner is passed. This is checked again for each agent, but the result is
                    // the same for every agent in a call.
                    var labelObject = init.GetParameters().Length == 2
                        ? init.Invoke(labelView, new object[] { agent, formationBanner })
                        : init.Invoke(labelView, new object[] { agent });

                    // This is the exact active-unit visibility switch used by
                    // the native label view. Keep it false here: the order
                    // controller controls actual visibility afterwards.
                    labelObject.GetType().GetProperty("IsVisible")?.SetValue(labelObject, false);

                    // Native label meshes and camera/a-key control-field
                    // meshes are separate models. A prefab clone can retain
                    // the same mesh/component name on both models; clone the
                    // label mesh if its scene root contains a native control
                    // field, otherwise the first visibility update can turn
                    // off the wrong model and never let the correct one appear.
                    SeparateAgentLabelFromControlField(labelObject);
                    // The count is captured by the lambda, so it adds up across every selected
                    // formation before it is returned.
                    rebuilt++;
                });
            }
            return rebuilt;
        }

        /// <summary>
        /// Gives a freshly built label its own copy of its mesh, so a control-field model cloned
        /// from the same prefab can no longer share it and a visibility change on one model never
        /// reaches the other. A label without a settable mesh that can be copied is left as it is.
        /// </summary>
        private static void SeparateAgentLabelFromControlField(object labelObject)
        {
            PropertyInfo meshProperty = labelObject == null ? null : FindInstanceProperty(labelObject.GetType(), "Mesh");
            object mesh = meshProperty?.GetValue(labelObject);
            MethodInfo createCopy = mesh == null ? null : FindInstanceMethod(mesh.GetType(), "CreateCopy", 0);
            // createCopy can only be non-null when mesh and meshProperty were both found, so
            // CanWrite is only read on a property that exists. The label is left unchanged if the
            // copy cannot be stored back.
            if (createCopy == null || !meshProperty.CanWrite)
            {
                return;
            }

            meshProperty.SetValue(labelObject, createCopy.Invoke(mesh, null));
        }

        /// <summary>
        /// Tries three banner sources in order: the formation's own Banner, a Banner built from its
        /// BannerCode and team colours, then the team's Banner. It returns null when none is
        /// available. Each source has its own try block, so a getter that throws only moves the
        /// search on to the next source.
        /// </summary>
        private static Banner ResolveFormationLabelBanner(Formation formation)
        {
            try
            {
                if (formation.Banner != null)
                {
                    return formation.Banner;
                }
            }
            catch
            {
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(formation.BannerCode))
                {
                    // The new banner is written back to the formation, so later calls for this
                    // formation return at the first branch. If Team is null, reading its colours
                    // throws, the exception is caught, and the search moves on to the team banner,
                    // which is then null too, so the result is null.
                    return formation.Banner = new Banner(
                        formation.BannerCode,
                        formation.Team.Color,
                        formation.Team.Color2);
                }
            }
            catch
            {
            }

            try
            {
                if (formation.Team?.Banner != null)
                {
                    return formation.Team.Banner;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Walks up the base types because Type.GetField with NonPublic does not return private
        /// fields declared on a base class. The first, most-derived match wins.
        /// </summary>
        private static FieldInfo FindInstanceField(Type type, string name)
        {
            for (var current = type; current != null; current = current.BaseType)
            {
                var field = current.GetField(
                    name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    return field;
                }
            }
            return null;
        }

        private static PropertyInfo FindInstanceProperty(Type type, string name)
        {
            for (var current = type; current != null; current = current.BaseType)
            {
                // Type.GetProperty throws AmbiguousMatchException when one level exposes more than
                // one property with this name, for example when a derived class hides a base
                // property. The name alone does not pick between them.
                var property = current.GetProperty(
                    name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null)
                {
                    return property;
                }
            }
            return null;
        }

        /// <summary>
        /// Matches on name and parameter count only, not parameter types. If several overloads on
        /// one level share both, whichever GetMethods lists first is returned. Public and protected
        /// inherited methods are seen again on each base level, but the first hit returns early.
        /// </summary>
        private static MethodInfo FindInstanceMethod(Type type, string name, int parameterCount)
        {
            for (var current = type; current != null; current = current.BaseType)
            {
                foreach (var method in current.GetMethods(
                             BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name == name && method.GetParameters().Length == parameterCount)
                    {
                        return method;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// True when the agent's owner player id is 0. An id stored for the agent's host index
        /// takes priority. Local classification is used only when the agent has no host index or no
        /// stored owner.
        /// </summary>
        private bool IsKnownOrOriginHostOwned(Agent agent)
        {
            if (TryGetHostIndexForAgent(agent, out var hostIndex) &&
                _ownerPlayerIdByHostIndex.TryGetValue(hostIndex, out var ownerIdKnown))
            {
                return ownerIdKnown == 0;
            }
            return ClassifyLocalOwnerPlayerId(agent) == 0;
        }

        private static byte SideByteForTeam(Team team)
        {
            // Defender maps to 1. Every other side value, including attacker, maps to 0.
            return (byte)(team.Side == BattleSideEnum.Defender ? 1 : 0);
        }

        private bool IsCommandAssignmentAuthorityActive()
        {
            return _hasHostCommandAssignment;
        }

        private ushort GetApprovedCommandMaskForCommandAssignment()
        {
            // Without a host assignment the approved mask is 0, so every order would be masked to
            // nothing.
            return _hasHostCommandAssignment ? _hostApprovedCommandMask : (ushort)0;
        }

        /// <summary>
        /// With a host assignment, this copies the stored host values. Without one, side comes from
        /// the hero's team (or MainAgent's), army mode comes from campaign state, and the mask is
        /// 0. A zero mask makes both IsPlayerGeneral and IsPlayerSergeant false. If neither agent
        /// has a team, the stored host side is kept.
        /// </summary>
        private BattleCommandAssignmentPacket BuildCurrentCommandAssignmentPacket()
        {
            var side = _hostCommandAssignmentSide;
            var armyMode = _hasHostCommandAssignment ? _hostCommandAssignmentArmyMode : IsLocalArmyCommandModeLikely();
            if (!_hasHostCommandAssignment)
            {
                var mainAgent = _ourHeroAgent ?? Mission.Current?.MainAgent;
                if (mainAgent?.Team != null)
                {
                    side = mainAgent.Team.Side == BattleSideEnum.Defender ? (byte)1 : (byte)0;
                }
            }

            return new BattleCommandAssignmentPacket
            {
                BattleId = CoopSession.SpNativeBattleId ?? "",
                PlayerId = 1,
                Side = side,
                CommandTeamRole = 2,
                AllowedFormationMask = GetApprovedCommandMaskForCommandAssignment(),
                IsArmyCommandMode = armyMode,
                IsPlayerGeneral = _hasHostCommandAssignment
                    ? _hostCommandAssignmentPlayerGeneral
                    : GetApprovedCommandMaskForCommandAssignment() != 0 && !armyMode,
                IsPlayerSergeant = _hasHostCommandAssignment
                    ? _hostCommandAssignmentPlayerSergeant
                    : GetApprovedCommandMaskForCommandAssignment() != 0 && armyMode,
            };
        }

        /// <summary>
        /// Reduces an assignment to one role. A zero mask gives neither role. Outside army mode,
        /// any formation access means general. In army mode, the general flag wins over the
        /// sergeant flag. For example, mask 0x0001 with army mode and both flags set gives
        /// general=true and sergeant=false. The same packet with only the sergeant flag gives
        /// sergeant=true.
        /// </summary>
        private static void ResolveAssignmentPlayerRole(BattleCommandAssignmentPacket packet, out bool isGeneral, out bool isSergeant)
        {
            var hasFormationAccess = packet.AllowedFormationMask != 0;
            isGeneral = hasFormationAccess &&
                        (!packet.IsArmyCommandMode || packet.IsPlayerGeneral);
            isSergeant = hasFormationAccess &&
                         packet.IsArmyCommandMode &&
                         packet.IsPlayerSergeant &&
                         !isGeneral;
        }
        /// <summary>
        /// Decides whether the player is likely in army command mode by looking at campaign state.
        /// The battle is taken from the encounter, then the player map event, then the main party's
        /// map event. Without a battle the answer is false, even when the main party belongs to an
        /// army. With a battle, the answer is true if the main party or any party on the player's
        /// side belongs to an army.
        /// </summary>
        private static bool IsLocalArmyCommandModeLikely()
        {
            var battle = TaleWorlds.CampaignSystem.Encounters.PlayerEncounter.Battle ??
                         TaleWorlds.CampaignSystem.MapEvents.MapEvent.PlayerMapEvent ??
                         TaleWorlds.CampaignSystem.Party.MobileParty.MainParty?.MapEvent;
            if (battle == null)
            {
                return false;
            }
            if (TaleWorlds.CampaignSystem.Party.MobileParty.MainParty?.Army != null)
            {
                return true;
            }

            var side = battle.GetMapEventSide(battle.PlayerSide);
            if (side == null)
            {
                return false;
            }
            if (side.Parties == null)
            {
                return false;
            }
            foreach (var party in side.Parties)
            {
                if (party?.Party?.MobileParty?.Army != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A periodic check on the client that keeps the local hero wired as the mission's player
        /// while a battle is in progress. It does nothing outside a client SP Native battle, during
        /// deployment, or when the hero agent is missing or inactive.
        /// </summary>
        private void EnsureClientPlayerRoleStable(Mission mission)
        {
            if (!CoopSession.IsClient)
            {
                return;
            }
            if (!CoopSession.InSpNativeBattle)
            {
                return;
            }
            if (mission == null)
            {
                return;
            }
            // Deployment: the native mission sets MainAgent/PlayerTeam/Formation
            // owner itself. Do not police composition until the battle is in progress.
            if (mission.Mode == MissionMode.Deployment)
            {
                return;
            }

            var ourPlayer = _ourHeroAgent;
            if (ourPlayer == null || !ourPlayer.IsActive())
            {
                return;
            }

            // Trust the host to set these. They are persistent on the mission/
            // formation, so once set they stay until our position update
            // overrides them. We re-verify periodically here as a safety net
            // in case some other code path (MissionLobbyEquipmentNetworkComponent,
            // other mods, etc.) clears or changes.
            var ourTeam = ourPlayer.Team ?? _ourPlayerTeam;
            var ourFormation = ourPlayer.Formation;
            if (ourTeam == null && ourFormation == null)
            {
                return;
            }

            // Once a host assignment exists, the legacy repair below does not run. The
            // host-derived packet is reapplied on every tick instead.
            if (IsCommandAssignmentAuthorityActive())
            {
                // Periodic tick only: keep the local mission in sync with the
                // host command assignment.
                ApplyHostCommandAssignmentToLocalMission(BuildCurrentCommandAssignmentPacket());
                return;
            }

            // Legacy path (no host assignment packet yet): repair TaleWorlds
            // player-role wiring before any assignment arrives.
            var changed = false;
            var formationPlayerOwnerDirectlyRepaired = false;
            try
            {
                // Each check below writes only when the value differs. On a stable tick, changed
                // stays false, and no SetPlayerRole call or log happens.
                if (mission.MainAgent != ourPlayer)
                {
                    mission.MainAgent = ourPlayer;
                    changed = true;
                }
                if (ourPlayer.Controller != AgentControllerType.Player)
                {
                    ourPlayer.Controller = AgentControllerType.Player;
                    changed = true;
                }
                if (ourTeam != null && mission.PlayerTeam != ourTeam)
                {
                    mission.PlayerTeam = ourTeam;
                    changed = true;
                }
                if (ourTeam != null && ourTeam.PlayerOrderController != null &&
                    ourTeam.PlayerOrderController.Owner != ourPlayer)
                {
                    ourTeam.PlayerOrderController.Owner = ourPlayer;
                    changed = true;
                }
                if (ourTeam != null)
                {
                    // Every formation of the team, including empty ones, is given the hero as
                    // PlayerOwner, not only the hero's own formation.
                    foreach (var f in ourTeam.FormationsIncludingEmpty)
                    {
                        if (f != null && f.PlayerOwner != ourPlayer)
                        {
                            f.PlayerOwner = ourPlayer;
                            changed = true;
                        }
                    }
                }
                if (ourFormation != null && ourFormation.PlayerOwner != ourPlayer)
                {
                    ourFormation.PlayerOwner = ourPlayer;
                    changed = true;
                    formationPlayerOwnerDirectlyRepaired = true;
                }

                if (changed)
                {
                    // If team/controller/PlayerOrderController.Owner/per-formation PlayerOwner
                    // were touched, also call SetPlayerRole(true) once. This is the
                    // aggregated native path that wires formation-set PlayerOwner state,
                    // command UI eligibility and order controller to the player.
                    if (ourTeam != null)
                    {
                        try
                        {
                            // SetPlayerRole runs at most once per tick, and only after some field
                            // was actually changed. A failure there is logged, and the direct
                            // formation repair that follows still runs.
                            ourTeam.SetPlayerRole(true, false);
                        }
                        catch (Exception exSpr)
                        {
                            DiagnosticLog2.LogDebug("[CLIENT SPNATIVE] SetPlayerRole repair failed: " + exSpr.Message);
                        }
                    }
                    // Re-read after any native Team role repair. If native cleanup
                    // replaced/cleared the main agent's formation, also repair the
                    // concrete scene model directly.
                    ourFormation = ourPlayer.Formation;
                    if (ourFormation != null && ourFormation.PlayerOwner != ourPlayer)
                    {
                        ourFormation.PlayerOwner = ourPlayer;
                        formationPlayerOwnerDirectlyRepaired = true;
                    }

                    // The repair log is limited to one entry per second of mission time. A
                    // negative timestamp counts as no earlier log, so the first repair is always
                    // logged.
                    var now = mission.CurrentTime;
                    var hasRoleRepairState = _playerRoleRepairLastLogSec >= 0f;
                    var roleRepairSecondElapsed =
                        now - _playerRoleRepairLastLogSec >= 1f;
                    if (!hasRoleRepairState || roleRepairSecondElapsed)
                    {
                        _playerRoleRepairLastLogSec = now;
                        // -1 marks that the hero has no formation after the repair.
                        var formationIdx = ourFormation != null ? (int)ourFormation.FormationIndex : -1;
                        var formationAi = ourFormation?.IsAIControlled ?? false;
                        var formationOwnerOk = ourFormation?.PlayerOwner == ourPlayer;
                        DiagnosticLog2.LogDebug("[CLIENT SPNATIVE] Repaired player-role after deployment " +
                            "(MainAgent/PlayerTeam/OrderController.Owner/per-formation PlayerOwner/direct MainAgent formation) " +
                            $"directFormationRepair={formationPlayerOwnerDirectlyRepaired} formationIdx={formationIdx} " +
                            $"formationAI={formationAi} formationPlayerOwner={formationOwnerOk}");
                    }
                }
                // Re-attach our OnOrderIssued subscription if it was lost (e.g.,
                // after team was changed). Each call site is idempotent.
                if (ourTeam?.PlayerOrderController != null &&
                    !ReferenceEquals(_subscribedOrderController, ourTeam.PlayerOrderController))
                {
                    SubscribeOrderEventIfClient();
                }
            }
            catch (Exception ex)
            {
                // Failure logging uses the same one-second limit and timestamp as the success log,
                // so the two share that budget.
                var now = mission.CurrentTime;
                var hasRoleRepairState = _playerRoleRepairLastLogSec >= 0f;
                var roleRepairSecondElapsed =
                    now - _playerRoleRepairLastLogSec >= 1f;
                if (!hasRoleRepairState || roleRepairSecondElapsed)
                {
                    _playerRoleRepairLastLogSec = now;
                    DiagnosticLog2.LogDebug("[CLIENT SPNATIVE] Player-role repair failed: " + ex.Message);
                }
            }
        }

        private void ClearLiveBattlePresentationCachesDuringDeployment(string reason)
        {
            // Deployment is static: agents do not have a combat target,
            // aiming, look direction, input replay stream or steering
            // authority. These caches are only needed once native InProgress
            // asks the concrete agents to move and act. In a 100-hero
            // deployment they can hold one entry per remote agent without
            // having any live consumer; clear them before the battle table
            // appears so the native loading/deployment transition is not
            // competing with a stale, unbounded live-combat backlog.
            _latestLookAngle.Clear();
            _latestReplicatedInput.Clear();
            _latestPositionSnapshot.Clear();
            _latestTaldarixFootReplayByHostIndex.Clear();
            _latestTaldarixMountedReplayByHostIndex.Clear();
            _taldarixSoftCorrectionByHostIndex.Clear();
            _pendingEmergencyGlides.Clear();
            _latestHostTargetByAgentIndex.Clear();
            _hostTargetAuthorityTargetByAgentIndex.Clear();
            // The caller's reason is prefixed with "deployment:" so the reset can be traced to
            // this clear.
            ResetHostTargetAuthorityAgents("deployment:" + reason);
        }

        // === OnOrderIssued subscription ====================================

        private void SubscribeOrderEventIfClient()
        {
            // Subscribes only for a non-spectator client. A controller that is already subscribed
            // is left alone, so repeated calls do not stack handlers. When the controller instance
            // has changed, the old one is unsubscribed first.
            try
            {
                if (!CoopSession.IsClient || CoopSession.IsSpectator)
                {
                    return;
                }
                var team = Mission.Current?.PlayerTeam;
                var controller = team?.PlayerOrderController;
                if (controller == null)
                {
                    DiagnosticLog2.LogDebug("[CLIENT SPNATIVE ORDER] subscribe SKIP: PlayerTeam.PlayerOrderController not available");
                    return;
                }
                if (ReferenceEquals(_subscribedOrderController, controller))
                {
                    return;
                }
                if (_subscribedOrderController != null)
                {
                    // PlayerOrderController instance changed (e.g., team change)
                    // — unsubscribe from the old one first.
                    UnsubscribeOrderEvent();
                }
                // The field is assigned after the handler is attached. If attaching throws, the
                // field keeps its old value.
                controller.OnOrderIssued += OnPlayerOrderIssued;
                _subscribedOrderController = controller;
                DiagnosticLog2.LogDebug("[CLIENT SPNATIVE ORDER] subscribed to OnOrderIssued (controller.Owner=" +
                    (controller.Owner != null ? "set" : "null") + ")");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogDebug("[CLIENT SPNATIVE ORDER] subscribe failed: " + ex.Message);
            }
        }

        private void UnsubscribeOrderEvent()
        {
            // The finally block clears the stored controller even when removing the handler
            // throws. The next subscribe call then attaches to whichever controller is current.
            try
            {
                if (_subscribedOrderController != null)
                {
                    _subscribedOrderController.OnOrderIssued -= OnPlayerOrderIssued;
                    DiagnosticLog2.LogDebug("[CLIENT SPNATIVE ORDER] unsubscribed from OnOrderIssued");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogDebug("[CLIENT SPNATIVE ORDER] unsubscribe failed: " + ex.Message);
            }
            finally
            {
                _subscribedOrderController = null;
            }
        }

        /// <summary>
        /// Turns a native order into a BattleOrderPacket and sends it to the host. Orders are
        /// dropped outside a non-spectator client SP Native battle, without a session client, while
        /// deployment is open, while the local general is pseudo-dead, when the controller has no
        /// owner, and before a host assignment exists. They are also dropped when the target cannot
        /// be encoded or the approved mask removes every formation. Every failure is caught and
        /// logged, so none of them reaches the native event.
        /// </summary>
        private void OnPlayerOrderIssued(OrderType orderType, MBReadOnlyList<Formation> appliedFormations, OrderController controller, params object[] delegateParams)
        {
            try
            {
                if (!CoopSession.IsClient || CoopSession.IsSpectator)
                {
                    return;
                }
                if (!CoopSession.InSpNativeBattle)
                {
                    return;
                }
                var sessionClient = CoopSession.Client;
                if (sessionClient == null)
                {
                    return;
                }
                if (DeploymentGate.IsDeploymentOpen())
                {
                    return;
                }
                if (_localMainPseudoDead)
                {
                    var pseudoDeathTime = TaleWorlds.MountAndBlade.Mission.Current?.CurrentTime ?? 0f;
                    var pseudoDeathMainAgent = _ourHeroAgent ?? TaleWorlds.MountAndBlade.Mission.Current?.MainAgent;
                    // Called again on each order while pseudo-dead, so command stays with the
                    // sergeants even when the player keeps using the order UI.
                    EnsureLocalMainCommandReleasedToSergeants(
                        pseudoDeathMainAgent,
                        pseudoDeathTime,
                        true);
                    // The pseudo-dead General forwards no orders; command stays
                    // released to the sergeants.
                    return;
                }
                // Only send orders issued by the local player (not other agents).
                if (controller?.Owner == null)
                {
                    return;
                }

                // This value sets the deployment context flag on both the order packet and the
                // membership snapshot sent before it.
                var issuedDuringDeployment = DeploymentGate.IsDeploymentMode();

                var debugRequestStage = string.Format("order-issued-start:{0}", orderType);
                var debugRequestMission = Mission.Current;
                var debugRequestTeam = controller?.Team;
                var debugRequestMainAgent = _ourHeroAgent ?? Mission.Current?.MainAgent;
                LogClientSelectionDiagnostics(
                    debugRequestStage,
                    debugRequestMission,
                    debugRequestTeam,
                    debugRequestMainAgent,
                    approvedMask: GetApprovedCommandMaskForCommandAssignment(),
                    controller: controller,
                    appliedFormations: appliedFormations);
                if (!_hasHostCommandAssignment)
                {
                    // The order is not queued. A replay of the host assignment is requested, and
                    // the player's order is lost until an assignment arrives.
                    RequestHostCommandAssignmentReplay("order:" + orderType);
                    DiagnosticLog2.LogDebug("[CLIENT SPNATIVE ORDER] skipped pending command assignment " +
                        $"orderType={orderType} deployment={issuedDuringDeployment}");
                    return;
                }

                // Decode delegateParams per BattleOrderPacket.Variant.
                var posX1 = 0f; var posY1 = 0f; var posZ1 = 0f;
                var posX2 = 0f; var posY2 = 0f; var posZ2 = 0f;
                byte targetForm = byte.MaxValue;
                var targetHostAgentIndex = (ushort)0;
                ushort targetNumber = 0;
                BattleOrderVariant variant;

                // The variant is chosen from the parameter count and the runtime types, in this
                // order. A single WorldPosition, Formation or Agent comes first, then two
                // WorldPositions, then a Transfer whose first parameter is a Formation. Any other
                // combination is dropped as unsupported.
                var paramCount = delegateParams?.Length ?? 0;
                if (paramCount == 0)
                {
                    variant = BattleOrderVariant.Plain;
                }
                else if (paramCount == 1 && delegateParams[0] is WorldPosition worldPos)
                {
                    variant = BattleOrderVariant.WithPos;
                    var v = worldPos.GetGroundVec3();
                    posX1 = v.x; posY1 = v.y; posZ1 = v.z;
                }
                else if (paramCount == 1 && delegateParams[0] is Formation formation)
                {
                    variant = BattleOrderVariant.WithFormation;
                    targetForm = (byte)formation.FormationIndex;
                }
                else if (paramCount == 1 && delegateParams[0] is Agent agentTarget)
                {
                    variant = BattleOrderVariant.WithAgent;
                    // Agent targets are sent as host indices. A local agent with no host mapping
                    // cannot be named to the host, so the whole order is dropped.
                    if (!TryGetHostIndexForAgent(agentTarget, out targetHostAgentIndex))
                    {
                        DiagnosticLog2.LogDebug($"[CLIENT SPNATIVE ORDER] skipping WithAgent orderType={orderType}: " +
                                      $"localTargetIdx={agentTarget.Index} char={agentTarget.Character?.StringId ?? "?"} " +
                                      "has no host mapping");
                        return;
                    }
                }
                else if (paramCount == 2 &&
                         delegateParams[0] is WorldPosition worldPos2 &&
                         delegateParams[1] is WorldPosition worldPos3)
                {
                    variant = BattleOrderVariant.WithTwoPos;
                    var v1 = worldPos2.GetGroundVec3();
                    var v2 = worldPos3.GetGroundVec3();
                    posX1 = v1.x; posY1 = v1.y; posZ1 = v1.z;
                    posX2 = v2.x; posY2 = v2.y; posZ2 = v2.z;
                }
                else if (orderType == OrderType.Transfer && paramCount == 2 &&
                         delegateParams[0] is Formation targetFormation)
                {
                    // Transfer passes the target formation and a troop count,
                    // which may arrive wrapped in an object array.
                    variant = BattleOrderVariant.WithFormationAndNumber;
                    targetForm = (byte)targetFormation.FormationIndex;
                    var countPayload = delegateParams[1];
                    // The count is unwrapped one level from an object array, and only the first
                    // element is used. For example, Transfer(formation 2, new object[] { 5 })
                    // gives targetForm=2 and, if extraction accepts it, targetNumber=5.
                    if (countPayload is object[] countPayloadArray &&
                        countPayloadArray.Length >= 1)
                    {
                        countPayload = countPayloadArray[0];
                    }
                    if (!SpNativeBattleHostMissionBehavior.TryExtractTransferCount(countPayload, out targetNumber))
                    {
                        DiagnosticLog2.LogDebug("[CLIENT SPNATIVE ORDER] skipping Transfer order: unsupported count " +
                                      "payload type=" + (delegateParams[1]?.GetType().Name ?? "null"));
                        return;
                    }
                }
                else
                {
                    DiagnosticLog2.LogDebug(
                        $"[CLIENT SPNATIVE ORDER] skipping unsupported variant orderType={orderType} paramCount={paramCount}");
                    return;
                }

                // FormationMask: bits of formations that this order applied to.
                ushort mask = 0;
                if (appliedFormations != null)
                {
                    foreach (var f in appliedFormations)
                    {
                        if (f == null)
                        {
                            continue;
                        }
                        int idx = (int)f.FormationIndex;
                        if (idx >= 0 && idx < 16)
                        {
                            mask |= (ushort)(1 << idx);
                        }
                    }
                }

                // Side: 0=attacker, 1=defender.
                byte side = 0;
                if (controller?.Owner?.Team != null)
                {
                    side = (byte)(controller.Owner.Team.Side == BattleSideEnum.Defender ? 1 : 0);
                }

                // The applied mask is cut down to the host-approved formations. For example,
                // applied 0x0009 with approved 0x0001 sends 0x0001, while approved 0x0002 leaves
                // 0, and the order is dropped with a diagnostic.
                if (IsCommandAssignmentAuthorityActive())
                {
                    var originalMask = mask;
                    var approvedMask = GetApprovedCommandMaskForCommandAssignment();
                    mask &= approvedMask;
                    if (mask == 0)
                    {
                        var skipStage = string.Format("order-skipped-unapproved:{0}", orderType);
                        var skipMission = Mission.Current;
                        var skipTeam = controller?.Team;
                        var skipMainAgent = _ourHeroAgent ?? Mission.Current?.MainAgent;
                        LogClientSelectionDiagnostics(
                            skipStage,
                            skipMission,
                            skipTeam,
                            skipMainAgent,
                            approvedMask: approvedMask,
                            controller: controller,
                            appliedFormations: appliedFormations);
                        DiagnosticLog2.LogDebug("[CLIENT SPNATIVE ORDER] skipped unapproved command " +
                            $"orderType={orderType} originalMask=0x{originalMask:X4} approvedMask=0x{approvedMask:X4}");
                        return;
                    }
                    if (variant == BattleOrderVariant.WithFormationAndNumber)
                    {
                        var targetIndex = (int)targetForm;
                        // The transfer target must also be approved. targetForm comes from a byte,
                        // so the lower bound cannot fail. The byte.MaxValue default is 255, which
                        // is above 15 and is rejected.
                        if (targetIndex < 0 || targetIndex >= 16 || (approvedMask & (ushort)(1 << targetIndex)) == 0)
                        {
                            var skipStage = string.Format("order-skipped-unapproved-transfer:{0}", orderType);
                            var skipMission = Mission.Current;
                            var skipTeam = controller?.Team;
                            var skipMainAgent = _ourHeroAgent ?? Mission.Current?.MainAgent;
                            LogClientSelectionDiagnostics(
                                skipStage,
                                skipMission,
                                skipTeam,
                                skipMainAgent,
                                approvedMask: approvedMask,
                                controller: controller,
                                appliedFormations: appliedFormations);
                            DiagnosticLog2.LogDebug("[CLIENT SPNATIVE ORDER] skipped unapproved transfer " +
                                $"orderType={orderType} targetFormation={targetForm} approvedMask=0x{approvedMask:X4}");
                            return;
                        }
                    }
                }

                // A transfer with no applied formations moves nothing; drop it
                // and count it in the throttled diagnostic.
                if (mask == 0 && orderType == OrderType.Transfer &&
                    variant == BattleOrderVariant.WithFormationAndNumber)
                {
                    RecordSkippedZeroMaskOrder(orderType, variant, issuedDuringDeployment, targetForm, targetNumber);
                    return;
                }

                // The sequence number is incremented only once a packet is actually built. Orders
                // that were dropped earlier use no number, so consecutive sent orders carry
                // consecutive values.
                var packet = new BattleOrderPacket
                {
                    SequenceNumber = ++_outgoingOrderSequence,
                    Variant = (byte)variant,
                    OrderType = (byte)orderType,
                    Side = side,
                    FormationMask = mask,
                    CommandTeamRole = TeamRouter.ToSideRelationCode(1),
                    IssuerPlayerId = 1,
                    ContextFlags = (byte)(issuedDuringDeployment ? BattleOrderPacket.ContextDeployment : 0x00),
                    PosX1 = posX1, PosY1 = posY1, PosZ1 = posZ1,
                    PosX2 = posX2, PosY2 = posY2, PosZ2 = posZ2,
                    TargetFormationClass = targetForm,
                    TargetHostAgentIndex = targetHostAgentIndex,
                    TargetNumber = targetNumber,
                };

                var preSendStage = string.Format("order-before-send:{0}", orderType);
                var preSendMission = Mission.Current;
                var preSendTeam = controller?.Team;
                var preSendMainAgent = _ourHeroAgent ?? Mission.Current?.MainAgent;
                LogClientSelectionDiagnostics(
                    preSendStage,
                    preSendMission,
                    preSendTeam,
                    preSendMainAgent,
                    approvedMask: GetApprovedCommandMaskForCommandAssignment(),
                    controller: controller,
                    appliedFormations: appliedFormations);
                // Send the formation identity first so the host has current
                // membership before consuming this order.
                SendFormationMembershipSnapshot(
                    issuedDuringDeployment ? "before-deployment-order" : "before-live-order",
                    forceConnectedAgents: true,
                    packetFlags: (byte)((issuedDuringDeployment ? BattleFormationMembershipPacket.ContextDeployment : 0x00) | BattleFormationMembershipPacket.ContextBeforeOrder));

                // The order goes out after the membership snapshot and on the same client, so the
                // host receives membership first.
                var bytes = PacketSerializer.SerializeSpNativeBattleOrder(packet);
                sessionClient.SendRaw(bytes);

                DiagnosticLog2.LogDebug($"[CLIENT SPNATIVE ORDER] sent variant={variant} orderType={orderType} " +
                              $"mask=0x{mask:X4} side={side} role={(SpNativeCommandTeamRole)packet.CommandTeamRole} " +
                              $"seq={packet.SequenceNumber} deployment={issuedDuringDeployment} " +
                              $"targetHostAgent={packet.TargetHostAgentIndex} targetNumber={packet.TargetNumber}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogDebug("[CLIENT SPNATIVE ORDER] OnPlayerOrderIssued failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Aggregates suppressed zero-mask transfer orders into a bounded
        /// diagnostic stream, logged at most once every ten seconds.
        /// </summary>
        private void RecordSkippedZeroMaskOrder(
            OrderType orderType,
            BattleOrderVariant variant,
            bool issuedDuringDeployment,
            byte targetForm,
            ushort targetNumber)
        {
            // Every call is counted, including the one that triggers a log. The logged variant,
            // order type and target values describe only the latest suppressed order, not the
            // whole batch.
            _skippedZeroMaskOrdersSinceLog++;
            var now = DateTime.UtcNow;
            if (now < _nextZeroMaskOrderLogUtc)
            {
                return;
            }

            // The window starts at the moment of logging. Orders skipped within the next ten
            // seconds build up into the next entry, which is written on the first skip after the
            // window ends.
            _nextZeroMaskOrderLogUtc = now.AddSeconds(10);
            var suppressed = _skippedZeroMaskOrdersSinceLog;
            _skippedZeroMaskOrdersSinceLog = 0;
            DiagnosticLog2.LogDebug($"[CLIENT SPNATIVE ORDER] suppressed zero-mask order count={suppressed} " +
                          $"variant={variant} orderType={orderType} deployment={issuedDuringDeployment} " +
                          $"targetForm={targetForm} targetNumber={targetNumber}");
        }

        /// <summary>
        /// Adds frame time to an accumulator and sends a deployment-context membership snapshot
        /// each time it reaches the interval, without forcing connected agents. The accumulator is
        /// reset to zero, not reduced by the interval, so any extra time is dropped. With a 1 s
        /// interval and 0.4 s frames, sends happen at 1.2 s, 2.4 s and so on.
        /// </summary>
        private void TickFormationMembershipSnapshot(float dt)
        {
            if (!CoopSession.IsClient || CoopSession.IsSpectator)
            {
                return;
            }
            if (!CoopSession.InSpNativeBattle)
            {
                return;
            }
            if (CoopSession.Client == null)
            {
                return;
            }

            _formationMembershipSnapshotAccumulator += dt;
            if (_formationMembershipSnapshotAccumulator < FormationMembershipDeploymentIntervalSec)
            {
                return;
            }

            _formationMembershipSnapshotAccumulator = 0f;
            SendFormationMembershipSnapshot(
                "deployment-tick",
                forceConnectedAgents: false,
                packetFlags: BattleFormationMembershipPacket.ContextDeployment);
        }

        /// <summary>
        /// Sends a snapshot at once, outside the tick accumulator, with connected agents forced. It
        /// does not reset the accumulator, so the next tick send keeps its own timing.
        /// </summary>
        public void SendFormationMembershipSnapshotBeforeDeploymentReady()
        {
            SendFormationMembershipSnapshot(
                "before-deployment-ready",
                forceConnectedAgents: true,
                packetFlags: 0x03);
        }
    }
}
