/*
 * Tracks and shares battle context around the host's player encounter, with most of its weight on
 * village battles and raids. SetIgnore keeps per-party ignore flags and turns them into campaign
 * ignore durations. Static helpers classify how the main party relates to a map event and test
 * whether a settlement battle window is open on the host. On the host,
 * ProcessHostVillageBattlePendingContext resolves a pending village battle, gives it a context id
 * and broadcasts it as a packet, while ApplyVillageBattlePendingContext on the client stores or
 * clears it. Remote snapshots are mirrored into the _latestRemote fields, and
 * ClearRemoteAuthorityBattleState resets all of them to defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using TaleWorlds.ScreenSystem;
using BannerlordTogether.Network;
using BannerlordTogether.Diagnostics;
using Diagnostics;

namespace BannerlordTogether
{
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Adds or removes one ignore reason for a party and re-applies the combined flags, which
        /// select one of three holds. No flags left ends the ignore now. Only Verified left gives a
        /// peace grace of PeaceGraceHours. Any other mix gives a 99999-hour hold. Example: flags
        /// Verified plus another reason, with that other reason cleared, leave Verified alone and
        /// switch the party from the long hold to the grace window.
        /// </summary>
        private void SetIgnore(MobileParty party, IgnoreReason reason, bool enabled)
        {
            // A null party is ignored without logging or changing state.
            if (party == null) return;
            // A party with no entry starts from None, so clearing a reason on an unknown party
            // lands in the None branch and only re-applies an ignore ending now.
            if (!_ignoreReasons.TryGetValue(party.StringId, out var reasons))
                reasons = IgnoreReason.None;
            var beforeReasons = reasons;
            DiagnosticLog2.Trace($"[TRACE IGNORE] BattleSync.SetIgnore before target={PartyDiagnostics.DescribeParty(party)} " +
                $"reason={reason} enabled={enabled} flagsBefore={beforeReasons} ctx={PartyDiagnostics.DescribeMainPartyState()}");

            // Bitwise update: enabling ORs the reason in, disabling masks it out. Setting a reason
            // that is already present, or clearing one that is absent, leaves the flags unchanged
            // but still re-applies the hold.
            reasons = enabled ? reasons | reason : reasons & ~reason;

            if (reasons == IgnoreReason.None)
            {
                // Both dictionaries drop the party, so the trace below reports the peace expiry as
                // none.
                _ignoreReasons.Remove(party.StringId);
                _peaceGraceExpiry.Remove(party.StringId);
                // Ignoring until the current time ends any earlier hold. A failure from the
                // campaign call is logged and does not undo the dictionary changes above.
                try { party.IgnoreByOtherPartiesTill(CampaignTime.Now); }
                catch (Exception ex) { LogFreezeOperationFailureOnce(party, $"set-ignore:{reason}:clear", ex); }
            }
            else if (reasons == IgnoreReason.Verified)
            {
                _ignoreReasons[party.StringId] = reasons;
                // The grace expiry is stored as well as applied, so the trace below can report its
                // hours and the time left.
                var graceTime = CampaignTime.HoursFromNow(PeaceGraceHours);
                _peaceGraceExpiry[party.StringId] = graceTime;
                try { party.IgnoreByOtherPartiesTill(graceTime); }
                catch (Exception ex) { LogFreezeOperationFailureOnce(party, $"set-ignore:{reason}:peace-grace", ex); }
            }
            else
            {
                _ignoreReasons[party.StringId] = reasons;
                // A long hold replaces any grace window, so a stale grace expiry is removed.
                _peaceGraceExpiry.Remove(party.StringId);
                try { party.IgnoreByOtherPartiesTill(CampaignTime.HoursFromNow(99999f)); }
                catch (Exception ex) { LogFreezeOperationFailureOnce(party, $"set-ignore:{reason}:long-hold", ex); }
            }

            // The peace expiry is read back from the dictionary, so it shows what was stored even
            // when the campaign call above failed.
            string peaceExpiryLog = _peaceGraceExpiry.TryGetValue(party.StringId, out var expiryCheck)
                ? $"{expiryCheck.ToHours:F2}h(rem={expiryCheck.RemainingHoursFromNow:F2}h)" : "none";
            DiagnosticLog2.Trace($"[TRACE IGNORE] BattleSync.SetIgnore after target={PartyDiagnostics.DescribeParty(party)} " +
                $"reason={reason} enabled={enabled} flagsAfter={reasons} peaceExpiry={peaceExpiryLog}");
        }

        /// <summary>
        /// True when the main party is listed directly on the attacker or defender side of the
        /// event. Parties only attached to it or in its army are not counted.
        /// </summary>
        private static bool IsMainPartyDirectMapEventParticipant(MapEvent? mapEvent)
        {
            // With no main party, no event can count it as a participant.
            if (MobileParty.MainParty == null)
            {
                return false;
            }

            return mapEvent.AttackerSide.Parties.Any(party => ReferenceEquals(party.MobileParty, MobileParty.MainParty)) ||
                   mapEvent.DefenderSide.Parties.Any(party => ReferenceEquals(party.MobileParty, MobileParty.MainParty));
        }

        /// <summary>
        /// Broader test than the direct one. It matches when the main party, the party it is
        /// attached to, or a member of its army is in the event, or when any involved party has the
        /// main party attached.
        /// </summary>
        private static bool IsMainPartyAssociatedMapEventParticipant(MapEvent? mapEvent)
        {
            MobileParty? mainParty = MobileParty.MainParty;
            if (mainParty == null)
            {
                return false;
            }

            // Quick checks first: the main party's own event, or the event of the party it is
            // attached to.
            if (ReferenceEquals(mainParty.MapEvent, mapEvent))
            {
                return true;
            }

            if (ReferenceEquals(mainParty.AttachedTo?.MapEvent, mapEvent))
            {
                return true;
            }

            Army? mainArmy = mainParty.Army;
            // Null parties and parties without a mobile party, such as settlement parties, are
            // skipped.
            foreach (PartyBase party in mapEvent.InvolvedParties)
            {
                MobileParty? mobileParty = party?.MobileParty;
                if (mobileParty == null)
                {
                    continue;
                }

                // Any one of these links is enough. The army test only runs when the main party is
                // in an army, so two parties both outside any army are not matched through null.
                if (ReferenceEquals(mobileParty, mainParty)
                    || ReferenceEquals(mobileParty, mainParty.AttachedTo)
                    || (mainArmy != null && ReferenceEquals(mobileParty.Army, mainArmy))
                    || mobileParty.AttachedParties?.Contains(mainParty) == true)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sorts the local player's relation to a map event into one of five BattleSideInfo
        /// results, and the order of checks decides which one. Direct participation gives Start,
        /// association gives End, a client waiting for a merged siege gives Sync, a host with an
        /// active merged siege gives Update, and anything else gives None. Every non-null result
        /// carries the settlement id from GetBattleStartSettlementId.
        /// </summary>
        private static BattleSideInfo ClassifyLocalConflictParticipation(MapEvent? mapEvent)
        {
            if (mapEvent == null)
            {
                return new BattleSideInfo(BattleSide.None, string.Empty, false, false, false);
            }

            var battleSettlementId = GetBattleStartSettlementId(mapEvent);
            // Checked before the associated test because that test also matches the main party
            // itself, so a direct participant would otherwise be reported as End.
            if (IsMainPartyDirectMapEventParticipant(mapEvent))
            {
                return new BattleSideInfo(
                    BattleSide.Start,
                    battleSettlementId,
                    true,
                    true,
                    false);
            }

            if (IsMainPartyAssociatedMapEventParticipant(mapEvent))
            {
                return new BattleSideInfo(
                    BattleSide.End,
                    battleSettlementId,
                    false,
                    true,
                    false);
            }

            // The siege checks need a settlement id. A siege with an empty id falls through to
            // None.
            if (mapEvent.EventType == MapEvent.BattleTypes.Siege
                && !string.IsNullOrEmpty(battleSettlementId))
            {
                SiegeSyncBehavior siegeBehavior = SiegeSyncBehavior.Instance;
                // A missing SiegeSyncBehavior instance makes the null-conditional call yield null,
                // which is not true, so the check counts as not waiting.
                bool waitingForMerged = CoopSession.IsClient && siegeBehavior?.ShouldClientStayWaitingForMergedSiegeAssault(battleSettlementId) == true;
                if (waitingForMerged)
                {
                    // Only this Sync result sets the third flag, and it clears the second.
                    return new BattleSideInfo(
                        BattleSide.Sync,
                        battleSettlementId,
                        false,
                        false,
                        true);
                }

                // The host-side check applies only when the client check did not return. Because a
                // session is either client or host here, the two siege results cannot both apply.
                bool hostMergedSiegeActive = CoopSession.IsHost && siegeBehavior?.IsHostMergedSiegeActive(battleSettlementId) == true;
                if (hostMergedSiegeActive)
                {
                    return new BattleSideInfo(
                        BattleSide.Update,
                        battleSettlementId,
                        false,
                        true,
                        false);
                }
            }

            return new BattleSideInfo(BattleSide.None, battleSettlementId, false, false, false);
        }

        /// <summary>
        /// True when either the host's own window or a remote window is open for this settlement.
        /// Ids are compared ordinally, so case differences do not match.
        /// </summary>
        internal static bool IsHostSettlementBattleWindowActive(string? settlementId)
        {
            if (string.IsNullOrEmpty(settlementId))
            {
                return false;
            }

            if (TryGetHostSettlementBattleWindowSettlementId(out string activeSettlementId) &&
                string.Equals(activeSettlementId, settlementId, StringComparison.Ordinal))
            {
                return true;
            }

            return IsHostRemoteSettlementBattleWindowActive(settlementId);
        }

        /// <summary>
        /// Host-only check that a party belongs to a settlement battle window. The first source is
        /// the host's own player map event, when it is a siege stage at that settlement. The second
        /// is the remote windows tracked by the behavior instance.
        /// </summary>
        internal static bool IsHostSettlementBattleWindowParticipant(string? settlementId, string? partyId)
        {
            if (!CoopSession.IsHost || string.IsNullOrEmpty(settlementId) || string.IsNullOrEmpty(partyId))
            {
                return false;
            }

            MapEvent? localEvent = MapEvent.PlayerMapEvent;
            if (localEvent != null
                && SiegeContextMatcher.IsSiegeStage((int)localEvent.EventType)
                && string.Equals(GetBattleStartSettlementId(localEvent), settlementId, StringComparison.Ordinal)
                && localEvent.InvolvedParties.Any(party => PartyBaseMatchesPartyId(party, partyId)))
            {
                return true;
            }

            // Without a live behavior instance there are no remote windows to scan.
            if (Instance is not { } self)
            {
                return false;
            }

            foreach (var entry in self._hostRemoteSettlementBattleWindows)
            {
                // Entries are matched where the entry value's PartyId equals the settlement id.
                // Membership for each match is then looked up by the entry key.
                if (!string.Equals(entry.Value.PartyId, settlementId, StringComparison.Ordinal))
                {
                    continue;
                }

                if (BattleMembership.GetPartiesOf(entry.Key).Any(id => string.Equals(id, partyId, StringComparison.Ordinal)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Stores the latest remote snapshot field by field and tracks since when the remote player
        /// has been out of battle. Example: snapshots at t0 in battle, t1 out and t2 out leave the
        /// out-of-battle time at t1. A later in-battle snapshot resets it to null.
        /// </summary>
        internal void ObserveRemoteAuthorityBattleState(WorldSnapshot snapshot)
        {
            // The receipt time is taken before the rest is copied, so the out-of-battle start
            // below uses the same timestamp.
            _latestRemoteAuthorityBattleStateReceivedUtc = DateTime.UtcNow;
            _latestRemoteAuthorityPlayerInBattle = snapshot.IsInBattle;
            // The busy reason comes back through an out argument straight into its field, so the
            // flag and its reason always come from the same snapshot.
            _latestRemotePlayerBusyForInteraction = ComputeRemotePlayerInteractionBusy(snapshot, out _latestRemotePlayerBusyForInteractionReason);
            // Null string ids are stored as empty strings, so readers compare against "" rather
            // than null.
            _latestRemoteSnapshotPartyId = snapshot.PartyId ?? "";
            _latestRemoteSnapshotSettlementId = snapshot.CurrentSettlementId ?? "";
            _latestRemoteSnapshotSequence = snapshot.SequenceNumber;
            _latestRemoteSnapshotIsInBattle = snapshot.IsInBattle;
            _latestRemoteSnapshotActiveEncounter = snapshot.ActiveEncounter;
            _latestRemoteSnapshotActiveMapEvent = snapshot.ActiveMapEvent;
            _latestRemoteSnapshotActiveMission = snapshot.ActiveMission;
            _latestRemoteSnapshotActiveConversation = snapshot.ActiveConversation;
            _latestRemoteSnapshotMapStateReady = snapshot.MapStateReady;
            _latestRemoteSnapshotIsCaptive = snapshot.IsCaptive;
            _latestRemoteSnapshotActiveRaidSettlementId = snapshot.ActiveRaidSettlementId ?? "";
            if (snapshot.IsInBattle)
            {
                // Being in battle clears the out-of-battle start, so the next non-battle snapshot
                // starts a fresh interval.
                _latestRemoteAuthorityPlayerOutOfBattleSinceUtc = null;
                return;
            }

            // Only the first non-battle snapshot sets the start. Later ones keep it, so the
            // interval measures continuous time out of battle.
            if (!_latestRemoteAuthorityPlayerOutOfBattleSinceUtc.HasValue)
            {
                _latestRemoteAuthorityPlayerOutOfBattleSinceUtc = _latestRemoteAuthorityBattleStateReceivedUtc;
            }
        }

        /// <summary>
        /// Returns every remote snapshot field to its default. DateTime.MinValue marks that no
        /// snapshot has been received. The source string appears only in the log.
        /// </summary>
        internal void ClearRemoteAuthorityBattleState(string source)
        {
            _latestRemoteAuthorityBattleStateReceivedUtc = DateTime.MinValue;
            _latestRemoteAuthorityPlayerInBattle = false;
            _latestRemotePlayerBusyForInteraction = false;
            _latestRemotePlayerBusyForInteractionReason = "";
            _latestRemoteAuthorityPlayerOutOfBattleSinceUtc = null;
            _latestRemoteSnapshotPartyId = "";
            _latestRemoteSnapshotSettlementId = "";
            _latestRemoteSnapshotSequence = 0;
            _latestRemoteSnapshotIsInBattle = false;
            _latestRemoteSnapshotActiveEncounter = false;
            _latestRemoteSnapshotActiveMapEvent = false;
            _latestRemoteSnapshotActiveMission = false;
            _latestRemoteSnapshotActiveConversation = false;
            _latestRemoteSnapshotMapStateReady = false;
            _latestRemoteSnapshotIsCaptive = false;
            _latestRemoteSnapshotActiveRaidSettlementId = "";
            DiagnosticLog.Write($"[HOST FREEZE WATCHDOG] Cleared remote authority battle state source={source}");
        }

        /// <summary>
        /// Client side of the pending village battle context. An inactive packet clears the stored
        /// context, and an active one replaces it. Hosts return without effect.
        /// </summary>
        internal void ApplyVillageBattlePendingContext(VillageBattlePendingContextPacket packet)
        {
            if (!CoopSession.IsClient)
            {
                return;
            }

            if (!packet.IsActive)
            {
                // A clear is logged only when a context was actually held, so repeated inactive
                // packets stay quiet.
                if (_clientVillageBattlePendingContext.HasValue)
                {
                    DiagnosticLog.Log("[CLIENT VILLAGE BATTLE PENDING] cleared context=" + packet.ContextId + " settlement=" + ValueOrNone(packet.SettlementId));
                }

                _clientVillageBattlePendingContext = null;
                // Resetting the log key makes the next active packet log even when it repeats the
                // last logged context.
                _lastClientVillageBattlePendingLogKey = "";
                return;
            }

            // Null party arrays are replaced with empty ones, so later Length reads on the stored
            // packet, including in the log below, do not throw.
            packet.AttackerParties ??= Array.Empty<BattlePartyRef>();
            packet.DefenderParties ??= Array.Empty<BattlePartyRef>();
            _clientVillageBattlePendingContext = packet;

            string localSettlementId = MobileParty.MainParty?.CurrentSettlement?.StringId ?? "";
            // The local settlement is compared only for logging. The packet is stored whether or
            // not the client is at that settlement.
            bool localMatch = string.Equals(localSettlementId, packet.SettlementId, StringComparison.Ordinal);
            // The log key uses only the fields listed here. Changes to other fields, such as party
            // counts or sequence number, update the stored packet without a new log line.
            string logKey = string.Format(
                "{0}|{1}|{2}|{3}|{4}|{5}",
                packet.ContextId,
                packet.SettlementId,
                localSettlementId,
                packet.GhostAttached,
                packet.AttachDecision,
                packet.AttachBlockedReason);
            if (!string.Equals(_lastClientVillageBattlePendingLogKey, logKey, StringComparison.Ordinal))
            {
                DiagnosticLog.Log("[CLIENT VILLAGE BATTLE PENDING] context=" + packet.ContextId + " " +
                    "settlement=" + ValueOrNone(packet.SettlementId) + " localSettlement=" + ValueOrNone(localSettlementId) + " " +
                    $"atSettlement={localMatch} isRaid={packet.IsRaid} eventType={DescribeBattleStartType(packet.EventType)} " +
                    $"playerSide={((BattleSideEnum)packet.PlayerSide).ToString()} attackers={packet.AttackerParties.Length} defenders={packet.DefenderParties.Length} " +
                    $"ghostAttached={packet.GhostAttached} attachDecision={ValueOrNone(packet.AttachDecision)} " +
                    "blocked=" + ValueOrNone(packet.AttachBlockedReason) + " menu=" + ValueOrNone(packet.HostMenuId));
                _lastClientVillageBattlePendingLogKey = logKey;
            }
        }

        /// <summary>
        /// Host loop step for the pending village battle context, driven by the current time. It
        /// holds still while a battle is running, clears the context when none resolves, and
        /// otherwise assigns a context id and broadcasts the packet. An unchanged packet is
        /// rebroadcast at most once per second.
        /// </summary>
        private void ProcessHostVillageBattlePendingContext(DateTime now)
        {
            if (!CoopSession.IsHost || !CoopSession.IsActive)
            {
                return;
            }

            // While a context is active and a native battle, mission or simulation runs, the
            // context is kept as it is. Neither a clear nor an update is published, so clients
            // keep the context through the fight.
            if (_activeHostVillageBattlePendingContextId != 0 &&
                (CoopSession.InSpNativeBattle || Mission.Current != null || PlayerEncounter.CurrentBattleSimulation != null))
            {
                // The hold key combines the context with the three activity bits, so the hold is
                // logged once per distinct state rather than on every tick.
                string holdKey = _activeHostVillageBattlePendingContextId + "|" +
                                 _activeHostVillageBattlePendingSettlementId + "|" +
                                 (CoopSession.InSpNativeBattle ? "1" : "0") + "|" +
                                 (Mission.Current != null ? "1" : "0") + "|" +
                                 (PlayerEncounter.CurrentBattleSimulation != null ? "1" : "0");
                if (!string.Equals(_lastHostVillageBattlePendingHoldKey, holdKey, StringComparison.Ordinal))
                {
                    DiagnosticLog.Log("[VILLAGE FLOW] Host pending context held during active village mission " +
                                      $"context={_activeHostVillageBattlePendingContextId} " +
                                      "settlement=" + ValueOrNone(_activeHostVillageBattlePendingSettlementId) + " " +
                                      $"activeSpNative={(CoopSession.InSpNativeBattle ? 1 : 0)} " +
                                      $"mission={(Mission.Current != null ? 1 : 0)} " +
                                      $"simulation={(PlayerEncounter.CurrentBattleSimulation != null ? 1 : 0)}");
                    _lastHostVillageBattlePendingHoldKey = holdKey;
                }

                return;
            }

            // With no resolvable village battle, a clear is published, guarded by that method's
            // own check for whether one is needed.
            if (!TryResolveHostPendingVillageBattleContext(out BattleContext context))
            {
                PublishVillageBattlePendingContextClearIfNeeded("no-pending-host-village-battle");
                return;
            }

            // A new context starts when none is active, the map event object changed, or the
            // settlement changed. The same event at the same settlement keeps its id across ticks.
            if (_activeHostVillageBattlePendingContextId == 0 ||
                !ReferenceEquals(_activeHostVillageBattlePendingMapEvent, context.MapEvent) ||
                !string.Equals(_activeHostVillageBattlePendingSettlementId, context.Settlement.StringId, StringComparison.Ordinal))
            {
                // Ids step by 2 from the sequence, so from 0 the first context is 2 and the next
                // is 4.
                _villageBattlePendingContextIdSequence += 2;
                _activeHostVillageBattlePendingContextId = _villageBattlePendingContextIdSequence;
                // Zero means no active context, so if the sequence ever lands on zero it is
                // stepped once more.
                if (_activeHostVillageBattlePendingContextId == 0)
                {
                    _activeHostVillageBattlePendingContextId = _villageBattlePendingContextIdSequence += 2;
                }
                _activeHostVillageBattlePendingMapEvent = context.MapEvent;
                _activeHostVillageBattlePendingSettlementId = context.Settlement.StringId;
                // An empty signature and a MinValue publish time force the new context out on this
                // same tick. The arrival decision key is reset so arrival handling logs again for
                // the new context.
                _lastVillageBattlePendingContextSignature = "";
                _nextVillageBattlePendingContextPublishUtc = DateTime.MinValue;
                _lastHostVillageBattleArrivalDecisionKey = "";
                DiagnosticLog.Log($"[HOST VILLAGE BATTLE PENDING] detected context={_activeHostVillageBattlePendingContextId} " +
                    $"settlement={context.Settlement.StringId} isRaid={context.IsPlayerInvolved} eventType={context.BattleType} " +
                    $"mapEvent={context.MapEvent?.StringId ?? "none"} playerSide={context.Side} " +
                    $"attackers={context.AttackerParties.Length} defenders={context.DefenderParties.Length} " +
                    "menu=" + ValueOrNone(context.SceneName));
            }

            // Each build takes the next packet sequence number, even when the packet is not
            // broadcast below.
            VillageBattlePendingContextPacket packet = BuildVillageBattlePendingContextPacket(context);

            // Arrival handling can modify the packet by reference, so it runs before the
            // signature. Its attach decision then counts as a change.
            TryProcessPendingVillageBattleClientArrival(context, ref packet);

            string signature = BuildVillageBattlePendingContextSignature(packet);
            bool changed = !string.Equals(signature, _lastVillageBattlePendingContextSignature, StringComparison.Ordinal);
            // Example: a publish at 10:00:00.0 sets the next slot to 10:00:01.0. An unchanged tick
            // at 0.5s is skipped, while a changed packet at 0.7s goes out at once and moves the
            // slot to 1.7s.
            if (now >= _nextVillageBattlePendingContextPublishUtc || changed)
            {
                // With no server, the null-conditional skips the broadcast, but the signature and
                // timer still advance.
                CoopSession.Server?.BroadcastRawReliable(PacketSerializer.SerializeVillageBattlePendingContext(packet));
                _lastVillageBattlePendingContextSignature = signature;
                _nextVillageBattlePendingContextPublishUtc = now.AddSeconds(1);
                if (changed)
                {
                    DiagnosticLog.Log($"[HOST VILLAGE BATTLE PENDING] publish context={packet.ContextId} " +
                        $"settlement={packet.SettlementId} seq={packet.SequenceNumber} isRaid={packet.IsRaid} " +
                        $"eventType={DescribeBattleStartType(packet.EventType)} playerSide={((BattleSideEnum)packet.PlayerSide).ToString()} " +
                        $"attackers={packet.AttackerParties.Length} defenders={packet.DefenderParties.Length} " +
                        $"ghostAttached={packet.GhostAttached} attachDecision={ValueOrNone(packet.AttachDecision)} " +
                        "blocked=" + ValueOrNone(packet.AttachBlockedReason));
                }
            }
        }

        /// <summary>
        /// Resolves the host's current village battle into a BattleContext. It fails outside a live
        /// host campaign, without a player encounter, during a simulation or mission, away from a
        /// village, or when either side has no parties. Failures that wait for a map event or hit
        /// an empty side are logged once per distinct key.
        /// </summary>
        private bool TryResolveHostPendingVillageBattleContext(out BattleContext context)
        {
            context = default;
            if (!CoopSession.IsHost || CoopSession.InSpNativeBattle || Campaign.Current == null)
            {
                return false;
            }

            PlayerEncounter? encounter = PlayerEncounter.Current;
            if (encounter == null)
            {
                return false;
            }

            if (PlayerEncounter.CurrentBattleSimulation != null || Mission.Current != null)
            {
                return false;
            }

            // Tries several sources for the map event in order: the encounter battle, the player
            // map event, the main party's event, and the encounter settlement's event.
            MapEvent? mapEvent = PlayerEncounter.Battle
                ?? MapEvent.PlayerMapEvent
                ?? MobileParty.MainParty?.MapEvent
                ?? PlayerEncounter.EncounterSettlement?.Party?.MapEvent;
            // The settlement comes from the map event when the event is at a village, otherwise
            // from the encounter settlement.
            Settlement? settlement = mapEvent?.MapEventSettlement?.IsVillage == true
                ? mapEvent.MapEventSettlement
                : PlayerEncounter.EncounterSettlement;
            if (settlement?.IsVillage != true)
            {
                return false;
            }

            // A forced raid at a village encounter counts as a raid context even before a village
            // map event exists.
            bool rogueForceRaidContext = encounter.ForceRaid && PlayerEncounter.EncounterSettlement?.IsVillage == true;
            // Without a village map event the context cannot be resolved yet. A forced raid only
            // logs that it is waiting. This check also means the map event is non-null from here
            // on.
            if (mapEvent?.MapEventSettlement?.IsVillage != true)
            {
                if (rogueForceRaidContext)
                {
                    string key = (PlayerEncounter.EncounterSettlement?.StringId ?? "none") + "|" +
                                 (Campaign.Current.CurrentMenuContext?.GameMenu?.StringId ?? "none") + "|" +
                                 (MobileParty.MainParty?.MapEvent?.StringId ?? "none") + "|" +
                                 (MapEvent.PlayerMapEvent?.StringId ?? "none");
                    if (!string.Equals(_lastHostVillageBattlePreMapEventKey, key, StringComparison.Ordinal))
                    {
                        DiagnosticLog.Log("[VILLAGE ADMISSION] Host force-raid context waiting for native MapEvent " +
                            $"settlement={PlayerEncounter.EncounterSettlement?.StringId ?? "none"} " +
                            $"menu={ValueOrNone(Campaign.Current.CurrentMenuContext?.GameMenu?.StringId ?? "")} " +
                            $"mainMapEvent={MobileParty.MainParty?.MapEvent?.StringId ?? "none"} " +
                            $"playerMapEvent={MapEvent.PlayerMapEvent?.StringId ?? "none"}");
                        _lastHostVillageBattlePreMapEventKey = key;
                    }
                }

                return false;
            }

            // BuildPartyRefs is applied to each side. A side with no refs makes the context
            // invalid, because a village battle needs parties on both sides.
            BattlePartyRef[] attackerParties = mapEvent != null ? BuildPartyRefs(mapEvent.AttackerSide) : Array.Empty<BattlePartyRef>();
            BattlePartyRef[] defenderParties = mapEvent != null ? BuildPartyRefs(mapEvent.DefenderSide) : Array.Empty<BattlePartyRef>();
            if (mapEvent != null && (attackerParties.Length == 0 || defenderParties.Length == 0))
            {
                string key = mapEvent.StringId + "|" + settlement.StringId + "|" + attackerParties.Length + "|" + defenderParties.Length + "|" + (Campaign.Current.CurrentMenuContext?.GameMenu?.StringId ?? "");
                if (!string.Equals(_lastHostVillageBattleInvalidContextKey, key, StringComparison.Ordinal))
                {
                    DiagnosticLog.Log("[HOST VILLAGE BATTLE PENDING] invalid context ignored " +
                        $"settlement={settlement.StringId} mapEvent={mapEvent.StringId} isRaid={mapEvent.IsRaid} " +
                        $"eventType={mapEvent.EventType} attackers={attackerParties.Length} defenders={defenderParties.Length} " +
                        "menu=" + ValueOrNone(Campaign.Current.CurrentMenuContext?.GameMenu?.StringId ?? ""));
                    _lastHostVillageBattleInvalidContextKey = key;
                }

                return false;
            }

            // IsPlayerInvolved carries the raid flag and SceneName carries the current menu id.
            // The packet builder sends them as IsRaid and HostMenuId.
            context = new BattleContext
            {
                MapEvent = mapEvent,
                Settlement = settlement,
                IsPlayerInvolved = (mapEvent?.IsRaid ?? false) || rogueForceRaidContext,
                BattleType = mapEvent?.EventType ?? default(MapEvent.BattleTypes),
                Side = mapEvent?.PlayerSide ?? BattleSideEnum.None,
                SceneName = Campaign.Current.CurrentMenuContext?.GameMenu?.StringId ?? "",
                AttackerParties = attackerParties,
                DefenderParties = defenderParties
            };
            return true;
        }

        /// <summary>
        /// Turns a resolved context into a wire packet with the next sequence number and the active
        /// context id. The attach decision starts as waiting for client arrival, unless the ghost
        /// party is already in the same map event.
        /// </summary>
        private VillageBattlePendingContextPacket BuildVillageBattlePendingContextPacket(BattleContext context)
        {
            bool ghostAttached = false;
            // The ghost counts as attached only when its party's map event is this exact event
            // object. A ghost in a different event, or no ghost, leaves the flag false.
            MobileParty? ghost = FindGhostParty("");
            if (ghost?.Party?.MapEventSide?.MapEvent != null && ReferenceEquals(ghost.Party.MapEventSide.MapEvent, context.MapEvent))
            {
                ghostAttached = true;
            }

            return new VillageBattlePendingContextPacket
            {
                SequenceNumber = ++_villageBattlePendingPacketSequence,
                IsActive = true,
                ContextId = _activeHostVillageBattlePendingContextId,
                SettlementId = context.Settlement.StringId,
                IsRaid = context.IsPlayerInvolved,
                EventType = (byte)context.BattleType,
                PlayerSide = (byte)context.Side,
                HostMenuId = context.SceneName,
                HostInEncounter = PlayerEncounter.Current != null,
                HostInSimulation = PlayerEncounter.CurrentBattleSimulation != null,
                HostInMission = Mission.Current != null,
                GhostAttached = ghostAttached,
                AttachDecision = ghostAttached ? "already-attached" : "waiting-client-arrival",
                AttachBlockedReason = "",
                AttackerParties = context.AttackerParties ?? Array.Empty<BattlePartyRef>(),
                DefenderParties = context.DefenderParties ?? Array.Empty<BattlePartyRef>()
            };
        }

        /// <summary>
        /// Matches a party by its mobile party id, falling back to its settlement id for settlement
        /// parties. A null party, or one with neither id, never matches a non-null id.
        /// </summary>
        private static bool PartyBaseMatchesPartyId(PartyBase party, string partyId)
        {
            return party != null &&
                   string.Equals(party.MobileParty?.StringId ?? party.Settlement?.StringId, partyId, StringComparison.Ordinal);
        }
    }
}
