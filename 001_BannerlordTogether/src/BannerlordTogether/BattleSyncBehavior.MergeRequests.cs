/*
 * Builds and sends the coop battle-merge messages. On the host these are encounter requests,
 * battle takeovers, merge confirms and declines, pre-encounter takeovers, and the arming of a
 * hideout ghost merge. On the client they are merge requests and pre-encounter merge requests,
 * each carrying a snapshot of the client's troops. Every sender first checks its session role,
 * then checks per-battle or per-party tracking collections shared with the rest of the behavior,
 * so a repeated trigger logs and returns instead of sending twice.
 * TryHandleRemoteHeldPreBattleEncounter is the fork: when the main party meets a remote-held
 * party, the host sends a takeover and the client sends a merge request. The E2E helpers seed the
 * same tracking state and then drive the normal paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LiteNetLib;
using LiteNetLib.Utils;
using HarmonyLib;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using TaleWorlds.ScreenSystem;
using BannerlordTogether.Network;
using BannerlordTogether.Patches;
using SandBox;
using SandBox.View;
using SandBox.Missions.MissionLogics;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Extensions;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Engine;
using TaleWorlds.Engine.GauntletUI;
using Module = TaleWorlds.MountAndBlade.Module;

namespace BannerlordTogether
{
    /// <summary>
    /// Keeps battle start, result and merge state consistent across host/client.
    /// Host is the resolution authority; the client applies the host result once BattleEnd arrives.
    /// </summary>
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Reports whether anything still ties the client to the battle behind a wait id. Checks
        /// run from cheapest to costliest: hash-set and key lookups first, then scans of id-map
        /// values, then the live player and main-party map events and any battle simulation, and
        /// last a per-party search over the battle's recorded members. The first hit returns true.
        /// </summary>
        private bool HasClientMergedFieldBattleWaitBattleEvidence(uint waitId)
        {
            // A zero wait id reports no evidence at once, before any collection is consulted.
            if (waitId == 0) return false;

            // The id counts as live if it is remotely resolved, awaiting a result, or has a
            // BattleEnd that was received in order or out of order.
            if (_remoteAuthorityBattles.Contains(waitId)
                || _pendingResults.ContainsKey(waitId)
                || _receivedBattleEnds.Contains(waitId)
                || _outOfOrderBattleEnds.Contains(waitId))
                return true;

            // These are linear scans over dictionary values: the id may still be mapped to a local
            // MapEvent or queued as a pending local battle start.
            if (_battleIds.Values.Contains(waitId)
                || _pendingLocalBattleStarts.Values.Contains(waitId))
                return true;

            // Any unfinalized player battle counts, even one not tied to waitId. The wait
            // therefore stays open while the player is in any battle at all.
            MapEvent activePlayerBattle = MapEvent.PlayerMapEvent;
            if (activePlayerBattle != null && !activePlayerBattle.IsFinalized)
                return true;

            MapEvent mainBattle = MobileParty.MainParty?.MapEvent;
            if (mainBattle != null && !mainBattle.IsFinalized)
                return true;

            if (PlayerEncounter.CurrentBattleSimulation != null)
                return true;

            // Fallback: each party id recorded for this battle is resolved by ordinal StringId
            // match over all mobile parties, so the cost is party count times member count. An
            // unfinalized MapEvent on any member keeps the wait alive.
            foreach (string key in BattleMembership.GetPartiesOf(waitId))
            {
                MobileParty mp = Campaign.Current?.MobileParties
                    .FirstOrDefault(p => string.Equals(((MBObjectBase)p).StringId, key, StringComparison.Ordinal));
                if (mp?.MapEvent != null && !mp.MapEvent.IsFinalized)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Only ids recorded in _battleTypesById with type 1 are treated as field battles. An
        /// unrecorded id returns false.
        /// </summary>
        private bool IsFieldBattleWaitId(uint battleId)
        {
            if (!_battleTypesById.TryGetValue(battleId, out byte type))
                return false;
            return type == 1; // field battle
        }

        /// <summary>
        /// Guesses whether an encounter with this party will be a field battle. A blank id or an
        /// unresolvable party returns false.
        /// </summary>
        private static bool IsLikelyFieldPreEncounterParty(string partyId)
        {
            if (string.IsNullOrWhiteSpace(partyId))
                return false;

            MobileParty party = Campaign.Current?.MobileParties
                .FirstOrDefault(p => string.Equals(((MBObjectBase)p).StringId, partyId, StringComparison.Ordinal));
            if (party == null)
                return false;

            // A party already in a MapEvent is judged by that event's type alone, so a siege or
            // hideout event returns false even for a roaming party.
            if (party.MapEvent != null)
                return party.MapEvent.EventType == MapEvent.BattleTypes.FieldBattle;

            // No MapEvent yet: a world field party (not on a settlement, not besieging,
            // not a garrison). Hideout/siege encounters always have CurrentSettlement
            // or BesiegedSettlement/BesiegerCamp set.
            return party.CurrentSettlement == null
                && party.BesiegedSettlement == null
                && party.BesiegerCamp == null
                && !party.IsGarrison;
        }

        /// <summary>
        /// Host only. When the garrison of a settlement would sally out against the local ghost,
        /// this sends a SallyOut EncounterRequest instead, with the garrison as attacker. Returns
        /// true when the request is sent or already pending, and false when any precondition fails.
        /// </summary>
        internal bool TryBridgeGhostTargetedSallyOut(
            Settlement settlement,
            MobileParty defenderParty)
        {
            if (!CoopSession.IsHost)
                return false;

            if (settlement == null || defenderParty == null)
                return false;

            // Applies only when the defender is one of the session's ghost parties.
            if (!CoopSession.GhostPartyIds.Contains(((MBObjectBase)defenderParty).StringId))
                return false;

            string settlementSid = ((MBObjectBase)settlement).StringId;
            if (string.IsNullOrEmpty(settlementSid))
                return false;

            // The defender IS the local barricade ghost. Confirm ownership of the
            // settlement via the ghost's BesiegerCamp — the authoritative gate
            // for "ghost is defending this town" on the host.
            string ghostSiegeSettlementSid = defenderParty.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? string.Empty;
            // The ghost must be besieging this very settlement. A ghost with no siege yields an
            // empty string, so it is rejected the same way as a ghost besieging a different town.
            if (!string.Equals(ghostSiegeSettlementSid, settlementSid, StringComparison.Ordinal))
            {
                DiagnosticLog.Info($"[SIEGE] Host: rejected ghost-targeted sally-out bridge settlement={settlementSid} ghost={((MBObjectBase)defenderParty).StringId} reason=ghost-not-besieging activeSiege={ValueOrNone(ghostSiegeSettlementSid)}");
                return false;
            }

            // One pending request per settlement id. A second trigger returns true (handled)
            // without resending and logs how old the first request is.
            if (_pendingGhostSallyOutRequestsUtc.TryGetValue(settlementSid, out DateTime lastRequestUtc))
            {
                DiagnosticLog.Info($"[SIEGE] Host: duplicate sally-out suppressed pending={settlementSid} ghost={((MBObjectBase)defenderParty).StringId} ageMs={(DateTime.UtcNow - lastRequestUtc).TotalMilliseconds:F0}");
                return true;
            }

            // The town's garrison becomes the attacker. A settlement that has no town, or a town
            // with no garrison, is rejected.
            MobileParty garrisonAttacker = ((Fief)settlement.Town)?.GarrisonParty;
            if (garrisonAttacker == null)
            {
                DiagnosticLog.Info($"[SIEGE] Host: rejected ghost-targeted sally-out bridge settlement={settlementSid} ghost={((MBObjectBase)defenderParty).StringId} reason=missing-garrison");
                return false;
            }

            // The timestamp is recorded before sending, so every later call for this settlement
            // takes the duplicate branch above while the entry exists.
            _pendingGhostSallyOutRequestsUtc[settlementSid] = DateTime.UtcNow;
            DiagnosticLog.Info($"[SIEGE] Host: suppressed ghost-targeted sally-out settlement={settlementSid} ghost={((MBObjectBase)defenderParty).StringId} attacker={((MBObjectBase)garrisonAttacker).StringId}");
            SendEncounterRequest(((MBObjectBase)garrisonAttacker).StringId, EncounterKind.SallyOut, settlementSid);
            DiagnosticLog.Info($"[SIEGE] Host: sent EncounterRequest kind=SallyOut settlement={settlementSid} attacker={((MBObjectBase)garrisonAttacker).StringId}");
            return true;
        }

        /// <summary>
        /// Host only. Resolves the attacker by StringId to attach its world-party sync identity. If
        /// that lookup fails, WorldPartySyncId and WorldPartyKind go out as zero. A null settlement
        /// id is sent as an empty string.
        /// </summary>
        public void SendEncounterRequest(string attackerPartyStringId, EncounterKind kind = EncounterKind.Normal, string settlementStringId = "")
        {
            if (!CoopSession.IsHost)
                return;
            DiagnosticLog.Info($"[HOST] SendEncounterRequest attacker={attackerPartyStringId} kind={kind} settlement={ValueOrNone(settlementStringId)}");
            bool haveWorldParty = WorldPartySyncBehavior.TryGetWorldPartyIdentity(
                Campaign.Current?.MobileParties
                    .FirstOrDefault(p => p.StringId == attackerPartyStringId),
                out ulong attWorldPartyId,
                out WorldPartyKind attWorldPartyKind);
            EncounterRequestPacket packet = new EncounterRequestPacket {
                AttackerPartyStringId = attackerPartyStringId,
                Kind = kind,
                SettlementStringId = settlementStringId ?? string.Empty,
                WorldPartySyncId = haveWorldParty ? attWorldPartyId : 0UL,
                WorldPartyKind = haveWorldParty ? (byte)attWorldPartyKind : (byte)0
            };
            // In this file, host packets go through SendOrderedBattlePacket, while client packets
            // use the client connection's SendRaw directly.
            SendOrderedBattlePacket(PacketSerializer.SerializeEncounterRequest(packet));
        }

        /// <summary>
        /// Send a merge request to the host — client joins the host's battle as additional troops.
        /// </summary>
        public void SendBattleMergeRequest(uint hostBattleId)
        {
            // Client only; on the host this returns without showing anything.
            if (!CoopSession.IsClient)
                return;
            // HashSet.Add returns false for an id already requested. Each host battle id therefore
            // produces at most one merge request and one wait panel while it stays in the set.
            if (!_pendingMergeRequestBattleIds.Add(hostBattleId))
            {
                DiagnosticLog.Info(
                    $"[CLIENT MERGE] Skipping duplicate MergeRequest for battleId={hostBattleId}");
                return;
            }

            // The message and the wait panel appear before the roster snapshot is built and sent.
            InformationManager.DisplayMessage(new InformationMessage("[BT] Your forces are joining the host's battle — awaiting result...", Colors.Yellow));
            BeginClientMergedFieldBattleWaitPanel(
                hostBattleId,
                "Joining Host Battle",
                "Your forces are fighting alongside the host.",
                nameof(SendBattleMergeRequest));

            // The troop snapshot travels inside the packet. The log counts troop types and treats
            // a null array as zero.
            TroopRosterSnapshot troopSnapshot = BuildClientTroopSnapshot();
            var packet = new BattleMergeRequestPacket
            {
                HostBattleId = hostBattleId,
                ClientTroopRoster = troopSnapshot
            };

            byte[] data = PacketSerializer.SerializeBattleMergeRequest(packet);

            DiagnosticLog.Info($"[CLIENT MERGE] SendBattleMergeRequest battleId={hostBattleId} troops={troopSnapshot.TroopTypeIds?.Length ?? 0}");
            CoopSession.Client?.SendRaw(data);
        }

        /// <summary>
        /// Send a merge-join confirmation to the client.
        /// </summary>
        private void SendBattleMergeConfirm(uint battleId)
        {
            // Unlike the public senders, this has no role guard; it only packs the battle id and
            // sends it on the ordered battle channel.
            var packet = new BattleMergeConfirmPacket { BattleId = battleId };

            byte[] data = PacketSerializer.SerializeBattleMergeConfirm(packet);

            DiagnosticLog.Info($"[HOST MERGE] SendBattleMergeConfirm battleId={battleId}");
            SendOrderedBattlePacket(data);
        }

        /// <summary>
        /// Send a battle-takeover request to the client.
        /// </summary>
        public void SendBattleTakeover(uint clientBattleId, string mainEnemyPartyId)
        {
            // Host only.
            if (!CoopSession.IsHost)
                return;

            // Three guards stop a takeover: one already sent for this client battle, a ghost merge
            // pending under the same id, or an enabled adoption pending for it.
            if (_sentTakeoverBattleIds.Contains(clientBattleId))
            {
                DiagnosticLog.Info($"[HOST MERGE] SendBattleTakeover: skipping duplicate for clientBattle={clientBattleId}");
                return;
            }

            if (_pendingGhostMergeBattleId == clientBattleId)
            {
                DiagnosticLog.Info($"[HOST MERGE] SendBattleTakeover: merge already pending for clientBattle={clientBattleId}");
                return;
            }

            if (_pendingBattleAdoptions.TryGetValue(clientBattleId, out PendingBattleAdoption existingAdoption) &&
                existingAdoption.Session == AdoptionState.Enabled)
            {
                DiagnosticLog.Info($"[HOST MERGE] SendBattleTakeover: adoption already pending for clientBattle={clientBattleId}");
                return;
            }

            // The battle is marked as sent and the main enemy is remembered (null stored as empty)
            // before the full enemy list is gathered. That list is stored as carry-over for this
            // battle and is also what the packet sends.
            _sentTakeoverBattleIds.Add(clientBattleId);
            _pendingTakeoverEnemyPartyIds[clientBattleId] = mainEnemyPartyId ?? string.Empty;

            string[] takeoverEnemyPartyIds = GetTakeoverEnemyPartyIds(clientBattleId, mainEnemyPartyId);
            StorePendingTakeoverEnemyCarryOverPartyIds(
                clientBattleId,
                takeoverEnemyPartyIds,
                mainEnemyPartyId,
                nameof(SendBattleTakeover));

            var packet = new BattleTakeoverPacket
            {
                ClientBattleId = clientBattleId,
                EnemyPartyIds = takeoverEnemyPartyIds
            };

            byte[] data = PacketSerializer.SerializeBattleTakeover(packet);

            DiagnosticLog.Info($"[HOST MERGE] SendBattleTakeover clientBattle={clientBattleId} mainEnemy={mainEnemyPartyId}");
            SendOrderedBattlePacket(data);
        }

        /// <summary>
        /// Host-side decline notification.
        /// </summary>
        private void SendBattleMergeDecline(uint hostBattleId)
        {
            // Like the confirm sender, this has no role guard and carries only the host battle id.
            var packet = new BattleMergeDeclinePacket { HostBattleId = hostBattleId };

            byte[] data = PacketSerializer.SerializeBattleMergeDecline(packet);

            DiagnosticLog.Info($"[HOST MERGE] SendBattleMergeDecline battleId={hostBattleId}");
            SendOrderedBattlePacket(data);
        }

        /// <summary>
        /// Handles the main party meeting a party held by a remote encounter. The host keeps the
        /// local encounter (allowLocalEncounter is true) and sends a takeover. The client blocks
        /// the local encounter and sends a merge request. Either case returns true; every other
        /// case returns false with allowLocalEncounter false.
        /// </summary>
        internal bool TryHandleRemoteHeldPreBattleEncounter(
            MobileParty attacker,
            MobileParty defender,
            out bool allowLocalEncounter)
        {
            allowLocalEncounter = false;
            if (!CoopSession.IsActive || attacker == null || defender == null)
                return false;

            // The enemy is whichever side is not the main party, with the attacker checked first.
            // If neither side is the main party, the enemy stays null and nothing is handled.
            MobileParty enemyParty = null;
            if (attacker.IsMainParty)
                enemyParty = defender;
            else if (defender.IsMainParty)
                enemyParty = attacker;

            if (enemyParty == null || !_remoteEncounterHeldPartyIds.Contains(enemyParty.StringId))
                return false;

            // The list starts with the primary id, so it is empty only when that id is null or
            // empty and no other held party qualifies.
            string[] enemyPartyIds = BuildRemoteEncounterHeldPartyIds(enemyParty.StringId);
            if (enemyPartyIds.Length == 0)
                return false;

            if (CoopSession.IsHost)
            {
                allowLocalEncounter = true;
                SendBattlePreEncounterTakeover(enemyParty.StringId, enemyPartyIds);
                return true;
            }

            if (CoopSession.IsClient)
            {
                allowLocalEncounter = false;
                SendBattlePreEncounterMergeRequest(enemyParty.StringId, enemyPartyIds);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the enemy id list: the primary id first, then each other held party that is not
        /// yet listed, is on the primary's side, resolves to an active party, and is neither the
        /// main party nor a ghost. Example: with the primary on side 1, held party A on side 1, B
        /// on side 0 and C with no recorded side, A and C are kept if active and B is skipped. The
        /// primary itself is not checked for being active or a ghost.
        /// </summary>
        private string[] BuildRemoteEncounterHeldPartyIds(string primaryPartyId)
        {
            List<string> ids = new List<string>();
            if (!string.IsNullOrEmpty(primaryPartyId))
                ids.Add(primaryPartyId);

            // 0xFF is the sentinel for no recorded side. When either party has no recorded side,
            // the side filter lets that party through.
            byte primarySide = _remoteEncounterHeldPartySides.TryGetValue(primaryPartyId, out byte side) ? side : (byte)0xFF;
            foreach (string partyId in _remoteEncounterHeldPartyIds)
            {
                if (string.IsNullOrEmpty(partyId) ||
                    ids.Contains(partyId, StringComparer.Ordinal))
                    continue;

                if (primarySide != 0xFF &&
                    _remoteEncounterHeldPartySides.TryGetValue(partyId, out byte otherSide) &&
                    otherSide != 0xFF &&
                    otherSide != primarySide)
                    continue;

                MobileParty party = Campaign.Current?.MobileParties
                    .FirstOrDefault(p => string.Equals(((MBObjectBase)p).StringId, partyId, StringComparison.Ordinal));
                if (party == null || !party.IsActive || party == MobileParty.MainParty)
                    continue;
                if (CoopSession.GhostPartyIds.Contains(party.StringId))
                    continue;

                ids.Add(partyId);
            }

            return ids.ToArray();
        }

        /// <summary>
        /// Host only. Sends a takeover for an encounter that has not yet become a battle, under a
        /// freshly allocated request id.
        /// </summary>
        private void SendBattlePreEncounterTakeover(string primaryEnemyPartyId, string[] enemyPartyIds)
        {
            if (!CoopSession.IsHost)
                return;

            // [COALESCE] Duplicate guard — keyed by primary enemy party.
            if (_preEncounterTakeoverRequestByPartyId.TryGetValue(primaryEnemyPartyId, out uint existingId))
            {
                DiagnosticLog.Info(string.Format(
                    "[HOST MERGE] PreEncounterTakeover duplicate primary={0} requestId={1}",
                    primaryEnemyPartyId, existingId));
                return;
            }

            // The request id comes from the behavior's battle sequence, advanced by two; for
            // example, a sequence at 10 gives id 12. The client merge request and hideout arming
            // in this file allocate ids the same way.
            uint requestId = _battleSequence += 2;
            _preEncounterTakeoverRequestByPartyId[primaryEnemyPartyId] = requestId;
            // Battle tracking and carry-over enemy ids are prepared under the request id before
            // the packet goes out.
            PreparePreEncounterBattleTracking(requestId, enemyPartyIds, primaryEnemyPartyId);
            StorePendingTakeoverEnemyCarryOverPartyIds(
                requestId,
                enemyPartyIds,
                primaryEnemyPartyId,
                nameof(SendBattlePreEncounterTakeover));

            var packet = new BattlePreEncounterTakeoverPacket
            {
                RequestId = requestId,
                EnemyPartyIds = enemyPartyIds
            };

            byte[] data = PacketSerializer.SerializeBattlePreEncounterTakeover(packet);

            DiagnosticLog.Info(string.Format(
                "[HOST MERGE] SendPreEncounterTakeover requestId={0} " +
                "primary={1} enemies={2}",
                requestId,
                primaryEnemyPartyId,
                string.Join(",", enemyPartyIds)));
            SendOrderedBattlePacket(data);
        }

        /// <summary>
        /// Client only. Coalesces per primary enemy, allocates a request id, optionally opens the
        /// field-battle wait panel, then sends the ids and troop snapshot.
        /// </summary>
        private void SendBattlePreEncounterMergeRequest(string primaryEnemyPartyId, string[] enemyPartyIds)
        {
            if (!CoopSession.IsClient)
                return;

            // [COALESCE] Duplicate guard — keyed by primary enemy party.
            if (_preEncounterMergeRequestByPartyId.TryGetValue(primaryEnemyPartyId, out uint existingId))
            {
                DiagnosticLog.Info(string.Format(
                    "[CLIENT MERGE] PreEncounterMergeRequest duplicate primary={0} requestId={1}",
                    primaryEnemyPartyId, existingId));
                return;
            }

            uint requestId = _battleSequence += 2;
            _preEncounterMergeRequestByPartyId[primaryEnemyPartyId] = requestId;

            InformationManager.DisplayMessage(new InformationMessage("[BT] Your forces are joining the host's battle — awaiting result...", Colors.Yellow));
            // Only when the primary enemy looks like a field party is the request id recorded as
            // type 1, which makes IsFieldBattleWaitId true for it, and the wait panel opened.
            // Otherwise only the chat message is shown.
            if (IsLikelyFieldPreEncounterParty(primaryEnemyPartyId))
            {
                _battleTypesById[requestId] = 1;
                BeginClientMergedFieldBattleWaitPanel(
                    requestId,
                    "Joining Host Battle",
                    "Your forces are fighting alongside the host.",
                    nameof(SendBattlePreEncounterMergeRequest));
            }

            TroopRosterSnapshot troopSnapshot = BuildClientTroopSnapshot();
            var packet = new BattlePreEncounterMergeRequestPacket
            {
                RequestId = requestId,
                EnemyPartyIds = enemyPartyIds,
                ClientTroopRoster = troopSnapshot
            };

            byte[] data = PacketSerializer.SerializeBattlePreEncounterMergeRequest(packet);

            DiagnosticLog.Info(string.Format(
                "[CLIENT MERGE] SendPreEncounterMergeRequest requestId={0} " +
                "primary={1} enemies={2} troops={3}",
                requestId,
                primaryEnemyPartyId,
                string.Join(",", enemyPartyIds),
                troopSnapshot.TroopTypeIds?.Length ?? 0));
            CoopSession.Client?.SendRaw(data);
        }

        /// <summary>
        /// Test-mode helper that makes an enemy remote-held and then runs the real pre-battle path
        /// with the main party as attacker. detail carries either the failure reason or the path
        /// taken and the resulting allowLocal flag.
        /// </summary>
        internal bool RequestPreEncounterMergeForE2E(string primaryEnemyPartyId, out string detail)
        {
            detail = "";
            if (!CoopSession.IsTestMode)
            {
                detail = "not in E2E test mode";
                return false;
            }

            if (!CoopSession.IsClient)
            {
                detail = "not client";
                return false;
            }

            if (string.IsNullOrWhiteSpace(primaryEnemyPartyId))
            {
                detail = "missing enemy party id";
                return false;
            }

            MobileParty enemyParty = Campaign.Current?.MobileParties
                .FirstOrDefault(p => string.Equals(((MBObjectBase)p).StringId, primaryEnemyPartyId, StringComparison.Ordinal));
            if (enemyParty == null)
            {
                detail = $"enemy '{primaryEnemyPartyId}' not found on client";
                return false;
            }

            // Adding the enemy to the held set is what lets TryHandleRemoteHeldPreBattleEncounter
            // accept it; without this step that call returns false.
            _remoteEncounterHeldPartyIds.Add(enemyParty.StringId);
            // A live, unfinalized MapEvent of the enemy is also flagged as remote-held through the
            // freeze patch.
            if (enemyParty.MapEvent != null && !enemyParty.MapEvent.IsFinalized)
            {
                FreezeJoinBattleMapEventPatch.SetRemoteEncounterHeldMapEvent(
                    enemyParty.MapEvent,
                    true,
                    "E2E-RequestPreEncounterMerge");
            }

            bool allowLocalEncounter;
            bool handled = TryHandleRemoteHeldPreBattleEncounter(
                MobileParty.MainParty,
                enemyParty,
                out allowLocalEncounter);
            if (!handled)
            {
                detail = $"remote-held pre-battle path did not handle enemy={primaryEnemyPartyId}";
                return false;
            }

            detail = $"requested:{primaryEnemyPartyId};path=TryHandleRemoteHeldPreBattleEncounter;allowLocal={(allowLocalEncounter ? 1 : 0)}";
            return true;
        }

        /// <summary>
        /// Test-mode helper that fakes a host-resolved battle around one non-player party under a
        /// fixed test battle id, then finalizes it. This exercises the stale MapEventSide handling
        /// without a real BattleEnd.
        /// </summary>
        internal bool RequestStaleMapEventSideFinalizeForE2E(MobileParty party, out string detail)
        {
            detail = "";
            if (!CoopSession.IsTestMode)
            {
                detail = "not in E2E test mode";
                return false;
            }

            if (!CoopSession.IsClient)
            {
                detail = "not client";
                return false;
            }

            if (party == null || !party.IsActive || party.Party == null)
            {
                detail = "party unavailable";
                return false;
            }

            // The main party and ghost parties are refused.
            if (party == MobileParty.MainParty ||
                party.IsMainParty ||
                CoopSession.GhostPartyIds.Contains(party.StringId ?? string.Empty))
            {
                detail = $"protected party '{party.StringId}'";
                return false;
            }

            // Refused while any player encounter, mission or player map event exists, so the
            // synthetic finalize runs only while the player is on the map outside battle.
            if (PlayerEncounter.Current != null ||
                Mission.Current != null ||
                MapEvent.PlayerMapEvent != null)
            {
                detail = "player encounter, mission, or player map event active";
                return false;
            }

            if (party.MapEvent == null || party.Party.MapEventSide == null)
            {
                detail = $"party '{party.StringId}' has no active MapEvent/MapEventSide";
                return false;
            }

            uint battleId = PartySyncStaleMapEventSideE2EBattleId;
            // Every tracking entry for the fixed id is cleared, along with any id mapped to this
            // party's MapEvent, so each run starts from the same state for that id.
            _finalizedRemoteBattles.Remove(battleId);
            _pendingResults.Remove(battleId);
            _receivedBattleEnds.Remove(battleId);
            _remoteAuthorityBattles.Remove(battleId);
            _outOfOrderBattleEnds.Remove(battleId);
            _clientUnsafeRemoteBattleFinalizeLogged.Remove(battleId);
            _pendingBattleAdoptions.Remove(battleId);
            _pending.Remove(battleId);
            _battleIds.Remove(party.MapEvent);

            // The party is registered as the battle's only member.
            BattleMembership.EnsureBattle(battleId);
            BattleMembership.AddParty(battleId, party);

            // The resulting state mimics a received host result with no party outcomes: remote
            // authority, BattleEnd received, and an empty result pending.
            _remoteAuthorityBattles.Add(battleId);
            _receivedBattleEnds.Add(battleId);
            _pendingResults[battleId] = new BattleResultPacket
            {
                BattleId = battleId,
                Parties = Array.Empty<BattlePartyOutcome>()
            };

            DiagnosticLog.Info(
                $"[BT TEST] PartySyncStaleMapEventSide requested party={party.StringId} " +
                $"battleId={battleId} mapEvent={party.MapEvent.StringId} mapEventSide={party.Party.MapEventSide != null}");

            // Finalization is invoked directly. The detail line re-reads the MapEvent through a
            // null-safe read.
            TryFinalizeRemoteBattle(battleId);
            detail = $"requested:{party.StringId};battleId={battleId};mapEvent={party.MapEvent?.StringId ?? "none"}";
            return true;
        }

        /// <summary>
        /// True only in test mode when the party has a deferred cleanup entry whose Actions2 flags
        /// include ClearMapEventSide.
        /// </summary>
        internal bool HasDeferredMapEventSideCleanupForE2E(string partyId)
        {
            if (!CoopSession.IsTestMode || string.IsNullOrEmpty(partyId))
                return false;

            return _clientDeferredCleanup.TryGetValue(partyId, out DeferredCleanupEntry cleanup) &&
                   (cleanup.Actions2 & CleanupAction.ClearMapEventSide) != 0;
        }

        /// <summary>
        /// Test-mode gate in front of the shared arming routine; the public ArmHideoutGhostMerge
        /// calls the same routine without this gate.
        /// </summary>
        internal bool ArmHideoutGhostMergeForE2E(out string detail)
        {
            detail = "";
            if (!CoopSession.IsTestMode)
            {
                detail = "not in E2E test mode";
                return false;
            }

            return ArmHideoutGhostMergeInternal(nameof(ArmHideoutGhostMergeForE2E), out detail);
        }

        /// <summary>
        /// Arms a deferred host-side join so that when a client MergeRequest arrives we
        /// substitute the host ghost party onto the in-progress hideout battle.
        /// </summary>
        /// <returns>True if armed, false if preconditions failed (not host, no active hideout battle, or no ghost party).</returns>
        public bool ArmHideoutGhostMerge(out string detail)
        {
            return ArmHideoutGhostMergeInternal(nameof(ArmHideoutGhostMerge), out detail);
        }

        /// <summary>
        /// Host only. Requires an active hideout PlayerEncounter battle and a ghost party. It
        /// allocates a new battle id, registers it in BattleMembership, maps the live hideout
        /// MapEvent to it (replacing any earlier mapping), and records it as the pending ghost
        /// merge with its arm time. Because the pending merge is a single field, arming again
        /// replaces the previous pending id.
        /// </summary>
        private bool ArmHideoutGhostMergeInternal(string source, out string detail)
        {
            detail = "";
            if (!CoopSession.IsHost)
            {
                detail = "not host";
                return false;
            }
            MapEvent activePlayerBattle = PlayerEncounter.Battle;
            if (activePlayerBattle == null)
            {
                detail = "no active PlayerEncounter battle";
                return false;
            }
            if (activePlayerBattle.EventType != MapEvent.BattleTypes.Hideout)
            {
                detail = $"active battle is not a hideout (eventType={activePlayerBattle.EventType})";
                return false;
            }
            MobileParty ghostParty = FindGhostParty("");
            if (ghostParty == null)
            {
                detail = "ghost party not found";
                return false;
            }

            uint pendingId = _battleSequence += 2;
            BattleMembership.EnsureBattle(pendingId);
            _battleIds[activePlayerBattle] = pendingId;
            // SendBattleTakeover skips any client battle whose id matches this pending ghost merge
            // id.
            _pendingGhostMergeBattleId = pendingId;
            _pendingGhostMergeArmedUtc = DateTime.UtcNow;
            // Refresh the ghost's companions from the client's main party before
            // the client's merge request lands.
            CoopClientPlayerStateBehavior clientState = Campaign.Current?.GetCampaignBehavior<CoopClientPlayerStateBehavior>();
            // If the player-state behavior is absent, the companions are left unchanged, but
            // arming still succeeds.
            clientState?.ApplyRemoteMainPartyCompanionsToGhostParty(ghostParty, source);
            DiagnosticLog.Info($"[HOST MERGE] {source} armed battleId={pendingId} " +
                         $"ghost={((MBObjectBase)ghostParty).StringId} " +
                         $"settlement={((MBObjectBase)activePlayerBattle.MapEventSettlement)?.StringId ?? "?"}");
            detail = $"armed;battleId={pendingId};ghost={((MBObjectBase)ghostParty).StringId}";
            return true;
        }
    }
}
