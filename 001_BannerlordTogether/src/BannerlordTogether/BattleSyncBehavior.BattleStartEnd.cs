/*
 * Drives the battle and encounter-hold lifecycle between host and clients. ApplyBattleStart sends
 * each incoming start packet down one of several paths: duplicate filtering, manifest refresh, the
 * client siege-assault wait or takeover, or the client army encounter. Any packet not claimed by
 * those paths reaches roster/manifest application, local registration, simulation-ignore and
 * host-side NPC freezing. ApplyBattleEnd records end packets for battles with remote authority and
 * asks for finalization. SyncEncounterHold watches the local player encounter and sends
 * EncounterHold packets only when the held set changes. ApplyEncounterHold applies those packets
 * on the other side by freezing or releasing the listed third parties. The methods share
 * _finalizedRemoteBattles, _battleIds, _pendingBattleAdoptions, the encounter-hold fields, the
 * ignore-reason map and a single recent-settlement-battle slot that blocks post-siege hold
 * re-sends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.MountAndBlade;
using TaleWorlds.Localization;
using TaleWorlds.ScreenSystem;
using TaleWorlds.CampaignSystem.GameState;
using BannerlordTogether;
using BannerlordTogether.UI;
using BannerlordTogether.Diagnostics;
using Diagnostics;
using Authority;

namespace BannerlordTogether
{
    /// <summary>
    /// Synchronizes encounter holds, explicit battle lifecycle, battle ends,
    /// and third-party NPC freezing between host and clients.
    /// </summary>
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Runs its checks in a fixed order, and each early return ends processing. Finalized
        /// battles are dropped before anything registers or freezes, so a late duplicate start
        /// cannot bring a finished battle back. Only packets that no earlier branch claims reach
        /// registration, simulation-ignore and the host freeze logic at the end.
        /// </summary>
        internal void ApplyBattleStart(BattleStartPacket packet)
        {
            // Logged before the duplicate check, so a player-involved start is recorded even when
            // it is then ignored as a duplicate.
            if (packet.IsPlayerInvolved)
            {
                LogCriticalBattleTransition(
                    "start-received",
                    packet.BattleId,
                    $"hostAuthority={packet.IsHostAuthority} type={DescribeBattleStartType(packet.BattleType)} " +
                    $"settlement={ValueOrNone(packet.SettlementId)}",
                    SlotKind.Value0);
            }

            // A start that arrives after the battle was finalized would otherwise re-register it
            // and freeze parties again. It is logged and ignored.
            if (_finalizedRemoteBattles.Contains(packet.BattleId))
            {
                string role = CoopSession.IsHost ? "HOST" : "CLIENT";
                DiagnosticLog.Debug($"[{role}] BattleStart id={packet.BattleId}: duplicate after finalization - ignored");
                return;
            }

            // A manifest refresh updates the participant rosters and the remote manifest only. It
            // does not register the battle, change simulation-ignore or freeze anything.
            if (IsClientRemoteAiBattleManifestRefresh(packet))
            {
                ApplyHostBattleStartParticipantRosters(packet);
                ApplyClientRemoteHostBattleManifest(packet, "active-manifest-refresh");
                return;
            }

            // Client, host-authoritative, battle type 5. The host's siege engines and preparation
            // progress are recorded first, with a null engine list treated as empty, and then the
            // merged-wait check runs. If the check says to stay, the battle is only registered
            // locally, and the takeover and army paths below are skipped.
            if (CoopSession.IsClient &&
                packet.IsHostAuthority &&
                packet.BattleType == 5)
            {
                string assaultSettlementId = GetBattleStartPacketSettlementId(packet);
                if (!string.IsNullOrEmpty(assaultSettlementId))
                {
                    SiegeSyncBehavior.Instance?.NoteHostBattleStartSiegeState(
                        assaultSettlementId,
                        packet.SiegeEngines ?? Array.Empty<SiegeEngineEntry>(),
                        packet.SiegePreparationProgress);
                    // The comparison with true makes a missing SiegeSyncBehavior instance count as
                    // "do not stay waiting".
                    if (SiegeSyncBehavior.Instance?.ShouldClientStayWaitingForMergedSiegeAssault(assaultSettlementId) == true)
                    {
                        DiagnosticLog.Debug(
                            "[MERGED SIEGE] Client: staying in merged wait for host siege assault " +
                            $"battleId={packet.BattleId} settlement={assaultSettlementId} " +
                            $"playerInvolved={packet.IsPlayerInvolved}");
                        RegisterLocalBattle(packet);
                        return;
                    }
                }
            }

            // The verbose per-party position dump is produced only for player-involved battles.
            // Null party lists are skipped.
            if (packet.IsPlayerInvolved)
            {
                string role = CoopSession.IsHost ? "HOST" : "CLIENT";
                DiagnosticLog.Debug($"[{role}] ApplyBattleStart id={packet.BattleId} hostAuth={packet.IsHostAuthority} " +
                    $"type={DescribeBattleStartType(packet.BattleType)} " +
                    $"settlement={ValueOrNone(packet.SettlementId)}");
                if (packet.AttackerParties != null)
                    foreach (var bp in packet.AttackerParties)
                        DiagnosticLog2.DebugThrottled($"  ATTACKER partyId={bp.PartyId} pos=({bp.X:F2},{bp.Y:F2})");
                if (packet.DefenderParties != null)
                    foreach (var bp in packet.DefenderParties)
                        DiagnosticLog2.DebugThrottled($"  DEFENDER partyId={bp.PartyId} pos=({bp.X:F2},{bp.Y:F2})");
            }

            // The defender takeover is tried before the army encounter. If either one succeeds,
            // the method returns without RegisterLocalBattle, because the map event it started is
            // tracked by that path instead.
            if (CoopSession.IsClient && packet.IsHostAuthority)
            {
                if (TryTriggerClientDefenderAssaultTakeover(packet))
                {
                    return;
                }

                if (TryTriggerArmyBattle(packet))
                    return; // Native army battle encounter started
            }
            // Default path for the host and for any client packet not claimed above. Rosters and
            // manifest come first, then registration, then the player party ref shared by
            // simulation-ignore and freezing.
            ApplyHostBattleStartParticipantRosters(packet);
            ApplyClientRemoteHostBattleManifest(packet, "battle-start");
            RegisterLocalBattle(packet);
            var playerPartyRef = GetPlayerPartyRef(packet);
            ApplyBattleSimIgnore(playerPartyRef, packet.BattleId);

            // Host-only follow-up. Directly engaged chasers are cleared for every start, before
            // the freeze choice is made.
            if (CoopSession.IsHost)
            {
                // A start without host authority means the battle is driven by a client, so a
                // pending ghost sally-out for it is cleared here.
                if (!packet.IsHostAuthority)
                    TryClearPendingGhostSallyOutFromBattleStart(packet, "ApplyBattleStart");

                // Clear directly-engaged chasers so native AI doesn't fight the ghost.
                ClearChasersFromGhost();

                // When the host encounters a remote battle (PvP/PvE/PvNpc), freeze nearby NPCs
                // so they don't passively swarm the battle site unbidden.
                if (!packet.IsHostAuthority)
                {
                    // Remote battle on the host: the settlement battle window is opened, NPCs near
                    // the ghost are frozen and held chasers are released. The early return keeps
                    // the host-player freeze below from also running.
                    TryActivateHostRemoteSettlementBattleWindow(packet, "ApplyBattleStart");
                    FreezeNearGhost(packet.BattleId, playerPartyRef);
                    ReleaseHeldChasers("battle-start");
                    return;
                }

                // Host-authoritative battles freeze the area only when the player is involved.
                // Other host battles get only the chaser clearing above.
                if (packet.IsPlayerInvolved)
                    FreezeNearHostPlayerBattle(packet.BattleId, playerPartyRef);
            }
        }

        /// <summary>
        /// Client-side: when the host authoritatively announces a battle that includes the
        /// leader party of the local player's army, and no local map event or encounter exists yet,
        /// starts the native encounter between the first resolvable enemy party and the main party.
        /// Returns true if the native encounter fired; otherwise caller falls through to RegisterLocalBattle.
        /// </summary>
        private bool TryTriggerArmyBattle(BattleStartPacket packet)
        {
            // The local party must belong to an army whose leader party has a non-empty StringId.
            // That id is what the packet's party lists are matched against.
            var localArmy = MobileParty.MainParty?.Army;
            if (localArmy == null) return false;
            // If a native battle already exists, our local map event is already firing —
            // no need to fire a SECOND native encounter (would result in two battles).
            if (MobileParty.MainParty.MapEvent != null) return false;
            if (PlayerEncounter.Current != null) return false;

            string localArmyStringId = localArmy.LeaderParty?.StringId;
            if (string.IsNullOrEmpty(localArmyStringId)) return false;

            // Fire against the side opposite to the one holding our army's leader party.
            bool weAreAttackerSide = (packet.AttackerParties ?? Array.Empty<BattlePartyRef>())
                .Any(p => string.Equals(p.PartyId, localArmyStringId, StringComparison.Ordinal));
            bool weAreDefenderSide = (packet.DefenderParties ?? Array.Empty<BattlePartyRef>())
                .Any(p => string.Equals(p.PartyId, localArmyStringId, StringComparison.Ordinal));
            if (!weAreAttackerSide && !weAreDefenderSide) return false;

            var enemySideRefs = weAreAttackerSide ? packet.DefenderParties : packet.AttackerParties;
            // A missing or empty opposite list leaves nothing to encounter, so the caller falls
            // through to registration.
            if (enemySideRefs == null || enemySideRefs.Length == 0) return false;

            // Find the first resolvable enemy party in the packet.
            foreach (var enemyRef in enemySideRefs)
            {
                // Every identity field in the ref is passed to the resolver, so parties without a
                // stable string id can still be found.
                var enemyParty = PartyResolver.ResolveParty(
                    enemyRef.WorldPartySyncId,
                    enemyRef.WorldPartyKind,
                    enemyRef.PartyId,
                    enemyRef.LeaderHeroId,
                    enemyRef.CaravanOwnerHeroId,
                    enemyRef.CaravanHomeSettlementId,
                    enemyRef.VillageStringId,
                    enemyRef.MilitiaHomeSettlementId);
                // Inactive parties, the main party and ghost party ids are skipped, so the
                // encounter is never started against another player's representation.
                if (enemyParty == null || !enemyParty.IsActive || enemyParty == MobileParty.MainParty) continue;
                if (CoopSession.GhostPartyIds.Contains(enemyParty.StringId)) continue;

                DiagnosticLog.Debug($"[CLIENT ARMY] TryTriggerArmyBattle: army={localArmyStringId} enemy={enemyParty.StringId}");
                InformationManager.DisplayMessage(new InformationMessage(
                    string.Format("[BT ARMY] Your army is fighting {0} — joining battle!", enemyParty.Name),
                    Colors.Green));
                // Only the first resolvable enemy is tried. If StartPartyEncounter throws, the
                // method returns false rather than trying the next candidate, and ApplyBattleStart
                // then registers the battle normally.
                try
                {
                    EncounterManager.StartPartyEncounter(enemyParty.Party, MobileParty.MainParty.Party);
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Debug($"[CLIENT ARMY] TryTriggerArmyBattle failed: {ex.Message}");
                    return false;
                }
                return true;
            }

            DiagnosticLog.Debug($"[CLIENT ARMY] TryTriggerArmyBattle: no matchable enemy found for army={localArmyStringId}");
            return false;
        }

        /// <summary>
        /// Client-only takeover for battle type 5. It needs a settlement id, a SiegeSyncBehavior
        /// instance and approval from ShouldClientAdoptDefenderAssault. It then opens an adoption
        /// shell, starts the local takeover and binds the returned map event to the host's battle
        /// id. The client join message goes out only after all of these succeed.
        /// </summary>
        private bool TryTriggerClientDefenderAssaultTakeover(BattleStartPacket packet)
        {
            if (!CoopSession.IsClient || !packet.IsHostAuthority)
            {
                return false;
            }

            if (packet.BattleType != 5)
            {
                return false;
            }

            // A null settlement id is normalized so a single emptiness check covers both cases.
            string settlementId = packet.SettlementId ?? string.Empty;
            if (string.IsNullOrEmpty(settlementId))
            {
                // Refusals that are expected use ExpectedOnce, so repeated packets for the same
                // case do not flood the log. Later failures use Debug.
                DiagnosticLog.ExpectedOnce(
                    $"[SIEGE] Client: defender assault takeover refused battleId={packet.BattleId} " +
                    $"reason=missing-settlement type={DescribeBattleStartType(packet.BattleType)}");
                return false;
            }

            var siege = SiegeSyncBehavior.Instance;
            if (siege == null)
            {
                DiagnosticLog.ExpectedOnce(
                    $"[SIEGE] Client: defender assault takeover refused battleId={packet.BattleId} " +
                    $"settlement={settlementId} reason=siege-sync-missing");
                return false;
            }

            // The siege state is recorded before the approval check. For client type-5 packets
            // with a settlement id, the branch in ApplyBattleStart may already have recorded the
            // same values.
            siege.NoteHostBattleStartSiegeState(
                settlementId,
                packet.SiegeEngines ?? Array.Empty<SiegeEngineEntry>(),
                packet.SiegePreparationProgress);

            if (!siege.ShouldClientAdoptDefenderAssault(settlementId, out string authorityReason))
            {
                DiagnosticLog.ExpectedOnce(
                    $"[SIEGE] Client: defender assault takeover refused battleId={packet.BattleId} " +
                    $"settlement={settlementId} reason={authorityReason}");
                return false;
            }

            // Tracked ids come from the whole packet, not from the defender list alone. Zero ids
            // refuses the takeover before any adoption shell is opened.
            string[] defenderPartyIds = GetPacketPartyIds(packet).ToArray();
            if (defenderPartyIds.Length == 0)
            {
                DiagnosticLog.Debug(
                    $"[SIEGE] Client: defender assault takeover refused battleId={packet.BattleId} " +
                    $"settlement={settlementId} reason=no-tracked-parties");
                return false;
            }

            // With no attacker ids, the attacker slot of the shell reuses the tracked ids so it is
            // never passed an empty array.
            string[] attackerPartyIds = GetPacketPartyIds(packet.AttackerParties).ToArray();
            if (attackerPartyIds.Length == 0)
            {
                attackerPartyIds = defenderPartyIds;
            }

            DiagnosticLog.Debug(
                $"[SIEGE] Client: defender assault takeover starting battleId={packet.BattleId} " +
                $"settlement={settlementId} attackers={packet.AttackerParties?.Length ?? 0} " +
                $"defenders={packet.DefenderParties?.Length ?? 0} tracked={defenderPartyIds.Length}");

            // The shell is opened before the takeover attempt. Every exit after this point removes
            // the battle id from _pendingBattleAdoptions, both the failures below and the success
            // path once the map event is bound.
            BeginBattleAdoptionShell(
                packet.BattleId,
                AdoptionState.Disabled,
                defenderPartyIds,
                attackerPartyIds);

            if (!siege.TryStartClientDefenderAssaultTakeover(
                packet.BattleId,
                settlementId,
                packet.AttackerParties ?? Array.Empty<BattlePartyRef>(),
                out MapEvent? mapEvent,
                out string reason))
            {
                _pendingBattleAdoptions.Remove(packet.BattleId);
                DiagnosticLog.Debug(
                    $"[SIEGE] Client: defender assault takeover failed battleId={packet.BattleId} " +
                    $"settlement={settlementId} reason={reason}");
                return false;
            }

            // A reported success with no map event is treated as a failure, because later steps
            // key all tracking on that event.
            if (mapEvent == null)
            {
                _pendingBattleAdoptions.Remove(packet.BattleId);
                DiagnosticLog.Debug(
                    $"[SIEGE] Client: defender assault takeover failed battleId={packet.BattleId} " +
                    $"settlement={settlementId} reason=no-local-map-event");
                return false;
            }

            // If the map event already carried a different local battle id, its membership moves
            // to the host id and the old pending start and decision-bubble entries are dropped.
            // Example: local id 17, host id 42 gives MoveBattle(17, 42), and then
            // _battleIds[mapEvent] becomes 42.
            if (_battleIds.TryGetValue(mapEvent, out uint existingLocalBattleId) &&
                existingLocalBattleId != packet.BattleId)
            {
                BattleMembership.MoveBattle(existingLocalBattleId, packet.BattleId);
                _pendingLocalBattleStarts.Remove(mapEvent);
                _pendingDecisionBubbles.Remove(mapEvent);
                DiagnosticLog.Debug(
                    "[BATTLE ADOPT] Client defender assault reusing remote battle id " +
                    $"localBattle={existingLocalBattleId} remoteBattle={packet.BattleId}");
            }

            _battleIds[mapEvent] = packet.BattleId;
            _pendingBattleAdoptions.Remove(packet.BattleId);
            // Participants and pre-mission counts are captured under the host's battle id before
            // the join is sent, so later reconciliation compares against this point.
            TrackClientLocalTakeoverMapEventParticipants(
                packet.BattleId,
                mapEvent,
                "defender-assault-takeover-armed");
            NoteClientLocalMapEventCountsBeforeMission(
                packet.BattleId,
                mapEvent,
                "defender-assault-takeover-armed");
            // The join goes out last, after the map event is bound to the host id and its state is
            // recorded.
            SendClientBattleJoin(packet.BattleId);

            DiagnosticLog.Debug(
                $"[SIEGE] Client: defender assault takeover armed battleId={packet.BattleId} " +
                $"settlement={settlementId} mapEvent={mapEvent.StringId}");
            return true;
        }

        /// <summary>
        /// relevantBattle only controls the verbose lifecycle log. The critical log uses
        /// IsPlayerRelevantBattle. Both logs run before the duplicate check, so duplicate ends are
        /// still traced.
        /// </summary>
        internal void ApplyBattleEnd(BattleEndPacket packet)
        {
            bool relevantBattle =
                _battlePlayerPartyIds.ContainsKey(packet.BattleId) ||
                _remoteAuthorityBattles.Contains(packet.BattleId);
            if (IsPlayerRelevantBattle(packet.BattleId))
            {
                LogCriticalBattleTransition(
                    "end-received",
                    packet.BattleId,
                    $"pendingResult={_pendingResults.ContainsKey(packet.BattleId)} " +
                    $"remoteAuthority={_remoteAuthorityBattles.Contains(packet.BattleId)}",
                    SlotKind.Value0);
            }

            if (relevantBattle)
            {
                LogBattleLifecycleVerbose(
                    (CoopSession.IsHost ? "HOST" : "CLIENT") + ":RecvBattleEnd",
                    packet.BattleId,
                    null);
            }

            // Ends that repeat after finalization are ignored, so finalization never runs twice.
            if (_finalizedRemoteBattles.Contains(packet.BattleId))
            {
                DiagnosticLog.Debug($"  BattleEnd id={packet.BattleId}: duplicate after finalization — ignored");
                return;
            }

            // Only battles under remote authority are processed. Any other end is only logged. The
            // end is recorded, and if no result is pending yet it is counted as out of order.
            // HashSet.Add returns false on repeats, so the counter rises at most once per battle.
            // A finalization attempt runs in either case.
            if (_remoteAuthorityBattles.Contains(packet.BattleId))
            {
                NoteClientRemoteBattleEvidence(packet.BattleId, "battle-end", null, true);
                _receivedBattleEnds.Add(packet.BattleId);
                if (!_pendingResults.ContainsKey(packet.BattleId) &&
                    _outOfOrderBattleEnds.Add(packet.BattleId))
                {
                    _outOfOrderBattleEndObservedCount++;
                    DiagnosticLog.Debug($"  BattleEnd id={packet.BattleId}: arrived before BattleResult — deferring finalization");
                }

                TryFinalizeRemoteBattle(packet.BattleId);
            }
        }

        /// <summary>
        /// Receiving side of the packets sent by SyncEncounterHold. When active, the listed third
        /// parties are recorded as held with their sides and frozen, and their map events are
        /// flagged. On release, pending pre-encounter requests are settled and parties not tracked
        /// in any battle are unfrozen. On the host, release also clears the Hosted ignore from
        /// players, defers chaser release and triggers a bandit full sync.
        /// </summary>
        internal void ApplyEncounterHold(EncounterHoldPacket packet)
        {
            // The sender's party is looked up among ghost parties only when the packet carries an
            // id.
            MobileParty? player = string.IsNullOrEmpty(packet.PlayerPartyId)
                ? null
                : FindGhostParty(packet.PlayerPartyId);
            // Read before SetIgnore changes anything. A Remote bit already set on this player acts
            // as a latch that stops the release path from granting the Verified ignore to the
            // player or to released parties.
            bool hadPlayerPostBattleThreatLatch =
                player != null &&
                _ignoreReasons.TryGetValue(player.StringId, out IgnoreReason existingPlayerReason) &&
                (existingPlayerReason & IgnoreReason.Remote) != 0;
            if (player != null)
            {
                // The Hosted bit follows the packet state. On a host release without the latch,
                // the player is also marked Verified.
                SetIgnore(player, IgnoreReason.Hosted, packet.IsActive);
                if (!packet.IsActive && CoopSession.IsHost && !hadPlayerPostBattleThreatLatch)
                {
                    SetIgnore(player, IgnoreReason.Verified, true);
                }
            }
            else if (!packet.IsActive && CoopSession.IsHost && !string.IsNullOrEmpty(packet.PlayerPartyId))
            {
                // On a host release whose player is not yet resolvable, a peace grace entry is
                // queued under the raw party id, expiring PendingHostGhostPeaceGraceTtl from now.
                _pendingHostGhostPeaceGraceUntilUtc[packet.PlayerPartyId] =
                    DateTime.UtcNow.Add(PendingHostGhostPeaceGraceTtl);
                DiagnosticLog.Debug(
                    "[HOST] Queued pending ghost peace grace " +
                    $"playerPartyId={packet.PlayerPartyId}");
            }
            // A null party list becomes empty. The loop then does nothing, but the host release
            // steps after it still run.
            var parties = packet.Parties ?? Array.Empty<BattlePartyRef>();
            // Third-party cooldowns are applied only when a host activates a hold for a resolved
            // player.
            if (packet.IsActive && CoopSession.IsHost && player != null)
            {
                ApplyHostEncounterHoldThirdPartyCooldowns(parties, player, "EncounterHoldPacket", "host-remote-encounter-hold-third-party");
            }
            // A set, so a map event shared by several listed parties is flagged only once after
            // the loop.
            var frozenMapEvents = new HashSet<MapEvent>();
            foreach (var remoteParty in parties)
            {
                MobileParty? resolvedRemote =
                    PartyResolver.ResolveParty(
                        remoteParty.WorldPartySyncId,
                        remoteParty.WorldPartyKind,
                        remoteParty.PartyId,
                        remoteParty.LeaderHeroId,
                        remoteParty.CaravanOwnerHeroId,
                        remoteParty.CaravanHomeSettlementId,
                        remoteParty.VillageStringId,
                        remoteParty.MilitiaHomeSettlementId);
                // Unresolved parties, the main party and ghost parties are never frozen or
                // released here.
                if (resolvedRemote == null ||
                    resolvedRemote == MobileParty.MainParty ||
                    CoopSession.GhostPartyIds.Contains(resolvedRemote.StringId))
                {
                    continue;
                }

                // Set during release when the party belonged to a pre-encounter takeover or merge,
                // or, on a client, to any tracked battle with a nonzero id. On the host it decides
                // between restoring interaction and granting Verified.
                bool releaseCandidate = false;
                if (packet.IsActive)
                {
                    _remoteEncounterHeldPartyIds.Add(resolvedRemote.StringId);
                    // A side value other than 255 is stored for the party. 255 removes any stored
                    // side, so a stale side from an earlier hold does not survive.
                    if (remoteParty.BattleSide != 255)
                    {
                        _remoteEncounterHeldPartySides[resolvedRemote.StringId] = remoteParty.BattleSide;
                    }
                    else
                    {
                        _remoteEncounterHeldPartySides.Remove(resolvedRemote.StringId);
                    }
                }
                else
                {
                    _remoteEncounterHeldPartyIds.Remove(resolvedRemote.StringId);
                    _remoteEncounterHeldPartySides.Remove(resolvedRemote.StringId);
                    if (_preEncounterTakeoverRequestByPartyId.TryGetValue(
                        resolvedRemote.StringId,
                        out uint preEncounterBattleId))
                    {
                        releaseCandidate = true;
                        NoteClientMergedFieldBattleRemoteHoldReleased(
                            preEncounterBattleId,
                            "encounter-hold-release:pre-encounter-takeover");
                    }
                    if (_preEncounterMergeRequestByPartyId.TryGetValue(
                        resolvedRemote.StringId,
                        out uint preEncounterMergeId))
                    {
                        releaseCandidate = true;
                        NoteClientMergedFieldBattleRemoteHoldReleased(
                            preEncounterMergeId,
                            "encounter-hold-release:pre-encounter-merge");
                    }
                    if (CoopSession.IsClient)
                    {
                        // A copy of the party's battle ids, excluding battle id 0, is iterated.
                        // Each one gets a hold-release note.
                        foreach (uint trackedBattleId in BattleMembership.GetBattlesOf(resolvedRemote.StringId)
                            .Where(id => id != 0u)
                            .ToArray())
                        {
                            releaseCandidate = true;
                            NoteClientMergedFieldBattleRemoteHoldReleased(
                                trackedBattleId,
                                "encounter-hold-release:tracked-party");
                        }
                    }
                    // Both request maps are cleared for the party whether or not they held an
                    // entry.
                    _preEncounterTakeoverRequestByPartyId.Remove(resolvedRemote.StringId);
                    _preEncounterMergeRequestByPartyId.Remove(resolvedRemote.StringId);
                }
                // Unfinalized map events are collected on both activation and release, so the flag
                // set after the loop follows IsActive either way.
                if (resolvedRemote.MapEvent != null && !resolvedRemote.MapEvent.IsFinalized)
                    frozenMapEvents.Add(resolvedRemote.MapEvent);
                if (packet.IsActive)
                {
                    // The host tracks and freezes the party under battle id 0 with
                    // FreezeReason.Finished. A client applies its remote freeze state instead.
                    if (CoopSession.IsHost)
                    {
                        TrackAndFreezeRemoteBattleParty(
                            resolvedRemote,
                            0u,
                            FreezeReason.Finished);
                    }
                    else
                    {
                        ApplyRemoteBattleFreezeState(resolvedRemote);
                    }
                }
                else if (!BattleMembership.IsTrackedParty(resolvedRemote.StringId))
                {
                    // Only parties not tracked in any battle are released. Tracked parties stay
                    // frozen for their battle.
                    if (CoopSession.IsHost)
                    {
                        // removeBattleTracking is false, so only the freeze is released here.
                        ReleaseTrackedFrozenParty(
                            resolvedRemote.StringId,
                            resolvedRemote,
                            "encounter-hold-release",
                            removeBattleTracking: false);
                        // A party handed to a merged battle gets its interaction block cleared.
                        // Otherwise it is marked Verified, unless the player's latch was set.
                        if (releaseCandidate)
                        {
                            ClearReleasedEncounterHoldInteractionBlock(
                                resolvedRemote,
                                "merged-battle-handoff");
                        }
                        else if (!hadPlayerPostBattleThreatLatch)
                        {
                            SetIgnore(resolvedRemote, IgnoreReason.Verified, true);
                        }
                    }
                    else
                    {
                        BattleMembership.Include(resolvedRemote.StringId);
                        // The client restore runs only when the party is not judged unsafe. It
                        // re-enables AI decisions, requests a rethink and clears the interaction
                        // block. A failure while setting decisions is logged once and does not
                        // stop the later steps.
                        if (!ShouldSkipClientEncounterHoldInteractionRestore(
                                resolvedRemote,
                                "remote-encounter-hold-release"))
                        {
                            try
                            {
                                resolvedRemote.Ai?.SetDoNotMakeNewDecisions(false);
                            }
                            catch (Exception ex)
                            {
                                LogFreezeOperationFailureOnce(
                                    resolvedRemote,
                                    "encounter-hold-release:set-decisions",
                                    ex);
                            }

                            RequestReleasedPartyAiRethink(
                                resolvedRemote,
                                "encounter-hold-release:remote-fallback");
                            ClearReleasedEncounterHoldInteractionBlock(
                                resolvedRemote,
                                "remote-encounter-hold-release");
                        }
                    }
                }
            }

            // Applied once per distinct map event. Held events keep joining blocked while the hold
            // is active.
            foreach (MapEvent mapEvent in frozenMapEvents)
            {
                BannerlordTogether.Patches.FreezeJoinBattleMapEventPatch.SetRemoteEncounterHeldMapEvent(
                    mapEvent,
                    packet.IsActive,
                    "EncounterHoldPacket");
            }

            // Every party whose ignore reasons include Hosted is cleared, not only this packet's
            // player, using a copy of the map. Verified is added unless the latch is set or that
            // party has its own Remote bit. A null campaign resolves nothing and skips the party.
            if (CoopSession.IsHost && !packet.IsActive && player != null)
            {
                foreach (KeyValuePair<string, IgnoreReason> pair in _ignoreReasons.ToList())
                {
                    MobileParty? clearedPlayer = (pair.Value & IgnoreReason.Hosted) != 0
                        ? Campaign.Current?.MobileParties.FirstOrDefault(mp => mp.StringId == pair.Key)
                        : null;
                    if (clearedPlayer != null)
                    {
                        SetIgnore(clearedPlayer, IgnoreReason.Hosted, false);
                        if (!hadPlayerPostBattleThreatLatch && (pair.Value & IgnoreReason.Remote) == 0)
                            SetIgnore(clearedPlayer, IgnoreReason.Verified, true);
                    }
                }
            }

            // Chasers are released 2 seconds later, not immediately.
            if (CoopSession.IsHost && !packet.IsActive)
            {
                // Defer release: don't unfreeze chasers until after encounter menu exits.
                _heldChasersReleaseAtUtc = DateTime.UtcNow.AddSeconds(2.0);
                DiagnosticLog.Debug("  ClearChasers: defer release (encounter-end grace)");
            }

            // On host release, bandit state is resent in full so clients see bandit positions
            // after the hold ends.
            if (CoopSession.IsHost && !packet.IsActive)
            {
                BanditSyncBehavior.Instance?.SendFullSync();
            }
        }

        /// <summary>
        /// Ends the other-party ignore window of a released party by setting it to the current
        /// time. It returns early for null or the main party, for parties a client judges unsafe,
        /// for parties still tracked in a battle, and for parties inside an unfinalized map event.
        /// Bandits also have their main-party attack lock cleared.
        /// </summary>
        private static void ClearReleasedEncounterHoldInteractionBlock(MobileParty party, string reason)
        {
            if (party == null || party == MobileParty.MainParty)
                return;
            if (ShouldSkipClientEncounterHoldInteractionRestore(party, reason))
                return;
            if (BattleMembership.IsTrackedParty(party.StringId))
                return;

            if (party.MapEvent != null && !party.MapEvent.IsFinalized)
                return;

            try
            {
                party.IgnoreByOtherPartiesTill(CampaignTime.Now);
            }
            catch (Exception ex)
            {
                LogFreezeOperationFailureOnce(
                    party,
                    "encounter-hold-release:clear-ignore",
                    ex);
            }

            if (party.IsBandit)
            {
                TryClearDoNotAttackMainPartyUntil(
                    party,
                    "encounter-hold-release:clear-bandit-main-party-lock");
            }

            DiagnosticLog.Debug($"[{(CoopSession.IsHost ? "HOST" : "CLIENT")}] EncounterHold release restored interaction party={party.StringId} reason={reason}");
        }

        /// <summary>
        /// Returns false, meaning restore, when no Instance exists or the party is not reported
        /// unsafe. It returns true only after logging the reason and the cleanup state. There is no
        /// host check here, so the host result depends entirely on
        /// IsClientPartyUnsafeForInteractionRestore.
        /// </summary>
        private static bool ShouldSkipClientEncounterHoldInteractionRestore(
            MobileParty party,
            string source)
        {
            if (Instance == null)
                return false;

            if (!Instance.IsClientPartyUnsafeForInteractionRestore(
                    party,
                    out string reason))
            {
                return false;
            }

            DiagnosticLog.Debug(
                "[CLIENT CLEANUP] SkipInteractionRestore " +
                $"party={party.StringId} source={source} reason={reason} " +
                Instance.DescribeClientCleanupState(party));
            return true;
        }

        /// <summary>
        /// Compares the local encounter with the last hold that was sent. It sends
        /// EncounterHold(true) when a hold starts or its party refs change, and a single
        /// EncounterHold(false) when it ends. Nothing happens without an active session or a main
        /// party.
        /// </summary>
        internal void SyncEncounterHold()
        {
            if (!CoopSession.IsActive) return;
            if (MobileParty.MainParty == null) return;

            PlayerEncounter? current = PlayerEncounter.Current;
            MobileParty? encountered = PlayerEncounter.EncounteredMobileParty;
            bool mainHeroIsPrisoner = Hero.MainHero?.IsPrisoner == true;
            // Only the out settlement is used. A siege counts as busy when that settlement's party
            // is in an unfinalized map event of type Siege.
            TryGetNativeSiegeEncounterHoldSettlement(out Settlement? nativeSiegeSettlement);
            bool mainPartyBusyWithSiege =
                nativeSiegeSettlement?.Party?.MapEvent != null &&
                !nativeSiegeSettlement.Party.MapEvent.IsFinalized &&
                nativeSiegeSettlement.Party.MapEvent.EventType == MapEvent.BattleTypes.Siege;

            // State-machine release path: if the main hero is being held as a
            // prisoner, the captor encounter is no longer a player encounter.
            // Treat encountered as null so the release branch fires below and
            // _encounterHoldActive flips false cleanly.
            if (mainHeroIsPrisoner)
            {
                current = null;
                encountered = null;
            }

            // A hold needs a current encounter plus either an encountered party or a busy siege. A
            // siege alone is enough while encountered is null.
            if (current != null && (encountered != null || mainPartyBusyWithSiege))
            {
                // Client bandit encounters: if a recent local bandit battle is suppressing a
                // re-engage, the existing lock is kept. Otherwise the bandit's do-not-attack lock
                // on the main party is cleared, unless a recent captor grace applies.
                if (encountered != null && CoopSession.IsClient &&
                    encountered.IsBandit &&
                    !CoopSession.GhostPartyIds.Contains(encountered.StringId))
                {
                    if (ShouldSuppressClientRecentLocalBanditBattleReengage(
                            encountered,
                            "SyncEncounterHold"))
                    {
                        DiagnosticLog.Debug(
                            $"[CLIENT] Encountered bandit {encountered.StringId}: " +
                            "preserved recent local battle hold");
                    }
                    else if (!HasClientRecentCaptivityCaptorGrace(encountered))
                    {
                        TryClearDoNotAttackMainPartyUntil(
                            encountered,
                            "client-encountered-bandit");
                        DiagnosticLog.Debug(
                            $"[CLIENT] Encountered bandit {encountered.StringId}: " +
                            "cleared DoNotAttackMainParty");
                    }
                }

                // The refs are rebuilt on every call. The local release time is reset, so a
                // deferred release is cancelled while the encounter continues.
                BattlePartyRef[] parties = BuildEncounterHoldRefs(encountered, nativeSiegeSettlement);
                RefreshLocalEncounterHeldParties(parties, nativeSiegeSettlement);
                ApplyHostEncounterHoldThirdPartyCooldowns(parties, MobileParty.MainParty, "SyncEncounterHold", "host-encounter-hold-third-party");
                _localEncounterHeldReleaseAtUtc = DateTime.MinValue;
                // Sends only on a change. Example: the same two refs on consecutive calls send
                // nothing, but a third party joining makes the arrays unequal and triggers a fresh
                // send.
                if (!_encounterHoldActive ||
                    !_hasEncounterHoldRefs ||
                    !AreEncounterHoldRefsEqual(_encounterHoldRefs, parties))
                {
                    // The suppression returns before any state is stored, so _encounterHoldActive
                    // and the refs keep their old values and the check runs again on the next
                    // call.
                    if (ShouldSuppressPostSiegeEncounterHoldTrue(
                            encountered,
                            nativeSiegeSettlement,
                            "SyncEncounterHold",
                            out string suppressReason,
                            out MenuGuardState suppressFacts))
                    {
                        SuppressPostSiegeEncounterHoldTrue("SyncEncounterHold", suppressReason, suppressFacts);
                        return;
                    }

                    // The state is stored before sending, so the next call compares against these
                    // refs.
                    _encounterHoldActive = true;
                    _encounterHoldRefs = parties;
                    _hasEncounterHoldRefs = true;
                    LogHostSiegeEncounterHoldDiagnostic(
                        "sync-encounter-hold",
                        encountered,
                        nativeSiegeSettlement,
                        parties);
                    DiagnosticLog.Debug(
                        $"[{(CoopSession.IsHost ? "HOST" : "CLIENT")}] Send EncounterHold(true) encountered={encountered?.StringId ?? "none"} " +
                        $"settlement={nativeSiegeSettlement?.StringId ?? "none"} parties={parties.Length}");
                    SendEncounterHold(new EncounterHoldPacket
                    {
                        IsActive = true,
                        PlayerPartyId = MobileParty.MainParty.StringId,
                        Parties = parties
                    });
                }
            }
            else if (_encounterHoldActive)
            {
                // The flag is cleared first, so this release branch runs once per hold.
                _encounterHoldActive = false;
                // With no map event, held parties are released now. If a map event exists and
                // parties are held, release is delayed 2 seconds so they are not released while
                // the map event rebuilds.
                bool mapEventNull = MobileParty.MainParty?.MapEvent == null;
                // Log peace grace decision with actual MapEvent state
                DiagnosticLog.Debug($"[CLIENT] SyncEncounterHold exit: MapEvent={(mapEventNull ? "null" : "active")} → peaceGrace={CoopSession.IsClient && mapEventNull}");
                if (mapEventNull)
                {
                    ReleaseLocalEncounterHeldParties("encounter-end");
                    _localEncounterHeldReleaseAtUtc = DateTime.MinValue;
                }
                else if (_localEncounterHeldPartyIds.Count > 0)
                {
                    // Battle-start grace: defer release while map event rebuilds
                    _localEncounterHeldReleaseAtUtc = DateTime.UtcNow.AddSeconds(2.0);
                    DiagnosticLog.Debug("  LocalEncounterHold: defer release (battle-start grace)");
                }
                // Keep NPCs frozen briefly after encounter menu closes to prevent rush
                // from AI that resumes normal behavior before the client cloned battle ends.
                if (CoopSession.IsClient && mapEventNull)
                    BeginClientEncounterPeaceGrace("encounter-end");
                // The release reuses the last sent refs, so the receiver releases exactly the
                // parties it was told to hold.
                if (_hasEncounterHoldRefs)
                {
                    SendEncounterHold(new EncounterHoldPacket
                    {
                        IsActive = false,
                        PlayerPartyId = MobileParty.MainParty.StringId,
                        Parties = _encounterHoldRefs
                    });
                }
            }
        }

        /// <summary>
        /// Keeps a single slot, overwritten on each call. Only map events at a siege stage with a
        /// settlement id and a nonzero battle id are recorded. The timestamp drives the post-siege
        /// hold suppression.
        /// </summary>
        private void NoteRecentLocalSettlementBattleCompletion(
            MapEvent? mapEvent,
            uint battleId,
            string source)
        {
            if (mapEvent == null || battleId == 0u)
                return;

            if (!SiegeContextMatcher.IsSiegeStage(
                    (int)mapEvent.EventType))
            {
                return;
            }

            string settlementId = GetBattleStartSettlementId(mapEvent);
            if (string.IsNullOrEmpty(settlementId))
                return;

            _lastLocalSettlementBattleCompletedUtc = DateTime.UtcNow;
            _lastLocalSettlementBattleCompletedSettlementId = settlementId;
            _lastLocalSettlementBattleCompletedBattleId = battleId;

            DiagnosticLog.Debug(
                $"[POST-SIEGE MENU GUARD] RecentLocalSettlementBattleCompleted " +
                $"battleId={battleId} settlement={settlementId} type={mapEvent.EventType} source={source}");
        }

        /// <summary>
        /// The outs are reset first. The method returns false if nothing has been recorded
        /// (MinValue), if the record is older than RecentLocalSettlementBattleCompletionSeconds, or
        /// if the stored id or battle id is empty.
        /// </summary>
        private bool HasRecentLocalSettlementBattleCompletion(
            out string settlementId,
            out uint battleId)
        {
            settlementId = "";
            battleId = 0u;

            if (_lastLocalSettlementBattleCompletedUtc == DateTime.MinValue)
                return false;

            if ((DateTime.UtcNow - _lastLocalSettlementBattleCompletedUtc) >
                TimeSpan.FromSeconds(RecentLocalSettlementBattleCompletionSeconds))
            {
                return false;
            }

            settlementId = _lastLocalSettlementBattleCompletedSettlementId;
            battleId = _lastLocalSettlementBattleCompletedBattleId;
            return !string.IsNullOrEmpty(settlementId) && battleId != 0u;
        }

        /// <summary>
        /// Passes the recent-completion result and its settlement id to MenuGuard and discards the
        /// battle id. When nothing recent exists, the settlement id passed is the reset empty
        /// value.
        /// </summary>
        private bool ShouldSuppressPostSiegeEncounterHoldTrue(
            MobileParty? encountered,
            Settlement? nativeSiegeSettlement,
            string source,
            out string reason,
            out MenuGuardState facts)
        {
            return MenuGuard.ShouldBlockRecentSettlementBattle(
                HasRecentLocalSettlementBattleCompletion(
                    out string recentSettlementId,
                    out _),
                recentSettlementId,
                encountered,
                nativeSiegeSettlement,
                source,
                out reason,
                out facts);
        }
    }
}
