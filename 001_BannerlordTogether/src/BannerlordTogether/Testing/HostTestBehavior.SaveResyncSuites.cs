/*
 * Builds scripted smoke-test sequences for a host and a remote client, covering save resync,
 * save-health logging, post-load stability, Harmony bootstrap health and army-together setups.
 * Every builder only enqueues work, either through the queue helpers or directly onto the shared
 * _steps queue, which runs the steps first in, first out. Host-side assertions go through
 * QueueHostLocal, QueueHostMutation or QueueHostObservation, while client-side ones are packed
 * into TestCommandPacket objects handed to QueueRemoteObservation. The three resync suites call
 * HostSaveResyncTriggerSentinelExists first and queue their setup and trigger only when it returns
 * false, so a run where it returns true starts at the post-resync checks. Several helpers create a
 * step object that holds a reference back to this behavior and enqueue one of its methods, so each
 * queued step has its own state.
 */
using System;
using System.Linq;
using TaleWorlds.CampaignSystem;

namespace BannerlordTogether.Testing;
public partial class HostTestBehavior : CampaignBehaviorBase
{
    /// <summary>
    /// Queues the full host save-resync check. Harmony health comes first on both sides, then an
    /// optional pre-resync setup that ends with the trigger, then completion, ghost-party and
    /// residue checks that run in every case. The longer timeouts after the trigger (60s for
    /// completion, 40s for ghost state) leave room for the reload to finish before an assertion
    /// fails.
    /// </summary>
    private void BuildHostSaveResyncSmokeSuite()
    {
        // Read once while the suite is being built, not when the steps run. Later changes to the
        // sentinel do not change which steps were queued.
        var ghostAlreadyExistedBefore = HostSaveResyncTriggerSentinelExists();

        // Both halves use the same six-key Harmony check, with "remote" choosing whether the
        // client or the host is asked.
        QueueHarmonyBootstrapHealth("HostSaveResync_Host", remote: false);
        QueueHarmonyBootstrapHealth("HostSaveResync_Client", remote: true);

        // Only a run without the sentinel queues the before-checks, the menu steps and the
        // trigger. Otherwise the queue starts straight at the completion observation.
        if (!ghostAlreadyExistedBefore)
        {
            // Confirms the host's ghost party exists before the resync, so the after-checks
            // compare against a known starting state.
            QueueHostLocal("HostSaveResync_HostGhostExistsBefore", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            });
            // Client observations repeat the step id inside the packet as TestId and set Mode to
            // Observe. The packet must carry its own identity for the client side.
            QueueRemoteObservation("HostSaveResync_ClientGhostExistsBefore", new TestCommandPacket
            {
                TestId = "HostSaveResync_ClientGhostExistsBefore",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            }, "checking client ghost exists before host save resync");
            // The menu is opened as a mutation, and the two local checks that follow confirm it
            // opened and that the resync option is enabled. Only then does the trigger select it.
            QueueHostMutation("HostSaveResync_HostOpensBtActionMenu", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "open_bt_action_menu",
                ExpectedString = "opened",
                TimeoutSeconds = 5f
            }, "opening host BT action menu before save resync");
            QueueHostLocal("HostSaveResync_HostMenuOpened", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "bt_action_menu_has_opened",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("HostSaveResync_HostResyncEnabled", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "bt_action_menu_resync_enabled",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            // Queued through the dedicated trigger helper rather than QueueHostMutation. This is
            // the one step that starts the resync itself.
            QueueHostSaveResyncTrigger("HostSaveResync_HostSelectsResync", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "select_bt_action_resync",
                ExpectedString = "selected",
                TimeoutSeconds = 5f
            }, "selecting host save resync from BT action menu");
        }

