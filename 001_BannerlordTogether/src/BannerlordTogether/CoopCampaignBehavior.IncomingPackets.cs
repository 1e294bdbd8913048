/*
 * Drains the co-op session's pending notices and incoming network packets in one call, turning
 * each recognised packet into a call on the sync behavior that owns that feature. Notices from the
 * server and client objects are shown first as cyan chat messages. Then, unless a session save
 * transfer is busy, every queued envelope is dequeued, PacketSerializer.Dispatch reads its packet
 * type, and a switch routes it to a handler, usually a static Instance reached through a
 * null-conditional call. The world snapshot, hero data, despawn and ghost cases also update state
 * this class keeps: the ghost controller, the last applied snapshot sequence and the hero-data
 * flag. On the host, several of those packets are passed on to PacketDispatcher.Relay together
 * with the sender's peer id.
 */
using Authority;
using BannerlordTogether;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using BannerlordTogether.Testing;
using Diagnostics;
using System;
using System.Collections.Concurrent;
using Helpers;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether
{
    public partial class CoopCampaignBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Runs in three stages in a fixed order: show notices, stop early if a save transfer is
        /// busy, then dispatch every queued packet. Each packet gets its own try/catch inside the
        /// loop, so an exception from one deserializer or handler is reported and the loop moves on
        /// to the next envelope. One bad packet therefore cannot strand the rest of the queue.
        /// Packets whose type has no case in the switch are dequeued and then ignored, because
        /// there is no default branch.
        /// </summary>
        internal void ProcessIncomingPackets()
        {
            // The server and client queues are checked separately, so if both objects exist both
            // are drained. Draining happens before the transfer check below, so notices still
            // reach the screen while a save transfer is busy.
            if (CoopSession.Server != null)
            {
                // Repeats until TryDequeueNotification reports false, so every notice waiting at
                // this moment is shown in this call rather than one per call.
                while (CoopSession.Server.TryDequeueNotification(out var n))
                {
                    InformationManager.DisplayMessage(new InformationMessage(n, Colors.Cyan));
                }
            }
            if (CoopSession.Client != null)
            {
                // Same drain as the server branch. Client notices use the same cyan colour, so on
                // screen they cannot be told apart by origin.
                while (CoopSession.Client.TryDequeueNotification(out var n))
                {
                    InformationManager.DisplayMessage(new InformationMessage(n, Colors.Cyan));
                }
            }

            // This check runs before any envelope is dequeued. While a transfer is busy, no
            // campaign handler below runs at all in this call.
            if (SaveTransferCoordinator.IsSessionTransferBusy())
            {
                // Hands the coordinator the "campaign-dispatch" role label and then leaves without
                // calling TryDequeueIncoming. What happens to the queued packets is decided by the
                // coordinator, not here.
                SaveTransferCoordinator.DropQueuedPacketsForRole("campaign-dispatch");
                return;
            }

            // Keeps going until TryDequeueIncoming returns false, so one call processes the whole
            // backlog. A large burst of packets is handled inside a single call.
            while (TryDequeueIncoming(out var envelope))
            {
                // The envelope's bytes and sender id are copied into locals so that every case
                // block and the catch below can use them.
                var data = envelope.Data;
                // peerId is the sender. It goes to Relay on the host and to the handlers that take
                // a peer argument, such as chat, lord-party full-sync requests and several
                // SpNative battle packets.
                var peerId = envelope.PeerId;
                // Declared nullable and outside the try so the catch can tell whether Dispatch got
                // far enough to identify the type, logging "unknown" when it did not.
                PacketType? dispatchedPacketType = null;
                // Measured before the try so both the perf records and the error log can report a
                // size. A null payload counts as 0 bytes instead of throwing here.
                var packetBytes = data?.Length ?? 0;
                try
                {
                    // The type is stored before the switch, so when a handler throws, the error
                    // log still names the packet type that was being handled.
                    dispatchedPacketType = PacketSerializer.Dispatch(data);
                    switch (dispatchedPacketType.Value)
                    {
                        // Snapshots are filtered by sequence number. Each accepted snapshot then
                        // drives the remote player's ghost, battle observation, the host relay
                        // and, on a client, the campaign clock.
                        case PacketType.WorldSnapshot:
                            var snapshot = PacketSerializer.DeserializeWorldSnapshot(data);
                            // Drops stale and duplicate snapshots. For example, with
                            // _lastAppliedSequence at 10, snapshots numbered 9 or 10 are skipped
                            // and 11 is applied, after which 11 becomes the new bar.
                            if (snapshot.SequenceNumber <= _lastAppliedSequence)
                            {
                                break;
                            }

                            // The sequence is recorded before any of the apply steps. If a later
                            // step throws, this snapshot still counts as applied, and a copy with
                            // the same number will be skipped.
                            _lastAppliedSequence = snapshot.SequenceNumber;
                            // The snapshot is passed by ref, so any change the raid fallback makes
                            // is what the ghost, the battle observer, the relay and ApplyHostTime
                            // all see afterwards.
                            RaidSyncBehavior.Instance?.ApplyRemoteHostRaidWorldSnapshotFallback(ref snapshot);
                            // The first accepted snapshot creates the ghost and later ones only
                            // update it. After a PlayerDespawn the ghost is gone again, so the
                            // next accepted snapshot spawns a fresh one.
                            if (!_ghostController.IsSpawned)
                            {
                                _ghostController.Spawn(snapshot);
                            }
                            else
                            {
                                _ghostController.UpdateState(snapshot);
                            }
                            // Called for both spawn and update, so battle state is read from the
                            // same snapshot the ghost just used.
                            BattleSyncBehavior.Instance?.ObserveRemoteAuthorityBattleState(snapshot);
                            // Only the host relays. The sender's id goes along with the snapshot,
                            // which lets the dispatcher know where the packet came from.
                            if (CoopSession.IsHost)
                            {
                                PacketDispatcher.GetInstance().Relay(peerId, snapshot);
                            }

                            // IsHost and IsClient are tested separately rather than with else. On
                            // a client, the host's campaign time in hours is applied after the
                            // ghost has been updated.
                            if (CoopSession.IsClient)
                            {
                                ApplyHostTime(snapshot.CampaignTimeHours);
                            }
                            break;
                        // Hero data skips the sequence check. Each copy is applied to the ghost
                        // and to the town walkaround sync, then relayed by the host in the same
                        // way as snapshots.
                        case PacketType.PlayerHeroData:
                            var heroData = PacketSerializer.DeserializePlayerHeroData(data);
                            _ghostController.ApplyHeroData(heroData);
                            TownWalkaroundSyncBehavior.Instance?.HandleRemoteHeroData(heroData);
                            if (CoopSession.IsHost)
                            {
                                PacketDispatcher.GetInstance().Relay(peerId, heroData);
                            }
                            break;
                        // Many of the clan, marriage, town, raid, quest, siege and kingdom cases
                        // pass the undecoded bytes on. Those handlers deserialize the payload
                        // themselves, so a format error surfaces from inside them and is caught
                        // below.
                        case PacketType.PlayerClanIdentity:
                            ClanModeSyncBehavior.Instance?.HandlePlayerClanIdentity(data);
                            break;
                        // The time-control handler is static on CoopSubModule, so no Instance null
                        // check applies. The command is decoded and handled whenever this packet
                        // arrives.
                        case PacketType.TimeControlCommand:
                            CoopSubModule.HandleClientTimeControlCommand(PacketSerializer.DeserializeTimeControlCommand(data));
                            break;
                        // The preflight, leave-preview, leave-apply and join-apply packets each
                        // come as a Request/Result pair. Each half is routed to its own method on
                        // ClanModeSyncBehavior with the raw bytes.
                        case PacketType.SharedClanPreflightRequest:
                            ClanModeSyncBehavior.Instance?.HandleSharedClanPreflightRequest(data);
                            break;
                        case PacketType.SharedClanPreflightResult:
                            ClanModeSyncBehavior.Instance?.HandleSharedClanPreflightResult(data);
                            break;
                        case PacketType.SharedClanLeavePreviewRequest:
                            ClanModeSyncBehavior.Instance?.HandleSharedClanLeavePreviewRequest(data);
                            break;
                        case PacketType.SharedClanLeavePreviewResult:
                            ClanModeSyncBehavior.Instance?.HandleSharedClanLeavePreviewResult(data);
                            break;
                        case PacketType.SharedClanLeaveApplyRequest:
                            ClanModeSyncBehavior.Instance?.HandleSharedClanLeaveApplyRequest(data);
                            break;
                        case PacketType.SharedClanLeaveApplyResult:
                            ClanModeSyncBehavior.Instance?.HandleSharedClanLeaveApplyResult(data);
                            break;
                        case PacketType.SharedClanJoinApplyRequest:
                            ClanModeSyncBehavior.Instance?.HandleSharedClanJoinApplyRequest(data);
                            break;
                        case PacketType.SharedClanJoinApplyResult:
                            ClanModeSyncBehavior.Instance?.HandleSharedClanJoinApplyResult(data);
                            break;
                        // Marriage requests and results follow the same raw-byte pattern, each
                        // handled by its own MarriageSyncBehavior method.
                        case PacketType.MarriageActionRequest:
                            MarriageSyncBehavior.Instance?.HandleMarriageActionRequest(data);
                            break;
                        case PacketType.MarriageActionResult:
                            MarriageSyncBehavior.Instance?.HandleMarriageActionResult(data);
                            break;
                        // Tears down everything kept for the remote player. The host relays first,
                        // then each feature behavior is notified, and this class's own ghost and
                        // sequence state are reset last.
                        case PacketType.PlayerDespawn:
                            DiagnosticLog.Write("[NET] Recv PlayerDespawn");
                            if (CoopSession.IsHost)
                            {
                                // The host relays the literal "PlayerDespawn" rather than a
                                // deserialized packet object, since there is no payload decoded
                                // for this type here.
                                PacketDispatcher.GetInstance().Relay(peerId, "PlayerDespawn");
                            }
                            // Each feature behavior drops its state for the remote player. If one
                            // of these calls throws, the catch ends this case early, and the ghost
                            // despawn and the resets below do not run for this packet.
                            ClanModeSyncBehavior.Instance?.HandleRemoteDisconnected();
                            PlayerTradeBehavior.Instance?.HandleRemoteDisconnected();
                            PlayerInteractionBehavior.Instance?.HandleRemoteDisconnected();
                            PvpDuelBehavior.Instance?.HandleRemoteDisconnected();
                            TownWalkaroundSyncBehavior.Instance?.HandleRemoteDisconnected();
                            // Battle presence is cleared in two places, the battle sync behavior
                            // and CoopSubModule, both tagged with the "PlayerDespawn" reason
                            // label.
                            BattleSyncBehavior.Instance?.ClearRemoteAuthorityBattleState("PlayerDespawn");
                            CoopSubModule.ClearRemoteClientBattlePresence("PlayerDespawn");
                            _ghostController.Despawn();
                            // Resetting to 0 lets a reconnecting player's snapshots pass the
                            // sequence check from 1 upward. A snapshot numbered 0 would still be
                            // rejected, because 0 <= 0.
                            _lastAppliedSequence = 0;
                            // Clearing _heroDataSent together with the sequence returns this
                            // class's per-connection state to where it stands before any snapshot
                            // has arrived.
                            _heroDataSent = false;
                            break;
                        // With a null-conditional call the argument list is only evaluated when
                        // Instance is non-null. So when the behavior is absent, the packet is
                        // dropped undecoded and without a log entry, and the same holds for every
                        // case written this way.
                        case PacketType.TownWalkaroundPresence:
                            TownWalkaroundSyncBehavior.Instance?.HandleTownWalkaroundPresence(PacketSerializer.DeserializeTownWalkaroundPresence(data));
                            break;
                        case PacketType.TownWalkaroundPose:
                            TownWalkaroundSyncBehavior.Instance?.HandleTownWalkaroundPose(PacketSerializer.DeserializeTownWalkaroundPose(data));
                            break;
                        case PacketType.TownWalkaroundTimeOfDay:
                            TownWalkaroundSyncBehavior.Instance?.HandleTownWalkaroundTimeOfDay(PacketSerializer.DeserializeTownWalkaroundTimeOfDay(data));
                            break;
                        // Town and village state requests and snapshots go to TownSyncBehavior as
                        // raw bytes. Request and snapshot each have their own handler.
                        case PacketType.TownStateRequest:
                            TownSyncBehavior.Instance?.HandleTownStateRequest(data);
                            break;
                        case PacketType.TownSnapshot:
                            TownSyncBehavior.Instance?.HandleTownSnapshot(data);
                            break;
                        case PacketType.VillageStateRequest:
                            TownSyncBehavior.Instance?.HandleVillageStateRequest(data);
                            break;
                        case PacketType.VillageSnapshot:
                            TownSyncBehavior.Instance?.HandleVillageSnapshot(data);
                            break;
                        // The Client-prefixed raid packets are routed to separate methods from the
                        // plain raid ones, so the two flows stay apart inside RaidSyncBehavior.
                        case PacketType.RaidEventChanged:
                            RaidSyncBehavior.Instance?.HandleRaidEventChanged(data);
                            break;
                        case PacketType.RaidSnapshot:
                            RaidSyncBehavior.Instance?.HandleRaidSnapshot(data);
                            break;
                        case PacketType.ClientRaidEventChanged:
                            RaidSyncBehavior.Instance?.HandleClientRaidEventChanged(data);
                            break;
                        case PacketType.ClientRaidSnapshot:
                            RaidSyncBehavior.Instance?.HandleClientRaidSnapshot(data);
                            break;
                        // Quest availability, conflict and client active-quest packets all go to
                        // QuestSyncBehavior as raw bytes.
                        case PacketType.QuestAvailabilitySnapshot:
                            QuestSyncBehavior.Instance?.HandleQuestSnapshot(data);
                            break;
                        case PacketType.QuestAvailabilityRequest:
                            QuestSyncBehavior.Instance?.HandleQuestRequest(data);
                            break;
                        case PacketType.QuestConflictNotify:
                            QuestSyncBehavior.Instance?.HandleQuestConflict(data);
                            break;
                        case PacketType.ClientActiveQuestSnapshot:
                            QuestSyncBehavior.Instance?.HandleClientQuestSnapshot(data);
                            break;
                        // This case is instrumented. One timestamp is taken before deserializing
                        // and another before applying, so decode cost and apply cost are recorded
                        // separately, and only when the probe is enabled.
                        case PacketType.AiPositionBatch:
                            var aiPositionReceiveTicks = PerfProbe.StartTimestamp();
                            var aiPositionBatch = PacketSerializer.DeserializeAiPositionBatch(data);
                            // A batch whose Parties array is null is counted as 0 parties instead
                            // of throwing, so the probe can still record it.
                            var aiPositionCount = aiPositionBatch.Parties?.Length ?? 0;
                            if (PerfProbe.IsEnabled())
                            {
                                // Decode timing goes into deserializeStats, tagged with the byte
                                // size and, in its detail text, the batch sequence number and
                                // party count.
                                PerfProbe.deserializeStats.Record(
                                    aiPositionReceiveTicks,
                                    aiPositionCount,
                                    "AiPositionBatch",
                                    $"bytes={packetBytes}",
                                    $"seq={aiPositionBatch.SequenceNumber} bytes={packetBytes} parties={aiPositionCount}");
                            }
                            // This timestamp is taken before the behavior null check, so when
                            // AiSyncBehavior is absent the probe records the near-zero time of
                            // skipping the apply.
                            var aiPositionApplyTicks = PerfProbe.StartTimestamp();
                            AiSyncBehavior.Instance?.ApplyBatch(aiPositionBatch);
                            if (PerfProbe.IsEnabled())
                            {
                                // The role label tests client first, then host, and falls back to
                                // "solo" when neither flag is set.
                                PerfProbe.dispatchStats.Record(
                                    aiPositionApplyTicks,
                                    aiPositionCount,
                                    "AiPositionBatch",
                                    CoopSession.IsClient ? "client" : CoopSession.IsHost ? "host" : "solo",
                                    $"seq={aiPositionBatch.SequenceNumber} parties={aiPositionCount}");
                            }
                            break;
                        // Composition batches use the same behavior as positions but have no probe
                        // timing.
                        case PacketType.AiCompositionBatch:
                            AiSyncBehavior.Instance?.ApplyCompositionBatch(PacketSerializer.DeserializeAiCompositionBatch(data));
                            break;
                        // Unlike most cases, a missing runtime is logged as an error rather than
                        // skipped silently. The batch is not deserialized in that branch.
                        case PacketType.PartyMapSyncBatch:
                            if (PartyMapSyncRuntime.Instance != null)
                            {
                                PartyMapSyncRuntime.Instance.ApplyPartyMapSyncBatch(PacketSerializer.DeserializePartyMapSyncBatch(data));
                            }
                            else
                            {
                                DiagnosticLog2.Error("[CLIENT PARTYREWRITE] Drop PartyMapSyncBatch reason=runtime-not-registered");
                            }
                            break;
                        // Host AI event evidence goes to BattleSyncBehavior, not to
                        // AiSyncBehavior.
                        case PacketType.HostAiEventEvidence:
                            BattleSyncBehavior.Instance?.ApplyHostAiEventEvidenceBatch(PacketSerializer.DeserializeHostAiEventEvidence(data));
                            break;
                        // Army snapshot batches, player army intents and the results of those
                        // intents each have their own ArmySyncBehavior handler.
                        case PacketType.ArmyBatch:
                            ArmySyncBehavior.Instance?.ApplyBatch(PacketSerializer.DeserializeArmySnapshot(data));
                            break;
                        case PacketType.PlayerArmyIntent:
                            ArmySyncBehavior.Instance?.HandlePlayerArmyIntent(PacketSerializer.DeserializePlayerArmyIntent(data));
                            break;
                        case PacketType.PlayerArmyResult:
                            ArmySyncBehavior.Instance?.HandlePlayerArmyResult(PacketSerializer.DeserializePlayerArmyResult(data));
                            break;
                        // Ownership changes are decoded here before TownSyncBehavior gets them,
                        // unlike the raw-byte town and village packets above.
                        case PacketType.SettlementOwnerChanged:
                            TownSyncBehavior.Instance?.HandleSettlementOwnerChanged(PacketSerializer.DeserializeSettlementOwnerChanged(data));
                            break;
                        // Siege packets are passed as raw bytes. Request, snapshot, full-sync and
                        // Client-prefixed variants each get a distinct handler.
                        case PacketType.SiegeEventChanged:
                            SiegeSyncBehavior.Instance?.HandleSiegeEventChanged(data);
                            break;
                        case PacketType.SiegeSnapshot:
                            SiegeSyncBehavior.Instance?.HandleSiegeSnapshot(data);
                            break;
                        case PacketType.SiegeStateRequest:
                            SiegeSyncBehavior.Instance?.HandleSiegeStateRequest(data);
                            break;
                        case PacketType.SiegeFullSync:
                            SiegeSyncBehavior.Instance?.HandleSiegeFullSync(data);
                            break;
                        case PacketType.ClientSiegeEventChanged:
                            SiegeSyncBehavior.Instance?.HandleClientSiegeEventChanged(data);
                            break;
                        case PacketType.ClientSiegeSnapshot:
                            SiegeSyncBehavior.Instance?.HandleClientSiegeSnapshot(data);
                            break;
                        // The merged-siege packets cover request, join window, takeover with its
                        // ack, state, leave and aftermath. Each one maps one-to-one onto a
                        // SiegeSyncBehavior method.
                        case PacketType.MergedSiegeRequest:
                            SiegeSyncBehavior.Instance?.HandleMergedSiegeRequest(data);
                            break;
                        case PacketType.SiegeJoinWindow:
                            SiegeSyncBehavior.Instance?.HandleSiegeJoinWindow(data);
                            break;
                        case PacketType.MergedSiegeTakeover:
                            SiegeSyncBehavior.Instance?.HandleMergedSiegeTakeover(data);
                            break;
                        case PacketType.MergedSiegeTakeoverAck:
                            SiegeSyncBehavior.Instance?.HandleMergedSiegeTakeoverAck(data);
                            break;
                        case PacketType.MergedSiegeState:
                            SiegeSyncBehavior.Instance?.HandleMergedSiegeState(data);
                            break;
                        case PacketType.MergedSiegeLeave:
                            SiegeSyncBehavior.Instance?.HandleMergedSiegeLeave(data);
                            break;
                        case PacketType.MergedSiegeAftermath:
                            SiegeSyncBehavior.Instance?.HandleMergedSiegeAftermath(data);
                            break;
                        // A full initial sync is sent only once the session state is Ready. Before
                        // that, only the clan snapshot is forced out, and the log notes that the
                        // full sync waits for the save transfer ack.
                        case PacketType.ClientConnected:
                            if (CoopSession.State == CoopSessionState.Ready)
                            {
                                SendInitialFullSync("client-connected-ready");
                            }
                            else
                            {
                                DiagnosticLog2.Info($"[BT] Deferring initial full sync until save transfer ack state={CoopSession.State}");
                                // The clan snapshot is forced even while the full sync is
                                // deferred, so the newly connected peer gets clan state without
                                // waiting for Ready.
                                ClanModeSyncBehavior.Instance?.ForceSendLocalSnapshot("client-connected");
                            }
                            break;
                        // A single workshop change goes through the same HandleWorkshopPacket
                        // method that the full-sync case below uses for every entry.
                        case PacketType.WorkshopChanged:
                            WorkshopCaravanSyncBehavior.Instance?.HandleWorkshopPacket(PacketSerializer.DeserializeWorkshopPacket(data));
                            break;
                        // A full sync is unpacked into single workshop packets. An empty list does
                        // nothing, while a null Workshops list throws in foreach and is reported
                        // by the catch.
                        case PacketType.WorkshopFullSync:
                            var wfs = PacketSerializer.DeserializeWorkshopFullSync(data);
                            foreach (var ws in wfs.Workshops)
                            {
                                // Instance is read again on each pass, so if it is null every
                                // entry is skipped without being handled.
                                WorkshopCaravanSyncBehavior.Instance?.HandleWorkshopPacket(ws);
                            }
                            break;
                        case PacketType.WorkshopWarehouseRoster:
                            WorkshopCaravanSyncBehavior.Instance?.HandleWorkshopWarehouseRoster(
                                PacketSerializer.DeserializeWorkshopWarehouseRoster(data));
                            break;
                        // Caravan spawn, disband and income each have their own decode-and-handle
                        // pair on WorkshopCaravanSyncBehavior.
                        case PacketType.CaravanSpawned:
                            WorkshopCaravanSyncBehavior.Instance?.HandleCaravanSpawn(PacketSerializer.DeserializeCaravanSpawn(data));
                            break;
                        case PacketType.CaravanDisbanded:
                            WorkshopCaravanSyncBehavior.Instance?.HandleCaravanDisband(PacketSerializer.DeserializeCaravanDisband(data));
                            break;
                        case PacketType.CaravanIncome:
                            WorkshopCaravanSyncBehavior.Instance?.HandleCaravanIncome(PacketSerializer.DeserializeCaravanIncome(data));
                            break;
                        // Client caravan create and disband requests, along with their results and
                        // notifications, are owned by ClientCaravanCreationBehavior rather than
                        // the workshop behavior.
                        case PacketType.ClientCaravanCreateRequest:
                            ClientCaravanCreationBehavior.Instance?.HandleClientCaravanCreateRequest(PacketSerializer.DeserializeClientCaravanCreateRequest(data));
                            break;
                        case PacketType.ClientCaravanCreateResult:
                            ClientCaravanCreationBehavior.Instance?.HandleClientCaravanCreateResult(PacketSerializer.DeserializeClientCaravanCreateResult(data));
                            break;
                        case PacketType.ClientCaravanDisbandRequest:
                            ClientCaravanCreationBehavior.Instance?.HandleClientCaravanDisbandRequest(PacketSerializer.DeserializeClientCaravanDisbandRequest(data));
                            break;
                        case PacketType.ClientCaravanDisbandNotification:
                            ClientCaravanCreationBehavior.Instance?.HandleClientCaravanDisbandNotification(PacketSerializer.DeserializeClientCaravanDisbandNotification(data));
                            break;
                        // War-party packets mirror the caravan ones and add a finance snapshot,
                        // all handled by ClientWarPartyCreationBehavior.
                        case PacketType.ClientWarPartyCreateRequest:
                            ClientWarPartyCreationBehavior.Instance?.HandleClientWarPartyCreateRequest(PacketSerializer.DeserializeClientWarPartyCreateRequest(data));
                            break;
                        case PacketType.ClientWarPartyCreateResult:
                            ClientWarPartyCreationBehavior.Instance?.HandleClientWarPartyCreateResult(PacketSerializer.DeserializeClientWarPartyCreateResult(data));
                            break;
                        case PacketType.ClientWarPartyDisbandRequest:
                            ClientWarPartyCreationBehavior.Instance?.HandleClientWarPartyDisbandRequest(PacketSerializer.DeserializeClientWarPartyDisbandRequest(data));
                            break;
                        case PacketType.ClientWarPartyDisbandNotification:
                            ClientWarPartyCreationBehavior.Instance?.HandleClientWarPartyDisbandNotification(PacketSerializer.DeserializeClientWarPartyDisbandNotification(data));
                            break;
                        case PacketType.ClientWarPartyFinanceSnapshot:
                            ClientWarPartyCreationBehavior.Instance?.HandleClientWarPartyFinanceSnapshot(PacketSerializer.DeserializeClientWarPartyFinanceSnapshot(data));
                            break;
                        // Bandit spawns, full syncs, client-cleared hideouts and hideout
                        // deactivation all go to BanditSyncBehavior, each decoded first.
                        case PacketType.BanditSpawn:
                            BanditSyncBehavior.Instance?.ApplyBanditSpawn(PacketSerializer.DeserializeBanditSpawn(data));
                            break;
                        case PacketType.BanditFullSync:
                            BanditSyncBehavior.Instance?.ApplyBanditFullSync(PacketSerializer.DeserializeBanditFullSync(data));
                            break;
                        case PacketType.ClientHideoutCleared:
                            BanditSyncBehavior.Instance?.HandleClientHideoutCleared(PacketSerializer.DeserializeClientHideoutCleared(data));
                            break;
                        case PacketType.HideoutDeactivated:
                            BanditSyncBehavior.Instance?.ApplyHideoutDeactivated(PacketSerializer.DeserializeHideoutDeactivated(data));
                            break;
                        // The hideout stage handler lives in the SpNativeBattle namespace, so it
                        // is written fully qualified here.
                        case PacketType.HideoutStageSync:
                            BannerlordTogether.SpNativeBattle.HideoutStageSyncBehavior.Instance?.ApplyStage(PacketSerializer.DeserializeHideoutStage(data));
                            break;
                        // Presence, assault request, troop-selection start and ready are the four
                        // HideoutCoopMenuBehavior entry points.
                        case PacketType.HideoutCoopMenuPresence:
                            HideoutCoopMenuBehavior.Instance?.HandleRemotePresence(PacketSerializer.DeserializeHideoutCoopMenuPresence(data));
                            break;
                        case PacketType.HideoutCoopAssaultRequest:
                            HideoutCoopMenuBehavior.Instance?.HandleAssaultRequest(PacketSerializer.DeserializeHideoutCoopAssaultRequest(data));
                            break;
                        case PacketType.HideoutCoopStartTroopSelection:
                            HideoutCoopMenuBehavior.Instance?.HandleStartTroopSelection(PacketSerializer.DeserializeHideoutCoopStartTroopSelection(data));
                            break;
                        case PacketType.HideoutCoopReady:
                            HideoutCoopMenuBehavior.Instance?.HandleReady(PacketSerializer.DeserializeHideoutCoopReady(data));
                            break;
                        case PacketType.HideoutCoopBossBattleSync:
                            // The boss battle sync is applied through a static patch method, so it
                            // runs with no Instance null check.
                            BannerlordTogether.Patches.HideoutCoopBossBattleSyncHostApply.Apply(PacketSerializer.DeserializeHideoutCoopBossBattleSync(data));
                            break;
                        case PacketType.HideoutStealthReinforcementCall:
                            // The reinforcement call decodes into a call type and time pair, which
                            // is unpacked and passed to the static ambush patch handler.
                            var (callType, callTime) = PacketSerializer.DeserializeHideoutStealthReinforcementCall(data);
                            BannerlordTogether.Patches.HideoutAmbushReinforcementSync.HandleClientReinforcementCall(callType, callTime);
                            break;
                        // World party upsert, remove, full sync and full-sync request each decode
                        // and go to WorldPartySyncBehavior.
                        case PacketType.WorldPartyUpsert:
                            WorldPartySyncBehavior.Instance?.HandleWorldPartyUpsert(PacketSerializer.DeserializeWorldPartyUpsert(data));
                            break;
                        case PacketType.WorldPartyRemove:
                            WorldPartySyncBehavior.Instance?.HandleWorldPartyRemove(PacketSerializer.DeserializeWorldPartyRemove(data));
                            break;
                        case PacketType.WorldPartyFullSync:
                            WorldPartySyncBehavior.Instance?.HandleWorldPartyFullSync(PacketSerializer.DeserializeWorldPartyFullSync(data));
                            break;
                        case PacketType.WorldPartyFullSyncRequest:
                            WorldPartySyncBehavior.Instance?.HandleWorldPartyFullSyncRequest(PacketSerializer.DeserializeWorldPartyFullSyncRequest(data));
                            break;
                        // Lord party packets follow the world party pattern, except that the
                        // full-sync request below also carries the sender's id.
                        case PacketType.LordPartyUpsert:
                            LordPartySyncBehavior.Instance?.HandleLordPartyUpsert(PacketSerializer.DeserializeLordPartyUpsert(data));
                            break;
                        case PacketType.LordPartyRemove:
                            LordPartySyncBehavior.Instance?.HandleLordPartyRemove(PacketSerializer.DeserializeLordPartyRemove(data));
                            break;
                        case PacketType.LordPartyFullSync:
                            LordPartySyncBehavior.Instance?.HandleLordPartyFullSync(PacketSerializer.DeserializeLordPartyFullSync(data));
                            break;
                        case PacketType.LordPartyFullSyncRequest:
                            // The requesting peer's id is passed along, so the handler knows which
                            // peer asked for the full sync.
                            LordPartySyncBehavior.Instance?.HandleLordPartyFullSyncRequest(
                                PacketSerializer.DeserializeLordPartyFullSyncRequest(data), peerId);
                            break;
                        case PacketType.GhostComposition:
                            // The composition is decoded before the suppression check. When
                            // suppression holds, it is neither applied to the ghost nor relayed.
                            var composition = PacketSerializer.DeserializeGhostComposition(data);
                            // The "GhostComposition" label tells SpNativeBattleBehavior which
                            // packet kind is asking whether remote roster sync is currently held
                            // back.
                            if (!BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.ShouldSuppressHostTerminalDefeatRemoteRosterSync("GhostComposition"))
                            {
                                _ghostController.ApplyComposition(composition);
                                if (CoopSession.IsHost)
                                {
                                    PacketDispatcher.GetInstance().Relay(peerId, composition);
                                }
                            }
                            break;
                        case PacketType.GhostHeroStats:
                            // Hero stats are applied to the ghost and relayed by the host, with no
                            // sequence or suppression check.
                            var heroStatsPacket = PacketSerializer.DeserializeGhostHeroStats(data);
                            _ghostController.ApplyHeroStatsData(heroStatsPacket);
                            if (CoopSession.IsHost)
                            {
                                PacketDispatcher.GetInstance().Relay(peerId, heroStatsPacket);
                            }
                            break;
                        // Battle start, village pending context, end, encounter hold and request,
                        // result and captivity are decoded and applied through BattleSyncBehavior.
                        case PacketType.BattleStart:
                            BattleSyncBehavior.Instance?.ApplyBattleStart(PacketSerializer.DeserializeBattleStart(data));
                            break;
                        case PacketType.VillageBattlePendingContext:
                            BattleSyncBehavior.Instance?.ApplyVillageBattlePendingContext(PacketSerializer.DeserializeVillageBattlePendingContext(data));
                            break;
                        case PacketType.BattleEnd:
                            BattleSyncBehavior.Instance?.ApplyBattleEnd(PacketSerializer.DeserializeBattleEnd(data));
                            break;
                        case PacketType.EncounterHold:
                            BattleSyncBehavior.Instance?.ApplyEncounterHold(PacketSerializer.DeserializeEncounterHold(data));
                            break;
                        case PacketType.EncounterRequest:
                            BattleSyncBehavior.Instance?.ApplyEncounterRequest(PacketSerializer.DeserializeEncounterRequest(data));
                            break;
                        case PacketType.BattleResult:
                            BattleSyncBehavior.Instance?.ApplyBattleResult(PacketSerializer.DeserializeBattleResult(data));
                            break;
                        case PacketType.HeroCaptivity:
                            BattleSyncBehavior.Instance?.ApplyHeroCaptivity(PacketSerializer.DeserializeHeroCaptivity(data));
                            break;
                        // Merge, takeover and pre-encounter packets use BattleSyncBehavior's
                        // On-prefixed methods rather than Apply-prefixed ones.
                        case PacketType.BattleMergeRequest:
                            BattleSyncBehavior.Instance?.OnBattleMergeRequest(PacketSerializer.DeserializeBattleMergeRequest(data));
                            break;
                        case PacketType.BattleMergeConfirm:
                            BattleSyncBehavior.Instance?.OnBattleMergeConfirm(PacketSerializer.DeserializeBattleMergeConfirm(data));
                            break;
                        case PacketType.BattleMergeDecline:
                            BattleSyncBehavior.Instance?.OnBattleMergeDecline(PacketSerializer.DeserializeBattleMergeDecline(data));
                            break;
                        case PacketType.BattleTakeover:
                            BattleSyncBehavior.Instance?.OnBattleTakeover(PacketSerializer.DeserializeBattleTakeover(data));
                            break;
                        case PacketType.BattleTakeoverAck:
                            BattleSyncBehavior.Instance?.OnBattleTakeoverAck(PacketSerializer.DeserializeBattleTakeoverAck(data));
                            break;
                        case PacketType.BattlePreEncounterTakeover:
                            BattleSyncBehavior.Instance?.OnBattlePreEncounterTakeover(PacketSerializer.DeserializeBattlePreEncounterTakeover(data));
                            break;
                        case PacketType.BattlePreEncounterMergeRequest:
                            BattleSyncBehavior.Instance?.OnBattlePreEncounterMergeRequest(PacketSerializer.DeserializeBattlePreEncounterMergeRequest(data));
                            break;
                        // Client battle join, its ack and abort go to BattleTakeoverManager, a
                        // separate singleton from BattleSyncBehavior.
                        case PacketType.ClientBattleJoin:
                            BattleTakeoverManager.Instance?.HandleClientBattleJoin(PacketSerializer.DeserializeClientBattleJoin(data));
                            break;
                        case PacketType.ClientBattleJoinAck:
                            BattleTakeoverManager.Instance?.HandleClientBattleJoinAck(PacketSerializer.DeserializeClientBattleJoinAck(data));
                            break;
                        case PacketType.ClientBattleJoinAbort:
                            BattleTakeoverManager.Instance?.HandleClientBattleJoinAbort(PacketSerializer.DeserializeClientBattleJoinAbort(data));
                            break;
                        case PacketType.BackgroundTickStatus:
                            // Only a client decodes this packet. On the host it is dequeued and
                            // dropped without being deserialized.
                            if (CoopSession.IsClient)
                            {
                                var (receivedStatus, stateStatus) = PacketSerializer.DeserializeBackgroundTickStatus(data);
                                // Chat output is throttled to at most one message per second. With
                                // a message shown at t=0, the next allowed time is t=1 s, so a
                                // packet at t=0.4 s is not shown and one at t=1.2 s is.
                                if (receivedStatus && DateTime.UtcNow >= _nextBackgroundTickChatUtc)
                                {
                                    InformationManager.DisplayMessage(new InformationMessage($"[BT] Background update from host (state={stateStatus})", Colors.Cyan));
                                    _nextBackgroundTickChatUtc = DateTime.UtcNow.AddSeconds(1);
                                }
                            }
                            break;
                        case PacketType.ClientBattlePresence:
                            // Client battle presence goes to a static CoopSubModule handler, the
                            // same module that the despawn case clears presence on.
                            CoopSubModule.HandleClientBattlePresence(PacketSerializer.DeserializeClientBattlePresence(data));
                            break;
                        case PacketType.KingdomFullSync:
                            // Kingdom full sync and player clan action and renown are passed to
                            // KingdomSyncBehavior as raw bytes.
                            KingdomSyncBehavior.Instance?.HandleKingdomFullSync(data);
                            break;
                        case PacketType.PlayerClanAction:
                            KingdomSyncBehavior.Instance?.HandlePlayerClanAction(data);
                            break;
                        case PacketType.PlayerClanRenown:
                            KingdomSyncBehavior.Instance?.HandlePlayerClanRenown(data);
                            break;
                        case PacketType.PlayerTradeRequest:
                            // Trade request, response, offer, ready, cancel and result are each
                            // decoded and forwarded to their own PlayerTradeBehavior handler.
                            PlayerTradeBehavior.Instance?.HandleTradeRequest(PacketSerializer.DeserializePlayerTradeRequest(data));
                            break;
                        case PacketType.PlayerTradeResponse:
                            PlayerTradeBehavior.Instance?.HandleTradeResponse(PacketSerializer.DeserializePlayerTradeResponse(data));
                            break;
                        case PacketType.PlayerTradeOffer:
                            PlayerTradeBehavior.Instance?.HandleTradeOffer(PacketSerializer.DeserializePlayerTradeOffer(data));
                            break;
                        case PacketType.PlayerTradeReady:
                            PlayerTradeBehavior.Instance?.HandleTradeReady(PacketSerializer.DeserializePlayerTradeReady(data));
                            break;
                        case PacketType.PlayerTradeCancel:
                            PlayerTradeBehavior.Instance?.HandleTradeCancel(PacketSerializer.DeserializePlayerTradeCancel(data));
                            break;
                        case PacketType.PlayerTradeResult:
                            PlayerTradeBehavior.Instance?.HandleTradeResult(PacketSerializer.DeserializePlayerTradeResult(data));
                            break;
                        case PacketType.PlayerInteractionOpen:
                            // The interaction open, ready and cancel packets drive
                            // PlayerInteractionBehavior, which the despawn case also resets.
                            PlayerInteractionBehavior.Instance?.HandleOpen(PacketSerializer.DeserializePlayerInteractionOpen(data));
                            break;
                        case PacketType.PlayerInteractionReady:
                            PlayerInteractionBehavior.Instance?.HandleReady(PacketSerializer.DeserializePlayerInteractionReady(data));
                            break;
                        case PacketType.PlayerInteractionCancel:
                            PlayerInteractionBehavior.Instance?.HandleCancel(PacketSerializer.DeserializePlayerInteractionCancel(data));
                            break;
                        case PacketType.PvpDuelPrepare:
                            // Duel prepare and abort packets go to PvpDuelBehavior, whose remote
                            // state is likewise cleared on despawn.
                            PvpDuelBehavior.Instance?.HandlePrepare(PacketSerializer.DeserializePvpDuelPrepare(data));
                            break;
                        case PacketType.PvpDuelAbort:
                            PvpDuelBehavior.Instance?.HandleAbort(PacketSerializer.DeserializePvpDuelAbort(data));
                            break;
                        case PacketType.PlayerChat:
                            // Chat keeps the sender's peer id alongside the decoded message.
                            PlayerChatBehavior.Instance?.HandlePlayerChat(PacketSerializer.DeserializePlayerChat(data), peerId);
                            break;
                        case PacketType.CraftedItemDefinition:
                            // Crafted item definitions are decoded and passed to
                            // CraftedItemReplicationBehavior.
                            CraftedItemReplicationBehavior.Instance?.HandleCraftedItemDefinition(PacketSerializer.DeserializeCraftedItemDefinition(data));
                            break;
                        case PacketType.PlayerClanInfluence:
                            // Influence, war and peace packets join the other kingdom packets on
                            // KingdomSyncBehavior as raw bytes.
                            KingdomSyncBehavior.Instance?.HandlePlayerClanInfluence(data);
                            break;
                        case PacketType.WarDeclaration:
                            KingdomSyncBehavior.Instance?.HandleWarDeclaration(data);
                            break;
                        case PacketType.PeaceDeclaration:
                            KingdomSyncBehavior.Instance?.HandlePeaceDeclaration(data);
                            break;
                        case PacketType.TestCommand:
                            // Test commands are routed to ClientTestBehavior and test reports to
                            // HostTestBehavior, matching each packet to the behavior on the
                            // receiving role.
                            ClientTestBehavior.Instance?.HandleTestCommand(PacketSerializer.DeserializeTestCommand(data));
                            break;
                        case PacketType.TestReport:
                            HostTestBehavior.Instance?.HandleTestReport(PacketSerializer.DeserializeTestReport(data));
                            break;
                        case PacketType.BattleLinkInit:
                            // Battle link init, abort, ready and mission-ended go to
                            // BattleLinkBehavior. The link result alone is sent to
                            // BattleLinkResultApplier.
                            BannerlordTogether.BattleLink.BattleLinkBehavior.Instance?.HandleBattleLinkInit(PacketSerializer.DeserializeBattleLinkInit(data));
                            break;
                        case PacketType.BattleLinkResult:
                            BannerlordTogether.BattleLink.BattleLinkResultApplier.Instance?.HandleBattleLinkResult(PacketSerializer.DeserializeBattleLinkResult(data));
                            break;
                        case PacketType.BattleLinkAbort:
                            BannerlordTogether.BattleLink.BattleLinkBehavior.Instance?.HandleBattleLinkAbort(PacketSerializer.DeserializeBattleLinkAbort(data));
                            break;
                        case PacketType.BattleLinkReady:
                            BannerlordTogether.BattleLink.BattleLinkBehavior.Instance?.HandleBattleLinkReady(PacketSerializer.DeserializeBattleLinkReady(data));
                            break;
                        case PacketType.BattleLinkMissionEnded:
                            BannerlordTogether.BattleLink.BattleLinkBehavior.Instance?.HandleBattleLinkMissionEnded(PacketSerializer.DeserializeBattleLinkMissionEnded(data));
                            break;
                        case PacketType.SpNativeBattleSceneIdentity:
                            // SpNative battle packets are decoded here and forwarded to
                            // SpNativeBattleBehavior.Instance. Without that instance, none of them
                            // are decoded or handled.
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleSceneIdentity(PacketSerializer.DeserializeSpNativeBattleSceneIdentity(data));
                            break;
                        case PacketType.SpNativeBattleAgentSpawn:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAgentSpawn(PacketSerializer.DeserializeSpNativeBattleAgentSpawn(data));
                            break;
                        case PacketType.SpNativeBattleAgentState:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAgentStateBatch(PacketSerializer.DeserializeSpNativeBattleAgentState(data));
                            break;
                        case PacketType.SpNativeBattleAgentTarget:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAgentTarget(PacketSerializer.DeserializeSpNativeBattleAgentTarget(data));
                            break;
                        case PacketType.SpNativeBattleInput:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleClientInput(PacketSerializer.DeserializeSpNativeBattleInput(data));
                            break;
                        case PacketType.SpNativeBattleAgentHealth:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAgentHealth(PacketSerializer.DeserializeSpNativeBattleAgentHealth(data));
                            break;
                        case PacketType.SpNativeBattleAgentDeath:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAgentDeath(PacketSerializer.DeserializeSpNativeBattleAgentDeath(data));
                            break;
                        case PacketType.SpNativeBattleAbort:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAbort(PacketSerializer.DeserializeSpNativeBattleAbort(data));
                            break;
                        case PacketType.SpNativeBattleResult:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleBattleResult(PacketSerializer.DeserializeSpNativeBattleResult(data));
                            break;
                        case PacketType.SpNativeBattleReward:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleBattleReward(PacketSerializer.DeserializeSpNativeBattleReward(data));
                            break;
                        case PacketType.SpNativeBattleLootDone:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleBattleLootDone(PacketSerializer.DeserializeSpNativeBattleLootDone(data));
                            break;
                        case PacketType.SpNativeBattleOrder:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleBattleOrder(PacketSerializer.DeserializeSpNativeBattleOrder(data));
                            break;
                        case PacketType.SpNativeBattleFormationMembership:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleFormationMembership(PacketSerializer.DeserializeSpNativeBattleFormationMembership(data));
                            break;
                        case PacketType.SpNativeBattleMissileSpawn:
                            // Missile spawn is one of the SpNative packets that also passes the
                            // sender's id. Equipment, combat state, client damage, player down,
                            // mount topology, mount down, peer load state and command assignment
                            // do the same.
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleMissileSpawn(PacketSerializer.DeserializeSpNativeBattleMissileSpawn(data), peerId);
                            break;
                        case PacketType.SpNativeBattleAgentDismount:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAgentDismount(PacketSerializer.DeserializeSpNativeBattleAgentDismount(data));
                            break;
                        case PacketType.SpNativeBattleAgentWielded:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAgentWielded(PacketSerializer.DeserializeSpNativeBattleAgentWielded(data));
                            break;
                        case PacketType.SpNativeBattleAgentEquipmentRemoved:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAgentEquipmentRemoved(PacketSerializer.DeserializeSpNativeBattleAgentEquipmentRemoved(data));
                            break;
                        case PacketType.SpNativeBattleAgentMount:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAgentMount(PacketSerializer.DeserializeSpNativeBattleAgentMount(data));
                            break;
                        case PacketType.SpNativeBattleAgentEvent:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAgentEvents(PacketSerializer.DeserializeSpNativeBattleAgentEventBatch(data));
                            break;
                        case PacketType.SpNativeBattlePlayerEquipmentState:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandlePlayerEquipmentState(PacketSerializer.DeserializeSpNativeBattlePlayerEquipmentState(data), peerId);
                            break;
                        case PacketType.SpNativeBattlePlayerCombatState:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandlePlayerCombatState(PacketSerializer.DeserializeSpNativeBattlePlayerCombatState(data), peerId);
                            break;
                        case PacketType.SpNativeBattleClientDamage:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleClientDamage(PacketSerializer.DeserializeSpNativeBattleClientDamage(data), peerId);
                            break;
                        case PacketType.SpNativeBattleClientPlayerDown:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleClientPlayerDown(PacketSerializer.DeserializeSpNativeBattleClientPlayerDown(data), peerId);
                            break;
                        case PacketType.SpNativeBattlePlayerBlow:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandlePlayerBlow(PacketSerializer.DeserializeSpNativeBattlePlayerBlow(data));
                            break;
                        case PacketType.SpNativeBattlePlayerBlowPresentation:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandlePlayerBlowPresentation(PacketSerializer.DeserializeSpNativeBattlePlayerBlowPresentation(data));
                            break;
                        case PacketType.SpNativeBattleControlledAgentBlow:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleControlledAgentBlow(PacketSerializer.DeserializeSpNativeBattleControlledAgentBlow(data));
                            break;
                        case PacketType.SpNativeBattleAgentMountTopology:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAgentMountTopology(PacketSerializer.DeserializeSpNativeBattleAgentMountTopology(data), peerId);
                            break;
                        case PacketType.SpNativeBattleAgentMountDown:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAgentMountDown(PacketSerializer.DeserializeSpNativeBattleAgentMountDown(data), peerId);
                            break;
                        case PacketType.SpNativeBattleDeploymentReady:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleDeploymentReady(PacketSerializer.DeserializeSpNativeBattleDeploymentReady(data));
                            break;
                        case PacketType.SpNativeBattleDeploymentStart:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleDeploymentStart(PacketSerializer.DeserializeSpNativeBattleDeploymentStart(data));
                            break;
                        case PacketType.SpNativeBattlePeerLoadState:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandlePeerLoadState(PacketSerializer.DeserializeSpNativeBattlePeerLoadState(data), peerId);
                            break;
                        case PacketType.SpNativeBattleSpectatorControlLabel:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleSpectatorControlLabel(PacketSerializer.DeserializeSpNativeBattleSpectatorControlLabel(data));
                            break;
                        case PacketType.SpNativeBattleCommandAssignment:
                            // Decoded before the null check so that, when the behavior is missing,
                            // the log can name the message kind and battle id of the dropped
                            // assignment.
                            var commandAssignment = PacketSerializer.DeserializeSpNativeBattleCommandAssignment(data);
                            var spNativeCommandBehavior = BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance;
                            // Unlike the other SpNative cases, a missing behavior here is logged
                            // rather than skipped silently.
                            if (spNativeCommandBehavior == null)
                            {
                                DiagnosticLog2.Info(
                                    $"[SPNATIVE COMMAND] dropped command assignment packet kind={commandAssignment.MessageKind} " +
                                    $"battleId={commandAssignment.BattleId} reason=spnative-behavior-null");
                            }
                            else
                            {
                                spNativeCommandBehavior.HandleCommandAssignment(commandAssignment, peerId);
                            }
                            break;
                        case PacketType.SpNativeBattleSiegeLadderState:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleSiegeLadderState(PacketSerializer.DeserializeSpNativeBattleSiegeLadderState(data));
                            break;
                        case PacketType.SpNativeBattleSiegeObjectState:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleSiegeObjectState(PacketSerializer.DeserializeSpNativeBattleSiegeObjectState(data));
                            break;
                        case PacketType.SpNativeBattleSiegeDeploymentState:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleSiegeDeploymentState(PacketSerializer.DeserializeSpNativeBattleSiegeDeploymentState(data));
                            break;
                        case PacketType.SpNativeBattleSiegeProjectileSpawn:
                            BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleSiegeProjectileSpawn(PacketSerializer.DeserializeSpNativeBattleSiegeProjectileSpawn(data));
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // The player sees only the exception message in red. The full exception,
                    // packet type and byte length go to the diagnostic log, and the loop then
                    // continues with the next envelope.
                    InformationManager.DisplayMessage(new InformationMessage("[BT] Packet dispatch error: " + ex.Message, Colors.Red));
                    // The type shows as "unknown" when Dispatch itself threw before a type was
                    // stored, and len is the byte count measured before the try.
                    DiagnosticLog.Write($"[NET] Packet dispatch error type={(dispatchedPacketType?.ToString() ?? "unknown")} len={packetBytes} ex={ex}");
                }
            }
        }
    }
}
