using System;
using System.Collections.Generic;
using System.Linq;
using Diagnostics;
using HarmonyLib;
using SandBox;
using SandBox.Missions.MissionLogics;
using SandBox.Missions.MissionLogics.Arena;
using SandBox.Missions.MissionLogics.Towns;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Extensions;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.SiegeEvents;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using TaleWorlds.SaveSystem;

namespace BannerlordTogether
{
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
        // ==== Pre-Encounter Merge (Host-side) ====
        internal void OnBattlePreEncounterMergeRequest(BattlePreEncounterMergeRequestPacket packet)
        {
            // Only the host acts on merge requests, and a request id of zero is treated as no
            // request at all.
            if (!CoopSession.IsHost || packet.RequestId == 0) return;

            // A missing enemy list becomes an empty array, so the preference and matching helpers
            // never receive null.
            var reqEnemies = packet.EnemyPartyIds ?? Array.Empty<string>();
            var reqPrimaryEnemyId = SelectPreferredPreEncounterEnemyId(reqEnemies);
            // A request whose enemies do not match the host's own pre-battle encounter is logged
            // and then dropped without changing any state.
            bool matchesLocal = DoesPacketMatchLocalPreBattleEncounter(reqEnemies, reqPrimaryEnemyId);
            DiagnosticLog.Write($"[HOST MERGE] OnPreEncounterMergeRequest requestId={packet.RequestId} " +
                $"preferred={ValueOrNone(reqPrimaryEnemyId)} enemies={reqEnemies.Length} " +
                $"matchesLocalEncounter={matchesLocal} encounter={PlayerEncounter.IsActive} " +
                $"sim={PlayerEncounter.CurrentBattleSimulation != null}");

            if (!matchesLocal)
                return;

            // The merge is armed with the client's roster before the encounter is promoted to its
            // menu and before the pending merge is consumed on an active player map event.
            ArmPreEncounterGhostMerge(packet.RequestId, reqEnemies, reqPrimaryEnemyId, packet.ClientTroopRoster, "OnPreEncounterMergeRequest");
            InformationManager.DisplayMessage(new InformationMessage("[BT] Your ally's forces are joining this battle.", Colors.Yellow));
            TryPromoteLocalPreBattleEncounterToMenu("OnPreEncounterMergeRequest");
            TryConsumePendingGhostMergeOnActivePlayerMapEvent("OnPreEncounterMergeRequest");
        }

        // ==== Battle Takeover (Host-side) ====

