/*
 * Drives the host side of a scripted multiplayer test sequence for shared-clan diplomacy and
 * shared assets. It picks a target kingdom, asks the client to declare war on it, and observes war
 * state on the host and the client. It also saves and reloads asset and kingdom identifiers
 * through small key=value sidecar files. Steps pass data to each other through fields such as
 * _sharedClanWarContinuityTargetId, _companionAssetSmokeTarget, _companionCaravanSmokeTarget and
 * the two host smoke targets, so a selection or sidecar-load step has to run before any step that
 * reads them. Synchronous steps record a pass, failure or skip and then call RunNextStep, while
 * observation steps hand a TestCommandPacket to a host, remote or client-mutation starter and do
 * not call RunNextStep in these methods.
 */
using BannerlordTogether.Marriage;
using System;
using System.IO;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Chooses the kingdom that the later war steps target and stores its StringId in
        /// _sharedClanWarContinuityTargetId. When flag is set, the caravan target's Scenario is
        /// used as a settlement id, and that settlement's kingdom id is passed to
        /// GetSharedClanWarContinuityTarget. Otherwise the empty initial value is passed.
        /// </summary>
        private void RestartSharedClanAssetDiplomacyRoute(string testId, bool flag)
        {
            // The sub-test id is built from the caller's id, so "X" reports as
            // "X_SelectTargetKingdom" and the selection gets its own result line.
            string selectTestId = $"{testId}_SelectTargetKingdom";
            string currentKingdomId = "";
            if (flag)
            {
                // The null-conditional makes a missing caravan target behave like an empty
                // Scenario, which skips the settlement lookup.
                string expectedNeighbor = _companionCaravanSmokeTarget?.Scenario;
                if (!string.IsNullOrWhiteSpace(expectedNeighbor))
                {
                    var settlement = Settlement.Find(expectedNeighbor);
                    // Prefers the settlement's map faction when it is a Kingdom, then falls back
                    // to the owner clan's kingdom. A null anywhere along both chains leaves
                    // currentKingdomId empty.
                    currentKingdomId = (settlement?.MapFaction as Kingdom)?.StringId ?? settlement?.OwnerClan?.Kingdom?.StringId ?? "";
                }
            }

            // Whatever kingdom this returns becomes the single target that every later diplomacy
            // step in this sequence reads from the field.
            Kingdom restartedTarget = GetSharedClanWarContinuityTarget(currentKingdomId);
            if (restartedTarget == null)
            {
                // Clearing the id makes the declare and remote-war steps skip, and makes the
                // sidecar-record and neutral-restore steps fail, so none of them act on a kingdom
                // left from an earlier selection.
                _sharedClanWarContinuityTargetId = "";
                RecordSkip(selectTestId, "no non-eliminated kingdom target found");
                RunNextStep();
                return;
            }

            _sharedClanWarContinuityTargetId = restartedTarget.StringId;
            // Only the success path is counted here; the skip branch above leaves _total
            // unchanged.
            _total++;
            // The recorded packet carries ExpectedInt 0 for player_clan_at_war_with_kingdom, the
            // opposite of the 1 that the declare step later waits for.
            RecordPass(selectTestId, new TestCommandPacket
            {
                TargetKind = TestTargetKind.Kingdom,
                TargetId = restartedTarget.StringId,
                Key = "player_clan_at_war_with_kingdom",
                ExpectedInt = 0,
            }, "host", "selected", restartedTarget.StringId);
            RunNextStep();
        }

        /// <summary>
        /// Asks the client to declare war on the selected kingdom and watches the host for the
        /// result. The first packet is a MutateAndPush command whose ExpectedString is "requested:"
        /// followed by the kingdom id, with a 12-second limit. The second packet is the host check
        /// that player_clan_at_war_with_kingdom reaches 1 within 20 seconds.
        /// </summary>
        private void StartClientDeclaresSharedWarStep(string testId)
        {
            string declareTestId = $"{testId}_ClientDeclaresSharedWar";
            if (string.IsNullOrWhiteSpace(_sharedClanWarContinuityTargetId))
            {
                RecordSkip(declareTestId, "no target kingdom selected");
                RunNextStep();
                return;
            }

            // This path neither increments _total nor calls RunNextStep in this method.
            StartClientMutationHostObservation(
                declareTestId,
                new TestCommandPacket
                {
                    TestId = declareTestId,
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = _sharedClanWarContinuityTargetId,
                    Key = "request_shared_clan_client_war_declare",
                    ExpectedString = $"requested:{_sharedClanWarContinuityTargetId}",
                    TimeoutSeconds = 12.0f,
                },
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Kingdom,
                    TargetId = _sharedClanWarContinuityTargetId,
                    Key = "player_clan_at_war_with_kingdom",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20.0f,
                },
                $"asking client to declare shared-mode war on {_sharedClanWarContinuityTargetId}");
        }

        /// <summary>
        /// Host-side check that the remote client's clan is at war with the selected kingdom,
        /// allowing 20 seconds. Unlike the declare step, it reports under the caller's testId
        /// unchanged.
        /// </summary>
        private void StartSharedClanRemoteWarStateStep(string testId)
        {
            if (string.IsNullOrWhiteSpace(_sharedClanWarContinuityTargetId))
            {
                RecordSkip(testId, "no target kingdom selected");
                RunNextStep();
                return;
            }

            // Counted just before the observation starts; the skip branch above is not counted.
            _total++;
            StartHostObservation(
                testId,
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Kingdom,
                    TargetId = _sharedClanWarContinuityTargetId,
                    Key = "remote_client_clan_at_war_with_kingdom",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20.0f,
                });
        }

        /// <summary>
        /// Writes the identifiers needed to resume the diplomacy scenario to the path from
        /// SharedClanAssetDiplomacySidecarPath. It needs both companion targets, a selected
        /// kingdom, and a successful TryResolveSharedClanAssetDiplomacyTargets call. Each missing
        /// piece is recorded as a failure, not a skip.
        /// </summary>
        private void RecordSharedClanAssetDiplomacySidecarStep(string testId)
        {
            // Counted up front, so every exit below, whether pass or failure, is counted exactly
            // once.
            _total++;
            // The same host_save_as packet is reported as the command for every outcome of this
            // step.
            var failureCommand = new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "host_save_as", ExpectedString = "sidecar" };
            if (_companionAssetSmokeTarget == null || _companionCaravanSmokeTarget == null)
            {
                RecordFailure(testId, failureCommand, "host-sidecar", "sidecar", "", "missing saved client asset target");
                RunNextStep();
                return;
            }
            if (string.IsNullOrWhiteSpace(_sharedClanWarContinuityTargetId))
            {
                RecordFailure(testId, failureCommand, "host-sidecar", "sidecar", "", "missing saved war target kingdom");
                RunNextStep();
                return;
            }
            // The two sync ids written below come from this resolution, not from the Token fields
            // of the stored targets. The diagnostic is appended to the pass detail as well.
            if (!TryResolveSharedClanAssetDiplomacyTargets(out var warPartySyncId, out var caravanSyncId, out var diplomacyDiagnostic))
            {
                RecordFailure(testId, failureCommand, "host-sidecar", "sidecar", "", diplomacyDiagnostic);
                RunNextStep();
                return;
            }

            try
            {
                string sidecarPath = SharedClanAssetDiplomacySidecarPath();
                // CreateDirectory does nothing when the folder already exists, and WriteAllLines
                // replaces any earlier file, so a rerun overwrites the sidecar.
                Directory.CreateDirectory(Path.GetDirectoryName(sidecarPath) ?? ".");
                // Each line is a key=value pair. HostName is written as the client leader hero id,
                // ClientName as the host proxy hero id, and the caravan's Scenario as its home
                // settlement id.
                File.WriteAllLines(sidecarPath, new[]
                {
                    $"warPartySyncId={warPartySyncId}",
                    $"caravanSyncId={caravanSyncId}",
                    $"warPartyClientLeaderHeroId={_companionAssetSmokeTarget.HostName}",
                    $"warPartyHostProxyHeroId={_companionAssetSmokeTarget.ClientName}",
                    $"caravanClientLeaderHeroId={_companionCaravanSmokeTarget.HostName}",
                    $"caravanHomeSettlementId={_companionCaravanSmokeTarget.Scenario}",
                    $"warTargetKingdomId={_sharedClanWarContinuityTargetId}",
                });
                RecordPass(testId, failureCommand, "host-sidecar", "sidecar", $"warParty={warPartySyncId};caravan={caravanSyncId};kingdom={_sharedClanWarContinuityTargetId};{diplomacyDiagnostic}");
            }
            catch (Exception ex)
            {
                // File errors become a failure carrying the exception message. RunNextStep below
                // still runs, so the sequence continues after either outcome.
                RecordFailure(testId, failureCommand, "host-sidecar", "sidecar", "", ex.Message);
            }
            RunNextStep();
        }

        /// <summary>
        /// Reloads the diplomacy sidecar and rebuilds the two companion targets and the kingdom id
        /// from it. It then re-resolves the sync ids against the current campaign state, so a pass
        /// means the saved ids still resolve.
        /// </summary>
        private void VerifySharedClanAssetDiplomacySidecarStep(string testId)
        {
            _total++;
            var failureCommand = new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "host_save_as", ExpectedString = "sidecar" };
            if (!TryReadSharedClanAssetDiplomacySidecar(out var targets, out var error))
            {
                RecordFailure(testId, failureCommand, "host-sidecar", "sidecar", "", error);
                RunNextStep();
                return;
            }

            // The existing targets are replaced, not merged, before resolution runs, so even a
            // failed resolution leaves these fields set from the file.
            _companionAssetSmokeTarget = new SmokeTarget
            {
                Token = targets.BaseId,
                HostName = targets.PartyName,
                ClientName = targets.LeaderName,
            };
            _companionCaravanSmokeTarget = new SmokeTarget
            {
                Token = targets.SeedValue,
                HostName = targets.FactionName,
                Scenario = targets.TroopName,
            };
            // Sets the kingdom id read from the file, so later war and cleanup steps use it
            // without reselecting.
            _sharedClanWarContinuityTargetId = targets.Comment;
            if (!TryResolveSharedClanAssetDiplomacyTargets(out var resolvedWarPartySyncId, out var resolvedCaravanSyncId, out var diplomacyDiagnostic))
            {
                // The failure detail lists the raw values read: BaseId as warParty, SeedValue as
                // caravan and Comment as kingdom.
                RecordFailure(testId, failureCommand, "host-sidecar", "sidecar", $"warParty={targets.BaseId};caravan={targets.SeedValue};kingdom={targets.Comment}", diplomacyDiagnostic);
                RunNextStep();
                return;
            }

            RecordPass(testId, failureCommand, "host-sidecar", "sidecar", $"warParty={resolvedWarPartySyncId};caravan={resolvedCaravanSyncId};kingdom={targets.Comment};{diplomacyDiagnostic}");
            RunNextStep();
        }

        /// <summary>
        /// Does the same reload as the diplomacy verify step, but without resolving. It restores
        /// the fields and passes whenever the sidecar can be read, and labels the detail as removed
        /// assets.
        /// </summary>
        private void VerifySharedClanAssetRemovalSidecarStep(string testId)
        {
            _total++;
            var failureCommand = new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "host_save_as", ExpectedString = "sidecar" };
            if (!TryReadSharedClanAssetDiplomacySidecar(out var targets, out var error))
            {
                RecordFailure(testId, failureCommand, "host-sidecar", "sidecar", "", error);
                RunNextStep();
                return;
            }

            _companionAssetSmokeTarget = new SmokeTarget
            {
                Token = targets.BaseId,
                HostName = targets.PartyName,
                ClientName = targets.LeaderName,
            };
            _companionCaravanSmokeTarget = new SmokeTarget
            {
                Token = targets.SeedValue,
                HostName = targets.FactionName,
                Scenario = targets.TroopName,
            };
            // Restored here so that RestoreSharedClanDiplomacyNeutralStep and
            // NormalizeSharedClanWarContinuityDiplomacy have a kingdom to act on.
            _sharedClanWarContinuityTargetId = targets.Comment;
            RecordPass(testId, failureCommand, "host-sidecar", "sidecar", $"removed-warParty={targets.BaseId};removed-caravan={targets.SeedValue};kingdom={targets.Comment}");
            RunNextStep();
        }

        /// <summary>
        /// Generic check that a removed asset is gone. The caller supplies the observation key, the
        /// side to run on, a way to fetch the stored target, and a way to turn that target into the
        /// AuxValue sent with the packet. The packet expects 0 with a 10-second timeout.
        /// </summary>
        private void StartRemovedSharedClassAssetGoneStep(string testId, string key, bool isRemote, Func<SmokeTarget> getRemovedAsset, Func<SmokeTarget, string> buildAuxValue, string remoteLabel)
        {
            var target = getRemovedAsset();
            if (target == null)
            {
                // Only this failure path increments _total in this method; the observation paths
                // below do not.
                _total++;
                RecordFailure(
                    testId,
                    new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = key, ExpectedInt = 0 },
                    isRemote ? "client" : "host",
                    "0",
                    "",
                    "missing removed asset metadata");
                RunNextStep();
                return;
            }

            // The delegate runs only after the null check, so it always receives a non-null
            // target.
            var expectedValue = buildAuxValue(target);
            var next = new TestCommandPacket
            {
                TestId = testId,
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = key,
                AuxValue = expectedValue,
                ExpectedInt = 0,
                TimeoutSeconds = 10.0f,
            };
            // Remote checks go through StartRemoteObservation with remoteLabel as the description.
            // Host checks go through RunHostLocal under the "host" label, where remoteLabel is not
            // used.
            if (isRemote)
            {
                StartRemoteObservation(testId, next, remoteLabel);
            }
            else
            {
                RunHostLocal(testId, next, "host");
            }
        }

        /// <summary>
        /// Writes a sidecar holding both the client-owned and the host-owned war party and caravan,
        /// so a later step can restore all four targets. All four must exist and
        /// TryResolveSharedClanSymmetricAssetTargets must succeed before anything is written.
        /// </summary>
        private void RecordSharedClanSymmetricAssetsSidecarStep(string testId)
        {
            _total++;
            var failureCommand = new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "host_save_as", ExpectedString = "sidecar" };
            if (_companionAssetSmokeTarget == null ||
                _companionCaravanSmokeTarget == null ||
                _sharedClanHostWarPartySmokeTarget == null ||
                _sharedClanHostCaravanSmokeTarget == null)
            {
                RecordFailure(testId, failureCommand, "host-sidecar", "sidecar", "", "missing one or more symmetric asset targets");
                RunNextStep();
                return;
            }

            // Resolution runs before the write, so a sidecar is only produced for targets that
            // resolved.
            if (!TryResolveSharedClanSymmetricAssetTargets(out var diagnostic))
            {
                RecordFailure(testId, failureCommand, "host-sidecar", "sidecar", "", diagnostic);
                RunNextStep();
                return;
            }

            try
            {
                string sidecarPath = SharedClanSymmetricAssetsSidecarPath();
                Directory.CreateDirectory(Path.GetDirectoryName(sidecarPath) ?? ".");
                // Unlike the diplomacy sidecar, the sync ids here come straight from each target's
                // Token. The host targets also store their Reason under a debug-label key, and no
                // kingdom id is written.
                File.WriteAllLines(sidecarPath, new[]
                {
                    $"clientWarPartySyncId={_companionAssetSmokeTarget.Token}",
                    $"clientCaravanSyncId={_companionCaravanSmokeTarget.Token}",
                    $"hostWarPartySyncId={_sharedClanHostWarPartySmokeTarget.Token}",
                    $"hostCaravanSyncId={_sharedClanHostCaravanSmokeTarget.Token}",
                    $"clientWarPartyLeaderHeroId={_companionAssetSmokeTarget.HostName}",
                    $"clientWarPartyHostProxyHeroId={_companionAssetSmokeTarget.ClientName}",
                    $"clientCaravanLeaderHeroId={_companionCaravanSmokeTarget.HostName}",
                    $"clientCaravanHomeSettlementId={_companionCaravanSmokeTarget.Scenario}",
                    $"hostWarPartyLeaderHeroId={_sharedClanHostWarPartySmokeTarget.HostName}",
                    $"hostCaravanLeaderHeroId={_sharedClanHostCaravanSmokeTarget.HostName}",
                    $"hostCaravanHomeSettlementId={_sharedClanHostCaravanSmokeTarget.Scenario}",
                    $"hostWarPartyDebugLabel={_sharedClanHostWarPartySmokeTarget.Reason}",
                    $"hostCaravanDebugLabel={_sharedClanHostCaravanSmokeTarget.Reason}",
                });
                RecordPass(testId, failureCommand, "host-sidecar", "sidecar", $"clientWar={_companionAssetSmokeTarget.Token};clientCaravan={_companionCaravanSmokeTarget.Token};hostWar={_sharedClanHostWarPartySmokeTarget.Token};hostCaravan={_sharedClanHostCaravanSmokeTarget.Token};{diagnostic}");
            }
            catch (Exception ex)
            {
                RecordFailure(testId, failureCommand, "host-sidecar", "sidecar", "", ex.Message);
            }
            RunNextStep();
        }

        /// <summary>
        /// Reads the symmetric sidecar, rebuilds all four targets from it, then re-resolves them. A
        /// failure reports the raw values read, and a pass reports the tokens held by the rebuilt
        /// targets. RunNextStep runs after both outcomes.
        /// </summary>
        private void VerifySharedClanSymmetricAssetsSidecarStep(string testId)
        {
            _total++;
            var failureCommand = new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "host_save_as", ExpectedString = "sidecar" };
            if (!TryReadSharedClanSymmetricAssetsSidecar(out var targets, out var error))
            {
                RecordFailure(testId, failureCommand, "host-sidecar", "sidecar", "", error);
                RunNextStep();
                return;
            }

            // All four targets are overwritten before resolution, so they stay populated even if
            // it fails.
            _companionAssetSmokeTarget = new SmokeTarget
            {
                Token = targets.TickStamp,
                HostName = targets.MapName,
                ClientName = targets.Phase,
            };
            _companionCaravanSmokeTarget = new SmokeTarget
            {
                Token = targets.FrameCount,
                HostName = targets.Step,
                Scenario = targets.Result,
            };
            _sharedClanHostWarPartySmokeTarget = new SmokeTarget
            {
                Token = targets.StartTick,
                HostName = targets.ErrorText,
                Reason = targets.Extra,
            };
            _sharedClanHostCaravanSmokeTarget = new SmokeTarget
            {
                Token = targets.EndTick,
                HostName = targets.ExpectedText,
                Scenario = targets.ActualText,
                Reason = targets.Owner,
            };
            // Resolution works on the fields just assigned, so it checks the file's contents
            // rather than any earlier in-memory targets.
            if (!TryResolveSharedClanSymmetricAssetTargets(out var diagnostic))
            {
                // The raw values reported are TickStamp, FrameCount, StartTick and EndTick, which
                // are also the sources of the four Token fields set above.
                RecordFailure(testId, failureCommand, "host-sidecar", "sidecar", $"clientWar={targets.TickStamp};clientCaravan={targets.FrameCount};hostWar={targets.StartTick};hostCaravan={targets.EndTick}", diagnostic);
            }
            else
            {
                RecordPass(testId, failureCommand, "host-sidecar", "sidecar", $"clientWar={_companionAssetSmokeTarget.Token};clientCaravan={_companionCaravanSmokeTarget.Token};hostWar={_sharedClanHostWarPartySmokeTarget.Token};hostCaravan={_sharedClanHostCaravanSmokeTarget.Token};{diagnostic}");
            }
            RunNextStep();
        }

        /// <summary>
        /// Host-local check, with a 5-second limit, that the remote client clan is not at war with
        /// the stored kingdom. An empty kingdom id is a counted failure here, not a skip.
        /// </summary>
        private void RestoreSharedClanDiplomacyNeutralStep(string testId)
        {
            if (string.IsNullOrWhiteSpace(_sharedClanWarContinuityTargetId))
            {
                _total++;
                RecordFailure(
                    testId,
                    new TestCommandPacket { TargetKind = TestTargetKind.Kingdom, Key = "remote_client_clan_at_war_with_kingdom", ExpectedInt = 0 },
                    "host",
                    "0",
                    "",
                    "missing removed asset war target");
                RunNextStep();
                return;
            }

            RunHostLocal(testId, new TestCommandPacket
            {
                TargetKind = TestTargetKind.Kingdom,
                TargetId = _sharedClanWarContinuityTargetId,
                Key = "remote_client_clan_at_war_with_kingdom",
                ExpectedInt = 0,
                TimeoutSeconds = 5.0f,
            }, "host");
        }

        /// <summary>
        /// Cleanup that sets the player clan and the remote clan neutral toward the stored kingdom
        /// directly through FactionManager, instead of observing them. If the kingdom,
        /// Clan.PlayerClan or RemoteClanSync.FindRemoteClan is null, the step fails and lists the
        /// ids that were found.
        /// </summary>
        private void NormalizeSharedClanWarContinuityDiplomacy(string testId)
        {
            _total++;
            var command = new TestCommandPacket
            {
                TargetKind = TestTargetKind.Kingdom,
                TargetId = _sharedClanWarContinuityTargetId,
                Key = "remote_client_clan_at_war_with_kingdom",
                ExpectedInt = 0,
            };
            // Matches the kingdom by exact, case-sensitive ordinal StringId comparison.
            Kingdom targetKingdom = Kingdom.All.FirstOrDefault(
                k => string.Equals(k.StringId, _sharedClanWarContinuityTargetId, StringComparison.Ordinal));
            Clan playerClan = Clan.PlayerClan;
            Clan remoteClan = RemoteClanSync.FindRemoteClan();
            if (targetKingdom == null || playerClan == null || remoteClan == null)
            {
                RecordFailure(
                    testId,
                    command,
                    "host-cleanup",
                    "neutral",
                    "",
                    $"missing cleanup context kingdom={_sharedClanWarContinuityTargetId} playerClan={playerClan?.StringId} remoteClan={remoteClan?.StringId}");
                RunNextStep();
                return;
            }

            try
            {
                // Each clan is set neutral only when it is currently at war, so a clan not at war
                // with the kingdom is left untouched.
                if (FactionManager.IsAtWarAgainstFaction(playerClan, targetKingdom))
                {
                    FactionManager.SetNeutral(playerClan, targetKingdom);
                }

                if (FactionManager.IsAtWarAgainstFaction(remoteClan, targetKingdom))
                {
                    FactionManager.SetNeutral(remoteClan, targetKingdom);
                }

                RecordPass(testId, command, "host-cleanup", "neutral", $"player={playerClan.StringId};remote={remoteClan.StringId};kingdom={targetKingdom.StringId}");
            }
            catch (Exception ex)
            {
                // An exception from either call becomes a failure. The player clan may already
                // have been set neutral when the remote clan's call throws.
                RecordFailure(testId, command, "host-cleanup", "neutral", "", ex.Message);
            }
            RunNextStep();
        }

        /// <summary>
        /// The helpers from here down follow one pattern. Each skips when
        /// _companionAssetSmokeTarget is null, otherwise it addresses the war party by
        /// Token.ToString() and builds a packet from the caller's key, expected value and timeout.
        /// Client variants set TestId and Observe mode and call StartRemoteObservation with a
        /// label. Host variants increment _total and call StartHostObservation.
        /// </summary>
        private void StartClientWarPartyPresentStep(string testId, int expectedPresence, float timeoutSeconds)
        {
            if (_companionAssetSmokeTarget == null)
            {
                RecordSkip(testId, "no companion asset fixture exists");
                RunNextStep();
                return;
            }

            StartRemoteObservation(
                testId,
                new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = _companionAssetSmokeTarget.Token.ToString(),
                    Key = "client_warparty_present",
                    ExpectedInt = expectedPresence,
                    TimeoutSeconds = timeoutSeconds,
                },
                $"checking client war-party mirror syncId={_companionAssetSmokeTarget.Token}");
        }

        /// <summary>
        /// Host counterpart of the presence check, using the same client_warparty_present key and
        /// syncId, so the host and client results can be compared.
        /// </summary>
        private void StartHostWarPartyPresentStep(string testId, int expectedPresence, float timeoutSeconds)
        {
            if (_companionAssetSmokeTarget == null)
            {
                RecordSkip(testId, "no companion asset fixture exists");
                RunNextStep();
                return;
            }

            _total++;
            StartHostObservation(
                testId,
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = _companionAssetSmokeTarget.Token.ToString(),
                    Key = "client_warparty_present",
                    ExpectedInt = expectedPresence,
                    TimeoutSeconds = timeoutSeconds,
                });
        }

        /// <summary>
        /// The expected string is built by the caller's delegate at call time, from whatever the
        /// target then holds, including values restored from a sidecar.
        /// </summary>
        private void StartClientWarPartyBindingStep(string testId, string key, Func<SmokeTarget, string> buildExpectedString, float timeoutSeconds)
        {
            if (_companionAssetSmokeTarget == null)
            {
                RecordSkip(testId, "no companion asset fixture exists");
                RunNextStep();
                return;
            }

            StartRemoteObservation(
                testId,
                new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = _companionAssetSmokeTarget.Token.ToString(),
                    Key = key,
                    ExpectedString = buildExpectedString(_companionAssetSmokeTarget),
                    TimeoutSeconds = timeoutSeconds,
                },
                $"checking client war-party binding key={key} syncId={_companionAssetSmokeTarget.Token}");
        }

        /// <summary>
        /// Host counterpart of the binding check. Its delegate likewise builds the expected string
        /// from the stored target when the step starts.
        /// </summary>
        private void StartHostWarPartyStringStep(string testId, string key, Func<SmokeTarget, string> buildExpectedString, float timeoutSeconds)
        {
            if (_companionAssetSmokeTarget == null)
            {
                RecordSkip(testId, "no companion asset fixture exists");
                RunNextStep();
                return;
            }

            _total++;
            StartHostObservation(
                testId,
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = _companionAssetSmokeTarget.Token.ToString(),
                    Key = key,
                    ExpectedString = buildExpectedString(_companionAssetSmokeTarget),
                    TimeoutSeconds = timeoutSeconds,
                });
        }

        /// <summary>
        /// Integer variant of the client check, with a caller-supplied key and expected value.
        /// </summary>
        private void StartClientWarPartyIntStep(string testId, string key, int expectedInt, float timeoutSeconds)
        {
            if (_companionAssetSmokeTarget == null)
            {
                RecordSkip(testId, "no companion asset fixture exists");
                RunNextStep();
                return;
            }

            StartRemoteObservation(
                testId,
                new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = _companionAssetSmokeTarget.Token.ToString(),
                    Key = key,
                    ExpectedInt = expectedInt,
                    TimeoutSeconds = timeoutSeconds,
                },
                $"checking client war-party key={key} syncId={_companionAssetSmokeTarget.Token}");
        }

        /// <summary>
        /// Integer variant on the host. It is counted before starting, while the skip branch is not
        /// counted.
        /// </summary>
        private void StartHostWarPartyIntStep(string testId, string key, int expectedInt, float timeoutSeconds)
        {
            if (_companionAssetSmokeTarget == null)
            {
                RecordSkip(testId, "no companion asset fixture exists");
                RunNextStep();
                return;
            }

            _total++;
            StartHostObservation(
                testId,
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = _companionAssetSmokeTarget.Token.ToString(),
                    Key = key,
                    ExpectedInt = expectedInt,
                    TimeoutSeconds = timeoutSeconds,
                });
        }

        /// <summary>
        /// Client check that client_warparty_finance_cached reaches 1 for this war party within the
        /// caller's timeout.
        /// </summary>
        private void StartClientWarPartyFinanceCacheStep(string testId, float timeoutSeconds)
        {
            if (_companionAssetSmokeTarget == null)
            {
                RecordSkip(testId, "no companion asset fixture exists");
                RunNextStep();
                return;
            }

            StartRemoteObservation(
                testId,
                new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = _companionAssetSmokeTarget.Token.ToString(),
                    Key = "client_warparty_finance_cached",
                    ExpectedInt = 1,
                    TimeoutSeconds = timeoutSeconds,
                },
                $"checking client war-party finance cache syncId={_companionAssetSmokeTarget.Token}");
        }

        private void StartClientWarPartyFinanceIncomeStep(string testId, bool isPending, int expectedInt, float timeoutSeconds)
        {
            if (_companionAssetSmokeTarget == null)
            {
                RecordSkip(testId, "no companion asset fixture exists");
                RunNextStep();
                return;
            }

            // isPending chooses between the pending-income key and the plain income key. Both use
            // the same label below, so the description does not show which key was checked.
            string key = isPending ? "client_warparty_finance_pending_income" : "client_warparty_finance_income";
            StartRemoteObservation(
                testId,
                new TestCommandPacket
                {
                    TestId = testId,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = _companionAssetSmokeTarget.Token.ToString(),
                    Key = key,
                    ExpectedInt = expectedInt,
                    TimeoutSeconds = timeoutSeconds,
                },
                $"checking client war-party finance income syncId={_companionAssetSmokeTarget.Token}");
        }
    }
}
