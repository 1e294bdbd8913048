/*
 * Routes incoming co-op battle packets for the native single-player battle path to whichever
 * mission behavior is live on this machine. It also holds host-side cleanup for an aborted village
 * battle, a replay of the active battle to a spectator who rejoins, and probes that read or press
 * options of the current game menu. Most packet handlers take the same steps in order: require a
 * battle in progress, ask the end-wait gate whether to drop the packet, look up the static
 * mission-behavior Instance, and silently drop the packet if there is none. Spawn packets and the
 * single command assignment differ, because they are held until the client mission behavior
 * exists. DrainBufferedSpawns and DrainBufferedCommandAssignment release them, and
 * ClearSpawnBuffer and ClearCommandAssignmentBuffer discard them. Handlers that accept a peerId
 * branch on CoopSession.IsHost, so packets from clients reach the host behavior and packets from
 * the host reach the client behavior.
 */
using System;
using System.Linq;
using System.Reflection;
using Authority;
using BannerlordTogether.Network;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using TestCommands;

#pragma warning disable CS0618
#pragma warning disable CS0105
#pragma warning disable CS0108
#pragma warning disable CS0109
#pragma warning disable CS0162
#pragma warning disable CS0219
#pragma warning disable CS0414
#pragma warning disable CS0436
#pragma warning disable CS1591
#pragma warning disable CS1572
#pragma warning disable CS1573
#pragma warning disable CS8618
#pragma warning disable CS8632

