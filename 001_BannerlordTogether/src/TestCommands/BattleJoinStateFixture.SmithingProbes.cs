/*
 * Converts party snapshots to and from a semicolon-separated string of URL-escaped key=value
 * pairs, and appends them, with any convergence verdict, as one JSON object per line to log files.
 * Those log lines are de-duplicated through the static sets clearedLogKinds and emittedLogLines.
 * The same fixture answers kingdom war and diplomacy test queries, reporting results through
 * OperationStatus replies. It also inspects and seeds smithing part unlocks by reflecting into
 * CraftingCampaignBehavior through craftingPiecesField and the private OpenPart method. Last, it
 * builds crafted-weapon definitions and passes them to
 * CraftedItemReplication.ReconstructAndRegister. Each probe returns true when it ran and puts its
 * outcome in the reply's status and ObservedValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BannerlordTogether;
using BannerlordTogether.Marriage;
using BannerlordTogether.Testing;
using Diagnostics;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement.Diplomacy;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace TestCommands
{
    internal static partial class BattleJoinStateFixture
    {
        /// <summary>
        /// Builds the wire form that ParseSnapshot reads back. Each field becomes
        /// key=escaped-value, and the pairs are joined with ';'. The key order is fixed here, but
        /// the parser looks keys up by name, so the order does not matter for round-tripping.
        /// Floats use "0.###", so precision is cut to three decimals: 12.34567 goes out as "12.346"
        /// and 0.0004 as "0".
        /// </summary>
        private static string SerializeSnapshot(PartySnapshot sample)
        {
            // Keys are literal identifiers and are not escaped. Only the values go through
            // Uri.EscapeDataString, so a ';' or '=' inside a value becomes %3B or %3D and cannot
            // split a pair.
            var parts = new List<string>
            {
                EscapeKeyValue("scenario", sample.NameA),
                EscapeKeyValue("role", sample.NameB),
                EscapeKeyValue("sampleUtc", sample.NameC),
                EscapeKeyValue("preserveRepeatedRows", sample.NameD),
                EscapeKeyValue("settlementTransitionPhase", sample.NameE),
                EscapeKeyValue("expectedSettlementId", sample.NameF),
                EscapeKeyValue("simulationTimeHours", sample.WeightA.ToString("0.###", CultureInfo.InvariantCulture)),
                EscapeKeyValue("sampleSequence", sample.Stage.ToString(CultureInfo.InvariantCulture)),
                EscapeKeyValue("partyId", sample.TextA),
                EscapeKeyValue("leaderHeroId", sample.TextB),
                EscapeKeyValue("componentKind", sample.TextC),
                EscapeKeyValue("worldPartySyncId", sample.TextD),
                EscapeKeyValue("worldPartyKind", sample.TextE),
                EscapeKeyValue("ownerSlot", sample.TextF),
                EscapeKeyValue("oldOwner", sample.TextG),
                EscapeKeyValue("newOwner", sample.TextH),
                EscapeKeyValue("fallbackOwner", sample.TextI),
                EscapeKeyValue("isMain", sample.TextJ),
                EscapeKeyValue("isGhost", sample.TextK),
                EscapeKeyValue("active", sample.TextL),
                EscapeKeyValue("removed", sample.TextM),
                EscapeKeyValue("x", sample.ScaleA.ToString("0.###", CultureInfo.InvariantCulture)),
                EscapeKeyValue("y", sample.ScaleB.ToString("0.###", CultureInfo.InvariantCulture)),
                EscapeKeyValue("moveTargetX", sample.ScaleC.ToString("0.###", CultureInfo.InvariantCulture)),
                EscapeKeyValue("moveTargetY", sample.ScaleD.ToString("0.###", CultureInfo.InvariantCulture)),
                EscapeKeyValue("authoritativeMoveTargetX", sample.ScaleE.ToString("0.###", CultureInfo.InvariantCulture)),
                EscapeKeyValue("authoritativeMoveTargetY", sample.ScaleF.ToString("0.###", CultureInfo.InvariantCulture)),
                EscapeKeyValue("nextTargetX", sample.ScaleG.ToString("0.###", CultureInfo.InvariantCulture)),
                EscapeKeyValue("nextTargetY", sample.ScaleH.ToString("0.###", CultureInfo.InvariantCulture)),
                EscapeKeyValue("moveTargetMode", sample.TextN),
                EscapeKeyValue("syncTier", sample.TextO),
                EscapeKeyValue("correctionAgeSeconds", sample.TextP),
                EscapeKeyValue("correctionSampleIntervalSeconds", sample.TextQ),
                EscapeKeyValue("probeSampleIntervalSeconds", sample.WeightB.ToString("0.###", CultureInfo.InvariantCulture)),
                EscapeKeyValue("previousPositionDelta", sample.WeightC.ToString("0.###", CultureInfo.InvariantCulture)),
                EscapeKeyValue("previousMoveTargetDelta", sample.WeightD.ToString("0.###", CultureInfo.InvariantCulture)),
                EscapeKeyValue("bearingX", sample.WeightE.ToString("0.###", CultureInfo.InvariantCulture)),
                EscapeKeyValue("bearingY", sample.WeightF.ToString("0.###", CultureInfo.InvariantCulture)),
                EscapeKeyValue("renderDirectionX", sample.TextR),
                EscapeKeyValue("renderDirectionY", sample.TextS),
                EscapeKeyValue("targetChanged", sample.TextT),
                EscapeKeyValue("targetChangeCount", sample.TextU),
                EscapeKeyValue("interpolationMode", sample.TextV),
                EscapeKeyValue("currentSettlementId", sample.TextW),
                EscapeKeyValue("homeSettlementId", sample.TextX),
                EscapeKeyValue("defaultBehavior", sample.TextY),
                EscapeKeyValue("shortTermBehavior", sample.TextZ),
                EscapeKeyValue("targetSettlementId", sample.TextAA),
                EscapeKeyValue("targetPartyId", sample.TextAB),
                EscapeKeyValue("inSettlement", sample.TextAC),
                EscapeKeyValue("settlementPartyListContains", sample.TextAD),
                EscapeKeyValue("attachedTo", sample.TextAE),
                EscapeKeyValue("armyLeaderId", sample.TextAF),
                EscapeKeyValue("besiegerCamp", sample.TextAG),
                EscapeKeyValue("mapEventType", sample.TextAH),
                EscapeKeyValue("mapEventSideActive", sample.TextAI),
                EscapeKeyValue("battleTracked", sample.TextAJ),
                EscapeKeyValue("battleId", sample.TextAK),
                EscapeKeyValue("frozen", sample.TextAL),
                EscapeKeyValue("playerEncounterActive", sample.TextAM),
                EscapeKeyValue("memberCount", sample.CountA.ToString(CultureInfo.InvariantCulture)),
                EscapeKeyValue("woundedCount", sample.CountB.ToString(CultureInfo.InvariantCulture)),
                EscapeKeyValue("prisonerCount", sample.CountC.ToString(CultureInfo.InvariantCulture)),
                EscapeKeyValue("troopHash", sample.TextAN),
                EscapeKeyValue("activityEpoch", sample.TextAO),
                EscapeKeyValue("correctionSequence", sample.TextAP),
                EscapeKeyValue("lastCanApplyDecision", sample.TextAQ),
                EscapeKeyValue("lastCanApplyReason", sample.TextAR)
            };
            // No trailing separator is added. The parser also drops empty entries, so "a=1;;b=2"
            // would parse the same as "a=1;b=2".
            return string.Join(";", parts);
        }

        /// <summary>
        /// Returns false with an error only when partyId is missing or blank. Every other missing
        /// or malformed field falls back to "" for strings or 0 for numbers, so a partial payload
        /// still parses.
        /// </summary>
        private static bool ParseSnapshot(string payload, out PartySnapshot sample, out string error)
        {
            sample = default;
            error = "";
            // Keys are compared ordinally, so "PartyId" and "partyId" are different keys. If a key
            // appears twice, the later pair overwrites the earlier one.
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            // A null payload is treated as empty, which then fails on the partyId check rather
            // than throwing.
            foreach (var pair in (payload ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splits on the first '=' only. Escaped values never contain a raw '=', so the
                // rest of the pair is the whole value.
                int separator = pair.IndexOf('=');
                // Skips a pair with no '=' (IndexOf gives -1) or one that starts with '=' (an
                // empty key at index 0).
                if (separator > 0)
                    values[pair.Substring(0, separator)] = Uri.UnescapeDataString(pair.Substring(separator + 1));
            }

            // partyId is the one required field. Whitespace-only counts as missing, and the
            // failure happens before any other field is filled.
            if (!values.TryGetValue("partyId", out sample.TextA) || string.IsNullOrWhiteSpace(sample.TextA))
            {
                error = "missing partyId";
                return false;
            }

            // Each string field goes through CountKey, so an absent key becomes "" rather than
            // null.
            sample.NameA = CountKey(values, "scenario");
            sample.NameB = CountKey(values, "role");
            sample.NameC = CountKey(values, "sampleUtc");
            sample.NameD = CountKey(values, "preserveRepeatedRows");
            sample.NameE = CountKey(values, "settlementTransitionPhase");
            sample.NameF = CountKey(values, "expectedSettlementId");
            // Numeric fields go through GetFloat or GetInt, which return 0 for an absent or
            // unparsable entry.
            sample.WeightA = GetFloat(values, "simulationTimeHours");
            sample.Stage = GetInt(values, "sampleSequence");
            sample.TextB = CountKey(values, "leaderHeroId");
            sample.TextC = CountKey(values, "componentKind");
            sample.TextD = CountKey(values, "worldPartySyncId");
            sample.TextE = CountKey(values, "worldPartyKind");
            sample.TextF = CountKey(values, "ownerSlot");
            sample.TextG = CountKey(values, "oldOwner");
            sample.TextH = CountKey(values, "newOwner");
            sample.TextI = CountKey(values, "fallbackOwner");
            sample.TextJ = CountKey(values, "isMain");
            sample.TextK = CountKey(values, "isGhost");
            sample.TextL = CountKey(values, "active");
            sample.TextM = CountKey(values, "removed");
            sample.ScaleA = GetFloat(values, "x");
            sample.ScaleB = GetFloat(values, "y");
            sample.ScaleC = GetFloat(values, "moveTargetX");
            sample.ScaleD = GetFloat(values, "moveTargetY");
            sample.ScaleE = GetFloat(values, "authoritativeMoveTargetX");
            sample.ScaleF = GetFloat(values, "authoritativeMoveTargetY");
            // When both authoritative target coordinates are within 0.0001 of zero, they are
            // replaced by moveTarget. A payload that omits those keys therefore ends up with
            // authoritativeMoveTarget equal to moveTarget. For example, moveTarget (120.5, 80.25)
            // with no authoritative keys gives authoritative (120.5, 80.25). An authoritative
            // target that really is (0, 0) is indistinguishable from a missing one and is replaced
            // too.
            if (Math.Abs(sample.ScaleE) < 0.0001f &&
                Math.Abs(sample.ScaleF) < 0.0001f)
            {
                sample.ScaleE = sample.ScaleC;
                sample.ScaleF = sample.ScaleD;
            }
            sample.ScaleG = GetFloat(values, "nextTargetX");
            sample.ScaleH = GetFloat(values, "nextTargetY");
            sample.TextN = CountKey(values, "moveTargetMode");
            sample.TextO = CountKey(values, "syncTier");
            sample.TextP = CountKey(values, "correctionAgeSeconds");
            sample.TextQ = CountKey(values, "correctionSampleIntervalSeconds");
            sample.WeightB = GetFloat(values, "probeSampleIntervalSeconds");
            sample.WeightC = GetFloat(values, "previousPositionDelta");
            sample.WeightD = GetFloat(values, "previousMoveTargetDelta");
            sample.WeightE = GetFloat(values, "bearingX");
            sample.WeightF = GetFloat(values, "bearingY");
            sample.TextR = CountKey(values, "renderDirectionX");
            sample.TextS = CountKey(values, "renderDirectionY");
            sample.TextT = CountKey(values, "targetChanged");
            sample.TextU = CountKey(values, "targetChangeCount");
            sample.TextV = CountKey(values, "interpolationMode");
            sample.TextW = CountKey(values, "currentSettlementId");
            sample.TextX = CountKey(values, "homeSettlementId");
            sample.TextY = CountKey(values, "defaultBehavior");
            sample.TextZ = CountKey(values, "shortTermBehavior");
            sample.TextAA = CountKey(values, "targetSettlementId");
            sample.TextAB = CountKey(values, "targetPartyId");
            sample.TextAC = CountKey(values, "inSettlement");
            sample.TextAD = CountKey(values, "settlementPartyListContains");
            sample.TextAE = CountKey(values, "attachedTo");
            sample.TextAF = CountKey(values, "armyLeaderId");
            sample.TextAG = CountKey(values, "besiegerCamp");
            sample.TextAH = CountKey(values, "mapEventType");
            sample.TextAI = CountKey(values, "mapEventSideActive");
            sample.TextAJ = CountKey(values, "battleTracked");
            sample.TextAK = CountKey(values, "battleId");
            sample.TextAL = CountKey(values, "frozen");
            sample.TextAM = CountKey(values, "playerEncounterActive");
            sample.CountA = GetInt(values, "memberCount");
            sample.CountB = GetInt(values, "woundedCount");
            sample.CountC = GetInt(values, "prisonerCount");
            sample.TextAN = CountKey(values, "troopHash");
            sample.TextAO = CountKey(values, "activityEpoch");
            sample.TextAP = CountKey(values, "correctionSequence");
            sample.TextAQ = CountKey(values, "lastCanApplyDecision");
            sample.TextAR = CountKey(values, "lastCanApplyReason");
            return true;
        }

        /// <summary>
        /// Joins a key with its URL-escaped value. Null is written as an empty value, so "x" with
        /// null produces "x=".
        /// </summary>
        private static string EscapeKeyValue(string key, string value)
        {
            return key + "=" + Uri.EscapeDataString(value ?? "");
        }

        /// <summary>
        /// Dictionary lookup that yields "" for a missing key. Every parse helper builds on it, so
        /// none of them sees null.
        /// </summary>
        private static string CountKey(Dictionary<string, string> values, string key)
        {
            return values.TryGetValue(key, out var value) ? value : "";
        }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Float, so "1.5" parses the same on
        /// any machine locale. Missing, empty or malformed text gives 0f.
        /// </summary>
        private static float GetFloat(Dictionary<string, string> values, string key)
        {
            return float.TryParse(CountKey(values, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? value
                : 0f;
        }

        /// <summary>
        /// Same fallback rule as GetFloat for integers: "12" gives 12, while "12.5", "" or an
        /// absent key gives 0.
        /// </summary>
        private static int GetInt(Dictionary<string, string> values, string key)
        {
            return int.TryParse(CountKey(values, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                ? value
                : 0;
        }

        /// <summary>
        /// Appends one NDJSON line per distinct (role, scenario, sample role, party, verdict,
        /// detail) combination. Later samples with the same combination are dropped unless the
        /// sample asks to keep repeated rows. A null evaluation is logged under the verdict
        /// "snapshot".
        /// </summary>
        private static void AppendConvergenceLog(string role, PartySnapshot sample,
            ConvergenceRecord? evaluation)
        {
            // The BT_LOG_DIR environment variable overrides the directory. When it is blank or
            // unset, logs go under the user's local application data folder in
            // BannerlordTogether/logs.
            string dir = Environment.GetEnvironmentVariable("BT_LOG_DIR");
            if (string.IsNullOrWhiteSpace(dir))
                dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BannerlordTogether", "logs");
            // CreateDirectory does nothing if the folder already exists, so it is called on every
            // append rather than once.
            Directory.CreateDirectory(dir);
            // The "diff" role always writes to one shared file. Any other role names the file
            // after sample.NameB, not after the role argument, so the file is chosen by the
            // sample's own role.
            string fileName = role == "diff"
                ? "bt-party-convergence-diff.ndjson"
                : "bt-party-convergence-" + sample.NameB + ".ndjson";
            string path = Path.Combine(dir, fileName);
            // The first call for a given role in this process deletes the existing file, so each
            // run starts with a fresh log. HashSet.Add returns false afterwards, so later calls
            // only append. The clearing is keyed by the role argument, while non-diff file names
            // come from sample.NameB.
            if (clearedLogKinds.Add(role) && File.Exists(path)) File.Delete(path);
            string verdict = evaluation.HasValue ? evaluation.Value.FlagName : "snapshot";
            string detail = evaluation.HasValue ? evaluation.Value.FlagAlias : "";
            // The de-duplication key leaves out positions and counts. Two samples of the same
            // party with the same verdict collapse into the first one written, even if the
            // coordinates changed between them.
            string key = role + "|" + sample.NameA + "|" + sample.NameB + "|" +
                         sample.TextA + "|" + verdict + "|" + detail;
            // When preserveRepeatedRows is exactly "1", the sample sequence is appended to the
            // key. Sequences 4 and 5 then give different keys, so both rows are written.
            if (sample.NameD == "1")
                key += "|" + sample.Stage.ToString(CultureInfo.InvariantCulture);
            // The key is recorded before writing. If the append below throws, the same key will
            // not be retried in this process.
            if (!emittedLogLines.Add(key)) return;
            File.AppendAllText(path, BuildSnapshotJson(sample, evaluation) + Environment.NewLine);
        }

        /// <summary>
        /// Hand-builds one JSON object: the snapshot fields first, then verdict fields only when an
        /// evaluation is present. Strings stay quoted, and numeric fields are written bare with the
        /// invariant culture.
        /// </summary>
        private static string BuildSnapshotJson(PartySnapshot sample,
            ConvergenceRecord? evaluation)
        {
            // sessionId checks IsHost before IsClient, so a session flagged as both is reported as
            // host. It is "solo-session" when neither flag is set.
            var parts = new List<string>
            {
                JsonStringField("sessionId", CoopSession.IsHost ? "host-session" : CoopSession.IsClient ? "client-session" : "solo-session"),
                JsonStringField("role", sample.NameB),
                JsonStringField("scenario", sample.NameA),
                JsonIntField("sampleSequence", sample.Stage),
                JsonStringField("sampleUtc", sample.NameC),
                JsonStringField("preserveRepeatedRows", sample.NameD),
                JsonStringField("settlementTransitionPhase", sample.NameE),
                JsonStringField("expectedSettlementId", sample.NameF),
                JsonFloatField("simulationTimeHours", sample.WeightA),
                JsonStringField("partyId", sample.TextA),
                JsonStringField("leaderHeroId", sample.TextB),
                JsonStringField("componentKind", sample.TextC),
                JsonStringField("worldPartySyncId", sample.TextD),
                JsonStringField("worldPartyKind", sample.TextE),
                JsonStringField("ownerSlot", sample.TextF),
                JsonStringField("oldOwner", sample.TextG),
                JsonStringField("newOwner", sample.TextH),
                JsonStringField("fallbackOwner", sample.TextI),
                JsonStringField("isMain", sample.TextJ),
                JsonStringField("isGhost", sample.TextK),
                JsonStringField("active", sample.TextL),
                JsonStringField("removed", sample.TextM),
                JsonFloatField("x", sample.ScaleA), JsonFloatField("y", sample.ScaleB),
                JsonFloatField("moveTargetX", sample.ScaleC), JsonFloatField("moveTargetY", sample.ScaleD),
                JsonFloatField("authoritativeMoveTargetX", sample.ScaleE),
                JsonFloatField("authoritativeMoveTargetY", sample.ScaleF),
                JsonFloatField("nextTargetX", sample.ScaleG), JsonFloatField("nextTargetY", sample.ScaleH),
                JsonStringField("moveTargetMode", sample.TextN),
                JsonStringField("syncTier", sample.TextO),
                JsonStringField("correctionAgeSeconds", sample.TextP),
                JsonStringField("correctionSampleIntervalSeconds", sample.TextQ),
                JsonFloatField("probeSampleIntervalSeconds", sample.WeightB),
                JsonFloatField("previousPositionDelta", sample.WeightC),
                JsonFloatField("previousMoveTargetDelta", sample.WeightD),
                JsonFloatField("bearingX", sample.WeightE), JsonFloatField("bearingY", sample.WeightF),
                JsonStringField("renderDirectionX", sample.TextR),
                JsonStringField("renderDirectionY", sample.TextS),
                JsonStringField("targetChanged", sample.TextT),
                JsonStringField("targetChangeCount", sample.TextU),
                JsonStringField("interpolationMode", sample.TextV),
                JsonStringField("currentSettlementId", sample.TextW),
                JsonStringField("homeSettlementId", sample.TextX),
                JsonStringField("defaultBehavior", sample.TextY),
                JsonStringField("shortTermBehavior", sample.TextZ),
                JsonStringField("targetSettlementId", sample.TextAA),
                JsonStringField("targetPartyId", sample.TextAB),
                JsonStringField("inSettlement", sample.TextAC),
                JsonStringField("settlementPartyListContains", sample.TextAD),
                JsonStringField("attachedTo", sample.TextAE),
                JsonStringField("armyLeaderId", sample.TextAF),
                JsonStringField("besiegerCamp", sample.TextAG),
                JsonStringField("mapEventType", sample.TextAH),
                JsonStringField("mapEventSideActive", sample.TextAI),
                JsonStringField("battleTracked", sample.TextAJ),
                JsonStringField("battleId", sample.TextAK),
                JsonStringField("frozen", sample.TextAL),
                JsonStringField("playerEncounterActive", sample.TextAM),
                JsonIntField("memberCount", sample.CountA),
                JsonIntField("woundedCount", sample.CountB),
                JsonIntField("prisonerCount", sample.CountC),
                JsonStringField("troopHash", sample.TextAN),
                JsonStringField("activityEpoch", sample.TextAO),
                JsonStringField("correctionSequence", sample.TextAP),
                JsonStringField("lastCanApplyDecision", sample.TextAQ),
                JsonStringField("lastCanApplyReason", sample.TextAR)
            };

            // Without an evaluation the verdict, detail, delta and mismatch flags are left out
            // entirely rather than written as defaults. Readers must treat them as optional.
            if (evaluation.HasValue)
            {
                var value = evaluation.Value;
                parts.Add(JsonStringField("verdict", value.FlagName));
                parts.Add(JsonStringField("detail", value.FlagAlias));
                parts.Add(JsonFloatField("positionDelta", value.FlagWeight));
                parts.Add(JsonBoolField("targetMismatch", value.IsFlagA));
                parts.Add(JsonBoolField("stoppedVisualMismatch", value.IsFlagB));
                parts.Add(JsonBoolField("activityMismatch", value.IsFlagC));
                parts.Add(JsonBoolField("settlementMismatch", value.IsFlagD));
                parts.Add(JsonBoolField("rosterMismatch", value.IsFlagE));
                parts.Add(JsonBoolField("guardMismatch", value.IsFlagF));
                parts.Add(JsonBoolField("missingOrDuplicate", value.IsFlagG));
            }
            // Fields are joined with ',' inside braces. No newline is added here;
            // AppendConvergenceLog appends Environment.NewLine to end each line.
            return "{" + string.Join(",", parts) + "}";
        }

        /// <summary>
        /// Both the key and the value pass through EscapeJson, and a null value becomes an empty
        /// JSON string.
        /// </summary>
        private static string JsonStringField(string key, string value)
        {
            return "\"" + EscapeJson(key) + "\":\"" + EscapeJson(value ?? "") + "\"";
        }

        private static string JsonIntField(string key, int value)
        {
            return "\"" + EscapeJson(key) + "\":" + value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses the same "0.###" invariant format as the wire form, so 3.14159 is logged as 3.142
        /// and the comma is never used as a decimal mark.
        /// </summary>
        private static string JsonFloatField(string key, float value)
        {
            return "\"" + EscapeJson(key) + "\":" + value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string JsonBoolField(string key, bool value)
        {
            return "\"" + EscapeJson(key) + "\":" + (value ? "true" : "false");
        }

        /// <summary>
        /// Escapes backslashes before quotes, so the backslashes added in front of quotes are not
        /// doubled again. For example, a"b\ becomes a\"b\\. No other characters are changed.
        /// </summary>
        private static string EscapeJson(string value)
        {
            return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Dispatches on packet.Key. It returns true with a 1/0 flag reply for war checks, or with
        /// a status reply for the diplomacy probes. It returns false with an error reply when a
        /// kingdom, the remote clan or the key itself cannot be resolved.
        /// </summary>
        private static bool TryEvaluateKingdomWarCommand(TestCommandPacket packet, out OperationStatus reply)
        {
            switch (packet.Key)
            {
                case "faction_at_war":
                    // ResolveKingdomPair reads both factions out of TargetId. The error variable
                    // declared here belongs to the whole switch block, which is why the later
                    // cases assign it rather than declaring their own.
                    if (!ResolveKingdomPair(packet.TargetId, out var left, out var right, out var error))
                    {
                        reply = MakeError(error);
                        return false;
                    }
                    reply = MakeFlagStatus(FactionManager.IsAtWarAgainstFaction(left, right) ? 1 : 0, null);
                    return true;

                case "player_clan_at_war_with_kingdom":
                    // Checks the local player's clan against the kingdom named by TargetId.
                    if (!FindKingdomById(packet.TargetId, out var enemyKingdom, out error))
                    {
                        reply = MakeError(error);
                        return false;
                    }
                    reply = MakeFlagStatus(FactionManager.IsAtWarAgainstFaction(Clan.PlayerClan, enemyKingdom) ? 1 : 0, null);
                    return true;

                // Both key spellings lead to the same remote-clan war check.
                case "remote_client_clan_at_war_with_kingdom":
                case "remote_player_clan_at_war_with_kingdom":
                    if (!FindKingdomById(packet.TargetId, out var clientEnemyKingdom, out error))
                    {
                        reply = MakeError(error);
                        return false;
                    }
                    // The remote clan is looked up only after the kingdom resolves. A missing
                    // remote clan is its own error, distinct from an unknown kingdom id.
                    var clientClan = RemoteClanSync.FindRemoteClan();
                    if (clientClan == null)
                    {
                        reply = MakeError("remote player clan not found");
                        return false;
                    }
                    reply = MakeFlagStatus(FactionManager.IsAtWarAgainstFaction(clientClan, clientEnemyKingdom) ? 1 : 0, null);
                    return true;

                case "kingdom_diplomacy_war_support_ui_safe":
                    if (!FindKingdomById(packet.TargetId, out var warKingdom, out error))
                    {
                        reply = MakeError(error);
                        return false;
                    }
                    // The war-support key runs the diplomacy view-model probe, and the peace key
                    // below runs TryPeaceSupportCheck. Both reuse kingdom resolution, so an
                    // unknown id fails the same way for each.
                    return TryProbeKingdomDiplomacy(warKingdom, out reply);

                case "kingdom_diplomacy_peace_support_ui_safe":
                    if (!FindKingdomById(packet.TargetId, out var peaceKingdom, out error))
                    {
                        reply = MakeError(error);
                        return false;
                    }
                    return TryPeaceSupportCheck(peaceKingdom, out reply);

                // Unknown keys are echoed back in the error text, so a misspelled test command is
                // visible in the reply.
                default:
                    reply = MakeError($"unsupported kingdom key '{packet.Key}'");
                    return false;
            }
        }

        /// <summary>
        /// Always returns true. The probe's outcome is carried by the reply status instead:
        /// "invalid" with the blocker text, "ok" with the kingdom and ruling-clan ids, or
        /// "exception" with the exception type and message.
        /// </summary>
        private static bool TryProbeKingdomDiplomacy(
            Kingdom targetKingdom, out OperationStatus reply)
        {
            // A non-empty blocker string stops the probe before any view model is built.
            string invalid = GetPeaceSupportBlocker(targetKingdom);
            if (!string.IsNullOrEmpty(invalid))
            {
                reply = MakeStatus("invalid");
                reply.ObservedValue = invalid;
                return true;
            }

            // Building the diplomacy view model and selecting the kingdom is the check itself. Any
            // exception from it is caught and turned into an "exception" reply rather than failing
            // the command.
            try
            {
                // The selection-override callback is intentionally empty, because the probe only
                // needs construction and selection to succeed.
                var vm = new KingdomDiplomacyVM(selectionOverrideDecision =>
                {
                });
                vm.SelectKingdom(targetKingdom);
                var playerKingdom = Clan.PlayerClan?.Kingdom;
                reply = MakeStatus("ok");
                // The ids use null-conditional access, so a player without a kingdom or a kingdom
                // without a ruling clan is written as an empty value, like "playerKingdom=;".
                reply.ObservedValue =
                    $"playerKingdom={playerKingdom?.StringId};" +
                    $"playerRulingClan={playerKingdom?.RulingClan?.StringId};" +
                    $"targetKingdom={targetKingdom.StringId};" +
                    $"targetRulingClan={targetKingdom.RulingClan?.StringId}";
            }
            catch (Exception ex)
            {
                reply = MakeStatus("exception");
                reply.ObservedValue = $"{ex.GetType().Name}:{ex.Message}";
            }

            return true;
        }

        /// <summary>
        /// Reads the behavior's template-to-opened-pieces map through the reflected
        /// craftingPiecesField. It returns null when that field is null or holds a value of another
        /// type.
        /// </summary>
        private static Dictionary<CraftingTemplate, List<CraftingPiece>> GetCraftingPieceMap(
            CraftingCampaignBehavior c)
        {
            return craftingPiecesField?.GetValue(c) as
                Dictionary<CraftingTemplate, List<CraftingPiece>>;
        }

        /// <summary>
        /// Counts every non-default piece entry in the opened map and returns up to five ids as a
        /// comma-joined sample. It returns -1 when the map cannot be read. A piece listed under two
        /// templates is counted twice: A=[default d, p2] and B=[p2, p3] give 3 with the sample
        /// "p2,p2,p3".
        /// </summary>
        private static int CountNonDefaultPieces(CraftingCampaignBehavior c, out string sample)
        {
            sample = "";
            var dict = GetCraftingPieceMap(c);
            // -1 marks "map unreadable", which callers can tell apart from 0 (readable but nothing
            // opened).
            if (dict == null) return -1;
            int n = 0;
            var ids = new List<string>();
            foreach (var kv in dict)
            {
                if (kv.Value == null) continue;
                foreach (var p in kv.Value)
                {
                    // Pieces given by default are skipped, so the count reflects only parts that
                    // were unlocked.
                    if (p == null || p.IsGivenByDefault) continue;
                    n++;
                    // The sample stops growing after five ids, but counting continues across the
                    // whole map.
                    if (ids.Count < 5) ids.Add(p.StringId);
                }
            }
            sample = string.Join(",", ids);
            return n;
        }

        /// <summary>
        /// Reports "present" when at least one non-default piece is open. It reports "absent" for 0
        /// and also for -1 (map unreadable), which shows up as nonDefaultOpened=-1. A missing
        /// behavior gives "invalid".
        /// </summary>
        private static bool ProbeSmithingUnlockState(out OperationStatus reply)
        {
            var cb = Campaign.Current?.GetCampaignBehavior<CraftingCampaignBehavior>();
            if (cb == null)
            {
                reply = MakeStatus("invalid");
                reply.ObservedValue = "CraftingCampaignBehavior missing";
                return true;
            }
            var n = CountNonDefaultPieces(cb, out var sample);
            reply = MakeStatus(n > 0 ? "present" : "absent");
            reply.ObservedValue = $"nonDefaultOpened={n};sample={sample}";
            DiagnosticLog2.Write("[CRAFTING-UNLOCK] probe smithing_unlock_state -> " + reply.RawValue + " (" + reply.ObservedValue + ")");
            return true;
        }

        /// <summary>
        /// Finds the non-default piece at the given position across all templates,
        /// counting each piece id only once.
        /// </summary>
        private static bool FindNonDefaultPiece(int index,
            out CraftingTemplate template, out CraftingPiece piece)
        {
            // Both outputs are set to null up front, so they hold null whenever the method returns
            // false.
            template = null;
            piece = null;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            int n = 0;
            // Walks every known template, not only the opened map, so the index is stable
            // regardless of unlock state. For example, templates A=[d, x, y] and B=[x, z] give
            // index 0=x, 1=y and 2=z. Index 3 or a negative index finds nothing.
            foreach (var t in CraftingTemplate.All)
            {
                if (t?.Pieces == null) continue;
                foreach (var p in t.Pieces)
                {
                    if (p == null || p.IsGivenByDefault) continue;
                    if (!seen.Add(p.StringId)) continue; // already counted via another template
                    // The returned template is the first one in which the piece appears, even if
                    // later templates also list it.
                    if (n == index)
                    {
                        template = t;
                        piece = p;
                        return true;
                    }
                    n++;
                }
            }
            return false;
        }

        /// <summary>
        /// Opens the index-th non-default piece through the behavior's private OpenPart method
        /// unless it is already open. It then reports the piece, its template and the post-seed
        /// count. On failure it returns false with MakeError("") as the reply and the reason in the
        /// error output.
        /// </summary>
        private static bool SeedOpenPart(int index, string keyLabel,
            out OperationStatus reply, out string error)
        {
            error = "";
            var cb = Campaign.Current?.GetCampaignBehavior<CraftingCampaignBehavior>();
            if (cb == null)
            {
                reply = MakeError("");
                error = "CraftingCampaignBehavior missing";
                return false;
            }
            // OpenPart is looked up by name as a non-public instance method, so a missing method
            // becomes the "OpenPart method not found" error rather than an exception.
            var open = typeof(CraftingCampaignBehavior).GetMethod("OpenPart",
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (open == null)
            {
                reply = MakeError("");
                error = "OpenPart method not found";
                return false;
            }

            // The null checks after FindNonDefaultPiece make sure the Invoke below always gets a
            // real piece and template.
            if (!FindNonDefaultPiece(index, out var template, out var piece)
                || template == null || piece == null)
            {
                reply = MakeError("");
                error = $"no non-default piece at index {index}";
                return false;
            }

            // The already-open check looks only under the template FindNonDefaultPiece returned.
            // If the map cannot be read, alreadyOpen is false and OpenPart is still invoked.
            var dict = GetCraftingPieceMap(cb);
            bool alreadyOpen = dict != null
                && dict.TryGetValue(template, out var parts)
                && parts != null && parts.Contains(piece);
            // The arguments are passed in the order piece, template, false, matching the reflected
            // method's parameters. Skipping the call when the piece is already open makes repeated
            // seeding leave the open set unchanged.
            if (!alreadyOpen)
                open.Invoke(cb, new object[] { piece, template, false });

            // Recounting after the seed lets the reply show the effect: nonDefaultOpened rises by
            // one when a fresh piece was opened and stays the same when alreadyOpen is true.
            int totalAfter = CountNonDefaultPieces(cb, out var sampleAfter);
            reply = MakeStatus("seeded");
            reply.ObservedValue =
                $"index={index};seededId={piece.StringId};template={template.StringId};" +
                $"alreadyOpen={alreadyOpen};nonDefaultOpened={totalAfter};" +
                $"sample={sampleAfter}";
            DiagnosticLog2.Write($"[CRAFTING-UNLOCK] seed {keyLabel} -> seeded ({reply.ObservedValue})");
            return true;
        }

        /// <summary>
        /// Seeds the first distinct non-default piece (index 0).
        /// </summary>
        private static bool SeedSmithingOpenPart(out OperationStatus reply, out string error)
        {
            return SeedOpenPart(0, "smithing_seed_open_part",
                out reply, out error);
        }

        /// <summary>
        /// Seeds the second distinct non-default piece (index 1), so tests can open a part
        /// different from the one the primary seed opens.
        /// </summary>
        private static bool SeedSmithingOpenPartAlt(out OperationStatus reply, out string error)
        {
            return SeedOpenPart(1, "smithing_seed_open_part_alt",
                out reply, out error);
        }

        /// <summary>
        /// Reports whether the index-0 non-default piece is open under its first template. It
        /// reports "closed" with an empty id when no such piece exists or the map cannot be read.
        /// </summary>
        private static bool ProbePrimaryPieceState(out OperationStatus reply)
        {
            var cb = Campaign.Current?.GetCampaignBehavior<CraftingCampaignBehavior>();
            if (cb == null)
            {
                reply = MakeStatus("invalid");
                reply.ObservedValue = "CraftingCampaignBehavior missing";
                return true;
            }
            bool open = false;
            string id = "";
            if (FindNonDefaultPiece(0, out var tpl, out var piece) && tpl != null && piece != null)
            {
                id = piece.StringId;
                var dict = GetCraftingPieceMap(cb);
                // Membership is checked only in the list of the template FindNonDefaultPiece
                // returned. The piece reads as closed if it was opened under a different template.
                open = dict != null && dict.TryGetValue(tpl, out var parts) && parts != null && parts.Contains(piece);
            }
            reply = MakeStatus(open ? "open" : "closed");
            reply.ObservedValue = $"primaryPiece={id};open={open}";
            DiagnosticLog2.Write("[CRAFTING-UNLOCK] probe smithing_primary_piece_state -> " + reply.RawValue + " (" + reply.ObservedValue + ")");
            return true;
        }

        /// <summary>
        /// Builds a default weapon design from the first crafting template, turns it into a
        /// definition with a fresh item id, and reports whether ReconstructAndRegister resolved it.
        /// Any exception becomes an "exception" reply, and the method still returns true.
        /// </summary>
        private static bool ProbeCraftedItemReplication(out OperationStatus reply)
        {
            try
            {
                // Only the first template is used, which keeps the probe deterministic for a given
                // template list.
                var template = CraftingTemplate.All?.FirstOrDefault();
                if (template == null) { reply = MakeStatus("no-template"); return true; }

                // Uses the main hero's culture when there is one, otherwise the "empire" culture
                // object. If both are missing the culture is null, which the culture?.StringId
                // below writes as "".
                var culture = (BasicCultureObject)(Hero.MainHero?.Culture
                    ?? MBObjectManager.Instance.GetObject<CultureObject>("empire"));

                var crafting = new Crafting(template, culture,
                    new TaleWorlds.Localization.TextObject("BT Probe Weapon"));
                crafting.Init();
                // A design without pieces yields an empty array, and the probe continues with zero
                // pieces.
                var used = crafting.CurrentWeaponDesign?.UsedPieces
                    ?? Array.Empty<WeaponDesignElement>();
                var pieceIds = new string[used.Length];
                var scales = new int[used.Length];
                // Piece ids and scales stay index-aligned. A null element or piece gives the id
                // "", and a null element gives the scale 100.
                for (int i = 0; i < used.Length; i++)
                {
                    pieceIds[i] = used[i]?.CraftingPiece?.StringId ?? "";
                    scales[i] = used[i]?.ScalePercentage ?? 100;
                }
                // Guid "N" format is 32 hex digits with no dashes. The first eight are kept, so
                // each run registers a new id such as bt_craftrepl_probe_ followed by eight hex
                // characters.
                string itemId = "bt_craftrepl_probe_" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
                var resolved = CraftedItemReplication.ReconstructAndRegister(
                    new CraftedItemReplication.Definition
                    {
                        ItemId = itemId,
                        TemplateId = template.StringId,
                        WeaponName = "BT Probe Weapon",
                        CultureId = culture?.StringId ?? "",
                        PieceIds = pieceIds,
                        PieceScales = scales,
                    });
                // The reply records the generated id and the piece count, so the registered item
                // can be traced in the log line written next.
                reply = MakeStatus(resolved ? "ok" : "fail");
                reply.ObservedValue =
                    $"testId={itemId};template={template.StringId};pieces={pieceIds.Length};resolved={resolved}";
                DiagnosticLog2.Write("[CRAFTED-REPL] probe -> " + reply.RawValue + " (" + reply.ObservedValue + ")");
            }
            catch (Exception ex)
            {
                // The exception type and message are both logged and returned, so a failed
                // reconstruction is visible without a stack trace.
                reply = MakeStatus("exception");
                reply.ObservedValue = ex.GetType().Name + ":" + ex.Message;
                DiagnosticLog2.Write("[CRAFTED-REPL] probe EXCEPTION " + reply.ObservedValue);
            }
            return true;
        }

        /// <summary>
        /// Builds the same kind of definition as the replication probe, but under a caller-chosen
        /// item id. It returns false with a default definition when there is no template or the
        /// design has no pieces. Exceptions from crafting are not caught here and reach the caller.
        /// </summary>
        private static bool TryBuildTestDefinition(string itemId,
            out CraftedItemReplication.Definition definition)
        {
            definition = default;
            var template = CraftingTemplate.All?.FirstOrDefault();
            if (template == null) return false;
            var culture = (BasicCultureObject)(Hero.MainHero?.Culture
                ?? MBObjectManager.Instance.GetObject<CultureObject>("empire"));
            var crafting = new Crafting(template, culture,
                new TaleWorlds.Localization.TextObject("BT Test Craft"));
            crafting.Init();
            var used = crafting.CurrentWeaponDesign?.UsedPieces ?? Array.Empty<WeaponDesignElement>();
            // Unlike the probe, an empty design counts as a failure, so any definition returned
            // here has at least one piece.
            if (used.Length == 0) return false;
            var pieceIds = new string[used.Length];
            var scales = new int[used.Length];
            for (int i = 0; i < used.Length; i++)
            {
                pieceIds[i] = used[i]?.CraftingPiece?.StringId ?? "";
                scales[i] = used[i]?.ScalePercentage ?? 100;
            }
            // WeaponName and CultureId are fixed or derived here, and PieceIds and PieceScales
            // come from the same aligned loop as in the probe.
            definition = new CraftedItemReplication.Definition
            {
                ItemId = itemId,
                TemplateId = template.StringId,
                WeaponName = "BT Test Craft",
                CultureId = culture?.StringId ?? "",
                PieceIds = pieceIds,
                PieceScales = scales,
            };
            return true;
        }
    }
}
