/*
 * Turns a shared-clan preflight result packet into a PreflightNotice made of a title, button
 * labels, three flags and a list of text lines. Raw byte fields are checked against their enums
 * and fall back to defaults when undefined. Missing host authority or missing leader preservation
 * forces the blocked state, whatever outcome the packet reports. Blocking reasons and cleanup
 * candidates each get a header line, at most eight item lines and an overflow line. The status
 * line goes in at the top last, once the final blocked state is known.
 */
using System;
using System.Collections.Generic;
using Authority;
using BannerlordTogether.Packets;

namespace TestCommands
{
    internal static class SharedClanPreflight
    {
        /// <summary>
        /// Caps the item lines per section. With 11 reasons, 8 are listed and then "- and 3 more."
        /// follows.
        /// </summary>
        private const int MaxLinesPerSection = 8;

        public static PreflightNotice BuildPrompt(SharedClanPreflightResultPacket result)
        {
            // An undefined outcome byte becomes Blocked2, so an unrecognized value starts out
            // blocking.
            PreflightOutcome outcome = NormalizeOutcome(result.Outcome);
            bool isBlocking = outcome == PreflightOutcome.Blocked2;
            bool isAllowed = outcome == PreflightOutcome.Joining;
            List<string> lines = new List<string>();

            // Only LayerKind.Value1 passes. Any other value, including undefined bytes normalized
            // to Value0, adds the missing-authority line and forces blocking.
            if (NormalizeAuthoritySlot(result.AuthoritySlot) == LayerKind.Value1)
                lines.Add("Press Join to Confirm");
            else
            {
                lines.Add("Host authority is missing, so this result must not be applied.");
                isBlocking = true;
            }

            if (result.PreserveLocalNativeLeaders)
                lines.Add("Each player keeps their local clan leader.");
            else
            {
                lines.Add("Native clan leader preservation is missing, so this result must not be applied.");
                isBlocking = true;
            }

            // The fief line is always appended, so an empty string becomes a line when the policy
            // matches neither listed case.
            AddFiefPolicyLine(lines, result.FiefPolicy);
            AddWarningLines(lines, result.WarningLines);

            // The readiness line appears only for a Joining outcome that nothing has forced into
            // blocking.
            if (isAllowed && !isBlocking)
                lines.Add("Confirm when both players are ready to share clan state.");

            // A null array is treated as empty, so the header is skipped.
            SharedClanPreflightBlockingReasonPacket[] blockingReasons = result.BlockingReasons ?? Array.Empty<SharedClanPreflightBlockingReasonPacket>();
            if (blockingReasons.Length > 0)
            {
                lines.Add("Resolve before joining:");
                AddBlockingReasonLines(lines, blockingReasons);
            }

            SharedClanPreflightCleanupCandidatePacket[] cleanupCandidates = result.CleanupCandidates ?? Array.Empty<SharedClanPreflightCleanupCandidatePacket>();
            if (cleanupCandidates.Length > 0)
            {
                lines.Add("Handled automatically:");
                AddCleanupLines(lines, cleanupCandidates);
            }

            // A forced block overrides the packet outcome for both the status line and the title.
            // For example, Joining with PreserveLocalNativeLeaders false shows "Join shared clan
            // blocked" and "cannot join yet".
            PreflightOutcome statusOutcome = isBlocking ? PreflightOutcome.Blocked2 : outcome;
            // Inserted at index 0 only after every other line is built, so it reflects the final
            // isBlocking value.
            lines.Insert(0, FormatOutcomeLine(statusOutcome));
            string title = FormatTitle(statusOutcome);
            // The confirm label is "Blocked" when blocking, "Confirm join" for Joining, and
            // otherwise "Join shared clan". The flags passed are not-blocking, Joining and
            // blocking, so the last two can both be true.
            return new PreflightNotice(
                result.RequestId,
                title,
                isBlocking ? "Blocked" : isAllowed ? "Confirm join" : "Join shared clan",
                isBlocking ? "Close" : "Cancel",
                !isBlocking,
                isAllowed,
                isBlocking,
                lines.ToArray());
        }

