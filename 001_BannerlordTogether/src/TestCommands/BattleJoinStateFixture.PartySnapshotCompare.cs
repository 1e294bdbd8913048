/*
 * Converts party records to and from a line-based key=value text form, and compares a host
 * snapshot with a client snapshot of the same parties. TryLoadSnapshot takes either inline text or
 * a snapshot-file= path. It parses one record per line through TryParseRecord and drops lines with
 * no party id. ComparePartySnapshots groups both sides by party identity and reports duplicates
 * and one-sided parties. It then diffs each one-to-one pair and grades it through AssessCorrection
 * and ClassifyMismatch. A baseline client snapshot clears the fixture's shared trackers, and each
 * pass hands its mismatch and failure keys to the prune calls.
 */
using System;
using System.Linq;

namespace TestCommands
{
    internal static partial class BattleJoinStateFixture
    {
        /// <summary>
        /// Writes one record as a single line. Each field becomes a key=value pair through
        /// EscapeKeyValue, in a fixed order, and the pairs are joined by ';'. Every key written
        /// here is one that TryParseRecord reads back by name. Only the four coordinates are
        /// formatted here; every other field is passed on as the string it is stored as.
        /// </summary>
        private static string SerializeRecord(PartyRecord record)
        {
            // The array order is the order of pairs in the output line. The parser looks keys up
            // by name, so reordering changes the text but not what loads back. Coordinates use
            // "0.###" under the invariant culture: at most three decimals, always '.' as
            // separator, so 3.14159 becomes "3.142" and 12.500 becomes "12.5". Any precision past
            // the third decimal is lost once written.
            string[] parts = new string[]
            {
                EscapeKeyValue("partyId", record.PartyId),
                EscapeKeyValue("family", record.Family),
                EscapeKeyValue("lifecycleFamily", record.LifecycleFamily),
                EscapeKeyValue("componentKind", record.ComponentKind),
                EscapeKeyValue("leaderHeroId", record.LeaderHeroId),
                EscapeKeyValue("worldPartySyncId", record.WorldPartySyncId),
                EscapeKeyValue("worldPartyKind", record.WorldPartyKind),
                EscapeKeyValue("ownerSlot", record.OwnerSlot),
                EscapeKeyValue("caravanOwnerHeroId", record.CaravanOwnerHeroId),
                EscapeKeyValue("caravanHomeSettlementId", record.CaravanHomeSettlementId),
                EscapeKeyValue("villageSettlementId", record.VillageSettlementId),
                EscapeKeyValue("militiaHomeSettlementId", record.MilitiaHomeSettlementId),
                EscapeKeyValue("oldOwner", record.OldOwner),
                EscapeKeyValue("newOwner", record.NewOwner),
                EscapeKeyValue("fallbackOwner", record.FallbackOwner),
                EscapeKeyValue("x", record.X.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)),
                EscapeKeyValue("y", record.Y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)),
                EscapeKeyValue("targetX", record.TargetX.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)),
                EscapeKeyValue("targetY", record.TargetY.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)),
                EscapeKeyValue("distanceToMainParty", record.DistanceToMainParty),
                EscapeKeyValue("distanceToRemotePlayer", record.DistanceToRemotePlayer),
                EscapeKeyValue("nearestPlayerDistance", record.NearestPlayerDistance),
                EscapeKeyValue("nearestPlayerProximity", record.NearestPlayerProximity),
                EscapeKeyValue("hostAiEvidenceEventType", record.HostAiEvidenceEventType),
                EscapeKeyValue("hostAiEvidenceSide", record.HostAiEvidenceSide),
                EscapeKeyValue("hostAiEvidenceSettlementId", record.HostAiEvidenceSettlementId),
                EscapeKeyValue("hostAiEvidenceAgeSeconds", record.HostAiEvidenceAgeSeconds),
                EscapeKeyValue("activity", record.Activity),
                EscapeKeyValue("shortActivity", record.ShortActivity),
                EscapeKeyValue("currentSettlementId", record.CurrentSettlementId),
                EscapeKeyValue("targetSettlementId", record.TargetSettlementId),
                EscapeKeyValue("targetPartyId", record.TargetPartyId),
                EscapeKeyValue("targetPartyIdentityKey", record.TargetPartyIdentityKey),
                EscapeKeyValue("armyLeaderId", record.ArmyLeaderId),
                EscapeKeyValue("attachedTo", record.AttachedTo),
                EscapeKeyValue("besiegerCamp", record.BesiegerCamp),
                EscapeKeyValue("battleId", record.BattleId),
                EscapeKeyValue("mapEventPresence", record.MapEventPresence),
                EscapeKeyValue("mapEventSidePresence", record.MapEventSidePresence),
                EscapeKeyValue("hostAiEventEvidence", record.HostAiEventEvidence),
                EscapeKeyValue("battleTracked", record.BattleTracked),
                EscapeKeyValue("frozen", record.Frozen),
                EscapeKeyValue("doNotMakeNewDecisions", record.DoNotMakeNewDecisions),
                EscapeKeyValue("hidden", record.Hidden),
                EscapeKeyValue("active", record.Active),
                EscapeKeyValue("scopedReason", record.ScopedReason),
                EscapeKeyValue("recoveryAction", record.RecoveryAction),
                EscapeKeyValue("noOpReason", record.NoOpReason),
                EscapeKeyValue("remoteBattleGuardReasonAge", record.RemoteBattleGuardReasonAge),
                EscapeKeyValue("activityEpoch", record.ActivityEpoch),
                EscapeKeyValue("correctionSequence", record.CorrectionSequence),
                EscapeKeyValue("lastCanApplyDecision", record.LastCanApplyDecision),
                EscapeKeyValue("lastCanApplyReason", record.LastCanApplyReason),
                EscapeKeyValue("syncTier", record.SyncTier),
                EscapeKeyValue("correctionAgeSeconds", record.CorrectionAgeSeconds),
                EscapeKeyValue("correctionSampleIntervalSeconds", record.CorrectionSampleIntervalSeconds),
                EscapeKeyValue("moveTargetMode", record.MoveTargetMode),
                EscapeKeyValue("authoritativeTargetX", record.AuthoritativeTargetX),
                EscapeKeyValue("authoritativeTargetY", record.AuthoritativeTargetY),
                EscapeKeyValue("interpolationMode", record.InterpolationMode),
                EscapeKeyValue("suppressionOwner", record.SuppressionOwner),
                EscapeKeyValue("suppressionOwnerId", record.SuppressionOwnerId),
                EscapeKeyValue("suppressionAgeSec", record.SuppressionAgeSec),
                EscapeKeyValue("expectedReleasePath", record.ExpectedReleasePath),
                EscapeKeyValue("lastApplyPath", record.LastApplyPath),
                EscapeKeyValue("lastReleasePath", record.LastReleasePath),
                EscapeKeyValue("suppressionVerdict", record.SuppressionVerdict),
                EscapeKeyValue("staleGuardFlag", record.StaleGuardFlag),
                EscapeKeyValue("staleSideFlag", record.StaleSideFlag),
                EscapeKeyValue("badStateFlag", record.BadStateFlag),
                EscapeKeyValue("fixtureMutation", record.FixtureMutation),
                EscapeKeyValue("productionPath", record.ProductionPath)
            };
            // Pairs are joined with ';', the separator TryParseRecord splits on. One record per
            // line matters because TryLoadSnapshot splits the payload on '\n'.
            return string.Join(";", parts);
        }
        
        /// <summary>
        /// Builds a snapshot from a payload that is either the text itself or "snapshot-file="
        /// followed by a path whose file contents replace the payload. Returns false with a message
        /// when the file is missing or no line yields a record. On success the error is an empty
        /// string and the batch is marked locked.
        /// </summary>
        private static bool TryLoadSnapshot(string payload, out DiagnosticBatch snapshot, out string error)
        {
            // The prefix check is ordinal and case-sensitive, so "Snapshot-File=..." is treated as
            // inline text and parsed as records. A null payload is treated as empty and ends in
            // the empty-snapshot error.
            if ((payload ?? "").StartsWith("snapshot-file=", StringComparison.Ordinal))
            {
                // Everything after the prefix is taken as the path with no trimming, so
                // surrounding whitespace becomes part of the name passed to File.Exists.
                string path = payload.Substring("snapshot-file=".Length);
                if (!System.IO.File.Exists(path))
                {
                    snapshot = default(DiagnosticBatch);
                    error = "health snapshot file not found: " + path;
                    return false;
                }
                // The file text fully replaces the payload and is parsed like inline text. Read
                // failures other than a missing file are not caught in this method.
                payload = System.IO.File.ReadAllText(path);
            }
            snapshot = new DiagnosticBatch
            {
                IsLocked = true,
                Entries = new System.Collections.Generic.List<PartyRecord>()
            };
            error = "";
            // Lines are split on '\n' only, and empty lines are skipped. A line TryParseRecord
            // rejects, meaning one without a partyId, is dropped with no error, so a payload with
            // some bad lines still loads the rest.
            foreach (string line in (payload ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                PartyRecord record;
                if (TryParseRecord(line, out record))
                {
                    snapshot.Entries.Add(record);
                }
            }
            
            // An empty payload, or one where every line was rejected, fails here. A successful
            // load therefore always has at least one entry.
            if (snapshot.Entries.Count == 0)
            {
                error = "empty health snapshot";
                return false;
            }
            
            snapshot.Note = SumIntegerIds(snapshot.Entries);
            return true;
        }
        
        /// <summary>
        /// Parses one line of ';'-separated key=value pairs into a record and returns false only
        /// when partyId is missing or empty. Values are percent-decoded with Uri.UnescapeDataString
        /// into a lookup table. Each field is then read by key through CountKey, or through
        /// GetFloat for the four coordinates.
        /// </summary>
        private static bool TryParseRecord(string line, out PartyRecord record)
        {
            record = default(PartyRecord);
            System.Collections.Generic.Dictionary<string, string> values = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            // A null line is treated as empty, which yields no pairs and so fails the partyId
            // check. Empty segments, as in "a=1;;b=2", are skipped.
            foreach (string pair in (line ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the first '=' splits key from value, so a value may itself contain '='. A
                // literal ';' inside a value would split the pair, so it has to reach here
                // escaped; decoding turns "%3B" back into ';' after the split.
                int separator = pair.IndexOf('=');
                // separator > 0 skips segments with no '=' and segments whose key would be empty,
                // such as "=x".
                if (separator > 0)
                {
                    // A key that appears twice keeps its last value, because the indexer
                    // overwrites the earlier one.
                    values[pair.Substring(0, separator)] = Uri.UnescapeDataString(pair.Substring(separator + 1));
                }
            }
            
            // partyId is read first because it is the only required key. When it is empty the
            // method stops, and TryLoadSnapshot discards the line.
            record.PartyId = CountKey(values, "partyId");
            if (string.IsNullOrEmpty(record.PartyId))
            {
                return false;
            }
            
            record.Family = CountKey(values, "family");
            record.LifecycleFamily = CountKey(values, "lifecycleFamily");
            record.ComponentKind = CountKey(values, "componentKind");
            record.LeaderHeroId = CountKey(values, "leaderHeroId");
            record.WorldPartySyncId = CountKey(values, "worldPartySyncId");
            record.WorldPartyKind = CountKey(values, "worldPartyKind");
            record.OwnerSlot = CountKey(values, "ownerSlot");
            record.CaravanOwnerHeroId = CountKey(values, "caravanOwnerHeroId");
            record.CaravanHomeSettlementId = CountKey(values, "caravanHomeSettlementId");
            record.VillageSettlementId = CountKey(values, "villageSettlementId");
            record.MilitiaHomeSettlementId = CountKey(values, "militiaHomeSettlementId");
            record.OldOwner = CountKey(values, "oldOwner");
            record.NewOwner = CountKey(values, "newOwner");
            record.FallbackOwner = CountKey(values, "fallbackOwner");
            // Only the four coordinates are read as numbers here. Every other field, including
            // distances, ages, sequences and the authoritative target, stays text and is parsed
            // later where needed, as AssessCorrection does with correctionSequence and
            // correctionAgeSeconds.
            record.X = GetFloat(values, "x");
            record.Y = GetFloat(values, "y");
            record.TargetX = GetFloat(values, "targetX");
            record.TargetY = GetFloat(values, "targetY");
            record.DistanceToMainParty = CountKey(values, "distanceToMainParty");
            record.DistanceToRemotePlayer = CountKey(values, "distanceToRemotePlayer");
            record.NearestPlayerDistance = CountKey(values, "nearestPlayerDistance");
            record.NearestPlayerProximity = CountKey(values, "nearestPlayerProximity");
            record.HostAiEvidenceEventType = CountKey(values, "hostAiEvidenceEventType");
            record.HostAiEvidenceSide = CountKey(values, "hostAiEvidenceSide");
            record.HostAiEvidenceSettlementId = CountKey(values, "hostAiEvidenceSettlementId");
            record.HostAiEvidenceAgeSeconds = CountKey(values, "hostAiEvidenceAgeSeconds");
            record.Activity = CountKey(values, "activity");
            record.ShortActivity = CountKey(values, "shortActivity");
            record.CurrentSettlementId = CountKey(values, "currentSettlementId");
            record.TargetSettlementId = CountKey(values, "targetSettlementId");
            record.TargetPartyId = CountKey(values, "targetPartyId");
            record.TargetPartyIdentityKey = CountKey(values, "targetPartyIdentityKey");
            record.ArmyLeaderId = CountKey(values, "armyLeaderId");
            record.AttachedTo = CountKey(values, "attachedTo");
            record.BesiegerCamp = CountKey(values, "besiegerCamp");
            record.BattleId = CountKey(values, "battleId");
            record.MapEventPresence = CountKey(values, "mapEventPresence");
            record.MapEventSidePresence = CountKey(values, "mapEventSidePresence");
            record.HostAiEventEvidence = CountKey(values, "hostAiEventEvidence");
            record.BattleTracked = CountKey(values, "battleTracked");
            record.Frozen = CountKey(values, "frozen");
            record.DoNotMakeNewDecisions = CountKey(values, "doNotMakeNewDecisions");
            record.Hidden = CountKey(values, "hidden");
            record.Active = CountKey(values, "active");
            // interactable, playerEncounterGuard, reasonOwner, reasonAge, releaseEligibility and
            // postRecoveryActivityTarget are read here but are not among the keys SerializeRecord
            // writes.
            record.Interactable = CountKey(values, "interactable");
            record.PlayerEncounterGuard = CountKey(values, "playerEncounterGuard");
            record.ScopedReason = CountKey(values, "scopedReason");
            record.ReasonOwner = CountKey(values, "reasonOwner");
            record.ReasonAge = CountKey(values, "reasonAge");
            record.ReleaseEligibility = CountKey(values, "releaseEligibility");
            record.RecoveryAction = CountKey(values, "recoveryAction");
            record.PostRecoveryActivityTarget = CountKey(values, "postRecoveryActivityTarget");
            record.NoOpReason = CountKey(values, "noOpReason");
            record.RemoteBattleGuardReasonAge = CountKey(values, "remoteBattleGuardReasonAge");
            record.ActivityEpoch = CountKey(values, "activityEpoch");
            record.CorrectionSequence = CountKey(values, "correctionSequence");
            record.LastCanApplyDecision = CountKey(values, "lastCanApplyDecision");
            record.LastCanApplyReason = CountKey(values, "lastCanApplyReason");
            record.SyncTier = CountKey(values, "syncTier");
            record.CorrectionAgeSeconds = CountKey(values, "correctionAgeSeconds");
            record.CorrectionSampleIntervalSeconds = CountKey(values, "correctionSampleIntervalSeconds");
            record.MoveTargetMode = CountKey(values, "moveTargetMode");
            record.AuthoritativeTargetX = CountKey(values, "authoritativeTargetX");
            record.AuthoritativeTargetY = CountKey(values, "authoritativeTargetY");
            record.InterpolationMode = CountKey(values, "interpolationMode");
            record.SuppressionOwner = CountKey(values, "suppressionOwner");
            record.SuppressionOwnerId = CountKey(values, "suppressionOwnerId");
            record.SuppressionAgeSec = CountKey(values, "suppressionAgeSec");
            record.ExpectedReleasePath = CountKey(values, "expectedReleasePath");
            record.LastApplyPath = CountKey(values, "lastApplyPath");
            record.LastReleasePath = CountKey(values, "lastReleasePath");
            record.SuppressionVerdict = CountKey(values, "suppressionVerdict");
            record.StaleGuardFlag = CountKey(values, "staleGuardFlag");
            record.StaleSideFlag = CountKey(values, "staleSideFlag");
            record.BadStateFlag = CountKey(values, "badStateFlag");
            record.FixtureMutation = CountKey(values, "fixtureMutation");
            record.ProductionPath = CountKey(values, "productionPath");
            return true;
        }
        
        /// <summary>
        /// Diffs a host snapshot against a client snapshot. GroupName is "match" only when there
        /// are no duplicate identities, no party present on one side only, no bad-state flags and
        /// no mismatch that is both actual and locked. Parties are paired by FormatPartyIdentity,
        /// and each finding becomes a row in Members. Every finding's key is passed with
        /// clientSnapshot.Summary to RecordFailureTiming or RecordMismatchTiming, whose results
        /// feed the report's maximum ratio, count and age figures.
        /// </summary>
        private static ComparisonReport ComparePartySnapshots(DiagnosticBatch hostSnapshot, DiagnosticBatch clientSnapshot)
        {
            // A client snapshot whose Subtitle is "baseline", in any letter case, clears
            // baselineEntries and lastEntries before anything is compared.
            if (string.Equals(clientSnapshot.Subtitle, "baseline", StringComparison.OrdinalIgnoreCase))
            {
                baselineEntries.Clear();
                lastEntries.Clear();
            }
            
            System.Collections.Generic.List<string> summaryParts = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<string> rows = new System.Collections.Generic.List<string>();
            // fieldCounts tallies every mismatched field name plus the duplicate and presence
            // kinds. actualFieldCounts takes only fields of mismatches judged actual.
            // closeScaryFieldCounts takes only the party fields of close-scope actual mismatches.
            // These become LabelA to LabelC through FormatCounts.
            System.Collections.Generic.Dictionary<string, int> fieldCounts = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
            System.Collections.Generic.Dictionary<string, int> actualFieldCounts = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
            System.Collections.Generic.Dictionary<string, int> closeScaryFieldCounts = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
            // verdictCounts, familyCounts and ownerCounts become LabelD to LabelF. familyCounts
            // and ownerCounts get one entry per one-sided party and per state mismatch, and none
            // for duplicates.
            System.Collections.Generic.Dictionary<string, int> verdictCounts = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
            System.Collections.Generic.Dictionary<string, int> familyCounts = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
            System.Collections.Generic.Dictionary<string, int> ownerCounts = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
            // mismatchKeys and failureKeys collect every tracker key used in this pass. They are
            // handed to the prune calls once all loops have run.
            System.Collections.Generic.HashSet<string> mismatchKeys = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            System.Collections.Generic.HashSet<string> failureKeys = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            // Ordinal grouping by identity means repeated records on one side form a single group
            // with Count above one. Only identities with exactly one record on each side are
            // diffed field by field.
            System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<PartyRecord>> hostGroups = hostSnapshot.Entries.GroupBy(FormatPartyIdentity, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);
            System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<PartyRecord>> clientGroups = clientSnapshot.Entries.GroupBy(FormatPartyIdentity, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);
            // duplicateCount counts identities, not surplus records. An identity appearing three
            // times on the host adds 1, and one duplicated on both sides adds 2.
            int duplicateCount = hostGroups.Values.Count(list => list.Count > 1) + clientGroups.Values.Count(list => list.Count > 1);
            // A duplicated identity still counts as present, so it is never also counted as
            // missing or client-only.
            int missingCount = hostGroups.Keys.Count(key => !clientGroups.ContainsKey(key));
            int clientOnlyCount = clientGroups.Keys.Count(key => !hostGroups.ContainsKey(key));
            // badCount adds client and host records whose BadStateFlag is "1". Both predicates
            // test the same field, so a party flagged on both sides adds 2.
            int badCount = clientSnapshot.Entries.Count(IsFlagOneB) + hostSnapshot.Entries.Count(IsFlagOneC);
            int mismatchCount = 0;
            int hardMismatchCount = 0;
            int validlyHeldCount = 0;
            int actualMismatchCount = 0;
            int pendingCadenceCount = 0;
            int legacyCadenceCount = 0;
            int afterApplyCount = 0;
            int overdueCount = 0;
            int notCarriedCount = 0;
            int hardActualCount = 0;
            int validlyHeldActualCount = 0;
            int closeScaryCount = 0;
            int agedCloseScaryCount = 0;
            // The maximum figures start at 0 and only grow, so they stay 0 in the report when
            // nothing feeds them.
            float maxActualAge = 0;
            float maxCloseScaryAge = 0;
            float maxFailureRatio = 0;
            int maxFailureCount = 0;
            // Each duplicate group yields one row built from its first record, with the group size
            // passed as the host count. Duplicates are not diffed and do not touch familyCounts or
            // ownerCounts.
            foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<PartyRecord>> entry in hostGroups.Where(pair => pair.Value.Count > 1))
            {
                CountKey(fieldCounts, "duplicate-host");
                // A tracker key is the finding kind, then '|', then the identity. The same party
                // can therefore hold separate entries for different kinds of failure.
                FailureTiming timing = RecordFailureTiming("duplicate-host|" + entry.Key, clientSnapshot.Summary, failureKeys);
                maxFailureRatio = Math.Max(maxFailureRatio, timing.Ratio);
                maxFailureCount = Math.Max(maxFailureCount, timing.Count);
                rows.Add(BuildDiffRow(clientSnapshot, "duplicate-host", entry.Key, entry.Value[0], null, entry.Value.Count, 0, timing));
            }
            
            foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<PartyRecord>> entry in clientGroups.Where(pair => pair.Value.Count > 1))
            {
                CountKey(fieldCounts, "duplicate-client");
                FailureTiming timing = RecordFailureTiming("duplicate-client|" + entry.Key, clientSnapshot.Summary, failureKeys);
                maxFailureRatio = Math.Max(maxFailureRatio, timing.Ratio);
                maxFailureCount = Math.Max(maxFailureCount, timing.Count);
                rows.Add(BuildDiffRow(clientSnapshot, "duplicate-client", entry.Key, null, entry.Value[0], 0, entry.Value.Count, timing));
            }
            
            // Host-only parties produce a row carrying the host record, with counts of 1 host and
            // 0 client. missingCount was computed from the same condition, so it equals the number
            // of rows this loop adds.
            foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<PartyRecord>> entry in hostGroups.Where(pair => !clientGroups.ContainsKey(pair.Key)))
            {
                PartyRecord hostOnly = entry.Value[0];
                CountKey(fieldCounts, "missing-on-client");
                CountKey(familyCounts, hostOnly.Family);
                CountKey(ownerCounts, FormatOwner(hostOnly));
                FailureTiming timing = RecordFailureTiming("missing-on-client|" + entry.Key, clientSnapshot.Summary, failureKeys);
                maxFailureRatio = Math.Max(maxFailureRatio, timing.Ratio);
                maxFailureCount = Math.Max(maxFailureCount, timing.Count);
                rows.Add(BuildDiffRow(clientSnapshot, "missing-on-client", entry.Key, hostOnly, null, 1, 0, timing));
            }
            
            // Client-only parties are handled the same way, with the client record and counts of 0
            // and 1.
            foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<PartyRecord>> entry in clientGroups.Where(pair => !hostGroups.ContainsKey(pair.Key)))
            {
                PartyRecord clientOnly = entry.Value[0];
                CountKey(fieldCounts, "observed-only-on-client");
                CountKey(familyCounts, clientOnly.Family);
                CountKey(ownerCounts, FormatOwner(clientOnly));
                FailureTiming timing = RecordFailureTiming("observed-only-on-client|" + entry.Key, clientSnapshot.Summary, failureKeys);
                maxFailureRatio = Math.Max(maxFailureRatio, timing.Ratio);
                maxFailureCount = Math.Max(maxFailureCount, timing.Count);
                rows.Add(BuildDiffRow(clientSnapshot, "observed-only-on-client", entry.Key, null, clientOnly, 0, 1, timing));
            }
            
            foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<PartyRecord>> entry in hostGroups)
            {
                System.Collections.Generic.List<PartyRecord> clientEntries;
                // Field-level diffing runs only on identities present exactly once on both sides.
                // Duplicated and one-sided identities were already reported above and are skipped
                // here.
                if (!clientGroups.TryGetValue(entry.Key, out clientEntries) || clientEntries.Count != 1 || entry.Value.Count != 1)
                {
                    continue;
                }
                
                PartyRecord hostRecord = entry.Value[0];
                PartyRecord clientRecord = clientEntries[0];
                // CollectMismatchFields returns the names of the differing fields. An empty list
                // means the pair agrees and adds nothing to any count or row.
                System.Collections.Generic.List<string> fields = CollectMismatchFields(hostRecord, clientRecord);
                if (fields.Count == 0)
                {
                    continue;
                }
                
                mismatchCount++;
                CorrectionAssessment assessment = AssessCorrection(hostRecord, clientRecord, fields);
                string mismatchKind = assessment.KeyName;
                // The key includes the field list, so a change in which fields differ gives a new
                // key. For example, "<identity>|x,y" in one pass and "<identity>|x" in the next
                // are two different keys.
                string mismatchKey = FormatPartyIdentity(hostRecord) + "|" + string.Join(",", fields);
                mismatchKeys.Add(mismatchKey);
                // AssessCorrection always leaves Range at 0. Any age the aged check below sees
                // therefore comes from the assessment RecordMismatchTiming returns, which replaces
                // the local copy from here on.
                assessment = RecordMismatchTiming(mismatchKey, clientSnapshot.Summary, assessment);
                // closeScary needs all three conditions. The mismatch must be actual. At least one
                // field must survive GetPartyKey, so it is not only presence, duplicate, bad-state
                // or suppressed markers. And IsNearbyScopeEitherSide must hold for the pair.
                bool closeScary = assessment.IsEnabled && AnyEntryNonEmpty(fields) && IsNearbyScopeEitherSide(hostRecord, clientRecord);
                // Aged means Range exceeds Speed, the deadline AssessCorrection set as the sample
                // interval plus 2 seconds. With a 1-second interval the deadline is 3, so a Range
                // of 3 is not aged but 3.5 is.
                bool agedCloseScary = closeScary && assessment.Range > assessment.Speed;
                if (closeScary)
                {
                    closeScaryCount++;
                    maxCloseScaryAge = Math.Max(maxCloseScaryAge, assessment.Range);
                    foreach (string key in GetPartyKey(fields))
                    {
                        CountKey(closeScaryFieldCounts, key);
                    }
                }
                
                // An aged close mismatch is promoted. It becomes hard, and it is treated as
                // locked, so it gets its own failure timing and counts toward hardActualCount. Its
                // verdict name is also replaced, which keeps it out of the per-verdict counters
                // below.
                if (agedCloseScary)
                {
                    agedCloseScaryCount++;
                    assessment.IsVisible = true;
                    assessment.IsLockedSetting = true;
                    assessment.ValueName = "aged-close-proximity-scary";
                }
                
                // These two flags are written for every mismatch, so both are false when the pair
                // is not close-scope.
                assessment.IsRequired = closeScary;
                assessment.IsHiddenSetting = agedCloseScary;
                FailureTiming stateTiming = default(FailureTiming);
                // Only locked mismatches get a "state|" failure entry, which also puts their key
                // into failureKeys. For the rest, stateTiming stays default and is passed to the
                // row as such.
                if (assessment.IsLockedSetting)
                {
                    stateTiming = RecordFailureTiming("state|" + mismatchKey, clientSnapshot.Summary, failureKeys);
                    maxFailureRatio = Math.Max(maxFailureRatio, stateTiming.Ratio);
                    maxFailureCount = Math.Max(maxFailureCount, stateTiming.Count);
                }
                
                CountKey(verdictCounts, assessment.ValueName);
                if (assessment.IsDefault)
                {
                    validlyHeldCount++;
                }
                
                if (assessment.IsVisible)
                {
                    hardMismatchCount++;
                }
                
                // Actual mismatches feed the actual counters and maxActualAge. hardActualCount,
                // for mismatches both actual and locked, is the one mismatch count that makes the
                // report fail.
                if (assessment.IsEnabled)
                {
                    actualMismatchCount++;
                    if (assessment.IsDefault)
                    {
                        validlyHeldActualCount++;
                    }
                    
                    if (assessment.IsLockedSetting)
                    {
                        hardActualCount++;
                    }
                    
                    maxActualAge = Math.Max(maxActualAge, assessment.Range);
                }
                
                // Verdicts with no branch here are counted only in verdictCounts and the general
                // totals. These are actual-unclassified, host-ai-event-evidence-covered and
                // aged-close-proximity-scary.
                if (string.Equals(assessment.ValueName, "pending-cadence", StringComparison.Ordinal))
                {
                    pendingCadenceCount++;
                }
                else if (string.Equals(assessment.ValueName, "legacy-cadence-possible", StringComparison.Ordinal))
                {
                    legacyCadenceCount++;
                }
                else if (string.Equals(assessment.ValueName, "actual-after-apply", StringComparison.Ordinal))
                {
                    afterApplyCount++;
                }
                else if (string.Equals(assessment.ValueName, "actual-overdue", StringComparison.Ordinal))
                {
                    overdueCount++;
                }
                else if (string.Equals(assessment.ValueName, "actual-not-carried-by-packet", StringComparison.Ordinal))
                {
                    notCarriedCount++;
                }
                
                // Every field name is tallied, markers included, so one mismatch with three fields
                // adds three entries to fieldCounts.
                foreach (string field in fields)
                {
                    CountKey(fieldCounts, field);
                    if (assessment.IsEnabled)
                    {
                        CountKey(actualFieldCounts, field);
                    }
                }
                
                // Family falls back to the host's when the client's is empty. The owner is always
                // taken from the client record.
                CountKey(familyCounts, string.IsNullOrEmpty(clientRecord.Family) ? hostRecord.Family : clientRecord.Family);
                CountKey(ownerCounts, FormatOwner(clientRecord));
                rows.Add(BuildStateDiffRow(clientSnapshot, hostRecord, clientRecord, fields, assessment, stateTiming));
                // Only the first six mismatches, in hostGroups order, add a verdict:kind:partyId
                // entry. The totals appended below are not capped, so the alias can hold more than
                // six parts.
                if (summaryParts.Count < 6)
                {
                    summaryParts.Add(assessment.ValueName + ":" + mismatchKind + ":" + hostRecord.PartyId);
                }
            }
            
            // Pruning runs after every loop, so both sets hold all keys this pass touched,
            // including "state|" keys added only for locked mismatches.
            PruneWorldTrackers(mismatchKeys);
            PruneSyncTrackers(failureKeys);
            // Each total is appended only when it is non-zero, in a fixed order, so an all-clear
            // pass leaves summaryParts empty and the alias becomes "match".
            if (missingCount > 0)
            {
                summaryParts.Add(string.Format("missing={0}", missingCount));
            }
            
            if (clientOnlyCount > 0)
            {
                summaryParts.Add(string.Format("clientOnly={0}", clientOnlyCount));
            }
            
            if (duplicateCount > 0)
            {
                summaryParts.Add(string.Format("duplicate={0}", duplicateCount));
            }
            
            if (badCount > 0)
            {
                summaryParts.Add(string.Format("bad={0}", badCount));
            }
            
            if (mismatchCount > 0)
            {
                summaryParts.Add(string.Format("mismatch={0}", mismatchCount));
            }
            
            if (actualMismatchCount > 0)
            {
                summaryParts.Add(string.Format("actualMismatch={0}", actualMismatchCount));
            }
            
            if (closeScaryCount > 0)
            {
                summaryParts.Add(string.Format("closeScary={0}", closeScaryCount));
            }
            
            if (agedCloseScaryCount > 0)
            {
                summaryParts.Add(string.Format("agedCloseScary={0}", agedCloseScaryCount));
            }
            
            if (pendingCadenceCount > 0)
            {
                summaryParts.Add(string.Format("pendingCadence={0}", pendingCadenceCount));
            }
            
            if (legacyCadenceCount > 0)
            {
                summaryParts.Add(string.Format("legacyCadencePossible={0}", legacyCadenceCount));
            }
            
            if (hardMismatchCount > 0)
            {
                summaryParts.Add(string.Format("hardMismatch={0}", hardMismatchCount));
            }
            
            if (validlyHeldCount > 0)
            {
                summaryParts.Add(string.Format("validlyHeldMismatch={0}", validlyHeldCount));
            }
            
            // These counts read only the client snapshot's own verdict fields and do not depend on
            // pairing with the host.
            int recoveredCount = clientSnapshot.Entries.Count(IsProductionRecoveredUnflagged);
            int validlyHeldRecordCount = clientSnapshot.Entries.Count(IsValidlyHeldB);
            int alreadyGoodCount = clientSnapshot.Entries.Count(IsAlreadyGoodB);
            int presenceMismatchCount = missingCount + clientOnlyCount;
            // Mismatches that are not both actual and locked are left out of the failing total. A
            // pass can therefore have GroupName "match" while GroupAlias still lists per-mismatch
            // entries and totals such as mismatch=2 and pendingCadence=2.
            int failingCount = duplicateCount + missingCount + clientOnlyCount + badCount + hardActualCount;
            // The report's generic slots carry the counters in pairs. MinTier and MaxTier hold
            // presence mismatches and the failing total. MinSlot/MaxSlot hold missing and
            // client-only, and MinIndex/MaxIndex hold duplicates and mismatches. RatioA to RatioC
            // hold the maximum actual age, close-scary age and failure ratio. MaxLevel and MaxRank
            // both hold validlyHeldRecordCount.
            return new ComparisonReport
            {
                GroupName = failingCount == 0 ? "match" : "mismatch",
                GroupAlias = summaryParts.Count == 0 ? "match" : string.Join("|", summaryParts),
                MinCount = clientSnapshot.Entries.Count,
                MaxCount = clientSnapshot.Entries.Count(HasNonEmptyReason),
                MinLevel = alreadyGoodCount,
                MaxLevel = validlyHeldRecordCount,
                MinRank = recoveredCount,
                MaxRank = validlyHeldRecordCount,
                MinTier = presenceMismatchCount,
                MaxTier = failingCount,
                MinSlot = missingCount,
                MaxSlot = clientOnlyCount,
                MinIndex = duplicateCount,
                MaxIndex = mismatchCount,
                MinScore = hardMismatchCount,
                MaxScore = validlyHeldCount,
                MinWeight = actualMismatchCount,
                MaxWeight = pendingCadenceCount,
                MinCost = legacyCadenceCount,
                MaxCost = afterApplyCount,
                MinGain = overdueCount,
                MaxGain = notCarriedCount,
                MinLoss = hardActualCount,
                MaxLoss = validlyHeldActualCount,
                MinReach = closeScaryCount,
                MaxReach = agedCloseScaryCount,
                RatioA = maxActualAge,
                RatioB = maxCloseScaryAge,
                RatioC = maxFailureRatio,
                Phase = maxFailureCount,
                LabelA = FormatCounts(fieldCounts),
                LabelB = FormatCounts(actualFieldCounts),
                LabelC = FormatCounts(closeScaryFieldCounts),
                LabelD = FormatCounts(verdictCounts),
                LabelE = FormatCounts(familyCounts),
                LabelF = FormatCounts(ownerCounts),
                Members = rows
            };
        }
        
        /// <summary>
        /// Names the kind of a state mismatch by the first rule that matches, in this order:
        /// validly held pair, differing owner, map-sync rewrite ownership on either side, lord or
        /// army family on either side, otherwise target/activity drift. Order settles overlaps, so
        /// a lord party whose owners differ is reported as owner-handoff-mismatch.
        /// </summary>
        private static string ClassifyMismatch(PartyRecord host, PartyRecord client)
        {
            if (IsValidlyHeldStatePair(host, client))
            {
                return "validly-held-scope-drift";
            }
            
            // Owners are compared as FormatOwner strings with ordinal equality, so any difference
            // in that rendering counts as a handoff.
            if (!string.Equals(FormatOwner(host), FormatOwner(client), StringComparison.Ordinal))
            {
                return "owner-handoff-mismatch";
            }
            
            if (string.Equals(host.NewOwner, "PartyMapSyncRewrite", StringComparison.Ordinal) || string.Equals(client.NewOwner, "PartyMapSyncRewrite", StringComparison.Ordinal))
            {
                return "rewrite-owned-state-mismatch";
            }
            
            // Any one of the six family tests is enough, so one side being "lord" suffices even
            // when the other side's family differs.
            if (string.Equals(host.Family, "lord", StringComparison.Ordinal) || string.Equals(client.Family, "lord", StringComparison.Ordinal) || string.Equals(host.Family, "army-leader", StringComparison.Ordinal) || string.Equals(client.Family, "army-leader", StringComparison.Ordinal) || string.Equals(host.Family, "army-member", StringComparison.Ordinal) || string.Equals(client.Family, "army-member", StringComparison.Ordinal))
            {
                return "legacy-lord-army-surface-mismatch";
            }
            
            return "legacy-target-activity-drift";
        }
        
        /// <summary>
        /// Decides whether a state mismatch is actual or is still explained by correction cadence
        /// or evidence. It reads each side's correctionSequence and correctionAgeSeconds, treating
        /// missing or unparsable values as 0. The first matching branch sets the verdict. If none
        /// matches, the verdict stays actual-unclassified and the mismatch counts as actual.
        /// </summary>
        private static CorrectionAssessment AssessCorrection(PartyRecord host, PartyRecord client, System.Collections.Generic.List<string> fields)
        {
            string mismatchKind = ClassifyMismatch(host, client);
            bool mapSyncOwned = IsMapSyncOwned(host) || IsMapSyncOwned(client);
            bool aiPositionOwned = IsAiPositionOwned(host) || IsAiPositionOwned(client);
            bool validlyHeld = string.Equals(mismatchKind, "validly-held-scope-drift", StringComparison.Ordinal);
            bool suppressed = AnyEntryMatches(fields);
            int parsedHostSequence;
            int hostSequence = TryParseInt(host.CorrectionSequence, out parsedHostSequence) ? parsedHostSequence : 0;
            int parsedClientSequence;
            int clientSequence = TryParseInt(client.CorrectionSequence, out parsedClientSequence) ? parsedClientSequence : 0;
            float parsedHostAge;
            float hostAge = TryParseFloat(host.CorrectionAgeSeconds, out parsedHostAge) ? parsedHostAge : 0f;
            float parsedClientAge;
            float clientAge = TryParseFloat(client.CorrectionAgeSeconds, out parsedClientAge) ? parsedClientAge : 0f;
            float sampleInterval = ResolveSampleInterval(host, client);
            // The deadline is one sample interval plus 2 seconds; an interval of 1.5 gives 3.5.
            float deadline = sampleInterval + 2f;
            string verdict = "actual-unclassified";
            bool actual = true;
            // Map-sync-owned with the host ahead, e.g. host sequence 5 and client 4. With a
            // deadline of 3, a host age of 3 is still pending because the test is <=, while 3.1
            // falls through to actual-overdue.
            if (mapSyncOwned && hostSequence > clientSequence && hostAge <= deadline)
            {
                verdict = "pending-cadence";
                actual = false;
            }
            else if (mapSyncOwned && hostSequence > clientSequence)
            {
                // The host is ahead but past the deadline, so the mismatch stays actual.
                verdict = "actual-overdue";
            }
            else if (mapSyncOwned && hostSequence == clientSequence && hostSequence > 0)
            {
                // Equal sequences above 0 give actual-not-carried-by-packet when every field is
                // one AllEntriesAccepted lists, and actual-after-apply otherwise; both stay
                // actual. Sequences that are both 0, or a client ahead of the host, skip all three
                // map-sync branches.
                verdict = AllEntriesAccepted(fields) ? "actual-not-carried-by-packet" : "actual-after-apply";
            }
            else if (aiPositionOwned && AllEntriesQualify(fields))
            {
                // Legacy AI-position ownership excuses the mismatch only when every field is a
                // host-not-applied or remote-packet field, and only after the map-sync branches
                // have not matched.
                verdict = "legacy-cadence-possible";
                actual = false;
            }
            else if (IsHostAiEventCovered(host, client, fields))
            {
                // Reached only when no earlier branch matched, so map-sync and legacy ownership
                // take precedence over event evidence.
                verdict = "host-ai-event-evidence-covered";
                actual = false;
            }
            
            // IsVisible marks hard mismatches, meaning actual and not validly held.
            // IsLockedSetting marks actual mismatches that include a suppression field. Priority
            // and Rank hold the host and client sequences, Weight and Scale their ages, Offset the
            // sample interval and Speed the deadline. Range starts at 0.
            return new CorrectionAssessment
            {
                KeyName = mismatchKind,
                ValueName = verdict,
                IsEnabled = actual,
                IsVisible = actual && !validlyHeld,
                IsLockedSetting = actual & suppressed,
                IsDefault = validlyHeld,
                Priority = hostSequence,
                Rank = clientSequence,
                Weight = hostAge,
                Scale = clientAge,
                Offset = sampleInterval,
                Speed = deadline,
                Range = 0f,
                Slot = 0
            };
        }
        
        /// <summary>
        /// True when any of three owner or path fields names the map-sync rewrite or batch.
        /// Matching is ordinal, so letter case must match exactly.
        /// </summary>
        private static bool IsMapSyncOwned(PartyRecord record)
        {
            return string.Equals(record.NewOwner, "PartyMapSyncRewrite", StringComparison.Ordinal) || string.Equals(record.LastApplyPath, "PartyMapSyncBatch", StringComparison.Ordinal) || string.Equals(record.ProductionPath, "PartyMapSyncBatch", StringComparison.Ordinal);
        }
        
        /// <summary>
        /// True when the old owner, fallback owner or suppression owner names the legacy
        /// AI-position path, again by exact ordinal match.
        /// </summary>
        private static bool IsAiPositionOwned(PartyRecord record)
        {
            return string.Equals(record.OldOwner, "AiPositionBatch", StringComparison.Ordinal) || string.Equals(record.FallbackOwner, "old", StringComparison.Ordinal) || string.Equals(record.SuppressionOwner, "LegacyAiPositionMirror", StringComparison.Ordinal);
        }
        
        /// <summary>
        /// True only when the list is non-empty and every field is a host-not-applied-* field, the
        /// host apply-path mismatch or an unprocessed remote packet.
        /// </summary>
        private static bool AllEntriesQualify(System.Collections.Generic.List<string> fields)
        {
            // The Count check is needed because All on an empty list returns true, which would
            // excuse a mismatch with no fields.
            if (fields.Count > 0)
            {
                return fields.All(field => field.StartsWith("actual-host-not-applied-", StringComparison.Ordinal) || string.Equals(field, "actual-host-apply-path-mismatch", StringComparison.Ordinal) || string.Equals(field, "actual-remote-packet-not-processed", StringComparison.Ordinal));
            }
            
            return false;
        }
        
        /// <summary>
        /// Treats a mismatch as covered by host AI event evidence only when the data backs the
        /// client's claim. The client's scoped reason must be host-ai-event-evidence with non-blank
        /// evidence text. The host must be in a map event and the client not. The client's evidence
        /// must name the host's map event, and every field must be a movement-related actual field.
        /// </summary>
        private static bool IsHostAiEventCovered(PartyRecord host, PartyRecord client, System.Collections.Generic.List<string> fields)
        {
            if (fields.Count == 0)
            {
                return false;
            }
            
            if (!string.Equals(client.ScopedReason, "host-ai-event-evidence", StringComparison.Ordinal))
            {
                return false;
            }
            
            if (string.IsNullOrWhiteSpace(client.HostAiEventEvidence))
            {
                return false;
            }
            
            // A presence counts as being in a map event unless it is blank or "none" in any letter
            // case.
            bool hostInMapEvent = !string.IsNullOrWhiteSpace(host.MapEventPresence) && !string.Equals(host.MapEventPresence, "none", StringComparison.OrdinalIgnoreCase);
            bool clientInMapEvent = !string.IsNullOrWhiteSpace(client.MapEventPresence) && !string.Equals(client.MapEventPresence, "none", StringComparison.OrdinalIgnoreCase);
            if (!hostInMapEvent || clientInMapEvent)
            {
                return false;
            }
            
            // This is a case-insensitive substring test, so the host's MapEventPresence text must
            // appear somewhere inside the client's evidence string.
            if (!string.IsNullOrWhiteSpace(host.MapEventPresence) && client.HostAiEventEvidence.IndexOf(host.MapEventPresence, StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }
            
            // Any field outside the four movement prefixes makes the whole list fail, so one
            // settlement or owner field leaves the mismatch actual.
            return fields.All(field => field.StartsWith("actual-party-mapsync", StringComparison.Ordinal) || field.StartsWith("actual-party-velocity", StringComparison.Ordinal) || field.StartsWith("actual-party-locomotion", StringComparison.Ordinal) || field.StartsWith("actual-mobile-party-long-float", StringComparison.Ordinal));
        }
        
        /// <summary>
        /// True only for a non-empty list where every field is a duplicate, missing,
        /// present-missing or bad marker, or one of six identity fields such as family or
        /// ownerSlot. AssessCorrection uses it to split equal-sequence mismatches into not-carried
        /// and after-apply.
        /// </summary>
        private static bool AllEntriesAccepted(System.Collections.Generic.List<string> fields)
        {
            if (fields.Count > 0)
            {
                return fields.All(field => field.StartsWith("duplicate-", StringComparison.Ordinal) || field.StartsWith("missing-entity", StringComparison.Ordinal) || field.StartsWith("present-missing-", StringComparison.Ordinal) || field.StartsWith("bad-", StringComparison.Ordinal) || string.Equals(field, "family", StringComparison.Ordinal) || string.Equals(field, "componentKind", StringComparison.Ordinal) || string.Equals(field, "leaderHeroId", StringComparison.Ordinal) || string.Equals(field, "worldPartySyncId", StringComparison.Ordinal) || string.Equals(field, "worldPartyKind", StringComparison.Ordinal) || string.Equals(field, "ownerSlot", StringComparison.Ordinal));
            }
            
            return false;
        }
        
        /// <summary>
        /// True when any field is a suppression marker; AssessCorrection uses it to set
        /// IsLockedSetting. An empty list yields false.
        /// </summary>
        private static bool AnyEntryMatches(System.Collections.Generic.List<string> fields)
        {
            return fields.Any(field => field.StartsWith("suppressed-elsewhere-", StringComparison.Ordinal) || string.Equals(field, "legacyApply", StringComparison.Ordinal) || string.Equals(field, "suppressed", StringComparison.Ordinal) || string.Equals(field, "suppressionVerdict", StringComparison.Ordinal));
        }
        
        /// <summary>
        /// True when at least one field describes the party itself rather than a marker. It is the
        /// second test for a close-scope mismatch.
        /// </summary>
        private static bool AnyEntryNonEmpty(System.Collections.Generic.List<string> fields)
        {
            return GetPartyKey(fields).Any();
        }

        // Record verdicts as the batch summary counts them: a bad-state flag of "1", and the
        // health state carried in SuppressionVerdict.
        private static bool IsFlagOneB(PartyRecord record) => string.Equals(record.BadStateFlag, "1", StringComparison.Ordinal);

        /// <summary>
        /// Same test as IsFlagOneB; ComparePartySnapshots applies this one to host records and
        /// IsFlagOneB to client records.
        /// </summary>
        private static bool IsFlagOneC(PartyRecord record) => string.Equals(record.BadStateFlag, "1", StringComparison.Ordinal);

        /// <summary>
        /// A record flagged bad is not counted as recovered, even when its verdict says
        /// production-recovered.
        /// </summary>
        private static bool IsProductionRecoveredUnflagged(PartyRecord record) =>
            string.Equals(record.SuppressionVerdict, "production-recovered", StringComparison.Ordinal) && !IsFlagOneB(record);

        private static bool IsValidlyHeldB(PartyRecord record) => string.Equals(record.SuppressionVerdict, "validly-held", StringComparison.Ordinal);

        private static bool IsAlreadyGoodB(PartyRecord record) => string.Equals(record.SuppressionVerdict, "already-good", StringComparison.Ordinal);

        /// <summary>
        /// A record that carries a scoped or no-op reason.
        /// </summary>
        private static bool HasNonEmptyReason(PartyRecord record) =>
            !string.IsNullOrEmpty(record.ScopedReason) || !string.IsNullOrEmpty(record.NoOpReason);

        /// <summary>
        /// The mismatched fields that describe the party itself, leaving out presence, duplicate,
        /// bad-state and suppression markers.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> GetPartyKey(System.Collections.Generic.List<string> fields)
        {
            // The prefix tests are ordinal and case-sensitive. Because "suppressed" is a prefix,
            // "suppressed-elsewhere-*" fields are dropped too. "legacyApply" and
            // "suppressionVerdict", which AnyEntryMatches treats as suppression markers, do not
            // start with any of these prefixes and stay in the result.
            return fields.Where(field =>
                !field.StartsWith("duplicate-", StringComparison.Ordinal) &&
                !field.StartsWith("missing-entity", StringComparison.Ordinal) &&
                !field.StartsWith("present-missing-", StringComparison.Ordinal) &&
                !field.StartsWith("bad-", StringComparison.Ordinal) &&
                !field.StartsWith("suppressed", StringComparison.Ordinal));
        }
    }
}
