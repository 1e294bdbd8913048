/*
 * Checks a host-side marriage request and turns it into a decision that a result packet can carry.
 * MarriageActionRequest2 holds the inputs. MarriageRequestValidator.BuildDecision runs every rule,
 * without stopping at the first failure, and collects a reason string for each one that fails. It
 * then returns a MarriageActionDecision that is Planned only when no reason was collected. For a
 * blocked decision, BuildNotice picks one user message, and reasons at the top of its priority
 * list hide the rest. IsReady is the check that later stages such as
 * RomanceStateApplier.CanApplyRomance rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using BannerlordTogether.Packets;

namespace BannerlordTogether.Marriage
{
    /// <summary>
    /// Immutable inputs for one marriage action. The authority slot and clan mode come from the
    /// caller, and the rest comes from the request packet (see MarriageRequestMapper.ToRequest).
    /// </summary>
    internal readonly struct MarriageActionRequest2
    {
        private readonly MarriageAction2 _action;
        private readonly LayerKind _initiatorSlot;
        private readonly LayerKind _authoritySlot;
        private readonly ScopeKind _clanMode;
        private readonly string _proposerHeroId;
        private readonly string _proposedSpouseHeroId;
        private readonly string _context;
        private readonly bool _nativeApplyRequested;

        /// <summary>
        /// Null hero ids and context become empty strings, so the validator's IsNullOrWhiteSpace
        /// and ordinal Equals checks never see null.
        /// </summary>
        public MarriageActionRequest2(MarriageAction2 action, LayerKind initiatorSlot, LayerKind expectedSenderSlot, ScopeKind activeClanMode,
            string proposerHeroId, string proposedSpouseHeroId, string context, bool nativeApplyRequested)
        {
            _action = action;
            _initiatorSlot = initiatorSlot;
            _authoritySlot = expectedSenderSlot;
            _clanMode = activeClanMode;
            _proposerHeroId = proposerHeroId ?? "";
            _proposedSpouseHeroId = proposedSpouseHeroId ?? "";
            _context = context ?? "";
            _nativeApplyRequested = nativeApplyRequested;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public MarriageAction2 Action() { return _action; }
        [System.Runtime.CompilerServices.SpecialName]
        public LayerKind InitiatorSlot() { return _initiatorSlot; }
        [System.Runtime.CompilerServices.SpecialName]
        public LayerKind AuthoritySlot() { return _authoritySlot; }
        [System.Runtime.CompilerServices.SpecialName]
        public ScopeKind ClanMode() { return _clanMode; }
        [System.Runtime.CompilerServices.SpecialName]
        public string ProposerHeroId() { return _proposerHeroId; }
        [System.Runtime.CompilerServices.SpecialName]
        public string ProposedSpouseHeroId() { return _proposedSpouseHeroId; }
        [System.Runtime.CompilerServices.SpecialName]
        public string Context() { return _context; }
        [System.Runtime.CompilerServices.SpecialName]
        public bool NativeApplyRequested() { return _nativeApplyRequested; }
    }

    /// <summary>
    /// Result of validation or preflight. Like the request, it never holds null strings or a null
    /// reason list, so callers can read Count and compare strings directly.
    /// </summary>
    internal readonly struct MarriageActionDecision
    {
        private readonly MarriageOutcome _status;
        private readonly MarriageAction2 _actionKind;
        private readonly LayerKind _initiatorRole;
        private readonly LayerKind _authorityRole;
        private readonly string _proposerHeroId;
        private readonly string _proposedSpouseHeroId;
        private readonly string _context;
        private readonly bool _nativeApplyRequested;
        private readonly IReadOnlyList<string> _blockingReasons;
        private readonly string _userNotice;
        private readonly bool _showAsError;

        /// <summary>
        /// Null blockingReasons becomes an empty array. BlockingReasons().Count is therefore always
        /// safe, and IsReady can rely on it.
        /// </summary>
        public MarriageActionDecision(MarriageOutcome outcome, MarriageAction2 action, LayerKind initiatorSlot, LayerKind authoritySlot, string proposerHeroId,
            string proposedSpouseHeroId, string context, bool nativeApplyRequested,
            IReadOnlyList<string> blockingReasons, string userMessage, bool showAsError)
        {
            _status = outcome;
            _actionKind = action;
            _initiatorRole = initiatorSlot;
            _authorityRole = authoritySlot;
            _proposerHeroId = proposerHeroId ?? "";
            _proposedSpouseHeroId = proposedSpouseHeroId ?? "";
            _context = context ?? "";
            _nativeApplyRequested = nativeApplyRequested;
            _blockingReasons = blockingReasons ?? Array.Empty<string>();
            _userNotice = userMessage ?? "";
            _showAsError = showAsError;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public MarriageOutcome Status() { return _status; }
        [System.Runtime.CompilerServices.SpecialName]
        public MarriageAction2 ActionKind() { return _actionKind; }
        [System.Runtime.CompilerServices.SpecialName]
        public LayerKind InitiatorRole() { return _initiatorRole; }
        [System.Runtime.CompilerServices.SpecialName]
        public LayerKind AuthorityRole() { return _authorityRole; }
        [System.Runtime.CompilerServices.SpecialName]
        public string ProposerHeroId() { return _proposerHeroId; }
        [System.Runtime.CompilerServices.SpecialName]
        public string ProposedSpouseHeroId() { return _proposedSpouseHeroId; }
        [System.Runtime.CompilerServices.SpecialName]
        public string Context() { return _context; }
        [System.Runtime.CompilerServices.SpecialName]
        public bool NativeApplyRequested() { return _nativeApplyRequested; }
        [System.Runtime.CompilerServices.SpecialName]
        public IReadOnlyList<string> BlockingReasons() { return _blockingReasons; }
        [System.Runtime.CompilerServices.SpecialName]
        public string UserNotice() { return _userNotice; }
        [System.Runtime.CompilerServices.SpecialName]
        public bool ShowAsError() { return _showAsError; }

        /// <summary>
        /// Both conditions are required: a Planned status with leftover reasons, or a Blocked
        /// status with none, is not ready.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public bool IsReady() { return Status() == MarriageOutcome.Planned && BlockingReasons().Count == 0; }
    }

    internal static class MarriageRequestValidator
    {
        /// <summary>
        /// Every check below runs independently, so one bad request can collect several reasons.
        /// For example, a blank proposer with a clan mode of ScopeKind.Value0 yields both
        /// clan-mode-required and proposer-hero-required.
        /// </summary>
        internal static MarriageActionDecision BuildDecision(MarriageActionRequest2 request)
        {
            var blockingReasons = new List<string>();
            // Any authority slot other than LayerKind.Value1 blocks the request.
            if (request.AuthoritySlot() != LayerKind.Value1)
            {
                blockingReasons.Add("host-authority-required");
            }

            // The zero value of LayerKind counts as "no initiator".
            if (request.InitiatorSlot() == default(LayerKind))
            {
                blockingReasons.Add("initiator-slot-required");
            }

            // Only these three actions pass. Any other enum value, including one cast from an
            // arbitrary packet byte, adds action-required.
            if (request.Action() != MarriageAction2.StartCourtship && request.Action() != MarriageAction2.Apply && request.Action() != MarriageAction2.RequestBetrothal)
            {
                blockingReasons.Add("action-required");
            }

            if (request.ClanMode() == ScopeKind.Value0)
            {
                blockingReasons.Add("clan-mode-required");
            }

            if (string.IsNullOrWhiteSpace(request.ProposerHeroId()))
            {
                blockingReasons.Add("proposer-hero-required");
            }

            if (string.IsNullOrWhiteSpace(request.ProposedSpouseHeroId()))
            {
                blockingReasons.Add("proposed-spouse-hero-required");
            }

            // The blank guard keeps two empty ids from also being reported as the same hero; the
            // blank case is already covered above. The comparison is ordinal, so ids "lord_a" and
            // "Lord_a" count as distinct.
            if (!string.IsNullOrWhiteSpace(request.ProposerHeroId())
                && string.Equals(request.ProposerHeroId(), request.ProposedSpouseHeroId(), StringComparison.Ordinal))
            {
                blockingReasons.Add("distinct-spouse-required");
            }

            // A native apply is allowed only for contexts that
            // MarriageContexts.IsNativeApplyContext accepts. Requests that do not ask for native
            // apply skip this check whatever their context.
            if (request.NativeApplyRequested() && !MarriageContexts.IsNativeApplyContext(request.Context()))
            {
                blockingReasons.Add("native-marriage-apply-not-implemented");
            }

            var accepted = blockingReasons.Count == 0;
            // The authority role is stamped as LayerKind.Value1 whatever slot the request carried.
            // The error flag is simply the inverse of acceptance.
            return new MarriageActionDecision(
                accepted ? MarriageOutcome.Planned : MarriageOutcome.Blocked,
                request.Action(),
                request.InitiatorSlot(),
                LayerKind.Value1,
                request.ProposerHeroId(),
                request.ProposedSpouseHeroId(),
                request.Context(),
                request.NativeApplyRequested(),
                blockingReasons.ToArray(),
                accepted ? "" : BuildNotice(blockingReasons),
                !accepted);
        }

        /// <summary>
        /// Returns one message, chosen in a fixed priority: native apply, then clan mode, then host
        /// authority, then same hero. Otherwise all reasons are joined. For example, reasons
        /// [proposer-hero-required, proposed-spouse-hero-required] give "[BT] Marriage is blocked:
        /// proposer-hero-required, proposed-spouse-hero-required".
        /// </summary>
        private static string BuildNotice(IReadOnlyList<string> blockingReasons)
        {
            if (blockingReasons.Count == 0)
            {
                return "";
            }

            if (blockingReasons.Contains("native-marriage-apply-not-implemented"))
            {
                return "[BT] Marriage is not ready to apply yet. The host could not safely complete this request.";
            }

            if (blockingReasons.Contains("clan-mode-required"))
            {
                return "[BT] Marriage is blocked until clan mode is synchronized.";
            }

            if (blockingReasons.Contains("host-authority-required"))
            {
                return "[BT] Marriage is blocked because host authority is unavailable.";
            }

            if (blockingReasons.Contains("distinct-spouse-required"))
            {
                return "[BT] Marriage is blocked because the proposer and spouse are the same hero.";
            }

            return "[BT] Marriage is blocked: " + string.Join(", ", blockingReasons);
        }
    }
}
