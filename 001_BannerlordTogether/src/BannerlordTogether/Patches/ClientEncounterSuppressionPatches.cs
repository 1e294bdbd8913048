/*
 * On the client, Harmony prefixes skip native encounter handling and siege starts for mirrored
 * parties. A mirrored party is any non-main party that is not in the ghost set. A handled
 * encounter goes from Prefix to GetMirroredHandleEncounterDecision, which uses
 * IsMirroredClientParty and CouldNativeReachPartyInteraction, and then to throttled logging in
 * ClientEncounterSuppressionLog. The settlement prefix does the same through
 * ShouldSuppressMirroredSiegeStart. Both log throttles are static, lock-guarded state shared
 * across calls. Two more patches send companion war-party creation and native disbands to
 * ClientWarPartyCreationBehavior.
 */
using System;
using System.Collections.Generic;
using Authority;
using BannerlordTogether.Diagnostics;
using Diagnostics;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace BannerlordTogether.Patches
{
    /// <summary>
    /// Static predicates, state dumps and log throttles shared by both encounter prefixes.
    /// </summary>
    internal static class ClientEncounterSuppressionLog
    {
        /// <summary>
        /// Returns true only in a client session, for a non-null party that is neither the main
        /// party nor listed in GhostPartyIds. On the host, every party is therefore left to native
        /// code.
        /// </summary>
        internal static bool IsMirroredClientParty(MobileParty party)
        {
            if (!CoopSession.IsClient || party == null || party.IsMainParty)
            {
                return false;
            }

            return !CoopSession.GhostPartyIds.Contains(party.StringId);
        }
        /// <summary>
        /// Chooses a tag by the interactable's kind: "none", "settlement:&lt;id&gt;",
        /// "party:&lt;id&gt;", "partybase:&lt;name&gt;", or the runtime type name for any
        /// non-PartyBase object. The settlement and party forms fall back to Name when no StringId
        /// is reachable.
        /// </summary>
        internal static string DescribeInteractable(MobileParty party)
        {
            var interactable = party?.Ai?.AiBehaviorInteractable;
            if (interactable == null)
            {
                return "none";
            }

            if (interactable is PartyBase partyBase)
            {
                if (partyBase.IsSettlement)
                {
                    return "settlement:" + (partyBase.Settlement?.StringId ?? partyBase.Name.ToString());
                }

                if (partyBase.IsMobile)
                {
                    return "party:" + (partyBase.MobileParty?.StringId ?? partyBase.Name.ToString());
                }

                return "partybase:" + partyBase.Name;
            }

            return interactable.GetType().Name;
        }

        /// <summary>
        /// Builds a one-line dump of AI targets, engagement and siege state for log lines. Each
        /// absent reference is printed as "none", and a null party becomes "null".
        /// </summary>
        internal static string DescribeParty(MobileParty party)
        {
            if (party == null)
            {
                return "null";
            }

            return party.StringId
                + "(leader=" + (party.LeaderHero?.StringId ?? "null")
                + ", default=" + party.DefaultBehavior
                + ", short=" + party.ShortTermBehavior
                + ", interactable=" + DescribeInteractable(party)
                + ", currentSettlement=" + (party.CurrentSettlement?.StringId ?? "none")
                + ", targetSettlement=" + (party.TargetSettlement?.StringId ?? "none")
                + ", shortTargetSettlement=" + (party.ShortTermTargetSettlement?.StringId ?? "none")
                + ", targetParty=" + (party.TargetParty?.StringId ?? "none")
                + ", shortTargetParty=" + (party.ShortTermTargetParty?.StringId ?? "none")
                + ", isEngaging=" + party.IsEngaging
                + ", mapEvent=" + (party.MapEvent != null)
                + ", besieged=" + (party.BesiegedSettlement?.StringId ?? "none")
                + ", camp=" + (party.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "none")
                + ")";
        }

        /// <summary>
        /// Throttles per party|settlement pair. The first call for a key returns true and sets its
        /// next allowed time to now plus intervalMs. With the default interval, calls at 0 s, 4 s
        /// and 10 s return true, false and true.
        /// </summary>
        internal static bool ShouldLogMirroredSiegeStart(MobileParty party, Settlement settlement, int intervalMs = 10000)
        {
            var key = (party?.StringId ?? "null") + "|" + (settlement?.StringId ?? "null");
            var now = DateTime.UtcNow;
            lock (_nextSiegeLogUtcByKey)
            {
                if (_nextSiegeLogUtcByKey.TryGetValue(key, out var next) && now < next)
                {
                    return false;
                }

                _nextSiegeLogUtcByKey[key] = now.AddMilliseconds(intervalMs);
                return true;
            }
        }

        /// <summary>
        /// Every suppression is fed to the summary aggregator whatever the log flags are. The
        /// per-event detail line needs both verbose flags and a free slot in the global detail
        /// throttle.
        /// </summary>
        internal static void RecordMirroredHandleEncounter(MobileParty party, string reason)
        {
            var partyId = party?.StringId ?? "null";
            // With a null party, the null-conditional chain yields null, so the tag becomes
            // "null:none".
            string behavior = party?.ShortTermBehavior.ToString() ?? "none";
            string behaviorTag = partyId + ":" + behavior;
            _mirroredHandleEncounterSummary.Record(partyId, reason, behavior, behaviorTag);

            if (CoopSession.EnableVerboseLogging
                && CoopSession.EnableClientEncounterSuppressionDetailLogging
                && ShouldLogMirroredHandleEncounterDetail())
            {
                DiagnosticLog2.Verbose("[CLIENT AUTH] SuppressMirroredHandleEncounter reason=" + reason
                    + " party=" + DescribeParty(party));
            }
        }

        /// <summary>
        /// One global window covers all parties, unlike the per-key siege throttle. At most one
        /// detail line is written per interval, whichever party triggers it.
        /// </summary>
        private static bool ShouldLogMirroredHandleEncounterDetail(int intervalMs = 10000)
        {
            var now = DateTime.UtcNow;
            lock (_mirroredHandleEncounterDetailLock)
            {
                if (now < _nextMirroredHandleEncounterDetailUtc)
                {
                    return false;
                }

                _nextMirroredHandleEncounterDetailUtc = now.AddMilliseconds(intervalMs);
                return true;
            }
        }

        /// <summary>
        /// Keyed by "partyId|settlementId"; the dictionary itself is the lock object in
        /// ShouldLogMirroredSiegeStart.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _nextSiegeLogUtcByKey
            = new Dictionary<string, DateTime>();
        private static readonly object _mirroredHandleEncounterDetailLock = new object();
        /// <summary>
        /// MinValue lets the first detail check always pass.
        /// </summary>
        private static DateTime _nextMirroredHandleEncounterDetailUtc = DateTime.MinValue;
        /// <summary>
        /// Summary aggregator for suppressed HandleEncounter calls, recorded with party, reason and
        /// behavior tags.
        /// </summary>
        private static readonly EventSummary _mirroredHandleEncounterSummary
            = new EventSummary("[CLIENT AUTH] SuppressMirroredHandleEncounterSummary", TimeSpan.FromSeconds(10), 5, 5, 2048);
    }

    /// <summary>
    /// Runs at Priority.First, so it runs before lower-priority prefixes on this method; returning
    /// false skips the native encounter handling.
    /// </summary>
    [HarmonyPatch(typeof(EncounterManager), nameof(EncounterManager.HandleEncounterForMobileParty))]
    internal static class SuppressClientMirroredPartyHandleEncounterPatch
    {
        /// <summary>
        /// Three outcomes: run natively, skip with no record, or skip and record the given reason.
        /// </summary>
        private readonly struct MirroredEncounterDecision
        {
            internal static readonly MirroredEncounterDecision AllowNative =
                new MirroredEncounterDecision(false, false, "");

            internal static readonly MirroredEncounterDecision SuppressSilently =
                new MirroredEncounterDecision(true, false, "");

            private MirroredEncounterDecision(bool suppress, bool logSuppression, string reason)
            {
                Suppress = suppress;
                LogSuppression = logSuppression;
                Reason = reason;
            }

            internal bool Suppress { get; }

            internal bool LogSuppression { get; }

            internal string Reason { get; }

            internal static MirroredEncounterDecision SuppressAndLog(string reason)
            {
                return new MirroredEncounterDecision(true, true, reason);
            }
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(MobileParty mobileParty)
        {
            // The timestamp is taken before the decision, so the probe's measurement covers the
            // decision work.
            var timing = PerfProbe.StartTimestamp();
            var decision = GetMirroredHandleEncounterDecision(mobileParty);
            var suppressed = decision.Suppress;
            if (!suppressed)
            {
                // Both outcomes are reported to PerfProbe, told apart only by the suppressed flag.
                PerfProbe.RecordSuppression(timing, "encounter-suppression", "HandleEncounterForMobileParty", false, "");
                return true;
            }

            if (decision.LogSuppression)
            {
                ClientEncounterSuppressionLog.RecordMirroredHandleEncounter(mobileParty, decision.Reason);
            }

            PerfProbe.RecordSuppression(timing, "encounter-suppression", "HandleEncounterForMobileParty", true, "");
            return false;
        }

        /// <summary>
        /// The checks run in order. A non-mirrored party runs natively, and so does any mirrored
        /// party while BattleSyncBehavior reports a client battle being initiated. A party that
        /// cannot reach an interaction is skipped silently. Only the remaining cases are skipped
        /// with a recorded reason.
        /// </summary>
        private static MirroredEncounterDecision GetMirroredHandleEncounterDecision(MobileParty party)
        {
            if (!ClientEncounterSuppressionLog.IsMirroredClientParty(party))
            {
                return MirroredEncounterDecision.AllowNative;
            }

            var battleBehavior = BattleSyncBehavior.Instance;
            if (battleBehavior?.IsInitiatingClientBattle == true)
            {
                return MirroredEncounterDecision.AllowNative;
            }

            if (!CouldNativeReachPartyInteraction(party))
            {
                return MirroredEncounterDecision.SuppressSilently;
            }

            // Native encounter initialization can legally read PlayerEncounter.CurrentBattle /
            // BattleBGMSetFromMission and will assert in the client's normal menu/campaign state.
            // Mirrored remote parties are visual only; client movement stays predictive until host
            // authorized encounter state arrives.
            return MirroredEncounterDecision.SuppressAndLog("mirrored-client-native-encounter-tick");
        }

        /// <summary>
        /// Returns true only for an active party that is unattached, outside any map event, not
        /// sitting in a settlement (garrisons excepted), and not besieging unless it is assaulting.
        /// It must also have either an engaging short-term behavior or a qualifying GoToPoint
        /// interactable. A false result makes the suppression silent.
        /// </summary>
        private static bool CouldNativeReachPartyInteraction(MobileParty party)
        {
            if (party == null)
            {
                return false;
            }

            if (!party.IsActive || party.AttachedTo != null || party.MapEventSide != null)
            {
                return false;
            }

            if ((party.CurrentSettlement != null && !party.IsGarrison)
                || (party.BesiegedSettlement != null && party.ShortTermBehavior != AiBehavior.AssaultSettlement))
            {
                return false;
            }

            var interactable = party.Ai?.AiBehaviorInteractable;
            // An engage/settlement behavior counts as an interaction on its own. Without one, the
            // party needs GoToPoint toward a non-null interactable that is not a settlement or
            // mobile PartyBase. The main party is also excluded while a PlayerEncounter is open.
            var hasEncounterInteraction = IsCurrentlyEngagingParty(party) || IsCurrentlyEngagingSettlement(party);
            if (!hasEncounterInteraction)
            {
                if (interactable == null
                    || party.ShortTermBehavior != AiBehavior.GoToPoint
                    || IsNativePartyBaseNoOpInteractable(interactable)
                    || (party.Party == PartyBase.MainParty && PlayerEncounter.Current != null))
                {
                    return false;
                }
            }

            // Also returns false when this party is the player's encountered party, unless a
            // current encounter exists with the player on the defending side.
            if (PlayerEncounter.EncounteredMobileParty == party
                && (PlayerEncounter.Current == null || PlayerEncounter.Current.PlayerSide != BattleSideEnum.Defender))
            {
                return false;
            }

            return true;
        }

        private static bool IsCurrentlyEngagingParty(MobileParty party)
        {
            return party.ShortTermBehavior == AiBehavior.EngageParty;
        }

        private static bool IsCurrentlyEngagingSettlement(MobileParty party)
        {
            return party.ShortTermBehavior == AiBehavior.GoToSettlement
                || party.ShortTermBehavior == AiBehavior.RaidSettlement
                || party.ShortTermBehavior == AiBehavior.AssaultSettlement
                || party.ShortTermBehavior == AiBehavior.FleeToGate;
        }

        /// <summary>
        /// True for a PartyBase that is a settlement or mobile party; false for any other
        /// interactable type, or for null.
        /// </summary>
        private static bool IsNativePartyBaseNoOpInteractable(object interactable)
        {
            var partyBase = interactable as PartyBase;
            return partyBase != null && (partyBase.IsSettlement || partyBase.IsMobile);
        }
    }

    /// <summary>
    /// Logging for this prefix is throttled per party-settlement pair, not through the shared
    /// summary.
    /// </summary>
    [HarmonyPatch(typeof(EncounterManager), nameof(EncounterManager.StartSettlementEncounter))]
    internal static class SuppressClientMirroredPartySettlementEncounterPatch
    {
        private static bool Prefix(MobileParty attackerParty, Settlement settlement)
        {
            var timing = PerfProbe.StartTimestamp();
            var suppressed = ShouldSuppressMirroredSiegeStart(attackerParty, settlement, out var reason);
            if (!suppressed)
            {
                PerfProbe.RecordSuppression(timing, "encounter-suppression", "StartSettlementEncounter", false, "");
                return true;
            }

            if (ClientEncounterSuppressionLog.ShouldLogMirroredSiegeStart(attackerParty, settlement))
            {
                DiagnosticLog2.Info("[CLIENT] Suppressed mirrored siege start settlement="
                    + (settlement?.StringId ?? "null")
                    + " reason=" + reason
                    + " party=" + ClientEncounterSuppressionLog.DescribeParty(attackerParty));
            }

            PerfProbe.RecordSuppression(timing, "encounter-suppression", "StartSettlementEncounter", true, "");
            return false;
        }

        /// <summary>
        /// SiegeSyncBehavior's defender-promotion check runs first and overrides everything. A
        /// non-mirrored attacker is allowed, and a null settlement is always suppressed. Beyond
        /// that, suppression happens only when the party's default behavior is besieging this
        /// fortification, it is not yet besieging, and no siege event exists.
        /// </summary>
        private static bool ShouldSuppressMirroredSiegeStart(MobileParty attackerParty, Settlement settlement, out string reason)
        {
            reason = "";

            var siegeBehavior = SiegeSyncBehavior.Instance;
            if (siegeBehavior?.ShouldAllowClientDefenderEncounterPromotion(settlement, attackerParty) == true)
            {
                return false;
            }

            if (!ClientEncounterSuppressionLog.IsMirroredClientParty(attackerParty))
            {
                return false;
            }

            if (settlement == null)
            {
                reason = "settlement-null";
                return true;
            }

            if (!settlement.IsFortification)
            {
                return false;
            }

            // attackerParty is non-null here because IsMirroredClientParty returned true, which it
            // never does for null.
            if (attackerParty.DefaultBehavior != AiBehavior.BesiegeSettlement)
            {
                return false;
            }

            if (attackerParty.TargetSettlement != settlement)
            {
                return false;
            }

            if (attackerParty.BesiegedSettlement != null)
            {
                return false;
            }

            if (settlement.SiegeEvent != null)
            {
                return false;
            }

            // For example, a mirrored lord whose DefaultBehavior is BesiegeSettlement, targeting a
            // castle with no SiegeEvent, gets "mirrored-client-siege-start". The same party
            // without a leader hero gets "leaderhero-null".
            reason = attackerParty.LeaderHero == null ? "leaderhero-null" : "mirrored-client-siege-start";
            return true;
        }
    }
    [HarmonyPatch(typeof(Helpers.MobilePartyHelper), nameof(Helpers.MobilePartyHelper.CreateNewClanMobileParty))]
    internal static class ClientWarPartyCreationPatch
    {
        /// <summary>
        /// Registers the new party only when every guard passes: a non-null result, no
        /// SuppressIntercept, an active client session, and a clan mode of Value1 or Value2. The
        /// clan must also be the player clan and the hero a player companion. A missing mode
        /// behavior counts as Value0 and skips registration.
        /// </summary>
        static void Postfix(
            Hero hero,
            Clan clan,
            MobileParty __result)
        {
            if (__result == null)
            {
                return;
            }

            if (ClientWarPartyCreationBehavior.SuppressIntercept)
            {
                return;
            }

            if (!CoopSession.IsClient || !CoopSession.IsActive)
            {
                return;
            }

            var mode = ClanModeSyncBehavior.Instance?.CurrentMode ?? ScopeKind.Value0;
            if (mode != ScopeKind.Value1 && mode != ScopeKind.Value2)
            {
                return;
            }

            if (clan != Clan.PlayerClan)
            {
                return;
            }

            if (hero == null || !hero.IsPlayerCompanion)
            {
                return;
            }

            ClientWarPartyCreationBehavior.RegisterPendingCreation(hero, __result);
        }
    }

    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.Actions.DisbandPartyAction), nameof(TaleWorlds.CampaignSystem.Actions.DisbandPartyAction.StartDisband))]
    internal static class ClientWarPartyDisbandPatch
    {
        /// <summary>
        /// When TryRequestClientWarPartyDisband accepts the party, the native StartDisband is
        /// skipped; otherwise it runs unchanged.
        /// </summary>
        static bool Prefix(MobileParty disbandParty)
        {
            return !ClientWarPartyCreationBehavior.TryRequestClientWarPartyDisband(disbandParty, "client-native-disband");
        }
    }
}
