/*
 * Runs the host-side steps that bracket a live co-op battle: binding the main party to a map event
 * without a menu, gating battle start on fresh client roster state, and restoring campaign state
 * afterwards. TryBeginPreOpenRosterGate records a pending gate and asks every gameplay peer for a
 * fresh player state. TickPendingPreOpenRosterGate then polls it each tick until the stored state
 * sequence rises past its baseline or the retries run out, and either way calls
 * ResumePreOpenRosterGate to re-enter StartLiveBattle. The static _hostPreBattleWoundedState
 * carries a wounded host hero's temporary heal from PrepareHostPreBattleWoundedMainHero to the
 * later re-wounding. RestoreCampaignState clears that state together with the other session flags,
 * buffers and caches.
 */
using System;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using BannerlordTogether.Patches;
using Diagnostics;
using Spectating;
using TestCommands;

namespace BannerlordTogether.SpNativeBattle
{
    public partial class SpNativeBattleBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Attaches the main party to a chosen side of an existing map event without going through
        /// the encounter menu. It returns false with a reason when the event, party or side is
        /// missing, or when the bind does not stick.
        /// </summary>
        private static bool TryBindMainPartyToMapEventWithoutMenu(MapEvent mapEvent, BattleSideEnum side, out string reason)
        {
            reason = "";
            if (mapEvent == null || mapEvent.IsFinalized)
            {
                reason = "bind target map event missing/finalized";
                return false;
            }

            if (PartyBase.MainParty == null)
            {
                reason = "main PartyBase missing";
                return false;
            }

            MapEventSide side2 = mapEvent.GetMapEventSide(side);
            if (side2 == null)
            {
                reason = $"target side missing side={side}";
                return false;
            }

            // PlayerEncounter.Init is called below and needs an encounter to exist, so one is
            // started here if none is running.
            if (PlayerEncounter.Current == null)
            {
                PlayerEncounter.Start();
            }

            PartyBase.MainParty.MapEventSide = side2;
            PlayerEncounter.Init();

            // The bind only counts if both the mobile party and the player encounter now point at
            // the target event. Either one alone still fails with both ids written into the
            // reason.
            if (MobileParty.MainParty?.MapEvent != mapEvent || PlayerEncounter.Battle != mapEvent)
            {
                reason = $"direct bind failed mainMapEvent={MobileParty.MainParty?.MapEvent?.StringId ?? "none"} playerBattle={PlayerEncounter.Battle?.StringId ?? "none"} target={mapEvent.StringId ?? "none"}";
                return false;
            }

            // A bind that lands on the opposite side is still a failure, because later battle
            // logic relies on PlayerSide matching the requested side.
            if (PlayerEncounter.Current?.PlayerSide != side)
            {
                reason = "direct bind side mismatch actual=" + (PlayerEncounter.Current?.PlayerSide.ToString() ?? "none") + " " +
                         $"expected={side}";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Internal entry point that lets end-to-end test commands start the live battle without
        /// going through the normal encounter flow.
        /// </summary>
        internal void StartLiveBattleForE2E()
        {
            StartLiveBattle();
        }

        /// <summary>
        /// Tears down every piece of live-battle and duel state and puts the campaign back into
        /// normal play. The reason string is threaded into each sub-cleanup and its logs, so
        /// repeated or mixed calls can be told apart.
        /// </summary>
        public static void RestoreCampaignState(string reason)
        {
            ClearHostSpawnReplayCache("RestoreCampaignState:" + reason);
            if (CoopSession.IsSpectator)
            {
                SpectatorBattleController.CleanupSpectatorProxies(reason);
            }
            SpNativeEndWaitGate.ClearEndWait("RestoreCampaignState:" + reason);
            BanditSyncBehavior.Instance?.ClearPendingSpNativeHideoutWinDeactivation("RestoreCampaignState:" + reason);

            // Friendly PvP: clean up duel state if restoring from a duel
            if (CoopSession.InFriendlyPvpDuel)
            {
                DiagnosticLog2.WriteLine($"[SPNATIVE PVP] RestoreCampaignState: clearing friendly PvP duel (reason={reason}, duelId={CoopSession.FriendlyPvpDuelId ?? "(none)"})");
                // The synthetic map event is cleaned up and the training reward applied while the
                // duel flags are still set. Only after that are the duel flags cleared.
                CleanupFriendlyPvpSyntheticMapEvent("restore:" + reason);
                SpNativeRewardController.ApplyHostTrainingReward("restore:" + reason);
                SpNativePvpXpRewards.ClearTrainingRosters("restore:" + reason);
                CoopSession.InFriendlyPvpDuel = false;
                CoopSession.FriendlyPvpDuelId = null;
            }

            if (CoopSession.InSpNativeBattle)
            {
                DiagnosticLog2.WriteLine($"[SPNATIVE] RestoreCampaignState: clearing InSpNativeBattle (reason={reason}, battleId={CoopSession.SpNativeBattleId ?? "(none)"})");
                TelemetryLog.SafeInvoke(() => MissionRehydrationState.ClearMissionSpawnedForCurrentBattle("RestoreCampaignState:" + reason));
                CoopSession.InSpNativeBattle = false;
                CoopSession.SpNativeBattleId = null;
            }
            // Cleared on every call, not only when InSpNativeBattle was set, so a spectator-only
            // flag never outlives the battle it belonged to.
            CoopSession.SpNativeBattleSpectatorOnly = false;

            // Only a Stop mode is switched to UnstoppablePlay. Any other time mode the player
            // chose is left as it is.
            if (Campaign.Current != null && Campaign.Current.TimeControlMode == CampaignTimeControlMode.Stop)
            {
                DiagnosticLog2.WriteLine($"[SPNATIVE] RestoreCampaignState: restoring TimeControlMode to UnstoppablePlay (reason={reason})");
                Campaign.Current.TimeControlMode = CampaignTimeControlMode.UnstoppablePlay;
            }
            SpNativeBattleBehavior.Instance?.ClearSpawnBuffer();
            SpNativeBattleBehavior.Instance?.ClearCommandAssignmentBuffer();
            Campaign.Current?.GetCampaignBehavior<CoopClientPlayerStateBehavior>()?.ClearRemoteBattleCompanionsFromGhostParties(reason);
            _preBattleRosters.Clear();
            _activeHostSceneIdentity = null;
            // Re-wounds the host hero if the temporary pre-battle heal is still active, then
            // resets the tracking state.
            RestoreHostPreBattleWoundedState("restore:" + reason);
            AgentSpawnBinder.OnCampaignStateRestored();
            DeploymentGate.ClearReadyGate(reason);
            NextHideoutIsAmbush = false;
            // While a mission is still running its finalize step, the hideout LocationEncounter is
            // kept and only logged. It is nulled here only when no mission exists.
            if (PlayerEncounter.LocationEncounter is HideoutEncounter)
            {
                if (Mission.Current != null)
                {
                    DiagnosticLog2.WriteLine($"[SPNATIVE HIDEOUT] delaying LocationEncounter clear until mission finalize completes (reason={reason})");
                }
                else
                {
                    PlayerEncounter.LocationEncounter = null;
                }
            }
            HideoutCoopMenuBehavior.PendingMergedHideoutTroops = null;

            CoopSession.HostDisconnectedMidBattle = false;
            HideoutCoopSelectionRegistry.Clear();
            HideoutCoopMenuBehavior.Instance?.ResetReadyStatePublic();
            HideoutMissionChecks.ResetHideoutState();
        }

        /// <summary>
        /// Gives a wounded host hero enough hit points to spawn into the mission and records what
        /// was done, so the wound can be put back later. It returns false when there is no main
        /// hero, when the hero is not wounded, or when the heal cannot lift HP above the wounded
        /// limit.
        /// </summary>
        private static bool PrepareHostPreBattleWoundedMainHero(string battleId)
        {
            Hero hero = Hero.MainHero;
            if (hero == null)
            {
                return false;
            }

            if (!hero.IsWounded)
            {
                return false;
            }

            int originalHitPoints = hero.HitPoints;
            // The Max and Min pair always works out to MaxHitPoints. For example, with limit 20
            // and max 100, Max(21, 100) gives 100 and Min(100, 100) gives 100. The check below
            // catches a max of 20 or less, where even full HP would still count as wounded.
            int temporaryHitPoints = Math.Max(hero.WoundedHealthLimit + 1, hero.MaxHitPoints);
            temporaryHitPoints = Math.Min(temporaryHitPoints, hero.MaxHitPoints);
            if (temporaryHitPoints <= hero.WoundedHealthLimit)
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE PRE-WOUNDED] cannot temporarily heal host main hero battleId={battleId} hero={hero.StringId ?? "unknown"} " +
                              $"hp={originalHitPoints}/{hero.MaxHitPoints} woundedLimit={hero.WoundedHealthLimit}");
                return false;
            }

