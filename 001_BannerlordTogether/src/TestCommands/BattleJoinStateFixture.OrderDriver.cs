/*
 * Drives in-battle and post-battle steps for a battle-join fixture. It closes inventory,
 * party-loot, scoreboard and menu screens, issues random formation orders, runs a host-side enemy
 * kill probe, and stages and checks a client reward hand-off through the party loot screen. Each
 * entry point reports through an OperationStatus out value and an error string, returning false on
 * failure and true for success or a deliberate no-op. The random order driver keeps static state
 * (driverArmed, driverSecondsLeft, accumulatedTime, itemCount, driverRandom) that ArmOrderDriver
 * sets and PulseOrderDriver counts down each tick before calling TryApplyRandomOrder. The reward
 * pair also shares fields: VerifyRewardReconciliation refuses to run until
 * StartRewardReconciliationFixture has set fixtureLoaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BannerlordTogether;
using BannerlordTogether.SpNativeBattle;
using Diagnostics;
using HarmonyLib;
using Spectating;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TestCommands
{
    internal static partial class BattleJoinStateFixture
    {
        /// <summary>
        /// Closes the native inventory or party-loot screen as if Done were pressed, then re-reads
        /// the active state to confirm it really left. Returns false with a reason in error when
        /// nothing closable is active, the party screen is not in loot mode, or the close throws.
        /// </summary>
        private static bool TryCloseActiveStateScreen(out OperationStatus observed, out string error)
        {
            // observed starts as the unavailable result so it always holds a value; every path
            // below then overwrites it with a 0 or 1 result.
            observed = BuildUnavailableResult("");
            error = "";
            var state = GameStateManager.Current?.ActiveState;
            if (state is InventoryState)
            {
                try { Helpers.InventoryScreenHelper.CloseScreen(false); }
                catch (Exception ex)
                {
                    error = "InventoryScreenHelper.CloseScreen failed: " + ex.GetBaseException().Message;
                    observed = BuildIntResult(0, error);
                    return false;
                }
                // The active state is read again after CloseScreen, because the call can return
                // without throwing while the inventory state stays on top; success is claimed only
                // once the state has really changed.
                bool closed = !(GameStateManager.Current?.ActiveState is InventoryState);
                var post = "closed=" + (closed ? "1" : "0") + " " + "state=" + (GameStateManager.Current?.ActiveState?.GetType().Name ?? "none");
                if (!closed)
                {
                    error = "inventory loot screen remained active after Done; " + post;
                    observed = BuildIntResult(0, post);
                    return false;
                }
                observed = BuildIntResult(1, post);
                return true;
            }

            // Any other state is rejected before the mode check, including none when there is no
            // current game state manager.
            PartyState party = state as PartyState;
            if (party == null)
            {
                var stateName = state?.GetType().Name ?? "none";
                error = "active state is not InventoryState or PartyState; state=" + stateName;
                observed = BuildIntResult(0, error);
                return false;
            }

            // Only the loot mode of the party screen is closed here; any other party screen mode
            // is reported as an error and left open.
            if (party.PartyScreenMode != Helpers.PartyScreenHelper.PartyScreenMode.Loot)
            {
                error = string.Format("active party screen is not loot mode; mode={0}", party.PartyScreenMode);
                observed = BuildIntResult(0, error);
                return false;
            }

            try { Helpers.PartyScreenHelper.CloseScreen(false, false); }
            catch (Exception ex)
            {
                error = "PartyScreenHelper.CloseScreen failed: " + ex.GetBaseException().Message;
                observed = BuildIntResult(0, error);
                return false;
            }

            // As with inventory, success needs no PartyState on top afterwards; the detail records
            // what replaced it, as "closed=1 state=" plus the new state's type name.
            bool stillOpen = GameStateManager.Current?.ActiveState is PartyState;
            var str = "closed=" + (stillOpen ? "0" : "1") + " " + "state=" + (GameStateManager.Current?.ActiveState?.GetType().Name ?? "none");
            if (stillOpen)
            {
                error = "party loot screen remained active after Done; " + str;
                observed = BuildIntResult(0, str);
                return false;
            }

            observed = BuildIntResult(1, str);
            return true;
        }

        /// <summary>
        /// Tries a fixed precedence of ways out of the post-battle flow and stops at the first that
        /// works: a visible scoreboard, an inventory screen, a party screen in any mode, then a
        /// list of menu options. Unlike TryCloseActiveStateScreen, it does not re-read the state to
        /// confirm the close; the detail only records what is active afterwards.
        /// </summary>
        private static bool TryCloseAnyPostBattleScreen(out OperationStatus observed, out string error)
        {
            observed = BuildUnavailableResult("");
            error = "";
            string scoreboardDetail;
            if (TryQuitVisibleScoreboard(out scoreboardDetail, out error))
            {
                observed = BuildIntResult(1, "scoreboard:" + scoreboardDetail);
                return true;
            }

            // A false return with an empty error means there was no scoreboard to quit, so the
            // search goes on. A non-empty error means quitting was tried and failed, which ends
            // the search.
            if (!string.IsNullOrWhiteSpace(error))
            {
                observed = BuildIntResult(0, error);
                return false;
            }

            var state = GameStateManager.Current?.ActiveState;
            if (state is InventoryState)
            {
                try
                {
                    Helpers.InventoryScreenHelper.CloseScreen(false);
                    observed = BuildIntResult(1, "inventory-closed state=" + (GameStateManager.Current?.ActiveState?.GetType().Name ?? "none"));
                    return true;
                }
                catch (Exception ex)
                {
                    error = "InventoryScreenHelper.CloseScreen failed: " + ex.GetBaseException().Message;
                    observed = BuildIntResult(0, error);
                    return false;
                }
            }

            // Every party screen mode is closed here, not only loot.
            PartyState partyState = state as PartyState;
            if (partyState != null)
            {
                try
                {
                    Helpers.PartyScreenHelper.CloseScreen(false, false);
                    observed = BuildIntResult(1, string.Format("party-screen-closed mode={0} ", partyState.PartyScreenMode) + "state=" + (GameStateManager.Current?.ActiveState?.GetType().Name ?? "none"));
                    return true;
                }
                catch (Exception ex)
                {
                    error = "PartyScreenHelper.CloseScreen failed: " + ex.GetBaseException().Message;
                    observed = BuildIntResult(0, error);
                    return false;
                }
            }

            // Options are tried in this order and the first one the current menu accepts wins. An
            // option that is absent just returns false and the next is tried, but an exception on
            // any option aborts the whole search.
            string[] ids = { "capture_the_enemy", "leave", "taken_prisoner_continue", "mno_sneak_caught_surrender", "cheat_continue" };
            foreach (string id in ids)
            {
                try
                {
                    if (SpNativeBattleBehavior.TryInvokeCurrentMenuOptionById(id, out var menuDetail))
                    {
                        observed = BuildIntResult(1, "menu-option=" + id + ";" + menuDetail);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    error = id + " invoke failed: " + ex.GetBaseException().Message;
                    observed = BuildIntResult(0, error);
                    return false;
                }
            }

            // When nothing above applied, a running mission means the battle is not over, so this
            // counts as a failure rather than a no-op.
            if (Mission.Current != null)
            {
                error = string.Format("mission still active mode={0} scene={1}", Mission.Current.Mode, Mission.Current.SceneName ?? "");
                observed = BuildIntResult(0, error);
                return false;
            }

            // With no mission and nothing to close, success is reported with the active state and
            // the current menu id for the log.
            observed = BuildIntResult(1, "no-post-battle-screen state=" + (state?.GetType().Name ?? "none") + " menu=" + (Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none"));
            return true;
        }

        /// <summary>
        /// Applies one parsed order to the local player's formations. Cases where no order can be
        /// given (no SP-native battle, spectator, deployment, no team, controller or owner) return
        /// true as logged no-ops. Only a malformed payload or an exception returns false. The
        /// controller's formation selection is borrowed for the order and put back in the finally
        /// block.
        /// </summary>
        private static bool TryApplyRandomOrder(string orderPayload, out OperationStatus observed, out string error)
        {
            observed = BuildUnavailableResult("");
            error = "";
            if (!CoopSession.InSpNativeBattle || Mission.Current == null)
            {
                observed = BuildIntResult(1, "no-op mission-ended-or-not-spnative");
                return true;
            }

            if (CoopSession.IsSpectator)
            {
                observed = BuildIntResult(1, "no-op spectator-no-command-authority");
                return true;
            }

            Mission mission = Mission.Current;
            if (mission.Mode == MissionMode.Deployment)
            {
                observed = BuildIntResult(1, "no-op deployment");
                return true;
            }

            Team playerTeam = mission.PlayerTeam;
            OrderController playerOrderController = playerTeam?.PlayerOrderController;
            if (playerTeam == null || playerOrderController == null)
            {
                observed = BuildIntResult(1, string.Format("no-op missing-team-or-controller team={0} controller={1}", playerTeam != null ? 1 : 0, playerOrderController != null ? 1 : 0));
                return true;
            }

            OrderType type;
            int? formationIndex;
            string parseError;
            if (!TryParseOrderPayload(orderPayload, out type, out formationIndex, out parseError))
            {
                error = parseError;
                observed = BuildIntResult(0, parseError);
                return false;
            }

            // The controller's own owner is preferred and the main agent is the fallback. The
            // fallback is assigned to the controller only when it had none, and the finally block
            // does not undo that assignment.
            Agent owner = playerOrderController.Owner ?? mission.MainAgent;
            if (owner == null)
            {
                observed = BuildIntResult(1, "no-op missing-order-owner");
                return true;
            }

            // Snapshot of the current selection, taken before anything changes so the finally
            // block can restore it. ToList makes a separate list, so clearing the controller's
            // selection does not empty the snapshot.
            List<Formation> selectedBefore = playerOrderController.SelectedFormations?.ToList() ?? new List<Formation>();
            try
            {
                if (playerOrderController.Owner == null)
                {
                    playerOrderController.Owner = owner;
                }
                // Starts from an empty selection so the order reaches only the formations chosen
                // here.
                playerOrderController.ClearSelectedFormations();

                List<Formation> selected = new List<Formation>();
                if (formationIndex.HasValue)
                {
                    // A requested index picks that one formation if it exists, holds units and is
                    // selectable. Otherwise selected stays empty and the fallback below applies.
                    Formation selectedFormation = FindFormationByIndex(playerTeam, formationIndex.Value);
                    if (selectedFormation != null &&
                        IsValidFormationIndex((int)selectedFormation.FormationIndex) &&
                        TrySelectFormation(playerOrderController, selectedFormation))
                    {
                        selected.Add(selectedFormation);
                    }
                }
                else
                {
                    // With no index ("all"), every formation the enumerator yields is tried.
                    // Formations that are only listening are yielded, but TrySelectFormation
                    // rejects them because it requires selectability.
                    foreach (Formation formation in EnumerateSelectableFormations(playerTeam, playerOrderController))
                    {
                        if (TrySelectFormation(playerOrderController, formation))
                        {
                            selected.Add(formation);
                        }
                    }
                }

                // Fallback: if nothing was selected, for example formation=3 was requested but
                // formation 3 is empty, the first selectable formation takes the order instead,
                // and only that one.
                if (selected.Count == 0)
                {
                    foreach (Formation formation in EnumerateSelectableFormations(playerTeam, playerOrderController))
                    {
                        if (TrySelectFormation(playerOrderController, formation))
                        {
                            selected.Add(formation);
                            break;
                        }
                    }
                }

                // Having no selectable formation at all is a successful no-op, e.g. "no-op
                // no-selectable-local-formations order=HoldFire requested=3".
                if (selected.Count == 0)
                {
                    string format = "no-op no-selectable-local-formations order={0} requested={1}";
                    object orderValue = type;
                    string requested = formationIndex.HasValue
                        ? formationIndex.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)
                        : null;
                    observed = BuildIntResult(1, string.Format(format, orderValue, requested ?? "all"));
                    return true;
                }

                // SetOrder acts on the formations selected above. The payload then lists the role,
                // the order, the requested index and the indices actually selected, e.g.
                // "role=client;order=Charge;requested=all;selected=0,2;battleId=...;mode=Battle".
                playerOrderController.SetOrder(type);
                string payload = "role=" +
                    (CoopSession.IsHost ? "host" : CoopSession.IsClient ? "client" : "solo") +
                    ";" +
                    string.Format("order={0};requested={1};",
                        type,
                        formationIndex.HasValue ? formationIndex.GetValueOrDefault().ToString(CultureInfo.InvariantCulture) : "all") +
                    "selected=" + string.Join(",", selected.Select(formation => ((int)formation.FormationIndex).ToString(CultureInfo.InvariantCulture)).ToArray()) +
                    ";" +
                    string.Format("battleId={0};mode={1}", CoopSession.SpNativeBattleId ?? "", mission.Mode);
                DiagnosticLog2.WriteLine("[BT TEST] SP-native random battle order issued: " + payload);
                observed = BuildIntResult(1, payload);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                observed = BuildIntResult(0, ex.GetType().Name + ":" + error);
                return false;
            }
            finally
            {
                try
                {
                    // The temporary selection is cleared, and each snapshot formation that still
                    // has units is selected again through TrySelectFormation, so it must also
                    // still be selectable. A failed restore is only logged and never changes the
                    // result already returned.
                    playerOrderController.ClearSelectedFormations();
                    foreach (Formation formation in selectedBefore)
                    {
                        if (formation != null && formation.CountOfUnits > 0)
                        {
                            TrySelectFormation(playerOrderController, formation);
                        }
                    }
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.WriteLine("[BT TEST] SP-native random battle order selection restore failed: " + ex.GetBaseException().Message);
                }
            }
        }

        /// <summary>
        /// Host-only debug kill: calls the mission's kill cheat up to `killCount` times (at least
        /// once) and compares active enemy and friendly counts before and after. It fails if fewer
        /// kills happened than requested; observed still carries the achieved count.
        /// </summary>
        private static bool TryRunHostKillProbe(int killCount, out OperationStatus observed, out string error)
        {
            // Early failures below leave observed at this unavailable result; only the path past
            // the kill loop fills it with a count.
            observed = BuildUnavailableResult("");
            error = "";

            if (!CoopSession.IsHost)
            {
                error = "host cheat kill probe must run on host";
                return false;
            }

            if (!CoopSession.InSpNativeBattle)
            {
                error = "not in SP-native battle";
                return false;
            }

            Mission mission = Mission.Current;
            if (mission == null)
            {
                error = "Mission.Current is null";
                return false;
            }

            if (mission.Mode == MissionMode.Deployment)
            {
                error = "mission is still in deployment";
                return false;
            }

            // Zero or negative requests are raised to 1, so killCount=0 still kills one enemy.
            int requested = Math.Max(1, killCount);
            // Active counts taken before and after the loop go only into the log detail; they do
            // not decide success.
            int before = CountActiveAgents(mission, true);
            int friendlyBefore = CountActiveAgents(mission, false);
            int killed = 0;
            try
            {
                // The loop stops at the first call that returns false, so killed counts only
                // successful calls. Example: requested 3 and the second call returns false, so
                // killed is 1 and the method returns false with observed carrying 1.
                for (int i = 0; i < requested; i++)
                {
                    if (!mission.KillCheats(false, true, false, false))
                    {
                        break;
                    }
                    killed++;
                }
            }
            catch (Exception ex)
            {
                // An exception fails the probe with observed still unavailable, even if some kills
                // already happened.
                error = ex.GetBaseException().Message;
                DiagnosticLog2.WriteLine("[BT TEST] request_spnative_host_kill_enemy_cheat failed: " + error);
                return false;
            }

            int after = CountActiveAgents(mission, true);
            int friendlyAfter = CountActiveAgents(mission, false);
            string post = "battleId=" + CoopSession.SpNativeBattleId + ";" +
                string.Format("mode={0};", mission.Mode) +
                string.Format("requested={0};", requested) +
                string.Format("killed={0};", killed) +
                string.Format("enemyActive={0}->{1};", before, after) +
                string.Format("friendlyActive={0}->{1}", friendlyBefore, friendlyAfter);
            DiagnosticLog2.WriteLine("[BT TEST] request_spnative_host_kill_enemy_cheat " + post);
            observed = BuildIntResult(killed, post);
            // The loop bound keeps killed at or below requested, so this fails exactly when the
            // cheat stopped early.
            if (killed < requested)
            {
                error = post;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Counts agents that are active, have the CanAttack flag and belong to a valid team that
        /// is hostile (enemies true) or friendly (enemies false) to the player team. Without a
        /// player team it returns 0.
        /// </summary>
        private static int CountActiveAgents(Mission mission, bool enemies)
        {
            Team playerTeam = mission.PlayerTeam;
            if (playerTeam == null)
            {
                return 0;
            }

            int count = 0;
            foreach (Agent agent in mission.Agents)
            {
                if (agent != null && agent.IsActive() && agent.GetAgentFlags().HasAnyFlag(AgentFlag.CanAttack))
                {
                    Team team = agent.Team;
                    if (team != null && team.IsValid)
                    {
                        if (enemies ? playerTeam.IsEnemyOf(team) : playerTeam.IsFriendOf(team))
                        {
                            count++;
                        }
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Per-tick driver. `dt` is the frame time in seconds; negative values are clamped to 0. It
        /// disarms itself permanently when the battle ends. Spectator and deployment ticks pause
        /// both timers without disarming.
        /// </summary>
        internal static void PulseOrderDriver(float dt)
        {
            // Nothing runs until ArmOrderDriver has set driverArmed and the session is in test
            // mode.
            if (!driverArmed || !CoopSession.IsTestMode) return;

            Mission mission = Mission.Current;
            // Leaving SP-native battle, having no mission, or the mission reporting it ended all
            // disarm the driver; only another ArmOrderDriver call arms it again.
            if (!CoopSession.InSpNativeBattle || mission == null || mission.MissionEnded)
            {
                driverArmed = false;
                return;
            }

            if (CoopSession.IsSpectator || mission.Mode == MissionMode.Deployment) return;

            // Two countdowns share dt: driverSecondsLeft is the driver's lifetime and
            // accumulatedTime is the delay to the next pulse. Example: armed with seconds=30, the
            // first pulse fires after 5 s, and the driver expires once 30 s of unpaused ticks have
            // passed.
            driverSecondsLeft -= Math.Max(0f, dt);
            if (driverSecondsLeft <= 0f)
            {
                driverArmed = false;
                DiagnosticLog2.WriteLine("[BT TEST] SP-native random battle order driver expired");
                return;
            }

            accumulatedTime -= Math.Max(0f, dt);
            if (accumulatedTime > 0f) return;

            // The tick-count generator is created only if driverRandom is null here. It is stored
            // so later pulses continue the same sequence instead of reseeding each time.
            Random input = driverRandom ?? new Random(Environment.TickCount);
            driverRandom = input;
            string post = BuildRandomOrderPayload(input);
            OperationStatus result;
            string err;
            // A failed pulse is logged but neither disarms the driver nor skips the rescheduling
            // below, and itemCount counts failed pulses too.
            if (!TryApplyRandomOrder(post, out result, out err))
            {
                DiagnosticLog2.WriteLine("[BT TEST] SP-native random battle order driver pulse failed role=" + DescribeRole() + ";payload=" + post + ";error=" + err + ";observed=" + result.ObservedValue);
            }
            else
            {
                DiagnosticLog2.WriteLine("[BT TEST] SP-native random battle order driver pulse " +
                    string.Format("role={0};pulse={1};payload={2};observed={3}", DescribeRole(), itemCount + 1, post, result.ObservedValue));
            }
            itemCount++;
            // The next delay is drawn uniformly from 5 s up to just under 30 s; e.g. NextDouble
            // 0.4 gives 5 + 10 = 15 s. Because this draw follows the payload draws from the same
            // generator, one seed fixes the whole sequence of orders and delays.
            accumulatedTime = 5f + (float)(input.NextDouble() * 25.0);
        }

        /// <summary>
        /// Arms or disarms the random order driver from a "key=value;..." payload. enabled=0
        /// disarms, seconds sets the lifetime (default 7200, minimum 30) and seed fixes the random
        /// sequence.
        /// </summary>
        private static bool ArmOrderDriver(string payload, out OperationStatus observed, out string error)
        {
            observed = BuildUnavailableResult("");
            error = "";
            var dictionary = ParsePayload(payload);
            // Only the value "0" disarms; any other enabled value, or none, goes on to arm.
            if (dictionary.TryGetValue("enabled", out var text) && string.Equals(text, "0", StringComparison.OrdinalIgnoreCase))
            {
                driverArmed = false;
                observed = BuildIntResult(1, "disabled role=" + DescribeRole());
                return true;
            }

            float seconds = 7200f;
            // A seconds key that is present but unparsable or below 30 is an error, e.g.
            // "seconds=20" or "seconds=abc". A missing key keeps the 7200 default.
            if (dictionary.TryGetValue("seconds", out string secondsText) &&
                (!float.TryParse(secondsText, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) || seconds < 30f))
            {
                error = "invalid-seconds seconds=" + secondsText;
                observed = BuildIntResult(0, error);
                return false;
            }

            // A missing or non-integer seed falls back to the tick count, so such runs cannot be
            // repeated.
            if (!dictionary.TryGetValue("seed", out var seedText) || !int.TryParse(seedText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seed))
            {
                seed = Environment.TickCount;
            }

            // The seed is XORed with a different constant for client, host and any other role.
            // Machines given the same seed therefore draw different order sequences, while each
            // one stays repeatable. The logged seed is the mixed value.
            seed = seed ^ (CoopSession.IsClient ? 85728791 : (CoopSession.IsHost ? 294999 : 0x5010));
            driverArmed = true;
            driverSecondsLeft = seconds;
            // The first pulse waits 5 s of unpaused time, and itemCount restarts at 0 so the pulse
            // numbers in the log start at 1.
            accumulatedTime = 5f;
            itemCount = 0;
            driverRandom = new Random(seed);
            var arg = "armed role=" + DescribeRole() + ";" +
                "seconds=" + seconds.ToString("0.#", CultureInfo.InvariantCulture) + ";" + 
                string.Format("firstDelay=5;seed={0}", seed);
            DiagnosticLog2.WriteLine("[BT TEST] SP-native random battle order driver " + arg);
            observed = BuildIntResult(1, arg);
            return true;
        }

        /// <summary>
        /// The formation index is drawn first, then the order name; e.g. Next(0,8)=2 followed by
        /// Next(0,4)=3 gives "order=FireAtWill;formation=2". It never produces "formation=all", and
        /// the four names are exactly the orders TryParseOrderPayload accepts.
        /// </summary>
        private static string BuildRandomOrderPayload(Random random)
        {
            string[] array = new string[4] { "Charge", "AIControlOn", "HoldFire", "FireAtWill" };
            int[] array2 = new int[8] { 0, 1, 2, 3, 4, 5, 6, 7 };
            int num = array2[random.Next(0, array2.Length)];
            return "order=" + array[random.Next(0, array.Length)] + ";" + "formation=" + num.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Splits on ';' and then at the first '='. Keys and values are trimmed, keys compare
        /// case-insensitively, and later duplicates overwrite earlier ones. Example: "Seed=4;
        /// seconds = 60;;=x;flag" gives Seed→4 and seconds→60; "=x" has an empty key and "flag" has
        /// no '=', so both are dropped. "a=b=c" gives a→"b=c".
        /// </summary>
        private static Dictionary<string, string> ParsePayload(string payload)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string text in (payload ?? "").Split(new char[1] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int num = text.IndexOf('=');
                if (num > 0)
                {
                    dictionary[text.Substring(0, num).Trim()] = text.Substring(num + 1).Trim();
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Host is checked before client and spectator, so a session reporting more than one role
        /// is named by the first match.
        /// </summary>
        private static string DescribeRole()
        {
            if (CoopSession.IsHost)
            {
                return "host";
            }

            if (CoopSession.IsClient)
            {
                return "client";
            }

            if (CoopSession.IsSpectator)
            {
                return "spectator";
            }

            return "solo";
        }

        /// <summary>
        /// Parses "order=&lt;OrderType&gt;;formation=&lt;0..7|all&gt;". A missing formation or
        /// "all" leaves formationIndex null, meaning every selectable formation. Order names
        /// match case-insensitively but must be one of the four supported orders.
        /// </summary>
        private static bool TryParseOrderPayload(string payload, out OrderType orderType, out int? formationIndex, out string error)
        {
            orderType = OrderType.Charge;
            formationIndex = null;
            error = "";
            // The same key=value splitting as ParsePayload, so the same trimming, case and
            // duplicate rules hold.
            Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string text in (payload ?? "").Split(new char[1] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int num = text.IndexOf('=');
                if (num > 0)
                {
                    dictionary[text.Substring(0, num).Trim()] = text.Substring(num + 1).Trim();
                }
            }

            // Enum.TryParse also accepts numeric strings, so "order=0" parses to the OrderType
            // with that numeric value. The check below still limits the result to the four allowed
            // orders.
            if (!dictionary.TryGetValue("order", out var value) || !Enum.TryParse<OrderType>(value, true, out orderType))
            {
                error = "invalid-order payload=" + payload;
                return false;
            }

            if (orderType != OrderType.Charge && orderType != OrderType.AIControlOn && orderType != OrderType.HoldFire && orderType != OrderType.FireAtWill)
            {
                error = string.Format("unsupported-order order={0}", orderType);
                return false;
            }

            // A missing formation key or "formation=ALL" leaves null; "formation=3" sets 3, while
            // "formation=8" or "formation=-1" fails.
            if (dictionary.TryGetValue("formation", out var value2) && !string.Equals(value2, "all", StringComparison.OrdinalIgnoreCase))
            {
                if (!int.TryParse(value2, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) || result < 0 || result > 7)
                {
                    error = "invalid-formation formation=" + value2;
                    return false;
                }

                formationIndex = result;
            }

            return true;
        }

        /// <summary>
        /// Linear search that returns the first formation with a matching index, or null. Empty
        /// formations can be returned, so the caller must check units and selectability.
        /// </summary>
        private static Formation FindFormationByIndex(Team team, int formationIndex)
        {
            foreach (Formation formation in team.FormationsIncludingEmpty)
            {
                if (formation != null && (int)formation.FormationIndex == formationIndex)
                {
                    return formation;
                }
            }

            return null;
        }

        /// <summary>
        /// Lazily yields formations that have units and a valid index and are selectable or already
        /// listening to the controller. Because it is lazy, each probe runs just before the
        /// caller's TrySelectFormation on that formation, so earlier selections from the same loop
        /// are already in place. A probe that throws skips only that formation.
        /// </summary>
        private static IEnumerable<Formation> EnumerateSelectableFormations(Team team, OrderController orderController)
        {
            foreach (Formation formation in team.FormationsIncludingEmpty)
            {
                if (formation == null || formation.CountOfUnits <= 0 || !IsValidFormationIndex((int)formation.FormationIndex)) continue;
                bool selectable = false;
                bool selected = false;
                try
                {
                    selectable = orderController.IsFormationSelectable(formation);
                    selected = orderController.IsFormationListening(formation);
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.WriteLine("[BT TEST] SP-native random battle order participation probe failed formation=" + (int)formation.FormationIndex + " reason=" + ex.GetBaseException().Message);
                    continue;
                }
                if (selectable || selected)
                {
                    yield return formation;
                }
            }
        }

        /// <summary>
        /// Selects a formation only if it has units, a valid index and is reported selectable. Any
        /// exception is logged and turned into false, so one bad formation does not stop the
        /// caller's loop.
        /// </summary>
        private static bool TrySelectFormation(OrderController orderController, Formation formation)
        {
            try
            {
                if (formation == null || formation.CountOfUnits <= 0 || !IsValidFormationIndex((int)formation.FormationIndex) || !orderController.IsFormationSelectable(formation))
                {
                    return false;
                }

                orderController.SelectFormation(formation);
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine("[BT TEST] SP-native random battle order select failed formation=" + (formation != null ? ((int)formation.FormationIndex).ToString(CultureInfo.InvariantCulture) : "null") + " reason=" + ex.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Accepts 0 to 7 inclusive, the same range that TryParseOrderPayload and
        /// BuildRandomOrderPayload use.
        /// </summary>
        private static bool IsValidFormationIndex(int formationIndex)
        {
            if (formationIndex < 0 || formationIndex > 7) return false;
            return true;
        }

        /// <summary>
        /// Stages a reward hand-off on the client. It checks for a quiet campaign surface with room
        /// in the main party, records two troops and their counts in shared fields, and pushes a
        /// reward packet through SpNativeRewardController. It then expects the party loot screen to
        /// be open when processing returns; VerifyRewardReconciliation later reads the recorded
        /// fields.
        /// </summary>
        private static bool StartRewardReconciliationFixture(out OperationStatus observed, out string error)
        {
            observed = BuildUnavailableResult("");
            error = "";
            if (!CoopSession.IsClient)
            {
                error = "SP-native reward reconciliation fixture must run on the client";
                observed = BuildIntResult(0, "role=not-client");
                return false;
            }
            if (Mission.Current != null || PlayerEncounter.Current != null)
            {
                error = "client is not on a clean campaign surface";
                observed = BuildIntResult(0, string.Format("mission={0};encounter={1}", Mission.Current != null ? 1 : 0, PlayerEncounter.Current != null ? 1 : 0));
                return false;
            }

            var state = GameStateManager.Current?.ActiveState;
            if (state is PartyState || state is InventoryState)
            {
                error = "reward/party UI already active";
                observed = BuildIntResult(0, "state=" + (GameStateManager.Current?.ActiveState?.GetType().Name ?? "none"));
                return false;
            }

            MobileParty main = MobileParty.MainParty;
            PartyBase mainParty = PartyBase.MainParty;
            if (main == null || mainParty == null)
            {
                error = "main party missing";
                observed = BuildIntResult(0, "main-party=missing");
                return false;
            }

            // Each roster needs room for at least one more man. Example: 99 members with a limit
            // of 100 passes because 100 > 100 is false, while 100 members fails.
            if (main.MemberRoster.TotalManCount + 1 > mainParty.PartySizeLimit)
            {
                error = "main party has no member capacity for reward fixture";
                observed = BuildIntResult(0, string.Format("members={0};limit={1}", main.MemberRoster.TotalManCount, mainParty.PartySizeLimit));
                return false;
            }
            if (main.PrisonRoster.TotalManCount + 1 > mainParty.PrisonerSizeLimit)
            {
                error = "main party has no prisoner capacity for reward fixture";
                observed = BuildIntResult(0, string.Format("prisoners={0};limit={1}", main.PrisonRoster.TotalManCount, mainParty.PrisonerSizeLimit));
                return false;
            }

            // The second lookup receives the first troop's id. Both troops must resolve, or the
            // fixture stops before any shared field is written.
            CharacterObject member = FindTransferableTroop(null);
            CharacterObject prisoner = FindTransferableTroop(member?.StringId);
            if (member == null || prisoner == null)
            {
                error = "could not find two clean non-hero reward fixture troops";
                observed = BuildIntResult(0, error);
                return false;
            }

            // A new Guid in "N" form (32 hex digits, no hyphens) makes the battle id unique per
            // run. The fields are written only after every check passes.
            battleId = "e2e-reward-recon-" + Guid.NewGuid().ToString("N");
            fixtureMemberStringId = member.StringId;
            fixturePrisonerStringId = prisoner.StringId;
            fixtureMemberBefore = main.MemberRoster.GetTroopCount(member);
            fixturePrisonerBefore = main.PrisonRoster.GetTroopCount(prisoner);
            fixtureMemberCount = 2;
            fixturePrisonerCount = 2;
            // maxStock and minStock are cleared here; VerifyRewardReconciliation later stores the
            // member and prisoner counts it saw move in them.
            maxStock = 0;
            minStock = 0;
            // fixtureLoaded is set before the packet is sent, so it stays set even if the screen
            // check below fails.
            fixtureLoaded = true;

            var packet = new BattleRewardPacket
            {
                BattleId = battleId,
                MapEventId = "e2e-reward-reconciliation",
                Source = (byte)BattleRewardSource.PartySizeShare, // the host builds field-battle rewards as a party-size share
                GoldGain = 0,
                Items = Array.Empty<BattleRewardItemEntry>(),
                MemberRewards = new[] { new BattleRewardTroopEntry { TroopStringId = member.StringId, HealthyCount = (ushort)fixtureMemberCount, WoundedCount = 0 } },
                PrisonerRewards = new[] { new BattleRewardTroopEntry { TroopStringId = prisoner.StringId, HealthyCount = (ushort)fixturePrisonerCount, WoundedCount = 0 } },
                TroopXp = Array.Empty<BattleRewardXpEntry>()
            };

            // Processing runs right after enqueueing, so the packet is handled within this call
            // and the active state can be checked immediately.
            SpNativeRewardController.EnqueueClientReward(packet);
            SpNativeRewardController.ProcessClientRewardQueue();

            state = GameStateManager.Current?.ActiveState;
            PartyState party = state as PartyState;
            // Success needs a PartyState in loot mode with its logic created. Anything else
            // reports partyLootOpen=0 and fails, but the fixture fields stay set.
            var partyOpen = party != null && party.PartyScreenMode == Helpers.PartyScreenHelper.PartyScreenMode.Loot && party.PartyScreenLogic != null;
            var post = "battleId=" + battleId + ";" +
                "member=" + member.StringId + ";" +
                string.Format("prisoner={0};partyLootOpen={1}", prisoner.StringId, partyOpen ? 1 : 0);
            observed = BuildIntResult(partyOpen ? 1 : 0, post);
            if (!partyOpen)
            {
                error = "production reward packet did not open the party loot screen";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Moves one offered member and one offered prisoner through the party screen's own command
        /// path, then checks that exactly one of each arrived on the right side. The member gain is
        /// stored in maxStock and the prisoner gain in minStock.
        /// </summary>
        private static bool VerifyRewardReconciliation(out OperationStatus observed, out string error)
        {
            observed = BuildUnavailableResult("");
            error = "";
            if (!fixtureLoaded)
            {
                error = "reward reconciliation fixture is not active";
                observed = BuildIntResult(0, error);
                return false;
            }

            var state = GameStateManager.Current?.ActiveState;
            PartyState party = state as PartyState;
            PartyScreenLogic logic = party?.PartyScreenLogic;
            if (party == null || party.PartyScreenMode != Helpers.PartyScreenHelper.PartyScreenMode.Loot || logic == null)
            {
                error = "active state is not party loot; state=" + (GameStateManager.Current?.ActiveState?.GetType().Name ?? "none");
                observed = BuildIntResult(0, error);
                return false;
            }

            // Only the string ids are kept between the two calls, so the troops are resolved again
            // here.
            CharacterObject member = FindTroop(fixtureMemberStringId);
            CharacterObject prisoner = FindTroop(fixturePrisonerStringId);
            if (member == null || prisoner == null)
            {
                error = "fixture troops no longer resolve";
                observed = BuildIntResult(0, error);
                return false;
            }

            // Roster index 0 is the left side, where the offered troops must be, and index 1 is
            // the right side that receives the transfers. Both are counted before any command
            // runs.
            int rightMemberBefore = logic.MemberRosters[1].GetTroopCount(member);
            int rightPrisonerBefore = logic.PrisonerRosters[1].GetTroopCount(prisoner);
            int leftMembersBefore = logic.MemberRosters[0].GetTroopCount(member);
            int leftPrisonersBefore = logic.PrisonerRosters[0].GetTroopCount(prisoner);
            // At least one of each troop must be on the left, otherwise the transfers below would
            // have nothing to move.
            if (leftMembersBefore < 1 || leftPrisonersBefore < 1)
            {
                error = string.Format("left reward roster missing offered troops; leftMembers={0};leftPrisoners={1}", leftMembersBefore, leftPrisonersBefore);
                observed = BuildIntResult(0, error);
                return false;
            }

            // Each command transfers one of the troop from the left side. ValidateCommand is
            // checked first, so an invalid transfer fails with its own message instead of reaching
            // AddCommand.
            PartyScreenLogic.PartyCommand memberCommand = new PartyScreenLogic.PartyCommand();
            memberCommand.FillForTransferTroop(
                PartyScreenLogic.PartyRosterSide.Left,
                PartyScreenLogic.TroopType.Member,
                member,
                1,
                0,
                -1);
            if (!logic.ValidateCommand(memberCommand))
            {
                error = "native member transfer command was not valid";
                observed = BuildIntResult(0, error);
                return false;
            }

            PartyScreenLogic.PartyCommand prisonerCommand = new PartyScreenLogic.PartyCommand();
            prisonerCommand.FillForTransferTroop(
                PartyScreenLogic.PartyRosterSide.Left,
                PartyScreenLogic.TroopType.Prisoner,
                prisoner,
                1,
                0,
                -1);
            if (!logic.ValidateCommand(prisonerCommand))
            {
                error = "native prisoner transfer command was not valid";
                observed = BuildIntResult(0, error);
                return false;
            }

            // Exceptions from AddCommand are only recorded in commandWarning. The verdict rests on
            // the roster counts below, so a throw after the transfers took effect still passes.
            string commandWarning = "";
            try
            {
                logic.AddCommand(memberCommand);
                logic.AddCommand(prisonerCommand);
            }
            catch (Exception ex)
            {
                commandWarning = ex.GetType().Name + ":" + ex.Message;
            }

            int rightMemberAfter = logic.MemberRosters[1].GetTroopCount(member);
            int rightPrisonerAfter = logic.PrisonerRosters[1].GetTroopCount(prisoner);
            // Gains are clamped at 0, and both must be exactly 1. Example: right members 3→4 and
            // prisoners 0→1 passes; 3→5, or no change, fails.
            maxStock = Math.Max(0, rightMemberAfter - rightMemberBefore);
            minStock = Math.Max(0, rightPrisonerAfter - rightPrisonerBefore);
            bool selected = maxStock == 1 && minStock == 1;
            var post = string.Format("member={0}:{1}->{2};", member.StringId, rightMemberBefore, rightMemberAfter) +
                string.Format("prisoner={0}:{1}->{2};", prisoner.StringId, rightPrisonerBefore, rightPrisonerAfter) +
                string.Format("leftMembersBefore={0};leftPrisonersBefore={1};", leftMembersBefore, leftPrisonersBefore) +
                "commandWarning=" + commandWarning;
            observed = BuildIntResult(selected ? 1 : 0, post);
            if (!selected)
            {
                error = "native party-screen transfer did not select exactly one member and one prisoner";
                return false;
            }

            return true;
        }
    }
}
