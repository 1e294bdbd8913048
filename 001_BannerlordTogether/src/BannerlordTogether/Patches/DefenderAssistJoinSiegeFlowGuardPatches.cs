/*
 * Hooks Bannerlord campaign code with Harmony for a co-op session. When a defender-assist siege
 * consequence runs on the host, one of four menu prefixes records the current settlement, the
 * besieger leader, the source and the time. A later request to open "siege_attacker_left" is
 * checked against that record for up to 45 seconds. If the record still fits, the player is put
 * back on the defender side of the siege and sent to the siege strategies menu. The file also adds
 * host-side diagnostics around the daily diplomatic barter tick, and verbose-only traces of
 * party-ignore and captivity calls.
 */
using System;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Marriage;
using Diagnostics;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.CampaignBehaviors.BarterBehaviors;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;

namespace BannerlordTogether.Patches
{
    /// <summary>
    /// Remembers the settlement and besieger when a defender-assist siege flow
    /// starts on the host, and turns a false "siege_attacker_left" activation
    /// back into the defender siege state and the siege strategies menu while
    /// that context still matches the live siege.
    /// </summary>
    internal static class DefenderAssistSiegeFlowGuard
    {
        /// <summary>
        /// Snapshot of one defender-assist start. The constructor turns null ids into "", so later
        /// ordinal comparisons never see null. StartedUtc is set at construction and is the base
        /// for the age check.
        /// </summary>
        private readonly struct DefenderAssistContext
        {
            public DefenderAssistContext(string settlementId, string besiegerLeaderId, string source)
            {
                SettlementId = settlementId ?? "";
                BesiegerLeaderId = besiegerLeaderId ?? "";
                Source = source ?? "";
                StartedUtc = DateTime.UtcNow;
            }

            public string SettlementId { get; }
            public string BesiegerLeaderId { get; }
            public string Source { get; }
            public DateTime StartedUtc { get; }
        }

        /// <summary>
        /// Lifetime of a captured context. For example, a context captured at t=0 still validates
        /// at t=44s, but at t=46s TryValidateContext reports "stale-context" and clears it.
        /// </summary>
        private static readonly TimeSpan ContextTtl = TimeSpan.FromSeconds(45);
        /// <summary>
        /// A single shared slot. Each NoteDefenderAssistFlow call overwrites it. It is cleared only
        /// when found stale, so one context can suppress more than one activation within its
        /// lifetime.
        /// </summary>
        private static DefenderAssistContext? _context;
        /// <summary>
        /// Re-entrancy counter raised while RedirectToSiegeStrategies changes menus. Any
        /// suppression check made during that switch returns false at once, so the guard never acts
        /// on its own menu change.
        /// </summary>
        private static int _redirectDepth;

        private const string LogPrefix = "[DEFENDER ASSIST SIEGE GUARD]";
        /// <summary>
        /// Shared by every Log call in this class. The key passed to it includes all the facts, so
        /// only exact repeats are held back within LogInterval.
        /// </summary>
        private static readonly LogThrottle LogGate = new LogThrottle();
        private static readonly TimeSpan LogInterval = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Host-only capture step. It needs a resolvable settlement with a live siege event and a
        /// besieger leader party; otherwise it logs the skip and leaves any earlier context
        /// untouched.
        /// </summary>
        internal static void NoteDefenderAssistFlow(string source)
        {
            if (!CoopSession.IsActive || !CoopSession.IsHost) return;

            Settlement settlement = ResolveCurrentSiegeSettlement();
            if (settlement?.SiegeEvent?.BesiegerCamp?.LeaderParty == null)
            {
                Log("ContextSkipped", source, "reason=no-live-siege");
                return;
            }

            MobileParty besiegerLeader = settlement.SiegeEvent.BesiegerCamp.LeaderParty;
            // Replaces whatever context was stored before, including one captured from a different
            // menu source.
            _context = new DefenderAssistContext(settlement.StringId ?? "", besiegerLeader.StringId ?? "", source);
            Log("ContextCaptured", source, BuildFacts(settlement));
        }

