/*
 * Applies the end of a co-op battle on the client. HandleBattleResult stores the host's
 * BattleResultPacket and shows an outcome message, and ApplyPendingBattleResult later writes it
 * into local campaign state: casualties for the client's own party, then the main hero's health. A
 * party is either rebuilt from a pre-battle roster snapshot (the baseline) or, when no baseline
 * exists, adjusted directly. Before a rebuild, live battle XP is committed through reflection so
 * the rebuilt roster keeps it. OnEndMission clears per-mission state and restores campaign state,
 * and LogScoreboardReleaseIfReady logs the scoreboard callback release once per mission.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Diagnostics;
using Spectating;
using TestCommands;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether.SpNativeBattle
{
    public sealed partial class SpNativeBattleClientMissionBehavior : MissionBehavior
    {
        /// <summary>
        /// Logs at most once per mission, on the first call after CanReleaseScoreboardCallbacks
        /// becomes true. OnEndMission resets _scoreboardReleaseLogged, so the next mission can log
        /// again.
        /// </summary>
        private void LogScoreboardReleaseIfReady()
        {
            if (_scoreboardReleaseLogged)
            {
                return;
            }

            if (!CanReleaseScoreboardCallbacks)
            {
                return;
            }

            // The flag is set before logging, so any later call returns at the first check even
            // while the release condition stays true.
            _scoreboardReleaseLogged = true;

            // The battle id comes from the pending result if there is one, then from the session's
            // battle id, then falls back to "(none)".
            DiagnosticLog2.Info(
                "[CLIENT SPNATIVE SCOREBOARD] release vanilla callbacks battleId="
                + (_pendingResult?.BattleId ?? CoopSession.SpNativeBattleId ?? "(none)")
                + " "
                + $"resultApplied={_resultApplied} shadowFinalized={_shadowEncounterPreEndFinalized} "
                + $"playerEncounter={(PlayerEncounter.Current != null ? 1 : 0)}");
        }

        /// <summary>
        /// Teardown order matters. The order event is unsubscribed, the shadow encounter is
        /// finalized and the drift bucket is flushed first, because those steps may still read
        /// state that the rest of the method clears.
        /// </summary>
        protected override void OnEndMission()
        {
            base.OnEndMission();
            UnsubscribeOrderEvent();
            FinalizeShadowEncounter("client OnEndMission", true);
            // With no current mission, the flush is stamped with time 0.
            FlushDriftBucket("mission-end", Mission.Current?.CurrentTime ?? 0f);
            _agentsByHostIndex.Clear();
            _boundAgentsByHostIndex.Clear();
            _hostIndexByAgent.Clear();
            _spectatorBattleControlAgent = null;
            _spectatorBattleControlHostIndex = 65535;
            _spectatorBattleControlHostIndexSet = false;
            _spectatorBattleControlLogged = false;
            _ownerPlayerIdByHostIndex.Clear();
            _controllingPlayerIdByHostIndex.Clear();
            _teamSideByHostIndex.Clear();
            _suppressedSpectatorClientProxyLocalAgentIndices.Clear();
            _suppressedSpectatorShellStandInLocalAgentIndices.Clear();
            _spectatorControlledHostAgentIndices.Clear();
            _spectatorControlledHostAgentLastSeenSec.Clear();
            _spectatorControlLabelsByHostIndex.Clear();
            _latestHostTargetByAgentIndex.Clear();
            _hostTargetAuthorityTargetByAgentIndex.Clear();
            ResetLocalMainThreatTargets("end mission");
            ResetHostTargetAuthorityAgents("end mission");
            _targetDiagnosticSequenceSeen = false;
            _lastAppliedTargetDiagnosticSequence = 0;
            _latestHostTargetMapSequenceSeen = false;
            _latestHostTargetMapSequence = 0;
            _compositionDiagnosticAccumulator = 0f;
            _compositionDiagnosticLastTotal = 0;
            _nativeRosterDiagnosticLastMappedTotal = 0;
            _loggedNativeRosterBeforeOwnedFallback = false;
            _e2eCompositionReportElapsed = 0f;
            _e2eSceneReportAccumulator = 0f;
            _e2eCompositionReportAccumulator = 0f;
            _e2eSceneReportLogged = false;
            _e2eCompositionReportLogged = false;
            _e2eLiveSiegeDeploymentReportLogged = false;
            _e2eLiveSiegeKeepReportLogged = false;
            _authoritativeHealthByAgent.Clear();
            _clientOwnedAgents.Clear();
            _dismountIntent.Clear();
            _mountIntent.Clear();
            _lastDetachedMountByRider.Clear();
            _detachedMountHoldPosition.Clear();
            _forceRemountedRiders.Clear();
            _latestLookAngle.Clear();
            _latestReplicatedInput.Clear();
            _latestPositionSnapshot.Clear();
            _latestTaldarixFootReplayByHostIndex.Clear();
            _latestTaldarixMountedReplayByHostIndex.Clear();
            _taldarixSoftCorrectionByHostIndex.Clear();
            _taldarixFootPuppetControllerClaims.Clear();
            _taldarixMountedPuppetControllerClaims.Clear();
            _pendingEmergencyGlides.Clear();
            _latestMergedStateByHostIndex.Clear();
            _clientMountTopologyAccumulator = 0f;
            _clientMountTopologySequence = 0;
            _lastAppliedMountTopologySequence = 0;
            _mountTopologySequenceSeen = false;
            _lastClientMountTopologyHasMount = false;
            _lastClientMountTopologyMountIndex = BattleAgentMountTopologyEntry.NoMountAgentIndex;
            _lastFootDriftSqByHostIndex.Clear();
            _visualWieldStateByHostIndex.Clear();
            _driftDiagnosticAccumulator = 0f;
            _driftCorrectionAccumulator = 0f;
            _driftDiagnosticWindowUntil = 0f;
            _driftCorrectionWindowUntil = 0f;
            _driftBucket.HasWindow = false;
            _catchupSummaryLastLogSec = 0f;
            _weaponVisualsEnsured.Clear();
            _pendingSpawnLookups.Clear();
            _pendingSpawnLookupHostIndices.Clear();
            _reinforcementTraceQueuedHostIndices.Clear();
            _reinforcementTracePendingHostIndices.Clear();
            _reinforcementTraceBoundHostIndices.Clear();
            _bindCandidateRouteVerboseLogs = 0;
            _formationRouteProofHostLogs = 0;
            _formationRouteProofClientLogs = 0;
            _formationRouteProofAiAllyLogs = 0;
            _formationRouteProofReinforcementLogs = 0;
            _spectatorSideOwnerBindLogs = 0;
            _teamRouteUnresolvedLoggedHostIndices.Clear();
            _pendingDeathsByHostIndex.Clear();
            _pendingDeathOrder.Clear();
            _spawnBindBudgetWasActive = false;
            _lastSpawnBindBudgetLogSec = 0f;
            _ownedSpawnPacketFirstSeenTime.Clear();
            _ourHeroAgent = null;
            _ourPlayerTeam = null;
            _mainAgentDeathReceived = false;
            _localMainPseudoDead = false;
            _clientPlayerDownSequence = 0;
            _clientPlayerBlowSequence = 0;
            _hostPlayerBlowSequenceSeen = false;
            _lastAppliedHostPlayerBlowSequence = 0;
            _hostControlledAgentBlowSequenceSeen = false;
            _lastAppliedHostControlledAgentBlowSequence = 0;
            _hostPlayerBlowPresentationSequenceSeen = false;
            _lastAppliedHostPlayerBlowPresentationSequence = 0;
            _lastSuppressedHostRepresentationHitOnLocalMainTime = -1000f;
            // Both body-hit records go back to the default struct value, so no earlier hit is
            // compared against in the next mission.
            _lastAcceptedLocalControlledBodyHit = default(BodyHitRecord);
            _lastAppliedHostControlledBodyHit = default(BodyHitRecord);
            _authoritativePlayerBlowApplyDepth = 0;
            _localMainPseudoDeathHoldPositionSet = false;
            _localMainPseudoDeathCameraFrameSet = false;
            _localMainPseudoDeathCameraFrameVersion = 0;
            _localMainPseudoDeathSergeantsReleased = false;
            _localMainPseudoDeathAgent = null;
            _localMainPseudoDeathMountAgent = null;
            _localMainPseudoDeathLastDiagTime = -1f;
            _localMainPseudoDeathLastMessageTime = -1f;
            _localMainPseudoDeathLastSergeantReleaseTime = -1f;
            _localMainPseudoDeathLastMountDetachLogTime = -1f;
            _wieldContextLogged = false;
            _deadHostAgentIndices.Clear();
            _deathPendingHostAgentIndices.Clear();
            _recentDeathByHostIndex.Clear();
            _reportedLocalMountDownRiderIndices.Clear();
            _authoritativeDeathApplyDepth = 0;
            _authoritativeMountDownApplyDepth = 0;
            _clientMountDownSequence = 0;
            _ownedRosterBaseline = null;
            _pendingOwnedRosterBaseline = null;
            // Clearing the pending packet and _resultApplied lets HandleBattleResult accept a
            // result again instead of treating it as a duplicate.
            _pendingResult = null;
            _resultApplied = false;
            _missionEndRequested = false;
            _shadowEncounterPreEndFinalized = false;
            _scoreboardReleaseLogged = false;
            ClearClientSelectionContourBridge("end mission");
            _hasHostCommandAssignment = false;
            _hostCommandAssignmentArmyMode = false;
            _hostApprovedCommandMask = 0;
            _hostCommandAssignmentPlayerGeneral = false;
            _hostCommandAssignmentPlayerSergeant = false;
            _hostCommandAssignmentSide = 0;
            _hostCommandAssignmentRole = 0;
            _nextCommandAssignmentAckLogUtc = DateTime.MinValue;
            _nextCommandAssignmentReplayRequestUtc = DateTime.MinValue;
            // The static _instance is cleared only while it still refers to this object, so an
            // instance registered by another behavior in the meantime stays in place.
            if (ReferenceEquals(_instance, this))
            {
                _instance = null;
            }
            // The spectator flag is read once and decides two things: whether the spectator router
            // is told the mission ended, and which reason label the campaign restore gets.
            bool specOnEnd = CoopSession.IsSpectator;
            if (specOnEnd)
            {
                SpectatorPacketRouter.OnMissionEnded("spectator OnEndMission");
            }
            // Campaign state is restored last, after all per-mission fields have been cleared.
            SpNativeBattleBehavior.RestoreCampaignState(
                specOnEnd ? "spectator OnEndMission" : "client OnEndMission");
        }

        /// <summary>
        /// Only stores the packet; nothing is applied here. Once _resultApplied is set, further
        /// packets are logged and dropped. Until then, each new packet replaces the pending one, so
        /// the latest packet wins.
        /// </summary>
        public void HandleBattleResult(BattleResultPacket packet)
        {
            if (_resultApplied)
            {
                DiagnosticLog2.Info("[CLIENT SPNATIVE END] duplicate BattleResult ignored battleId=" + packet.BattleId);
                return;
            }

            // The packet is kept in _pendingResult, and ApplyPendingBattleResult consumes it
            // later.
            _pendingResult = packet;

            string outcomeMsg;
            // Outcome codes 0 to 4 each get their own message. Any other value shows the generic
            // "Battle resolved." text rather than failing.
            switch (packet.Outcome)
            {
                case 0:
                    outcomeMsg = "[Live Battle] Victory!";
                    break;
                case 1:
                    outcomeMsg = "[Live Battle] Defeat.";
                    break;
                case 2:
                    outcomeMsg = "[Live Battle] Retreated.";
                    break;
                case 3:
                    outcomeMsg = "[Live Battle] Enemy fled — Victory!";
                    break;
                case 4:
                    outcomeMsg = "[Live Battle] Defender pushed back.";
                    break;
                default:
                    outcomeMsg = "[Live Battle] Battle resolved.";
                    break;
            }
            TaleWorlds.Library.InformationManager.DisplayMessage(
                new TaleWorlds.Library.InformationMessage(outcomeMsg, new TaleWorlds.Library.Color(0.4f, 1f, 0.4f, 1f)));

            DiagnosticLog2.Info($"[CLIENT SPNATIVE END] HandleBattleResult queued for next-tick apply battleId={packet.BattleId} outcome={packet.Outcome}");
        }

        /// <summary>
        /// Works in two phases: casualties for each party entry that resolves to the client's own
        /// party, then the main hero's health. A spectator returns before either phase, so its
        /// roster and hero are never changed by a result.
        /// </summary>
        private void ApplyPendingBattleResult(BattleResultPacket packet)
        {
            if (CoopSession.IsSpectator)
            {
                DiagnosticLog2.Info(
                    "[BT SPECTATOR STANDIN] skipped client BattleResult roster/hero apply battleId="
                    + packet.BattleId
                    + "; spectator shell is admission-only");
                return;
            }

            // Entries with an empty id are skipped. Any other id that does not map to the local
            // ghost party is skipped too, logged only when verbose logging is on.
            if (packet.PartyResults != null)
            {
                foreach (BattleResultPartyEntry p in packet.PartyResults)
                {
                    if (!string.IsNullOrEmpty(p.PartyStringId))
                    {
                        PartyBase resolved = ResolveLocalOwnedParty(p.PartyStringId);

                        if (resolved == null)
                        {
                            if (CoopSession.EnableVerboseLogging)
                            {
                                DiagnosticLog2.Info("[CLIENT SPNATIVE END] casualties skipped party=" + p.PartyStringId + " reason=not-owned-by-client");
                            }

                            continue;
                        }

                        // These start as the packet's raw arrays. They are swapped for normalized
                        // arrays when normalization succeeds, and they are the arrays logged per
                        // troop below.
                        BattleResultTroopCasualty[] killedEntries = p.Killed;
                        BattleResultTroopCasualty[] woundedEntries = p.Wounded;

                        CasualtyApplyReport result;
                        // The baseline rebuild runs only when a snapshot exists and holds at least
                        // one troop type. Otherwise the fallback adjusts the current roster
                        // directly.
                        if (_ownedRosterBaseline != null
                            && _ownedRosterBaseline.TroopTypeCount > 0)
                        {
                            // totalSource and localTotalBefore only feed the report. A
                            // localTotalBefore of -1 means no local total could be worked out.
                            string totalSource = "host-packet";
                            int localTotalBefore = -1;
                            int packetTotal = CasualtyCalculator.GetTotal(p.Killed)
                                + CasualtyCalculator.GetTotal(p.Wounded);

                            // XP is committed before the roster snapshot is taken, so the snapshot
                            // and the live XP map both reflect the committed gains.
                            Dictionary<string, int> liveXpByTroop = CommitAndCaptureClientLiveBattleXp(
                                resolved,
                                _ownedRosterBaseline);

                            RosterSnapshot postClientLocalHashes =
                                RosterSnapshot.FromRoster(resolved.MemberRoster);

                            BattleResultTroopCasualty[] normalizedKilled;
                            BattleResultTroopCasualty[] normalizedWounded;
                            int normalizedTotal;
                            int preTravelLocalTotal;
                            // When the host casualties can be normalized against the client's
                            // baseline and current roster, the normalized arrays and total replace
                            // the packet's, and the source label records this.
                            if (CasualtyCalculator.TryNormalizeHostCasualtiesToClientBaseline(
                                    _ownedRosterBaseline.troopsById,
                                    postClientLocalHashes.troopsById,
                                    p.Killed,
                                    p.Wounded,
                                    out normalizedKilled,
                                    out normalizedWounded,
                                    out normalizedTotal,
                                    out preTravelLocalTotal))
                            {
                                killedEntries = normalizedKilled;
                                woundedEntries = normalizedWounded;
                                totalSource = "client-local-equal-total";
                                packetTotal = normalizedTotal;
                                localTotalBefore = preTravelLocalTotal;
                            }
                            else if (postClientLocalHashes.TotalNumber >= 0)
                            {
                                localTotalBefore = Math.Max(
                                        0,
                                        _ownedRosterBaseline.TotalNumber - postClientLocalHashes.TotalNumber)
                                    + Math.Max(
                                        0,
                                        postClientLocalHashes.TotalWounded
                                        - _ownedRosterBaseline.TotalWounded);
                            }

                            result = ApplyAuthoritativeCasualtiesToRosterFromBaseline(
                                resolved.MemberRoster,
                                _ownedRosterBaseline,
                                liveXpByTroop,
                                killedEntries,
                                woundedEntries,
                                totalSource,
                                packetTotal,
                                localTotalBefore);
                        }
                        else
                        {
                            // Fallback path: killed men are removed first, then the remaining
                            // healthy men are marked wounded. The report is built from the roster
                            // totals before and after.
                            int rosterTotalBefore = resolved.MemberRoster.TotalManCount;
                            int woundedBefore = resolved.MemberRoster.TotalWounded;
                            int killedApplied = ApplyKilledCasualtiesToRoster(resolved.MemberRoster, p.Killed);
                            int woundedApplied = ApplyWoundedCasualtiesToRoster(resolved.MemberRoster, p.Wounded);

                            result = CasualtyApplyReport.Create(
                                killedApplied,
                                woundedApplied,
                                rosterTotalBefore,
                                woundedBefore,
                                resolved.MemberRoster.TotalManCount,
                                resolved.MemberRoster.TotalWounded);
                        }

                        // The log labels give the meaning of each report field. For example,
                        // hostTotal is Sum, packetKilled is HostCount, and
                        // targetTotal/targetWounded are Stale/Late.
                        DiagnosticLog2.Info(
                            "[CLIENT SPNATIVE END] casualties applied party="
                            + p.PartyStringId
                            + " mode="
                            + result.Mode
                            + " "
                            + $"split={result.Source} hostTotal={result.Sum} localTotal={result.Baseline} "
                            + $"packetKilled={result.HostCount} packetWounded={result.LocalCount} "
                            + $"liveXpTypes={result.Pending} liveXpTotal={result.PendingBaseline} "
                            + $"baselineTotal={result.Previous} baselineWounded={result.PreviousBaseline} "
                            + $"beforeTotal={result.Missing} beforeWounded={result.Extra} "
                            + $"targetTotal={result.Stale} targetWounded={result.Late} "
                            + $"rosterTotal={resolved.MemberRoster.TotalManCount} rosterWounded={resolved.MemberRoster.TotalWounded} "
                            + $"unresolvedTargets={result.Retries}");

                        // Entries with Count 0 are not logged. After normalization, these lines
                        // show the normalized counts, not the raw packet.
                        if (killedEntries != null)
                        {
                            foreach (BattleResultTroopCasualty k in killedEntries)
                            {
                                if (k.Count != 0)
                                {
                                    DiagnosticLog2.Info("[CLIENT SPNATIVE END]   killed troop=" + k.TroopStringId + " count=" + k.Count);
                                }
                            }
                        }

                        if (woundedEntries != null)
                        {
                            foreach (BattleResultTroopCasualty w in woundedEntries)
                            {
                                if (w.Count != 0)
                                {
                                    DiagnosticLog2.Info("[CLIENT SPNATIVE END]   wounded troop=" + w.TroopStringId + " count=" + w.Count);
                                }
                            }
                        }
                    }
                }
            }

            // The hero phase needs both hero results in the packet and an existing main hero.
            // Without either, the hero is left untouched and nothing is logged.
            if (packet.HeroResults != null && TaleWorlds.CampaignSystem.Hero.MainHero != null)
            {
                BattleResultHeroEntry? localMainHeroResult = SelectLocalMainHeroResult(packet.HeroResults);

                if (localMainHeroResult != null)
                {
                    BattleResultHeroEntry localHeroResult = localMainHeroResult.Value;
                    // HpFraction is clamped to [0,1], then scaled by max HP and rounded. Example:
                    // max 100 with fraction 0.374 gives 37, and a fraction of 1.3 gives 100.
                    int liveHp = (int)System.Math.Round(
                        TaleWorlds.CampaignSystem.Hero.MainHero.MaxHitPoints * System.Math.Max(0f, System.Math.Min(1f, localHeroResult.HpFraction)));

                    // A wounded result goes through MakeWounded and ignores the computed HP.
                    // Otherwise HP is set to at least 1, so a fraction of 0 without the wounded
                    // flag leaves the hero at 1 HP.
                    if (localHeroResult.Wounded)
                    {
                        TaleWorlds.CampaignSystem.Hero.MainHero.MakeWounded(
                            null,
                            TaleWorlds.CampaignSystem.Actions.KillCharacterAction.KillCharacterActionDetail.None);
                    }
                    else
                    {
                        TaleWorlds.CampaignSystem.Hero.MainHero.HitPoints = System.Math.Max(1, liveHp);
                    }

                    DiagnosticLog2.Info(
                        "[CLIENT SPNATIVE END] MainHero state applied "
                        + $"hp={TaleWorlds.CampaignSystem.Hero.MainHero.HitPoints}/{TaleWorlds.CampaignSystem.Hero.MainHero.MaxHitPoints} "
                        + $"wounded={localHeroResult.Wounded} sourceHero={localHeroResult.HeroStringId}");
                }
                else
                {
                    DiagnosticLog2.Info(
                        "[CLIENT SPNATIVE END] MainHero state skipped reason=no-local-hero-result mainHero="
                        + (TaleWorlds.CampaignSystem.Hero.MainHero.StringId ?? "(none)")
                        + " ghostHero="
                        + (CoopSession.GhostHeroStringId ?? "(none)"));
                }
            }
        }

        /// <summary>
        /// Looks up the hero entry using both the ghost hero id and the main hero id. A null id is
        /// passed as an empty string, never as null.
        /// </summary>
        private static BattleResultHeroEntry? SelectLocalMainHeroResult(BattleResultHeroEntry[] heroResults)
        {
            return HeroEntryFinder.FindHeroEntry(
                heroResults,
                CoopSession.GhostHeroStringId ?? "",
                TaleWorlds.CampaignSystem.Hero.MainHero?.StringId ?? "");
        }
        /// <summary>
        /// Only the first ghost party id maps to a party, namely the local main party. Every other
        /// id returns null, so at most the main party receives casualties.
        /// </summary>
        private static PartyBase ResolveLocalOwnedParty(string partyStringId)
        {
            if (string.IsNullOrEmpty(partyStringId))
            {
                return null;
            }

            // With no ghost party ids the comparison value is empty, and the method returns null
            // for every input.
            string clientGhostPartyId = CoopSession.GhostPartyIds.FirstOrDefault() ?? "";
            if (!string.IsNullOrEmpty(clientGhostPartyId) && partyStringId == clientGhostPartyId)
            {
                return MobileParty.MainParty?.Party;
            }

            return null;
        }

        /// <summary>
        /// Sets the roster to per-troop targets computed from the baseline minus the casualties.
        /// Hero elements are never touched. A regular type present in the roster but absent from
        /// the targets is removed entirely. A target type missing from the roster is added via the
        /// object manager, and ids the manager cannot resolve are counted in Retries. The returned
        /// report also carries the summed target totals.
        /// </summary>
        private static CasualtyApplyReport ApplyAuthoritativeCasualtiesToRosterFromBaseline(
            TroopRoster roster,
            RosterSnapshot baseline,
            Dictionary<string, int> liveXpByTroop,
            BattleResultTroopCasualty[] killedEntries,
            BattleResultTroopCasualty[] woundedEntries,
            string casualtySplitSource,
            int hostCasualtyTotal,
            int localCasualtyTotal)
        {
            // This holder exists only to sum the XP gap over the live XP map for the report.
            RosterHolder xpDelta = new RosterHolder();
            xpDelta.Roster = baseline;

            // Missing and Extra capture the roster's total and wounded counts before any change is
            // made here.
            CasualtyApplyReport result = new CasualtyApplyReport
            {
                Mode = "baseline-normalize",
                Source = casualtySplitSource,
                Sum = hostCasualtyTotal,
                Baseline = localCasualtyTotal,
                HostCount = CasualtyCalculator.GetTotal(killedEntries),
                LocalCount = CasualtyCalculator.GetTotal(woundedEntries),
                Pending = liveXpByTroop != null ? liveXpByTroop.Count : 0,
                PendingBaseline = liveXpByTroop != null ? liveXpByTroop.Sum(pair => xpDelta.ComputeXpGap(pair)) : 0,
                Previous = baseline.TotalNumber,
                PreviousBaseline = baseline.TotalWounded,
                Missing = roster.TotalManCount,
                Extra = roster.TotalWounded
            };

            Dictionary<string, TroopTarget> target = CasualtyCalculator.ApplyCasualties(
                baseline.troopsById,
                killedEntries,
                woundedEntries);

            // Starts with every target id. Each id matched to a troop already in the roster is
            // removed, so the leftovers are target types the roster lacks.
            var touchedTroopIds = new HashSet<string>(target.Keys, StringComparer.Ordinal);
            // The regular characters are collected first because the loop below can remove whole
            // elements, which would shift roster indices during iteration.
            var regularTroops = new List<CharacterObject>();
            int regularCount = roster.Count;
            for (int i = 0; i < regularCount; i++)
            {
                CharacterObject character = roster.GetElementCopyAtIndex(i).Character;
                if (character != null && !((BasicCharacterObject)character).IsHero)
                {
                    regularTroops.Add(character);
                }
            }

            foreach (CharacterObject character in regularTroops)
            {
                string troopId = character.StringId ?? "";
                // A type with no id or no target is dropped completely. This includes types that
                // joined the roster after the baseline was taken.
                if (string.IsNullOrEmpty(troopId) || !target.TryGetValue(troopId, out TroopTarget targetHash))
                {
                    RemoveRegularTroopType(roster, character);
                    continue;
                }

                ApplyRegularTroopTarget(roster, character, targetHash, GetTargetXp(baseline, liveXpByTroop, troopId));
                touchedTroopIds.Remove(troopId);
            }

            foreach (string troopId in touchedTroopIds)
            {
                TroopTarget targetHash = target[troopId];
                // A leftover type whose target is zero is not added.
                if (targetHash.GetTotal() <= 0)
                {
                    continue;
                }

                // The object manager may be null or lack the id. Either way the type counts as
                // unresolved and is not added.
                CharacterObject character = MBObjectManager.Instance?.GetObject<CharacterObject>(troopId);
                if (character == null)
                {
                    result.Retries++;
                    continue;
                }

                ApplyRegularTroopTarget(roster, character, targetHash, GetTargetXp(baseline, liveXpByTroop, troopId));
            }

            // The sums cover all targets, including unresolved types that were never written to
            // the roster.
            foreach (TroopTarget targetHash in target.Values)
            {
                result.Stale += targetHash.GetTotal();
                result.Late += targetHash.GetWounded();
            }

            return result;
        }

        /// <summary>
        /// Commits the map event party's pending XP by calling CommitXpGain through reflection. It
        /// then records every troop type whose roster XP now exceeds its baseline XP. A missing
        /// party, missing map event party, missing method or an exception returns the map empty or
        /// partial, and GetTargetXp then falls back to baseline XP.
        /// </summary>
        private static Dictionary<string, int> CommitAndCaptureClientLiveBattleXp(
            PartyBase localParty,
            RosterSnapshot baseline)
        {
            RosterHolder xpGap = new RosterHolder();
            xpGap.Roster = baseline;

            var liveXpByTroop = new Dictionary<string, int>(StringComparer.Ordinal);

            if (localParty == null || localParty.MemberRoster == null)
            {
                return liveXpByTroop;
            }

            TaleWorlds.CampaignSystem.MapEvents.MapEventParty mapEventParty;
            if (!TryFindMapEventParty(localParty, out mapEventParty))
            {
                DiagnosticLog2.Info("[CLIENT SPNATIVE END] live XP commit skipped reason=no-local-map-event-party");
                return liveXpByTroop;
            }

            if (MapEventPartyCommitXpGainMethod == null)
            {
                DiagnosticLog2.Info("[CLIENT SPNATIVE END] live XP commit skipped reason=missing-CommitXpGain-reflection");
                return liveXpByTroop;
            }

            try
            {
                MapEventPartyCommitXpGainMethod.Invoke(mapEventParty, null);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info("[CLIENT SPNATIVE END] live XP commit failed: " + ex.Message);
                return liveXpByTroop;
            }

            // Only increases are recorded. A type at or below its baseline XP is left out, so its
            // target XP stays at the baseline.
            foreach (KeyValuePair<string, TroopRecord> kvp in RosterSnapshot.FromRoster(localParty.MemberRoster).troopsById)
            {
                int baselineXp = GetBaselineXp(baseline, kvp.Key);
                if (kvp.Value.GetXp() > baselineXp)
                {
                    liveXpByTroop[kvp.Key] = kvp.Value.GetXp();
                }
            }

            // The summed gap is used only in the log line.
            int totalDelta = liveXpByTroop.Sum(pair => xpGap.ComputeXpGap(pair));

            DiagnosticLog2.Info(
                $"[CLIENT SPNATIVE END] live XP committed locally types={liveXpByTroop.Count} totalDelta={totalDelta}");

            return liveXpByTroop;
        }

        /// <summary>
        /// The map event is taken from the party's own mobile party, falling back to the main
        /// party's. The attacker side is searched before the defender side.
        /// </summary>
        private static bool TryFindMapEventParty(
            PartyBase localParty,
            out TaleWorlds.CampaignSystem.MapEvents.MapEventParty mapEventParty)
        {
            mapEventParty = null;

            TaleWorlds.CampaignSystem.MapEvents.MapEvent mapEvent =
                localParty?.MobileParty?.MapEvent
                ?? TaleWorlds.CampaignSystem.Party.MobileParty.MainParty?.MapEvent;

            if (mapEvent == null || localParty == null)
            {
                return false;
            }

            return TryFindMapEventPartyOnSide(mapEvent.AttackerSide, localParty, out mapEventParty)
                || TryFindMapEventPartyOnSide(mapEvent.DefenderSide, localParty, out mapEventParty);
        }

        /// <summary>
        /// Matches by reference to the same PartyBase. A null side or null party list yields false.
        /// </summary>
        private static bool TryFindMapEventPartyOnSide(
            TaleWorlds.CampaignSystem.MapEvents.MapEventSide side,
            PartyBase localParty,
            out TaleWorlds.CampaignSystem.MapEvents.MapEventParty mapEventParty)
        {
            mapEventParty = null;

            if (side?.Parties == null)
            {
                return false;
            }

            foreach (TaleWorlds.CampaignSystem.MapEvents.MapEventParty candidate in side.Parties)
            {
                if (candidate?.Party == localParty)
                {
                    mapEventParty = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The result is the larger of baseline XP and live XP. Example: baseline 120 and live 150
        /// give 150, and with no live entry the result is 120. A type missing from the baseline
        /// starts from 0.
        /// </summary>
        private static int GetTargetXp(
            RosterSnapshot baseline,
            Dictionary<string, int> liveXpByTroop,
            string troopId)
        {
            int baselineXp = GetBaselineXp(baseline, troopId);

            int liveXp;
            if (liveXpByTroop == null || !liveXpByTroop.TryGetValue(troopId, out liveXp))
            {
                return baselineXp;
            }

            return Math.Max(baselineXp, liveXp);
        }

        /// <summary>
        /// Returns 0 for a null baseline, an empty id or a troop absent from the baseline.
        /// </summary>
        private static int GetBaselineXp(RosterSnapshot baseline, string troopId)
        {
            TroopRecord hash;
            if (baseline == null
                || string.IsNullOrEmpty(troopId)
                || !baseline.troopsById.TryGetValue(troopId, out hash))
            {
                return 0;
            }

            return hash.GetXp();
        }

        /// <summary>
        /// Removes the whole stack by adding its negative count. Absent types, hero elements and
        /// elements with zero or fewer men are left alone.
        /// </summary>
        private static void RemoveRegularTroopType(TroopRoster roster, CharacterObject character)
        {
            int rosterIndex = roster.FindIndexOfTroop(character);
            if (rosterIndex < 0)
            {
                return;
            }

            TroopRosterElement element = roster.GetElementCopyAtIndex(rosterIndex);
            if (element.Character == null || ((BasicCharacterObject)element.Character).IsHero || element.Number <= 0)
            {
                return;
            }

            roster.AddToCounts(character, -element.Number, false, 0, 0, true, -1);
        }

        /// <summary>
        /// Drives one type to its target in three steps: total count, then wounded count, then XP.
        /// The index is looked up again after each AddToCounts because a change can remove or move
        /// the element. XP is only raised, never lowered.
        /// </summary>
        private static void ApplyRegularTroopTarget(
            TroopRoster roster,
            CharacterObject character,
            TroopTarget target,
            int xpIfNew)
        {
            int rosterIndex = roster.FindIndexOfTroop(character);

            // A zero or negative target removes the type if it is present and never adds it.
            if (target.GetTotal() <= 0)
            {
                if (rosterIndex >= 0)
                {
                    RemoveRegularTroopType(roster, character);
                }
                return;
            }

            if (rosterIndex < 0)
            {
                // A new type is added with the target total, the target wounded count and xpIfNew
                // as its XP.
                roster.AddToCounts(character, target.GetTotal(), false, target.GetWounded(), xpIfNew, true, -1);
                return;
            }

            TroopRosterElement current = roster.GetElementCopyAtIndex(rosterIndex);

            // The count change is applied first. The wounded count is then read again from the
            // updated element rather than from the copy taken before.
            int deadDelta = target.GetTotal() - current.Number;
            if (deadDelta != 0)
            {
                roster.AddToCounts(character, deadDelta, false, 0, 0, true, -1);
            }

            rosterIndex = roster.FindIndexOfTroop(character);
            if (rosterIndex < 0)
            {
                return;
            }

            current = roster.GetElementCopyAtIndex(rosterIndex);
            int woundedDelta = target.GetWounded() - current.WoundedNumber;
            if (woundedDelta != 0)
            {
                roster.AddToCounts(character, 0, false, woundedDelta, 0, true, -1);
            }

            rosterIndex = roster.FindIndexOfTroop(character);
            if (rosterIndex >= 0)
            {
                current = roster.GetElementCopyAtIndex(rosterIndex);
                // xpIfNew also serves as the XP target for existing types. Only a positive
                // difference is added.
                int xpDelta = xpIfNew - current.Xp;
                if (xpDelta > 0)
                {
                    roster.AddXpToTroopAtIndex(rosterIndex, xpDelta);
                }
            }
        }

        /// <summary>
        /// For each entry, removes at most the men present. Example: 5 in the roster against 8
        /// killed removes 5. Blank ids, zero counts, unresolved ids and types not in the roster are
        /// skipped, and the return value is the number actually removed.
        /// </summary>
        private static int ApplyKilledCasualtiesToRoster(TroopRoster roster, BattleResultTroopCasualty[] entries)
        {
            if (roster == null || entries == null)
            {
                return 0;
            }

            int applied = 0;

            foreach (BattleResultTroopCasualty e in entries)
            {
                if (string.IsNullOrEmpty(e.TroopStringId) || e.Count == 0)
                {
                    continue;
                }

                CharacterObject character = MBObjectManager.Instance?.GetObject<CharacterObject>(e.TroopStringId);
                if (character == null)
                {
                    continue;
                }

                int rosterIndex = roster.FindIndexOfTroop(character);
                if (rosterIndex < 0)
                {
                    continue;
                }

                int available = roster.GetElementCopyAtIndex(rosterIndex).Number;
                // A negative count makes toRemove negative, so the check below skips the entry.
                int toRemove = Math.Min(available, (int)e.Count);

                if (toRemove > 0)
                {
                    roster.AddToCounts(character, -toRemove, false, 0, 0, true, -1);
                    applied += toRemove;
                }
            }

            return applied;
        }

        /// <summary>
        /// Marks at most the healthy men of each type as wounded. Example: 10 men with 4 already
        /// wounded against 8 wounded adds 6. The return value is the number actually marked.
        /// </summary>
        private static int ApplyWoundedCasualtiesToRoster(TroopRoster roster, BattleResultTroopCasualty[] entries)
        {
            if (roster == null || entries == null)
            {
                return 0;
            }

            int applied = 0;

            foreach (BattleResultTroopCasualty w in entries)
            {
                if (string.IsNullOrEmpty(w.TroopStringId) || w.Count == 0)
                {
                    continue;
                }

                CharacterObject character = MBObjectManager.Instance?.GetObject<CharacterObject>(w.TroopStringId);
                if (character == null)
                {
                    continue;
                }

                int rosterIndex = roster.FindIndexOfTroop(character);
                if (rosterIndex < 0)
                {
                    continue;
                }

                TroopRosterElement e = roster.GetElementCopyAtIndex(rosterIndex);
                int available = Math.Max(0, e.Number - e.WoundedNumber);
                int woundedToAdd = Math.Min(available, (int)w.Count);

                if (woundedToAdd > 0)
                {
                    roster.AddToCounts(character, 0, false, woundedToAdd, 0, true, -1);
                    applied += woundedToAdd;
                }
            }

            return applied;
        }
    }
}
