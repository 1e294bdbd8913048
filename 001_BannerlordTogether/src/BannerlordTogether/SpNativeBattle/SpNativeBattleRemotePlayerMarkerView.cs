/*
 * Draws nameplate markers over other players' agents during a coop native battle, through a
 * Gauntlet layer bound to a RemotePlayerMarkerVM. Each mission-screen tick takes one of two paths.
 * A spectator sees the host, the client and any spectator-controlled agents; a host or client sees
 * the other player's agent plus the spectator-controlled agents. Every marker projects the agent's
 * eye position to the screen, is filtered by distance and enemy status, and is given to the view
 * model at a smoothed screen position stored under its marker key. The same tick also forces a
 * ghost camera while the local client is pseudo-dead, and handles the host debug-kill and
 * spectator-nameplate hotkeys. The per-key collections are cleared whenever all markers are hidden
 * or the layer is removed.
 */
using System;
using System.Collections.Generic;
using BannerlordTogether;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.View.MissionViews;
using TaleWorlds.ScreenSystem;

namespace BannerlordTogether.SpNativeBattle {
    /// <summary>
    /// The layer and view model are only created inside a native battle, so every other method has
    /// to cope with a null view model.
    /// </summary>
    internal sealed class SpNativeBattleRemotePlayerMarkerView : MissionView {
        private const string MovieName = "BTRemotePlayerMarker";
        private const string RemoteMarkerKey = "remote";
        /// <summary>
        /// Joined with an agent's host index to make one marker key per spectator-controlled agent;
        /// index 7 gives "spectator-control:7".
        /// </summary>
        private const string SpectatorControlMarkerPrefix = "spectator-control:";

        private const int LayerOrder = 2;
        /// <summary>
        /// Game key id polled with Input.IsGameKeyDown. While it is held, friendly markers ignore
        /// the distance cutoff, and the held flag is also passed on for the panel distance.
        /// </summary>
        private const int DistanceGameKey = 5;
        /// <summary>
        /// Lifts the marker 0.55 above the agent's eye position.
        /// </summary>
        private static readonly Vec3 MarkerHeightOffset = new Vec3(0f, 0f, 0.55f);
        /// <summary>
        /// Friendly markers beyond this distance are hidden unless the distance key is held.
        /// </summary>
        private const float AlwaysVisiblePlayerDistance = 150f;
        /// <summary>
        /// Enemy markers are shown only within this distance, whether or not the key is held.
        /// </summary>
        private const float EnemyVisiblePlayerDistance = 5f;
        /// <summary>
        /// The smoothing rate climbs from 14 per second toward 58 per second as the screen gap
        /// grows from 12 to 120. Any gap over 180 snaps straight to the target.
        /// </summary>
        private const float MarkerScreenSmoothingRate = 14f;
        private const float MarkerScreenMaxCatchUpRate = 58f;
        private const float MarkerScreenCatchUpStartDistance = 12f;
        private const float MarkerScreenCatchUpFullDistance = 120f;
        private const float MarkerScreenSnapDistance = 180f;

        private GauntletLayer _layer;
        private RemotePlayerMarkerVM _viewModel;
        private Agent _lastAgent;
        /// <summary>
        /// The last agent logged for each marker key, so a binding is logged only when the agent
        /// behind a key changes.
        /// </summary>
        private readonly Dictionary<string, Agent> _lastSpectatorAgentsByKey = new Dictionary<string, Agent>();
        /// <summary>
        /// Refilled from the host or client mission behaviour on every tick.
        /// </summary>
        private readonly List<SpectatorControlledAgentMarker> _spectatorControlledAgentScratch = new List<SpectatorControlledAgentMarker>();
        /// <summary>
        /// Spectator-control keys shown on some tick and not yet removed as stale.
        /// </summary>
        private readonly HashSet<string> _visibleSpectatorControlMarkerKeys = new HashSet<string>();
        /// <summary>
        /// Keys reported on the current tick; any visible key missing from this set is stale.
        /// </summary>
        private readonly HashSet<string> _currentSpectatorControlMarkerKeys = new HashSet<string>();
        /// <summary>
        /// A separate buffer, because _visibleSpectatorControlMarkerKeys cannot be modified while
        /// it is being enumerated.
        /// </summary>
        private readonly List<string> _staleSpectatorControlMarkerKeys = new List<string>();
        /// <summary>
        /// Last smoothed screen position per key. With no entry, the next show snaps directly to
        /// the projected position.
        /// </summary>
        private readonly Dictionary<string, Vec2> _smoothedMarkerScreenPositionsByKey = new Dictionary<string, Vec2>();
        /// <summary>
        /// Flipped with U. It is read only on the spectator path.
        /// </summary>
        private bool _spectatorNameplatesEnabled = true;
        /// <summary>
        /// Makes sure the "hidden" message is logged once, until LogBound binds a new agent.
        /// </summary>
        private bool _lostLogged;
        /// <summary>
        /// True while this view has switched on ghost mode, so only that change gets undone.
        /// </summary>
        private bool _forcedClientDeathGhostCamera;
        private bool _previousClientDeathGhostCamera;
        /// <summary>
        /// Frame version of the death camera already placed. 0 means none has been placed yet.
        /// </summary>
        private int _placedClientDeathCameraFrameVersion;