        internal void OnBattleTakeoverAck(BattleTakeoverAckPacket packet)
        {
            // Takeover acks are ignored on clients.
            if (!CoopSession.IsHost) return;

            DiagnosticLog.Write($"[HOST MERGE] OnBattleTakeoverAck clientBattle={packet.ClientBattleId}");
            InformationManager.DisplayMessage(new InformationMessage("[BT] Taking command of your ally's battle.", Colors.Yellow));

            // When a ghost party is found, its roster is replaced by the troop snapshot carried in
            // the ack before any battle setup happens.
            if (FindGhostParty("") is MobileParty ghostParty)
                UpdateGhostRosterFromSnapshot(ghostParty, packet.ClientTroopRoster);

            // Enemy carry-over ids are stored under the client battle id, which
            // TryAddPendingTakeoverEnemyPartiesToMapEvent later reads as sourceBattleId. An empty
            // result removes any earlier entry for that id, so stale ids are never applied.
            var carryOverEnemyPartyIds = GetRemoteBattleEnemyCarryOverPartyIds(packet.ClientBattleId);
            if (carryOverEnemyPartyIds.Length > 0)
            {
                _pendingTakeoverEnemyCarryOverPartyIds[packet.ClientBattleId] = carryOverEnemyPartyIds;
                DiagnosticLog.Write($"[HOST MERGE] Queued client-enemy carryover battleId={packet.ClientBattleId} " +
                    $"parties={string.Join(",", carryOverEnemyPartyIds)}");
            }
            else
            {
                _pendingTakeoverEnemyCarryOverPartyIds.Remove(packet.ClientBattleId);
            }
            // Friendly carry-over follows the same rule, read later by
            // TryAddPendingTakeoverFriendlyPartiesToMapEvent.
            var carryOverFriendlyPartyIds = GetRemoteBattleFriendlyCarryOverPartyIds(packet.ClientBattleId);
            if (carryOverFriendlyPartyIds.Length > 0)
            {
                _pendingTakeoverFriendlyPartyIds[packet.ClientBattleId] = carryOverFriendlyPartyIds;
                DiagnosticLog.Write($"[HOST MERGE] Queued client-friendly carryover battleId={packet.ClientBattleId} " +
                    $"parties={string.Join(",", carryOverFriendlyPartyIds)}");
            }
            else
            {
                _pendingTakeoverFriendlyPartyIds.Remove(packet.ClientBattleId);
            }

            // The membership list recorded for the client battle is passed as both of the last two
            // arguments to the adoption shell.
            var authoritativeEnemyIds = BattleMembership.GetPartiesOf(packet.ClientBattleId).ToArray();
            BeginBattleAdoptionShell(
                packet.ClientBattleId,
                AdoptionState.Enabled,
                authoritativeEnemyIds,
                authoritativeEnemyIds);

            // The pending merge records which client battle it belongs to and the UTC time at
            // which it was armed.
            _pendingGhostMergeBattleId = packet.ClientBattleId;
            _pendingGhostMergeArmedUtc = DateTime.UtcNow;
            DiagnosticLog.Write($"[HOST MERGE] pendingGhostMerge armed clientBattle={packet.ClientBattleId}; " +
                $"attempting explicit host encounter restart.");

            // An explicit host encounter restart is attempted first, and then the pending merge is
            // tried on whatever player map event is active.
            TryStartHostTakeoverEncounter(packet.ClientBattleId);
            TryConsumePendingGhostMergeOnActivePlayerMapEvent("OnBattleTakeoverAck");
        }

        /// <summary>
        /// Returns true only when a ghost exists and is not yet in any map event, the map event is
        /// live and not finalized, no battle simulation has started, and a side can be resolved.
        /// Every refusal is logged and leaves the ghost untouched.
        /// </summary>
        private bool TryAddGhostToMapEvent(MapEvent mapEvent, uint battleId, BattleSideEnum? fallbackSide = null)
        {
            if (FindGhostParty("") is not MobileParty ghost)
            {
                DiagnosticLog.Write("[HOST MERGE] TryAddGhost: ghost is null");
                return false;
            }
            if (ghost.Party.MapEventSide != null)
            {
                DiagnosticLog.Write("[HOST MERGE] TryAddGhost: ghost already in MapEvent");
                return false;
            }
            if (mapEvent == null || mapEvent.IsFinalized)
            {
                DiagnosticLog.Write("[HOST MERGE] TryAddGhost: mapEvent null/finalized");
                return false;
            }

            if (PlayerEncounter.CurrentBattleSimulation != null)
            {
                DiagnosticLog.Write("[HOST MERGE] TryAddGhost: sim already started");
                return false;
            }

            // An explicit fallbackSide always wins; otherwise the ghost joins the player's side,
            // and a player side of None leaves no side. For example, a siege in Defender mode
            // passes Defender and the ghost defends even if the player attacks.
            var playerSide = mapEvent.PlayerSide;
            var ghostSide = fallbackSide.HasValue
                ? mapEvent.GetMapEventSide(fallbackSide.Value)
                : playerSide != BattleSideEnum.None ? mapEvent.GetMapEventSide(playerSide) : null;
            if (ghostSide == null)
            {
                DiagnosticLog.Write(
                    $"[HOST MERGE] TryAddGhost: no map event side playerSide={playerSide} " +
                    $"fallback={(fallbackSide?.ToString() ?? "none")} eventType={mapEvent.EventType}");
                return false;
            }

            // Setting the party's MapEventSide is what joins the ghost to that side of the battle.
            ghost.Party.MapEventSide = ghostSide;
            MarkGhostMergedIntoBattle(ghost, battleId, $"added to battle {battleId} on {ghostSide.MissionSide} side");
            // Only the encounter, join_encounter and raiding_village menus are refreshed, so their
            // options can account for the newly added participant; other menus are left alone.
            var refreshMenuContext = Campaign.Current?.CurrentMenuContext;
            var currentMenuId = refreshMenuContext?.GameMenu?.StringId ?? string.Empty;
            bool refreshedMenu = string.Equals(currentMenuId, "encounter", StringComparison.Ordinal) ||
                string.Equals(currentMenuId, "join_encounter", StringComparison.Ordinal) ||
                string.Equals(currentMenuId, "raiding_village", StringComparison.Ordinal);
            if (refreshedMenu)
                Campaign.Current?.GameMenuManager?.RefreshMenuOptions(refreshMenuContext);
            DiagnosticLog.Write($"[HOST MERGE] TryAddGhost: menuRefreshed={refreshedMenu} " +
                $"menu={ValueOrNone(currentMenuId)}");
            return true;
        }

