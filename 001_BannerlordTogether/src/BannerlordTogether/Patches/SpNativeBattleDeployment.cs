/*
 * Harmony patches that change Bannerlord's native deployment, order-of-battle, kill-feed and
 * mission-end code while a co-op SP-native battle is running, and leave the native code alone
 * otherwise. Each patch first reads CoopSession flags (SP-native battle, client, host, spectator).
 * If they don't match, the prefix returns true or the postfix returns early. Prefixes that return
 * false skip the native method, sometimes after setting its result. Postfixes edit the
 * order-of-battle view model or the kill-feed item after native code has built them. The only
 * shared state is per-class static timestamps and counters that throttle logs and messages, plus
 * two helpers that several patches call: the saved-layout guard and the spectator Begin Mission
 * disabler.
 */
using System;
using BannerlordTogether.SpNativeBattle;
using Diagnostics;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.ViewModelCollection.HUD.KillFeed.General;
using TaleWorlds.MountAndBlade.ViewModelCollection.OrderOfBattle;
using SandBox.GameComponents;
using SandBox.Missions.MissionLogics;
using TestCommands;

namespace BannerlordTogether.Patches
{
    // In SP-native co-op the encounter battle can be missing when the deployment
    // model asks for the available troop types; fall back to the player's map event.
    // Normal SP uses the native path.
    [HarmonyPatch(typeof(SandboxBattleInitializationModel), nameof(SandboxBattleInitializationModel.GetAllAvailableTroopTypes))]
    static class SpNativeAvailableTroopTypesPatch
    {
        /// <summary>
        /// Returns true to let the native method run, or false after setting __result to skip it.
        /// Outside an SP-native battle it always defers to native. A host or peer with a live
        /// PlayerEncounter.Battle also defers. Clients and friendly duels always take the map-event
        /// path, even when an encounter battle exists.
        /// </summary>
        static bool Prefix(ref System.Collections.Generic.List<FormationClass> __result)
        {
            if (!CoopSession.InSpNativeBattle)
                return true;

            // False for clients and during a friendly PvP duel, so those roles never take the
            // early native return below.
            bool hostOrPeer = !CoopSession.IsClient && !CoopSession.InFriendlyPvpDuel;
            if (hostOrPeer && PlayerEncounter.Battle != null)
                return true; // Native path has a real battle.

            // Tries the encounter battle first, then the player's map event, then the main party's
            // map event. The first non-null one is used.
            MapEvent battle = PlayerEncounter.Battle
                ?? MapEvent.PlayerMapEvent
                ?? MobileParty.MainParty?.MapEvent;
            // Used only to tag log lines.
            string side = CoopSession.IsHost ? "HOST" : (CoopSession.IsClient ? "CLIENT" : "PEER");

            if (battle == null)
            {
                DiagnosticLog2.WriteLine($"[{side} SPNATIVE DEPLOY ERROR] cannot initialize OoB troop types: no PlayerEncounter.Battle or MapEvent fallback");
                InformationManager.DisplayMessage(new InformationMessage(
                    "[Live Battle] Deployment setup failed: no battle map event.",
                    new Color(1f, 0.2f, 0.2f)));
                return true; // Let the native path run when even the fallback finds no battle.
            }

            // A throw during the scan is logged and shown on screen, then the native method runs
            // instead.
            try
            {
                __result = GetAvailableTroopTypesFromBattle(battle);
                DiagnosticLog2.WriteLine($"[{side} SPNATIVE DEPLOY] supplied OoB troop types from MapEvent fallback " +
                         $"battle={battle.StringId ?? "(null)"} count={__result?.Count ?? 0}");
                // Skips the native method, so the caller gets the list built from the map event.
                return false;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine($"[{side} SPNATIVE DEPLOY ERROR] MapEvent OoB troop-type scan failed: {ex}");
                InformationManager.DisplayMessage(new InformationMessage(
                    "[Live Battle] Deployment setup failed while scanning troops.",
                    new Color(1f, 0.2f, 0.2f)));
                return true;
            }
        }

