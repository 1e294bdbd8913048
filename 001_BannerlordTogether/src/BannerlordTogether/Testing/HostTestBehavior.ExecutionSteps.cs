using System;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Library;
using TestCommands;

namespace BannerlordTogether.Testing
{
    /// <summary>
    /// Steps that work out their check when they run: a host check is decided at once, a client
    /// check is sent to the client and decided by its report.
    /// </summary>
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        private struct TestExecutionResult
        {
            public bool Succeeded;
            public bool Remote;
            public TestCommandPacket Command;
            public string Phase;
            public string Expected;
            public string Observed;
            public string Detail;
        }

        /// <summary>
        /// The battle-join snapshot of the last host sample, and the one kept as the reference
        /// the client join steps are driven from.
        /// </summary>
        private static class BattleJoinStateDirector
        {
            private static string _lastSample = "";

            internal static void RecordSample(string snapshot)
            {
                _lastSample = snapshot ?? "";
            }

            internal static string GetSnapshot()
            {
                return _lastSample;
            }

            internal static void RememberSnapshot(string snapshot)
            {
                if (Instance != null)
                    Instance._lastBattleJoinStateHostSnapshot = snapshot ?? "";
            }
        }

        private void ReportResult(string testId, Func<TestExecutionResult> run)
        {
            TestExecutionResult result;
            try
            {
                result = run();
            }
            catch (Exception ex)
            {
                result = new TestExecutionResult { Phase = "host", Detail = ex.GetBaseException().Message };
            }

            if (result.Remote)
            {
                result.Command.TestId = testId;
                StartRemoteObservation(testId, result.Command, result.Detail);
                return;
            }

            _total++;
            if (result.Succeeded)
                RecordPass(testId, result.Command, result.Phase, result.Expected, result.Observed);
            else
                RecordFailure(testId, result.Command, result.Phase, result.Expected, result.Observed, result.Detail);
            RunNextStep();
        }

        private static TestExecutionResult ClientStep(TestCommandPacket command, string detail)
        {
            if (command.TimeoutSeconds <= 0f)
                command.TimeoutSeconds = 20f;
            return new TestExecutionResult { Succeeded = true, Remote = true, Command = command, Detail = detail };
        }

        private static TestExecutionResult ClientMutation(string key, string auxValue, string targetId, string detail)
        {
            return ClientStep(new TestCommandPacket
            {
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                TargetId = targetId ?? "",
                Key = key,
                AuxValue = auxValue ?? ""
            }, detail);
        }

        /// <summary>
        /// Decides a host-side check now.
        /// </summary>
        private static TestExecutionResult HostCheck(TestCommandPacket command, string phase)
        {
            bool found = BattleJoinStateFixture.ResolveByTargetKind(command, out OperationStatus observed);
            bool passed = found && BattleJoinStateFixture.Evaluate(command, observed);
            return new TestExecutionResult
            {
                Succeeded = passed,
                Command = command,
                Phase = phase,
                Expected = BattleJoinStateFixture.FormatExpectedValue(command),
                Observed = observed.ObservedValue,
                Detail = passed ? "" : found ? "observed value does not match" : observed.FailureReason
            };
        }

        private static string SampleFlags(string phase, bool allowMismatch, bool requireFixture)
        {
            return "phase=" + phase + ";allowMismatch=" + (allowMismatch ? 1 : 0) + ";requireFixture=" + (requireFixture ? 1 : 0);
        }

        /// <summary>
        /// Samples the host's battle-join snapshot, then has the client compare its own with it.
        /// </summary>
        private TestExecutionResult ExecuteBattleJoinStateSample(string phase, bool allowMismatch, bool requireFixture)
        {
            string flags = SampleFlags(phase, allowMismatch, requireFixture);
            TestExecutionResult host = HostCheck(new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "battle_join_state_snapshot",
                AuxValue = flags
            }, "host-" + phase);
            if (!host.Succeeded)
                return host;

