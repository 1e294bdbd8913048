/*
 * Logs a one-line summary of a hideout mission: agent counts by side, the main agent, a few agent
 * positions, and an order-independent hash of each side's equipment. The call does nothing unless
 * a coop session is active in a native battle whose scene name contains "hideout", ignoring case.
 * It runs at most once every two seconds, and every exception is swallowed.
 */
using System;
using System.Collections.Generic;
using BannerlordTogether;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace TestCommands
{
    internal static class HideoutParityLogger
    {
        private const int MaxSampleCount = 4;
        private static readonly TimeSpan LogInterval = TimeSpan.FromSeconds(2);
        private static DateTime nextLogTime = DateTime.MinValue;

        internal static void LogHideoutParity()
        {
            try
            {
                if (!CoopSession.IsActive || !CoopSession.InSpNativeBattle) return;

                var mission = Mission.Current;
                if (mission == null) return;

                string scene = mission.SceneName ?? "";
                if (scene.IndexOf("hideout", StringComparison.OrdinalIgnoreCase) < 0) return;

                var now = DateTime.UtcNow;
                // The next allowed time is set before the scan, so even a run that throws waits
                // the full interval before trying again.
                if (now < nextLogTime) return;
                nextLogTime = now.Add(LogInterval);

                int humans = 0, attackers = 0, defenders = 0, mounts = 0;
                var attackerGear = new List<string>();
                var defenderGear = new List<string>();
                var attackerSample = new List<string>();
                var defenderSample = new List<string>();

                // Non-human agents count only as mounts. Humans with a null team, or on any side
                // other than Defender, count as attackers. Only the first MaxSampleCount agents
                // per side enter the position samples, while every human feeds the gear hash.
                foreach (var agent in mission.Agents)
                {
                    if (agent == null) continue;
                    if (!agent.IsHuman) { mounts++; continue; }

                    humans++;
                    bool isDefender = agent.Team != null && agent.Team.Side == BattleSideEnum.Defender;
                    string charId = agent.Character?.StringId ?? "?";
                    string gear = EquipmentSig(agent);
                    string entry = charId + "|" + gear;
                    // Agents at 1 health or less are tagged ":dead" in the sample.
                    string posEntry = charId + "@" + Pos(agent.Position) + (agent.Health <= 1f ? ":dead" : "");

                    if (isDefender) { defenders++; defenderGear.Add(entry); if (defenderSample.Count < MaxSampleCount) defenderSample.Add(posEntry); }
                    else { attackers++; attackerGear.Add(entry); if (attackerSample.Count < MaxSampleCount) attackerSample.Add(posEntry); }
                }

                // Host takes precedence over client, and anything else is logged as PEER.
                string role = CoopSession.IsHost ? "HOST" : CoopSession.IsClient ? "CLIENT" : "PEER";
                var mainAgent = mission.MainAgent;
                string mainPos = mainAgent != null ? Pos(mainAgent.Position) : "none";
                string mainChar = mainAgent?.Character?.StringId ?? "none";

                string summary = $"[HIDEOUT PARITY] role={role} scene={scene} humans={humans}"
                    + $" attacker={attackers} defender={defenders} mounts={mounts} "
                    + $"mainAgent={mainChar}@{mainPos} "
                    + $"attackerGear={GearSetSummary(attackerGear)} defenderGear={GearSetSummary(defenderGear)} "
                    + $"attackerSample=[{string.Join(",", attackerSample)}] "
                    + $"defenderSample=[{string.Join(",", defenderSample)}]";

                Diagnostics.DiagnosticLog2.WriteLine(summary);
            }
            catch { }
        }

        private static string Pos(Vec3 v) => $"({v.x:F1},{v.y:F1},{v.z:F1})";

        /// <summary>
        /// Builds a signature of seven spawn-equipment slots, each followed by a comma. An empty
        /// slot is "_", a slot that throws is "?", missing equipment gives "noeq" and any other
        /// failure gives "err". Example: with only Weapon0 and Body holding items a and b, the
        /// signature is a,_,_,_,_,b,_,.
        /// </summary>
        private static string EquipmentSig(Agent agent)
        {
            try
            {
                var eq = agent.SpawnEquipment;
                if (eq == null) return "noeq";
                var sb = new System.Text.StringBuilder();
                Item(sb, eq, EquipmentIndex.Weapon0);
                Item(sb, eq, EquipmentIndex.Weapon1);
                Item(sb, eq, EquipmentIndex.Weapon2);
                Item(sb, eq, EquipmentIndex.Weapon3);
                Item(sb, eq, EquipmentIndex.Head);
                Item(sb, eq, EquipmentIndex.Body);
                Item(sb, eq, EquipmentIndex.Horse);
                return sb.ToString();
            }
            catch { return "err"; }
        }

        private static void Item(System.Text.StringBuilder sb, TaleWorlds.Core.Equipment eq, EquipmentIndex slot)
        {
            string id;
            try { id = eq[slot].Item?.StringId ?? "_"; } catch { id = "?"; }
            sb.Append(id).Append(',');
        }

        /// <summary>
        /// Sorts ordinally, in place on the caller's list, then hashes with 32-bit FNV-1a over
        /// UTF-16 code units, so agent order does not change the result. A newline is mixed in
        /// after each entry, so ab,c and a,bc hash differently. The output is the count, a colon
        /// and eight hex digits, and an empty list gives "0:empty".
        /// </summary>
        private static string GearSetSummary(List<string> entries)
        {
            if (entries.Count == 0) return "0:empty";
            entries.Sort(StringComparer.Ordinal);
            uint hash = 2166136261u;
            foreach (var entry in entries)
            {
                for (int i = 0; i < entry.Length; i++)
                {
                    char ch = entry[i];
                    hash ^= ch;
                    // The multiply wraps modulo 2^32 in C#'s default unchecked context.
                    hash *= 16777619u;
                }
                hash ^= '\n';
                hash *= 16777619u;
            }
            return entries.Count + ":" + hash.ToString("X8");
        }
    }
}
