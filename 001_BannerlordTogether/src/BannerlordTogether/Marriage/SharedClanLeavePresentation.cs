/*
 * Turns a SharedClanLeavePreviewResultPacket into the text and labels of a confirmation dialog.
 * Build reads the raw bytes defensively: an unknown outcome counts as Blocked and an unknown
 * authority slot as Value0. After that, local checks can only make the result more blocked, never
 * less: missing host authority or an incomplete saved clan blocks it even when the packet said
 * Clean. The lines are built in order (authority, clan, blockers), and the headline is inserted
 * first at the end because it depends on the final blocked state. Title, status, button label and
 * CanApply are all derived from that one flag.
 */
using System;
using System.Collections.Generic;
using Authority;
using BannerlordTogether.Packets;

namespace BannerlordTogether.Marriage;

internal readonly struct LeavePreview
{
    public LeavePreview(
        uint requestId,
        string title,
        string statusLabel,
        string actionLabel,
        bool canApply,
        bool isBlocked,
        IReadOnlyList<string> lines)
    {
        this.RequestId = requestId;
        this.Title = title ?? "";
        this.StatusLabel = statusLabel ?? "";
        this.ActionLabel = actionLabel ?? "";
        this.CanApply = canApply;
        this.IsBlocked = isBlocked;
        this.Lines = lines ?? Array.Empty<string>();
    }

    public uint RequestId { get; }

    public string Title { get; }

    public string StatusLabel { get; }

    public string ActionLabel { get; }

    public bool CanApply { get; }

    public bool IsBlocked { get; }

    public IReadOnlyList<string> Lines { get; }
}

internal static class LeavePreviewBuilder
{
    /// <summary>
    /// At most this many reasons are considered for listing; the rest are summed up as "and N
    /// more".
    /// </summary>
    private const int MaxBlockerLines = 8;

    internal static LeavePreview Build(SharedClanLeavePreviewResultPacket packet)
    {
        // Later steps only ever set this to true, so a Blocked packet can never turn applicable
        // here.
        var isBlocked = ToOutcome(packet.Outcome) == LeaveOutcome.Blocked;
        var lines = new List<string>();

        var selectedSlot = ToLayerKind(packet.AuthoritySlot);
        if (selectedSlot == LayerKind.Value1)
        {
            lines.Add("The host applies the change when you confirm.");
        }
        else
        {
            lines.Add("Host authority is missing, so this result must not be applied.");
            isBlocked = true;
        }

        // The saved clan is rebuilt from the packet's fields, and its IsComplete decides whether
        // the preview can proceed.
        var identity = LeavePacketBuilder.ToDormantClan(packet);
        if (identity.IsComplete)
        {
            lines.Add("Restores clan: " + FormatClanName(identity.ClanName) + " (tier " + identity.Tier + ").");
        }
        else
        {
            lines.Add("Saved clan record is missing.");
            isBlocked = true;
        }

        // A null array is treated the same as having no blocking reasons.
        var blockingReasons = packet.BlockingReasons ?? Array.Empty<string>();
        if (blockingReasons.Length > 0)
        {
            lines.Add("Resolve before leaving:");
            AddReasonLines(lines, blockingReasons);
        }

        // The headline goes in at index 0 last because it needs isBlocked after every check has
        // run.
        lines.Insert(0, isBlocked
            ? "You cannot leave the shared clan yet."
            : "The leaving player will return to their saved clan.");

        return new LeavePreview(
            packet.RequestId,
            isBlocked ? "Leave shared clan blocked" : "Leave shared clan",
            isBlocked ? "Blocked" : "Leave shared clan",
            isBlocked ? "Close" : "Cancel",
            canApply: !isBlocked,
            isBlocked,
            lines.ToArray());
    }

    private static LeaveOutcome ToOutcome(byte raw)
    {
        // Any byte outside LeaveOutcome's defined values maps to Blocked, so a malformed outcome
        // is never shown as applicable.
        return Enum.IsDefined(typeof(LeaveOutcome), raw)
            ? (LeaveOutcome)raw
            : LeaveOutcome.Blocked;
    }

    private static LayerKind ToLayerKind(byte raw)
    {
        // An undefined byte maps to Value0, which the authority check above then treats as missing
        // host authority.
        return Enum.IsDefined(typeof(LayerKind), raw)
            ? (LayerKind)raw
            : LayerKind.Value0;
    }

    private static void AddReasonLines(List<string> lines, string[] reasons)
    {
        // With 10 reasons, only the first 8 are considered and blank ones among them are dropped
        // without being replaced, then "- and 2 more." is added.
        var count = Math.Min(reasons.Length, MaxBlockerLines);
        for (var i = 0; i < count; i++)
        {
            if (!string.IsNullOrWhiteSpace(reasons[i]))
            {
                lines.Add("- " + HumanReason(reasons[i]));
            }
        }

        if (reasons.Length > count)
        {
            lines.Add("- and " + (reasons.Length - count) + " more.");
        }
    }

    private static string HumanReason(string reason)
    {
        // A null reason becomes "", and an unmatched code is shown as it stands.
        var trimmed = reason ?? "";
        switch (trimmed)
        {
            case "leave-requires-shared-clan-mode":
                return "Both players must be in shared-clan mode.";
            case "host-authority-required":
                return "The host must manage clan changes.";
            case "leaving-slot-required":
                return "Select which player is leaving.";
            case "dormant-clan-identity-baseline-required":
                return "Saved clan record is missing.";
            case "dormant-clan-owner-mismatch":
                return "Saved clan record belongs to another player.";
            case "fief-leave-retention-unresolved":
                return "Move or restore shared-clan fiefs first.";
            case "governor-remove-before-leave":
                return "Remove the governor assignment, leave shared clan, then reassign afterward.";
        }

        // Every code with the "spouse-migration-" prefix collapses into one generic line.
        if (trimmed.StartsWith("spouse-migration-", StringComparison.Ordinal))
        {
            return "Resolve spouse state first.";
        }

        return trimmed;
    }

    private static string FormatClanName(string name)
    {
        // Shows "(missing)" instead of an empty name inside the sentence.
        return string.IsNullOrWhiteSpace(name) ? "(missing)" : name;
    }
}
