/*
 * Harmony patches that step into the campaign's player encounter and conversation flow while a
 * co-op session is running. A guard for PlayerEncounter.Finish decides whether an exception is
 * dropped. When it is, the guard undoes the main party's siege and map-event links, clears the
 * location and campaign encounter, and releases the local encounter hold, running each step in
 * isolation. Menu leave/abandon prefixes and the Finish, JoinBattle, StartBattle and LeaveBattle
 * patches pass battle or menu state to BattleSyncBehavior and BattleTakeoverManager. Prisoner and
 * conversation guards find heroes tied to the remote side, release them, reset the conversation
 * context and force the encounter to LootParty. A menu-condition prefix disables joining a siege
 * when ShellGuard reports a problem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Authority;
using BannerlordTogether.Diagnostics;
using Diagnostics;
using HarmonyLib;
using Spectating;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Localization;

namespace BannerlordTogether.Patches
{
    internal static class PlayerEncounterFinishCrashGuard
    {
        /// <summary>
        /// Counts dropped Finish exceptions. It only ever goes up, and each throttled warning shows
        /// the running total, so a log line reports every drop since the last one.
        /// </summary>
        internal static int SwallowedCount;

        /// <summary>
        /// Earliest UTC time at which the next warning may be written. It starts at MinValue, so
        /// the first drop logs at once. For example, drops at 0, 1, 2 and 4 seconds log only at 0
        /// and 4, and the second line shows count=4.
        /// </summary>
        private static DateTime _nextLogUtc = DateTime.MinValue;
        /// <summary>
        /// AccessTools.Property returns null when the property is absent, and the SetValue call
        /// below uses ?., so a missing property turns that cleanup step into a no-op.
        /// </summary>
        private static readonly PropertyInfo CampaignPlayerEncounterProperty =
            AccessTools.Property(typeof(Campaign), "PlayerEncounter");

        /// <summary>
        /// Clears both halves of the hold: the sync behaviour's hold, and the frozen map event used
        /// by the join patch. It is also run as the fourth cleanup step in HandleFinishException.
        /// </summary>
        internal static void ReleaseEncounterHold()
        {
            BattleSyncBehavior.Instance?.ForceReleaseEncounterHold("PlayerEncounter.Finish");
            FreezeJoinBattleMapEventPatch.FrozenMapEvent = null;
        }

        /// <summary>
        /// Returns null when the exception is dropped and the same exception otherwise, so a caller
        /// rethrows only what this guard rejects.
        /// </summary>
        internal static Exception HandleFinishException(Exception exception)
        {
            // A null argument means nothing was thrown, so no counting, logging or cleanup
            // happens.
            if (exception == null)
                return null;

            // GetBaseException unwraps nested exceptions, so a NullReferenceException wrapped by
            // another exception still counts.
            var nullReference = exception.GetBaseException() is NullReferenceException;
            var siegeEncounter = ResolveSiegeSettlementContext();
            // AccessRule gets the session role, the NRE flag and the siege flag. On rejection the
            // original exception is returned untouched, with no counter change, log or cleanup.
            if (!AccessRule.Permits(
                    CoopSession.IsClient,
                    CoopSession.IsHost,
                    nullReference,
                    siegeEncounter))
                return exception;

            SwallowedCount++;
            if (DateTime.UtcNow >= _nextLogUtc)
            {
                DiagnosticLog2.Warning($"[CLIENT ENCOUNTER FINISH GUARD] swallowed PlayerEncounter.Finish NRE on stale co-op " +
                         $"siege encounter count={SwallowedCount} ex={exception.GetBaseException().Message}");
                _nextLogUtc = DateTime.UtcNow.AddSeconds(3);
            }

            // Cleanup order: detach the main party from the siege camp and map-event side, clear
            // the location encounter, clear the campaign's PlayerEncounter, release the hold, and
            // only then mark the party visual dirty so its redraw sees the cleared state. Each
            // step goes through RunCleanupStep, so a throw in one step does not skip the later
            // ones.
            RunCleanupStep("detach-main-party", () =>
            {
                var mainParty = MobileParty.MainParty;
                if (mainParty != null)
                {
                    // Each link is written only when set, so an already detached party is left
                    // alone.
                    if (mainParty.BesiegerCamp != null)
                        mainParty.BesiegerCamp = null;
                    if (mainParty.Party?.MapEventSide != null)
                        mainParty.Party.MapEventSide = null;
                }
            });
            RunCleanupStep("clear-location-encounter", () => PlayerEncounter.LocationEncounter = null);
            RunCleanupStep("clear-campaign-player-encounter", () =>
            {
                // With no running campaign there is no encounter to clear.
                if (Campaign.Current != null)
                    CampaignPlayerEncounterProperty?.SetValue(Campaign.Current, null);
            });
            RunCleanupStep("release-encounter-hold", ReleaseEncounterHold);
            RunCleanupStep("set-main-party-visual-dirty", () =>
                MobileParty.MainParty?.Party?.SetVisualAsDirty());

            // Null tells the caller the exception was handled and should not be rethrown.
            return null;
        }

        /// <summary>
        /// Runs one cleanup action and logs its failure at Info level with the step name, exception
        /// type and message. The exception is not rethrown.
        /// </summary>
        private static void RunCleanupStep(string step, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info($"[CLIENT ENCOUNTER FINISH GUARD] cleanup failed step={step} " +
                            $"ex={ex.GetType().Name}:{ex.Message}");
            }
        }

        /// <summary>
        /// True when the encounter settlement or the current settlement is a fortification, or when
        /// the main party is besieging a settlement. Any exception while reading this state counts
        /// as no siege, so the guard then declines and the Finish exception propagates.
        /// </summary>
        private static bool ResolveSiegeSettlementContext()
        {
            try
            {
                return PlayerEncounter.EncounterSettlement?.IsFortification == true
                       || Settlement.CurrentSettlement?.IsFortification == true
                       || MobileParty.MainParty?.BesiegedSettlement != null;
            }
            catch
            {
                return false;
            }
        }
    }

    internal static class EncounterLeaveHoldRelease
    {
        /// <summary>
        /// Always releases the sync hold, then clears FrozenMapEvent only when one is set. A log
        /// line is written only when a frozen event was actually cleared, naming its id and type.
        /// </summary>
        internal static void ReleaseBeforeNativeLeave(string source)
        {
            BattleSyncBehavior.Instance?.ForceReleaseEncounterHold(source);
            if (FreezeJoinBattleMapEventPatch.FrozenMapEvent == null)
                return;

            DiagnosticLog.Info("[ENCOUNTER HOLD] Clear local FrozenMapEvent source=" + source +
                " mapEvent=" + FreezeJoinBattleMapEventPatch.FrozenMapEvent.StringId + " " +
                $"type={FreezeJoinBattleMapEventPatch.FrozenMapEvent.EventType}");
            FreezeJoinBattleMapEventPatch.FrozenMapEvent = null;
        }
    }

    /// <summary>
    /// A void prefix, so the native leave consequence always runs, but only after the hold has been
    /// released.
    /// </summary>
    [HarmonyPatch(typeof(EncounterGameMenuBehavior), "game_menu_encounter_leave_on_consequence")]
    public static class EncounterMenuLeaveHoldReleasePatch
    {
        private static void Prefix()
        {
            EncounterLeaveHoldRelease.ReleaseBeforeNativeLeave("game_menu_encounter_leave_on_consequence");
        }
    }

    [HarmonyPatch(typeof(EncounterGameMenuBehavior), "game_menu_encounter_abandon_on_consequence")]
    public static class EncounterMenuAbandonHoldReleasePatch
    {
        private static void Prefix()
        {
            EncounterLeaveHoldRelease.ReleaseBeforeNativeLeave("game_menu_encounter_abandon_on_consequence");
        }
    }

    [HarmonyPatch(typeof(PlayerEncounter), "Finish")]
    public static class PlayerEncounterFinishJoinSurfacePatch
    {
        /// <summary>
        /// Snapshots the current menu id, encountered battle and encountered party before Finish
        /// runs. Harmony passes __state from this prefix to the postfix of the same call. Any of
        /// the three may be null, because each comes from a null-tolerant lookup.
        /// </summary>
        private static void Prefix(out (string Menu, MapEvent Battle, MobileParty Party) __state)
        {
            __state = (Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId,
                PlayerEncounter.EncounteredBattle, PlayerEncounter.EncounteredMobileParty);
        }

        private static void Postfix((string Menu, MapEvent Battle, MobileParty Party) __state)
        {
            // Uses the values captured before Finish rather than reading them afterwards.
            BattleTakeoverManager.Instance?.TryAbortJoinSurfaceOnEncounterFinish(__state.Menu, __state.Battle, __state.Party);
        }
    }

    [HarmonyPatch(typeof(PlayerEncounter), "JoinBattle")]
    public static class PlayerEncounterJoinBattlePatch
    {
        private static void Postfix()
        {
            // Fallback order: encounter battle, then the player's map event, then the main party's
            // map event. The first non-null wins, and the value may still be null.
            BattleSyncBehavior.Instance?.RefreshPendingEncounterBattleParticipants(
                PlayerEncounter.Battle ?? MapEvent.PlayerMapEvent ?? MobileParty.MainParty?.MapEvent,
                "PlayerEncounter.JoinBattle");

            // Runs after the participant refresh above, within the same postfix.
            BattleTakeoverManager.Instance?.TryPromoteJoinSurface("PlayerEncounter.JoinBattle");
        }
    }

    [HarmonyPatch(typeof(PlayerEncounter), "StartBattle")]
    public static class PlayerEncounterStartBattlePatch
    {
        private static void Postfix(MapEvent __result)
        {
            // The map event returned by StartBattle is preferred over the static lookups, which
            // are only fallbacks.
            BattleSyncBehavior.Instance?.RefreshPendingEncounterBattleParticipants(
                __result ?? PlayerEncounter.Battle ?? MapEvent.PlayerMapEvent ?? MobileParty.MainParty?.MapEvent,
                "PlayerEncounter.StartBattle");
        }
    }

    [HarmonyPatch(typeof(PlayerEncounter), "LeaveBattle")]
    public static class PlayerEncounterLeaveBattlePatch
    {
        private static void Prefix(out MapEvent __state)
        {
            // Captured before LeaveBattle runs, so the postfix works with the battle as it stood
            // when leaving began. The freeze resolver is tried second, before the generic player
            // and party lookups.
            __state = PlayerEncounter.Battle
                      ?? PlayerEncounterFreezeResolver.ResolveEncounterMapEventToFreeze()
                      ?? MapEvent.PlayerMapEvent
                      ?? MobileParty.MainParty?.MapEvent;
        }

        private static void Postfix(MapEvent __state)
        {
            BattleTakeoverManager.Instance?.TrySendCommittedPartialResultOnLeaveBattle(__state, "PlayerEncounter.LeaveBattle");
        }
    }

    [HarmonyPatch(typeof(PlayerEncounter), "DoFreeOrCapturePrisonerHeroes")]
    public static class PlayerEncounterRemotePrisonerConversationPatch
    {
        /// <summary>
        /// Private fields and a private method reached by reflection. Each handle is null if the
        /// member is absent, and every use goes through ?., so a missing member makes that lookup
        /// yield null.
        /// </summary>
        private static readonly FieldInfo CapturedAlreadyPrisonerHeroesField = AccessTools.Field(
            typeof(PlayerEncounter),
            "_capturedAlreadyPrisonerHeroes");
        private static readonly FieldInfo MapEventField = AccessTools.Field(
            typeof(PlayerEncounter),
            "_mapEvent");
        private static readonly FieldInfo MapEventStateField = AccessTools.Field(
            typeof(PlayerEncounter),
            "_mapEventState");
        private static readonly MethodInfo GetMemberRosterReceivingLootShareMethod = AccessTools.Method(
            typeof(MapEvent),
            "GetMemberRosterReceivingLootShare",
            new[] { typeof(PartyBase) });

        /// <summary>
        /// Returning false skips the native DoFreeOrCapturePrisonerHeroes. Outside co-op, or
        /// without a campaign, the native method always runs.
        /// </summary>
        private static bool Prefix(PlayerEncounter __instance)
        {
            if (!CoopSession.IsActive || Campaign.Current == null)
                return true;

            try
            {
                // When the captured-heroes field holds no list yet, one is built from the main
                // party's loot-share roster of the encounter's map event. Hero entries whose
                // prisoner owner is not the main party are taken out of that roster. The resulting
                // list is stored back so the native method sees the same list.
                if (!(CapturedAlreadyPrisonerHeroesField?.GetValue(__instance) is List<TroopRosterElement> part))
                {
                    var mapEvent = MapEventField?.GetValue(__instance) as MapEvent;
                    var roster = mapEvent == null
                        ? null
                        : GetMemberRosterReceivingLootShareMethod?.Invoke(mapEvent, new object[] { PartyBase.MainParty }) as TroopRoster;
                    // No map event or no roster means there is nothing to filter, so the native
                    // flow runs.
                    if (roster == null)
                        return true;

                    part = roster.RemoveIf(element =>
                        element.Character?.IsHero == true &&
                        element.Character.HeroObject.PartyBelongedToAsPrisoner != PartyBase.MainParty).ToList();
                    CapturedAlreadyPrisonerHeroesField?.SetValue(__instance, part);
                }

                // Drops remote mirror heroes from the list, releasing any that are still captive.
                // An entry whose release threw stays in the list because the helper returns false
                // for it.
                var released = part.RemoveAll(element => TryReleaseRemoteMirrorPrisoner(
                    element.Character?.HeroObject));
                if (released <= 0)
                    return true;

                // If a hero still left in the list is held as a prisoner outside the main party,
                // the native method runs to handle them. For example, with two mirrors and one
                // enemy-held local lord, released=2 but this check is true.
                if (part.Any(element =>
                        element.Character?.HeroObject?.IsPrisoner == true &&
                        element.Character.HeroObject.PartyBelongedToAsPrisoner != PartyBase.MainParty))
                    return true;

                // With every remaining entry settled, the encounter is moved on to LootParty and
                // the native conversation step is skipped.
                MapEventStateField?.SetValue(__instance, PlayerEncounterState.LootParty);
                DiagnosticLog2.Info($"[BT PRISONER] Skipped remote mirror prisoner rescue conversation count={released}");
                return false;
            }
            catch (Exception ex)
            {
                // Any reflection or game failure falls back to running the native method.
                DiagnosticLog2.Info("[BT PRISONER] Remote prisoner conversation guard failed ex=" + ex.GetType().Name + ":" + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// True for any mirror hero, captive or not, so it is removed from the list. False for
        /// non-mirror heroes and for mirrors whose release threw.
        /// </summary>
        private static bool TryReleaseRemoteMirrorPrisoner(Hero hero)
        {
            if (!IsRemoteMirrorHero(hero))
                return false;

            if (hero.IsPrisoner)
            {
                try
                {
                    TaleWorlds.CampaignSystem.Actions.EndCaptivityAction.ApplyByReleasedAfterBattle(hero);
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.Info("[BT PRISONER] Remote mirror prisoner release failed hero=" + hero.StringId +
                              " ex=" + ex.Message);
                    return false;
                }
            }

            DiagnosticLog2.Info("[BT PRISONER] Remote mirror prisoner auto-released hero=" + hero.StringId);
            return true;
        }

        private static bool IsRemoteMirrorHero(Hero hero)
        {
            return CoopConversationScreenGuard.IsBlockedConversationHero(hero);
        }
    }

    [HarmonyPatch(typeof(CampaignMapConversation), "OpenConversation")]
    public static class CoopMapConversationOpenPatch
    {
        private static bool Prefix(
            ConversationCharacterData playerCharacterData,
            ConversationCharacterData conversationPartnerData)
        {
            // Harmony skips the native OpenConversation when this returns false, which happens
            // exactly when the guard blocks.
            return !CoopConversationScreenGuard.ShouldBlockConversationOpen(
                playerCharacterData,
                conversationPartnerData,
                "map-open");
        }
    }

    [HarmonyPatch(typeof(CampaignMission), "OpenConversationMission")]
    public static class CoopConversationMissionOpenPatch
    {
        private static bool Prefix(
            ConversationCharacterData playerCharacterData,
            ConversationCharacterData conversationPartnerData,
            ref IMission __result)
        {
            if (!CoopConversationScreenGuard.ShouldBlockConversationOpen(
                    playerCharacterData,
                    conversationPartnerData,
                    "mission-open"))
                return true;

            // Blocked openings also yield no mission object to the caller.
            __result = null;
            return false;
        }
    }

    internal static class CoopConversationScreenGuard
    {
        /// <summary>
        /// Watchdog for a prisoner conversation that is already open. It acts only in co-op, in a
        /// captured-lord or free-or-capture context, and with a blocked partner. It releases the
        /// partner before tearing the conversation down.
        /// </summary>
        internal static void Tick()
        {
            var campaign = Campaign.Current;
            if (!CoopSession.IsActive || campaign == null)
                return;

            if (!IsPrisonerConversationContext(campaign.CurrentConversationContext))
                return;

            var partner = Hero.OneToOneConversationHero;
            if (!IsBlockedConversationHero(partner))
                return;

            ReleaseIfNeeded(partner, "watchdog");
            EndCurrentConversation("watchdog", partner);
        }

        /// <summary>
        /// Blocks only when at least one side is a blocked hero and either the context is a
        /// prisoner context or one side is a prisoner. A mirror partner in a Default context who is
        /// not a prisoner therefore talks normally. The release, context reset and encounter
        /// advance all happen here, before true is returned.
        /// </summary>
        internal static bool ShouldBlockConversationOpen(
            ConversationCharacterData playerCharacterData,
            ConversationCharacterData conversationPartnerData,
            string source)
        {
            var campaign = Campaign.Current;
            if (!CoopSession.IsActive || campaign == null)
                return false;

            var partner = conversationPartnerData.Character?.HeroObject;
            var player = playerCharacterData.Character?.HeroObject;
            if (!IsBlockedConversationHero(partner) && !IsBlockedConversationHero(player))
                return false;

            if (!IsPrisonerConversationContext(campaign.CurrentConversationContext)
                && partner?.IsPrisoner != true
                && player?.IsPrisoner != true)
                return false;

            ReleaseIfNeeded(partner, source);
            ReleaseIfNeeded(player, source);
            // partner ?? player only chooses which hero to name in a failure log.
            ClearConversationContext(source, partner ?? player);
            AdvancePlayerEncounterPastRemoteConversation(source);
            DiagnosticLog2.Info($"[BT PRISONER] Blocked co-op conversation screen source={source} " +
                      $"context={campaign.CurrentConversationContext} " +
                      $"player={DescribeHero(player)} partner={DescribeHero(partner)}");
            return true;
        }

        /// <summary>
        /// The main hero and null are never blocked. The checks that follow each return true, so
        /// their order affects only cost, not the result.
        /// </summary>
        internal static bool IsBlockedConversationHero(Hero hero)
        {
            if (hero == null || hero == Hero.MainHero)
                return false;
            if (hero == CoopCampaignBehavior.Instance?.RemoteGhostHero)
                return true;
            if (CompanionHeroGuard.IsSyntheticPrisonerEnemy(hero))
                return true;
            if (CompanionHeroGuard.IsCoopNpcHero(hero))
                return true;
            if (CompanionHeroGuard.TryGetRemote(hero, out _))
                return true;
            if (CompanionMirror.TryFindMirrorKey(hero, out _))
                return true;
            // Player-clan companions are blocked only while the context is a prisoner
            // conversation, so ordinary companion talks still open.
            if (hero.CompanionOf == Clan.PlayerClan
                && IsPrisonerConversationContext(TaleWorlds.CampaignSystem.Campaign.Current?.CurrentConversationContext))
                return true;
            return false;
        }

        private static bool IsPrisonerConversationContext(ConversationContext? context)
        {
            // A null context is neither case, so it returns false.
            return context == ConversationContext.CapturedLord
                   || context == ConversationContext.FreeOrCapturePrisonerHero;
        }

        /// <summary>
        /// Skips null, the main hero and heroes not in captivity. A failed release is logged and
        /// not thrown, so callers carry on.
        /// </summary>
        private static void ReleaseIfNeeded(Hero hero, string source)
        {
            if (hero == null || hero == Hero.MainHero || !hero.IsPrisoner)
                return;

            try
            {
                TaleWorlds.CampaignSystem.Actions.EndCaptivityAction.ApplyByReleasedAfterBattle(hero);
                DiagnosticLog2.Info($"[BT PRISONER] Released co-op conversation target source={source} hero={hero.StringId}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info($"[BT PRISONER] Release co-op conversation target failed source={source} hero={hero.StringId} " +
                          $"ex={ex.Message}");
            }
        }

        /// <summary>
        /// Ends the conversation, resets the context and closes the map conversation, each in its
        /// own try so one failure does not stop the next. It then advances the encounter as
        /// ShouldBlockConversationOpen does.
        /// </summary>
        private static void EndCurrentConversation(string source, Hero hero)
        {
            var campaign = Campaign.Current;
            try
            {
                campaign?.ConversationManager?.EndConversation();
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info($"[BT PRISONER] EndConversation failed source={source} hero={DescribeHero(hero)} ex={ex.Message}");
            }

            try
            {
                ClearConversationContext(source, hero);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info($"[BT PRISONER] Conversation context clear failed source={source} hero={DescribeHero(hero)} ex={ex.Message}");
            }

            try
            {
                // The map-side close runs only when the active game state is the map.
                if (Game.Current?.GameStateManager?.ActiveState is MapState mapState)
                    mapState.OnMapConversationOver();
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info($"[BT PRISONER] Map conversation close failed source={source} hero={DescribeHero(hero)} ex={ex.Message}");
            }

            AdvancePlayerEncounterPastRemoteConversation(source);
            DiagnosticLog2.Info($"[BT PRISONER] Ended co-op conversation screen source={source} hero={DescribeHero(hero)}");
        }

        private static void ClearConversationContext(string source, Hero hero)
        {
            var campaign = Campaign.Current;
            // Nothing to do without a campaign, or when the context is already Default.
            if (campaign == null || campaign.CurrentConversationContext == ConversationContext.Default)
                return;

            try
            {
                campaign.CurrentConversationContext = ConversationContext.Default;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info($"[BT PRISONER] Conversation context clear failed source={source} hero={DescribeHero(hero)} ex={ex.Message}");
            }
        }

        /// <summary>
        /// Sets the encounter's private state to LootParty, the same value the prisoner patch uses.
        /// The field is looked up on every call, and a missing field or a null encounter leaves the
        /// encounter as it is.
        /// </summary>
        private static void AdvancePlayerEncounterPastRemoteConversation(string source)
        {
            try
            {
                var encounter = PlayerEncounter.Current;
                if (encounter == null)
                    return;

                AccessTools.Field(typeof(PlayerEncounter), "_mapEventState")?.SetValue(
                    encounter,
                    PlayerEncounterState.LootParty);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info($"[BT PRISONER] Advance encounter past conversation failed source={source} ex={ex.Message}");
            }
        }

        private static string DescribeHero(Hero hero)
        {
            // Yields "none" or "id/state=State/prisoner=1|0" for log lines.
            return hero == null
                ? "none"
                : $"{hero.StringId ?? ""}/state={hero.HeroState}/prisoner={(hero.IsPrisoner ? 1 : 0)}";
        }
    }

    internal static class PlayerEncounterFreezeResolver
    {
        /// <summary>
        /// Picks the first live map event tied to the current encounter, or null. The settlement
        /// used for filtering falls back from the encounter's settlement, to the current
        /// settlement, to SiegeContext.
        /// </summary>
        internal static MapEvent ResolveEncounterMapEventToFreeze()
        {
            var encounterSettlement = PlayerEncounter.EncounterSettlement
                ?? Settlement.CurrentSettlement
                ?? SiegeContext.FindCurrentSettlement();
            // Candidates in priority order: the encountered party's battle, the encounter battle,
            // the settlement's battle, the player's map event, then the main party's map event.
            var candidates = new[]
            {
                PlayerEncounter.EncounteredMobileParty?.MapEvent,
                PlayerEncounter.Battle,
                encounterSettlement?.Party?.MapEvent,
                MapEvent.PlayerMapEvent,
                MobileParty.MainParty?.MapEvent
            };

            foreach (var candidate in candidates)
            {
                if (candidate == null || candidate.IsFinalized)
                    continue;

                // Siege events for a different settlement are skipped; other event types pass. For
                // example, with encounter settlement A, a siege at B is skipped while a field
                // battle is returned. A siege with no settlement compares null against A's id,
                // which is unequal, so it is skipped too.
                if (encounterSettlement != null
                    && candidate.EventType == MapEvent.BattleTypes.Siege
                    && !string.Equals(
                        candidate.MapEventSettlement?.StringId,
                        encounterSettlement.StringId,
                        StringComparison.Ordinal))
                    continue;

                return candidate;
            }

            return null;
        }
    }

    [HarmonyPatch(typeof(EncounterGameMenuBehavior), "game_menu_join_siege_event_on_condition")]
    internal static class PreAssaultSiegeJoinConditionSafetyPatch
    {
        /// <summary>
        /// Throttles the guard's log lines per key, with a 2-second interval passed to each
        /// TryAcquire call.
        /// </summary>
        private static readonly LogThrottle LogGate = new LogThrottle();
        private static readonly TimeSpan LogInterval = TimeSpan.FromSeconds(2);

        /// <summary>
        /// When ShellGuard finds no problem, the native condition decides. Otherwise the option is
        /// shown disabled as a hostile action with a tooltip, the result is false, and the native
        /// condition is skipped.
        /// </summary>
        private static bool Prefix(MenuCallbackArgs args, ref bool __result)
        {
            var settlement = Settlement.CurrentSettlement;
            if (!ShellGuard.FindSiegeProblem(
                    settlement,
                    out var battleSideReason,
                    out var currentMenuId))
                return true;

            args.optionLeaveType = GameMenuOption.LeaveType.HostileAction;
            args.IsEnabled = false;
            args.Tooltip = new TextObject("This siege cannot be joined safely because the settlement defender state is invalid. Let the siege resolve, let campaign time pass, or retry from a clean save.");
            __result = false;

            // The key joins the settlement id, reason and menu id, so a different reason or menu
            // is throttled separately from the same settlement's earlier problem.
            var logKey = (settlement?.StringId ?? "none") + "|" + battleSideReason + "|" + currentMenuId;
            if (LogGate.TryAcquire(logKey, DateTime.UtcNow, LogInterval))
            {
                DiagnosticLog2.Info($"[SIEGE JOIN GUARD] Disabled join_siege_event reason={battleSideReason} " +
                          $"{currentMenuId}");
            }

            return false;
        }
    }
}
