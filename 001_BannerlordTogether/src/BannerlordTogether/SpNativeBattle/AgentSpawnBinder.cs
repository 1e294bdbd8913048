using System;
using System.Collections.Generic;
using System.Linq;
using TestCommands;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.SpNativeBattle
{
    /// <summary>
    /// The spawn ledger of the current SP-native battle on this peer: every spawn the host sent
    /// (host) or bound to a local agent (client and spectator), keyed by host agent index, plus the
    /// fallback spawns, the host's pre-open manifest and the vanilla callback suppressions. Owner
    /// and controller ids are the host's: 0 host, 1 gameplay client, 255 nobody (neutral).
    /// </summary>
    internal static class AgentSpawnBinder
    {
        internal struct SpawnComposition
        {
            public int Troops;
            public int Heroes;
        }

        private static readonly Dictionary<ushort, BattleAgentSpawnPacket> _spawns = new Dictionary<ushort, BattleAgentSpawnPacket>();
        private static string _battleId = "";
        private static int _clientMainFallbacks;
        private static int _hostFallbacks;
        private static int _clientFallbacks;
        private static int _missionEndSuppressions;
        private static int _scoreboardSuppressions;
        private static BattleSideState _lastManifest;

        // ── Recording ──────────────────────────────────────────────────────────

        /// <summary>
        /// Client: records a host spawn bound to a local agent and puts the agent where and as the
        /// host spawned it.
        /// </summary>
        internal static void ApplyAuthoritativeAgentState(BattleAgentSpawnPacket packet, Agent agent)
        {
            Record(packet);
            if (agent == null || !agent.IsActive())
                return;
            Vec3 position = new Vec3(packet.SpawnPositionX, packet.SpawnPositionY, packet.SpawnPositionZ, -1f);
            Vec2 direction = Vec2.FromRotation(packet.SpawnDirection);
            agent.TeleportToPosition(position);
            if (direction.LengthSquared > 0.0001f)
                agent.SetMovementDirection(ref direction);
        }

        /// <summary>Client: counts a local agent spawned because no vanilla agent matched.</summary>
        internal static void RegisterFallbackSpawn(BattleAgentSpawnPacket packet, Agent agent)
        {
            if (agent == null)
                return;
            if (packet.ControllingPlayerId == 1)
                _clientMainFallbacks++;
            else if (packet.OwnerPlayerId == 1)
                _clientFallbacks++;
            else
                _hostFallbacks++;
        }

        internal static void Record(BattleAgentSpawnPacket packet)
        {
            string battleId = packet.BattleId ?? "";
            if (battleId != _battleId)
                ClearEntitySnapshotsForNewBattle(battleId);
            _spawns[packet.AgentIndex] = packet;
        }

        /// <summary>Counts one suppressed client mission end (BattleEndLogic) callback.</summary>
        internal static void Reset()
        {
            _missionEndSuppressions++;
        }

        /// <summary>Counts one suppressed vanilla scoreboard battle-over/result callback.</summary>
        internal static void ResetForThisBattle()
        {
            _scoreboardSuppressions++;
        }

        internal static void ClearEntitySnapshotsForNewBattle(string battleId)
        {
            ClearEntitySnapshotsForBattleLifecycle();
            _battleId = battleId ?? "";
            _missionEndSuppressions = 0;
            _scoreboardSuppressions = 0;
            _lastManifest = null;
        }

        /// <summary>
        /// The campaign's restore after a battle: the ledger stays for the checks read after the
        /// battle's cleanup (the client's composition and neutral agents); the next battle's start
        /// clears it.
        /// </summary>
        internal static void OnCampaignStateRestored()
        {
        }

        internal static void ClearEntitySnapshotsForBattleLifecycle()
        {
            _spawns.Clear();
            _battleId = "";
            _clientMainFallbacks = 0;
            _hostFallbacks = 0;
            _clientFallbacks = 0;
        }

        // ── Host preflight ─────────────────────────────────────────────────────

        /// <summary>
        /// Host, before the mission opens: the player side's healthy troops (ReserveCount), the
        /// opposing side's (DeployedCount) and whether the client's ghost party is on the player
        /// side (IsLocked).
        /// </summary>
        internal static BattleSideState Inspect(MapEvent battle, string battleId, string reason)
        {
            var manifest = new BattleSideState { SideName = battleId ?? "", SideLabel = reason ?? "" };
            if (battle != null)
            {
                manifest.Side = battle.PlayerSide;
                MapEventSide playerSide = battle.GetMapEventSide(battle.PlayerSide);
                MapEventSide otherSide = battle.GetMapEventSide(battle.PlayerSide == BattleSideEnum.Defender
                    ? BattleSideEnum.Attacker
                    : BattleSideEnum.Defender);
                manifest.ReserveCount = CountHealthy(playerSide);
                manifest.DeployedCount = CountHealthy(otherSide);
                manifest.IsLocked = playerSide?.Parties != null && playerSide.Parties.Any(p =>
                    CoopSession.GhostPartyIds.Contains(p?.Party?.MobileParty?.StringId ?? ""));
                manifest.LeaderName = playerSide?.LeaderParty?.Name?.ToString() ?? "";
            }
            manifest.Notes = $"battle={battleId} reason={reason} side={manifest.Side} " +
                             $"player={manifest.ReserveCount} opposing={manifest.DeployedCount} ghost={(manifest.IsLocked ? 1 : 0)}";
            _lastManifest = manifest;
            return manifest;
        }

        private static int CountHealthy(MapEventSide side)
        {
            return side?.Parties?.Sum(p => p?.Party?.MemberRoster?.TotalHealthyCount ?? 0) ?? 0;
        }

        /// <summary>True when the last preflight found healthy troops on both sides.</summary>
        internal static bool Evaluate(out string detail)
        {
            if (_lastManifest == null)
            {
                detail = "no-preflight";
                return false;
            }
            detail = _lastManifest.Notes;
            return _lastManifest.ReserveCount > 0 && _lastManifest.DeployedCount > 0;
        }

        // ── Composition ────────────────────────────────────────────────────────

        /// <summary>
        /// Total spawns (LeftTotal), attackers (RightTotal), defenders (LeftWins), host-owned
        /// (RightWins) and client-owned agents (LeftCount), their heroes (LeftLosses, RightLosses),
        /// neutral agents (RightCount) and a count per character id.
        /// </summary>
        internal static SideScoreboard GetSideScoreboard()
        {
            var board = new SideScoreboard { LeftLabel = "host", RightLabel = "client" };
            foreach (BattleAgentSpawnPacket packet in _spawns.Values)
            {
                bool hero = !string.IsNullOrEmpty(packet.HeroStringId);
                board.LeftTotal++;
                if (packet.TeamSide == 1) board.LeftWins++; else board.RightTotal++;
                if (packet.OwnerPlayerId == 0) { board.RightWins++; if (hero) board.LeftLosses++; }
                else if (packet.OwnerPlayerId == 1) { board.LeftCount++; if (hero) board.RightLosses++; }
                else board.RightCount++;
                string characterId = packet.CharacterStringId ?? "";
                board.Entries.TryGetValue(characterId, out int count);
                board.Entries[characterId] = count + 1;
            }
            return board;
        }

        internal static SideScoreboard CaptureScoreboard() => GetSideScoreboard();

        internal static string GetSummary()
        {
            SpawnComposition host = Describe(0);
            SpawnComposition client = Describe(1);
            SpawnComposition neutral = Describe(255);
            SideScoreboard board = GetSideScoreboard();
            return $"battle={_battleId} total={board.LeftTotal} attackers={board.RightTotal} defenders={board.LeftWins} " +
                   $"host={host.Troops}/{host.Heroes} client={client.Troops}/{client.Heroes} neutral={neutral.Troops} " +
                   $"fallback={_clientMainFallbacks}/{_hostFallbacks}/{_clientFallbacks} invalidNeutral={GetInvalidHostNeutralAgentSpawnCount()}";
        }

        /// <summary>
        /// Troops (every agent, heroes among them, as the suites' "total|heroes" signature counts)
        /// and heroes of one owner.
        /// </summary>
        private static SpawnComposition Describe(byte owner)
        {
            var composition = new SpawnComposition();
            foreach (BattleAgentSpawnPacket packet in _spawns.Values.Where(p => p.OwnerPlayerId == owner))
            {
                composition.Troops++;
                if (!string.IsNullOrEmpty(packet.HeroStringId)) composition.Heroes++;
            }
            return composition;
        }

        internal static bool MatchesExpected(int hostTroops, int clientTroops, int hostHeroes, int clientHeroes, out string detail)
        {
            SpawnComposition host = Describe(0);
            SpawnComposition client = Describe(1);
            detail = $"host={host.Troops}/{host.Heroes};client={client.Troops}/{client.Heroes};" +
                     $"expectedHost={hostTroops}/{hostHeroes};expectedClient={clientTroops}/{clientHeroes}";
            return host.Troops == hostTroops && host.Heroes == hostHeroes &&
                   client.Troops == clientTroops && client.Heroes == clientHeroes;
        }

        /// <summary>Client: the host's check, handed the same pairing (the host's side first).</summary>
        internal static bool MatchesExpectedFromClient(int hostTroops, int clientTroops, int hostHeroes, int clientHeroes, out string detail)
        {
            bool matches = MatchesExpected(hostTroops, clientTroops, hostHeroes, clientHeroes, out string composition);
            detail = "fromClient;" + composition;
            return matches;
        }

        internal static SpawnComposition DescribeHostSpawnComposition() => Describe(255);

        internal static SpawnComposition DescribeClientSpawnComposition() => Describe(255);

        internal static string GetHostNeutralAgentSignature() => Signature(_spawns.Values.Where(p => p.OwnerPlayerId == 255));

        internal static string GetClientNeutralAgentSignature() => GetHostNeutralAgentSignature();

        /// <summary>
        /// Neutral spawns a player controls: a player's hero spawned from a party that belongs to
        /// neither player, which makes the battle's composition invalid.
        /// </summary>
        internal static int GetInvalidHostNeutralAgentSpawnCount()
        {
            return _spawns.Values.Count(IsInvalidNeutral);
        }

        internal static string GetInvalidHostNeutralAgentSpawnSignature() => Signature(_spawns.Values.Where(IsInvalidNeutral));

        private static bool IsInvalidNeutral(BattleAgentSpawnPacket packet)
        {
            return packet.OwnerPlayerId == 255 && packet.ControllingPlayerId != 255;
        }

        /// <summary>Host: true (with the offending spawns) when the composition is invalid.</summary>
        internal static bool HasInvalidComposition(out string failure)
        {
            failure = GetInvalidHostNeutralAgentSpawnSignature();
            return GetInvalidHostNeutralAgentSpawnCount() > 0;
        }

        private static string Signature(IEnumerable<BattleAgentSpawnPacket> packets)
        {
            var counts = packets
                .GroupBy(p => p.CharacterStringId ?? "", StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => g.Key + ":" + g.Count())
                .ToList();
            return counts.Count == 0 ? "(none)" : string.Join(",", counts);
        }

        internal static int GetClientMainFallbackCount() => _clientMainFallbacks;

        internal static int GetHostFallbackCount() => _hostFallbacks;

        internal static int GetClientFallbackCount() => _clientFallbacks;

        internal static int GetClientAuthoritativeMissionEndSuppressionCount() => _missionEndSuppressions;

        internal static int GetScoreboardSuppressionCount() => _scoreboardSuppressions;

        internal static string GetClientAuthoritativeMissionEndSuppressionSignature()
        {
            return $"battle={_battleId};missionEnd={_missionEndSuppressions};scoreboard={_scoreboardSuppressions}";
        }

        // ── Evidence ids ───────────────────────────────────────────────────────

        /// <summary>The hero an agent stands for: the host's hero id when it is bound, else its own hero.</summary>
        internal static string GetCompanionIdForEvidence(Agent agent)
        {
            BattleAgentSpawnPacket? packet = FindSpawn(agent);
            if (!string.IsNullOrEmpty(packet?.HeroStringId))
                return packet.Value.HeroStringId;
            return (agent?.Character as CharacterObject)?.HeroObject?.StringId ?? "";
        }

        internal static string GetCharacterIdForEvidence(Agent agent)
        {
            return agent?.Character?.StringId ?? "";
        }

        private static BattleAgentSpawnPacket? FindSpawn(Agent agent)
        {
            if (agent == null)
                return null;
            if (SpNativeBattleClientMissionBehavior.Instance != null &&
                SpNativeBattleClientMissionBehavior.Instance.TryGetHostIndexForAgent(agent, out ushort hostIndex) &&
                _spawns.TryGetValue(hostIndex, out BattleAgentSpawnPacket bound))
                return bound;
            if (agent.Index >= 0 && _spawns.TryGetValue((ushort)agent.Index, out BattleAgentSpawnPacket own))
                return own;
            return null;
        }
    }
}
