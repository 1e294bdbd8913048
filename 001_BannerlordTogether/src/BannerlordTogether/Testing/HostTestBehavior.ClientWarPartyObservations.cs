/*
 * Runs host-side test steps for client war parties. The Queue methods only add closures to
 * `_steps`; nothing runs until a step is dequeued. Some steps hand off to observation start
 * methods. Others build fixtures directly: they push finance snapshots and income, put the
 * companion war party into a besieging AI army, and later tear that army and siege down. Steps
 * share state through `_companionAssetSmokeTarget`, the shared-clan targets and
 * `_armySmokeTarget`, so order matters. The army siege fixture must run before its remote
 * observations and its cleanup, and the cleanup clears `_armySmokeTarget` for whatever follows. A
 * pair of sidecar steps writes the four asset sync ids to XML and reads them back into fresh
 * targets.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Conversation.Tags;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Buildings;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Engine;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.Missions.NetworkComponents;
using TaleWorlds.MountAndBlade.Source.Missions;
using TaleWorlds.ObjectSystem;
using TestCommands;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Each Queue...Observation method captures its arguments in a closure and calls the
        /// matching start method only when that step is dequeued. Fixtures queued earlier have
        /// therefore already run. The Remote and Host variants differ only in which start method
        /// the closure invokes.
        /// </summary>
        private void QueueClientWarPartyRemoteObservation(string testId, int expectedPresent, float timeoutSeconds = 20f)
        {
            _steps.Enqueue(() => StartClientWarPartyPresentStep(testId, expectedPresent, timeoutSeconds));
        }

        private void QueueClientWarPartyHostObservation(string testId, int expectedPresent, float timeoutSeconds = 20f)
        {
            _steps.Enqueue(() => StartHostWarPartyPresentStep(testId, expectedPresent, timeoutSeconds));
        }

        /// <summary>
        /// The expected-value selector is not invoked here; it is passed as is to the start step
        /// together with the key and timeout.
        /// </summary>
        private void QueueClientWarPartyRemoteStringObservation(string testId, string key, Func<SmokeTarget, string> expected, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(() => StartClientWarPartyBindingStep(testId, key, expected, timeoutSeconds));
        }

        private void QueueClientWarPartyHostStringObservation(string testId, string key, Func<SmokeTarget, string> expected, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(() => StartHostWarPartyStringStep(testId, key, expected, timeoutSeconds));
        }

        private void QueueClientWarPartyRemoteIntObservation(string testId, string key, int expectedInt, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(() => StartClientWarPartyIntStep(testId, key, expectedInt, timeoutSeconds));
        }

        private void QueueClientWarPartyHostIntObservation(string testId, string key, int expectedInt, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(() => StartHostWarPartyIntStep(testId, key, expectedInt, timeoutSeconds));
        }

        /// <summary>
        /// Only the test id and timeout are captured; the finance cache step decides what to
        /// compare.
        /// </summary>
        private void QueueClientWarPartyFinanceObservation(string testId, float timeoutSeconds)
        {
            _steps.Enqueue(() => StartClientWarPartyFinanceCacheStep(testId, timeoutSeconds));
        }

        /// <summary>
        /// Host fixture step that sets the canonical client war party's trade gold and pushes a
        /// finance snapshot tagged "e2e-income-threshold". The pass records only that the snapshot
        /// was sent. Its key, target and expected value describe what a later finance observation
        /// is meant to see, not something checked here.
        /// </summary>
        private void QueueClientWarPartyIncomeSnapshotFixture()
        {
            _steps.Enqueue(() =>
            {
                // A missing companion fixture is a skip, which leaves `_total` untouched; only the
                // failure and pass paths below count toward `_total`.
                if (_companionAssetSmokeTarget == null)
                {
                    RecordSkip("CompanionAssetDisband_HostWarPartyIncomeSnapshot", "no companion asset fixture exists");
                    RunNextStep();
                    return;
                }

                // The party is looked up by the fixture's sync id as a registered war party; a
                // party that is found but inactive is treated the same as one that is absent.
                var party = WorldPartyRegistry.FindRegisteredParty(_companionAssetSmokeTarget.Token, WorldPartyKind.WarParty);
                if (party == null || !party.IsActive)
                {
                    _total++;
                    RecordFailure(
                        "CompanionAssetDisband_HostWarPartyIncomeSnapshot",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "client_warparty_present",
                            ExpectedInt = 1
                        },
                        "host-fixture",
                        "income-snapshot",
                        "missing",
                        "host canonical client war-party missing syncId=" + _companionAssetSmokeTarget.Token);
                    RunNextStep();
                    return;
                }

                // Trade gold is set before the send so the snapshot carries the new value.
                party.PartyTradeGold = 15000;
                ClientWarPartyCreationBehavior.SendWarPartyFinanceSnapshot(party, "e2e-income-threshold");
                _total++;
                RecordPass(
                    "CompanionAssetDisband_HostWarPartyIncomeSnapshot",
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "client_warparty_finance_income",
                        TargetId = _companionAssetSmokeTarget.Token.ToString(),
                        ExpectedInt = 500
                    },
                    "host-fixture",
                    "income-snapshot",
                    "syncId=" + _companionAssetSmokeTarget.Token + " party=" + party.StringId + " tradeGold=" + party.PartyTradeGold);
                RunNextStep();
            });
        }

        /// <summary>
        /// Host fixture step that sends a separate-mode income of 333 to the war party's actual
        /// clan with withdrawals applied. The pass packet expects a pending income of 333, the same
        /// amount passed to the send. As with the snapshot fixture, nothing is read back before the
        /// pass is recorded.
        /// </summary>
        private void QueueClientWarPartyIncomeDeltaFixture()
        {
            _steps.Enqueue(() =>
            {
                if (_companionAssetSmokeTarget == null)
                {
                    RecordSkip("CompanionAssetDisband_HostWarPartyIncomeDelta", "no companion asset fixture exists");
                    RunNextStep();
                    return;
                }

                var party = WorldPartyRegistry.FindRegisteredParty(_companionAssetSmokeTarget.Token, WorldPartyKind.WarParty);
                if (party == null || !party.IsActive)
                {
                    _total++;
                    RecordFailure(
                        "CompanionAssetDisband_HostWarPartyIncomeDelta",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "client_warparty_present",
                            ExpectedInt = 1
                        },
                        "host-fixture",
                        "income-delta",
                        "missing",
                        "host canonical client war-party missing syncId=" + _companionAssetSmokeTarget.Token);
                    RunNextStep();
                    return;
                }

                ClientWarPartyCreationBehavior.SendSeparateModeClientWarPartyIncome(
                    party,
                    party.ActualClan,
                    333,
                    applyWithdrawals: true);
                _total++;
                RecordPass(
                    "CompanionAssetDisband_HostWarPartyIncomeDelta",
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "client_warparty_finance_pending_income",
                        TargetId = _companionAssetSmokeTarget.Token.ToString(),
                        ExpectedInt = 333
                    },
                    "host-fixture",
                    "income-delta",
                    "syncId=" + _companionAssetSmokeTarget.Token + " party=" + party.StringId);
                RunNextStep();
            });
        }

        /// <summary>
        /// The start step receives the consume-pending flag ahead of the expected income amount.
        /// </summary>
        private void QueueClientWarPartyFinanceIncomeObservation(string testId, int expectedIncome, bool consumePending, float timeoutSeconds)
        {
            _steps.Enqueue(() => StartClientWarPartyFinanceIncomeStep(testId, consumePending, expectedIncome, timeoutSeconds));
        }

        /// <summary>
        /// Host fixture that turns the companion war party into a member of a besieging AI army. It
        /// finds a fortification and an AI lord party and makes the siege hostile. It holds both
        /// parties in place and freezes their AI so the campaign cannot undo the setup. It then
        /// records where everything is in `_armySmokeTarget` for the remote observations and the
        /// cleanup.
        /// </summary>
        private void QueueClientWarPartyArmySiegeFixture()
        {
            _steps.Enqueue(() =>
            {
                if (_companionAssetSmokeTarget == null)
                {
                    RecordSkip("ClientWarPartyArmySiege_HostFixture", "no companion war-party fixture exists");
                    RunNextStep();
                    return;
                }

                // Unlike a missing companion war party, a missing or unresolvable siege fixture
                // counts as a skip, not a failure.
                var siegeTarget = GetSiegeStateSmokeTarget("");
                if (siegeTarget == null || !TryResolveSiegeStateSmokeTarget(siegeTarget, out var settlement, out var leader))
                {
                    RecordSkip("ClientWarPartyArmySiege_HostFixture", "no clean fortification and AI lord party fixture found");
                    RunNextStep();
                    return;
                }

                var companionParty = WorldPartyRegistry.FindRegisteredParty(_companionAssetSmokeTarget.Token, WorldPartyKind.WarParty);
                if (companionParty == null || !companionParty.IsActive)
                {
                    _total++;
                    RecordFailure(
                        "ClientWarPartyArmySiege_HostFixture",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "client_warparty_present",
                            ExpectedInt = 1
                        },
                        "host-fixture",
                        "client-warparty-active",
                        "missing",
                        "host canonical companion war-party missing syncId=" + _companionAssetSmokeTarget.Token);
                    RunNextStep();
                    return;
                }

                // The `Army` constructor below takes a `Kingdom`, so a leader whose map faction is
                // not a kingdom cannot head the new army.
                var leaderKingdom = leader.MapFaction as Kingdom;
                if (leaderKingdom == null)
                {
                    RecordSkip("ClientWarPartyArmySiege_HostFixture", "AI army leader '" + leader.StringId + "' has no kingdom map faction");
                    RunNextStep();
                    return;
                }

                // Counted once before the try, so both the pass and the catch branch are included
                // in the total.
                _total++;
                var expectedPacket = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = _companionAssetSmokeTarget.Token.ToString(),
                    Key = "worldparty_army_leader_id",
                    ExpectedString = leader.StringId
                };

                try
                {
                    // The hostile setup runs first; the leader is then moved to the gate and held
                    // so it stays at the settlement it is besieging.
                    EnsureHostileSiegeFixture(settlement, leader, "ClientWarPartyArmySiege_HostFixture");
                    leader.Position = settlement.GatePosition;
                    leader.SetMoveModeHold();
                    companionParty.SetMoveModeHold();
                    FreezePartyAiForE2E(leader, "ClientWarPartyArmySiege_HostFixture");
                    FreezePartyAiForE2E(companionParty, "ClientWarPartyArmySiege_HostFixture");
                    // Each AI tweak has its own empty catch, so one throwing neither skips the
                    // others nor fails the fixture.
                    try { leader.Ai.SetDoNotMakeNewDecisions(true); } catch { }
                    try { leader.Ai.SetDoNotAttackMainParty(9999); } catch { }
                    try { companionParty.Ai.SetDoNotMakeNewDecisions(true); } catch { }
                    try { companionParty.Ai.SetDoNotAttackMainParty(9999); } catch { }

                    var previousArmyLeaderId = string.Empty;
                    var army = leader.Army;
                    // True when the leader has no army (null differs from the leader) or belongs
                    // to someone else's army. For example, if the leader serves in an army led by
                    // party X, X's id is kept as the previous leader and a new army is created. If
                    // the leader already leads its army, that army is reused and the previous id
                    // stays empty.
                    if (army?.LeaderParty != leader)
                    {
                        previousArmyLeaderId = army?.LeaderParty?.StringId ?? string.Empty;
                        army = new Army(leaderKingdom, leader, Army.ArmyTypes.Besieger);
                    }

                    // Set again here because a reused army may have had another type.
                    army.ArmyType = Army.ArmyTypes.Besieger;
                    // Periodic army ticks are turned off before the companion joins, so the
                    // campaign's own army logic does not change the composition while the test
                    // watches it.
                    ArmySyncBehavior.DisableArmyPeriodicTicks(army);
                    ArmySyncBehavior.AddPartyToArmyForDebug(army, companionParty, sendSnapshot: true, "e2e client-warparty-army-siege");
                    // Starts a siege only when the settlement has none, so an existing siege event
                    // is not duplicated.
                    if (settlement.SiegeEvent == null)
                        Campaign.Current.SiegeEventManager.StartSiegeEvent(settlement, leader);

                    // The field names are reused. `ScenarioName` holds the leader party id, `Kind`
                    // the leader hero id, `Tag` the companion party id, `Detail` the settlement
                    // id, `RecordId` the companion's sync id, and `Owner` the previous army leader
                    // id. The cleanup uses `Owner` to restore that army.
                    _armySmokeTarget = new ArmySmokeTarget
                    {
                        ScenarioName = leader.StringId,
                        Kind = leader.LeaderHero?.StringId ?? string.Empty,
                        Tag = companionParty.StringId,
                        Detail = settlement.StringId,
                        RecordId = _companionAssetSmokeTarget.Token,
                        Owner = previousArmyLeaderId
                    };

                    // Full world-party and siege syncs are sent after every change, so the
                    // snapshots carry the finished fixture.
                    WorldPartySyncBehavior.Instance?.SendFullSync("initial-or-requested");
                    SiegeSyncBehavior.Instance?.SendFullSync();
                    RecordPass(
                        "ClientWarPartyArmySiege_HostFixture",
                        expectedPacket,
                        "host-fixture",
                        expectedPacket.ExpectedString,
                        "settlement=" + settlement.StringId +
                        " leader=" + leader.StringId +
                        " armyLeader=" + army.LeaderParty?.StringId +
                        " previousArmyLeader=" + previousArmyLeaderId +
                        " member=" + companionParty.StringId +
                        " syncId=" + _companionAssetSmokeTarget.Token);
                }
                catch (Exception ex)
                {
                    // The base exception's message is reported; `RunNextStep` below runs after
                    // either branch.
                    RecordFailure("ClientWarPartyArmySiege_HostFixture", expectedPacket, "host-fixture", expectedPacket.ExpectedString, "", ex.GetBaseException().Message);
                }

                RunNextStep();
            });
        }

        /// <summary>
        /// Writes the four asset sync ids as attributes of one XML element, so they can be loaded
        /// back later by the read step.
        /// </summary>
        private void QueueWriteSharedClanSymmetricAssetsSidecar(string testId)
        {
            _steps.Enqueue(() =>
            {
                try
                {
                    // If any of the four targets is null, reading its `Token` throws here and the
                    // catch records a failure.
                    var doc = new XDocument(
                        new XElement(
                            "SharedClanSymmetricAssetsE2E",
                            new XAttribute("clientWarPartySyncId", _companionAssetSmokeTarget.Token),
                            new XAttribute("clientCaravanMobilePartyId", _companionCaravanSmokeTarget.Token),
                            new XAttribute("sharedHostWarPartySyncId", _sharedClanHostWarPartySmokeTarget.Token),
                            new XAttribute("sharedHostCaravanMobilePartyId", _sharedClanHostCaravanSmokeTarget.Token)));
                    var sidecarPath = SharedClanSymmetricAssetsSidecarPath();
                    var dir = System.IO.Path.GetDirectoryName(sidecarPath);
                    // `GetDirectoryName` yields an empty or null result for a bare file name, in
                    // which case there is no directory to create.
                    if (!string.IsNullOrEmpty(dir))
                        System.IO.Directory.CreateDirectory(dir);
                    doc.Save(sidecarPath);
                    _total++;
                    RecordPass(
                        testId,
                        new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "shared_clan_symmetric_assets" },
                        "host-fixture",
                        "wrote",
                        sidecarPath);
                }
                catch (Exception ex)
                {
                    RecordFailure(testId, new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "shared_clan_symmetric_assets" }, "host-fixture", "wrote", "", ex.GetBaseException().Message);
                }

                RunNextStep();
            });
        }

        /// <summary>
        /// Loads the sidecar and replaces all four asset targets with the stored sync ids.
        /// </summary>
        private void QueueReadSharedClanSymmetricAssetsSidecar(string testId)
        {
            _steps.Enqueue(() =>
            {
                var sidecarPath = SharedClanSymmetricAssetsSidecarPath();
                var expectedPacket = new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "shared_clan_symmetric_assets" };
                try
                {
                    // A missing file or bad XML throws from `Load`. A missing root or attribute
                    // gives a null value, and `ParseRequiredUlong` then throws with the
                    // attribute's name. All of these end in the catch as a failure.
                    var root = XDocument.Load(sidecarPath).Root;
                    var clientWarPartyId = ParseRequiredUlong(root?.Attribute("clientWarPartySyncId")?.Value, "clientWarPartySyncId");
                    var clientCaravanId = ParseRequiredUlong(root?.Attribute("clientCaravanMobilePartyId")?.Value, "clientCaravanMobilePartyId");
                    var sharedHostWarPartyId = ParseRequiredUlong(root?.Attribute("sharedHostWarPartySyncId")?.Value, "sharedHostWarPartySyncId");
                    var sharedHostCaravanId = ParseRequiredUlong(root?.Attribute("sharedHostCaravanMobilePartyId")?.Value, "sharedHostCaravanMobilePartyId");

                    // Each target is a new object with only `Token` set; any metadata held by the
                    // previous targets is discarded. The host resolvers below use `HostName`,
                    // `Scenario` and `Reason` to choose between metadata matching and direct
                    // validation of the saved token.
                    _companionAssetSmokeTarget = new SmokeTarget { Token = clientWarPartyId };
                    _companionCaravanSmokeTarget = new SmokeTarget { Token = clientCaravanId };
                    _sharedClanHostWarPartySmokeTarget = new SmokeTarget { Token = sharedHostWarPartyId };
                    _sharedClanHostCaravanSmokeTarget = new SmokeTarget { Token = sharedHostCaravanId };

                    _total++;
                    RecordPass(
                        testId,
                        expectedPacket,
                        "host-fixture",
                        sidecarPath,
                        "clientWarPartySyncId=" + clientWarPartyId +
                        ";clientCaravanMobilePartyId=" + clientCaravanId +
                        ";sharedHostWarPartySyncId=" + sharedHostWarPartyId +
                        ";sharedHostCaravanMobilePartyId=" + sharedHostCaravanId);
                }
                catch (Exception ex)
                {
                    RecordFailure(testId, expectedPacket, "host-fixture", sidecarPath, "", ex.GetBaseException().Message);
                }

                RunNextStep();
            });
        }

        /// <summary>
        /// Resolves all four shared-clan asset targets to their current sync ids. It stops at the
        /// first one that fails and returns its reason in `detail`.
        /// </summary>
        private bool TryResolveSharedClanSymmetricAssetTargets(out string detail)
        {
            detail = "";
            if (_companionAssetSmokeTarget == null ||
                _companionCaravanSmokeTarget == null ||
                _sharedClanHostWarPartySmokeTarget == null ||
                _sharedClanHostCaravanSmokeTarget == null)
            {
                detail = "missing one or more symmetric asset targets";
                return false;
            }

            // The order is client war party, client caravan, host war party, host caravan; the
            // first resolver that fails decides the message and the rest are not tried.
            if (!TryResolveSharedClanAssetDiplomacyWarParty(_companionAssetSmokeTarget, out var companionWarSyncId, out var companionWarDetail))
            {
                detail = "client war-party target could not be resolved: " + companionWarDetail;
                return false;
            }

            if (!TryResolveSharedClanAssetDiplomacyCaravan(_companionCaravanSmokeTarget, out var companionCaravanSyncId, out var companionCaravanDetail))
            {
                detail = "client caravan target could not be resolved: " + companionCaravanDetail;
                return false;
            }

            if (!TryResolveSharedClanHostWarParty(_sharedClanHostWarPartySmokeTarget, out var hostWarSyncId, out var hostWarDetail))
            {
                detail = "host war-party target could not be resolved: " + hostWarDetail;
                return false;
            }

            if (!TryResolveSharedClanHostCaravan(_sharedClanHostCaravanSmokeTarget, out var hostCaravanSyncId, out var hostCaravanDetail))
            {
                detail = "host caravan target could not be resolved: " + hostCaravanDetail;
                return false;
            }

            // Tokens are written back only after all four resolve, so a partial failure leaves
            // every saved token as it was.
            _companionAssetSmokeTarget.Token = companionWarSyncId;
            _companionCaravanSmokeTarget.Token = companionCaravanSyncId;
            _sharedClanHostWarPartySmokeTarget.Token = hostWarSyncId;
            _sharedClanHostCaravanSmokeTarget.Token = hostCaravanSyncId;
            detail = "clientWar=" + companionWarDetail +
                     ";clientCaravan=" + companionCaravanDetail +
                     ";hostWar=" + hostWarDetail +
                     ";hostCaravan=" + hostCaravanDetail;
            return true;
        }

        /// <summary>
        /// Finds the host war party for a saved target. It prefers matching by the target's
        /// `HostName` against the party's actual clan id, and falls back to validating the saved
        /// token when the target has no metadata.
        /// </summary>
        private static bool TryResolveSharedClanHostWarParty(
            SmokeTarget target,
            out ulong syncId,
            out string detail)
        {
            // Candidates are registry entries with a nonzero sync id that resolve to an active
            // registered war party whose actual clan id equals `HostName`. When `HostName` is
            // null, only parties with no actual clan, or a clan with a null id, match. Sorting by
            // descending sync id only affects the order in the failure message.
            var candidates = WorldPartyRegistry.Entries()
                .Where(entry => entry.SyncId != 0ul)
                .Select(entry => new { SyncId = entry.SyncId, Party = WorldPartyRegistry.FindRegisteredParty(entry.SyncId, WorldPartyKind.WarParty) })
                .Where(candidate => candidate.Party != null &&
                                    candidate.Party.IsActive)
                .Where(candidate => candidate.Party.ActualClan?.StringId == target.HostName)
                .OrderByDescending(candidate => candidate.SyncId)
                .ToList();

            // Exactly one match wins even if it differs from the saved token. For example, saved
            // 42 and a single candidate 57 give syncId 57 with detail "resolved-by-host-metadata
            // saved=42 current=57". If the match is 42, the detail says
            // "validated-by-host-metadata".
            if (candidates.Count == 1)
            {
                syncId = candidates[0].SyncId;
                detail = syncId == target.Token
                    ? "validated-by-host-metadata syncId=" + syncId + " party=" + (candidates[0].Party?.StringId ?? "")
                    : "resolved-by-host-metadata saved=" + target.Token + " current=" + syncId;
                return true;
            }

            // The saved token is checked directly only when there were no matches and the target
            // carries no `HostName` and no `Reason`. A target created by the sidecar read sets
            // only `Token`, so it depends on how those fields start out.
            if (candidates.Count == 0 &&
                string.IsNullOrEmpty(target.HostName) &&
                string.IsNullOrEmpty(target.Reason) &&
                TryValidateSharedClanAssetDiplomacyTarget(target.Token, WorldPartyKind.WarParty, out _, out detail))
            {
                syncId = target.Token;
                return true;
            }

            // Reached with several candidates, or with none plus metadata, or when direct
            // validation fails. This assignment overwrites any detail the validator produced.
            syncId = 0ul;
            detail = "saved=" + target.Token + " candidates=" + string.Join(",", candidates.Select(candidate => candidate.SyncId));
            return false;
        }

        /// <summary>
        /// Same resolution as the war-party version, but for registered caravans. Its no-metadata
        /// fallback also requires an empty `Scenario`.
        /// </summary>
        private static bool TryResolveSharedClanHostCaravan(
            SmokeTarget target,
            out ulong syncId,
            out string detail)
        {
            var candidates = WorldPartyRegistry.Entries()
                .Where(entry => entry.SyncId != 0ul)
                .Select(entry => new { SyncId = entry.SyncId, Party = WorldPartyRegistry.FindRegisteredParty(entry.SyncId, WorldPartyKind.Caravan) })
                .Where(candidate => candidate.Party != null &&
                                    candidate.Party.IsActive)
                .Where(candidate => candidate.Party.ActualClan?.StringId == target.HostName)
                .OrderByDescending(candidate => candidate.SyncId)
                .ToList();

            if (candidates.Count == 1)
            {
                syncId = candidates[0].SyncId;
                detail = syncId == target.Token
                    ? "validated-by-host-metadata syncId=" + syncId + " party=" + (candidates[0].Party?.StringId ?? "")
                    : "resolved-by-host-metadata saved=" + target.Token + " current=" + syncId;
                return true;
            }

            if (candidates.Count == 0 &&
                string.IsNullOrEmpty(target.HostName) &&
                string.IsNullOrEmpty(target.Scenario) &&
                string.IsNullOrEmpty(target.Reason) &&
                TryValidateSharedClanAssetDiplomacyTarget(target.Token, WorldPartyKind.Caravan, out _, out detail))
            {
                syncId = target.Token;
                return true;
            }

            syncId = 0ul;
            detail = "saved=" + target.Token + " candidates=" + string.Join(",", candidates.Select(candidate => candidate.SyncId));
            return false;
        }

        /// <summary>
        /// Queues client-side checks of the army siege fixture. The first three steps watch the
        /// settlement's siege flag, the settlement's besieger leader and the army's member count.
        /// The last four compare war-party string keys through `ArmyObservationStep`.
        /// </summary>
        private void QueueClientWarPartyArmySiegeRemoteObservations()
        {
            _steps.Enqueue(() =>
            {
                // A null target or a zero `RecordId` means the fixture never ran, failed before
                // setting the target, or was already cleared by the cleanup; each step then skips
                // on its own.
                if (_armySmokeTarget == null || _armySmokeTarget.RecordId == 0)
                {
                    RecordSkip("ClientWarPartyArmySiege_ClientSiegeActive", "no companion army siege fixture exists");
                    RunNextStep();
                    return;
                }

                // The closure hands the step to `StartRemoteObservation` and does not call
                // `RunNextStep` itself.
                StartRemoteObservation("ClientWarPartyArmySiege_ClientSiegeActive", new TestCommandPacket
                {
                    TestId = "ClientWarPartyArmySiege_ClientSiegeActive",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = _armySmokeTarget.Detail,
                    Key = "siege_active",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20f
                }, "watching client siege mirror at " + _armySmokeTarget.Detail);
            });

            _steps.Enqueue(() =>
            {
                if (_armySmokeTarget == null || _armySmokeTarget.RecordId == 0)
                {
                    RecordSkip("ClientWarPartyArmySiege_ClientBesiegerLeader", "no companion army siege fixture exists");
                    RunNextStep();
                    return;
                }

                // The expected besieger leader is the leader hero's id stored in `Kind`, not the
                // party id.
                StartRemoteObservation("ClientWarPartyArmySiege_ClientBesiegerLeader", new TestCommandPacket
                {
                    TestId = "ClientWarPartyArmySiege_ClientBesiegerLeader",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = _armySmokeTarget.Detail,
                    Key = "siege_besieger_leader_id",
                    ExpectedString = _armySmokeTarget.Kind,
                    TimeoutSeconds = 20f
                }, "watching client siege besieger leader at " + _armySmokeTarget.Detail);
            });

            _steps.Enqueue(() =>
            {
                if (_armySmokeTarget == null || _armySmokeTarget.RecordId == 0)
                {
                    RecordSkip("ClientWarPartyArmySiege_ClientArmyMemberCount", "no companion army siege fixture exists");
                    RunNextStep();
                    return;
                }

                // Targets the leader's AI party. For a freshly created army, 2 counts the leader's
                // own party plus the companion party added by the fixture.
                StartRemoteObservation("ClientWarPartyArmySiege_ClientArmyMemberCount", new TestCommandPacket
                {
                    TestId = "ClientWarPartyArmySiege_ClientArmyMemberCount",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.AiParty,
                    TargetId = _armySmokeTarget.ScenarioName,
                    Key = "army_member_count",
                    ExpectedInt = 2,
                    TimeoutSeconds = 20f
                }, "watching client army member count leader=" + _armySmokeTarget.ScenarioName);
            });

            // Expected values come from selectors over the army target: the leader party id, the
            // player clan side string, and the leader hero id in `Kind` for both the actual-clan
            // and companion-of keys.
            QueueClientWarPartyArmySiegeRemoteStringObservation(
                "ClientWarPartyArmySiege_ClientWarPartyArmyLeader",
                "worldparty_army_leader_id",
                target => target.ScenarioName,
                20f);
            QueueClientWarPartyArmySiegeRemoteStringObservation(
                "ClientWarPartyArmySiege_ClientWarPartyOwnerSlot",
                "worldparty_owner_slot",
                target => WorldPartySyncBehavior.GetPlayerClanSideString(),
                10f);
            QueueClientWarPartyArmySiegeRemoteStringObservation(
                "ClientWarPartyArmySiege_ClientWarPartyActualClan",
                "client_warparty_actual_clan_id",
                target => target.Kind,
                10f);
            QueueClientWarPartyArmySiegeRemoteStringObservation(
                "ClientWarPartyArmySiege_ClientWarPartyCompanionOf",
                "client_warparty_companion_of_id",
                target => target.Kind,
                10f);
        }

        private void QueueClientWarPartyArmySiegeRemoteStringObservation(string testId, string key, Func<ArmySmokeTarget, string> expected, float timeoutSeconds)
        {
            // The step carries the fixture's sync id as TargetId, which the client keys need to
            // find the war party.
            _steps.Enqueue(new ArmyObservationStep { Owner = this, TestId = testId, Key = key, ExpectedSelector = expected, TimeoutSeconds = timeoutSeconds }.Observe);
        }

        /// <summary>
        /// Undoes the army siege fixture. It ends the siege, removes the companion from the army,
        /// disbands the leader's army, and puts the leader back into the army it was taken from
        /// when that is still possible. It then unfreezes both parties and resyncs.
        /// </summary>
        private void QueueClientWarPartyArmySiegeCleanup()
        {
            _steps.Enqueue(() =>
            {
                if (_armySmokeTarget == null)
                {
                    RecordSkip("ClientWarPartyArmySiege_HostCleanup", "no companion army siege fixture exists");
                    RunNextStep();
                    return;
                }

                var settlement = Settlement.Find(_armySmokeTarget.Detail);
                var mobileParties = Campaign.Current?.MobileParties;
                var leader = mobileParties?.FirstOrDefault(p => p.StringId == _armySmokeTarget.ScenarioName);
                // The companion is looked up by sync id first; if the registry no longer has it,
                // it is found by the party id kept in `Tag`.
                var companion = WorldPartyRegistry.FindRegisteredParty(_armySmokeTarget.RecordId, WorldPartyKind.WarParty)
                                ?? mobileParties?.FirstOrDefault(p => p.StringId == _armySmokeTarget.Tag);

                // Counted before the try, so both the pass and the failure are included.
                _total++;
                var expectedPacket = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Settlement,
                    TargetId = _armySmokeTarget.Detail,
                    Key = "siege_active",
                    ExpectedInt = 0
                };

                try
                {
                    // The siege is force-ended only when the settlement id still resolves; the
                    // army teardown below runs either way.
                    if (settlement != null)
                        ForceEndSiegeForTest(settlement, leader, "ClientWarPartyArmySiege_HostCleanup");

                    // The companion is detached through `ArmySyncBehavior` before the leader's
                    // army is disbanded, so its removal goes through the sync layer rather than
                    // only the disband.
                    if (companion?.Army != null)
                        ArmySyncBehavior.DetachPartyFromArmyIfPresent(companion, "e2e client-warparty-army-siege cleanup");

                    if (leader?.Army != null)
                        DisbandArmyAction.ApplyByUnknownReason(leader.Army);

                    var restoredArmyLeaderId = string.Empty;
                    // The leader goes back only if a previous leader id was recorded, the leader
                    // is still active, and the disband above left it with no army.
                    if (!string.IsNullOrWhiteSpace(_armySmokeTarget.Owner) && leader?.IsActive == true && leader.Army == null)
                    {
                        var previousLeader = mobileParties?.FirstOrDefault(p => p.StringId == _armySmokeTarget.Owner);
                        var previousArmy = previousLeader?.Army;
                        // The old army is rejoined only if its leader still heads it; otherwise no
                        // army is restored and the reported id stays empty.
                        if (previousArmy != null && previousArmy.LeaderParty == previousLeader)
                        {
                            ArmySyncBehavior.AddPartyToArmyForDebug(previousArmy, leader, sendSnapshot: false, "e2e client-warparty-army-siege restore previous army");
                            restoredArmyLeaderId = previousLeader.StringId;
                        }
                    }

                    // AI is unfrozen after all army and siege changes; the full syncs that follow
                    // push the restored state.
                    UnfreezePartyAiForE2E(leader, "ClientWarPartyArmySiege_HostCleanup");
                    UnfreezePartyAiForE2E(companion, "ClientWarPartyArmySiege_HostCleanup");
                    WorldPartySyncBehavior.Instance?.SendFullSync("initial-or-requested");
                    SiegeSyncBehavior.Instance?.SendFullSync();
                    RecordPass(
                        "ClientWarPartyArmySiege_HostCleanup",
                        expectedPacket,
                        "host-cleanup",
                        "0",
                        "settlement=" + _armySmokeTarget.Detail +
                        " leader=" + _armySmokeTarget.ScenarioName +
                        " member=" + _armySmokeTarget.Tag +
                        " restoredArmyLeader=" + restoredArmyLeaderId);
                }
                catch (Exception ex)
                {
                    // The actual value reports whether a siege event still exists on the
                    // settlement after the exception.
                    RecordFailure(
                        "ClientWarPartyArmySiege_HostCleanup",
                        expectedPacket,
                        "host-cleanup",
                        "0",
                        settlement?.SiegeEvent != null ? "1" : "0",
                        ex.GetBaseException().Message);
                }
                finally
                {
                    // Cleared even on failure, so any later army siege observations skip instead
                    // of watching a torn-down fixture.
                    _armySmokeTarget = null;
                }

                RunNextStep();
            });
        }

        /// <summary>
        /// Reads a sidecar id; a missing or malformed value throws, naming the attribute.
        /// </summary>
        private static ulong ParseRequiredUlong(string value, string name)
        {
            // Uses the invariant culture with `NumberStyles.Integer`, so surrounding whitespace is
            // accepted. A null, non-numeric or out-of-range value, such as one above
            // 18446744073709551615, makes `TryParse` return false.
            if (!ulong.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out ulong parsed))
                throw new FormatException("sidecar attribute '" + name + "' is missing or not a number: '" + (value ?? "") + "'");
            return parsed;
        }
    }
}
