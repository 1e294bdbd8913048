/*
 * Routes packets received by a client in spectator role to the campaign sync behaviors, the
 * projection service and the live-battle behavior, and manages opening the observer mission for a
 * battle. ProcessIncomingPackets drives everything: it drains the client queues through
 * HandleSpectatorPacket, then advances three pieces of shared static state in order. These are a
 * scene identity buffered until Game.Current exists, a retry session for field and siege scenes
 * whose open failed with a retryable error, and a queue of agent spawns held until the client
 * mission behavior is registered. A result or abort packet closes the mission and defers
 * ClearBattleState to OnMissionEnded, while a final open failure clears state at once.
 */
using System;
using System.Collections.Generic;
using BannerlordTogether;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Network;
using BannerlordTogether.SpNativeBattle;
using Diagnostics;
using TestCommands;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using SpNativeBattle = BannerlordTogether.SpNativeBattle;

namespace Spectating
{
    /// <summary>
    /// Every field is static, so the pending scene, spawn queue, exit flag and retry session are
    /// shared by all callers in the process and persist until Reset or the paths that clear them
    /// run.
    /// </summary>
    internal static class SpectatorPacketRouter
    {
        /// <summary>
        /// Single slot for a scene identity that arrived before Game.Current existed; a second one
        /// arriving while waiting replaces the first. TryOpenPendingScene empties it before
        /// replaying it.
        /// </summary>
        private static SceneIdentityPacket? PendingSceneIdentity;
        /// <summary>
        /// Agent spawns held while a scene is buffered or while the client mission behavior is not
        /// yet registered; TryDrainPendingSpawns releases them in arrival order.
        /// </summary>
        private static readonly Queue<BattleAgentSpawnPacket> PendingSpawnQueue = new Queue<BattleAgentSpawnPacket>();
        /// <summary>
        /// Packet types already reported by NoteIgnored, so each unhandled type is logged once;
        /// only Reset empties it.
        /// </summary>
        private static readonly HashSet<PacketType> IgnoredPacketTypes = new HashSet<PacketType>();
        /// <summary>
        /// Set by EndObserverOrClear once EndMission has been called, telling OnMissionEnded that
        /// it must finish the cleanup; any other mission end leaves battle state alone.
        /// </summary>
        private static bool PendingClientIntentionalExit;
        /// <summary>
        /// Reason text carried from EndObserverOrClear to OnMissionEnded, where it prefixes the
        /// mission-end reason.
        /// </summary>
        private static string PendingExitReason = "";
        /// <summary>
        /// Non-null only while a retryable open failure is being retried; it is tied to the battle
        /// id of its scene identity.
        /// </summary>
        private static SiegeOpenRetryState OpenRetrySession;
        /// <summary>
        /// Delay in milliseconds between retry polls, and also the delay before the first retry
        /// after an initial failure.
        /// </summary>
        private const int OpenRetryPollIntervalMs = 750;
        /// <summary>
        /// Retry budget in milliseconds from the session's start tick. With polls landing on the
        /// 750 ms interval, attempts 2 to 5 run at about 750, 1500, 2250 and 3000 ms and the poll
        /// at about 3750 ms ends the session on the attempt cap, so this timeout ends it first only
        /// when polls run late.
        /// </summary>
        private const int OpenRetryTimeoutMs = 5000;
        /// <summary>
        /// The first failed open counts as attempt 1, so at most four retries follow it.
        /// </summary>
        private const int OpenRetryMaxAttempts = 5;

        /// <summary>
        /// Drains notifications and packets queued for a spectator client,
        /// then advances buffered scene opens, siege open retries and
        /// buffered agent spawns.
        /// </summary>
        public static void ProcessIncomingPackets()
        {
            // Without spectator role and a client, the method returns before any queue is read or
            // any buffered work advances.
            if (!CoopSession.IsSpectator) return;
            if (CoopSession.Client == null) return;
            // Text notifications from the client are shown in cyan before any packet of this call
            // is handled.
            while (CoopSession.Client.TryDequeueNotification(out var msg))
                InformationManager.DisplayMessage(new InformationMessage(msg, Colors.Cyan));

            // Packets are handled one at a time in queue order; HandleSpectatorPacket catches its
            // own exceptions, so one bad packet does not stop the loop.
            while (CoopSession.Client.TryDequeue(out var data))
            {
                HandleSpectatorPacket(data);
            }

            // The projection service ticks after this call's packets are applied, so its tick sees
            // their updates.
            SpectatorProjectionService.Instance.Tick();

            // A buffered scene is opened first so its mission can start, the retry poll then acts
            // only when no mission is current, and spawn draining comes last to release spawns
            // once the client mission behavior has registered.
            TryOpenPendingScene();
            PollPendingSceneOpenFailures();
            TryDrainPendingSpawns();
        }

        /// <summary>
        /// Reset spectator-only state.
        /// </summary>
        public static void Reset()
        {
            // Only router-local state and the projection service are reset; unlike
            // ClearBattleState, the CoopSession battle flags, the ready gate and the campaign time
            // mode are left as they are.
            PendingSpawnQueue.Clear();
            IgnoredPacketTypes.Clear();
            PendingSceneIdentity = null;
            PendingClientIntentionalExit = false;
            PendingExitReason = "";
            OpenRetrySession = null;
            SpectatorProjectionService.Instance.Reset("spectator-router-reset");
        }

