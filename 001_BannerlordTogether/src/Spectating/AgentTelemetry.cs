using System;
using System.Collections.Generic;
using System.Linq;
using BannerlordTogether;
using BannerlordTogether.Diagnostics;
using Diagnostics;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.MountAndBlade;

namespace Spectating
{
    /// <summary>
    /// Log lines that let the host and client views of one live battle be compared: the mission's
    /// agents per side and owner, the party manifest of each side, and a party's roster after it
    /// was applied. Logging failures are caught by TelemetryLog and never reach the caller.
    /// </summary>
    internal static class AgentTelemetry
    {
        /// <summary>
        /// Counts the active human agents per side and owner; agents the caller does not track
        /// are counted apart.
        /// </summary>
        internal static void SnapshotBattleAgents(
            string role,
            string battleId,
            string stage,
            Mission mission,
            Func<Agent, string> ownerOf,
            Func<Agent, bool> isTracked)
        {
            TelemetryLog.SafeInvoke(() =>
            {
                if (mission == null)
                {
                    DiagnosticLog2.WriteLine($"[{role} SPNATIVE AGENTS] battleId={battleId} stage={stage} mission=none");
                    return;
                }

                int total = 0;
                int tracked = 0;
                var groups = new SortedDictionary<string, int>(StringComparer.Ordinal);
                foreach (Agent agent in mission.Agents.ToList())
                {
                    if (agent == null || !agent.IsActive() || agent.Character == null || agent.IsMount)
                    {
                        continue;
                    }

                    total++;
                    bool isAgentTracked = isTracked(agent);
                    if (isAgentTracked)
                    {
                        tracked++;
                    }

                    string key = (agent.Team?.Side.ToString() ?? "none") + ":" + (ownerOf(agent) ?? "none") +
                                 (isAgentTracked ? "" : ":untracked");
                    groups.TryGetValue(key, out int count);
                    groups[key] = count + 1;
                }

                DiagnosticLog2.WriteLine(
                    $"[{role} SPNATIVE AGENTS] battleId={battleId} stage={stage} " +
                    $"total={total} tracked={tracked} untracked={total - tracked} " +
                    "groups=[" + string.Join(",", groups.Select(g => g.Key + "=" + g.Value)) + "]");
            });
        }

        /// <summary>
        /// Logs one side's party manifest: the party ids and, per party reference, its identity
        /// and roster counts.
        /// </summary>
        internal static void LogPartyManifest(
            string role,
            string battleId,
            string context,
            string side,
            string[] partyIds,
            BattlePartyRef[] partyRefs)
        {
            TelemetryLog.SafeInvoke(() =>
            {
                string[] ids = partyIds ?? Array.Empty<string>();
                BattlePartyRef[] refs = partyRefs ?? Array.Empty<BattlePartyRef>();
                DiagnosticLog2.WriteLine(
                    $"[{role} SPNATIVE MANIFEST] battleId={battleId} context={context} side={side} " +
                    $"ids={ids.Length} refs={refs.Length} " +
                    $"healthy={refs.Sum(r => r.HealthyCount)} partyIds=[" + string.Join(",", ids) + "]");
                for (int i = 0; i < refs.Length; i++)
                {
                    BattlePartyRef r = refs[i];
                    DiagnosticLog2.WriteLine(
                        $"[{role} SPNATIVE MANIFEST] battleId={battleId} context={context} side={side}[{i}] " +
                        $"id={(i < ids.Length ? ids[i] : "none")} party={r.PartyId ?? "none"} " +
                        $"syncId={r.WorldPartySyncId} kind={r.WorldPartyKind} leader={r.LeaderHeroId ?? "none"} " +
                        $"player={(r.IsPlayerParty ? 1 : 0)} members={r.MemberCount} wounded={r.WoundedCount} " +
                        $"healthy={r.HealthyCount} regulars={r.HealthyRegularCount} heroes={r.HealthyHeroCount} " +
                        $"types={r.TroopTypeIds?.Length ?? 0} hash={r.TroopRosterHash ?? ""}");
                }
            });
        }

        /// <summary>Logs a party's roster counts as they stand now.</summary>
        internal static void LogPartyRoster(
            string role,
            string battleId,
            string context,
            string side,
            int index,
            string marker,
            MobileParty party,
            string detail)
        {
            TelemetryLog.SafeInvoke(() =>
            {
                DiagnosticLog2.WriteLine(
                    $"[{role} SPNATIVE MANIFEST] battleId={battleId} context={context} side={side}[{index}] " +
                    $"marker={marker ?? "none"} party={party?.StringId ?? "none"} " +
                    $"members={party?.MemberRoster?.TotalManCount ?? 0} wounded={party?.MemberRoster?.TotalWounded ?? 0} " +
                    $"healthy={party?.MemberRoster?.TotalHealthyCount ?? 0} {detail}");
            });
        }
    }
}
