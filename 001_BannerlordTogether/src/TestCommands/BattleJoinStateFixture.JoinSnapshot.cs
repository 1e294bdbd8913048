using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BannerlordTogether.Testing;
using Diagnostics;
using TaleWorlds.CampaignSystem.Party;

namespace TestCommands
{
    internal static partial class BattleJoinStateFixture
    {
        /// <summary>
        /// The battle-join snapshot of one peer: the battle id (Seed), the attacker (Group) and
        /// defender (Source) party ids the battle tracker holds for it, and the tracker's latch and
        /// guard notes. Title says why a snapshot is inactive.
        /// </summary>
        private static AgentRecord BuildSnapshot(TestCommandPacket command)
        {
            uint battleId = ResolveBattleId(command);
            // The client tracks no fixture of its own: it takes the battle id from the host's snapshot.
            if (battleId == 0u && ParseSnapshot(command.ExpectedString, out AgentRecord expected, out _))
                battleId = expected.Seed;
            if (battleId == 0u)
                battleId = ResolveTrackedBattleId();
            if (battleId == 0u)
                return new AgentRecord { IsActive = false, Title = "no tracked battle-join battle" };

            if (!BannerlordTogether.BattleSyncBehavior.TryGetBattleJoinProbeSideSnapshot(
                    battleId,
                    out string[] attackers,
                    out string[] defenders,
                    out string latch,
                    out string guard,
                    out int prematureFinalizations))
            {
                return new AgentRecord { IsActive = false, Title = "battle sync not active for battleId=" + battleId.ToString(CultureInfo.InvariantCulture) };
            }

            return new AgentRecord
            {
                IsActive = true,
                Title = "battleId=" + battleId.ToString(CultureInfo.InvariantCulture),
                Seed = battleId,
                Group = string.Join(",", attackers.OrderBy(id => id, StringComparer.Ordinal)),
                Source = string.Join(",", defenders.OrderBy(id => id, StringComparer.Ordinal)),
                Context = latch ?? "",
                Reason = guard ?? "",
                Level = prematureFinalizations
            };
        }

        /// <summary>
        /// The battle id the command names in TargetId, or 0.
        /// </summary>
        private static uint ResolveBattleId(TestCommandPacket command)
        {
            return uint.TryParse(command.TargetId, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint battleId) ? battleId : 0u;
        }

        private static string SerializeSnapshot(AgentRecord snapshot)
        {
            return string.Join(";", new[]
            {
                EscapeKeyValue("battleId", snapshot.Seed.ToString(CultureInfo.InvariantCulture)),
                EscapeKeyValue("attackers", snapshot.Group),
                EscapeKeyValue("defenders", snapshot.Source),
                EscapeKeyValue("latch", snapshot.Context),
                EscapeKeyValue("guard", snapshot.Reason),
                EscapeKeyValue("prematureNoWinnerFinalizations", snapshot.Level.ToString(CultureInfo.InvariantCulture))
            });
        }

        /// <summary>
        /// Reads a snapshot written by SerializeSnapshot; the battle id is the one required key.
        /// </summary>
        private static bool ParseSnapshot(string payload, out AgentRecord snapshot, out string error)
        {
            snapshot = default;
            error = "";
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string pair in (payload ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = pair.IndexOf('=');
                if (separator > 0)
                    values[pair.Substring(0, separator)] = Uri.UnescapeDataString(pair.Substring(separator + 1));
            }

            if (!values.TryGetValue("battleId", out string battleIdText) ||
                !uint.TryParse(battleIdText, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint battleId))
            {
                error = "missing battleId";
                return false;
            }

            int.TryParse(CountKey(values, "prematureNoWinnerFinalizations"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int premature);
            snapshot = new AgentRecord
            {
                IsActive = true,
                Title = "battleId=" + battleIdText,
                Seed = battleId,
                Group = CountKey(values, "attackers"),
                Source = CountKey(values, "defenders"),
                Context = CountKey(values, "latch"),
                Reason = CountKey(values, "guard"),
                Level = premature
            };
            return true;
        }

        /// <summary>
        /// "match" when both peers track the same battle with the same parties on each side,
        /// otherwise "mismatch:" and what differs. A difference that touches this peer's main
        /// party, or the battle itself, is a player-side difference.
        /// </summary>
        private static BattleFlagsRecord CompareSnapshots(AgentRecord client, AgentRecord host)
        {
            var differences = new List<string>();
            bool playerSide = false;
            if (client.Seed != host.Seed)
            {
                differences.Add("battle-id");
                playerSide = true;
            }

            string mainPartyId = MobileParty.MainParty?.StringId ?? "";
            foreach (var side in new[] { ("attackers", client.Group, host.Group), ("defenders", client.Source, host.Source) })
            {
                var clientIds = new HashSet<string>(SplitCommaList(side.Item2), StringComparer.Ordinal);
                var hostIds = new HashSet<string>(SplitCommaList(side.Item3), StringComparer.Ordinal);
                if (clientIds.SetEquals(hostIds))
                    continue;
                differences.Add(side.Item1);
                if (clientIds.Contains(mainPartyId) != hostIds.Contains(mainPartyId))
                    playerSide = true;
            }

            return new BattleFlagsRecord
            {
                BattleName = differences.Count == 0 ? "match" : "mismatch:" + string.Join(",", differences),
                BattleId = host.Seed.ToString(CultureInfo.InvariantCulture),
                IsTracked = true,
                IsActive = host.IsActive,
                IsResolved = true,
                IsPlayerSide = playerSide,
                IsEnemySide = differences.Count > 0 && !playerSide
            };
        }

        private static void WriteDiagnosticLog(string role, AgentRecord snapshot, BattleFlagsRecord? verdict)
        {
            DiagnosticLog2.Write("[BT TEST] BattleJoinState " + role + " snapshot=" + SerializeSnapshot(snapshot) +
                (verdict.HasValue ? " verdict=" + verdict.Value.BattleName + " battleId=" + verdict.Value.BattleId : ""));
        }
    }
}