        public override void OnMissionScreenInitialize() {
            base.OnMissionScreenInitialize();
            if (!CoopSession.InSpNativeBattle) {
                return;
            }

            // When not in a native battle, nothing is created and the tick returns at once.
            _viewModel = new RemotePlayerMarkerVM();
            _layer = new GauntletLayer(MovieName, LayerOrder, false);
            _layer.LoadMovie(MovieName, _viewModel);
            MissionScreen.AddLayer(_layer);
            DiagnosticLog2.Debug("[BT REMOTE MARKER] View initialized");
        }

        public override void OnMissionScreenFinalize() {
            base.OnMissionScreenFinalize();
            // The camera is restored before the layer and view model are released.
            RestoreClientDeathGhostCamera();
            RemoveLayer();
        }

        public override void OnMissionScreenTick(float dt) {
            base.OnMissionScreenTick(dt);
            if (_viewModel == null || !CoopSession.InSpNativeBattle) {
                return;
            }

            // Both calls come before the combat-camera check, so they still run on ticks without a
            // combat camera.
            HandleHostDebugKillEnemyHotkey();
            UpdateClientDeathGhostCamera();

            // Without a combat camera nothing can be projected, so every marker and every
            // smoothing entry is dropped.
            if (MissionScreen?.CombatCamera == null) {
                HideMarker();
                LogLostOnce(null);
                return;
            }

            // Spectators get their own marker set. Host and client fall through to the
            // remote-player and spectator-controlled markers.
            if (CoopSession.IsSpectator) {
                UpdateSpectatorPlayerMarkers(dt);
                return;
            }

            UpdateRemotePlayerMarker(dt);
            UpdateSpectatorControlledMarkers(dt);
        }

        /// <summary>
        /// Returns whether the remote marker is shown. Each early exit also drops that key's
        /// smoothing entry through HideTarget.
        /// </summary>
        private bool UpdateRemotePlayerMarker(float dt) {
            Agent remoteAgent;
            if (!TryGetRemotePlayerAgent(out remoteAgent)) {
                HideTarget(RemoteMarkerKey);
                LogLostOnce(remoteAgent);
                return false;
            }

            Agent remote = remoteAgent;
            Agent localAgent = Mission?.MainAgent;
            bool zoomHeldForDistance = Input.IsGameKeyDown(DistanceGameKey);
            float playerDistance = GetPlayerDistance(localAgent, remote);
            bool isEnemy = IsEnemyOfLocalPlayer(localAgent, remote);
            // The enemy check ignores the distance key, so an enemy more than 5 away is always
            // hidden. With no active local agent the distance is float.MaxValue and isEnemy is
            // false. The marker then shows only while the key is held.
            if (isEnemy) {
                if (playerDistance > EnemyVisiblePlayerDistance) {
                    HideTarget(RemoteMarkerKey);
                    return false;
                }
            } else if (!zoomHeldForDistance && playerDistance > AlwaysVisiblePlayerDistance) {
                HideTarget(RemoteMarkerKey);
                return false;
            }
            Vec3 worldPosition = remote.GetEyeGlobalPosition() + MarkerHeightOffset;
            // The position is tested before projection so that far-off positions are never sent to
            // the camera.
            if (IsOutOfPlay(worldPosition)) {
                HideTarget(RemoteMarkerKey);
                LogLostOnce(remoteAgent);
                return false;
            }

            // The projection overwrites these off-screen defaults. An onScreen value of zero or
            // below means the point is outside the usable area.
            float screenX = -100f;
            float screenY = -100f;
            float onScreen = 0f;
            MBWindowManager.WorldToScreenInsideUsableArea(MissionScreen.CombatCamera, worldPosition, ref screenX, ref screenY, ref onScreen);
            if (onScreen <= 0f) {
                HideTarget(RemoteMarkerKey);
                return false;
            }

            string label = ResolveAgentName(remote);
            // If the local agent is missing or inactive, the distance falls back to the camera
            // distance. For example, a dead host still sees its distance to the client's agent
            // measured from the camera.
            int distance = playerDistance < float.MaxValue
                ? (int)playerDistance
                : (int)(worldPosition - MissionScreen.CombatCamera.Position).Length;
            // Enemy markers get a panel distance of 0. Friendly ones take it from the view model's
            // calculation.
            int panelDistance = isEnemy
                ? 0
                : RemotePlayerMarkerVM.CalculateFriendlyPanelDistance(distance, zoomHeldForDistance);
            _viewModel?.Show(
                label,
                SmoothMarkerScreenPosition(RemoteMarkerKey, new Vec2(screenX, screenY), dt),
                panelDistance,
                isEnemy,
                distance);
            LogBound(remote, label);
            return true;
        }

