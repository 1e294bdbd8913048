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
        /// The nearby scope applies if either machine reports the party near a player.
        /// </summary>
        private static bool IsNearbyScopeEitherSide(PartyRecord host, PartyRecord client)
        {
            return IsNearbyScopeValue(host.SecondaryAlias) || IsNearbyScopeValue(client.SecondaryAlias);
        }

        private static bool IsNearbyScopeValue(string value)
        {
            // These are exact, case-sensitive matches, so "Near" or "NEARBY" do not count.
            return string.Equals(value, "contact", StringComparison.Ordinal) || string.Equals(value, "near", StringComparison.Ordinal) || string.Equals(value, "nearby", StringComparison.Ordinal);
        }

        /// <summary>
        /// The interval is the largest of the two tier intervals and any parseable per-sample
        /// interval from either side, with a floor of 0.2 seconds. For example, host tier "3" (5s),
        /// client tier "1" (0.5s) and host interval "7.5" give 7.5.
        /// </summary>
        private static float ResolveSampleInterval(PartyRecord host, PartyRecord client)
        {
            float tolerance = Math.Max(TierIntervalSeconds(host.DisplayName), TierIntervalSeconds(client.DisplayName));
            float authoritative;
            if (TryParseFloat(host.InternalName, out authoritative))
            {
                tolerance = Math.Max(tolerance, authoritative);
            }

            float clientAuthoritative;
            if (TryParseFloat(client.InternalName, out clientAuthoritative))
            {
                tolerance = Math.Max(tolerance, clientAuthoritative);
            }

            // This floor keeps the interval from going to zero or below when a sample reports "0"
            // or a negative number.
            return Math.Max(0.2f, tolerance);
        }

        /// <summary>
        /// Tiers 0 through 5 map to fixed seconds. Missing, non-numeric or out-of-range tiers get
        /// 10 seconds, the same as tier 4.
        /// </summary>
        private static float TierIntervalSeconds(string tier)
        {
            int tierIndex;
            if (!TryParseInt(tier, out tierIndex))
            {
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
                default: return 10f;
            }
        }

        /// <summary>
        /// Mismatch timing is kept per identity in baselineEntries. StartTime is fixed at the first
        /// sample, while EndTime and Attempts advance on every call. Range is therefore the seconds
        /// since the mismatch was first seen, and Slot is how many samples have shown it.
        /// </summary>
        private static CorrectionAssessment RecordMismatchTiming(string identity, string eventTime, CorrectionAssessment assessment)
        {
            DateTime now = DateTime.UtcNow;
            DateTime parsed;
            // The supplied event time is preferred so durations follow sample timestamps rather
            // than when the log was written. An empty or unparseable time falls back to the
            // current UTC clock.
            if (!string.IsNullOrWhiteSpace(eventTime) && DateTime.TryParse(eventTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out parsed))
            {
                now = parsed.ToUniversalTime();
            }

            CachedEntry state;
            if (!baselineEntries.TryGetValue(identity, out state))
            {
                // A new entry starts at Attempts 0 and is incremented below, so the first sighting
                // reports Slot 1 and Range 0.
                state = new CachedEntry { StartTime = now, EndTime = now, Attempts = 0 };
            }

            state.EndTime = now;
            state.Attempts++;
            baselineEntries[identity] = state;
            assessment.Slot = state.Attempts;
            // The result is clamped at zero because a later sample can carry an earlier timestamp
            // than the first one. For example, a start of 10:00:05 and an event at 10:00:02 gives
            // a Range of 0, not -3.
            assessment.Range = (float)Math.Max(0, (state.EndTime - state.StartTime).TotalSeconds);
            return assessment;
        }

        /// <summary>
        /// This is the failure counterpart of RecordMismatchTiming, stored in lastEntries. Count is
        /// the number of consecutive passes in which the identity was reported. Ratio holds the
        /// elapsed seconds, not a ratio.
        /// </summary>
        private static FailureTiming RecordFailureTiming(
            string identity,
            string eventTime,
            HashSet<string> activeRequestIds)
        {
            // The identity is registered as active before timing is recorded. PruneSyncTrackers
            // then keeps this entry, so a failure that persists across passes accumulates duration
            // instead of resetting every pass.
            activeRequestIds.Add(identity);
            DateTime now = ParseUtcOrNow(eventTime);
            CachedEntry state;
            if (!lastEntries.TryGetValue(identity, out state))
            {
                state = new CachedEntry { StartTime = now, EndTime = now, Attempts = 0 };
            }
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
        /// AdjustToUniversal plus ToUniversalTime yields UTC for both offset-bearing and unmarked
        /// strings. Null, blank or unparseable input falls back to the current UTC time.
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
        /// Any identity missing from this sample's active set loses its mismatch timing. If it
        /// mismatches again later, its duration and sample count start over from zero.
        /// </summary>
        private static void PruneWorldTrackers(HashSet<string> activePartyIdentities)
        {
            // Taking a snapshot of the keys with ToArray is required, because removing entries
            // from the dictionary while enumerating its live key collection would throw.
            foreach (string identity in baselineEntries.Keys.Where(identity => !activePartyIdentities.Contains(identity)).ToArray())
            {
                baselineEntries.Remove(identity);
            }
        }

        /// <summary>
        /// This mirrors PruneWorldTrackers for failure timings. An identity survives only if
        /// RecordFailureTiming added it to activeRequestIds during the current pass.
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
        /// This requires both sides to have a clear bad-state flag, both to report the validly-held
        /// no-op reason, and neither to have a scoped reason of "none".
        /// </summary>
        private static bool IsValidlyHeldStatePair(PartyRecord host, PartyRecord client)
        {
            return string.Equals(host.TagLabel, "0", StringComparison.Ordinal)
                && string.Equals(client.TagLabel, "0", StringComparison.Ordinal)
                && string.Equals(host.RemoteName, "validly-held", StringComparison.Ordinal)
                && string.Equals(client.RemoteName, "validly-held", StringComparison.Ordinal)
                && !string.Equals(host.ExtraName, "none", StringComparison.Ordinal)
                && !string.Equals(client.ExtraName, "none", StringComparison.Ordinal);
        }

        /// <summary>
        /// The order of checks sets the order of names in the comma-joined mismatchFields output.
        /// Reordering them changes the log text but not which fields are reported.
        /// </summary>
        private static List<string> CollectMismatchFields(PartyRecord host, PartyRecord client)
        {
            List<string> fields = new List<string>();
            // Position counts as different only beyond 20 world units of straight-line distance.
            // This is the same tolerance logged as positionTolerance.
            if (Distance2D(host.ItemMinimum, host.ItemMaximum, client.ItemMinimum, client.ItemMaximum) > 20f) { fields.Add("position"); }
            if (IsPositionDrifted(host, client)) { fields.Add("targetPosition"); }
            AddIfChanged(fields, "targetSettlementId", host.SenaryAlias, client.SenaryAlias);
            if (IsTargetPartyChanged(host, client)) { fields.Add("targetPartyId"); }
            AddIfChanged(fields, "activity", host.QuinaryName, client.QuinaryName);
            AddIfChanged(fields, "shortActivity", host.QuinaryAlias, client.QuinaryAlias);
            // A client that has stopped making decisions while the host has not is ignored here
            // when that state is explained by a recognised suppression owner.
            if (!IsExpectedSuppression(host, client)) { AddIfChanged(fields, "doNotMakeNewDecisions", host.TrailAlias, client.TrailAlias); }
            AddIfChanged(fields, "hidden", host.MainName, client.MainName);
            AddIfChanged(fields, "active", host.MainAlias, client.MainAlias);
            AddIfChanged(fields, "currentSettlementId", host.SenaryName, client.SenaryName);
            AddIfChanged(fields, "armyLeaderId", host.OctonaryName, client.OctonaryName);
            AddIfChanged(fields, "attachedTo", host.OctonaryAlias, client.OctonaryAlias);
            AddIfChanged(fields, "battleTracked", host.LeadAlias, client.LeadAlias);
            AddIfChanged(fields, "frozen", host.TrailName, client.TrailName);
            AddIfChanged(fields, "battleId", host.NonaryAlias, client.NonaryAlias);
            // Map-event presence is skipped when the client is explained by host AI evidence for
            // the same event, or by a remote battle freeze. In both cases the client is expected
            // to show no map event while the host shows one.
            if (!IsWorldPartyMatch(host, client) && !IsRemoteBattleFreeze(host, client))
            {
                AddIfChanged(fields, "mapEventPresence", host.DecimaryName, client.DecimaryName);
                AddIfChanged(fields, "mapEventSidePresence", host.DecimaryAlias, client.DecimaryAlias);
            }
            AddIfChanged(fields, "oldOwner", host.ItemState, client.ItemState);
            AddIfChanged(fields, "newOwner", host.ItemKey, client.ItemKey);
            AddIfChanged(fields, "fallbackOwner", host.ItemValue, client.ItemValue);
            return fields;
        }

        /// <summary>
        /// This is true only when the host is in some map event, the client is in none, and the
        /// client's host-AI evidence names the same event type. When the host's side is "present",
        /// the evidence must also carry a side. The settlement must match unless either side leaves
        /// it empty.
        /// </summary>
        private static bool IsWorldPartyMatch(
            PartyRecord host,
            PartyRecord client)
        {
            if (string.Equals(host.DecimaryName, "none", StringComparison.Ordinal)) { return false; }
            if (!string.Equals(client.DecimaryName, "none", StringComparison.Ordinal)) { return false; }
            if (string.IsNullOrEmpty(client.TertiaryName)) { return false; }
            if (!string.Equals(host.DecimaryName, client.TertiaryName, StringComparison.Ordinal))
            {
                return false;
            }
            if (string.Equals(host.DecimaryAlias, "present", StringComparison.Ordinal)
                && string.IsNullOrEmpty(client.TertiaryAlias))
            {
                return false;
            }
            return string.IsNullOrEmpty(host.SenaryAlias)
                || string.IsNullOrEmpty(client.QuaternaryName)
                || string.Equals(host.SenaryAlias, client.QuaternaryName, StringComparison.Ordinal);
        }

        /// <summary>
        /// This recognises a client that is frozen for a battle the host is fighting. Both sides
        /// must track the same non-blank battle id, and the client's guard text must mention remote
        /// authority and that battle id.
        /// </summary>
        private static bool IsRemoteBattleFreeze(
            PartyRecord host,
            PartyRecord client)
        {
            if (!string.Equals(host.DecimaryName, "FieldBattle", StringComparison.Ordinal)
                || !string.Equals(client.DecimaryName, "none", StringComparison.Ordinal))
            {
                return false;
            }

            return string.Equals(host.LeadAlias, "1", StringComparison.Ordinal)
                && string.Equals(client.LeadAlias, "1", StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(host.NonaryAlias)
                && string.Equals(host.NonaryAlias, client.NonaryAlias, StringComparison.Ordinal)
                && string.Equals(client.ExtraName, "active-remote-battle", StringComparison.Ordinal)
                && string.Equals(client.LongAlias, "RemoteBattleFreeze", StringComparison.Ordinal)
                && !string.IsNullOrEmpty(client.CustomName)
                && !string.Equals(client.CustomName, "none", StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(client.RemoteAlias)
                && client.RemoteAlias.IndexOf(
                    "remoteAuthority=True",
                    StringComparison.Ordinal) >= 0
                && client.RemoteAlias.IndexOf(
                    "battleId=" + host.NonaryAlias,
                    StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// This is the case where both machines run the same field battle locally. It requires
        /// matching side presence, the same tracked battle id, and a client release path other than
        /// "none".
        /// </summary>
        private static bool IsLocalMapEventPair(
            PartyRecord host,
            PartyRecord client)
        {
            if (!string.Equals(host.DecimaryName, "FieldBattle", StringComparison.Ordinal)
                || !string.Equals(client.DecimaryName, "FieldBattle", StringComparison.Ordinal))
            {
                return false;
            }

            return string.Equals(host.DecimaryAlias, client.DecimaryAlias, StringComparison.Ordinal)
                && string.Equals(host.LeadAlias, "1", StringComparison.Ordinal)
                && string.Equals(client.LeadAlias, "1", StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(host.NonaryAlias)
                && string.Equals(host.NonaryAlias, client.NonaryAlias, StringComparison.Ordinal)
                && string.Equals(client.ExtraName, "active-local-mapevent", StringComparison.Ordinal)
                && string.Equals(client.LongAlias, "LocalMapEvent", StringComparison.Ordinal)
                && !string.IsNullOrEmpty(client.CustomName)
                && !string.Equals(client.CustomName, "none", StringComparison.Ordinal);
        }

        /// <summary>
        /// The authoritative target pair is compared only when either side's new owner is
        /// PartyMapSyncRewrite and all four coordinates parse. Otherwise the raw target positions
        /// are used, with the same 20 unit tolerance.
        /// </summary>
        private static bool IsPositionDrifted(
            PartyRecord host,
            PartyRecord client)
        {
            float hostAuthoritativeX;
            float hostAuthoritativeY;
            float clientAuthoritativeX;
            float clientAuthoritativeY;
            if ((string.Equals(host.ItemKey, "PartyMapSyncRewrite", StringComparison.Ordinal)
                    || string.Equals(client.ItemKey, "PartyMapSyncRewrite", StringComparison.Ordinal))
                && TryParseFloat(host.ShortName, out hostAuthoritativeX)
                && TryParseFloat(host.ShortAlias, out hostAuthoritativeY)
                && TryParseFloat(client.ShortName, out clientAuthoritativeX)
                && TryParseFloat(client.ShortAlias, out clientAuthoritativeY))
            {
                return Distance2D(
                    hostAuthoritativeX,
                    hostAuthoritativeY,
                    clientAuthoritativeX,
                    clientAuthoritativeY) > 20f;
            }

            return Distance2D(host.ItemOffset, host.ItemScale, client.ItemOffset, client.ItemScale) > 20f;
        }

        /// <summary>
        /// When either side carries a target identity key, only the keys are compared and the plain
        /// party ids are ignored. Null and empty are treated as equal.
        /// </summary>
        private static bool IsTargetPartyChanged(
            PartyRecord host,
            PartyRecord client)
        {
            if (!string.IsNullOrEmpty(host.SeptenaryAlias) || !string.IsNullOrEmpty(client.SeptenaryAlias))
            {
                return !string.Equals(host.SeptenaryAlias ?? "", client.SeptenaryAlias ?? "", StringComparison.Ordinal);
            }

            return !string.Equals(host.SeptenaryName ?? "", client.SeptenaryName ?? "", StringComparison.Ordinal);
        }

        /// <summary>
        /// The suppression counts as expected only if the host is "0" and the client is "1" on
        /// decision suppression, and the client has no bad-state flag. It must also be explained by
        /// a battle pair, or by a known mirror owner with a matching reason and a release path
        /// other than "none". The reverse direction is never excused.
        /// </summary>
        private static bool IsExpectedSuppression(PartyRecord host, PartyRecord client)
        {
            if (!string.Equals(host.TrailAlias, "0", StringComparison.Ordinal)
                || !string.Equals(client.TrailAlias, "1", StringComparison.Ordinal))
            {
                return false;
            }

            if (!string.Equals(client.TagLabel, "0", StringComparison.Ordinal))
            {
                return false;
            }

            if (IsRemoteBattleFreeze(host, client))
            {
                return true;
            }

            if (IsLocalMapEventPair(host, client))
            {
                return true;
            }

            if (!string.Equals(client.LongAlias, "PartyMapSyncMirror", StringComparison.Ordinal)
                && !string.Equals(client.LongAlias, "LegacyAiPositionMirror", StringComparison.Ordinal))
            {
                return false;
            }

            if (!string.Equals(client.ExtraName, "host-owned-map-sync", StringComparison.Ordinal)
                && !string.Equals(client.ExtraName, "legacy-ai-position-owner", StringComparison.Ordinal)
                && !string.Equals(client.ExtraName, "host-ai-event-evidence", StringComparison.Ordinal))
            {
                return false;
            }

            return !string.IsNullOrEmpty(client.CustomName) && !string.Equals(client.CustomName, "none", StringComparison.Ordinal);
        }

        private static bool TryParseFloat(string value, out float number)
        {
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }

        private static bool TryParseInt(string value, out int number)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
        }

        private static void AddIfChanged(List<string> fields, string name, string hostValue, string clientValue)
        {
            // Null is treated as empty, so a value missing on one side and an empty string on the
            // other do not count as a change.
            if (!string.Equals(hostValue ?? "", clientValue ?? "", StringComparison.Ordinal)) { fields.Add(name); }
        }

        /// <summary>
        /// Null or empty reasons are counted under "none" so they still appear in the totals.
        /// </summary>
        private static void CountKey(Dictionary<string, int> counter, string reason)
        {
            reason = string.IsNullOrEmpty(reason) ? "none" : reason;
            int count;
            counter[reason] = counter.TryGetValue(reason, out count) ? count + 1 : 1;
        }

        private static string FormatCounts(Dictionary<string, int> counter)
        {
            // Counts are listed highest first, with ties ordered by key using ordinal comparison,
            // so output for the same counts is stable. For example, {b=2,a=2,c=5} produces
            // "c=5,a=2,b=2".
            return string.Join(",", counter.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Key + "=" + pair.Value.ToString(CultureInfo.InvariantCulture)));
        }

        private static string FormatOwner(PartyRecord sample)
        {
            return OrNone(sample.ItemKey) + "/" + OrNone(sample.ItemValue) + " old=" + OrNone(sample.ItemState) + " slot=" + OrNone(sample.ItemSlot) + " path=" + OrNone(sample.ExtraNote);
        }

        /// <summary>
        /// A nonzero world sync id takes precedence over the party id. A sync id of "0" or blank
        /// falls back to "party:" plus the party id.
        /// </summary>
        private static string FormatPartyIdentity(PartyRecord sample)
        {
            if (!string.IsNullOrWhiteSpace(sample.ItemOwner) && !string.Equals(sample.ItemOwner, "0", StringComparison.Ordinal))
            {
                return "world:" + OrNone(sample.ItemLabel) + ":" + sample.ItemOwner;
            }
            return "party:" + OrNone(sample.ItemTag);
        }

        /// <summary>
        /// This uses the same "world:kind:id" or "party:id" shape as FormatPartyIdentity, so keys
        /// built from live parties and from samples can be compared. A null party gives an empty
        /// string.
        /// </summary>
        private static string DescribeWorldParty(MobileParty party)
        {
            if (party == null)
            {
                return "";
            }

            ulong worldPartySyncId;
            WorldPartyKind worldPartyKind;
            if (WorldPartyRegistry.TryGetRegisteredParty(party, out worldPartySyncId, out worldPartyKind))
            {
                return "world:" + worldPartyKind.ToString() + ":" + worldPartySyncId.ToString(CultureInfo.InvariantCulture);
            }
            return "party:" + OrNone(party.StringId);
        }

        private static string OrNone(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "none" : value;
        }

        private static void WriteDiagnosticBatch(string event_, DiagnosticBatch summary, ComparisonReport? difference)
        {
            // The BT_LOG_DIR environment variable overrides the default LocalApplicationData
            // location. Setting it to whitespace counts as unset.
            string logDirectory = Environment.GetEnvironmentVariable("BT_LOG_DIR");
            if (string.IsNullOrWhiteSpace(logDirectory)) { logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BannerlordTogether", "logs"); }
            Directory.CreateDirectory(logDirectory);
            // The diff event always goes to one shared file. Every other event gets one file per
            // role, taken from summary.Description.
            string file = event_ == "diff" ? "bt-party-health-diff.ndjson" : "bt-party-health-" + summary.Description + ".ndjson";
            string path = Path.Combine(logDirectory, file);
            // The old log file is deleted only on the first write for each event name in this
            // process. Later batches for the same event append to it. The key is the event name
            // alone, while non-diff file names also include the role, so this check is not per
            // file.
            if (initializedLogKeys.Add(event_) && File.Exists(path)) { File.Delete(path); }
            string publicationKey = string.Join("|", new[] { event_, summary.Description, summary.Footer, summary.Subtitle });
            // A batch with the same event, role, scenario and phase as one already written is
            // skipped entirely. None of its rows, diff lines or report are appended a second time.
            if (!emittedBatchKeys.Add(publicationKey)) { return; }
            // Party sample rows are written first, then diff member lines (diff event only), then
            // one report line. Each is a separate append, so every line is a complete JSON object
            // for NDJSON readers.
            foreach (PartyRecord row in summary.Entries) { File.AppendAllText(path, BuildPartySampleJson(row, null) + Environment.NewLine); }
            if (event_ == "diff" && difference.HasValue && difference.Value.Members != null)
            {
                foreach (string line in difference.Value.Members) { File.AppendAllText(path, line + Environment.NewLine); }
            }
            File.AppendAllText(path, BuildReportJson(summary, difference) + Environment.NewLine);
        }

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
            // The client sample is preferred for shared fields. If both are absent, a default
            // record is used and its fields are written as is.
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
                JsonStringField("partyId", sample.ItemTag),
                JsonStringField("hostPartyId", host.HasValue ? host.Value.ItemTag ?? "" : ""),
                JsonStringField("clientPartyId", client.HasValue ? client.Value.ItemTag ?? "" : ""),
                JsonStringField("partyFamily", sample.ItemNote),
                JsonStringField("lifecycleFamily", sample.ItemGroup),
                JsonStringField("componentKind", sample.ItemSource),
                JsonStringField("leaderHeroId", sample.ItemTarget),
                JsonStringField("worldPartySyncId", sample.ItemOwner),
                JsonStringField("worldPartyKind", sample.ItemLabel),
                JsonStringField("ownerSlot", sample.ItemSlot),
                JsonStringField("caravanOwnerHeroId", sample.ItemFilter),
                JsonStringField("caravanHomeSettlementId", sample.ItemScope),
                JsonStringField("villageSettlementId", sample.ItemMode),
                JsonStringField("militiaHomeSettlementId", sample.ItemRole),
                JsonIntField("hostCount", hostPopulation),
                JsonIntField("clientCount", clientPopulation),
                JsonBoolField("hostPresent", host.HasValue),
                JsonBoolField("clientPresent", client.HasValue),
                JsonStringField("ownerKey", FormatOwner(sample)),
                JsonStringField("hostOwner", host.HasValue ? FormatOwner(host.Value) : ""),
                JsonStringField("clientOwner", client.HasValue ? FormatOwner(client.Value) : ""),
                JsonStringField(
                    "hostScopedReason",
                    host.HasValue ? host.Value.ExtraName ?? "" : ""),
                JsonStringField(
                    "clientScopedReason",
                    client.HasValue ? client.Value.ExtraName ?? "" : ""),
                JsonStringField(
                    "hostSuppressionOwner",
                    host.HasValue ? host.Value.LongAlias ?? "" : ""),
                JsonStringField(
                    "clientSuppressionOwner",
                    client.HasValue ? client.Value.LongAlias ?? "" : ""),
                JsonStringField(
                    "hostExpectedReleasePath",
                    host.HasValue ? host.Value.CustomName ?? "" : ""),
                JsonStringField(
                    "clientExpectedReleasePath",
                    client.HasValue ? client.Value.CustomName ?? "" : ""),
                JsonStringField(
                    "hostPosition",
                    host.HasValue ? FormatVector(host.Value.ItemMinimum, host.Value.ItemMaximum) : ""),
                JsonStringField(
                    "clientPosition",
                    client.HasValue ? FormatVector(client.Value.ItemMinimum, client.Value.ItemMaximum) : ""),
                JsonStringField(
                    "hostActivityTarget",
                    host.HasValue ? FormatActivityTarget(host.Value) : ""),
                JsonStringField(
                    "clientActivityTarget",
                    client.HasValue ? FormatActivityTarget(client.Value) : "")
            };
            return "{" + string.Join(",", parts) + "}";
        }

        private static string BuildStateDiffRow(
            DiagnosticBatch summary,
            PartyRecord host,
            PartyRecord client,
            List<string> fields,
            CorrectionAssessment difference,
            FailureTiming failure)
        {
            // Both deltas are always logged, even when the position-drift check compared the
            // authoritative pair instead of these raw targets.
            float positionDelta = Distance2D(host.ItemMinimum, host.ItemMaximum, client.ItemMinimum, client.ItemMaximum);
            float targetDelta = Distance2D(host.ItemOffset, host.ItemScale, client.ItemOffset, client.ItemScale);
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
                JsonStringField("partyId", host.ItemTag),
                JsonStringField("hostPartyId", host.ItemTag),
                JsonStringField("clientPartyId", client.ItemTag),
                JsonStringField("partyFamily", string.IsNullOrEmpty(client.ItemNote) ? host.ItemNote : client.ItemNote),
                JsonStringField("lifecycleFamily", string.IsNullOrEmpty(client.ItemGroup) ? host.ItemGroup : client.ItemGroup),
                JsonStringField("componentKind", string.IsNullOrEmpty(client.ItemSource) ? host.ItemSource : client.ItemSource),
                JsonStringField("leaderHeroId", string.IsNullOrEmpty(client.ItemTarget) ? host.ItemTarget : client.ItemTarget),
                JsonStringField("hostWorldPartySyncId", host.ItemOwner),
                JsonStringField("clientWorldPartySyncId", client.ItemOwner),
                JsonStringField("hostWorldPartyKind", host.ItemLabel),
                JsonStringField("clientWorldPartyKind", client.ItemLabel),
                JsonStringField("hostOwnerSlot", host.ItemSlot),
                JsonStringField("clientOwnerSlot", client.ItemSlot),
                JsonStringField("mismatchFields", string.Join(",", fields)),
                JsonFloatField("positionDelta", positionDelta),
                JsonFloatField("targetDelta", targetDelta),
                JsonFloatField("positionTolerance", 20f),
                JsonFloatField("targetPositionTolerance", 20f),
                JsonStringField("hostOwner", FormatOwner(host)),
                JsonStringField("clientOwner", FormatOwner(client)),
                JsonStringField("hostPosition", FormatVector(host.ItemMinimum, host.ItemMaximum)),
                JsonStringField("clientPosition", FormatVector(client.ItemMinimum, client.ItemMaximum)),
                JsonStringField("hostTargetPosition", FormatVector(host.ItemOffset, host.ItemScale)),
                JsonStringField("clientTargetPosition", FormatVector(client.ItemOffset, client.ItemScale)),
                JsonStringField("hostDistanceToMainParty", host.PrimaryName),
                JsonStringField("clientDistanceToMainParty", client.PrimaryName),
                JsonStringField("hostDistanceToRemotePlayer", host.PrimaryAlias),
                JsonStringField("clientDistanceToRemotePlayer", client.PrimaryAlias),
                JsonStringField("hostNearestPlayerDistance", host.SecondaryName),
                JsonStringField("clientNearestPlayerDistance", client.SecondaryName),
                JsonStringField("hostNearestPlayerProximity", host.SecondaryAlias),
                JsonStringField("clientNearestPlayerProximity", client.SecondaryAlias),
                JsonStringField("hostHostAiEvidenceEventType", host.TertiaryName),
                JsonStringField("clientHostAiEvidenceEventType", client.TertiaryName),
                JsonStringField("hostHostAiEvidenceSide", host.TertiaryAlias),
                JsonStringField("clientHostAiEvidenceSide", client.TertiaryAlias),
                JsonStringField("hostHostAiEvidenceSettlementId", host.QuaternaryName),
                JsonStringField("clientHostAiEvidenceSettlementId", client.QuaternaryName),
                JsonStringField("hostHostAiEvidenceAgeSeconds", host.QuaternaryAlias),
                JsonStringField("clientHostAiEvidenceAgeSeconds", client.QuaternaryAlias),
                JsonStringField("hostActivity", host.QuinaryName),
                JsonStringField("clientActivity", client.QuinaryName),
                JsonStringField("hostShortActivity", host.QuinaryAlias),
                JsonStringField("clientShortActivity", client.QuinaryAlias),
                JsonStringField("hostTargetSettlementId", host.SenaryAlias),
                JsonStringField("clientTargetSettlementId", client.SenaryAlias),
                JsonStringField("hostTargetPartyId", host.SeptenaryName),
                JsonStringField("clientTargetPartyId", client.SeptenaryName),
                JsonStringField("hostTargetPartyIdentityKey", host.SeptenaryAlias),
                JsonStringField("clientTargetPartyIdentityKey", client.SeptenaryAlias),
                JsonStringField("hostCurrentSettlementId", host.SenaryName),
                JsonStringField("clientCurrentSettlementId", client.SenaryName),
                JsonStringField("hostArmyLeaderId", host.OctonaryName),
                JsonStringField("clientArmyLeaderId", client.OctonaryName),
                JsonStringField("hostAttachedTo", host.OctonaryAlias),
                JsonStringField("clientAttachedTo", client.OctonaryAlias),
                JsonStringField("hostBattleId", host.NonaryAlias),
                JsonStringField("clientBattleId", client.NonaryAlias),
                JsonStringField("hostBattleTracked", host.LeadAlias),
                JsonStringField("clientBattleTracked", client.LeadAlias),
                JsonStringField("hostFrozen", host.TrailName),
                JsonStringField("clientFrozen", client.TrailName),
                JsonStringField("hostMapEventPresence", host.DecimaryName),
                JsonStringField("clientMapEventPresence", client.DecimaryName),
                JsonStringField("hostMapEventSidePresence", host.DecimaryAlias),
                JsonStringField("clientMapEventSidePresence", client.DecimaryAlias),
                JsonStringField("hostAiEventEvidence", host.LeadName),
                JsonStringField("clientHostAiEventEvidence", client.LeadName),
                JsonStringField("hostDoNotMakeNewDecisions", host.TrailAlias),
                JsonStringField("clientDoNotMakeNewDecisions", client.TrailAlias),
                JsonStringField("hostHidden", host.MainName),
                JsonStringField("clientHidden", client.MainName),
                JsonStringField("hostActive", host.MainAlias),
                JsonStringField("clientActive", client.MainAlias),
                JsonStringField("hostInteractable", host.SubName),
                JsonStringField("clientInteractable", client.SubName),
                JsonStringField("hostScopedReason", host.ExtraName),
                JsonStringField("clientScopedReason", client.ExtraName),
                JsonStringField("hostSuppressionOwner", host.LongAlias),
                JsonStringField("clientSuppressionOwner", client.LongAlias),
                JsonStringField("hostSuppressionOwnerId", host.DefaultName),
                JsonStringField("clientSuppressionOwnerId", client.DefaultName),
                JsonStringField("hostSuppressionVerdict", host.BaseAlias),
                JsonStringField("clientSuppressionVerdict", client.BaseAlias),
                JsonStringField("hostExpectedReleasePath", host.CustomName),
                JsonStringField("clientExpectedReleasePath", client.CustomName),
                JsonStringField("hostLastApplyPath", host.CustomAlias),
                JsonStringField("clientLastApplyPath", client.CustomAlias),
                JsonStringField("hostLastReleasePath", host.BaseName),
                JsonStringField("clientLastReleasePath", client.BaseName),
                JsonStringField("hostActivityEpoch", host.PublicName),
                JsonStringField("clientActivityEpoch", client.PublicName),
                JsonStringField("hostCorrectionSequence", host.PublicAlias),
                JsonStringField("clientCorrectionSequence", client.PublicAlias),
                JsonIntField("hostCorrectionSequenceNumber", difference.Priority),
                JsonIntField("clientCorrectionSequenceNumber", difference.Rank),
                JsonStringField("hostLastCanApplyDecision", host.PrivateName),
                JsonStringField("clientLastCanApplyDecision", client.PrivateName),
                JsonStringField("hostLastCanApplyReason", host.PrivateAlias),
                JsonStringField("clientLastCanApplyReason", client.PrivateAlias),
                JsonStringField("hostSyncTier", host.DisplayName),
                JsonStringField("clientSyncTier", client.DisplayName),
                JsonStringField("hostCorrectionAgeSeconds", host.DisplayAlias),
                JsonStringField("clientCorrectionAgeSeconds", client.DisplayAlias),
                JsonFloatField("hostCorrectionAgeSecondsNumber", difference.Weight),
                JsonFloatField("clientCorrectionAgeSecondsNumber", difference.Scale),
                JsonStringField("hostMoveTargetMode", host.InternalAlias),
                JsonStringField("clientMoveTargetMode", client.InternalAlias),
                JsonStringField("hostAuthoritativeTarget", FormatPair(host.ShortName, host.ShortAlias)),
                JsonStringField("clientAuthoritativeTarget", FormatPair(client.ShortName, client.ShortAlias)),
                JsonStringField("hostInterpolationMode", host.LongName),
                JsonStringField("clientInterpolationMode", client.LongName),
                JsonStringField("hostRemoteBattleGuardReasonAge", host.RemoteAlias),
                JsonStringField("clientRemoteBattleGuardReasonAge", client.RemoteAlias),
                JsonStringField("hostNoOpReason", host.RemoteName),
                JsonStringField("clientNoOpReason", client.RemoteName),
                JsonStringField("hostRecoveryAction", host.LocalName),
                JsonStringField("clientRecoveryAction", client.LocalName)
            };
            return "{" + string.Join(",", parts) + "}";
        }

        private static string FormatVector(float x, float y)
        {
            // The "0.###" format trims to at most three decimals and drops trailing zeros. For
            // example, 12.5f gives "12.5" and 3f gives "3".
            return x.ToString("0.###", CultureInfo.InvariantCulture) + "," + y.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string FormatPair(string x, string y)
        {
            return OrNone(x) + "," + OrNone(y);
        }

        private static string FormatActivityTarget(PartyRecord sample)
        {
            return sample.QuinaryName + "/" + sample.QuinaryAlias + ";settlement=" + OrNone(sample.SenaryAlias) + ";party=" + OrNone(sample.SeptenaryName);
        }

        /// <summary>
        /// The summary argument is not read here. Each row is built only from the party record.
        /// </summary>
        private static string BuildPartySampleJson(PartyRecord row, ComparisonReport? summary)
        {
            List<string> parts = new List<string>
            {
                JsonStringField("rowType", "party"),
                JsonIntField("sampleSequence", row.Sequence),
                JsonStringField("role", row.ItemName),
                JsonStringField("scenario", row.ItemKind),
                JsonStringField("phase", row.ItemPath),
                JsonStringField("sampleUtc", row.ItemCode),
                JsonFloatField("simulationTimeHours", row.ItemWeight),
                JsonStringField("partyId", row.ItemTag),
                JsonStringField("partyFamily", row.ItemNote),
                JsonStringField("componentKind", row.ItemSource),
                JsonStringField("leaderHeroId", row.ItemTarget),
                JsonStringField("worldPartySyncId", row.ItemOwner),
                JsonStringField("worldPartyKind", row.ItemLabel),
                JsonStringField("ownerSlot", row.ItemSlot),
                JsonStringField("oldOwner", row.ItemState),
                JsonStringField("newOwner", row.ItemKey),
                JsonStringField("fallbackOwner", row.ItemValue),
                JsonFloatField("x", row.ItemMinimum),
                JsonFloatField("y", row.ItemMaximum),
                JsonFloatField("targetX", row.ItemOffset),
                JsonFloatField("targetY", row.ItemScale),
                JsonStringField("distanceToMainParty", row.PrimaryName),
                JsonStringField("distanceToRemotePlayer", row.PrimaryAlias),
                JsonStringField("nearestPlayerDistance", row.SecondaryName),
                JsonStringField("nearestPlayerProximity", row.SecondaryAlias),
                JsonStringField("hostAiEvidenceEventType", row.TertiaryName),
                JsonStringField("hostAiEvidenceSide", row.TertiaryAlias),
                JsonStringField("hostAiEvidenceSettlementId", row.QuaternaryName),
                JsonStringField("hostAiEvidenceAgeSeconds", row.QuaternaryAlias),
                JsonStringField("activity", row.QuinaryName),
                JsonStringField("shortActivity", row.QuinaryAlias),
                JsonStringField("currentSettlementId", row.SenaryName),
                JsonStringField("targetSettlementId", row.SenaryAlias),
                JsonStringField("targetPartyId", row.SeptenaryName),
                JsonStringField("targetPartyIdentityKey", row.SeptenaryAlias),
                JsonStringField("armyLeaderId", row.OctonaryName),
                JsonStringField("attachedTo", row.OctonaryAlias),
                JsonStringField("besiegerCamp", row.NonaryName),
                JsonStringField("battleId", row.NonaryAlias),
                JsonStringField("mapEventPresence", row.DecimaryName),
                JsonStringField("mapEventSidePresence", row.DecimaryAlias),
                JsonStringField("hostAiEventEvidence", row.LeadName),
                JsonStringField("battleTracked", row.LeadAlias),
                JsonStringField("frozen", row.TrailName),
                JsonStringField("doNotMakeNewDecisions", row.TrailAlias),
                JsonStringField("hidden", row.MainName),
                JsonStringField("active", row.MainAlias),
                JsonStringField("interactable", row.SubName),
                JsonStringField("playerEncounterGuard", row.SubAlias),
                JsonStringField("scopedReason", row.ExtraName),
                JsonStringField("reasonOwner", row.ExtraAlias),
                JsonStringField("reasonAge", row.AltName),
                JsonStringField("releaseEligibility", row.AltAlias),
                JsonStringField("recoveryAction", row.LocalName),
                JsonStringField("postRecoveryActivityTarget", row.LocalAlias),
                JsonStringField("noOpReason", row.RemoteName),
                JsonStringField("remoteBattleGuardReasonAge", row.RemoteAlias),
                JsonStringField("activityEpoch", row.PublicName),
                JsonStringField("correctionSequence", row.PublicAlias),
                JsonStringField("lastCanApplyDecision", row.PrivateName),
                JsonStringField("lastCanApplyReason", row.PrivateAlias),
                JsonStringField("syncTier", row.DisplayName),
                JsonStringField("correctionAgeSeconds", row.DisplayAlias),
                JsonStringField("correctionSampleIntervalSeconds", row.InternalName),
                JsonStringField("moveTargetMode", row.InternalAlias),
                JsonStringField("authoritativeTargetX", row.ShortName),
                JsonStringField("authoritativeTargetY", row.ShortAlias),
                JsonStringField("interpolationMode", row.LongName),
                JsonStringField("suppressionOwner", row.LongAlias),
                JsonStringField("suppressionOwnerId", row.DefaultName),
                JsonStringField("suppressionAgeSec", row.DefaultAlias),
                JsonStringField("expectedReleasePath", row.CustomName),
                JsonStringField("lastApplyPath", row.CustomAlias),
                JsonStringField("lastReleasePath", row.BaseName),
                JsonStringField("suppressionVerdict", row.BaseAlias),
                JsonStringField("missing", row.ResolvedName),
                JsonStringField("duplicate", row.ResolvedAlias),
                JsonStringField("staleGuardFlag", row.RawName),
                JsonStringField("staleSideFlag", row.RawAlias),
                JsonStringField("badStateFlag", row.TagLabel),
                JsonStringField("fixtureMutation", row.TagAlias),
                JsonStringField("productionPath", row.ExtraNote)
            };
            return "{" + string.Join(",", parts) + "}";
        }
    }
}
