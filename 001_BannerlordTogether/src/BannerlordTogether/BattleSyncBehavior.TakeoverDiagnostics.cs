/*
 * Siege diagnostics for the battle sync behavior. On the host, siege encounter snapshots are
 * logged only in a siege context, and each distinct key is throttled to once per five seconds. On
 * the client, siege battles taken over locally are traced through fixed phases: before the
 * mission, the mission result, the native continue decision, and back on the map. Each battle id
 * and phase is logged once, using shared sets of traced, mission-seen and already-logged battle
 * ids. Registering a battle id (before the mission or at the mission result) is what lets the
 * per-tick presence tracker and the return-to-map logger act on it, and it lets a committed
 * takeover be completed once the result commit has a winner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether;

public partial class BattleSyncBehavior : CampaignBehaviorBase
{
    /// <summary>
    /// Builds a throttle key from the phase, menu, encountered party, native siege settlement and
    /// held party ids, and logs a full anchor and party snapshot only when that key is outside its
    /// five-second window.
    /// </summary>
    private void LogHostSiegeEncounterHoldDiagnostic(
        string phase,
        MobileParty? encountered,
        Settlement? nativeSiegeSettlement,
        BattlePartyRef[]? holdRefs)
    {
        // Session flags are read before the try, so a client or inactive session returns without
        // touching any campaign state.
        if (!CoopSession.IsHost || !CoopSession.IsActive)
        {
            return;
        }

        // Any exception raised while describing campaign objects becomes a single "failed" log
        // line, so a diagnostic never breaks the caller's flow.
        try
        {
            // Attacker and defender are passed as null and the encountered party fills the "other"
            // slot, so its siege links and its map event still count toward the context check.
            if (!IsHostSiegeEncounterDiagnosticContext(null, null, encountered, nativeSiegeSettlement))
            {
                return;
            }

            string menuId = GetCurrentMenuId();
            // A null hold array is treated as empty, so the id list and the count of zero later in
            // the line agree.
            string holdIds = FormatIdList((holdRefs ?? Array.Empty<BattlePartyRef>()).Select(r => r.PartyId));
            // The hold ids are part of the key, so a change in the held set logs at once instead
            // of waiting out the window opened by the previous set.
            string key = phase + "|" +
                ValueOrNone(menuId) + "|" +
                (encountered?.StringId ?? "none") + "|" +
                (nativeSiegeSettlement?.StringId ?? "none") + "|" + holdIds;
            // Five seconds is the same interval the encounter diagnostic uses, and both share one
            // throttle dictionary; their keys differ in shape, so they only collide if the strings
            // happen to match.
            if (!ShouldLogHostSiegeEncounterDiag(key, TimeSpan.FromSeconds(5)))
            {
                return;
            }

            DiagnosticLog.Write("[HOST SIEGE ENCOUNTER DIAG] phase=" + phase +
                " menu=" + ValueOrNone(menuId) +
                " encountered=" + (encountered?.StringId ?? "none") +
                " nativeSiegeSettlement=" + (nativeSiegeSettlement?.StringId ?? "none") + " " +
                $"holdRefs={(holdRefs != null ? holdRefs.Length : 0)} holdIds={holdIds} " +
                DescribeHostSiegeAnchors(nativeSiegeSettlement) + " " +
                DescribeSiegePartyBrief("encountered", encountered) + " " +
                DescribePartyBrief("main", MobileParty.MainParty));
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("[HOST SIEGE ENCOUNTER DIAG] phase=" + phase +
                " failed: " + ex.GetType().Name + ": " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Returns true and reserves the next window when the key is new or its window has passed. For
    /// example, a call at t=0 stores t+5s, a call at t=3s returns false, and a call at exactly t=5s
    /// returns true because now is no longer earlier than the stored time.
    /// </summary>
    private bool ShouldLogHostSiegeEncounterDiag(string key, TimeSpan interval)
    {
        DateTime now = DateTime.UtcNow;
        if (_hostSiegeEncounterDiagNextUtcByKey.TryGetValue(key, out DateTime nextUtc) && now < nextUtc)
        {
            return false;
        }

        // The new entry is stored before pruning and lies in the future, so the pruning pass below
        // cannot remove the key that was just allowed.
        _hostSiegeEncounterDiagNextUtcByKey[key] = now + interval;
        // Pruning runs only above 128 entries and removes at most 32 entries whose windows have
        // passed. If every stored window is still open, nothing is removed and the count stays
        // above 128.
        if (_hostSiegeEncounterDiagNextUtcByKey.Count > 128)
        {
            // The stale keys are copied to an array first, because removing from the dictionary
            // while the Where query still enumerates it would throw.
            string[] stale = _hostSiegeEncounterDiagNextUtcByKey
                .Where(pair => now >= pair.Value)
                .Select(pair => pair.Key)
                .Take(32)
                .ToArray();
            foreach (string staleKey in stale)
            {
                _hostSiegeEncounterDiagNextUtcByKey.Remove(staleKey);
            }
        }

        return true;
    }

    /// <summary>
    /// Treats the moment as siege-related if any one of several signals holds, checked in this
    /// order: a menu id containing "siege" in any case, a native siege settlement or player siege
    /// event, a siege-linked party, an encounter settlement under siege, then a siege-type map
    /// event. Null parties are allowed everywhere.
    /// </summary>
    private static bool IsHostSiegeEncounterDiagnosticContext(
        MobileParty? attacker,
        MobileParty? defender,
        MobileParty? other,
        Settlement? nativeSiegeSettlement)
    {
        if (GetCurrentMenuId().IndexOf("siege", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        if (nativeSiegeSettlement != null ||
            PlayerSiege.PlayerSiegeEvent != null ||
            IsSiegeLinkedParty(MobileParty.MainParty) ||
            IsSiegeLinkedParty(attacker) ||
            IsSiegeLinkedParty(defender) ||
            IsSiegeLinkedParty(other))
        {
            return true;
        }

        if (PlayerEncounter.EncounterSettlement?.SiegeEvent != null)
        {
            return true;
        }

        // The map event comes from the first non-null source: the player's event, then the main
        // party's, then the other party's, then the settlement party's.
        MapEvent? mapEvent = MapEvent.PlayerMapEvent ??
            MobileParty.MainParty?.MapEvent ??
            other?.MapEvent ??
            nativeSiegeSettlement?.Party?.MapEvent;
        // Both the event type and the IsSiege/IsSallyOut properties are tested, so an event
        // matching either form counts.
        return mapEvent != null &&
            (mapEvent.EventType == MapEvent.BattleTypes.Siege ||
             mapEvent.EventType == MapEvent.BattleTypes.SiegeOutside ||
             mapEvent.EventType == MapEvent.BattleTypes.SallyOut ||
             mapEvent.IsSiegeAssault ||
             mapEvent.IsSiegeOutside ||
             mapEvent.IsSallyOut);
    }

    /// <summary>
    /// A party is siege-linked when it sits in a besieger camp with a siege event, besieges a
    /// settlement, targets a besieged settlement (long or short term), or is in a map event of a
    /// siege type. Null gives false.
    /// </summary>
    private static bool IsSiegeLinkedParty(MobileParty? party)
    {
        if (party == null)
        {
            return false;
        }

        return party.BesiegerCamp?.SiegeEvent != null ||
            party.BesiegedSettlement != null ||
            party.TargetSettlement?.SiegeEvent != null ||
            party.ShortTermTargetSettlement?.SiegeEvent != null ||
            party.MapEvent?.EventType == MapEvent.BattleTypes.Siege ||
            party.MapEvent?.EventType == MapEvent.BattleTypes.SiegeOutside ||
            party.MapEvent?.EventType == MapEvent.BattleTypes.SallyOut;
    }

    /// <summary>
    /// Reports each candidate siege settlement separately, then picks an anchor as the first
    /// non-null of native, player siege, main-party siege, encounter settlement and map event
    /// settlement. The besieger leader is read from that anchor's siege event.
    /// </summary>
    private static string DescribeHostSiegeAnchors(Settlement? nativeSiegeSettlement)
    {
        MobileParty? main = MobileParty.MainParty;
        // This chain also falls back to the encounter's battle and encountered battle, which the
        // context check above does not consult.
        MapEvent? mapEvent = MapEvent.PlayerMapEvent ??
            main?.MapEvent ??
            nativeSiegeSettlement?.Party?.MapEvent ??
            PlayerEncounter.Battle ??
            PlayerEncounter.EncounteredBattle;
        Settlement? playerSiegeSettlement = PlayerSiege.PlayerSiegeEvent?.BesiegedSettlement;
        Settlement? mainSiegeSettlement = main?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement;
        Settlement? encounterSettlement = PlayerEncounter.EncounterSettlement;
        Settlement? anchorSettlement = nativeSiegeSettlement ??
            playerSiegeSettlement ??
            mainSiegeSettlement ??
            encounterSettlement ??
            mapEvent?.MapEventSettlement;

        return "anchors(" +
            "nativeSiege=" + (nativeSiegeSettlement?.StringId ?? "none") +
            ",playerSiege=" + (playerSiegeSettlement?.StringId ?? "none") +
            ",mainSiege=" + (mainSiegeSettlement?.StringId ?? "none") +
            ",mainSettlement=" + (main?.CurrentSettlement?.StringId ?? "none") +
            ",encounterSettlement=" + (encounterSettlement?.StringId ?? "none") +
            ",anchorSettlement=" + (anchorSettlement?.StringId ?? "none") +
            ",besiegerLeader=" + (anchorSettlement?.SiegeEvent?.BesiegerCamp?.LeaderParty?.StringId ?? "none") +
            "," + DescribeMapEventBrief("event", mapEvent) + ")";
    }

    /// <summary>
    /// Returns "label=none" when the party or its underlying PartyBase is missing. Flags are
    /// written as 1 or 0, and man counts default to 0 when the roster is null.
    /// </summary>
    private static string DescribeSiegePartyBrief(string label, MobileParty? party)
    {
        if (party?.Party == null)
        {
            return label + "=none";
        }

        return label + "=" + (party.StringId ?? "none") +
            "(active=" + (party.IsActive ? 1 : 0) +
            ",main=" + (party.IsMainParty ? 1 : 0) +
            ",mapEvent=" + (party.MapEvent?.StringId ?? "none") +
            ",side=" + (party.Party.MapEventSide?.MissionSide.ToString() ?? "none") +
            ",siegeCamp=" + (party.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "none") +
            ",besieged=" + (party.BesiegedSettlement?.StringId ?? "none") +
            ",targetSettlement=" + (party.TargetSettlement?.StringId ?? "none") +
            ",shortTargetSettlement=" + (party.ShortTermTargetSettlement?.StringId ?? "none") +
            ",targetParty=" + (party.TargetParty?.StringId ?? "none") +
            ",shortTargetParty=" + (party.ShortTermTargetParty?.StringId ?? "none") +
            "," + $"default={party.DefaultBehavior},short={party.ShortTermBehavior}," +
            "attachedTo=" + (party.AttachedTo?.StringId ?? "none") +
            ",armyLeader=" + (party.Army?.LeaderParty?.StringId ?? "none") +
            "," + $"members={party.MemberRoster?.TotalManCount ?? 0}," +
            $"healthy={party.MemberRoster?.TotalHealthyCount ?? 0})";
    }

    /// <summary>
    /// Keeps a free-text detail on one log line by turning CR and LF into spaces and trimming the
    /// ends. For example, " a\r\nb " becomes "a  b", and null or whitespace becomes "none".
    /// </summary>
    private static string SanitizeDiagnosticDetail(string detail)
    {
        if (string.IsNullOrWhiteSpace(detail))
        {
            return "none";
        }

        return detail.Replace('\r', ' ').Replace('\n', ' ').Trim();
    }

    /// <summary>
    /// On the client, adds the battle id to the trace set so the tick-driven tracker and the
    /// return-to-map logger will pick it up later, then records the "before-mission" counts once.
    /// </summary>
    internal void NoteClientLocalMapEventCountsBeforeMission(uint battleId, MapEvent mapEvent, string source)
    {
        if (!CoopSession.IsClient || mapEvent == null)
        {
            return;
        }

        _clientLocalTakeoverTraceBattleIds.Add(battleId);
        LogClientLocalMapEventCounts(battleId, mapEvent, "before-mission", source);
    }

    /// <summary>
    /// Finds the current map event from the encounter battle, the player's event or the main
    /// party's event. It logs surviving mission agents, then the mission and campaign results, both
    /// attached to the "mission-result-ready" phase.
    /// </summary>
    internal void LogClientLocalMapEventMissionResult(MissionResult? missionResult, string source)
    {
        if (!CoopSession.IsClient)
        {
            return;
        }

        MapEvent? mapEvent = PlayerEncounter.Battle ?? MapEvent.PlayerMapEvent ?? MobileParty.MainParty?.MapEvent;
        if (mapEvent == null)
        {
            return;
        }

        // A map event missing from _battleIds leaves battleId at 0. Such an event is still traced
        // if it is a local takeover candidate, but under id 0 and without being registered.
        _battleIds.TryGetValue(mapEvent, out uint battleId);
        if (battleId == 0 && !IsClientLocalTakeoverCandidate(mapEvent))
        {
            return;
        }

        // Marking the battle as both traced and mission-seen here lets the after-return log fire
        // even if the per-tick presence tracker never ran during the mission.
        if (battleId != 0)
        {
            _clientLocalTakeoverTraceBattleIds.Add(battleId);
            _clientLocalTakeoverMissionSeenBattleIds.Add(battleId);
        }

        LogClientLocalTakeoverMissionSurvivors(battleId, mapEvent, source);

        string extra = missionResult == null
            ? "missionResult=null"
            : $"missionBattleState={missionResult.BattleState} missionResolved={missionResult.BattleResolved} " +
              $"playerVictory={missionResult.PlayerVictory} playerDefeated={missionResult.PlayerDefeated} " +
              $"enemyRetreated={missionResult.EnemyRetreated}";
        // When no campaign result is available, the helper's diagnostic text is logged in its
        // place instead of the result fields.
        CampaignBattleResult? campaignResult = TryGetCurrentCampaignBattleResult(out string campaignResultDiagnostic);
        extra += campaignResult == null
            ? " campaignResult=" + campaignResultDiagnostic
            : $" campaignResolved={campaignResult.BattleResolved} campaignPlayerVictory={campaignResult.PlayerVictory} " +
              $"campaignPlayerDefeat={campaignResult.PlayerDefeat} campaignEnemyPulledBack={campaignResult.EnemyPulledBack} " +
              $"campaignEnemyRetreated={campaignResult.EnemyRetreated}";

        LogClientLocalMapEventCounts(battleId, mapEvent, "mission-result-ready", source, extra);
    }

    /// <summary>
    /// Logs, once per battle id, the active human agents on the player's side grouped by owning
    /// mobile party. The side falls back from the mission player team to the encounter player side,
    /// then to None, in which case only agents whose team side is None match.
    /// </summary>
    private void LogClientLocalTakeoverMissionSurvivors(uint battleId, MapEvent mapEvent, string source)
    {
        if (!CoopSession.IsClient || Mission.Current == null)
        {
            return;
        }

        string phaseKey = $"{battleId}:mission-agent-survivors";
        // The phase key shares its set with LogClientLocalMapEventCounts, so each battle id gets
        // exactly one survivor listing.
        if (!_clientLocalTakeoverTracePhaseKeys.Add(phaseKey))
        {
            return;
        }

        var side = Mission.Current.PlayerTeam?.Side ?? PlayerEncounter.Current?.PlayerSide ?? BattleSideEnum.None;
        var activeHumans = Mission.Current.Agents
            .Where(agent => agent != null && agent.IsActive() && agent.IsHuman && agent.Team?.Side == side)
            .ToList();

        DiagnosticLog.Write(
            $"[SIEGE AGENT TRACE] phase=mission-agent-survivors source={source} battleId={battleId} " +
            $"side={side} activeHumans={activeHumans.Count} mapEvent={mapEvent.StringId} " +
            "settlement=" + (mapEvent.MapEventSettlement?.StringId ?? "none"));

        // Groups are ordered by survivor count, largest first, with ties broken by ordinal owner
        // id. Within a group, agents are sorted by name so repeated runs produce comparable lines.
        foreach (var owner in activeHumans
            .GroupBy(DescribeAgentMobilePartyOwner)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key, StringComparer.Ordinal))
        {
            string agents = string.Join(",", owner
                .OrderBy(agent => agent.Name ?? string.Empty, StringComparer.Ordinal)
                .Select(DescribeAgentSiegeTraceBrief));
            DiagnosticLog.Write(
                $"[SIEGE AGENT TRACE] battleId={battleId} owner={owner.Key} " +
                $"survivors={owner.Count()} agents=[{agents}]");
        }
    }

    /// <summary>
    /// While a mission is running, marks every traced battle still present in _battleIds as seen in
    /// a mission, not only the battle the mission belongs to.
    /// </summary>
    private void TrackClientLocalTakeoverMissionPresence()
    {
        if (!CoopSession.IsClient ||
            Mission.Current == null ||
            _clientLocalTakeoverTraceBattleIds.Count == 0)
        {
            return;
        }

        // Iterates a snapshot of the dictionary so changes made during the loop do not invalidate
        // enumeration.
        foreach (KeyValuePair<MapEvent, uint> battle in _battleIds.ToList())
        {
            if (_clientLocalTakeoverTraceBattleIds.Contains(battle.Value))
            {
                _clientLocalTakeoverMissionSeenBattleIds.Add(battle.Value);
            }
        }
    }

    /// <summary>
    /// Fires only on the campaign map, with no mission and the active state named exactly
    /// "MapState". It logs "after-return-map" counts for each battle that was traced, was seen in a
    /// mission, and has not yet been logged after return.
    /// </summary>
    private void LogClientLocalTakeoverAfterReturnToMap()
    {
        if (!CoopSession.IsClient ||
            Mission.Current != null ||
            _clientLocalTakeoverTraceBattleIds.Count == 0 ||
            !string.Equals(GetActiveStateName(), "MapState", StringComparison.Ordinal))
        {
            return;
        }

        foreach (KeyValuePair<MapEvent, uint> battle in _battleIds.ToList())
        {
            uint battleId = battle.Value;
            if (!_clientLocalTakeoverTraceBattleIds.Contains(battleId) ||
                !_clientLocalTakeoverMissionSeenBattleIds.Contains(battleId) ||
                _clientLocalTakeoverAfterReturnLoggedBattleIds.Contains(battleId))
            {
                continue;
            }

            // The battle is recorded as logged before writing, and the phase key inside
            // LogClientLocalMapEventCounts also deduplicates, so a battle that stays in _battleIds
            // is logged once after return.
            _clientLocalTakeoverAfterReturnLoggedBattleIds.Add(battleId);
            LogClientLocalMapEventCounts(battleId, battle.Key, "after-return-map", "tick");
        }
    }

    /// <summary>
    /// A candidate is a client-side player map event that is a siege assault, an outside-siege
    /// fight or a sally out.
    /// </summary>
    private static bool IsClientLocalTakeoverCandidate(MapEvent mapEvent)
    {
        return CoopSession.IsClient &&
            mapEvent.IsPlayerMapEvent &&
            (mapEvent.IsSiegeAssault || mapEvent.IsSiegeOutside || mapEvent.IsSallyOut);
    }

    /// <summary>
    /// Writes one "[SIEGE RESULT TRACE]" line per battle id and phase, combining event state,
    /// encounter and menu context, settlement militia, and party and side counts. Every untracked
    /// battle passes id 0, so they all share one key per phase (for example
    /// "0:mission-result-ready") and only the first is written.
    /// </summary>
    private void LogClientLocalMapEventCounts(
        uint battleId,
        MapEvent? mapEvent,
        string phase,
        string source,
        string extra = "")
    {
        if (!CoopSession.IsClient || mapEvent == null)
        {
            return;
        }

        string phaseKey = battleId + ":" + phase;
        if (!_clientLocalTakeoverTracePhaseKeys.Add(phaseKey))
        {
            return;
        }

        Settlement? settlement = mapEvent.MapEventSettlement;
        // Militia, garrison and attacker may each be null, and each is handed to
        // DescribePartyCounts as is.
        MobileParty? militia = settlement?.MilitiaPartyComponent?.MobileParty;
        MobileParty? garrison = settlement?.Town?.GarrisonParty;
        MobileParty? attacker = mapEvent.AttackerSide?.LeaderParty?.MobileParty;
        string activeState = GetActiveStateName();
        string menuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none";
        string encountered = PlayerEncounter.EncounteredParty?.MobileParty?.StringId ?? "none";
        string campaignResult = DescribeCurrentCampaignBattleResult();
        // The extra text is prefixed with a space only when it has content, so lines without
        // extras end cleanly.
        string extraText = string.IsNullOrWhiteSpace(extra) ? string.Empty : " " + extra;

        DiagnosticLog.Write(
            $"[SIEGE RESULT TRACE] phase={phase} source={source} battleId={battleId} " +
            "mapEvent=" + mapEvent.StringId +
            " settlement=" + (settlement?.StringId ?? "none") + " " +
            $"eventType={mapEvent.EventType} battleState={mapEvent.BattleState} " +
            $"winner={mapEvent.WinningSide} hasWinner={mapEvent.HasWinner} finalized={mapEvent.IsFinalized} " +
            $"activeState={activeState} missionCurrent={Mission.Current != null} " +
            $"encounter={PlayerEncounter.Current != null} playerSide={PlayerEncounter.Current?.PlayerSide.ToString() ?? "none"} " +
            "encountered=" + encountered +
            " menu=" + menuId +
            " campaignResult=" + campaignResult +
            " settlementMilitia=" + (settlement?.Militia.ToString("F1") ?? "none") + " " +
            DescribePartyCounts("main", MobileParty.MainParty, mapEvent) + " " +
            DescribePartyCounts("militia", militia, mapEvent) + " " +
            DescribePartyCounts("garrison", garrison, mapEvent) + " " +
            DescribePartyCounts("attacker", attacker, mapEvent) + " " +
            DescribeSideCounts("attackerSide", mapEvent.AttackerSide) + " " +
            DescribeSideCounts("defenderSide", mapEvent.DefenderSide) +
            extraText);
    }

    /// <summary>
    /// Records the native decision on whether to continue the battle, together with the defeated
    /// side's counts, but only for battles that TryGetClientLocalTakeoverBattleId accepts. When no
    /// side is defeated, a null side is passed instead of querying side None.
    /// </summary>
    internal void LogClientLocalTakeoverContinueDecision(
        MapEvent mapEvent,
        CampaignBattleResult? campaignBattleResult,
        bool shouldContinue,
        string source)
    {
        if (!TryGetClientLocalTakeoverBattleId(mapEvent, out uint battleId))
        {
            return;
        }

        string extra = $"nativeShouldContinue={shouldContinue} inputCampaignResult={DescribeCampaignBattleResult(campaignBattleResult)} " +
            $"defeatedSide={mapEvent.DefeatedSide} playerSide={mapEvent.PlayerSide} " +
            DescribeSideCounts("defeatedSideCounts", mapEvent.DefeatedSide == BattleSideEnum.None ? null : mapEvent.GetMapEventSide(mapEvent.DefeatedSide)) + " " +
            $"playerSurrender={PlayerEncounter.PlayerSurrender}";
        LogClientLocalMapEventCounts(battleId, mapEvent, "native-continue-decision", source, extra);
    }

    /// <summary>
    /// Logs counts under a caller-supplied phase name, so each distinct phase is written once per
    /// accepted battle.
    /// </summary>
    internal void LogClientLocalTakeoverContinueBattle(
        MapEvent? mapEvent,
        string phase,
        string source)
    {
        if (!TryGetClientLocalTakeoverBattleId(mapEvent, out uint battleId))
        {
            return;
        }

        LogClientLocalMapEventCounts(battleId, mapEvent, phase, source);
    }

    /// <summary>
    /// Finishes a committed client takeover only for a known nonzero battle id that the join
    /// coordinator reports as committed and that is the player's map event. Without a winner it
    /// logs and waits for a later commit.
    /// </summary>
    internal void TryCompleteCommittedClientTakeoverAfterResultCommit(MapEvent? mapEvent, string source)
    {
        if (!CoopSession.IsClient || mapEvent == null)
        {
            return;
        }

        if (!_battleIds.TryGetValue(mapEvent, out uint battleId) || battleId == 0)
        {
            return;
        }

        if (!ClientAiBattleJoinCoordinator.IsCommitted(battleId))
        {
            return;
        }

        if (!mapEvent.IsPlayerMapEvent)
        {
            return;
        }

        // A commit seen before a winner exists is only logged, so CompleteLocalBattle never runs
        // on an undecided event.
        if (!mapEvent.HasWinner)
        {
            DiagnosticLog.Write(
                $"[CLIENT TAKEOVER] Result commit observed without final winner battleId={battleId} " +
                $"source={source} winner={mapEvent.WinningSide} finalized={mapEvent.IsFinalized}");
            return;
        }

        DiagnosticLog.Write(
            "[CLIENT TAKEOVER] Completing committed local takeover after result commit " +
            $"battleId={battleId} source={source} winner={mapEvent.WinningSide}");
        CompleteLocalBattle(mapEvent, battleId, source);
    }

    /// <summary>
    /// Short party summary used for the main party in host snapshots: active flag, map event,
    /// current settlement, army leader and man counts.
    /// </summary>
    private static string DescribePartyBrief(string label, MobileParty? party)
    {
        if (party == null)
        {
            return label + "=none";
        }

        return label + "=" + (party.StringId ?? "none") +
            "(active=" + (party.IsActive ? 1 : 0) +
            ",mapEvent=" + (party.MapEvent?.StringId ?? "none") +
            ",settlement=" + (party.CurrentSettlement?.StringId ?? "none") +
            ",army=" + (party.Army?.LeaderParty?.StringId ?? "none") +
            "," + $"members={party.MemberRoster?.TotalManCount ?? 0}," +
            $"healthy={party.MemberRoster?.TotalHealthyCount ?? 0})";
    }

    /// <summary>
    /// Summarizes an event by type, settlement, finalized flag as 1 or 0, and the number of parties
    /// on each side, which is 0 when a side or its list is null.
    /// </summary>
    private static string DescribeMapEventBrief(string label, MapEvent? mapEvent)
    {
        if (mapEvent == null)
        {
            return label + "=none";
        }

        return label + "=" + (mapEvent.StringId ?? "none") +
            "(type=" + mapEvent.EventType +
            ",settlement=" + (mapEvent.MapEventSettlement?.StringId ?? "none") +
            ",finalized=" + (mapEvent.IsFinalized ? 1 : 0) +
            ",attackers=" + (mapEvent.AttackerSide?.Parties?.Count ?? 0) +
            ",defenders=" + (mapEvent.DefenderSide?.Parties?.Count ?? 0) + ")";
    }

    /// <summary>
    /// Groups mission agents by the mobile party they fight for; agents with no party origin
    /// share the "none" key.
    /// </summary>
    private static string DescribeAgentMobilePartyOwner(Agent agent)
    {
        return (agent?.Origin?.BattleCombatant as PartyBase)?.MobileParty?.StringId ?? "none";
    }

    /// <summary>
    /// Formats an agent as name#index with troop id, hero flag and health rounded to whole points.
    /// A missing name prints "?".
    /// </summary>
    private static string DescribeAgentSiegeTraceBrief(Agent agent)
    {
        return (agent.Name ?? "?") + "#" + agent.Index +
            "(troop=" + (agent.Character?.StringId ?? "none") +
            ",hero=" + (agent.IsHero ? 1 : 0) +
            ",hp=" + agent.Health.ToString("F0") + ")";
    }

    /// <summary>
    /// Host only. Logs one party encounter near a host siege with the parties involved, throttled
    /// like the hold diagnostic.
    /// </summary>
    internal void LogHostSiegeEncounterDiagnostic(
        string phase,
        MobileParty? attacker,
        MobileParty? defender,
        MobileParty? other,
        string detail)
    {
        if (!CoopSession.IsHost || !CoopSession.IsActive)
        {
            return;
        }

        try
        {
            // The key leaves out the menu and the detail text, so a different detail for the same
            // parties and phase within five seconds is not logged.
            string key = phase + "|" + (attacker?.StringId ?? "none") + "|" + (defender?.StringId ?? "none") + "|" +
                (other?.StringId ?? "none");
            if (!ShouldLogHostSiegeEncounterDiag(key, TimeSpan.FromSeconds(5)))
            {
                return;
            }

            // The detail text is sanitized last, so any line breaks in it cannot split the entry
            // across log lines.
            DiagnosticLog.Write("[HOST SIEGE ENCOUNTER DIAG] phase=" + phase +
                " menu=" + ValueOrNone(GetCurrentMenuId()) + " " +
                DescribeSiegePartyBrief("attacker", attacker) + " " +
                DescribeSiegePartyBrief("defender", defender) + " " +
                DescribeSiegePartyBrief("other", other) + " " +
                SanitizeDiagnosticDetail(detail));
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("[HOST SIEGE ENCOUNTER DIAG] phase=" + phase +
                " failed: " + ex.GetType().Name + ": " + ex.GetBaseException().Message);
        }
    }
}