        private void TryAddPendingTakeoverEnemyPartiesToMapEvent(MapEvent mapEvent, uint battleId, uint sourceBattleId)
        {
            // Only the host runs this, and a source battle id of zero never has queued parties.
            if (!CoopSession.IsHost || mapEvent == null || sourceBattleId == 0)
                return;
            if (!_pendingTakeoverEnemyCarryOverPartyIds.TryGetValue(sourceBattleId, out var carryOverPartyIds) ||
                carryOverPartyIds == null || carryOverPartyIds.Length == 0)
                return;

            // The queue entry is removed before the side checks, so each queue is used at most
            // once; if no player side is found, the ids are discarded rather than retried.
            _pendingTakeoverEnemyCarryOverPartyIds.Remove(sourceBattleId);

            var playerSide = mapEvent.PlayerSide;
            if (playerSide != BattleSideEnum.Attacker && playerSide != BattleSideEnum.Defender)
            {
                DiagnosticLog.Write($"[HOST MERGE] CarryOverClientEnemies skipped sourceBattle={sourceBattleId} " +
                    $"newBattle={battleId} reason=no-player-side");
                return;
            }

            // Carried-over enemies always join the side opposite the player.
            var enemySide = mapEvent.GetMapEventSide(playerSide.GetOppositeSide());
            if (enemySide == null)
            {
                DiagnosticLog.Write($"[HOST MERGE] CarryOverClientEnemies skipped sourceBattle={sourceBattleId} " +
                    $"newBattle={battleId} reason=no-enemy-side playerSide={playerSide}");
                return;
            }

            int added = 0, already = 0, skipped = 0;
            foreach (var partyId in carryOverPartyIds)
            {
                // Parties are looked up by StringId among active parties only. Missing or inactive
                // parties, the host's own party and ghost parties all count as skipped.
                var party = MobileParty.All.FirstOrDefault(p => p.IsActive && p.StringId == partyId);
                if (party == null || party == MobileParty.MainParty) { skipped++; continue; }
                if (CoopSession.GhostPartyIds.Contains(party.StringId)) { skipped++; continue; }

                var existing = party.Party.MapEventSide;
                // A party already in this event is counted as already present and recorded in
                // membership when it stands on the enemy side. If it stands on the player's side,
                // it is skipped and stays where it is.
                if (existing?.MapEvent == mapEvent)
                {
                    if (existing.MissionSide == enemySide.MissionSide)
                    {
                        BattleMembership.AddParty(battleId, party);
                        already++;
                    }
                    else
                    {
                        skipped++;
                        DiagnosticLog.Write($"[HOST MERGE] CarryOverClientEnemy skipped sourceBattle={sourceBattleId} " +
                            $"newBattle={battleId} party={party.StringId} reason=already-on-player-side");
                    }
                    continue;
                }

                // A party busy in a different map event is never pulled out of it.
                if (existing != null)
                {
                    skipped++;
                    DiagnosticLog.Write($"[HOST MERGE] CarryOverClientEnemy skipped sourceBattle={sourceBattleId} " +
                        $"newBattle={battleId} party={party.StringId} reason=other-active-map-event " +
                        $"existing={existing.MapEvent?.StringId ?? "none"}");
                    continue;
                }

                // A failure on one party is caught and counted as skipped, so the remaining ids
                // are still processed.
                try
                {
                    party.Party.MapEventSide = enemySide;
                    BattleMembership.AddParty(battleId, party);
                    added++;
                    DiagnosticLog.Write($"[HOST MERGE] CarryOverClientEnemy sourceBattle={sourceBattleId} " +
                        $"newBattle={battleId} party={party.StringId}");
                }
                catch (Exception ex)
                {
                    skipped++;
                    DiagnosticLog.Write($"[HOST MERGE] CarryOverClientEnemy failed sourceBattle={sourceBattleId} " +
                        $"newBattle={battleId} party={party.StringId} ex={ex.Message}");
                }
            }
            // When this map event still waits on a local start decision, its decision bubble is
            // refreshed so the added enemies show up.
            if (_pendingLocalBattleStarts.ContainsKey(mapEvent))
                RefreshPendingDecisionBubble(mapEvent, battleId, "carry-over-client-enemies", true);
            DiagnosticLog.Write($"[HOST MERGE] CarryOverClientEnemies sourceBattle={sourceBattleId} newBattle={battleId} " +
                $"added={added} already={already} skipped={skipped}");
        }