        /// <summary>
        /// Handles a packet in two stages: the type is read first, so a failure there is logged
        /// with the byte count only; after that, any exception from deserializing or handling is
        /// logged with the type and the packet is dropped.
        /// </summary>
        private static void HandleSpectatorPacket(byte[] data)
        {
            // Null or empty payloads are dropped without logging.
            if (data == null || data.Length == 0) return;
            PacketType type;
            try
            {
                type = PacketSerializer.Dispatch(data);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log($"[BT SPECTATOR] Packet dispatch failed bytes={data.Length}: {ex.GetType().Name}: {ex.Message}");
                return;
            }

            try
            {
                switch (type)
                {
                    // Scene identity and agent spawn bypass the InSpNativeBattle check used below,
                    // because one opens a battle and the other may be buffered before the battle
                    // opens.
                    case PacketType.SpNativeBattleSceneIdentity:
                        HandleSceneIdentity(PacketSerializer.DeserializeSpNativeBattleSceneIdentity(data));
                        break;
                    case PacketType.SpNativeBattleAgentSpawn:
                        ProcessAgentSpawn(PacketSerializer.DeserializeSpNativeBattleAgentSpawn(data));
                        break;
                    case PacketType.SpNativeBattleAgentState:
                        // Battle packets other than scene identity and spawn are applied only
                        // while InSpNativeBattle is true; before the scene opens, or after
                        // ClearBattleState, they are dropped rather than buffered. Each call also
                        // does nothing when no SpNativeBattleBehavior instance exists.
                        if (CoopSession.InSpNativeBattle)
                            SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAgentStateBatch(PacketSerializer.DeserializeSpNativeBattleAgentState(data));
                        break;
                    case PacketType.SpNativeBattleAgentHealth:
                        if (CoopSession.InSpNativeBattle)
                            SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAgentHealth(PacketSerializer.DeserializeSpNativeBattleAgentHealth(data));
                        break;
                    case PacketType.SpNativeBattleAgentDeath:
                        if (CoopSession.InSpNativeBattle)
                            SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAgentDeath(PacketSerializer.DeserializeSpNativeBattleAgentDeath(data));
                        break;
                    case PacketType.SpNativeBattleOrder:
                        if (CoopSession.InSpNativeBattle)
                            SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleBattleOrder(PacketSerializer.DeserializeSpNativeBattleOrder(data));
                        break;
                    case PacketType.SpNativeBattleAgentTarget:
                        if (CoopSession.InSpNativeBattle)
                            SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAgentTarget(PacketSerializer.DeserializeSpNativeBattleAgentTarget(data));
                        break;
                    case PacketType.SpNativeBattleMissileSpawn:
                        if (CoopSession.InSpNativeBattle)
                            SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleMissileSpawn(PacketSerializer.DeserializeSpNativeBattleMissileSpawn(data), peerId: -1);
                        break;
                    case PacketType.SpNativeBattleAgentDismount:
                        if (CoopSession.InSpNativeBattle)
                            SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAgentDismount(PacketSerializer.DeserializeSpNativeBattleAgentDismount(data));
                        break;
                    case PacketType.SpNativeBattleAgentMount:
                        if (CoopSession.InSpNativeBattle)
                            SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAgentMount(PacketSerializer.DeserializeSpNativeBattleAgentMount(data));
                        break;
                    case PacketType.SpNativeBattleAgentWielded:
                        if (CoopSession.InSpNativeBattle)
                            SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAgentWielded(PacketSerializer.DeserializeSpNativeBattleAgentWielded(data));
                        break;
                    case PacketType.SpNativeBattleAgentEquipmentRemoved:
                        if (CoopSession.InSpNativeBattle)
                            SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAgentEquipmentRemoved(PacketSerializer.DeserializeSpNativeBattleAgentEquipmentRemoved(data));
                        break;
                    case PacketType.SpNativeBattleAgentEvent:
                        if (CoopSession.InSpNativeBattle)
                            SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAgentEvents(PacketSerializer.DeserializeSpNativeBattleAgentEventBatch(data));
                        break;
                    case PacketType.SpNativeBattleAgentMountTopology:
                        if (CoopSession.InSpNativeBattle)
                            SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAgentMountTopology(PacketSerializer.DeserializeSpNativeBattleAgentMountTopology(data), peerId: -1);
                        break;
                    case PacketType.SpNativeBattleAgentMountDown:
                        if (CoopSession.InSpNativeBattle)
                            SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAgentMountDown(PacketSerializer.DeserializeSpNativeBattleAgentMountDown(data), peerId: -1);
                        break;
                    case PacketType.SpNativeBattleDeploymentStart:
                        if (CoopSession.InSpNativeBattle)
                            SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleDeploymentStart(PacketSerializer.DeserializeSpNativeBattleDeploymentStart(data));
                        break;
                    case PacketType.SpNativeBattlePlayerEquipmentState:
                        if (CoopSession.InSpNativeBattle)
                            SpNativeBattle.SpNativeBattleBehavior.Instance?.HandlePlayerEquipmentState(PacketSerializer.DeserializeSpNativeBattlePlayerEquipmentState(data), peerId: -1);
                        break;
                    case PacketType.SpNativeBattlePlayerCombatState:
                        if (CoopSession.InSpNativeBattle)
                            SpNativeBattle.SpNativeBattleBehavior.Instance?.HandlePlayerCombatState(PacketSerializer.DeserializeSpNativeBattlePlayerCombatState(data), peerId: -1);
                        break;
                    case PacketType.SpNativeBattlePlayerBlowPresentation:
                        if (CoopSession.InSpNativeBattle)
                            SpNativeBattle.SpNativeBattleBehavior.Instance?.HandlePlayerBlowPresentation(PacketSerializer.DeserializeSpNativeBattlePlayerBlowPresentation(data));
                        break;
                    case PacketType.SpNativeBattleControlledAgentBlow:
                        if (CoopSession.InSpNativeBattle)
                            SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleControlledAgentBlow(PacketSerializer.DeserializeSpNativeBattleControlledAgentBlow(data));
                        break;
                    case PacketType.SpNativeBattleSpectatorControlLabel:
                        if (CoopSession.InSpNativeBattle)
                            SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleSpectatorControlLabel(PacketSerializer.DeserializeSpNativeBattleSpectatorControlLabel(data));
                        break;
                    case PacketType.SpNativeBattleCommandAssignment:
                        if (CoopSession.InSpNativeBattle)
                            SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleCommandAssignment(PacketSerializer.DeserializeSpNativeBattleCommandAssignment(data), peerId: -1);
                        break;
                    case PacketType.SpNativeBattleSiegeLadderState:
                        if (CoopSession.InSpNativeBattle)
                            SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleSiegeLadderState(PacketSerializer.DeserializeSpNativeBattleSiegeLadderState(data));
                        break;
                    case PacketType.SpNativeBattleSiegeObjectState:
                        if (CoopSession.InSpNativeBattle)
                            SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleSiegeObjectState(PacketSerializer.DeserializeSpNativeBattleSiegeObjectState(data));
                        break;
                    case PacketType.SpNativeBattleSiegeDeploymentState:
                        if (CoopSession.InSpNativeBattle)
                            SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleSiegeDeploymentState(PacketSerializer.DeserializeSpNativeBattleSiegeDeploymentState(data));
                        break;
                    case PacketType.SpNativeBattleSiegeProjectileSpawn:
                        if (CoopSession.InSpNativeBattle)
                            SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleSiegeProjectileSpawn(PacketSerializer.DeserializeSpNativeBattleSiegeProjectileSpawn(data));
                        break;
                    // Campaign map sync packets are applied whatever the battle state, each
                    // through its behavior's instance when one exists.
                    case PacketType.AiPositionBatch:
                        var aiBatch = PacketSerializer.DeserializeAiPositionBatch(data);
                        AiSyncBehavior.Instance?.ApplyBatch(aiBatch);
                        DiagnosticLog2.Log($"[BT SPECTATOR SYNC] Applied AiPositionBatch seq={aiBatch.SequenceNumber} parties={aiBatch.Parties?.Length ?? 0}");
                        break;
                    case PacketType.AiCompositionBatch:
                        var aiComposition = PacketSerializer.DeserializeAiCompositionBatch(data);
                        AiSyncBehavior.Instance?.ApplyCompositionBatch(aiComposition);
                        DiagnosticLog2.Log($"[BT SPECTATOR SYNC] Applied AiCompositionBatch seq={aiComposition.SequenceNumber} parties={aiComposition.Parties?.Length ?? 0}");
                        break;
                    case PacketType.PartyMapSyncBatch:
                        var partyMapSyncBatch = PacketSerializer.DeserializePartyMapSyncBatch(data);
                        // Unlike the other batches, a missing runtime is logged as a drop.
                        if (PartyMapSyncRuntime.Instance != null)
                        {
                            PartyMapSyncRuntime.Instance.ApplyPartyMapSyncBatch(partyMapSyncBatch);
                            DiagnosticLog2.Log($"[BT SPECTATOR SYNC] Applied PartyMapSyncBatch seq={partyMapSyncBatch.SequenceNumber} parties={partyMapSyncBatch.Parties?.Length ?? 0}");
                        }
                        else
                        {
                            DiagnosticLog2.Log($"[BT SPECTATOR SYNC] Dropped PartyMapSyncBatch seq={partyMapSyncBatch.SequenceNumber} reason=runtime-not-registered");
                        }
                        break;
                    case PacketType.SpectatorPlayerProjectionMovement:
                        SpectatorProjectionService.Instance.ApplySpectatorProjectionMovement(PacketSerializer.DeserializeSpectatorPlayerProjectionMovement(data));
                        break;
                    case PacketType.SpectatorPlayerProjectionHeroData:
                        SpectatorProjectionService.Instance.ApplySpectatorProjectionHeroData(PacketSerializer.DeserializeSpectatorPlayerProjectionHeroData(data));
                        break;
                    case PacketType.SpectatorPlayerProjectionComposition:
                        SpectatorProjectionService.Instance.ApplySpectatorProjectionComposition(PacketSerializer.DeserializeSpectatorPlayerProjectionComposition(data));
                        break;
                    case PacketType.SpectatorPlayerProjectionHeroStats:
                        SpectatorProjectionService.Instance.ApplySpectatorProjectionHeroStats(PacketSerializer.DeserializeSpectatorPlayerProjectionHeroStats(data));
                        break;
                    case PacketType.SpectatorPlayerProjectionDespawn:
                        SpectatorProjectionService.Instance.ApplySpectatorProjectionDespawn(PacketSerializer.DeserializeSpectatorPlayerProjectionDespawn(data));
                        break;
                    case PacketType.CraftedItemDefinition:
                        // The projection is refreshed only when the handler returns true; with no
                        // behavior instance the null result is not true, so no refresh happens.
                        if (CraftedItemReplicationBehavior.Instance?.HandleCraftedItemDefinition(PacketSerializer.DeserializeCraftedItemDefinition(data)) == true)
                            SpectatorProjectionService.Instance.Refresh("crafted-definition");
                        break;
                    case PacketType.BanditFullSync:
                        var banditSync = PacketSerializer.DeserializeBanditFullSync(data);
                        BanditSyncBehavior.Instance?.ApplyBanditFullSync(banditSync);
                        DiagnosticLog2.Log($"[BT SPECTATOR SYNC] Applied BanditFullSync parties={banditSync.Parties?.Length ?? 0}");
                        break;
                    case PacketType.WorldPartyFullSync:
                        var worldPartySync = PacketSerializer.DeserializeWorldPartyFullSync(data);
                        WorldPartySyncBehavior.Instance?.HandleWorldPartyFullSync(worldPartySync);
                        DiagnosticLog2.Log($"[BT SPECTATOR SYNC] Applied WorldPartyFullSync parties={worldPartySync.Parties?.Length ?? 0}");
                        break;
                    case PacketType.LordPartyFullSync:
                        var lordPartySync = PacketSerializer.DeserializeLordPartyFullSync(data);
                        LordPartySyncBehavior.Instance?.HandleLordPartyFullSync(lordPartySync);
                        DiagnosticLog2.Log($"[BT SPECTATOR SYNC] Applied LordPartyFullSync parties={lordPartySync.Parties?.Length ?? 0}");
                        break;
                    case PacketType.BanditSpawn:
                        BanditSyncBehavior.Instance?.ApplyBanditSpawn(
                            PacketSerializer.DeserializeBanditSpawn(data)
                        );
                        break;
                    case PacketType.HideoutDeactivated:
                        BanditSyncBehavior.Instance?.ApplyHideoutDeactivated(
                            PacketSerializer.DeserializeHideoutDeactivated(data)
                        );
                        break;
                    case PacketType.WorldPartyUpsert:
                        WorldPartySyncBehavior.Instance?.HandleWorldPartyUpsert(
                            PacketSerializer.DeserializeWorldPartyUpsert(data)
                        );
                        break;
                    case PacketType.WorldPartyRemove:
                        WorldPartySyncBehavior.Instance?.HandleWorldPartyRemove(
                            PacketSerializer.DeserializeWorldPartyRemove(data)
                        );
                        break;
                    case PacketType.LordPartyUpsert:
                        LordPartySyncBehavior.Instance?.HandleLordPartyUpsert(
                            PacketSerializer.DeserializeLordPartyUpsert(data)
                        );
                        break;
                    case PacketType.LordPartyRemove:
                        LordPartySyncBehavior.Instance?.HandleLordPartyRemove(
                            PacketSerializer.DeserializeLordPartyRemove(data)
                        );
                        break;
                    case PacketType.WorkshopChanged:
                        WorkshopCaravanSyncBehavior.Instance?.HandleWorkshopPacket(
                            PacketSerializer.DeserializeWorkshopPacket(data)
                        );
                        break;
                    case PacketType.WorkshopFullSync:
                        var wfs = PacketSerializer.DeserializeWorkshopFullSync(data);
                        // Each workshop entry goes through the same handler as a single
                        // WorkshopChanged packet.
                        foreach (var entry in wfs.Workshops)
                        {
                            WorkshopCaravanSyncBehavior.Instance?.HandleWorkshopPacket(entry);
                        }
                        DiagnosticLog2.Log($"[BT SPECTATOR SYNC] Applied WorkshopFullSync workshops={wfs.Workshops?.Length ?? 0}");
                        break;
                    case PacketType.WorkshopWarehouseRoster:
                        WorkshopCaravanSyncBehavior.Instance?.HandleWorkshopWarehouseRoster(
                            PacketSerializer.DeserializeWorkshopWarehouseRoster(data));
                        break;
                    case PacketType.CaravanSpawned:
                        WorkshopCaravanSyncBehavior.Instance?.HandleCaravanSpawn(
                            PacketSerializer.DeserializeCaravanSpawn(data)
                        );
                        break;
                    case PacketType.CaravanDisbanded:
                        WorkshopCaravanSyncBehavior.Instance?.HandleCaravanDisband(
                            PacketSerializer.DeserializeCaravanDisband(data)
                        );
                        break;
                    case PacketType.CaravanIncome:
                        WorkshopCaravanSyncBehavior.Instance?.HandleCaravanIncome(
                            PacketSerializer.DeserializeCaravanIncome(data)
                        );
                        break;
                    // Quest, siege and kingdom handlers receive the raw bytes and deserialize them
                    // themselves.
                    case PacketType.QuestAvailabilitySnapshot:
                        QuestSyncBehavior.Instance?.HandleQuestSnapshot(data);
                        break;
                    case PacketType.QuestConflictNotify:
                        QuestSyncBehavior.Instance?.HandleQuestConflict(data);
                        break;
                    case PacketType.SiegeEventChanged:
                        SiegeSyncBehavior.Instance?.HandleSiegeEventChanged(data);
                        break;
                    case PacketType.SiegeSnapshot:
                        SiegeSyncBehavior.Instance?.HandleSiegeSnapshot(data);
                        break;
                    case PacketType.SiegeFullSync:
                        SiegeSyncBehavior.Instance?.HandleSiegeFullSync(data);
                        break;
                    case PacketType.KingdomFullSync:
                        KingdomSyncBehavior.Instance?.HandleKingdomFullSync(data);
                        break;
                    case PacketType.PlayerChat:
                        PlayerChatBehavior.Instance?.HandlePlayerChat(
                            PacketSerializer.DeserializePlayerChat(data), senderPeerId: -1);
                        break;
                    // Result and abort both end the observer mission through EndObserverOrClear.
                    case PacketType.SpNativeBattleResult:
                        HandleBattleResult(PacketSerializer.DeserializeSpNativeBattleResult(data));
                        break;
                    case PacketType.SpNativeBattleAbort:
                        HandleBattleAbort(PacketSerializer.DeserializeSpNativeBattleAbort(data));
                        break;
                    default:
                        // Any other type is dropped; NoteIgnored logs each type only once.
                        NoteIgnored(type, "non-spectator packet dropped");
                        break;
                }
            }
            catch (Exception ex)
            {
                // The full exception text, stack trace included, is logged here, unlike the
                // dispatch failure above.
                DiagnosticLog2.Log($"[BT SPECTATOR] Packet handle failed type={type} bytes={data.Length}: {ex}");
            }
        }