            // HostWoundedState fields are used with their own meanings here. IsDefeated marks the
            // heal as active, PartyId holds the hero id, WoundedCount holds the original HP,
            // PrisonerCount holds the temporary HP, and HasWoundedPrisoners marks that the wound
            // was reapplied.
            _hostPreBattleWoundedState = new HostWoundedState
            {
                IsDefeated = true,
                BattleId = battleId,
                PartyId = hero.StringId ?? "",
                WoundedCount = originalHitPoints,
                PrisonerCount = temporaryHitPoints,
                HasWoundedPrisoners = false
            };

            hero.HitPoints = temporaryHitPoints;
            DiagnosticLog2.WriteLine($"[HOST SPNATIVE PRE-WOUNDED] temporarily healed host main hero for mission spawn battleId={battleId} hero={hero.StringId ?? "unknown"} " +
                          $"hp={originalHitPoints}->{hero.HitPoints}/{hero.MaxHitPoints} " +
                          $"woundedLimit={hero.WoundedHealthLimit}");
            return true;
        }

        /// <summary>
        /// Re-wounds the host hero once the mission spawn is done and flags the state as applied,
        /// but leaves it active so RestoreHostPreBattleWoundedState can reset it. It returns true
        /// whenever a heal was active, even if the current main hero is a different one and nothing
        /// was changed.
        /// </summary>
        internal static bool TryMarkHostPreBattleWoundedDownApplied(string reason)
        {
            if (!_hostPreBattleWoundedState.IsDefeated)
            {
                return false;
            }

            _hostPreBattleWoundedState.HasWoundedPrisoners = true;
            Hero hero = Hero.MainHero;
            // Ordinal comparison against the recorded id keeps the wound from landing on another
            // hero if the main hero changed since the heal.
            if (hero != null && string.Equals(hero.StringId ?? "", _hostPreBattleWoundedState.PartyId, StringComparison.Ordinal))
            {
                hero.MakeWounded(null, KillCharacterAction.KillCharacterActionDetail.None);
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE PRE-WOUNDED] restored campaign wounded state after mission spawn reason={reason} battleId={_hostPreBattleWoundedState.BattleId} " +
                              $"hero={hero.StringId ?? "unknown"} hp={hero.HitPoints}/{hero.MaxHitPoints}");
            }
            else
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE PRE-WOUNDED] could not restore campaign wounded state reason={reason} expectedHero={_hostPreBattleWoundedState.PartyId} actualHero={hero?.StringId ?? "none"}");
            }

            return true;
        }

        /// <summary>
        /// Final cleanup of the temporary heal. MakeWounded is skipped when the hero is already
        /// wounded, which happens when TryMarkHostPreBattleWoundedDownApplied already ran, so the
        /// wound is never applied twice. The state is reset whether or not the hero matched.
        /// </summary>
        private static void RestoreHostPreBattleWoundedState(string reason)
        {
            if (!_hostPreBattleWoundedState.IsDefeated)
            {
                return;
            }

            Hero hero = Hero.MainHero;
            if (hero != null &&
                string.Equals(hero.StringId ?? "", _hostPreBattleWoundedState.PartyId, StringComparison.Ordinal) &&
                !hero.IsWounded)
            {
                hero.MakeWounded(null, KillCharacterAction.KillCharacterActionDetail.None);
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE PRE-WOUNDED] cleanup restored wounded host main hero reason={reason} battleId={_hostPreBattleWoundedState.BattleId} " +
                              $"hero={hero.StringId ?? "unknown"} originalHp={_hostPreBattleWoundedState.WoundedCount} " +
                              $"temporaryHp={_hostPreBattleWoundedState.PrisonerCount}");
            }

            _hostPreBattleWoundedState = new HostWoundedState();
        }

        /// <summary>
        /// Snapshots the non-hero troop counts of every mobile party on both sides, keyed by party
        /// StringId and then by character StringId. The previous snapshot is cleared first, so it
        /// only ever reflects the latest battle.
        /// </summary>
        private static void CapturePreBattleRosters(MapEvent battle)
        {
            _preBattleRosters.Clear();
            foreach (var side in new[] { battle.AttackerSide, battle.DefenderSide })
            {
                if (side == null) continue;
                foreach (var p in side.Parties)
                {
                    var mp = p.Party?.MobileParty;
                    if (mp == null) continue;
                    var stringId = mp.StringId ?? "";
                    if (string.IsNullOrEmpty(stringId)) continue;

                    var troops = new Dictionary<string, int>();
                    var roster = mp.MemberRoster;
                    if (roster != null)
                    {
                        int count = roster.Count;
                        for (int i = 0; i < count; i++)
                        {
                            var elem = roster.GetElementCopyAtIndex(i);
                            // Heroes are left out and so are characters without an id. As a
                            // result, the snapshot only counts regular troops that can be told
                            // apart by id.
                            if (elem.Character == null || elem.Character.IsHero) continue;
                            var charStringId = elem.Character.StringId ?? "";
                            if (string.IsNullOrEmpty(charStringId)) continue;
                            // A roster can hold several elements for one character, for example a
                            // healthy stack and a wounded one. Their numbers are summed, so
                            // elements of 5 and 3 for the same id give 8.
                            if (!troops.ContainsKey(charStringId))
                                troops[charStringId] = 0;
                            troops[charStringId] += elem.Number;
                        }
                    }
                    // A party id seen twice across the sides overwrites the earlier entry, so each
                    // party appears once.
                    _preBattleRosters[stringId] = troops;
                }
            }
            DiagnosticLog2.WriteLine($"[HOST SPNATIVE] PreBattleRosters captured: parties={_preBattleRosters.Count}");
        }

        /// <summary>
        /// Starts the wait for fresh client rosters before the battle opens. It fails without
        /// creating a gate when the host session is not ready, when no gameplay peer is connected,
        /// or when no request could be sent.
        /// </summary>
        private bool TryBeginPreOpenRosterGate(MapEvent battle, out string reason)
        {
            reason = "";
            if (!CoopSession.IsHost || CoopSession.Server == null || Campaign.Current == null)
            {
                reason = "host-session-not-ready";
                return false;
            }

            if (CoopSession.Server.GameplayPeerIds.Length == 0)
            {
                reason = "no-gameplay-peer";
                return false;
            }

            var clientState = Campaign.Current.GetCampaignBehavior<CoopClientPlayerStateBehavior>();
            // The stored sequence at this moment is the baseline. Only a sequence higher than
            // this, meaning a reply received after this request, counts as fresh. If the behavior
            // is missing, the baseline is 0.
            long baselineSequence = clientState?.StoredPlayerStateSequence ?? 0;
            DateTime nowUtc = DateTime.UtcNow;
            // PendingRosterGate fields are used with their own meanings here. Reason holds a short
            // gate id taken from the first 8 hex characters of a new GUID, TimestampTicks holds
            // the baseline sequence, and StartedUtc holds the time when the next retry or timeout
            // is allowed.
            var pending = new PendingRosterGate
            {
                MapEvent = battle,
                BattleId = battle.StringId ?? "",
                Reason = Guid.NewGuid().ToString("N").Substring(0, 8),
                TimestampTicks = baselineSequence,
                StartedUtc = nowUtc.AddSeconds(PreOpenRosterFreshnessWaitSeconds),
                DeadlineUtc = nowUtc,
                IsRecovering = true,
            };

            if (!SendPreOpenRosterRequest(pending, "initial", out int sent, out reason))
            {
                return false;
            }

            pending.RetryCount = sent;
            // The gate is stored only after at least one request went out, so a failed send leaves
            // no pending gate for the tick loop to poll.
            _pendingPreOpenRosterGate = pending;
            DiagnosticLog2.WriteLine($"[HOST SPNATIVE PREOPEN ROSTER] GateStarted gateId={pending.Reason} " +
                          $"mapEvent={pending.BattleId} peers={sent} baselineSeq={baselineSequence} " +
                          $"deadlineMs={(int)(PreOpenRosterFreshnessWaitSeconds * 1000)}");
            InformationManager.DisplayMessage(new InformationMessage(
                "[Live Battle] Syncing client battle roster...",
                new TaleWorlds.Library.Color(0.65f, 0.85f, 1f, 1f)));
            return true;
        }

        /// <summary>
        /// Serializes one ForceFresh state request and sends it reliably to each gameplay peer,
        /// with sent counting the peers that accepted it. It succeeds if any single send worked, so
        /// a partial failure still counts as sent.
        /// </summary>
        private static bool SendPreOpenRosterRequest(PendingRosterGate pending, string phase, out int sent, out string reason)
        {
            sent = 0;
            reason = "";
            if (CoopSession.Server == null)
            {
                reason = "server-missing";
                return false;
            }

            var packet = new ClientPlayerStateRequestPacket
            {
                ForceFresh = true
            };
            var bytes = PacketSerializer.SerializeClientPlayerStateRequest(packet);
            foreach (int pid in CoopSession.Server.GameplayPeerIds)
            {
                if (CoopSession.Server.SendToPeerReliableOrdered(pid, bytes))
                {
                    sent++;
                }
            }

            if (sent <= 0)
            {
                reason = "send-failed";
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE PREOPEN ROSTER] RequestSendFailed gateId={pending.Reason} phase={phase} reason={reason}");
                return false;
            }

            DiagnosticLog2.WriteLine($"[HOST SPNATIVE PREOPEN ROSTER] RequestSent gateId={pending.Reason} " +
                          $"phase={phase} peers={sent}");
            return true;
        }

        /// <summary>
        /// Per-tick driver of the gate, and the order of checks matters. First any change in
        /// session, battle or encounter cancels the gate without resuming. Then a fresh sequence
        /// resumes the battle at once. Otherwise the tick waits until StartedUtc before it retries
        /// or gives up.
        /// </summary>
        private void TickPendingPreOpenRosterGate()
        {
            var pending = _pendingPreOpenRosterGate;
            if (pending == null)
            {
                return;
            }

            if (!CoopSession.IsHost || Campaign.Current == null)
            {
                _pendingPreOpenRosterGate = null;
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE PREOPEN ROSTER] GateCancelled gateId={pending.Reason} reason=host-session-not-ready");
                return;
            }

            if (CoopSession.InSpNativeBattle)
            {
                _pendingPreOpenRosterGate = null;
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE PREOPEN ROSTER] GateCancelled gateId={pending.Reason} reason=battle-already-active");
                return;
            }

            // Also cancels when the player's current battle is no longer the event the gate was
            // opened for. Starting that event later would use rosters from a different encounter.
            if (PlayerEncounter.Battle != pending.MapEvent || pending.MapEvent.IsFinalized)
            {
                _pendingPreOpenRosterGate = null;
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE PREOPEN ROSTER] GateCancelled gateId={pending.Reason} reason=encounter-changed " +
                              $"current={PlayerEncounter.Battle?.StringId ?? "none"} pending={pending.BattleId ?? ""} " +
                              $"finalized={(pending.MapEvent.IsFinalized ? 1 : 0)}");
                InformationManager.DisplayMessage(new InformationMessage(
                    "[Live Battle] Battle changed before roster sync finished.",
                    new TaleWorlds.Library.Color(1f, 0.45f, 0.25f, 1f)));
                return;
            }

            var clientState = Campaign.Current.GetCampaignBehavior<CoopClientPlayerStateBehavior>();
            long currentSequence = clientState?.StoredPlayerStateSequence ?? 0;
            if (currentSequence > pending.TimestampTicks)
            {
                // The age is logged for diagnostics only. A missing received time counts as zero
                // age.
                DateTime receivedUtc = clientState?.StoredPlayerStateReceivedUtc ?? DateTime.UtcNow;
                int freshAgeMs = (int)(DateTime.UtcNow - receivedUtc).TotalMilliseconds;
                ResumePreOpenRosterGate(pending, $"fresh seq={currentSequence} baseline={pending.TimestampTicks} " +
                                                 $"ageMs={freshAgeMs}");
                return;
            }

            if (DateTime.UtcNow < pending.StartedUtc)
            {
                return;
            }

            // With a limit of N retries, up to N+1 requests go out in total, each followed by a
            // wait of PreOpenRosterFreshnessWaitSeconds. After that the battle starts in degraded
            // mode with whatever state is stored.
            if (pending.AttemptCount < PreOpenRosterFreshnessMaxRetries)
            {
                pending.AttemptCount++;
                pending.StartedUtc = DateTime.UtcNow.AddSeconds(PreOpenRosterFreshnessWaitSeconds);
                pending.DeadlineUtc = DateTime.UtcNow;
                if (SendPreOpenRosterRequest(pending, $"retry-{pending.AttemptCount}", out int sent, out string retryReason))
                {
                    pending.RetryCount = sent;
                    DiagnosticLog2.WriteLine($"[HOST SPNATIVE PREOPEN ROSTER] GateRetry gateId={pending.Reason} " +
                                  $"retry={pending.AttemptCount} seq={currentSequence} baseline={pending.TimestampTicks}");
                    return;
                }

                // When a retry send fails, execution falls through to the degraded resume below on
                // this same tick, without waiting again.
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE PREOPEN ROSTER] GateRetrySendFailed gateId={pending.Reason} " +
                              $"retry={pending.AttemptCount} reason={retryReason}");
            }

            ResumePreOpenRosterGate(pending, $"degraded-timeout seq={currentSequence} baseline={pending.TimestampTicks} " +
                                             $"retries={pending.AttemptCount}");
        }

        /// <summary>
        /// Clears the pending gate before restarting. The gate-clear and the one-shot resume flag
        /// are both set before StartLiveBattle runs, so during that call the flag is already set
        /// and no gate is pending.
        /// </summary>
        private void ResumePreOpenRosterGate(PendingRosterGate pending, string reason)
        {
            _pendingPreOpenRosterGate = null;
            _resumePreOpenRosterGateOnce = true;
            _preOpenRosterGateResumeReason = reason ?? "";
            DiagnosticLog2.WriteLine($"[HOST SPNATIVE PREOPEN ROSTER] GateResume gateId={pending.Reason} " +
                          $"mapEvent={pending.BattleId} reason={_preOpenRosterGateResumeReason}");
            StartLiveBattle();
        }
    }
}
