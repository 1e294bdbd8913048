/*
 * Builds the list of troops that spawn in a hideout battle from an exact per-party selection, in
 * place of the native full-party list. The selection is armed with SetForHost, which holds
 * separate main and ghost budgets, or with SetForClient, which holds one merged budget, and Clear
 * disarms it. A patched caller invokes TryEnqueueSelection for each party: ResolveCap picks a
 * budget copy, then the party's standing troops are added while their per-type counts stay
 * positive, plus the party's player character once. On the client, main and ghost parties share
 * one working copy per priorityTroops object, so their combined take is drawn from a single cap.
 * The remaining Harmony patches skip hideout controller callbacks on SP-native clients, keep a
 * host hideout mission running while the partner takeover is active, and report hideout mission
 * ends to HideoutResultBridge.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Diagnostics;
using HarmonyLib;
using SandBox.Missions.MissionLogics.Hideout;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;
using BannerlordTogether.Patches;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.Patches
{
    /// <summary>
    /// Carries EXACT per-party hideout troop selection across the SP-native boundary, where the native roster-derive
    /// path cannot see the user's manually chosen groups.
    ///
    /// HOST: holds TWO separate selections — the MAIN player party selection and the GHOST (follower) selection —
    /// and enqueues each under its own cap (never summed).
    /// CLIENT: holds ONE merged selection (main + ghost combined onto the client's own take) and enqueues it under
    /// that combined cap.
    ///
    /// Exact per-selection cap: we never enqueue more entries than the chosen selection
    /// admits. Main selection: at most main regular troops + 1 when the selection includes the player/hero.
    /// Ghost selection: at most ghost regular troops (no player). Client merged: at most merged regular + 1 player
    /// when the selection includes the player/hero.
    /// </summary>
    internal static class HideoutCoopSelectionRegistry
    {
        /// <summary>
        /// Off makes TryEnqueueSelection decline every party; Host and Client decide which stored
        /// budgets ResolveCap consults.
        /// </summary>
        private enum SelMode { Off, Host, Client }
        /// <summary>
        /// TroopCaps counts are decremented during enqueue, so the registry hands out copies and
        /// never the stored budget itself.
        /// </summary>
        private sealed class SelectionBudget
        {
            public SelectionBudget(Dictionary<CharacterObject, int> troopCaps, bool includesPartyPlayer, string label)
            {
                // A null selection becomes an empty budget whose RegularBudget is 0, so at most
                // the player can be enqueued from it.
                TroopCaps = troopCaps ?? new Dictionary<CharacterObject, int>();
                IncludesPartyPlayer = includesPartyPlayer;
                Label = label ?? "";
            }

            public Dictionary<CharacterObject, int> TroopCaps { get; }
            public bool IncludesPartyPlayer { get; }
            public string Label { get; }
            /// <summary>
            /// Recomputed on every read from the current counts, so after enqueue decrements it
            /// gives what is left: caps {a:3, b:2} give 5, and after two of a are taken they give
            /// 3.
            /// </summary>
            public int RegularBudget => Sum(TroopCaps);
            /// <summary>
            /// The player adds one slot on top of the regulars: caps summing to 5 with the player
            /// included give 6.
            /// </summary>
            public int TotalBudget => RegularBudget + (IncludesPartyPlayer ? 1 : 0);
            /// <summary>
            /// The new dictionary lets a copy be decremented without touching this budget's counts;
            /// the CharacterObject keys are shared.
            /// </summary>
            public SelectionBudget Copy(string label = null)
            {
                return new SelectionBudget(
                    new Dictionary<CharacterObject, int>(TroopCaps),
                    IncludesPartyPlayer,
                    label ?? Label);
            }
        }
        private static SelMode _mode = SelMode.Off;
        private static SelectionBudget _hostMainSelection;
        private static SelectionBudget _hostGhostSelection;
        private static SelectionBudget _clientMerged;
        /// <summary>
        /// Client-only copy of _clientMerged that every party enqueuing against the same
        /// priorityTroops object draws from.
        /// </summary>
        private static SelectionBudget _clientWorking;
        /// <summary>
        /// Compared by reference in ResolveCap; a different object starts a fresh working copy.
        /// </summary>
        private static object _clientWorkingKey;
        /// <summary>
        /// Throttles the enqueue log in TryEnqueueSelection to at most one line every two seconds.
        /// </summary>
        private static DateTime _nextLogUtc = DateTime.MinValue;
        public static bool Active => _mode != SelMode.Off;
        /// <summary>
        /// Overload that leaves the player out of both host budgets.
        /// </summary>
        public static void SetForHost(Dictionary<CharacterObject, int> mainSelection,
            Dictionary<CharacterObject, int> ghostSelection)
        {
            SetForHost(mainSelection, false, ghostSelection, false);
        }
        /// <summary>
        /// Replaces both host budgets and drops all client state, so the registry is switched to
        /// host mode whatever was armed before.
        /// </summary>
        public static void SetForHost(Dictionary<CharacterObject, int> mainSelection,
            bool includesMainPlayer,
            Dictionary<CharacterObject, int> ghostSelection,
            bool includesGhostPlayer)
        {
            // The constructor keeps the caller's dictionary reference as TroopCaps; only the
            // copies made in ResolveCap are ever decremented.
            _hostMainSelection = new SelectionBudget(mainSelection, includesMainPlayer, "main");
            _hostGhostSelection = new SelectionBudget(ghostSelection, includesGhostPlayer, "ghost");
            _clientMerged = null;
            _clientWorking = null;
            _clientWorkingKey = null;
            _mode = SelMode.Host;
            DiagnosticLog2.WriteLine(
                $"[HIDEOUT SELECTION BUDGET] registry armed mode=HOST " +
                $"mainTypes={mainSelection?.Count ?? 0} mainRegular={_hostMainSelection.RegularBudget} " +
                $"mainIncludesPlayer={includesMainPlayer} mainTotal={_hostMainSelection.TotalBudget} " +
                $"ghostTypes={ghostSelection?.Count ?? 0} ghostRegular={_hostGhostSelection.RegularBudget} " +
                $"ghostIncludesPlayer={includesGhostPlayer} ghostTotal={_hostGhostSelection.TotalBudget}");
        }
        /// <summary>
        /// Overload that leaves the player out of the merged budget.
        /// </summary>
        public static void SetForClient(Dictionary<CharacterObject, int> merged)
        {
            SetForClient(merged, false);
        }
        public static void SetForClient(Dictionary<CharacterObject, int> merged, bool includesPartyPlayer)
        {
            _clientMerged = new SelectionBudget(merged, includesPartyPlayer, "merged");
            // Resetting the working copy makes the next ResolveCap start from the newly armed
            // merged counts.
            _clientWorking = null;
            _clientWorkingKey = null;
            _hostMainSelection = null;
            _hostGhostSelection = null;
            _mode = SelMode.Client;
            DiagnosticLog2.WriteLine(
                $"[HIDEOUT SELECTION BUDGET] registry armed mode=CLIENT mergedTypes={merged?.Count ?? 0} " +
                $"mergedRegular={_clientMerged.RegularBudget} includesPartyPlayer={includesPartyPlayer} " +
                $"mergedTotalPerParty={_clientMerged.TotalBudget}");
        }
        /// <summary>
        /// Nulls every budget and returns to Off mode; wasActive only keeps a repeat call from
        /// logging again.
        /// </summary>
        public static void Clear()
        {
            bool wasActive = _mode != SelMode.Off
                             || _hostMainSelection != null
                             || _hostGhostSelection != null
                             || _clientMerged != null;
            _mode = SelMode.Off;
            _hostMainSelection = null;
            _hostGhostSelection = null;
            _clientMerged = null;
            _clientWorking = null;
            _clientWorkingKey = null;
            if (wasActive)
                DiagnosticLog2.WriteLine("[HIDEOUT SELECTION] registry cleared");
        }
        /// <summary>
        /// In host mode every call returns a fresh copy, so each call for the main or ghost party
        /// starts from its full cap. In client mode, main and ghost parties share one working copy.
        /// Any other party, or a null party, gets null, and the caller then runs the native path.
        /// </summary>
        private static SelectionBudget ResolveCap(MapEventParty battleParty, object priorityTroopsKey)
        {
            PartyBase party = battleParty?.Party;
            if (party == null)
                return null;
            if (_mode == SelMode.Host)
            {
                if (party == PartyBase.MainParty)
                    return _hostMainSelection?.Copy("main");
                if (IsGhost(party))
                    return _hostGhostSelection?.Copy("ghost");
                return null;
            }
            if (_mode == SelMode.Client)
            {
                if (_clientMerged == null)
                    return null;
                if (party != PartyBase.MainParty && !IsGhost(party))
                    return null;
                // Trace: the first call with roster R finds the key null, copies merged cap {a:5}
                // and stores R. The main party takes 3, and the ghost party's call with the same R
                // gets the same copy with 2 left. A call with a new roster R2 starts over from 5.
                if (!ReferenceEquals(priorityTroopsKey, _clientWorkingKey) || _clientWorking == null)
                {
                    _clientWorking = _clientMerged.Copy("merged");
                    _clientWorkingKey = priorityTroopsKey;
                }
                return _clientWorking;
            }
            return null;
        }
        /// <summary>
        /// A party counts as ghost only when its mobile party's string id is listed in
        /// CoopSession.GhostPartyIds; parties with no mobile party or an empty id never do.
        /// </summary>
        private static bool IsGhost(PartyBase party)
        {
            string id = party?.MobileParty?.StringId;
            return !string.IsNullOrEmpty(id) && CoopSession.GhostPartyIds.Contains(id);
        }
        private static int Sum(Dictionary<CharacterObject, int> d)
        {
            if (d == null)
                return 0;
            int s = 0;
            foreach (KeyValuePair<CharacterObject, int> kv in d)
                s += kv.Value;
            return s;
        }
        /// <summary>
        /// Returns null in client mode, before arming and after Clear, because those paths null the
        /// host ghost budget.
        /// </summary>
        public static Dictionary<CharacterObject, int> GetGhostSelectionCopy()
        {
            if (_hostGhostSelection != null)
                return new Dictionary<CharacterObject, int>(_hostGhostSelection.TroopCaps);
            return null;
        }
        public static Dictionary<CharacterObject, int> FromRoster(TroopRoster roster)
        {
            return FromRoster(roster, out _);
        }
        /// <summary>
        /// Counts only healthy men (Number minus WoundedNumber): an element of 10 with 3 wounded
        /// adds 7. Repeated elements for one character are summed. The player character is never
        /// counted and only sets includesPlayerHero; a null roster or list yields an empty
        /// selection.
        /// </summary>
        public static Dictionary<CharacterObject, int> FromRoster(TroopRoster roster, out bool includesPlayerHero)
        {
            includesPlayerHero = false;
            var d = new Dictionary<CharacterObject, int>();
            if (roster == null)
                return d;
            var list = roster.GetTroopRoster();
            if (list == null)
                return d;
            foreach (TroopRosterElement e in list)
            {
                if (e.Character == null)
                    continue;
                int alive = e.Number - e.WoundedNumber;
                if (alive <= 0)
                    continue;
                if (e.Character.IsPlayerCharacter)
                {
                    includesPlayerHero = true;
                    continue;
                }
                // When the character is absent, TryGetValue leaves cur at 0, so the first element
                // simply sets the count.
                d.TryGetValue(e.Character, out int cur);
                d[e.Character] = cur + alive;
            }
            return d;
        }
        /// <summary>Fills the priority list with this party's exact selection. Returns
        /// true when this selection's cap was applied (caller should then skip orig). Returns
        /// false when this party isn't part of the selection (caller should run orig normally).
        /// </summary>
        public static bool TryEnqueueSelection(
            MapEventParty battleParty,
            FlattenedTroopRoster priorityTroops,
            List<ValueTuple<FlattenedTroopRosterElement, MapEventParty, float>> priorityList)
        {
            // Returning false leaves the caller to build the native full-party list.
            if (!Active || battleParty == null || priorityList == null)
                return false;
            // Only the SP-native battle engages the budget.
            if (!CoopSession.InSpNativeBattle)
                return false;
            // priorityTroops is used only as the client's working-copy key; its contents are not
            // read here.
            SelectionBudget budget = ResolveCap(battleParty, priorityTroops);
            if (budget == null)
                return false;
            int playerCap = budget.IncludesPartyPlayer ? 1 : 0;
            int enqueued = 0;
            int enqueuedPlayer = 0;
            int enqueuedRegs = 0;
            bool playerEnqueued = false;
            // Wounded, routed and killed members are skipped before any count is spent, so they
            // never consume budget.
            foreach (FlattenedTroopRosterElement runtimeMember in battleParty.Troops)
            {
                if (runtimeMember.IsWounded || runtimeMember.IsRouted || runtimeMember.IsKilled)
                    continue;
                CharacterObject ch = runtimeMember.Troop;
                if (ch == null)
                    continue;
                // The first matching player character is added at float.MaxValue, a priority that
                // no regular's level-based value can reach.
                if ((playerCap > 0) && !playerEnqueued && IsPartyPlayerCharacter(ch, battleParty.Party))
                {
                    priorityList.Add(new ValueTuple<FlattenedTroopRosterElement, MapEventParty, float>(runtimeMember, battleParty, float.MaxValue));
                    enqueuedPlayer++;
                    enqueued++;
                    playerEnqueued = true;
                    continue;
                }
                // Extra player entries, or the player when the budget excludes it, are dropped and
                // never counted as regulars.
                if (IsPartyPlayerCharacter(ch, battleParty.Party))
                    continue;
                // Characters missing from the selection, or whose count has reached 0, are left
                // out; this is what restricts the list to the chosen groups.
                if (!budget.TroopCaps.TryGetValue(ch, out int remaining) || remaining <= 0)
                    continue;
                budget.TroopCaps[ch] = remaining - 1;
                // Heroes rank above plain troops: a level 20 hero gets 2020, while a level 26
                // regular troop gets 26.
                float priority = ch.IsHero ? 2000 + ch.Level : ch.Level;
                priorityList.Add(new ValueTuple<FlattenedTroopRosterElement, MapEventParty, float>(runtimeMember, battleParty, priority));
                enqueuedRegs++;
                enqueued++;
            }
            if (DateTime.UtcNow >= _nextLogUtc)
            {
                string label = CoopSession.IsHost ? "HOST"
                    : (CoopSession.IsClient ? "CLIENT" : "PEER");
                string pid = battleParty.Party?.MobileParty?.StringId ?? "non-mobile";
                // The player is reported as unmet only when the budget included it but no matching
                // member was found.
                string unmetSummary = BuildUnmetSummary(budget, playerCap > 0 && !playerEnqueued);
                DiagnosticLog2.WriteLine(
                    $"[{label} HIDEOUT SELECTION BUDGET] enqueue party='{pid}' kind={budget.Label} " +
                    $"capTotal={budget.TotalBudget} playerBudget={(budget.IncludesPartyPlayer ? 1 : 0)} " +
                    $"enqueuedPlayer={enqueuedPlayer} enqueuedRegulars={enqueuedRegs} enqueuedTotal={enqueued} " +
                    $"overBudget={(enqueued > budget.TotalBudget ? 1 : 0)} " +
                    $"unmetCaps={unmetSummary} " +
                    $"(exact menu selection; replacing full-party priority list)");
                _nextLogUtc = DateTime.UtcNow.AddMilliseconds(2000);
            }
            // True is returned even if nothing was enqueued, so the caller still treats the
            // selection as applied for this party.
            return true;
        }
        /// <summary>
        /// For the main party the player is the player character. For a ghost party it is a hero
        /// whose own or HeroObject string id equals CoopSession.GhostHeroStringId. Parties of any
        /// other kind have no player here.
        /// </summary>
        private static bool IsPartyPlayerCharacter(CharacterObject ch, PartyBase party)
        {
            if (ch == null)
                return false;
            if (party == PartyBase.MainParty)
                return ch.IsPlayerCharacter;
            if (!IsGhost(party))
                return false;
            string mainHero = CoopSession.GhostHeroStringId;
            if (!ch.IsHero || string.IsNullOrEmpty(mainHero))
                return false;
            if (string.Equals(ch.StringId, mainHero, StringComparison.Ordinal))
                return true;
            MBObjectBase source = ch.HeroObject;
            return string.Equals(source?.StringId, mainHero, StringComparison.Ordinal);
        }
        /// <summary>
        /// Lists leftover positive counts as id:count, with player:1 first when flagged. Once six
        /// entries are present, "..." is appended and the loop stops. Returns "none" when nothing
        /// is left.
        /// </summary>
        private static string BuildUnmetSummary(SelectionBudget budget, bool missingPlayer)
        {
            if (budget == null)
                return "none";
            var parts = new List<string>();
            if (missingPlayer)
                parts.Add("player:1");
            foreach (KeyValuePair<CharacterObject, int> kv in budget.TroopCaps)
            {
                if (kv.Value <= 0)
                    continue;
                string id = kv.Key?.StringId ?? "unknown";
                parts.Add($"{id}:{kv.Value}");
                if (parts.Count >= 6)
                {
                    parts.Add("...");
                    break;
                }
            }
            return parts.Count == 0 ? "none" : string.Join(",", parts);
        }
    }
    /// <summary>
    /// On SP-native clients the native handler never runs; each skip is recorded instead.
    /// </summary>
    [HarmonyPatch(typeof(HideoutMissionController), "OnAgentRemoved")]
    internal static class HideoutMissionControllerOnAgentRemovedFollowerSuppress
    {
        /// <summary>
        /// Returning false from a Harmony prefix skips the original method; true lets it run.
        /// </summary>
        private static bool Prefix()
        {
            if (CoopSession.IsClient && CoopSession.InSpNativeBattle)
            {
                BannerlordTogether.SpNativeBattle.HideoutStageSyncBehavior.RecordFollowerSuppression();
                return false;
            }
            return true;
        }
    }
    [HarmonyPatch(typeof(HideoutAmbushMissionController), "OnAgentRemoved")]
    internal static class HideoutAmbushMissionControllerOnAgentRemovedFollowerSuppress
    {
        private static bool Prefix()
        {
            if (CoopSession.IsClient && CoopSession.InSpNativeBattle)
            {
                BannerlordTogether.SpNativeBattle.HideoutStageSyncBehavior.RecordFollowerSuppression();
                return false;
            }
            return true;
        }
    }
    /// <summary>
    /// The same client-side skip applied to alarm state changes in the assault controller.
    /// </summary>
    [HarmonyPatch(typeof(HideoutMissionController), "OnAgentAlarmedStateChanged")]
    internal static class HideoutMissionControllerOnAgentAlarmedStateChangedFollowerSuppress
    {
        private static bool Prefix()
        {
            if (CoopSession.IsClient && CoopSession.InSpNativeBattle)
            {
                BannerlordTogether.SpNativeBattle.HideoutStageSyncBehavior.RecordFollowerSuppression();
                return false;
            }
            return true;
        }
    }
    [HarmonyPatch]
    internal static class HideoutMissionControllerCheckBattleResolvedFollowerSuppress
    {
        private static DateTime _nextLogUtc = DateTime.MinValue;

        /// <summary>
        /// Resolves the target by name through AccessTools rather than through the attribute.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(HideoutMissionController), "CheckBattleResolved");
        }
        /// <summary>
        /// Only non-spectator clients in an SP-native battle with host-authoritative hideout
        /// bandits are affected. Of those, only a regular assault mission is: it must have the
        /// assault controller and no ambush controller.
        /// </summary>
        private static bool Prefix()
        {
            if (!CoopSession.IsClient || CoopSession.IsSpectator)
                return true;
            if (!CoopSession.InSpNativeBattle || !CoopSession.SpNativeHostAuthoritativeHideoutBandits)
                return true;
            Mission mission = Mission.Current;
            if (mission == null
                || mission.GetMissionBehavior<HideoutMissionController>() == null
                || mission.GetMissionBehavior<HideoutAmbushMissionController>() != null)
            {
                return true;
            }
            // Both the general follower-suppression counter and the assault-specific counter are
            // bumped, and the log reads the latter.
            BannerlordTogether.SpNativeBattle.HideoutStageSyncBehavior.RecordFollowerSuppression();
            BannerlordTogether.SpNativeBattle.HideoutStageSyncBehavior
                .RecordClientAssaultCheckBattleResolvedSuppression();
            if (DateTime.UtcNow >= _nextLogUtc)
            {
                DiagnosticLog2.WriteLine(
                    "[CLIENT HIDEOUT BOSS] suppressing regular assault HideoutMissionController.CheckBattleResolved; " +
                    $"host-authoritative hideout bandits own boss phase count={BannerlordTogether.SpNativeBattle.HideoutStageSyncBehavior.ClientAssaultCheckBattleResolvedSuppressions} " +
                    $"battleId={CoopSession.SpNativeBattleId}");
                // The suppression log is throttled to one line every five seconds.
                _nextLogUtc = DateTime.UtcNow.AddSeconds(5);
            }
            return false;
        }
    }
    /// <summary>
    /// On the SP-native host, keeps a hideout mission from finalizing as a defeat when the host's hero is dead
    /// while the AI partner takeover is still active, so the partner can carry on the assault.
    /// Vanilla finalization is unchanged when these conditions don't hold.
    /// </summary>
    [HarmonyPatch(typeof(BattleEndLogic), "MissionEnded")]
    internal static class BattleEndLogicKeepAliveInCoopHideoutsPatch
    {
        /// <summary>
        /// In a postfix, __result true means vanilla chose to end the mission; nulling
        /// missionResult and setting __result false reverses that choice, so the mission keeps
        /// ticking.
        /// </summary>
        private static void Postfix(ref MissionResult missionResult, ref bool __result)
        {
            // Only intervene when the vanilla code decided to finalize the mission.
            if (!__result)
                return;
            if (missionResult == null)
                return;
            // Stand down on peers that aren't in an SP-native battle.
            if (!CoopSession.InSpNativeBattle)
                return;
            // SP-native host only.
            if (!CoopSession.IsHost)
                return;
            // Only intervene when the player has been defeated.
            // Player Victory paths should finalize normally.
            if (!missionResult.PlayerDefeated)
                return;
            // Only intervene on hideout missions (HideoutMissionController or HideoutAmbushMissionController
            // bound to the current mission).
            if (!IsHideoutMission())
                return;
            // Confirm host hero is actually dead. If host is alive, let vanilla proceed.
            Mission mission = Mission.Current;
            if (mission == null)
                return;
            if (!IsLocalHostHeroDead(mission))
                return;
            // Confirm the AI partner takeover is still active -- otherwise the AI partner has nothing
            // to drive and forcing the keep-alive would just keep the mission running indefinitely.
            if (!TestCommands.CoopPartnerState.IsTakeoverActive())
                return;
            // Override MissionEnded: return false and clear missionResult. Mission keeps ticking; AI partner drives
            // the assault.
            missionResult = null;
            // Both refs must be changed together so the caller sees a mission that neither ended
            // nor produced a result.
            __result = false;
            DiagnosticLog2.WriteLine(
                "[HIDEOUT KEEP-ALIVE] BattleEndLogic.MissionEnded overridden on host; host hero dead, partner agent alive");
        }
        /// <summary>
        /// Resolves as dead when MainHero is null or no agent carries that hero. Resolves as alive
        /// when the mission or agent list is missing, or when any exception is thrown, so vanilla
        /// finalization proceeds. The first agent whose HeroObject is the hero decides through
        /// IsActive.
        /// </summary>
        private static bool IsLocalHostHeroDead(Mission mission)
        {
            try
            {
                Hero hero = Hero.MainHero;
                if (hero == null)
                    return true;
                if (mission == null)
                    return false;
                // Walk the mission agents and look for one whose Character.HeroObject is the host hero.
                // Either the agent is gone or the agent IsActive() == false -- both are considered
                // "local host hero dead".
                var agents = mission.Agents;
                if (agents == null)
                    return false;
                foreach (Agent agent in agents)
                {
                    CharacterObject co = agent?.Character as CharacterObject;
                    if (co == null)
                        continue;
                    if (!ReferenceEquals(co.HeroObject, hero))
                        continue;
                    return !agent.IsActive();
                }
                // No agent matching the host hero -- treat as dead.
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Either controller type marks a hideout mission; the ambush variant counts too.
        /// </summary>
        private static bool IsHideoutMission()
        {
            Mission mission = Mission.Current;
            if (mission == null)
                return false;
            return mission.GetMissionBehavior<HideoutMissionController>() != null
                   || mission.GetMissionBehavior<HideoutAmbushMissionController>() != null;
        }
    }
    /// <summary>
    /// Hands the end of a hideout mission to <c>HideoutResultBridge</c> so the host stays the authority
    /// for the campaign-side hideout result.
    /// </summary>
    [HarmonyPatch(typeof(HideoutMissionController), "OnEndMission")]
    internal static class HideoutMissionControllerOnEndMissionAuthorityBroadcast
    {
        /// <summary>
        /// The label tells the bridge which controller type ended the mission.
        /// </summary>
        private static void Postfix()
        {
            HideoutResultBridge.OnHostEndedHideoutMission("HideoutMissionController");
        }
    }
    [HarmonyPatch(typeof(HideoutAmbushMissionController), "OnEndMission")]
    internal static class HideoutAmbushMissionControllerOnEndMissionAuthorityBroadcast
    {
        private static void Postfix()
        {
            HideoutResultBridge.OnHostEndedHideoutMission("HideoutAmbushMissionController");
        }
    }
}