            string snapshot = host.Observed;
            BattleJoinStateDirector.RecordSample(snapshot);
            return ClientStep(new TestCommandPacket
            {
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "battle_join_state_verdict",
                AuxValue = flags,
                ExpectedString = snapshot
            }, "comparing client battle-join state with the host at " + phase);
        }

        private TestExecutionResult ExecuteBattleJoinStateClientAutoJoinContact(string testId, bool reverseContact, bool contactLoop, bool enemyContact, bool requireFixture)
        {
            string key = enemyContact ? "request_battle_join_state_client_enemy_contact_loop"
                : contactLoop ? "request_battle_join_state_client_contact_loop"
                : reverseContact ? "request_battle_join_state_client_join_reverse"
                : "request_battle_join_state_client_join";
            return ClientMutation(key, _lastBattleJoinStateHostSnapshot + (requireFixture ? ";requireFixture=1" : ""), "", "client joining the host battle (" + testId + ")");
        }

        private TestExecutionResult ExecuteBattleJoinStateClientLeaveBattle()
        {
            return ClientMutation("request_battle_join_state_join_surface_leave", "", "", "client leaving the battle from the join menu");
        }

        private TestExecutionResult ExecuteBattleJoinStateClientHelpBattle(bool helpDefenders)
        {
            return ClientMutation(
                helpDefenders ? "request_battle_join_state_join_surface_help_defenders" : "request_battle_join_state_join_surface_help_attackers",
                "", "", "client helping the " + (helpDefenders ? "defenders" : "attackers") + " from the join menu");
        }

        private TestExecutionResult ExecuteBattleJoinStateClientSendRecruitedTroops()
        {
            return ClientMutation("request_battle_join_state_encounter_send_troops", "", "", "client sending troops from the encounter menu");
        }

        private TestExecutionResult ExecuteBattleJoinStateClientResultBias()
        {
            return ClientMutation("request_battle_join_state_client_fast_outcome_bias", "", "", "client biasing the battle toward a fast outcome");
        }

        private TestExecutionResult ExecuteBattleJoinStateClientAttemptResultMenuContinue()
        {
            return ClientMutation("request_battle_join_state_result_menu_continue", "", "", "client continuing past the battle result menu");
        }

        private TestExecutionResult ExecuteBattleJoinStateTakeoverResultStatus()
        {
            return ClientStep(new TestCommandPacket
            {
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "battle_join_state_takeover_result_status",
                AuxValue = _lastBattleJoinStateHostSnapshot,
                ExpectedString = "applied"
            }, "watching client battle takeover result");
        }

        private TestExecutionResult ExecuteBattleJoinStateClientSettlementEventCleanup()
        {
            return ClientMutation("clear_battle_join_state_fixture", _lastBattleJoinStateHostSnapshot, "", "client clearing the battle-join fixture");
        }

        /// <summary>
        /// Clears the battle-join fixture on the host.
        /// </summary>
        private TestExecutionResult ExecuteBattleJoinStateCleanup()
        {
            var command = new TestCommandPacket
            {
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "clear_battle_join_state_fixture",
                AuxValue = _lastBattleJoinStateHostSnapshot
            };
            bool applied = BattleJoinStateFixture.ApplyMutation(command, out OperationStatus observed, out string error);
            return new TestExecutionResult
            {
                Succeeded = applied,
                Command = command,
                Phase = "host-cleanup",
                Expected = "cleared",
                Observed = observed.ObservedValue,
                Detail = error
            };
        }

        private TestExecutionResult ExecuteSetCampaignTimeControl(CampaignTimeControlMode mode)
        {
            var command = new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "time_control_mode", ExpectedInt = (int)mode };
            if (Campaign.Current == null)
                return new TestExecutionResult { Command = command, Phase = "host", Expected = mode.ToString(), Detail = "campaign not loaded" };
            Campaign.Current.TimeControlMode = mode;
            return new TestExecutionResult
            {
                Succeeded = Campaign.Current.TimeControlMode == mode,
                Command = command,
                Phase = "host",
                Expected = mode.ToString(),
                Observed = Campaign.Current.TimeControlMode.ToString(),
                Detail = "time control mode did not change"
            };
        }

        /// <summary>
        /// Samples the host's view of the desync target, then has the client compare its own.
        /// </summary>
        private TestExecutionResult TrySamplePartyMapConvergence(bool requireMatch, bool preserveRows, string extraAux, bool forceCachedTarget)
        {
            AiPartyTarget target = forceCachedTarget ? _cachedAiTarget : GetPartySyncDesyncTarget();
            var command = new TestCommandPacket { TargetKind = TestTargetKind.AiParty, Key = "ai_party_convergence_snapshot" };
            if (target == null)
                return new TestExecutionResult { Command = command, Phase = "host", Detail = "no party-map convergence target" };

            string flags = "allowMismatch=" + (requireMatch ? 0 : 1) + ";preserveRepeatedRows=" + (preserveRows ? 1 : 0) + (string.IsNullOrEmpty(extraAux) ? "" : ";" + extraAux);
            command.TargetId = target.TargetId;
            command.AuxValue = flags;
            TestExecutionResult host = HostCheck(command, "host");
            if (!host.Succeeded)
                return host;

            return ClientStep(new TestCommandPacket
            {
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.AiParty,
                TargetId = target.TargetId,
                Key = "ai_party_convergence_verdict",
                AuxValue = flags,
                ExpectedString = host.Observed
            }, "comparing client party-map view of " + target.TargetId + " with the host");
        }

        private TestExecutionResult TrySamplePartyMapAllHealth(string phase, bool requireMatch, bool includeFixtureTarget)
        {
            string flags = "phase=" + phase + ";allowMismatch=" + (requireMatch ? 0 : 1) + ";includeFixtureTarget=" + (includeFixtureTarget ? 1 : 0);
            TestExecutionResult host = HostCheck(new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                TargetId = includeFixtureTarget ? _cachedAiTarget?.TargetId ?? "" : "",
                Key = "party_map_all_health_snapshot",
                AuxValue = flags
            }, "host-" + phase);
            if (!host.Succeeded)
                return host;

            return ClientStep(new TestCommandPacket
            {
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                TargetId = host.Command.TargetId,
                Key = "party_map_all_health_verdict",
                AuxValue = flags,
                ExpectedString = host.Observed
            }, "comparing client party-map health with the host at " + phase);
        }

        private TestExecutionResult ExecuteSetPartyMapBadStateClientFixture(bool enabled)
        {
            return ClientMutation(enabled ? "request_party_map_bad_state_fixture" : "clear_party_map_bad_state_fixture",
                "", _cachedAiTarget?.TargetId, (enabled ? "seeding" : "clearing") + " client party-map bad-state fixture");
        }

        private TestExecutionResult ExecuteSetPartySyncDesyncClientStaleGuard(bool enabled)
        {
            return ClientMutation(enabled ? "request_party_sync_stale_guard_fixture" : "clear_party_sync_stale_guard_fixture",
                "", _cachedAiTarget?.TargetId, (enabled ? "marking" : "clearing") + " client stale party guard");
        }

        private TestExecutionResult ExecuteSetPartySyncDesyncClientStaleMapEventSide(bool enabled)
        {
            return ClientMutation(enabled ? "request_party_sync_stale_map_event_side_fixture" : "clear_party_sync_stale_map_event_side_fixture",
                "", _cachedAiTarget?.TargetId, (enabled ? "creating" : "clearing") + " client stale map-event side");
        }

        private TestExecutionResult ExecuteProbeClientNativeSettlementAuthorityGuard()
        {
            return ClientMutation("request_client_native_settlement_authority_guard_probe", "", "", "probing client native settlement authority guard");
        }

        private TestExecutionResult ExecuteCheckPartySyncDesyncTargetExists(string testId, bool remote)
        {
            AiPartyTarget target = GetPartySyncDesyncTarget();
            var command = new TestCommandPacket { TargetKind = TestTargetKind.AiParty, TargetId = target?.TargetId ?? "", Key = "ai_party_exists", ExpectedInt = 1, TimeoutSeconds = 10f };
            if (target == null)
                return new TestExecutionResult { Command = command, Phase = "host", Expected = "1", Detail = "no party sync desync target" };
            if (remote)
            {
                command.Mode = TestCommandMode.Observe;
                return ClientStep(command, "checking client has party sync desync target " + target.TargetId);
            }

            return HostCheck(command, "host");
        }

        private TestExecutionResult ExecuteCheckPartySyncDesyncClientInt(string testId, string key, int expected, float timeoutSeconds)
        {
            return ClientStep(new TestCommandPacket
            {
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.AiParty,
                TargetId = _cachedAiTarget?.TargetId ?? "",
                Key = key,
                ExpectedInt = expected,
                TimeoutSeconds = timeoutSeconds
            }, "watching client " + key + " on the desync target");
        }

        /// <summary>
        /// The client must report the host's current position of the desync target.
        /// </summary>
        private TestExecutionResult ExecuteCheckPartySyncDesyncClientFloat(string testId, string key, bool useX, float timeoutSeconds)
        {
            AiPartyTarget target = _cachedAiTarget;
            var command = new TestCommandPacket
            {
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.AiParty,
                TargetId = target?.TargetId ?? "",
                Key = key,
                Tolerance = 0.5f,
                TimeoutSeconds = timeoutSeconds
            };
            if (target == null || !TryResolvePartySyncDesyncTarget(target, out MobileParty party))
                return new TestExecutionResult { Command = command, Phase = "host", Detail = "party sync desync target not found" };

            command.ExpectedFloat = useX ? party.Position.X : party.Position.Y;
            return ClientStep(command, "watching client " + key + " converge on the host position");
        }

        /// <summary>
        /// Moves the desync target to a free map point near where it stands.
        /// </summary>
        private TestExecutionResult ExecuteMovePartySyncDesyncTarget()
        {
            AiPartyTarget target = _cachedAiTarget;
            var command = new TestCommandPacket { TargetKind = TestTargetKind.AiParty, TargetId = target?.TargetId ?? "", Key = "ai_party_exists", ExpectedInt = 1 };
            if (target == null || !TryResolvePartySyncDesyncTarget(target, out MobileParty party))
                return new TestExecutionResult { Command = command, Phase = "host-move", Detail = "party sync desync target not found" };

            Vec2 origin = party.Position.ToVec2();
            Vec2? destination = FindValidNearbyMapPosition(origin);
            if (destination == null)
                return new TestExecutionResult { Command = command, Phase = "host-move", Detail = "no free map point near the target" };

            party.Position = new CampaignVec2(destination.Value, true);
            target.TimeoutSeconds = party.Position.X;
            target.PollIntervalSeconds = party.Position.Y;
            return new TestExecutionResult
            {
                Succeeded = true,
                Command = command,
                Phase = "host-move",
                Expected = "moved",
                Observed = $"x={party.Position.X:0.###};y={party.Position.Y:0.###}"
            };
        }
    }
}
