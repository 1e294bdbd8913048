/*
 * Records how each mobile party looks on the map from the host, client or solo side, and compares
 * a host snapshot with a client snapshot of the same party to find where the two sides disagree.
 * CaptureSnapshot reads registry, battle, rewrite-telemetry and campaign state into a
 * PartySnapshot. It also keeps the previous sample per role, test and party in the shared
 * lastSnapshots map, so repeated samples can report elapsed time and movement. CompareSnapshots
 * turns a host/client pair into a ConvergenceRecord of mismatch categories, and some categories
 * apply only when a settlement fixture or a rewrite owner is present. The remaining helpers parse
 * auxiliary options, hash rosters, and format reports and settlement snapshots as flat text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BannerlordTogether;
using BannerlordTogether.Testing;
using Diagnostics;
using Helpers;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;

namespace TestCommands
{
    internal static partial class BattleJoinStateFixture
    {
        /// <summary>
        /// Produces one flat JSON object for a batch summary. When no comparison report exists, a
        /// fallback is made with verdict "snapshot", the batch note as detail and the entry count
        /// as the sampled total, and every other numeric field keeps its default.
        /// </summary>
        private static string BuildReportJson(DiagnosticBatch batch, ComparisonReport? report)
        {
            ComparisonReport actual = report ?? new ComparisonReport
            {
                GroupName = "snapshot",
                GroupAlias = batch.Note,
                MinCount = batch.Entries.Count
            };
            // Rows are joined with commas inside one pair of braces, so each field helper must
            // yield one complete name/value pair, and the row order here is the key order in the
            // output.
            var rows = new List<string>
            {
                JsonStringField("rowType", "summary"),
                JsonStringField("role", batch.Description),
                JsonStringField("scenario", batch.Footer),
                JsonStringField("phase", batch.Subtitle),
                JsonStringField("sampleUtc", batch.Summary),
                JsonStringField("settlementAuthorityGuardStats", batch.Details),
                JsonStringField("totals", batch.Note),
                JsonIntField("partiesSampled", actual.MinCount),
                JsonIntField("badPartiesSeeded", actual.MaxCount),
                JsonIntField("alreadyGoodPartiesLeftUntouched", actual.MinLevel),
                JsonIntField("validlyHeldPartiesLeftUntouched", actual.MaxLevel),
                JsonIntField("partiesRecoveredByProductionPath", actual.MinRank),
                JsonIntField("partiesStillValidlyScoped", actual.MaxRank),
                JsonIntField("unsupportedObservedOnlyParties", actual.MinTier),
                JsonIntField("hardFailedParties", actual.MaxTier),
                JsonIntField("missingOnClientParties", actual.MinSlot),
                JsonIntField("clientOnlyParties", actual.MaxSlot),
                JsonIntField("observedOnlyOnClientParties", actual.MaxSlot),
                JsonIntField("duplicateParties", actual.MinIndex),
                JsonIntField("stateMismatchParties", actual.MaxIndex),
                JsonIntField("hardStateMismatchParties", actual.MinScore),
                JsonIntField("validlyHeldStateMismatchParties", actual.MaxScore),
                JsonIntField("actualStateMismatchParties", actual.MinWeight),
                JsonIntField("pendingCadenceStateMismatchParties", actual.MaxWeight),
                JsonIntField("legacyCadencePossibleStateMismatchParties", actual.MinCost),
                JsonIntField("actualAfterApplyStateMismatchParties", actual.MaxCost),
                JsonIntField("actualOverdueStateMismatchParties", actual.MinGain),
                JsonIntField("actualNotCarriedByPacketStateMismatchParties", actual.MaxGain),
                JsonIntField("actualGameplayAffectingStateMismatchParties", actual.MinLoss),
                JsonIntField("actualValidlyHeldStateMismatchParties", actual.MaxLoss),
                JsonIntField("closeProximityScaryStateMismatchParties", actual.MinReach),
                JsonIntField("agedCloseProximityScaryStateMismatchParties", actual.MaxReach),
                JsonFloatField("maxActualMismatchDurationSeconds", actual.RatioA),
                JsonFloatField("maxCloseProximityScaryMismatchDurationSeconds", actual.RatioB),
                JsonFloatField("maxFailureDurationSeconds", actual.RatioC),
                JsonIntField("maxFailureConsecutiveSamples", actual.Phase),
                JsonStringField("fieldMismatchCounts", actual.LabelA),
                JsonStringField("actualFieldMismatchCounts", actual.LabelB),
                JsonStringField("scaryFieldMismatchCounts", actual.LabelC),
                JsonStringField("syncAssessmentCounts", actual.LabelD),
                JsonStringField("familyMismatchCounts", actual.LabelE),
                JsonStringField("ownerMismatchCounts", actual.LabelF),
                JsonFloatField("positionTolerance", 20f),
                JsonFloatField("targetPositionTolerance", 20f),
                JsonFloatField("cadenceBufferSeconds", 2f),
                JsonStringField("verdict", actual.GroupName),
                JsonStringField("detail", actual.GroupAlias)
            };
            return "{" + string.Join(",", rows) + "}";
        }

        /// <summary>
        /// Folds a string into the running hash one character at a time with xor-then-multiply. A
        /// final 255 is then mixed in as a terminator, so that "ab" followed by "c" hashes
        /// differently from "a" followed by "bc".
        /// </summary>
        private static void MixHash(ref uint hash, string value)
        {
            for (int index = 0; index < value.Length; index++)
            {
                hash ^= value[index];
                hash *= 16777619u;
            }
            hash ^= 255u;
            hash *= 16777619u;
        }

        /// <summary>
        /// Mixes a whole int in one xor-multiply step rather than byte by byte, and a negative
        /// value is reinterpreted as its unsigned bit pattern.
        /// </summary>
        private static void MixHash(ref uint hash, int value)
        {
            hash ^= (uint)value;
            hash *= 16777619u;
        }

        /// <summary>
        /// Builds one PartySnapshot from live campaign state plus options parsed from
        /// packet.AuxValue. As a side effect it also replaces this party's entry in lastSnapshots,
        /// so two calls for the same role, test and party measure movement between them.
        /// </summary>
        private static PartySnapshot CaptureSnapshot(MobileParty party, TestCommandPacket packet)
        {
            string worldPartyId = "";
            // The kind comes from the registry lookup by default, but a registered entry's own
            // kind replaces it below, and authority stays empty unless the registry entry itself
            // is found.
            WorldPartyKind kind = WorldPartyRegistry.GetPartyKind(party);
            string kindText = kind.ToString();
            string authority = "";
            if (WorldPartyRegistry.TryGetRegisteredParty(party, out ulong registeredId, out WorldPartyKind registeredKind))
            {
                worldPartyId = registeredId.ToString(CultureInfo.InvariantCulture);
                kindText = registeredKind.ToString();
                if (WorldPartyRegistry.TryGetEntry(registeredId, out WorldPartyRegistry.RegistryEntry entry))
                {
                    authority = entry.Authority.ToString();
                }
            }
            // The return value is ignored; a battle id of zero is written out as an empty string
            // further down.
            BattleMembership.TryGetBattle(party.StringId, out uint battleId);
            PartyMapSyncRuntime.TryGetPartyMapRewriteDiagnostics(party,
                out string rewriteState, out string rewriteOwner, out string rewriteDetail,
                out string rewriteExtraA, out string rewriteExtraB, out string rewriteExtraC, out string rewriteExtraD);
            PartyMapSyncRuntime.GetPartyMapRewriteTelemetry(party,
                out string telemetryA, out string telemetryB, out string telemetryC,
                out string bearingXText, out string bearingYText, out string motionXText, out string motionYText,
                out string telemetryD, out string telemetryE, out string telemetryF,
                out string targetXText, out string targetYText, out string telemetryG);

            DateTime now = DateTime.UtcNow;
            // A blank test id falls back to a fixed name, so samples from untagged packets still
            // share one sample key.
            string testId = string.IsNullOrWhiteSpace(packet.TestId) ? "party-map-convergence" : packet.TestId;
            string role = CoopSession.IsHost ? "host" : CoopSession.IsClient ? "client" : "solo";
            string phase = GetAuxValue(packet.AuxValue, "phase");
            string expectedSettlementId = GetAuxValue(packet.AuxValue, "expectedSettlementId");
            // An explicit expectedSettlementId takes precedence over where the party currently is.
            // If Settlement.Find returns null, or the party is in no settlement, the listed flag
            // is left empty instead of "0".
            Settlement settlement = !string.IsNullOrWhiteSpace(expectedSettlementId)
                ? Settlement.Find(expectedSettlementId)
                : party.CurrentSettlement;
            string listedInSettlement = settlement != null
                ? (settlement.Parties.Contains(party) ? "1" : "0")
                : "";
            // Prefers the rewrite telemetry's target and falls back to the engine's move target
            // when the telemetry text is empty or not an invariant-culture number.
            float targetX = ParseFloatOr(targetXText, party.MoveTargetPoint.X);
            float targetY = ParseFloatOr(targetYText, party.MoveTargetPoint.Y);
            // The key includes the role, so host and client samples of one party in the same
            // process never overwrite each other.
            string sampleKey = role + "|" + testId + "|" + party.StringId;
            float elapsedSeconds = 0f;
            float movedDistance = 0f;
            float targetMovedDistance = 0f;
            // On the first sample for a key, elapsed time and both moved distances stay zero.
            if (lastSnapshots.TryGetValue(sampleKey, out PartySampleState previous))
            {
                elapsedSeconds = (float)(now - previous.Timestamp).TotalSeconds;
                movedDistance = Distance2D(party.Position.X, party.Position.Y, previous.X2, previous.Y2);
                targetMovedDistance = Distance2D(targetX, targetY, previous.Z2, previous.Radius);
            }
            // Stored before the snapshot is built so the next call compares against this sample.
            // X2/Y2 hold the position and Z2/Radius hold the chosen target's X and Y.
            lastSnapshots[sampleKey] = new PartySampleState
            {
                Timestamp = now,
                X2 = party.Position.X,
                Y2 = party.Position.Y,
                Z2 = targetX,
                Radius = targetY
            };

            var snapshot = new PartySnapshot();
            // Shared counter that increases on every capture across all parties, so snapshots can
            // be ordered globally.
            snapshot.Stage = ++snapshotSequence;
            snapshot.NameA = testId;
            snapshot.NameB = role;
            snapshot.NameC = now.ToString("O", CultureInfo.InvariantCulture);
            // A plain case-insensitive substring test, so "preserveRows=1" matches anywhere in
            // AuxValue, including inside a longer value such as "preserveRows=10".
            snapshot.NameD = (packet.AuxValue ?? "").IndexOf("preserveRows=1", StringComparison.OrdinalIgnoreCase) >= 0 ? "1" : "0";
            snapshot.NameE = phase;
            snapshot.NameF = expectedSettlementId;
            snapshot.WeightA = (float)CampaignTime.Now.ToHours;
            snapshot.TextA = party.StringId ?? "";
            snapshot.TextB = party.LeaderHero?.StringId ?? "";
            snapshot.TextC = party.PartyComponent?.GetType().Name ?? "";
            snapshot.TextD = worldPartyId;
            snapshot.TextE = kindText;
            snapshot.TextF = authority;
            snapshot.TextG = rewriteState;
            snapshot.TextH = rewriteOwner;
            snapshot.TextI = rewriteDetail;
            snapshot.TextJ = party == MobileParty.MainParty ? "1" : "0";
            snapshot.TextK = CoopSession.GhostPartyIds.Contains(party.StringId) ? "1" : "0";
            // Both the mobile party and its underlying party must be active. TextL and TextM are
            // always the complement of each other.
            bool active = party.IsActive && (party.Party?.IsActive ?? false);
            snapshot.TextL = active ? "1" : "0";
            snapshot.TextM = active ? "0" : "1";
            snapshot.ScaleA = party.Position.X;
            snapshot.ScaleB = party.Position.Y;
            snapshot.ScaleC = party.MoveTargetPoint.X;
            snapshot.ScaleD = party.MoveTargetPoint.Y;
            // ScaleC/ScaleD keep the raw engine target and ScaleE/ScaleF the telemetry-preferred
            // one; CompareSnapshots picks between them depending on whether a rewrite owner
            // exists.
            snapshot.ScaleE = targetX;
            snapshot.ScaleF = targetY;
            snapshot.ScaleG = party.NextTargetPosition.X;
            snapshot.ScaleH = party.NextTargetPosition.Y;
            snapshot.TextN = telemetryG;
            snapshot.TextO = telemetryA;
            snapshot.TextP = telemetryB;
            snapshot.TextQ = telemetryC;
            snapshot.WeightB = elapsedSeconds;
            snapshot.WeightC = movedDistance;
            snapshot.WeightD = targetMovedDistance;
            // Bearing uses the same fallback rule: telemetry text when it parses, otherwise the
            // engine's bearing.
            snapshot.WeightE = ParseFloatOr(bearingXText, party.Bearing.x);
            snapshot.WeightF = ParseFloatOr(bearingYText, party.Bearing.y);
            snapshot.TextR = motionXText;
            snapshot.TextS = motionYText;
            snapshot.TextT = telemetryD;
            snapshot.TextU = telemetryE;
            snapshot.TextV = telemetryF;
            snapshot.TextW = party.CurrentSettlement?.StringId ?? "";
            snapshot.TextX = GetHomeSettlementId(party);
            snapshot.TextY = party.DefaultBehavior.ToString();
            snapshot.TextZ = party.ShortTermBehavior.ToString();
            // The long-term target settlement or party wins, and the short-term one is used only
            // when the long-term target is null.
            snapshot.TextAA = party.TargetSettlement?.StringId ?? party.ShortTermTargetSettlement?.StringId ?? "";
            snapshot.TextAB = party.TargetParty?.StringId ?? party.ShortTermTargetParty?.StringId ?? "";
            snapshot.TextAC = party.CurrentSettlement != null ? "1" : "0";
            snapshot.TextAD = listedInSettlement;
            snapshot.TextAE = party.AttachedTo?.StringId ?? "";
            snapshot.TextAF = party.Army?.LeaderParty?.StringId ?? "";
            snapshot.TextAG = party.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "";
            MapEvent mapEvent = party.MapEvent;
            snapshot.TextAH = mapEvent?.EventType.ToString() ?? "";
            snapshot.TextAI = party.Party?.MapEventSide != null ? "1" : "0";
            snapshot.TextAJ = BattleMembership.IsTrackedParty(party.StringId) ? "1" : "0";
            snapshot.TextAK = battleId == 0u ? "" : battleId.ToString(CultureInfo.InvariantCulture);
            snapshot.TextAL = BattleMembership.IsExcluded(party.StringId) ? "1" : "0";
            snapshot.TextAM = PlayerEncounter.Current != null ? "1" : "0";
            // A null roster counts as zero troops here.
            snapshot.CountA = party.MemberRoster?.TotalManCount ?? 0;
            snapshot.CountB = party.MemberRoster?.TotalWounded ?? 0;
            snapshot.CountC = party.PrisonRoster?.TotalManCount ?? 0;
            snapshot.TextAN = ComputeRosterHash(party);
            snapshot.TextAO = rewriteExtraA;
            snapshot.TextAP = rewriteExtraB;
            snapshot.TextAQ = rewriteExtraC;
            snapshot.TextAR = rewriteExtraD;
            return snapshot;
        }

        /// <summary>
        /// Compares host and client views of one party and returns per-category flags. FlagName
        /// lists only the categories that count as failures under the current gating, while
        /// FlagAlias lists every category that differed. For example, host at (100,200) and client
        /// at (112,216) are exactly 20 apart, so with tolerance 20 no position mismatch is
        /// reported, because the test is strictly greater than.
        /// </summary>
        private static ConvergenceRecord CompareSnapshots(PartySnapshot host, PartySnapshot client, float tolerance)
        {
            float deltaX = host.ScaleA - client.ScaleA;
            float deltaY = host.ScaleB - client.ScaleB;
            float distance = (float)Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
            // Any owner text other than "none" on either side counts as owned, including an empty
            // string.
            bool rewriteOwned = !string.Equals(host.TextH, "none", StringComparison.Ordinal)
                || !string.Equals(client.TextH, "none", StringComparison.Ordinal);
            // A fixture exists when either side was sampled with an expectedSettlementId.
            bool hasFixture = !string.IsNullOrEmpty(host.NameF) || !string.IsNullOrEmpty(client.NameF);
            // With a rewrite owner, the telemetry-preferred targets are compared; otherwise the
            // raw engine move targets are.
            float hostTargetX = rewriteOwned ? host.ScaleE : host.ScaleC;
            float hostTargetY = rewriteOwned ? host.ScaleF : host.ScaleD;
            float clientTargetX = rewriteOwned ? client.ScaleE : client.ScaleC;
            float clientTargetY = rewriteOwned ? client.ScaleF : client.ScaleD;
            bool targetFar = Distance2D(hostTargetX, hostTargetY, clientTargetX, clientTargetY) > tolerance;
            // Phase rules are enforced only in fixture runs, and a broken phase on either side is
            // reported as a settlement difference.
            bool phaseBroken = hasFixture && (!IsPhaseConsistent(host) || !IsPhaseConsistent(client));
            bool settlementDiffers = !string.Equals(host.TextW, client.TextW, StringComparison.Ordinal)
                || !string.Equals(host.TextAC, client.TextAC, StringComparison.Ordinal)
                || !string.Equals(host.TextAD, client.TextAD, StringComparison.Ordinal)
                || phaseBroken;
            // In fixture runs the settlement target must match exactly, so an empty value against
            // an id counts. Without a fixture, and always for the target party, a side with no
            // value is not treated as a difference.
            bool targetDiffers = targetFar
                || (hasFixture
                    ? !string.Equals(host.TextAA, client.TextAA, StringComparison.Ordinal)
                    : HasDifference(host.TextAA, client.TextAA))
                || HasDifference(host.TextAB, client.TextAB);
            bool activityDiffers = HasDifference(host.TextY, client.TextY) || HasDifference(host.TextZ, client.TextZ);
            bool stoppedVisual = rewriteOwned && IsMovementDivergent(host, client, tolerance);
            bool ownerDiffers = !string.Equals(host.TextG, client.TextG, StringComparison.Ordinal)
                || !string.Equals(host.TextH, client.TextH, StringComparison.Ordinal)
                || !string.Equals(host.TextI, client.TextI, StringComparison.Ordinal);
            // In fixture runs both sides must name the rewrite owner exactly, otherwise "owner" is
            // flagged even when the two sides agree.
            bool fixtureOwnerMissing = hasFixture
                && (!string.Equals(host.TextH, "PartyMapSyncRewrite", StringComparison.Ordinal)
                    || !string.Equals(client.TextH, "PartyMapSyncRewrite", StringComparison.Ordinal));
            bool rosterDiffers = host.CountA != client.CountA
                || host.CountB != client.CountB
                || !string.Equals(host.TextAN, client.TextAN, StringComparison.Ordinal);
            // In fixture runs, any battle tracking, exclusion, map-event side, player encounter or
            // event type on either side counts as a guard problem, even if host and client agree.
            bool fixtureGuarded = hasFixture
                && (host.TextAJ != "0" || client.TextAJ != "0"
                    || host.TextAL != "0" || client.TextAL != "0"
                    || host.TextAI != "0" || client.TextAI != "0"
                    || host.TextAM != "0" || client.TextAM != "0"
                    || !string.IsNullOrEmpty(host.TextAH) || !string.IsNullOrEmpty(client.TextAH));
            bool guardDiffers = !string.Equals(host.TextAJ, client.TextAJ, StringComparison.Ordinal)
                || !string.Equals(host.TextAL, client.TextAL, StringComparison.Ordinal)
                || !string.Equals(host.TextAM, client.TextAM, StringComparison.Ordinal)
                || !string.Equals(host.TextAI, client.TextAI, StringComparison.Ordinal)
                || HasDifference(host.TextAH, client.TextAH)
                || fixtureGuarded;
            // Id, leader, main-party and ghost flags must match exactly. Component type, world id,
            // kind and authority are compared only when both sides have a value.
            bool identityDiffers = !string.Equals(host.TextA, client.TextA, StringComparison.Ordinal)
                || !string.Equals(host.TextB, client.TextB, StringComparison.Ordinal)
                || HasDifference(host.TextC, client.TextC)
                || HasDifference(host.TextD, client.TextD)
                || HasDifference(host.TextE, client.TextE)
                || HasDifference(host.TextF, client.TextF)
                || !string.Equals(host.TextJ, client.TextJ, StringComparison.Ordinal)
                || !string.Equals(host.TextK, client.TextK, StringComparison.Ordinal);

            // Position, settlement, guard and identity always count. Owner, target and activity
            // count only with a rewrite owner or a fixture, and roster only with a fixture.
            var mismatches = new List<string>();
            if (distance > tolerance)
            {
                mismatches.Add("position");
            }
            if (settlementDiffers)
            {
                mismatches.Add("settlement");
            }
            if (guardDiffers)
            {
                mismatches.Add("guard");
            }
            if (identityDiffers)
            {
                mismatches.Add("identity");
            }
            if ((rewriteOwned && ownerDiffers) || fixtureOwnerMissing)
            {
                mismatches.Add("owner");
            }
            if ((rewriteOwned || hasFixture) && targetDiffers)
            {
                mismatches.Add("target");
            }
            if (stoppedVisual)
            {
                mismatches.Add("stoppedVisual");
            }
            if ((rewriteOwned || hasFixture) && activityDiffers)
            {
                mismatches.Add("activity");
            }
            if (hasFixture && rosterDiffers)
            {
                mismatches.Add("roster");
            }

            // Starts from the gated list and appends the ungated categories without duplicates,
            // keeping order. For example, with no fixture and both owners "none", a pure activity
            // difference gives FlagName "match" but FlagAlias "activity".
            var allDifferences = new List<string>(mismatches);
            if (targetDiffers && !allDifferences.Contains("target"))
            {
                allDifferences.Add("target");
            }
            if (stoppedVisual && !allDifferences.Contains("stoppedVisual"))
            {
                allDifferences.Add("stoppedVisual");
            }
            if (activityDiffers && !allDifferences.Contains("activity"))
            {
                allDifferences.Add("activity");
            }
            if (ownerDiffers && !allDifferences.Contains("owner"))
            {
                allDifferences.Add("owner");
            }
            if (rosterDiffers && !allDifferences.Contains("roster"))
            {
                allDifferences.Add("roster");
            }

            return new ConvergenceRecord
            {
                FlagWeight = distance,
                IsFlagA = targetDiffers,
                IsFlagB = stoppedVisual,
                IsFlagC = activityDiffers,
                IsFlagD = settlementDiffers,
                IsFlagE = rosterDiffers,
                IsFlagF = guardDiffers,
                IsFlagG = identityDiffers,
                FlagName = mismatches.Count == 0 ? "match" : "mismatch:" + string.Join(",", mismatches),
                FlagAlias = allDifferences.Count == 0 ? "match" : string.Join(",", allDifferences)
            };
        }

        /// <summary>
        /// Treats a missing value on either side as agreement, so only two non-empty, unequal
        /// strings differ.
        /// </summary>
        private static bool HasDifference(string left, string right)
        {
            return !string.IsNullOrEmpty(left)
                && !string.IsNullOrEmpty(right)
                && !string.Equals(left, right, StringComparison.Ordinal);
        }

        /// <summary>
        /// Flags a party that both sides think is holding still but that still shows movement. The
        /// host position is checked against its telemetry target, and the client position against
        /// its telemetry target, move target and next target, each with a fixed 0.35 threshold. For
        /// example, a client at (10,10) with next target (10.3,10.2) is about 0.36 away, which is
        /// over 0.35, so this returns true.
        /// </summary>
        private static bool IsMovementDivergent(PartySnapshot host, PartySnapshot client, float tolerance)
        {
            if (!IsHoldingState(host) || !IsHoldingState(client))
            {
                return false;
            }
            float threshold = 0.35f;
            if (Distance2D(host.ScaleA, host.ScaleB, host.ScaleE, host.ScaleF) > threshold)
            {
                return true;
            }
            if (Distance2D(client.ScaleA, client.ScaleB, client.ScaleE, client.ScaleF) > threshold)
            {
                return true;
            }
            if (Distance2D(client.ScaleA, client.ScaleB, client.ScaleC, client.ScaleD) > threshold)
            {
                return true;
            }
            if (Distance2D(client.ScaleA, client.ScaleB, client.ScaleG, client.ScaleH) > threshold)
            {
                return true;
            }
            // The client's motion text counts only when both components parse; a speed above 0.05
            // is divergent, and unparseable text is ignored.
            if (TryParseFloat(client.TextR, out float motionX)
                && TryParseFloat(client.TextS, out float motionY)
                && Math.Sqrt(motionX * motionX + motionY * motionY) > 0.05f)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Both the default and the short-term behavior must render exactly as "Hold"; any other
        /// behavior means the party is not treated as holding.
        /// </summary>
        private static bool IsHoldingState(PartySnapshot snapshot)
        {
            return string.Equals(snapshot.TextY, "Hold", StringComparison.Ordinal)
                && string.Equals(snapshot.TextZ, "Hold", StringComparison.Ordinal);
        }

        private static float Distance2D(float x1, float y1, float x2, float y2)
        {
            float dx = x1 - x2;
            float dy = y1 - y2;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Uses invariant culture and NumberStyles.Float, so null or empty text and comma-decimal
        /// text such as "1,5" both return the fallback.
        /// </summary>
        private static float ParseFloatOr(string text, float fallback)
        {
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                return fallback;
            }
            return value;
        }

        /// <summary>
        /// Case-insensitive substring flag in AuxValue, with the same loose matching as
        /// preserveRows.
        /// </summary>
        private static bool AllowsMismatch(TestCommandPacket packet)
        {
            return (packet.AuxValue ?? "").IndexOf("allowMismatch=1", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Same substring rule as AllowsMismatch, for the requireFixture option.
        /// </summary>
        private static bool RequiresFixture(TestCommandPacket packet)
        {
            return (packet.AuxValue ?? "").IndexOf("requireFixture=1", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Checks that a snapshot's settlement fields fit the phase it was taken in. Without an
        /// expected settlement, or with an unrecognised phase, it passes. "before" and
        /// "after-leave" require the party to be outside any settlement, "approach" also requires
        /// the target to be the expected settlement, and "in-settlement" requires being inside and
        /// listed there. "after-leave" additionally requires no target settlement. Phase names are
        /// compared case-insensitively.
        /// </summary>
        private static bool IsPhaseConsistent(PartySnapshot snapshot)
        {
            string expected = snapshot.NameF ?? "";
            if (string.IsNullOrEmpty(expected))
            {
                return true;
            }
            string phase = (snapshot.NameE ?? "").ToLowerInvariant();
            if (phase == "before")
            {
                return snapshot.TextW == "" && snapshot.TextAC == "0" && snapshot.TextAD == "0";
            }
            if (phase == "approach")
            {
                return snapshot.TextW == "" && snapshot.TextAC == "0" && snapshot.TextAA == expected && snapshot.TextAD == "0";
            }
            if (phase == "in-settlement")
            {
                return snapshot.TextW == expected && snapshot.TextAC == "1" && snapshot.TextAD == "1";
            }
            return phase != "after-leave"
                || (snapshot.TextW == "" && snapshot.TextAC == "0" && snapshot.TextAA == "" && snapshot.TextAD == "0");
        }

        /// <summary>
        /// Reads a value from a semicolon-separated key=value list, matching keys
        /// case-insensitively and returning the first match. Everything after the first '=' is the
        /// value, so values may contain '='. For example, "phase=before;expectedSettlementId=s1"
        /// with key "phase" gives "before", while pairs with no key before '=' are skipped.
        /// </summary>
        private static string GetAuxValue(string auxValue, string key)
        {
            if (string.IsNullOrEmpty(auxValue) || string.IsNullOrEmpty(key))
            {
                return "";
            }
            foreach (string pair in auxValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = pair.IndexOf('=');
                if (separator > 0 && string.Equals(pair.Substring(0, separator), key, StringComparison.OrdinalIgnoreCase))
                {
                    return pair.Substring(separator + 1);
                }
            }
            return "";
        }

        /// <summary>
        /// Only villager and caravan components have a home settlement here; every other party
        /// yields an empty string.
        /// </summary>
        private static string GetHomeSettlementId(MobileParty party)
        {
            if (party.PartyComponent is VillagerPartyComponent villager)
            {
                return villager.Village?.Settlement?.StringId ?? "";
            }
            if (party.PartyComponent is CaravanPartyComponent caravan)
            {
                return caravan.HomeSettlement?.StringId ?? "";
            }
            return "";
        }

        /// <summary>
        /// Entries are sorted by character id with ordinal comparison first, so the same troops in
        /// a different roster order hash the same. Each entry mixes its id characters, then its
        /// count, then its wounded count, and the result is formatted as eight lowercase hex
        /// digits.
        /// </summary>
        private static string ComputeRosterHash(MobileParty party)
        {
            uint hash = 2166136261u;
            foreach (TroopRosterElement element in party.MemberRoster.GetTroopRoster()
                .OrderBy(e => e.Character?.StringId ?? "", StringComparer.Ordinal))
            {
                string characterId = element.Character?.StringId ?? "";
                for (int index = 0; index < characterId.Length; index++)
                {
                    hash ^= characterId[index];
                    hash *= 16777619u;
                }
                hash ^= (uint)element.Number;
                hash *= 16777619u;
                hash ^= (uint)element.WoundedNumber;
                hash *= 16777619u;
            }
            return hash.ToString("x8", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A settlement with no town or no garrison party gets a fixed all-zero hash text instead
        /// of a computed one.
        /// </summary>
        private static string ComputeGarrisonHash(Settlement settlement)
        {
            MobileParty garrison = settlement.Town?.GarrisonParty;
            if (garrison != null)
            {
                return ComputeRosterHash(garrison);
            }
            return "00000000";
        }

        /// <summary>
        /// Describes a settlement and its garrison as key=value pairs joined by ';', the same shape
        /// GetAuxValue reads. A null owner, faction or garrison becomes an empty value, because
        /// concatenating null gives an empty string, and numeric fields fall back to zero.
        /// </summary>
        private static string BuildSettlementSnapshot(Settlement settlement, string phase)
        {
            Town town = settlement.Town;
            MobileParty garrison = town?.GarrisonParty;
            TroopRoster roster = garrison?.MemberRoster;
            int total = roster?.TotalManCount ?? 0;
            int healthy = roster?.TotalHealthyCount ?? 0;
            // Clamped so an inconsistent roster never reports negative wounded.
            int wounded = Math.Max(0, total - healthy);
            int stacks = roster == null ? 0 : roster.Count;
            Clan owner = settlement.OwnerClan;
            Hero ownerLeader = owner?.Leader;
            string garrisonChange = "0";
            // The garrison-change model is evaluated in a try block, so that if it throws, the
            // snapshot records "error-" plus the exception type instead of failing the whole line.
            try
            {
                if (town != null)
                {
                    garrisonChange = SettlementHelper.GetGarrisonChangeExplainedNumber(town).ResultNumber
                        .ToString("0.###", CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                garrisonChange = "error-" + ex.GetType().Name;
            }
            // Numbers use invariant culture with at most three decimals, so host and client
            // produce identical text for identical values.
            var parts = new[]
            {
                "phase=" + phase,
                "settlement=" + settlement.StringId,
                "owner=" + owner?.StringId,
                "ownerIsLocal=" + (owner == Clan.PlayerClan ? 1 : 0),
                "ownerKingdom=" + owner?.Kingdom?.StringId,
                "ownerLeader=" + ownerLeader?.StringId,
                "ownerLeaderGold=" + (ownerLeader?.Gold ?? 0).ToString(CultureInfo.InvariantCulture),
                "mapFaction=" + settlement.MapFaction?.StringId,
                "garrison=" + garrison?.StringId,
                "garrisonActualClan=" + garrison?.ActualClan?.StringId,
                "garrisonMapFaction=" + garrison?.MapFaction?.StringId,
                "total=" + total.ToString(CultureInfo.InvariantCulture),
                "healthy=" + healthy.ToString(CultureInfo.InvariantCulture),
                "wounded=" + wounded.ToString(CultureInfo.InvariantCulture),
                "stacks=" + stacks.ToString(CultureInfo.InvariantCulture),
                "hash=" + ComputeGarrisonHash(settlement),
                "change=" + garrisonChange,
                "food=" + (town?.FoodStocks ?? 0f).ToString("0.###", CultureInfo.InvariantCulture),
                "foodChange=" + (town?.FoodChange ?? 0f).ToString("0.###", CultureInfo.InvariantCulture),
                "starving=" + (settlement.IsStarving ? 1 : 0),
                "partyTradeGold=" + (garrison?.PartyTradeGold ?? 0).ToString(CultureInfo.InvariantCulture),
                "paymentLimit=" + (garrison?.PaymentLimit ?? 0).ToString(CultureInfo.InvariantCulture),
                "availableWageBudget=" + (garrison?.GetAvailableWageBudget() ?? 0).ToString(CultureInfo.InvariantCulture),
                "hasLimitedWage=" + ((garrison?.HasLimitedWage() ?? false) ? 1 : 0),
                "hasUnpaidWages=" + (garrison != null ? garrison.HasUnpaidWages : 0f).ToString("0.###", CultureInfo.InvariantCulture),
                "morale=" + (garrison?.Morale ?? 0f).ToString("0.###", CultureInfo.InvariantCulture),
                "totalWage=" + (garrison?.TotalWage ?? 0).ToString(CultureInfo.InvariantCulture),
                "partySizeLimit=" + (garrison?.Party?.PartySizeLimit).GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
                "timeHours=" + CampaignTime.Now.ToHours.ToString("0.###", CultureInfo.InvariantCulture)
            };
            return string.Join(";", parts);
        }
    }
}