        /// <summary>
        /// Returns true when the caller should drop the activation, because the guard has already
        /// restored defender state and redirected. Only an exact ordinal "siege_attacker_left" is
        /// considered. The steps run in order: validate, restore, redirect. A failed validation or
        /// restore returns false, so the original menu opens.
        /// </summary>
        internal static bool ShouldSuppressMenuActivation(string targetMenuId, string source)
        {
            if (!string.Equals(targetMenuId, "siege_attacker_left", StringComparison.Ordinal)) return false;
            if (_redirectDepth > 0) return false;

            // On failure, context is still the default struct. The log therefore describes the
            // stored _context field, which may be null or just cleared as stale.
            if (!TryValidateContext(out DefenderAssistContext context, out Settlement settlement, out string invalidReason))
            {
                Log("AllowAttackerLeft", source,
                    "reason=" + invalidReason + " context=" + DescribeContext(_context));
                return false;
            }

            // Restore must succeed before redirecting, otherwise the strategies menu would open
            // without a defender siege behind it.
            if (!TryRestoreDefenderSiegeState(settlement, out string restoreReason))
            {
                Log("AllowAttackerLeft", source,
                    "reason=restore-failed:" + restoreReason + " " + DescribeContext(context) + " " + BuildFacts(settlement));
                return false;
            }

            Log("SuppressFalseAttackerLeft", source, DescribeContext(context) + " " + BuildFacts(settlement));
            RedirectToSiegeStrategies();
            return true;
        }

