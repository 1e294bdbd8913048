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
        private void QueueClientWarPartyDisbandMutation(string testIdOverride = null)
        {
            _steps.Enqueue(() =>
            {
                var descriptor = _companionAssetSmokeTarget;
                string companionAssetTestId = string.IsNullOrEmpty(testIdOverride) ? "CompanionAssetDisband_ClientWarPartyDisbandMutation" : testIdOverride;
                if (descriptor == null ||
                    !TryResolveTestTarget(descriptor, out var leader, out var party) ||
                    !party.IsWarPartyMember())
                {
                    RecordFailure(
                        companionAssetTestId,
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            HeroId = descriptor?.HeroId ?? "",
                            PartyId = descriptor?.PartyId ?? "",
                            ExpectedString = "War party registry disbanded on client"
                        },
                        "remote-client",
                        "War party registry disbanded on client",
                        "missing client war party disband target");
                    RunNextStep();
                    return;
                }

                var packet = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    HeroId = leader.StringId,
                    PartyId = party.StringId,
                    ExpectedString = "War party registry disbanded on client"
                };

                try
                {
                    // In the war-party variant, the attempt is counted before the call, so it
                    // counts whether or not the disband succeeds.
                    _total++;
                    // The disband is routed through the client-authority path. A false return
                    // means the mutation was not authorized or did not run.
                    if (!partychange_patches.PerformPartyRemove(party, useClientAuthority: true, state: "Activated"))
                    {
                        RecordFailure(companionAssetTestId, packet, "remote-client", "War party registry disbanded on client", "client disband mutation was not authorized/executed");
                    }
                }
                catch (Exception ex)
                {
                    RecordFailure(companionAssetTestId, packet, "remote-client", "War party registry disbanded on client", ex.GetBaseException().Message);
                }
                RunNextStep();
            });
        }
        private void QueueCreateClientCaravanDisbandFixture()
        {
            _steps.Enqueue(RunCaravanCreationStep);
        }
        private void QueueCreateSharedClanHostPlayerCaravanFixture(string prefix)
        {
            _steps.Enqueue(() =>
            {
                _sharedClanHostCaravanSmokeTarget = null;

                if (!TryResolveNamedTarget("client_caravan_disband_fixture", out var settlementId))
                {
                    ApcTestRunner.MarkTargetFailed("client_caravan_disband_fixture", $"{prefix} settlement '{settlementId}' not found");
                    RunNextStep();
                    return;
                }

                var settlement = Settlement.Find(settlementId);
                if (settlement == null)
                {
                    ApcTestRunner.MarkTargetFailed("client_caravan_disband_fixture", $"{prefix} settlement '{settlementId}' not found");
                    RunNextStep();
                    return;
                }

                var leader = CreateSharedClanHostCaravanLeaderForTest(settlement);
                if (leader == null)
                {
                    ApcTestRunner.MarkTargetFailed("client_caravan_disband_fixture", $"{prefix} failed to create host leader");
                    RunNextStep();
                    return;
                }

                // The roster step is enqueued from inside a running step, so it goes to the back
                // of the queue. It runs after every step that was already queued, not immediately
                // after this one.
                _steps.Enqueue(() =>
                {
                    var mainParty = MobileParty.MainParty;
                    // Both the main party and its leader hero are required. Without a player hero
                    // there is no host clan roster to attach the fixture leader to.
                    if ((object)mainParty == null || mainParty.LeaderHero == null)
                    {
                        ApcTestRunner.MarkTargetFailed("client_caravan_disband_fixture", $"{prefix} missing main party/player hero for host clan roster setup");
                        RunNextStep();
                        return;
                    }

                    // The leader is added once only, so re-running the setup step never creates a
                    // second roster entry.
                    if (!mainParty.MemberRoster.Contains(leader.CharacterObject))
                    {
                        mainParty.AddElementToMemberRoster(leader.CharacterObject, 1);
                    }

                    var descriptor = new SmokeTarget
                    {
                        HeroId = leader.StringId,
                        SettlementId = settlement.StringId,
                        Tag = "shared_clan_final_clan_diff_host_player_caravan"
                    };

                    // The descriptor is published only after the roster add succeeds. Earlier
                    // failures leave _sharedClanHostCaravanSmokeTarget null, because it is cleared
                    // at the start of the outer step.
                    _sharedClanHostCaravanSmokeTarget = descriptor;
                    ApcTestRunner.SetNamedTarget("client_caravan_disband_fixture", descriptor);
                    RunNextStep();
                });
            });
        }

        private static Hero CreateSharedClanHostCaravanLeaderForTest(Settlement town)
        {
            // The lookup tries four sources in order: a hero of the town's culture who is an
            // informal leader or an allied mercenary lord, then any hero of that culture, then a
            // basic troop of that culture, then the "looter" character. Null comes back only if
            // all four fail.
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

            // The fixture is created as a special hero aged 30. Its race is copied from the
            // template character.
            var leader = HeroCreator.CreateSpecialHero(leaderChar, null, null, null, 30);
            leader.CharacterObject.Race = leaderChar.Race;
            leader.ChangeState(Hero.CharacterStates.Active);
            var fixtureName = BuildUniqueHostFixtureHeroName("BT E2E Host Caravaner");
            leader.SetName(new TextObject(fixtureName), new TextObject(fixtureName));
            if (Clan.PlayerClan != null)
            {
                // The hero is made a companion of the player clan and then given no clan. It is
                // tied to the player clan without being a clan member.
                leader.CompanionOf = Clan.PlayerClan;
                leader.Clan = null;
            }
            return leader;
        }
        private void QueueCreateSharedClanHostPlayerWarPartyFixture(string prefix)
        {
            _steps.Enqueue(() =>
            {
                _sharedClanHostWarPartySmokeTarget = null;

                if (!TryResolveNamedTarget("client_caravan_disband_fixture", out var settlementId))
                {
                    ApcTestRunner.MarkTargetFailed("client_caravan_disband_fixture", $"{prefix} settlement '{settlementId}' not found");
                    RunNextStep();
                    return;
                }

                var settlement = Settlement.Find(settlementId);
                if (settlement == null)
                {
                    ApcTestRunner.MarkTargetFailed("client_caravan_disband_fixture", $"{prefix} settlement '{settlementId}' not found");
                    RunNextStep();
                    return;
                }

                var leader = CreateSharedClanHostWarPartyLeaderForTest(settlement);
                if (leader == null)
                {
                    ApcTestRunner.MarkTargetFailed("client_caravan_disband_fixture", $"{prefix} failed to create host war party leader");
                    RunNextStep();
                    return;
                }

                // As in the caravan fixture, this step runs at the end of the queue, after the
                // steps already queued.
                _steps.Enqueue(() =>
                {
                    var mainParty = MobileParty.MainParty;
                    if ((object)mainParty == null || mainParty.LeaderHero == null)
                    {
                        ApcTestRunner.MarkTargetFailed("client_caravan_disband_fixture", $"{prefix} missing main party/player hero for host war party roster setup");
                        RunNextStep();
                        return;
                    }

                    if (!mainParty.MemberRoster.Contains(leader.CharacterObject))
                    {
                        mainParty.AddElementToMemberRoster(leader.CharacterObject, 1);
                    }

                    var descriptor = new SmokeTarget
                    {
                        HeroId = leader.StringId,
                        SettlementId = settlement.StringId,
                        Tag = "shared_clan_final_clan_diff_host_player_war_party"
                    };

                    // The war-party descriptor is written to the same named target slot as the
                    // caravan fixture, so only one of the two is registered at a time.
                    _sharedClanHostWarPartySmokeTarget = descriptor;
                    ApcTestRunner.SetNamedTarget("client_caravan_disband_fixture", descriptor);
                    RunNextStep();
                });
            });
        }

        private static Hero CreateSharedClanHostWarPartyLeaderForTest(Settlement town)
        {
            // Candidates must be soldiers, armed and not the player character. The culture filter
            // is dropped on the second try, so a hero from another culture can be chosen before
            // falling back to basic troops.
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
        /// The suffix counts only living heroes whose name equals baseName, ignoring case. For
        /// example, with one living "BT E2E Host Caravaner" the result is "BT E2E Host Caravaner
        /// 2". With none, baseName is returned unchanged.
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
        private void QueueDestroySharedClanHostPlayerCaravanFixture(string prefix)
        {
            _steps.Enqueue(() =>
            {
                // A missing named target is recorded as a failure and the slot variable is
                // cleared. No party removal is attempted.
                if (!TryResolveNamedTarget("client_caravan_disband_fixture", out _))
                {
                    ApcTestRunner.MarkTargetFailed("client_caravan_disband_fixture", $"{prefix} caravan fixture target missing");
                    _sharedClanHostCaravanSmokeTarget = null;
                    RunNextStep();
                    return;
                }

                // A fixture that no longer resolves is skipped silently. The slots are still
                // cleared below.
                if (TryResolveTestTarget(_sharedClanHostCaravanSmokeTarget, out var leader, out var party))
                {
                    if (party.MemberRoster != null)
                    {
                        // The roster is copied with ToList before it is changed, so the loop does
                        // not enumerate a roster it is modifying.
                        foreach (var element in party.MemberRoster.GetTroopRoster().ToList())
                        {
                            if ((object)element.Character == null) continue;
                            // Each entry is reduced by its full healthy and wounded counts,
                            // leaving zero-count entries that RemoveZeroCounts then drops.
                            party.MemberRoster.AddToCounts(element.Character, -element.Number, false, -element.WoundedNumber, 0, true, -1);
                        }
                        party.MemberRoster.RemoveZeroCounts();
                    }
                    try
                    {
                        // The leader is removed from the main party roster before the party is
                        // removed. Any exception from either call is only logged, so cleanup
                        // continues.
                        RemoveHeroFromMainPartyRoster(leader);
                        party.RemoveParty();
                    }
                    catch (Exception ex)
                    {
                        ApcFeedbackMessageBridge.DebugLog($"[HostE2E] {prefix} caravan fixture cleanup failed: {ex.GetBaseException().Message}");
                    }
                }

                // Both the cached descriptor and the shared named target are cleared whether or
                // not the removal succeeded.
                _sharedClanHostCaravanSmokeTarget = null;
                ApcTestRunner.SetNamedTarget("client_caravan_disband_fixture", null);
                RunNextStep();
            });
        }

        private void QueueDestroySharedClanHostPlayerWarPartyFixture(string prefix)
        {
            _steps.Enqueue(() =>
            {
                if (!TryResolveNamedTarget("client_caravan_disband_fixture", out _))
                {
                    ApcTestRunner.MarkTargetFailed("client_caravan_disband_fixture", $"{prefix} war party fixture target missing");
                    _sharedClanHostWarPartySmokeTarget = null;
                    RunNextStep();
                    return;
                }

                // The same teardown is applied to the war-party fixture.
                if (TryResolveTestTarget(_sharedClanHostWarPartySmokeTarget, out var leader, out var party))
                {
                    if (party.MemberRoster != null)
                    {
                        foreach (var element in party.MemberRoster.GetTroopRoster().ToList())
                        {
                            if ((object)element.Character == null) continue;
                            party.MemberRoster.AddToCounts(element.Character, -element.Number, false, -element.WoundedNumber, 0, true, -1);
                        }
                        party.MemberRoster.RemoveZeroCounts();
                    }
                    try
                    {
                        RemoveHeroFromMainPartyRoster(leader);
                        party.RemoveParty();
                    }
                    catch (Exception ex)
                    {
                        ApcFeedbackMessageBridge.DebugLog($"[HostE2E] {prefix} war party fixture cleanup failed: {ex.GetBaseException().Message}");
                    }
                }

                _sharedClanHostWarPartySmokeTarget = null;
                ApcTestRunner.SetNamedTarget("client_caravan_disband_fixture", null);
                RunNextStep();
            });
        }
        private void QueueClearSharedClanHostCaravanTarget()
        {
            _steps.Enqueue(() =>
            {
                _sharedClanHostCaravanSmokeTarget = null;
                RunNextStep();
            });
        }

        private void QueueClearSharedClanHostWarPartyTarget()
        {
            _steps.Enqueue(() =>
            {
                _sharedClanHostWarPartySmokeTarget = null;
                RunNextStep();
            });
        }

        private void QueueClearClientWarPartyTarget()
        {
            _steps.Enqueue(() =>
            {
                _companionAssetSmokeTarget = null;
                RunNextStep();
            });
        }

        private void QueueRemoveSharedClanHostAssetFixtureLeaders(string testId)
        {
            _steps.Enqueue(() =>
            {
                try
                {
                    RemoveSharedClanHostAssetFixtureLeaders();
                }
                catch (Exception ex)
                {
                    ApcFeedbackMessageBridge.DebugLog($"[HostE2E] {testId} cleanup failed: {ex.GetBaseException().Message}");
                }

                RunNextStep();
            });
        }

        private static void RemoveHeroFromMainPartyRoster(Hero hero)
        {
            // This does nothing when there is no main party or the hero has no character object.
            if (MobileParty.MainParty == null || hero?.CharacterObject == null)
            {
                return;
            }

            // The roster is copied so entries can be zeroed during the loop. The cast to object
            // makes this a reference comparison with the hero.
            foreach (var element in MobileParty.MainParty.MemberRoster.GetTroopRoster().ToList())
            {
                if ((object)element.Character?.HeroObject == hero)
                {
                    MobileParty.MainParty.MemberRoster.AddToCounts(element.Character, -element.Number, false, -element.WoundedNumber, 0, true, -1);
                }
            }

            MobileParty.MainParty.MemberRoster.RemoveZeroCounts();
        }
        private void QueueRecordClientCaravanCanonicalBaseline(string prefix)
        {
            _steps.Enqueue(() =>
            {
                var descriptor = _companionAssetSmokeTarget;
                var packet = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    HeroId = descriptor?.HeroId ?? "",
                    PartyId = descriptor?.PartyId ?? "",
                    Key = $"{prefix}_baseline_registry_id",
                    ExpectedString = "Recorded client canonical caravan registry id"
                };

                // The baseline needs a resolved canonical caravan that has an ActualClan.
                if (descriptor == null ||
                    !TryResolveCaravanCanonicalTarget(descriptor, out var leader, out var party) ||
                    party.ActualClan == null)
                {
                    RecordFailure(
                        $"CaravanDisband_{prefix}_RecordCanonicalBaseline",
                        packet,
                        "remote-client",
                        "Recorded client canonical caravan registry id",
                        "missing client canonical caravan baseline target");
                    RunNextStep();
                    return;
                }

                var expectedRegistryId = party.StringId ?? "";
                // An empty party string id counts as a failure, so an empty baseline is never
                // stored.
                if (expectedRegistryId.Length <= 0)
                {
                    RecordFailure(
                        $"CaravanDisband_{prefix}_RecordCanonicalBaseline",
                        packet,
                        "remote-client",
                        "Recorded client canonical caravan registry id",
                        "client canonical registry id was empty");
                    RunNextStep();
                    return;
                }

                // The leader id is reset whenever a new baseline is recorded.
                _companionAssetCanonicalBaselineRegistryId = expectedRegistryId;
                _companionAssetCanonicalTargetLeaderId = "";
                RecordPass($"CaravanDisband_{prefix}_RecordCanonicalBaseline", packet, "remote-client", packet.ExpectedString, expectedRegistryId);
                RunNextStep();
            });
        }

        private void QueueRecordClientCaravanCanonicalHostFamilyBaseline(string prefix)
        {
            _steps.Enqueue(() =>
            {
                var descriptor = _companionAssetSmokeTarget;
                var packet = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    HeroId = descriptor?.HeroId ?? "",
                    PartyId = descriptor?.PartyId ?? "",
                    Key = $"{prefix}_host_family_baseline",
                    ExpectedString = "Recorded client canonical caravan host family"
                };

                if (string.IsNullOrWhiteSpace(_companionAssetCanonicalBaselineRegistryId))
                {
                    RecordFailure(
                        $"CaravanDisband_{prefix}_RecordHostFamilyBaseline",
                        packet,
                        "remote-client",
                        "Recorded client canonical caravan host family",
                        "missing canonical registry id before recording host-family baseline");
                    RunNextStep();
                    return;
                }

                var registryId = _companionAssetCanonicalBaselineRegistryId;
                // When CaravanBehavior.Instance is null, the registry id maps to itself and the
                // stability check below passes.
                var mappedHostRegistryId = CaravanBehavior.Instance?.MapMobilePartyToHost(registryId) ?? registryId;
                // Pass requires the host mapping to return exactly the client registry id.
                if (string.IsNullOrEmpty(mappedHostRegistryId) || mappedHostRegistryId != registryId)
                {
                    RecordFailure(
                        $"CaravanDisband_{prefix}_RecordHostFamilyBaseline",
                        packet,
                        "remote-client",
                        "Recorded client canonical caravan host family",
                        $"client canonical registry id '{registryId}' did not remain stable host-family id '{mappedHostRegistryId ?? ""}'");
                    RunNextStep();
                    return;
                }

                packet.ExpectedString = registryId;
                RecordPass($"CaravanDisband_{prefix}_RecordHostFamilyBaseline", packet, "remote-client", packet.ExpectedString, registryId);
                RunNextStep();
            });
        }

        private void QueueClientCaravanCanonicalHostFamilyMatchesBaseline(string prefix)
        {
            _steps.Enqueue(() =>
            {
                var descriptor = _companionAssetSmokeTarget;
                var packet = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    HeroId = descriptor?.HeroId ?? "",
                    PartyId = descriptor?.PartyId ?? "",
                    Key = $"{prefix}_host_family_after_disband",
                    ExpectedString = "Client canonical caravan host family matches baseline"
                };

                if (descriptor == null ||
                    !TryResolveCaravanCanonicalTarget(descriptor, out var leader, out var party) ||
                    party.ActualClan == null)
                {
                    RecordFailure(
                        $"CaravanDisband_{prefix}_ClientHostFamilyMatchesBaseline",
                        packet,
                        "remote-client",
                        "Client canonical caravan host family matches baseline",
                        "missing client canonical caravan host-family target");
                    RunNextStep();
                    return;
                }

                if (string.IsNullOrWhiteSpace(_companionAssetCanonicalBaselineRegistryId))
                {
                    RecordFailure(
                        $"CaravanDisband_{prefix}_ClientHostFamilyMatchesBaseline",
                        packet,
                        "remote-client",
                        "Client canonical caravan host family matches baseline",
                        "missing baseline canonical registry id");
                    RunNextStep();
                    return;
                }

                var expectedRegistryId = _companionAssetCanonicalBaselineRegistryId;
                // The party id must equal the recorded baseline exactly, including case.
                if (!string.Equals(party.StringId, expectedRegistryId, StringComparison.Ordinal))
                {
                    RecordFailure(
                        $"CaravanDisband_{prefix}_ClientHostFamilyMatchesBaseline",
                        packet,
                        "remote-client",
                        "Client canonical caravan host family matches baseline",
                        $"client canonical registry id '{party.StringId}' did not match host-family baseline '{expectedRegistryId}'");
                    RunNextStep();
                    return;
                }

                packet.ExpectedString = expectedRegistryId;
                RecordPass($"CaravanDisband_{prefix}_ClientHostFamilyMatchesBaseline", packet, "remote-client", packet.ExpectedString, party.StringId);
                RunNextStep();
            });
        }

        private void QueueCaptureSharedClanClientCaravanCanonicalTarget(string prefix)
        {
            _steps.Enqueue(() =>
            {
                var registryTarget = ActiveRemoteClientName;
                // The named remote client must resolve and be a player. A non-player client fails
                // here.
                if (!TryResolveRegistryClient(registryTarget, out var registryTargetClient) || !registryTargetClient.IsPlayer)
                {
                    RecordFailure(
                        $"CaravanDisband_{prefix}_CaptureCanonicalTarget",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Text = registryTarget,
                            ExpectedString = HostCaravanFixtureTag
                        },
                        "remote-client",
                        "Captured canonical remote caravan target",
                        "remote player client was not available before canonical target capture");
                    RunNextStep();
                    return;
                }

                if (!TryFindSharedClanCaravanIntrospectionTargetForClient(
                    registryTargetClient,
                    HostCaravanFixtureTag,
                    out var leader,
                    out var party))
                {
                    RecordFailure(
                        $"CaravanDisband_{prefix}_CaptureCanonicalTarget",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Text = registryTarget,
                            ExpectedString = HostCaravanFixtureTag
                        },
                        "remote-client",
                        "Captured canonical remote caravan target",
                        "shared-clan client did not have a canonical player caravan target");
                    RunNextStep();
                    return;
                }

                var descriptor = new SmokeTarget
                {
                    HeroId = leader.StringId,
                    PartyId = party.StringId,
                    SettlementId = party.TargetSettlement?.StringId ?? "",
                    Tag = "shared_clan_client_canonical_player_caravan"
                };
                // The captured target becomes the shared descriptor that later disband and binding
                // steps resolve.
                _companionAssetSmokeTarget = descriptor;
                RememberCaravanTarget(descriptor);
                RecordPass(
                    $"CaravanDisband_{prefix}_CaptureCanonicalTarget",
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        HeroId = leader.StringId,
                        PartyId = party.StringId,
                        Text = registryTarget,
                        ExpectedString = HostCaravanFixtureTag
                    },
                    "remote-client",
                    "Captured canonical remote caravan target",
                    $"hero={leader.StringId} party={party.StringId}");
                RunNextStep();
            });
        }
        private void QueueClientCaravanBindingObservations()
        {
            // The first check is host-side with a 5 second timeout. The others are remote with 20
            // seconds, each comparing a key against one descriptor field.
            QueueClientCaravanHostStringObservation("CompanionAssetDisband_HostCaravanClientLeaderBound", "client_caravan_registry_client_leader_id", d => d.HeroId, 5f);
            QueueClientCaravanRemoteStringObservation("CompanionAssetDisband_ClientCaravanOwnerBound", "client_caravan_owner_id", d => d.HeroId, 20f);
            QueueClientCaravanRemoteStringObservation("CompanionAssetDisband_ClientCaravanActualClanBound", "client_caravan_actual_clan_id", d => d.PartyId, 20f);
            QueueClientCaravanRemoteStringObservation("CompanionAssetDisband_ClientCaravanCompanionBound", "client_caravan_companion_of_id", d => d.SettlementId, 20f);
            QueueClientCaravanRemoteStringObservation("CompanionAssetDisband_ClientCaravanDebugLabelBound", "client_caravan_registry_debug_label", BuildCaravanRegistryDebugLabelExpectation, 20f);
        }

        private void QueueSharedClanHostCaravanRemoteObservation(string testId, int expectedPresent, float timeoutSeconds = 20f)
        {
            _steps.Enqueue(() =>
            {
                ApcTestRunner.BeginCommand(
                    testId,
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        PartyId = HostCaravanFixtureTag,
                        Key = "client_caravan_fixture_present",
                        ExpectedInt = expectedPresent
                    },
                    timeoutSeconds,
                    "remote-client",
                    "Remote caravan registry proof observed");
                RunNextStep();
            });
        }

        private void QueueSharedClanHostCaravanRemoteStringObservation(string testId, string key, Func<SmokeTarget, string> expected, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(() =>
            {
                var descriptor = _sharedClanHostCaravanSmokeTarget;
                ApcTestRunner.BeginCommand(
                    testId,
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = key,
                        ExpectedString = descriptor != null ? expected(descriptor) ?? "" : ""
                    },
                    timeoutSeconds,
                    "remote-client",
                    "Remote caravan registry binding observed");
                RunNextStep();
            });
        }

        private void QueueSharedClanHostCaravanHostStringObservation(string testId, string key, Func<SmokeTarget, string> expected, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(() =>
            {
                var descriptor = _sharedClanHostCaravanSmokeTarget;
                ApcTestRunner.BeginCommand(
                    testId,
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = key,
                        ExpectedString = descriptor != null ? expected(descriptor) ?? "" : ""
                    },
                    timeoutSeconds,
                    "host",
                    "Host caravan registry binding observed");
                RunNextStep();
            });
        }

        private void QueueSharedClanHostCaravanHostIntObservation(string testId, string key, int expected, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(() =>
            {
                ApcTestRunner.BeginCommand(
                    testId,
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = key,
                        ExpectedInt = expected
                    },
                    timeoutSeconds,
                    "host",
                    "Host caravan registry binding observed");
                RunNextStep();
            });
        }

        private void QueueSharedClanHostCaravanRemoteIntObservation(string testId, string key, int expected, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(() =>
            {
                ApcTestRunner.BeginCommand(
                    testId,
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = key,
                        ExpectedInt = expected
                    },
                    timeoutSeconds,
                    "remote-client",
                    "Remote caravan registry binding observed");
                RunNextStep();
            });
        }

        private void QueueSharedClanHostWarPartyRemoteObservation(string testId, int expectedPresent, float timeoutSeconds = 20f)
        {
            _steps.Enqueue(() =>
            {
                ApcTestRunner.BeginCommand(
                    testId,
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        PartyId = HostCaravanFixtureTag,
                        Key = "client_caravan_fixture_present",
                        ExpectedInt = expectedPresent
                    },
                    timeoutSeconds,
                    "remote-client",
                    "Remote war party registry proof observed");
                RunNextStep();
            });
        }

        private void QueueSharedClanHostWarPartyRemoteStringObservation(string testId, string key, Func<SmokeTarget, string> expected, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(() =>
            {
                var descriptor = _sharedClanHostWarPartySmokeTarget;
                ApcTestRunner.BeginCommand(
                    testId,
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = key,
                        ExpectedString = descriptor != null ? expected(descriptor) ?? "" : ""
                    },
                    timeoutSeconds,
                    "remote-client",
                    "Remote war party registry binding observed");
                RunNextStep();
            });
        }

        private void QueueSharedClanHostWarPartyHostStringObservation(string testId, string key, Func<SmokeTarget, string> expected, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(() =>
            {
                var descriptor = _sharedClanHostWarPartySmokeTarget;
                ApcTestRunner.BeginCommand(
                    testId,
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = key,
                        ExpectedString = descriptor != null ? expected(descriptor) ?? "" : ""
                    },
                    timeoutSeconds,
                    "host",
                    "Host war party registry binding observed");
                RunNextStep();
            });
        }

        private void QueueSharedClanHostWarPartyHostIntObservation(string testId, string key, int expected, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(() =>
            {
                ApcTestRunner.BeginCommand(
                    testId,
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = key,
                        ExpectedInt = expected
                    },
                    timeoutSeconds,
                    "host",
                    "Host war party registry binding observed");
                RunNextStep();
            });
        }

        private void QueueSharedClanHostWarPartyRemoteIntObservation(string testId, string key, int expected, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(() =>
            {
                ApcTestRunner.BeginCommand(
                    testId,
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = key,
                        ExpectedInt = expected
                    },
                    timeoutSeconds,
                    "remote-client",
                    "Remote war party registry binding observed");
                RunNextStep();
            });
        }
        private void QueueClientCaravanRemoteObservation(string testId, int expectedPresent, float timeoutSeconds = 20f)
        {
            _steps.Enqueue(() =>
            {
                ApcTestRunner.BeginCommand(
                    testId,
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        PartyId = HostCaravanFixtureTag,
                        Key = "client_caravan_fixture_present",
                        ExpectedInt = expectedPresent
                    },
                    timeoutSeconds,
                    "remote-client",
                    "Remote caravan registry proof observed");
                RunNextStep();
            });
        }
        private void QueueClientCaravanHostObservation(string testId, int expectedPresent, float timeoutSeconds = 20f)
        {
            _steps.Enqueue(() =>
            {
                ApcTestRunner.BeginCommand(
                    testId,
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        PartyId = HostCaravanFixtureTag,
                        Key = "client_caravan_fixture_present",
                        ExpectedInt = expectedPresent
                    },
                    timeoutSeconds,
                    "host",
                    "Host caravan registry proof observed");
                RunNextStep();
            });
        }

        private void QueueClientCaravanRemoteStringObservation(string testId, string key, Func<SmokeTarget, string> expected, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(() =>
            {
                var descriptor = _companionAssetSmokeTarget;
                ApcTestRunner.BeginCommand(
                    testId,
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = key,
                        ExpectedString = descriptor != null ? expected(descriptor) ?? "" : ""
                    },
                    timeoutSeconds,
                    "remote-client",
                    "Remote caravan registry binding observed");
                RunNextStep();
            });
        }

        private void QueueClientCaravanHostStringObservation(string testId, string key, Func<SmokeTarget, string> expected, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(() =>
            {
                var descriptor = _companionAssetSmokeTarget;
                ApcTestRunner.BeginCommand(
                    testId,
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = key,
                        ExpectedString = descriptor != null ? expected(descriptor) ?? "" : ""
                    },
                    timeoutSeconds,
                    "host",
                    "Host caravan registry binding observed");
                RunNextStep();
            });
        }

        private void QueueClientCaravanRemoteIntObservation(string testId, string key, int expected, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(() =>
            {
                ApcTestRunner.BeginCommand(
                    testId,
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = key,
                        ExpectedInt = expected
                    },
                    timeoutSeconds,
                    "remote-client",
                    "Remote caravan registry binding observed");
                RunNextStep();
            });
        }

        private void QueueClientCaravanHostIntObservation(string testId, string key, int expected, float timeoutSeconds = 10f)
        {
            _steps.Enqueue(() =>
            {
                ApcTestRunner.BeginCommand(
                    testId,
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = key,
                        ExpectedInt = expected
                    },
                    timeoutSeconds,
                    "host",
                    "Host caravan registry binding observed");
                RunNextStep();
            });
        }

        private void QueueClientCaravanFinanceObservation(string testId, float timeoutSeconds)
        {
            _steps.Enqueue(() =>
            {
                ApcTestRunner.BeginCommand(
                    testId,
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Text = CampaignAuthorityResolver.OwnershipKindLocalGhost,
                        Key = SettlementFinanceBridge.AuthorityKindKey,
                        ExpectedString = SettlementFinanceBridge.AuthorityClientApplied
                    },
                    timeoutSeconds,
                    "remote-client",
                    "Client caravan finance snapshot applied by host");
                RunNextStep();
            });
        }

        private void QueueClientCaravanFinanceSnapshotPayableProbe(string testId)
        {
            _steps.Enqueue(() =>
            {
                // This probe uses a fixed fixture hero id instead of the captured descriptor.
                var descriptor = new SmokeTarget
                {
                    HeroId = SettlementFinanceBridge.HostWarparyFixtureHeroId
                };

                ApcTestRunner.BeginCommand(
                    testId,
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        HeroId = descriptor.HeroId,
                        Key = "client_finance_snapshot_retainer_payable",
                        ExpectedString = SettlementFinanceBridge.SentinelSnapshotSettlementStringId
                    },
                    15f,
                    "remote-client",
                    "Client caravan finance snapshot exposed a payable entry");
                RunNextStep();
            });
        }

        private void QueueClientCaravanDisbandMutation(string testIdOverride = null)
        {
            _steps.Enqueue(() =>
            {
                var descriptor = _companionAssetSmokeTarget;
                string disbandTestId = string.IsNullOrEmpty(testIdOverride) ? "CompanionAssetDisband_ClientCaravanDisbandMutation" : testIdOverride;
                // The target must resolve and must still be a caravan. Otherwise a failure is
                // recorded with whatever ids the descriptor holds.
                if (descriptor == null ||
                    !TryResolveTestTarget(descriptor, out var leader, out var party) ||
                    !party.IsCaravan)
                {
                    RecordFailure(
                        disbandTestId,
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            HeroId = descriptor?.HeroId ?? "",
                            PartyId = descriptor?.PartyId ?? "",
                            ExpectedString = "Caravan registry disbanded on client"
                        },
                        "remote-client",
                        "Caravan registry disbanded on client",
                        "missing client caravan disband target");
                    RunNextStep();
                    return;
                }

                var packet = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    HeroId = leader.StringId,
                    PartyId = party.StringId,
                    ExpectedString = "Caravan registry disbanded on client"
                };

                try
                {
                    var applied = partychange_patches.PerformPartyRemove(
                        party,
                        useClientAuthority: true,
                        state: "Activated");
                    if (!applied)
                    {
                        RecordFailure(
                            disbandTestId,
                            new TestCommandPacket
                            {
                                TargetKind = TestTargetKind.Campaign,
                                HeroId = leader.StringId,
                                PartyId = party.StringId,
                                ExpectedString = "Caravan registry disbanded on client"
                            },
                            "remote-client",
                            "Caravan registry disbanded on client",
                            "client disband mutation was not authorized/executed");
                        RunNextStep();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    RecordFailure(
                        disbandTestId,
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            HeroId = leader.StringId,
                            PartyId = party.StringId,
                            ExpectedString = "Caravan registry disbanded on client"
                        },
                        "remote-client",
                        "Caravan registry disbanded on client",
                        ex.GetBaseException().Message);
                    RunNextStep();
                    return;
                }

                // In the caravan variant, the attempt is counted only after a successful disband.
                // The failure paths return before reaching this line.
                _total++;
                RunNextStep();
            });
        }
        private static string ParseWarPartyDebugLabelPart(string debugLabel, int index)
        {
            // Null, empty or whitespace labels give "".
            if (string.IsNullOrWhiteSpace(debugLabel))
            {
                return "";
            }

            // The label is split on ':'. For example, "a:b:c" at index 1 gives "b", and an index
            // out of range gives "".
            var parts = debugLabel.Split(':');
            return index >= 0 && index < parts.Length
                ? parts[index]
                : "";
        }

        private void QueueSettlementTakeoverCarryOverSideSelection()
        {
            _steps.Enqueue(() =>
            {
                var descriptor = GetSiegeStateSmokeTarget("");
                // A missing fixture is recorded as a skip, not a failure. It returns before _total
                // is incremented, so skips never count toward the total.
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

                // From here every path records exactly one pass or failure. The finally block
                // below always tears the fixture down.
                _total++;
                try
                {
                    EnsureHostileSiegeFixture(town, party, "SiegeTakeover_CarryOverSide_AttackerOnly");
                    party.Position = town.GatePosition;
                    party.SetMoveModeHold();
                    FreezePartyAiForE2E(party, "SiegeTakeover_CarryOverSide_AttackerOnly");
                    // These AI calls are best effort. An exception from either is swallowed so the
                    // carry-over check still runs.
                    try { party.Ai.SetDoNotMakeNewDecisions(true); } catch { }
                    try { party.Ai.SetDoNotAttackMainParty(9999); } catch { }

                    // A siege is started only if none exists, so an existing siege event on the
                    // town is reused rather than replaced.
                    if (town.SiegeEvent == null)
                    {
                        Campaign.Current.SiegeEventManager.StartSiegeEvent(town, party);
                    }

                    var attackerPartyIds = GetSiegeAttackerPartyIds(town, party).ToArray();
                    var defenderPartyIds = GetSettlementDefenderPartyIds(town).ToArray();
                    var ghostParty = FindTestGhostParty();
                    // With no ghost party, a placeholder id is passed to the diagnostic.
                    // includesGhost below is then always false, because it requires a non-null
                    // ghostParty.
                    var ghostPartyId = ghostParty?.StringId ?? "bt_e2e_missing_client_ghost";
                    var battleId = BuildE2EDiagnosticBattleId(town);
                    var selectedPartyIds = BattleSyncBehavior.Instance.DiagnoseSettlementTakeoverFriendlyCarryOver(
                        battleId,
                        ghostPartyId,
                        town.StringId,
                        party.StringId,
                        attackerPartyIds,
                        defenderPartyIds);
                    // Membership is an exact, case-sensitive match on party string ids.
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
                    // The observed text lists all three id sets, so a failure shows what was
                    // selected against both sides.
                    var observed = $"selected=[{string.Join(",", selectedPartyIds)}] attackers=[{string.Join(",", attackerPartyIds)}] defenders=[{string.Join(",", defenderPartyIds)}]";

                    // Pass requires all three: the attacker anchor party is selected, no defender
                    // party is selected, and the client ghost is not selected.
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
                    // This runs on pass, failure and exception alike, so the siege is ended and
                    // the party AI unfrozen even if the diagnostic throws. The siege is ended
                    // before the AI is unfrozen.
                    ForceEndSiegeForTest(town, party, "SiegeTakeover_CarryOverSide_AttackerOnly");
                    UnfreezePartyAiForE2E(party, "SiegeTakeover_CarryOverSide_AttackerOnly");
                }

                RunNextStep();
            });
        }

        private void QueueHostAttackerSallyOutLifecycle()
        {
            _steps.Enqueue(() =>
            {
                var descriptor = GetSiegeStateSmokeTarget("");
                if (descriptor == null || !TryResolveSiegeStateSmokeTarget(descriptor, out var town, out _))
                {
                    RecordSkip("SiegeSallyOut_HostAttacker_SiegeStarted", "no clean fortification fixture found");
                    RunNextStep();
                    return;
                }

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

                RunHostLocal(
                    "SiegeSallyOut_HostAttacker_SiegeStarted",
                    new TestCommandPacket
                    {
                        TargetKind = TestTargetKind.Campaign,
                        Key = "main_party_siege_settlement_id",
                        ExpectedString = town.StringId
                    },
                    "host-attacker");
                // Unlike every other step here, this branch does not call RunNextStep after
                // RunHostLocal. The sally-out step queued below runs only once the queue advances
                // past this one.
                return;
            });
            // The order is fixed: siege start, then the sally-out test, then cleanup. The
            // sally-out test expects the host main party to be besieging already.
            _steps.Enqueue(RunSallyOutTest);
            QueueHostSallyOutCleanup("SiegeSallyOut_HostAttacker_Cleanup");
        }
    }
}