        private void TryAddPendingTakeoverFriendlyPartiesToMapEvent(MapEvent mapEvent, uint battleId, uint sourceBattleId)
        {
            // Same guards as the enemy carry-over: host only, a live map event and a nonzero
            // source battle.
            if (!CoopSession.IsHost || mapEvent == null || sourceBattleId == 0)
                return;
            if (!_pendingTakeoverFriendlyPartyIds.TryGetValue(sourceBattleId, out var carryOverPartyIds) ||
                carryOverPartyIds == null || carryOverPartyIds.Length == 0)
                return;

            // The queue is consumed here even if the player side turns out to be missing.
            _pendingTakeoverFriendlyPartyIds.Remove(sourceBattleId);

            // Allies join whatever side the map event reports for the player.
            var playerSideEvent = mapEvent.GetMapEventSide(mapEvent.PlayerSide);
            if (playerSideEvent == null)
            {
                DiagnosticLog.Write($"[HOST MERGE] CarryOverClientAllies skipped sourceBattle={sourceBattleId} " +
                    $"newBattle={battleId} reason=no-player-side");
                return;
            }

            int added = 0;
            foreach (var partyId in carryOverPartyIds)
            {
                var party = MobileParty.All.FirstOrDefault(p => p.IsActive && p.StringId == partyId);
                // Unlike the enemy path, skipped ids are not counted, and any party already in
                // some map event is skipped, including this one.
                if (party == null || party == MobileParty.MainParty) continue;
                if (CoopSession.GhostPartyIds.Contains(party.StringId)) continue;
                if (party.Party.MapEventSide != null) continue;

                try
                {
                    // Each ally joins the player's side and is recorded as a member of the new
                    // battle id.
                    party.Party.MapEventSide = playerSideEvent;
                    BattleMembership.AddParty(battleId, party);
                    added++;
                    DiagnosticLog.Write($"[HOST MERGE] CarryOverClientAlly sourceBattle={sourceBattleId} " +
                        $"newBattle={battleId} party={party.StringId}");
                }
                catch (Exception ex) { DiagnosticLog.Write($"[HOST MERGE] CarryOverClientAlly failed sourceBattle={sourceBattleId} " +
                    $"newBattle={battleId} party={party.StringId} ex={ex.Message}"); }
            }
            DiagnosticLog.Write($"[HOST MERGE] CarryOverClientAllies sourceBattle={sourceBattleId} newBattle={battleId} added={added}");
        }

