using System;
using System.Linq;
using Authority;
using BannerlordTogether;
using BannerlordTogether.Marriage;
using BannerlordTogether.Patches;
using BannerlordTogether.Testing;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade.Source.Missions.Handlers;
using static TaleWorlds.CampaignSystem.Romance;

namespace TestCommands
{
    /// <summary>
    /// The shared-clan, diplomacy and marriage mutations the harness sends, as a player reaches
    /// them: the BT action menu's choices, the clan-mode behavior's requests, the patched native
    /// calls' routes. The synthetic plans run the evaluators on made-up players and assets and
    /// only keep the result for the *_synthetic_* and spouse-migration checks.
    /// </summary>
    internal static partial class BattleJoinStateFixture
    {
        /// <summary>
        /// The clan-mode behavior, with the reason a step gets when it is missing or refuses.
        /// </summary>
        private static ClanModeSyncBehavior ClanSync(out string message)
        {
            message = "clan-mode behavior not active or request refused";
            return ClanModeSyncBehavior.Instance;
        }

        /// <summary>
        /// Picks the shared-clan join (or leave) in the BT action menu last opened.
        /// </summary>
        private static bool SelectSharedClanBtAction(bool join, out string reason)
        {
            reason = "BT action menu behavior not active";
            return PlayerTradeBehavior.Instance?.TrySelectBtActionForTest(join ? ModuleKind.Value4 : ModuleKind.Value5, out reason) == true;
        }

        /// <summary>
        /// The host's own preflight on assets the step names instead of the live ones: one
        /// unsupported asset, or the release-scope kinds of which all but the workshop block.
        /// </summary>
        private static bool RequestNamedAssetPreflight(bool releaseScope, out string message)
        {
            var sync = ClanSync(out message);
            if (sync == null)
                return false;
            var slot = sync.HasLocalSnapshot ? sync.LocalSnapshot.Side : LayerKind.Value1;
            var kinds = releaseScope
                ? new[] { AssetKind.CompanionHero, AssetKind.Governor, AssetKind.Workshop, AssetKind.Fief }
                : new[] { AssetKind.Other };
            return sync.RequestSharedClanPreflight(kinds.Select(kind => new MigrationPlan("e2e-" + kind, kind, slot, AssetAuthority.Native)).ToArray(), false, FiefPolicy.Block) > 0;
        }

        private static bool PlanSyntheticPreflight(string key)
        {
            var kingdomBound = key == "request_shared_clan_preflight_kingdom_bound_synthetic";
            var fiefTransfer = key == "request_shared_clan_preflight_fief_transfer_prototype_synthetic";
            var host = new PartyInfo(LayerKind.Value1, "synthetic-host-leader", "", "", "", "", "Synthetic host clan", 0, 0f, 0f, kingdomBound ? "synthetic_kingdom" : "", "", "", "");
            var client = new PartyInfo(LayerKind.Value2, "synthetic-client-leader", "", "", "", "", "Synthetic client clan", 0, 0f, 0f, "", "", "", "", isUnderMercenaryService: kingdomBound);
            var kinds = fiefTransfer ? new[] { AssetKind.Fief }
                : key == "request_shared_clan_preflight_war_hostile_asset_synthetic" ? new[] { AssetKind.ActiveWar, AssetKind.HostileSettlementAsset }
                : key == "request_shared_clan_preflight_active_state_blockers_synthetic" ? new[] { AssetKind.Encounter, AssetKind.MapEvent, AssetKind.SiegeOrRaid, AssetKind.Army, AssetKind.Captive, AssetKind.Fugitive }
                : Array.Empty<AssetKind>();
            // The fief transfer is the explicitly confirmed prototype, so its plan is the allowed one.
            context = PreflightEvaluator.Evaluate(new PreflightRequest(client, host, LayerKind.Value2, LayerKind.Value1,
                kinds.Select(kind => new MigrationPlan("synthetic-" + kind, kind, LayerKind.Value2, AssetAuthority.Native)), fiefTransfer, fiefTransfer ? FiefPolicy.Transfer : FiefPolicy.Block));
            handler = SharedClanPreflight.BuildPrompt(PacketMapper.ToResultPacket(0, context));
            isInitialized = true;
            return true;
        }

        private static bool PlanSyntheticGovernorLeave()
        {
            var clan = new ClanSnapshot(FormKind.Dormant, LayerKind.Value2, "synthetic-client-leader", "", "Synthetic client clan", "", "", "", 0, 0f, 0f, "", 0u, 0u, 0f);
            productionData = LeaveEvaluator.Evaluate(new LeaveRequest(ScopeKind.Value2, LayerKind.Value2, LayerKind.Value1, clan, governorCount: 1));
            orderData = LeavePreviewBuilder.Build(LeavePacketBuilder.BuildLeavePreview(0, productionData));
            isPaused = true;
            return true;
        }

        /// <summary>
        /// The live plan reads the local player's spouse; the safe and governor plans a made-up
        /// spouse.
        /// </summary>
        private static bool PlanSpouseMigration(string key)
        {
            stockData = key == "request_shared_clan_spouse_migration_plan_live"
                ? BuildSpouseSyncRequest()
                : SpouseMigrationEvaluator.Evaluate(new SpouseProfile(LayerKind.Value1, true, "synthetic-spouse", false, false, false, false, key.EndsWith("_governor_blocked"), false, false, false, false));
            hasPendingUpdate = true;
            return true;
        }

        /// <summary>
        /// In shared mode the host applies the client's leave, as the action menu's leave does.
        /// </summary>
        private static bool RestoreSharedClanIfNeeded(out string message)
        {
            var sync = ClanSync(out message);
            return sync != null && (sync.CurrentMode != ScopeKind.Value2 || sync.RequestHostSharedClanLeaveApplyForClient() > 0);
        }

