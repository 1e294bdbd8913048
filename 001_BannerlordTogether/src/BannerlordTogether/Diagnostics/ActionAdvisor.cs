/*
 * Turns a siege validation result into a pair of labels, an action string and a reason string, and
 * keeps no state. Advise looks first at the participant flags on the validation result and then
 * falls back to its failure state. AdviseForBranch supplies the action only on the attacker path.
 * Outside that path, the reason text comes from SiegeSyncValidator.DescribeReason.
 */
using Diagnostics;
namespace BannerlordTogether.Diagnostics;
internal static class ActionAdvisor
{
    internal static PartyLabels Advise(string branch, in SiegeRecord expected, in SiegeStatus current, in SiegeParticipant validation)
    {
        // A null branch becomes empty, which AdviseForBranch maps to continue-current-branch.
        string branchName = branch ?? string.Empty;
        string reason = SiegeSyncValidator.DescribeReason(validation.State);
        // The attacker path ignores the failure state and takes its action from the branch name
        // alone; e.g. branch "host-leave" gives ("send-cancelled-and-clear-host-state",
        // "state-valid").
        if (validation.IsAttacker)
        {
            return new PartyLabels(AdviseForBranch(branchName), "state-valid");
        }

        if (validation.IsObserver)
        {
            // An observer whose failure is phase-changed (SizeKind.Value4) gets the active-assault
            // labels only when the current side is PhaseKind.Value2; every other observer case
            // gets transition-observe with the described reason.
            if (validation.State == SizeKind.Value4)
            {
                if (current.Options().Side == PhaseKind.Value2)
                {
                    return new PartyLabels("transition-active-assault", "pre-assault-became-active-assault");
                }
            }

            return new PartyLabels("transition-observe", reason);
        }

        // The remaining cases group failure states by the repair they call for; SizeKind.Value0
        // ("none") is not listed and falls to inspect-stale-state, as does any unmapped value.
        switch (validation.State)
        {
            case SizeKind.Value15:
            case SizeKind.Value16:
                return new PartyLabels("resolve-shared-state", reason);
            case SizeKind.Value1:
            case SizeKind.Value2:
            case SizeKind.Value3:
                return new PartyLabels("resolve-or-cancel-missing-siege", reason);
            case SizeKind.Value6:
                return new PartyLabels("wait-for-outcome-or-resolve", reason);
            case SizeKind.Value5:
                return new PartyLabels("release-active-assault-pause", reason);
            case SizeKind.Value12:
                return new PartyLabels("repair-or-exit-menu", reason);
            case SizeKind.Value13:
            case SizeKind.Value14:
                return new PartyLabels("release-freeze-lease", reason);
            case SizeKind.Value7:
            case SizeKind.Value8:
            case SizeKind.Value9:
            case SizeKind.Value10:
            case SizeKind.Value11:
            case SizeKind.Value17:
                return new PartyLabels("cancel-or-rebuild-shared-state", reason);
            default:
                return new PartyLabels("inspect-stale-state", reason);
        }
    }

    /// <summary>
    /// The match on the branch name is exact and case-sensitive; send-state-cancelled and
    /// send-state-declined share one action, and an unknown or empty name yields
    /// continue-current-branch.
    /// </summary>
    private static string AdviseForBranch(string branch)
    {
        switch (branch)
        {
            case "pre-assault-freeze":
                return "continue-freeze";
            case "pending-takeover":
                return "wait-for-takeover-ack";
            case "host-active-merged":
                return "continue-host-authority";
            case "client-merged-waiting":
                return "continue-client-wait";
            case "active-assault-pause":
                return "continue-active-assault-pause";
            case "send-state-active":
                return "client-should-enter-wait";
            case "send-state-cancelled":
            case "send-state-declined":
                return "client-should-clear-pending";
            case "send-state-resolved":
                return "client-should-clear-wait";
            case "client-leave":
                return "notify-host-and-clear-wait";
            case "host-leave":
                return "send-cancelled-and-clear-host-state";
            default:
                return "continue-current-branch";
        }
    }
}