        /// <summary>
        /// Applies only while the merged siege for this settlement is active and the ghost exists.
        /// The mode decides which side the ghost joins: Attacker places it with the
        /// attackers, and every other mode places it with the defenders.
        /// </summary>
        private void TryActivateMergedSiegeParticipation(MapEvent mapEvent, uint battleId)
        {
            // A map event with no settlement yields an empty id, and such battles are not siege
            // merges.
            string settlementId = mapEvent?.MapEventSettlement?.StringId ?? string.Empty;
            if (string.IsNullOrEmpty(settlementId))
                return;
            // Nothing happens unless the siege sync reports an active merged siege for this
            // settlement.
            if (SiegeSyncBehavior.Instance?.IsHostMergedSiegeActive(settlementId) != true)
                return;
            if (FindGhostParty("") is not MobileParty ghost)
                return;

            // Attacker mode is the only mode that places the ghost with the attackers; every other
            // mode places it with the defenders.
            var mode = SiegeSyncBehavior.Instance.GetHostMergedSiegeActiveMode();
            BattleSideEnum fallbackSide = mode == MergedSiegeMode.Attacker
                ? BattleSideEnum.Attacker
                : BattleSideEnum.Defender;

            // A ghost not yet in any battle is offered to this one with the mode's side. The siege
            // sync is told the battle started whether or not the add succeeded.
            if (ghost.Party.MapEventSide == null)
            {
                bool ghostAdded = TryAddGhostToMapEvent(mapEvent, battleId, fallbackSide);
                SiegeSyncBehavior.Instance?.NoteMergedSiegeBattleStarted(
                    settlementId,
                    battleId,
                    "battle-start-bridge");
                DiagnosticLog.Write($"[MERGED SIEGE] Host: battle-start bridge settlement={settlementId} " +
                    $"battle={battleId} mode={mode} fallbackSide={fallbackSide} ghostAdded={ghostAdded}");
                return;
            }

            // A ghost already fighting in another map event is left there.
            if (ghost.Party.MapEventSide.MapEvent != mapEvent)
            {
                DiagnosticLog.Write($"[MERGED SIEGE] Host: battle-start bridge skipped settlement={settlementId} " +
                    $"battle={battleId} reason=ghost-in-other-map-event");
                return;
            }

            // If the ghost is already marked for this battle id, marking again would wipe the
            // outcome fields and the XP snapshot, so the method stops here.
            if (_mergedClientParticipating && _mergedClientBattleId == battleId)
                return;

            // The ghost is already in this siege battle but not yet marked, for example when it
            // was placed there by another path, so only the bookkeeping is done.
            MarkGhostMergedIntoBattle(
                ghost,
                battleId,
                $"already present in siege battle {battleId} settlement={settlementId}");
            SiegeSyncBehavior.Instance?.NoteMergedSiegeBattleStarted(
                settlementId,
                battleId,
                "battle-start-bridge");
            DiagnosticLog.Write($"[MERGED SIEGE] Host: battle-start bridge marked active settlement={settlementId} " +
                $"battle={battleId}");
        }

        private void TryActivateSameArmyPlayerParticipation(MapEvent mapEvent, uint battleId)
        {
            // Applies only on the host, and only to map events the player takes part in.
            if (!CoopSession.IsHost || mapEvent == null || !mapEvent.IsPlayerMapEvent)
                return;
            // The host party must lead or belong to an army, and the ghost must be in that same
            // army instance.
            if (MobileParty.MainParty is not MobileParty hostParty ||
                FindGhostParty("") is not MobileParty ghost ||
                hostParty.Army is not Army army ||
                ghost.Army != army)
            {
                return;
            }

            // A ghost already in this event is marked again on each call, which resets the outcome
            // fields and retakes the XP snapshot. A ghost in another event is only logged.
            if (ghost.Party.MapEventSide != null)
            {
                if (ghost.Party.MapEventSide.MapEvent == mapEvent)
                {
                    MarkGhostMergedIntoBattle(
                        ghost,
                        battleId,
                        $"same-army already present battle {battleId}");
                }
                else
                {
                    DiagnosticLog.Write($"[HOST ARMY] SameArmyBattle skipped battle={battleId} " +
                        $"reason=ghost-in-other-map-event ghost={ghost.StringId} " +
                        $"other={ghost.Party.MapEventSide.MapEvent?.StringId ?? "none"}");
                }
                return;
            }

            // No fallback side is passed, so the ghost joins the player's side.
            bool added = TryAddGhostToMapEvent(mapEvent, battleId);
            DiagnosticLog.Write($"[HOST ARMY] SameArmyBattle battle={battleId} " +
                $"leader={army.LeaderParty?.StringId ?? "none"} " +
                $"ghost={ghost.StringId} added={added}");
        }