        /// <summary>
        /// Walks the parties on the player's side of the map event and collects the distinct
        /// formation classes of healthy, non-hero troops. Returns an empty list when the player
        /// side can't be resolved or no troop qualifies.
        /// </summary>
        static System.Collections.Generic.List<FormationClass> GetAvailableTroopTypesFromBattle(MapEvent battle)
        {
            var result = new System.Collections.Generic.List<FormationClass>();
            MapEventSide playerSide = battle.GetMapEventSide(battle.PlayerSide);
            if (playerSide == null)
                return result;

            // The non-short-circuit & evaluates both operands. The value is true only when the
            // main party leads the player's side and also leads its army. When true, every party
            // on the side is scanned; when false, only the main party's roster is scanned.
            bool waitingForCampaignVisualEnd =
                battle.GetLeaderParty(battle.PlayerSide) == PartyBase.MainParty &
                (PartyBase.MainParty?.MobileParty?.Army != null &&
                 PartyBase.MainParty.MobileParty.Army.LeaderParty == PartyBase.MainParty.MobileParty);

            foreach (MapEventParty party in playerSide.Parties)
            {
                PartyBase ownerParty = party?.Party;
                if (ownerParty == null)
                    continue;
                // Skips allied parties unless the flag above is set.
                if (!waitingForCampaignVisualEnd && ownerParty != PartyBase.MainParty)
                    continue;

                TaleWorlds.CampaignSystem.Roster.TroopRoster roster = ownerParty.MemberRoster;
                if (roster == null)
                    continue;

                for (int i = 0; i < roster.Count; i++)
                {
                    CharacterObject character = roster.GetCharacterAtIndex(i);
                    TaleWorlds.CampaignSystem.Roster.TroopRosterElement element = roster.GetElementCopyAtIndex(i);
                    // Skips null characters, heroes, and roster entries with no healthy troops.
                    // For example, Number 5 with WoundedNumber 5 is skipped, but Number 5 with
                    // WoundedNumber 4 counts.
                    if (character == null || character.IsHero || element.WoundedNumber >= element.Number)
                        continue;

                    AddTroopType(result, character);
                    // Four is the number of classes AddTroopType can add, so once all are found
                    // the remaining parties need no scan.
                    if (result.Count == 4)
                        return result;
                }
            }

            return result;
        }

        /// <summary>
        /// Maps a character to formation classes without duplicates. An unmounted character flagged
        /// both infantry and ranged adds both classes. A mounted one adds Cavalry or HorseArcher
        /// depending on IsRanged, and never Infantry or Ranged.
        /// </summary>
        static void AddTroopType(System.Collections.Generic.List<FormationClass> result, BasicCharacterObject character)
        {
            if (character.IsInfantry && !character.IsMounted && !result.Contains(FormationClass.Infantry))
                result.Add(FormationClass.Infantry);
            if (character.IsRanged && !character.IsMounted && !result.Contains(FormationClass.Ranged))
                result.Add(FormationClass.Ranged);
            if (character.IsMounted && !character.IsRanged && !result.Contains(FormationClass.Cavalry))
                result.Add(FormationClass.Cavalry);
            if (character.IsMounted && character.IsRanged && !result.Contains(FormationClass.HorseArcher))
                result.Add(FormationClass.HorseArcher);
        }
    }

    // Suppresses reads and writes of the campaign's saved order-of-battle layout
    // while an SP-native co-op battle is active.
    internal static class SpNativeOrderOfBattleSavedLayoutGuard
    {
        /// <summary>
        /// Separate throttle deadlines for read and write logs. MinValue lets the first access of
        /// each kind log at once.
        /// </summary>
        static System.DateTime _nextReadLogUtc = System.DateTime.MinValue;
        static System.DateTime _nextWriteLogUtc = System.DateTime.MinValue;

        /// <summary>
        /// Suppression needs both an SP-native battle and an active session. Each saved-layout
        /// patch checks this before skipping native code.
        /// </summary>
        internal static bool ShouldSuppressNativeSavedLayout()
        {
            return CoopSession.InSpNativeBattle && CoopSession.IsActive;
        }

