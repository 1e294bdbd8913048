/*
 * Manages the camera focus and native Take Control for a spectating client during a battle
 * mission. Each mission-screen tick runs in a fixed order: arm takeover and camera, pin the player
 * team, release any unadopted MainAgent, install the focus gatherer once, and then, unless a
 * retake cooldown is running, handle the companion hotkey, seed focus, log readiness, run the
 * optional takeover soak and detect takeovers. Every eligibility decision is delegated to
 * SpNativeBattleClientMissionBehavior.Instance. When that instance is absent, each check fails
 * with reason "no-client-behavior". The state shared across these steps is _controlledAgent, the
 * body this view treats as locally controlled, and a cooldown timestamp set by
 * ReleaseControlledAgentForLocalDown.
 */
using Diagnostics;
using TestCommands;
using System;
using System.Collections.Generic;
using System.Reflection;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.View.MissionViews;
using TaleWorlds.MountAndBlade.View.Screens;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether.SpNativeBattle
{
    /// <summary>
    /// Re-arms native spectator focus and takeover for native battle spectators.
    ///
    /// Installs a custom focus candidate gatherer that orders eligible heroes first, keeps the
    /// spectator player team aligned with the original team, and releases native takeovers that
    /// are not eligible for battle-local control back to presentation bodies.
    /// </summary>
    internal sealed class SpNativeBattleSpectatorCameraView : MissionView
    {
        /// <summary>
        /// Static handle to the most recently constructed view. Through it, the public
        /// ReleaseControlledAgentForLocalDown can be reached from outside the mission view list.
        /// </summary>
        public static SpNativeBattleSpectatorCameraView Instance { get; private set; }

        /// <summary>
        /// These flags and the other *Logged flags are one-shot latches, so a diagnostic that would
        /// otherwise repeat on every tick is written once per view.
        /// </summary>
        private bool _initializedNativeSpectatorControl;
        private bool _installedCustomSpectatorGatherer;
        private bool _loggedReady;
        private bool _releasedAutomaticMainAgentLogged;
        private bool _focusSeedLogged;
        private bool _followSetterFailureLogged;
        /// <summary>
        /// Priming latches: once priming succeeds it is never repeated, and once it fails,
        /// friendly-PvP team alignment stays disabled for the rest of this view's life.
        /// </summary>
        private bool _friendlyPvpBattlePowerPrimed;
        private bool _friendlyPvpBattlePowerPrimeFailed;
        /// <summary>
        /// Holds the last side logged by AlignFriendlyPvpPlayerTeamForFocusedAgent, so the
        /// alignment message appears only when the side actually changes.
        /// </summary>
        private BattleSideEnum? _lastFriendlyPvpAlignedPlayerTeam;
        /// <summary>
        /// Captured from the first non-null resolved team and never overwritten. Battle-power
        /// priming uses it as the stable team.
        /// </summary>
        private Team _nativeSpectatorPlayerTeam;
        private Agent _lastFocusedAgent;
        /// <summary>
        /// The body this view has adopted as local control. It is set only in
        /// DetectNativeTakeControl and cleared by ReleaseAgentAsPresentationBody.
        /// </summary>
        private Agent _controlledAgent;
        /// <summary>
        /// A value of -1 means no cooldown was ever started. IsLocalDownRetakeCooldownActive
        /// requires a non-negative value before it compares against mission time.
        /// </summary>
        private float _localDownRetakeCooldownUntil = -1f;
        /// <summary>
        /// Starting at -1 guarantees that the first candidate count, even zero, differs and is
        /// logged.
        /// </summary>
        private int _lastCandidateCountLogged = -1;
        /// <summary>
        /// Host indices for which a controller-restore outcome was already logged. HashSet.Add
        /// returns false for a duplicate, so each host index logs once, whichever of reject, allow
        /// or failure came first. The restore itself still runs every time.
        /// </summary>
        private readonly HashSet<ushort> _focusAttachableControllerClaims = new HashSet<ushort>();
        private bool _candidateOrderFallbackLogged;
        /// <summary>
        /// Starts empty, so the first real summary never matches and is always logged.
        /// </summary>
        private string _lastCandidateOrderSummaryLogged = "";
        private bool _soakStartedLogged;
        private bool _soakWaitingForDeploymentStartLogged;
        private bool _soakCompletedLogged;
        private int _soakTakeoverAttempts;
        private float _soakNextAttemptAt = -1f;
        private float _soakNextHeartbeatAt = -1f;
        /// <summary>
        /// Bit 1 marks that a hero owned by player 0 was taken over, and bit 2 marks the same for
        /// player 1. A mask of 3 means both owners were covered.
        /// </summary>
        private int _soakHeroOwnerAttemptMask;
        private readonly Random _soakRandom = new Random();

        private const float LocalDownRetakeCooldownSec = 1.25f;
        /// <summary>
        /// With a value of 1, only the candidates immediately before and after the last followed
        /// agent in the ordered list get controller restore.
        /// </summary>
        private const int FocusCandidateAttachableWindow = 1;
        private const int SoakTakeoverAttemptLimit = 20;
        private const float SoakFirstAttemptDelaySec = 4f;
        private const float SoakAttemptIntervalMinSec = 2.5f;
        private const float SoakAttemptIntervalMaxSec = 5.5f;
        private const float SoakHeartbeatIntervalSec = 15f;
        private const float TakeoverDeniedMessageIntervalSec = 3f;
        /// <summary>
        /// Caps how many random candidates one soak attempt runs through the full
        /// control-eligibility check.
        /// </summary>
        private const int MaxRandomTakeoverSafetyChecksPerAttempt = 32;
        private float _nextTakeoverDeniedMessageAt = -1f;

        public SpNativeBattleSpectatorCameraView()
        {
            // The constructor publishes itself unconditionally, so a newer view replaces an older
            // one in Instance.
            Instance = this;
        }

        public override void OnMissionScreenFinalize()
        {
            // Clears Instance only when it still points at this view, so finalizing an older view
            // does not erase a newer one.
            if (Instance == this) Instance = null;
            base.OnMissionScreenFinalize();
        }

        public override void OnMissionScreenTick(float dt)
        {
            base.OnMissionScreenTick(dt);
            // Non-spectators and ticks without a mission screen skip all spectator logic.
            if (!CoopSession.IsSpectator || MissionScreen == null) return;

            // Any exception aborts the remaining steps of this tick only. It is logged, and the
            // next tick starts the sequence again.
            try
            {
                // Arming runs first so the player team is resolved before
                // ReleaseAutomaticSpectatorMainAgent judges the current MainAgent.
                ArmNativeSpectatorControl();
                ReleaseAutomaticSpectatorMainAgent();
                InstallCustomSpectatorGatherer();
                // During a local-down cooldown the camera, team and release steps above still run,
                // but no step below can refocus or adopt a body.
                if (IsLocalDownRetakeCooldownActive()) return;
                HandleSpectatorCompanionFocusHotkey();
                SeedInitialSpectatorFocus();
                LogFocusedAgentReadiness();
                TickSpectatorTakeoverSoak();
                DetectNativeTakeControl();
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log("[BT SPECTATOR] Native spectator control tick failed: "
                    + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Runs every tick rather than once. It undoes cheat ghost mode and camera lock each time
        /// and keeps Mission.PlayerTeam equal to the resolved team, so external changes are
        /// reverted on the next tick.
        /// </summary>
        private void ArmNativeSpectatorControl()
        {
            if (Mission == null) return;

            if (MissionScreen.IsCheatGhostMode) MissionScreen.IsCheatGhostMode = false;
            if (MissionScreen.LockCameraMovement) MissionScreen.SetCameraLockState(false);

            // Re-applied on every tick so takeover-after-death stays enabled even if something
            // else turns it off.
            Mission.SetPlayerCanTakeControlOfAnotherAgentWhenDead();
            Team resolvedPlayerTeam = ResolveSpectatorPlayerTeam();
            // Only the first resolved team is remembered. Later team changes reach
            // Mission.PlayerTeam but not _nativeSpectatorPlayerTeam.
            if (_nativeSpectatorPlayerTeam == null && resolvedPlayerTeam != null)
                _nativeSpectatorPlayerTeam = resolvedPlayerTeam;
            if (resolvedPlayerTeam != null && Mission.PlayerTeam != resolvedPlayerTeam)
                Mission.PlayerTeam = resolvedPlayerTeam;

            // Logs the armed state once, after the first successful pass.
            if (!_initializedNativeSpectatorControl)
            {
                _initializedNativeSpectatorControl = true;
                DiagnosticLog2.Log("[BT SPECTATOR] Native spectator focus/takeover armed playerTeam="
                    + (Mission.PlayerTeam?.Side.ToString() ?? "null") + " "
                    + string.Format("canTakeControl={0}", Mission.CanPlayerTakeControlOfAnotherAgentWhenDead));
            }
        }

        /// <summary>
        /// Installs the gatherer at most once per view. Nothing resets the flag, so the same
        /// delegate stays on the mission screen for the view's lifetime.
        /// </summary>
        private void InstallCustomSpectatorGatherer()
        {
            if (_installedCustomSpectatorGatherer || MissionScreen == null) return;
            MissionScreen.SetCustomAgentListToSpectateGatherer(GatherSpectatorCandidates);
            _installedCustomSpectatorGatherer = true;
            DiagnosticLog2.Log("[BT SPECTATOR] Installed custom spectator focus candidate gatherer");
        }

        /// <summary>
        /// Builds the list the mission screen cycles through when the spectator changes focus.
        /// Focus-eligible agents are first inserted in ascending host-index order, then regrouped
        /// as heroes, regulars and focus-only agents. Each is then kept only if it ends up
        /// camera-attachable. Controller restore is attempted only near the current focus, and the
        /// forced agent is always returned.
        /// </summary>
        private List<Agent> GatherSpectatorCandidates(Agent forcedAgentToInclude)
        {
            List<KeyValuePair<ushort, Agent>> candidates = new List<KeyValuePair<ushort, Agent>>();
            if (Mission != null)
            {
                foreach (Agent agent in Mission.AllAgents)
                {
                    ushort hostIndex;
                    string reason;
                    if (!IsBattleFocusEligible(agent, out hostIndex, out reason))
                        continue;
                    InsertByHostIndex(candidates, agent, hostIndex);
                }
            }

            List<KeyValuePair<ushort, Agent>> laneCandidates = BuildCompanionFirstOrderOrFallback(candidates);
            List<Agent> filtered = new List<Agent>();
            Agent lastFollowed = MissionScreen?.LastFollowedAgent;
            // Position of the last followed agent in the ordered list. It is -1 when nothing is
            // followed or the followed agent is not a candidate.
            int indexBeforeLastFollowed = FindEligibleIndex(laneCandidates, lastFollowed);
            bool keepLastFollowedAttachable = lastFollowed != null;
            for (int i = 0; i < laneCandidates.Count; i++)
            {
                Agent agent = laneCandidates[i].Value;
                // Example with the last followed agent at index 4: the agents at indices 3, 4 and
                // 5 get restore. When nothing is followed, restore applies to each candidate in
                // turn until the first one succeeds, because that success flips
                // keepLastFollowedAttachable. When the followed agent is not in the list, only the
                // forced agent and the followed agent qualify.
                bool keepAttachable = agent == forcedAgentToInclude
                    || agent == lastFollowed
                    || (indexBeforeLastFollowed >= 0
                        ? Math.Abs(i - indexBeforeLastFollowed) <= FocusCandidateAttachableWindow
                        : (lastFollowed == null && !keepLastFollowedAttachable));
                ushort hostIndex;
                // Agents without restore permission are still listed if they are already
                // camera-attachable. Restore only widens the set.
                if (TryPrepareSpectatorFocusCandidate(agent, out hostIndex, keepAttachable))
                {
                    filtered.Add(agent);
                    if (lastFollowed == null && keepAttachable)
                        keepLastFollowedAttachable = true;
                }
            }

            // The forced agent is appended at the end even when it failed eligibility, so the
            // screen's own requested target is never dropped.
            if (forcedAgentToInclude != null && !filtered.Contains(forcedAgentToInclude))
                filtered.Add(forcedAgentToInclude);

            if (filtered.Count != _lastCandidateCountLogged)
            {
                _lastCandidateCountLogged = filtered.Count;
                DiagnosticLog2.Log(string.Format("[BT SPECTATOR] Focus candidate list count={0}", filtered.Count));
            }

            return filtered;
        }

        /// <summary>
        /// Regroups the host-ordered candidates into buckets: controllable heroes, then
        /// controllable regulars, then focus-only agents. Inside a bucket they are ordered by host
        /// index. If any step throws, the input list is returned unchanged and the failure is
        /// logged once per view.
        /// </summary>
        private List<KeyValuePair<ushort, Agent>> BuildCompanionFirstOrderOrFallback(
            List<KeyValuePair<ushort, Agent>> legacyHostIndexOrder)
        {
            try
            {
                List<Diagnostics2> ordered =
                    new List<Diagnostics2>(legacyHostIndexOrder.Count);
                int heroCount = 0;
                int regularCount = 0;
                int focusOnlyCount = 0;

                for (int i = 0; i < legacyHostIndexOrder.Count; i++)
                {
                    KeyValuePair<ushort, Agent> candidate = legacyHostIndexOrder[i];
                    // Bucket 0 counts as a hero, bucket 1 as a regular, and any other value as
                    // focus-only. These are the same three values GetSpectatorCandidateOrderBucket
                    // returns.
                    int bucket = GetSpectatorCandidateOrderBucket(candidate.Value);
                    ordered.Add(new Diagnostics2(candidate, bucket));
                    if (bucket == 0) heroCount++;
                    else if (bucket == 1) regularCount++;
                    else focusOnlyCount++;
                }

                // List.Sort is not stable, but the comparer breaks bucket ties on host index,
                // which is the key the input was sorted by.
                ordered.Sort(CompareSpectatorCandidateOrderEntries);

                // The ordered list must keep the exact candidate set of the host-index order.
                if (ordered.Count != legacyHostIndexOrder.Count)
                    throw new InvalidOperationException("candidate count changed during ordering");

                List<KeyValuePair<ushort, Agent>> result =
                    new List<KeyValuePair<ushort, Agent>>(ordered.Count);
                for (int i = 0; i < ordered.Count; i++)
                    result.Add(ordered[i].Candidate);

                LogCompanionFirstOrderSummary(heroCount, regularCount, focusOnlyCount, result.Count);
                return result;
            }
            catch (Exception ex)
            {
                if (!_candidateOrderFallbackLogged)
                {
                    DiagnosticLog2.Log("[BT SPECTATOR] Companion-first focus ordering failed; falling back to host-index order"
                        + " error=" + ex.GetType().Name + ": " + ex.Message);
                    _candidateOrderFallbackLogged = true;
                }
                // On failure the caller still gets a usable list in plain ascending host-index
                // order.
                return legacyHostIndexOrder;
            }
        }

        /// <summary>
        /// Returns 0 for a hero that passes the cheap ordering check and 1 for a non-hero that
        /// passes it. It returns 2 for everything else, including a missing agent or a missing
        /// client behavior. For example, a hero failing the cheap check falls to 2, behind every
        /// controllable regular.
        /// </summary>
        private int GetSpectatorCandidateOrderBucket(Agent agent)
        {
            if (SpNativeBattleClientMissionBehavior.Instance == null || agent == null)
                return 2;

            ushort hostIndex;
            string reason;
            if (agent.Character?.IsHero == true)
            {
                // Heroes that pass the cheap ordering check rank first.
                return IsBattleLocalControlOrderingEligibleCheap(agent, out hostIndex, out reason)
                    ? 0
                    : 2;
            }

            if (!IsBattleLocalControlOrderingEligibleCheap(agent, out hostIndex, out reason))
                return 2;

            // Non-hero candidates that pass the cheap ordering check follow the heroes.
            return 1;
        }

        /// <summary>
        /// Sorts by bucket first, then by host index. For example, (bucket 1, host 3) sorts before
        /// (bucket 2, host 1), and (bucket 0, host 9) sorts after (bucket 0, host 4).
        /// </summary>
        private static int CompareSpectatorCandidateOrderEntries(Diagnostics2 left, Diagnostics2 right)
        {
            int bucketCompare = left.Bucket.CompareTo(right.Bucket);
            if (bucketCompare != 0) return bucketCompare;
            return left.Candidate.Key.CompareTo(right.Candidate.Key);
        }

        /// <summary>
        /// Formats the bucket counts into one string and logs it only when it differs from the
        /// previous summary. The gatherer can run often, and this avoids a log line on every call.
        /// </summary>
        private void LogCompanionFirstOrderSummary(
            int controllableHeroCount,
            int controllableRegularCount,
            int focusOnlyCount,
            int totalCount)
        {
            string summary = string.Format("controllableHeroes={0} ", controllableHeroCount)
                + string.Format("regulars={0} ", controllableRegularCount)
                + string.Format("focusOnly={0} ", focusOnlyCount)
                + string.Format("total={0}", totalCount);

            if (string.Equals(summary, _lastCandidateOrderSummaryLogged, StringComparison.Ordinal))
                return;

            _lastCandidateOrderSummaryLogged = summary;
            DiagnosticLog2.Log("[BT SPECTATOR] Focus candidate companion-first order " + summary);
        }

        /// <summary>
        /// Runs every tick. If the current follow target is active and can be prepared, it is kept;
        /// preparation may restore its controller. Otherwise focus moves to the candidate with the
        /// lowest host index, so focus also recovers after the followed agent dies or is cleared.
        /// </summary>
        private void SeedInitialSpectatorFocus()
        {
            if (MissionScreen == null || Mission == null) return;
            Agent current = MissionScreen.LastFollowedAgent;
            ushort currentHostIndex;
            if (current != null
                && current.IsActive()
                && TryPrepareSpectatorFocusCandidate(current, out currentHostIndex))
            {
                return;
            }

            // No candidate leaves focus as it is. The next tick tries again.
            Agent candidate = FindFirstSpectatorFocusCandidate();
            if (candidate == null) return;

            SetSpectatorFollowAgent(candidate);

            // Only the first seed is logged. Later reseeds are silent.
            if (!_focusSeedLogged)
            {
                ushort hostIndex = 0;
                bool hasHost = SpNativeBattleClientMissionBehavior.Instance?
                    .TryGetHostIndexForAgent(candidate, out hostIndex) ?? false;
                DiagnosticLog2.Log(string.Format("[BT SPECTATOR] Seeded initial focus candidate localIdx={0} ",
                    candidate.Index)
                    + "hostIdx="
                    + (hasHost ? hostIndex.ToString() : "unknown")
                    + " team="
                    + (candidate.Team?.Side.ToString() ?? "null")
                    + " char="
                    + (candidate.Character?.StringId ?? "?"));
                _focusSeedLogged = true;
            }
        }

        /// <summary>
        /// Returns the preparable agent with the smallest host index. Each preparation call runs
        /// with controller restore enabled, so a scan may switch several None-controlled eligible
        /// agents to AI. On equal host indices the agent met first in AllAgents wins, because the
        /// comparison is strict.
        /// </summary>
        private Agent FindFirstSpectatorFocusCandidate()
        {
            if (Mission == null) return null;

            Agent first = null;
            ushort firstHostIndex = ushort.MaxValue;
            foreach (Agent agent in Mission.AllAgents)
            {
                ushort hostIndex;
                if (!TryPrepareSpectatorFocusCandidate(agent, out hostIndex))
                    continue;

                if (first == null || hostIndex < firstHostIndex)
                {
                    first = agent;
                    firstHostIndex = hostIndex;
                }
            }
            return first;
        }

        /// <summary>
        /// Aligns the friendly-PvP team before following, then asks the screen to follow the
        /// candidate. It also sets LastFollowedAgent through reflection, which allows a non-public
        /// setter, so every other step of this class reads the new target immediately. A missing
        /// setter or a thrown exception is logged once and otherwise ignored.
        /// </summary>
        private void SetSpectatorFollowAgent(Agent candidate)
        {
            AlignFriendlyPvpPlayerTeamForFocusedAgent(candidate, "seed-follow");
            MissionScreen.SetAgentToFollow(candidate);
            try
            {
                PropertyInfo property = MissionScreen.GetType().GetProperty(
                    "LastFollowedAgent",
                    BindingFlags.Instance | BindingFlags.Public);
                MethodInfo setter = property?.GetSetMethod(true);
                if (setter == null)
                {
                    LogFollowSetterFailure("setter-missing");
                    return;
                }
                setter.Invoke(MissionScreen, new object[] { candidate });
            }
            catch (Exception ex)
            {
                LogFollowSetterFailure(ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Pressing C cycles focus through eligible companion heroes. It is ignored while any body
        /// is under local or native control, so the hotkey only moves the camera and never switches
        /// a controlled body.
        /// </summary>
        private void HandleSpectatorCompanionFocusHotkey()
        {
            if (Mission == null || MissionScreen == null) return;
            if (!Input.IsKeyPressed(InputKey.C)) return;
            if (Mission.MainAgent != null || _controlledAgent != null) return;

            Agent candidate = FindNextSpectatorCompanionFocusCandidate();
            if (candidate == null) return;

            SetSpectatorFollowAgent(candidate);

            ushort hostIndex = 0;
            bool hasHost = SpNativeBattleClientMissionBehavior.Instance?
                .TryGetHostIndexForAgent(candidate, out hostIndex) ?? false;
            DiagnosticLog2.Log("[BT SPECTATOR] Companion focus hotkey selected "
                + string.Format("localIdx={0} hostIdx={1} ",
                    candidate.Index,
                    hasHost ? hostIndex.ToString() : "unknown")
                + "team="
                + (candidate.Team?.Side.ToString() ?? "null")
                + " char="
                + (candidate.Character?.StringId ?? "?"));
        }

        /// <summary>
        /// Sorts hotkey-eligible heroes by host index and returns the one after the current focus,
        /// wrapping at the end. For example, with hosts 3, 7 and 12 and focus on 12, the index is
        /// (2+1)%3=0, which selects host 3. If the current focus is not in the list, the first
        /// entry is returned.
        /// </summary>
        private Agent FindNextSpectatorCompanionFocusCandidate()
        {
            if (Mission == null || MissionScreen == null) return null;

            List<KeyValuePair<ushort, Agent>> candidates = new List<KeyValuePair<ushort, Agent>>();
            foreach (Agent agent in Mission.AllAgents)
            {
                ushort hostIndex;
                if (!IsSpectatorCompanionFocusHotkeyCandidate(agent, out hostIndex))
                    continue;
                InsertByHostIndex(candidates, agent, hostIndex);
            }

            if (candidates.Count == 0) return null;
            int current = FindEligibleIndex(candidates, MissionScreen.LastFollowedAgent);
            int targetIndex = current >= 0 ? (current + 1) % candidates.Count : 0;
            return candidates[targetIndex].Value;
        }

        /// <summary>
        /// Checks in increasing cost: hero, cheap ordering eligibility, focus preparation (which
        /// may restore the controller), then full control eligibility. Each check overwrites
        /// hostIndex, so the value returned comes from the last check reached.
        /// </summary>
        private bool IsSpectatorCompanionFocusHotkeyCandidate(Agent agent, out ushort hostIndex)
        {
            hostIndex = 0;
            if (agent == null || agent.Character?.IsHero != true) return false;
            string reason;
            if (!IsBattleLocalControlOrderingEligibleCheap(agent, out hostIndex, out reason))
                return false;
            if (!TryPrepareSpectatorFocusCandidate(agent, out hostIndex))
                return false;

            return IsBattleLocalControlEligible(agent, out hostIndex, out reason);
        }
        /// <summary>
        /// Test-only soak run, enabled by CoopSession.TestSpectatorTakeoverSoak. After deployment
        /// ends it makes up to SoakTakeoverAttemptLimit takeover attempts on random eligible bodies
        /// at random intervals. It logs every outcome and a heartbeat, so a long run can be
        /// followed from the log alone.
        /// </summary>
        private void TickSpectatorTakeoverSoak()
        {
            if (!CoopSession.TestSpectatorTakeoverSoak || Mission == null || MissionScreen == null)
                return;

            float missionTime = Mission.CurrentTime;
            // Timers are not started during deployment, so the first attempt is measured from the
            // end of deployment, not from mission start.
            if (Mission.Mode == MissionMode.Deployment)
            {
                if (!_soakWaitingForDeploymentStartLogged)
                {
                    _soakWaitingForDeploymentStartLogged = true;
                    DiagnosticLog2.Log("[BT SPECTATOR SOAK] waiting-for-deployment-start suite="
                        + CoopSession.TestSuiteName + " "
                        + string.Format("missionTime={0:F1}", missionTime));
                }
                return;
            }

            // On the first tick after deployment, the first attempt is scheduled 4 seconds later
            // and the first heartbeat 15 seconds later.
            if (!_soakStartedLogged)
            {
                _soakStartedLogged = true;
                _soakNextAttemptAt = missionTime + SoakFirstAttemptDelaySec;
                _soakNextHeartbeatAt = missionTime + SoakHeartbeatIntervalSec;
                DiagnosticLog2.Log("[BT SPECTATOR SOAK] start suite="
                    + CoopSession.TestSuiteName + " "
                    + string.Format("attemptLimit={0} firstDelay={1:F1}s",
                        SoakTakeoverAttemptLimit, SoakFirstAttemptDelaySec));
            }

            if (missionTime >= _soakNextHeartbeatAt)
            {
                Agent mainAgent = Mission.MainAgent;
                DiagnosticLog2.Log("[BT SPECTATOR SOAK] heartbeat attempts="
                    + string.Format("{0}/{1} ", _soakTakeoverAttempts, SoakTakeoverAttemptLimit)
                    + "controlledLocalIdx="
                    + (mainAgent != null ? mainAgent.Index.ToString() : "none")
                    + " "
                    + string.Format("controlledActive={0} ",
                        mainAgent != null && mainAgent.IsActive() ? 1 : 0)
                    + string.Format("missionTime={0:F1}", missionTime));
                _soakNextHeartbeatAt = missionTime + SoakHeartbeatIntervalSec;
            }

            // Once the limit is reached, only heartbeats continue. The completion line is logged
            // once.
            if (_soakTakeoverAttempts >= SoakTakeoverAttemptLimit)
            {
                if (!_soakCompletedLogged)
                {
                    _soakCompletedLogged = true;
                    DiagnosticLog2.Log(string.Format("[BT SPECTATOR SOAK] attempts-complete attempts={0} ",
                        _soakTakeoverAttempts)
                        + string.Format("missionTime={0:F1}", missionTime));
                }
                return;
            }

            // The cooldown check here is repeated from the tick, so it also holds if this method
            // is reached another way.
            if (missionTime < _soakNextAttemptAt || IsLocalDownRetakeCooldownActive())
                return;

            Agent candidate = FindRandomSpectatorControlCandidate();
            // The counter and the next time are advanced before any check. Attempts with no
            // candidate, an unattachable candidate or a rejected candidate still use up the budget
            // of 20.
            _soakTakeoverAttempts++;
            _soakNextAttemptAt = missionTime + NextSoakAttemptDelay();

            if (candidate == null)
            {
                DiagnosticLog2.Log(string.Format("[BT SPECTATOR SOAK] attempt={0} no-eligible-candidate ",
                    _soakTakeoverAttempts)
                    + string.Format("missionTime={0:F1}", missionTime));
                return;
            }

            // A previously adopted body is handed back before focus moves, so two bodies are never
            // held at once.
            if (_controlledAgent != null && _controlledAgent != candidate)
                ReleaseAgentAsPresentationBody(_controlledAgent, "soak-switch-candidate", true);

            ushort hostIndex = 0;
            if (!TryPrepareSpectatorFocusCandidate(candidate, out hostIndex, true))
            {
                DiagnosticLog2.Log(string.Format("[BT SPECTATOR SOAK] attempt={0} candidate-not-attachable ",
                    _soakTakeoverAttempts)
                    + string.Format("localIdx={0} missionTime={1:F1}",
                        candidate.Index, missionTime));
                return;
            }

            SetSpectatorFollowAgent(candidate);
            AlignFriendlyPvpPlayerTeamForFocusedAgent(candidate, "soak-takeover");
            string reason;
            // Rejections are logged and shown to the player through the throttled denied message.
            // The native takeover is not invoked.
            if (!IsBattleLocalControlEligible(candidate, out hostIndex, out reason))
            {
                DiagnosticLog2.Log(string.Format("[BT SPECTATOR SOAK] attempt={0} takeover-preflight-rejected ",
                    _soakTakeoverAttempts)
                    + string.Format("localIdx={0} hostIdx={1} reason={2}",
                        candidate.Index, hostIndex, reason));
                ShowTakeoverDeniedMessage(candidate, hostIndex, reason);
                return;
            }

            bool canTake = Mission.CanTakeControlOfAgent(candidate);
            byte ownerPlayerId = 0;
            // An owner or controller id that cannot be resolved is logged as byte.MaxValue.
            byte owner = SpNativeBattleClientMissionBehavior.Instance?
                .TryGetOwnerPlayerIdForAgent(candidate, out ownerPlayerId) == true
                ? ownerPlayerId
                : byte.MaxValue;
            byte controlPlayerId = 0;
            byte controllingPlayerId = SpNativeBattleClientMissionBehavior.Instance?
                .TryGetControllingPlayerIdForAgent(candidate, out controlPlayerId) == true
                ? controlPlayerId
                : byte.MaxValue;
            DiagnosticLog2.Log(string.Format("[BT SPECTATOR SOAK] attempt={0} focus ", _soakTakeoverAttempts)
                + string.Format("localIdx={0} hostIdx={1} owner={2} ctrl={3} hero={4} ",
                    candidate.Index, hostIndex, owner, controllingPlayerId,
                    candidate.Character?.IsHero ?? false)
                + string.Format("team={0} controller={1} ",
                    candidate.Team?.Side.ToString() ?? "null", candidate.Controller)
                + string.Format("canTakeControl={0}", canTake));
            if (!canTake)
                return;

            try
            {
                // The owner is marked as tested only after the takeover call returns without
                // throwing. A failed call leaves that owner eligible for the hero preference.
                Mission.TakeControlOfAgent(candidate);
                MarkSoakHeroOwnerAttempted(candidate);
                DiagnosticLog2.Log(string.Format("[BT SPECTATOR SOAK] attempt={0} takeover-button-invoked ",
                    _soakTakeoverAttempts)
                    + string.Format("localIdx={0} hostIdx={1} owner={2} ctrl={3} hero={4}",
                        candidate.Index, hostIndex, owner, controllingPlayerId,
                        candidate.Character?.IsHero ?? false));
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log(string.Format("[BT SPECTATOR SOAK] attempt={0} takeover-button-failed ",
                    _soakTakeoverAttempts)
                    + string.Format("localIdx={0}: {1}: {2}",
                        candidate.Index, ex.GetType().Name, ex.Message));
            }
        }

        /// <summary>
        /// Collects agents that pass both focus eligibility and the cheap ordering check. Heroes
        /// whose owner has not yet been tested are tried first, so both owners' heroes get
        /// exercised early. If none of them passes the full check, any collected agent is sampled
        /// instead.
        /// </summary>
        private Agent FindRandomSpectatorControlCandidate()
        {
            if (Mission == null) return null;

            List<Agent> ordering = new List<Agent>();
            List<Agent> heroOwnerOrdering = new List<Agent>();
            foreach (Agent agent in Mission.AllAgents)
            {
                ushort orderingHostIndex;
                string orderingReason;
                if (!IsBattleFocusEligible(agent, out orderingHostIndex, out orderingReason))
                    continue;

                if (!IsBattleLocalControlOrderingEligibleCheap(agent, out orderingHostIndex, out orderingReason))
                    continue;

                ordering.Add(agent);
                if (IsUntestedSoakHeroOwnerCandidate(agent))
                    heroOwnerOrdering.Add(agent);
            }

            // heroOwnerOrdering is a separate list, so draining it in the picker leaves those
            // heroes still present in ordering for the fallback.
            if (heroOwnerOrdering.Count > 0
                && TryPickRandomSpectatorControlCandidate(heroOwnerOrdering, out Agent selectedHeroOwner))
                return selectedHeroOwner;

            if (ordering.Count == 0) return null;

            if (!TryPickRandomSpectatorControlCandidate(ordering, out Agent selected))
                return null;

            return selected;
        }

        /// <summary>
        /// Samples candidates without replacement by swapping the chosen entry with the last one
        /// and removing it, which mutates the caller's list. At most min(32, count) entries are
        /// tested. For example, 50 candidates allow 32 checks, while 5 candidates allow all 5 to be
        /// checked.
        /// </summary>
        private bool TryPickRandomSpectatorControlCandidate(List<Agent> candidates, out Agent selected)
        {
            selected = null;
            int safetyChecks = Math.Min(MaxRandomTakeoverSafetyChecksPerAttempt, candidates.Count);
            while (safetyChecks-- > 0 && candidates.Count > 0)
            {
                int index = _soakRandom.Next(candidates.Count);
                Agent candidate = candidates[index];
                candidates[index] = candidates[candidates.Count - 1];
                candidates.RemoveAt(candidates.Count - 1);

                ushort hostIndex;
                string reason;
                if (IsBattleLocalControlEligible(candidate, out hostIndex, out reason))
                {
                    selected = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Maps owner 0 to bit 1 and owner 1 to bit 2. Any other owner id maps to 0 and is never
        /// considered untested.
        /// </summary>
        private bool IsUntestedSoakHeroOwnerCandidate(Agent agent)
        {
            if (agent == null || agent.Character?.IsHero != true) return false;
            byte ownerPlayerId = 0;
            if (SpNativeBattleClientMissionBehavior.Instance?.TryGetOwnerPlayerIdForAgent(agent, out ownerPlayerId) != true)
                return false;
            int ownerMask = ownerPlayerId == 0 ? 1 : (ownerPlayerId == 1 ? 2 : 0);
            return ownerMask != 0 && (_soakHeroOwnerAttemptMask & ownerMask) == 0;
        }

        private void MarkSoakHeroOwnerAttempted(Agent agent)
        {
            if (agent == null || agent.Character?.IsHero != true) return;
            byte ownerPlayerId = 0;
            if (SpNativeBattleClientMissionBehavior.Instance?.TryGetOwnerPlayerIdForAgent(agent, out ownerPlayerId) != true)
                return;
            if (ownerPlayerId == 0) _soakHeroOwnerAttemptMask |= 1;
            else if (ownerPlayerId == 1) _soakHeroOwnerAttemptMask |= 2;
        }

        /// <summary>
        /// Produces a uniform delay in [2.5, 5.5) seconds. For example, NextDouble of 0.5 gives 2.5
        /// + 0.5 × 3.0 = 4.0 seconds.
        /// </summary>
        private float NextSoakAttemptDelay()
        {
            const double range = SoakAttemptIntervalMaxSec - SoakAttemptIntervalMinSec;
            return SoakAttemptIntervalMinSec + (float)(_soakRandom.NextDouble() * range);
        }

        private void LogFollowSetterFailure(string reason)
        {
            if (_followSetterFailureLogged) return;
            DiagnosticLog2.Log("[BT SPECTATOR] Failed to force spectator focus setter: " + reason);
            _followSetterFailureLogged = true;
        }

        /// <summary>
        /// The two-argument overload always allows controller restore.
        /// </summary>
        private bool TryPrepareSpectatorFocusCandidate(Agent agent, out ushort hostIndex)
        {
            return TryPrepareSpectatorFocusCandidate(agent, out hostIndex, true);
        }

        /// <summary>
        /// hostIndex comes from focus eligibility. The result is whether the agent can take the
        /// camera once the optional restore has run. An agent that is eligible but not attachable
        /// returns false.
        /// </summary>
        private bool TryPrepareSpectatorFocusCandidate(Agent agent, out ushort hostIndex, bool allowControllerRestore)
        {
            hostIndex = 0;
            if (agent == null) return false;

            string reason;
            if (!IsBattleFocusEligible(agent, out hostIndex, out reason))
                return false;

            if (allowControllerRestore)
                EnsureSpectatorFocusAttachable(agent, hostIndex);
            return agent.IsCameraAttachable();
        }

        /// <summary>
        /// Acts only on active agents whose controller is None. When the client behavior's
        /// formation safety check rejects the agent, it stays None. Otherwise the agent is given
        /// the AI controller and unpaused, presumably so the camera can attach to it. A missing
        /// behavior skips the safety check and allows the restore.
        /// </summary>
        private void EnsureSpectatorFocusAttachable(Agent agent, ushort hostIndex)
        {
            if (agent == null || !agent.IsActive() || agent.Controller != AgentControllerType.None) return;

            SpNativeBattleClientMissionBehavior behavior = SpNativeBattleClientMissionBehavior.Instance;
            string safetyResult;
            string safetyDetail;
            if (behavior != null
                && !behavior.TryValidateSpectatorTakeoverFormationSafety(
                    agent,
                    hostIndex,
                    false,
                    out safetyResult,
                    out safetyDetail))
            {
                if (_focusAttachableControllerClaims.Add(hostIndex))
                    DiagnosticLog2.Log("[BT SPECTATOR CONTROL] focus-controller-restore result=reject "
                        + string.Format("localIdx={0} hostIdx={1} reason={2} detail={3}",
                            agent.Index, hostIndex, safetyResult, safetyDetail));
                return;
            }

            try
            {
                agent.Controller = AgentControllerType.AI;
                agent.SetIsAIPaused(false);
                if (_focusAttachableControllerClaims.Add(hostIndex))
                    DiagnosticLog2.Log("[BT SPECTATOR CONTROL] focus-controller-restore result=allow "
                        + string.Format("localIdx={0} hostIdx={1} ", agent.Index, hostIndex)
                        + "team=" + (agent.Team?.Side.ToString() ?? "null")
                        + " char=" + (agent.Character?.StringId ?? "?"));
            }
            catch (Exception ex)
            {
                if (_focusAttachableControllerClaims.Add(hostIndex))
                    DiagnosticLog2.Log("[BT SPECTATOR] Failed to restore focus candidate controller "
                        + string.Format("localIdx={0} hostIdx={1}: {2}: {3}",
                            agent.Index, hostIndex, ex.GetType().Name, ex.Message));
            }
        }

        /// <summary>
        /// Insertion keeps the list in ascending key order. A key equal to an existing one goes
        /// after it, so equal keys keep arrival order. For example, inserting 5 into [2, 5, 9]
        /// gives [2, 5, 5, 9]. Each insertion is a linear scan.
        /// </summary>
        private static void InsertByHostIndex(List<KeyValuePair<ushort, Agent>> candidates,
            Agent agent, ushort hostIndex)
        {
            for (int i = 0; i < candidates.Count; i++)
            {
                if (hostIndex < candidates[i].Key)
                {
                    candidates.Insert(i, new KeyValuePair<ushort, Agent>(hostIndex, agent));
                    return;
                }
            }
            candidates.Add(new KeyValuePair<ushort, Agent>(hostIndex, agent));
        }

        /// <summary>
        /// Matches by reference and returns -1 for a null or absent agent.
        /// </summary>
        private static int FindEligibleIndex(List<KeyValuePair<ushort, Agent>> candidates, Agent agent)
        {
            if (agent == null) return -1;
            for (int i = 0; i < candidates.Count; i++)
            {
                if (candidates[i].Value == agent) return i;
            }
            return -1;
        }

        /// <summary>
        /// Resolves the team in order of precedence: the active adopted body's team, then the
        /// current PlayerTeam, then the team of the first active human from the main party or a
        /// ghost party. The last fallback is the first active human's team. Mounts and non-humans
        /// are skipped.
        /// </summary>
        private Team ResolveSpectatorPlayerTeam()
        {
            if (Mission == null) return null;
            if (_controlledAgent != null && _controlledAgent.IsActive() && _controlledAgent.Team != null)
                return _controlledAgent.Team;
            if (Mission.PlayerTeam != null) return Mission.PlayerTeam;

            Team firstNonNullHumanTeam = null;
            foreach (Agent agent in Mission.AllAgents)
            {
                if (agent == null || !agent.IsActive() || agent.IsMount) continue;
                if (!agent.IsHuman || agent.Team == null) continue;
                if (firstNonNullHumanTeam == null) firstNonNullHumanTeam = agent.Team;

                // The party comes from the agent's origin combatant. Agents whose combatant is not
                // a PartyBase give a null party and an empty id, so only the main-party test can
                // match them.
                MobileParty party = (agent.Origin?.BattleCombatant as PartyBase)?.MobileParty;
                string partyStringId = party?.StringId ?? "";
                if (party == MobileParty.MainParty || (!string.IsNullOrEmpty(partyStringId)
                    && CoopSession.GhostPartyIds.Contains(partyStringId)))
                    return agent.Team;
            }
            return firstNonNullHumanTeam;
        }

        /// <summary>
        /// Logs once per change of the followed agent, including a change to null. As a side effect
        /// it also runs friendly-PvP team alignment for a newly followed agent.
        /// </summary>
        private void LogFocusedAgentReadiness()
        {
            if (Mission == null) return;
            Agent focused = MissionScreen.LastFollowedAgent;
            if (focused == _lastFocusedAgent && _loggedReady) return;

            _lastFocusedAgent = focused;
            _loggedReady = true;

            if (focused == null)
            {
                DiagnosticLog2.Log("[BT SPECTATOR] Focus readiness: no followed agent playerTeam="
                    + (Mission.PlayerTeam?.Side.ToString() ?? "null"));
                return;
            }

            AlignFriendlyPvpPlayerTeamForFocusedAgent(focused, "readiness");
            bool canTake = Mission.CanTakeControlOfAgent(focused);
            ushort hostIndex = 0;
            bool hasHostIndex = SpNativeBattleClientMissionBehavior.Instance?
                .TryGetHostIndexForAgent(focused, out hostIndex) ?? false;

            DiagnosticLog2.Log(string.Format("[BT SPECTATOR] Focus readiness: followedLocalIdx={0} ",
                focused.Index)
                + "hostIdx="
                + (hasHostIndex ? hostIndex.ToString() : "unknown")
                + " "
                + "team="
                + (focused.Team?.Side.ToString() ?? "null")
                + " "
                + "controller="
                + focused.Controller
                + " "
                + "active="
                + focused.IsActive()
                + " "
                + "human="
                + focused.IsHuman
                + " "
                + "hero="
                + focused.Character?.IsHero
                + " "
                + string.Format("health={0:F2} ",
                    focused.HealthLimit > 0f ? focused.Health / focused.HealthLimit : 0f)
                + string.Format("canTakeControl={0}", canTake));
        }

        /// <summary>
        /// First drops the adopted body if it is inactive, no longer MainAgent, no longer
        /// player-controlled, or down. A followed agent with the Player controller is then treated
        /// as a native takeover. It is adopted if eligible and released as a presentation body if
        /// not.
        /// </summary>
        private void DetectNativeTakeControl()
        {
            if (Mission == null) return;

            if (_controlledAgent != null
                && (!_controlledAgent.IsActive()
                    || Mission.MainAgent != _controlledAgent
                    || _controlledAgent.Controller != AgentControllerType.Player
                    || IsDownOrDead(_controlledAgent)))
            {
                ReleaseAgentAsPresentationBody(_controlledAgent, "inactive-or-released-control", true);
            }

            Agent followed = MissionScreen.LastFollowedAgent;
            if (followed == null || !followed.IsActive()
                || followed.Controller != AgentControllerType.Player) return;

            ushort hostIndex = 0;
            string reason = "";
            // The cheaper continuation rule applies only to the body already adopted. Any other
            // player-controlled focus must pass acquisition eligibility, whose hostIndex and
            // reason then feed the release or adoption below.
            bool continuationEligible = _controlledAgent == followed
                && IsBattleLocalControlContinuationEligible(followed, out hostIndex, out reason);
            bool acquisitionEligible = !continuationEligible
                && IsBattleLocalControlAcquisitionEligible(followed, out hostIndex, out reason);
            if (!continuationEligible && !acquisitionEligible)
            {
                ReleaseAgentAsPresentationBody(followed, reason);
                return;
            }

            // An already adopted body that is still MainAgent needs no further work this tick.
            if (_controlledAgent == followed && Mission.MainAgent == followed)
                return;

            SpNativeBattleClientMissionBehavior behavior =
                SpNativeBattleClientMissionBehavior.Instance;
            // When control moves to a new body, the previous one is forgotten in the client
            // behavior first, so the behavior is not left tracking two bodies.
            if (_controlledAgent != null && _controlledAgent != followed)
                behavior?.ForgetSpectatorBattleControlBody(_controlledAgent, "switch-control");
            if (IsLocalDownRetakeCooldownActive()) return;

            _controlledAgent = followed;
            behavior?.RememberSpectatorBattleControlBody(followed, hostIndex);
            // PlayerTeam follows the adopted body, so team-relative native logic treats its side
            // as the player's.
            if (followed.Team != null && Mission.PlayerTeam != followed.Team)
                Mission.PlayerTeam = followed.Team;
            if (Mission.MainAgent != followed) Mission.MainAgent = followed;
            MissionScreen.IsCheatGhostMode = false;
            if (MissionScreen.LockCameraMovement) MissionScreen.SetCameraLockState(false);

            DiagnosticLog2.Log("[BT SPECTATOR] Native Take Control activated battle-local body "
                + string.Format("localIdx={0} hostIdx={1} ", followed.Index, hostIndex)
                + "team="
                + (followed.Team?.Side.ToString() ?? "null")
                + " char="
                + (followed.Character?.StringId ?? "?")
                + "; presentationDamageAndMountSync=enabled ordersAndResults=blocked");
            SpNativeFormProbe.LogAgentEvent("spectator-control-acquire", followed, hostIndex,
                $"continuation={(continuationEligible ? 1 : 0)} acquisition={(acquisitionEligible ? 1 : 0)} reason={reason}");
        }
        /// <summary>
        /// Shows the denied reason text from the client behavior at most once every 3 seconds of
        /// mission time. The log line is written only when the message is actually shown.
        /// </summary>
        private void ShowTakeoverDeniedMessage(Agent agent, ushort hostIndex, string reason)
        {
            SpNativeBattleClientMissionBehavior behavior =
                SpNativeBattleClientMissionBehavior.Instance;
            if (behavior == null || Mission == null) return;
            float missionTime = Mission.CurrentTime;
            if (missionTime < _nextTakeoverDeniedMessageAt) return;
            _nextTakeoverDeniedMessageAt = missionTime + TakeoverDeniedMessageIntervalSec;
            string message = behavior.BuildSpectatorTakeoverDeniedMessage(reason);
            InformationManager.DisplayMessage(new InformationMessage(
                message, new Color(1f, 0.85f, 0.35f, 1f)));
            DiagnosticLog2.Log($"[BT SPECTATOR CONTROL] takeover-denied-message localIdx={agent.Index} "
                + $"hostIdx={hostIndex} reason={reason} message=\"{message}\"");
        }

        /// <summary>
        /// Releases any MainAgent this view has not adopted, unless it is the followed agent and
        /// passes acquisition eligibility, or it passes full control eligibility. Such an agent is
        /// kept so DetectNativeTakeControl can adopt it later in the same tick.
        /// </summary>
        private void ReleaseAutomaticSpectatorMainAgent()
        {
            if (Mission == null) return;
            Agent current = Mission.MainAgent;
            if (current == null || current == _controlledAgent) return;

            ushort continuationHostIndex;
            string continuationReason;
            if (current == MissionScreen.LastFollowedAgent
                && IsBattleLocalControlAcquisitionEligible(current, out continuationHostIndex, out continuationReason))
                return;
            if (IsBattleLocalControlEligible(current, out continuationHostIndex, out continuationReason))
                return;
            ReleaseAgentAsPresentationBody(current, "automatic-main-agent");
        }

        /// <summary>
        /// This wrapper and the four below share one pattern: delegate to the matching client
        /// behavior check, or return false with reason "no-client-behavior" when no behavior
        /// instance exists.
        /// </summary>
        private bool IsBattleLocalControlEligible(Agent agent, out ushort hostIndex, out string reason)
        {
            hostIndex = 0;
            reason = "";
            SpNativeBattleClientMissionBehavior behavior =
                SpNativeBattleClientMissionBehavior.Instance;
            if (behavior != null)
                return behavior.IsSpectatorBattleControlEligible(agent, out hostIndex, out reason);
            reason = "no-client-behavior";
            return false;
        }

        private bool IsBattleLocalControlOrderingEligibleCheap(Agent agent, out ushort hostIndex, out string reason)
        {
            hostIndex = 0;
            reason = "";
            SpNativeBattleClientMissionBehavior behavior =
                SpNativeBattleClientMissionBehavior.Instance;
            if (behavior != null)
                return behavior.IsSpectatorBattleControlOrderingEligibleCheap(agent, out hostIndex, out reason);
            reason = "no-client-behavior";
            return false;
        }

        /// <summary>
        /// Focus eligibility is the widest of these checks. Every gatherer, seed and soak path
        /// starts with it.
        /// </summary>
        private bool IsBattleFocusEligible(Agent agent, out ushort hostIndex, out string reason)
        {
            hostIndex = 0;
            reason = "";
            SpNativeBattleClientMissionBehavior behavior =
                SpNativeBattleClientMissionBehavior.Instance;
            if (behavior != null)
                return behavior.IsSpectatorBattleFocusEligible(agent, out hostIndex, out reason);
            reason = "no-client-behavior";
            return false;
        }

        /// <summary>
        /// Continuation is used only for the body already adopted; acquisition is used for a new
        /// one.
        /// </summary>
        private bool IsBattleLocalControlContinuationEligible(Agent agent, out ushort hostIndex, out string reason)
        {
            hostIndex = 0;
            reason = "";
            SpNativeBattleClientMissionBehavior behavior =
                SpNativeBattleClientMissionBehavior.Instance;
            if (behavior != null)
                return behavior.IsSpectatorBattleControlContinuationEligible(agent, out hostIndex, out reason);
            reason = "no-client-behavior";
            return false;
        }

        private bool IsBattleLocalControlAcquisitionEligible(Agent agent, out ushort hostIndex, out string reason)
        {
            hostIndex = 0;
            reason = "";
            SpNativeBattleClientMissionBehavior behavior =
                SpNativeBattleClientMissionBehavior.Instance;
            if (behavior != null)
                return behavior.IsSpectatorBattleControlAcquisitionEligible(agent, out hostIndex, out reason);
            reason = "no-client-behavior";
            return false;
        }

        /// <summary>
        /// Only in a friendly PvP duel after deployment: switches PlayerTeam to the focused body's
        /// team so native controls act for that side. The switch is skipped entirely if battle
        /// power could not be primed first. Logging happens only when the aligned side changes.
        /// </summary>
        private void AlignFriendlyPvpPlayerTeamForFocusedAgent(Agent agent, string reason)
        {
            if (!CoopSession.InFriendlyPvpDuel || Mission == null || agent?.Team == null)
                return;
            if (Mission.Mode == MissionMode.Deployment) return;
            if (!EnsureFriendlyPvpBattlePowerPrimedBeforeTeamSwap()) return;

            if (Mission.PlayerTeam == agent.Team) return;
            Mission.PlayerTeam = agent.Team;

            BattleSideEnum side = agent.Team.Side;
            if (_lastFriendlyPvpAlignedPlayerTeam == side) return;

            _lastFriendlyPvpAlignedPlayerTeam = side;
            ushort hostIndex = 0;
            bool hasHostIndex = SpNativeBattleClientMissionBehavior.Instance?
                .TryGetHostIndexForAgent(agent, out hostIndex) ?? false;
            DiagnosticLog2.Log("[BT SPECTATOR PVP] Aligned spectator player team to focused body "
                + string.Format("side={0} reason={1} localIdx={2} ", side, reason, agent.Index)
                + "hostIdx=" + (hasHostIndex ? hostIndex.ToString() : "unknown")
                + " char=" + (agent.Character?.StringId ?? "?"));
        }

        /// <summary>
        /// Runs at most one successful or one failed pass. It temporarily sets PlayerTeam to the
        /// stable team and asks the battle-power logic for one team's total power, discarding the
        /// result. The finally block then restores the original team. For example, with original
        /// Attacker and stable Defender, the team is swapped to Defender, queried, and set back to
        /// Attacker.
        /// </summary>
        private bool EnsureFriendlyPvpBattlePowerPrimedBeforeTeamSwap()
        {
            if (_friendlyPvpBattlePowerPrimed) return true;
            if (_friendlyPvpBattlePowerPrimeFailed || Mission == null) return false;

            Team stableTeam = _nativeSpectatorPlayerTeam ?? Mission.PlayerTeam;
            // Without a usable stable team, priming is neither attempted nor marked as failed, so
            // it is retried on the next alignment.
            if (stableTeam == null || stableTeam == Team.Invalid) return false;

            Team originalPlayerTeam = Mission.PlayerTeam;
            try
            {
                if (Mission.PlayerTeam != stableTeam)
                    Mission.PlayerTeam = stableTeam;

                IBattlePowerCalculationLogic battlePowerLogic =
                    Mission.GetMissionBehavior<IBattlePowerCalculationLogic>();
                if (battlePowerLogic != null)
                {
                    foreach (Team team in Mission.Teams)
                    {
                        // Only the first team with a real side is queried. The break stops after
                        // one call.
                        if (team == null || team == Team.Invalid) continue;
                        if (team.Side == BattleSideEnum.None) continue;
                        battlePowerLogic.GetTotalTeamPower(team);
                        break;
                    }
                }

                _friendlyPvpBattlePowerPrimed = true;
                DiagnosticLog2.Log("[BT SPECTATOR PVP] Primed battle power before side-flexible player-team alignment "
                    + string.Format("stableTeam={0}", stableTeam.Side));
                return true;
            }
            catch (Exception ex)
            {
                _friendlyPvpBattlePowerPrimeFailed = true;
                DiagnosticLog2.Log("[BT SPECTATOR PVP] Battle power prime failed; side-flexible player-team alignment disabled "
                    + string.Format("stableTeam={0} error={1}: {2}", stableTeam.Side, ex.GetType().Name, ex.Message));
                return false;
            }
            finally
            {
                // Restores the team in every outcome, including success, so priming itself never
                // leaves PlayerTeam changed.
                if (originalPlayerTeam != null && originalPlayerTeam != Team.Invalid
                    && Mission != null && Mission.PlayerTeam != originalPlayerTeam)
                {
                    Mission.PlayerTeam = originalPlayerTeam;
                }
            }
        }

        /// <summary>
        /// Public entry point for a locally downed body. It starts a 1.25-second retake cooldown,
        /// releases the body, and clears the camera from it. For example, a call at mission time
        /// 30.0 blocks the focus and takeover steps until 31.25. The return value says whether the
        /// body was adopted, MainAgent or followed, checked before the release.
        /// </summary>
        public bool ReleaseControlledAgentForLocalDown(Agent agent, ushort hostIndex, string reason)
        {
            if (Mission == null || agent == null) return false;

            bool wasControlled = _controlledAgent == agent
                || Mission.MainAgent == agent
                || MissionScreen?.LastFollowedAgent == agent;
            _localDownRetakeCooldownUntil = (Mission?.CurrentTime ?? 0f)
                + LocalDownRetakeCooldownSec;

            // Release comes before clearing the follow target. Once the cooldown ends,
            // SeedInitialSpectatorFocus sees no valid target and chooses a new one.
            ReleaseAgentAsPresentationBody(agent, reason, true);
            ClearSpectatorFollowAgent(agent, reason);
            DiagnosticLog2.Log("[BT SPECTATOR CONTROL] released controlled body reason=" + reason + " "
                + string.Format("localIdx={0} hostIdx={1} ", agent.Index, hostIndex)
                + string.Format("wasControlled={0} retakeCooldown={1:F2}s",
                    wasControlled, LocalDownRetakeCooldownSec));
            return wasControlled;
        }

        /// <summary>
        /// Turns a body back into a presentation body. It drops it as MainAgent and as the adopted
        /// body, tells the client behavior to forget it, and unpauses it. A Player controller and a
        /// mount's Player or AI controller are reset to None. Probe events bracket the change, and
        /// the summary line is logged for every forced call but only for the first unforced one.
        /// </summary>
        private void ReleaseAgentAsPresentationBody(Agent agent, string reason, bool forceLog = false)
        {
            if (Mission == null || agent == null) return;

            ushort releaseHostIndex = 0;
            bool hasReleaseHostIndex = SpNativeBattleClientMissionBehavior.Instance?
                .TryGetHostIndexForAgent(agent, out releaseHostIndex) ?? false;
            SpNativeFormProbe.LogAgentEvent("spectator-control-release-before", agent,
                hasReleaseHostIndex ? (ushort?)releaseHostIndex : null,
                $"reason={reason} forceLog={(forceLog ? 1 : 0)}");

            if (Mission.MainAgent == agent) Mission.MainAgent = null;
            if (_controlledAgent == agent) _controlledAgent = null;
            SpNativeBattleClientMissionBehavior.Instance?.ForgetSpectatorBattleControlBody(agent, reason);

            // Only the Player controller is cleared. An AI-controlled rider stays AI.
            if (agent.Controller == AgentControllerType.Player)
                agent.Controller = AgentControllerType.None;
            agent.SetIsAIPaused(false);

            Agent mount = agent.MountAgent;
            if (mount != null && mount.IsActive())
            {
                if (mount.Controller == AgentControllerType.Player
                    || mount.Controller == AgentControllerType.AI)
                    mount.Controller = AgentControllerType.None;
                mount.SetIsAIPaused(false);
            }

            if (forceLog || !_releasedAutomaticMainAgentLogged)
            {
                ushort hostIndex = 0;
                bool hasHostIndex = SpNativeBattleClientMissionBehavior.Instance?
                    .TryGetHostIndexForAgent(agent, out hostIndex) ?? false;
                DiagnosticLog2.Log("[BT SPECTATOR] Released automatic/player MainAgent to presentation body "
                    + string.Format("localIdx={0} hostIdx={1} ",
                        agent.Index, hasHostIndex ? hostIndex.ToString() : "unknown")
                    + string.Format("char={0} hero={1} reason={2}",
                        agent.Character?.StringId ?? "?",
                        agent.Character?.IsHero, reason));
                if (!forceLog) _releasedAutomaticMainAgentLogged = true;
            }

            SpNativeFormProbe.LogAgentEvent("spectator-control-release-after", agent,
                hasReleaseHostIndex ? (ushort?)releaseHostIndex : null,
                $"reason={reason} forceLog={(forceLog ? 1 : 0)}");
        }

        private static bool IsDownOrDead(Agent agent)
        {
            // Treats unconscious, killed and deleted as down, so an adopted body is dropped as
            // soon as it is knocked out.
            return agent.State == AgentState.Unconscious
                || agent.State == AgentState.Killed
                || agent.State == AgentState.Deleted;
        }

        private bool IsLocalDownRetakeCooldownActive()
        {
            // Active only when a cooldown was set and mission time is still before its end.
            return _localDownRetakeCooldownUntil >= 0f
                && Mission != null
                && Mission.CurrentTime < _localDownRetakeCooldownUntil;
        }

        private void ClearSpectatorFollowAgent(Agent agent, string reason)
        {
            // Clears focus only when it still points at this agent, so a target chosen in the
            // meantime is left alone.
            if (MissionScreen == null || MissionScreen.LastFollowedAgent != agent) return;

            try
            {
                PropertyInfo property = MissionScreen.GetType().GetProperty(
                    "LastFollowedAgent",
                    BindingFlags.Instance | BindingFlags.Public);
                MethodInfo setter = property?.GetSetMethod(true);
                if (setter != null)
                    setter.Invoke(MissionScreen, new object[] { null });
                DiagnosticLog2.Log("[BT SPECTATOR CONTROL] cleared follow target reason=" + reason + " "
                    + string.Format("localIdx={0}", agent.Index));
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log("[BT SPECTATOR CONTROL] clear follow target failed reason=" + reason + " "
                    + string.Format("localIdx={0}: {1}: {2}", agent.Index,
                        ex.GetType().Name, ex.Message));
            }
        }

        /// <summary>
        /// Pairs a host-ordered candidate with its bucket so the sort can compare both without
        /// recomputing the bucket.
        /// </summary>
        private struct Diagnostics2
        {
            public readonly KeyValuePair<ushort, Agent> Candidate;
            public readonly int Bucket;

            public Diagnostics2(KeyValuePair<ushort, Agent> candidate, int bucket)
            {
                Candidate = candidate;
                Bucket = bucket;
            }
        }
    }
}