        /// <summary>
        /// Starts per-battle tracking for the ghost: it records the battle id and the ghost's trade
        /// gold, and clears every outcome and loot array. It also snapshots the host's troop XP,
        /// which RecordGhostBattleOutcome uses to compute gains.
        /// </summary>
        private void MarkGhostMergedIntoBattle(MobileParty ghost, uint battleId, string detail)
        {
            _mergedClientParticipating = true;
            _mergedClientBattleId = battleId;
            _mergedGhostTradeGoldSnapshot = ghost.PartyTradeGold;
            _mergedGhostOutcomeRecorded = false;
            _mergedGhostHeroCaptured = false;
            _mergedGhostCaptorId = string.Empty;
            _mergedGhostTroopTypeIds = Array.Empty<string>();
            _mergedGhostTroopCounts = Array.Empty<int>();
            _mergedGhostTroopWounded = Array.Empty<int>();
            _mergedGhostTroopXp = Array.Empty<int>();
            _mergedGhostLootItemIds = Array.Empty<string>();
            _mergedGhostLootCounts = Array.Empty<int>();
            _mergedGhostLootModifierIds = Array.Empty<string>();

            // The snapshot covers only non-hero troops in the host's main party, keyed by troop
            // StringId; heroes and other parties are not tracked.
            _premergeHostTroopXp.Clear();
            if (MobileParty.MainParty != null)
            {
                foreach (var e in MobileParty.MainParty.MemberRoster.GetTroopRoster())
                {
                    if (e.Character != null && !e.Character.IsHero)
                        _premergeHostTroopXp[e.Character.StringId] = e.Xp;
                }
            }
            DiagnosticLog.Write($"[HOST MERGE] MarkGhostMergedIntoBattle battleId={battleId} detail={detail} " +
                $"ghost={ghost.StringId} snapshottedXpTypes={_premergeHostTroopXp.Count}");
        }

        private static void UpdateGhostRosterFromSnapshot(MobileParty ghost, TroopRosterSnapshot snapshot)
        {
            // Null arrays in the snapshot count as empty. Pairs are read only up to the shorter
            // array, so 3 ids with 2 counts apply just the first 2.
            var typeIds = snapshot.TroopTypeIds ?? Array.Empty<string>();
            var counts = snapshot.Counts ?? Array.Empty<int>();
            var limit = Math.Min(typeIds.Length, counts.Length);
            DiagnosticLog.Write($"[HOST MERGE] UpdateGhostRoster: loading {limit} troop types, " +
                $"ghost PartySizeLimit={ghost.Party.PartySizeLimit}");

            var ghostLeaderChar = ghost.LeaderHero?.CharacterObject;
            int removedHeroEntries = 0;

            // Every roster entry except the ghost leader's own hero is removed by adding negative
            // counts and negative wounded counts. The roster is copied with ToList first because
            // it changes during the loop.
            foreach (var el in ghost.MemberRoster.GetTroopRoster().ToList())
            {
                if (el.Character == null) continue;
                if (el.Character.IsHero && el.Character == ghostLeaderChar) continue;
                if (el.Character.IsHero) removedHeroEntries++;
                ghost.MemberRoster.AddToCounts(el.Character, -el.Number, false, -el.WoundedNumber, 0, true, -1);
            }
            // Entries brought down to zero are dropped so only the leader remains before the
            // snapshot is applied.
            ghost.MemberRoster.RemoveZeroCounts();

            int appliedTypes = 0; int skippedHeroTypes = 0;
            for (int i = 0; i < limit; i++)
            {
                // Unknown type ids are skipped silently. Hero types are never added from a
                // snapshot, so the leader stays the only hero.
                var charObj = CharacterObject.Find(typeIds[i]);
                if (charObj == null) continue;
                if (charObj.IsHero) { skippedHeroTypes++; continue; }
                // Snapshot troops are added as healthy, since the snapshot carries no wounded
                // counts.
                ghost.MemberRoster.AddToCounts(charObj, counts[i], false, 0, 0, true, -1);
                appliedTypes++;
            }

            // The party visual is flagged dirty so it is rebuilt with the new roster.
            ghost.Party.SetVisualAsDirty();
            DiagnosticLog.Write($"[HOST MERGE] UpdateGhostRoster: appliedTypes={appliedTypes} " +
                $"skippedHeroTypes={skippedHeroTypes} removedHeroEntries={removedHeroEntries} " +
                $"totalMembers={ghost.MemberRoster.TotalManCount}");
        }