        /// <summary>
        /// The outcome depends on mission kind and on Game.Current: hideout scenes are refused and
        /// clear battle state, and without Game.Current the packet is buffered for
        /// TryOpenPendingScene. Otherwise session flags are set, the map clock is stopped and the
        /// observer mission is opened, with any failure passed by TryOpenObserverMission to the
        /// retry or final-failure path.
        /// </summary>
        private static void HandleSceneIdentity(SceneIdentityPacket packet)
        {
            if (packet.MissionKind == (byte)SpNativeMissionKind.Hideout)
            {
                DiagnosticLog2.Log($"[BT SPECTATOR] Ignoring hideout SceneIdentity battleId={packet.BattleId} scene={packet.SceneName}: hideout spectator flow is not implemented");
                InformationManager.DisplayMessage(new InformationMessage(
                    "[Live Battle] Hideout spectator support is not available yet.", Colors.Yellow));
                ClearBattleState("hideout spectator unsupported");
                return;
            }
            // InSpNativeBattle stays false while the scene is buffered, so battle packets are
            // dropped, but ProcessAgentSpawn sees the buffered scene and queues spawns.
            if (Game.Current == null)
            {
                PendingSceneIdentity = packet;
                CoopSession.InSpNativeBattle = false;
                DiagnosticLog2.Log($"[BT SPECTATOR] Buffered SceneIdentity battleId={packet.BattleId} scene={packet.SceneName}: waiting for save shell Game.Current");
                return;
            }

            // Flags are set before the open is tried, so agent spawns arriving while the mission
            // loads are queued instead of ignored; a final failure resets them through
            // ClearBattleState.
            CoopSession.SpNativeBattleId = packet.BattleId;
            CoopSession.InSpNativeBattle = true;
            CoopSession.InFriendlyPvpDuel = packet.BattleMode == (byte)SpNativeBattleMode.FriendlyPvpDuel;
            // The duel id is the battle id in FriendlyPvpDuel mode and null otherwise.
            CoopSession.FriendlyPvpDuelId = CoopSession.InFriendlyPvpDuel ? packet.BattleId : null;
            SpNativeFormProbe.LogBattleState("spectator-router-scene-identity");
            DeploymentGate.ResetReadyGate(packet.BattleId, true);
            // Stop the local map clock while the observer mission is open.
            if (Campaign.Current != null)
                Campaign.Current.TimeControlMode = CampaignTimeControlMode.Stop;
            DiagnosticLog2.Log($"[BT SPECTATOR] Received SceneIdentity battleId={packet.BattleId} scene={packet.SceneName} via=spectator-router requestedRole={CoopSession.RequestedSessionRole} acceptedRole={CoopSession.AcceptedSessionRole} {SpNativeBattleBehavior.BuildSceneIdentityCorrelationForLog(packet)}");
            // On failure the retry or final-failure path has already run inside
            // TryOpenObserverMission, so nothing more is done here.
            bool ok = TryOpenObserverMission(packet, isRetry: false);
            if (ok)
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    $"[Live Battle] Spectating ({packet.BattleId})...",
                    new Color(0.4f, 1f, 0.4f)));
                // Spawns buffered while the scene waited are applied now if the client mission
                // behavior already exists; otherwise later ProcessIncomingPackets calls drain
                // them.
                TryDrainPendingSpawns();
            }
        }

        /// <summary>
        /// Returns true only when the mission opened. A failure is retried only for field battle
        /// and siege-with-deployment scenes that report a retryable error; every other failure is
        /// final.
        /// </summary>
        private static bool TryOpenObserverMission(SceneIdentityPacket packet, bool isRetry)
        {
            if (SpectatorMissionOpener.TryOpenSpectatorMission(packet, out string openFailure, out bool retryableFailure))
            {
                // Attempt count for the success log: the retry session's count when one exists,
                // else 1 for a retry and 0 for a first open. Example: success on the third poll
                // after an initial failure logs attempts=4.
                int openedAttempt = OpenRetrySession?.GetAttemptCount() ?? (isRetry ? 1 : 0);
                // Success ends any retry session, whichever battle it belongs to.
                OpenRetrySession = null;
                if (isRetry)
                {
                    DiagnosticLog2.Log($"[BT SPECTATOR SIEGE] Open retry succeeded battleId={packet.BattleId} attempts={openedAttempt}");
                }
                return true;
            }

            // The log field labelled siege is also 1 for field battles, since it comes from
            // IsCampaignBattleSceneMission.
            bool siegeBattle = IsCampaignBattleSceneMission(packet);
            DiagnosticLog2.Log($"[BT SPECTATOR] OpenMission failed battleId={packet.BattleId} siege={(siegeBattle ? 1 : 0)} retryable={(retryableFailure ? 1 : 0)} reason={openFailure}");
            if (siegeBattle && retryableFailure)
            {
                BeginOrContinueOpenRetry(packet, openFailure, isRetry);
                return false;
            }

            FailPendingScene(packet, "spectator OpenMission failure: " + openFailure, openFailure);
            return false;
        }

        /// <summary>
        /// Starts a retry session, or keeps the current one when its battle id matches the packet's
        /// under ordinal comparison. A session for another battle is replaced, which restarts the
        /// attempt count and the timeout clock.
        /// </summary>
        private static void BeginOrContinueOpenRetry(SceneIdentityPacket packet, string reason, bool isRetry)
        {
            // Environment.TickCount is in milliseconds and wraps around, so later checks use
            // differences between ticks rather than direct ordering.
            int now = Environment.TickCount;
            if (OpenRetrySession == null || !string.Equals(OpenRetrySession.GetSceneIdentity().BattleId, packet.BattleId, StringComparison.Ordinal))
            {
                OpenRetrySession = new SiegeOpenRetryState(packet, now);
            }

            OpenRetrySession.SetLastReason(reason);
            // A first failure outside the retry loop counts as attempt 1.
            if (!isRetry)
            {
                // Max keeps a higher count when a first-open failure re-enters a session for the
                // same battle; retry failures skip this, since PollPendingSceneOpenFailures raised
                // the count before opening.
                OpenRetrySession.SetAttemptCount(Math.Max(OpenRetrySession.GetAttemptCount(), 1));
            }
            // The recovery request goes out at most once per session.
            RequestSiegeStateOnceForOpenRetry(OpenRetrySession, reason);
            // Example: a failure at tick 10000 schedules the next retry poll for tick 10750.
            OpenRetrySession.SetNextRetryTick(now + OpenRetryPollIntervalMs);

            DiagnosticLog2.Log($"[BT SPECTATOR SIEGE] Open delayed battleId={packet.BattleId} settlement={packet.SettlementId ?? ""} attempt={OpenRetrySession.GetAttemptCount()} timeoutMs={OpenRetryTimeoutMs} reason={reason}");
        }

        /// <summary>
        /// Sends one siege state request for the session's settlement. The retryable flag records
        /// that the request was sent, so later calls for the same session return early.
        /// </summary>
        private static void RequestSiegeStateOnceForOpenRetry(SiegeOpenRetryState session, string reason)
        {
            if (session == null || session.IsRetryable())
            {
                return;
            }

            string settlementId = session.GetSceneIdentity().SettlementId ?? "";
            // With no settlement id or no client, nothing is sent and the flag stays false, so the
            // next failed attempt tries again.
            if (string.IsNullOrEmpty(settlementId) || CoopSession.Client == null)
            {
                return;
            }

            session.SetRetryable(true);
            CoopSession.Client.SendSiegeStateRequest(settlementId);
            DiagnosticLog2.Log($"[BT SPECTATOR SIEGE] Requested recovery sync battleId={session.GetSceneIdentity().BattleId} settlement={settlementId} reason={reason}");
        }

        /// <summary>
        /// Runs on every ProcessIncomingPackets call but acts only when a retry session exists,
        /// Game.Current is set, no mission is current and the scheduled tick has passed. It then
        /// either fails the scene on the timeout or attempt cap, or counts and runs one more open.
        /// </summary>
        private static void PollPendingSceneOpenFailures()
        {
            var session = OpenRetrySession;
            // While any mission is current, no retry runs and the timeout is not checked, so the
            // session can outlast its budget until that mission ends.
            if (session == null || Game.Current == null || Mission.Current != null)
            {
                return;
            }
            int now = Environment.TickCount;
            // The difference test stays correct across TickCount wraparound: now 10700 against a
            // scheduled 10750 gives -50 and waits; at 10750 or later it proceeds.
            if (now - session.GetNextRetryTick() < 0)
            {
                return;
            }
            int elapsedMs = now - session.GetStartedAtTick();
            // Either limit ends the session: elapsed time counts from the start tick, not from the
            // last attempt.
            if (elapsedMs >= OpenRetryTimeoutMs || session.GetAttemptCount() >= OpenRetryMaxAttempts)
            {
                string timeoutReason = $"spectator siege open retry timeout attempts={session.GetAttemptCount()} elapsedMs={elapsedMs} last={session.GetLastReason()}";
                OpenRetrySession = null;
                FailPendingScene(session.GetSceneIdentity(), timeoutReason, session.GetLastReason());
                return;
            }

            var siegePacket = session.GetSceneIdentity();
            // The count rises before the open, so the retry branch in BeginOrContinueOpenRetry
            // leaves it unchanged.
            session.SetAttemptCount(session.GetAttemptCount() + 1);
            DiagnosticLog2.Log($"[BT SPECTATOR SIEGE] Open retry battleId={siegePacket.BattleId} settlement={siegePacket.SettlementId ?? ""} attempt={session.GetAttemptCount()} elapsedMs={elapsedMs} last={session.GetLastReason()}");
            // A failed retry re-enters BeginOrContinueOpenRetry, which keeps this session and
            // schedules the next poll 750 ms later, or ends in FailPendingScene when the failure
            // is not retryable.
            if (TryOpenObserverMission(siegePacket, isRetry: true))
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    $"[Live Battle] Spectating ({siegePacket.BattleId})...",
                    new Color(0.4f, 1f, 0.4f)));
                TryDrainPendingSpawns();
            }
        }

        /// <summary>
        /// The reason goes to the log, the siege cleanup, the deployment gate and ClearBattleState;
        /// the message is the shorter text shown to the player.
        /// </summary>
        private static void FailPendingScene(SceneIdentityPacket packet, string reason, string message)
        {
            DiagnosticLog2.Log($"[BT SPECTATOR] Final SceneOpenFailed battleId={packet.BattleId} reason={reason}");
            // Live siege cleanup runs for field battles and sieges with deployment alike, using
            // the same test that allowed retries.
            if (IsCampaignBattleSceneMission(packet))
            {
                SpectatorBattleController.CleanupLiveSiege(packet, reason);
            }
            DeploymentGate.ReportSceneOpenFailed(packet.BattleId, reason);
            InformationManager.DisplayMessage(new InformationMessage(
                "[Live Battle] Failed to spectate: " + message,
                new Color(1f, 0f, 0f)));
            ClearBattleState(reason);
        }

        private static bool IsCampaignBattleSceneMission(SceneIdentityPacket packet)
        {
            return packet.MissionKind == (byte)SpNativeMissionKind.FieldBattle
                || packet.MissionKind == (byte)SpNativeMissionKind.SiegeWithDeployment;
        }

        /// <summary>
        /// Replays a scene identity buffered while Game.Current was null once it exists. The slot
        /// is emptied before the replay, and HandleSceneIdentity will not buffer it again since
        /// Game.Current is now set.
        /// </summary>
        private static void TryOpenPendingScene()
        {
            if (!PendingSceneIdentity.HasValue || Game.Current == null) return;
            var packet = PendingSceneIdentity.Value;
            PendingSceneIdentity = null;
            DiagnosticLog2.Log($"[BT SPECTATOR] Opening buffered SceneIdentity battleId={packet.BattleId} scene={packet.SceneName}");
            HandleSceneIdentity(packet);
        }

        /// <summary>
        /// Decides whether a spawn is dropped, buffered or applied: stale spawns are dropped first,
        /// and only a spawn that finds a battle in progress with its client mission behavior
        /// registered goes straight to SpNativeBattleBehavior.
        /// </summary>
        private static void ProcessAgentSpawn(BattleAgentSpawnPacket packet)
        {
            if (SpNativeBattleBehavior.ShouldDropStaleAgentSpawn(packet, "BT SPECTATOR")) return;
            if (!CoopSession.InSpNativeBattle)
            {
                // A scene is waiting for the save shell: keep the spawn
                // until the mission opens.
                if (PendingSceneIdentity.HasValue)
                {
                    PendingSpawnQueue.Enqueue(packet);
                    DiagnosticLog2.Log($"[BT SPECTATOR] Buffered spawn idx={packet.AgentIndex} (scene waiting for save shell; queue depth={PendingSpawnQueue.Count})");
                    return;
                }
                // With neither an active battle nor a waiting scene, the spawn is discarded and
                // not kept for a later battle.
                DiagnosticLog2.Log($"[BT SPECTATOR] Ignoring spawn idx={packet.AgentIndex}: no live battle in progress");
                return;
            }
            if (SpNativeBattleClientMissionBehavior.Instance == null)
            {
                // The mission is still loading: keep the spawn until its
                // behavior is registered.
                PendingSpawnQueue.Enqueue(packet);
                DiagnosticLog2.Log($"[BT SPECTATOR] Buffered spawn idx={packet.AgentIndex} (mission loading; queue depth={PendingSpawnQueue.Count})");
                return;
            }
            SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAgentSpawn(packet);
        }

        /// <summary>
        /// Releases nothing until the client mission behavior exists, then empties the whole queue
        /// in arrival order in one call. Spawns were checked for staleness on arrival and are not
        /// checked again here, and each one is dequeued even when SpNativeBattleBehavior.Instance
        /// is null at that moment.
        /// </summary>
        private static void TryDrainPendingSpawns()
        {
            if (SpNativeBattleClientMissionBehavior.Instance == null) return;
            if (PendingSpawnQueue.Count == 0) return;
            int drained = 0;
            while (PendingSpawnQueue.Count > 0)
            {
                var p = PendingSpawnQueue.Dequeue();
                SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAgentSpawn(p);
                drained++;
            }
            DiagnosticLog2.Log($"[BT SPECTATOR] Drained {drained} buffered spawn packet(s)");
        }

        /// <summary>
        /// The result's contents are only logged; the observer mission is closed and state cleared
        /// the same way as for an abort.
        /// </summary>
        private static void HandleBattleResult(SpNativeBattle.BattleResultPacket packet)
        {
            DiagnosticLog2.Log($"[BT SPECTATOR] Battle result received battleId={packet.BattleId ?? "(none)"}; closing observer mission");
            EndObserverOrClear("spectator BattleResult", "result");
        }

        private static void HandleBattleAbort(BattleAbortPacket packet)
        {
            DiagnosticLog2.Log($"[BT SPECTATOR] Battle abort received battleId={packet.BattleId ?? "(none)"} reason={packet.Reason ?? "(none)"}");
            EndObserverOrClear("spectator abort: " + packet.Reason, "abort");
        }

        /// <summary>
        /// Ends the observer mission and leaves the cleanup to OnMissionEnded, or clears battle
        /// state at once when no mission could be ended. Example: with no current mission, a result
        /// packet clears state immediately with reason spectator BattleResult.
        /// </summary>
        private static void EndObserverOrClear(string reason, string source)
        {
            // The flag and reason are set before EndMission, so they are in place whenever
            // OnMissionEnded runs for this end.
            PendingClientIntentionalExit = true;
            PendingExitReason = reason;
            if (TryEndMission(source))
            {
                DiagnosticLog2.Log("[BT SPECTATOR] Deferred battle state cleanup until mission end reason=" + reason);
                return;
            }
            // No mission end is coming, so the flag is withdrawn to keep a later, unrelated
            // mission end from clearing battle state.
            PendingClientIntentionalExit = false;
            PendingExitReason = "";
            ClearBattleState(reason);
        }

        /// <summary>
        /// Called when the mission ends while the local client is in
        /// spectator role. Finishes the battle state cleanup that was
        /// deferred when the observer mission was closed.
        /// </summary>
        internal static void OnMissionEnded(string reason)
        {
            // Mission ends not started by a result or abort packet return here and leave battle
            // state to other code.
            if (!PendingClientIntentionalExit)
            {
                return;
            }
            // Example: a stored reason of spectator BattleResult with reason x gives spectator
            // BattleResult; x, and with no stored reason the text becomes spectator mission end:
            // x.
            string reasonPrefix = string.IsNullOrEmpty(PendingExitReason)
                ? "spectator mission end: " + reason
                : PendingExitReason + "; " + reason;
            // The flag is cleared before cleanup, so each intentional exit clears state once.
            PendingClientIntentionalExit = false;
            PendingExitReason = "";
            ClearBattleState(reasonPrefix);
        }

        /// <summary>
        /// Returns true only when EndMission was called without throwing; no current mission or an
        /// exception gives false, which makes the caller clear state itself.
        /// </summary>
        private static bool TryEndMission(string source)
        {
            var mission = Mission.Current;
            if (mission == null)
            {
                return false;
            }
            try
            {
                mission.EndMission();
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log($"[BT SPECTATOR] EndMission after {source} failed: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Resets every session battle flag, the buffered scene and the spawn queue, then lets the
        /// campaign clock run again. The retry session is cleared as well.
        /// </summary>
        private static void ClearBattleState(string reason)
        {
            // The exit flag and the ignored-type set are not touched here; OnMissionEnded and
            // Reset handle those.
            SpectatorBattleController.CleanupSpectatorProxies(reason);
            OpenRetrySession = null;
            CoopSession.InSpNativeBattle = false;
            CoopSession.SpNativeBattleId = null;
            CoopSession.SpNativeBattleSpectatorOnly = false;
            CoopSession.InFriendlyPvpDuel = false;
            CoopSession.FriendlyPvpDuelId = null;
            PendingSceneIdentity = null;
            PendingSpawnQueue.Clear();
            DeploymentGate.ClearReadyGate(reason);
            // Restore campaign to playable speed on battle exit.
            if (Campaign.Current != null)
                Campaign.Current.TimeControlMode = CampaignTimeControlMode.UnstoppablePlay;
            DiagnosticLog2.Log($"[BT SPECTATOR] Cleared battle state reason={reason}");
        }

        /// <summary>
        /// HashSet.Add returns false for a type already present, so each ignored type is logged
        /// once until Reset clears the set.
        /// </summary>
        private static void NoteIgnored(PacketType type, string why)
        {
            if (IgnoredPacketTypes.Add(type))
            {
                DiagnosticLog2.Log($"[BT SPECTATOR] Ignoring packet type={type} reason={why}");
            }
        }

        /// <summary>
        /// Holds one battle's open retries: the scene identity to reopen, the start tick for the
        /// timeout, the next scheduled tick, the attempt count, the last failure reason and whether
        /// the recovery request was sent. Being private, it is read and written only by the router,
        /// through plain accessors.
        /// </summary>
        private sealed class SiegeOpenRetryState
        {
            private readonly SceneIdentityPacket _sceneIdentity;
            private readonly int _startedAtTick;
            private int _nextRetryTick;
            private int _attemptCount;
            /// <summary>
            /// Set true by RequestSiegeStateOnceForOpenRetry when it sends the siege state request,
            /// after which further requests for this session are skipped.
            /// </summary>
            private bool _retryable;
            private string _lastReason = "";

            public SiegeOpenRetryState(SceneIdentityPacket sceneIdentity, int startedAtTick)
            {
                _sceneIdentity = sceneIdentity;
                _startedAtTick = startedAtTick;
                // The first scheduled tick equals the start tick; BeginOrContinueOpenRetry
                // replaces it with the start plus the poll interval right after construction.
                SetNextRetryTick(startedAtTick);
            }

            public SceneIdentityPacket GetSceneIdentity()
            {
                return _sceneIdentity;
            }

            public int GetStartedAtTick()
            {
                return _startedAtTick;
            }

            public int GetNextRetryTick()
            {
                return _nextRetryTick;
            }

            public void SetNextRetryTick(int tick)
            {
                _nextRetryTick = tick;
            }

            public int GetAttemptCount()
            {
                return _attemptCount;
            }

            public void SetAttemptCount(int count)
            {
                _attemptCount = count;
            }

            public string GetLastReason()
            {
                return _lastReason;
            }

            public void SetLastReason(string reason)
            {
                _lastReason = reason;
            }

            public bool IsRetryable()
            {
                return _retryable;
            }

            public void SetRetryable(bool value)
            {
                _retryable = value;
            }
        }
    }
}