        // The first step after the setup branch, and the first step in runs that skipped the
        // setup. It waits up to 60s for the resync to report completion.
        QueueHostObservation("HostSaveResync_HostResyncCompleted", new TestCommandPacket
        {
            TargetKind = TestTargetKind.Campaign,
            Key = "save_resync_completed",
            ExpectedInt = 1,
            TimeoutSeconds = 60f
        });
        // The ghost party's existence, leader and map faction are checked one at a time. A failure
        // then names the missing piece rather than a combined result.
        QueueHostObservation("HostSaveResync_HostGhostExistsAfter", new TestCommandPacket
        {
            TargetKind = TestTargetKind.GhostParty,
            Key = "ghost_exists",
            ExpectedInt = 1,
            TimeoutSeconds = 40f
        });
        QueueHostObservation("HostSaveResync_HostGhostLeaderPresentAfter", new TestCommandPacket
        {
            TargetKind = TestTargetKind.GhostParty,
            Key = "ghost_leader_present",
            ExpectedInt = 1,
            TimeoutSeconds = 40f
        });
        QueueHostObservation("HostSaveResync_HostGhostMapFactionPresentAfter", new TestCommandPacket
        {
            TargetKind = TestTargetKind.GhostParty,
            Key = "ghost_map_faction_present",
            ExpectedInt = 1,
            TimeoutSeconds = 40f
        });
        // Mirrors the host ghost check on the client with the same 40s allowance.
        QueueRemoteObservation("HostSaveResync_ClientGhostExistsAfter", new TestCommandPacket
        {
            TestId = "HostSaveResync_ClientGhostExistsAfter",
            Mode = TestCommandMode.Observe,
            TargetKind = TestTargetKind.GhostParty,
            Key = "ghost_exists",
            ExpectedInt = 1,
            TimeoutSeconds = 40f
        }, "checking client ghost exists after save resync load");
        // Expects 0 for both player_encounter_active and main_party_map_event on the host. An
        // encounter or map event left over from before the reload fails here.
        QueueHostObservation("HostSaveResync_HostNoEncounterAfter", new TestCommandPacket
        {
            TargetKind = TestTargetKind.Campaign,
            Key = "player_encounter_active",
            ExpectedInt = 0,
            TimeoutSeconds = 10f
        });
        QueueHostObservation("HostSaveResync_HostNoMapEventAfter", new TestCommandPacket
        {
            TargetKind = TestTargetKind.Campaign,
            Key = "main_party_map_event",
            ExpectedInt = 0,
            TimeoutSeconds = 10f
        });
        // The client residue checks get 20s, double the host's 10s.
        QueueRemoteObservation("HostSaveResync_ClientNoEncounterAfter", new TestCommandPacket
        {
            TestId = "HostSaveResync_ClientNoEncounterAfter",
            Mode = TestCommandMode.Observe,
            TargetKind = TestTargetKind.Campaign,
            Key = "player_encounter_active",
            ExpectedInt = 0,
            TimeoutSeconds = 20f
        }, "checking client has no encounter residue after save resync");
        QueueRemoteObservation("HostSaveResync_ClientNoMapEventAfter", new TestCommandPacket
        {
            TestId = "HostSaveResync_ClientNoMapEventAfter",
            Mode = TestCommandMode.Observe,
            TargetKind = TestTargetKind.Campaign,
            Key = "main_party_map_event",
            ExpectedInt = 0,
            TimeoutSeconds = 20f
        }, "checking client has no map-event residue after save resync");
        // Expects time_control_mode to read 1 on the client as the sign that it is playable after
        // the reload.
        QueueRemoteObservation("HostSaveResync_ClientPlayableAfter", new TestCommandPacket
        {
            TestId = "HostSaveResync_ClientPlayableAfter",
            Mode = TestCommandMode.Observe,
            TargetKind = TestTargetKind.Campaign,
            Key = "time_control_mode",
            ExpectedInt = 1,
            TimeoutSeconds = 20f
        }, "checking client playable time state after save resync");
    }

    /// <summary>
    /// Queues a check that a client troop's experience survives a save resync. It seeds
    /// imperial_recruit with 3 troops and 321 XP on the client, reads the XP back, and forces a
    /// player-state upload. After a 3s pause it triggers the resync from the host menu. Once resync
    /// completes, it expects the same 3 and 321 again.
    /// </summary>
    private void BuildHideoutXpResyncSmokeSuite()
    {
        // Same sentinel gate as the host resync suite: a run where it returns true queues only the
        // post-resync assertions.
        var ghostAlreadyExistedBefore = HostSaveResyncTriggerSentinelExists();

        QueueHarmonyBootstrapHealth("HideoutXpResync_Host", remote: false);
        QueueHarmonyBootstrapHealth("HideoutXpResync_Client", remote: true);

        // Unlike the host resync suite, this branch opens the menu and selects resync without the
        // menu-opened and resync-enabled checks in between.
        if (!ghostAlreadyExistedBefore)
        {
            // A MutateAndPush packet uses ExpectedInt as the value to set (3 troops here) and
            // ExpectedString "ready" as the expected reply. AuxValue names the troop id.
            QueueRemoteObservation("HideoutXpResync_ClientTroopCountFixture", new TestCommandPacket
            {
                TestId = "HideoutXpResync_ClientTroopCountFixture",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "set_local_main_party_troop_count",
                AuxValue = "imperial_recruit",
                ExpectedInt = 3,
                ExpectedString = "ready",
                TimeoutSeconds = 10f
            }, "setting client regular-troop fixture before XP resync");
            // Sets 321 XP on the same imperial_recruit stack. The count fixture must come first so
            // the stack exists to receive it.
            QueueRemoteObservation("HideoutXpResync_ClientTroopXpFixture", new TestCommandPacket
            {
                TestId = "HideoutXpResync_ClientTroopXpFixture",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "set_local_main_party_troop_xp",
                AuxValue = "imperial_recruit",
                ExpectedInt = 321,
                ExpectedString = "ready",
                TimeoutSeconds = 10f
            }, "setting client regular-troop XP fixture before XP resync");
            // Reads the XP back before the resync, so a later mismatch can be told apart from a
            // fixture that never applied.
            QueueRemoteObservation("HideoutXpResync_ClientTroopXpBefore", new TestCommandPacket
            {
                TestId = "HideoutXpResync_ClientTroopXpBefore",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.Campaign,
                Key = "local_main_party_troop_xp_by_id",
                AuxValue = "imperial_recruit",
                ExpectedInt = 321,
                TimeoutSeconds = 10f
            }, "checking client regular-troop XP before save resync");
            // Forces an immediate client player-state send. This happens after the fixtures so the
            // uploaded state already contains the 3 troops and 321 XP.
            QueueRemoteObservation("HideoutXpResync_ClientSendsPlayerState", new TestCommandPacket
            {
                TestId = "HideoutXpResync_ClientSendsPlayerState",
                Mode = TestCommandMode.MutateAndPush,
                TargetKind = TestTargetKind.Campaign,
                Key = "send_client_player_state_now",
                ExpectedString = "sent",
                TimeoutSeconds = 10f
            }, "forcing client player-state upload with regular-troop XP");
            // A fixed 3s pause between the forced upload and the host's menu actions.
            QueueDelayPass("HideoutXpResync_PlayerStateUploadWindow", 3f);
            QueueHostMutation("HideoutXpResync_HostOpensBtActionMenu", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "open_bt_action_menu",
                ExpectedString = "opened",
                TimeoutSeconds = 5f
            }, "opening host BT action menu before XP save resync");
            QueueHostSaveResyncTrigger("HideoutXpResync_HostSelectsResync", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "select_bt_action_resync",
                ExpectedString = "selected",
                TimeoutSeconds = 5f
            }, "selecting host save resync for XP persistence proof");
        }

        // Host completion check with the same 60s allowance as the host resync suite.
        QueueHostObservation("HideoutXpResync_HostResyncCompleted", new TestCommandPacket
        {
            TargetKind = TestTargetKind.Campaign,
            Key = "save_resync_completed",
            ExpectedInt = 1,
            TimeoutSeconds = 60f
        });
        // Post-resync count and XP checks use the same troop id and values as the fixture, 3 and
        // 321. Any change through the save and reload fails the match.
        QueueRemoteObservation("HideoutXpResync_ClientTroopCountAfter", new TestCommandPacket
        {
            TestId = "HideoutXpResync_ClientTroopCountAfter",
            Mode = TestCommandMode.Observe,
            TargetKind = TestTargetKind.Campaign,
            Key = "local_main_party_troop_count_by_id",
            AuxValue = "imperial_recruit",
            ExpectedInt = 3,
            TimeoutSeconds = 40f
        }, "checking client regular-troop count after save resync restore");
        QueueRemoteObservation("HideoutXpResync_ClientTroopXpAfter", new TestCommandPacket
        {
            TestId = "HideoutXpResync_ClientTroopXpAfter",
            Mode = TestCommandMode.Observe,
            TargetKind = TestTargetKind.Campaign,
            Key = "local_main_party_troop_xp_by_id",
            AuxValue = "imperial_recruit",
            ExpectedInt = 321,
            TimeoutSeconds = 40f
        }, "checking client regular-troop XP after save resync restore");
        // Residue checks close the suite: no player encounter and no main-party map event on the
        // client within 20s.
        QueueRemoteObservation("HideoutXpResync_ClientNoEncounterAfter", new TestCommandPacket
        {
            TestId = "HideoutXpResync_ClientNoEncounterAfter",
            Mode = TestCommandMode.Observe,
            TargetKind = TestTargetKind.Campaign,
            Key = "player_encounter_active",
            ExpectedInt = 0,
            TimeoutSeconds = 20f
        }, "checking client has no encounter residue after XP save resync");
        QueueRemoteObservation("HideoutXpResync_ClientNoMapEventAfter", new TestCommandPacket
        {
            TestId = "HideoutXpResync_ClientNoMapEventAfter",
            Mode = TestCommandMode.Observe,
            TargetKind = TestTargetKind.Campaign,
            Key = "main_party_map_event",
            ExpectedInt = 0,
            TimeoutSeconds = 20f
        }, "checking client has no map-event residue after XP save resync");
    }

    /// <summary>
    /// Queues a save resync wrapped in log checks. Markers are placed in the host and client logs
    /// before the trigger. After completion, each log must contain the expected Safe save-health
    /// lines exactly once and none of the unsafe markers. Ghost, encounter and playability checks
    /// follow. This suite queues no Harmony bootstrap checks.
    /// </summary>
    private void BuildSaveHealthDiagnosticsSmokeSuite()
    {
        var ghostAlreadyExistedBefore = HostSaveResyncTriggerSentinelExists();

        // When the sentinel check returns true, no log markers are queued either. The log checks
        // after completion then run without markers from this run.
        if (!ghostAlreadyExistedBefore)
        {
            QueueHostLocal("SaveHealthDiagnostics_HostGhostExistsBefore", new TestCommandPacket
            {
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            });
            QueueRemoteObservation("SaveHealthDiagnostics_ClientGhostExistsBefore", new TestCommandPacket
            {
                TestId = "SaveHealthDiagnostics_ClientGhostExistsBefore",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.GhostParty,
                Key = "ghost_exists",
                ExpectedInt = 1,
                TimeoutSeconds = 10f
            }, "checking client ghost exists before save-health resync");
            // Host marker first, then client, both before the menu opens, so the lines the resync
            // logs come after the markers.
            QueueSaveHealthLogMarker("SaveHealthDiagnostics", remote: false);
            QueueSaveHealthLogMarker("SaveHealthDiagnostics", remote: true);
            // Same three-step menu sequence as the host resync suite, ending in the save-resync
            // trigger.
            QueueHostMutation("SaveHealthDiagnostics_HostOpensBtActionMenu", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "open_bt_action_menu",
                ExpectedString = "opened",
                TimeoutSeconds = 5f
            }, "opening host BT action menu before save-health resync");
            QueueHostLocal("SaveHealthDiagnostics_HostMenuOpened", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "bt_action_menu_has_opened",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostLocal("SaveHealthDiagnostics_HostResyncEnabled", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "bt_action_menu_resync_enabled",
                ExpectedInt = 1,
                TimeoutSeconds = 5f
            });
            QueueHostSaveResyncTrigger("SaveHealthDiagnostics_HostSelectsResync", new TestCommandPacket
            {
                TargetKind = TestTargetKind.Campaign,
                Key = "select_bt_action_resync",
                ExpectedString = "selected",
                TimeoutSeconds = 5f
            }, "selecting host save resync for save-health diagnostics");
        }

        // Log checks are queued after this completion check, because the lines they look for are
        // only expected once the resync has run.
        QueueHostObservation("SaveHealthDiagnostics_HostResyncCompleted", new TestCommandPacket
        {
            TargetKind = TestTargetKind.Campaign,
            Key = "save_resync_completed",
            ExpectedInt = 1,
            TimeoutSeconds = 60f
        });
        // The final argument is the expected occurrence count. Two host Safe lines must appear
        // once each, for the preflight stage and for the capture-before-save stage.
        QueueSaveHealthLogCheck("SaveHealthDiagnostics", "HostResyncPreflightSafe", remote: false, "[SAVE HEALTH] source=host-resync-preflight status=Safe", 1);
        QueueSaveHealthLogCheck("SaveHealthDiagnostics", "HostCaptureBeforeSaveSafe", remote: false, "[SAVE HEALTH] source=host-resync-capture-before-save status=Safe", 1);
        // Expected count 0 against a set of unsafe markers: any host match fails the step. The
        // client uses its own marker set below.
        QueueSaveHealthLogCheck("SaveHealthDiagnostics", "HostNoUnsafeSaveHealth", remote: false, SaveHealthUnsafeMarkers, 0);
        // The client is expected to log one Safe line at its load-ready acknowledgement.
        QueueSaveHealthLogCheck("SaveHealthDiagnostics", "ClientLoadReadyAckSafe", remote: true, "[SAVE HEALTH] source=client-load-ready-ack status=Safe", 1);
        QueueSaveHealthLogCheck("SaveHealthDiagnostics", "ClientNoUnsafeSaveHealth", remote: true, ClientSaveHealthUnsafeMarkers, 0);
        // Ghost checks follow the log checks, with the same 40s allowance as the other resync
        // suites.
        QueueHostObservation("SaveHealthDiagnostics_HostGhostExistsAfter", new TestCommandPacket
        {
            TargetKind = TestTargetKind.GhostParty,
            Key = "ghost_exists",
            ExpectedInt = 1,
            TimeoutSeconds = 40f
        });
        QueueRemoteObservation("SaveHealthDiagnostics_ClientGhostExistsAfter", new TestCommandPacket
        {
            TestId = "SaveHealthDiagnostics_ClientGhostExistsAfter",
            Mode = TestCommandMode.Observe,
            TargetKind = TestTargetKind.GhostParty,
            Key = "ghost_exists",
            ExpectedInt = 1,
            TimeoutSeconds = 40f
        }, "checking client ghost exists after save-health resync load");
        QueueHostObservation("SaveHealthDiagnostics_HostNoEncounterAfter", new TestCommandPacket
        {
            TargetKind = TestTargetKind.Campaign,
            Key = "player_encounter_active",
            ExpectedInt = 0,
            TimeoutSeconds = 10f
        });
        // Ends with the client time-control check expecting 1, as in the host resync suite.
        QueueRemoteObservation("SaveHealthDiagnostics_ClientPlayableAfter", new TestCommandPacket
        {
            TestId = "SaveHealthDiagnostics_ClientPlayableAfter",
            Mode = TestCommandMode.Observe,
            TargetKind = TestTargetKind.Campaign,
            Key = "time_control_mode",
            ExpectedInt = 1,
            TimeoutSeconds = 20f
        }, "checking client playable time state after save-health resync");
    }

    /// <summary>
    /// Queues a post-load stability check. After Harmony health on both sides and a host ghost
    /// check, it looks for map events on both sides at start. It waits 20s, then asserts again that
    /// neither side has entered one.
    /// </summary>
    private void BuildHostLoadMenuTolerantStabilitySmokeSuite()
    {
        QueueHarmonyBootstrapHealth("HostLoadMenuTolerantStability_Host", remote: false);
        QueueHarmonyBootstrapHealth("HostLoadMenuTolerantStability_Client", remote: true);
        // The host-local checks here set no TimeoutSeconds, so the packet's default applies, while
        // the client checks set 8s explicitly.
        QueueHostLocal("HostLoadMenuTolerantStability_GhostParty_Exists", new TestCommandPacket
        {
            TargetKind = TestTargetKind.GhostParty,
            Key = "ghost_exists",
            ExpectedInt = 1
        });
        QueueHostLocal("HostLoadMenuTolerantStability_HostNoMapEventAtStart", new TestCommandPacket
        {
            TargetKind = TestTargetKind.Campaign,
            Key = "main_party_map_event",
            ExpectedInt = 0
        });
        QueueRemoteObservation("HostLoadMenuTolerantStability_ClientNoMapEventAtStart", new TestCommandPacket
        {
            TestId = "HostLoadMenuTolerantStability_ClientNoMapEventAtStart",
            Mode = TestCommandMode.Observe,
            TargetKind = TestTargetKind.Campaign,
            Key = "main_party_map_event",
            ExpectedInt = 0,
            TimeoutSeconds = 8f
        }, "checking client map-event state after save load");
        // Fixed 20s wait between the two map-event rounds. A map event that appears during this
        // window is caught by the second round.
        QueueDelayPass("HostLoadMenuTolerantStability_WaitedAfterReady", 20f);
        QueueHostLocal("HostLoadMenuTolerantStability_HostNoMapEventAfterWait", new TestCommandPacket
        {
            TargetKind = TestTargetKind.Campaign,
            Key = "main_party_map_event",
            ExpectedInt = 0
        });
        QueueRemoteObservation("HostLoadMenuTolerantStability_ClientNoMapEventAfterWait", new TestCommandPacket
        {
            TestId = "HostLoadMenuTolerantStability_ClientNoMapEventAfterWait",
            Mode = TestCommandMode.Observe,
            TargetKind = TestTargetKind.Campaign,
            Key = "main_party_map_event",
            ExpectedInt = 0,
            TimeoutSeconds = 8f
        }, "checking client map-event state after stability wait");
    }

    /// <summary>
    /// Derives a save name from CoopSession.TestAutoLoadSaveName. A null or blank name returns a
    /// fixed default. A trailing ".sav" (any case) is dropped, each character other than a letter,
    /// digit, '-' or '_' becomes '_', and "_clean" is appended. Example: " My Save.SAV " trims to
    /// "My Save.SAV", loses ".SAV" to give "My Save", and becomes "My_Save_clean".
    /// </summary>
    private static string BuildHostLoadStabilityCleanSaveName()
    {
        // The null-coalesce plus Trim means the check below sees an empty string for null or
        // whitespace-only input.
        var source = (CoopSession.TestAutoLoadSaveName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(source))
            return "BTBUG_HOST_LOAD_STABILITY_CLEAN";
        // Exactly four characters are cut because ".sav" is four long. Dots elsewhere in the name
        // are kept until the mapping below turns them into '_'.
        if (source.EndsWith(".sav", StringComparison.OrdinalIgnoreCase))
            source = source.Substring(0, source.Length - 4);
        // char.IsLetterOrDigit accepts Unicode letters and digits, not only ASCII, so accented
        // letters pass through unchanged.
        return new string(source.Select(c =>
            char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray()) + "_clean";
    }

    /// <summary>
    /// Queues six Harmony observations with one 5s timeout each, all on the host or all on the
    /// client. Bootstrap completion, patched-class and replacement-method presence, and the focus
    /// patch expect 1. The two failure counters expect 0.
    /// </summary>
    private void QueueHarmonyBootstrapHealth(string prefix, bool remote = false)
    {
        QueueHarmonyObservation(prefix + "_HarmonyBootstrapComplete", "harmony_bootstrap_complete", 1, remote);
        QueueHarmonyObservation(prefix + "_HarmonyPatchClassesNonZero", "harmony_patched_patch_classes_nonzero", 1, remote);
        QueueHarmonyObservation(prefix + "_HarmonyReplacementMethodsNonZero", "harmony_replacement_methods_nonzero", 1, remote);
        // The failure keys are compared to an exact 0, while the presence keys read as 1 or 0
        // flags. A single failed patch class fails this step.
        QueueHarmonyObservation(prefix + "_HarmonyPatchClassFailuresZero", "harmony_failed_patch_classes", 0, remote);
        QueueHarmonyObservation(prefix + "_HarmonyManualFailuresZero", "harmony_failed_manual_patches", 0, remote);
        QueueHarmonyObservation(prefix + "_HarmonyFocusPatchApplied", "harmony_focus_patch_applied", 1, remote);
    }

    /// <summary>
    /// Queues a request for an unplanned bandit encounter and expects the reply "suppressed". It
    /// then checks that the suppression counter is nonzero and that no player encounter remains,
    /// all on the same side as the request.
    /// </summary>
    private void QueueE2EUnplannedEncounterSuppressionProbe(string prefix, bool remote)
    {
        // The packet's TestId also serves as the queued step id in both branches below.
        var probe = new TestCommandPacket
        {
            TestId = prefix + "_UnplannedBanditEncounterSuppressed",
            Mode = TestCommandMode.MutateAndPush,
            TargetKind = TestTargetKind.Campaign,
            Key = "request_e2e_unplanned_bandit_encounter",
            ExpectedString = "suppressed",
            TimeoutSeconds = 8f
        };
        // The client gets the packet through QueueRemoteObservation even though its Mode is
        // MutateAndPush, while the host side goes through QueueHostMutation.
        if (remote)
            QueueRemoteObservation(probe.TestId, probe, "checking client unplanned encounter suppression");
        else
            QueueHostMutation(probe.TestId, probe, "checking host unplanned encounter suppression");

        // Both follow-up checks expect 1 and are queued after the probe, so they read state after
        // the suppression attempt.
        QueueHarmonyObservation(prefix + "_UnplannedEncounterSuppressionsNonZero", "e2e_unplanned_encounter_suppressions_nonzero", 1, remote);
        QueueHarmonyObservation(prefix + "_NoEncounterAfterUnplannedProbe", "e2e_player_encounter_clear_after_unplanned_probe", 1, remote);
    }

    /// <summary>
    /// Shared builder for a single Observe packet on a Campaign key with a 5s timeout. Remote
    /// checks get a description that includes the key. Host checks are queued locally without one.
    /// </summary>
    private void QueueHarmonyObservation(string testId, string key, int expected, bool remote)
    {
        var command = new TestCommandPacket
        {
            TestId = testId,
            Mode = TestCommandMode.Observe,
            TargetKind = TestTargetKind.Campaign,
            Key = key,
            ExpectedInt = expected,
            TimeoutSeconds = 5f
        };
        if (remote)
            QueueRemoteObservation(testId, command, "checking client Harmony bootstrap key=" + key);
        else
            QueueHostLocal(testId, command);
    }

    // ---- WorldState smoke ----
    private void BuildWorldStateSmokeSuite()
    {
        // Queues a host ghost-party existence check ahead of the kingdom war/peace, settlement
        // owner and clan influence smoke steps. Each of those helpers queues its own steps after
        // it.
        QueueHostLocal("WorldState_GhostParty_Exists", new TestCommandPacket { TargetKind = TestTargetKind.GhostParty, Key = "ghost_exists", ExpectedInt = 1 });

        QueueKingdomWarPeaceSmoke();
        QueueSettlementOwnerTest();
        QueueClanInfluenceSmoke();
    }

    /// <summary>
    /// Enqueues three steps that share the _armySmokeTarget field. The first creates an AI army
    /// fixture and watches the client's member count. The second checks that the client sees the
    /// member's army leader. The third always cleans up and advances.
    /// </summary>
    private void QueueArmyMembershipSmoke()
    {
        _steps.Enqueue(() =>
        {
            // If the fixture cannot be created, the step records a skip with the failure reason
            // and calls RunNextStep itself. The success branch does not call it after starting its
            // observation.
            if (!TryCreateArmySmokeFixture(out var fixture, out var failureReason))
            {
                RecordSkip("ArmySmoke_AiArmyMemberCount_HostToClient", failureReason);
                RunNextStep();
                return;
            }

            // Stored on the behavior because later queued steps run as separate closures and read
            // the fixture from this field.
            _armySmokeTarget = fixture;
            // Expects 2 members in the army led by the party identified by fixture.ScenarioName.
            StartRemoteObservation("ArmySmoke_AiArmyMemberCount_HostToClient", new TestCommandPacket
            {
                TestId = "ArmySmoke_AiArmyMemberCount_HostToClient",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.AiParty,
                TargetId = fixture.ScenarioName,
                Key = "army_member_count",
                ExpectedInt = 2,
                TimeoutSeconds = 20f
            }, "watching client army member count leader=" + fixture.ScenarioName);
        });
        _steps.Enqueue(() =>
        {
            // The second step reads the field when it runs, not when it was queued. It records a
            // skip and advances whenever the field is null.
            if (_armySmokeTarget == null)
            {
                RecordSkip("ArmySmoke_MemberLeader_HostToClient", "army fixture was not created");
                RunNextStep();
                return;
            }

            // Targets the member party by its Tag and expects its army leader id to equal the
            // leader's ScenarioName.
            StartRemoteObservation("ArmySmoke_MemberLeader_HostToClient", new TestCommandPacket
            {
                TestId = "ArmySmoke_MemberLeader_HostToClient",
                Mode = TestCommandMode.Observe,
                TargetKind = TestTargetKind.AiParty,
                TargetId = _armySmokeTarget.Tag,
                Key = "party_army_leader_id",
                ExpectedString = _armySmokeTarget.ScenarioName,
                TimeoutSeconds = 20f
            }, "watching client army leader for member=" + _armySmokeTarget.Tag);
        });
        // Runs after both observations in queue order, including when both were skipped.
        _steps.Enqueue(() =>
        {
            CleanupArmySmokeFixture();
            RunNextStep();
        });
    }

    /// <summary>
    /// Each of the following helpers creates a fresh step object, passes it this behavior and the
    /// test name, and enqueues one of its methods. Every queued step therefore has its own instance
    /// state.
    /// </summary>
    private void QueuePartyMapConvergencePrepareRewriteTarget(string testId)
    {
        var step = new BanditRewriteStep { Behavior = this, StepName = testId };
        _steps.Enqueue(step.PrepareRewriteTarget);
    }

    private void QueuePartyMapLordPrepareRewriteTarget(string testId)
    {
        var step = new LordRewriteStep { Behavior = this, StepName = testId };
        _steps.Enqueue(step.PrepareLordTarget);
    }

    private void QueuePartyMapArmyPrepareRewriteTarget(string testId)
    {
        var step = new ArmyTargetPrepareStep { Behavior = this, StepName = testId };
        _steps.Enqueue(step.PrepareArmyTarget);
    }

    /// <summary>
    /// Leader and member selection share QueuePartyMapArmySelectTarget: false selects the leader
    /// role, true the member role.
    /// </summary>
    private void QueuePartyMapArmySelectLeaderTarget(string testId)
    {
        QueuePartyMapArmySelectTarget(testId, false);
    }

    private void QueuePartyMapArmySelectMemberTarget(string testId)
    {
        QueuePartyMapArmySelectTarget(testId, true);
    }

    private void QueuePartyMapArmySelectTarget(string testId, bool useMember)
    {
        var step = new ArmyTargetSelectStep { Behavior = this, StepName = testId, IsMemberRole = useMember };
        _steps.Enqueue(step.SelectArmyTarget);
    }

    private void QueuePartyMapArmyCleanupFixture(string testId)
    {
        var step = new ArmyFixtureCleanupStep { Behavior = this, StepName = testId };
        _steps.Enqueue(step.CleanupArmyFixture);
    }

    private void QueuePartyMapConvergenceMoveHostTargetLive(string testId)
    {
        var step = new LiveMoveStep { Behavior = this, StepName = testId };
        _steps.Enqueue(step.HostLiveMove);
    }

    private void QueuePartyMapSettlementTransitionPrepareTarget(string testId)
    {
        var step = new PartyMapSettlementTransitionPrepareStep { Behavior = this, StepName = testId };
        _steps.Enqueue(step.PrepareSettlementTarget);
    }

    private void QueuePartyMapSettlementTransitionApproach(string testId)
    {
        var step = new PartyMapSettlementTransitionApproachStep { Behavior = this, StepName = testId };
        _steps.Enqueue(step.HostSettlementApproach);
    }

    private void QueuePartyMapSettlementTransitionEnter(string testId)
    {
        var step = new PartyMapSettlementTransitionEnterStep { Behavior = this, StepName = testId };
        _steps.Enqueue(step.HostSettlementEnter);
    }

    private void QueuePartyMapSettlementTransitionLeave(string testId)
    {
        var step = new PartyMapSettlementTransitionLeaveStep { Behavior = this, StepName = testId };
        _steps.Enqueue(step.HostSettlementLeave);
    }

    /// <summary>
    /// The flags map onto differently named step properties: startSiege sets RequiresSiege and
    /// merge sets MergeParties. The enqueued CreateArmyFixture reads them when it runs.
    /// </summary>
    private void QueueCreateArmyTogetherFixture(string prefix, bool clientLeads, bool merge, bool startSiege)
    {
        var step = new ArmyTogetherStep
        {
            Prefix = prefix,
            Behavior = this,
            ClientLeads = clientLeads,
            RequiresSiege = startSiege,
            MergeParties = merge
        };
        _steps.Enqueue(step.CreateArmyFixture);
    }

    private void QueuePrepareArmyTogetherParties(string prefix)
    {
        // This step class takes the behavior through a property named Host, not Behavior as most
        // other step classes do.
        var step = new PrepareArmyTogetherPartiesStep { Prefix = prefix, Host = this };
        _steps.Enqueue(step.PrepareParties);
    }

    /// <summary>
    /// Puts both players' clans into a kingdom-member fixture before army-together requests. For
    /// each side it first requests the fixture, expecting the reply "set:kingdom-member", then
    /// reads the state back. It finishes with a 2s delay.
    /// </summary>
    private void QueueArmyTogetherKingdomFixtureSetup(string prefix)
    {
        // AuxValue selects the fixture kind. The expected reply prefixes it with "set:".
        QueueHostMutation(prefix + "_SetHostKingdomMemberFixture", new TestCommandPacket
        {
            TargetKind = TestTargetKind.Campaign,
            Key = "request_local_player_kingdom_service_fixture_set",
            AuxValue = "kingdom-member",
            ExpectedString = "set:kingdom-member",
            TimeoutSeconds = 5f
        }, "setting host player clan kingdom fixture for native army creation");
        QueueHostLocal(prefix + "_HostKingdomMemberFixtureState", new TestCommandPacket
        {
            TargetKind = TestTargetKind.Campaign,
            Key = "local_player_clan_kingdom_service_state",
            ExpectedString = "kingdom-member",
            TimeoutSeconds = 5f
        });

        // The client fixture is set after the host's fixture has been read back, using
        // MutateAndPush so the client applies it.
        QueueRemoteObservation(prefix + "_SetClientKingdomMemberFixture", new TestCommandPacket
        {
            TestId = prefix + "_SetClientKingdomMemberFixture",
            Mode = TestCommandMode.MutateAndPush,
            TargetKind = TestTargetKind.Campaign,
            Key = "request_local_player_kingdom_service_fixture_set",
            AuxValue = "kingdom-member",
            ExpectedString = "set:kingdom-member",
            TimeoutSeconds = 5f
        }, "setting client player clan kingdom fixture for native army creation");
        QueueRemoteObservation(prefix + "_ClientKingdomMemberFixtureState", new TestCommandPacket
        {
            TestId = prefix + "_ClientKingdomMemberFixtureState",
            Mode = TestCommandMode.Observe,
            TargetKind = TestTargetKind.Campaign,
            Key = "local_player_clan_kingdom_service_state",
            ExpectedString = "kingdom-member",
            TimeoutSeconds = 5f
        }, "checking client kingdom fixture state before army-together requests");
        // A 2s pause after the client fixture is confirmed, before the suite's next queued step.
        QueueDelay(prefix + "_WaitForClientKingdomIdentityUpload", 2.0f);
    }

    /// <summary>
    /// Undoes the kingdom fixture, client first and then host. Each side is restored, checked for
    /// local_player_clan_kingdom_bound equal to 0, and then asserted to have matching restore state
    /// and ruling flags.
    /// </summary>
    private void QueueArmyTogetherKingdomFixtureRestore(string prefix)
    {
        QueueRemoteObservation(prefix + "_RestoreClientKingdomFixture", new TestCommandPacket
        {
            TestId = prefix + "_RestoreClientKingdomFixture",
            Mode = TestCommandMode.MutateAndPush,
            TargetKind = TestTargetKind.Campaign,
            Key = "request_local_player_kingdom_service_fixture_restore",
            ExpectedString = "restored",
            TimeoutSeconds = 5f
        }, "restoring client player clan kingdom fixture after army-together suite");
        QueueRemoteObservation(prefix + "_ClientKingdomFixtureRestored", new TestCommandPacket
        {
            TestId = prefix + "_ClientKingdomFixtureRestored",
            Mode = TestCommandMode.Observe,
            TargetKind = TestTargetKind.Campaign,
            Key = "local_player_clan_kingdom_bound",
            ExpectedInt = 0,
            TimeoutSeconds = 5f
        }, "checking client kingdom fixture restored after army-together suite");
        // Both assertions share one prefix and differ only by key. They expect 1, meaning the
        // recorded restore matched.
        QueueKingdomServiceIntAssertion(prefix + "_ClientKingdomRestore", remote: true, "local_player_kingdom_service_last_restore_state_matches", 1);
        QueueKingdomServiceIntAssertion(prefix + "_ClientKingdomRestore", remote: true, "local_player_kingdom_service_last_restore_ruling_matches", 1);

        QueueHostMutation(prefix + "_RestoreHostKingdomFixture", new TestCommandPacket
        {
            TargetKind = TestTargetKind.Campaign,
            Key = "request_local_player_kingdom_service_fixture_restore",
            ExpectedString = "restored",
            TimeoutSeconds = 5f
        }, "restoring host player clan kingdom fixture after army-together suite");
        QueueHostLocal(prefix + "_HostKingdomFixtureRestored", new TestCommandPacket
        {
            TargetKind = TestTargetKind.Campaign,
            Key = "local_player_clan_kingdom_bound",
            ExpectedInt = 0,
            TimeoutSeconds = 5f
        });
        QueueKingdomServiceIntAssertion(prefix + "_HostKingdomRestore", remote: false, "local_player_kingdom_service_last_restore_state_matches", 1);
        QueueKingdomServiceIntAssertion(prefix + "_HostKingdomRestore", remote: false, "local_player_kingdom_service_last_restore_ruling_matches", 1);
    }

    /// <summary>
    /// Queues one army intent request from the chosen side, expecting 1 as its reply. It then
    /// checks that host and client both report the same expected result signature. Example: prefix
    /// "Merge" with requestFromClient true queues "Merge_ClientRequests", then "Merge_HostResult"
    /// and "Merge_ClientResult".
    /// </summary>
    private void QueueRequestArmyTogetherIntent(
        string prefix,
        bool requestFromClient,
        string requestKey,
        string expectedSignature)
    {
        var command = new TestCommandPacket
        {
            TestId = prefix + (requestFromClient ? "_ClientRequests" : "_HostRequests"),
            Mode = TestCommandMode.MutateAndPush,
            TargetKind = TestTargetKind.Campaign,
            Key = requestKey,
            ExpectedInt = 1,
            TimeoutSeconds = 10f
        };
        // Client requests go through QueueRemoteObservation with a MutateAndPush packet, and host
        // requests through QueueHostMutation.
        if (requestFromClient)
            QueueRemoteObservation(command.TestId, command, "requesting player army intent key=" + requestKey);
        else
            QueueHostMutation(command.TestId, command, "requesting player army intent key=" + requestKey);

        // The host result is checked before the client's. The client gets 20s against the host's
        // 10s to reach the same signature.
        QueueHostObservation(prefix + "_HostResult", new TestCommandPacket
        {
            TargetKind = TestTargetKind.Campaign,
            Key = "player_army_last_result_signature",
            ExpectedString = expectedSignature,
            TimeoutSeconds = 10f
        });
        QueueRemoteObservation(prefix + "_ClientResult", new TestCommandPacket
        {
            TestId = prefix + "_ClientResult",
            Mode = TestCommandMode.Observe,
            TargetKind = TestTargetKind.Campaign,
            Key = "player_army_last_result_signature",
            ExpectedString = expectedSignature,
            TimeoutSeconds = 20f
        }, "checking client player army result for " + prefix);
    }

    /// <summary>
    /// Enqueues a step object that starts the siege fixture. The object takes the behavior through
    /// Host and carries ClientLeads, so it knows which side leads.
    /// </summary>
    private void QueueStartArmyTogetherSiegeFixture(string prefix, bool clientLeads)
    {
        var step = new StartArmyTogetherSiegeFixtureStep { Prefix = prefix, Host = this, ClientLeads = clientLeads };
        _steps.Enqueue(step.StartSiegeFixture);
    }
}