        private static TroopRosterSnapshot BuildClientTroopSnapshot()
        {
            // Without a main party, the default snapshot has null arrays, which
            // UpdateGhostRosterFromSnapshot reads as an empty roster.
            if (MobileParty.MainParty is not MobileParty hostParty)
                return default;
            var typeIds = new List<string>();
            var counts = new List<int>();
            foreach (var el in hostParty.MemberRoster.GetTroopRoster())
            {
                // Only non-hero troops with their total numbers are captured; wounded counts and
                // XP are not included.
                if (el.Character == null || el.Character.IsHero) continue;
                typeIds.Add(el.Character.StringId);
                counts.Add(el.Number);
            }
            return new TroopRosterSnapshot { TroopTypeIds = typeIds.ToArray(), Counts = counts.ToArray() };
        }

        /// <summary>
        /// Records the ghost's surviving non-hero troops, assigns each of those troop types the XP
        /// the host's troops of that type gained since the merge, and decides whether the ghost's
        /// side lost and who took it. All results go into the _mergedGhost fields.
        /// </summary>
        internal void RecordGhostBattleOutcome(MapEvent mapEvent, MobileParty ghost)
        {
            _mergedGhostOutcomeRecorded = true;
            var troopTypeIds = new List<string>();
            var troopCounts = new List<int>();
            var troopWounded = new List<int>();
            foreach (var el in ghost.MemberRoster.GetTroopRoster())
            {
                if (el.Character == null) continue;
                if (el.Character.IsHero) continue;
                troopTypeIds.Add(el.Character.StringId);
                troopCounts.Add(el.Number);
                troopWounded.Add(el.WoundedNumber);
            }
            _mergedGhostTroopTypeIds = troopTypeIds.ToArray();
            _mergedGhostTroopCounts  = troopCounts.ToArray();
            _mergedGhostTroopWounded = troopWounded.ToArray();

            var xpByTypeId = new Dictionary<string, int>();
            int totalXpGained = 0; int troopsWithXp = 0;
            if (MobileParty.MainParty != null)
            {
                foreach (var el in MobileParty.MainParty.MemberRoster.GetTroopRoster())
                {
                    if (el.Character == null || el.Character.IsHero) continue;
                    // A troop type missing from the pre-merge snapshot counts from zero, so its
                    // full current XP is treated as gained.
                    int before = _premergeHostTroopXp.TryGetValue(el.Character.StringId, out var b) ? b : 0;
                    // Drops in XP are clamped to zero. For example, 100 XP before and 250 now
                    // gives 150, while 300 before and 250 now gives 0.
                    int gained = Math.Max(0, el.Xp - before);
                    xpByTypeId[el.Character.StringId] = gained;
                    if (gained > 0) { totalXpGained += gained; troopsWithXp++; }
                }
            }
            // The average counts only types that gained XP and uses integer division: gains of 150
            // and 50 give 100. It is used only in the log line.
            int hostAvgXpDelta = troopsWithXp > 0 ? totalXpGained / troopsWithXp : 0;
            // XP is matched to the ghost's troop types by id, and a ghost type with no host
            // counterpart gets 0; the array lines up index by index with _mergedGhostTroopTypeIds.
            _mergedGhostTroopXp = troopTypeIds.Select(id => xpByTypeId.TryGetValue(id, out var g) ? g : 0).ToList().ToArray();
            // The snapshot is used only once; another merge mark is needed before XP gains can be
            // measured again.
            _premergeHostTroopXp.Clear();

            // If the ghost cannot be found in the event, it is assumed to have fought on the
            // player's side.
            bool mergedSideKnown = TryGetPartySideInMapEvent(mapEvent, ghost, out var mergedSide);
            if (!mergedSideKnown)
                mergedSide = mapEvent.PlayerSide;

            bool mergedSideLost = false;
            // A loss requires a decided battle, a known side and a different winner; a battle with
            // no winner never counts as a capture.
            mergedSideLost = mapEvent.HasWinner && mergedSide != BattleSideEnum.None && mapEvent.WinningSide != mergedSide;
            _mergedGhostHeroCaptured = mergedSideLost;
            if (mergedSideLost)
            {
                // The captor is the leader party of the opposing side, and the id stays empty when
                // that side or its leader has no mobile party.
                var capturerSide = mergedSide == BattleSideEnum.Attacker ? BattleSideEnum.Defender : BattleSideEnum.Attacker;
                _mergedGhostCaptorId = mapEvent.GetMapEventSide(capturerSide)?.LeaderParty?.MobileParty?.StringId ?? string.Empty;
            }
            else
            {
                _mergedGhostCaptorId = string.Empty;
            }

            // Types with no XP entry would show as a question mark; in practice the arrays have
            // matching lengths.
            var xpSummary = string.Join(", ", troopTypeIds.Select((id, i)
                => i < _mergedGhostTroopXp.Length ? $"{id}+{_mergedGhostTroopXp[i]}xp" : $"{id}+?"));
            DiagnosticLog.Write($"[HOST MERGE] RecordGhostBattleOutcome: survivors={troopCounts.Sum()} " +
                $"mergedSide={mergedSide} mergedSideKnown={mergedSideKnown} mergedSideLost={mergedSideLost} " +
                $"winner={mapEvent.WinningSide} captor={_mergedGhostCaptorId} hostAvgXpDelta={hostAvgXpDelta} " +
                $"xp=[{xpSummary}]");
        }