        /// <summary>
        /// The local player clan declares war on, or makes peace with, the step's kingdom through
        /// the native actions inside an authorized intent scope, as a player's own diplomacy does:
        /// on a client the module's patches forward it to the host.
        /// </summary>
        private static bool ChangeLocalPlayerWar(TestCommandPacket packet, out OperationStatus observed, out string error)
        {
            var clan = Clan.PlayerClan;
            if (!FindKingdomById(packet.TargetId, out var kingdom, out var message) || clan == null)
                return Done(false, "", clan == null ? "player clan not loaded" : message, "", out observed, out error);
            var peace = packet.Key == "request_local_player_peace";
            if (peace)
                ClientDiplomacyIntentScope.RunAuthorizedPeace(() => MakePeaceAction.Apply(clan, kingdom), packet.Key, clan, kingdom);
            else
                ClientDiplomacyIntentScope.RunAuthorizedWar(() => DeclareWarAction.ApplyByDefault(clan, kingdom), packet.Key, clan, kingdom);
            var word = peace ? "peace:" : packet.Key == "request_local_player_war_declare" ? "declared:" : "requested:";
            return Done(true, word + kingdom.StringId, "", "", out observed, out error);
        }

        /// <summary>
        /// Pushes the clan screen's game state, or pops it when it is the top one.
        /// </summary>
        private static bool SetClanScreenOpen(bool open, out string message)
        {
            message = "game state manager not active";
            var states = Game.Current?.GameStateManager;
            if (states == null)
                return false;
            if (open && !(states.ActiveState is ClanState))
                states.PushState(states.CreateState<ClanState>());
            else if (!open && states.ActiveState is ClanState)
                states.PopState();
            return true;
        }

        /// <summary>
        /// Each marriage step takes its heroes from the fixture's finders and goes out the way a
        /// player's action does: through the module's route for the patched native call (native
        /// apply, final barter accept, courtship), or as a request with the probe's context.
        /// </summary>
        private static bool RequestMarriageForTest(string key, out OperationStatus observed, out string error)
        {
            var ensure = key == "ensure_marriage_final_barter_accept_route_intent";
            var word = ensure ? "ready" : "requested";
            if (ensure && Hero.MainHero?.Spouse != null)
                return Done(true, word, "", Hero.MainHero.Spouse.StringId, out observed, out error);
            var npcCouple = key == "request_marriage_action_blocked" || key == "request_marriage_action_preflight" || key == "request_marriage_action_apply_probe";
            var partyBound = key == "request_marriage_party_cleanup_probe_intent" || key == "request_marriage_final_barter_accept_unsafe_clan_after_intent";
            string first, second, message;
            var found = npcCouple ? FindNativeMarriageCouple(out first, out second, out message)
                : key == "request_marriage_action_synthetic_remote_apply_probe" ? FindSyntheticRemoteMarriagePair(out first, out second, out message)
                : partyBound ? FindPartyBoundPlayerSpouse(out first, out second, out message)
                : FindPlayerMarriagePair(out first, out second, out message);
            if (!found)
                return Done(false, word, message, "", out observed, out error);
            var player = Hero.MainHero;
            var spouse = Hero.Find(second);
            bool sent;
            switch (key)
            {
                case "request_marriage_action_blocked":
                    // A native apply outside the apply contexts, which the host refuses.
                    sent = MarriageSyncBehavior.TryRequestMarriageAction(MarriageAction2.Apply, first, second, MarriageContexts.NativePreflightProbe, true);
                    break;
                case "request_marriage_action_preflight":
                    sent = MarriageSyncBehavior.TryRequestMarriageAction(MarriageAction2.Apply, first, second, MarriageContexts.NativePreflightProbe);
                    break;
                case "request_marriage_party_cleanup_probe_intent":
                    sent = MarriageSyncBehavior.TryRequestMarriageAction(MarriageAction2.Apply, first, second, MarriageContexts.PartyCleanupProbe);
                    break;
                case "request_marriage_native_apply_route_intent":
                    sent = MarriageNativeApplyIntentPatch.TryRouteNativeApply(player, spouse, false, key);
                    break;
                case "request_marriage_courtship_offer_intent":
                    sent = MarriageCourtshipOpenConsequencePatch.TryRoutePlayerCourtshipOpenConsequence(player, spouse, key);
                    break;
                case "request_marriage_courtship_stage1_success_intent":
                case "request_marriage_courtship_stage2_success_intent":
                    sent = MarriageRomanceStateActionPatch.TryRouteRomanceStateAction(player, spouse, key.Contains("stage1")
                        ? RomanceLevelEnum.CoupleDecidedThatTheyAreCompatible
                        : RomanceLevelEnum.CoupleAgreedOnMarriage, key);
                    break;
                case "request_marriage_final_barter_accept_route_intent":
                case "request_marriage_final_barter_accept_unsafe_clan_after_intent":
                case "ensure_marriage_final_barter_accept_route_intent":
                    sent = MarriageFinalBarterApplyPatch.TryRouteFinalBarterAccept(spouse, player, key);
                    break;
                default:
                    // The apply probes: the NPC couple, the synthetic remote pair, the player pair.
                    sent = MarriageSyncBehavior.TryRequestMarriageAction(MarriageAction2.Apply, first, second, MarriageContexts.NativeApplyProbe, true);
                    break;
            }
            return Done(sent, word, "marriage request not sent for " + first + " and " + second, first + ":" + second, out observed, out error);
        }
    }
}
