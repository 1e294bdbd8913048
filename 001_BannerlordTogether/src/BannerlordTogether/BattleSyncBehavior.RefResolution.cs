/*
 * Turns battle party references from host packets into local MobileParty objects and applies the
 * side effects of a battle start. ResolvePartyRefs asks PartyResolver first. When remote parties
 * are being frozen, bandit-like refs with a position fall back to a search for a nearby unfrozen
 * party. Refs that stay unmatched go to a caller-supplied list, which TryResolvePending keeps
 * retrying. Matched parties are snapped into position, optionally frozen, and added to
 * BattleMembership. Other members restore roster snapshots, pull client parties out of stale
 * settlements, freeze nearby chasers or hostiles, and set or clear the simulation ignore on the
 * player's party. ApplyBattleSimIgnore records the player party id per battle, and
 * ReleaseBattleSimIgnore needs that record to undo it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using Diagnostics;
using BannerlordTogether.Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether
{
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Resolves every listed troop type to a CharacterObject before any roster call, so an
        /// unknown type id fails early with a reason. On success it restores counts and leader,
        /// repairs the roster cache, and marks the party visual dirty. Any exception from those
        /// steps becomes the reason text and a false result.
        /// </summary>
        private static bool TryApplyBattleStartRosterSnapshot(MobileParty party, BattlePartyRef partyRef, uint battleId, out string reason)
        {
            reason = string.Empty;
            if (party?.MemberRoster == null)
            {
                reason = "missing-party-roster";
                return false;
            }

            // Null arrays count as empty. A ref with no troop types passes validation and still
            // reaches the restore calls with empty arrays.
            string[] troopTypeIds = partyRef.TroopTypeIds ?? Array.Empty<string>();
            int[] troopCounts = partyRef.TroopCounts ?? Array.Empty<int>();
            int[] troopWounded = partyRef.TroopWounded ?? Array.Empty<int>();
            // Counts and wounded may be longer than the type list, and the loop ignores the extra
            // entries. Shorter arrays would index out of range, so they are rejected: types=3,
            // counts=2 gives malformed-snapshot.
            if (troopCounts.Length < troopTypeIds.Length || troopWounded.Length < troopTypeIds.Length)
            {
                reason = $"malformed-snapshot types={troopTypeIds.Length} counts={troopCounts.Length} wounded={troopWounded.Length}";
                return false;
            }

            List<(CharacterObject Type, int Count, int Wounded)> rows = new List<(CharacterObject Type, int Count, int Wounded)>();
            for (int i = 0; i < troopTypeIds.Length; i++)
            {
                // Blank ids and non-positive counts are skipped before the lookup, so an unknown
                // id with count 0 is not an error.
                if (string.IsNullOrWhiteSpace(troopTypeIds[i]) || troopCounts[i] <= 0)
                {
                    continue;
                }

                CharacterObject type = CharacterObject.Find(troopTypeIds[i]);
                if (type == null)
                {
                    reason = "missing-character typeId=" + troopTypeIds[i];
                    return false;
                }

                int count = Math.Max(0, troopCounts[i]);
                // Clamps wounded into [0, count]: count 5 with wounded 8 gives 5, and wounded -2
                // gives 0. These clamped rows feed only the logged totals; the restore call
                // receives the arrays as sent.
                int wounded = Math.Min(Math.Max(0, troopWounded[i]), count);
                rows.Add((type, count, wounded));
            }

            try
            {
                PartyRosters.RestoreRosterCounts(
                    party,
                    troopTypeIds,
                    troopCounts,
                    troopWounded,
                    partyRef.LeaderHeroId,
                    false);
                PartyRosters.RestoreLeader(
                    party,
                    partyRef.LeaderHeroId,
                    "[CLIENT BATTLE SNAPSHOT]");
                BattleSyncBehavior.RepairTroopRosterCacheIfNeeded(party, "battle-start-participant-snapshot");
                party.Party?.SetVisualAsDirty();

                if (DiagnosticLog.IsEnabled())
                {
                    DiagnosticLog.Info(
                        $"[CLIENT BATTLE SNAPSHOT] Applied participant roster battleId={battleId} " +
                        $"party={party.StringId} troops={rows.Sum(r => r.Count)} wounded={rows.Sum(r => r.Wounded)} " +
                        $"hash={partyRef.TroopRosterHash} leader={partyRef.LeaderHeroId}");
                }

                return true;
            }
            catch (Exception ex)
            {
                // GetBaseException reports the innermost cause, so a wrapped failure logs its real
                // message.
                reason = ex.GetType().Name + ": " + ex.GetBaseException().Message;
                return false;
            }
        }
        /// <summary>
        /// Runs only on clients, for parties other than the main party and ghosts. It takes a party
        /// out of its current settlement when the host manifest describes a field battle. Returns
        /// true only when the leave action ran and the party no longer has a current settlement;
        /// every skip or failure returns false.
        /// </summary>
        private static bool TryLeaveStaleSettlementForRemoteFieldBattleParticipant(
            MobileParty party,
            uint battleId,
            byte battleType,
            string settlementId,
            string source)
        {
            if (!CoopSession.IsClient || party?.CurrentSettlement == null)
            {
                return false;
            }

            if (party == MobileParty.MainParty || party.IsMainParty)
            {
                return false;
            }

            if (CoopSession.GhostPartyIds.Contains(party.StringId ?? string.Empty))
            {
                return false;
            }

            // Ids are captured before leaving, because CurrentSettlement is expected to be null
            // afterwards and the log lines still need the old settlement.
            string partyId = party.StringId ?? "";
            string settlementIdLocal = party.CurrentSettlement.StringId;
            // Only battle type 1 with an empty manifest settlement id counts as a field battle
            // here; any other combination is skipped and logged.
            if (battleType != 1 || !string.IsNullOrEmpty(settlementId))
            {
                if (DiagnosticLog.IsEnabled())
                {
                    DiagnosticLog.Info(
                        "[CLIENT AI BATTLE PRESENTATION] Skip stale settlement leave for non-field manifest " +
                        $"battleId={battleId} type={DescribeBattleStartType(battleType)} party={partyId} " +
                        $"settlement={settlementIdLocal} manifestSettlement={ValueOrNone(settlementId)} source={source}");
                }

                return false;
            }

            // Garrison and militia parties belong to their settlement, so they are never moved out
            // even for a field battle.
            if (IsSettlementResidentParty(party))
            {
                if (DiagnosticLog.IsEnabled())
                {
                    DiagnosticLog.Info(
                        "[CLIENT AI BATTLE PRESENTATION] Skip stale settlement leave for resident party " +
                        $"battleId={battleId} type={DescribeBattleStartType(battleType)} party={partyId} " +
                        $"component={party.PartyComponent?.GetType().Name ?? "none"} settlement={settlementIdLocal} source={source}");
                }

                return false;
            }

            // The event may be reached through the party itself or through its MapEventSide. A
            // null event does not block the leave; only a native event of a non-field type does.
            MapEvent mapEvent = party.MapEvent ?? party.Party?.MapEventSide?.MapEvent;
            if (mapEvent != null && mapEvent.EventType != MapEvent.BattleTypes.FieldBattle)
            {
                if (DiagnosticLog.IsEnabled())
                {
                    DiagnosticLog.Info(
                        "[CLIENT AI BATTLE PRESENTATION] Skip stale settlement leave for settlement-backed native event " +
                        $"battleId={battleId} type={DescribeBattleStartType(battleType)} party={partyId} " +
                        $"eventType={mapEvent.EventType} settlement={settlementIdLocal} source={source}");
                }

                return false;
            }

            try
            {
                // The settlement scope is disposed by the using block even if the action throws,
                // before the catch logs the failure.
                using (SettlementAuthority.BeginSettlementScope("BattleSyncBehavior.RemoteFieldBattleManifest"))
                {
                    LeaveSettlementAction.ApplyForParty(party);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Always(
                    $"[CLIENT AI BATTLE PRESENTATION] Leave stale settlement failed battleId={battleId} " +
                    $"party={partyId} settlement={settlementIdLocal} source={source} ex={ex.GetBaseException().Message}");
                return false;
            }

            // The action returning does not prove the party left, so the settlement is checked
            // again. A party still inside is reported through Always logging and yields false.
            if (party.CurrentSettlement != null)
            {
                DiagnosticLog.Always(
                    $"[CLIENT AI BATTLE PRESENTATION] Leave stale settlement kept settlement battleId={battleId} " +
                    $"party={partyId} settlement={party.CurrentSettlement.StringId ?? settlementIdLocal} source={source}");
                return false;
            }

            // A failed visual refresh is logged but does not change the true result, because the
            // party has already left.
            try
            {
                party.Party?.SetVisualAsDirty();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Always(
                    $"[CLIENT AI BATTLE PRESENTATION] Refresh after stale settlement leave failed battleId={battleId} " +
                    $"party={partyId} settlement={settlementIdLocal} source={source} ex={ex.GetBaseException().Message}");
            }

            if (DiagnosticLog.IsEnabled())
            {
                DiagnosticLog.Info(
                    "[CLIENT AI BATTLE PRESENTATION] Left stale settlement for host field battle " +
                    $"battleId={battleId} party={partyId} settlement={settlementIdLocal} source={source}");
            }

            return true;
        }

        private static bool IsSettlementResidentParty(MobileParty party)
        {
            if (party == null)
            {
                return false;
            }

            // Checks both the party flags and the component type, so either form of garrison or
            // militia counts as resident. A null party is not resident.
            return party.IsGarrison ||
                   party.IsMilitia ||
                   party.PartyComponent is TaleWorlds.CampaignSystem.Party.PartyComponents.GarrisonPartyComponent ||
                   party.PartyComponent is TaleWorlds.CampaignSystem.Party.PartyComponents.MilitiaPartyComponent;
        }

        /// <summary>
        /// Appends to the caller's unresolved list without clearing it. Refs whose id is a ghost
        /// party are dropped entirely: they are not resolved and not listed as unresolved. If a ref
        /// resolves to the local main party, nothing is snapped, frozen or added to membership.
        /// </summary>
        private void ResolvePartyRefs(
            BattlePartyRef[] refs,
            uint battleId,
            List<BattlePartyRef> unresolved,
            bool freezeRemote)
        {
            if (refs == null)
            {
                return;
            }

            foreach (BattlePartyRef r in refs)
            {
                if (CoopSession.GhostPartyIds.Contains(r.PartyId))
                {
                    continue;
                }

                PartyResolver.ResolutionResult diagnostic = DiagnoseBattleRef(r);
                MobileParty party = diagnostic.ResolvedParty;
                string via = party != null ? diagnostic.GetResolutionKind() : "none";
                // An unmatched settlement defender shell goes straight to unresolved, with its own
                // log reason and no positional fallback.
                bool settlementDefenderShell =
                    party == null &&
                    IsSettlementDefenderShellRef(r);
                if (settlementDefenderShell)
                {
                    if (ShouldLogUnresolvedRef(battleId, r.PartyId))
                    {
                        DiagnosticLog2.Info(
                            $"  UNRESOLVED partyId={r.PartyId} battleId={battleId} family={diagnostic.GetSyncKey()} " +
                            $"pos=({r.X:F2},{r.Y:F2}) freeze={freezeRemote} reason=settlement-defender-shell-no-proxy " +
                            $"candidates={diagnostic.GetDetail()}");
                        LogBattleRefCandidateDetail("BattleStart", battleId, r, diagnostic);
                    }

                    unresolved.Add(r);
                    continue;
                }

                if (party == null && freezeRemote)
                {
                    // Position (0,0) is treated as "no position", so refs without coordinates
                    // never take the positional fallbacks.
                    if (r.X != 0f || r.Y != 0f)
                    {
                        bool isBanditLikeRef = IsBanditLikeRef(r);
                        if (isBanditLikeRef)
                        {
                            // First tries the nearest unfrozen party near the ref's coordinates.
                            // If that finds nothing, it tries the unfrozen bandit nearest to the
                            // ghost. The via text records which fallback succeeded.
                            party = FindNearestUnfrozenParty(r.X, r.Y, isBanditLikeRef, -1f);
                            if (party != null)
                            {
                                via = $"resolved-by-bandit-position(found={party.StringId})";
                            }
                        }

                        if (party == null && isBanditLikeRef)
                        {
                            party = FindNearestUnfrozenBanditToGhost();
                            if (party != null)
                            {
                                via = $"resolved-by-bandit-ghost-proxy(found={party.StringId})";
                            }
                        }
                    }
                }

                if (party == null)
                {
                    // Logging for each battle and party pair is throttled, but the ref is added to
                    // unresolved on every pass, so it is retried later.
                    if (ShouldLogUnresolvedRef(battleId, r.PartyId))
                    {
                        DiagnosticLog2.Info(
                            $"  UNRESOLVED partyId={r.PartyId} battleId={battleId} family={diagnostic.GetSyncKey()} pos=({r.X:F2},{r.Y:F2}) freeze={freezeRemote} reason={diagnostic.GetBlockReason()} candidates={diagnostic.GetDetail()}");
                        LogBattleRefCandidateDetail("BattleStart", battleId, r, diagnostic);
                    }

                    unresolved.Add(r);
                    continue;
                }

                if (party != MobileParty.MainParty)
                {
                    DiagnosticLog2.Info($"  RESOLVED partyId={r.PartyId} → {party.StringId} via={via} freeze={freezeRemote}");
                    // The resolved party is snapped to the ref position before freezing, so it is
                    // frozen at the host's coordinates.
                    TrySnapPartyPosition(party, r, "battle-start-resolve", false);

                    if (freezeRemote)
                    {
                        TrackAndFreezeRemoteBattleParty(party, battleId, FreezeReason.Idle);
                    }

                    BattleMembership.AddParty(battleId, party);
                }
            }
        }
        /// <summary>
        /// Passes every identity field on the ref to the resolver. The returned result carries both
        /// the resolved party, if any, and the diagnostic text used in the logs.
        /// </summary>
        private static PartyResolver.ResolutionResult DiagnoseBattleRef(BattlePartyRef r)
        {
            return PartyResolver.ResolveDetailed(
                r.WorldPartySyncId,
                r.WorldPartyKind,
                r.PartyId,
                r.LeaderHeroId,
                r.CaravanOwnerHeroId,
                r.CaravanHomeSettlementId,
                r.VillageStringId,
                r.MilitiaHomeSettlementId);
        }

        /// <summary>
        /// Tries four steps in order and returns at the first hit: the resolver; a tracked member
        /// of this battle matched by id or leader; the nearest tracked bandit within 4 units; then
        /// any campaign bandit within 6 units. The last two apply only to bandit-like refs with a
        /// nonzero position. matchMethod names the step that succeeded, and stays "none" when the
        /// result is null.
        /// </summary>
        private static MobileParty ResolveBattleOutcomeParty(BattlePartyRef r, uint battleId, out string matchMethod)
        {
            matchMethod = "none";
            PartyResolver.ResolutionResult diagnostic = DiagnoseBattleRef(r);
            MobileParty resolved = diagnostic.ResolvedParty;
            if (resolved != null)
            {
                matchMethod = diagnostic.GetResolutionKind();
                return resolved;
            }

            // Ids that no longer map to a party, and the main party, are filtered out. The list is
            // built once and reused by the identity match and the 4-unit search.
            List<MobileParty> candidates = BattleMembership.GetPartiesOf(battleId)
                .Select(FindMobilePartyById)
                .Where(p => p != null && !p.IsMainParty)
                .ToList();
            resolved = candidates.FirstOrDefault(p => PartyMatches(p, r));
            if (resolved != null)
            {
                matchMethod = $"resolved-by-tracked-identity(found={resolved.StringId})";
                return resolved;
            }

            if (r.X != 0f || r.Y != 0f)
            {
                if (IsBanditLikeRef(r))
                {
                    resolved = FindNearestPartyCandidate(r.X, r.Y, candidates, 4f, banditOnly: true);
                    if (resolved != null)
                    {
                        matchMethod = $"resolved-by-bandit-position(found={resolved.StringId})";
                        return resolved;
                    }

                    resolved = FindNearestPartyCandidate(
                        r.X,
                        r.Y,
                        Campaign.Current?.MobileParties,
                        6f,
                        banditOnly: true);
                    if (resolved != null)
                    {
                        matchMethod = $"resolved-by-bandit-position-global(found={resolved.StringId})";
                        return resolved;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Throttles logging per "battleId:partyId" key. The first call returns true and sets the
        /// next allowed time to now plus the interval. With the default 10000 ms: a call at 0 s
        /// logs, 4 s does not, and 10 s logs again. The lock guards the shared dictionary; entries
        /// are never removed here.
        /// </summary>
        private static bool ShouldLogUnresolvedRef(uint battleId, string partyId, int intervalMs = 10000)
        {
            string key = $"{battleId}:{partyId}";
            DateTime now = DateTime.UtcNow;
            lock (_nextUnresolvedLogUtcByKey)
            {
                if (_nextUnresolvedLogUtcByKey.TryGetValue(key, out DateTime nextUtc) && now < nextUtc)
                {
                    return false;
                }

                _nextUnresolvedLogUtcByKey[key] = now.AddMilliseconds(intervalMs);
                return true;
            }
        }

        private static void LogBattleRefCandidateDetail(
            string context,
            uint battleId,
            BattlePartyRef r,
            PartyResolver.ResolutionResult diagnostic)
        {
            // Only the lord and militia families get candidate detail; any other family logs
            // nothing here.
            if (diagnostic.GetSyncKey() == "lord")
            {
                DiagnosticLog2.Info(
                    $"[{context}] BattleRef candidate battleId={battleId} family=lord " +
                    $"partyId={r.PartyId} leaderHeroId={ValueOrNone(r.LeaderHeroId)} " +
                    $"localLeaderCandidate={diagnostic.LeaderHeroCandidate?.StringId ?? "none"} " +
                    $"reason={diagnostic.GetBlockReason()}");
            }
            else if (diagnostic.GetSyncKey() == "militia")
            {
                DiagnosticLog2.Info(
                    $"[{context}] BattleRef candidate battleId={battleId} family=militia " +
                    $"partyId={r.PartyId} militiaHomeSettlementId={ValueOrNone(r.MilitiaHomeSettlementId)} " +
                    $"localMilitiaCandidate={diagnostic.MilitiaCandidate?.StringId ?? "none"} " +
                    $"reason={diagnostic.GetBlockReason()}");
            }
        }

        private static void IncrementBattleFamilyCount(IDictionary<string, int> counts, string family)
        {
            // Starts a family at 1 on first sight: two calls for "lord" leave counts["lord"] at 2.
            counts[family] = counts.TryGetValue(family, out int count) ? count + 1 : 1;
        }

        private static int GetBattleFamilyCount(IReadOnlyDictionary<string, int> counts, string family)
        {
            return counts.TryGetValue(family, out int count) ? count : 0;
        }

        private static string ValueOrNone(string value)
        {
            return string.IsNullOrEmpty(value) ? "none" : value;
        }

        private static string GetCurrentMenuId()
        {
            return Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? string.Empty;
        }

        private static string FormatIdList(IEnumerable<string> ids)
        {
            // Keeps at most 24 non-blank ids so a log line stays bounded. A null or all-blank
            // input yields "none".
            string[] values = (ids ?? Enumerable.Empty<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Take(24)
                .ToArray();
            return values.Length > 0 ? string.Join(",", values) : "none";
        }
        /// <summary>
        /// Returns true when nothing is left to resolve, including a null or empty list. Each call
        /// replaces pending.Parties with only the refs still unmatched, so matched refs and ghost
        /// refs drop out and later calls retry fewer refs. Freezing applies only on the host, for
        /// battles listed in _remoteAuthorityBattles.
        /// </summary>
        private bool TryResolvePending(uint battleId, PendingBattleRecord pending)
        {
            if (pending.Parties == null || pending.Parties.Count == 0)
            {
                return true;
            }

            List<BattlePartyRef> remaining = new List<BattlePartyRef>();
            bool freezeRemote = CoopSession.IsHost && _remoteAuthorityBattles.Contains(battleId);
            ResolvePartyRefs(pending.Parties.ToArray(), battleId, remaining, freezeRemote);
            pending.Parties = remaining;

            if (pending.Parties.Count == 0)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Scans attackers first, then defenders, and returns the first ref flagged as the player
        /// party. Returns null when neither side has one.
        /// </summary>
        private static BattlePartyRef? GetPlayerPartyRef(BattleStartPacket packet)
        {
            BattlePartyRef? playerRef = null;
            if (packet.AttackerParties != null)
            {
                foreach (var r in packet.AttackerParties)
                {
                    if (r.IsPlayerParty) { playerRef = r; break; }
                }
            }
            if (playerRef == null && packet.DefenderParties != null)
            {
                foreach (var r in packet.DefenderParties)
                {
                    if (r.IsPlayerParty) { playerRef = r; break; }
                }
            }
            return playerRef;
        }

        /// <summary>
        /// Sets the Remote ignore on the ghost that stands for the player. If no ghost is found, on
        /// the host it sets the ignore on the main party when that is the player party. The player
        /// id is recorded for the battle even when no party was changed, overwriting any earlier id
        /// for that battle, so ReleaseBattleSimIgnore can find it.
        /// </summary>
        private void ApplyBattleSimIgnore(BattlePartyRef? playerRef, uint battleId)
        {
            if (playerRef == null || string.IsNullOrEmpty(playerRef.Value.PartyId))
            {
                return;
            }

            var ghost = FindGhostParty(playerRef.Value.PartyId);
            if (ghost != null)
            {
                DiagnosticLog2.Info($"[TRACE IGNORE] ApplyBattleSimIgnore battleId={battleId} target=ghost playerPartyId={playerRef.Value.PartyId} "
                    + $"before={PartyDiagnostics.DescribeParty(ghost)} ctx={PartyDiagnostics.DescribeMainPartyState()}");
                SetIgnore(ghost, IgnoreReason.Remote, true);
                DiagnosticLog2.Info($"[TRACE IGNORE] ApplyBattleSimIgnore battleId={battleId} target=ghost playerPartyId={playerRef.Value.PartyId} "
                    + $"after={PartyDiagnostics.DescribeParty(ghost)}");
            }
            else if (CoopSession.IsHost)
            {
                if (MobileParty.MainParty?.StringId == playerRef.Value.PartyId)
                {
                    DiagnosticLog2.Info($"[TRACE IGNORE] ApplyBattleSimIgnore battleId={battleId} target=mainParty playerPartyId={playerRef.Value.PartyId} "
                        + $"before={PartyDiagnostics.DescribeParty(MobileParty.MainParty)} ctx={PartyDiagnostics.DescribeMainPartyState()}");
                    SetIgnore(MobileParty.MainParty, IgnoreReason.Remote, true);
                    DiagnosticLog2.Info($"[TRACE IGNORE] ApplyBattleSimIgnore battleId={battleId} target=mainParty playerPartyId={playerRef.Value.PartyId} "
                        + $"after={PartyDiagnostics.DescribeParty(MobileParty.MainParty)}");
                }
            }

            _battlePlayerPartyIds[battleId] = playerRef.Value.PartyId;
        }

        /// <summary>
        /// Does nothing without a record from ApplyBattleSimIgnore. The ghost is looked up again
        /// here, so if it no longer exists and the host main party does not match, nothing is
        /// cleared. The record is still removed either way.
        /// </summary>
        private void ReleaseBattleSimIgnore(uint battleId)
        {
            if (!_battlePlayerPartyIds.TryGetValue(battleId, out string playerId))
            {
                return;
            }

            var ghost = FindGhostParty(playerId);
            if (ghost != null)
            {
                DiagnosticLog2.Info($"[TRACE IGNORE] ReleaseBattleSimIgnore battleId={battleId} target=ghost playerPartyId={playerId} "
                    + $"before={PartyDiagnostics.DescribeParty(ghost)} ctx={PartyDiagnostics.DescribeMainPartyState()}");
                SetIgnore(ghost, IgnoreReason.Remote, false);
                DiagnosticLog2.Info($"[TRACE IGNORE] ReleaseBattleSimIgnore battleId={battleId} target=ghost playerPartyId={playerId} "
                    + $"after={PartyDiagnostics.DescribeParty(ghost)}");
            }
            else if (CoopSession.IsHost)
            {
                if (MobileParty.MainParty?.StringId == playerId)
                {
                    DiagnosticLog2.Info($"[TRACE IGNORE] ReleaseBattleSimIgnore battleId={battleId} target=mainParty playerPartyId={playerId} "
                        + $"before={PartyDiagnostics.DescribeParty(MobileParty.MainParty)} ctx={PartyDiagnostics.DescribeMainPartyState()}");
                    SetIgnore(MobileParty.MainParty, IgnoreReason.Remote, false);
                    DiagnosticLog2.Info($"[TRACE IGNORE] ReleaseBattleSimIgnore battleId={battleId} target=mainParty playerPartyId={playerId} "
                        + $"after={PartyDiagnostics.DescribeParty(MobileParty.MainParty)}");
                }
            }

            _battlePlayerPartyIds.Remove(battleId);
        }

        /// <summary>
        /// Returns early unless a ghost party exists, even when playerRef has a position. The
        /// centre is the first ghost found, or the player ref position when that is nonzero. Only
        /// parties in _heldChasers are considered, and each must be within the radius to be frozen
        /// and joined to the battle.
        /// </summary>
        private void FreezeNearGhost(uint battleId, BattlePartyRef? playerRef)
        {
            if (Campaign.Current == null || CoopSession.GhostPartyIds.Count == 0)
            {
                return;
            }

            MobileParty ghost = Campaign.Current.MobileParties.FirstOrDefault(p => CoopSession.GhostPartyIds.Contains(p.StringId));
            if (ghost == null)
            {
                return;
            }

            Vec2 center = ghost.Position.ToVec2();
            string centerSource = "ghost";
            if (playerRef != null && (playerRef.Value.X != 0f || playerRef.Value.Y != 0f))
            {
                center = new Vec2(playerRef.Value.X, playerRef.Value.Y);
                centerSource = "playerRef";
            }
            float radius = GetFreezeNearGhostRadius();
            DiagnosticLog2.Info($"  FreezeNearGhost: center={centerSource} pos=({center.X:F2},{center.Y:F2}) radius={radius:F2} held={_heldChasers.Count}");

            if (_heldChasers.Count == 0)
            {
                DiagnosticLog2.Info("  FreezeNearGhost: no held chasers; skipping radius scan");
                return;
            }

            int frozenHeld = 0;
            // Loops over a copy of the held set, so any change to the set during the loop cannot
            // invalidate the enumeration.
            foreach (string heldId in _heldChasers.ToList())
            {
                var party = Campaign.Current.MobileParties.FirstOrDefault(p => p.StringId == heldId);
                // Inactive parties, the main party, ghosts, excluded parties and parties inside a
                // settlement are never frozen as chasers.
                if (party != null && party.IsActive && party != MobileParty.MainParty
                    && !CoopSession.GhostPartyIds.Contains(party.StringId)
                    && !BattleMembership.IsExcluded(party.StringId)
                    && party.CurrentSettlement == null)
                {
                    float dist = party.Position.ToVec2().Distance(center);
                    if (dist <= radius)
                    {
                        DiagnosticLog2.Info($"  BattleStart: freezing held chaser {party.StringId} dist={dist:F2} for battle {battleId}");
                        TrackAndFreezeRemoteBattleParty(party, battleId, FreezeReason.Started);
                        BattleMembership.AddParty(battleId, party);
                        frozenHeld++;
                    }
                }
            }
            DiagnosticLog2.Info($"  FreezeNearGhost: frozenHeld={frozenHeld}");
        }

        /// <summary>
        /// Host only. Freezes every active party within the radius whose faction is at war with the
        /// host's faction, and adds each one to the battle. The centre is the main party, or the
        /// player ref position when that is nonzero. Distance is a straight-line distance on the 2D
        /// map.
        /// </summary>
        private void FreezeNearHostPlayerBattle(uint battleId, BattlePartyRef? playerRef)
        {
            if (!CoopSession.IsHost || Campaign.Current == null || MobileParty.MainParty == null)
            {
                return;
            }

            Vec2 center = MobileParty.MainParty.Position.ToVec2();
            string centerSource = "mainParty";
            if (playerRef != null && (playerRef.Value.X != 0f || playerRef.Value.Y != 0f))
            {
                center = new Vec2(playerRef.Value.X, playerRef.Value.Y);
                centerSource = "playerRef";
            }

            var hostFaction = MobileParty.MainParty.MapFaction;
            if (hostFaction == null)
            {
                return;
            }

            float radius = GetFreezeNearGhostRadius();
            int frozenHostile = 0;
            DiagnosticLog2.Info($"  FreezeNearHostPlayerBattle: center={centerSource} pos=({center.X:F2},{center.Y:F2}) radius={radius:F2}");

            foreach (var party in Campaign.Current.MobileParties)
            {
                if (!party.IsActive || party == MobileParty.MainParty)
                {
                    continue;
                }

                // Skips ghosts and parties in a settlement or already in a map event. It also
                // skips parties BattleMembership already tracks or excludes, so a party is not
                // claimed by a second battle.
                if (CoopSession.GhostPartyIds.Contains(party.StringId)
                    || party.CurrentSettlement != null
                    || party.MapEvent != null
                    || BattleMembership.IsTrackedParty(party.StringId)
                    || BattleMembership.IsExcluded(party.StringId))
                {
                    continue;
                }

                // A party with no map faction is skipped, since no war check is possible for it.
                if (party.MapFaction == null || !hostFaction.IsAtWarWith(party.MapFaction))
                {
                    continue;
                }

                float dist = party.Position.ToVec2().Distance(center);
                if (dist <= radius)
                {
                    DiagnosticLog2.Info($"  BattleStart: freezing nearby hostile {party.StringId} dist={dist:F2} for host battle {battleId}");
                    TrackAndFreezeRemoteBattleParty(party, battleId, FreezeReason.Running);
                    BattleMembership.AddParty(battleId, party);
                    frozenHostile++;
                }
            }

            DiagnosticLog2.Info($"  FreezeNearHostPlayerBattle: frozen={frozenHostile}");
        }

        /// <summary>
        /// A tracked party matches a ref by string id or, failing that, by the ref's leader hero.
        /// </summary>
        private static bool PartyMatches(MobileParty party, BattlePartyRef r)
        {
            if (party == null)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(r.PartyId) && string.Equals(party.StringId, r.PartyId, StringComparison.Ordinal))
            {
                return true;
            }

            // The leader fallback needs a non-empty leader id on the ref. A party without a leader
            // hero never matches this way.
            return !string.IsNullOrEmpty(r.LeaderHeroId) &&
                   string.Equals(party.LeaderHero?.StringId, r.LeaderHeroId, StringComparison.Ordinal);
        }
    }
}
