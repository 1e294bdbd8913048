/*
 * Compares party records captured on the host and on a client and reports where they disagree. It
 * builds the list of differing fields and filters out differences that known suppression states
 * explain. It tracks how long each mismatch or failure has lasted, keyed by party identity, and
 * writes the results as newline-delimited JSON logs. The two static timing dictionaries grow
 * through the Record* methods and shrink only through the matching Prune* methods. Callers must
 * therefore pass each sampling pass's set of identities still in play to the prune step, or stale
 * entries keep their original start times.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BannerlordTogether;
using TaleWorlds.CampaignSystem.Party;

namespace TestCommands
{
    internal static partial class BattleJoinStateFixture
    {
        /// <summary>
        /// True when either side reports a nearby proximity label, so a pair counts as close if
        /// only one of the two records says so.
        /// </summary>
        private static bool IsNearbyScopeEitherSide(PartyRecord host, PartyRecord client)
        {
            return IsNearbyScopeValue(host.NearestPlayerProximity) || IsNearbyScopeValue(client.NearestPlayerProximity);
        }

        private static bool IsNearbyScopeValue(string value)
        {
            // Only the exact lowercase labels "contact", "near" and "nearby" match, because the
            // comparison is ordinal. "Near", a padded value or null all return false.
            return string.Equals(value, "contact", StringComparison.Ordinal) || string.Equals(value, "near", StringComparison.Ordinal) || string.Equals(value, "nearby", StringComparison.Ordinal);
        }

        /// <summary>
        /// Picks the longest sampling cadence that applies to the pair, so a mismatch is not judged
        /// against a window shorter than either side's update interval. Example: host tier "2" (2s)
        /// and client tier "abc" (10s fallback) give 10. A host CorrectionSampleIntervalSeconds of
        /// "15" then raises it to 15, and an unparsable client interval is ignored.
        /// </summary>
        private static float ResolveSampleInterval(PartyRecord host, PartyRecord client)
        {
            // Starts from the slower of the two tier cadences. Explicit per-record intervals below
            // can only raise this value, never lower it.
            float tolerance = Math.Max(TierIntervalSeconds(host.SyncTier), TierIntervalSeconds(client.SyncTier));
            float authoritative;
            if (TryParseFloat(host.CorrectionSampleIntervalSeconds, out authoritative))
            {
                tolerance = Math.Max(tolerance, authoritative);
            }

            float clientAuthoritative;
            if (TryParseFloat(client.CorrectionSampleIntervalSeconds, out clientAuthoritative))
            {
                tolerance = Math.Max(tolerance, clientAuthoritative);
            }

            // Floor of 0.2 seconds, matching the fastest tier, so the result is never zero or
            // negative even if a record carries "0" or a negative interval. For example, an
            // interval of "-3" with tier 0 on both sides still yields 0.2.
            return Math.Max(0.2f, tolerance);
        }

        /// <summary>
        /// Maps a numeric sync tier string to its cadence in seconds, with tiers 0 through 5 rising
        /// from 0.2 to 30.
        /// </summary>
        private static float TierIntervalSeconds(string tier)
        {
            int tierIndex;
            if (!TryParseInt(tier, out tierIndex))
            {
                // A missing or non-integer tier is treated like tier 4, the 10-second cadence,
                // rather than the fastest one.
                return 10f;
            }

            switch (tierIndex)
            {
                case 0: return 0.2f;
                case 1: return 0.5f;
                case 2: return 2f;
                case 3: return 5f;
                case 4: return 10f;
                case 5: return 30f;
                // Negative tiers and tiers above 5 also fall back to 10 seconds.
                default: return 10f;
            }
        }

        /// <summary>
        /// Tracks how long a state mismatch for one identity has persisted and how many samples saw
        /// it. The result goes into the assessment's Slot (sample count) and Range (seconds since
        /// first seen). Example: first call at 12:00:00 gives Slot 1 and Range 0. A later call at
        /// 12:00:03 gives Slot 2 and Range 3. The start time stays fixed until PruneWorldTrackers
        /// removes the identity.
        /// </summary>
        private static CorrectionAssessment RecordMismatchTiming(string identity, string eventTime, CorrectionAssessment assessment)
        {
            // Uses the event's own timestamp when it parses, so durations follow sample times
            // rather than when the log is processed. Otherwise it falls back to the current UTC
            // clock.
            DateTime now = DateTime.UtcNow;
            DateTime parsed;
            if (!string.IsNullOrWhiteSpace(eventTime) && DateTime.TryParse(eventTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out parsed))
            {
                now = parsed.ToUniversalTime();
            }

            CachedEntry state;
            // A new identity begins with start and end both at this sample and zero attempts. The
            // increment below turns that into a count of 1.
            if (!baselineEntries.TryGetValue(identity, out state))
            {
                state = new CachedEntry { StartTime = now, EndTime = now, Attempts = 0 };
            }

            state.EndTime = now;
            state.Attempts++;
            // Writes the updated entry back into the dictionary so the next sample for this
            // identity sees the new count and end time.
            baselineEntries[identity] = state;
            assessment.Slot = state.Attempts;
            // Clamped at zero, so an event timestamp earlier than the recorded start yields 0
            // rather than a negative duration.
            assessment.Range = (float)Math.Max(0, (state.EndTime - state.StartTime).TotalSeconds);
            return assessment;
        }

        /// <summary>
        /// Same counting scheme as RecordMismatchTiming, but kept in the separate lastEntries
        /// dictionary so failure durations and mismatch durations do not share start times. It also
        /// registers the identity as active for the later PruneSyncTrackers call.
        /// </summary>
        private static FailureTiming RecordFailureTiming(
            string identity,
            string eventTime,
            HashSet<string> activeRequestIds)
        {
            // Adding the identity before anything else marks it as still failing in this pass.
            // PruneSyncTrackers then keeps its entry, while identities not added during the pass
            // are dropped.
            activeRequestIds.Add(identity);
            DateTime now = ParseUtcOrNow(eventTime);
            CachedEntry state;
            if (!lastEntries.TryGetValue(identity, out state))
            {
                state = new CachedEntry { StartTime = now, EndTime = now, Attempts = 0 };
            }
            // Each call moves the end time and bumps the count. Repeated samples with the same
            // timestamp raise Count without raising Ratio.
            state.EndTime = now;
            state.Attempts++;
            lastEntries[identity] = state;
            return new FailureTiming
            {
                Count = state.Attempts,
                Ratio = (float)Math.Max(
                    0,
                    (state.EndTime - state.StartTime).TotalSeconds)
            };
        }

        /// <summary>
        /// Parses with the invariant culture and converts to UTC. Null, blank or unparsable input
        /// yields the current UTC time instead of failing.
        /// </summary>
        private static DateTime ParseUtcOrNow(string value)
        {
            DateTime parsed;
            return !string.IsNullOrWhiteSpace(value)
                && DateTime.TryParse(
                    value,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal,
                    out parsed)
                ? parsed.ToUniversalTime()
                : DateTime.UtcNow;
        }

        /// <summary>
        /// Drops mismatch timers for identities absent from this pass's active set. If a mismatch
        /// clears and later returns, its duration restarts from the new first sample.
        /// </summary>
        private static void PruneWorldTrackers(HashSet<string> activePartyIdentities)
        {
            // The keys are copied with ToArray first, because removing entries while enumerating
            // the live key collection would throw.
            foreach (string identity in baselineEntries.Keys.Where(identity => !activePartyIdentities.Contains(identity)).ToArray())
            {
                baselineEntries.Remove(identity);
            }
        }

        /// <summary>
        /// The failure-timer counterpart of PruneWorldTrackers. It clears lastEntries for any
        /// identity RecordFailureTiming did not add to activeRequestIds during this pass.
        /// </summary>
        private static void PruneSyncTrackers(HashSet<string> activeRequestIds)
        {
            foreach (string identity in lastEntries.Keys
                .Where(identity => !activeRequestIds.Contains(identity))
                .ToArray())
            {
                lastEntries.Remove(identity);
            }
        }

        /// <summary>
        /// A pair counts as validly held only when all six conditions hold: both records report
        /// BadStateFlag "0", both give NoOpReason "validly-held", and neither ScopedReason is
        /// exactly "none". A null ScopedReason passes the last two checks because it is not equal
        /// to "none".
        /// </summary>
        private static bool IsValidlyHeldStatePair(PartyRecord host, PartyRecord client)
        {
            return string.Equals(host.BadStateFlag, "0", StringComparison.Ordinal)
                && string.Equals(client.BadStateFlag, "0", StringComparison.Ordinal)
                && string.Equals(host.NoOpReason, "validly-held", StringComparison.Ordinal)
                && string.Equals(client.NoOpReason, "validly-held", StringComparison.Ordinal)
                && !string.Equals(host.ScopedReason, "none", StringComparison.Ordinal)
                && !string.Equals(client.ScopedReason, "none", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the names of the fields where host and client disagree, in a fixed order. An
        /// empty list means the pair matches on every compared field. Positions use a 20-unit
        /// distance threshold, and every other field uses an exact ordinal string comparison in
        /// which null and "" count as equal.
        /// </summary>
        private static List<string> CollectMismatchFields(PartyRecord host, PartyRecord client)
        {
            List<string> fields = new List<string>();
            // Only a distance above 20 counts. Exactly 20 is still a match.
            if (Distance2D(host.X, host.Y, client.X, client.Y) > 20f) { fields.Add("position"); }
            // This check may compare authoritative targets instead of the plain TargetX/TargetY
            // values. See IsPositionDrifted.
            if (IsPositionDrifted(host, client)) { fields.Add("targetPosition"); }
            AddIfChanged(fields, "targetSettlementId", host.TargetSettlementId, client.TargetSettlementId);
            // Uses the identity key when either side has one, so the same target party seen under
            // different raw ids does not count as changed.
            if (IsTargetPartyChanged(host, client)) { fields.Add("targetPartyId"); }
            AddIfChanged(fields, "activity", host.Activity, client.Activity);
            AddIfChanged(fields, "shortActivity", host.ShortActivity, client.ShortActivity);
            // The decisions flag is left out only in the host-free/client-suppressed pattern that
            // IsExpectedSuppression accepts. Any other disagreement on it is still reported.
            if (!IsExpectedSuppression(host, client)) { AddIfChanged(fields, "doNotMakeNewDecisions", host.DoNotMakeNewDecisions, client.DoNotMakeNewDecisions); }
            AddIfChanged(fields, "hidden", host.Hidden, client.Hidden);
            AddIfChanged(fields, "active", host.Active, client.Active);
            AddIfChanged(fields, "currentSettlementId", host.CurrentSettlementId, client.CurrentSettlementId);
            AddIfChanged(fields, "armyLeaderId", host.ArmyLeaderId, client.ArmyLeaderId);
            AddIfChanged(fields, "attachedTo", host.AttachedTo, client.AttachedTo);
            AddIfChanged(fields, "battleTracked", host.BattleTracked, client.BattleTracked);
            AddIfChanged(fields, "frozen", host.Frozen, client.Frozen);
            AddIfChanged(fields, "battleId", host.BattleId, client.BattleId);
            // Map-event presence differences are skipped when the client explains its lack of a
            // map event, either through host AI evidence (IsWorldPartyMatch) or an active remote
            // battle freeze (IsRemoteBattleFreeze). Without either explanation, both presence
            // fields are compared.
            if (!IsWorldPartyMatch(host, client) && !IsRemoteBattleFreeze(host, client))
            {
                AddIfChanged(fields, "mapEventPresence", host.MapEventPresence, client.MapEventPresence);
                AddIfChanged(fields, "mapEventSidePresence", host.MapEventSidePresence, client.MapEventSidePresence);
            }
            AddIfChanged(fields, "oldOwner", host.OldOwner, client.OldOwner);
            AddIfChanged(fields, "newOwner", host.NewOwner, client.NewOwner);
            AddIfChanged(fields, "fallbackOwner", host.FallbackOwner, client.FallbackOwner);
            return fields;
        }

        /// <summary>
        /// True when the host party is in a map event, the client is not, and the client's recorded
        /// host AI evidence describes that same event. In that case the client's lack of a local
        /// map event is accounted for.
        /// </summary>
        private static bool IsWorldPartyMatch(
            PartyRecord host,
            PartyRecord client)
        {
            // Host must be in some map event, and the client must report exactly "none".
            if (string.Equals(host.MapEventPresence, "none", StringComparison.Ordinal)) { return false; }
            if (!string.Equals(client.MapEventPresence, "none", StringComparison.Ordinal)) { return false; }
            if (string.IsNullOrEmpty(client.HostAiEvidenceEventType)) { return false; }
            // The client's evidence event type must equal the host's MapEventPresence string
            // exactly.
            if (!string.Equals(host.MapEventPresence, client.HostAiEvidenceEventType, StringComparison.Ordinal))
            {
                return false;
            }
            // When the host shows a side in the event, the client's evidence must name a side too,
            // though its value is not compared.
            if (string.Equals(host.MapEventSidePresence, "present", StringComparison.Ordinal)
                && string.IsNullOrEmpty(client.HostAiEvidenceSide))
            {
                return false;
            }
            // Settlement only has to agree when both sides have one. A missing target on the host,
            // or missing evidence settlement on the client, passes. Example: host "town_A" against
            // client evidence "" passes, and against "town_B" fails.
            return string.IsNullOrEmpty(host.TargetSettlementId)
                || string.IsNullOrEmpty(client.HostAiEvidenceSettlementId)
                || string.Equals(host.TargetSettlementId, client.HostAiEvidenceSettlementId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Recognises a client frozen because of a field battle it does not run locally. The host
        /// is in a FieldBattle and the client has no map event, both track the same non-blank
        /// battle id, and the client records the RemoteBattleFreeze owner with an
        /// active-remote-battle reason. A usable release path is also required.
        /// </summary>
        private static bool IsRemoteBattleFreeze(
            PartyRecord host,
            PartyRecord client)
        {
            if (!string.Equals(host.MapEventPresence, "FieldBattle", StringComparison.Ordinal)
                || !string.Equals(client.MapEventPresence, "none", StringComparison.Ordinal))
            {
                return false;
            }

            // The guard text must contain both "remoteAuthority=True" and "battleId=" followed by
            // the host's battle id. These are plain substring checks, so a longer id that starts
            // with the host's id also satisfies the second one.
            return string.Equals(host.BattleTracked, "1", StringComparison.Ordinal)
                && string.Equals(client.BattleTracked, "1", StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(host.BattleId)
                && string.Equals(host.BattleId, client.BattleId, StringComparison.Ordinal)
                && string.Equals(client.ScopedReason, "active-remote-battle", StringComparison.Ordinal)
                && string.Equals(client.SuppressionOwner, "RemoteBattleFreeze", StringComparison.Ordinal)
                && !string.IsNullOrEmpty(client.ExpectedReleasePath)
                && !string.Equals(client.ExpectedReleasePath, "none", StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(client.RemoteBattleGuardReasonAge)
                && client.RemoteBattleGuardReasonAge.IndexOf(
                    "remoteAuthority=True",
                    StringComparison.Ordinal) >= 0
                && client.RemoteBattleGuardReasonAge.IndexOf(
                    "battleId=" + host.BattleId,
                    StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Recognises both sides sitting in the same local FieldBattle on the same side: same
        /// tracked battle id, the client's LocalMapEvent suppression owner, the
        /// active-local-mapevent reason, and a release path other than empty or "none".
        /// </summary>
        private static bool IsLocalMapEventPair(
            PartyRecord host,
            PartyRecord client)
        {
            if (!string.Equals(host.MapEventPresence, "FieldBattle", StringComparison.Ordinal)
                || !string.Equals(client.MapEventPresence, "FieldBattle", StringComparison.Ordinal))
            {
                return false;
            }

            // Side presence must match exactly, including both being null.
            return string.Equals(host.MapEventSidePresence, client.MapEventSidePresence, StringComparison.Ordinal)
                && string.Equals(host.BattleTracked, "1", StringComparison.Ordinal)
                && string.Equals(client.BattleTracked, "1", StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(host.BattleId)
                && string.Equals(host.BattleId, client.BattleId, StringComparison.Ordinal)
                && string.Equals(client.ScopedReason, "active-local-mapevent", StringComparison.Ordinal)
                && string.Equals(client.SuppressionOwner, "LocalMapEvent", StringComparison.Ordinal)
                && !string.IsNullOrEmpty(client.ExpectedReleasePath)
                && !string.Equals(client.ExpectedReleasePath, "none", StringComparison.Ordinal);
        }

        /// <summary>
        /// Decides whether the move targets differ by more than 20 units. It normally compares
        /// TargetX/TargetY. When either side's NewOwner is PartyMapSyncRewrite, it compares the
        /// authoritative target strings instead.
        /// </summary>
        private static bool IsPositionDrifted(
            PartyRecord host,
            PartyRecord client)
        {
            float hostAuthoritativeX;
            float hostAuthoritativeY;
            float clientAuthoritativeX;
            float clientAuthoritativeY;
            // All four authoritative coordinates must parse. If any is missing or malformed, the
            // check falls back to the plain target positions below, even when the rewrite owner is
            // present.
            if ((string.Equals(host.NewOwner, "PartyMapSyncRewrite", StringComparison.Ordinal)
                    || string.Equals(client.NewOwner, "PartyMapSyncRewrite", StringComparison.Ordinal))
                && TryParseFloat(host.AuthoritativeTargetX, out hostAuthoritativeX)
                && TryParseFloat(host.AuthoritativeTargetY, out hostAuthoritativeY)
                && TryParseFloat(client.AuthoritativeTargetX, out clientAuthoritativeX)
                && TryParseFloat(client.AuthoritativeTargetY, out clientAuthoritativeY))
            {
                return Distance2D(
                    hostAuthoritativeX,
                    hostAuthoritativeY,
                    clientAuthoritativeX,
                    clientAuthoritativeY) > 20f;
            }

            return Distance2D(host.TargetX, host.TargetY, client.TargetX, client.TargetY) > 20f;
        }

        private static bool IsTargetPartyChanged(
            PartyRecord host,
            PartyRecord client)
        {
            // Once either side has an identity key, raw party ids are ignored entirely. A key on
            // one side against none on the other counts as changed. Example: host "k1" against
            // client null compares "k1" with "" and reports a change.
            if (!string.IsNullOrEmpty(host.TargetPartyIdentityKey) || !string.IsNullOrEmpty(client.TargetPartyIdentityKey))
            {
                return !string.Equals(host.TargetPartyIdentityKey ?? "", client.TargetPartyIdentityKey ?? "", StringComparison.Ordinal);
            }

            // With no identity keys on either side, raw target party ids are compared, with null
            // and empty treated as equal.
            return !string.Equals(host.TargetPartyId ?? "", client.TargetPartyId ?? "", StringComparison.Ordinal);
        }

        /// <summary>
        /// Decides whether the client's DoNotMakeNewDecisions flag being set while the host's is
        /// clear is an expected, explained suppression. Only the exact pattern host "0", client "1"
        /// can qualify, and the reverse pattern never does.
        /// </summary>
        private static bool IsExpectedSuppression(PartyRecord host, PartyRecord client)
        {
            if (!string.Equals(host.DoNotMakeNewDecisions, "0", StringComparison.Ordinal)
                || !string.Equals(client.DoNotMakeNewDecisions, "1", StringComparison.Ordinal))
            {
                return false;
            }

            // A client already flagged as being in a bad state never counts as expected
            // suppression, even if a freeze explanation exists.
            if (!string.Equals(client.BadStateFlag, "0", StringComparison.Ordinal))
            {
                return false;
            }

            // The two map-event explanations are checked first. They carry their own owner, reason
            // and release-path rules, so they return true before the mirror-owner checks below are
            // reached.
            if (IsRemoteBattleFreeze(host, client))
            {
                return true;
            }

            if (IsLocalMapEventPair(host, client))
            {
                return true;
            }

            // Outside map events, only the two mirror suppression owners are accepted.
            if (!string.Equals(client.SuppressionOwner, "PartyMapSyncMirror", StringComparison.Ordinal)
                && !string.Equals(client.SuppressionOwner, "LegacyAiPositionMirror", StringComparison.Ordinal))
            {
                return false;
            }

            // The scoped reason must be one of three known values. Any owner and reason
            // combination passes, for example LegacyAiPositionMirror with host-owned-map-sync.
            if (!string.Equals(client.ScopedReason, "host-owned-map-sync", StringComparison.Ordinal)
                && !string.Equals(client.ScopedReason, "legacy-ai-position-owner", StringComparison.Ordinal)
                && !string.Equals(client.ScopedReason, "host-ai-event-evidence", StringComparison.Ordinal))
            {
                return false;
            }

            // A suppression with no release path, or with the literal "none", is not treated as
            // expected.
            return !string.IsNullOrEmpty(client.ExpectedReleasePath) && !string.Equals(client.ExpectedReleasePath, "none", StringComparison.Ordinal);
        }

        /// <summary>
        /// Invariant-culture parsing, so "1.5" parses and "1,5" does not. Null or blank input
        /// returns false with number set to 0.
        /// </summary>
        private static bool TryParseFloat(string value, out float number)
        {
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }

        /// <summary>
        /// Invariant-culture integer parsing. Decimals such as "2.0" and null input both fail.
        /// </summary>
        private static bool TryParseInt(string value, out int number)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
        }

        /// <summary>
        /// Appends the field name only when the values differ, treating null and empty as the same
        /// value.
        /// </summary>
        private static void AddIfChanged(List<string> fields, string name, string hostValue, string clientValue)
        {
            if (!string.Equals(hostValue ?? "", clientValue ?? "", StringComparison.Ordinal)) { fields.Add(name); }
        }

        /// <summary>
        /// Tallies one occurrence of a reason. Null or empty reasons are counted under "none", so
        /// they merge with an explicit "none".
        /// </summary>
        private static void CountKey(Dictionary<string, int> counter, string reason)
        {
            reason = string.IsNullOrEmpty(reason) ? "none" : reason;
            int count;
            // The first sighting stores 1, and later sightings increment the stored count.
            counter[reason] = counter.TryGetValue(reason, out count) ? count + 1 : 1;
        }

        /// <summary>
        /// Renders the tally as comma-separated key=count pairs, highest count first, with ties
        /// broken by ordinal key order. Example: {a:2, b:5, c:2} becomes "b=5,a=2,c=2". An empty
        /// counter gives "".
        /// </summary>
        private static string FormatCounts(Dictionary<string, int> counter)
        {
            return string.Join(",", counter.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Key + "=" + pair.Value.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Packs the ownership fields into one string such as "X/none old=none slot=none
        /// path=none", with blank parts shown as "none" so the field positions stay readable.
        /// </summary>
        private static string FormatOwner(PartyRecord sample)
        {
            return OrNone(sample.NewOwner) + "/" + OrNone(sample.FallbackOwner) + " old=" + OrNone(sample.OldOwner) + " slot=" + OrNone(sample.OwnerSlot) + " path=" + OrNone(sample.ProductionPath);
        }

        /// <summary>
        /// Builds the identity used to key rows. A non-blank world sync id other than "0" produces
        /// "world:&lt;kind&gt;:&lt;id&gt;", otherwise "party:&lt;partyId&gt;". Example: sync id
        /// "42" with a blank kind gives "world:none:42", and sync id "0" with party id "p1" gives
        /// "party:p1".
        /// </summary>
        private static string FormatPartyIdentity(PartyRecord sample)
        {
            if (!string.IsNullOrWhiteSpace(sample.WorldPartySyncId) && !string.Equals(sample.WorldPartySyncId, "0", StringComparison.Ordinal))
            {
                return "world:" + OrNone(sample.WorldPartyKind) + ":" + sample.WorldPartySyncId;
            }
            return "party:" + OrNone(sample.PartyId);
        }

        /// <summary>
        /// Produces the same world:/party: prefix shape for a live game party, using the registry
        /// lookup rather than recorded strings. A null party gives an empty string.
        /// </summary>
        private static string DescribeWorldParty(MobileParty party)
        {
            if (party == null)
            {
                return "";
            }

            ulong worldPartySyncId;
            WorldPartyKind worldPartyKind;
            // Registered parties are described by their enum kind name and numeric sync id.
            // Unregistered ones fall back to the game's StringId.
            if (WorldPartyRegistry.TryGetRegisteredParty(party, out worldPartySyncId, out worldPartyKind))
            {
                return "world:" + worldPartyKind.ToString() + ":" + worldPartySyncId.ToString(CultureInfo.InvariantCulture);
            }
            return "party:" + OrNone(party.StringId);
        }

        /// <summary>
        /// Treats null, empty and whitespace-only text alike, replacing each with "none".
        /// </summary>
        private static string OrNone(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "none" : value;
        }

        /// <summary>
        /// Appends one batch to an NDJSON log. The party rows go first, then any diff lines from
        /// the comparison report, then one closing report line. Repeated calls for the same event,
        /// role, scenario and phase write nothing after the first.
        /// </summary>
        private static void WriteDiagnosticBatch(string event_, DiagnosticBatch summary, ComparisonReport? difference)
        {
            string logDirectory = Environment.GetEnvironmentVariable("BT_LOG_DIR");
            // The BT_LOG_DIR environment variable overrides the directory. When it is unset or
            // blank, logs go under the local application-data folder in BannerlordTogether/logs.
            if (string.IsNullOrWhiteSpace(logDirectory)) { logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BannerlordTogether", "logs"); }
            // Creating the directory is harmless when it already exists, and it must happen before
            // any file is deleted or appended.
            Directory.CreateDirectory(logDirectory);
            // Diff events share one fixed file. Every other event writes to a file named after the
            // batch description, so each role gets its own file.
            string file = event_ == "diff" ? "bt-party-health-diff.ndjson" : "bt-party-health-" + summary.Description + ".ndjson";
            string path = Path.Combine(logDirectory, file);
            // The first write for each event name in this run deletes any file left from an
            // earlier run. The set is keyed by event name rather than by path, so for non-diff
            // events only the file used first under that name is cleared.
            if (initializedLogKeys.Add(event_) && File.Exists(path)) { File.Delete(path); }
            string publicationKey = string.Join("|", new[] { event_, summary.Description, summary.Footer, summary.Subtitle });
            // The publication key joins event, description, footer and subtitle. A second batch
            // with an identical key is skipped entirely, before any rows are written.
            if (!emittedBatchKeys.Add(publicationKey)) { return; }
            // Each row is appended separately, one JSON object per line.
            foreach (PartyRecord row in summary.Entries) { File.AppendAllText(path, BuildPartySampleJson(row, null) + Environment.NewLine); }
            // Member lines are written only for diff events, and only when a report with a
            // non-null member list is supplied. Non-diff events ignore the report here.
            if (event_ == "diff" && difference.HasValue && difference.Value.Members != null)
            {
                foreach (string line in difference.Value.Members) { File.AppendAllText(path, line + Environment.NewLine); }
            }
            // The report line is always last, so it closes the batch in the file.
            File.AppendAllText(path, BuildReportJson(summary, difference) + Environment.NewLine);
        }

        /// <summary>
        /// Serialises one presence-level diff row, where a party may exist on only one side.
        /// Host-only and client-only fields become empty strings when that side is absent, and the
        /// hostPresent/clientPresent flags record which sides exist.
        /// </summary>
        private static string BuildDiffRow(
            DiagnosticBatch summary,
            string diffKind,
            string key,
            PartyRecord? host,
            PartyRecord? client,
            int hostPopulation,
            int clientPopulation,
            FailureTiming failure)
        {
            // Shared descriptive fields come from the client record when present and otherwise
            // from the host. If both are absent, they come from a default record.
            PartyRecord sample = client ?? host.GetValueOrDefault();
            List<string> parts = new List<string>
            {
                JsonStringField("rowType", diffKind),
                JsonStringField("diffKind", diffKind),
                JsonStringField("role", summary.Description),
                JsonStringField("scenario", summary.Footer),
                JsonStringField("phase", summary.Subtitle),
                JsonStringField("sampleUtc", summary.Summary),
                JsonFloatField("activeFailureDurationSeconds", failure.Ratio),
                JsonIntField("activeFailureSamples", failure.Count),
                JsonStringField("identityKey", key),
                JsonStringField("partyId", sample.PartyId),
                JsonStringField("hostPartyId", host.HasValue ? host.Value.PartyId ?? "" : ""),
                JsonStringField("clientPartyId", client.HasValue ? client.Value.PartyId ?? "" : ""),
                JsonStringField("partyFamily", sample.Family),
                JsonStringField("lifecycleFamily", sample.LifecycleFamily),
                JsonStringField("componentKind", sample.ComponentKind),
                JsonStringField("leaderHeroId", sample.LeaderHeroId),
                JsonStringField("worldPartySyncId", sample.WorldPartySyncId),
                JsonStringField("worldPartyKind", sample.WorldPartyKind),
                JsonStringField("ownerSlot", sample.OwnerSlot),
                JsonStringField("caravanOwnerHeroId", sample.CaravanOwnerHeroId),
                JsonStringField("caravanHomeSettlementId", sample.CaravanHomeSettlementId),
                JsonStringField("villageSettlementId", sample.VillageSettlementId),
                JsonStringField("militiaHomeSettlementId", sample.MilitiaHomeSettlementId),
                JsonIntField("hostCount", hostPopulation),
                JsonIntField("clientCount", clientPopulation),
                JsonBoolField("hostPresent", host.HasValue),
                JsonBoolField("clientPresent", client.HasValue),
                JsonStringField("ownerKey", FormatOwner(sample)),
                JsonStringField("hostOwner", host.HasValue ? FormatOwner(host.Value) : ""),
                JsonStringField("clientOwner", client.HasValue ? FormatOwner(client.Value) : ""),
                JsonStringField(
                    "hostScopedReason",
                    host.HasValue ? host.Value.ScopedReason ?? "" : ""),
                JsonStringField(
                    "clientScopedReason",
                    client.HasValue ? client.Value.ScopedReason ?? "" : ""),
                JsonStringField(
                    "hostSuppressionOwner",
                    host.HasValue ? host.Value.SuppressionOwner ?? "" : ""),
                JsonStringField(
                    "clientSuppressionOwner",
                    client.HasValue ? client.Value.SuppressionOwner ?? "" : ""),
                JsonStringField(
                    "hostExpectedReleasePath",
                    host.HasValue ? host.Value.ExpectedReleasePath ?? "" : ""),
                JsonStringField(
                    "clientExpectedReleasePath",
                    client.HasValue ? client.Value.ExpectedReleasePath ?? "" : ""),
                JsonStringField(
                    "hostPosition",
                    host.HasValue ? FormatVector(host.Value.X, host.Value.Y) : ""),
                JsonStringField(
                    "clientPosition",
                    client.HasValue ? FormatVector(client.Value.X, client.Value.Y) : ""),
                JsonStringField(
                    "hostActivityTarget",
                    host.HasValue ? FormatActivityTarget(host.Value) : ""),
                JsonStringField(
                    "clientActivityTarget",
                    client.HasValue ? FormatActivityTarget(client.Value) : "")
            };
            // The fields are joined in list order inside braces, so the key order in the log
            // follows this list.
            return "{" + string.Join(",", parts) + "}";
        }

        /// <summary>
        /// Serialises a state mismatch between two present records. It combines the assessment's
        /// classification, the timing counters and the listed mismatch fields with a side-by-side
        /// dump of host and client values. The diffKind is "validly-held-state-diff" when the
        /// assessment is default and "state-mismatch" otherwise.
        /// </summary>
        private static string BuildStateDiffRow(
            DiagnosticBatch summary,
            PartyRecord host,
            PartyRecord client,
            List<string> fields,
            CorrectionAssessment difference,
            FailureTiming failure)
        {
            // Both deltas are recomputed from the raw positions for the log. The logged
            // targetDelta always uses plain targets, even when IsPositionDrifted compared
            // authoritative ones.
            float positionDelta = Distance2D(host.X, host.Y, client.X, client.Y);
            float targetDelta = Distance2D(host.TargetX, host.TargetY, client.TargetX, client.TargetY);
            // The 20-unit tolerances logged here are the same thresholds CollectMismatchFields
            // applies. Descriptive fields such as family prefer the client value unless it is
            // empty.
            List<string> parts = new List<string>
            {
                JsonStringField("rowType", "state-diff"),
                JsonStringField("diffKind", difference.IsDefault ? "validly-held-state-diff" : "state-mismatch"),
                JsonStringField("mismatchClass", difference.KeyName),
                JsonStringField("syncAssessment", difference.ValueName),
                JsonBoolField("countsAsActualDesync", difference.IsEnabled),
                JsonBoolField(
                    "countsAsHardStateMismatch",
                    difference.IsVisible),
                JsonBoolField("gameplayAffecting", difference.IsLockedSetting),
                JsonBoolField("closeProximityScary", difference.IsRequired),
                JsonBoolField("agedCloseProximityScary", difference.IsHiddenSetting),
                JsonFloatField("expectedCadenceSeconds", difference.Offset),
                JsonFloatField("cadenceGraceSeconds", difference.Speed),
                JsonFloatField("activeMismatchDurationSeconds", difference.Range),
                JsonIntField("activeMismatchSamples", difference.Slot),
                JsonFloatField("activeFailureDurationSeconds", failure.Ratio),
                JsonIntField("activeFailureSamples", failure.Count),
                JsonStringField("role", summary.Description),
                JsonStringField("scenario", summary.Footer),
                JsonStringField("phase", summary.Subtitle),
                JsonStringField("sampleUtc", summary.Summary),
                JsonStringField("identityKey", FormatPartyIdentity(host)),
                JsonStringField("partyId", host.PartyId),
                JsonStringField("hostPartyId", host.PartyId),
                JsonStringField("clientPartyId", client.PartyId),
                JsonStringField("partyFamily", string.IsNullOrEmpty(client.Family) ? host.Family : client.Family),
                JsonStringField("lifecycleFamily", string.IsNullOrEmpty(client.LifecycleFamily) ? host.LifecycleFamily : client.LifecycleFamily),
                JsonStringField("componentKind", string.IsNullOrEmpty(client.ComponentKind) ? host.ComponentKind : client.ComponentKind),
                JsonStringField("leaderHeroId", string.IsNullOrEmpty(client.LeaderHeroId) ? host.LeaderHeroId : client.LeaderHeroId),
                JsonStringField("hostWorldPartySyncId", host.WorldPartySyncId),
                JsonStringField("clientWorldPartySyncId", client.WorldPartySyncId),
                JsonStringField("hostWorldPartyKind", host.WorldPartyKind),
                JsonStringField("clientWorldPartyKind", client.WorldPartyKind),
                JsonStringField("hostOwnerSlot", host.OwnerSlot),
                JsonStringField("clientOwnerSlot", client.OwnerSlot),
                JsonStringField("mismatchFields", string.Join(",", fields)),
                JsonFloatField("positionDelta", positionDelta),
                JsonFloatField("targetDelta", targetDelta),
                JsonFloatField("positionTolerance", 20f),
                JsonFloatField("targetPositionTolerance", 20f),
                JsonStringField("hostOwner", FormatOwner(host)),
                JsonStringField("clientOwner", FormatOwner(client)),
                JsonStringField("hostPosition", FormatVector(host.X, host.Y)),
                JsonStringField("clientPosition", FormatVector(client.X, client.Y)),
                JsonStringField("hostTargetPosition", FormatVector(host.TargetX, host.TargetY)),
                JsonStringField("clientTargetPosition", FormatVector(client.TargetX, client.TargetY)),
                JsonStringField("hostDistanceToMainParty", host.DistanceToMainParty),
                JsonStringField("clientDistanceToMainParty", client.DistanceToMainParty),
                JsonStringField("hostDistanceToRemotePlayer", host.DistanceToRemotePlayer),
                JsonStringField("clientDistanceToRemotePlayer", client.DistanceToRemotePlayer),
                JsonStringField("hostNearestPlayerDistance", host.NearestPlayerDistance),
                JsonStringField("clientNearestPlayerDistance", client.NearestPlayerDistance),
                JsonStringField("hostNearestPlayerProximity", host.NearestPlayerProximity),
                JsonStringField("clientNearestPlayerProximity", client.NearestPlayerProximity),
                JsonStringField("hostHostAiEvidenceEventType", host.HostAiEvidenceEventType),
                JsonStringField("clientHostAiEvidenceEventType", client.HostAiEvidenceEventType),
                JsonStringField("hostHostAiEvidenceSide", host.HostAiEvidenceSide),
                JsonStringField("clientHostAiEvidenceSide", client.HostAiEvidenceSide),
                JsonStringField("hostHostAiEvidenceSettlementId", host.HostAiEvidenceSettlementId),
                JsonStringField("clientHostAiEvidenceSettlementId", client.HostAiEvidenceSettlementId),
                JsonStringField("hostHostAiEvidenceAgeSeconds", host.HostAiEvidenceAgeSeconds),
                JsonStringField("clientHostAiEvidenceAgeSeconds", client.HostAiEvidenceAgeSeconds),
                JsonStringField("hostActivity", host.Activity),
                JsonStringField("clientActivity", client.Activity),
                JsonStringField("hostShortActivity", host.ShortActivity),
                JsonStringField("clientShortActivity", client.ShortActivity),
                JsonStringField("hostTargetSettlementId", host.TargetSettlementId),
                JsonStringField("clientTargetSettlementId", client.TargetSettlementId),
                JsonStringField("hostTargetPartyId", host.TargetPartyId),
                JsonStringField("clientTargetPartyId", client.TargetPartyId),
                JsonStringField("hostTargetPartyIdentityKey", host.TargetPartyIdentityKey),
                JsonStringField("clientTargetPartyIdentityKey", client.TargetPartyIdentityKey),
                JsonStringField("hostCurrentSettlementId", host.CurrentSettlementId),
                JsonStringField("clientCurrentSettlementId", client.CurrentSettlementId),
                JsonStringField("hostArmyLeaderId", host.ArmyLeaderId),
                JsonStringField("clientArmyLeaderId", client.ArmyLeaderId),
                JsonStringField("hostAttachedTo", host.AttachedTo),
                JsonStringField("clientAttachedTo", client.AttachedTo),
                JsonStringField("hostBattleId", host.BattleId),
                JsonStringField("clientBattleId", client.BattleId),
                JsonStringField("hostBattleTracked", host.BattleTracked),
                JsonStringField("clientBattleTracked", client.BattleTracked),
                JsonStringField("hostFrozen", host.Frozen),
                JsonStringField("clientFrozen", client.Frozen),
                JsonStringField("hostMapEventPresence", host.MapEventPresence),
                JsonStringField("clientMapEventPresence", client.MapEventPresence),
                JsonStringField("hostMapEventSidePresence", host.MapEventSidePresence),
                JsonStringField("clientMapEventSidePresence", client.MapEventSidePresence),
                JsonStringField("hostAiEventEvidence", host.HostAiEventEvidence),
                JsonStringField("clientHostAiEventEvidence", client.HostAiEventEvidence),
                JsonStringField("hostDoNotMakeNewDecisions", host.DoNotMakeNewDecisions),
                JsonStringField("clientDoNotMakeNewDecisions", client.DoNotMakeNewDecisions),
                JsonStringField("hostHidden", host.Hidden),
                JsonStringField("clientHidden", client.Hidden),
                JsonStringField("hostActive", host.Active),
                JsonStringField("clientActive", client.Active),
                JsonStringField("hostInteractable", host.Interactable),
                JsonStringField("clientInteractable", client.Interactable),
                JsonStringField("hostScopedReason", host.ScopedReason),
                JsonStringField("clientScopedReason", client.ScopedReason),
                JsonStringField("hostSuppressionOwner", host.SuppressionOwner),
                JsonStringField("clientSuppressionOwner", client.SuppressionOwner),
                JsonStringField("hostSuppressionOwnerId", host.SuppressionOwnerId),
                JsonStringField("clientSuppressionOwnerId", client.SuppressionOwnerId),
                JsonStringField("hostSuppressionVerdict", host.SuppressionVerdict),
                JsonStringField("clientSuppressionVerdict", client.SuppressionVerdict),
                JsonStringField("hostExpectedReleasePath", host.ExpectedReleasePath),
                JsonStringField("clientExpectedReleasePath", client.ExpectedReleasePath),
                JsonStringField("hostLastApplyPath", host.LastApplyPath),
                JsonStringField("clientLastApplyPath", client.LastApplyPath),
                JsonStringField("hostLastReleasePath", host.LastReleasePath),
                JsonStringField("clientLastReleasePath", client.LastReleasePath),
                JsonStringField("hostActivityEpoch", host.ActivityEpoch),
                JsonStringField("clientActivityEpoch", client.ActivityEpoch),
                JsonStringField("hostCorrectionSequence", host.CorrectionSequence),
                JsonStringField("clientCorrectionSequence", client.CorrectionSequence),
                JsonIntField("hostCorrectionSequenceNumber", difference.Priority),
                JsonIntField("clientCorrectionSequenceNumber", difference.Rank),
                JsonStringField("hostLastCanApplyDecision", host.LastCanApplyDecision),
                JsonStringField("clientLastCanApplyDecision", client.LastCanApplyDecision),
                JsonStringField("hostLastCanApplyReason", host.LastCanApplyReason),
                JsonStringField("clientLastCanApplyReason", client.LastCanApplyReason),
                JsonStringField("hostSyncTier", host.SyncTier),
                JsonStringField("clientSyncTier", client.SyncTier),
                JsonStringField("hostCorrectionAgeSeconds", host.CorrectionAgeSeconds),
                JsonStringField("clientCorrectionAgeSeconds", client.CorrectionAgeSeconds),
                JsonFloatField("hostCorrectionAgeSecondsNumber", difference.Weight),
                JsonFloatField("clientCorrectionAgeSecondsNumber", difference.Scale),
                JsonStringField("hostMoveTargetMode", host.MoveTargetMode),
                JsonStringField("clientMoveTargetMode", client.MoveTargetMode),
                JsonStringField("hostAuthoritativeTarget", FormatPair(host.AuthoritativeTargetX, host.AuthoritativeTargetY)),
                JsonStringField("clientAuthoritativeTarget", FormatPair(client.AuthoritativeTargetX, client.AuthoritativeTargetY)),
                JsonStringField("hostInterpolationMode", host.InterpolationMode),
                JsonStringField("clientInterpolationMode", client.InterpolationMode),
                JsonStringField("hostRemoteBattleGuardReasonAge", host.RemoteBattleGuardReasonAge),
                JsonStringField("clientRemoteBattleGuardReasonAge", client.RemoteBattleGuardReasonAge),
                JsonStringField("hostNoOpReason", host.NoOpReason),
                JsonStringField("clientNoOpReason", client.NoOpReason),
                JsonStringField("hostRecoveryAction", host.RecoveryAction),
                JsonStringField("clientRecoveryAction", client.RecoveryAction)
            };
            // Emitted as one single-line JSON object, ready to be appended as one NDJSON line.
            return "{" + string.Join(",", parts) + "}";
        }

        /// <summary>
        /// Up to three decimals with trailing zeros dropped and an invariant decimal point.
        /// Example: (12.34567, 5) gives "12.346,5".
        /// </summary>
        private static string FormatVector(float x, float y)
        {
            return x.ToString("0.###", CultureInfo.InvariantCulture) + "," + y.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Keeps the raw coordinate strings as recorded and only substitutes "none" for blanks.
        /// Unparsable values appear unchanged.
        /// </summary>
        private static string FormatPair(string x, string y)
        {
            return OrNone(x) + "," + OrNone(y);
        }

        /// <summary>
        /// Activity and short activity are written as-is, so null values appear as empty text.
        /// Settlement and party targets show "none" when blank.
        /// </summary>
        private static string FormatActivityTarget(PartyRecord sample)
        {
            return sample.Activity + "/" + sample.ShortActivity + ";settlement=" + OrNone(sample.TargetSettlementId) + ";party=" + OrNone(sample.TargetPartyId);
        }

        /// <summary>
        /// Serialises a full party snapshot as one JSON object with rowType "party".
        /// WriteDiagnosticBatch writes one of these per entry ahead of the diff and report lines.
        /// </summary>
        private static string BuildPartySampleJson(PartyRecord row, ComparisonReport? summary)
        {
            List<string> parts = new List<string>
            {
                JsonStringField("rowType", "party"),
                JsonIntField("sampleSequence", row.Sequence),
                JsonStringField("role", row.Role),
                JsonStringField("scenario", row.Scenario),
                JsonStringField("phase", row.Phase),
                JsonStringField("sampleUtc", row.SampleUtc),
                JsonFloatField("simulationTimeHours", row.SimulationTimeHours),
                JsonStringField("partyId", row.PartyId),
                JsonStringField("partyFamily", row.Family),
                JsonStringField("componentKind", row.ComponentKind),
                JsonStringField("leaderHeroId", row.LeaderHeroId),
                JsonStringField("worldPartySyncId", row.WorldPartySyncId),
                JsonStringField("worldPartyKind", row.WorldPartyKind),
                JsonStringField("ownerSlot", row.OwnerSlot),
                JsonStringField("oldOwner", row.OldOwner),
                JsonStringField("newOwner", row.NewOwner),
                JsonStringField("fallbackOwner", row.FallbackOwner),
                JsonFloatField("x", row.X),
                JsonFloatField("y", row.Y),
                JsonFloatField("targetX", row.TargetX),
                JsonFloatField("targetY", row.TargetY),
                JsonStringField("distanceToMainParty", row.DistanceToMainParty),
                JsonStringField("distanceToRemotePlayer", row.DistanceToRemotePlayer),
                JsonStringField("nearestPlayerDistance", row.NearestPlayerDistance),
                JsonStringField("nearestPlayerProximity", row.NearestPlayerProximity),
                JsonStringField("hostAiEvidenceEventType", row.HostAiEvidenceEventType),
                JsonStringField("hostAiEvidenceSide", row.HostAiEvidenceSide),
                JsonStringField("hostAiEvidenceSettlementId", row.HostAiEvidenceSettlementId),
                JsonStringField("hostAiEvidenceAgeSeconds", row.HostAiEvidenceAgeSeconds),
                JsonStringField("activity", row.Activity),
                JsonStringField("shortActivity", row.ShortActivity),
                JsonStringField("currentSettlementId", row.CurrentSettlementId),
                JsonStringField("targetSettlementId", row.TargetSettlementId),
                JsonStringField("targetPartyId", row.TargetPartyId),
                JsonStringField("targetPartyIdentityKey", row.TargetPartyIdentityKey),
                JsonStringField("armyLeaderId", row.ArmyLeaderId),
                JsonStringField("attachedTo", row.AttachedTo),
                JsonStringField("besiegerCamp", row.BesiegerCamp),
                JsonStringField("battleId", row.BattleId),
                JsonStringField("mapEventPresence", row.MapEventPresence),
                JsonStringField("mapEventSidePresence", row.MapEventSidePresence),
                JsonStringField("hostAiEventEvidence", row.HostAiEventEvidence),
                JsonStringField("battleTracked", row.BattleTracked),
                JsonStringField("frozen", row.Frozen),
                JsonStringField("doNotMakeNewDecisions", row.DoNotMakeNewDecisions),
                JsonStringField("hidden", row.Hidden),
                JsonStringField("active", row.Active),
                JsonStringField("interactable", row.Interactable),
                JsonStringField("playerEncounterGuard", row.PlayerEncounterGuard),
                JsonStringField("scopedReason", row.ScopedReason),
                JsonStringField("reasonOwner", row.ReasonOwner),
                JsonStringField("reasonAge", row.ReasonAge),
                JsonStringField("releaseEligibility", row.ReleaseEligibility),
                JsonStringField("recoveryAction", row.RecoveryAction),
                JsonStringField("postRecoveryActivityTarget", row.PostRecoveryActivityTarget),
                JsonStringField("noOpReason", row.NoOpReason),
                JsonStringField("remoteBattleGuardReasonAge", row.RemoteBattleGuardReasonAge),
                JsonStringField("activityEpoch", row.ActivityEpoch),
                JsonStringField("correctionSequence", row.CorrectionSequence),
                JsonStringField("lastCanApplyDecision", row.LastCanApplyDecision),
                JsonStringField("lastCanApplyReason", row.LastCanApplyReason),
                JsonStringField("syncTier", row.SyncTier),
                JsonStringField("correctionAgeSeconds", row.CorrectionAgeSeconds),
                JsonStringField("correctionSampleIntervalSeconds", row.CorrectionSampleIntervalSeconds),
                JsonStringField("moveTargetMode", row.MoveTargetMode),
                JsonStringField("authoritativeTargetX", row.AuthoritativeTargetX),
                JsonStringField("authoritativeTargetY", row.AuthoritativeTargetY),
                JsonStringField("interpolationMode", row.InterpolationMode),
                JsonStringField("suppressionOwner", row.SuppressionOwner),
                JsonStringField("suppressionOwnerId", row.SuppressionOwnerId),
                JsonStringField("suppressionAgeSec", row.SuppressionAgeSec),
                JsonStringField("expectedReleasePath", row.ExpectedReleasePath),
                JsonStringField("lastApplyPath", row.LastApplyPath),
                JsonStringField("lastReleasePath", row.LastReleasePath),
                JsonStringField("suppressionVerdict", row.SuppressionVerdict),
                JsonStringField("missing", row.Missing),
                JsonStringField("duplicate", row.Duplicate),
                JsonStringField("staleGuardFlag", row.StaleGuardFlag),
                JsonStringField("staleSideFlag", row.StaleSideFlag),
                JsonStringField("badStateFlag", row.BadStateFlag),
                JsonStringField("fixtureMutation", row.FixtureMutation),
                JsonStringField("productionPath", row.ProductionPath)
            };
            // The output is a single line with keys in list order, matching the NDJSON layout
            // WriteDiagnosticBatch expects.
            return "{" + string.Join(",", parts) + "}";
        }
    }
}