        private static PreflightOutcome NormalizeOutcome(byte value)
        {
            // Passing a byte to Enum.IsDefined needs the enum's underlying type to be byte, or the
            // call throws.
            if (!Enum.IsDefined(typeof(PreflightOutcome), value))
                return PreflightOutcome.Blocked2;
            return (PreflightOutcome)value;
        }

        private static LayerKind NormalizeAuthoritySlot(byte value)
        {
            // Undefined slots fall back to Value0, which BuildPrompt then treats as missing
            // authority.
            if (!Enum.IsDefined(typeof(LayerKind), value))
                return LayerKind.Value0;
            return (LayerKind)value;
        }

        private static string FormatTitle(PreflightOutcome outcome)
        {
            switch (outcome)
            {
                case PreflightOutcome.Ready2:
                    return "Join shared clan ready";
                case PreflightOutcome.Joining:
                    return "Join shared clan";
                default:
                    return "Join shared clan blocked";
            }
        }

        private static string FormatOutcomeLine(PreflightOutcome outcome)
        {
            switch (outcome)
            {
                case PreflightOutcome.Ready2:
                    return "The client can join the host's clan now.";
                case PreflightOutcome.Joining:
                    return "The client will join the host's clan and switch to shared-clan mode.";
                default:
                    return "The client cannot join the host's clan yet.";
            }
        }

        private static string FormatFiefPolicy(byte value)
        {
            // An undefined byte keeps default(FiefPolicy), so the text it gets depends on which
            // member, if any, has the value zero.
            FiefPolicy policy = default(FiefPolicy);
            if (Enum.IsDefined(typeof(FiefPolicy), value))
                policy = (FiefPolicy)value;

            switch (policy)
            {
                case FiefPolicy.Skip2:
                    return "Fiefs are skipped by this join.";
                case FiefPolicy.Transfer:
                    return "Fief transfer/remap is selected only for this prototype join.";
                default:
                    return "";
            }
        }

        private static void AddFiefPolicyLine(List<string> lines, byte value)
        {
            lines.Add(FormatFiefPolicy(value));
        }

        private static void AddWarningLines(List<string> lines, string[] warningLines)
        {
            string[] warnings = warningLines ?? Array.Empty<string>();
            // Warnings are matched by case-insensitive substring. The spouse line takes
            // precedence, and the companion line needs both phrases, which may come from different
            // warnings.
            if (ContainsIgnoreCase(warnings, "Safe spouse migration candidate"))
                lines.Add("Spouse will move with the shared clan.");
            else if (ContainsIgnoreCase(warnings, "No spouse migration candidate") &&
                     ContainsIgnoreCase(warnings, "preserved and retied"))
                lines.Add("Supported companion-led assets will stay active.");
        }

