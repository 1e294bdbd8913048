/*
 * Builds the host-side steps of the shared-clan test suites and resolves the saved asset targets
 * those steps check. Most methods only append steps to _steps: each either hands a
 * TestCommandPacket to the host or remote queue helpers, or wraps a small step object's Execute in
 * an Action, so steps run in the order these methods are called. The removed-asset checks read
 * _companionAssetSmokeTarget and _companionCaravanSmokeTarget through lambdas, so they see
 * whatever those fields hold when the step runs, not when it was queued. Target resolution first
 * trusts the saved sync id and otherwise searches the WorldPartyRegistry for exactly one matching
 * active party, writing the result back into the target's Token. Two sidecar readers parse
 * key=value fixture files from the test-results folder and reject a missing or zero sync id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using Diagnostics;
using TestCommands;

namespace BannerlordTogether.Testing
{

    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Queues four absence checks: war party and caravan, each on the host (remote false) and
        /// then on the client (remote true). Each pair uses the same metadata key and aux builder,
        /// so both sides are judged on the same values.
        /// </summary>
        private void QueueSharedClanAssetDiplomacyRemovedAssetAssertions(string prefix)
        {
            // The target lambda reads the field when the step executes. A target reassigned after
            // queuing, for example by TryResolveSharedClanAssetDiplomacyTargets, is therefore
            // still seen.
            QueueAssetMetadataAbsenceObservation(
                prefix + "_HostWarPartyNotResurrected",
                false,
                "client_warparty_matching_leader_count",
                () => _companionAssetSmokeTarget,
                (target) => BuildWarPartyMetadataAux(target),
                "checking removed client war party did not resurrect on host");
            QueueAssetMetadataAbsenceObservation(
                prefix + "_ClientWarPartyNotResurrected",
                true,
                "client_warparty_matching_leader_count",
                () => _companionAssetSmokeTarget,
                (target) => BuildWarPartyMetadataAux(target),
                "checking removed client war party did not resurrect on client");
            QueueAssetMetadataAbsenceObservation(
                prefix + "_HostCaravanNotResurrected",
                false,
                "client_caravan_matching_leader_home_count",
                () => _companionCaravanSmokeTarget,
                (target) => BuildCaravanMetadataAux(target),
                "checking removed client caravan did not resurrect on host");
            QueueAssetMetadataAbsenceObservation(
                prefix + "_ClientCaravanNotResurrected",
                true,
                "client_caravan_matching_leader_home_count",
                () => _companionCaravanSmokeTarget,
                (target) => BuildCaravanMetadataAux(target),
                "checking removed client caravan did not resurrect on client");
        }

        /// <summary>
        /// Copies its arguments into a new AbsenceObservation and enqueues its Execute. Nothing is
        /// checked here; all the work happens when the queued step runs. The context text is stored
        /// as RemoteLabel whether or not the observation is remote.
        /// </summary>
        private void QueueAssetMetadataAbsenceObservation(
            string testId,
            bool remote,
            string key,
            Func<SmokeTarget> targetProvider,
            Func<SmokeTarget, string> auxProvider,
            string context)
        {
            AbsenceObservation observation = new AbsenceObservation();
            observation.GetRemovedAsset = targetProvider;
            observation.Owner = this;
            observation.TestId = testId;
            observation.Key = key;
            observation.IsRemote = remote;
            observation.BuildAuxValue = auxProvider;
            observation.RemoteLabel = context;
            // Only the bound Execute delegate goes into the queue, so the observation object stays
            // alive through that delegate until the step runs.
            _steps.Enqueue(new Action(observation.Execute));
        }

        /// <summary>
        /// Enqueues a VerifyRemovedWarTargetStep that carries this behavior as Owner and the given
        /// test id. It takes no further arguments, so whatever it checks comes from state reachable
        /// through Owner when it runs.
        /// </summary>
        private void QueueSharedClanAssetDiplomacyWarPeaceAssertion(string testId)
        {
            VerifyRemovedWarTargetStep step = new VerifyRemovedWarTargetStep();
            step.Owner = this;
            step.TestId = testId;
            _steps.Enqueue(new Action(step.Execute));
        }

        /// <summary>
        /// Joins host and client names with '|'. For example, HostName "A" and ClientName "B" give
        /// "A|B". A null part concatenates as an empty string, so a null ClientName gives "A|".
        /// </summary>
        private static string BuildWarPartyMetadataAux(SmokeTarget target)
        {
            return target.HostName + "|" + target.ClientName;
        }

        /// <summary>
        /// Same shape as the war-party aux, but uses Scenario as the second part. Host "A" with
        /// scenario "S" gives "A|S".
        /// </summary>
        private static string BuildCaravanMetadataAux(SmokeTarget target)
        {
            return target.HostName + "|" + target.Scenario;
        }

        /// <summary>
        /// Resolves both saved targets, war party first, and succeeds only if both resolve. If the
        /// war party fails, the caravan is never tried. Tokens are updated only on full success, so
        /// a failed call leaves both saved targets unchanged. The war-party out value may still be
        /// set when only the caravan fails.
        /// </summary>
        private bool TryResolveSharedClanAssetDiplomacyTargets(out ulong warPartySyncId, out ulong caravanSyncId, out string detail)
        {
            warPartySyncId = 0ul;
            caravanSyncId = 0ul;
            detail = "";

            // Both saved targets must exist before any registry lookup, because the resolvers
            // dereference target.Token and target fields.
            if (this._companionAssetSmokeTarget == null || this._companionCaravanSmokeTarget == null)
            {
                detail = "missing saved client asset target";
                return false;
            }

            string warPartyDetail;
            if (!TryResolveSharedClanAssetDiplomacyWarParty(this._companionAssetSmokeTarget, out warPartySyncId, out warPartyDetail))
            {
                detail = "war-party target could not be resolved: " + warPartyDetail;
                return false;
            }

            string caravanDetail;
            if (!TryResolveSharedClanAssetDiplomacyCaravan(this._companionCaravanSmokeTarget, out caravanSyncId, out caravanDetail))
            {
                detail = "caravan target could not be resolved: " + caravanDetail;
                return false;
            }

            // Writes the resolved ids back so later steps, and later calls, start from the current
            // sync ids. On the next call TryValidate will accept them directly without a metadata
            // search.
            this._companionAssetSmokeTarget.Token = warPartySyncId;
            this._companionCaravanSmokeTarget.Token = caravanSyncId;
            // Combines both resolver details, for example "war=validated syncId=7
            // party=p1;caravan=resolved-by-metadata saved=9 current=12".
            detail = "war=" + warPartyDetail + ";caravan=" + caravanDetail;
            return true;
        }

        /// <summary>
        /// Keeps the saved token if it still names an active war party. Otherwise it searches all
        /// registry war-party entries for an active party that the matcher accepts. Success needs
        /// exactly one such candidate; zero or several both fail.
        /// </summary>
        private static bool TryResolveSharedClanAssetDiplomacyWarParty(SmokeTarget target, out ulong syncId, out string detail)
        {
            MatchesAssetPartyPredicate matcher = new MatchesAssetPartyPredicate();
            matcher.Target = target;
            // When validation fails, its detail is overwritten below, so the reason the saved id
            // was rejected does not reach the caller.
            if (TryValidateSharedClanAssetDiplomacyTarget(target.Token, WorldPartyKind.WarParty, out MobileParty savedParty, out detail))
            {
                syncId = target.Token;
                return true;
            }

            // Entries are paired with their live party, inactive or missing parties are dropped,
            // and then the metadata matcher filters them. Because only a single candidate is
            // accepted, the descending order only affects how the id list appears in the failure
            // detail.
            List<PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>> candidates = WorldPartyRegistry.Entries()
                .Where(entry => entry.Kind == WorldPartyKind.WarParty)
                .Select(entry => new PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>(entry, WorldPartyRegistry.FindRegisteredParty(entry.SyncId, WorldPartyKind.WarParty)))
                .Where(pair => pair.Party()?.IsActive == true)
                .Where(matcher.Execute)
                .OrderByDescending(pair => pair.Entry().SyncId)
                .ToList();
            // Example: saved token 17 no longer validates and one active match with SyncId 23
            // remains, giving syncId 23 and "resolved-by-metadata saved=17 current=23".
            if (candidates.Count == 1)
            {
                syncId = candidates[0].Entry().SyncId;
                detail = string.Format("resolved-by-metadata saved={0} current={1}", target.Token, syncId);
                return true;
            }

            syncId = 0ul;
            // Lists every candidate id, highest first. An empty list ("candidates=") means nothing
            // matched; two or more ids mean the match was ambiguous, for example "saved=17
            // candidates=31,23".
            detail = string.Format("saved={0} candidates={1}", target.Token, string.Join(",", candidates.Select(pair => pair.Entry().SyncId)));
            return false;
        }

        /// <summary>
        /// Mirrors the war-party resolver for caravans, using CaravanResolution as the filter. As
        /// with war parties, the saved token wins if it validates, and otherwise exactly one
        /// matching active caravan is required.
        /// </summary>
        private static bool TryResolveSharedClanAssetDiplomacyCaravan(SmokeTarget target, out ulong syncId, out string detail)
        {
            CaravanResolution resolution = new CaravanResolution();
            resolution.Target = target;
            // A validated token returns at once, and the filter object set up above plays no part
            // in that case.
            if (TryValidateSharedClanAssetDiplomacyTarget(target.Token, WorldPartyKind.Caravan, out MobileParty savedParty, out detail))
            {
                syncId = target.Token;
                return true;
            }

            List<PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>> candidates = WorldPartyRegistry.Entries()
                .Where(entry => entry.Kind == WorldPartyKind.Caravan)
                .Select(entry => new PartyPair<WorldPartyRegistry.RegistryEntry, MobileParty>(entry, WorldPartyRegistry.FindRegisteredParty(entry.SyncId, WorldPartyKind.Caravan)))
                .Where(pair => pair.Party()?.IsActive == true)
                .Where(resolution.Execute)
                .OrderByDescending(pair => pair.Entry().SyncId)
                .ToList();
            // A single candidate becomes the new sync id; the caller stores it into the caravan
            // target's Token.
            if (candidates.Count == 1)
            {
                syncId = candidates[0].Entry().SyncId;
                detail = string.Format("resolved-by-metadata saved={0} current={1}", target.Token, syncId);
                return true;
            }

            // On zero or multiple candidates, syncId is reset to 0 so the caller cannot mistake it
            // for a resolved id.
            syncId = 0ul;
            detail = string.Format("saved={0} candidates={1}", target.Token, string.Join(",", candidates.Select(pair => pair.Entry().SyncId)));
            return false;
        }

        /// <summary>
        /// Checks a sync id in four stages: non-zero, present in the registry, registered under the
        /// expected kind, and bound to an active party. The detail string names the first stage
        /// that failed.
        /// </summary>
        private static bool TryValidateSharedClanAssetDiplomacyTarget(ulong syncId, WorldPartyKind expectedKind, out MobileParty party, out string detail)
        {
            party = null;
            // Zero is treated as "no id", so it fails before any registry access.
            if (syncId == 0ul)
            {
                detail = "syncId=0";
                return false;
            }

            if (!WorldPartyRegistry.TryGetEntry(syncId, out WorldPartyRegistry.RegistryEntry registryEntry))
            {
                detail = string.Format("syncId={0} missing-registry-entry", syncId);
                return false;
            }

            if (registryEntry.Kind != expectedKind)
            {
                // Example: id 5 registered as a caravan but checked as a war party gives "syncId=5
                // kind=Caravan expected=WarParty".
                detail = string.Format("syncId={0} kind={1} expected={2}", syncId, registryEntry.Kind, expectedKind);
                return false;
            }

            // The party is assigned before the activity check, so on the inactive branch the out
            // parameter may still hold a non-null but inactive party. Callers should trust the
            // return value, not party != null.
            party = WorldPartyRegistry.FindRegisteredParty(syncId, expectedKind);
            if (party?.IsActive != true)
            {
                detail = string.Format("syncId={0} inactive-or-missing-party", syncId);
                return false;
            }

            detail = string.Format("validated syncId={0} party={1}", syncId, party.StringId);
            return true;
        }

        /// <summary>
        /// Enqueues a CleanupNeutralWarStep with this behavior as Owner and the given test id, to
        /// run after every step already queued.
        /// </summary>
        private void QueueClearSharedClanAssetDiplomacyWar(string testId)
        {
            CleanupNeutralWarStep step = new CleanupNeutralWarStep();
            step.Owner = this;
            step.TestId = testId;
            _steps.Enqueue(new Action(step.Execute));
        }

        /// <summary>
        /// The path is relative to the process's current working directory, not the assembly
        /// location. Changing the working directory moves where the fixture is expected.
        /// </summary>
        private static string SharedClanAssetDiplomacySidecarPath()
        {
            return Path.Combine(
                Path.Combine(Environment.CurrentDirectory, "test-results"),
                "shared-clan-asset-diplomacy-fixture.txt");
        }

        /// <summary>
        /// Parses the asset-diplomacy fixture as key=value lines. The war-party id, caravan id and
        /// war target kingdom id are required; the four hero and settlement ids are optional and
        /// default to "". On failure, sidecar is a fresh object that may be partly filled.
        /// </summary>
        private static bool TryReadSharedClanAssetDiplomacySidecar(
            out PartyTestTarget sidecar,
            out string error)
        {
            sidecar = new PartyTestTarget();
            error = "";
            string path = SharedClanAssetDiplomacySidecarPath();
            if (!File.Exists(path))
            {
                error = "asset diplomacy fixture sidecar not found: " + path;
                return false;
            }

            // Keys are compared ordinally, so they are case-sensitive and must match exactly after
            // trimming.
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string rawLine in File.ReadAllLines(path))
            {
                // Only the first '=' splits a line, so values may contain '='. A line with no '=',
                // or starting with '=', gives a separator of -1 or 0 and is skipped. A later
                // duplicate key overwrites an earlier one. Example: "warPartySyncId = 42" stores
                // key "warPartySyncId" with value "42".
                int separator = rawLine.IndexOf('=');
                if (separator <= 0)
                {
                    continue;
                }

                values[rawLine.Substring(0, separator).Trim()] = rawLine.Substring(separator + 1).Trim();
            }

            // BaseId receives the war-party sync id. A missing key, a non-numeric or negative
            // value, or a zero all fail here.
            if (!values.TryGetValue("warPartySyncId", out string warPartySyncId)
                || !ulong.TryParse(warPartySyncId, out sidecar.BaseId)
                || sidecar.BaseId == 0ul)
            {
                error = "asset diplomacy sidecar has invalid warPartySyncId: " + path;
                return false;
            }

            // SeedValue receives the caravan sync id under the same rules: present, parsable as
            // ulong, and non-zero.
            if (!values.TryGetValue("caravanSyncId", out string caravanSyncId)
                || !ulong.TryParse(caravanSyncId, out sidecar.SeedValue)
                || sidecar.SeedValue == 0ul)
            {
                error = "asset diplomacy sidecar has invalid caravanSyncId: " + path;
                return false;
            }

            // Comment receives the war target kingdom id. A blank or whitespace-only value counts
            // as missing.
            if (!values.TryGetValue("warTargetKingdomId", out sidecar.Comment)
                || string.IsNullOrWhiteSpace(sidecar.Comment))
            {
                error = "asset diplomacy sidecar has invalid warTargetKingdomId: " + path;
                return false;
            }

            // The optional values go into PartyName, LeaderName, FactionName and TroopName in that
            // order. A missing key leaves "" rather than null, so later string use need not
            // null-check.
            sidecar.PartyName = values.TryGetValue("warPartyClientLeaderHeroId", out string warPartyClientLeaderHeroId) ? warPartyClientLeaderHeroId : "";
            sidecar.LeaderName = values.TryGetValue("warPartyHostProxyHeroId", out string warPartyHostProxyHeroId) ? warPartyHostProxyHeroId : "";
            sidecar.FactionName = values.TryGetValue("caravanClientLeaderHeroId", out string caravanClientLeaderHeroId) ? caravanClientLeaderHeroId : "";
            sidecar.TroopName = values.TryGetValue("caravanHomeSettlementId", out string caravanHomeSettlementId) ? caravanHomeSettlementId : "";
            return true;
        }

        /// <summary>
        /// Built like the asset-diplomacy path; only the file name differs, so both fixtures live
        /// in the same test-results folder under the working directory.
        /// </summary>
        private static string SharedClanSymmetricAssetsSidecarPath()
        {
            return Path.Combine(
                Path.Combine(Environment.CurrentDirectory, "test-results"),
                "shared-clan-symmetric-assets-fixture.txt");
        }

        /// <summary>
        /// Parses the symmetric-assets fixture with the same line rules as the asset-diplomacy
        /// reader. It requires four non-zero sync ids for client and host war party and caravan,
        /// and maps nine optional strings onto CampaignTestSnapshot fields.
        /// </summary>
        private static bool TryReadSharedClanSymmetricAssetsSidecar(
            out CampaignTestSnapshot sidecar,
            out string error)
        {
            sidecar = new CampaignTestSnapshot();
            error = "";
            string path = SharedClanSymmetricAssetsSidecarPath();
            if (!File.Exists(path))
            {
                error = "symmetric asset fixture sidecar not found: " + path;
                return false;
            }

            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string rawLine in File.ReadAllLines(path))
            {
                int separator = rawLine.IndexOf('=');
                if (separator <= 0)
                {
                    continue;
                }

                values[rawLine.Substring(0, separator).Trim()] = rawLine.Substring(separator + 1).Trim();
            }

            // Short-circuit evaluation stops at the first invalid id, so error names only that
            // key. Order of fields: TickStamp gets the client war party, FrameCount the client
            // caravan, StartTick the host war party, and EndTick the host caravan.
            if (!TryReadRequiredSidecarSyncId(values, "clientWarPartySyncId", path, out sidecar.TickStamp, out error)
                || !TryReadRequiredSidecarSyncId(values, "clientCaravanSyncId", path, out sidecar.FrameCount, out error)
                || !TryReadRequiredSidecarSyncId(values, "hostWarPartySyncId", path, out sidecar.StartTick, out error)
                || !TryReadRequiredSidecarSyncId(values, "hostCaravanSyncId", path, out sidecar.EndTick, out error))
            {
                return false;
            }

            // Optional ids are stored in snapshot fields whose names do not describe them. For
            // example, MapName holds the client war-party leader hero id and Owner the host
            // caravan debug label. Keep this mapping in step with any reader of the snapshot.
            sidecar.MapName = values.TryGetValue("clientWarPartyLeaderHeroId", out string clientWarPartyLeaderHeroId) ? clientWarPartyLeaderHeroId : "";
            sidecar.Phase = values.TryGetValue("clientWarPartyHostProxyHeroId", out string clientWarPartyHostProxyHeroId) ? clientWarPartyHostProxyHeroId : "";
            sidecar.Step = values.TryGetValue("clientCaravanLeaderHeroId", out string clientCaravanLeaderHeroId) ? clientCaravanLeaderHeroId : "";
            sidecar.Result = values.TryGetValue("clientCaravanHomeSettlementId", out string clientCaravanHomeSettlementId) ? clientCaravanHomeSettlementId : "";
            sidecar.ErrorText = values.TryGetValue("hostWarPartyLeaderHeroId", out string hostWarPartyLeaderHeroId) ? hostWarPartyLeaderHeroId : "";
            sidecar.ExpectedText = values.TryGetValue("hostCaravanLeaderHeroId", out string hostCaravanLeaderHeroId) ? hostCaravanLeaderHeroId : "";
            sidecar.ActualText = values.TryGetValue("hostCaravanHomeSettlementId", out string hostCaravanHomeSettlementId) ? hostCaravanHomeSettlementId : "";
            sidecar.Extra = values.TryGetValue("hostWarPartyDebugLabel", out string hostWarPartyDebugLabel) ? hostWarPartyDebugLabel : "";
            sidecar.Owner = values.TryGetValue("hostCaravanDebugLabel", out string hostCaravanDebugLabel) ? hostCaravanDebugLabel : "";
            return true;
        }

        /// <summary>
        /// Shared validator for the symmetric sidecar. It needs the key present, parsable as ulong,
        /// and non-zero. Example: "hostCaravanSyncId=abc" fails with "symmetric asset sidecar has
        /// invalid hostCaravanSyncId: &lt;path&gt;".
        /// </summary>
        private static bool TryReadRequiredSidecarSyncId(
            Dictionary<string, string> values,
            string key,
            string path,
            out ulong syncId,
            out string error)
        {
            // syncId is reset before parsing; on a failed parse ulong.TryParse itself leaves it 0.
            syncId = 0ul;
            if (!values.TryGetValue(key, out string raw)
                || !ulong.TryParse(raw, out syncId)
                || syncId == 0ul)
            {
                error = "symmetric asset sidecar has invalid " + key + ": " + path;
                return false;
            }

            error = "";
            return true;
        }

        /// <summary>
        /// Records companion baselines on both sides, performs the shared-clan join, then saves
        /// under the test autoload name with a 30 second limit. The baselines must be taken before
        /// the join so later roster checks have a reference.
        /// </summary>
        private void BuildSharedClanJoinedSaveSmokeSuite()
        {
            QueueHostMutation("SharedClanJoinedSave_HostRecordsCompanionBaseline", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "record_local_companion_roster_baseline",
                ExpectedString = "recorded",
                TimeoutSeconds = 5f
            }, "recording host companion baseline before joined save");
            // The client baseline is a MutateAndPush command sent through the remote observation
            // helper. The packet carries its own TestId, equal to the step id.
            QueueRemoteObservation("SharedClanJoinedSave_ClientRecordsCompanionBaseline", new TestCommandPacket
            {
                TestId = "SharedClanJoinedSave_ClientRecordsCompanionBaseline",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "record_local_companion_roster_baseline",
                ExpectedString = "recorded",
                TimeoutSeconds = 5f
            }, "recording client companion baseline before joined save");
            QueueSharedClanProductionJoin("SharedClanJoinedSave");
            QueueHostSaveAs("SharedClanJoinedSave_SaveActiveFixture", CoopSession.TestAutoLoadSaveName, 30f);
        }

        /// <summary>
        /// Runs after the joined save is loaded. It records fresh baselines from the reloaded state
        /// and then checks the joined state, including the dormant baseline, followed by the
        /// no-encounter checks.
        /// </summary>
        private void BuildSharedClanJoinedReloadSmokeSuite()
        {
            QueueHostMutation("SharedClanJoinedReload_HostRecordsCompanionBaseline", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "record_local_companion_roster_baseline",
                ExpectedString = "recorded",
                TimeoutSeconds = 5f
            }, "recording host companion baseline after joined reload");
            QueueRemoteObservation("SharedClanJoinedReload_ClientRecordsCompanionBaseline", new TestCommandPacket
            {
                TestId = "SharedClanJoinedReload_ClientRecordsCompanionBaseline",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "record_local_companion_roster_baseline",
                ExpectedString = "recorded",
                TimeoutSeconds = 5f
            }, "recording client companion baseline after joined reload");
            // The true argument adds the two dormant-baseline checks to the joined-state
            // assertions.
            QueueSharedClanJoinedStateAssertions("SharedClanJoinedReload", true);
            QueueSharedClanNoEncounterAssertions("SharedClanJoinedReload");
        }

        /// <summary>
        /// Brings the fixture back to the restored (separate) state only if needed, checks it, and
        /// then saves under the same autoload name as the joined suite.
        /// </summary>
        private void BuildSharedClanRestoredSaveSmokeSuite()
        {
            QueueSharedClanRestoreFixtureIfNeeded("SharedClanRestoredSavePrepare");
            QueueHostSaveAs("SharedClanRestoredSave_SaveActiveFixture", CoopSession.TestAutoLoadSaveName, 30f);
        }

        /// <summary>
        /// Reload counterpart of the restored save suite. It only asserts; nothing is mutated
        /// before the checks.
        /// </summary>
        private void BuildSharedClanRestoredReloadSmokeSuite()
        {
            QueueSharedClanRestoredStateAssertions("SharedClanRestoredReload");
            QueueSharedClanNoEncounterAssertions("SharedClanRestoredReload");
        }

        /// <summary>
        /// Forwards directly to the host-driven join and adds no steps of its own.
        /// </summary>
        private void QueueSharedClanProductionJoin(string prefix)
        {
            QueueHostSharedClanProductionJoin(prefix);
        }

        /// <summary>
        /// Drives the join through the host's action menu in a fixed order: confirm both sides
        /// start Separate, open the menu, pick the join preview, expect NeedsConfirmation, confirm,
        /// expect Allowed, apply, and then check the client's results. Moving the confirm step
        /// before the NeedsConfirmation observation would remove the check that the warning appears
        /// at all.
        /// </summary>
        private void QueueHostSharedClanProductionJoin(string prefix)
        {
            // Host observations pass no context text and no TestId inside the packet, unlike the
            // remote ones.
            QueueHostObservation(prefix + "_HostModeSeparate", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f
            });
            // Both sides must report Separate, with up to 30 seconds each, before the join starts,
            // so the test starts from a known clan mode.
            QueueRemoteObservation(prefix + "_ClientModeSeparate", new TestCommandPacket
            {
                TestId = prefix + "_ClientModeSeparate",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Separate",
                TimeoutSeconds = 30f
            }, "waiting for client separate clan mode before host shared-clan join");
            QueueHostMutation(prefix + "_HostOpensBtActionMenu", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "open_bt_action_menu",
                ExpectedString = "opened"
            }, "opening host BT action menu before shared-clan join");
            QueueHostMutation(prefix + "_HostSelectsJoinPreview", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "select_bt_action_shared_clan_join",
                ExpectedString = "selected"
            }, "selecting host shared-clan join preview");
            QueueHostObservation(prefix + "_HostPreflightNeedsConfirmation", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_last_outcome",
                ExpectedString = "NeedsConfirmation",
                TimeoutSeconds = 20f
            });
            QueueHostMutation(prefix + "_HostConfirmsPreflight", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "confirm_host_shared_clan_preflight",
                ExpectedString = "confirmed"
            }, "confirming host shared-clan preflight warning");
            QueueHostObservation(prefix + "_HostPreflightAllowed", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_preflight_last_outcome",
                ExpectedString = "Allowed",
                TimeoutSeconds = 20f
            });
            // The host only expects "requested" here; whether the join took effect is judged by
            // the client observations that follow.
            QueueHostMutation(prefix + "_HostAppliesJoin", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "apply_host_shared_clan_join",
                ExpectedString = "requested"
            }, "applying host-approved shared-clan join");
            // The client must report Planned, zero blockers and zero cleanup, and then the native
            // probe must read 1. These run in sequence after the host apply.
            QueueRemoteObservation(prefix + "_ClientJoinApplyPlanned", new TestCommandPacket
            {
                TestId = prefix + "_ClientJoinApplyPlanned",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_join_apply_last_outcome",
                ExpectedString = "Planned",
                TimeoutSeconds = 20f
            }, "checking client received shared-clan join apply result");
            QueueRemoteObservation(prefix + "_ClientJoinApplyNoBlockers", new TestCommandPacket
            {
                TestId = prefix + "_ClientJoinApplyNoBlockers",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_join_apply_last_blockers",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking shared-clan join apply blocker count");
            QueueRemoteObservation(prefix + "_ClientJoinApplyNoCleanup", new TestCommandPacket
            {
                TestId = prefix + "_ClientJoinApplyNoCleanup",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_join_apply_last_cleanup",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking shared-clan join apply cleanup count");
            QueueRemoteObservation(prefix + "_ClientNativeJoinApplied", new TestCommandPacket
            {
                TestId = prefix + "_ClientNativeJoinApplied",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_native_probe_applied",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking host-approved shared-clan join changed client presentation state");
            // The full joined-state check, including the dormant baseline, runs last so it sees
            // the completed join.
            QueueSharedClanJoinedStateAssertions(prefix, true);
        }

        /// <summary>
        /// One host command restores the fixture if needed and expects "ready", with a 10 second
        /// limit. The restored-state assertions then confirm the outcome either way.
        /// </summary>
        private void QueueSharedClanRestoreFixtureIfNeeded(string prefix)
        {
            QueueHostMutation(prefix + "_HostRequestsRestoreIfNeeded", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "request_shared_clan_restore_if_needed",
                ExpectedString = "ready",
                TimeoutSeconds = 10f
            }, "restoring already-shared fixture through the guarded shared-clan leave path if needed");
            QueueSharedClanRestoredStateAssertions(prefix);
        }

        /// <summary>
        /// Leave counterpart of the join. It opens the menu, selects the leave preview and expects
        /// Allowed directly, since there is no confirmation step, then applies. The client must
        /// report Applied, zero blockers and a native restore probe of 1 before the restored-state
        /// assertions run.
        /// </summary>
        private void QueueSharedClanProductionLeave(string prefix)
        {
            QueueHostMutation(prefix + "_HostOpensBtActionMenuShared", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "open_bt_action_menu",
                ExpectedString = "opened"
            }, "opening host BT action menu in shared clan mode");
            QueueHostMutation(prefix + "_HostSelectsLeavePreview", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "select_bt_action_shared_clan_leave",
                ExpectedString = "selected"
            }, "selecting host shared-clan leave preview");
            QueueHostObservation(prefix + "_HostLeavePreviewAllowed", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_leave_preview_last_outcome",
                ExpectedString = "Allowed",
                TimeoutSeconds = 20f
            });
            QueueHostMutation(prefix + "_HostAppliesLeave", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "apply_host_shared_clan_leave",
                ExpectedString = "requested"
            }, "applying host-approved shared-clan leave");
            QueueRemoteObservation(prefix + "_ClientLeaveApplyApplied", new TestCommandPacket
            {
                TestId = prefix + "_ClientLeaveApplyApplied",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_leave_apply_last_outcome",
                ExpectedString = "Applied",
                TimeoutSeconds = 20f
            }, "checking shared-clan leave apply outcome");
            QueueRemoteObservation(prefix + "_ClientLeaveApplyNoBlockers", new TestCommandPacket
            {
                TestId = prefix + "_ClientLeaveApplyNoBlockers",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_leave_apply_last_blockers",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking shared-clan leave apply blocker count");
            QueueRemoteObservation(prefix + "_ClientNativeLeaveApplied", new TestCommandPacket
            {
                TestId = prefix + "_ClientNativeLeaveApplied",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_native_leave_restore_probe_applied",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking guarded shared-clan leave apply restored client presentation state");
            QueueSharedClanRestoredStateAssertions(prefix);
        }

        /// <summary>
        /// Both sides must report Shared within 20 seconds. The client's clan name, tier and renown
        /// must each match the remote snapshot (1), its main hero must still lead, and the
        /// companion/family overlap must be 0. The companion roster is then compared to the
        /// recorded baseline. The dormant-baseline checks run only when includeDormantBaseline is
        /// true.
        /// </summary>
        private void QueueSharedClanJoinedStateAssertions(string prefix, bool includeDormantBaseline)
        {
            QueueHostObservation(prefix + "_HostModeShared", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Shared",
                TimeoutSeconds = 20f
            });
            QueueRemoteObservation(prefix + "_ClientModeShared", new TestCommandPacket
            {
                TestId = prefix + "_ClientModeShared",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "clan_mode",
                ExpectedString = "Shared",
                TimeoutSeconds = 20f
            }, "checking client shared clan mode");
            QueueRemoteObservation(prefix + "_ClientClanNameHost", new TestCommandPacket
            {
                TestId = prefix + "_ClientClanNameHost",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_name_matches_remote_snapshot",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking client local clan presentation joined host clan");
            QueueRemoteObservation(prefix + "_ClientClanTierHost", new TestCommandPacket
            {
                TestId = prefix + "_ClientClanTierHost",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_tier_matches_remote_snapshot",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking client local clan tier joined host clan");
            QueueRemoteObservation(prefix + "_ClientClanRenownHost", new TestCommandPacket
            {
                TestId = prefix + "_ClientClanRenownHost",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_renown_matches_remote_snapshot",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking client local clan renown joined host clan");
            QueueRemoteObservation(prefix + "_ClientMainHeroStillLeader", new TestCommandPacket
            {
                TestId = prefix + "_ClientMainHeroStillLeader",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_leader_is_main",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking client main hero remains native clan leader");
            QueueRemoteObservation(prefix + "_ClientNoCompanionFamilyOverlap", new TestCommandPacket
            {
                TestId = prefix + "_ClientNoCompanionFamilyOverlap",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_companion_family_overlap_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f
            }, "checking joined shared-clan roster invariant");
            // This comparison needs the companion baselines that the save and reload suites record
            // before reaching these assertions.
            QueueSharedClanCompanionRosterMatchesBaseline(prefix + "_CompanionRoster");

            // Skipping here leaves out only the two dormant-baseline observations; every earlier
            // check is always queued.
            if (!includeDormantBaseline)
            {
                return;
            }

            // The expected value 1 is sent on a key named for an at-least count, so the client
            // treats it as a minimum.
            QueueRemoteObservation(prefix + "_ClientDormantBaselineCount", new TestCommandPacket
            {
                TestId = prefix + "_ClientDormantBaselineCount",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_dormant_baseline_count_at_least",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            }, "checking at least one dormant baseline persists for joined client");
            QueueRemoteObservation(prefix + "_ClientDormantBaselineState", new TestCommandPacket
            {
                TestId = prefix + "_ClientDormantBaselineState",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "shared_clan_dormant_baseline_state",
                ExpectedString = "SnapshotOnly",
                TimeoutSeconds = 5f
            }, "checking dormant baseline state for joined client");
        }
    }
}
