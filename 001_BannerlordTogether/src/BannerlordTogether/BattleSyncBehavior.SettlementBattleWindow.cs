/*
 * Host-side bookkeeping for battles anchored to a settlement. It decides whether a remote client's
 * ghost party may join a pending village battle, using the latest stored snapshot of that client's
 * state. It publishes the clearing of that pending village context and tears down the host-side
 * village battle state that goes with it. It also tracks remote sally-out and siege-outside battle
 * windows, and tells the siege behavior to invalidate or release its frozen settlement targets as
 * windows open and close. Party-id helpers turn map event sides or packet party refs into
 * per-battle ordinal sets, which the carry-over selector reads to pick friendly parties for a
 * settlement takeover.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Network;
using BannerlordTogether.Patches;
using BannerlordTogether.UI;
using Diagnostics;
using HarmonyLib;
using Steamworks;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.LinQuick;
using TaleWorlds.MountAndBlade;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.ObjectSystem;
using TaleWorlds.SaveSystem;

namespace BannerlordTogether
{
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Decides whether the remote client's ghost may join the host's pending village battle,
        /// and writes the outcome back into the packet passed by ref (GhostAttached,
        /// AttachDecision, AttachBlockedReason). Logging is suppressed while the decision key is
        /// unchanged.
        /// </summary>
        private void TryProcessPendingVillageBattleClientArrival(BattleContext context, ref VillageBattlePendingContextPacket packet)
        {
            // A snapshot time of DateTime.MinValue means no snapshot has been received, so it
            // never counts as fresh; otherwise it must be no older than
            // RemoteAuthorityBattleStateFreshness.
            bool snapshotFresh = this._latestRemoteAuthorityBattleStateReceivedUtc != DateTime.MinValue &&
                                 DateTime.UtcNow - this._latestRemoteAuthorityBattleStateReceivedUtc <= RemoteAuthorityBattleStateFreshness;
            // The client matches this village if either its snapshot settlement or its active raid
            // settlement equals the context's settlement id.
            bool sameSettlement =
                string.Equals(this._latestRemoteSnapshotSettlementId, context.Settlement.StringId, StringComparison.Ordinal) ||
                string.Equals(this._latestRemoteSnapshotActiveRaidSettlementId, context.Settlement.StringId, StringComparison.Ordinal);
            // Stale or foreign snapshots leave the packet's earlier decision fields untouched and
            // log nothing.
            if (!snapshotFresh || !sameSettlement)
            {
                return;
            }

            // Menu window: the client is ready on the map at this village, with no map event,
            // mission, conversation or captivity.
            bool sameVillageMenuWindow = this._latestRemoteSnapshotMapStateReady &&
                                         !this._latestRemoteSnapshotActiveMapEvent &&
                                         !this._latestRemoteSnapshotActiveMission &&
                                         !this._latestRemoteSnapshotActiveConversation &&
                                         !this._latestRemoteSnapshotIsCaptive;
            // Raid window: unlike the menu window, an active map event is allowed. It needs the
            // host player involved, plus either a raid on this settlement or the client being in
            // battle with an active encounter and map event at once.
            bool sameVillageRaidWindow = context.IsPlayerInvolved &&
                                         this._latestRemoteSnapshotMapStateReady &&
                                         !this._latestRemoteSnapshotActiveMission &&
                                         !this._latestRemoteSnapshotActiveConversation &&
                                         !this._latestRemoteSnapshotIsCaptive &&
                                         (string.Equals(this._latestRemoteSnapshotActiveRaidSettlementId, context.Settlement.StringId, StringComparison.Ordinal) ||
                                          (this._latestRemoteSnapshotIsInBattle &&
                                           this._latestRemoteSnapshotActiveEncounter &&
                                           this._latestRemoteSnapshotActiveMapEvent));
            // Either window lets a client that reports itself busy get past the first check below,
            // so busy state caused by being at this same village does not block the attach.
            bool sameVillageWindow = sameVillageMenuWindow || sameVillageRaidWindow;

            string attachDecision;
            string attachBlockedReason;
            // Checks run in order and the first failure decides. For example, a client in a
            // mission at this village matches neither window, so it is blocked as "client-busy:"
            // plus its reported reason, even if the host map event exists.
            if (this._latestRemotePlayerBusyForInteraction && !sameVillageWindow)
            {
                attachDecision = "blocked";
                attachBlockedReason = "client-busy:" + this._latestRemotePlayerBusyForInteractionReason;
            }
            else if (context.MapEvent == null)
            {
                attachDecision = "blocked";
                attachBlockedReason = "no-host-map-event";
            }
            else if (FindGhostParty("") == null)
            {
                attachDecision = "blocked";
                attachBlockedReason = "no-ghost-party";
            }
            else if (packet.GhostAttached)
            {
                attachDecision = "already-attached";
                attachBlockedReason = string.Empty;
            }
            else
            {
                uint contextId = packet.ContextId;
                // The battle is registered under the packet's context id, and every involved party
                // that has a MobileParty is added before the ghost joins. Parties without a
                // MobileParty are skipped.
                BattleMembership.EnsureBattle(contextId);
                foreach (MobileParty involvedParty in context.MapEvent.InvolvedParties
                    .Select(party => party.MobileParty)
                    .Where(party => party != null))
                {
                    BattleMembership.AddParty(contextId, involvedParty);
                }

                // Maps the host map event to the context id. The clear-time teardown removes this
                // entry only while it still holds the same id.
                this._battleIds[context.MapEvent] = contextId;
                // BattleSideEnum.None is passed as null rather than as a side; any other host side
                // is passed through to the ghost attach.
                if (TryAddGhostToMapEvent(context.MapEvent, contextId, context.Side == BattleSideEnum.None ? (BattleSideEnum?)null : context.Side))
                {
                    packet.GhostAttached = true;
                    // When both windows hold, the raid label wins over the menu label.
                    attachDecision = sameVillageRaidWindow ? "attached-same-village-raid" : sameVillageMenuWindow ? "attached-same-village-menu" : "attached";
                    attachBlockedReason = string.Empty;
                }
                else
                {
                    attachDecision = "blocked";
                    attachBlockedReason = "ghost-attach-failed";
                }
            }

            // Every path past the early return writes these fields, blocked outcomes included.
            packet.AttachDecision = attachDecision;
            packet.AttachBlockedReason = attachBlockedReason;
            // A pipe-joined key such as context 7, snapshot sequence 42, settlement v1, "blocked",
            // "no-ghost-party", False. A new snapshot sequence alone produces a new key and so a
            // new log line.
            string decisionKey = string.Concat(
                packet.ContextId,
                "|",
                this._latestRemoteSnapshotSequence,
                "|",
                context.Settlement.StringId,
                "|",
                attachDecision,
                "|",
                attachBlockedReason,
                "|",
                packet.GhostAttached);
            if (!string.Equals(this._lastHostVillageBattleArrivalDecisionKey, decisionKey, StringComparison.Ordinal))
            {
                DiagnosticLog.Log(
                    "[HOST VILLAGE BATTLE PENDING] client-arrival context=" + packet.ContextId + " " +
                    "clientParty=" + ValueOrNone(this._latestRemoteSnapshotPartyId) + " " +
                    "settlement=" + context.Settlement.StringId + " " +
                    "snapshotSeq=" + this._latestRemoteSnapshotSequence + " " +
                    "busy=" + this._latestRemotePlayerBusyForInteraction + " " +
                    "busyReason=" + ValueOrNone(this._latestRemotePlayerBusyForInteractionReason) + " " +
                    "sameVillageMenu=" + (sameVillageMenuWindow ? 1 : 0) + " " +
                    "sameVillageRaid=" + (sameVillageRaidWindow ? 1 : 0) + " " +
                    "remoteBattle=" + (this._latestRemoteSnapshotIsInBattle ? 1 : 0) + " " +
                    "remoteEncounter=" + (this._latestRemoteSnapshotActiveEncounter ? 1 : 0) + " " +
                    "remoteMapEvent=" + (this._latestRemoteSnapshotActiveMapEvent ? 1 : 0) + " " +
                    "remoteRaid=" + ValueOrNone(this._latestRemoteSnapshotActiveRaidSettlementId) + " " +
                    "remoteMission=" + (this._latestRemoteSnapshotActiveMission ? 1 : 0) + " " +
                    "remoteConversation=" + (this._latestRemoteSnapshotActiveConversation ? 1 : 0) + " " +
                    "remoteCaptive=" + (this._latestRemoteSnapshotIsCaptive ? 1 : 0) + " " +
                    "mapReady=" + (this._latestRemoteSnapshotMapStateReady ? 1 : 0) + " " +
                    "ghostAttached=" + packet.GhostAttached + " " +
                    "decision=" + attachDecision + " " +
                    "blocked=" + ValueOrNone(attachBlockedReason) + " " +
                    "mapEvent=" + (context.MapEvent?.StringId ?? "none"));
                // Stored only after logging. The clear path resets it to empty.
                this._lastHostVillageBattleArrivalDecisionKey = decisionKey;
            }
        }

        /// <summary>
        /// Clears the active pending village context, if one exists, by building an inactive
        /// "cleared" packet, tearing down host state, broadcasting the packet and resetting the
        /// active-context fields. A context id of zero means no context is active.
        /// </summary>
        private void PublishVillageBattlePendingContextClearIfNeeded(string reason)
        {
            if (this._activeHostVillageBattlePendingContextId == 0)
            {
                return;
            }

            // The shared sequence counter is pre-incremented, so the clear packet carries a number
            // above every packet previously built from it. Both party lists are sent empty.
            VillageBattlePendingContextPacket packet = new VillageBattlePendingContextPacket
            {
                SequenceNumber = ++this._villageBattlePendingPacketSequence,
                IsActive = false,
                ContextId = this._activeHostVillageBattlePendingContextId,
                SettlementId = this._activeHostVillageBattlePendingSettlementId,
                AttachDecision = "cleared",
                AttachBlockedReason = reason,
                AttackerParties = Array.Empty<BattlePartyRef>(),
                DefenderParties = Array.Empty<BattlePartyRef>()
            };
            // Teardown runs before the broadcast and before the fields below are reset, so it
            // still sees the stored map event and context id.
            this.CleanupHostVillageBattlePendingContextOnClear(packet.ContextId, this._activeHostVillageBattlePendingMapEvent, reason);
            // With no server the broadcast is skipped, but logging and the field reset below still
            // happen.
            CoopSession.Server?.BroadcastRawReliable(PacketSerializer.SerializeVillageBattlePendingContext(packet));
            DiagnosticLog.Log(
                "[HOST VILLAGE BATTLE PENDING] cleared context=" + packet.ContextId + " " +
                "settlement=" + ValueOrNone(packet.SettlementId) + " " +
                "reason=" + reason);

            // After this reset the guard at the top returns early, so a second call for the same
            // context does nothing.
            this._activeHostVillageBattlePendingContextId = 0;
            this._activeHostVillageBattlePendingSettlementId = string.Empty;
            this._activeHostVillageBattlePendingMapEvent = null;
            this._nextVillageBattlePendingContextPublishUtc = DateTime.MinValue;
            this._lastVillageBattlePendingContextSignature = string.Empty;
            this._lastHostVillageBattleArrivalDecisionKey = string.Empty;
        }

        /// <summary>
        /// Tears down host-side village battle anchoring once the authority's pending village map event is gone.
        /// Called from PublishVillageBattlePendingContextClearIfNeeded BEFORE the clear packet broadcast.
        /// </summary>
        private void CleanupHostVillageBattlePendingContextOnClear(uint contextId, MapEvent mapEvent, string reason)
        {
            // Teardown needs host role, a non-zero context id and a map event to match against.
            if (!CoopSession.IsHost || contextId == 0 || mapEvent == null)
            {
                return;
            }

            // Defer the whole teardown while host engine battle state is still active
            // (native battle or BattleSimulation).
            if (CoopSession.InSpNativeBattle ||
                Mission.Current != null ||
                PlayerEncounter.CurrentBattleSimulation != null)
            {
                // Returning here skips every removal below. The caller still broadcasts the clear
                // and resets its pending-context fields afterwards.
                DiagnosticLog.Log(
                    "[HOST VILLAGE BATTLE PENDING] teardown deferred context=" + contextId + " " +
                    "reason=" + reason + " activeSpNative=" + CoopSession.InSpNativeBattle + " " +
                    "mission=" + (Mission.Current != null ? 1 : 0) + " " +
                    "simulation=" + (PlayerEncounter.CurrentBattleSimulation != null ? 1 : 0));
                return;
            }

            bool removedBattleId = false;
            // The id mapping is removed only while it still points at this context, so a map event
            // re-registered under another battle id keeps that mapping.
            if (this._battleIds.TryGetValue(mapEvent, out uint trackedId) && trackedId == contextId)
            {
                removedBattleId = this._battleIds.Remove(mapEvent);
            }

            // Removing keys that are absent is a no-op. The returned flags only feed the summary
            // log.
            bool removedPendingStart = this._pendingLocalBattleStarts.Remove(mapEvent);
            this._pendingDecisionBubbles.Remove(mapEvent);
            bool removedPending = this._pending.Remove(contextId);

            bool endedTracker = false;
            // The membership tracker is ended only if it still lists this battle.
            if (BattleMembership.AllBattles().Contains(contextId))
            {
                BattleMembership.RemoveBattle(contextId);
                endedTracker = true;
            }

            bool clearedMerged = false;
            // Merged-client state is cleared only when the client is merged into this same battle,
            // so other merged battles stay intact.
            if (this._mergedClientParticipating && this._mergedClientBattleId == contextId)
            {
                this.ClearMergedClientBattleState();
                clearedMerged = true;
            }

            bool detachedGhost = false;
            MobileParty ghostParty = FindGhostParty("");
            // The ghost is detached only when its map event side belongs to this map event. A
            // missing ghost, or one in another battle, leaves the null-conditional chain unequal
            // and is untouched.
            if (ghostParty?.Party?.MapEventSide?.MapEvent == mapEvent)
            {
                try
                {
                    // Clears the side, holds movement and marks the visual dirty. A failure is
                    // logged instead of being thrown into the host's battle-end flow.
                    ghostParty.Party.MapEventSide = null;
                    ghostParty.SetMoveModeHold();
                    ghostParty.Party.SetVisualAsDirty();
                    detachedGhost = true;
                }
                catch (Exception ex) // defensive: never break the host's native village battle end
                {
                    DiagnosticLog.Log(
                        "[HOST VILLAGE BATTLE PENDING] ghost detach failed context=" + contextId + " " +
                        "reason=" + reason + " ghost=" + ghostParty.StringId + " " +
                        "ex=" + ex.GetType().Name + ": " + ex.Message);
                }
            }

            // One summary line records which of the steps above actually changed state.
            DiagnosticLog.Log(
                "[HOST VILLAGE BATTLE PENDING] teardown context=" + contextId + " " +
                "reason=" + reason + " mapEvent=" + mapEvent.StringId + " " +
                "eventType=" + mapEvent.EventType + " finalized=" + mapEvent.IsFinalized + " " +
                "removedBattleId=" + removedBattleId + " removedPendingStart=" + removedPendingStart + " " +
                "removedPending=" + removedPending + " endedTracker=" + endedTracker + " " +
                "clearedMerged=" + clearedMerged + " detachedGhost=" + detachedGhost);
        }

        /// <summary>
        /// Builds a change-detection string from the packet: flags become 1 or 0, numbers are
        /// formatted with the invariant culture, and null strings become empty. The party lists
        /// contribute only their lengths, so swapping parties while keeping the counts yields the
        /// same signature.
        /// </summary>
        private static string BuildVillageBattlePendingContextSignature(VillageBattlePendingContextPacket packet)
        {
            return string.Join("|", new[]
            {
                packet.IsActive ? "1" : "0",
                packet.ContextId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                packet.SettlementId ?? string.Empty,
                packet.IsRaid ? "1" : "0",
                packet.EventType.ToString(System.Globalization.CultureInfo.InvariantCulture),
                packet.PlayerSide.ToString(System.Globalization.CultureInfo.InvariantCulture),
                packet.HostMenuId ?? string.Empty,
                packet.GhostAttached ? "1" : "0",
                packet.AttachDecision ?? string.Empty,
                packet.AttachBlockedReason ?? string.Empty,
                (packet.AttackerParties?.Length ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture),
                (packet.DefenderParties?.Length ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture)
            });
        }

        /// <summary>
        /// Classifies the remote player as busy from the snapshot. Checks run in a fixed order and
        /// the first hit supplies the reason; for example, a snapshot that is both in battle and
        /// captive reports the battle reason. A map that is not ready counts as busy even when
        /// every other flag is false. Only a snapshot that passes every check returns false with an
        /// empty reason.
        /// </summary>
        private static bool ComputeRemotePlayerInteractionBusy(WorldSnapshot snapshot, out string reason)
        {
            if (snapshot.IsInBattle || snapshot.ActiveEncounter)
            {
                reason = "other player is in battle or an encounter";
                return true;
            }

            if (snapshot.ActiveMapEvent)
            {
                reason = "other player is in a map event";
                return true;
            }

            if (snapshot.ActiveMission)
            {
                reason = "other player is in a mission";
                return true;
            }

            if (snapshot.ActiveConversation)
            {
                reason = "other player is in dialog";
                return true;
            }

            if (!snapshot.MapStateReady)
            {
                reason = "other player is not idle on the campaign map";
                return true;
            }

            if (snapshot.IsCaptive)
            {
                reason = "other player is captive";
                return true;
            }

            reason = string.Empty;
            return false;
        }

        /// <summary>
        /// Succeeds only on the host, while the local player's map event is a siege stage and a
        /// settlement id can be resolved for it. On every failure the out value is an empty string.
        /// </summary>
        internal static bool TryGetHostSettlementBattleWindowSettlementId(out string settlementId)
        {
            settlementId = string.Empty;
            if (!CoopSession.IsHost)
            {
                return false;
            }

            MapEvent battleEvent = MapEvent.PlayerMapEvent;
            if (battleEvent == null || !SiegeContextMatcher.IsSiegeStage((int)battleEvent.EventType))
            {
                return false;
            }

            settlementId = GetBattleStartSettlementId(battleEvent);
            return !string.IsNullOrEmpty(settlementId);
        }

        /// <summary>
        /// Reads through the static Instance and returns false when there is none. A window's
        /// PartyId holds the settlement id stored by TryActivateHostRemoteSettlementBattleWindow,
        /// not a party id.
        /// </summary>
        private static bool IsHostRemoteSettlementBattleWindowActive(string settlementId)
        {
            if (!CoopSession.IsHost || string.IsNullOrEmpty(settlementId))
            {
                return false;
            }

            BattleSyncBehavior instance = BattleSyncBehavior.Instance;
            return instance != null &&
                   instance._hostRemoteSettlementBattleWindows.Values
                       .Any(window => string.Equals(window.PartyId, settlementId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Records a window for client-originated SallyOut or SiegeOutside battles that can be tied
        /// to a settlement. Host-authority packets are ignored. Repeated packets for the same
        /// battle id overwrite the record, refreshing its timestamp and source, but only the first
        /// is logged.
        /// </summary>
        private void TryActivateHostRemoteSettlementBattleWindow(BattleStartPacket packet, string source)
        {
            if (!CoopSession.IsHost || packet.IsHostAuthority)
            {
                return;
            }

            if (!IsRemoteSettlementFieldBattleType(packet.BattleType))
            {
                return;
            }

            string settlementId = GetBattleStartPacketSettlementId(packet);
            if (string.IsNullOrEmpty(settlementId))
            {
                DiagnosticLog.Log(
                    "[SIEGE] Host: skipped remote settlement battle window battleId=" + packet.BattleId + " " +
                    "type=" + DescribeBattleStartType(packet.BattleType) + " reason=missing-settlement " +
                    "source=" + source);
                return;
            }

            bool firstWindow = !this._hostRemoteSettlementBattleWindows.ContainsKey(packet.BattleId);
            // BattleRecord is reused here: PartyId carries the settlement id and Side carries the
            // raw battle type byte.
            this._hostRemoteSettlementBattleWindows[packet.BattleId] = new BattleRecord
            {
                BattleId = packet.BattleId,
                PartyId = settlementId,
                Side = packet.BattleType,
                Timestamp = DateTime.UtcNow,
                Label = source
            };

            if (firstWindow)
            {
                DiagnosticLog.Log(
                    "[SIEGE] Host: activated remote settlement battle window settlement=" + settlementId + " " +
                    "battleId=" + packet.BattleId + " type=" + DescribeBattleStartType(packet.BattleType) +
                    " source=" + source);
            }

            // Invalidation runs on every activation, refreshes included, not only for the first
            // window.
            SiegeSyncBehavior.Instance?.InvalidateHostFrozenSettlementTargets(
                settlementId,
                "RemoteSettlementBattleWindow:" + source + ":battleId=" + packet.BattleId);
        }

        /// <summary>
        /// Unknown battle ids are ignored. Otherwise the window is removed and logged, and the
        /// siege behavior may release the settlement's invalidation state if the settlement is no
        /// longer frozen.
        /// </summary>
        private void ClearHostRemoteSettlementBattleWindow(uint battleId, string reason)
        {
            if (!CoopSession.IsHost)
            {
                return;
            }

            if (!this._hostRemoteSettlementBattleWindows.TryGetValue(battleId, out BattleRecord window))
            {
                return;
            }

            this._hostRemoteSettlementBattleWindows.Remove(battleId);
            DiagnosticLog.Log(
                "[SIEGE] Host: cleared remote settlement battle window settlement=" + window.PartyId + " " +
                "battleId=" + battleId + " type=" + DescribeBattleStartType(window.Side) +
                " reason=" + reason);

            SiegeSyncBehavior.Instance?.ReleaseHostFrozenSettlementInvalidationStateIfUnfrozen(
                window.PartyId,
                "RemoteSettlementBattleWindowClear:" + reason);
        }

        /// <summary>
        /// The raw byte is cast without validation. Any value other than SallyOut or SiegeOutside,
        /// undefined values included, returns false.
        /// </summary>
        private static bool IsRemoteSettlementFieldBattleType(byte battleType)
        {
            MapEvent.BattleTypes resolved = (MapEvent.BattleTypes)battleType;
            return resolved == MapEvent.BattleTypes.SallyOut ||
                   resolved == MapEvent.BattleTypes.SiegeOutside;
        }

        /// <summary>
        /// An explicit settlement id in the packet wins. Otherwise each party id, attackers first
        /// and then defenders, is looked up among the campaign's mobile parties. The first party
        /// whose current settlement, besieger camp target or besieged settlement yields a non-empty
        /// id decides.
        /// </summary>
        private static string GetBattleStartPacketSettlementId(BattleStartPacket packet)
        {
            string settlementId = packet.SettlementId ?? string.Empty;
            if (!string.IsNullOrEmpty(settlementId))
            {
                return settlementId;
            }

            foreach (string partyId in GetPacketPartyIds(packet))
            {
                // With no current campaign the lookup yields null, and that party contributes an
                // empty id.
                MobileParty party = Campaign.Current?.MobileParties
                    ?.FirstOrDefault(candidate => string.Equals(candidate.StringId, partyId, StringComparison.Ordinal));
                settlementId = party?.CurrentSettlement?.StringId ??
                               party?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ??
                               party?.BesiegedSettlement?.StringId ??
                               string.Empty;
                if (!string.IsNullOrEmpty(settlementId))
                {
                    return settlementId;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Converts one map event side into packet refs, tagging each ref with the side's
        /// MissionSide as a byte. Parties without a MobileParty are skipped, and a null side gives
        /// an empty array.
        /// </summary>
        private static BattlePartyRef[] BuildPartyRefs(MapEventSide side)
        {
            if (side == null)
            {
                return Array.Empty<BattlePartyRef>();
            }

            List<BattlePartyRef> refs = new List<BattlePartyRef>();
            foreach (MapEventParty mapParty in side.Parties)
            {
                MobileParty mobileParty = mapParty.Party?.MobileParty;
                if (mobileParty != null)
                {
                    refs.Add(BuildPartyRef(mobileParty, (byte)side.MissionSide));
                }
            }

            return refs.ToArray();
        }

        /// <summary>
        /// Host only. Asks the bandit sync behavior to announce every mobile party on both sides,
        /// tagging the reason with the battle id.
        /// </summary>
        private static void EnsureHostDisposableBattlePartiesAnnounced(MapEvent mapEvent, uint battleId, string reason)
        {
            if (!CoopSession.IsHost || mapEvent == null)
            {
                return;
            }

            EnsureHostDisposableBattleSidePartiesAnnounced(mapEvent.AttackerSide, battleId, reason);
            EnsureHostDisposableBattleSidePartiesAnnounced(mapEvent.DefenderSide, battleId, reason);
        }

        private static void EnsureHostDisposableBattleSidePartiesAnnounced(MapEventSide side, uint battleId, string reason)
        {
            if (side?.Parties == null)
            {
                return;
            }

            foreach (MapEventParty mapParty in side.Parties)
            {
                MobileParty party = mapParty.Party?.MobileParty;
                if (party == null)
                {
                    continue;
                }

                BanditSyncBehavior.Instance?.EnsureHostPartyAnnounced(party, reason + ":" + battleId, true);
            }
        }

        /// <summary>
        /// Resolves the settlement a battle belongs to. The map event's own settlement is
        /// preferred; otherwise, for siege stages only, involved parties are scanned in the same
        /// order of fallbacks as the packet variant. The player's siege event is the last resort. A
        /// non-siege event without a settlement yields an empty string.
        /// </summary>
        private static string GetBattleStartSettlementId(MapEvent mapEvent)
        {
            if (mapEvent == null)
            {
                return string.Empty;
            }

            string settlementId = mapEvent.MapEventSettlement?.StringId ?? string.Empty;
            if (!string.IsNullOrEmpty(settlementId))
            {
                return settlementId;
            }

            if (!SiegeContextMatcher.IsSiegeStage((int)mapEvent.EventType))
            {
                return string.Empty;
            }

            foreach (PartyBase party in mapEvent.InvolvedParties)
            {
                MobileParty mobileParty = party?.MobileParty;
                settlementId = mobileParty?.CurrentSettlement?.StringId ??
                               mobileParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ??
                               mobileParty?.BesiegedSettlement?.StringId ??
                               string.Empty;
                if (!string.IsNullOrEmpty(settlementId))
                {
                    return settlementId;
                }
            }

            return PlayerSiege.PlayerSiegeEvent?.BesiegedSettlement?.StringId ?? string.Empty;
        }

        /// <summary>
        /// Defined battle types print their enum name; an undefined byte prints its number instead.
        /// </summary>
        private static string DescribeBattleStartType(byte battleType)
        {
            MapEvent.BattleTypes resolved = (MapEvent.BattleTypes)battleType;
            return Enum.IsDefined(typeof(MapEvent.BattleTypes), resolved) ? resolved.ToString() : battleType.ToString();
        }

        /// <summary>
        /// Yields attacker ids, then defender ids. A null array contributes nothing.
        /// </summary>
        private static IEnumerable<string> GetPacketPartyIds(BattleStartPacket packet)
        {
            if (packet.AttackerParties != null)
            {
                foreach (BattlePartyRef reference in packet.AttackerParties)
                {
                    // A ref without a party id yields an empty id instead of being dropped, keeping one entry per
                    // reference.
                    yield return reference.PartyId ?? string.Empty;
                }
            }

            if (packet.DefenderParties != null)
            {
                foreach (BattlePartyRef reference in packet.DefenderParties)
                {
                    yield return reference.PartyId ?? string.Empty;
                }
            }
        }

        /// <summary>
        /// A null array is treated as empty. Ids are yielded in array order.
        /// </summary>
        private static IEnumerable<string> GetPacketPartyIds(BattlePartyRef[] refs)
        {
            foreach (BattlePartyRef reference in refs ?? Array.Empty<BattlePartyRef>())
            {
                yield return reference.PartyId ?? string.Empty;
            }
        }

        /// <summary>
        /// Replaces both side sets for the battle. Duplicate ids collapse under ordinal comparison,
        /// and an empty id from a ref without one is kept in the set.
        /// </summary>
        private void StoreBattleSidePartyIds(uint battleId, BattlePartyRef[] attackers, BattlePartyRef[] defenders)
        {
            this._battleAttackerPartyIds[battleId] = GetPacketPartyIds(attackers)
                .ToHashSet(StringComparer.Ordinal);
            this._battleDefenderPartyIds[battleId] = GetPacketPartyIds(defenders)
                .ToHashSet(StringComparer.Ordinal);
        }

        /// <summary>
        /// A null map event leaves any existing sets for the battle unchanged. Parties without a
        /// MobileParty add an empty id.
        /// </summary>
        private void StoreBattleSidePartyIds(uint battleId, MapEvent mapEvent)
        {
            if (mapEvent == null)
            {
                return;
            }

            this._battleAttackerPartyIds[battleId] = GetMapEventPartyIds(mapEvent.AttackerSide)
                .ToHashSet(StringComparer.Ordinal);
            this._battleDefenderPartyIds[battleId] = GetMapEventPartyIds(mapEvent.DefenderSide)
                .ToHashSet(StringComparer.Ordinal);
        }

        /// <summary>
        /// Returns a missing or null set as an empty array. Empty ids are filtered out and the rest
        /// are sorted ordinally, so output order does not depend on hash set order.
        /// </summary>
        private static string[] GetStoredBattleSidePartyIds(Dictionary<uint, HashSet<string>> sideIdsByBattleId, uint battleId)
        {
            if (!sideIdsByBattleId.TryGetValue(battleId, out HashSet<string> ids) || ids == null)
            {
                return Array.Empty<string>();
            }

            return ids.Where(id => !string.IsNullOrEmpty(id))
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// Yields one id per party, using an empty string for a party without a MobileParty.
        /// </summary>
        private static IEnumerable<string> GetMapEventPartyIds(MapEventSide side)
        {
            if (side?.Parties == null)
            {
                yield break;
            }

            foreach (MapEventParty mapParty in side.Parties)
            {
                yield return mapParty.Party?.MobileParty?.StringId ?? string.Empty;
            }
        }

        /// <summary>
        /// Returns no ids unless a player party id is stored for the battle. Missing side sets are
        /// passed as null. The settlement anchor counts only when a non-empty settlement id is
        /// stored, and the selector also receives the session's ghost party ids.
        /// </summary>
        private string[] GetRemoteBattleFriendlyCarryOverPartyIds(uint battleId)
        {
            if (!this._battlePlayerPartyIds.TryGetValue(battleId, out string localPlayerId) ||
                string.IsNullOrEmpty(localPlayerId))
            {
                return Array.Empty<string>();
            }

            HashSet<string> attackerIds = this._battleAttackerPartyIds.TryGetValue(battleId, out HashSet<string> attackers)
                ? attackers
                : null;
            HashSet<string> defenderIds = this._battleDefenderPartyIds.TryGetValue(battleId, out HashSet<string> defenders)
                ? defenders
                : null;
            // When missing, TryGetValue leaves the anchor enemy id null, which the selector
            // receives as-is.
            this._pendingTakeoverEnemyPartyIds.TryGetValue(battleId, out string settlementAnchorEnemyId);
            bool hasSettlementAnchor = this._clientTakeoverSettlementIds.TryGetValue(battleId, out string settlementId) &&
                                        !string.IsNullOrEmpty(settlementId);

            string[] friendlyIds = CarryOverSelector.GetSameSideFriendlyCarryOverPartyIds(
                localPlayerId,
                attackerIds,
                defenderIds,
                settlementAnchorEnemyId,
                hasSettlementAnchor,
                CoopSession.GhostPartyIds);
            // Logged only when ids were selected, an anchor enemy is known, and the local player
            // appears in neither stored side set.
            if (friendlyIds.Length > 0 && !string.IsNullOrEmpty(settlementAnchorEnemyId) &&
                attackerIds?.Contains(localPlayerId) != true &&
                defenderIds?.Contains(localPlayerId) != true)
            {
                DiagnosticLog.Log(
                    "[HOST MERGE] CarryOverSideSelection battleId=" + battleId + " " +
                    "mode=" + (hasSettlementAnchor ? "settlement-anchor-side" : "opposite-anchor-side") + " " +
                    "settlement=" + (settlementId ?? string.Empty) + " " +
                    "anchor=" + settlementAnchorEnemyId + " " +
                    "count=" + friendlyIds.Length);
            }

            return friendlyIds;
        }

        /// <summary>
        /// Runs the same carry-over selection on caller-supplied inputs. It temporarily writes them
        /// into the five per-battle dictionaries under battleId, then restores the prior entries in
        /// the finally block, even if the selection throws. Unlike StoreBattleSidePartyIds, empty
        /// ids are filtered out of the side sets here.
        /// </summary>
        internal string[] DiagnoseSettlementTakeoverFriendlyCarryOver(
            uint battleId,
            string playerPartyId,
            string settlementId,
            string mainEnemyPartyId,
            IEnumerable<string> attackerPartyIds,
            IEnumerable<string> defenderPartyIds)
        {
            // Presence and prior values are captured before any overwrite, so each key can be put
            // back or removed afterwards.
            bool hadPlayer = this._battlePlayerPartyIds.TryGetValue(battleId, out string oldPlayer);
            bool hadAttackers = this._battleAttackerPartyIds.TryGetValue(battleId, out HashSet<string> oldAttackers);
            bool hadDefenders = this._battleDefenderPartyIds.TryGetValue(battleId, out HashSet<string> oldDefenders);
            bool hadEnemy = this._pendingTakeoverEnemyPartyIds.TryGetValue(battleId, out string oldEnemy);
            bool hadSettlement = this._clientTakeoverSettlementIds.TryGetValue(battleId, out string oldSettlement);

            try
            {
                this._battlePlayerPartyIds[battleId] = playerPartyId ?? string.Empty;
                this._battleAttackerPartyIds[battleId] = (attackerPartyIds ?? Enumerable.Empty<string>())
                    .Where(id => !string.IsNullOrEmpty(id))
                    .ToHashSet(StringComparer.Ordinal);
                this._battleDefenderPartyIds[battleId] = (defenderPartyIds ?? Enumerable.Empty<string>())
                    .Where(id => !string.IsNullOrEmpty(id))
                    .ToHashSet(StringComparer.Ordinal);
                this._pendingTakeoverEnemyPartyIds[battleId] = mainEnemyPartyId ?? string.Empty;
                this._clientTakeoverSettlementIds[battleId] = settlementId ?? string.Empty;
                return this.GetRemoteBattleFriendlyCarryOverPartyIds(battleId);
            }
            finally
            {
                // Keys that existed get their old values back, null ones included; keys this call
                // added are removed, leaving the dictionaries as they were found.
                if (hadPlayer)
                {
                    this._battlePlayerPartyIds[battleId] = oldPlayer;
                }
                else
                {
                    this._battlePlayerPartyIds.Remove(battleId);
                }

                if (hadAttackers)
                {
                    this._battleAttackerPartyIds[battleId] = oldAttackers;
                }
                else
                {
                    this._battleAttackerPartyIds.Remove(battleId);
                }

                if (hadDefenders)
                {
                    this._battleDefenderPartyIds[battleId] = oldDefenders;
                }
                else
                {
                    this._battleDefenderPartyIds.Remove(battleId);
                }

                if (hadEnemy)
                {
                    this._pendingTakeoverEnemyPartyIds[battleId] = oldEnemy;
                }
                else
                {
                    this._pendingTakeoverEnemyPartyIds.Remove(battleId);
                }

                if (hadSettlement)
                {
                    this._clientTakeoverSettlementIds[battleId] = oldSettlement;
                }
                else
                {
                    this._clientTakeoverSettlementIds.Remove(battleId);
                }
            }
        }
    }
}
