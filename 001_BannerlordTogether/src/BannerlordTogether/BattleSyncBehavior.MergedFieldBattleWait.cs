/*
 * Runs the client's deferred party cleanup queue, builds battle result packets, sends battle
 * packets on the ordered channel, and drives the client's merged field battle wait panel.
 * ProcessClientDeferredCleanup walks _clientDeferredCleanup by party id and waits while the party
 * is still in a map event until its force age passes. It then asks DeferredCleanupPolicy to hold,
 * drop or force, and applies the entry's cleanup flags in a fixed order. BuildBattleResult gathers
 * surviving troops for both sides and, on the host, folds the merged client's ghost data into the
 * packet and resets that merge state. The wait panel is armed by
 * BeginClientMergedFieldBattleWaitPanel, checked on each tick for timeout and cancel signals, and
 * reset by ClearClientMergedFieldBattleWaitPanel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using BannerlordTogether.Network;
using BannerlordTogether.Patches;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.MountAndBlade;
using BannerlordTogether.UI;

namespace BannerlordTogether
{
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Picks the battle id that a new cleanup entry should expect. An id mapped to the party's
        /// current MapEvent wins outright. Otherwise it takes the party's nonzero membership ids,
        /// puts active remote-authority ones first (true sorts before false when descending), then
        /// takes the highest id. For example, ids {3,7,9} with only 3 active give 3; with none
        /// active they give 9; with no ids the result is 0.
        /// </summary>
        private uint ResolveDeferredCleanupExpectedBattleId(MobileParty party)
        {
            if (party?.MapEvent != null && _battleIds.TryGetValue(party.MapEvent, out var mapEventBattleId)) return mapEventBattleId;
            return BattleMembership.GetBattlesOf(party?.StringId ?? "")
                .Where(id => id != 0)
                .OrderByDescending(id => _remoteAuthorityBattles.Contains(id) && !_finalizedRemoteBattles.Contains(id))
                .ThenByDescending(id => id)
                .FirstOrDefault();
        }

        /// <summary>
        /// Gathers the inputs for DeferredCleanupPolicy.Decide. The map event counts as changed
        /// only when both the stored stale event and the current event are non-null and are
        /// different objects, so a party that has left its map event is not reported as changed.
        /// </summary>
        private DeferredCleanupDecision DecideDeferredCleanupBeforeForce(MobileParty party, DeferredCleanupEntry entry)
        {
            var activeRemoteBattleIds = GetActiveRemoteBattleIdsForDeferredCleanup(party);
            bool mapEventFrozenOrHeld = IsDeferredCleanupMapEventFrozenOrHeld(party.MapEvent);
            bool mapEventChanged = entry.StaleMapEvent != null && party.MapEvent != null && !ReferenceEquals(party.MapEvent, entry.StaleMapEvent);
            return DeferredCleanupPolicy.Decide(entry.ExpectedBattleId, activeRemoteBattleIds, mapEventFrozenOrHeld, mapEventChanged);
        }

        /// <summary>
        /// Unions the party's membership battles with the battle mapped to its current MapEvent and
        /// keeps only active remote-authority ids. The HashSet removes duplicates, and the
        /// ascending sort keeps log output and policy input stable. A null party gives an empty
        /// array.
        /// </summary>
        private uint[] GetActiveRemoteBattleIdsForDeferredCleanup(MobileParty party)
        {
            if (party == null) return System.Array.Empty<uint>();
            var ids = new HashSet<uint>();
            foreach (var id in BattleMembership.GetBattlesOf(party.StringId ?? ""))
            {
                if (IsActiveRemoteAuthorityBattleForCleanup(id)) ids.Add(id);
            }
            if (party.MapEvent != null && _battleIds.TryGetValue(party.MapEvent, out var mapEventBattleId)
                && IsActiveRemoteAuthorityBattleForCleanup(mapEventBattleId))
            {
                ids.Add(mapEventBattleId);
            }
            return ids.OrderBy(id => id).ToArray();
        }

        /// <summary>
        /// Used only in log lines. An empty set prints as "none" rather than an empty string.
        /// </summary>
        private string FormatActiveRemoteBattleIdsForCleanup(MobileParty party)
        {
            var ids = GetActiveRemoteBattleIdsForDeferredCleanup(party);
            return ids.Length == 0 ? "none" : string.Join(",", ids);
        }

        /// <summary>
        /// A battle counts as active only if it is nonzero, known as remote-authority, and not yet
        /// finalized.
        /// </summary>
        private bool IsActiveRemoteAuthorityBattleForCleanup(uint battleId)
        {
            return battleId != 0 &&
                   _remoteAuthorityBattles.Contains(battleId) &&
                   !_finalizedRemoteBattles.Contains(battleId);
        }

        /// <summary>
        /// True when the map event sits in any of the join-freeze patch's frozen, held or
        /// takeover-waiting slots. A null event is never held.
        /// </summary>
        private static bool IsDeferredCleanupMapEventFrozenOrHeld(MapEvent mapEvent)
        {
            if (mapEvent == null) return false;
            return ReferenceEquals(FreezeJoinBattleMapEventPatch.FrozenMapEvent, mapEvent) ||
                   FreezeJoinBattleMapEventPatch.RemoteEncounterHeldMapEvents.Contains(mapEvent) ||
                   FreezeJoinBattleMapEventPatch.ClientTakeoverWaitingMapEvents.Contains(mapEvent) ||
                   FreezeJoinBattleMapEventPatch.ClientFrozenMapEvents.Contains(mapEvent);
        }

        /// <summary>
        /// Entries are processed only on a client. The loop iterates over a ToList snapshot because
        /// it removes entries and reassigns them through the indexer while running. Each changed
        /// entry is written back with the indexer so its updated timestamps persist.
        /// </summary>
        private void ProcessClientDeferredCleanup()
        {
            if (!CoopSession.IsClient || _clientDeferredCleanup.Count == 0) return;
            if (Campaign.Current == null) return;
            var nowUtc = DateTime.UtcNow;

            foreach (var kvp in _clientDeferredCleanup.ToList())
            {
                // This is a linear search by StringId. A party that no longer exists or is
                // inactive has nothing left to clean, so its entry is dropped.
                var party = Campaign.Current.MobileParties.FirstOrDefault(p => p.StringId == kvp.Key);
                if (party == null || !party.IsActive)
                {
                    _clientDeferredCleanup.Remove(kvp.Key);
                    continue;
                }

                var entry = kvp.Value;
                // Forcing needs three things: the party is still in a map event, ForceAfterUtc has
                // passed, and at least RetryInterval has elapsed since LastRunUtc. For example,
                // with ForceAfterUtc at 10s, RetryInterval 2s and a last run at 11s, the next
                // forced pass can happen at 13s.
                bool forceByAge = party.MapEvent != null &&
                                  nowUtc >= entry.ForceAfterUtc &&
                                  nowUtc - entry.LastRunUtc >= entry.RetryInterval;
                // A party still in a map event waits for forcing. A party with no map event goes
                // straight to the actions without a policy check, and it is retried on every call
                // regardless of LastRunUtc.
                if (party.MapEvent != null && !forceByAge) continue;

                if (forceByAge)
                {
                    var planBeforeForce = DecideDeferredCleanupBeforeForce(party, entry);
                    // Value1 means hold. Stamping LastRunUtc makes the retry interval gate the
                    // next policy check. The hold log is throttled by
                    // DeferredCleanupHoldLogInterval, and the first hold always logs because
                    // LastAttemptUtc starts at MinValue.
                    if (planBeforeForce.GetStage() == StageKind.Value1)
                    {
                        entry.LastRunUtc = nowUtc;
                        if (entry.LastAttemptUtc == DateTime.MinValue ||
                            nowUtc - entry.LastAttemptUtc >= DeferredCleanupHoldLogInterval)
                        {
                            entry.LastAttemptUtc = nowUtc;
                            DiagnosticLog.Info(
                                $"[CLIENT] DeferredCleanup hold party={party.StringId} action={entry.Actions2} " +
                                $"reason={planBeforeForce.GetReason()} expectedBattleId={entry.ExpectedBattleId} " +
                                $"activeRemoteBattles={FormatActiveRemoteBattleIdsForCleanup(party)} " +
                                $"age={(nowUtc - entry.CreatedUtc).TotalSeconds:F1}s " +
                                $"ctx={entry.Contexts}");
                        }

                        _clientDeferredCleanup[kvp.Key] = entry;
                        continue;
                    }

                    // Value2 drops the entry without applying any action.
                    if (planBeforeForce.GetStage() == StageKind.Value2)
                    {
                        DiagnosticLog.Info(
                            $"[CLIENT] DeferredCleanup drop-obsolete party={party.StringId} action={entry.Actions2} " +
                            $"reason={planBeforeForce.GetReason()} expectedBattleId={entry.ExpectedBattleId} " +
                            $"activeRemoteBattles={FormatActiveRemoteBattleIdsForCleanup(party)} " +
                            $"age={(nowUtc - entry.CreatedUtc).TotalSeconds:F1}s " +
                            $"ctx={entry.Contexts}");
                        _clientDeferredCleanup.Remove(kvp.Key);
                        continue;
                    }

                    // Any other stage forces the actions. LastRunUtc is stamped before they run so
                    // that a failed destroy below retries only after RetryInterval.
                    entry.LastRunUtc = nowUtc;
                    _clientDeferredCleanup[kvp.Key] = entry;
                    DiagnosticLog.Info($"[CLIENT] DeferredCleanup forcing stale party={party.StringId} age={(nowUtc - entry.CreatedUtc).TotalSeconds:F1}s expectedBattleId={entry.ExpectedBattleId} mapEventSide={party.Party.MapEventSide != null}");
                }

                var actions = entry.Actions2;
                LogClientDeferredCleanupApply(party, actions, forceByAge);

                // With RequireStaleGuard set, "no-map-event-side" only means there is nothing to
                // clear. In that case the flag is removed and the other actions still run. Any
                // other blocked reason keeps the whole entry for a later pass.
                if ((actions & CleanupAction.ClearMapEventSide) != 0)
                {
                    var staleClearAllowed = true;
                    if (entry.RequireStaleGuard)
                    {
                        staleClearAllowed = CanApplyDeferredStaleUnmappedMapEventSideClear(
                            party,
                            entry.StaleMapEvent,
                            out var blockedReason);
                        if (!staleClearAllowed)
                        {
                            DiagnosticLog.Info($"[CLIENT] DeferredCleanup skip MapEventSide clear party={party.StringId} reason={blockedReason} staleGuard=True");
                            if (string.Equals(blockedReason, "no-map-event-side", StringComparison.Ordinal))
                            {
                                actions = actions & ~CleanupAction.ClearMapEventSide;
                            }
                            else
                            {
                                entry.LastRunUtc = nowUtc;
                                _clientDeferredCleanup[kvp.Key] = entry;
                                continue;
                            }
                        }
                    }

                    if (staleClearAllowed)
                    {
                        // A failed clear is logged and does not stop the roster, quarantine or
                        // destroy steps that follow.
                        try
                        {
                            party.Party.MapEventSide = null;
                            party.Party.SetVisualAsDirty();
                        }
                        catch (Exception ex)
                        {
                            DiagnosticLog.Info($"[CLIENT] DeferredCleanup MapEventSide clear failed party={party.StringId}: {ex.Message}");
                        }
                    }
                }
                if ((actions & CleanupAction.ZeroRoster) != 0) ZeroNonHeroRoster(party);
                if ((actions & CleanupAction.Quarantine) != 0)
                {
                    DetachDestroyedPartyFromClientState(party, "DeferredCleanup");
                }
                // Only when both ZeroRoster and Quarantine are requested and the shell is to be
                // preserved is the lord shell noted, with battle id 0.
                if ((actions & (CleanupAction.ZeroRoster | CleanupAction.Quarantine)) == (CleanupAction.ZeroRoster | CleanupAction.Quarantine) &&
                    ShouldPreserveDestroyedPartyShellOnClient(party))
                {
                    NoteLordShellQuarantined(party, 0u, "DeferredCleanup");
                }
                if ((actions & CleanupAction.DestroyParty) != 0)
                {
                    try
                    {
                        // If this fails on a forced pass, the entry is kept for a retry after
                        // RetryInterval. On a non-forced pass the failure falls through and the
                        // entry is removed anyway.
                        DestroyPartyAction.Apply(null, party);
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog.Info($"[CLIENT] DeferredCleanup DestroyPartyAction failed party={party.StringId}: {ex.Message}");
                        if (forceByAge)
                        {
                            entry.LastRunUtc = nowUtc;
                            _clientDeferredCleanup[kvp.Key] = entry;
                            continue;
                        }
                    }
                }

                // The entry is removed once its actions have run.
                _clientDeferredCleanup.Remove(kvp.Key);
            }
        }

        /// <summary>
        /// Returns false with a reason code whenever the stale MapEventSide must not be cleared.
        /// Global player state (encounter, mission, player map event) is checked before the party's
        /// own side. A party that has a side but no current map event is allowed, because that side
        /// is stale and unmapped. A mismatch with the expected event blocks only when an expected
        /// event was given.
        /// </summary>
        private bool CanApplyDeferredStaleUnmappedMapEventSideClear(
            MobileParty party,
            MapEvent expectedMapEvent,
            out string blockedReason)
        {
            blockedReason = "";

            if (!CoopSession.IsClient)
            {
                blockedReason = "not-client";
                return false;
            }
            if (party == null)
            {
                blockedReason = "missing-party";
                return false;
            }
            if (ReferenceEquals(party, MobileParty.MainParty) || party.IsMainParty)
            {
                blockedReason = "main-party";
                return false;
            }
            if (CoopSession.GhostPartyIds.Contains(party.StringId ?? ""))
            {
                blockedReason = "ghost-party";
                return false;
            }
            if (PlayerEncounter.Current != null)
            {
                blockedReason = "player-encounter";
                return false;
            }
            if (Mission.Current != null)
            {
                blockedReason = "mission";
                return false;
            }
            if (MapEvent.PlayerMapEvent != null)
            {
                blockedReason = "player-map-event";
                return false;
            }
            // The caller treats this reason specially: it drops only the clear flag and keeps the
            // other actions.
            if (party.Party?.MapEventSide == null)
            {
                blockedReason = "no-map-event-side";
                return false;
            }

            var currentMapEvent = party.MapEvent;
            if (currentMapEvent == null)
            {
                return true;
            }
            if (expectedMapEvent != null && !ReferenceEquals(currentMapEvent, expectedMapEvent))
            {
                blockedReason = "map-event-changed";
                return false;
            }
            if (currentMapEvent.IsPlayerMapEvent)
            {
                blockedReason = "party-player-map-event";
                return false;
            }
            // A map event that is registered in _battleIds is a tracked battle, so its side is
            // left alone.
            if (_battleIds.ContainsKey(currentMapEvent))
            {
                blockedReason = "mapped-active-battle";
                return false;
            }
            if (ReferenceEquals(FreezeJoinBattleMapEventPatch.FrozenMapEvent, currentMapEvent))
            {
                blockedReason = "join-dialog-frozen-map-event";
                return false;
            }
            if (FreezeJoinBattleMapEventPatch.RemoteEncounterHeldMapEvents.Contains(currentMapEvent))
            {
                blockedReason = "remote-encounter-held-map-event";
                return false;
            }
            if (FreezeJoinBattleMapEventPatch.ClientTakeoverWaitingMapEvents.Contains(currentMapEvent))
            {
                blockedReason = "client-takeover-waiting-map-event";
                return false;
            }
            if (FreezeJoinBattleMapEventPatch.ClientFrozenMapEvents.Contains(currentMapEvent))
            {
                blockedReason = "client-frozen-map-event";
                return false;
            }

            return true;
        }

        /// <summary>Heroes' health after a battle, by battle id; BuildBattleResult takes them out.</summary>
        private static readonly Dictionary<uint, HeroWoundInfo> _heroWoundHealth = new Dictionary<uint, HeroWoundInfo>();

        /// <summary>
        /// Returns null when mapEvent is null or when neither side has any mobile party. Each party
        /// gets one outcome with its leader hero, or its clan leader if it has none. HeroesWounded
        /// and PrisonersRecruited stay 0 here. SurrenderedToPlayer copies forceSurvivors for every
        /// party.
        /// </summary>
        private static BattleResultPacket? BuildBattleResult(uint battleId, MapEvent mapEvent, bool forceSurvivors = false)
        {
            if (mapEvent == null) return null;

            var outcomes = new List<BattlePartyOutcome>();
            var side = CoopSession.IsHost ? "HOST" : "CLIENT";
            void AddSide(MapEventSide s)
            {
                if (s == null) return;
                foreach (var p in s.Parties)
                {
                    var party = p.Party?.MobileParty;
                    if (party == null) continue;

                    // IsLord is false when no hero is found, and HeroId is then an empty string.
                    var hero = party.LeaderHero ?? party.ActualClan?.Leader;
                    var heroId = hero?.StringId ?? "";
                    var partyId = party.StringId ?? "";
                    bool isLord = hero != null && hero.IsLord;

                    int heroesWounded = 0, prisonersRecruited = 0;
                    var troops = new List<TroopResult>();

                    // Only non-hero stacks with a non-empty character id become TroopResult rows.
                    // Heroes are left out of Troops.
                    void AddMember(TroopRosterElement m, bool isHeroLocal)
                    {
                        var id = m.Character?.StringId ?? "";
                        if (string.IsNullOrEmpty(id)) return;
                        if (!isHeroLocal)
                        {
                            int cnt = m.Number;
                            // Healthy is the count of troops in this stack that are not wounded.
                            // For example, 12 troops with 4 wounded gives Remaining 12 and
                            // Healthy 8.
                            int healthy = m.Number - m.WoundedNumber;
                            troops.Add(new TroopResult { TroopId = id, Remaining = cnt, Healthy = healthy });
                        }
                    }

                    var mmr = party.MemberRoster;
                    foreach (var m in mmr.GetTroopRoster())
                    {
                        var isH = m.Character?.HeroObject != null;
                        // A stack whose wounded count covers its whole number is skipped. For
                        // example, 5 troops with 5 wounded add no row. A zero-number stack still
                        // reaches AddMember and, if it is not a hero, is added with Remaining 0.
                        if (m.Number > 0 && m.WoundedNumber >= m.Number) continue;
                        AddMember(m, isH);
                    }

                    var woundedHeroes = new List<HeroWoundInfo>();
                    // The dictionary holds at most one HeroWoundInfo per battle id, and it is
                    // removed here inside the per-party loop. The first party processed, which is
                    // an attacker if any exists, therefore takes it, and later parties get an
                    // empty WoundedHeroes array.
                    lock (_heroWoundHealth)
                    {
                        foreach (var kvp in _heroWoundHealth)
                        {
                            if (kvp.Key == battleId) woundedHeroes.Add(kvp.Value);
                        }
                        var toRemove = new List<uint>();
                        foreach (var kvp in _heroWoundHealth)
                        {
                            if (kvp.Key == battleId) toRemove.Add(kvp.Key);
                        }
                        foreach (var k in toRemove) _heroWoundHealth.Remove(k);
                    }

                    outcomes.Add(new BattlePartyOutcome
                    {
                        PartyId = partyId,
                        HeroId = heroId,
                        IsLord = isLord,
                        SurrenderedToPlayer = forceSurvivors,
                        HeroesWounded = heroesWounded,
                        PrisonersRecruited = prisonersRecruited,
                        Troops = troops.ToArray(),
                        WoundedHeroes = woundedHeroes.ToArray(),
                    });

                }
            }

            // Attackers are added before defenders, so outcome order follows that.
            AddSide(mapEvent.AttackerSide);
            AddSide(mapEvent.DefenderSide);

            if (outcomes.Count == 0) return null;

            var packet = new BattleResultPacket { BattleId = battleId, Parties = outcomes.ToArray() };

            DiagnosticLog.Info($"[HOST MERGE] BuildBattleResult: _mergedClientParticipating={Instance?._mergedClientParticipating} _mergedClientBattleId={Instance?._mergedClientBattleId} battleId={battleId}");

            // Client data is merged only on the host, and only when the merged client is flagged
            // as participating in this very battle id. A missing ghost outcome is recorded first
            // if a ghost party can be found.
            if (CoopSession.IsHost)
            {
                var mergeActive = Instance?._mergedClientParticipating == true && Instance._mergedClientBattleId == battleId;
                if (mergeActive)
                {
                    var ghostRefresh = FindGhostParty("");
                    if (!Instance._mergedGhostOutcomeRecorded && ghostRefresh != null)
                    {
                        Instance.RecordGhostBattleOutcome(mapEvent, ghostRefresh);
                        DiagnosticLog.Info($"[HOST MERGE] BuildBattleResult: refreshed missing ghost outcome battle={battleId}");
                    }

                    packet.ClientParticipated = true;
                    packet.ClientTroopTypeIds = Instance._mergedGhostTroopTypeIds;
                    packet.ClientTroopCounts = Instance._mergedGhostTroopCounts;
                    packet.ClientTroopWounded = Instance._mergedGhostTroopWounded;
                    packet.ClientHeroCaptured = Instance._mergedGhostHeroCaptured;
                    packet.ClientHeroCaptorPartyId = Instance._mergedGhostCaptorId;
                    // Loot arrays are sent empty and gold as 0 whenever the client merged.
                    packet.ClientLootItemIds = Array.Empty<string>();
                    packet.ClientLootItemCounts = Array.Empty<int>();
                    packet.ClientLootItemModifierIds = Array.Empty<string>();
                    packet.ClientTroopXp = Instance._mergedGhostTroopXp;
                    packet.ClientGoldGain = 0;

                    // The captured state is saved for TryGetLastMergedClientBattleOutcome. The
                    // merge fields are then reset, so a second build for the same battle does not
                    // attach the client data again.
                    Instance._lastMergedClientOutcomeBattleId = battleId;
                    Instance._lastMergedClientHeroCaptured = packet.ClientHeroCaptured;
                    Instance._lastMergedClientHeroCaptorPartyId = packet.ClientHeroCaptorPartyId ?? "";
                    Instance._mergedClientParticipating = false;
                    Instance._mergedClientBattleId = 0;
                    Instance._mergedGhostLootItemIds = Array.Empty<string>();
                    Instance._mergedGhostLootCounts = Array.Empty<int>();
                    Instance._mergedGhostLootModifierIds = Array.Empty<string>();
                    Instance._mergedGhostTroopXp = Array.Empty<int>();
                    Instance._mergedGhostTradeGoldSnapshot = 0;

                    DiagnosticLog.Info($"[HOST MERGE] BuildBattleResult: ghost merged into battle {battleId}; clientCaptured={packet.ClientHeroCaptured} xpEntries={packet.ClientTroopXp?.Length ?? 0}");
                }
            }

            return packet;
        }

        /// <summary>
        /// Reports the last merged client outcome only for a nonzero battle id equal to the saved
        /// one. Otherwise it returns false with false and "" as outputs.
        /// </summary>
        internal bool TryGetLastMergedClientBattleOutcome(
            uint battleId,
            out bool clientHeroCaptured,
            out string clientHeroCaptorPartyId)
        {
            clientHeroCaptured = false;
            clientHeroCaptorPartyId = "";
            if (battleId == 0 || _lastMergedClientOutcomeBattleId != battleId) return false;
            clientHeroCaptured = _lastMergedClientHeroCaptured;
            clientHeroCaptorPartyId = _lastMergedClientHeroCaptorPartyId ?? "";
            return true;
        }

        /// <summary>
        /// A critical transition is logged only for player-involved battles. The packet is then
        /// sent on the ordered battle channel either way.
        /// </summary>
        private static void SendBattleStart(BattleStartPacket packet)
        {
            if (packet.IsPlayerInvolved)
            {
                Instance?.LogCriticalBattleTransition(
                    "start-sent",
                    packet.BattleId,
                    $"hostAuthority={packet.IsHostAuthority} type={DescribeBattleStartType(packet.BattleType)} " +
                    $"settlement={ValueOrNone(packet.SettlementId)}",
                    SlotKind.Value0);
            }

            SendOrderedBattlePacket(PacketSerializer.SerializeBattleStart(packet));
        }

        /// <summary>
        /// Uses IsPlayerRelevantBattle rather than a packet flag to decide whether to log.
        /// </summary>
        private static void SendBattleEnd(BattleEndPacket packet)
        {
            if (Instance?.IsPlayerRelevantBattle(packet.BattleId) == true)
            {
                Instance.LogCriticalBattleTransition(
                    "end-sent",
                    packet.BattleId,
                    "ordered=True",
                    SlotKind.Value0);
            }

            SendOrderedBattlePacket(PacketSerializer.SerializeBattleEnd(packet));
        }

        /// <summary>
        /// Logs when the client merged into the battle even if the battle is not otherwise
        /// player-relevant.
        /// </summary>
        private static void SendBattleResult(BattleResultPacket packet)
        {
            if (packet.ClientParticipated || Instance?.IsPlayerRelevantBattle(packet.BattleId) == true)
            {
                Instance?.LogCriticalBattleTransition(
                    "result-sent",
                    packet.BattleId,
                    $"outcomes={packet.Parties?.Length ?? 0} clientParticipated={packet.ClientParticipated} " +
                    "ordered=True",
                    SlotKind.Value0);
            }

            SendOrderedBattlePacket(PacketSerializer.SerializeBattleResult(packet));
        }

        private static void SendHeroCaptivity(HeroCaptivityPacket packet)
        {
            var data = PacketSerializer.SerializeHeroCaptivity(packet);
            var side = CoopSession.IsHost ? "HOST" : (CoopSession.IsClient ? "CLIENT" : "SOLO");
            DiagnosticLog.Info($"[{side}] Send HeroCaptivity hero={packet.HeroId} prisoner={packet.IsPrisoner} captor={packet.CaptorParty.PartyId}");
            SendOrderedBattlePacket(data);
        }

        private static void SendEncounterHold(EncounterHoldPacket packet)
        {
            SendOrderedBattlePacket(PacketSerializer.SerializeEncounterHold(packet));
        }

        /// <summary>
        /// Arms the wait only on a client, for a nonzero field-battle id. The deadline is
        /// MergedFieldBattleWaitMaxMinutes after now. Any earlier hold release is reset, and
        /// calling this again replaces the previous wait's id, text and timers.
        /// </summary>
        private void BeginClientMergedFieldBattleWaitPanel(uint waitId, string title, string body, string source)
        {
            if (!CoopSession.IsClient || waitId == 0) return;
            if (!IsFieldBattleWaitId(waitId))
            {
                DiagnosticLog.Verbose($"[CLIENT MERGE] Field wait UI skipped waitId={waitId} source={source} reason=non-field-battle");
                return;
            }

            var now = DateTime.UtcNow;
            _clientMergedFieldBattleWaitActive = true;
            _clientMergedFieldBattleWaitId = waitId;
            _clientMergedFieldBattleWaitStartedUtc = now;
            _clientMergedFieldBattleWaitExpiresUtc = now.AddMinutes(MergedFieldBattleWaitMaxMinutes);
            ResetClientMergedFieldBattleRemoteHoldRelease();
            _clientMergedFieldBattleWaitTitle = title;
            _clientMergedFieldBattleWaitBody = body;
            EnsureClientMergedFieldBattleWaitPanel(source);
            DiagnosticLog.Info($"[CLIENT MERGE] Field wait UI armed waitId={waitId} source={source}");
        }

        /// <summary>
        /// The checks run in this order: session loss, deadline, cancel signals, then mission. The
        /// cancel check can clear the wait, which is why the flag is read again afterwards.
        /// </summary>
        private void TickClientMergedFieldBattleWaitPanel(DateTime nowUtc)
        {
            if (!_clientMergedFieldBattleWaitActive) return;
            if (!CoopSession.IsClient || !CoopSession.IsActive || Campaign.Current == null)
            {
                ClearClientMergedFieldBattleWaitPanel(0, "session-inactive");
                return;
            }

            if (nowUtc >= _clientMergedFieldBattleWaitExpiresUtc)
            {
                ClearClientMergedFieldBattleWaitPanel(0, "timeout");
                return;
            }

            CheckClientMergedFieldBattleCancelSignals(nowUtc);
            if (!_clientMergedFieldBattleWaitActive) return;

            // During a mission only the panel is closed. The wait stays active, so
            // EnsureClientMergedFieldBattleWaitPanel builds a new panel on the first tick after
            // the mission ends.
            if (Mission.Current != null)
            {
                _clientMergedFieldBattleWaitPanel?.Close("mission-active");
                _clientMergedFieldBattleWaitPanel = null;
                return;
            }

            EnsureClientMergedFieldBattleWaitPanel("tick");
        }

        /// <summary>
        /// Creates the panel lazily. The elapsed seconds are truncated, so 42.7s shows as "42s",
        /// and under one second no count is shown. When Show returns false, the next tick tries
        /// again.
        /// </summary>
        private void EnsureClientMergedFieldBattleWaitPanel(string source)
        {
            if (!_clientMergedFieldBattleWaitActive) return;
            if (_clientMergedFieldBattleWaitPanel == null)
            {
                _clientMergedFieldBattleWaitPanel = new BannerlordTogether.UI.MergedBattleWaitPanel();
            }

            var elapsed = DateTime.UtcNow - _clientMergedFieldBattleWaitStartedUtc;
            var loadingText = elapsed.TotalSeconds < 1
                ? "Awaiting outcome..."
                : $"Awaiting outcome... {(int)elapsed.TotalSeconds}s";
            if (_clientMergedFieldBattleWaitPanel.Show(
                _clientMergedFieldBattleWaitTitle,
                _clientMergedFieldBattleWaitBody,
                loadingText))
            {
                _clientMergedFieldBattleWaitPanel.UpdateElapsed(elapsed);
            }
            else
            {
                DiagnosticLog.Verbose($"[CLIENT MERGE] Field wait UI show deferred waitId={_clientMergedFieldBattleWaitId} source={source}");
            }
        }

        /// <summary>
        /// A waitId of 0 clears whatever wait is active. A nonzero id clears only the matching
        /// wait, so a late cancel for an older wait cannot close a newer one.
        /// </summary>
        private void ClearClientMergedFieldBattleWaitPanel(uint waitId, string reason)
        {
            if (!_clientMergedFieldBattleWaitActive && _clientMergedFieldBattleWaitPanel == null) return;
            if (waitId != 0 && _clientMergedFieldBattleWaitId != 0 && waitId != _clientMergedFieldBattleWaitId) return;

            var previousWaitId = _clientMergedFieldBattleWaitId;
            _clientMergedFieldBattleWaitActive = false;
            _clientMergedFieldBattleWaitId = 0;
            _clientMergedFieldBattleWaitStartedUtc = DateTime.MinValue;
            _clientMergedFieldBattleWaitExpiresUtc = DateTime.MinValue;
            ResetClientMergedFieldBattleRemoteHoldRelease();
            _clientMergedFieldBattleWaitTitle = "";
            _clientMergedFieldBattleWaitBody = "";
            _clientMergedFieldBattleWaitPanel?.Close(reason);
            _clientMergedFieldBattleWaitPanel = null;
            DiagnosticLog.Info($"[CLIENT MERGE] Field wait UI cleared waitId={previousWaitId} reason={reason}");
        }

        /// <summary>
        /// There are two cancel paths. In the first, a recorded hold release cancels after
        /// MergedFieldBattleWaitCancelGrace, unless battle evidence has appeared (which resets the
        /// release) or fresh remote in-battle or busy state postpones it. In the second, the remote
        /// player has been stably out of battle for the grace period.
        /// </summary>
        private void CheckClientMergedFieldBattleCancelSignals(DateTime nowUtc)
        {
            var waitId = _clientMergedFieldBattleWaitId;
            if (!CoopSession.IsClient || waitId == 0) return;

            if (_clientMergedFieldBattleWaitRemoteHoldReleasedUtc != DateTime.MinValue)
            {
                if (HasClientMergedFieldBattleWaitBattleEvidence(waitId))
                {
                    ResetClientMergedFieldBattleRemoteHoldRelease();
                }
                else
                {
                    if (HasFreshRemoteBattleOrBusyStateForClientMergedFieldBattleWait(nowUtc))
                    {
                        return;
                    }

                    // The grace is measured from the first recorded release, not from the most
                    // recent one.
                    var held = nowUtc - _clientMergedFieldBattleWaitRemoteHoldReleasedUtc;
                    if (held >= MergedFieldBattleWaitCancelGrace)
                    {
                        var reason = string.IsNullOrWhiteSpace(_clientMergedFieldBattleWaitRemoteHoldReleaseReason)
                            ? "remote-encounter-hold-released-no-battle"
                            : "remote-encounter-hold-released-no-battle:" + _clientMergedFieldBattleWaitRemoteHoldReleaseReason;
                        CancelClientMergedFieldBattleWait(waitId, reason);
                        return;
                    }
                }
            }

            if (HasStableRemoteOutOfBattleStateForClientMergedFieldBattleWait(
                nowUtc,
                out var outOfBattleAge))
            {
                CancelClientMergedFieldBattleWait(
                    waitId,
                    $"remote-player-out-of-battle age={outOfBattleAge.TotalSeconds:F1}s");
            }
        }

        /// <summary>
        /// Returns true when a release is recorded or was already recorded for this wait. Only the
        /// first release sets the timestamp and reason, so repeated releases do not push the grace
        /// period back. Battle evidence cancels the release and returns false.
        /// </summary>
        private bool NoteClientMergedFieldBattleRemoteHoldReleased(uint waitId, string reason)
        {
            if (!CoopSession.IsClient ||
                !_clientMergedFieldBattleWaitActive ||
                waitId == 0 ||
                _clientMergedFieldBattleWaitId != waitId)
            {
                return false;
            }

            if (HasClientMergedFieldBattleWaitBattleEvidence(waitId))
            {
                ResetClientMergedFieldBattleRemoteHoldRelease();
                DiagnosticLog.Verbose($"[CLIENT MERGE] Field wait hold release ignored waitId={waitId} reason={reason} evidence=True");
                return false;
            }

            if (_clientMergedFieldBattleWaitRemoteHoldReleasedUtc == DateTime.MinValue)
            {
                _clientMergedFieldBattleWaitRemoteHoldReleasedUtc = DateTime.UtcNow;
                _clientMergedFieldBattleWaitRemoteHoldReleaseReason = reason ?? "";
                DiagnosticLog.Info($"[CLIENT MERGE] Field wait remote hold released waitId={waitId} reason={reason}");
            }

            return true;
        }

        /// <summary>
        /// Clears every pending merge, pre-encounter and takeover record tied to the wait id. It
        /// then leaves the host-takeover wait if one is pending for that id, and otherwise just
        /// clears the panel.
        /// </summary>
        private void CancelClientMergedFieldBattleWait(uint waitId, string reason)
        {
            if (!CoopSession.IsClient || waitId == 0) return;

            _pendingMergeRequestBattleIds.Remove(waitId);
            RemovePreEncounterRequestIds(waitId);
            _pendingTakeoverEnemyPartyIds.Remove(waitId);
            _pendingTakeoverEnemyCarryOverPartyIds.Remove(waitId);
            _pendingTakeoverFriendlyPartyIds.Remove(waitId);

            DiagnosticLog.Info($"[CLIENT MERGE] Field wait cancelled waitId={waitId} reason={reason}");
            if (_clientAwaitingHostTakeoverBattleIds.Contains(waitId))
            {
                ExitClientHostTakeoverWait(waitId, reason);
            }
            else
            {
                ClearClientMergedFieldBattleWaitPanel(waitId, reason);
            }
        }

        /// <summary>
        /// Matching keys are copied with ToList before removal, because removing from a Dictionary
        /// while enumerating it throws.
        /// </summary>
        private void RemovePreEncounterRequestIds(uint waitId)
        {
            foreach (var kvp in _preEncounterTakeoverRequestByPartyId
                         .Where(kvp => kvp.Value == waitId)
                         .ToList())
            {
                _preEncounterTakeoverRequestByPartyId.Remove(kvp.Key);
            }

            foreach (var kvp in _preEncounterMergeRequestByPartyId
                         .Where(kvp => kvp.Value == waitId)
                         .ToList())
            {
                _preEncounterMergeRequestByPartyId.Remove(kvp.Key);
            }
        }

        private void ResetClientMergedFieldBattleRemoteHoldRelease()
        {
            _clientMergedFieldBattleWaitRemoteHoldReleasedUtc = DateTime.MinValue;
            _clientMergedFieldBattleWaitRemoteHoldReleaseReason = "";
        }

        /// <summary>
        /// The remote state must have arrived after the wait began and within
        /// RemoteAuthorityBattleStateFreshness. It must also show the remote player neither in
        /// battle nor busy, with an out-of-battle start time. The result is true only when that
        /// time is at least MergedFieldBattleWaitCancelGrace old.
        /// </summary>
        private bool HasStableRemoteOutOfBattleStateForClientMergedFieldBattleWait(
            DateTime nowUtc,
            out TimeSpan outOfBattleAge)
        {
            outOfBattleAge = TimeSpan.Zero;
            if (_latestRemoteAuthorityBattleStateReceivedUtc == DateTime.MinValue) return false;
            if (_latestRemoteAuthorityBattleStateReceivedUtc < _clientMergedFieldBattleWaitStartedUtc) return false;
            if (nowUtc - _latestRemoteAuthorityBattleStateReceivedUtc > RemoteAuthorityBattleStateFreshness) return false;
            if (_latestRemoteAuthorityPlayerInBattle || _latestRemotePlayerBusyForInteraction) return false;
            if (!_latestRemoteAuthorityPlayerOutOfBattleSinceUtc.HasValue) return false;

            outOfBattleAge = nowUtc - _latestRemoteAuthorityPlayerOutOfBattleSinceUtc.Value;
            return outOfBattleAge >= MergedFieldBattleWaitCancelGrace;
        }

        /// <summary>
        /// Applies the same arrival and freshness checks as the out-of-battle test, then reports
        /// whether the remote player is in battle or busy. Stale or pre-wait state gives false.
        /// </summary>
        private bool HasFreshRemoteBattleOrBusyStateForClientMergedFieldBattleWait(DateTime nowUtc)
        {
            if (_latestRemoteAuthorityBattleStateReceivedUtc == DateTime.MinValue) return false;
            if (_latestRemoteAuthorityBattleStateReceivedUtc < _clientMergedFieldBattleWaitStartedUtc) return false;
            if (nowUtc - _latestRemoteAuthorityBattleStateReceivedUtc > RemoteAuthorityBattleStateFreshness) return false;

            return _latestRemoteAuthorityPlayerInBattle || _latestRemotePlayerBusyForInteraction;
        }
    }
}
