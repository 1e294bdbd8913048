/*
 * Builds six scripted smoke suites for the host test harness. Each suite is a fixed sequence of
 * queued campaign checks and mutations around one NPC fief that is lent to the host player's clan
 * for the test. Most suites first confirm Separate clan mode and zero owned fiefs. They then queue
 * a create request, checks on ownership, caches, governor and the asset collector, and a restore
 * request, and finish with no-encounter assertions. Host-only checks go through QueueHostLocal or
 * QueueHostObservation, client checks through QueueRemoteObservation, and state changes through
 * QueueHostMutation. The save and reload suites are a pair linked by
 * CoopSession.TestAutoLoadSaveName, and the shared-mode suites wrap their fief steps in a
 * production join and leave.
 */
using TaleWorlds.CampaignSystem;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
        {
                /// <summary>
                /// Queues the direct-assignment side-effect suite, which checks what follows from
                /// writing Town.OwnerClan straight, as the mutation description states. The fief
                /// goes from 0 to 1 owned and back to 0, and the client stays at 0 in Separate mode
                /// throughout.
                /// </summary>
                private void BuildSharedClanFiefDirectOwnerSideEffectSmokeSuite()
                {
                    // Uses the long 30-second timeout because clan mode may still be settling when
                    // the suite starts; the later count checks allow only 5 seconds.
                    QueueHostLocal(
                        "SharedClanFiefDirectOwnerSideEffect_HostModeSeparate",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "clan_mode",
                            ExpectedString = "Separate",
                            TimeoutSeconds = 30.0f
                        }
                    );

                    // The client-side copy of the mode gate. Unlike the host-local packets, remote
                    // packets carry an explicit TestId equal to the step name and Mode = Observe,
                    // plus a human-readable reason string.
                    QueueRemoteObservation(
                        "SharedClanFiefDirectOwnerSideEffect_ClientModeSeparate",
                        new TestCommandPacket
                        {
                            TestId = "SharedClanFiefDirectOwnerSideEffect_ClientModeSeparate",
                            Mode = TestCommandMode.Observe,
                            TargetKind = TestTargetKind.Campaign,
                            Key = "clan_mode",
                            ExpectedString = "Separate",
                            TimeoutSeconds = 30.0f
                        },
                        "waiting for client separate clan mode before direct-owner fief side-effect probe"
                    );

                    // Baseline of zero owned fiefs on the host. Without it, the later ExpectedInt
                    // = 1 ownership checks could pass on a fief that was already owned rather than
                    // the fixture.
                    QueueHostLocal(
                        "SharedClanFiefDirectOwnerSideEffect_HostStartsNoOwnedFiefs",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "local_player_fief_count",
                            ExpectedInt = 0,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // The client baseline, so the matching zero check at the end of the suite
                    // shows that separate mode kept the host's temporary fief off the client.
                    QueueRemoteObservation(
                        "SharedClanFiefDirectOwnerSideEffect_ClientStartsNoOwnedFiefs",
                        new TestCommandPacket
                        {
                            TestId = "SharedClanFiefDirectOwnerSideEffect_ClientStartsNoOwnedFiefs",
                            Mode = TestCommandMode.Observe,
                            TargetKind = TestTargetKind.Campaign,
                            Key = "local_player_fief_count",
                            ExpectedInt = 0,
                            TimeoutSeconds = 5.0f
                        },
                        "checking client fixture has no owned fiefs before direct-owner fief side-effect probe"
                    );

                    // The only step in this suite that takes a fief from its NPC owner. It expects
                    // the string "created" within 10 seconds, and every check up to the restore
                    // below depends on it.
                    QueueHostMutation(
                        "SharedClanFiefDirectOwnerSideEffect_HostCreatesDirectOwnerFief",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "request_shared_clan_fief_fixture_create_direct_owner",
                            ExpectedString = "created",
                            TimeoutSeconds = 10.0f
                        },
                        "temporarily assigning one clean NPC fief to the host player clan through direct Town.OwnerClan"
                    );

                    // Expects 1 for the fixture ownership key, confirming that the player clan,
                    // not the previous NPC clan, now holds the fixture fief.
                    QueueHostLocal(
                        "SharedClanFiefDirectOwnerSideEffect_HostFiefOwnedByPlayer",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_fief_fixture_owned_by_player",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // Checks the deep ownership cache right after the direct write. This key
                    // appears in the direct, native and save suites, so each way of assigning the
                    // owner is measured against the same expectation.
                    QueueHostLocal(
                        "SharedClanFiefDirectOwnerSideEffect_HostDeepCacheMatches",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_fief_fixture_deep_cache_matches",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // The reverse of the deep-cache check: the previous owner's cache must no
                    // longer include the fief, so it is not counted under two clans.
                    QueueHostLocal(
                        "SharedClanFiefDirectOwnerSideEffect_PreviousOwnerCacheExcludes",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_fief_fixture_previous_owner_cache_excludes",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // Direct-assignment specific: the governor is expected to match the previous
                    // one. The native suite expects the opposite (governor removed), so this key
                    // separates the two assignment paths.
                    QueueHostLocal(
                        "SharedClanFiefDirectOwnerSideEffect_GovernorStableAfterAssign",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_fief_fixture_governor_matches_previous",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // Confirms the fief's map faction now follows the player; the native suite
                    // queues the same key.
                    QueueHostLocal(
                        "SharedClanFiefDirectOwnerSideEffect_MapFactionMatchesPlayer",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_fief_fixture_map_faction_matches_player",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // AuxValue "Fief" narrows the preflight asset count to the Fief kind. The
                    // expected 1 is the single fixture fief on top of the zero baseline checked
                    // earlier.
                    QueueHostLocal(
                        "SharedClanFiefDirectOwnerSideEffect_HostCollectorOneFiefAsset",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_preflight_local_asset_kind_count",
                            AuxValue = "Fief",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // Restores the fief to its recorded owner before cleanup. It must come before
                    // the restore checks that follow and before the zero-count checks, or they
                    // would still see the fixture fief.
                    QueueHostMutation(
                        "SharedClanFiefDirectOwnerSideEffect_HostRestoresFiefOwner",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "request_shared_clan_fief_fixture_restore_owner",
                            ExpectedString = "restored",
                            TimeoutSeconds = 10.0f
                        },
                        "restoring the temporary direct-owner fief before cleanup"
                    );

                    // Checks the caches after the most recent restore, the mirror of the
                    // deep-cache check done after creation.
                    QueueHostLocal(
                        "SharedClanFiefDirectOwnerSideEffect_LastRestoreCacheMatches",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_fief_fixture_last_restore_cache_matches",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // Confirms the governor after restore matches what was recorded, so the owner
                    // round trip leaves the governor as it was.
                    QueueHostLocal(
                        "SharedClanFiefDirectOwnerSideEffect_LastRestoreGovernorMatches",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_fief_fixture_last_restore_governor_matches",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // The host count must fall back from 1 to 0; together with the baseline this
                    // shows the whole change was undone.
                    QueueHostLocal(
                        "SharedClanFiefDirectOwnerSideEffect_HostNoOwnedFiefsAfterRestore",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "local_player_fief_count",
                            ExpectedInt = 0,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // The asset collector must also drop back to 0 for "Fief", matching the
                    // owned-fief count above.
                    QueueHostLocal(
                        "SharedClanFiefDirectOwnerSideEffect_HostCollectorNoFiefsAfterRestore",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_preflight_local_asset_kind_count",
                            AuxValue = "Fief",
                            ExpectedInt = 0,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // Final client check: the count stays at 0 after the whole create and restore
                    // cycle on the host.
                    QueueRemoteObservation(
                        "SharedClanFiefDirectOwnerSideEffect_ClientStillNoOwnedFiefs",
                        new TestCommandPacket
                        {
                            TestId = "SharedClanFiefDirectOwnerSideEffect_ClientStillNoOwnedFiefs",
                            Mode = TestCommandMode.Observe,
                            TargetKind = TestTargetKind.Campaign,
                            Key = "local_player_fief_count",
                            ExpectedInt = 0,
                            TimeoutSeconds = 5.0f
                        },
                        "checking separate-mode client still has no owned fiefs after direct-owner side-effect probe"
                    );

                    // Adds the shared no-encounter assertions under this suite's bare prefix,
                    // placed after every fief step.
                    QueueSharedClanNoEncounterAssertions("SharedClanFiefDirectOwnerSideEffect");
                }

                /// <summary>
                /// Same shape as the direct suite, but the fief is handed over through
                /// ChangeOwnerOfSettlementAction.ApplyByDefault, as its mutation description
                /// states. It adds checks for governor removal and a garrison, and its restore
                /// description also covers bringing back the governor.
                /// </summary>
                private void BuildSharedClanFiefNativeOwnerSideEffectSmokeSuite()
                {
                    // Mode gate with the 30-second allowance, identical to the direct suite apart
                    // from the step-name prefix.
                    QueueHostLocal(
                        "SharedClanFiefNativeOwnerSideEffect_HostModeSeparate",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "clan_mode",
                            ExpectedString = "Separate",
                            TimeoutSeconds = 30.0f
                        }
                    );

                    // Client mode gate; the TestId repeats the step name exactly, the same as
                    // every other remote observation in this file.
                    QueueRemoteObservation(
                        "SharedClanFiefNativeOwnerSideEffect_ClientModeSeparate",
                        new TestCommandPacket
                        {
                            TestId = "SharedClanFiefNativeOwnerSideEffect_ClientModeSeparate",
                            Mode = TestCommandMode.Observe,
                            TargetKind = TestTargetKind.Campaign,
                            Key = "clan_mode",
                            ExpectedString = "Separate",
                            TimeoutSeconds = 30.0f
                        },
                        "waiting for client separate clan mode before native fief owner action probe"
                    );

                    // Host baseline of zero owned fiefs before the native action runs.
                    QueueHostLocal(
                        "SharedClanFiefNativeOwnerSideEffect_HostStartsNoOwnedFiefs",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "local_player_fief_count",
                            ExpectedInt = 0,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // Client baseline of zero owned fiefs, paired with the closing client check of
                    // this suite.
                    QueueRemoteObservation(
                        "SharedClanFiefNativeOwnerSideEffect_ClientStartsNoOwnedFiefs",
                        new TestCommandPacket
                        {
                            TestId = "SharedClanFiefNativeOwnerSideEffect_ClientStartsNoOwnedFiefs",
                            Mode = TestCommandMode.Observe,
                            TargetKind = TestTargetKind.Campaign,
                            Key = "local_player_fief_count",
                            ExpectedInt = 0,
                            TimeoutSeconds = 5.0f
                        },
                        "checking client fixture has no owned fiefs before native owner action probe"
                    );

                    // Creates the fixture through the native default owner action, the key ending
                    // in _native_default_owner. The shared-mode suites reuse this key, so changes
                    // to it affect three suites.
                    QueueHostMutation(
                        "SharedClanFiefNativeOwnerSideEffect_HostCreatesNativeOwnerFief",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "request_shared_clan_fief_fixture_create_native_default_owner",
                            ExpectedString = "created",
                            TimeoutSeconds = 10.0f
                        },
                        "temporarily assigning one clean NPC fief to the host player clan through ChangeOwnerOfSettlementAction.ApplyByDefault"
                    );

                    // Ownership check shared with the direct suite, expecting 1 after the native
                    // action.
                    QueueHostLocal(
                        "SharedClanFiefNativeOwnerSideEffect_HostFiefOwnedByPlayer",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_fief_fixture_owned_by_player",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // The deep cache must agree with the new owner after the native action, the
                    // same as after the direct write.
                    QueueHostLocal(
                        "SharedClanFiefNativeOwnerSideEffect_HostDeepCacheMatches",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_fief_fixture_deep_cache_matches",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // The previous owner's cache must exclude the fief after the native action as
                    // well.
                    QueueHostLocal(
                        "SharedClanFiefNativeOwnerSideEffect_PreviousOwnerCacheExcludes",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_fief_fixture_previous_owner_cache_excludes",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // Native-path specific: expects 1 for governor_removed_by_native, where the
                    // direct suite expected the governor to match the previous one. This is why
                    // the restore below is described as also restoring the governor.
                    QueueHostLocal(
                        "SharedClanFiefNativeOwnerSideEffect_NativeActionRemovedGovernor",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_fief_fixture_governor_removed_by_native",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // Only the native suite checks the garrison. It expects 1 for garrison_present
                    // after the ownership change.
                    QueueHostLocal(
                        "SharedClanFiefNativeOwnerSideEffect_GarrisonPresent",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_fief_fixture_garrison_present",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // Map faction must follow the player after the native action.
                    QueueHostLocal(
                        "SharedClanFiefNativeOwnerSideEffect_MapFactionMatchesPlayer",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_fief_fixture_map_faction_matches_player",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // The collector sees exactly one Fief asset, the fixture, on top of the zero
                    // baseline.
                    QueueHostLocal(
                        "SharedClanFiefNativeOwnerSideEffect_HostCollectorOneFiefAsset",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_preflight_local_asset_kind_count",
                            AuxValue = "Fief",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // Uses the same restore key as the direct suite, not the _native_sync variant
                    // used in the shared-mode suites.
                    QueueHostMutation(
                        "SharedClanFiefNativeOwnerSideEffect_HostRestoresFiefOwner",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "request_shared_clan_fief_fixture_restore_owner",
                            ExpectedString = "restored",
                            TimeoutSeconds = 10.0f
                        },
                        "restoring owner and governor after the native fief action probe"
                    );

                    // After the restore, the cache check must pass for the native path too.
                    QueueHostLocal(
                        "SharedClanFiefNativeOwnerSideEffect_LastRestoreCacheMatches",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_fief_fixture_last_restore_cache_matches",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // The governor must match after restore, even though the native action removed
                    // it earlier, so the restore has to bring it back.
                    QueueHostLocal(
                        "SharedClanFiefNativeOwnerSideEffect_LastRestoreGovernorMatches",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_fief_fixture_last_restore_governor_matches",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // The host returns to 0 owned fiefs.
                    QueueHostLocal(
                        "SharedClanFiefNativeOwnerSideEffect_HostNoOwnedFiefsAfterRestore",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "local_player_fief_count",
                            ExpectedInt = 0,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // The collector returns to 0 for "Fief".
                    QueueHostLocal(
                        "SharedClanFiefNativeOwnerSideEffect_HostCollectorNoFiefsAfterRestore",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_preflight_local_asset_kind_count",
                            AuxValue = "Fief",
                            ExpectedInt = 0,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // The client must still own nothing, since it never joined a shared clan in
                    // this suite.
                    QueueRemoteObservation(
                        "SharedClanFiefNativeOwnerSideEffect_ClientStillNoOwnedFiefs",
                        new TestCommandPacket
                        {
                            TestId = "SharedClanFiefNativeOwnerSideEffect_ClientStillNoOwnedFiefs",
                            Mode = TestCommandMode.Observe,
                            TargetKind = TestTargetKind.Campaign,
                            Key = "local_player_fief_count",
                            ExpectedInt = 0,
                            TimeoutSeconds = 5.0f
                        },
                        "checking separate-mode client still has no owned fiefs after native fief action probe"
                    );

                    // No-encounter assertions under the native suite's prefix.
                    QueueSharedClanNoEncounterAssertions("SharedClanFiefNativeOwnerSideEffect");
                }

                /// <summary>
                /// First half of a save/reload pair. It leaves the fief owned on purpose (there is
                /// no restore step) and saves under CoopSession.TestAutoLoadSaveName, so the reload
                /// suite can check that the fief survived.
                /// </summary>
                private void BuildSharedClanFiefDirectOwnerSaveSmokeSuite()
                {
                    // Host-only mode gate; this suite queues no client mode check, only the client
                    // fief baseline below.
                    QueueHostLocal(
                        "SharedClanFiefDirectOwnerSave_HostModeSeparate",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "clan_mode",
                            ExpectedString = "Separate",
                            TimeoutSeconds = 30.0f
                        }
                    );

                    // Host baseline of zero, so the single fief later found after reload can only
                    // be the one created here.
                    QueueHostLocal(
                        "SharedClanFiefDirectOwnerSave_HostStartsNoOwnedFiefs",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "local_player_fief_count",
                            ExpectedInt = 0,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // The client baseline before setup. After this step the suite checks only the
                    // host.
                    QueueRemoteObservation(
                        "SharedClanFiefDirectOwnerSave_ClientStartsNoOwnedFiefs",
                        new TestCommandPacket
                        {
                            TestId = "SharedClanFiefDirectOwnerSave_ClientStartsNoOwnedFiefs",
                            Mode = TestCommandMode.Observe,
                            TargetKind = TestTargetKind.Campaign,
                            Key = "local_player_fief_count",
                            ExpectedInt = 0,
                            TimeoutSeconds = 5.0f
                        },
                        "checking client fixture has no owned fiefs before fief save durability setup"
                    );

                    // Same direct-owner create key as the side-effect suite; the description marks
                    // that the fief is assigned before the save.
                    QueueHostMutation(
                        "SharedClanFiefDirectOwnerSave_HostCreatesDirectOwnerFief",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "request_shared_clan_fief_fixture_create_direct_owner",
                            ExpectedString = "created",
                            TimeoutSeconds = 10.0f
                        },
                        "temporarily assigning one clean NPC fief to the host player clan before fief save durability"
                    );

                    // The deep cache is checked before saving, so a mismatch after reload cannot
                    // be blamed on the state that was saved.
                    QueueHostLocal(
                        "SharedClanFiefDirectOwnerSave_HostDeepCacheMatchesBeforeSave",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_fief_fixture_deep_cache_matches",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // The collector shows 1 Fief asset before the save, the value the reload suite
                    // expects to see again.
                    QueueHostLocal(
                        "SharedClanFiefDirectOwnerSave_HostCollectorOneFiefAssetBeforeSave",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_preflight_local_asset_kind_count",
                            AuxValue = "Fief",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // Passes a prefix with a _BeforeSave suffix, unlike the side-effect suites,
                    // which pass their bare prefix.
                    QueueSharedClanNoEncounterAssertions("SharedClanFiefDirectOwnerSave_BeforeSave");

                    // Saves the active fixture with the fief still owned, allowing 30 seconds. The
                    // save name is the one the reload suite's state depends on.
                    QueueHostSaveAs(
                        "SharedClanFiefDirectOwnerSave_SaveActiveFixtureWithFief",
                        CoopSession.TestAutoLoadSaveName,
                        30.0f
                    );
                }

                /// <summary>
                /// Second half of the pair. It expects the fief saved by the previous suite, puts
                /// it back to its previous owner from the sidecar, and then overwrites the same
                /// save with the clean state.
                /// </summary>
                private void BuildSharedClanFiefDirectOwnerReloadSmokeSuite()
                {
                    // Mode gate after the reload, again with 30 seconds because the campaign has
                    // just been loaded.
                    QueueHostLocal(
                        "SharedClanFiefDirectOwnerReload_HostModeSeparate",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "clan_mode",
                            ExpectedString = "Separate",
                            TimeoutSeconds = 30.0f
                        }
                    );

                    // Expects 1 owned fief straight after reload, where every other suite starts
                    // from 0. It fails unless the save suite ran and saved first.
                    QueueHostLocal(
                        "SharedClanFiefDirectOwnerReload_HostReloadedOneOwnedFief",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "local_player_fief_count",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // The collector must also find the single Fief asset after the load.
                    QueueHostLocal(
                        "SharedClanFiefDirectOwnerReload_HostCollectorOneFiefAsset",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_preflight_local_asset_kind_count",
                            AuxValue = "Fief",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // Restores through the sidecar key, not
                    // request_shared_clan_fief_fixture_restore_owner. The description says the
                    // previous owner comes from the generated sidecar, since this suite never
                    // performed the create step itself.
                    QueueHostMutation(
                        "SharedClanFiefDirectOwnerReload_HostRestoresFiefFromSidecar",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "request_shared_clan_fief_fixture_restore_from_sidecar",
                            ExpectedString = "restored",
                            TimeoutSeconds = 10.0f
                        },
                        "restoring the reloaded fief using the generated previous-owner sidecar"
                    );

                    // Cache check after the sidecar restore, the same key used after the in-memory
                    // restores.
                    QueueHostLocal(
                        "SharedClanFiefDirectOwnerReload_LastRestoreCacheMatches",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_fief_fixture_last_restore_cache_matches",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // The governor must match after the sidecar restore, the same as in the
                    // in-memory paths.
                    QueueHostLocal(
                        "SharedClanFiefDirectOwnerReload_LastRestoreGovernorMatches",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_fief_fixture_last_restore_governor_matches",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // The host count goes from 1 back to 0.
                    QueueHostLocal(
                        "SharedClanFiefDirectOwnerReload_HostNoOwnedFiefsAfterRestore",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "local_player_fief_count",
                            ExpectedInt = 0,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // The collector goes from 1 back to 0 for "Fief".
                    QueueHostLocal(
                        "SharedClanFiefDirectOwnerReload_HostCollectorNoFiefsAfterRestore",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_preflight_local_asset_kind_count",
                            AuxValue = "Fief",
                            ExpectedInt = 0,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // Uses the _AfterRestore suffix, which keeps these assertion names apart from
                    // the save suite's _BeforeSave set.
                    QueueSharedClanNoEncounterAssertions("SharedClanFiefDirectOwnerReload_AfterRestore");

                    // Overwrites the same save name with the now fief-free state. Later loads of
                    // that name would otherwise start with the fixture fief still owned.
                    QueueHostSaveAs(
                        "SharedClanFiefDirectOwnerReload_SaveActiveFixtureClean",
                        CoopSession.TestAutoLoadSaveName,
                        30.0f
                    );
                }

                /// <summary>
                /// Checks fief ownership sync in shared mode. Both sides start Separate with no
                /// fiefs, then join. A native-action fief on the host must reach the client as a
                /// count of 1 and be removed again after a native-sync restore, before the pair
                /// leaves.
                /// </summary>
                private void BuildSharedClanFiefSharedModeSyncSmokeSuite()
                {
                    // Host mode gate with the 30-second allowance before the join.
                    QueueHostLocal(
                        "SharedClanFiefSharedModeSync_HostModeSeparate",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "clan_mode",
                            ExpectedString = "Separate",
                            TimeoutSeconds = 30.0f
                        }
                    );

                    // Client mode gate; both sides must be Separate before the production join
                    // below.
                    QueueRemoteObservation(
                        "SharedClanFiefSharedModeSync_ClientModeSeparate",
                        new TestCommandPacket
                        {
                            TestId = "SharedClanFiefSharedModeSync_ClientModeSeparate",
                            Mode = TestCommandMode.Observe,
                            TargetKind = TestTargetKind.Campaign,
                            Key = "clan_mode",
                            ExpectedString = "Separate",
                            TimeoutSeconds = 30.0f
                        },
                        "waiting for client separate clan mode before shared-mode fief owner sync probe"
                    );

                    // Host baseline of zero owned fiefs before the join.
                    QueueHostLocal(
                        "SharedClanFiefSharedModeSync_HostStartsNoOwnedFiefs",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "local_player_fief_count",
                            ExpectedInt = 0,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // Client baseline of zero, so the later client count of 1 can only come from
                    // synced ownership.
                    QueueRemoteObservation(
                        "SharedClanFiefSharedModeSync_ClientStartsNoOwnedFiefs",
                        new TestCommandPacket
                        {
                            TestId = "SharedClanFiefSharedModeSync_ClientStartsNoOwnedFiefs",
                            Mode = TestCommandMode.Observe,
                            TargetKind = TestTargetKind.Campaign,
                            Key = "local_player_fief_count",
                            ExpectedInt = 0,
                            TimeoutSeconds = 5.0f
                        },
                        "checking client starts with no owned fiefs before shared-mode fief owner sync probe"
                    );

                    // Production join placed before the fief is created, so the ownership change
                    // happens while the clans are in shared mode.
                    QueueSharedClanProductionJoin("SharedClanFiefSharedModeSync_Join");

                    // Uses the native default owner action, the same key as the native side-effect
                    // suite; the description notes it runs in shared mode.
                    QueueHostMutation(
                        "SharedClanFiefSharedModeSync_HostCreatesNativeOwnerFiefInShared",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "request_shared_clan_fief_fixture_create_native_default_owner",
                            ExpectedString = "created",
                            TimeoutSeconds = 10.0f
                        },
                        "temporarily assigning one clean NPC fief to the host player through native owner action while in shared mode"
                    );

                    // The host sees 1 owned fief before the client is checked.
                    QueueHostLocal(
                        "SharedClanFiefSharedModeSync_HostOwnsOneFief",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "local_player_fief_count",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // Allows 20 seconds instead of 5 because the count has to travel to the
                    // client; the description attributes it to the settlement owner packet.
                    QueueRemoteObservation(
                        "SharedClanFiefSharedModeSync_ClientReceivesOneFief",
                        new TestCommandPacket
                        {
                            TestId = "SharedClanFiefSharedModeSync_ClientReceivesOneFief",
                            Mode = TestCommandMode.Observe,
                            TargetKind = TestTargetKind.Campaign,
                            Key = "local_player_fief_count",
                            ExpectedInt = 1,
                            TimeoutSeconds = 20.0f
                        },
                        "checking shared-mode settlement owner packet gives the client a local fief mirror"
                    );

                    // The client collector must also count the synced fief as one Fief asset; 5
                    // seconds is enough once the count above has arrived.
                    QueueRemoteObservation(
                        "SharedClanFiefSharedModeSync_ClientCollectorSeesFief",
                        new TestCommandPacket
                        {
                            TestId = "SharedClanFiefSharedModeSync_ClientCollectorSeesFief",
                            Mode = TestCommandMode.Observe,
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_preflight_local_asset_kind_count",
                            AuxValue = "Fief",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        },
                        "checking client collector sees the synced shared-mode fief"
                    );

                    // Uses the _native_sync restore variant. The description says going through
                    // the native owner action is what lets the client receive the owner cleanup,
                    // unlike the plain restore key used in the separate-mode suites.
                    QueueHostMutation(
                        "SharedClanFiefSharedModeSync_HostRestoresFiefNativeSync",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "request_shared_clan_fief_fixture_restore_owner_native_sync",
                            ExpectedString = "restored",
                            TimeoutSeconds = 10.0f
                        },
                        "restoring the temporary shared-mode fief through native owner action so the client receives owner cleanup"
                    );

                    // The host drops back to 0 after the restore.
                    QueueHostLocal(
                        "SharedClanFiefSharedModeSync_HostNoOwnedFiefsAfterRestore",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "local_player_fief_count",
                            ExpectedInt = 0,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // The client must drop from 1 to 0, again with 20 seconds for the sync.
                    QueueRemoteObservation(
                        "SharedClanFiefSharedModeSync_ClientNoOwnedFiefsAfterRestore",
                        new TestCommandPacket
                        {
                            TestId = "SharedClanFiefSharedModeSync_ClientNoOwnedFiefsAfterRestore",
                            Mode = TestCommandMode.Observe,
                            TargetKind = TestTargetKind.Campaign,
                            Key = "local_player_fief_count",
                            ExpectedInt = 0,
                            TimeoutSeconds = 20.0f
                        },
                        "checking shared-mode settlement owner restore removes the client fief mirror"
                    );

                    // The host collector returns to 0 for "Fief".
                    QueueHostLocal(
                        "SharedClanFiefSharedModeSync_HostCollectorNoFiefsAfterRestore",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_preflight_local_asset_kind_count",
                            AuxValue = "Fief",
                            ExpectedInt = 0,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // The client collector returns to 0, closing the shared-mode round trip.
                    QueueRemoteObservation(
                        "SharedClanFiefSharedModeSync_ClientCollectorNoFiefsAfterRestore",
                        new TestCommandPacket
                        {
                            TestId = "SharedClanFiefSharedModeSync_ClientCollectorNoFiefsAfterRestore",
                            Mode = TestCommandMode.Observe,
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_preflight_local_asset_kind_count",
                            AuxValue = "Fief",
                            ExpectedInt = 0,
                            TimeoutSeconds = 5.0f
                        },
                        "checking client collector returns to zero fiefs after shared-mode restore"
                    );

                    // Leaves shared mode only after the fief is gone on both sides.
                    QueueSharedClanProductionLeave("SharedClanFiefSharedModeSync_Leave");
                    // No-encounter assertions after the leave, under the suite prefix.
                    QueueSharedClanNoEncounterAssertions("SharedClanFiefSharedModeSync");
                }

                /// <summary>
                /// Checks how a leave attempt behaves while a fief is held. With one fief owned in
                /// shared mode, the host's leave preview must report Blocked with one blocker, a
                /// disabled primary button and a fief message. Both sides must stay Shared with one
                /// fief, and the fief is then restored before the real leave.
                /// </summary>
                private void BuildSharedClanFiefLeaveRetentionProbeSmokeSuite()
                {
                    // Host mode gate before the join.
                    QueueHostLocal(
                        "SharedClanFiefLeaveRetentionProbe_HostModeSeparate",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "clan_mode",
                            ExpectedString = "Separate",
                            TimeoutSeconds = 30.0f
                        }
                    );

                    // Client mode gate before the join.
                    QueueRemoteObservation(
                        "SharedClanFiefLeaveRetentionProbe_ClientModeSeparate",
                        new TestCommandPacket
                        {
                            TestId = "SharedClanFiefLeaveRetentionProbe_ClientModeSeparate",
                            Mode = TestCommandMode.Observe,
                            TargetKind = TestTargetKind.Campaign,
                            Key = "clan_mode",
                            ExpectedString = "Separate",
                            TimeoutSeconds = 30.0f
                        },
                        "waiting for client separate clan mode before fief leave-retention probe"
                    );

                    // Host baseline of zero owned fiefs.
                    QueueHostLocal(
                        "SharedClanFiefLeaveRetentionProbe_HostStartsNoOwnedFiefs",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "local_player_fief_count",
                            ExpectedInt = 0,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // Client baseline of zero owned fiefs.
                    QueueRemoteObservation(
                        "SharedClanFiefLeaveRetentionProbe_ClientStartsNoOwnedFiefs",
                        new TestCommandPacket
                        {
                            TestId = "SharedClanFiefLeaveRetentionProbe_ClientStartsNoOwnedFiefs",
                            Mode = TestCommandMode.Observe,
                            TargetKind = TestTargetKind.Campaign,
                            Key = "local_player_fief_count",
                            ExpectedInt = 0,
                            TimeoutSeconds = 5.0f
                        },
                        "checking client starts with no owned fiefs before fief leave-retention probe"
                    );

                    // Joins shared mode before creating the fief, so the fief is held while
                    // shared.
                    QueueSharedClanProductionJoin("SharedClanFiefLeaveRetentionProbe_Join");

                    // Creates the fief through the native action in shared mode, the same key as
                    // the sync suite.
                    QueueHostMutation(
                        "SharedClanFiefLeaveRetentionProbe_HostCreatesNativeOwnerFiefInShared",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "request_shared_clan_fief_fixture_create_native_default_owner",
                            ExpectedString = "created",
                            TimeoutSeconds = 10.0f
                        },
                        "temporarily assigning one clean NPC fief to the host player through native owner action before shared-clan leave"
                    );

                    // Waits up to 20 seconds for the client to show the fief, so the blocked-leave
                    // checks run with both sides holding it.
                    QueueRemoteObservation(
                        "SharedClanFiefLeaveRetentionProbe_ClientReceivesOneFiefBeforeLeave",
                        new TestCommandPacket
                        {
                            TestId = "SharedClanFiefLeaveRetentionProbe_ClientReceivesOneFiefBeforeLeave",
                            Mode = TestCommandMode.Observe,
                            TargetKind = TestTargetKind.Campaign,
                            Key = "local_player_fief_count",
                            ExpectedInt = 1,
                            TimeoutSeconds = 20.0f
                        },
                        "checking client receives the shared-mode fief before leave"
                    );

                    // No TimeoutSeconds is set here or on the next mutation, so the packet's
                    // default applies. It expects "opened" for the BT action menu.
                    QueueHostMutation(
                        "SharedClanFiefLeaveRetentionProbe_HostOpensBtActionMenuSharedWithFief",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "open_bt_action_menu",
                            ExpectedString = "opened"
                        },
                        "opening host BT action menu with a shared-mode fief still owned"
                    );

                    // Selects the shared-clan leave entry and expects "selected". The observations
                    // that follow read the last preview outcome this produced.
                    QueueHostMutation(
                        "SharedClanFiefLeaveRetentionProbe_HostSelectsLeavePreviewWithFief",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "select_bt_action_shared_clan_leave",
                            ExpectedString = "selected"
                        },
                        "selecting host shared-clan leave preview while a fief is still owned"
                    );

                    // Uses QueueHostObservation, not QueueHostLocal, for the preview results, with
                    // 20 seconds for the first outcome. It expects the string "Blocked".
                    QueueHostObservation(
                        "SharedClanFiefLeaveRetentionProbe_HostLeavePreviewBlockedByFief",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_leave_preview_last_outcome",
                            ExpectedString = "Blocked",
                            TimeoutSeconds = 20.0f
                        }
                    );

                    // Expects exactly 1 blocker, the single fixture fief; any other blocker would
                    // change the count.
                    QueueHostObservation(
                        "SharedClanFiefLeaveRetentionProbe_HostLeavePreviewOneBlocker",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_leave_preview_last_blockers",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // The presentation must also report blocked (1), separately from the outcome
                    // string above.
                    QueueHostObservation(
                        "SharedClanFiefLeaveRetentionProbe_HostLeavePreviewPresentationBlocked",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_leave_preview_presentation_blocked",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // The primary button must be disabled (0), so the leave cannot be confirmed
                    // from the preview.
                    QueueHostObservation(
                        "SharedClanFiefLeaveRetentionProbe_HostLeavePreviewPrimaryDisabled",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_leave_preview_presentation_primary_enabled",
                            ExpectedInt = 0,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // AuxValue carries the text the preview body must contain, and ExpectedInt 1
                    // means it was found. Changing the wording in the preview requires changing
                    // this string.
                    QueueHostObservation(
                        "SharedClanFiefLeaveRetentionProbe_HostLeavePreviewBodyNamesFiefRetentionBlocker",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "shared_clan_leave_preview_presentation_body_contains",
                            AuxValue = "Restore or remap fiefs before leaving shared clan",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // Mode must still read Shared on the host, showing that the preview changed
                    // nothing.
                    QueueHostLocal(
                        "SharedClanFiefLeaveRetentionProbe_HostStillSharedAfterBlockedLeave",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "clan_mode",
                            ExpectedString = "Shared",
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // The client must also still be Shared, checked before any restore.
                    QueueRemoteObservation(
                        "SharedClanFiefLeaveRetentionProbe_ClientStillSharedAfterBlockedLeave",
                        new TestCommandPacket
                        {
                            TestId = "SharedClanFiefLeaveRetentionProbe_ClientStillSharedAfterBlockedLeave",
                            Mode = TestCommandMode.Observe,
                            TargetKind = TestTargetKind.Campaign,
                            Key = "clan_mode",
                            ExpectedString = "Shared",
                            TimeoutSeconds = 5.0f
                        },
                        "checking fief-bearing leave preview blocks before mode changes"
                    );

                    // The host still owns 1 fief after the blocked attempt.
                    QueueHostLocal(
                        "SharedClanFiefLeaveRetentionProbe_HostStillOwnsOneFiefAfterBlockedLeave",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "local_player_fief_count",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // The client still shows 1 fief, matching the host.
                    QueueRemoteObservation(
                        "SharedClanFiefLeaveRetentionProbe_ClientStillOwnsOneFiefAfterBlockedLeave",
                        new TestCommandPacket
                        {
                            TestId = "SharedClanFiefLeaveRetentionProbe_ClientStillOwnsOneFiefAfterBlockedLeave",
                            Mode = TestCommandMode.Observe,
                            TargetKind = TestTargetKind.Campaign,
                            Key = "local_player_fief_count",
                            ExpectedInt = 1,
                            TimeoutSeconds = 5.0f
                        },
                        "checking the fief remains in shared mode until owner policy runs"
                    );

                    // The native-sync restore clears the blocker on both sides, the same key as
                    // the sync suite.
                    QueueHostMutation(
                        "SharedClanFiefLeaveRetentionProbe_HostRestoresFiefNativeSync",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "request_shared_clan_fief_fixture_restore_owner_native_sync",
                            ExpectedString = "restored",
                            TimeoutSeconds = 10.0f
                        },
                        "restoring the temporary fief after recording leave-retention behavior"
                    );

                    // The host count returns to 0 once the blocker is gone.
                    QueueHostLocal(
                        "SharedClanFiefLeaveRetentionProbe_HostNoOwnedFiefsAfterRestore",
                        new TestCommandPacket
                        {
                            TargetKind = TestTargetKind.Campaign,
                            Key = "local_player_fief_count",
                            ExpectedInt = 0,
                            TimeoutSeconds = 5.0f
                        }
                    );

                    // The client count returns to 0, with 20 seconds for the sync.
                    QueueRemoteObservation(
                        "SharedClanFiefLeaveRetentionProbe_ClientNoOwnedFiefsAfterRestore",
                        new TestCommandPacket
                        {
                            TestId = "SharedClanFiefLeaveRetentionProbe_ClientNoOwnedFiefsAfterRestore",
                            Mode = TestCommandMode.Observe,
                            TargetKind = TestTargetKind.Campaign,
                            Key = "local_player_fief_count",
                            ExpectedInt = 0,
                            TimeoutSeconds = 20.0f
                        },
                        "checking owner restore removes the retained client fief after leave"
                    );

                    // The real leave runs only after the fief is restored, once the blocker
                    // recorded above no longer applies.
                    QueueSharedClanProductionLeave("SharedClanFiefLeaveRetentionProbe_LeaveAfterFiefRestore");
                    // No-encounter assertions after the leave, under the suite prefix.
                    QueueSharedClanNoEncounterAssertions("SharedClanFiefLeaveRetentionProbe");
                }
        }
}
