/*
 * Decides, on the client side of a native single-player battle, which agents a spectator may focus
 * on or take control of, and tracks agents that other spectators already control. Agents are
 * identified by a host index, and the class's maps from host index to agent, controlling player
 * id, owner player id and team side feed every check here. Spectator control label packets update
 * the label map and the controlled-index set, which marker collection, kill-feed classification
 * and display-name lookup then read. Control eligibility runs identity, ownership and team checks,
 * then a formation and siege standing-point preflight whose reject reasons map to player-facing
 * messages. Standing-point risks are cached per mission and rebuilt on a timed interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TaleWorlds.MountAndBlade;
using TaleWorlds.Library;
using TaleWorlds.Engine;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;
using BannerlordTogether.Network;
using TestCommands;

namespace BannerlordTogether.SpNativeBattle
{
public sealed partial class SpNativeBattleClientMissionBehavior : MissionBehavior
{
    /// <summary>
    /// Returns the first active agent whose host index maps to the given controlling player id, in
    /// dictionary enumeration order. Outside spectator presentation the mission's main agent is
    /// skipped and the search moves on to later entries. With no match, agent is null and hostIndex
    /// is 0.
    /// </summary>
    public bool TryGetPlayerAgent(byte controllingPlayerId, out Agent agent, out ushort hostIndex)
    {
        foreach (var kv in _controllingPlayerIdByHostIndex)
        {
            if (kv.Value != controllingPlayerId) continue;
            if (!_agentsByHostIndex.TryGetValue(kv.Key, out var a)) continue;
            if (a == null || !a.IsActive()) continue;
            if (!IsSpectatorPresentation && a == Mission.Current?.MainAgent) continue;
            agent = a;
            hostIndex = kv.Key;
            return true;
        }
        agent = null;
        hostIndex = 0;
        return false;
    }

    /// <summary>
    /// A host index in the spectator-controlled set is checked before the controlling-player map,
    /// so that body is reported as MasterProxy even if it also has controller id 0 or 1. Controller
    /// 0 gives CounterControlledPlayer and 1 gives Player. Any other id returns false with source
    /// "controlling-player-&lt;id&gt;", so id 7 gives "controlling-player-7". role stays None on
    /// every false return.
    /// </summary>
    internal bool TryClassifyKillFeedKiller(
        Agent affectorAgent,
        out KillFeedRole role,
        out ushort hostIndex,
        out string source)
    {
        role = KillFeedRole.None;
        hostIndex = ushort.MaxValue;
        source = "none";
        // A null affector short-circuits before the lookup, so hostIndex keeps its ushort.MaxValue
        // default in that case.
        if (affectorAgent == null ||
            !TryGetHostIndexForAgent(affectorAgent, out hostIndex))
        {
            source = "no-host-index";
            return false;
        }

        if (_spectatorControlledHostAgentIndices.Contains(hostIndex))
        {
            role = KillFeedRole.MasterProxy;
            source = string.Concat(
                "client-spectator-control-label");
            return true;
        }

        if (!_controllingPlayerIdByHostIndex.TryGetValue(hostIndex, out var controllingPlayerId))
        {
            source = "no-controlling-player";
            return false;
        }
        switch (controllingPlayerId)
        {
            case 0:
                role = KillFeedRole.CounterControlledPlayer;
                source = "client-controlling-player-host";
                return true;
            case 1:
                role = KillFeedRole.Player;
                source = "client-controlling-player-gameplay-client";
                return true;
            default:
                source = string.Concat(
                    "controlling-player-", controllingPlayerId);
                return false;
        }
    }

    /// <summary>
    /// A missing owner becomes 255, and a missing or None side falls back to the fallback agent's
    /// team side, or None. Returns true when an owner was mapped or any side was resolved. For
    /// example, with no owner entry but a fallback agent on a team, the result is still true.
    /// </summary>
    public bool TryGetAgentMarkerMetadata(
        ushort hostIndex,
        Agent fallbackAgent,
        out byte ownerPlayerId,
        out BattleSideEnum teamSide)
    {
        var hasOwner = _ownerPlayerIdByHostIndex.TryGetValue(hostIndex, out ownerPlayerId);
        var hasSide = _teamSideByHostIndex.TryGetValue(hostIndex, out teamSide) &&
            teamSide != BattleSideEnum.None;
        if (!hasOwner)
        {
            ownerPlayerId = 255;
        }
        if (!hasSide)
        {
            teamSide = fallbackAgent?.Team?.Side ?? BattleSideEnum.None;
        }

        return hasOwner || teamSide != BattleSideEnum.None;
    }

    public void CollectSpectatorControlledAgents(List<SpectatorControlledAgentMarker> agents)
    {
        // A null list or an empty controlled set adds nothing.
        if (agents == null || _spectatorControlledHostAgentIndices.Count == 0) return;

        // Copy the set first; the loop may remove entries from this set, and a snapshot keeps
        // this pass independent of set changes made while callers react to the markers.
        var indices = new ushort[_spectatorControlledHostAgentIndices.Count];
        _spectatorControlledHostAgentIndices.CopyTo(indices);
        foreach (var hostIndex in indices)
        {
            if (!TryGetValidSpectatorControlledAgent(hostIndex, out var agent))
            {
                // The staleness check drops the controlled mark of a stale claim; the label entry
                // is kept for sequence checks. An agent that is briefly invalid keeps its mark and
                // is just left out of this pass.
                IsStaleSpectatorControlClaim(hostIndex);
                continue;
            }

            // The return value is ignored; the defaults of 255 and None still produce a marker.
            TryGetAgentMarkerMetadata(
                hostIndex,
                agent,
                out var ownerPlayerId,
                out var teamSide);
            // Each valid agent yields one marker. Its label text is empty unless the label is
            // pinned and has non-blank text.
            agents.Add(new SpectatorControlledAgentMarker(
                hostIndex,
                agent,
                TryGetSpectatorControlDisplayName(hostIndex, out var controlLabel)
                    ? controlLabel : "",
                ownerPlayerId,
                teamSide));
        }
    }

    /// <summary>
    /// Host index ushort.MaxValue means "no index" and is ignored. Otherwise the index joins the
    /// controlled set and its last-seen time is stamped with mission time, or 0 with no current
    /// mission. Marking an index again only refreshes the stamp.
    /// </summary>
    private void MarkSpectatorControlledHostAgent(ushort hostIndex)
    {
        if (hostIndex == ushort.MaxValue) return;
        _spectatorControlledHostAgentIndices.Add(hostIndex);
        _spectatorControlledHostAgentLastSeenSec[hostIndex] =
            Mission.Current?.CurrentTime ?? 0f;
    }

    public void HandleSpectatorControlLabel(BattleSpectatorControlLabelPacket packet)
    {
        // Packets that arrive outside a native battle are dropped.
        if (!CoopSession.InSpNativeBattle) return;
        // A battle-id mismatch, compared ordinally, drops the packet only when both ids are
        // non-blank. If either id is blank, the packet is applied.
        if (!string.IsNullOrWhiteSpace(packet.BattleId) &&
            !string.IsNullOrWhiteSpace(CoopSession.SpNativeBattleId) &&
            !string.Equals(packet.BattleId, CoopSession.SpNativeBattleId, StringComparison.Ordinal))
            return;

        // Labels are created on first sight and never removed here, so a cleared label keeps its
        // last sequence for later stale checks.
        if (!_spectatorControlLabelsByHostIndex.TryGetValue(packet.AgentIndex, out var label))
        {
            label = new SpectatorControlLabel();
            _spectatorControlLabelsByHostIndex[packet.AgentIndex] = label;
        }

        // A new label is not yet Visible, so the first packet for an index is always accepted.
        // After that, IsSequenceStale compares the incoming sequence against the stored one.
        if (label.Visible &&
            IsSequenceStale(packet.SequenceNumber, label.HostIndex))
            return;

        // The label's HostIndex field stores the last accepted sequence number, not a host index.
        label.HostIndex = packet.SequenceNumber;
        label.Visible = true;
        label.Text = CoopServer.SanitizeDisplayName(packet.DisplayName);
        // Pinned mirrors IsActive. Display-name lookup returns text only for pinned labels, so a
        // cleared label keeps its text but is no longer returned.
        label.Pinned = packet.IsActive;

        if (packet.IsActive)
        {
            MarkSpectatorControlledHostAgent(packet.AgentIndex);
            global::Diagnostics.DiagnosticLog2.WriteLine($"[BT SPECTATOR CONTROL] label active hostIdx={packet.AgentIndex} " +
                $"peerId={packet.SpectatorPeerId} displayName='{label.Text}' seq={packet.SequenceNumber}");
        }
        else
        {
            // Clearing removes the controlled mark and the last-seen stamp but leaves the label
            // Visible, so older out-of-order packets for this index are still rejected.
            _spectatorControlledHostAgentIndices.Remove(packet.AgentIndex);
            _spectatorControlledHostAgentLastSeenSec.Remove(packet.AgentIndex);
            global::Diagnostics.DiagnosticLog2.WriteLine($"[BT SPECTATOR CONTROL] label cleared hostIdx={packet.AgentIndex} " +
                $"peerId={packet.SpectatorPeerId} seq={packet.SequenceNumber}");
        }
    }

    /// <summary>
    /// Succeeds only for a pinned label with non-blank text. Otherwise displayName is "" and the
    /// result is false.
    /// </summary>
    public bool TryGetSpectatorControlDisplayName(ushort hostIndex, out string displayName)
    {
        displayName = "";
        if (!_spectatorControlLabelsByHostIndex.TryGetValue(hostIndex, out var label) ||
            !label.Pinned ||
            string.IsNullOrWhiteSpace(label.Text))
        {
            return false;
        }

        displayName = label.Text;
        return true;
    }

    /// <summary>
    /// An agent is valid only if it is mapped, non-null and active, has more than 0.01 health, and
    /// is in neither the dead set nor the death-pending set. On any failure, agent is null.
    /// </summary>
    private bool TryGetValidSpectatorControlledAgent(ushort hostIndex, out Agent agent)
    {
        agent = null;
        if (!_agentsByHostIndex.TryGetValue(hostIndex, out var candidate))
            return false;
        if (candidate == null || !candidate.IsActive() || candidate.Health <= 0.01f)
            return false;
        if (_deadHostAgentIndices.Contains(hostIndex) ||
            _deathPendingHostAgentIndices.Contains(hostIndex))
            return false;

        agent = candidate;
        return true;
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure, which reason names, such as
    /// "inactive" or "player-body-1". Unlike the control checks, a host index with no
    /// controller-map entry passes here; only a mapped id of 0 or 1 rejects it. The owner must be
    /// mapped and be 0 or 1. A missing player team always rejects focus.
    /// </summary>
    public bool IsSpectatorBattleFocusEligible(Agent agent, out ushort hostIndex, out string reason)
    {
        hostIndex = 0;
        reason = "";
        if (!CoopSession.IsSpectator) { reason = "not-spectator"; return false; }

        if (agent == null || !agent.IsActive()) { reason = "inactive"; return false; }
        if (agent.IsMount || !agent.IsHuman || agent.Character == null)
        {
            reason = $"invalid-body mount={agent.IsMount} human={agent.IsHuman}";
            return false;
        }
        if (agent.IsUsingGameObject) { reason = "using-game-object"; return false; }
        if (!TryGetHostIndexForAgent(agent, out hostIndex)) { reason = "no-host-index"; return false; }

        if (_controllingPlayerIdByHostIndex.TryGetValue(hostIndex, out var focusPlayerId) &&
            (focusPlayerId == 0 || focusPlayerId == 1))
        {
            reason = $"player-body-{focusPlayerId}";
            // Only the player-body and owner rejects go through the once-only eligibility logger.
            LogSpectatorHeroEligibilityRejectOnce("focus", agent, hostIndex, reason);
            return false;
        }

        var hasFocusOwner = _ownerPlayerIdByHostIndex.TryGetValue(hostIndex, out var ownerId);
        if (!hasFocusOwner || !IsSpectatorFocusOwnerAllowed(ownerId))
        {
            reason = "focus-owner-blocked owner=" + FormatPlayerOwnerForLog(hasFocusOwner, ownerId);
            LogSpectatorHeroEligibilityRejectOnce("focus", agent, hostIndex, reason);
            return false;
        }

        if (_deadHostAgentIndices.Contains(hostIndex) || _deathPendingHostAgentIndices.Contains(hostIndex))
        { reason = "dead-or-pending"; return false; }

        if (Mission.Current?.PlayerTeam == null) { reason = "no-player-team"; return false; }
        // In a friendly PvP duel the spectator may focus either side, so the team comparison is
        // skipped.
        if (!IsFriendlyPvpSpectatorSideFlexible() && agent.Team != Mission.Current.PlayerTeam)
        { reason = $"wrong-team team={agent.Team?.Side.ToString() ?? "null"} playerTeam={Mission.Current.PlayerTeam.Side}"; return false; }

        reason = "eligible";
        return true;
    }

    /// <summary>
    /// Strict variant: low-health agents are rejected, and a Player-controlled agent fails the
    /// formation preflight.
    /// </summary>
    public bool IsSpectatorBattleControlEligible(Agent agent, out ushort hostIndex, out string reason)
    {
        return IsSpectatorBattleControlEligibleCore(
            agent,
            allowLowHealth: false,
            allowNativeAcquisition: false,
            out hostIndex,
            out reason);
    }

    /// <summary>
    /// Continuation variant: the health floor is skipped, and a body that
    /// IsRememberedSpectatorBattleControlBody accepts may be Player-controlled in the preflight.
    /// </summary>
    public bool IsSpectatorBattleControlContinuationEligible(Agent agent, out ushort hostIndex, out string reason)
    {
        return IsSpectatorBattleControlEligibleCore(
            agent,
            allowLowHealth: true,
            allowNativeAcquisition: false,
            out hostIndex,
            out reason);
    }

    /// <summary>
    /// Acquisition variant: the health floor is kept, but a Player-controlled agent passes the
    /// preflight when it is the mission's main agent.
    /// </summary>
    public bool IsSpectatorBattleControlAcquisitionEligible(Agent agent, out ushort hostIndex, out string reason)
    {
        return IsSpectatorBattleControlEligibleCore(
            agent,
            allowLowHealth: false,
            allowNativeAcquisition: true,
            out hostIndex,
            out reason);
    }

    /// <summary>
    /// A lighter control check. It runs the focus checks first, then health, controller-map entry,
    /// other-spectator claim and owner. It skips the formation and siege preflight and all
    /// once-only reject logging, and reports "eligible-cheap" on success.
    /// </summary>
    public bool IsSpectatorBattleControlOrderingEligibleCheap(Agent agent, out ushort hostIndex, out string reason)
    {
        if (!IsSpectatorBattleFocusEligible(agent, out hostIndex, out reason))
            return false;
        if (agent == null) { reason = "inactive"; return false; }
        // Health below a quarter of HealthLimit is rejected; for example 20/100 = 0.2 fails. A
        // HealthLimit of 0 or less skips the ratio instead of dividing by it.
        if (agent.HealthLimit > 0f && agent.Health / agent.HealthLimit < 0.25f)
        { reason = "low-health"; return false; }
        if (!_controllingPlayerIdByHostIndex.TryGetValue(hostIndex, out var controllerId))
        { reason = "no-controller-map"; return false; }
        if (IsHostIndexControlledByAnotherSpectator(hostIndex))
        { reason = "claimed-by-spectator"; return false; }
        if (controllerId == 0 ||
            controllerId == 1)
        { reason = $"player-body-{controllerId}"; return false; }
        var hasControlOwner = _ownerPlayerIdByHostIndex.TryGetValue(hostIndex, out var controlOwnerId);
        if (!hasControlOwner || !IsSpectatorControlOwnerAllowed(controlOwnerId))
        {
            reason = "control-owner-blocked owner=" + FormatPlayerOwnerForLog(hasControlOwner, controlOwnerId);
            return false;
        }
        reason = "eligible-cheap";
        return true;
    }

    /// <summary>
    /// Shared core of the three public control variants. The order is: spectator, active human
    /// body, team, not using a game object, health floor unless allowLowHealth, host index,
    /// required controller-map entry, not claimed by another spectator, not a player body, owner 0
    /// or 1, team match, then formation safety. reason holds the first failing check, or
    /// "eligible".
    /// </summary>
    private bool IsSpectatorBattleControlEligibleCore(
        Agent agent,
        bool allowLowHealth,
        bool allowNativeAcquisition,
        out ushort hostIndex,
        out string reason)
    {
        hostIndex = 0;
        reason = "";
        if (!CoopSession.IsSpectator) { reason = "not-spectator"; return false; }

        if (agent == null || !agent.IsActive()) { reason = "inactive"; return false; }
        if (agent.IsMount || !agent.IsHuman || agent.Character == null)
        {
            reason = $"invalid-body mount={agent.IsMount} human={agent.IsHuman}";
            return false;
        }

        if (agent.Team == null)
        {
            reason = "no-team";
            return false;
        }
        if (agent.IsUsingGameObject) { reason = "using-game-object"; return false; }
        if (!allowLowHealth && agent.HealthLimit > 0f && agent.Health / agent.HealthLimit < 0.25f)
        { reason = "low-health"; return false; }

        if (!TryGetHostIndexForAgent(agent, out hostIndex)) { reason = "no-host-index"; return false; }
        if (!_controllingPlayerIdByHostIndex.TryGetValue(hostIndex, out var controllerId))
        { reason = "no-controller-map"; return false; }
        if (IsHostIndexControlledByAnotherSpectator(hostIndex))
        { reason = "claimed-by-spectator"; return false; }
        if (controllerId == 0 ||
            controllerId == 1)
        {
            reason = $"player-body-{controllerId}";
            LogSpectatorHeroEligibilityRejectOnce("control", agent, hostIndex, reason);
            return false;
        }

        var hasControlOwner = _ownerPlayerIdByHostIndex.TryGetValue(hostIndex, out var controlOwnerId);
        if (!hasControlOwner || !IsSpectatorControlOwnerAllowed(controlOwnerId))
        {
            reason = "control-owner-blocked owner=" + FormatPlayerOwnerForLog(hasControlOwner, controlOwnerId);
            LogSpectatorHeroEligibilityRejectOnce("control", agent, hostIndex, reason);
            return false;
        }

        if (!IsFriendlyPvpSpectatorSideFlexible())
        {
            // Unlike the focus check, a missing player team lets the agent through here instead of
            // rejecting it.
            if (Mission.Current?.PlayerTeam != null && agent.Team != Mission.Current.PlayerTeam)
            {
                reason = $"wrong-team team={agent.Team?.Side.ToString() ?? "null"} playerTeam={Mission.Current.PlayerTeam.Side}";
                return false;
            }
        }

        // allowPlayerController becomes true only for a remembered body under continuation, or for
        // the main agent under acquisition. Every other Player-controlled agent is rejected by the
        // preflight.
        var continuityTarget = allowLowHealth && IsRememberedSpectatorBattleControlBody(agent);
        var nativeAcquisitionTarget = allowNativeAcquisition &&
            agent.Controller == AgentControllerType.Player &&
            Mission.Current?.MainAgent == agent;
        // On reject, reason comes from the preflight, and safetyDetail is logged once per host
        // index, agent index and reason.
        if (!TryValidateSpectatorTakeoverFormationSafety(
            agent,
            hostIndex,
            continuityTarget || nativeAcquisitionTarget,
            out reason,
            out var safetyDetail))
        {
            LogSpectatorTakeoverPreflightRejectOnce(agent, hostIndex, reason, safetyDetail);
            return false;
        }

        reason = "eligible";
        return true;
    }

    /// <summary>
    /// Returns false with a "formation-unsafe:"-prefixed reason for team, formation and slot
    /// problems, or with a siege reason such as "using-game-object". detail is built before any
    /// check, so it still describes a null or failing agent. Siege risk details are appended to it.
    /// </summary>
    public bool TryValidateSpectatorTakeoverFormationSafety(
        Agent agent,
        ushort hostIndex,
        bool allowPlayerController,
        out string reason,
        out string detail)
    {
        reason = "eligible";
        detail = DescribeTakeoverSafetyAgent(agent, hostIndex);

        if (!CoopSession.IsSpectator || !CoopSession.InSpNativeBattle)
        { reason = "not-spectator-spnative"; return false; }
        if (agent == null || !agent.IsActive())
        { reason = "troop-unavailable"; return false; }
        if (agent.Team == null)
        { reason = "formation-unsafe:no-agent-team"; return false; }
        // A Player-controlled agent passes only when the caller allows it.
        if (agent.Controller == AgentControllerType.Player && !allowPlayerController)
        { reason = "formation-unsafe:unexpected-player-controller"; return false; }

        Formation formation = agent.Formation;
        if (formation == null)
        { reason = "formation-unsafe:no-formation"; return false; }
        if (formation.Team == null)
        { reason = "formation-unsafe:no-formation-team"; return false; }
        if (formation.Team != agent.Team)
        { reason = "formation-unsafe:team-mismatch"; return false; }
        if (formation.Arrangement == null)
        { reason = "formation-unsafe:no-arrangement"; return false; }
        // Line and column arrangements require the agent to sit in its own slot. Other arrangement
        // types pass this step.
        if (TryGetUnsafeArrangementSlotReason(agent, formation, out var slotReason))
        {
            reason = "formation-unsafe:" + slotReason;
            return false;
        }

        string standingPointReason;
        string standingPointDetail;
        if (TryGetSiegeStandingPointTakeoverRisk(
            agent,
            out standingPointReason,
            out standingPointDetail))
        {
            reason = standingPointReason;
            detail = detail + " " + standingPointDetail;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Maps a reject reason to player text by substring, in this order: "using-game-object", then
    /// "standing-point" or "siege-position", then "formation-unsafe". For example,
    /// "siege-standing-point-defender" yields the siege-position text. Empty or unmatched reasons,
    /// such as "low-health", fall back to the availability text.
    /// </summary>
    public string BuildSpectatorTakeoverDeniedMessage(string reason)
    {
        if (string.IsNullOrEmpty(reason))
            return "Cannot take control: troop is no longer available.";
        if (reason.Contains("using-game-object"))
            return "Cannot take control: troop is using siege equipment.";
        if (reason.Contains("standing-point") || reason.Contains("siege-position"))
            return "Cannot take control: troop is assigned to a siege position.";
        if (reason.Contains("formation-unsafe"))
            return "Cannot take control: troop formation is not safe to control.";
        return "Cannot take control: troop is no longer available.";
    }

    /// <summary>
    /// Each distinct combination of host index, local agent index and reason is logged once. A null
    /// agent uses -1 in the key, and detail is not part of the key.
    /// </summary>
    private void LogSpectatorTakeoverPreflightRejectOnce(
        Agent agent,
        ushort hostIndex,
        string reason,
        string detail)
    {
        // When the set reaches MaxSpectatorTakeoverPreflightRejectLogs it is emptied entirely, so
        // keys that were already logged can be logged again afterwards.
        if (_spectatorTakeoverPreflightRejectLogs.Count >= MaxSpectatorTakeoverPreflightRejectLogs)
            _spectatorTakeoverPreflightRejectLogs.Clear();

        var logKey = $"{hostIndex}:{agent?.Index ?? -1}:{reason}";
        if (!_spectatorTakeoverPreflightRejectLogs.Add(logKey))
            return;

        global::Diagnostics.DiagnosticLog2.WriteLine("[BT SPECTATOR CONTROL] takeover-preflight result=reject reason=" + reason +
            " detail=" + detail);
    }

    /// <summary>
    /// Chooses the reflected units field by arrangement type. Any arrangement other than line or
    /// column returns false, meaning no slot problem.
    /// </summary>
    private static bool TryGetUnsafeArrangementSlotReason(
        Agent agent,
        Formation formation,
        out string reason)
    {
        reason = string.Empty;
        if (formation.Arrangement is LineFormation lineFormation)
        {
            return TryGetUnsafeFormationSlotReason(
                agent,
                "line",
                LineFormationUnits2DField,
                lineFormation,
                out reason);
        }

        if (formation.Arrangement is ColumnFormation columnFormation)
        {
            return TryGetUnsafeFormationSlotReason(
                agent,
                "column",
                ColumnFormationUnits2DField,
                columnFormation,
                out reason);
        }

        return false;
    }

    /// <summary>
    /// Reads the arrangement's 2D unit grid through reflection. A missing FieldInfo or a null grid
    /// counts as unsafe, with reasons such as "line-units-field-missing" or "column-units-null".
    /// </summary>
    private static bool TryGetUnsafeFormationSlotReason(
        Agent agent,
        string arrangementName,
        FieldInfo units2DField,
        object arrangement,
        out string reason)
    {
        reason = string.Empty;
        if (units2DField == null)
        {
            reason = arrangementName + "-units-field-missing";
            return true;
        }

        var units = units2DField.GetValue(arrangement) as MBList2D<IFormationUnit>;
        if (units == null)
        {
            reason = arrangementName + "-units-null";
            return true;
        }

        MBList<IFormationUnit> unpositionedUnits = null;
        if (arrangement is LineFormation lineFormation)
        {
            unpositionedUnits = lineFormation.GetUnpositionedUnits();
        }
        else if (arrangement is ColumnFormation columnFormation)
        {
            unpositionedUnits = columnFormation.GetUnpositionedUnits();
        }

        return TryGetUnsafeFormationSlotReason(
            agent,
            arrangementName,
            units,
            unpositionedUnits,
            out reason);
    }

    /// <summary>
    /// True means unsafe. An agent listed as unpositioned has no slot to check and passes.
    /// Otherwise the file index must lie in [0, Count1) and the rank index in [0, Count2). For
    /// example, file 5 in a grid of 4 files and 3 ranks gives
    /// "line-slot-out-of-range:file=5:rank=0:files=4:ranks=3". An in-range slot must hold this
    /// exact agent by reference, or the reason names whatever occupies it.
    /// </summary>
    private static bool TryGetUnsafeFormationSlotReason(
        Agent agent,
        string arrangementName,
        MBList2D<IFormationUnit> units,
        MBList<IFormationUnit> unpositionedUnits,
        out string reason)
    {
        reason = string.Empty;
        if (units == null)
            return false;

        // The agent is viewed as an IFormationUnit to read its file and rank indices.
        IFormationUnit formationUnit = agent;
        if (unpositionedUnits != null && unpositionedUnits.Contains(formationUnit))
            return false;

        var fileIndex = formationUnit.FormationFileIndex;
        var rankIndex = formationUnit.FormationRankIndex;
        if (fileIndex < 0 || rankIndex < 0 ||
            fileIndex >= units.Count1 || rankIndex >= units.Count2)
        {
            reason = string.Format(
                "{0}-slot-out-of-range:file={1}:rank={2}:files={3}:ranks={4}",
                arrangementName,
                fileIndex,
                rankIndex,
                units.Count1,
                units.Count2);
            return true;
        }

        var listedUnit = units[fileIndex, rankIndex];
        if (!ReferenceEquals(listedUnit, agent))
        {
            reason = string.Format(
                "{0}-slot-mismatch:file={1}:rank={2}:slot={3}",
                arrangementName,
                fileIndex,
                rankIndex,
                DescribeFormationUnit(listedUnit));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only siege missions are checked. Using any game object is a risk on its own. Otherwise the
    /// agent's local index, not its host index, is looked up in the cached risk map, whose pair
    /// stores the reason in FirstName and the detail in LastName.
    /// </summary>
    private bool TryGetSiegeStandingPointTakeoverRisk(
        Agent agent,
        out string reason,
        out string detail)
    {
        reason = string.Empty;
        detail = string.Empty;

        var mission = Mission.Current;
        if (mission == null || !IsSpectatorSiegeMission(mission))
            return false;

        if (agent.IsUsingGameObject)
        {
            reason = "using-game-object";
            detail = "gameObject=" + (agent.CurrentlyUsedGameObject?.GetType().Name ?? "unknown");
            return true;
        }

        var objects = mission.MissionObjects;
        if (objects == null)
            return false;

        // The cache is refreshed before the lookup, so the result reflects at most one interval of
        // staleness.
        RefreshSpectatorStandingPointRiskCache(mission, objects);
        if (_spectatorStandingPointRisksByAgentIndex.TryGetValue(agent.Index, out var risk))
        {
            reason = risk.FirstName;
            detail = risk.LastName;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Rebuilds only when the mission instance changes or when at least
    /// SpectatorSiegeStandingPointRiskCacheSeconds of mission time have passed since the last
    /// rebuild. Between rebuilds, lookups read the previous scan. A rebuild clears the map and
    /// rescans the standing points of every UsableMachine, from last to first.
    /// </summary>
    private void RefreshSpectatorStandingPointRiskCache(
        Mission mission,
        System.Collections.Generic.IEnumerable<MissionObject> objects)
    {
        var currentTime = mission.CurrentTime;
        if (ReferenceEquals(_spectatorStandingPointRiskMission, mission) &&
            currentTime - _spectatorStandingPointRiskRefreshTime < SpectatorSiegeStandingPointRiskCacheSeconds)
        {
            return;
        }

        _spectatorStandingPointRiskMission = mission;
        _spectatorStandingPointRiskRefreshTime = currentTime;
        _spectatorStandingPointRisksByAgentIndex.Clear();

        foreach (var missionObject in objects)
        {
            var machine = missionObject as UsableMachine;
            if (machine?.StandingPoints == null)
                continue;

            // Within each standing point the user is recorded before the moving agent and the
            // defenders. Because the first entry for an agent wins, an agent found in several
            // roles keeps the first role recorded.
            for (int i = machine.StandingPoints.Count - 1; i >= 0; i--)
            {
                var standingPoint = machine.StandingPoints[i];
                if (standingPoint == null)
                    continue;

                if (standingPoint.UserAgent != null)
                {
                    CacheSpectatorStandingPointRisk(
                        standingPoint.UserAgent,
                        "siege-standing-point-user",
                        DescribeStandingPointRisk(machine, missionObject, i, "user"));
                }

                if (standingPoint.MovingAgent != null)
                {
                    CacheSpectatorStandingPointRisk(
                        standingPoint.MovingAgent,
                        "siege-standing-point-moving",
                        DescribeStandingPointRisk(machine, missionObject, i, "moving"));
                }

                if (standingPoint.DefendingAgents != null)
                {
                    for (int j = standingPoint.DefendingAgents.Count - 1; j >= 0; j--)
                    {
                        CacheSpectatorStandingPointRisk(
                            standingPoint.DefendingAgents[j],
                            "siege-standing-point-defender",
                            DescribeStandingPointRisk(machine, missionObject, i, "defender"));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Null or inactive agents are skipped, and an agent already cached keeps its first reason and
    /// detail.
    /// </summary>
    private void CacheSpectatorStandingPointRisk(
        Agent agent,
        string reason,
        string detail)
    {
        if (agent == null || !agent.IsActive())
            return;

        if (_spectatorStandingPointRisksByAgentIndex.ContainsKey(agent.Index))
            return;

        _spectatorStandingPointRisksByAgentIndex[agent.Index] =
            new AgentNamePair
            {
                FirstName = reason,
                LastName = detail,
            };
    }

    /// <summary>
    /// A mission counts as a siege when either the siege engines logic or the siege deployment
    /// controller behavior is present.
    /// </summary>
    private static bool IsSpectatorSiegeMission(Mission mission)
    {
        return mission.GetMissionBehavior<MissionSiegeEnginesLogic>() != null ||
            mission.GetMissionBehavior<SiegeDeploymentMissionController>() != null;
    }

    /// <summary>
    /// Builds a one-line diagnostic of the agent, its team, formation and slot. Missing parts print
    /// "null", "none" or "?" instead of throwing.
    /// </summary>
    private static string DescribeTakeoverSafetyAgent(
        Agent agent,
        ushort hostIndex)
    {
        if (agent == null)
            return $"hostIdx={hostIndex} localIdx=null";

        Formation formation = agent.Formation;
        IFormationUnit formationUnit = agent;
        return $"hostIdx={hostIndex} localIdx={agent.Index} " +
            $"char={(agent.Character as MBObjectBase)?.StringId ?? "?"} " +
            $"active={(agent.IsActive() ? 1 : 0)} state={agent.State} controller={agent.Controller} " +
            $"team={agent.Team?.TeamIndex.ToString() ?? "null"}/{agent.Team?.Side.ToString() ?? "null"} " +
            $"formation={(formation != null ? $"{formation.Index}/{formation.FormationIndex}" : "null")} " +
            $"formationTeam={formation?.Team?.TeamIndex.ToString() ?? "null"}/{formation?.Team?.Side.ToString() ?? "null"} " +
            $"formationAi={(formation?.IsAIControlled == true ? 1 : 0)} " +
            $"formationOwner=" +
            $"{(formation?.PlayerOwner != null ? formation.PlayerOwner.Index.ToString() : "none")} " +
            $"file={formationUnit.FormationFileIndex} rank={formationUnit.FormationRankIndex} " +
            $"usingGameObject={(agent.IsUsingGameObject ? 1 : 0)} " +
            $"gameObject={agent.CurrentlyUsedGameObject?.GetType().Name ?? "none"}";
    }

    /// <summary>
    /// Prints "null", an agent's local index and character string id, or otherwise the unit's type
    /// name.
    /// </summary>
    private static string DescribeFormationUnit(IFormationUnit unit)
    {
        if (unit == null)
            return "null";

        if (unit is Agent otherAgent)
        {
            return $"agent:{otherAgent.Index}:" +
                $"{(otherAgent.Character as MBObjectBase)?.StringId ?? "?"}";
        }

        return unit.GetType().Name;
    }

    /// <summary>
    /// Produces text such as
    /// "standingPoint=defender:sp=2:machine=&lt;type&gt;:id=&lt;id&gt;:createdAtRuntime=&lt;flag&gt;:name=&lt;entity
    /// name&gt;".
    /// </summary>
    private static string DescribeStandingPointRisk(
        UsableMachine machine,
        MissionObject missionObject,
        int standingPointIndex,
        string slotKind)
    {
        return $"standingPoint={slotKind}:sp={standingPointIndex}:machine={machine.GetType().Name}:" +
            $"id={missionObject.Id.Id}:createdAtRuntime={missionObject.Id.CreatedAtRuntime}:" +
            "name=" + GetMissionObjectEntityName(missionObject);
    }

    /// <summary>
    /// An invalid game entity yields an empty name.
    /// </summary>
    private static string GetMissionObjectEntityName(MissionObject missionObject)
    {
        var entity = missionObject.GameEntity;
        if (!entity.IsValid)
            return string.Empty;
        return entity.Name ?? string.Empty;
    }

    /// <summary>
    /// True only for a spectator in a friendly PvP duel. Focus and control then skip their
    /// team-match checks.
    /// </summary>
    private static bool IsFriendlyPvpSpectatorSideFlexible()
    {
        return CoopSession.IsSpectator &&
               CoopSession.InFriendlyPvpDuel;
    }

    /// <summary>
    /// Only owner ids 0 and 1 pass; any other id, including the 255 default used for markers, is
    /// refused.
    /// </summary>
    private static bool IsSpectatorFocusOwnerAllowed(byte ownerPlayerId)
    {
        return ownerPlayerId == 0 ||
               ownerPlayerId == 1;
    }

    /// <summary>
    /// The same 0-or-1 owner rule as focus, applied to control checks.
    /// </summary>
    private static bool IsSpectatorControlOwnerAllowed(byte ownerPlayerId)
    {
        return ownerPlayerId == 0 ||
               ownerPlayerId == 1;
    }

    /// <summary>
    /// Prints "unknown" when no owner is mapped, so it is not confused with a real id of 0.
    /// </summary>
    private static string FormatPlayerOwnerForLog(bool hasOwner, byte ownerPlayerId)
    {
        if (!hasOwner)
            return "unknown";
        return ownerPlayerId.ToString();
    }
}
}