        /// <summary>
        /// Runs the checks in a fixed order and reports the first failure as a short reason string.
        /// These are: host in an active session, a stored context, age within ContextTtl, a
        /// settlement, a live siege with a leader party, the same besieger, and at least one
        /// settlement anchor. The out values are only meaningful when it returns true.
        /// </summary>
        private static bool TryValidateContext(
            out DefenderAssistContext context,
            out Settlement settlement,
            out string reason)
        {
            context = default;
            settlement = null;
            reason = "";

            if (!CoopSession.IsActive || !CoopSession.IsHost)
            {
                reason = "not-host-active";
                return false;
            }

            if (!_context.HasValue)
            {
                reason = "no-context";
                return false;
            }

            context = _context.Value;
            // Only the stale case clears _context; every other failure leaves it in place for a
            // later attempt.
            if (DateTime.UtcNow - context.StartedUtc > ContextTtl)
            {
                reason = "stale-context";
                _context = null;
                return false;
            }

            // Looks up the stored id first and falls back to whatever settlement currently has a
            // siege. The anchor check below still compares against the stored id.
            settlement = Settlement.Find(context.SettlementId)
                      ?? ResolveCurrentSiegeSettlement();
            if (settlement == null)
            {
                reason = "settlement-missing";
                return false;
            }

            if (settlement.SiegeEvent?.BesiegerCamp?.LeaderParty == null)
            {
                reason = "siege-or-besieger-missing";
                return false;
            }

            string besiegerId = settlement.SiegeEvent.BesiegerCamp.LeaderParty.StringId ?? "";
            // An empty stored besieger id skips this comparison. A different leader fails with its
            // id attached, for example "besieger-changed:" followed by the new leader's StringId.
            if (!string.IsNullOrEmpty(context.BesiegerLeaderId)
                && !string.Equals(besiegerId, context.BesiegerLeaderId, StringComparison.Ordinal))
            {
                reason = "besieger-changed:" + besiegerId;
                return false;
            }

            // Any one of these five sources naming the stored settlement is enough. Null sources
            // give null, which never equals a stored id.
            bool anchorMatches =
                string.Equals(Settlement.CurrentSettlement?.StringId, context.SettlementId, StringComparison.Ordinal) ||
                string.Equals(PlayerEncounter.EncounterSettlement?.StringId, context.SettlementId, StringComparison.Ordinal) ||
                string.Equals(Hero.MainHero?.CurrentSettlement?.StringId, context.SettlementId, StringComparison.Ordinal) ||
                string.Equals(MobileParty.MainParty?.CurrentSettlement?.StringId, context.SettlementId, StringComparison.Ordinal) ||
                string.Equals(PlayerSiege.BesiegedSettlement?.StringId, context.SettlementId, StringComparison.Ordinal);
            if (!anchorMatches)
            {
                reason = "no-same-settlement-anchor";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Restarts the player siege as defender only when there is no player siege event, the side
        /// is not Defender, or a different settlement is besieged. It retargets the main party only
        /// when its target differs. StartSiegePreparation is called every time. Any exception
        /// becomes reason text and a false result instead of propagating.
        /// </summary>
        private static bool TryRestoreDefenderSiegeState(Settlement settlement, out string reason)
        {
            reason = "";
            try
            {
                if (PlayerSiege.PlayerSiegeEvent == null
                    || PlayerSiege.PlayerSide != BattleSideEnum.Defender
                    || !string.Equals(PlayerSiege.BesiegedSettlement?.StringId, settlement.StringId, StringComparison.Ordinal))
                {
                    PlayerSiege.StartPlayerSiege(BattleSideEnum.Defender, false, settlement);
                }

                if (MobileParty.MainParty != null
                    && !string.Equals(MobileParty.MainParty.TargetSettlement?.StringId, settlement.StringId, StringComparison.Ordinal))
                {
                    MobileParty.MainParty.SetMoveDefendSettlement(settlement, false, MobileParty.NavigationType.Default);
                }

                PlayerSiege.StartSiegePreparation();
                return true;
            }
            catch (Exception ex)
            {
                // Produces text such as "NullReferenceException:" followed by the innermost
                // exception's message.
                reason = ex.GetType().Name + ":" + ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>
        /// SwitchToMenu is used when a menu context already exists; otherwise the menu is activated
        /// fresh. A failure here is only logged, and the caller still returns true.
        /// </summary>
        private static void RedirectToSiegeStrategies()
        {
            try
            {
                // Raised before the menu call and lowered in finally, so the counter returns to
                // its prior value even when the menu call throws.
                _redirectDepth++;
                if (Campaign.Current?.CurrentMenuContext != null)
                    GameMenu.SwitchToMenu("menu_siege_strategies");
                else
                    GameMenu.ActivateGameMenu("menu_siege_strategies");
            }
            catch (Exception ex)
            {
                Log("RedirectFailed", "menu_siege_strategies", "error=" + ex.GetType().Name + ":" + ex.GetBaseException().Message);
            }
            finally
            {
                _redirectDepth--;
            }
        }

        /// <summary>
        /// Takes the first non-null of three sources, then discards it if it has no siege event. A
        /// non-null CurrentSettlement without a siege therefore yields null without the other two
        /// sources being tried.
        /// </summary>
        private static Settlement ResolveCurrentSiegeSettlement()
        {
            Settlement settlement =
                Settlement.CurrentSettlement ??
                PlayerEncounter.EncounterSettlement ??
                SiegeContext.FindCurrentSettlement();
            return settlement?.SiegeEvent == null ? null : settlement;
        }

        /// <summary>
        /// Builds a single-line key=value dump for logs. Null parts print "none", and siege prints
        /// as 1 or 0.
        /// </summary>
        private static string BuildFacts(Settlement settlement)
        {
            SiegeEvent siegeEvent = settlement?.SiegeEvent;
            return "settlement=" + (settlement?.StringId ?? "none") + " " +
                   string.Format("siege={0} besieger={1} ",
                       siegeEvent != null ? 1 : 0,
                       siegeEvent?.BesiegerCamp?.LeaderParty?.StringId ?? "none") +
                   string.Format("playerSiege={0} playerSide={1} ",
                       PlayerSiege.BesiegedSettlement?.StringId ?? "none",
                       PlayerSiege.PlayerSide) +
                   "currentSettlement=" + (Settlement.CurrentSettlement?.StringId ?? "none") +
                   " encounterSettlement=" + (PlayerEncounter.EncounterSettlement?.StringId ?? "none") +
                   " heroSettlement=" + (Hero.MainHero?.CurrentSettlement?.StringId ?? "none") +
                   " mainSettlement=" + (MobileParty.MainParty?.CurrentSettlement?.StringId ?? "none") +
                   " menu=" + (Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none");
        }

        /// <summary>
        /// Age is shown with one decimal, so a context 12.34 seconds old prints "ageSec=12.3".
        /// </summary>
        private static string DescribeContext(DefenderAssistContext? context)
        {
            if (!context.HasValue) return "context=none";
            DefenderAssistContext value = context.Value;
            return "contextSettlement=" + value.SettlementId +
                   " contextBesieger=" + value.BesiegerLeaderId +
                   " " + string.Format("ageSec={0:F1} contextSource={1}",
                       (DateTime.UtcNow - value.StartedUtc).TotalSeconds,
                       value.Source);
        }

        /// <summary>
        /// The key joins event, source and facts. An unchanged situation therefore logs at most
        /// once per LogGate interval, while any change in the facts makes a new key.
        /// </summary>
        private static void Log(string eventName, string source, string facts)
        {
            string key = eventName + "|" + source + "|" + facts;
            if (!LogGate.TryAcquire(key, DateTime.UtcNow, LogInterval)) return;
            DiagnosticLog2.Info(LogPrefix + " " + eventName + " source=" + source + " " + facts);
        }
    }

    /// <summary>
    /// A prefix returning false makes Harmony skip the original consequence. When
    /// SiegeSyncBehavior.Instance is null, the ?? gives false and the flow continues to the capture
    /// step.
    /// </summary>
    [HarmonyPatch(typeof(EncounterGameMenuBehavior), "game_menu_join_siege_event_on_defender_side_on_consequence")]
    internal static class DefenderAssistJoinSiegeDefenderConsequenceGuardPatch
    {
        /// <summary>
        /// A blocked break-in returns before the capture, so no context is recorded for it.
        /// </summary>
        private static bool Prefix(MenuCallbackArgs args)
        {
            if (SiegeSyncBehavior.Instance?.TryBlockUnsafeClientDefenderBreakIn(
                    "join_siege_event_defender_consequence") ?? false)
            {
                return false;
            }

            DefenderAssistSiegeFlowGuard.NoteDefenderAssistFlow("join_siege_event_defender_consequence");
            return true;
        }
    }

    [HarmonyPatch(typeof(EncounterGameMenuBehavior), "game_menu_encounter_interrupted_siege_preparations_join_defend_on_consequence")]
    internal static class DefenderAssistInterruptedJoinDefendConsequenceGuardPatch
    {
        private static bool Prefix(MenuCallbackArgs args)
        {
            if (SiegeSyncBehavior.Instance?.TryBlockUnsafeClientDefenderBreakIn(
                    "interrupted_siege_join_defend_consequence") ?? false)
            {
                return false;
            }

            DefenderAssistSiegeFlowGuard.NoteDefenderAssistFlow("interrupted_siege_join_defend_consequence");
            return true;
        }
    }

    [HarmonyPatch(typeof(EncounterGameMenuBehavior), "break_in_menu_accept_on_consequence")]
    internal static class DefenderAssistBreakInAcceptConsequenceGuardPatch
    {
        private static bool Prefix(MenuCallbackArgs args)
        {
            if (SiegeSyncBehavior.Instance?.TryBlockUnsafeClientDefenderBreakIn(
                    "break_in_menu_accept_on_consequence") ?? false)
            {
                return false;
            }

            DefenderAssistSiegeFlowGuard.NoteDefenderAssistFlow("break_in_menu_accept_on_consequence");
            return true;
        }
    }

    [HarmonyPatch(typeof(EncounterGameMenuBehavior), "break_in_debrief_continue_on_consequence")]
    internal static class DefenderAssistBreakInDebriefContinueGuardPatch
    {
        /// <summary>
        /// A void prefix cannot skip the original; it only records context before the debrief
        /// continues.
        /// </summary>
        private static void Prefix(MenuCallbackArgs args)
        {
            DefenderAssistSiegeFlowGuard.NoteDefenderAssistFlow("break_in_debrief_continue_on_consequence");
        }
    }

    // Host-only diagnostics around the daily diplomatic barter tick: logs
    // suspicious clan/kingdom state and exceptions once per key, and skips the
    // tick for remote synthetic clans.
    [HarmonyPatch]
    internal static class DiplomaticBartersDailyTickDiagnosticsPatch
    {
        /// <summary>
        /// Entries are added and never removed in this class, so each distinct key is logged once
        /// per process run.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> LoggedKeys =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// MinValue makes the first host tick scan kingdoms immediately.
        /// </summary>
        private static DateTime _nextKingdomScanUtc = DateTime.MinValue;
        private static readonly TimeSpan KingdomScanInterval = TimeSpan.FromSeconds(30.0);

        /// <summary>
        /// The target is looked up by name through AccessTools rather than through a typed method
        /// reference.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(DiplomaticBartersBehavior), "DailyTickClan");
        }

        /// <summary>
        /// Non-hosts run the original untouched. On the host, clans with a remote key skip the
        /// original tick, while suspicious clans are only logged and still ticked. A diagnostic
        /// failure is logged and the tick proceeds.
        /// </summary>
        private static bool Prefix(Clan clan)
        {
            if (!CoopSession.IsHost) return true;

            try
            {
                LogInvalidKingdomsFromDailyTick();

                string clanId = clan?.StringId;
                if (RemoteClanSync.IsRemoteKey(clanId))
                {
                    LogClanStateOnce("SkipSyntheticRemoteClanDailyBarter", "synthetic-remote-clan", clan, null);
                    return false;
                }

                string reason;
                if (TryGetSuspiciousClanReason(clan, out reason))
                    LogClanStateOnce("CandidateInvalidBeforeDailyBarter", reason, clan, null);
            }
            catch (Exception ex)
            {
                LogDiagnosticFailureOnce("prefix", ex);
            }

            return true;
        }

        /// <summary>
        /// Harmony passes any exception the original threw; returning it rethrows and returning
        /// null swallows it. This finalizer returns null only when nothing was thrown, so it never
        /// hides an original exception. It only logs the root cause on the host.
        /// </summary>
        private static Exception Finalizer(Exception __exception, Clan clan)
        {
            if (__exception == null) return null;

            if (!CoopSession.IsHost) return __exception;

            try
            {
                Exception root = __exception.GetBaseException();
                LogClanStateOnce("DailyBarterException", "exception-" + root.GetType().Name, clan, root);
            }
            catch (Exception ex)
            {
                LogDiagnosticFailureOnce("finalizer", ex);
            }

            return __exception;
        }

        /// <summary>
        /// Checks run in order and stop at the first hit. An eliminated clan with no leader is not
        /// flagged. The ruling-clan checks apply only to a kingdom that is present and not
        /// eliminated.
        /// </summary>
        private static bool TryGetSuspiciousClanReason(Clan clan, out string reason)
        {
            if (clan == null)
            {
                reason = "clan-null";
                return true;
            }

            Hero leader = clan.Leader;
            if (leader == null && !clan.IsEliminated)
            {
                reason = "leader-null";
                return true;
            }

            Clan leaderClan = leader?.Clan;
            if (leader != null && leaderClan == null)
            {
                reason = "leader-clan-null";
                return true;
            }

            // Flags a leader who belongs to another clan.
            if (leaderClan != null && leaderClan != clan)
            {
                reason = "leader-clan-mismatch";
                return true;
            }

            if (clan.MapFaction == null)
            {
                reason = "map-faction-null";
                return true;
            }

            Kingdom kingdom = clan.Kingdom;
            if (kingdom != null && !kingdom.IsEliminated)
            {
                Clan rulingClan = kingdom.RulingClan;
                if (rulingClan == null)
                {
                    reason = "kingdom-ruling-clan-null";
                    return true;
                }

                if (rulingClan.Leader == null)
                {
                    reason = "kingdom-ruling-leader-null";
                    return true;
                }
            }

            reason = "";
            return false;
        }

        /// <summary>
        /// Scans every kingdom at most once per KingdomScanInterval. For example, a scan at t=0
        /// sets the next time to t=30s, so ticks at t=10s and t=29s return at once.
        /// </summary>
        private static void LogInvalidKingdomsFromDailyTick()
        {
            DateTime now = DateTime.UtcNow;
            if (now < _nextKingdomScanUtc)
            {
                return;
            }
            // The next time is set before the loop, so an exception during the scan still waits a
            // full interval before retrying.
            _nextKingdomScanUtc = now.Add(KingdomScanInterval);

            foreach (Kingdom kingdom in Kingdom.All)
            {
                if (kingdom == null || kingdom.IsEliminated) continue;

                Clan rulingClan = kingdom.RulingClan;
                if (rulingClan == null)
                {
                    LogKingdomStateOnce("KingdomInvalidBeforeDailyBarter", "ruling-clan-null", kingdom, null);
                    continue;
                }

                if (rulingClan.Leader == null)
                {
                    LogKingdomStateOnce("KingdomInvalidBeforeDailyBarter", "ruling-leader-null", kingdom, null);
                }
            }
        }

        private static void LogClanStateOnce(string eventName, string reason, Clan clan, Exception exception)
        {
            // The key includes the clan's leader, leader clan, kingdom and ruling clan. The same
            // reason logs again once any of these links changes.
            string entry = "clan|" + eventName + "|" + reason + "|" + DescribeClanKey(clan);
            if (!LoggedKeys.Add(entry)) return;

            Hero leader = clan?.Leader;
            Clan leaderClan = leader?.Clan;
            Kingdom kingdom = clan?.Kingdom;
            Clan ruling = kingdom?.RulingClan;

            DiagnosticLog2.Info(
                "[KINGDOM][DIPLOMACY] " + eventName +
                " reason=" + reason +
                " clan=" + (clan?.StringId ?? "null") +
                " leader=" + (leader?.StringId ?? "null") +
                " leaderClan=" + (leaderClan?.StringId ?? "null") +
                " leaderMap=" + (leader?.MapFaction?.StringId ?? "null") +
                " mapFaction=" + (clan?.MapFaction?.StringId ?? "null") +
                " kingdom=" + (kingdom?.StringId ?? "null") +
                " rulingClan=" + (ruling?.StringId ?? "null") +
                " rulingLeader=" + (ruling?.Leader?.StringId ?? "null") +
                " " + string.Format("warParties={0} ", clan?.WarPartyComponents?.Count ?? -1) +
                string.Format("strength={0:0.0} ", clan?.CurrentTotalStrength ?? -1f) +
                "eliminated=" + (clan?.IsEliminated.ToString() ?? "null") +
                " minor=" + (clan?.IsMinorFaction.ToString() ?? "null") +
                " mercenary=" + (clan?.IsUnderMercenaryService.ToString() ?? "null") +
                " ex=" + (exception?.GetType().Name ?? "none") + ":" + (exception?.Message ?? "none"));
        }

        /// <summary>
        /// Assumes a non-null kingdom; its only caller in this class skips null entries before
        /// calling.
        /// </summary>
        private static void LogKingdomStateOnce(string eventName, string reason, Kingdom kingdom, Exception exception)
        {
            Clan ruling = kingdom.RulingClan;
            string entry = "kingdom|" + eventName + "|" + reason + "|" +
                           kingdom.StringId + "|" +
                           (ruling?.StringId ?? "null");
            if (!LoggedKeys.Add(entry)) return;

            DiagnosticLog2.Info(
                "[KINGDOM][DIPLOMACY] " + eventName +
                " reason=" + reason +
                " kingdom=" + kingdom.StringId +
                " rulingClan=" + (ruling?.StringId ?? "null") +
                " rulingLeader=" + (ruling?.Leader?.StringId ?? "null") +
                " " + string.Format("clans={0} ", kingdom.Clans?.Count ?? -1) +
                string.Format("strength={0:0.0} ", kingdom.CurrentTotalStrength) +
                "ex=" + (exception?.GetType().Name ?? "none") + ":" + (exception?.Message ?? "none"));
        }

        private static void LogDiagnosticFailureOnce(string phase, Exception exception)
        {
            // Keyed by phase and exception type only, so later failures of the same type in the
            // same phase are not logged even if their messages differ.
            string entry = "diagnostic-failure|" + phase + "|" + exception.GetType().Name;
            if (!LoggedKeys.Add(entry)) return;

            DiagnosticLog2.Info(
                "[KINGDOM][DIPLOMACY] DailyBarterDiagnosticFailed phase=" + phase +
                " ex=" + exception.GetType().Name + ":" + exception.Message);
        }

        /// <summary>
        /// Pipe-joined identity used as part of the dedup key; each missing link prints "null".
        /// </summary>
        private static string DescribeClanKey(Clan clan)
        {
            if (clan == null) return "null";
            return (clan.StringId ?? "null") + "|" +
                   (clan.Leader?.StringId ?? "null") + "|" +
                   (clan.Leader?.Clan?.StringId ?? "null") + "|" +
                   (clan.Kingdom?.StringId ?? "null") + "|" +
                   (clan.Kingdom?.RulingClan?.StringId ?? "null");
        }
    }

    // Verbose-only traces of player-side protection and party ignore calls;
    // they do not change any campaign state.
    [HarmonyPatch(typeof(PlayerEncounter), "ProtectPlayerSide")]
    internal static class PlayerEncounterProtectPlayerSideTracePatch
    {
        /// <summary>
        /// Verbose logging is checked first, so the state descriptions are built only when traces
        /// are wanted.
        /// </summary>
        private static void Prefix(float hoursToProtect = 1f)
        {
            if (!CoopSession.EnableVerboseLogging) return;
            DiagnosticLog2.Trace(
                string.Format("[TRACE IGNORE] ProtectPlayerSide prefix hours={0:F2} ",
                    hoursToProtect) +
                "ctx=" + PartyDiagnostics.DescribeMainPartyState() + " " +
                "main=" + PartyDiagnostics.DescribeParty(MobileParty.MainParty));
        }

        /// <summary>
        /// Logs the same details as the prefix, after the original has run, so the two lines can be
        /// compared.
        /// </summary>
        private static void Postfix(float hoursToProtect = 1f)
        {
            if (!CoopSession.EnableVerboseLogging) return;
            DiagnosticLog2.Trace(
                string.Format("[TRACE IGNORE] ProtectPlayerSide postfix hours={0:F2} ",
                    hoursToProtect) +
                "ctx=" + PartyDiagnostics.DescribeMainPartyState() + " " +
                "main=" + PartyDiagnostics.DescribeParty(MobileParty.MainParty));
        }
    }

    [HarmonyPatch(typeof(MobileParty), "IgnoreForHours")]
    internal static class MobilePartyIgnoreForHoursTracePatch
    {
        /// <summary>
        /// Logs the target party and the main-party context before the ignore duration is applied.
        /// </summary>
        private static void Prefix(MobileParty __instance, float hours)
        {
            if (!CoopSession.EnableVerboseLogging) return;
            DiagnosticLog2.Trace(
                string.Format("[TRACE IGNORE] MobileParty.IgnoreForHours prefix hours={0:F2} ",
                    hours) +
                "target=" + PartyDiagnostics.DescribeParty(__instance) + " " +
                "ctx=" + PartyDiagnostics.DescribeMainPartyState());
        }

        /// <summary>
        /// The postfix omits the main-party context and logs only the target.
        /// </summary>
        private static void Postfix(MobileParty __instance, float hours)
        {
            if (!CoopSession.EnableVerboseLogging) return;
            DiagnosticLog2.Trace(
                string.Format("[TRACE IGNORE] MobileParty.IgnoreForHours postfix hours={0:F2} ",
                    hours) +
                "target=" + PartyDiagnostics.DescribeParty(__instance));
        }
    }

    [HarmonyPatch(typeof(MobileParty), "IgnoreByOtherPartiesTill")]
    internal static class MobilePartyIgnoreByOtherPartiesTillTracePatch
    {
        /// <summary>
        /// Logs both the absolute time and the hours remaining from now, each in hours with two
        /// decimals.
        /// </summary>
        private static void Prefix(MobileParty __instance, CampaignTime time)
        {
            if (!CoopSession.EnableVerboseLogging) return;
            DiagnosticLog2.Trace(
                string.Format("[TRACE IGNORE] MobileParty.IgnoreByOtherPartiesTill prefix time={0:F2}h rem={1:F2}h ",
                    time.ToHours, time.RemainingHoursFromNow) +
                "target=" + PartyDiagnostics.DescribeParty(__instance) + " " +
                "ctx=" + PartyDiagnostics.DescribeMainPartyState());
        }

        private static void Postfix(MobileParty __instance, CampaignTime time)
        {
            if (!CoopSession.EnableVerboseLogging) return;
            DiagnosticLog2.Trace(
                string.Format("[TRACE IGNORE] MobileParty.IgnoreByOtherPartiesTill postfix time={0:F2}h rem={1:F2}h ",
                    time.ToHours, time.RemainingHoursFromNow) +
                "target=" + PartyDiagnostics.DescribeParty(__instance));
        }
    }

    [HarmonyPatch(typeof(MobilePartyAi), "SetDoNotAttackMainParty")]
    internal static class MobilePartyAiSetDoNotAttackMainPartyTracePatch
    {
        /// <summary>
        /// The owning party is found from the AI object through PartyDiagnostics and described
        /// alongside it.
        /// </summary>
        private static void Prefix(MobilePartyAi __instance, int hours)
        {
            if (!CoopSession.EnableVerboseLogging) return;
            DiagnosticLog2.Trace(
                string.Format("[TRACE IGNORE] MobilePartyAi.SetDoNotAttackMainParty prefix hours={0} ",
                    hours) +
                "ai=" + PartyDiagnostics.DescribeAi(__instance) + " " +
                "owner=" + PartyDiagnostics.DescribeParty(PartyDiagnostics.GetPartyFromAi(__instance)) + " " +
                "ctx=" + PartyDiagnostics.DescribeMainPartyState());
        }

        private static void Postfix(MobilePartyAi __instance, int hours)
        {
            if (!CoopSession.EnableVerboseLogging) return;
            DiagnosticLog2.Trace(
                string.Format("[TRACE IGNORE] MobilePartyAi.SetDoNotAttackMainParty postfix hours={0} ",
                    hours) +
                "ai=" + PartyDiagnostics.DescribeAi(__instance) + " " +
                "owner=" + PartyDiagnostics.DescribeParty(PartyDiagnostics.GetPartyFromAi(__instance)));
        }
    }

    [HarmonyPatch(typeof(EndCaptivityAction), "ApplyInternal")]
    internal static class MainHeroEndCaptivityTracePatch
    {
        /// <summary>
        /// Traces only when the prisoner being released is the main hero. The party holding the
        /// hero is logged before release, since after release it no longer applies.
        /// </summary>
        private static void Prefix(
            Hero prisoner,
            EndCaptivityDetail detail,
            Hero facilitatior = null,
            bool showNotification = true)
        {
            if (!CoopSession.EnableVerboseLogging) return;
            if (prisoner != Hero.MainHero) return;

            DiagnosticLog2.Trace(
                string.Format("[TRACE IGNORE] EndCaptivityAction.ApplyInternal prefix detail={0} facilitator={1} showNotification={2} ",
                    detail,
                    facilitatior?.StringId ?? "none",
                    showNotification) +
                "main=" + PartyDiagnostics.DescribeParty(MobileParty.MainParty) + " " +
                "prisonerParty=" + (Hero.MainHero?.PartyBelongedToAsPrisoner?.MobileParty?.StringId ?? "none") + " " +
                "ctx=" + PartyDiagnostics.DescribeMainPartyState());
        }

        /// <summary>
        /// The postfix omits the captor party and logs the state after release.
        /// </summary>
        private static void Postfix(
            Hero prisoner,
            EndCaptivityDetail detail,
            Hero facilitatior = null,
            bool showNotification = true)
        {
            if (!CoopSession.EnableVerboseLogging) return;
            if (prisoner != Hero.MainHero) return;

            DiagnosticLog2.Trace(
                string.Format("[TRACE IGNORE] EndCaptivityAction.ApplyInternal postfix detail={0} facilitator={1} showNotification={2} ",
                    detail,
                    facilitatior?.StringId ?? "none",
                    showNotification) +
                "main=" + PartyDiagnostics.DescribeParty(MobileParty.MainParty) + " " +
                "ctx=" + PartyDiagnostics.DescribeMainPartyState());
        }
    }
}
