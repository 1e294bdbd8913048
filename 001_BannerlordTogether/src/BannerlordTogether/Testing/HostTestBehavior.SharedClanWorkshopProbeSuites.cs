/*
 * Builds ordered smoke-test suites that check two players' clans moving from Separate into Shared
 * mode and back. One suite has the client create and disband a companion war party; the others
 * cover workshop ownership, sale, finances and capital being mirrored to the client. Each step is
 * a TestCommandPacket: Key names the probe, ExpectedString or ExpectedInt is the value to wait
 * for, and TimeoutSeconds bounds the wait. Remote packets also carry a TestId equal to the step
 * name and a Mode of Observe or MutateAndPush. The suites written out in full confirm a clean
 * Separate start, join, create fixtures, check both sides, remove the fixtures and leave; the two
 * finance suites hand that whole sequence to QueueSharedClanWorkshopSaleProbe. Every suite ends
 * with QueueSharedClanNoEncounterAssertions, and the war-party suite calls
 * QueueNativeEngineStateAssertions at several points to check one side's native clan caches.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.Localization;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Registers the client war-party proof in a fixed order. Fixtures come first: a named
        /// companion, one party slot, and roster baselines on both sides. Then the join, gold
        /// setup, the creation request, and checks on both sides of where the new party belongs.
        /// Teardown reverses it: disband, compare the client roster with its baseline, remove the
        /// companion, clear the target and leave. The baselines must be taken before anything is
        /// created, and the companion is removed only after the party is gone and the roster has
        /// been compared.
        /// </summary>
        private void BuildSharedClanNativeCreateWarPartySmokeSuite()
        {
            // Host packets set no TestId or Mode, unlike the remote ones below. The 30 second wait
            // lets the mode reach Separate before any fixture is made.
            QueueHostObservation(
                "SharedClanNativeCreateWarParty_InitialHostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f,
                });
            // Both sides must report Separate before the join; if either started in Shared, the
            // join steps below would not show a real transition.
            QueueRemoteObservation(
                "SharedClanNativeCreateWarParty_InitialClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanNativeCreateWarParty_InitialClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f,
                },
                "waiting for client Separate mode before shared create-party proof");
            // AuxValue names the temporary companion. The removal step near the end passes the
            // same string, so the two must stay identical for the removal to hit the companion
            // made here.
            QueueRemoteObservation(
                "SharedClanNativeCreateWarParty_ClientEnsuresFreeCompanion",
                new TestCommandPacket
                {
                    TestId = "SharedClanNativeCreateWarParty_ClientEnsuresFreeCompanion",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "ensure_local_player_clan_companion_named",
                    AuxValue = "BT E2E Shared Create Candidate",
                    ExpectedString = "ready",
                    TimeoutSeconds = 10f,
                },
                "ensuring the client has an eligible companion for native Shared-mode party creation");
            // Asks the client for one native party slot before the join. A second ensure step
            // after the join asks again, because the join can change the client clan.
            QueueRemoteObservation(
                "SharedClanNativeCreateWarParty_ClientEnsuresNativePartySlot",
                new TestCommandPacket
                {
                    TestId = "SharedClanNativeCreateWarParty_ClientEnsuresNativePartySlot",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "ensure_local_player_clan_party_slots",
                    ExpectedInt = 1,
                    ExpectedString = "ready",
                    TimeoutSeconds = 10f,
                },
                "ensuring the client clan has one native party slot for the create-party proof");
            // The host baseline is taken before the join and before any party exists, so later
            // roster comparisons measure only what the Shared-mode steps change.
            QueueHostMutation(
                "SharedClanNativeCreateWarParty_HostRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f,
                },
                "recording host companion baseline before native Shared-mode party creation");
            // The client baseline comes after the temporary companion was ensured, so it already
            // includes that companion; the comparison after disband therefore has to run before
            // the companion is removed.
            QueueRemoteObservation(
                "SharedClanNativeCreateWarParty_ClientRecordsCompanionBaseline",
                new TestCommandPacket
                {
                    TestId = "SharedClanNativeCreateWarParty_ClientRecordsCompanionBaseline",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_companion_roster_baseline",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f,
                },
                "recording client companion baseline before native Shared-mode party creation");
            // The join goes through the host production path here, while the workshop suites below
            // call QueueSharedClanProductionJoin instead.
            QueueHostSharedClanProductionJoin("SharedClanNativeCreateWarParty_Join");
            // Among the suites here, only this one runs the joined-state checks, and it turns on
            // includeDormantBaseline.
            QueueSharedClanJoinedStateAssertions("SharedClanNativeCreateWarParty_Joined", includeDormantBaseline: true);
            // Checking host caches right after the join and before creation separates faults
            // caused by the join from faults caused by party creation.
            QueueNativeEngineStateAssertions("SharedClanNativeCreateWarParty_HostEngineBeforeCreate", remote: false);
            // Repeats the slot request after the join, so a free slot is in place when the client
            // engine checks with requireCreatePartySlot run on the next line.
            QueueRemoteObservation(
                "SharedClanNativeCreateWarParty_ClientEnsuresNativePartySlotAfterJoin",
                new TestCommandPacket
                {
                    TestId = "SharedClanNativeCreateWarParty_ClientEnsuresNativePartySlotAfterJoin",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "ensure_local_player_clan_party_slots",
                    ExpectedInt = 1,
                    ExpectedString = "ready",
                    TimeoutSeconds = 10f,
                },
                "ensuring the client still has one native party slot after Shared join presentation repair");
            // The only call with requireCreatePartySlot. It adds the free-slot, candidate and
            // can-create checks directly before the creation request.
            QueueNativeEngineStateAssertions("SharedClanNativeCreateWarParty_ClientEngineBeforeCreate", remote: true, requireCreatePartySlot: true);
            // Raises client gold to the 10000 level before the baseline is taken, so the creation
            // cost can be paid and the baseline already reflects the raised amount.
            QueueRemoteObservation(
                "SharedClanNativeCreateWarParty_ClientEnsuresGoldForWarParty",
                new TestCommandPacket
                {
                    TestId = "SharedClanNativeCreateWarParty_ClientEnsuresGoldForWarParty",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "ensure_local_main_hero_gold_at_least",
                    ExpectedInt = 10000,
                    ExpectedString = "ready",
                    TimeoutSeconds = 10f,
                },
                "ensuring the client has enough gold before native war-party creation");
            // AuxValue tags this gold baseline. The negative-delta check after creation passes the
            // same tag, so both strings must match or the comparison reads another baseline.
            QueueRemoteObservation(
                "SharedClanNativeCreateWarParty_ClientRecordsGoldBeforeWarParty",
                new TestCommandPacket
                {
                    TestId = "SharedClanNativeCreateWarParty_ClientRecordsGoldBeforeWarParty",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "record_local_main_hero_gold_baseline",
                    AuxValue = "SharedClanNativeCreateWarParty",
                    ExpectedString = "recorded",
                    TimeoutSeconds = 5f,
                },
                "recording client gold before native war-party creation");
            // ExpectedString "sent" only confirms the request left the client, not that a party
            // exists. That is why a fixed wait and separate presence checks follow.
            QueueRemoteObservation(
                "SharedClanNativeCreateWarParty_ClientCreateWarPartyInShared",
                new TestCommandPacket
                {
                    TestId = "SharedClanNativeCreateWarParty_ClientCreateWarPartyInShared",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_client_warparty_create_intent",
                    ExpectedString = "sent",
                    TimeoutSeconds = 10f,
                },
                "asking the client to create an individually owned companion war party while Shared");
            // Fixed 5 second pause for the client's creation to finish before gold and presence
            // are read; the checks after it still have their own timeouts.
            QueueDelay("SharedClanNativeCreateWarParty_WaitForClientWarPartyCreate", 5f);
            // ExpectedInt 1 is a yes for a negative gold change against the tagged baseline. Ten
            // thousand before and anything less after passes; no change fails.
            QueueRemoteObservation(
                "SharedClanNativeCreateWarParty_ClientGoldDecreasedForWarParty",
                new TestCommandPacket
                {
                    TestId = "SharedClanNativeCreateWarParty_ClientGoldDecreasedForWarParty",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_main_hero_gold_delta_negative",
                    AuxValue = "SharedClanNativeCreateWarParty",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f,
                },
                "checking native client war-party creation reduced local player gold");
            // Captures the newest client war party as the target of the following war-party steps.
            // QueueClearClientWarPartyTarget after teardown releases it.
            QueueCaptureLatestClientWarPartyTarget("SharedClanNativeCreateWarParty_CreatedSharedClientWarParty");
            // Presence must be seen on the host within 20 seconds, twice the 10 seconds given to
            // the detail checks that follow.
            QueueClientWarPartyHostObservation(
                "SharedClanNativeCreateWarParty_HostCreatedClientWarPartyPresent",
                expectedPresent: 1,
                timeoutSeconds: 20f);
            // Client presence is expected at 1 here; the same helper expects 0 after disband.
            QueueClientWarPartyRemoteObservation(
                "SharedClanNativeCreateWarParty_ClientCreatedClientWarPartyPresent",
                expectedPresent: 1,
                timeoutSeconds: 20f);
            // The string checks take a lambda that picks one field from a report; here it is the
            // owner slot the host records for the world party.
            QueueClientWarPartyHostStringObservation(
                "SharedClanNativeCreateWarParty_HostCreatedClientWarPartyOwnerSlot",
                "worldparty_owner_slot",
                report => report.WorldPartyOwnerSlot,
                timeoutSeconds: 10f);
            // Checks the host's record of which clan the party actually belongs to, through
            // WorldPartyActualClanId.
            QueueClientWarPartyHostStringObservation(
                "SharedClanNativeCreateWarParty_HostCreatedClientWarPartyRemoteClan",
                "worldparty_actual_clan_id",
                report => report.WorldPartyActualClanId,
                timeoutSeconds: 10f);
            // The same visibility key is expected to read 0 on the host and 1 on the client, so
            // the party counts as a native clan member only on the client side.
            QueueClientWarPartyHostIntObservation(
                "SharedClanNativeCreateWarParty_HostCreatedClientWarPartyNativeHidden",
                "worldparty_native_clan_visible",
                expectedInt: 0,
                timeoutSeconds: 10f);
            // The client reads its own field, ClientWarPartyActualClanId, rather than the host's
            // WorldPartyActualClanId.
            QueueClientWarPartyRemoteStringObservation(
                "SharedClanNativeCreateWarParty_ClientCreatedClientWarPartyLocalClan",
                "client_warparty_actual_clan_id",
                report => report.ClientWarPartyActualClanId,
                timeoutSeconds: 10f);
            // Client half of the visibility pair; changing one expectation without the other
            // changes what the pair proves.
            QueueClientWarPartyRemoteIntObservation(
                "SharedClanNativeCreateWarParty_ClientCreatedClientWarPartyNativeVisible",
                "worldparty_native_clan_visible",
                expectedInt: 1,
                timeoutSeconds: 10f);
            // After creation, no free slot is required any more, so requireCreatePartySlot is left
            // off on both sides.
            QueueNativeEngineStateAssertions("SharedClanNativeCreateWarParty_HostEngineAfterCreate", remote: false);
            QueueNativeEngineStateAssertions("SharedClanNativeCreateWarParty_ClientEngineAfterCreate", remote: true);
            // Runs one client daily finance pass while the party exists, so finance faults tied to
            // the new party appear before teardown.
            QueueRemoteObservation(
                "SharedClanNativeCreateWarParty_ClientDailyFinanceApplyAfterWarPartyCreate",
                new TestCommandPacket
                {
                    TestId = "SharedClanNativeCreateWarParty_ClientDailyFinanceApplyAfterWarPartyCreate",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_local_clan_daily_finance_apply_probe",
                    ExpectedString = "applied",
                    TimeoutSeconds = 10f,
                },
                "applying one local clan daily finance pass after client war-party creation");
            // Ends the suite here if any earlier step failed, so the disband and companion removal
            // below run only after a clean pass.
            QueueAbortSuiteIfPriorFailures(
                "SharedClanNativeCreateWarParty_AssertionsCleanBeforeCleanup",
                "native create-party smoke will not disband created fixtures after failed assertions");
            // Disband is the first teardown step; the presence check after it expects 0.
            QueueClientWarPartyDisbandMutation("SharedClanNativeCreateWarParty_ClientCreatedWarPartyDisband");
            // Allows 20 seconds for the client mirror to go, the same as the presence wait after
            // creation.
            QueueClientWarPartyRemoteObservation(
                "SharedClanNativeCreateWarParty_ClientCreatedWarPartyMirrorRemoved",
                expectedPresent: 0,
                timeoutSeconds: 20f);
            // ExpectedInt 1 means the client companion roster must equal the baseline taken before
            // the join. Both the party and the temporary companion are in the compared state at
            // this point: the party is gone and the companion is still there.
            QueueRemoteObservation(
                "SharedClanNativeCreateWarParty_ClientCompanionRosterMatchesBaselineAfterDisband",
                new TestCommandPacket
                {
                    TestId = "SharedClanNativeCreateWarParty_ClientCompanionRosterMatchesBaselineAfterDisband",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_companion_roster_status_matches_baseline",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f,
                },
                "checking Shared-mode create/disband did not pollute client companions");
            // Removes the companion by the AuxValue used to ensure it; "removed" is the reply
            // awaited.
            QueueRemoteObservation(
                "SharedClanNativeCreateWarParty_ClientRemovesFreeCompanion",
                new TestCommandPacket
                {
                    TestId = "SharedClanNativeCreateWarParty_ClientRemovesFreeCompanion",
                    Mode = TestCommandMode.MutateAndPush,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "remove_local_player_clan_companion_named",
                    AuxValue = "BT E2E Shared Create Candidate",
                    ExpectedString = "removed",
                    TimeoutSeconds = 10f,
                },
                "removing the temporary client create-party companion");
            // Clears the captured target only after every step that used it.
            QueueClearClientWarPartyTarget();
            // Post-teardown engine checks use new prefixes, so their step names differ from the
            // earlier calls.
            QueueNativeEngineStateAssertions("SharedClanNativeCreateWarParty_HostEngineAfterCleanup", remote: false);
            QueueNativeEngineStateAssertions("SharedClanNativeCreateWarParty_ClientEngineAfterCleanup", remote: true);
            // Leaving and the restored-state checks close the suite, followed by the no-encounter
            // checks under their own prefix.
            QueueSharedClanProductionLeave("SharedClanNativeCreateWarParty_Leave");
            QueueSharedClanRestoredStateAssertions("SharedClanNativeCreateWarParty_Restored");
            QueueSharedClanNoEncounterAssertions("SharedClanNativeCreateWarParty_AfterLeave");
        }

        /// <summary>
        /// Queues native clan cache checks for one side, chosen by remote through the assertion
        /// context. Every step name is prefix plus a suffix, so each call site needs its own
        /// prefix. Ten checks are always queued, and requireCreatePartySlot inserts three more
        /// before the last one.
        /// </summary>
        private void QueueNativeEngineStateAssertions(string prefix, bool remote, bool requireCreatePartySlot = false)
        {
            // One context is built and passed by ref to every routed step, so any change the
            // router makes to it carries over to the next step.
            AssertionContext context = new AssertionContext
            {
                Remote = remote,
                Owner = this,
            };

            // These packets set only Key, an expected value and a 5 second timeout; the step name
            // and description go to RouteCaravanTestCommand separately.
            TestCommandPacket mainHeroAlive = new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_main_hero_is_dead",
                ExpectedInt = 0,
                TimeoutSeconds = 5f,
            };
            // Step names come out as, for example,
            // "SharedClanNativeCreateWarParty_HostEngineBeforeCreate_MainHeroAlive".
            RouteCaravanTestCommand(prefix + "_MainHeroAlive", mainHeroAlive, "checking local main hero is not dead in native clan state", ref context);

            // The other player's hero mirror must not read as dead either.
            TestCommandPacket remoteMirrorAlive = new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "remote_player_hero_is_dead",
                ExpectedInt = 0,
                TimeoutSeconds = 5f,
            };
            RouteCaravanTestCommand(prefix + "_RemoteHeroAliveIfPresent", remoteMirrorAlive, "checking remote player mirror is not dead", ref context);

            // Expects a count of 0: the other player must not sit in this side's dead-lord cache.
            TestCommandPacket noRemoteDeadLordCache = new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_remote_player_dead_lord_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f,
            };
            RouteCaravanTestCommand(prefix + "_NoRemotePlayerDeadLord", noRemoteDeadLordCache, "checking remote player is not in local dead-lord cache", ref context);

            // The alive and dead lord caches must share no entry.
            TestCommandPacket noAliveDeadOverlap = new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_alive_dead_overlap_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f,
            };
            RouteCaravanTestCommand(prefix + "_NoAliveDeadOverlap", noAliveDeadOverlap, "checking native clan alive/dead lord caches do not overlap", ref context);

            // This and the next two checks expect 0 duplicate ids in the alive-lord, dead-lord and
            // hero caches in turn.
            TestCommandPacket noAliveDuplicates = new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_alive_lord_duplicate_id_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f,
            };
            RouteCaravanTestCommand(prefix + "_NoAliveLordDuplicates", noAliveDuplicates, "checking native alive-lord cache has no duplicate ids", ref context);

            TestCommandPacket noDeadDuplicates = new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_dead_lord_duplicate_id_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f,
            };
            RouteCaravanTestCommand(prefix + "_NoDeadLordDuplicates", noDeadDuplicates, "checking native dead-lord cache has no duplicate ids", ref context);

            TestCommandPacket noHeroDuplicates = new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_hero_duplicate_id_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f,
            };
            RouteCaravanTestCommand(prefix + "_NoHeroDuplicates", noHeroDuplicates, "checking native hero cache has no duplicate ids", ref context);

            // Unlike the counts around it, this key is a yes or no, where 1 means the slots are
            // not overdrawn.
            TestCommandPacket partySlots = new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_party_slots_not_overdrawn",
                ExpectedInt = 1,
                TimeoutSeconds = 5f,
            };
            RouteCaravanTestCommand(prefix + "_PartySlotsNotOverdrawn", partySlots, "checking local native party slots are not overdrawn", ref context);

            // No war party owned by the other player may be a native component of this player's
            // clan.
            TestCommandPacket noRemoteOwnedNativeParties = new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_remote_owned_warparty_component_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f,
            };
            RouteCaravanTestCommand(prefix + "_NoRemoteOwnedNativeWarParties", noRemoteOwnedNativeParties, "checking remote-owned tracked war parties are not native player-clan components", ref context);

            // Creation preconditions are added only when asked for, since they hold only while a
            // slot is free and a candidate exists.
            if (requireCreatePartySlot)
            {
                // Expects 1 for the empty slot count, matching the single slot the ensure steps
                // requested.
                TestCommandPacket hasPartySlot = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_empty_party_slots",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f,
                };
                RouteCaravanTestCommand(prefix + "_HasPartySlot", hasPartySlot, "checking native player clan has a free party slot", ref context);

                // Expects 1 candidate, which the companion ensured earlier in the suite can
                // supply.
                TestCommandPacket hasCreateCandidate = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_create_party_candidate_count",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f,
                };
                RouteCaravanTestCommand(prefix + "_HasCreatePartyCandidate", hasCreateCandidate, "checking native player clan has at least one companion who can lead a party", ref context);

                // Final yes from the engine's own create-party check, expected as 1.
                TestCommandPacket canCreateParty = new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_clan_can_create_new_party_engine",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f,
                };
                RouteCaravanTestCommand(prefix + "_CanCreatePartyEngine", canCreateParty, "checking native create-party preconditions remain true", ref context);
            }

            // Queued on every call, after the optional block: remote asset leaders must not appear
            // in local native rosters.
            TestCommandPacket remoteAssetLeaderPollution = new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "local_player_clan_remote_asset_leader_pollution_count",
                ExpectedInt = 0,
                TimeoutSeconds = 5f,
            };
            RouteCaravanTestCommand(prefix + "_NoRemoteAssetLeaderPollution", remoteAssetLeaderPollution, "checking remote asset leaders do not pollute local native clan rosters", ref context);
        }

        /// <summary>
        /// Runs the workshop sale probe with the finance and warehouse checks but without the daily
        /// tick. The suite name is passed as the step prefix.
        /// </summary>
        private void BuildSharedClanWorkshopFinanceWarehouseProbeSmokeSuite()
        {
            QueueSharedClanWorkshopSaleProbe(
                "SharedClanWorkshopFinanceWarehouseProbe",
                includeFinanceWarehouseProbe: true,
                includeDailyTickProbe: false);
            // The no-encounter checks reuse the suite name as their prefix after the sale probe.
            QueueSharedClanNoEncounterAssertions("SharedClanWorkshopFinanceWarehouseProbe");
        }

        /// <summary>
        /// Identical to the finance warehouse suite except that includeDailyTickProbe is true.
        /// </summary>
        private void BuildSharedClanWorkshopDailyFinanceProbeSmokeSuite()
        {
            QueueSharedClanWorkshopSaleProbe(
                "SharedClanWorkshopDailyFinanceProbe",
                includeFinanceWarehouseProbe: true,
                includeDailyTickProbe: true);
            QueueSharedClanNoEncounterAssertions("SharedClanWorkshopDailyFinanceProbe");
        }

        /// <summary>
        /// Checks workshop ownership mirroring. Both sides start Separate with no workshops; after
        /// the join the host takes one workshop, and the client must show it and count it as a
        /// Workshop asset. The host then sells it back, and both sides must return to zero before
        /// leaving.
        /// </summary>
        private void BuildSharedClanWorkshopSharedPacketProbeSmokeSuite()
        {
            // Host checks in this suite use QueueHostLocal, where the war-party suite used
            // QueueHostObservation.
            QueueHostLocal(
                "SharedClanWorkshopSharedPacketProbe_HostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f,
                });
            QueueRemoteObservation(
                "SharedClanWorkshopSharedPacketProbe_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopSharedPacketProbe_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f,
                },
                "waiting for client separate clan mode before shared-mode workshop packet probe");
            // Both sides start at zero workshops, so the later counts of 1 and 0 can come only
            // from the fixture.
            QueueHostLocal(
                "SharedClanWorkshopSharedPacketProbe_HostStartsNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f,
                });
            QueueRemoteObservation(
                "SharedClanWorkshopSharedPacketProbe_ClientStartsNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopSharedPacketProbe_ClientStartsNoOwnedWorkshops",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f,
                },
                "checking client starts with no owned workshops");
            // The join precedes the workshop fixture, so the client copy has to arrive through the
            // Shared-mode packet and cannot be left over from earlier state.
            QueueSharedClanProductionJoin("SharedClanWorkshopSharedPacketProbe_Join");
            // The host takes one workshop as a fixture; "created" is the reply awaited.
            QueueHostMutation(
                "SharedClanWorkshopSharedPacketProbe_HostCreatesOwnedWorkshopInShared",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_create",
                    ExpectedString = "created",
                    TimeoutSeconds = 10f,
                },
                "temporarily assigning one non-hidden NPC workshop to the host player while in shared mode");
            // The host count is checked before the client's, so a client failure is never blamed
            // on a host that did not get the workshop.
            QueueHostLocal(
                "SharedClanWorkshopSharedPacketProbe_HostOwnsOneWorkshop",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f,
                });
            // The client gets 20 seconds against the host's 5, covering delivery of the packet to
            // the client.
            QueueRemoteObservation(
                "SharedClanWorkshopSharedPacketProbe_ClientReceivesWorkshop",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopSharedPacketProbe_ClientReceivesWorkshop",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20f,
                },
                "checking shared-mode generic workshop packet gives the client a local workshop mirror");
            // AuxValue "Workshop" chooses the asset kind the collector counts; exactly the one
            // synced workshop is expected.
            QueueRemoteObservation(
                "SharedClanWorkshopSharedPacketProbe_ClientCollectorSeesWorkshop",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopSharedPacketProbe_ClientCollectorSeesWorkshop",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "shared_clan_preflight_local_asset_kind_count",
                    AuxValue = "Workshop",
                    ExpectedInt = 1,
                    TimeoutSeconds = 5f,
                },
                "checking client collector sees the synced shared-mode workshop");
            // Returns the fixture by selling it to its previous owner; "sold" is the reply
            // awaited.
            QueueHostMutation(
                "SharedClanWorkshopSharedPacketProbe_HostSellsWorkshopBack",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_sell_to_previous_owner",
                    ExpectedString = "sold",
                    TimeoutSeconds = 10f,
                },
                "selling the temporary shared-mode workshop back through native player-selling action");
            QueueHostLocal(
                "SharedClanWorkshopSharedPacketProbe_HostNoOwnedWorkshopsAfterSale",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f,
                });
            // The client mirror must drop back to 0 within 20 seconds of the sale.
            QueueRemoteObservation(
                "SharedClanWorkshopSharedPacketProbe_ClientNoOwnedWorkshopsAfterSale",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopSharedPacketProbe_ClientNoOwnedWorkshopsAfterSale",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 20f,
                },
                "checking shared-mode sale packet removes the client workshop mirror");
            // Leaves only after both sides show no workshops.
            QueueSharedClanProductionLeave("SharedClanWorkshopSharedPacketProbe_Leave");
            QueueSharedClanNoEncounterAssertions("SharedClanWorkshopSharedPacketProbe");
        }

        /// <summary>
        /// Checks capital sync by two routes. First a silent change to 12345 that only a full sync
        /// can carry, then a change to 13579 that sends a changed packet. The values differ, so a
        /// lost second packet leaves the client at 12345 and the last client check fails instead of
        /// passing on the old value.
        /// </summary>
        private void BuildSharedClanWorkshopCapitalSyncProbeSmokeSuite()
        {
            // Same Separate-mode start as the packet probe, with a 30 second wait.
            QueueHostLocal(
                "SharedClanWorkshopCapitalSyncProbe_HostModeSeparate",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f,
                });
            QueueRemoteObservation(
                "SharedClanWorkshopCapitalSyncProbe_ClientModeSeparate",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopCapitalSyncProbe_ClientModeSeparate",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "clan_mode",
                    ExpectedString = "Separate",
                    TimeoutSeconds = 30f,
                },
                "waiting for client separate clan mode before shared workshop capital sync probe");
            // Zero workshops on both sides first, so the first-workshop capital read later belongs
            // to the fixture.
            QueueHostLocal(
                "SharedClanWorkshopCapitalSyncProbe_HostStartsNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f,
                });
            QueueRemoteObservation(
                "SharedClanWorkshopCapitalSyncProbe_ClientStartsNoOwnedWorkshops",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopCapitalSyncProbe_ClientStartsNoOwnedWorkshops",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f,
                },
                "checking client starts with no owned workshops");
            // Join before the fixture, so the client's workshop comes through Shared-mode sync.
            QueueSharedClanProductionJoin("SharedClanWorkshopCapitalSyncProbe_Join");
            QueueHostMutation(
                "SharedClanWorkshopCapitalSyncProbe_HostCreatesOwnedWorkshopInShared",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_create",
                    ExpectedString = "created",
                    TimeoutSeconds = 10f,
                },
                "temporarily assigning one non-hidden NPC workshop to the host player while in shared mode");
            // The client must hold the workshop before the capital checks, otherwise there is no
            // first-workshop capital to read.
            QueueRemoteObservation(
                "SharedClanWorkshopCapitalSyncProbe_ClientReceivesWorkshop",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopCapitalSyncProbe_ClientReceivesWorkshop",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 1,
                    TimeoutSeconds = 20f,
                },
                "checking the client has the temporary shared-mode workshop before capital sync checks");
            // ExpectedInt carries 12345, the same value the host check after it reads back.
            QueueHostMutation(
                "SharedClanWorkshopCapitalSyncProbe_HostSetsCapitalForFullSync",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_set_capital_silent",
                    ExpectedString = "set",
                    ExpectedInt = 12345,
                    TimeoutSeconds = 10f,
                },
                "changing host workshop capital without an owner-change packet so full sync must carry it");
            // Confirms the host holds 12345 before any sync is asked for.
            QueueHostLocal(
                "SharedClanWorkshopCapitalSyncProbe_HostCapitalForFullSync",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_first_workshop_capital",
                    ExpectedInt = 12345,
                    TimeoutSeconds = 5f,
                });
            // The full sync comes after the silent change; asked for earlier, it would carry the
            // old capital.
            QueueHostMutation(
                "SharedClanWorkshopCapitalSyncProbe_HostRequestsWorkshopFullSync",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_workshop_caravan_full_sync",
                    ExpectedString = "requested",
                    TimeoutSeconds = 10f,
                },
                "requesting host workshop full sync after silent capital change");
            // With no packet sent by the silent change, 12345 can reach the client only through
            // the full sync.
            QueueRemoteObservation(
                "SharedClanWorkshopCapitalSyncProbe_ClientCapitalAfterFullSync",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopCapitalSyncProbe_ClientCapitalAfterFullSync",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_first_workshop_capital",
                    ExpectedInt = 12345,
                    TimeoutSeconds = 20f,
                },
                "checking full sync carries exact workshop capital to the client");
            // The second value, 13579, goes through the route that sends a changed packet, which
            // the following client check depends on.
            QueueHostMutation(
                "SharedClanWorkshopCapitalSyncProbe_HostSetsCapitalWithChangedPacket",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_set_capital_notify",
                    ExpectedString = "set",
                    ExpectedInt = 13579,
                    TimeoutSeconds = 10f,
                },
                "changing host workshop capital with an owner-change packet");
            // The host must read 13579 before the client is checked.
            QueueHostLocal(
                "SharedClanWorkshopCapitalSyncProbe_HostCapitalForChangedPacket",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_first_workshop_capital",
                    ExpectedInt = 13579,
                    TimeoutSeconds = 5f,
                });
            // Passes only if the changed packet replaced 12345 with 13579 on the client.
            QueueRemoteObservation(
                "SharedClanWorkshopCapitalSyncProbe_ClientCapitalAfterChangedPacket",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopCapitalSyncProbe_ClientCapitalAfterChangedPacket",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_first_workshop_capital",
                    ExpectedInt = 13579,
                    TimeoutSeconds = 20f,
                },
                "checking WorkshopChanged carries exact workshop capital to the client");
            // Returns the fixture through the same sale step as the packet probe.
            QueueHostMutation(
                "SharedClanWorkshopCapitalSyncProbe_HostSellsWorkshopBack",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "request_shared_clan_workshop_fixture_sell_to_previous_owner",
                    ExpectedString = "sold",
                    TimeoutSeconds = 10f,
                },
                "selling the temporary shared-mode workshop back through native player-selling action");
            QueueHostLocal(
                "SharedClanWorkshopCapitalSyncProbe_HostNoOwnedWorkshopsAfterSale",
                new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 5f,
                });
            // The client mirror must be gone after the capital checks, within 20 seconds.
            QueueRemoteObservation(
                "SharedClanWorkshopCapitalSyncProbe_ClientNoOwnedWorkshopsAfterSale",
                new TestCommandPacket
                {
                    TestId = "SharedClanWorkshopCapitalSyncProbe_ClientNoOwnedWorkshopsAfterSale",
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Campaign,
                    Key = "local_player_workshop_count",
                    ExpectedInt = 0,
                    TimeoutSeconds = 20f,
                },
                "checking shared-mode sale removes the client workshop mirror after capital sync checks");
            // Leave and no-encounter checks close the suite, as in the packet probe.
            QueueSharedClanProductionLeave("SharedClanWorkshopCapitalSyncProbe_Leave");
            QueueSharedClanNoEncounterAssertions("SharedClanWorkshopCapitalSyncProbe");
        }
    }
}
