using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BannerlordTogether;
using Diagnostics;
using TaleWorlds.CampaignSystem.Party;

namespace TestCommands
{
    /// <summary>
    /// The probes' result builders. A found result carries its value in the int, float and string
    /// forms a check may compare; ObservedValue is the probe's detail when it gives one, else the
    /// value. An unavailable result carries only the reason.
    /// </summary>
    internal static partial class BattleJoinStateFixture
    {
        internal static OperationStatus BuildIntResult(int value, string detail = null)
        {
            return Found(value, value, value.ToString(CultureInfo.InvariantCulture), detail);
        }

        internal static OperationStatus BuildFloatResult(float value, string detail = null)
        {
            return Found((int)value, value, value.ToString("0.###", CultureInfo.InvariantCulture), detail);
        }

        internal static OperationStatus BuildStringResult(string value, string detail = null)
        {
            value = value ?? "";
            int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int integer);
            float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float number);
            return Found(integer, number, value, detail);
        }

        internal static OperationStatus BuildUnavailableResult(string reason)
        {
            return new OperationStatus
            {
                Success = false,
                RawValue = "",
                ObservedValue = "",
                ObservedState = "unavailable",
                FailureReason = reason ?? ""
            };
        }

        private static OperationStatus Found(int integer, float number, string text, string detail)
        {
            return new OperationStatus
            {
                Success = true,
                IntValue = integer,
                NumericValue = number,
                RawValue = text,
                ObservedValue = string.IsNullOrEmpty(detail) ? text : detail,
                ObservedState = text,
                FailureReason = ""
            };
        }

        private static OperationStatus Ok(int value, string detail = null) => BuildIntResult(value, detail);
        private static OperationStatus Ok(float value, string detail = null) => BuildFloatResult(value, detail);
        private static OperationStatus Ok(string value) => BuildStringResult(value);
        internal static OperationStatus ValueResult(int value, string detail) => BuildIntResult(value, detail);
        internal static OperationStatus ValueResult(float value, string detail) => BuildFloatResult(value, detail);
        private static OperationStatus TestResult(int value, string detail) => BuildIntResult(value, detail);
        private static OperationStatus WithBaseline(int value, string detail) => BuildIntResult(value, detail);
        private static OperationStatus MakeFlagStatus(int value, string detail) => BuildIntResult(value, detail);
        private static OperationStatus FromValue(int value, string detail) => BuildIntResult(value, detail);
        private static OperationStatus ResultFloat(float value, string detail) => BuildFloatResult(value, detail);
        private static OperationStatus Text(string value) => BuildStringResult(value);
        private static OperationStatus StateResult(string value) => BuildStringResult(value);
        private static OperationStatus MakeStatus(string value) => BuildStringResult(value);
        private static OperationStatus Status(string value) => BuildStringResult(value);
        private static OperationStatus Pass(string value) => BuildStringResult(value);
        private static OperationStatus PassWithDetail(string value, string detail) => BuildStringResult(value, detail);
        private static OperationStatus ResultString(string value) => BuildStringResult(value);
        internal static OperationStatus TextResult(string value) => BuildStringResult(value);
        private static OperationStatus BuildDiagnosticResult(string value, string detail) => BuildStringResult(value, detail);
        private static OperationStatus LocalMainPartyRosterObservationText(string value, string detail) => BuildStringResult(value, detail);
        private static OperationStatus FromOutcome(string value, string detail) => BuildStringResult(value, detail);
        private static OperationStatus Success(int value, string detail) => BuildIntResult(value, detail);
        private static OperationStatus SuccessString(string value) => BuildStringResult(value);
        private static OperationStatus E2EClientActionWithStatus(string value) => BuildStringResult(value);
        private static OperationStatus E2EClientAction(string reason) => BuildUnavailableResult(reason);
        private static OperationStatus FailResult(string reason) => BuildUnavailableResult(reason);
        private static OperationStatus Failure(string reason) => BuildUnavailableResult(reason);
        private static OperationStatus Missing(string reason) => BuildUnavailableResult(reason);
        private static OperationStatus Fail(string reason) => BuildUnavailableResult(reason);
        private static OperationStatus TestResult(string reason) => BuildUnavailableResult(reason);
        private static OperationStatus MakeError(string reason) => BuildUnavailableResult(reason);
        private static OperationStatus ResultInvalid(string reason) => BuildUnavailableResult(reason);
    
        private const string LogMarkerPrefix = "[BT TEST MARKER] ";

        /// <summary>
        /// The four state words of the game's random generator, copied out so a seeded probe can
        /// put the generator back as it found it.
        /// </summary>
        private readonly struct RandomSeedScope
        {
            private readonly uint x;
            private readonly uint y;
            private readonly uint z;
            private readonly uint w;

            public RandomSeedScope(uint x, uint y, uint z, uint w)
            {
                this.x = x;
                this.y = y;
                this.z = z;
                this.w = w;
            }

            public uint X() => x;
            public uint Y() => y;
            public uint Z() => z;
            public uint W() => w;
        }

        /// <summary>
        /// Shared instance whose methods back the cached query delegates.
        /// </summary>
        private sealed partial class DelegateCache
        {
            internal static readonly DelegateCache Instance = new DelegateCache();

            // Query delegates created on first use and kept for later queries.
            internal static Func<TaleWorlds.CampaignSystem.Roster.TroopRosterElement, bool> ActiveTroopFilter;
            internal static Func<TaleWorlds.CampaignSystem.Roster.TroopRosterElement, string> TroopIdSelector;
            internal static Func<TaleWorlds.CampaignSystem.Roster.TroopRosterElement, string> TroopSignatureSelector;
        }

        /// <summary>
        /// The hideout boss: the hero among the living enemy humans of the running mission.
        /// </summary>
        private static int FindHideoutBossAgentIndex()
        {
            TaleWorlds.MountAndBlade.Mission mission = TaleWorlds.MountAndBlade.Mission.Current;
            TaleWorlds.MountAndBlade.Team enemyTeam = mission?.PlayerEnemyTeam;
            if (enemyTeam == null)
                return -1;
            TaleWorlds.MountAndBlade.Agent boss = mission.Agents.FirstOrDefault(agent =>
                agent != null && agent.IsActive() && agent.IsHuman && agent.Team == enemyTeam && agent.Character?.IsHero == true);
            return boss?.Index ?? -1;
        }

        private static bool MatchesLocalCompanionRosterName(TaleWorlds.CampaignSystem.Hero hero, string name)
        {
            return string.Equals(hero.Name?.ToString(), name, StringComparison.Ordinal);
        }

        /// <summary>
        /// A debug-log value: "none" when blank, cut to 48 characters otherwise.
        /// </summary>
        private static string ShortenNonBlankForDebugLog(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "none";
            return value.Length <= 48 ? value : value.Substring(0, 48) + "...";
        }

        internal static MobileParty FindMobileParty(string partyId)
        {
            if (string.IsNullOrEmpty(partyId))
                return null;
            return MobileParty.All.FirstOrDefault(party => party != null && party.StringId == partyId);
        }

        /// <summary>
        /// "missing" for no party, "none" for a party in no battle, else the map event and side.
        /// </summary>
        internal static string DescribeBattleState(MobileParty party)
        {
            if (party == null)
                return "missing";
            if (party.MapEvent == null)
                return "none";
            return party.MapEvent.StringId + ":" + (party.Party?.MapEventSide?.MissionSide.ToString() ?? "none");
        }

        /// <summary>
        /// Writes a marker line to this peer's BT log; later probes count the lines after it.
        /// </summary>
        internal static OperationStatus WriteLogMarker(string marker)
        {
            if (string.IsNullOrEmpty(marker))
                return Fail("empty log marker");
            if (CoopSession.DisableBtLoggingForPerf)
                return Fail("BT logging is disabled");
            DiagnosticLog2.Write(LogMarkerPrefix + marker);
            return Text("marked");
        }

        private static OperationStatus ReadLoggedMarkerCountAfter(string marker, string tokens)
        {
            if (!TryCountLoggedLinesAfterMarker(marker, tokens, out int count, out string detail))
                return Fail(detail);
            return Ok(count, detail);
        }

        /// <summary>
        /// 1 when at least the given number of matching lines follow the marker, else 0.
        /// </summary>
        private static OperationStatus ReadLoggedMarkerCountAfterAtLeast(string marker, string tokens, int minimum)
        {
            if (!TryCountLoggedLinesAfterMarker(marker, tokens, out int count, out string detail))
                return Fail(detail);
            return Ok(count >= minimum ? 1 : 0, detail);
        }

        /// <summary>
        /// Counts the log lines after the last marker line that hold any of the pipe-separated
        /// tokens; with no tokens every later line counts.
        /// </summary>
        private static bool TryCountLoggedLinesAfterMarker(string marker, string tokens, out int count, out string detail)
        {
            count = 0;
            string path = GetBtLogPath();
            if (!File.Exists(path))
            {
                detail = "log not found: " + path;
                return false;
            }

            string[] lines;
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream))
                    lines = reader.ReadToEnd().Split('\n');
            }
            catch (Exception ex)
            {
                detail = "log unreadable: " + ex.Message;
                return false;
            }

            string markerLine = LogMarkerPrefix + marker;
            int start = Array.FindLastIndex(lines, line => line.Contains(markerLine));
            if (start < 0)
            {
                detail = "marker not found: " + marker;
                return false;
            }

            string[] wanted = (tokens ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            string first = "";
            for (int i = start + 1; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.Length == 0 || line.Contains(LogMarkerPrefix))
                    continue;
                if (wanted.Length > 0 && !wanted.Any(token => line.Contains(token)))
                    continue;
                count++;
                if (first.Length == 0)
                    first = line.Trim();
            }

            detail = "count=" + count.ToString(CultureInfo.InvariantCulture) + (first.Length > 0 ? ";first=" + first : "");
            return true;
        }

        /// <summary>
        /// The file this peer's BT log is written to: BT_LOG_DIR or the desktop, one file per role.
        /// </summary>
        private static string GetBtLogPath()
        {
            string directory = Environment.GetEnvironmentVariable("BT_LOG_DIR");
            if (string.IsNullOrEmpty(directory))
                directory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string role = CoopSession.IsHost ? "host" : CoopSession.IsSpectator ? "spectator" : CoopSession.IsClient ? "client" : "solo";
            return Path.Combine(directory, "bt-sync-" + role + ".txt");
        }
    }
}