        protected override void OnSuspendView() {
            base.OnSuspendView();
            if (_layer != null) {
                // Suspends the marker layer together with the view, and the resume below undoes
                // it.
                ScreenManager.SetSuspendLayer(_layer, true);
            }
        }

        protected override void OnResumeView() {
            base.OnResumeView();
            if (_layer != null) {
                ScreenManager.SetSuspendLayer(_layer, false);
            }
        }

        /// <summary>
        /// Runs every tick. If this is not a client, or the local main agent is not pseudo-dead,
        /// any forced ghost mode is undone. On the first forcing tick the prior ghost-mode value is
        /// saved and the placed version is reset, so the death frame gets placed. Ghost mode and
        /// camera unlock are then set again on every later tick. Exceptions are logged and the tick
        /// goes on.
        /// </summary>
        private void UpdateClientDeathGhostCamera() {
            if (!CoopSession.IsClient || MissionScreen == null) {
                RestoreClientDeathGhostCamera();
                return;
            }

            bool shouldForce = SpNativeBattleClientMissionBehavior.Instance?.IsLocalMainPseudoDead == true;
            if (!shouldForce) {
                RestoreClientDeathGhostCamera();
                return;
            }

            try {
                if (!_forcedClientDeathGhostCamera) {
                    _previousClientDeathGhostCamera = MissionScreen.IsCheatGhostMode;
                    _forcedClientDeathGhostCamera = true;
                    _placedClientDeathCameraFrameVersion = 0;
                    DiagnosticLog2.Debug("[CLIENT SPNATIVE PLAYER-DOWN] forced ghost camera for pseudo-dead client");
                }

                MissionScreen.IsCheatGhostMode = true;
                MissionScreen.SetCameraLockState(false);
                PlaceClientDeathGhostCameraOnce();
            } catch (Exception ex) {
                DiagnosticLog2.Debug($"[CLIENT SPNATIVE PLAYER-DOWN] ghost camera force failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Moves the free camera to the death frame only when the frame version is positive and
        /// differs from the last one placed. Later ticks leave the camera wherever the player flies
        /// it, until the behaviour reports a new version.
        /// </summary>
        private void PlaceClientDeathGhostCameraOnce() {
            if (MissionScreen?.CombatCamera == null) {
                return;
            }

            SpNativeBattleClientMissionBehavior behavior = SpNativeBattleClientMissionBehavior.Instance;
            if (behavior == null) {
                return;
            }

            if (!behavior.TryGetLocalMainPseudoDeathCameraFrame(out MatrixFrame frame, out int frameVersion)) {
                return;
            }

            if (frameVersion <= 0 || frameVersion == _placedClientDeathCameraFrameVersion) {
                return;
            }

            try {
                MissionScreen.UpdateFreeCamera(frame);
                MissionScreen.SetCameraLockState(false);
                // The version is recorded only after UpdateFreeCamera succeeds, so a failed
                // placement is tried again on the next tick.
                _placedClientDeathCameraFrameVersion = frameVersion;
                DiagnosticLog2.Debug($"[CLIENT SPNATIVE PLAYER-DOWN] placed ghost camera at death frame version={frameVersion} origin=({frame.origin.x:F1},{frame.origin.y:F1},{frame.origin.z:F1})");
            } catch (Exception ex) {
                DiagnosticLog2.Debug($"[CLIENT SPNATIVE PLAYER-DOWN] ghost camera placement failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Undoes only a ghost mode this view forced. The flags are cleared even if writing
        /// IsCheatGhostMode throws or MissionScreen is null.
        /// </summary>
        private void RestoreClientDeathGhostCamera() {
            if (!_forcedClientDeathGhostCamera) {
                return;
            }

            try {
                if (MissionScreen != null) {
                    MissionScreen.IsCheatGhostMode = _previousClientDeathGhostCamera;
                }
            } catch {
                // Best effort.
            }

            _forcedClientDeathGhostCamera = false;
            _placedClientDeathCameraFrameVersion = 0;
        }

        /// <summary>
        /// The host reads the client-controlled agent, and a client asks its behaviour. A session
        /// that is neither yields null. The agent is rejected if it is inactive, if it is the local
        /// main agent, or if its health is at or below 0.01.
        /// </summary>
        private bool TryGetRemotePlayerAgent(out Agent agent) {
            agent = null;
            if (CoopSession.IsHost) {
                agent = SpNativeBattleHostMissionBehavior.Instance?.ClientControlledAgent;
            } else if (CoopSession.IsClient) {
                SpNativeBattleClientMissionBehavior.Instance?.TryGetRemotePlayerAgent(out agent, out _);
            }

            if (agent == null || !agent.IsActive()) {
                return false;
            }

            if (ReferenceEquals(agent, Mission?.MainAgent)) {
                return false;
            }

            if (agent.Health <= 0.01f) {
                return false;
            }

            return true;
        }

        private static bool IsOutOfPlay(Vec3 position) {
            // Any height beyond ±10000 counts as out of play.
            return Math.Abs(position.z) > 10000f;
        }

        private static float GetPlayerDistance(Agent localAgent, Agent remoteAgent) {
            if (localAgent == null || !localAgent.IsActive()) {
                // float.MaxValue stands for "no local agent". Callers test for it before treating
                // the value as a real distance.
                return float.MaxValue;
            }

            return (remoteAgent.Position - localAgent.Position).Length;
        }

        /// <summary>
        /// Returns false when there is no active local agent or when IsEnemyOf throws, so such
        /// markers are drawn as friendly.
        /// </summary>
        private static bool IsEnemyOfLocalPlayer(Agent localAgent, Agent remoteAgent) {
            if (localAgent == null || !localAgent.IsActive()) {
                return false;
            }

            try {
                return remoteAgent.IsEnemyOf(localAgent);
            } catch (Exception ex) {
                DiagnosticLog2.Debug($"[BT REMOTE MARKER] Side check failed: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// For a spectator whose main agent has marker metadata with a side, that side is used.
        /// Otherwise the player team's side is used, and None if neither is known.
        /// </summary>
        private BattleSideEnum GetSpectatorReferenceSide() {
            Agent localAgent = Mission?.MainAgent;
            SpNativeBattleClientMissionBehavior client = SpNativeBattleClientMissionBehavior.Instance;
            ushort localHostIndex = default;
            if (CoopSession.IsSpectator
                && localAgent != null
                && client?.TryGetHostIndexForAgent(localAgent, out localHostIndex) == true
                && client.TryGetAgentMarkerMetadata(localHostIndex, localAgent, out _, out BattleSideEnum metadataSide)
                && metadataSide != BattleSideEnum.None) {
                return metadataSide;
            }

            return Mission?.PlayerTeam?.Side ?? BattleSideEnum.None;
        }

        /// <summary>
        /// An explicit remoteSide takes precedence over the agent's team side. If both sides are
        /// known, the agent is an enemy exactly when they differ; for example Defender against
        /// Attacker gives true. Otherwise the method falls back to the two Team objects and returns
        /// false if either is null or invalid.
        /// </summary>
        private bool IsEnemyOfSpectatorPlayerTeam(Agent remoteAgent, BattleSideEnum remoteSide = BattleSideEnum.None) {
            Team spectatorTeam = Mission?.PlayerTeam;
            Team remoteTeam = remoteAgent.Team;
            BattleSideEnum spectatorSide = GetSpectatorReferenceSide();
            BattleSideEnum remoteSideValue = remoteSide != BattleSideEnum.None ? remoteSide : remoteTeam?.Side ?? BattleSideEnum.None;
            if (spectatorSide != BattleSideEnum.None && remoteSideValue != BattleSideEnum.None) {
                return spectatorSide != remoteSideValue;
            }

            if (spectatorTeam == null || remoteTeam == null || !spectatorTeam.IsValid || !remoteTeam.IsValid) {
                return false;
            }

            try {
                return remoteTeam.IsEnemyOf(spectatorTeam) || spectatorTeam.Side != remoteTeam.Side;
            } catch (Exception ex) {
                DiagnosticLog2.Debug($"[BT REMOTE MARKER] Spectator side check failed: {ex.GetType().Name}: {ex.Message}");
                return spectatorTeam.Side != remoteTeam.Side;
            }
        }

        private void UpdateSpectatorPlayerMarkers(float dt) {
            bool anyVisible = false;
            // The toggle is handled first, so turning nameplates off takes effect on the same
            // tick.
            HandleSpectatorNameplateHotkey();
            if (!_spectatorNameplatesEnabled || MissionScreen?.CombatCamera == null) {
                HideMarker();
                return;
            }

            // Uses |= and not ||, so all three updates run even after one marker is visible.
            // Player ids 0 and 1 are the host and the client.
            anyVisible |= TryShowSpectatorPlayerMarker("host", controllingPlayerId: 0, "Host", dt);
            anyVisible |= TryShowSpectatorPlayerMarker("client", controllingPlayerId: 1, "Client", dt);
            anyVisible |= UpdateSpectatorControlledMarkers(dt);
            if (!anyVisible) {
                _viewModel?.HideAll();
            }
        }

        /// <summary>
        /// Shows one marker per reported agent and returns whether any is visible. Keys visible
        /// earlier but not reported this tick are hidden, and their logging state is forgotten. A
        /// key that is reported but fails to show is hidden inside
        /// TryShowSpectatorControlledMarker.
        /// </summary>
        private bool UpdateSpectatorControlledMarkers(float dt) {
            _spectatorControlledAgentScratch.Clear();
            if (CoopSession.IsHost) {
                SpNativeBattleHostMissionBehavior.Instance?.CollectSpectatorControlledAgents(_spectatorControlledAgentScratch);
            } else {
                SpNativeBattleClientMissionBehavior.Instance?.CollectSpectatorControlledAgents(_spectatorControlledAgentScratch);
            }

            _currentSpectatorControlMarkerKeys.Clear();
            bool anyVisible = false;
            foreach (SpectatorControlledAgentMarker controlledAgent in _spectatorControlledAgentScratch) {
                string markerKey = BuildSpectatorControlMarkerKey(controlledAgent.HostIndex);
                _currentSpectatorControlMarkerKeys.Add(markerKey);
                if (TryShowSpectatorControlledMarker(
                    markerKey,
                    controlledAgent.Agent,
                    controlledAgent.DisplayName,
                    controlledAgent.TeamSide,
                    dt)) {
                    _visibleSpectatorControlMarkerKeys.Add(markerKey);
                    anyVisible = true;
                }
            }

            _staleSpectatorControlMarkerKeys.Clear();
            foreach (string markerKey in _visibleSpectatorControlMarkerKeys) {
                if (!_currentSpectatorControlMarkerKeys.Contains(markerKey)) {
                    _staleSpectatorControlMarkerKeys.Add(markerKey);
                }
            }

            foreach (string staleKey in _staleSpectatorControlMarkerKeys) {
                HideTarget(staleKey);
                _visibleSpectatorControlMarkerKeys.Remove(staleKey);
                _lastSpectatorAgentsByKey.Remove(staleKey);
            }

            return anyVisible;
        }

        /// <summary>
        /// Applies the same liveness, out-of-play and on-screen filters as the player markers. A
        /// spectator never gets a marker for its own main agent.
        /// </summary>
        private bool TryShowSpectatorControlledMarker(
            string markerKey,
            Agent agent,
            string displayName,
            BattleSideEnum markerSide,
            float dt) {
            if (agent == null || !agent.IsActive() || agent.Health <= 0.01f) {
                HideTarget(markerKey);
                return false;
            }

            if (CoopSession.IsSpectator && ReferenceEquals(agent, Mission?.MainAgent)) {
                HideTarget(markerKey);
                return false;
            }

            Vec3 worldPosition = agent.GetEyeGlobalPosition() + MarkerHeightOffset;
            if (IsOutOfPlay(worldPosition)) {
                HideTarget(markerKey);
                return false;
            }

            float screenX = -100f;
            float screenY = -100f;
            float onScreen = 0f;
            MBWindowManager.WorldToScreenInsideUsableArea(MissionScreen.CombatCamera, worldPosition, ref screenX, ref screenY, ref onScreen);
            if (onScreen <= 0f) {
                HideTarget(markerKey);
                return false;
            }

            int distance;
            int panelDistance;
            // Spectators measure from the camera and have no friendly distance cutoff. Host and
            // client measure from their own agent and hide friendly markers beyond 150 unless the
            // key is held.
            if (CoopSession.IsSpectator) {
                bool zoomHeldForDistance = Input.IsGameKeyDown(DistanceGameKey);
                distance = (int)(worldPosition - MissionScreen.CombatCamera.Position).Length;
                panelDistance = RemotePlayerMarkerVM.CalculateFriendlyPanelDistance(distance, zoomHeldForDistance);
            } else {
                Agent localAgent = Mission?.MainAgent;
                bool zoomHeldForDistance = Input.IsGameKeyDown(DistanceGameKey);
                float playerDistance = GetPlayerDistance(localAgent, agent);
                if (!zoomHeldForDistance && playerDistance > AlwaysVisiblePlayerDistance) {
                    HideTarget(markerKey);
                    return false;
                }

                distance = playerDistance < float.MaxValue
                    ? (int)playerDistance
                    : (int)(worldPosition - MissionScreen.CombatCamera.Position).Length;
                panelDistance = RemotePlayerMarkerVM.CalculateFriendlyPanelDistance(distance, zoomHeldForDistance);
            }

            // A supplied display name is preferred, with the agent's resolved name used only when
            // it is blank.
            string label = !string.IsNullOrWhiteSpace(displayName)
                ? displayName
                : ResolveAgentName(agent);
            // Only spectators can see these markers as enemies; for host and client they are
            // always friendly. Enemy markers use the first colour string, and friendly ones use a
            // colour different from the spectator player markers.
            bool isEnemy = CoopSession.IsSpectator && IsEnemyOfSpectatorPlayerTeam(agent, markerSide);
            if (isEnemy && distance > EnemyVisiblePlayerDistance) {
                HideTarget(markerKey);
                return false;
            }
            _viewModel?.ShowTarget(
                markerKey,
                label,
                SmoothMarkerScreenPosition(markerKey, new Vec2(screenX, screenY), dt),
                panelDistance,
                isEnemy ? "#9B1B1BFF" : "#D6B21EFF",
                isEnemy,
                !isEnemy,
                distance);
            LogSpectatorBound(markerKey, agent, label);
            return true;
        }

        private static string BuildSpectatorControlMarkerKey(ushort hostIndex) {
            return SpectatorControlMarkerPrefix + hostIndex;
        }

        /// <summary>
        /// Debug hotkey: on a host with debug hotkeys on, K kills the nearest active human enemy.
        /// An agent is an enemy if it is on PlayerEnemyTeam, or, when that team is null, on any
        /// team other than the player agent's. Without a player agent every distance is 0, so the
        /// first enemy found is the one chosen.
        /// </summary>
        private void HandleHostDebugKillEnemyHotkey() {
            if (!CoopSession.IsHost || !CoopSession.EnableDebugHotkeys) {
                return;
            }

            if (!Input.IsKeyPressed(InputKey.K)) {
                return;
            }

            Mission mission = Mission.Current;
            if (mission?.Agents == null) {
                return;
            }

            Team enemyTeam = mission.PlayerEnemyTeam;
            Agent playerAgent = mission.MainAgent;
            Agent nearestEnemy = null;
            float nearestDistanceSquared = float.MaxValue;
            int enemyCount = 0;
            foreach (Agent agent in mission.Agents) {
                if (agent == null || !agent.IsActive() || !agent.IsHuman) {
                    continue;
                }

                bool isEnemy = enemyTeam != null
                    ? ReferenceEquals(agent.Team, enemyTeam)
                    : playerAgent != null && agent.Team != null && !ReferenceEquals(agent.Team, playerAgent.Team);
                if (!isEnemy) {
                    continue;
                }

                // The count includes the agent about to be killed. With 3 enemies the toast reads
                // "2 left".
                enemyCount++;
                float distanceSquared = playerAgent != null
                    ? (agent.Position - playerAgent.Position).LengthSquared
                    : 0f;
                if (distanceSquared < nearestDistanceSquared) {
                    nearestDistanceSquared = distanceSquared;
                    nearestEnemy = agent;
                }
            }

            if (nearestEnemy == null) {
                TryDebugKillToast("[BT] No enemies left to kill", Colors.Yellow);
                return;
            }

            try {
                nearestEnemy.MakeDead(false, ActionIndexCache.act_none);
                DiagnosticLog2.Debug(
                    $"[BT DEBUG KILL] host killed enemy idx={nearestEnemy.Index} " +
                    $"char={nearestEnemy.Character?.StringId ?? "?"} " +
                    $"remainingBefore={enemyCount}");
                TryDebugKillToast($"[BT] Killed enemy ({enemyCount - 1} left)", Colors.Cyan);
            } catch (Exception ex) {
                DiagnosticLog2.Debug($"[BT DEBUG KILL] MakeDead failed idx={nearestEnemy.Index}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Any failure to show the message is swallowed.
        /// </summary>
        private static void TryDebugKillToast(string message, Color color) {
            try {
                InformationManager.DisplayMessage(new InformationMessage(message, color));
            } catch {
            }
        }

        /// <summary>
        /// U flips the spectator nameplates. Turning them off clears every marker at once instead
        /// of waiting for the next tick.
        /// </summary>
        private void HandleSpectatorNameplateHotkey() {
            if (!Input.IsKeyPressed(InputKey.U)) {
                return;
            }

            _spectatorNameplatesEnabled = !_spectatorNameplatesEnabled;
            if (!_spectatorNameplatesEnabled) {
                HideMarker();
            }

            try {
                InformationManager.DisplayMessage(new InformationMessage(
                    _spectatorNameplatesEnabled ? "[BT] Spectator nameplates on" : "[BT] Spectator nameplates off",
                    Colors.Cyan));
            } catch {
            }

            DiagnosticLog2.Debug($"[BT REMOTE MARKER] Spectator nameplates {(_spectatorNameplatesEnabled ? "enabled" : "disabled")} via U");
        }

        /// <summary>
        /// Resolves the agent through the client behaviour for the given player id. Distance is
        /// measured from the camera, with the friendly 150 cutoff unless the key is held and the
        /// enemy cutoff at 5.
        /// </summary>
        private bool TryShowSpectatorPlayerMarker(
            string markerKey,
            byte controllingPlayerId,
            string fallbackName,
            float dt) {
            Agent agent = null;
            ushort hostIndex = ushort.MaxValue;
            if (SpNativeBattleClientMissionBehavior.Instance?.TryGetPlayerAgent(controllingPlayerId, out agent, out hostIndex) != true
                || agent == null
                || !agent.IsActive()
                || agent.Health <= 0.01f) {
                _viewModel?.HideTarget(markerKey);
                _smoothedMarkerScreenPositionsByKey.Remove(markerKey);
                return false;
            }

            Vec3 worldPosition = agent.GetEyeGlobalPosition() + MarkerHeightOffset;
            if (IsOutOfPlay(worldPosition)) {
                _viewModel?.HideTarget(markerKey);
                _smoothedMarkerScreenPositionsByKey.Remove(markerKey);
                return false;
            }

            float screenX = -100f;
            float screenY = -100f;
            float onScreen = 0f;
            MBWindowManager.WorldToScreenInsideUsableArea(MissionScreen.CombatCamera, worldPosition, ref screenX, ref screenY, ref onScreen);
            // Off-screen hides the marker but keeps its smoothing entry. When it comes back on
            // screen it eases from the last position, unless the gap is over 180.
            if (onScreen <= 0f) {
                _viewModel?.HideTarget(markerKey);
                return false;
            }

            bool zoomHeldForDistance = Input.IsGameKeyDown(DistanceGameKey);
            int distance = (int)(worldPosition - MissionScreen.CombatCamera.Position).Length;
            if (!zoomHeldForDistance && distance > AlwaysVisiblePlayerDistance) {
                _viewModel?.HideTarget(markerKey);
                _smoothedMarkerScreenPositionsByKey.Remove(markerKey);
                return false;
            }

            string label = ResolveAgentName(agent, fallbackName);
            BattleSideEnum markerSide = BattleSideEnum.None;
            // If no metadata is found, markerSide stays None and the team sides decide the enemy
            // status.
            _ = SpNativeBattleClientMissionBehavior.Instance?.TryGetAgentMarkerMetadata(hostIndex, agent, out _, out markerSide);
            bool isEnemy = IsEnemyOfSpectatorPlayerTeam(agent, markerSide);
            if (isEnemy && distance > EnemyVisiblePlayerDistance) {
                _viewModel?.HideTarget(markerKey);
                _smoothedMarkerScreenPositionsByKey.Remove(markerKey);
                return false;
            }

            _viewModel?.ShowTarget(
                markerKey,
                label,
                SmoothMarkerScreenPosition(markerKey, new Vec2(screenX, screenY), dt),
                RemotePlayerMarkerVM.CalculateFriendlyPanelDistance(distance, zoomHeldForDistance),
                isEnemy ? "#9B1B1BFF" : "#0F6F24FF",
                isEnemy,
                !isEnemy,
                distance);
            LogSpectatorBound(markerKey, agent, label);
            return true;
        }

        /// <summary>
        /// Tries NameTextObject first, then the hero name, then the character name. After that it
        /// uses the fallback, and finally "Client" on a host or "Host" elsewhere. Exceptions while
        /// reading names are swallowed, and the later options are used.
        /// </summary>
        private static string ResolveAgentName(Agent agent, string fallbackName = null) {
            try {
                string textObjectName = agent.NameTextObject?.ToString();
                if (!string.IsNullOrWhiteSpace(textObjectName)) {
                    return textObjectName;
                }

                if (agent.Character is CharacterObject characterObject) {
                    string name = characterObject.HeroObject?.Name?.ToString()
                        ?? characterObject.Name?.ToString();
                    if (!string.IsNullOrWhiteSpace(name)) {
                        return name;
                    }
                }
            } catch {
            }

            if (!string.IsNullOrWhiteSpace(fallbackName)) {
                return fallbackName;
            }

            return CoopSession.IsHost ? "Client" : "Host";
        }

        /// <summary>
        /// Logs only when the remote agent changes, and re-arms LogLostOnce for the next loss.
        /// </summary>
        private void LogBound(Agent agent, string label) {
            if (ReferenceEquals(_lastAgent, agent)) {
                return;
            }

            _lastAgent = agent;
            _lostLogged = false;
            DiagnosticLog2.Debug($"[BT REMOTE MARKER] Bound label='{label}' localIdx={agent.Index} side={agent.Team?.Side}");
        }

        private void LogLostOnce(Agent agent) {
            if (_lostLogged) {
                return;
            }

            _lostLogged = true;
            // The message is only written if an agent had been bound or was passed in. The
            // once-flag is set in either case.
            if (_lastAgent != null || agent != null) {
                DiagnosticLog2.Debug("[BT REMOTE MARKER] Hidden remote player marker; remote agent unavailable or out of play");
            }
            _lastAgent = null;
        }

        private void LogSpectatorBound(string markerKey, Agent agent, string label) {
            if (_lastSpectatorAgentsByKey.TryGetValue(markerKey, out Agent lastAgent)
                && ReferenceEquals(lastAgent, agent)) {
                return;
            }

            _lastSpectatorAgentsByKey[markerKey] = agent;
            DiagnosticLog2.Debug($"[BT REMOTE MARKER] Spectator bound {markerKey} label='{label}' localIdx={agent.Index} side={agent.Team?.Side}");
        }

        /// <summary>
        /// A key with no stored position snaps to the target on its first frame. A null or empty
        /// key shares the remote marker's entry.
        /// </summary>
        private Vec2 SmoothMarkerScreenPosition(string markerKey, Vec2 target, float dt) {
            if (string.IsNullOrEmpty(markerKey)) {
                markerKey = RemoteMarkerKey;
            }

            if (_smoothedMarkerScreenPositionsByKey.TryGetValue(markerKey, out Vec2 current)) {
                return SmoothMarkerScreenPositionCore(markerKey, current, target, dt);
            }

            _smoothedMarkerScreenPositionsByKey[markerKey] = target;
            return target;
        }

        /// <summary>
        /// Worked example with dt 0.016 and a gap of 66: catchUp = (66-12)/108 = 0.5, smoothstep
        /// keeps 0.5, rate = 14+44*0.5 = 36, and alpha = 0.576, so the marker covers 57.6% of the
        /// gap. At a gap of 12 or less, rate 14 gives alpha 0.224.
        /// </summary>
        private Vec2 SmoothMarkerScreenPositionCore(string markerKey, Vec2 current, Vec2 target, float dt) {
            float deltaX = target.x - current.x;
            float deltaY = target.y - current.y;
            if (deltaX * deltaX + deltaY * deltaY > MarkerScreenSnapDistance * MarkerScreenSnapDistance) {
                _smoothedMarkerScreenPositionsByKey[markerKey] = target;
                return target;
            }

            float distance = (float)Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
            float catchUp = MathF.Clamp(
                (distance - MarkerScreenCatchUpStartDistance)
                / (MarkerScreenCatchUpFullDistance - MarkerScreenCatchUpStartDistance),
                0f,
                1f);
            // Smoothstep eases the change in rate near 12 and 120, instead of switching it
            // sharply.
            catchUp = catchUp * catchUp * (3f - 2f * catchUp);
            float rate = MarkerScreenSmoothingRate + (MarkerScreenMaxCatchUpRate - MarkerScreenSmoothingRate) * catchUp;
            // The clamp keeps a long frame from overshooting. For example, dt 0.1 at rate 14 gives
            // 1.4, which clamps to 1 and lands exactly on the target.
            float alpha = MathF.Clamp(dt * rate, 0f, 1f);
            Vec2 smoothed = new Vec2(
                current.x + deltaX * alpha,
                current.y + deltaY * alpha);
            _smoothedMarkerScreenPositionsByKey[markerKey] = smoothed;
            return smoothed;
        }

        /// <summary>
        /// Clears every marker and every per-key position. It keeps the logging state in _lastAgent
        /// and _lastSpectatorAgentsByKey.
        /// </summary>
        private void HideMarker() {
            _viewModel?.HideAll();
            _visibleSpectatorControlMarkerKeys.Clear();
            _currentSpectatorControlMarkerKeys.Clear();
            _staleSpectatorControlMarkerKeys.Clear();
            _spectatorControlledAgentScratch.Clear();
            _smoothedMarkerScreenPositionsByKey.Clear();
        }

        private void HideTarget(string markerKey) {
            _viewModel?.HideTarget(markerKey);
            _smoothedMarkerScreenPositionsByKey.Remove(markerKey);
        }

        /// <summary>
        /// A failure to remove the layer is logged, and the rest of the cleanup still runs.
        /// Everything is released and every collection is cleared.
        /// </summary>
        private void RemoveLayer() {
            if (_layer != null) {
                try {
                    MissionScreen.RemoveLayer(_layer);
                } catch (Exception ex) {
                    DiagnosticLog2.Debug($"[BT REMOTE MARKER] Layer remove failed: {ex.GetType().Name}: {ex.Message}");
                }
            }

            _layer = null;
            _viewModel?.OnFinalize();
            _viewModel = null;
            _lastAgent = null;
            _lastSpectatorAgentsByKey.Clear();
            _visibleSpectatorControlMarkerKeys.Clear();
            _currentSpectatorControlMarkerKeys.Clear();
            _staleSpectatorControlMarkerKeys.Clear();
            _spectatorControlledAgentScratch.Clear();
            _smoothedMarkerScreenPositionsByKey.Clear();
        }
    }
}