        /// <summary>
        /// Writes at most one log line per 10 seconds for reads, and separately for writes. Only
        /// accessKind exactly "read" (ordinal) counts as a read; any other string is treated as a
        /// write. slotOrCount is labelled "slot" for reads and "count" for writes.
        /// </summary>
        internal static void LogSuppressedAccess(string accessKind, int slotOrCount,
            bool isSiegeBattle, bool isInArmy)
        {
            System.DateTime now = System.DateTime.UtcNow;
            bool read = string.Equals(accessKind, "read", System.StringComparison.Ordinal);
            System.DateTime next = read ? _nextReadLogUtc : _nextWriteLogUtc;
            if (now < next)
                return;

            // The deadline moves forward before the line is written, so a throw while logging
            // still leaves the throttle set.
            if (read) _nextReadLogUtc = now.AddSeconds(10);
            else _nextWriteLogUtc = now.AddSeconds(10);

            string role = CoopSession.IsSpectator ? "SPECTATOR" :
                          (CoopSession.IsClient ? "CLIENT" :
                          (CoopSession.IsHost ? "HOST" : "PEER"));
            string key = read ? "slot" : "count";
            DiagnosticLog2.WriteLine($"[{role} SPNATIVE DEPLOY] suppressed native saved OoB {accessKind} during co-op " +
                     $"battleId={CoopSession.SpNativeBattleId ?? ""} {key}={slotOrCount} " +
                     $"siege={(isSiegeBattle ? 1 : 0)} army={(isInArmy ? 1 : 0)}");
        }
    }

    [HarmonyPatch(typeof(OrderOfBattleCampaignBehavior), nameof(OrderOfBattleCampaignBehavior.GetFormationDataAtIndex))]
    static class SpNativeOrderOfBattleSavedLayoutReadSuppressPatch
    {
        /// <summary>
        /// While suppression is on, the native lookup of the saved formation data is skipped and
        /// its result is forced to null for every index.
        /// </summary>
        static bool Prefix(int formationIndex, bool isSiegeBattle, bool isInArmy,
            ref OrderOfBattleCampaignBehavior.OrderOfBattleFormationData __result)
        {
            if (!SpNativeOrderOfBattleSavedLayoutGuard.ShouldSuppressNativeSavedLayout())
                return true;

            __result = null;
            SpNativeOrderOfBattleSavedLayoutGuard.LogSuppressedAccess("read",
                formationIndex, isSiegeBattle, isInArmy);
            return false;
        }
    }

    [HarmonyPatch(typeof(OrderOfBattleCampaignBehavior), nameof(OrderOfBattleCampaignBehavior.SetFormationInfos))]
    static class SpNativeOrderOfBattleSavedLayoutWriteSuppressPatch
    {
        /// <summary>
        /// While suppression is on, the native save of formation infos is skipped. The log count is
        /// -1 when the list is null.
        /// </summary>
        static bool Prefix(
            System.Collections.Generic.List<OrderOfBattleCampaignBehavior.OrderOfBattleFormationData> formationInfos,
            bool isSiegeBattle, bool isInArmy)
        {
            if (!SpNativeOrderOfBattleSavedLayoutGuard.ShouldSuppressNativeSavedLayout())
                return true;

            SpNativeOrderOfBattleSavedLayoutGuard.LogSuppressedAccess("write",
                formationInfos?.Count ?? -1, isSiegeBattle, isInArmy);
            return false;
        }
    }

    // Reports client-side failures of the order-of-battle UI readiness check during
    // SP-native co-op; the exception is passed on unchanged.
    [HarmonyPatch]
    static class SpNativeOrderOfBattleIsReadyGuardPatch
    {
        /// <summary>
        /// Caches the lookup. _resolved is set before the lookup runs, so a failed lookup is not
        /// retried and null is returned from then on.
        /// </summary>
        static System.Reflection.MethodBase _target;
        static bool _resolved;
        static int _logCount;
        const int LogCap = 3;

        /// <summary>
        /// Finds the order-of-battle UI handler's IsReady method by type name at patch time. Any
        /// lookup failure gives a null target.
        /// </summary>
        static System.Reflection.MethodBase TargetMethod()
        {
            if (_resolved)
                return _target;

            _resolved = true;
            try
            {
                var type = AccessTools.TypeByName(
                    "TaleWorlds.MountAndBlade.GauntletUI.Mission.Singleplayer.MissionGauntletOrderOfBattleUIHandler");
                _target = type == null ? null : AccessTools.Method(type, "IsReady");
            }
            catch
            {
                _target = null;
            }
            return _target;
        }

