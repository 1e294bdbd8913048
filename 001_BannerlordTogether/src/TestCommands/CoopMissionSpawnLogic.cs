/*
 * Checks formation bookkeeping during the SP-native coop battle and moves agents between paired
 * formation classes. The public Log* methods of SpNativeFormProbe run only while verbose
 * diagnostics are on and such a battle is active. They describe a formation through the
 * FormationText overloads, which for line arrangements walk the private unit grid read by
 * reflection and gather anomalies, and write one warning line ending in a battle snapshot.
 * LogBattleState instead logs once per role, battle and scene. SpNativeOwnerRemap reduces a
 * formation index to a base class 0–3 and keeps it or swaps it to a paired class. It does this
 * either at once or through a static queue that ApplyQueuedRemaps drains later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BannerlordTogether;
using BannerlordTogether.SpNativeBattle;
using Diagnostics;
using HarmonyLib;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.SaveSystem;

namespace TestCommands;

internal static class SpNativeFormProbe
{
    private const string Prefix = "[SPNATIVE FORM-PROBE]";
    private const int MaxExamples = 6;

    /// <summary>
    /// Either field lookup yields null if the member is missing; UnitsOf and OwnerOf then return
    /// null, so the grid walk is skipped and the owner stays unknown.
    /// </summary>
    private static readonly FieldInfo UnitsField =
        AccessTools.Field(typeof(LineFormation), "_units2D");
    private static readonly FieldInfo OwnerField =
        AccessTools.Field(typeof(LineFormation), "owner");

    /// <summary>
    /// Needs only an active SP-native battle, not verbose logging, and writes an info line once per
    /// distinct role|battleId|scene key; a repeat call for the same battle and scene returns
    /// silently, while a new battle id or scene logs again.
    /// </summary>
    internal static void LogBattleState(string reason)
    {
        if (!CoopSession.InSpNativeBattle)
            return;

        string battleId = CoopSession.SpNativeBattleId ?? "(none)";
        string sceneName = Mission.Current?.SceneName ?? "(none)";
        string key = Role() + "|" + battleId + "|" + sceneName;
        if (string.Equals(TriggerKey, key, StringComparison.Ordinal))
            return;

        TriggerKey = key;
        var processId = System.Diagnostics.Process.GetCurrentProcess().Id;
        DiagnosticLog2.Info(
            $"{Prefix} process role={Role()} pid={processId} " +
            $"requestedRole={CoopSession.RequestedSessionRole} " +
            $"acceptedRole={CoopSession.AcceptedSessionRole} " +
            $"battleId={battleId} trigger={reason ?? "(none)"} " +
            $"verbose={(DiagnosticLog2.Enabled() ? 1 : 0)} " +
            $"mission={Snapshot()}");
    }

    /// <summary>
    /// Resolves the agent's formation and hands off to LogFormationEvent; any exception becomes a
    /// warning so the probe never throws into the game code that calls it.
    /// </summary>
    internal static void LogAgentEvent(
        string eventName,
        Agent agent,
        ushort? hostIndex = null,
        string detail = "")
    {
        if (!Enabled())
            return;

        try
        {
            if (agent == null)
            {
                DiagnosticLog2.Warn(
                    $"{Prefix} event={eventName} role={Role()} agent=null " +
                    $"detail={detail} {Snapshot()}");
                return;
            }

            Formation formation = FormationOf(agent);
            LogFormationEvent(eventName, formation, agent, hostIndex, detail);
        }
        catch (Exception ex)
        {
            DiagnosticLog2.Warn(
                $"{Prefix} event={eventName} probe-agent-failed " +
                $"type={ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Unlike LogLineRemoveUnit, this always writes a line, including when the anomaly text is
    /// "none".
    /// </summary>
    internal static void LogFormationEvent(
        string eventName,
        Formation formation,
        Agent focusAgent = null,
        ushort? focusHostIndex = null,
        string detail = "")
    {
        if (!Enabled())
            return;

        try
        {
            if (formation == null)
            {
                DiagnosticLog2.Warn(
                    $"{Prefix} event={eventName} role={Role()} formation=null " +
                    $"{AgentText(focusAgent, focusHostIndex)} detail={detail} {Snapshot()}");
                return;
            }

            string line = FormationText(
                formation, focusAgent, focusHostIndex, detail, out string anomaly);
            DiagnosticLog2.Warn(
                $"{Prefix} event={eventName} role={Role()} {line} " +
                $"anomaly={anomaly} {Snapshot()}");
        }
        catch (Exception ex)
        {
            DiagnosticLog2.Warn(
                $"{Prefix} event={eventName} probe-formation-failed " +
                $"type={ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// The HashSet stops a formation that appears twice in the sequence from being logged twice;
    /// null entries are skipped.
    /// </summary>
    internal static void LogFormations(string eventName, IEnumerable<Formation> formations, string detail = "")
    {
        if (!Enabled() || formations == null)
            return;

        var seen = new HashSet<Formation>();
        foreach (Formation formation in formations)
        {
            if (formation == null || !seen.Add(formation))
                continue;
            LogFormationEvent(eventName, formation, detail: detail);
        }
    }

    /// <summary>
    /// Runs with preview set, meaning the unit is still in the line before removal, and logs only
    /// when some anomaly was found, so healthy removals stay silent.
    /// </summary>
    internal static void LogLineRemoveUnit(
        LineFormation line,
        IFormationUnit unit,
        bool fillGap,
        bool unavailable)
    {
        if (!Enabled() || line == null || unit == null)
            return;

        try
        {
            Formation owner = OwnerOf(line);
            var agent = unit as Agent;
            string detail =
                $"source=LineFormation.RemoveUnit fillGap={(fillGap ? 1 : 0)} " +
                $"unavailable={(unavailable ? 1 : 0)}";
            string line0 = FormationText(
                line, owner, agent, KnownHostIndex(agent), detail, preview: true, out string anomaly);
            // Relies on FormationText returning exactly "none" when its anomaly list is empty.
            if (anomaly == "none")
                return;

            DiagnosticLog2.Warn(
                $"{Prefix} event=native-removeunit-before role={Role()} " +
                $"{line0} anomaly={anomaly} {Snapshot()}");
        }
        catch (Exception ex)
        {
            DiagnosticLog2.Warn(
                $"{Prefix} event=native-removeunit-before probe-failed " +
                $"type={ex.GetType().Name}: {ex.Message}");
        }
    }

    private static bool Enabled()
    {
        return DiagnosticLog2.Enabled() && CoopSession.InSpNativeBattle;
    }

    private static string FormationText(
        Formation formation,
        Agent focusAgent,
        ushort? focusHostIndex,
        string detail,
        out string anomaly)
    {
        // Only line arrangements expose a grid to inspect; any other arrangement gets just the
        // check that the focus agent belongs to this formation, and its slot is reported as
        // non-line.
        if (formation.Arrangement is LineFormation line)
        {
            return FormationText(
                line, formation, focusAgent, focusHostIndex, detail, out anomaly);
        }

        var anomalies = new List<string>();
        if (focusAgent != null && FormationOf(focusAgent) != formation)
            anomalies.Add("agentFormationMismatch");
        anomaly = anomalies.Count == 0 ? "none" : string.Join("|", anomalies);
        return $"formation={FormationSummary(formation)} focus={AgentText(focusAgent, focusHostIndex)} " +
               "slot=non-line " +
               $"detail={detail}";
    }

    private static string FormationText(
        LineFormation line,
        Formation owner,
        Agent focusAgent,
        ushort? focusHostIndex,
        string detail,
        out string anomaly)
    {
        return FormationText(
            line, owner, focusAgent, focusHostIndex, detail,
            preview: false, out anomaly);
    }

    /// <summary>
    /// Reads the grid, the full unit list and the unpositioned list, each wrapped so a failing
    /// native call leaves null or -1 instead of aborting. It then checks every occupied cell and
    /// builds the focus agent's membership and slot summary.
    /// </summary>
    private static string FormationText(
        LineFormation line,
        Formation owner,
        Agent focusAgent,
        ushort? focusHostIndex,
        string detail,
        bool preview,
        out string anomaly)
    {
        MBList2D<IFormationUnit> units = UnitsOf(line);
        MBReadOnlyList<IFormationUnit> allUnits = null;
        try { allUnits = line.GetAllUnits(); } catch { }
        MBList<IFormationUnit> unpositioned = null;
        try { unpositioned = line.GetUnpositionedUnits(); } catch { }

        int legacyCountOfUnits = -1;
        int legacyFileCount = -1;
        // These counts stand in for the grid dimensions when the grid field cannot be read; if
        // both fail the printed size is -1x-1.
        try { line.GetFormationInfo(out legacyCountOfUnits, out legacyFileCount); } catch { }

        // The first grid index (looped as rank) is compared with a unit's FormationFileIndex and
        // the second with FormationRankIndex, matching how FocusSlotKind indexes units[file,
        // rank].
        int gridRanks = units?.Count1 ?? legacyCountOfUnits;
        int gridFiles = units?.Count2 ?? legacyFileCount;
        int gridCount = 0;
        int cacheMismatch = 0;
        int duplicate = 0;
        int focusInGrid = 0;
        int ownerMismatch = 0;
        var examples = new List<string>();
        var seen = new HashSet<IFormationUnit>();

        if (units != null)
        {
            for (int rank = 0; rank < units.Count1; rank++)
            {
                for (int file = 0; file < units.Count2; file++)
                {
                    IFormationUnit unit = null;
                    try
                    {
                        unit = units[rank, file];
                    }
                    catch { }
                    if (unit == null)
                        continue;

                    gridCount++;
                    // Only repeat sightings count: one unit found in three cells gives gridCount=3
                    // and duplicate=2.
                    if (!seen.Add(unit))
                    {
                        duplicate++;
                        Add(examples, $"duplicate@{rank},{file}:{UnitText(unit)}");
                    }
                    if (unit == focusAgent)
                        focusInGrid++;

                    // A unit stored at cell [2,3] should report FormationFileIndex 2 and
                    // FormationRankIndex 3; if it reports 3,2 the example reads
                    // "cacheMismatch@2,3->3,2:…". A cell failing both tests still counts once.
                    bool cacheBad =
                        unit.FormationFileIndex != rank ||
                        unit.FormationRankIndex != file;
                    bool outOfRange =
                        unit.FormationFileIndex < 0 ||
                        unit.FormationRankIndex < 0 ||
                        unit.FormationFileIndex >= units.Count1 ||
                        unit.FormationRankIndex >= units.Count2;
                    if (cacheBad || outOfRange)
                    {
                        cacheMismatch++;
                        Add(examples,
                            $"cacheMismatch@{rank},{file}->" +
                            $"{unit.FormationFileIndex},{unit.FormationRankIndex}:{UnitText(unit)}");
                    }

                    // Owner membership is tested only for Agent units and only when the owning
                    // formation could be read.
                    if (unit is Agent unitAgent && owner != null &&
                        FormationOf(unitAgent) != owner)
                    {
                        ownerMismatch++;
                        Add(examples, $"ownerMismatch@{rank},{file}:{UnitText(unit)}");
                    }
                }
            }
        }

        bool focusInAll = ContainsReference(allUnits, focusAgent);
        bool focusInUnpositioned = ContainsReference(unpositioned, focusAgent);
        string focusSlot = FocusSlotKind(
            units, focusAgent, focusInUnpositioned, focusInAll);

        var anomalies = new List<string>();
        if (cacheMismatch > 0) anomalies.Add("cacheMismatch=" + cacheMismatch);
        if (duplicate > 0) anomalies.Add("duplicate=" + duplicate);
        if (ownerMismatch > 0) anomalies.Add("ownerMismatch=" + ownerMismatch);
        if (focusAgent != null)
        {
            if (owner != null && FormationOf(focusAgent) != owner)
                anomalies.Add("focusFormationMismatch");
            // The focus agent should occupy exactly one grid cell. Being in the unpositioned list
            // excuses its absence only outside preview: grid count 0 plus unpositioned gives no
            // anomaly normally, but "focusOccurrences=0" before a removal.
            if (focusInGrid != 1 && (!focusInUnpositioned || preview))
                anomalies.Add("focusOccurrences=" + focusInGrid);
            if (!FocusSlotIsExpected(focusSlot, focusInUnpositioned, preview))
                anomalies.Add("focusSlot=" + focusSlot);
            if (!focusInAll)
                anomalies.Add("focusMissingFromArrangement");
        }
        // Add stops at MaxExamples, so at most six cell examples appear however many cells fail.
        if (examples.Count > 0)
            anomalies.Add("examples=" + string.Join(",", examples));
        anomaly = anomalies.Count == 0 ? "none" : string.Join("|", anomalies);

        return $"formation={FormationSummary(owner, line, legacyCountOfUnits, legacyFileCount)} " +
               $"grid={gridRanks}x{gridFiles} " +
               $"gridUnits={gridCount} " +
               $"focus={AgentText(focusAgent, focusHostIndex)} slot={focusSlot} " +
               $"focusMembership=grid:{focusInGrid},all:{Bool(focusInAll)}," +
               $"unpositioned:{Bool(focusInUnpositioned)} " +
               $"detail={detail}";
    }

    /// <summary>
    /// Classifies what sits at the focus agent's cached indices. Missing agent and missing grid
    /// come first. Indices outside the grid are then labelled unpositioned, all-only or
    /// out-of-range in that priority. Otherwise the cell holds the agent itself, nothing, or
    /// another unit; a read exception becomes read-failed.
    /// </summary>
    private static string FocusSlotKind(
        MBList2D<IFormationUnit> units,
        Agent focusAgent,
        bool inUnpositioned,
        bool inAll)
    {
        if (focusAgent == null)
            return "none";
        if (units == null)
            return "no-grid";

        Agent tracked = focusAgent;
        int file = tracked.FormationFileIndex;
        int rank = tracked.FormationRankIndex;
        if (file < 0 || rank < 0 ||
            file >= units.Count1 || rank >= units.Count2)
        {
            if (inUnpositioned) return $"unpositioned:{file},{rank}";
            if (inAll) return $"all-only:{file},{rank}";
            return $"out-of-range:{file},{rank}";
        }

        try
        {
            IFormationUnit slot = units[file, rank];
            if (slot == focusAgent)
                return $"same:{file},{rank}";
            if (slot == null)
                return $"null:{file},{rank}";
            return $"other:{file},{rank}:{UnitText(slot)}";
        }
        catch (Exception ex)
        {
            return $"read-failed:{file},{rank}:{ex.GetType().Name}";
        }
    }

    /// <summary>
    /// A "same" slot is always acceptable; an "unpositioned" slot is acceptable only for a unit
    /// really in the unpositioned list and outside preview.
    /// </summary>
    private static bool FocusSlotIsExpected(
        string kind,
        bool inUnpositioned,
        bool preview)
    {
        if (kind.StartsWith("same", StringComparison.Ordinal))
            return true;

        return inUnpositioned && !preview &&
               kind.StartsWith("unpositioned", StringComparison.Ordinal);
    }

    /// <summary>
    /// Compares by reference; if enumeration throws partway, any match already passed has returned
    /// true and otherwise the result is false.
    /// </summary>
    private static bool ContainsReference(
        IEnumerable<IFormationUnit> units,
        Agent agent)
    {
        if (units == null || agent == null)
            return false;
        try
        {
            foreach (IFormationUnit unit in units)
            {
                if (unit == agent)
                    return true;
            }
        }
        catch { }
        return false;
    }

    private static string Bool(bool value)
    {
        return value ? "1" : "0";
    }

    /// <summary>
    /// Each count goes through SafeInt, so -1 means the arrangement is absent or the getter threw;
    /// the line bounds are appended only when a line hint is given.
    /// </summary>
    private static string FormationSummary(
        Formation formation,
        LineFormation linehint = null,
        int lineFiles = -1,
        int lineRanks = -1)
    {
        if (formation == null)
            return "owner=null";

        string controller = AgentKey(formation.PlayerOwner);
        string arrType = formation.Arrangement?.GetType().Name ?? "null";
        int count = SafeInt(() => formation.CountOfUnits, -1);
        int arrUnits = SafeInt(() => formation.Arrangement?.UnitCount ?? -1, -1);
        int positioned = SafeInt(
            () => formation.Arrangement?.PositionedUnitCount ?? -1, -1);
        int unpositioned = SafeInt(
            () => formation.Arrangement?.GetUnpositionedUnits()?.Count ?? -1, -1);
        string lineBounds = linehint == null
            ? ""
            : $" lineFiles={lineFiles} lineRanks={lineRanks}";

        return $"team={formation.Team?.TeamIndex.ToString() ?? "null"}" +
               $"/{formation.Team?.Side.ToString() ?? "null"} " +
               $"idx={formation.Index} class={(int)formation.FormationIndex}" +
               $"/{formation.FormationIndex} " +
               $"arr={arrType} units={count} arrUnits={arrUnits} " +
               $"positioned={positioned} " +
               $"unpositioned={unpositioned} ai={(formation.IsAIControlled ? 1 : 0)} " +
               $"playerOwner={controller}{lineBounds}";
    }

    /// <summary>
    /// An explicit host index from the caller wins over KnownHostIndex; every getter that might
    /// throw on a dying agent is wrapped so the text still builds.
    /// </summary>
    private static string AgentText(Agent agent, ushort? focusHostIndex)
    {
        if (agent == null)
            return "agent=null";

        ushort? host = focusHostIndex ?? KnownHostIndex(agent);
        Formation formation = FormationOf(agent);
        Agent mount = SafeAgent(() => agent.MountAgent);
        Agent rider = SafeAgent(() => agent.RiderAgent);

        return $"agentHost={(host.HasValue ? host.Value.ToString() : "unknown")} " +
               $"local={agent.Index} char={agent.Character?.StringId ?? "?"} " +
               $"active={SafeBool(() => agent.IsActive())} " +
               $"state={SafeString(() => agent.State.ToString())} " +
               $"ctrl={SafeString(() => agent.Controller.ToString())} " +
               $"team={agent.Team?.TeamIndex.ToString() ?? "null"}/" +
               $"{agent.Team?.Side.ToString() ?? "null"} " +
               $"formation=" +
               (formation != null
                   ? $"{formation.Index}/{formation.FormationIndex}"
                   : "null") +
               $" " +
               $"file={agent.FormationFileIndex} rank={agent.FormationRankIndex} " +
               $"hp={SafeFloat(() => agent.Health):0.0}/" +
               $"{SafeFloat(() => agent.HealthLimit):0.0} " +
               $"mount={(mount != null ? mount.Index.ToString() : "none")} " +
               $"rider={(rider != null ? rider.Index.ToString() : "none")}";
    }

    private static string UnitText(IFormationUnit unit)
    {
        if (unit is Agent agent)
        {
            return $"agent:{agent.Index}:{agent.Character?.StringId ?? "?"}:" +
                   $"file={agent.FormationFileIndex}:rank={agent.FormationRankIndex}";
        }
        return $"{unit.GetType().Name}:file={unit.FormationFileIndex}:" +
               $"rank={unit.FormationRankIndex}";
    }

    private static string AgentKey(Agent agent)
    {
        if (agent == null)
            return "null";
        return $"{agent.Index}:{agent.Character?.StringId ?? "?"}:{agent.Controller}";
    }

    /// <summary>
    /// The "as" cast also yields null if the field holds some other type.
    /// </summary>
    private static MBList2D<IFormationUnit> UnitsOf(LineFormation line)
    {
        if (UnitsField == null)
            return null;
        return UnitsField.GetValue(line) as MBList2D<IFormationUnit>;
    }

    private static Formation OwnerOf(LineFormation line)
    {
        if (OwnerField == null)
            return null;
        return OwnerField.GetValue(line) as Formation;
    }

    private static Formation FormationOf(Agent agent)
    {
        try
        {
            return agent.Formation;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The Safe* helpers return a fixed fallback on any exception: null, false, the given fallback,
    /// -1 or "?" (also used for a null string).
    /// </summary>
    private static Agent SafeAgent(Func<Agent> func)
    {
        try
        {
            return func();
        }
        catch
        {
            return null;
        }
    }

    private static bool SafeBool(Func<bool> func)
    {
        try
        {
            return func();
        }
        catch
        {
            return false;
        }
    }

    private static int SafeInt(Func<int> func, int fallback)
    {
        try
        {
            return func();
        }
        catch
        {
            return fallback;
        }
    }

    private static float SafeFloat(Func<float> func)
    {
        try
        {
            return func();
        }
        catch
        {
            return -1f;
        }
    }

    private static string SafeString(Func<string> func)
    {
        try
        {
            return func() ?? "?";
        }
        catch
        {
            return "?";
        }
    }

    /// <summary>
    /// Asks the client mission behavior for its mapping first. On the host the local agent index
    /// itself is used when it fits in a ushort, so index 70000 would give null, as does a client
    /// without a mapping.
    /// </summary>
    private static ushort? KnownHostIndex(Agent agent)
    {
        if (agent == null)
            return null;
        try
        {
            if (SpNativeBattleClientMissionBehavior.Instance?
                .TryGetHostIndexForAgent(agent, out ushort mapped) == true)
            {
                return mapped;
            }
        }
        catch { }

        if (CoopSession.IsHost &&
            agent.Index >= 0 &&
            agent.Index <= ushort.MaxValue)
        {
            return (ushort)agent.Index;
        }
        return null;
    }

    private static string Snapshot()
    {
        Mission mission = Mission.Current;
        return "battleId=" + (CoopSession.SpNativeBattleId ?? "(none)") +
               " time=" + (mission != null ? mission.CurrentTime.ToString("0.000") : "none") +
               " scene=" + (mission?.SceneName ?? "(none)");
    }

    /// <summary>
    /// Checks run in priority order, so a session flagged as both host and client reports host.
    /// </summary>
    private static string Role()
    {
        if (CoopSession.IsHost) return "host";
        if (CoopSession.IsSpectator) return "spectator";
        if (CoopSession.IsClient) return "client";
        return "solo";
    }

    private static void Add(List<string> list, string text)
    {
        if (list.Count < MaxExamples)
            list.Add(text);
    }

    /// <summary>
    /// Starts empty so the first LogBattleState call in a process always logs.
    /// </summary>
    private static string TriggerKey = "";
}

/// <summary>
/// Moves an agent between formation indices 0–3 and their partners 5, 4, 7 and 6, on the agent's
/// own team.
/// </summary>
internal static class SpNativeOwnerRemap
{
    public const int ModeKeep = 0;
    public const int ModeSwap = 1;
    public const int Unchanged = 255;

    public static void RemapAgentFormation(Agent agent, byte value)
    {
        if (agent == null)
            return;

        var team = agent.Team;
        if (team == null)
            return;

        // The Unchanged byte leaves the agent where it is; any value other than ModeSwap acts like
        // ModeKeep.
        if (value == Unchanged)
            return;

        Formation formation = agent.Formation;
        if (formation == null)
            return;

        var clsVal = formation.Index;
        if (clsVal < 0 || clsVal > 7)
            return;

        // Indices 4–7 are first reduced to a base class 0–3, then ModeSwap picks the partner.
        // Agent in 4 with ModeKeep has base 1 and moves to formation 1; with ModeSwap, Other(1)=4
        // equals its current index, so nothing changes. Agent in 2 with ModeSwap moves to 7.
        int retiredInfantry = clsVal <= 3 ? clsVal : FromHost(clsVal);
        int wanted = value == ModeSwap ? Other(retiredInfantry) : retiredInfantry;
        if (wanted == clsVal)
            return;

        // If the team has no formation for the wanted class, the agent stays put.
        Formation target = team.GetFormation((FormationClass)wanted);
        if (target == null)
            return;
        agent.Formation = target;
    }

    /// <summary>
    /// Other and FromHost are inverse pairings on 0–7; indices outside the pairs pass through
    /// unchanged.
    /// </summary>
    private static int Other(int z)
    {
        switch (z)
        {
            case 0: return 5;
            case 1: return 4;
            case 2: return 7;
            case 3: return 6;
            default: return z;
        }
    }

    private static int FromHost(int hostClass)
    {
        switch (hostClass)
        {
            case 5: return 0;
            case 4: return 1;
            case 7: return 2;
            case 6: return 3;
            default: return hostClass;
        }
    }

    /// <summary>
    /// Holds agent references between QueueOrRemapFormation and ApplyQueuedRemaps or
    /// ClearQueuedRemaps.
    /// </summary>
    private static readonly List<KeyValuePair<Agent, byte>> DeferredPending = new List<KeyValuePair<Agent, byte>>();

    /// <summary>
    /// With deferral off the remap happens at once; with it on, null agents and Unchanged values
    /// are dropped and everything else is queued. Because each remap works from the agent's base
    /// class, several entries for one agent end with the last entry's mode: ModeSwap then ModeKeep
    /// moves 2→7→2.
    /// </summary>
    public static void QueueOrRemapFormation(Agent agent, byte value)
    {
        if (!CoopSession.DeferSpNativeOwnerFormationRemap)
        {
            RemapAgentFormation(agent, value);
            return;
        }
        if (agent == null || value == Unchanged)
            return;
        DeferredPending.Add(new KeyValuePair<Agent, byte>(agent, value));
    }

    /// <summary>
    /// Entries run in queue order, agents that are null or no longer active are skipped, and the
    /// whole list is cleared afterwards, skipped entries included.
    /// </summary>
    public static void ApplyQueuedRemaps()
    {
        if (DeferredPending.Count == 0)
            return;
        for (int i = 0; i < DeferredPending.Count; i++)
        {
            KeyValuePair<Agent, byte> p = DeferredPending[i];
            if (p.Key != null && p.Key.IsActive())
                RemapAgentFormation(p.Key, p.Value);
        }
        DeferredPending.Clear();
    }

    public static void ClearQueuedRemaps()
    {
        DeferredPending.Clear();
    }
}
