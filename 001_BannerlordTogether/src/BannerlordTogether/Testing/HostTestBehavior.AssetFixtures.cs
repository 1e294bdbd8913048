/*
 * Builds the host side of an end-to-end test run by adding steps to the _steps queue. The steps
 * cover companion caravan and war party fixtures, checks that compare host or remote values
 * against a SmokeTarget, and two siege scenarios. Most Queue methods wrap their arguments in a
 * step object and enqueue its Run or Execute, so the arguments are fixed when queued but the work
 * runs only when the step is reached. Inline steps finish by calling RunNextStep to continue the
 * sequence. Separate steps clear the shared smoke-target fields, so which target a later step sees
 * depends on where in the queue that clear was placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BannerlordTogether.Network;
using BannerlordTogether.Patches;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.SaveSystem;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Passing no override leaves TestId null on the closure; what a null id selects is decided
        /// inside the closure.
        /// </summary>
        private void QueueClientWarPartyDisbandMutation(string testIdOverride = null)
        {
            _steps.Enqueue(new ClientWarPartyDisbandClosure { TestId = testIdOverride, Owner = this }.Run);
        }
        /// <summary>
        /// The creation method itself is enqueued, so it runs with whatever state the earlier steps
        /// left behind.
        /// </summary>
        private void QueueCreateClientCaravanDisbandFixture()
        {
            _steps.Enqueue(RunCaravanCreationStep);
        }
        private void QueueCreateSharedClanHostPlayerCaravanFixture(string prefix)
        {
            _steps.Enqueue(new CompanionCaravanFixtureClosure { TestId = prefix, Owner = this }.Run);
        }

        /// <summary>
        /// Tries four searches in order and keeps the first hit: a hero of the town's culture with
        /// occupation InformalLeader or LordsAlliesMercenary, then any hero of that culture, then a
        /// basic troop of that culture, then the character with id "looter". Returns null only when
        /// all four fail. The culture checks read town.Culture, so town must be non-null once a
        /// search runs.
        /// </summary>
        private static Hero CreateSharedClanHostCaravanLeaderForTest(Settlement town)
        {
            var leaderChar = CharacterObject.FindFirst(c =>
                c.IsHero &&
                c.Culture == town.Culture &&
                (c.Occupation == Occupation.InformalLeader ||
                 c.Occupation == Occupation.LordsAlliesMercenary)) ??
                CharacterObject.FindFirst(c => c.IsHero && c.Culture == town.Culture) ??
                CharacterObject.FindFirst(c => c.IsBasicTroop && c.Culture == town.Culture) ??
                CharacterObject.Find("looter");

            if (leaderChar == null)
            {
                return null;
            }

            // A new hero is always created from the chosen template, even when that template is a
            // basic troop or the looter, with 30 as the age argument.
            var leader = HeroCreator.CreateSpecialHero(leaderChar, null, null, null, 30);
            // Copies the template's race onto the new hero's character object, so the hero's race
            // matches the template's.
            leader.CharacterObject.Race = leaderChar.Race;
            leader.ChangeState(Hero.CharacterStates.Active);
            // The name is made unique before it is set, so several fixtures made in one campaign
            // can be told apart by name.
            var fixtureName = BuildUniqueHostFixtureHeroName("BT E2E Host Caravaner");
            leader.SetName(new TextObject(fixtureName), new TextObject(fixtureName));
            // With a player clan present, the hero is tied to it through CompanionOf while Clan
            // stays null. Without a player clan, the hero keeps the clan and companion state it
            // was created with.
            if (Clan.PlayerClan != null)
            {
                leader.CompanionOf = Clan.PlayerClan;
                leader.Clan = null;
            }
            return leader;
        }
        private void QueueCreateSharedClanHostPlayerWarPartyFixture(string prefix)
        {
            _steps.Enqueue(new CreatePlayerWarPartyStep { TestId = prefix, Owner = this }.Run);
        }

        /// <summary>
        /// Same fallback pattern as the caravan leader, but aimed at an armed soldier. It tries an
        /// armed soldier hero of the town's culture that is not the player character, then such a
        /// hero of any culture, then a soldier basic troop of the town's culture, then "looter".
        /// Returns null if every search fails.
        /// </summary>
        private static Hero CreateSharedClanHostWarPartyLeaderForTest(Settlement town)
        {
            var leaderChar = CharacterObject.FindFirst(c =>
                c.IsHero &&
                c.Culture == town.Culture &&
                c.IsSoldier &&
                !c.IsUnarmed &&
                !c.IsPlayerCharacter) ??
                CharacterObject.FindFirst(c =>
                    c.IsHero &&
                    c.IsSoldier &&
                    !c.IsUnarmed &&
                    !c.IsPlayerCharacter) ??
                CharacterObject.FindFirst(c => c.IsBasicTroop && c.Culture == town.Culture && c.IsSoldier) ??
                CharacterObject.Find("looter");

            if (leaderChar == null)
            {
                return null;
            }

            var leader = HeroCreator.CreateSpecialHero(leaderChar, null, null, null, 30);
            leader.CharacterObject.Race = leaderChar.Race;
            leader.ChangeState(Hero.CharacterStates.Active);
            var fixtureName = BuildUniqueHostFixtureHeroName("BT E2E Host War Leader");
            leader.SetName(new TextObject(fixtureName), new TextObject(fixtureName));
            if (Clan.PlayerClan != null)
            {
                leader.CompanionOf = Clan.PlayerClan;
                leader.Clan = null;
            }
            return leader;
        }

        /// <summary>
        /// Counts living heroes whose name equals baseName, ignoring case; heroes with null names
        /// never match. With no match the base is returned unchanged. Otherwise the count plus one
        /// is appended. For example, one existing "BT E2E Host Caravaner" yields "BT E2E Host
        /// Caravaner 2". Names that already carry a suffix are not counted.
        /// </summary>
        private static string BuildUniqueHostFixtureHeroName(string baseName)
        {
            var existingMatches = Hero.AllAliveHeroes.Count(h =>
                h != null &&
                string.Equals(h.Name?.ToString(), baseName, StringComparison.OrdinalIgnoreCase));

            if (existingMatches <= 0)
            {
                return baseName;
            }

            return baseName + " " + (existingMatches + 1).ToString();
        }
        /// <summary>
        /// Destroying the caravan fixture is queued, so it runs after every step enqueued before
        /// it.
        /// </summary>
        private void QueueDestroySharedClanHostPlayerCaravanFixture(string prefix)
        {
            _steps.Enqueue(new DestroyCaravanFixtureClosure { Owner = this, TestId = prefix }.Run);
        }

        private void QueueDestroySharedClanHostPlayerWarPartyFixture(string prefix)
        {
            _steps.Enqueue(new DestroyPlayerWarPartyStep { Owner = this, TestId = prefix }.Run);
        }
        /// <summary>
        /// The reset is enqueued rather than done at once, so steps queued earlier still see the
        /// caravan target and steps queued later see null.
        /// </summary>
        private void QueueClearSharedClanHostCaravanTarget()
        {
            _steps.Enqueue(() =>
            {
                _sharedClanHostCaravanSmokeTarget = null;
                RunNextStep();
            });
        }

        /// <summary>
        /// Same queued reset as for the caravan target, applied to the war party target.
        /// </summary>
        private void QueueClearSharedClanHostWarPartyTarget()
        {
            _steps.Enqueue(() =>
            {
                _sharedClanHostWarPartySmokeTarget = null;
                RunNextStep();
            });
        }

        /// <summary>
        /// Queued reset of the client war party target, taking effect only at this point in the
        /// sequence.
        /// </summary>
        private void QueueClearClientWarPartyTarget()
        {
            _steps.Enqueue(() =>
            {
                _companionAssetSmokeTarget = null;
                RunNextStep();
            });
        }

        /// <summary>
        /// Removing the fixture leaders is handled by the cleanup step object for the given test
        /// id.
        /// </summary>
        private void QueueRemoveSharedClanHostAssetFixtureLeaders(string testId)
        {
            _steps.Enqueue(new CompanionCleanupStep { Host = this, TestId = testId }.Execute);
        }

        /// <summary>
        /// Returns without change when there is no main party or the hero has no character object.
        /// </summary>
        private static void RemoveHeroFromMainPartyRoster(Hero hero)
        {
            if (MobileParty.MainParty == null || hero?.CharacterObject == null)
            {
                return;
            }

            // The roster is copied with ToList because AddToCounts changes the roster while the
            // loop runs.
            foreach (var element in MobileParty.MainParty.MemberRoster.GetTroopRoster().ToList())
            {
                // The object cast forces a reference comparison, so only the exact hero instance
                // matches.
                if ((object)element.Character?.HeroObject == hero)
                {
                    // Subtracts the element's whole count and wounded count, bringing that entry
                    // to zero.
                    MobileParty.MainParty.MemberRoster.AddToCounts(element.Character, -element.Number, false, -element.WoundedNumber, 0, true, -1);
                }
            }

            // Removes the entries that were brought to zero above, so the hero no longer has a
            // slot in the roster.
            MobileParty.MainParty.MemberRoster.RemoveZeroCounts();
        }
        /// <summary>
        /// The baseline-recording steps must be queued before any step that compares against their
        /// recorded values.
        /// </summary>
        private void QueueRecordClientCaravanCanonicalBaseline(string prefix)
        {
            _steps.Enqueue(new ClientCaravanBaselineStep { Host = this, TestId = prefix }.Execute);
        }

        private void QueueRecordClientCaravanCanonicalHostFamilyBaseline(string prefix)
        {
            _steps.Enqueue(new HostFamilyBaselineStep { Host = this, TestId = prefix }.Execute);
        }

        private void QueueClientCaravanCanonicalHostFamilyMatchesBaseline(string prefix)
        {
            _steps.Enqueue(new HostFamilyBaselineMatchClosure { Host = this, TestId = prefix }.Execute);
        }

        private void QueueCaptureSharedClanClientCaravanCanonicalTarget(string prefix)
        {
            _steps.Enqueue(new CaptureCanonicalTargetClosure { Host = this, TestId = prefix }.Execute);
        }
        /// <summary>
        /// Queues five binding checks in a fixed order. The first reads the host-side registry
        /// leader id with a 5 second timeout. The other four wait up to 20 seconds for remote
        /// owner, clan, companion and debug label values. Each expected value comes from a selector
        /// applied to the SmokeTarget.
        /// </summary>
        private void QueueClientCaravanBindingObservations()
        {
            QueueClientCaravanHostStringObservation("CompanionAssetDisband_HostCaravanClientLeaderBound", "client_caravan_registry_client_leader_id", d => d.HeroId, 5f);
            QueueClientCaravanRemoteStringObservation("CompanionAssetDisband_ClientCaravanOwnerBound", "client_caravan_owner_id", d => d.HeroId, 20f);
            QueueClientCaravanRemoteStringObservation("CompanionAssetDisband_ClientCaravanActualClanBound", "client_caravan_actual_clan_id", d => d.ClientCaravanActualClanId, 20f);
            QueueClientCaravanRemoteStringObservation("CompanionAssetDisband_ClientCaravanCompanionBound", "client_caravan_companion_of_id", d => d.ClientCaravanCompanionOfHeroId, 20f);
            QueueClientCaravanRemoteStringObservation("CompanionAssetDisband_ClientCaravanDebugLabelBound", "client_caravan_registry_debug_label", BuildCaravanRegistryDebugLabelExpectation, 20f);
        }

        /// <summary>
        /// Presence checks take an expected count and default to a 20 second timeout; the string
        /// and int field checks below default to 10 seconds.
        /// </summary>
        private void QueueSharedClanHostCaravanRemoteObservation(string testId, int expectedPresent, float timeoutSeconds = 20f)
        {
            _steps.Enqueue(new SharedCaravanPresentStep { Host = this, TestId = testId, ExpectedInt = expectedPresent, Timeout = timeoutSeconds }.Execute);
        }

        /// <summary>
        /// The selector receives a SmokeTarget and returns the string that the step object compares
        /// against the value read under this key.
        /// </summary>
        private void QueueSharedClanHostCaravanRemoteStringObservation(string testId, string key, Func<SmokeTarget, string> expected, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(new SharedCaravanFieldStep { Host = this, TestId = testId, Key = key, ValueSelector = expected, Timeout = timeoutSeconds }.Execute);
        }

        private void QueueSharedClanHostCaravanHostStringObservation(string testId, string key, Func<SmokeTarget, string> expected, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(new SharedCaravanHostFieldStep { Host = this, TestId = testId, Key = key, ValueSelector = expected, Timeout = timeoutSeconds }.Execute);
        }

        private void QueueSharedClanHostCaravanHostIntObservation(string testId, string key, int expectedInt, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(new SharedCaravanHostIntObservationClosure { Host = this, TestId = testId, Key = key, ExpectedInt = expectedInt, Timeout = timeoutSeconds }.Execute);
        }

        private void QueueSharedClanHostCaravanRemoteIntObservation(string testId, string key, int expectedInt, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(new SharedCaravanRemoteIntObservationClosure { Host = this, TestId = testId, Key = key, ExpectedInt = expectedInt, Timeout = timeoutSeconds }.Execute);
        }

        /// <summary>
        /// The war party variants mirror the caravan ones, each enqueuing its own step type with
        /// the same parameters.
        /// </summary>
        private void QueueSharedClanHostWarPartyRemoteObservation(string testId, int expectedPresent, float timeoutSeconds = 20f)
        {
            _steps.Enqueue(new SharedWarPartyPresentStep { Host = this, TestId = testId, ExpectedInt = expectedPresent, Timeout = timeoutSeconds }.Execute);
        }

        private void QueueSharedClanHostWarPartyRemoteStringObservation(string testId, string key, Func<SmokeTarget, string> expected, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(new SharedWarPartyFieldStep { Host = this, TestId = testId, Key = key, ValueSelector = expected, Timeout = timeoutSeconds }.Execute);
        }

        private void QueueSharedClanHostWarPartyHostStringObservation(string testId, string key, Func<SmokeTarget, string> expected, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(new SharedWarPartyHostFieldStep { Host = this, TestId = testId, Key = key, ValueSelector = expected, Timeout = timeoutSeconds }.Execute);
        }

        private void QueueSharedClanHostWarPartyHostIntObservation(string testId, string key, int expectedInt, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(new SharedWarPartyHostIntObservationClosure { Host = this, TestId = testId, Key = key, ExpectedInt = expectedInt, Timeout = timeoutSeconds }.Execute);
        }

        private void QueueSharedClanHostWarPartyRemoteIntObservation(string testId, string key, int expectedInt, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(new SharedWarPartyRemoteIntObservationClosure { Host = this, TestId = testId, Key = key, ExpectedInt = expectedInt, Timeout = timeoutSeconds }.Execute);
        }
        /// <summary>
        /// The client caravan variants split into Remote and Host forms. Each pair differs only in
        /// the step object enqueued.
        /// </summary>
        private void QueueClientCaravanRemoteObservation(string testId, int expectedPresent, float timeoutSeconds = 20f)
        {
            _steps.Enqueue(new ClientCaravanRemoteObservationClosure { TestId = testId, ExpectedInt = expectedPresent, Timeout = timeoutSeconds, Host = this }.Execute);
        }
        private void QueueClientCaravanHostObservation(string testId, int expectedPresent, float timeoutSeconds = 20f)
        {
            _steps.Enqueue(new ClientCaravanHostObservationClosure { TestId = testId, ExpectedInt = expectedPresent, Timeout = timeoutSeconds, Host = this }.Execute);
        }

        private void QueueClientCaravanRemoteStringObservation(string testId, string key, Func<SmokeTarget, string> expected, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(new ClientCaravanRemoteStringObservationClosure { TestId = testId, Key = key, ValueSelector = expected, Timeout = timeoutSeconds, Host = this }.Execute);
        }

        private void QueueClientCaravanHostStringObservation(string testId, string key, Func<SmokeTarget, string> expected, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(new ClientCaravanHostStringObservationClosure { TestId = testId, Key = key, ValueSelector = expected, Timeout = timeoutSeconds, Host = this }.Execute);
        }

        private void QueueClientCaravanRemoteIntObservation(string testId, string key, int expectedInt, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(new ClientCaravanRemoteIntObservationClosure { TestId = testId, Key = key, ExpectedInt = expectedInt, Timeout = timeoutSeconds, Host = this }.Execute);
        }

        private void QueueClientCaravanHostIntObservation(string testId, string key, int expectedInt, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(new ClientCaravanHostIntObservationClosure { TestId = testId, Key = key, ExpectedInt = expectedInt, Timeout = timeoutSeconds, Host = this }.Execute);
        }

        /// <summary>
        /// The finance observation takes an explicit timeout, with no default value.
        /// </summary>
        private void QueueClientCaravanFinanceObservation(string testId, float timeoutSeconds)
        {
            _steps.Enqueue(new CaravanFinanceObservationClosure { TestId = testId, Timeout = timeoutSeconds, Host = this }.Execute);
        }

        private void QueueClientCaravanFinanceSnapshotPayableProbe(string testId)
        {
            _steps.Enqueue(new CaravanFinancePayableProbeClosure { TestId = testId, Host = this }.Execute);
        }

        /// <summary>
        /// A null override is passed straight to the closure, which decides what a null id means.
        /// </summary>
        private void QueueClientCaravanDisbandMutation(string testIdOverride = null)
        {
            _steps.Enqueue(new ClientCaravanDisbandClosure { TestId = testIdOverride, Host = this }.Execute);
        }
        /// <summary>
        /// Splits the label on ':' and returns the segment at index. A null or whitespace label, or
        /// a negative or out-of-range index, gives "". For example "a:b:c" gives "b" for index 1
        /// and "" for index 3, and "a::c" gives "" for index 1.
        /// </summary>
        private static string ParseWarPartyDebugLabelPart(string debugLabel, int index)
        {
            if (string.IsNullOrWhiteSpace(debugLabel))
            {
                return "";
            }

            var parts = debugLabel.Split(':');
            return index >= 0 && index < parts.Length
                ? parts[index]
                : "";
        }

        /// <summary>
        /// Checks that a settlement takeover carries over only the attacker side. A siege is set up
        /// around a frozen AI lord party, the battle sync behavior picks the carry-over parties,
        /// and the test passes only when the anchor party is included and no defender or ghost
        /// party is.
        /// </summary>
        private void QueueSettlementTakeoverCarryOverSideSelection()
        {
            _steps.Enqueue(() =>
            {
                var descriptor = GetSiegeStateSmokeTarget("");
                // Any missing precondition records a skip and moves on without starting the siege
                // fixture.
                if (descriptor == null || !TryResolveSiegeStateSmokeTarget(descriptor, out var town, out var party))
                {
                    RecordSkip("SiegeTakeover_CarryOverSide_AttackerOnly", "no clean fortification and AI lord party fixture found");
                    RunNextStep();
                    return;
                }

                if (town.Town?.GarrisonParty == null)
                {
                    RecordSkip("SiegeTakeover_CarryOverSide_AttackerOnly", $"settlement '{town.StringId}' has no garrison party");
                    RunNextStep();
                    return;
                }

                if (BattleSyncBehavior.Instance == null)
                {
                    RecordSkip("SiegeTakeover_CarryOverSide_AttackerOnly", "battle sync behavior not active");
                    RunNextStep();
                    return;
                }

                // Incremented only after every precondition has passed, so the skip paths above
                // return before counting a test.
                _total++;
                try
                {
                    EnsureHostileSiegeFixture(town, party, "SiegeTakeover_CarryOverSide_AttackerOnly");
                    // The party is placed at the gate, held in place and frozen, so it stays put
                    // while the siege is diagnosed.
                    party.Position = town.GatePosition;
                    party.SetMoveModeHold();
                    FreezePartyAiForE2E(party, "SiegeTakeover_CarryOverSide_AttackerOnly");
                    // Each AI setter has its own try block, so one that throws cannot stop the
                    // other or abort the fixture. Any exception is discarded.
                    try { party.Ai.SetDoNotMakeNewDecisions(true); } catch { }
                    try { party.Ai.SetDoNotAttackMainParty(9999); } catch { }

                    // A siege is started only if none exists yet, which avoids a second siege
                    // event on the same town.
                    if (town.SiegeEvent == null)
                    {
                        Campaign.Current.SiegeEventManager.StartSiegeEvent(town, party);
                    }

                    var attackerPartyIds = GetSiegeAttackerPartyIds(town, party).ToArray();
                    var defenderPartyIds = GetSettlementDefenderPartyIds(town).ToArray();
                    var ghostParty = FindTestGhostParty();
                    // When no ghost party is found, a fixed placeholder id is still passed to the
                    // diagnostic, and includesGhost below is then false.
                    var ghostPartyId = ghostParty?.StringId ?? "bt_e2e_missing_client_ghost";
                    var battleId = BuildE2EDiagnosticBattleId(town);
                    var selectedPartyIds = BattleSyncBehavior.Instance.DiagnoseSettlementTakeoverFriendlyCarryOver(
                        battleId,
                        ghostPartyId,
                        town.StringId,
                        party.StringId,
                        attackerPartyIds,
                        defenderPartyIds);
                    // An ordinal set gives exact, case-sensitive id lookups for the three
                    // membership checks.
                    var selectedSet = new HashSet<string>(selectedPartyIds, StringComparer.Ordinal);
                    var includesAttackerAnchor = selectedSet.Contains(party.StringId);
                    var includesDefender = defenderPartyIds.Any(partyId => selectedSet.Contains(partyId));
                    var includesGhost = ghostParty != null && selectedSet.Contains(ghostParty.StringId);
                    var packet = new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "takeover_carryover_side",
                        ExpectedString = "attacker-only"
                    };
                    var observed = $"selected=[{string.Join(",", selectedPartyIds)}] attackers=[{string.Join(",", attackerPartyIds)}] defenders=[{string.Join(",", defenderPartyIds)}]";

                    // A pass needs all three conditions: the anchor party selected, no defender
                    // selected, and no ghost selected. Any other mix is recorded as a failure,
                    // with the three flags as the reason.
                    if (includesAttackerAnchor && !includesDefender && !includesGhost)
                    {
                        RecordPass(
                            "SiegeTakeover_CarryOverSide_AttackerOnly",
                            packet,
                            "host-diagnostic",
                            packet.ExpectedString,
                            observed);
                    }
                    else
                    {
                        var reason =
                            $"includesAttackerAnchor={includesAttackerAnchor} " +
                            $"includesDefender={includesDefender} includesGhost={includesGhost}";
                        RecordFailure(
                            "SiegeTakeover_CarryOverSide_AttackerOnly",
                            packet,
                            "host-diagnostic",
                            packet.ExpectedString,
                            observed,
                            reason);
                    }
                }
                catch (Exception ex)
                {
                    // An exception is recorded as a failure with an empty observed value and the
                    // base exception's message as the reason.
                    RecordFailure(
                        "SiegeTakeover_CarryOverSide_AttackerOnly",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "takeover_carryover_side",
                            ExpectedString = "attacker-only"
                        },
                        "host-diagnostic",
                        "attacker-only",
                        "",
                        ex.GetBaseException().Message);
                }
                finally
                {
                    // Runs even after an exception, so the siege is ended and the party's AI
                    // unfrozen before the next step runs.
                    ForceEndSiegeForTest(town, party, "SiegeTakeover_CarryOverSide_AttackerOnly");
                    UnfreezePartyAiForE2E(party, "SiegeTakeover_CarryOverSide_AttackerOnly");
                }

                RunNextStep();
            });
        }

        /// <summary>
        /// Queues three steps in order: start a siege with the host player as attacker, run the
        /// sally-out test, then clean up. Cleanup is queued even if the first step fails.
        /// </summary>
        private void QueueHostAttackerSallyOutLifecycle()
        {
            _steps.Enqueue(() =>
            {
                var descriptor = GetSiegeStateSmokeTarget("");
                // Only the town is needed here, so the resolved party is discarded.
                if (descriptor == null || !TryResolveSiegeStateSmokeTarget(descriptor, out var town, out _))
                {
                    RecordSkip("SiegeSallyOut_HostAttacker_SiegeStarted", "no clean fortification fixture found");
                    RunNextStep();
                    return;
                }

                // When the siege cannot be started, the failure records the settlement the main
                // party's besieger camp is attached to, or "" if that chain is null.
                if (!TryStartHostPlayerAttackerSiegeForTest(town, "SiegeSallyOut_HostAttacker_SiegeStarted", out var failure, AttackerRole.HostPlayer))
                {
                    RecordFailure(
                        "SiegeSallyOut_HostAttacker_SiegeStarted",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "main_party_siege_settlement_id",
                            ExpectedString = town.StringId
                        },
                        "host-attacker",
                        town.StringId,
                        MobileParty.MainParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "",
                        failure);
                    RunNextStep();
                    return;
                }

                // This branch does not call RunNextStep itself, unlike the skip and failure
                // branches, so moving past this step depends on RunHostLocal.
                RunHostLocal(
                    "SiegeSallyOut_HostAttacker_SiegeStarted",
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "main_party_siege_settlement_id",
                        ExpectedString = town.StringId
                    },
                    "host-attacker");
                return;
            });
            // The sally-out test runs only after the start step has moved the queue forward.
            _steps.Enqueue(RunSallyOutTest);
            QueueHostSallyOutCleanup("SiegeSallyOut_HostAttacker_Cleanup");
        }
    }
}