        private static bool TryGetPartySideInMapEvent(MapEvent mapEvent, MobileParty party, out BattleSideEnum side)
        {
            // The side is reset to None up front, so it is always valid when false is returned.
            side = BattleSideEnum.None;
            if (mapEvent == null || party == null)
                return false;

            var eventSide = party.Party?.MapEventSide;
            // The party's own MapEventSide is checked first, and a None mission side counts as not
            // found.
            if (eventSide?.MapEvent == mapEvent)
            {
                side = eventSide.MissionSide;
                return side != BattleSideEnum.None;
            }

            // Otherwise the attacker parties are scanned before the defender parties, which lets
            // this still work after the party's side link has been cleared.
            if (MapEventSideContainsParty(mapEvent.AttackerSide, party))
            {
                side = BattleSideEnum.Attacker;
                return true;
            }
            if (MapEventSideContainsParty(mapEvent.DefenderSide, party))
            {
                side = BattleSideEnum.Defender;
                return true;
            }
            return false;
        }

        private static bool MapEventSideContainsParty(MapEventSide side, MobileParty party)
        {
            if (side == null || party == null)
                return false;
            foreach (var p in side.Parties)
            {
                // Matches are made by comparing the underlying party objects, and null entries in
                // the side's list are passed over.
                if (p?.Party == party.Party)
                    return true;
            }
            return false;
        }

    }
}
