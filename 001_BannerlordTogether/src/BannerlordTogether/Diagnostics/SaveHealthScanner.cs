/*
 * Checks the live campaign for inconsistent party and siege data and logs the result. Scan
 * snapshots the mobile parties and runs four checks on each one: AI targets, besieger camp, map
 * event side and AI interactable. It then checks each settlement's siege event and collects
 * everything into one findings list that becomes a SaveHealthReport. Exceptions raised while
 * checking a party or settlement are caught and turned into findings, so one broken entry does not
 * stop the scan. LogReport writes a summary line and up to 12 findings, and writes nothing for an
 * Et report unless asked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BannerlordTogether;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;

namespace BannerlordTogether.Diagnostics
{
    internal static class SaveHealthScanner
    {
        /// <summary>
        /// Limits the finding lines per report; any extra findings are reported only as a count on
        /// the omittedFindings line.
        /// </summary>
        private const int MaxLoggedFindings = 12;

        internal static SaveHealthReport Scan(string source, bool logWhenSafe = false)
        {
            // A missing campaign yields a report with zero parties and one Eu finding. It is
            // logged whatever logWhenSafe says, because such a report is never Et.
            var campaign = Campaign.Current;
            if (campaign == null)
            {
                var missing = new SaveHealthReport(0, new[] { new HealthFinding(HealthSeverity.Eu, "campaign-null", "", "Campaign.Current is null") });
                LogReport(source, missing, true);
                return missing;
            }

            var findings = new List<HealthFinding>();
            MobileParty[] parties;
            try
            {
                // ToArray takes a snapshot, so the checks below run over a fixed array; a null
                // collection is scanned as empty.
                parties = campaign.MobileParties?.ToArray() ?? Array.Empty<MobileParty>();
            }
            catch (Exception exception)
            {
                // If the collection cannot be enumerated, the scan stops here with zero scanned
                // parties and this single Eu finding.
                findings.Add(new HealthFinding(HealthSeverity.Eu, "party-enumeration-failed", "",
                    exception.GetType().Name + ":" + exception.Message));
                var failed = new SaveHealthReport(0, findings);
                LogReport(source, failed, true);
                return failed;
            }

            foreach (var party in parties)
            {
                ScanParty(party, findings);
            }

            ScanSettlementSieges(findings);
            // The scanned count is the array length, which includes any null entries that
            // ScanParty skips.
            var result = new SaveHealthReport(parties.Length, findings);
            LogReport(source, result, logWhenSafe);
            return result;
        }

        internal static HealthSeverity ClassifyBehavior(
            AiBehavior defaultBehavior,
            bool hasTargetParty,
            bool hasTargetSettlement,
            AiBehavior shortBehavior,
            bool hasShortTargetParty,
            bool hasShortTargetSettlement,
            out string reason)
        {
            // Passes each behavior as both its int value and its name, so the rules in
            // ClassifyTargets run on plain values.
            return ClassifyTargets(
                (int)defaultBehavior,
                defaultBehavior.ToString(),
                hasTargetParty,
                hasTargetSettlement,
                (int)shortBehavior,
                shortBehavior.ToString(),
                hasShortTargetParty,
                hasShortTargetSettlement,
                out reason);
        }

        internal static HealthSeverity ClassifyTargets(
            int defaultBehavior,
            string defaultName,
            bool hasTargetParty,
            bool hasTargetSettlement,
            int shortBehavior,
            string shortName,
            bool hasShortTargetParty,
            bool hasShortTargetSettlement,
            out string reason)
        {
            // The checks run in this fixed order and the first failure wins, so only one reason
            // comes back even when several targets are missing. Example: a default EngageParty
            // with no target party gives "default-EngageParty-target-party-null" and Eu.
            if (IsPartyTargetBehavior(defaultBehavior) && !hasTargetParty)
            {
                reason = "default-" + defaultName + "-target-party-null";
                return HealthSeverity.Eu;
            }

            if (IsSettlementTargetBehavior(defaultBehavior) && !hasTargetSettlement)
            {
                reason = "default-" + defaultName + "-target-settlement-null";
                return HealthSeverity.Eu;
            }

            if (IsPartyTargetBehavior(shortBehavior) && !hasShortTargetParty)
            {
                reason = "short-" + shortName + "-target-party-null";
                return HealthSeverity.Eu;
            }

            if (IsSettlementTargetBehavior(shortBehavior) && !hasShortTargetSettlement)
            {
                reason = "short-" + shortName + "-target-settlement-null";
                return HealthSeverity.Eu;
            }

            // When every behavior has its target, the result is Et with an empty reason.
            reason = "";
            return HealthSeverity.Et;
        }

        private static void ScanParty(MobileParty party, List<HealthFinding> findings)
        {
            if (party == null)
            {
                return;
            }

            // A throw in any check adds one EU finding and skips the party's remaining checks;
            // findings already added for that party are kept.
            try
            {
                CheckBehaviorTargets(party, findings);
                CheckBesiegerCamp(party, findings);
                CheckMapEventSide(party, findings);
                CheckAiInteractable(party, findings);
            }
            catch (Exception e)
            {
                findings.Add(new HealthFinding(HealthSeverity.EU, "party-scan-failed", PartyId(party), e.GetType().Name + ":" + e.Message + " " + DescribeParty(party)));
            }
        }

        private static void CheckBehaviorTargets(MobileParty party, List<HealthFinding> findings)
        {
            var severity = ClassifyBehavior(
                party.DefaultBehavior,
                party.TargetParty != null,
                party.TargetSettlement != null,
                party.ShortTermBehavior,
                party.ShortTermTargetParty != null,
                party.ShortTermTargetSettlement != null,
                out var reason);
            // Only non-Et results become findings.
            if (severity == HealthSeverity.Et)
            {
                return;
            }

            findings.Add(new HealthFinding(severity, reason, PartyId(party), DescribeParty(party)));
        }

        private static void CheckBesiegerCamp(MobileParty party, List<HealthFinding> findings)
        {
            var camp = party.BesiegerCamp;
            if (camp == null)
            {
                return;
            }

            // A camp without a siege event or besieged settlement is Eu. The remaining camp checks
            // are skipped because there is no settlement to compare against.
            var siege = camp.SiegeEvent;
            var settlement = siege?.BesiegedSettlement;
            if (siege == null || settlement == null)
            {
                findings.Add(new HealthFinding(HealthSeverity.Eu, "besieger-camp-siege-null", PartyId(party), DescribeParty(party)));
                return;
            }

            // The main party, and any party whose StringId is in CoopSession.GhostPartyIds, skip
            // the besieger checks below.
            if (party.IsMainParty || CoopSession.GhostPartyIds.Contains(party.StringId))
            {
                return;
            }

            // The checks below are independent of one another, so one besieging party can produce
            // several findings.
            if (party.Party == null)
            {
                findings.Add(new HealthFinding(HealthSeverity.Eu, "besieger-partybase-null", PartyId(party), DescribeParty(party)));
            }

            if (!party.IsActive)
            {
                findings.Add(new HealthFinding(HealthSeverity.Eu, "besieger-inactive", PartyId(party), DescribeParty(party)));
            }

            var leader = party.LeaderHero;
            if (leader == null)
            {
                findings.Add(new HealthFinding(HealthSeverity.Eu, "besieger-leaderhero-null", PartyId(party), DescribeParty(party)));
            }
            else if (leader.IsDead || leader.IsPrisoner)
            {
                // When the leader is both dead and a prisoner, the dead reason is the one
                // reported.
                findings.Add(new HealthFinding(
                    HealthSeverity.Eu,
                    leader.IsDead ? "besieger-leader-dead" : "besieger-leader-prisoner",
                    PartyId(party),
                    DescribeParty(party)));
            }

            if (party.MapFaction == null)
            {
                findings.Add(new HealthFinding(HealthSeverity.Eu, "besieger-mapfaction-null", PartyId(party), DescribeParty(party)));
            }

            // Only a non-null target that differs from the besieged settlement counts, and it is
            // graded EU rather than Eu.
            if (party.TargetSettlement != null && party.TargetSettlement != settlement)
            {
                findings.Add(new HealthFinding(HealthSeverity.EU, "besieger-target-settlement-mismatch", PartyId(party), DescribeParty(party)));
            }
        }

        private static void CheckMapEventSide(MobileParty party, List<HealthFinding> findings)
        {
            // Parties with no PartyBase or no map event side are not checked further.
            var side = party.Party?.MapEventSide;
            if (side == null)
            {
                return;
            }

            MapEvent mapEvent = null;
            // Reading MapEvent is guarded; a throw becomes an Eu finding and ends this check.
            try
            {
                mapEvent = side.MapEvent;
            }
            catch (Exception exception)
            {
                findings.Add(new HealthFinding(HealthSeverity.Eu, "mapevent-side-read-failed", PartyId(party),
                    exception.GetType().Name + ":" + exception.Message + " " + DescribeParty(party)));
                return;
            }
            if (mapEvent == null)
            {
                findings.Add(new HealthFinding(HealthSeverity.Eu, "mapevent-side-event-null", PartyId(party), DescribeParty(party)));
                return;
            }

            // A finalized event is recorded, but the membership check below still runs.
            if (mapEvent.IsFinalized)
            {
                findings.Add(new HealthFinding(HealthSeverity.Eu, "mapevent-side-finalized", PartyId(party), DescribeParty(party)));
            }

            bool involved;
            try
            {
                // A failure to read the involved parties is graded EU, unlike a failed MapEvent
                // read, which is Eu.
                involved = mapEvent.InvolvedParties.Contains(party.Party);
            }
            catch (Exception exception)
            {
                findings.Add(new HealthFinding(HealthSeverity.EU, "mapevent-involved-read-failed", PartyId(party),
                    exception.GetType().Name + ":" + exception.Message + " " + DescribeParty(party)));
                return;
            }

            if (!involved)
            {
                findings.Add(new HealthFinding(HealthSeverity.Eu, "mapevent-side-party-missing", PartyId(party), DescribeParty(party)));
            }
        }

        private static void CheckAiInteractable(MobileParty party, List<HealthFinding> findings)
        {
            // The interactable is compared by reference against the PartyBase of each short-term
            // target.
            IInteractablePoint interactable = party.Ai?.AiBehaviorInteractable;
            if (interactable == null)
            {
                return;
            }

            var targetParty = party.ShortTermTargetParty?.Party;
            var targetSettlement = party.ShortTermTargetSettlement?.Party;
            // With no short-term target there is nothing to compare against, so no finding is
            // added.
            if (targetParty == null && targetSettlement == null)
            {
                return;
            }

            // A match with either target is accepted; only an interactable that matches neither
            // becomes an EU finding.
            if (targetParty != null && ReferenceEquals(interactable, targetParty))
            {
                return;
            }

            if (targetSettlement != null && ReferenceEquals(interactable, targetSettlement))
            {
                return;
            }

            findings.Add(new HealthFinding(
                HealthSeverity.EU,
                "ai-interactable-target-mismatch",
                PartyId(party),
                DescribeParty(party)));
        }

        private static void ScanSettlementSieges(List<HealthFinding> findings)
        {
            // Campaign.Current is read again here; a null campaign or settlement list skips the
            // siege scan.
            var campaign = Campaign.Current;
            if (campaign?.Settlements == null)
            {
                return;
            }

            foreach (var settlement in campaign.Settlements)
            {
                try
                {
                    // A null settlement entry yields a null siege through the null-conditional and
                    // is skipped.
                    var siege = settlement?.SiegeEvent;
                    if (siege == null)
                    {
                        continue;
                    }

                    if (siege.BesiegedSettlement == null)
                    {
                        findings.Add(new HealthFinding(HealthSeverity.Eu, "siege-event-settlement-null",
                            settlement?.StringId ?? "", DescribeSettlement(settlement)));
                    }
                    else if (settlement != null && siege.BesiegedSettlement != settlement)
                    {
                        // The siege event points at a different settlement than the one that holds
                        // it.
                        findings.Add(new HealthFinding(HealthSeverity.Eu, "siege-event-settlement-mismatch",
                            settlement.StringId, DescribeSettlement(settlement)));
                    }

                    // The camp check runs whatever the settlement checks above found.
                    if (siege.BesiegerCamp == null)
                    {
                        findings.Add(new HealthFinding(HealthSeverity.Eu, "siege-event-camp-null",
                            settlement?.StringId ?? "", DescribeSettlement(settlement)));
                    }
                }
                catch (Exception exception)
                {
                    // A throw becomes an EU finding carrying whatever description can be built for
                    // the settlement.
                    findings.Add(new HealthFinding(HealthSeverity.EU, "siege-scan-failed",
                        settlement?.StringId ?? "",
                        exception.GetType().Name + ":" + exception.Message + " " + DescribeSettlement(settlement)));
                }
            }
        }

        /// <summary>
        /// Behaviors that are treated as needing a non-null target party.
        /// </summary>
        private static bool IsPartyTargetBehavior(int behavior)
        {
            return behavior == (int)AiBehavior.GoAroundParty
                || behavior == (int)AiBehavior.EngageParty
                || behavior == (int)AiBehavior.EscortParty
                || behavior == (int)AiBehavior.FleeToParty;
        }

        /// <summary>
        /// Behaviors that are treated as needing a non-null target settlement.
        /// </summary>
        private static bool IsSettlementTargetBehavior(int behavior)
        {
            return behavior == (int)AiBehavior.DefendSettlement
                || behavior == (int)AiBehavior.RaidSettlement
                || behavior == (int)AiBehavior.BesiegeSettlement
                || behavior == (int)AiBehavior.GoToSettlement
                || behavior == (int)AiBehavior.AssaultSettlement
                || behavior == (int)AiBehavior.FleeToGate;
        }

        private static void LogReport(string source, SaveHealthReport report, bool logWhenSafe)
        {
            // For an Et report, a single status line is written only when logWhenSafe is set;
            // otherwise nothing is logged.
            if (report.IsSafe())
            {
                if (logWhenSafe)
                {
                    global::Diagnostics.DiagnosticLog2.WriteLine(string.Format(
                        "[SAVE HEALTH] source={0} status=Safe scannedParties={1}",
                        source,
                        report.ScannedParties()));
                }

                return;
            }

            // Severity is printed through the enum's ToString, so the log shows the HealthSeverity
            // member name.
            global::Diagnostics.DiagnosticLog2.WriteLine(string.Format(
                    "[SAVE HEALTH] source={0} status={1} ",
                    source,
                    report.Severity()) +
                string.Format(
                    "hard={0} soft={1} scannedParties={2}",
                    report.HardCount(),
                    report.SoftCount(),
                    report.ScannedParties()));
            // Findings are logged in collection order, so party findings come before siege
            // findings.
            foreach (var finding in report.Findings().Take(MaxLoggedFindings))
            {
                global::Diagnostics.DiagnosticLog2.WriteLine(string.Format(
                        "[SAVE HEALTH] source={0} severity={1} ",
                        source,
                        finding.Severity()) +
                    "reason=" + finding.Reason() +
                    " party=" + OrNone(finding.PartyId()) +
                    " " + finding.Detail());
            }

            // Example: 15 findings log 12 lines and then omittedFindings=3; with 12 or fewer the
            // difference is not positive and this line is skipped.
            var omitted = report.Findings().Count - MaxLoggedFindings;
            if (omitted > 0)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine(string.Format(
                    "[SAVE HEALTH] source={0} omittedFindings={1}",
                    source,
                    omitted));
            }
        }

        /// <summary>
        /// Builds a one-line key=value snapshot of the party's state, with missing ids printed as
        /// "none", for use as a finding's detail text.
        /// </summary>
        private static string DescribeParty(MobileParty party)
        {
            if (party == null)
            {
                return "party=null";
            }

            var stringBuilder = new StringBuilder();
            stringBuilder.Append("party=").Append(OrNone(PartyId(party)));
            stringBuilder.Append(" active=").Append(party.IsActive);
            stringBuilder.Append(" main=").Append(party.IsMainParty);
            stringBuilder.Append(" leader=").Append(OrNone(party.LeaderHero?.StringId));
            // Checked in order dead, then prisoner, so a hero that is both is shown as dead.
            stringBuilder.Append(" leaderState=").Append(
                party.LeaderHero == null
                    ? "none"
                    : party.LeaderHero.IsDead
                        ? "dead"
                        : party.LeaderHero.IsPrisoner
                            ? "prisoner"
                            : "active");
            stringBuilder.Append(" faction=").Append(OrNone(party.MapFaction?.StringId));
            stringBuilder.Append(" default=").Append(party.DefaultBehavior);
            stringBuilder.Append(" short=").Append(party.ShortTermBehavior);
            stringBuilder.Append(" targetSettlement=").Append(OrNone(party.TargetSettlement?.StringId));
            stringBuilder.Append(" shortTargetSettlement=").Append(OrNone(party.ShortTermTargetSettlement?.StringId));
            stringBuilder.Append(" targetParty=").Append(OrNone(party.TargetParty?.StringId));
            stringBuilder.Append(" shortTargetParty=").Append(OrNone(party.ShortTermTargetParty?.StringId));
            stringBuilder.Append(" camp=").Append(OrNone(party.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId));
            stringBuilder.Append(" mapEvent=").Append(OrNone(party.MapEvent?.StringId));
            stringBuilder.Append(" mapEventSettlement=").Append(OrNone(party.MapEvent?.MapEventSettlement?.StringId));
            stringBuilder.Append(" currentSettlement=").Append(OrNone(party.CurrentSettlement?.StringId));
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Builds a one-line snapshot of the settlement and its siege event, with missing ids
        /// printed as "none".
        /// </summary>
        private static string DescribeSettlement(Settlement settlement)
        {
            if (settlement == null)
            {
                return "settlement=null";
            }

            var siege = settlement.SiegeEvent;
            return string.Format(
                    "settlement={0} underSiege={1} ",
                    settlement.StringId,
                    settlement.IsUnderSiege) +
                "siegeSettlement=" +
                OrNone(siege?.BesiegedSettlement?.StringId) +
                " campLeader=" +
                OrNone(siege?.BesiegerCamp?.LeaderParty?.StringId);
        }

        private static string PartyId(MobileParty party)
        {
            // Callers pass a non-null party; a null StringId becomes "".
            return party.StringId ?? "";
        }

        private static string OrNone(string value)
        {
            // Replaces null or empty values with "none", so no key=value pair in the log is left
            // blank.
            return string.IsNullOrEmpty(value) ? "none" : value;
        }
    }
}