        private static bool ContainsIgnoreCase(string[] values, string expected)
        {
            foreach (string value in values)
            {
                // Null or whitespace warnings are skipped.
                if (!string.IsNullOrWhiteSpace(value) &&
                    value.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static void AddBlockingReasonLines(List<string> lines, SharedClanPreflightBlockingReasonPacket[] reasons)
        {
            int count = Math.Min(reasons.Length, MaxLinesPerSection);
            for (int i = 0; i < count; i++)
                lines.Add("- " + FormatBlockingReason(reasons[i]));
            AddOverflowLine(lines, reasons.Length);
        }

        private static string FormatBlockingReason(SharedClanPreflightBlockingReasonPacket reason)
        {
            // Known codes map to fixed advice in this order. The asset fallback runs before the
            // kingdom and spouse checks, so a kingdom-bound-merge-blocked reason with a defined
            // asset kind and an id shows "Kind: id" instead.
            if (Matches(reason.Code, "unsupported-active-player-state"))
                return "Resolve active encounter, army, prisoner, fugitive, siege, raid, or map-event state first.";
            if (Matches(reason.Code, "companion-hero-owned-by-player"))
                return "Companion heroes stay owned by their player.";
            if (Matches(reason.Code, "governor-remove-before-merge"))
                return "Remove the governor assignment, merge or leave, then reassign afterward.";
            if (Matches(reason.Code, "fief-no-auto-merge"))
                return "Fiefs are not auto-merged by this transition.";
            if (Matches(reason.Code, "war-or-hostile-asset-owner-before-merge"))
            {
                // For the war code, only settlement assets get the peace-or-sell advice.
                if (reason.AssetKind == (byte)AssetKind.Settlement)
                    return "Make peace, or sell or transfer assets in hostile settlements first.";
                return "Resolve active wars before merging shared clans.";
            }
            // Compared against Unknown2 as a byte, so an undefined kind byte still passes this
            // check. FormatAssetKind then renders it as Unknown2.
            if (reason.AssetKind != (byte)AssetKind.Unknown2 && !string.IsNullOrWhiteSpace(reason.AssetId))
                return FormatAssetKind(reason.AssetKind) + ": " + reason.AssetId;
            if (Matches(reason.Code, "kingdom-bound-merge-blocked"))
                return "Leave service before merging shared clans.";
            if (StartsWith(reason.Code, "spouse-migration-"))
                return "Resolve spouse state first.";
            // The last fallback prefers the message, then the code, then a placeholder.
            return FormatLine(reason.Message, reason.Code);
        }

        private static void AddCleanupLines(List<string> lines, SharedClanPreflightCleanupCandidatePacket[] cleanup)
        {
            int count = Math.Min(cleanup.Length, MaxLinesPerSection);
            for (int i = 0; i < count; i++)
            {
                SharedClanPreflightCleanupCandidatePacket candidate = cleanup[i];
                // A missing asset id is shown as "(missing)".
                lines.Add("- " + FormatAssetKind(candidate.Kind) + ": " + FormatIdentifier(candidate.AssetId));
            }
            AddOverflowLine(lines, cleanup.Length);
        }

        private static void AddOverflowLine(List<string> lines, int total)
        {
            if (total > MaxLinesPerSection)
                lines.Add("- and " + (total - MaxLinesPerSection).ToString() + " more.");
        }

        private static bool Matches(string value, string expected)
        {
            // Null is compared as an empty string; the comparison is ordinal and case-sensitive.
            return string.Equals(value ?? "", expected, StringComparison.Ordinal);
        }

        private static bool StartsWith(string value, string expected)
        {
            return (value ?? "").StartsWith(expected, StringComparison.Ordinal);
        }

        private static string FormatAssetKind(byte value)
        {
            return FormatEnumName(Enum.IsDefined(typeof(AssetKind), value)
                ? ((AssetKind)value).ToString()
                : AssetKind.Unknown2.ToString());
        }

        private static string FormatEnumName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "Unknown";

            // Inserts a space before each capital that does not follow whitespace and lowercases
            // every character after the first. "SettlementWorkshop" becomes "Settlement workshop",
            // and "Unknown2" stays unchanged.
            List<char> chars = new List<char>(value.Length + 8);
            for (int i = 0; i < value.Length; i++)
            {
                char current = value[i];
                if (i > 0 && char.IsUpper(current) && !char.IsWhiteSpace(value[i - 1]))
                    chars.Add(' ');
                chars.Add(i == 0 ? current : char.ToLowerInvariant(current));
            }

            return new string(chars.ToArray());
        }

        private static string FormatIdentifier(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "(missing)" : value;
        }

        private static string FormatLine(string message, string code)
        {
            // The message takes precedence; the code is shown only when the message is blank.
            if (!string.IsNullOrWhiteSpace(message))
                return message;
            if (!string.IsNullOrWhiteSpace(code))
                return code;
            return "No detail provided.";
        }
    }
}