        /// <summary>
        /// Returning __exception rethrows it; this finalizer never returns a non-null exception
        /// that differs from it, so failures are never swallowed. Only a client in an SP-native
        /// battle gets the extra on-screen message and log line. __result is not changed.
        /// </summary>
        static Exception Finalizer(Exception __exception, ref bool __result)
        {
            if (__exception == null)
                return null;

            if (!CoopSession.InSpNativeBattle || !CoopSession.IsClient)
                return __exception;

            // The counter is static and never reset, so at most three reports appear for the whole
            // process.
            if (_logCount < LogCap)
            {
                _logCount++;
                InformationManager.DisplayMessage(new InformationMessage(
                    "[Live Battle] Client order-of-battle UI failed readiness; check bt-sync-client.txt.",
                    new Color(1f, 0.2f, 0.2f)));
                DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE DEPLOY ERROR] OoB IsReady failed; " +
                         $"not forcing view readiness ({_logCount}/{LogCap}) detail={__exception}");
            }

            return __exception;
        }
    }

    [HarmonyPatch(typeof(OrderOfBattleVM), nameof(OrderOfBattleVM.ExecuteBeginMission))]
    static class SpNativeSpectatorOrderOfBattleBeginMissionBlockPatch
    {
        /// <summary>
        /// Throttles the spectator's on-screen message to one per 3 seconds.
        /// </summary>
        static System.DateTime _nextMessageUtc = System.DateTime.MinValue;

        /// <summary>
        /// Turns off the Begin Mission button and changes its text, for spectators only. Both the
        /// Initialize and RefreshValues postfixes call this, so the state is set again after each
        /// of those native calls.
        /// </summary>
        internal static void ApplySpectatorBeginMissionDisabled(OrderOfBattleVM vm, string source)
        {
            if (vm == null || !CoopSession.InSpNativeBattle || !CoopSession.IsSpectator)
                return;

            vm.CanStartMission = false;
            vm.BeginMissionText = "Waiting for Host";
            DiagnosticLog2.WriteLine($"[BT SPECTATOR DEPLOY] disabled spectator Begin Mission UI source={source}");
        }

        /// <summary>
        /// For spectators in an SP-native battle the native ExecuteBeginMission never runs. The
        /// message is throttled, but every blocked call is logged.
        /// </summary>
        static bool Prefix()
        {
            if (!CoopSession.InSpNativeBattle || !CoopSession.IsSpectator)
                return true;

            if (System.DateTime.UtcNow >= _nextMessageUtc)
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    "[Live Battle] Spectating. Waiting for the host to begin deployment.",
                    new Color(0.4f, 1f, 0.4f)));
                _nextMessageUtc = System.DateTime.UtcNow.AddSeconds(3);
            }

            DiagnosticLog2.WriteLine("[BT SPECTATOR DEPLOY] blocked spectator OrderOfBattle ExecuteBeginMission");
            return false;
        }
    }

    [HarmonyPatch(typeof(OrderOfBattleVM), "RefreshValues")]
    static class SpNativeSpectatorOrderOfBattleRefreshPatch
    {
        static void Postfix(OrderOfBattleVM __instance)
        {
            SpNativeSpectatorOrderOfBattleBeginMissionBlockPatch
                .ApplySpectatorBeginMissionDisabled(__instance, "refresh");
        }
    }

    [HarmonyPatch(typeof(OrderOfBattleVM), "OnDeploymentFinalized")]
    static class SpNativeSpectatorOrderOfBattleFinalizePatch
    {
        /// <summary>
        /// Only a true argument from a spectator is rewritten. The native method still runs, with
        /// false, so deployment finalizes without the player-deployed path.
        /// </summary>
        static void Prefix(ref bool playerDeployed)
        {
            if (!playerDeployed || !CoopSession.InSpNativeBattle || !CoopSession.IsSpectator)
                return;

            playerDeployed = false;
            DiagnosticLog2.WriteLine("[BT SPECTATOR DEPLOY] finalized OoB as spectator UI teardown; skipped native player-role assignment");
        }
    }

    [HarmonyPatch(typeof(OrderOfBattleVM), "Initialize")]
    static class SpNativeSpectatorOrderOfBattleInitializePatch
    {
        static void Postfix(OrderOfBattleVM __instance)
        {
            SpNativeSpectatorOrderOfBattleBeginMissionBlockPatch
                .ApplySpectatorBeginMissionDisabled(__instance, "initialize");
        }
    }

    // Strips the remote player's ghost hero from the order-of-battle hero lists,
    // unassigned heroes, formation troops and captain slots in SP-native battles.
    [HarmonyPatch(typeof(OrderOfBattleVM), "Initialize")]
    static class SpNativeOrderOfBattleRemoteHeroSkipPatch
    {
        /// <summary>
        /// Private view-model lists read by reflection. If either field isn't found, the postfix
        /// does nothing.
        /// </summary>
        static readonly System.Reflection.FieldInfo AllHeroesField =
            AccessTools.Field(typeof(OrderOfBattleVM), "_allHeroes");
        static readonly System.Reflection.FieldInfo AllFormationsField =
            AccessTools.Field(typeof(OrderOfBattleVM), "_allFormations");

        /// <summary>
        /// Runs after the view model is built and removes every hero matching the ghost hero id.
        /// Each match is taken out of the unassigned list, every formation's hero troops and
        /// captain slot, and then the private hero list. The loop runs backwards so RemoveAt(i)
        /// doesn't shift heroes that are still to be checked. Any throw ends the pass with one log
        /// line.
        /// </summary>
        static void Postfix(OrderOfBattleVM __instance)
        {
            if (__instance == null || !CoopSession.InSpNativeBattle)
                return;
            if (AllHeroesField == null || AllFormationsField == null)
                return;

            try
            {
                var allHeroes = AllHeroesField.GetValue(__instance) as System.Collections.Generic.List<OrderOfBattleHeroItemVM>;
                var allFormations = AllFormationsField.GetValue(__instance) as System.Collections.Generic.List<OrderOfBattleFormationItemVM>;
                if (allHeroes == null || allFormations == null)
                    return;

                MBBindingList<OrderOfBattleHeroItemVM> unassigned = null;
                // If UnassignedHeroes throws, the list stays null and TryRemove skips it.
                try { unassigned = __instance.UnassignedHeroes; } catch { /* optional */ }

                int removed = 0;
                for (int i = allHeroes.Count - 1; i >= 0; i--)
                {
                    var item = allHeroes[i];
                    TaleWorlds.CampaignSystem.Hero hero = TryGetHero(item);
                    if (!IsRemotePlayerHero(hero))
                        continue;

                    TryRemove(unassigned, item);
                    foreach (var formation in allFormations)
                        RemoveHeroFromFormation(formation, item);

                    allHeroes.RemoveAt(i);
                    removed++;
                    // Only the first five removals are logged one by one; the total follows after
                    // the loop.
                    if (removed <= 5)
                        DiagnosticLog2.WriteLine($"[SPNATIVE DEPLOY] stripped remote player hero from OoB hero list hero={hero?.StringId ?? "(null)"} char={hero?.CharacterObject?.StringId ?? "(null)"}");
                }
                if (removed > 0)
                    DiagnosticLog2.WriteLine($"[SPNATIVE DEPLOY] removed {removed} remote player hero portrait(s) from OoB");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine($"[SPNATIVE DEPLOY] remote hero OoB strip failed: {ex.Message}");
            }
        }

        static TaleWorlds.CampaignSystem.Hero TryGetHero(OrderOfBattleHeroItemVM item)
        {
            try
            {
                return (item?.Agent?.Character as TaleWorlds.CampaignSystem.CharacterObject)?.HeroObject;
            }
            catch { return null; }
        }

        /// <summary>
        /// Matches when either the hero's StringId or its character's StringId equals the ghost id.
        /// A null or empty ghost id matches no hero, so heroes with empty ids are never stripped by
        /// accident.
        /// </summary>
        static bool IsRemotePlayerHero(TaleWorlds.CampaignSystem.Hero hero)
        {
            if (hero == null) return false;
            var heroId = hero.StringId ?? "";
            var charId = hero.CharacterObject?.StringId ?? "";
            var ghostId = CoopSession.GhostHeroStringId ?? "";
            if (string.IsNullOrEmpty(ghostId))
                return false;
            return heroId == ghostId || charId == ghostId;
        }

        static void TryRemove(MBBindingList<OrderOfBattleHeroItemVM> list, OrderOfBattleHeroItemVM item)
        {
            if (list == null || item == null) return;
            try
            {
                // If the list isn't a Collection<T>, the cast throws, the catch swallows it, and
                // the item stays in the list.
                var col = (System.Collections.ObjectModel.Collection<OrderOfBattleHeroItemVM>)(object)list;
                if (col.Contains(item))
                    col.Remove(item);
            }
            catch { /* optional */ }
        }

        static void RemoveHeroFromFormation(OrderOfBattleFormationItemVM formation, OrderOfBattleHeroItemVM item)
        {
            if (formation == null || item == null) return;
            try
            {
                var troops = formation.HeroTroops;
                if (troops != null)
                {
                    var col = (System.Collections.ObjectModel.Collection<OrderOfBattleHeroItemVM>)(object)troops;
                    // Removes only the first entry that is the same object. The native
                    // RemoveHeroTroop is tried first; if it throws, the entry is removed straight
                    // from the collection.
                    for (int i = col.Count - 1; i >= 0; i--)
                    {
                        if (!ReferenceEquals(col[i], item)) continue;
                        try { formation.RemoveHeroTroop(item); }
                        catch { col.RemoveAt(i); }
                        break;
                    }
                }
            }
            catch { /* optional */ }

            try
            {
                // Runs in its own try so that a failure while removing troops doesn't stop the
                // captain slot from being cleared.
                if (formation.HasCaptain && ReferenceEquals(formation.Captain, item))
                    formation.UnassignCaptain();
            }
            catch { /* optional */ }
        }
    }

    // Diagnostic probe for LineFormation.RemoveUnit during SP-native battles.
    [HarmonyPatch(typeof(LineFormation), nameof(LineFormation.RemoveUnit),
        new[] { typeof(IFormationUnit), typeof(bool), typeof(bool) })]
    static class SpNativeBattleLineFormationRemoveUnitProbePatch
    {
        // Logs only. It returns nothing, so the native RemoveUnit always runs after it.
        static void Prefix(LineFormation __instance, IFormationUnit unit, bool fillInTheGap,
            bool isRemovingFromAnUnavailablePosition) =>
            SpNativeFormProbe.LogLineRemoveUnit(
                __instance, unit, fillInTheGap, isRemovingFromAnUnavailablePosition);
    }

    [HarmonyPatch(typeof(SPGeneralKillNotificationItemVM), MethodType.Constructor,
        new[] { typeof(Agent), typeof(Agent), typeof(bool), typeof(bool), typeof(bool),
                typeof(Action<SPGeneralKillNotificationItemVM>) })]
    static class SpNativeBattleKillFeedColorPatch
    {
        // RGB components from 0 to 1; one color for player kills and one for kills by the master
        // proxy.
        static readonly Color PlayerKillColor = new Color(0.078431375f, 0.8235294f, 0.6666667f);
        static readonly Color SpectatorKillColor = new Color(0.8392157f, 0.69803923f, 0.11764706f);
        static readonly BannerlordTogether.Diagnostics.LogThrottle FailureLogGate = new BannerlordTogether.Diagnostics.LogThrottle();
        static readonly TimeSpan FailureLogInterval = TimeSpan.FromSeconds(10.0);

        // Recolors the kill-feed entry after the native constructor runs. Player and
        // counter-controlled player kills share one color, and master-proxy kills get the other.
        // Unclassified killers and other roles keep the native color and are not logged.
        static void Postfix(SPGeneralKillNotificationItemVM __instance,
            Agent affectedAgent, Agent affectorAgent)
        {
            try
            {
                if (!CoopSession.InSpNativeBattle || __instance == null || affectorAgent == null)
                    return;

                KillFeedRole role;
                ushort hostIndex;
                string source;
                if (!KillFeedKillerClassifier.TryClassifyKiller(
                        affectorAgent, out role, out hostIndex, out source))
                    return;

                switch (role)
                {
                    case KillFeedRole.Player:
                    case KillFeedRole.CounterControlledPlayer:
                        __instance.BackgroundColor = PlayerKillColor;
                        break;
                    case KillFeedRole.MasterProxy:
                        __instance.BackgroundColor = SpectatorKillColor;
                        break;
                    default:
                        return;
                }

                DiagnosticLog2.WriteLine(
                    $"[SPNATIVE KILLFEED] color override role={role} " +
                    $"source={source} affectorIdx={affectorAgent.Index} " +
                    $"victimIdx={affectedAgent?.Index ?? -1} hostIdx={hostIndex}");
            }
            catch (Exception ex)
            {
                try
                {
                    // Failures are throttled per exception type plus message, at most once per 10
                    // seconds per key. The empty catch keeps logging errors from escaping the
                    // constructor.
                    string failureKey = (ex.GetType().FullName ?? ex.GetType().Name) + "|" + ex.Message;
                    if (FailureLogGate.TryAcquire(failureKey, DateTime.UtcNow, FailureLogInterval))
                        DiagnosticLog2.WriteLine($"[SPNATIVE KILLFEED] color override failed type={ex.GetType().Name} message={ex.Message}");
                }
                catch { }
            }
        }
    }

    [HarmonyPatch(typeof(BattleEndLogic), "MissionEnded")]
    static class SuppressSpNativeClientBattleEndLogicPatch
    {
        static readonly System.Reflection.FieldInfo IsEnemySideDepletedField =
            AccessTools.Field(typeof(BattleEndLogic), "_isEnemySideDepleted");
        static readonly System.Reflection.FieldInfo IsEnemyDefenderPulledBackField =
            AccessTools.Field(typeof(BattleEndLogic), "_isEnemyDefenderPulledBack");
        static readonly System.Reflection.FieldInfo IsEnemySideRetreatingField =
            AccessTools.Field(typeof(BattleEndLogic), "_isEnemySideRetreating");
        static readonly System.Reflection.FieldInfo IsPlayerSideRetreatingField =
            AccessTools.Field(typeof(BattleEndLogic), "_isPlayerSideRetreating");
        static readonly System.Reflection.FieldInfo IsPlayerSideDepletedField =
            AccessTools.Field(typeof(BattleEndLogic), "_isPlayerSideDepleted");
        static System.DateTime _nextTerminalLogUtc = System.DateTime.MinValue;
        static System.DateTime _nextPollLogUtc = System.DateTime.MinValue;

        /// <summary>
        /// When client mission-end callbacks are suppressed, the native MissionEnded never runs:
        /// missionResult is nulled and false is returned on every call. The flag check below only
        /// decides whether to latch the end wait and which throttled log line to write.
        /// </summary>
        static bool Prefix(BattleEndLogic __instance, ref MissionResult missionResult, ref bool __result)
        {
            if (!SpNativeBattleBehavior.ShouldSuppressClientMissionEndCallbacks())
                return true;

            missionResult = null;
            __result = false;
            // Every suppressed call is counted by the spawn binder, terminal or not.
            AgentSpawnBinder.Reset();

            string flags;
            // A terminal result latches the end wait with the session state and mission time, or
            // -1 when there is no current mission.
            if (IsNativeBattleEndTerminal(__instance, out flags))
            {
                SpNativeEndWaitGate.LatchEndWait(CoopSession.InSpNativeBattle, CoopSession.IsClient,
                    CoopSession.IsSpectator, CoopSession.SpNativeBattleId, Mission.Current?.CurrentTime ?? -1f);
                // Terminal and non-terminal calls use separate 5-second log throttles, so frequent
                // polls don't hide the terminal line.
                if (System.DateTime.UtcNow >= _nextTerminalLogUtc)
                {
                    DiagnosticLog2.WriteLine("[CLIENT SPNATIVE END] suppressing terminal BattleEndLogic.MissionEnded; BT owns host-authored result/end flags=" + flags);
                    _nextTerminalLogUtc = System.DateTime.UtcNow.AddSeconds(5);
                }
                return false;
            }

            if (System.DateTime.UtcNow >= _nextPollLogUtc)
            {
                DiagnosticLog2.WriteLine("[CLIENT SPNATIVE END] suppressing non-terminal BattleEndLogic.MissionEnded poll; live packet gate remains open flags=" + flags);
                _nextPollLogUtc = System.DateTime.UtcNow.AddSeconds(5);
            }
            return false;
        }

        /// <summary>
        /// Reads five private BattleEndLogic bools and passes them to SpNativeEndWaitGate.AnyFlag.
        /// A null instance, a missing field or a reflection error gives false, with a summary
        /// explaining why.
        /// </summary>
        static bool IsNativeBattleEndTerminal(BattleEndLogic battleEndLogic, out string flagSummary)
        {
            if (battleEndLogic == null)
            {
                flagSummary = "battleEndLogic=null";
                return false;
            }

            if (IsEnemySideDepletedField == null || IsEnemyDefenderPulledBackField == null ||
                IsEnemySideRetreatingField == null || IsPlayerSideRetreatingField == null ||
                IsPlayerSideDepletedField == null)
            {
                flagSummary = $"reflection-missing enemyDepleted={IsEnemySideDepletedField != null} " +
                              $"enemyDefenderPulledBack={IsEnemyDefenderPulledBackField != null} " +
                              $"enemyRetreating={IsEnemySideRetreatingField != null} " +
                              $"playerRetreating={IsPlayerSideRetreatingField != null} " +
                              $"playerDepleted={IsPlayerSideDepletedField != null}";
                return false;
            }

            try
            {
                bool enemyDepleted = ReadBool(IsEnemySideDepletedField, battleEndLogic);
                bool enemyDefenderPulledBack = ReadBool(IsEnemyDefenderPulledBackField, battleEndLogic);
                bool enemyRetreating = ReadBool(IsEnemySideRetreatingField, battleEndLogic);
                bool playerRetreating = ReadBool(IsPlayerSideRetreatingField, battleEndLogic);
                bool playerDepleted = ReadBool(IsPlayerSideDepletedField, battleEndLogic);
                flagSummary = $"enemyDepleted={enemyDepleted} " +
                              $"enemyDefenderPulledBack={enemyDefenderPulledBack} " +
                              $"enemyRetreating={enemyRetreating} " +
                              $"playerRetreating={playerRetreating} " +
                              $"playerDepleted={playerDepleted}";
                return SpNativeEndWaitGate.AnyFlag(enemyDepleted, enemyDefenderPulledBack,
                    enemyRetreating, playerRetreating, playerDepleted);
            }
            catch (Exception ex)
            {
                flagSummary = "reflection-error type=" + ex.GetType().Name + " message=" + ex.Message;
                return false;
            }
        }

        static bool ReadBool(System.Reflection.FieldInfo field, BattleEndLogic battleEndLogic)
        {
            // A null or non-bool value reads as false.
            return field.GetValue(battleEndLogic) is bool value && value;
        }
    }

    [HarmonyPatch(typeof(CampaignSiegeStateHandler), "OnEndMission")]
    static class SuppressSpNativeClientCampaignSiegeStateEndPatch
    {
        static System.DateTime _nextLogUtc = System.DateTime.MinValue;

        /// <summary>
        /// Clients and spectators in an SP-native battle skip the native siege-state end handling;
        /// hosts and peers run it as usual.
        /// </summary>
        static bool Prefix()
        {
            if (!CoopSession.InSpNativeBattle || (!CoopSession.IsClient && !CoopSession.IsSpectator))
                return true;

            if (System.DateTime.UtcNow >= _nextLogUtc)
            {
                DiagnosticLog2.WriteLine("[CLIENT SPNATIVE END] suppressed native CampaignSiegeStateHandler.OnEndMission; host owns siege state");
                _nextLogUtc = System.DateTime.UtcNow.AddSeconds(5);
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(UsableMachine), "OnMissionEnded")]
    static class SuppressSpNativeClientUsableMachineEndPatch
    {
        static System.DateTime _nextLogUtc = System.DateTime.MinValue;

        /// <summary>
        /// Suppressed only for clients or spectators in an SP-native battle, and only while the
        /// mission is ending and has siege-engine logic. Otherwise every machine's native handler
        /// runs. The 5-second throttle means many machines ending together log one line.
        /// </summary>
        static bool Prefix(UsableMachine __instance)
        {
            if (!CoopSession.InSpNativeBattle || (!CoopSession.IsClient && !CoopSession.IsSpectator))
                return true;

            Mission mission = Mission.Current;
            if (mission == null || !mission.MissionIsEnding ||
                mission.GetMissionBehavior<MissionSiegeEnginesLogic>() == null)
                return true;

            if (System.DateTime.UtcNow >= _nextLogUtc)
            {
                int standingPoints = __instance?.StandingPoints?.Count ?? 0;
                DiagnosticLog2.WriteLine("[CLIENT SPNATIVE END] suppressed UsableMachine.OnMissionEnded during siege mission teardown " +
                         $"machine={__instance?.GetType().Name ?? "unknown"} standingPoints={standingPoints}");
                _nextLogUtc = System.DateTime.UtcNow.AddSeconds(5);
            }
            return false;
        }
    }
}
