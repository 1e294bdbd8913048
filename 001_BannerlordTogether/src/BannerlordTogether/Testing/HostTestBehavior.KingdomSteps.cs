/*
 * Nested step objects for the host-side end-to-end test driver, covering village raids,
 * client-owned war parties and caravans, and kingdom diplomacy. Each step holds a back-reference
 * to its HostTestBehavior plus per-step settings. When run, a step either scores itself through
 * RecordPass, RecordFailure or RecordSkip and then calls RunNextStep, or builds a
 * TestCommandPacket and hands it to the owner's RunHostMutation, RunHostLocal,
 * StartRemoteObservation or StartHostObservation. Steps pass data to later steps through owner
 * fields: the raid settlement id, the captured smoke targets, and the two target kingdom ids.
 * Owner counters _total and _passed carry the suite tally, and AbortSuiteStep reads them.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using Authority;
using BannerlordTogether.Marriage;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using TestCommands;
namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        private sealed partial class SelectVillageRaidTargetStep
        {
            /// <summary>
            /// Picks the village every later raid step uses. It filters Settlement.All with the
            /// cached IsUnraidedVillage predicate, sorts by the cached GetSettlementId key and
            /// takes the first match.
            /// </summary>
            internal void ExecuteSelectVillageRaidTarget()
            {
                string testName = Prefix + "_SelectVillageRaidTarget";
                // The test is counted before it is scored, so both the failure branch and the pass
                // branch are already included in _total.
                Owner._total++;
                Settlement target = Settlement.All
                    .Where(DelegateCache.Instance11.IsUnraidedVillage)
                    .OrderBy(DelegateCache.Instance11.GetSettlementId)
                    .FirstOrDefault();
                // No candidate leaves _villageRaidClientSmokeSettlementId untouched. The suite
                // still advances, and the following raid steps run with whatever that field
                // already holds.
                if (target == null)
                {
                    Owner.RecordFailure(testName, new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "village_raid_target", ExpectedString = "selected" }, "host-fixture", "selected", "", "no clean village raid target found");
                    Owner.RunNextStep();
                    return;
                }
                // Stored on the owner because the war-fixture, start, defense and stop steps read
                // it as their TargetId.
                Owner._villageRaidClientSmokeSettlementId = target.StringId;
                Owner.RecordPass(testName, new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "village_raid_target", ExpectedString = "selected" }, "host-fixture", "selected", target.StringId);
                Owner.RunNextStep();
            }
        }

        /// <summary>
        /// Asks the host to set up the war state needed before the client can raid the selected
        /// village.
        /// </summary>
        private sealed class PrepareVillageRaidWarStep
        {
            public HostTestBehavior Owner;

            public string Prefix;

            public PrepareVillageRaidWarStep()
            {
            }

            internal void ExecuteRequestWarFixture()
            {
                // Depends on the select step having run first. The 5 second timeout is shorter
                // than the 10 seconds the client raid steps allow.
                TestCommandPacket packet = new TestCommandPacket { TargetKind = TestTargetKind.Campaign, TargetId = Owner._villageRaidClientSmokeSettlementId, Key = "request_village_raid_war_fixture", ExpectedString = "prepared", TimeoutSeconds = 5f };
                // RunHostMutation takes over scoring and advancing, so this method does not touch
                // _total or call RunNextStep itself.
                Owner.RunHostMutation(Prefix + "_HostPreparesGhostRaidWar", packet, "preparing host ghost war state for village raid");
            }
        }

        /// <summary>
        /// Sends a MutateAndPush command asking the client to start a real raid on the selected
        /// village.
        /// </summary>
        private sealed class StartClientVillageRaidStep
        {
            public string Prefix;

            public HostTestBehavior Owner;

            public StartClientVillageRaidStep()
            {
            }

            internal void ExecuteStartVillageRaid()
            {
                // The expected reply embeds the settlement id, for example "started:" followed by
                // the id chosen in the select step, so a raid on a different village does not
                // match.
                TestCommandPacket packet = new TestCommandPacket { TestId = Prefix + "_ClientStartsVillageRaid", Mode = TestCommandMode.MutateAndPush, TargetKind = TestTargetKind.Campaign, TargetId = Owner._villageRaidClientSmokeSettlementId, Key = "request_local_village_raid_fixture", ExpectedString = "started:" + Owner._villageRaidClientSmokeSettlementId, TimeoutSeconds = 10f };
                Owner.StartRemoteObservation(packet.TestId, packet, "client starts a real local village raid");
            }
        }

        /// <summary>
        /// Same pattern as the start step, but the expected reply is "defending:" plus the
        /// settlement id.
        /// </summary>
        private sealed class StartClientVillageRaidDefenseStep
        {
            public string Prefix;

            public HostTestBehavior Owner;

            public StartClientVillageRaidDefenseStep()
            {
            }

            internal void ExecuteStartVillageRaidDefense()
            {
                TestCommandPacket packet = new TestCommandPacket { TestId = Prefix + "_ClientStartsVillageRaidDefense", Mode = TestCommandMode.MutateAndPush, TargetKind = TestTargetKind.Campaign, TargetId = Owner._villageRaidClientSmokeSettlementId, Key = "request_local_village_raid_defense_fixture", ExpectedString = "defending:" + Owner._villageRaidClientSmokeSettlementId, TimeoutSeconds = 10f };
                Owner.StartRemoteObservation(packet.TestId, packet, "client enters a local village raid defense fixture");
            }
        }

        /// <summary>
        /// Tears down the client raid fixture. A plain "cleared" reply is expected, with no id
        /// attached.
        /// </summary>
        private sealed class StopClientVillageRaidStep
        {
            public string Prefix;

            public HostTestBehavior Owner;

            public StopClientVillageRaidStep()
            {
            }

            internal void ExecuteStopVillageRaid()
            {
                TestCommandPacket packet = new TestCommandPacket { TestId = Prefix + "_ClientStopsVillageRaid", Mode = TestCommandMode.MutateAndPush, TargetKind = TestTargetKind.Campaign, TargetId = Owner._villageRaidClientSmokeSettlementId, Key = "clear_local_village_raid_fixture", ExpectedString = "cleared", TimeoutSeconds = 10f };
                Owner.StartRemoteObservation(packet.TestId, packet, "client clears the local village raid fixture");
            }
        }

        /// <summary>
        /// Guard placed in the step list that stops the suite when any earlier test has not passed.
        /// </summary>
        private sealed class AbortSuiteStep
        {
            public HostTestBehavior Owner;

            public string Name;

            public string Detail;

            public AbortSuiteStep()
            {
            }

            /// <summary>
            /// Compares the tallies before incrementing. Equal counts mean nothing has failed so
            /// far.
            /// </summary>
            internal void ExecutePriorFailureGuard()
            {
                if (Owner._passed == Owner._total)
                {
                    Owner._total++;
                    Owner.RecordPass(Name, new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "suite_prior_failures", ExpectedInt = 0 }, "host-guard", "0", "0");
                    Owner.RunNextStep();
                    return;
                }
                Owner._total++;
                TestCommandPacket packet = new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "suite_prior_failures", ExpectedInt = 0 };
                // The reported count is taken after _total was incremented, so the -1 removes this
                // guard's own entry. Example: _total 5 and _passed 3 become _total 6, which
                // reports 6 - 3 - 1 = 2.
                Owner.RecordFailure(Name, packet, "host-guard", "0", (Owner._total - Owner._passed - 1).ToString(), Detail);
                // Emptying the owner's step list before advancing drops every remaining queued
                // step.
                Owner._steps.Clear();
                Owner.RunNextStep();
            }
        }

        /// <summary>
        /// Looks for a client-owned war party and caravan that already exist in the loaded fixture.
        /// It stores them as smoke targets for later companion-asset steps.
        /// </summary>
        private sealed class CaptureClientAssetsStep
        {
            public string Prefix;

            public HostTestBehavior Owner;

            public CaptureClientAssetsStep()
            {
            }

            internal void ExecuteCaptureClientAssets()
            {
                string testName = Prefix + "_HostCapturesExistingClientAssets";
                // Registry entries pass through cached delegates for filtering, projection into a
                // pair, further filtering, ordering and a final predicate. The first surviving
                // pair is used, or null when none remains.
                var warParty = WorldPartyRegistry.Entries()
                    .Where(DelegateCache.Instance11.IsWarPartyOfLeader)
                    .Select(DelegateCache.Instance11.CreatePartyPair)
                    .Where(DelegateCache.Instance11.A)
                    .OrderBy(DelegateCache.Instance11.a)
                    .FirstOrDefault(DelegateCache.Instance11.B);
                // Same chain shape as the war-party query, built from a different set of cached
                // delegates.
                var caravan = WorldPartyRegistry.Entries()
                    .Where(DelegateCache.Instance11.B)
                    .Select(DelegateCache.Instance11.b)
                    .Where(DelegateCache.Instance11.b)
                    .OrderBy(DelegateCache.Instance11.C)
                    .FirstOrDefault(DelegateCache.Instance11.c);
                // Both assets are required. The failure detail names each one's sync id, or
                // "missing", so the log shows which lookup came back empty.
                if (warParty == null || caravan == null)
                {
                    Owner._total++;
                    TestCommandPacket packet = new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "client_warparty_present", ExpectedInt = 1 };
                    string warToken = warParty?.Entry().SyncId.ToString() ?? "missing";
                    string caravanToken = caravan?.Entry().SyncId.ToString() ?? "missing";
                    Owner.RecordFailure(testName, packet, "host-fixture", "captured", "war=" + warToken + ";caravan=" + caravanToken, "expected one existing client-owned war party and caravan in the asset-heavy fixture");
                    Owner.RunNextStep();
                    return;
                }
                PartyRegistry.PartyRecord warRecord;
                PartyLookup.CaravanAsset caravanAsset;
                // Finding the assets is not enough. The war party also needs a PartyRegistry
                // record, and the caravan needs client caravan metadata, because the smoke targets
                // are built from those records.
                if (!PartyRegistry.TryGetRecord(warParty.Party(), out warRecord) || !PartyLookup.TryGetClientCaravanMetadata(caravan.Party(), out caravanAsset))
                {
                    Owner._total++;
                    Owner.RecordFailure(testName, new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "client_warparty_present", ExpectedInt = 1 }, "host-fixture", "captured", "war=" + warParty.Entry().SyncId + ";caravan=" + caravan.Entry().SyncId, "existing client-owned war party or caravan did not resolve to its ownership record");
                    Owner.RunNextStep();
                    return;
                }
                // A null DebugLabel becomes an empty Reason string.
                Owner._companionAssetSmokeTarget = new SmokeTarget { Token = warParty.Entry().SyncId, HostName = warRecord.ClientLeader(), ClientName = warRecord.HostProxy(), Reason = warParty.Entry().DebugLabel ?? "" };
                // The caravan target stores the caravan's Home in Scenario and leaves ClientName
                // unset.
                Owner._companionCaravanSmokeTarget = new SmokeTarget { Token = caravan.Entry().SyncId, HostName = caravanAsset.ClientLeader, Scenario = caravanAsset.Home, Reason = caravan.Entry().DebugLabel ?? "" };
                Owner._total++;
                // The pass value pairs each sync id with its PartyId, in the form
                // war=sync:party;caravan=sync:party.
                Owner.RecordPass(testName, new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "client_warparty_present", ExpectedInt = 1 }, "host-fixture", "captured", $"war={warParty.Entry().SyncId}:{warParty.Entry().PartyId};caravan={caravan.Entry().SyncId}:{caravan.Entry().PartyId}");
                Owner.RunNextStep();
            }
        }

        /// <summary>
        /// Picks the newest client-owned war party after a create request and makes it the
        /// companion-asset smoke target.
        /// </summary>
        private sealed class CaptureWarPartyTargetStep
        {
            public HostTestBehavior Owner;

            public string Name;

            public CaptureWarPartyTargetStep()
            {
            }

            internal void ExecuteFindLatestWarParty()
            {
                // Uses OrderByDescending, so the last entry by the cached key is chosen rather
                // than the first.
                var warParty = WorldPartyRegistry.Entries()
                    .Where(DelegateCache.Instance11.C)
                    .Select(DelegateCache.Instance11.c)
                    .Where(DelegateCache.Instance11.D)
                    .OrderByDescending(DelegateCache.Instance11.d)
                    .FirstOrDefault(DelegateCache.Instance11.E);
                if (warParty == null)
                {
                    Owner._total++;
                    Owner.RecordFailure(Name, new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "client_warparty_present", ExpectedInt = 1 }, "host-fixture", "captured", "missing", "expected a latest client-owned war party after create intent");
                    Owner.RunNextStep();
                    return;
                }
                PartyRegistry.PartyRecord warRecord;
                // The TryGetRecord return value is not checked here; warRecord is used right after
                // as returned.
                PartyRegistry.TryGetRecord(warParty.Party(), out warRecord);
                Owner._companionAssetSmokeTarget = new SmokeTarget { Token = warParty.Entry().SyncId, HostName = warRecord.ClientLeader(), ClientName = warRecord.HostProxy(), Reason = warParty.Entry().DebugLabel ?? "" };
                Owner._total++;
                Owner.RecordPass(Name, new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "client_warparty_present", ExpectedInt = 1 }, "host-fixture", "captured", $"war={warParty.Entry().SyncId}:{warParty.Entry().PartyId}:leader={warRecord.ClientLeader()}");
                Owner.RunNextStep();
            }
        }

        /// <summary>
        /// Runs one kingdom check locally on the host against the remote-war projection target. The
        /// check's Key and ExpectedInt come from the step's own fields.
        /// </summary>
        private sealed class RemoteKingdomLocalStep
        {
            public HostTestBehavior Owner;

            public string Name;

            public string Key;

            public int ExpectedInt;

            public RemoteKingdomLocalStep()
            {
            }

            internal void ExecuteRemoteKingdomLocal()
            {
                // A blank target id means no kingdom was chosen. The step still counts toward
                // _total but is recorded as a skip.
                if (string.IsNullOrWhiteSpace(Owner._separateClanRemoteWarProjectionTargetId))
                {
                    Owner._total++;
                    Owner.RecordSkip(Name, "no target kingdom selected");
                    Owner.RunNextStep();
                    return;
                }
                Owner.RunHostLocal(Name, new TestCommandPacket { TargetKind = TestTargetKind.Kingdom, TargetId = Owner._separateClanRemoteWarProjectionTargetId, Key = Key, ExpectedInt = ExpectedInt, TimeoutSeconds = 5f }, "host");
            }
        }

        /// <summary>
        /// Has the client confirm whether the remote player clan is at war with the target kingdom.
        /// ExpectedInt sets whether war or no war is expected, and the client gets up to 20
        /// seconds.
        /// </summary>
        private sealed class RemoteWarObservationStep
        {
            public HostTestBehavior Owner;

            public string Name;

            public int ExpectedInt;

            public string Reason;

            public RemoteWarObservationStep()
            {
            }

            internal void ExecuteRemoteWarObservation()
            {
                if (string.IsNullOrWhiteSpace(Owner._separateClanRemoteWarProjectionTargetId))
                {
                    Owner._total++;
                    Owner.RecordSkip(Name, "no target kingdom selected");
                    Owner.RunNextStep();
                    return;
                }
                Owner.StartRemoteObservation(Name, new TestCommandPacket { TestId = Name, Mode = TestCommandMode.Observe, TargetKind = TestTargetKind.Kingdom, TargetId = Owner._separateClanRemoteWarProjectionTargetId, Key = "remote_player_clan_at_war_with_kingdom", ExpectedInt = ExpectedInt, TimeoutSeconds = 20f }, Reason);
            }
        }

        /// <summary>
        /// Triggers a kingdom full sync broadcast from the host and records a pass right away.
        /// </summary>
        private sealed class BroadcastKingdomFullSyncStep
        {
            public HostTestBehavior Owner;

            public string Name;

            public BroadcastKingdomFullSyncStep()
            {
            }

            internal void ExecuteKingdomFullSync()
            {
                Owner._total++;
                TestCommandPacket packet = new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "kingdom_full_sync", ExpectedString = "sent" };
                // When KingdomSyncBehavior.Instance is null the null-conditional skips the call,
                // but the pass is still recorded.
                KingdomSyncBehavior.Instance?.SendFullSync();
                Owner.RecordPass(Name, packet, "host", "sent", "kingdom full sync requested");
                Owner.RunNextStep();
            }
        }

        /// <summary>
        /// Checks that a kingdom full sync fills in missing ruling clans. It clears the ruling clan
        /// on both the player kingdom and the target kingdom, then runs the sync.
        /// </summary>
        private sealed class BreakRulingClansStep
        {
            public HostTestBehavior Owner;

            public string Name;

            /// <summary>
            /// Optional override for finding the target kingdom. When left null, it is set on first
            /// use to MatchesTargetKingdom and reused after that.
            /// </summary>
            public Func<TaleWorlds.CampaignSystem.Kingdom, bool> KingdomMatcher;

            public BreakRulingClansStep()
            {
            }

            internal void ExecuteRepairRulingClans()
            {
                // This skip branch does not increment _total, unlike the remote-kingdom skip
                // branches above.
                if (string.IsNullOrWhiteSpace(Owner._sharedClanWarContinuityTargetId))
                {
                    Owner.RecordSkip(Name, "no target kingdom selected");
                    Owner.RunNextStep();
                    return;
                }
                Owner._total++;
                TestCommandPacket packet = new TestCommandPacket { TargetKind = TestTargetKind.Kingdom, TargetId = Owner._sharedClanWarContinuityTargetId, Key = "kingdom_diplomacy_war_support_ui_safe", ExpectedString = "ok" };
                TaleWorlds.CampaignSystem.Kingdom playerKingdom = TaleWorlds.CampaignSystem.Clan.PlayerClan?.Kingdom;
                TaleWorlds.CampaignSystem.Kingdom targetKingdom = TaleWorlds.CampaignSystem.Kingdom.All.FirstOrDefault(KingdomMatcher ?? (KingdomMatcher = new Func<TaleWorlds.CampaignSystem.Kingdom, bool>(this.MatchesTargetKingdom)));
                // The probe needs two different kingdoms. A player without a kingdom, a missing
                // target, or a target equal to the player's kingdom all record a failure.
                if (playerKingdom == null || targetKingdom == null || targetKingdom == playerKingdom)
                {
                    Owner.RecordFailure(Name, packet, "host", "repairable", $"playerKingdom={playerKingdom?.StringId};target={targetKingdom?.StringId}", "missing distinct player/target kingdom for diplomacy UI repair probe");
                    Owner.RunNextStep();
                    return;
                }
                TaleWorlds.CampaignSystem.Clan playerRulingClan = playerKingdom.RulingClan;
                TaleWorlds.CampaignSystem.Clan targetRulingClan = targetKingdom.RulingClan;
                // The original clans are kept in locals first, so they can be put back if the sync
                // fails to assign new ones.
                playerKingdom.RulingClan = null;
                targetKingdom.RulingClan = null;
                // The repair is expected to happen inside this synchronous call, because the
                // checks right after read the kingdoms directly.
                KingdomSyncBehavior.Instance?.SendFullSync();
                // Counts as repaired only when a ruling clan with a non-null Leader is present
                // afterward.
                bool playerRepaired = playerKingdom.RulingClan?.Leader != null;
                bool targetRepaired = targetKingdom.RulingClan?.Leader != null;
                // Each kingdom is restored on its own. For example, if only the target was
                // repaired, only the player's original ruling clan is put back.
                if (!playerRepaired && playerRulingClan != null)
                {
                    playerKingdom.RulingClan = playerRulingClan;
                }
                if (!targetRepaired && targetRulingClan != null)
                {
                    targetKingdom.RulingClan = targetRulingClan;
                }
                // Any unrepaired kingdom fails the step. The actual value reports each side as 1
                // or 0, for example playerRepaired=1;targetRepaired=0.
                if (!playerRepaired || !targetRepaired)
                {
                    Owner.RecordFailure(Name, packet, "host", "repaired", $"playerRepaired={(playerRepaired ? 1 : 0)};targetRepaired={(targetRepaired ? 1 : 0)}", "kingdom full sync did not repair missing ruling clans before broadcast");
                    Owner.RunNextStep();
                    return;
                }
                Owner.RecordPass(Name, packet, "host", "repaired", $"playerKingdom={playerKingdom.StringId};playerRulingClan={playerKingdom.RulingClan?.StringId};targetKingdom={targetKingdom.StringId};targetRulingClan={targetKingdom.RulingClan?.StringId}");
                Owner.RunNextStep();
            }

            /// <summary>
            /// Ordinal, case-sensitive comparison of StringId against the shared-clan target id.
            /// </summary>
            internal bool MatchesTargetKingdom(TaleWorlds.CampaignSystem.Kingdom kingdom)
            {
                return string.Equals(kingdom.StringId, Owner._sharedClanWarContinuityTargetId, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Observes on the client that the native diplomacy war-support UI path returns "ok" for
        /// the target kingdom. It runs after the ruling-clan repair and allows 30 seconds.
        /// </summary>
        private sealed class KingdomDiplomacyUiSafeObservationStep
        {
            public HostTestBehavior Owner;

            public string Name;

            public KingdomDiplomacyUiSafeObservationStep()
            {
            }

            internal void ExecuteWarSupportObservation()
            {
                if (string.IsNullOrWhiteSpace(Owner._sharedClanWarContinuityTargetId))
                {
                    Owner.RecordSkip(Name, "no target kingdom selected");
                    Owner.RunNextStep();
                    return;
                }
                Owner.StartRemoteObservation(Name, new TestCommandPacket { TestId = Name, Mode = TestCommandMode.Observe, TargetKind = TestTargetKind.Kingdom, TargetId = Owner._sharedClanWarContinuityTargetId, Key = "kingdom_diplomacy_war_support_ui_safe", ExpectedString = "ok", TimeoutSeconds = 30f }, "checking client native kingdom diplomacy war-support UI path after ruling-clan repair");
            }
        }

        /// <summary>
        /// Host mutation that ends the war with the target kingdom after the peace-support UI
        /// probe. It expects "peace:" followed by the target id.
        /// </summary>
        private sealed class KingdomDiplomacyMakePeaceStep
        {
            public HostTestBehavior Owner;

            public string Name;

            public KingdomDiplomacyMakePeaceStep()
            {
            }

            internal void ExecuteRestorePeace()
            {
                if (string.IsNullOrWhiteSpace(Owner._sharedClanWarContinuityTargetId))
                {
                    Owner.RecordSkip(Name, "no target kingdom selected");
                    Owner.RunNextStep();
                    return;
                }
                // Uses TargetKind Campaign with the kingdom id as TargetId, unlike the observation
                // steps, which use TargetKind Kingdom.
                Owner.RunHostMutation(Name, new TestCommandPacket
                {
                    TargetKind = TestTargetKind.Campaign,
                    TargetId = Owner._sharedClanWarContinuityTargetId,
                    Key = "request_local_player_peace",
                    ExpectedString = "peace:" + Owner._sharedClanWarContinuityTargetId,
                    TimeoutSeconds = 10f
                }, "restoring target kingdom peace after native peace-support UI probe");
            }
        }

        /// <summary>
        /// Waits until the client reports the expected war state between the player clan and the
        /// target kingdom. This runs before the peace-support UI probe, which needs the war item to
        /// be present.
        /// </summary>
        private sealed class KingdomDiplomacyClientWarStateStep
        {
            public HostTestBehavior Owner;

            public string Name;

            public int ExpectedInt;

            public KingdomDiplomacyClientWarStateStep()
            {
            }

            internal void ExecuteWaitForWarItem()
            {
                if (string.IsNullOrWhiteSpace(Owner._sharedClanWarContinuityTargetId))
                {
                    Owner.RecordSkip(Name, "no target kingdom selected");
                    Owner.RunNextStep();
                    return;
                }
                Owner.StartRemoteObservation(Name, new TestCommandPacket { TestId = Name, Mode = TestCommandMode.Observe, TargetKind = TestTargetKind.Kingdom, TargetId = Owner._sharedClanWarContinuityTargetId, Key = "player_clan_at_war_with_kingdom", ExpectedInt = ExpectedInt, TimeoutSeconds = 20f }, "waiting for client target kingdom war item before peace-support UI probe");
            }
        }

        /// <summary>
        /// Has the client confirm that the peace-support calculation on the native war-item UI
        /// gives the "neutral" result.
        /// </summary>
        private sealed class KingdomDiplomacyPeaceSupportUiSafeStep
        {
            public HostTestBehavior Owner;

            public string Name;

            public KingdomDiplomacyPeaceSupportUiSafeStep()
            {
            }

            internal void ExecutePeaceSupportObservation()
            {
                if (string.IsNullOrWhiteSpace(Owner._sharedClanWarContinuityTargetId))
                {
                    Owner.RecordSkip(Name, "no target kingdom selected");
                    Owner.RunNextStep();
                    return;
                }
                Owner.StartRemoteObservation(Name, new TestCommandPacket
                {
                    TestId = Name,
                    Mode = TestCommandMode.Observe,
                    TargetKind = TestTargetKind.Kingdom,
                    TargetId = Owner._sharedClanWarContinuityTargetId,
                    Key = "kingdom_diplomacy_peace_support_ui_safe",
                    ExpectedString = "neutral",
                    TimeoutSeconds = 30f
                }, "checking client native KingdomDiplomacyVM.OnSetWarItem CalculatePeaceSupport neutral guard");
            }
        }

        /// <summary>
        /// Same war-state check as the client wait step, but observed on the host.
        /// </summary>
        private sealed class HostWarObservationStep
        {
            public HostTestBehavior Owner;

            public string Name;

            public int ExpectedInt;

            public HostWarObservationStep()
            {
            }

            internal void ExecuteHostWarObservation()
            {
                if (string.IsNullOrWhiteSpace(Owner._sharedClanWarContinuityTargetId))
                {
                    Owner.RecordSkip(Name, "no target kingdom selected");
                    Owner.RunNextStep();
                    return;
                }
                // Unlike the remote observation steps here, this step counts itself before handing
                // off to StartHostObservation.
                Owner._total++;
                Owner.StartHostObservation(Name, new TestCommandPacket { TargetKind = TestTargetKind.Kingdom, TargetId = Owner._sharedClanWarContinuityTargetId, Key = "player_clan_at_war_with_kingdom", ExpectedInt = ExpectedInt, TimeoutSeconds = 20f });
            }
        }

        /// <summary>
        /// Clears leftovers before the asset diplomacy scenario. It disbands client war parties and
        /// caravans still active on the host, then removes wars involving the player or remote
        /// clan.
        /// </summary>
        private sealed class AssetDiplomacyPreCleanStep
        {
            public HostTestBehavior Owner;

            public string Name;

            public AssetDiplomacyPreCleanStep()
            {
            }

            /// <summary>
            /// The step always records a pass. The counts in the result show how much cleanup was
            /// done.
            /// </summary>
            internal void ExecutePreCleanSharedClanWar()
            {
                Owner._total++;
                TestCommandPacket packet = new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "host_save_as", ExpectedString = "preclean" };
                int warPartiesDisbanded = 0;
                int caravansDisbanded = 0;
                int warsCleared = 0;
                // Loops over a ToList snapshot, so it is not enumerating the live registry while
                // parties are being disbanded.
                foreach (WorldPartyRegistry.RegistryEntry entry in WorldPartyRegistry.Entries().ToList())
                {
                    if (entry.Kind == WorldPartyKind.WarParty)
                    {
                        MobileParty warParty = WorldPartyRegistry.FindRegisteredParty(entry.SyncId, WorldPartyKind.WarParty);
                        // Only active war parties that PartyRegistry tracks are candidates.
                        // Caravans below must instead pass IsVerifiedCaravan.
                        if (warParty?.IsActive == true && PartyRegistry.IsTracked(warParty))
                        {
                            string reason;
                            // A missing creation-behavior instance evaluates to false through the
                            // ?? operator, so that party is simply not counted.
                            if (ClientWarPartyCreationBehavior.Instance?.TryDisbandHostClientWarPartyForSharedClanCleanup(entry.SyncId, "e2e-asset-diplomacy-preclean", out reason) ?? false)
                            {
                                warPartiesDisbanded++;
                            }
                        }
                    }
                    else if (entry.Kind == WorldPartyKind.Caravan)
                    {
                        MobileParty caravan = WorldPartyRegistry.FindRegisteredParty(entry.SyncId, WorldPartyKind.Caravan);
                        if (caravan?.IsActive == true && PartyLookup.IsVerifiedCaravan(caravan))
                        {
                            string reason;
                            if (ClientCaravanCreationBehavior.Instance?.TryDisbandHostClientCaravanForSharedClanCleanup(entry.SyncId, "e2e-asset-diplomacy-preclean", out reason) ?? false)
                            {
                                caravansDisbanded++;
                            }
                        }
                    }
                }
                // Nulls are removed and Distinct is applied, so when the remote clan is the player
                // clan it is processed only once.
                foreach (TaleWorlds.CampaignSystem.Clan clan in new TaleWorlds.CampaignSystem.Clan[] { TaleWorlds.CampaignSystem.Clan.PlayerClan, RemoteClanSync.FindRemoteClan() }.Where((TaleWorlds.CampaignSystem.Clan a) => a != null).Distinct().ToList())
                {
                    foreach (TaleWorlds.CampaignSystem.Kingdom kingdom in TaleWorlds.CampaignSystem.Kingdom.All.Where((TaleWorlds.CampaignSystem.Kingdom a) => a != null).ToList())
                    {
                        // A war is counted once per clan-kingdom pair. For example, two distinct
                        // clans each at war with the same kingdom give warsCleared = 2.
                        if (FactionManager.IsAtWarAgainstFaction(clan, kingdom))
                        {
                            FactionManager.SetNeutral(clan, kingdom);
                            warsCleared++;
                        }
                    }
                }
                // The result reads, for example, warParties=1;caravans=0;warsCleared=2.
                Owner.RecordPass(Name, packet, "host-fixture", "preclean", $"warParties={warPartiesDisbanded};caravans={caravansDisbanded};warsCleared={warsCleared}");
                Owner.RunNextStep();
            }
        }

        private sealed partial class SelectSharedClanWarContinuityTargetStep
        {
            public string BaseName;

            public bool Flag;

            public HostTestBehavior Owner;

            public SelectSharedClanWarContinuityTargetStep()
            {
            }
        }

    }
}
