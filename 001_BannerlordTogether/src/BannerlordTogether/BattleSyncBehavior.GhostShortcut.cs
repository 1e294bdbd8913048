/*
 * Handles several battle synchronisation steps. It maps an attack between the main party and a
 * co-op ghost party onto one tracked battle, and on the host it starts a real encounter for a
 * client takeover and folds pending ghost merges into it. It also applies battle results and hero
 * captivity packets received from the other side, and it logs battle lifecycle state or clears it.
 * All of these methods share per-battle collections keyed by a uint battle id, such as
 * _battlePlayerPartyIds, _clientTakeoverBattles, _pendingResults and _finalizedRemoteBattles.
 * Party membership for each battle comes from BattleMembership, and ids are resolved to live
 * parties through Campaign.Current.MobileParties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using Diagnostics;
using Authority;

namespace BannerlordTogether
{
    // HOST/CLIENT battle synchronisation behavior.
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
        // Returns true when main-party attacker ghost-shortcut attack may synthesize a host player encounter.
        internal bool TryResolveGhostShortcutBattle(MobileParty attacker, MobileParty defender,
            out uint battleId, out string enemyPartyId, out string reason)
        {
            // Every output is reset first, so any false return leaves battleId at 0 and
            // enemyPartyId empty. The default reason covers the early exits up to the ghost check.
            battleId = 0;
            enemyPartyId = string.Empty;
            reason = "not-main-vs-ghost";
            if (!CoopSession.IsActive || attacker == null || defender == null || MobileParty.MainParty == null)
                return false;

            // The main party may be either attacker or defender, but the other side must be a
            // listed ghost. Two non-main parties, or a main party facing a non-ghost, return false
            // with "not-main-vs-ghost".
            MobileParty ghost = null;
            if (attacker == MobileParty.MainParty && CoopSession.GhostPartyIds.Contains(defender.StringId)) ghost = defender;
            else if (defender == MobileParty.MainParty && CoopSession.GhostPartyIds.Contains(attacker.StringId)) ghost = attacker;
            if (ghost == null) return false;

            // A candidate is a battle whose recorded player resolves to this ghost and that still
            // has at least one tracked member present as a live MobileParty.
            List<uint> activeBattles = _battlePlayerPartyIds
                .Where(kvp => DoesBattleBelongToGhost(kvp.Key, ghost))
                .Select(kvp => kvp.Key)
                .Distinct()
                .Where(HasActiveGhostShortcutParticipants)
                .ToList();

            if (activeBattles.Count == 0)
            {
                reason = "no-active-player-battle-for-ghost";
                return false;
            }

            // More than one match is refused rather than picked. The reason lists every id, for
            // example "ambiguous-battles:12,17" for battles 12 and 17.
            if (activeBattles.Count > 1)
            {
                reason = "ambiguous-battles:" + string.Join(",", activeBattles);
                return false;
            }

            battleId = activeBattles[0];
            // On a client, success carries only the battle id and enemyPartyId stays empty. Only
            // the host goes on to choose an enemy party to encounter.
            if (!CoopSession.IsHost)
            {
                reason = "ok";
                return true;
            }

            enemyPartyId = SelectGhostShortcutEnemyPartyId(battleId);
            // On the host, a battle with no usable enemy counts as a failure. battleId is zeroed
            // again so the caller sees no half-filled result.
            if (string.IsNullOrEmpty(enemyPartyId))
            {
                reason = "no-enemy-anchor-for-battle:" + battleId;
                battleId = 0;
                return false;
            }

            reason = "ok";
            return true;
        }

        private bool DoesBattleBelongToGhost(uint battleId, MobileParty ghost)
        {
            if (ghost == null) return false;
            // A recorded player party id is resolved through FindGhostParty, and the result is
            // compared with the ghost by reference. The fallback below applies only on the host,
            // only for takeover battles, and only when exactly one ghost is listed.
            if (!_battlePlayerPartyIds.TryGetValue(battleId, out string playerPartyId)
                || string.IsNullOrEmpty(playerPartyId))
            {
                // Without a recorded owner, a takeover battle belongs to the session's only ghost.
                return CoopSession.IsHost
                    && _clientTakeoverBattles.Contains(battleId)
                    && CoopSession.GhostPartyIds.Count == 1
                    && CoopSession.GhostPartyIds.Contains(ghost.StringId);
            }
            return FindGhostParty(playerPartyId) == ghost;
        }

        private bool HasActiveGhostShortcutParticipants(uint battleId)
        {
            // Stale member ids whose parties no longer exist are skipped by
            // GetTrackedBattleParties, so a battle left with only such ids is not active.
            return GetTrackedBattleParties(battleId).Any();
        }

        /// <summary>
        /// Yields lazily, so each enumeration scans MobileParties once per member id. Nothing is
        /// yielded when Campaign.Current is null, and ids with no matching party are skipped.
        /// </summary>
        private static IEnumerable<MobileParty> GetTrackedBattleParties(uint battleId)
        {
            foreach (string partyId in BattleMembership.GetPartiesOf(battleId))
            {
                var party = Campaign.Current?.MobileParties.FirstOrDefault(p => p.StringId == partyId);
                if (party != null)
                    yield return party;
            }
        }

        /// <summary>
        /// Returns empty when the battle has no live tracked party or there is no main party.
        /// </summary>
        private static string SelectGhostShortcutEnemyPartyId(uint battleId)
        {
            var battleParties = GetTrackedBattleParties(battleId).ToList();
            if (battleParties.Count == 0 || MobileParty.MainParty == null)
                return string.Empty;

            // Parties whose faction is at war with the main party's faction are preferred. Only if
            // none exist are all tracked parties considered, so the result is not guaranteed to be
            // hostile.
            var playerFaction = MobileParty.MainParty.MapFaction;
            var activeEnemies = battleParties
                .Where(p => p.MapFaction != null && p.MapFaction.IsAtWarWith(playerFaction))
                .ToList();
            // The closest party is chosen by squared distance to the main party. For example,
            // parties 3 and 5 units away give 9 and 25, so the first one wins.
            return (activeEnemies.Count > 0 ? activeEnemies : battleParties)
                .OrderBy(p => p.Position2D.DistanceSquared(MobileParty.MainParty.Position2D))
                .FirstOrDefault()?.StringId ?? string.Empty;
        }

        private void TryStartHostTakeoverEncounter(uint clientBattleId)
        {
            // This step is host-only. The checks below keep it from opening a second encounter
            // while the main party is already in a map event or a player encounter exists.
            if (!CoopSession.IsHost
                || MobileParty.MainParty == null
                || Campaign.Current == null)
            {
                return;
            }

            if (MobileParty.MainParty.MapEvent != null)
            {
                DiagnosticLog.Info($"[HOST MERGE] Explicit host encounter skipped clientBattle={clientBattleId} reason=main-party-already-in-map-event");
                return;
            }

            if (PlayerEncounter.Current != null)
            {
                DiagnosticLog.Info($"[HOST MERGE] Explicit host encounter skipped clientBattle={clientBattleId} reason=player-encounter-already-active");
                return;
            }

            // An enemy id stored earlier for this client battle is tried first. A stored null is
            // treated as no preference.
            string preferredEnemyId = _pendingTakeoverEnemyPartyIds.TryGetValue(clientBattleId, out string stored)
                ? stored ?? string.Empty
                : string.Empty;
            // Returns null only when the client battle has no live tracked party at all.
            MobileParty enemyParty = ResolveTakeoverEnemyParty(clientBattleId, preferredEnemyId);
            if (enemyParty == null)
            {
                DiagnosticLog.Info($"[HOST MERGE] Explicit host encounter skipped clientBattle={clientBattleId} reason=no-active-enemy preferred={preferredEnemyId}");
                return;
            }

            try
            {
                DiagnosticLog.Info($"[HOST MERGE] Explicit host encounter start clientBattle={clientBattleId} enemy={enemyParty.StringId}");
                // The encounter is started first, so the merge consumer right after finds a
                // PlayerMapEvent to add the ghost and takeover parties to. Any exception from
                // either call is logged and not rethrown. If the start throws, the pending merge
                // stays armed for a later attempt.
                EncounterManager.StartPartyEncounter(MobileParty.MainParty.Party, enemyParty.Party);
                TryConsumePendingGhostMergeOnActivePlayerMapEvent("ExplicitHostEncounter");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Info($"[HOST MERGE] Explicit host encounter failed clientBattle={clientBattleId} enemy={enemyParty.StringId} ex={ex.Message}");
            }
        }

        /// <summary>
        /// Resolution order is: the preferred id among tracked parties, then the nearest-enemy
        /// choice from SelectGhostShortcutEnemyPartyId, then simply the first tracked party.
        /// </summary>
        private MobileParty ResolveTakeoverEnemyParty(uint clientBattleId, string preferredEnemyId)
        {
            var battleParties = GetTrackedBattleParties(clientBattleId).ToList();
            if (battleParties.Count == 0) return null;

            if (!string.IsNullOrEmpty(preferredEnemyId))
            {
                var preferred = battleParties.FirstOrDefault(p => p.StringId == preferredEnemyId);
                if (preferred != null) return preferred;
            }

            string fallbackEnemyId = SelectGhostShortcutEnemyPartyId(clientBattleId);
            if (!string.IsNullOrEmpty(fallbackEnemyId))
            {
                var fallback = battleParties.FirstOrDefault(p => p.StringId == fallbackEnemyId);
                if (fallback != null) return fallback;
            }

            return battleParties.FirstOrDefault();
        }

        private static MobileParty FindGhostParty(string playerPartyId)
        {
            // Without a running campaign no party can be looked up, so null is returned.
            if (Campaign.Current == null) return null;
            if (!string.IsNullOrEmpty(playerPartyId))
            {
                // A dedicated ghost is tried first under the prefixed id, for example
                // "bt_ghost_p1" for player party "p1". After that, a party whose own id is the
                // player id is accepted if it is listed as a ghost.
                var named = Campaign.Current.MobileParties.FirstOrDefault(
                    p => p.StringId == "bt_ghost_" + playerPartyId);
                if (named != null) return named;
                var byOriginal = Campaign.Current.MobileParties.FirstOrDefault(
                    p => p.StringId == playerPartyId && CoopSession.GhostPartyIds.Contains(p.StringId));
                if (byOriginal != null) return byOriginal;
            }
            // Companion-ghost fallback: if we're missing an explicit ghost for this
            // player and the session has exactly one ghost in play, treat that as
            // the natural target.
            if (CoopSession.GhostPartyIds.Count == 1)
            {
                var only = CoopSession.GhostPartyIds.First();
                return Campaign.Current.MobileParties.FirstOrDefault(p => p.StringId == only);
            }
            return null;
        }

        internal void ApplyBattleResult(BattleResultPacket packet)
        {
            // The tag only labels log lines. Routing below depends on the session role checks.
            string tag = CoopSession.IsHost ? "HOST" : "CLIENT";
            // The critical transition is logged only for battles tied to the local player or
            // results the client took part in. The log gate then keeps it to once per role, battle
            // and phase.
            if (packet.ClientParticipated || IsPlayerRelevantBattle(packet.BattleId))
            {
                LogCriticalBattleTransition(
                    "result-received",
                    packet.BattleId,
                    $"outcomes={packet.Parties?.Length ?? 0} " +
                    $"clientParticipated={packet.ClientParticipated} " +
                    $"receivedEnd={_receivedBattleEnds.Contains(packet.BattleId)}",
                    SlotKind.Value0);
            }
            LogBattleResultReceived(packet, tag);
            LogBattleLifecycleVerbose(tag + ":RecvBattleResult", packet.BattleId, null);
            // Ids kept in _finalizedRemoteBattles, for example by ClearRemoteBattleLifecycleState
            // with preserveReleaseTombstones, make any later result for that battle a no-op.
            if (_finalizedRemoteBattles.Contains(packet.BattleId))
            {
                DiagnosticLog.Info($"[{tag}] BattleResult id={packet.BattleId}: duplicate after finalization — ignored");
                return;
            }
            // On the host, takeover battles are handled entirely by the takeover apply paths.
            // Partial and final results split there, and neither is stored in _pendingResults.
            if (CoopSession.IsHost && _clientTakeoverBattles.Contains(packet.BattleId))
            {
                if (packet.IsPartialResult)
                {
                    ApplyClientTakeoverPartialResult(packet);
                }
                else
                {
                    ApplyClientTakeoverResult(packet);
                }
                return;
            }

            // A client that took part applies its merged outcome first and then still falls
            // through to store the packet and try to finalize.
            if (CoopSession.IsClient && packet.ClientParticipated)
            {
                ApplyMergedClientBattleOutcome(packet);
            }
            if (CoopSession.IsClient && _remoteAuthorityBattles.Contains(packet.BattleId))
            {
                // Result arriving proves host still owns this battle.
                NoteClientRemoteBattleEvidence(packet.BattleId, "battle-result", null, true);
            }

            // A later result for the same id replaces an earlier stored one. Finalization is
            // attempted immediately, and the trace records whether a battle end has already been
            // received.
            _pendingResults[packet.BattleId] = packet;
            DiagnosticLog.Trace($"[BATTLE TRACE] {tag}:BattleResultStored battleId={packet.BattleId} " +
                $"pendingResult=True receivedBattleEnd={_receivedBattleEnds.Contains(packet.BattleId)} " +
                $"remoteAuthority={_remoteAuthorityBattles.Contains(packet.BattleId)}");
            TryFinalizeRemoteBattle(packet.BattleId);
        }

        internal void ApplyHeroCaptivity(HeroCaptivityPacket packet)
        {
            // Only clients apply captivity. Packets with no hero id, an unknown hero or a dead
            // hero are dropped.
            if (!CoopSession.IsClient) return;
            if (string.IsNullOrEmpty(packet.HeroId)) return;

            var hero = CharacterObject.Find(packet.HeroId)?.HeroObject;
            if (hero == null || hero.IsDead) return;
            DiagnosticLog.Info($"[CLIENT] Recv HeroCaptivity hero={packet.HeroId} prisoner={packet.IsPrisoner} captor={packet.CaptorParty.PartyId}");

            // This is the release path. released becomes true if either release action succeeds.
            // Otherwise a no-op line records why nothing changed.
            if (!packet.IsPrisoner)
            {
                bool released = false;
                if (hero.IsPrisoner)
                {
                    try
                    {
                        EndCaptivityAction.ApplyByReleasedAfterBattle(hero);
                        released = true;
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog.Info("[CLIENT] HeroCaptivity: release failed hero=" + hero.StringId +
                                   " ex=" + ex.Message);
                    }
                }

                // Releasing a local clan hero also ends the local main hero's captivity.
                if (hero != Hero.MainHero && IsLocalPlayerClanHero(hero) && Hero.MainHero?.IsPrisoner == true)
                {
                    try
                    {
                        EndCaptivityAction.ApplyByReleasedAfterBattle(Hero.MainHero);
                        released = true;
                        DiagnosticLog.Info("[CLIENT] HeroCaptivity: released local main hero from co-op captive state triggerHero=" + hero.StringId);
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog.Info("[CLIENT] HeroCaptivity: local main hero release failed triggerHero=" +
                                   hero.StringId + " ex=" + ex.Message);
                    }
                }

                if (!released)
                {
                    DiagnosticLog.Info("[CLIENT] HeroCaptivity: release no-op hero=" + hero.StringId +
                        $" localPlayerClanHero={(IsLocalPlayerClanHero(hero) ? 1 : 0)}" +
                        $" mainPrisoner={(Hero.MainHero?.IsPrisoner == true ? 1 : 0)}");
                }
                return;
            }

            // This is the capture path. The captor is resolved from every identifying field in the
            // packet's party reference. A captor that is the local main party is ignored.
            var captorRef = packet.CaptorParty;
            var captor = PartyResolver.ResolveParty(
                captorRef.WorldPartySyncId,
                captorRef.WorldPartyKind,
                captorRef.PartyId,
                captorRef.LeaderHeroId,
                captorRef.CaravanOwnerHeroId,
                captorRef.CaravanHomeSettlementId,
                captorRef.VillageStringId,
                captorRef.MilitiaHomeSettlementId);
            if (captor == null || captor == MobileParty.MainParty) return;

            // Never hold a native prisoner attached to a co-op ghost.
            if (CoopSession.GhostPartyIds.Contains(captor.StringId)) return;

            // If the hero is already held by this captor, nothing is done, so repeated packets do
            // not re-apply the capture.
            if (hero.IsPrisoner && hero.PartyBelongedToAsPrisoner == captor.Party)
                return;

            // A hero held by a different party is released first so it can be moved to the new
            // captor. A failed release does not stop the capture attempt that follows.
            if (hero.IsPrisoner && hero.PartyBelongedToAsPrisoner != null
                && hero.PartyBelongedToAsPrisoner != captor.Party)
            {
                try { EndCaptivityAction.ApplyByReleasedAfterBattle(hero); }
                catch { }
            }

            try
            {
                // A failed capture is logged and leaves the hero in whatever state the release
                // step left it.
                TakePrisonerAction.Apply(captor.Party, hero);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Info("[CLIENT] HeroCaptivity: capture failed hero=" + hero.StringId +
                    " captor=" + captor.StringId + " ex=" + ex.Message);
            }
        }

        /// <summary>
        /// A hero counts as a local clan hero if any of these checks passes, in this order: the
        /// main hero, companion of or member of the player clan, the player-companion flag, a
        /// companion mirror key, or presence in the main party's roster. Null gives false.
        /// </summary>
        private static bool IsLocalPlayerClanHero(Hero hero)
        {
            if (hero == null) return false;
            var playerClan = Clan.PlayerClan;
            if (hero == Hero.MainHero)
                return true;

            if (playerClan != null
                && (hero.CompanionOf == playerClan || hero.Clan == playerClan))
            {
                return true;
            }

            if (hero.IsPlayerCompanion)
                return true;

            if (CompanionMirror.TryFindMirrorKey(hero, out string mirrorKey))
                return true;

            // A hero currently in the local main party's roster.
            var main = MobileParty.MainParty;
            if (main == null)
                return false;
            // The roster check runs last and matches heroes only through each troop element's
            // HeroObject, so ordinary troops never match.
            TroopRoster roster = main.MemberRoster;
            return roster != null && roster.GetTroopRoster().Any(element => element.Character?.HeroObject == hero);
        }

        /// <summary>
        /// A battle matters to the local player when a player party is recorded for it, the
        /// player is involved in it remotely, or it is the battle the client is merged into,
        /// taking over or waiting on.
        /// </summary>
        private bool IsPlayerRelevantBattle(uint battleId)
        {
            // Battle id 0 is never relevant. Otherwise any one of the listed memberships is
            // enough, including the merged battle while the client is still participating.
            return battleId != 0 &&
                   (_battlePlayerPartyIds.ContainsKey(battleId) ||
                    _playerInvolvedRemoteBattles.Contains(battleId) ||
                    _clientTakeoverBattles.Contains(battleId) ||
                    _clientAwaitingHostTakeoverBattleIds.Contains(battleId) ||
                    (_mergedClientParticipating && _mergedClientBattleId == battleId));
        }

        /// <summary>
        /// Each phase is logged once per battle, whatever the verbose setting.
        /// </summary>
        private void LogCriticalBattleTransition(string phase, uint battleId, string detail, SlotKind severity)
        {
            // The dedupe key is role, battle id and phase. The same phase for the same battle is
            // therefore written once per role, whatever severity is passed.
            string role = Diagnostics.LogEventDeduper.ResolveRoleName(CoopSession.IsHost, CoopSession.IsClient, CoopSession.IsSpectator);
            if (!_criticalTransitionLogGate.TryRecordEvent(role, battleId, phase))
                return;
            DiagnosticLog2.Write(severity, $"[BATTLE CRITICAL] role={role} phase={phase} battleId={battleId} {detail}");
        }

        private void LogBattleResultReceived(BattleResultPacket packet, string tag)
        {
            // Receipts are summarised under the battle id and role tag, separating partial from
            // final results and participating from non-participating ones.
            _battleResultReceiveSummary.Record(
                packet.BattleId.ToString(),
                tag,
                $"partial={packet.IsPartialResult}|clientParticipated={packet.ClientParticipated}",
                $"battleId={packet.BattleId} outcomes={packet.Parties?.Length ?? 0}");
        }

        private void LogBattleLifecycleVerbose(string phase, uint battleId, MapEvent mapEvent)
        {
            // Returning early when verbose logging is off also skips enumerating battle membership
            // for the member count.
            if (!DiagnosticLog.IsVerbose())
                return;
            DiagnosticLog.WriteVerbose(
                $"[BATTLE LIFECYCLE] phase={phase} battleId={battleId} mapEvent={mapEvent?.StringId ?? "none"} " +
                $"remoteAuthority={_remoteAuthorityBattles.Contains(battleId)} pendingResult={_pendingResults.ContainsKey(battleId)} " +
                $"receivedEnd={_receivedBattleEnds.Contains(battleId)} finalized={_finalizedRemoteBattles.Contains(battleId)} " +
                $"members={BattleMembership.GetPartiesOf(battleId).Count()}");
        }

        /// <summary>
        /// Forgets everything the remote battle lifecycle kept for this id. With
        /// preserveReleaseTombstones the id is kept as finalized, so late packets for it are seen as
        /// released and dropped.
        /// </summary>
        private void ClearRemoteBattleLifecycleState(uint battleId, bool preserveReleaseTombstones = false)
        {
            // The first three removals record whether each piece of state existed, and those flags
            // appear in the summary line. The remaining per-battle entries are dropped without
            // being tracked.
            bool hadRemoteAuthority = _remoteAuthorityBattles.Remove(battleId);
            bool hadPendingResult = _pendingResults.Remove(battleId);
            bool hadReceivedEnd = _receivedBattleEnds.Remove(battleId);
            _playerInvolvedRemoteBattles.Remove(battleId);
            _outOfOrderBattleEnds.Remove(battleId);
            _clientUnsafeRemoteBattleFinalizeLogged.Remove(battleId);
            _clientUnsafeRemoteBattleFinalizeReasonByBattle.Remove(battleId);
            _clientUnsafeRemoteBattleFinalizeFirstUtcByBattle.Remove(battleId);
            _clientTakeoverPrematureNoWinnerFinalizations.Remove(battleId);
            _battlePlayerPartyIds.Remove(battleId);
            _battleAttackerPartyIds.Remove(battleId);
            _battleDefenderPartyIds.Remove(battleId);
            _battleTypesById.Remove(battleId);
            _clientRemoteBattleEvidenceById.Remove(battleId);
            _pending.Remove(battleId);
            // With a tombstone, the id stays finalized, so ApplyBattleResult later drops results
            // for it. Without one, the id is forgotten completely and a later packet for it is
            // treated as new.
            if (preserveReleaseTombstones)
                _finalizedRemoteBattles.Add(battleId);
            else
                _finalizedRemoteBattles.Remove(battleId);
            _remoteBattleLifecycleClearSummary.Record(
                battleId.ToString(),
                CoopSession.IsHost ? "HOST" : "CLIENT",
                $"tombstone={preserveReleaseTombstones}",
                $"battleId={battleId} remoteAuthority={hadRemoteAuthority} pendingResult={hadPendingResult} receivedEnd={hadReceivedEnd}");
        }

        /// <summary>
        /// Host only. A ghost merge armed within GhostMergeTtlSeconds is added to the player map
        /// event that is already running; an older one is dropped.
        /// </summary>
        private void TryConsumePendingGhostMergeOnActivePlayerMapEvent(string source)
        {
            // A pending id of 0u means no ghost merge is armed. Clients never consume merges.
            if (!CoopSession.IsHost || _pendingGhostMergeBattleId == 0u)
                return;
            MapEvent mapEvent = MapEvent.PlayerMapEvent;
            // A missing or finalized player map event leaves the pending merge armed for a later
            // call.
            if (mapEvent == null || mapEvent.IsFinalized)
                return;

            // Age is measured in seconds from the arming time. An age above GhostMergeTtlSeconds
            // clears the pending id without adding any party.
            var ageSec = (DateTime.UtcNow - _pendingGhostMergeArmedUtc).TotalSeconds;
            if (ageSec > GhostMergeTtlSeconds)
            {
                DiagnosticLog.Write(
                    $"[HOST MERGE] {source}: discarding stale pending merge " +
                    $"clientBattle={_pendingGhostMergeBattleId} age={ageSec:F1}s");
                _pendingGhostMergeBattleId = 0u;
                return;
            }

            // The pending id is cleared before the adds run, so it is consumed only once.
            uint consumedMergeId = _pendingGhostMergeBattleId;
            _pendingGhostMergeBattleId = 0u;
            // If the map event has no registered battle id, battleId stays 0 and the three adds
            // still run with it.
            _battleIds.TryGetValue(mapEvent, out uint battleId);
            // The ghost is added before the takeover enemy and friendly parties. Only the ghost
            // add's success is reported in the log.
            bool mainAdded = TryAddGhostToMapEvent(mapEvent, battleId);
            TryAddPendingTakeoverEnemyPartiesToMapEvent(mapEvent, battleId, consumedMergeId);
            TryAddPendingTakeoverFriendlyPartiesToMapEvent(mapEvent, battleId, consumedMergeId);
            DiagnosticLog.Write(
                $"[HOST MERGE] {source}: consumed pending merge clientBattle={consumedMergeId} " +
                $"age={ageSec:F1}s battle={battleId} mapEvent={mapEvent.StringId} added={mainAdded}");
        }

        private void EnterClientHostTakeoverWait(uint battleId)
        {
            // The id is always recorded. The map event is stored only if one exists, with
            // PlayerMapEvent preferred over the main party's own map event.
            _clientAwaitingHostTakeoverBattleIds.Add(battleId);
            MapEvent mapEvent = MapEvent.PlayerMapEvent ?? MobileParty.MainParty?.MapEvent;
            if (mapEvent != null)
                _clientAwaitingHostTakeoverMapEvents[battleId] = mapEvent;
            DiagnosticLog.Info($"[CLIENT MERGE] Host takeover wait entered battleId={battleId} mapEvent={mapEvent?.StringId ?? "none"}");
        }

        private void ExitClientHostTakeoverWait(uint battleId, string reason)
        {
            // Both entries are removed and the wait panel is cleared even if this battle was not
            // waiting. wasWaiting records whether it was.
            bool wasWaiting = _clientAwaitingHostTakeoverBattleIds.Remove(battleId);
            _clientAwaitingHostTakeoverMapEvents.Remove(battleId);
            ClearClientMergedFieldBattleWaitPanel(battleId, reason);
            DiagnosticLog.Info($"[CLIENT MERGE] Host takeover wait exited battleId={battleId} reason={reason} wasWaiting={wasWaiting}");
        }

        private void LogClientTakeoverEncounterSnapshot(string phase, uint battleId, MapEvent mapEvent, MobileParty encounteredParty, string detail)
        {
            // Only clients write this snapshot. It captures encounter, map event and menu state
            // side by side, with the free-text detail sanitised first.
            if (!CoopSession.IsClient)
                return;
            DiagnosticLog.Info(
                $"[CLIENT TAKEOVER SNAPSHOT] phase={phase} battleId={battleId} " +
                $"encounterActive={PlayerEncounter.IsActive} encounterBattle={PlayerEncounter.Battle?.StringId ?? "none"} " +
                $"playerMapEvent={MapEvent.PlayerMapEvent?.StringId ?? "none"} mainMapEvent={MobileParty.MainParty?.MapEvent?.StringId ?? "none"} " +
                $"mapEvent={mapEvent?.StringId ?? "none"} encountered={encounteredParty?.StringId ?? "none"} " +
                $"encounteredMapEvent={encounteredParty?.MapEvent?.StringId ?? "none"} menu={GetCurrentMenuId() ?? "none"} detail=" +
                SanitizeDiagnosticDetail(detail));
        }
    }
}