namespace BannerlordTogether.SpNativeBattle
{
    /// <summary>
    /// Campaign-map behavior that runs during co-op battles to coordinate the
    /// native SP-battle path.
    /// </summary>
    public partial class SpNativeBattleBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Host-only teardown of encounter, map-event and settlement state left behind when a
        /// village battle is abandoned; reason is used only in the log lines.
        /// </summary>
        private static void CleanupHostVillageBattleAbort(string reason)
        {
            // Clients and a missing campaign return at once with nothing logged.
            if (!CoopSession.IsHost || Campaign.Current == null) return;

            var main = MobileParty.MainParty;
            var currentMenu = Campaign.Current.CurrentMenuContext?.GameMenu?.StringId ?? "";
            var battle = PlayerEncounter.Battle;
            // Takes the first village found, in this order: the battle's map-event settlement, the
            // encounter settlement, the main party's map-event settlement, then the party's
            // current settlement; if none is a village the result is null.
            var settlement = battle?.MapEventSettlement is { IsVillage: true }
                ? battle.MapEventSettlement
                : PlayerEncounter.EncounterSettlement is { IsVillage: true }
                    ? PlayerEncounter.EncounterSettlement
                    : main?.MapEvent?.MapEventSettlement is { IsVillage: true }
                        ? main.MapEvent.MapEventSettlement
                        : main?.CurrentSettlement is { IsVillage: true }
                            ? main.CurrentSettlement
                            : null;
            // Cleanup still runs with no village settlement if the menu looks like a village menu,
            // e.g. "village_hostile_action" passes through StartsWith, while a menu "town" with no
            // village settlement returns here with nothing changed.
            if (settlement == null
                && !string.Equals(currentMenu, "village", StringComparison.Ordinal)
                && !string.Equals(currentMenu, "raiding_village", StringComparison.Ordinal)
                && !currentMenu.StartsWith("village_", StringComparison.Ordinal)) return;

            // Captured before anything is changed, so this line and the "cleanup done" line show
            // the state before and after.
            var summary = $"menu={ValueOrNone(currentMenu)} "
                + $"encounter={(PlayerEncounter.Current != null ? 1 : 0)} "
                + $"battle={PlayerEncounter.Battle?.StringId ?? "none"} "
                + $"mainMapEvent={main?.MapEvent?.StringId ?? "none"} "
                + $"mapEventSide={(main?.Party?.MapEventSide != null ? 1 : 0)} "
                + $"settlement={main?.CurrentSettlement?.StringId ?? "none"} "
                + $"encounterSettlement={PlayerEncounter.EncounterSettlement?.StringId ?? "none"}";
            DiagnosticLog2.Log($"[HOST SPNATIVE VILLAGE ABORT] cleanup start reason={reason} {summary}");
            // Runs before the encounter is force-cleared below, while the encounter and settlement
            // state are still in place.
            StaleSettlementCloser.CloseStaleSettlementState("[HOST SPNATIVE VILLAGE ABORT]");

            // Each cleanup step has its own try block, so a failure in one is logged and the later
            // steps still run.
            try
            {
                if (Campaign.Current != null
                    && (PlayerEncounter.Current != null || PlayerEncounter.LocationEncounter != null))
                {
                    // Sets Campaign's public PlayerEncounter property and its non-public instance
                    // LocationEncounter property to null through reflection; if either property is
                    // not found, GetProperty returns null and ?. skips that assignment.
                    var campaignType = typeof(Campaign);
                    campaignType.GetProperty("PlayerEncounter")
                        ?.SetValue(Campaign.Current, null);
                    campaignType.GetProperty(
                            "LocationEncounter",
                            BindingFlags.Instance | BindingFlags.NonPublic)
                        ?.SetValue(Campaign.Current, null);
                    DiagnosticLog2.Log(
                        $"[HOST SPNATIVE VILLAGE ABORT] force-cleared encounter state reason={reason}");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log(
                    $"[HOST SPNATIVE VILLAGE ABORT] encounter force-clear failed reason={reason}: {ex.Message}");
            }

            try
            {
                // Detaching the main party from its map-event side; this is skipped when the side
                // is already null.
                if (main?.Party?.MapEventSide != null)
                {
                    main.Party.MapEventSide = null;
                    DiagnosticLog2.Log(
                        $"[HOST SPNATIVE VILLAGE ABORT] cleared MainParty MapEventSide reason={reason}");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log(
                    $"[HOST SPNATIVE VILLAGE ABORT] MapEventSide clear failed reason={reason}: {ex.Message}");
            }

            try
            {
                if (main != null && main.CurrentSettlement is { IsVillage: true })
                {
                    // The id is captured before leaving, so it can be logged and compared after
                    // the action has run.
                    var previousId = main.CurrentSettlement.StringId;
                    LeaveSettlementAction.ApplyForParty(main);
                    // If LeaveSettlementAction left the party attached to the same village, the
                    // settlement is cleared directly.
                    if (main.CurrentSettlement?.StringId == previousId)
                        main.CurrentSettlement = null;
                    DiagnosticLog2.Log(
                        $"[HOST SPNATIVE VILLAGE ABORT] left village settlement reason={reason} "
                        + $"settlement={previousId} after={main.CurrentSettlement?.StringId ?? "none"}");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log(
                    $"[HOST SPNATIVE VILLAGE ABORT] leave settlement failed reason={reason}: {ex.Message}");
            }

            try
            {
                // Stops the party in place and marks its party visual dirty, so the map shows the
                // state that results.
                main?.SetMoveModeHold();
                main?.Party?.SetVisualAsDirty();
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log(
                    $"[HOST SPNATIVE VILLAGE ABORT] map visual refresh failed reason={reason}: {ex.Message}");
            }

            // Read again after cleanup, because the steps above may have changed or closed the
            // menu.
            var afterMenu = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "";
            DiagnosticLog2.Log(
                $"[HOST SPNATIVE VILLAGE ABORT] cleanup done reason={reason} "
                + $"menu={ValueOrNone(afterMenu)} encounter={(PlayerEncounter.Current != null ? 1 : 0)} "
                + $"battle={PlayerEncounter.Battle?.StringId ?? "none"} "
                + $"mainMapEvent={main?.MapEvent?.StringId ?? "none"} "
                + $"mapEventSide={(main?.Party?.MapEventSide != null ? 1 : 0)} "
                + $"settlement={main?.CurrentSettlement?.StringId ?? "none"}");
        }

        /// <summary>
        /// Maps null or empty to "none" for log output; any other string is returned unchanged.
        /// </summary>
        private static string ValueOrNone(string value)
        {
            return string.IsNullOrEmpty(value) ? "none" : value;
        }

        /// <summary>Spectator rejoin path. The scene identity is sent to the
        /// spectator before the deployment START packet.</summary>
        public static void ReplayActiveBattleToReadySpectator(int peerId)
        {
            // Does nothing unless this is the host with a server, the peer is a known spectator,
            // and a native battle with a recorded scene identity is active.
            if (!CoopSession.IsHost || CoopSession.Server == null) return;
            if (!CoopSession.Server.IsSpectatorPeer(peerId)) return;
            if (!CoopSession.InSpNativeBattle || !_activeHostSceneIdentity.HasValue) return;

            var identity = _activeHostSceneIdentity.Value;
            // Mission kind 2 is not replayed; the log labels it a hideout battle, and the peer
            // receives no packets.
            if (identity.MissionKind == 2)
            {
                DiagnosticLog2.Log($"[BT SPECTATOR] Replay skipped for hideout battle peerId={peerId} "
                    + $"battleId={identity.BattleId ?? "(none)"} scene={identity.SceneName ?? "(none)"}");
                return;
            }
            // The peer is registered with the deployment gate before any packet is sent, so the
            // START packet built below can account for it.
            DeploymentGate.RegisterExpectedPeer(peerId, "active-battle-replay");
            // Both sends go over the reliable ordered channel, so the spectator receives the scene
            // identity before the deployment start.
            CoopSession.Server.SendToPeerReliableOrdered(
                peerId, PacketSerializer.SerializeSpNativeBattleSceneIdentity(identity));
            bool replayedDeploymentStart = false;
            // The deployment start is sent only when the gate can build one; otherwise the
            // spectator gets the scene identity alone and the log shows deploymentStart=False.
            if (DeploymentGate.TryBuildStartPacket(out var deploymentStart))
            {
                CoopSession.Server.SendToPeerReliableOrdered(
                    peerId, PacketSerializer.SerializeSpNativeBattleDeploymentStart(deploymentStart));
                replayedDeploymentStart = true;
            }

            DiagnosticLog2.Log($"[BT SPECTATOR] Replayed active battle to spectator peerId={peerId} "
                + $"battleId={identity.BattleId ?? "(none)"} scene={identity.SceneName ?? "(none)"} "
                + $"deploymentStart={replayedDeploymentStart}");
        }

        public void HandleAgentSpawn(BattleAgentSpawnPacket packet)
        {
            // Checked before the stale-spawn test, so spawns that arrive outside a battle are
            // logged and dropped rather than buffered.
            if (!CoopSession.InSpNativeBattle)
            {
                DiagnosticLog2.Log($"[CLIENT SPNATIVE] Ignoring spawn for agent {packet.AgentIndex}: " +
                                $"no live battle in progress");
                return;
            }

            // The tag only labels the stale-drop log line and is chosen by whether this machine is
            // a spectator.
            if (ShouldDropStaleAgentSpawn(packet,
                    CoopSession.IsSpectator ? "BT SPECTATOR" : "CLIENT")) return;

            // When the end-wait gate blocks spawns, they are dropped here and never reach the
            // buffer.
            if (ShouldBlockClientNativeEndWaitLivePacket(
                    PacketType.SpNativeBattleAgentSpawn)) return;

            var clientBeh = SpNativeBattleClientMissionBehavior.Instance;
            // Unlike the other agent packets, spawns are queued rather than dropped when the
            // mission behavior is missing, because later packets refer to these agents.
            if (clientBeh == null)
            {
                // Mission behavior not yet constructed (still loading) —
                // queue the packet for the post-load drain.
                _bufferedSpawns.Enqueue(packet);
                string tag = CoopSession.IsSpectator ? "BT SPECTATOR" : "CLIENT SPNATIVE";
                DiagnosticLog2.Log($"[{tag}] Buffered spawn idx={packet.AgentIndex} " +
                                $"(mission still loading; queue depth={_bufferedSpawns.Count})");
                return;
            }
            // When the behavior exists, the packet is applied at once and the queue is not
            // touched; the queue is emptied only by DrainBufferedSpawns.
            clientBeh.HandleSpawn(packet);
        }

        /// <summary>
        /// Invokes the current menu option by id through the same validation
        /// path UI uses on consumption. This gives probes a "button pressed"
        /// boundary instead of calling private game menu actions by reflection.
        /// </summary>
        internal static bool TryInvokeCurrentMenuOptionById(string optionId, out string detail)
        {
            // Scans the virtual options of the current menu and presses the first one whose id
            // matches exactly; detail always describes the outcome, whether it is true or false.
            detail = "";
            var campaign = Campaign.Current;
            var menuManager = campaign?.GameMenuManager;
            var ctx = campaign?.CurrentMenuContext;
            if (campaign == null || menuManager == null || ctx?.GameMenu == null)
            {
                detail = "no current menu context";
                return false;
            }

            var menuId = ctx.GameMenu.StringId ?? "";
            var count = menuManager.GetVirtualMenuOptionAmount(ctx);
            for (int i = 0; i < count; i++)
            {
                // The repeatable index is set before the conditions and the option are read for
                // each index, so a repeatable option is evaluated for that slot; this runs for
                // every option in the scan, including ones that do not match.
                menuManager.SetCurrentRepeatableIndex(ctx, i);
                var holds = menuManager.GetVirtualMenuOptionConditionsHold(ctx, i);
                var option = menuManager.GetVirtualGameMenuOption(ctx, i);
                var id = option?.IdString ?? "";
                bool enabled = option?.IsEnabled is true;
                if (!string.Equals(id, optionId, StringComparison.Ordinal)) continue;

                detail = $"menu={menuId};virtualIndex={i};conditionsHold={(holds ? 1 : 0)};enabled={(enabled ? 1 : 0)}";
                // A matching option is found but not pressed if either test fails, e.g. detail
                // "menu=m;virtualIndex=2;conditionsHold=1;enabled=0" together with false.
                if (!holds || !enabled) return false;

                DiagnosticLog2.Log($"[BT TEST] UI-faithful menu invoke option={optionId} {detail}");
                // The consequence is invoked through the menu context with the virtual index, and
                // the scan stops at this first match.
                ctx.InvokeConsequence(i);
                return true;
            }

            // Reached when no option has the id; the detail records how many options were scanned.
            detail = $"menu={menuId};option={optionId};count={count};not-found";
            return false;
        }

        /// <summary>
        /// Returns true only when the current menu exposes the
        /// "spnative_attack" option and both its menu conditions and its
        /// enabled state allow invoking it.
        /// </summary>
        internal static bool IsCurrentLiveBattleMenuOptionEnabled()
        {
            // The detail string is discarded; callers get only the combined condition and enabled
            // result.
            return IsCurrentMenuOptionEnabled("spnative_attack", out _);
        }

        /// <summary>
        /// The same scan as TryInvokeCurrentMenuOptionById, except that nothing is pressed; it
        /// returns conditionsHold &amp;&amp; enabled for the first option whose id matches, and
        /// false with a not-found detail when no id matches.
        /// </summary>
        internal static bool IsCurrentMenuOptionEnabled(string optionId, out string detail)
        {
            detail = "";
            var campaign = Campaign.Current;
            var menuManager = campaign?.GameMenuManager;
            var ctx = campaign?.CurrentMenuContext;
            if (campaign == null || menuManager == null || ctx?.GameMenu == null)
            {
                detail = "no current menu context";
                return false;
            }

            string menuId = ctx.GameMenu.StringId ?? "";
            int count = menuManager.GetVirtualMenuOptionAmount(ctx);
            for (int i = 0; i < count; i++)
            {
                menuManager.SetCurrentRepeatableIndex(ctx, i);
                bool conditionsHold = menuManager.GetVirtualMenuOptionConditionsHold(ctx, i);
                var option = menuManager.GetVirtualGameMenuOption(ctx, i);
                var id = option?.IdString ?? "";
                bool enabled = option?.IsEnabled is true;
                if (!string.Equals(id, optionId, StringComparison.Ordinal)) continue;
                detail = $"menu={menuId};virtualIndex={i};conditionsHold={(conditionsHold ? 1 : 0)};enabled={(enabled ? 1 : 0)}";
                return conditionsHold && enabled;
            }
            detail = $"menu={menuId};option={optionId};count={count};not-found";
            return false;
        }

        /// <summary>
        /// Finds the first menu option whose id is any entry of NativeAttackOptionIds and reports
        /// whether it can be selected; unlike the scans above, it catches every exception and turns
        /// it into false with a scan-failed detail.
        /// </summary>
        private static bool IsCurrentNativeAttackOptionSelectable(out string detail)
        {
            detail = "";
            try
            {
                var campaign = Campaign.Current;
                var menuManager = campaign?.GameMenuManager;
                var ctx = campaign?.CurrentMenuContext;
                if (campaign == null || menuManager == null || ctx?.GameMenu == null)
                {
                    detail = "nativeAttack=no current menu context";
                    return false;
                }

                string menuId = ctx.GameMenu.StringId ?? "";
                int count = menuManager.GetVirtualMenuOptionAmount(ctx);
                for (int i = 0; i < count; i++)
                {
                    menuManager.SetCurrentRepeatableIndex(ctx, i);
                    var option = menuManager.GetVirtualGameMenuOption(ctx, i);
                    string id = option?.IdString ?? "";
                    if (!IsNativeAttackOptionId(id)) continue;

                    // Conditions are evaluated only for an option that matches, not for every
                    // option as in the other two scans.
                    bool conditionsHold =
                        menuManager.GetVirtualMenuOptionConditionsHold(ctx, i);
                    bool enabled = option?.IsEnabled is true;
                    detail = $"nativeAttack=menu={menuId};option={id};virtualIndex={i};" +
                             $"conditionsHold={(conditionsHold ? 1 : 0)};enabled={(enabled ? 1 : 0)}";
                    return conditionsHold && enabled;
                }

                detail = $"nativeAttack=menu={menuId};count={count};not-found";
                return false;
            }
            catch (Exception ex)
            {
                detail = $"nativeAttack=scan-failed;type={ex.GetType().Name};message={ex.Message}";
                DiagnosticLog2.Log($"[HOST SPNATIVE SIEGE] Native attack parity scan failed {detail}");
                return false;
            }
        }

        /// <summary>
        /// Exact ordinal match against NativeAttackOptionIds; the caller passes "" in place of a
        /// null id, and "" matches only if that list contains it.
        /// </summary>
        private static bool IsNativeAttackOptionId(string optionId)
        {
            return NativeAttackOptionIds.Any(id => string.Equals(id, optionId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Drained on mission-behavior init so packets queued while the
        /// mission was loading are played back in original arrival order.
        /// </summary>
        public void DrainBufferedSpawns(SpNativeBattleClientMissionBehavior clientBeh)
        {
            // A null behavior leaves the queue intact, so the buffered spawns can still be drained
            // by a later call.
            if (clientBeh == null) return;
            int drained = 0;
            // Dequeuing until the queue is empty preserves arrival order, e.g. spawns of agents 7,
            // 3 and 9 are applied as 7, 3, 9.
            while (_bufferedSpawns.Count > 0)
            {
                var packet = _bufferedSpawns.Dequeue();
                clientBeh.HandleSpawn(packet);
                drained++;
            }
            if (drained > 0)
                DiagnosticLog2.Log($"[CLIENT SPNATIVE] Drained {drained} buffered spawn packet(s) on mission-behavior init");
        }

        public void DrainBufferedCommandAssignment(SpNativeBattleClientMissionBehavior clientBeh)
        {
            // Only one assignment is ever buffered, so there is at most one packet to drain.
            if (clientBeh == null || !_hasBufferedCommandAssignment) return;
            var packet = _bufferedCommandAssignment;
            // The slot is cleared before the stale check, so a stale packet is discarded rather
            // than left for a later drain.
            _bufferedCommandAssignment = default;
            _hasBufferedCommandAssignment = false;
            if (IsStaleCommandAssignment(packet, "drain")) return;

            DiagnosticLog2.Log("[CLIENT SPNATIVE COMMAND] draining buffered assignment battleId="
                + packet.BattleId + " "
                + $"role={(SpNativeCommandTeamRole)packet.CommandTeamRole} mask=0x{packet.AllowedFormationMask:X4}");
            clientBeh.HandleCommandAssignment(packet);
        }

        private void ClearSpawnBuffer()
        {
            if (_bufferedSpawns.Count > 0)
                DiagnosticLog2.Log($"[CLIENT SPNATIVE] Discarding {_bufferedSpawns.Count} buffered spawn packet(s) on cleanup");
            // Clears the queue even when it is already empty; the log line is written only when
            // packets are discarded.
            _bufferedSpawns.Clear();
        }

        private void BufferCommandAssignment(BattleCommandAssignmentPacket packet, string reason)
        {
            // A stale packet is rejected and leaves any earlier buffered assignment in place.
            if (IsStaleCommandAssignment(packet, reason)) return;
            // A single slot rather than a queue: a newer valid assignment overwrites an older one
            // that has not been drained.
            _bufferedCommandAssignment = packet;
            _hasBufferedCommandAssignment = true;
            DiagnosticLog2.Log("[CLIENT SPNATIVE COMMAND] buffered assignment reason=" + reason + " "
                + $"battleId={packet.BattleId ?? ""} role={(SpNativeCommandTeamRole)packet.CommandTeamRole} "
                + $"mask=0x{packet.AllowedFormationMask:X4}");
        }

        private bool IsStaleCommandAssignment(
            BattleCommandAssignmentPacket packet, string reason)
        {
            string packetBattleId = packet.BattleId ?? "";
            string currentBattleId = CoopSession.SpNativeBattleId ?? "";
            // Stale only when both ids are non-empty and differ, e.g. packet "b1" against current
            // "b2" is stale, while an empty packet id or an empty current id is never stale.
            if (!string.IsNullOrEmpty(packetBattleId)
                && !string.IsNullOrEmpty(currentBattleId)
                && !string.Equals(packetBattleId, currentBattleId, StringComparison.Ordinal))
            {
                DiagnosticLog2.Log("[CLIENT SPNATIVE COMMAND] ignored stale assignment reason="
                    + reason + " battleId=" + packetBattleId + " current=" + currentBattleId);
                return true;
            }
            return false;
        }

        private void ClearCommandAssignmentBuffer()
        {
            if (_hasBufferedCommandAssignment)
                DiagnosticLog2.Log("[CLIENT SPNATIVE COMMAND] discarding buffered assignment on cleanup "
                    + $"battleId={_bufferedCommandAssignment.BattleId}");
            // Resets both the packet and the flag, so DrainBufferedCommandAssignment finds nothing
            // afterwards.
            _bufferedCommandAssignment = default;
            _hasBufferedCommandAssignment = false;
        }

        private static bool ShouldBlockClientNativeEndWaitLivePacket(PacketType packetType)
        {
            // A true result means the caller drops the packet; the battle, client and spectator
            // flags, the battle id and the packet type are all passed on to SpNativeEndWaitGate.
            return SpNativeEndWaitGate.ShouldBlockLivePacket(CoopSession.InSpNativeBattle,
                CoopSession.IsClient, CoopSession.IsSpectator,
                packetType, CoopSession.SpNativeBattleId);
        }

        public void HandleAgentStateBatch(BattleAgentStateBatchPacket packet)
        {
            if (!CoopSession.InSpNativeBattle) return;
            if (ShouldBlockClientNativeEndWaitLivePacket(
                    PacketType.SpNativeBattleAgentState)) return;
            var clientBeh = SpNativeBattleClientMissionBehavior.Instance;
            // State batches are not buffered like spawns, so batches that arrive while the mission
            // is still loading are lost.
            if (clientBeh == null) return; // no mission behavior: drop
            clientBeh.HandleStateBatch(packet);
        }

        public void HandleAgentTarget(BattleAgentTargetPacket packet)
        {
            if (!CoopSession.InSpNativeBattle) return;
            if (ShouldBlockClientNativeEndWaitLivePacket(
                    PacketType.SpNativeBattleAgentTarget)) return;
            var clientBeh = SpNativeBattleClientMissionBehavior.Instance;
            if (clientBeh == null) return;
            clientBeh.HandleAgentTarget(packet);
        }

        public void HandleClientInput(BattleInputPacket packet)
        {
            // Input packets are acted on only by the host, and they do not go through the end-wait
            // gate.
            if (!CoopSession.IsHost) return;
            if (!CoopSession.InSpNativeBattle) return;
            var hostBeh = SpNativeBattleHostMissionBehavior.Instance;
            if (hostBeh == null) return;
            hostBeh.ApplyClientInput(packet);
        }

        public void HandleAgentHealth(BattleAgentHealthPacket packet)
        {
            if (!CoopSession.InSpNativeBattle) return;
            if (ShouldBlockClientNativeEndWaitLivePacket(
                    PacketType.SpNativeBattleAgentHealth)) return;
            var clientBeh = SpNativeBattleClientMissionBehavior.Instance;
            if (clientBeh == null) return;
            clientBeh.HandleAgentHealth(packet);
        }

        public void HandleAgentDeath(BattleAgentDeathPacket packet)
        {
            if (!CoopSession.InSpNativeBattle) return;
            if (ShouldBlockClientNativeEndWaitLivePacket(
                    PacketType.SpNativeBattleAgentDeath)) return;
            // The stale-death test runs after the end-wait gate, with the same spectator or client
            // tag as the spawn path.
            if (ShouldDropStaleAgentDeath(packet,
                    CoopSession.IsSpectator ? "BT SPECTATOR" : "CLIENT")) return;
            var clientBeh = SpNativeBattleClientMissionBehavior.Instance;
            if (clientBeh == null) return;
            clientBeh.HandleAgentDeath(packet);
        }

        public void HandleMissileSpawn(BattleMissileSpawnPacket packet, int peerId = -1)
        {
            if (!CoopSession.InSpNativeBattle) return;
            if (ShouldBlockClientNativeEndWaitLivePacket(
                    PacketType.SpNativeBattleMissileSpawn)) return;
            // The host receives missiles fired by clients together with the sender's peerId;
            // clients receive missiles that the host relays, and peerId is left at -1.
            if (CoopSession.IsHost)
            {
                // A client fired: route it through the host's mission behavior.
                var hostBeh = SpNativeBattleHostMissionBehavior.Instance;
                if (hostBeh == null) return;
                hostBeh.HandleClientMissileSpawn(packet, peerId);
            }
            else
            {
                var clientBeh = SpNativeBattleClientMissionBehavior.Instance;
                if (clientBeh == null) return;
                clientBeh.HandleMissileSpawn(packet);
            }
        }

        public void HandleAgentDismount(BattleAgentDismountPacket packet)
        {
            if (!CoopSession.InSpNativeBattle) return;
            if (ShouldBlockClientNativeEndWaitLivePacket(
                    PacketType.SpNativeBattleAgentDismount)) return;
            var clientBeh = SpNativeBattleClientMissionBehavior.Instance;
            if (clientBeh == null) return;
            clientBeh.HandleAgentDismount(packet);
        }

        public void HandleAgentMount(BattleAgentMountPacket packet)
        {
            if (!CoopSession.InSpNativeBattle) return;
            if (ShouldBlockClientNativeEndWaitLivePacket(
                    PacketType.SpNativeBattleAgentMount)) return;
            var clientBeh = SpNativeBattleClientMissionBehavior.Instance;
            if (clientBeh == null) return;
            clientBeh.HandleAgentMount(packet);
        }

        public void HandleAgentMountTopology(
            BattleAgentMountTopologyPacket packet,
            int peerId = -1)
        {
            if (!CoopSession.InSpNativeBattle) return;
            if (ShouldBlockClientNativeEndWaitLivePacket(
                    PacketType.SpNativeBattleAgentMountTopology)) return;
            // Same routing as missiles: the host applies a client's mount topology with its
            // peerId, and a client applies the host's version.
            if (CoopSession.IsHost)
            {
                var hostBeh = SpNativeBattleHostMissionBehavior.Instance;
                if (hostBeh == null) return;
                hostBeh.HandleClientMountTopology(packet, peerId);
                return;
            }

            var clientBeh = SpNativeBattleClientMissionBehavior.Instance;
            if (clientBeh == null) return;
            clientBeh.HandleAgentMountTopology(packet);
        }

        public void HandleAgentMountDown(
            BattleAgentMountDownPacket packet,
            int peerId = -1)
        {
            if (!CoopSession.InSpNativeBattle) return;
            if (ShouldBlockClientNativeEndWaitLivePacket(
                    PacketType.SpNativeBattleAgentMountDown)) return;
            // Mount-down follows the host and client split of the handler above, and the host also
            // takes the sender's peerId.
            if (CoopSession.IsHost)
            {
                var hostBeh = SpNativeBattleHostMissionBehavior.Instance;
                if (hostBeh == null) return;
                hostBeh.HandleClientMountDown(packet, peerId);
                return;
            }

            var clientBeh = SpNativeBattleClientMissionBehavior.Instance;
            if (clientBeh == null) return;
            clientBeh.HandleAgentMountDown(packet);
        }

        public void HandleAgentWielded(BattleAgentWieldedPacket packet)
        {
            if (!CoopSession.InSpNativeBattle) return;
            if (ShouldBlockClientNativeEndWaitLivePacket(
                    PacketType.SpNativeBattleAgentWielded)) return;
            var clientBeh = SpNativeBattleClientMissionBehavior.Instance;
            if (clientBeh == null) return;
            clientBeh.HandleAgentWielded(packet);
        }

        public void HandleAgentEquipmentRemoved(BattleAgentEquipmentRemovedPacket packet)
        {
            if (!CoopSession.InSpNativeBattle) return;
            if (ShouldBlockClientNativeEndWaitLivePacket(
                    PacketType.SpNativeBattleAgentEquipmentRemoved)) return;
            // Spectators route removals to the spectator behavior; if it is missing, the packet is
            // dropped without falling through to the client behavior.
            if (CoopSession.IsSpectator)
            {
                SpNativeBattleSpectatorMissionBehavior.Instance?.HandleAgentEquipmentRemoved(packet);
                return;
            }
            var clientBeh = SpNativeBattleClientMissionBehavior.Instance;
            if (clientBeh == null) return;
            clientBeh.HandleAgentEquipmentRemoved(packet);
        }

        public void HandleAgentEvent(BattleAgentEventPacket packet)
        {
            if (!CoopSession.InSpNativeBattle) return;
            if (ShouldBlockClientNativeEndWaitLivePacket(
                    PacketType.SpNativeBattleAgentEvent)) return;
            var clientBeh = SpNativeBattleClientMissionBehavior.Instance;
            if (clientBeh == null) return;
            clientBeh.HandleAgentEvent(packet);
        }

        public void HandleAgentEvents(BattleAgentEventPacket[] packets)
        {
            if (!CoopSession.InSpNativeBattle) return;
            // The gate is checked once, using the single-event packet type, for the whole array.
            if (ShouldBlockClientNativeEndWaitLivePacket(
                    PacketType.SpNativeBattleAgentEvent)) return;
            // A null or empty array returns after the gate check; otherwise the events are applied
            // in array order through the single-event handler.
            if (packets == null || packets.Length == 0) return;
            var clientBeh = SpNativeBattleClientMissionBehavior.Instance;
            if (clientBeh == null) return;
            for (int i = 0; i < packets.Length; i++)
                clientBeh.HandleAgentEvent(packets[i]);
        }

        public void HandlePlayerEquipmentState(BattlePlayerEquipmentStatePacket packet, int peerId = -1)
        {
            if (!CoopSession.InSpNativeBattle) return;
            if (ShouldBlockClientNativeEndWaitLivePacket(
                    PacketType.SpNativeBattlePlayerEquipmentState)) return;

            // On the host the state comes from a client identified by peerId, and on a client it
            // is the host's player state.
            if (CoopSession.IsHost)
            {
                var hostBeh = SpNativeBattleHostMissionBehavior.Instance;
                if (hostBeh == null) return;
                hostBeh.HandleClientPlayerEquipmentState(packet, peerId);
            }
            else
            {
                var clientBeh = SpNativeBattleClientMissionBehavior.Instance;
                if (clientBeh == null) return;
                clientBeh.HandleHostPlayerEquipmentState(packet);
            }
        }

        public void HandlePlayerCombatState(BattlePlayerCombatStatePacket packet, int peerId = -1)
        {
            if (!CoopSession.InSpNativeBattle) return;
            if (ShouldBlockClientNativeEndWaitLivePacket(
                    PacketType.SpNativeBattlePlayerCombatState)) return;

            // The same host and client split as the equipment state above, applied to player
            // combat state.
            if (CoopSession.IsHost)
            {
                var hostBeh = SpNativeBattleHostMissionBehavior.Instance;
                if (hostBeh == null) return;
                hostBeh.HandleClientPlayerCombatState(packet, peerId);
                return;
            }

            var clientBeh = SpNativeBattleClientMissionBehavior.Instance;
            if (clientBeh == null) return;
            clientBeh.HandleHostPlayerCombatState(packet);
        }

        public void HandleDeploymentReady(BattleDeploymentReadyPacket packet)
        {
            // The deployment handlers skip the InSpNativeBattle check, so they run outside a live
            // battle as long as the end-wait gate does not block them.
            if (ShouldBlockClientNativeEndWaitLivePacket(
                    PacketType.SpNativeBattleDeploymentReady)) return;
            DeploymentGate.HandleDeploymentReady(packet);
        }

        public void HandleDeploymentStart(BattleDeploymentStartPacket packet)
        {
            if (ShouldBlockClientNativeEndWaitLivePacket(
                    PacketType.SpNativeBattleDeploymentStart)) return;
            DeploymentGate.HandleDeploymentStart(packet);
        }


        public void HandlePeerLoadState(BattlePeerLoadStatePacket packet, int peerId = -1)
        {
            if (ShouldBlockClientNativeEndWaitLivePacket(
                    PacketType.SpNativeBattlePeerLoadState)) return;
            // The peerId passed here is the one DeploymentGate receives; it defaults to -1 when
            // the caller supplies none.
            DeploymentGate.HandlePeerLoadState(packet, peerId);
        }

        public void HandleSpectatorControlLabel(
            BattleSpectatorControlLabelPacket packet)
        {
            if (ShouldBlockClientNativeEndWaitLivePacket(
                    PacketType.SpNativeBattleSpectatorControlLabel)) return;
            // Spectator control labels go to the client mission behavior, not the spectator one,
            // and are dropped if no instance exists.
            SpNativeBattleClientMissionBehavior.Instance
                ?.HandleSpectatorControlLabel(packet);
        }
    }
}
