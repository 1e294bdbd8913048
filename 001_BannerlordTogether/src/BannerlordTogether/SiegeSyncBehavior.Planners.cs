/*
 * Holds the stateless decision logic that siege synchronization consults, plus small predicate
 * holders and an item iterator. A caller fills a SiegePlanInput with what one siege surface knows,
 * passes it to SiegePlanner.Plan, and acts on the flags in the returned SiegePlanResult.
 * SiegeAuthorityPlanner maps a SiegeAuthorityContext to an authority layer or scenario, and
 * SiegeMenuPlanner uses such a scenario and a menu id to decide whether a client defender's siege
 * menu is promoted or refreshed. The planners have no fields, so their answers depend only on the
 * arguments given. Each matcher class holds one value set by the caller before its predicate
 * method is used to compare parties or reflected members against it.
 */
namespace BannerlordTogether;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;

public partial class SiegeSyncBehavior : CampaignBehaviorBase
{
    /// <summary>
    /// Predicate holder: set TargetId, then pass MatchesId as a filter. The string == used here is
    /// ordinal and case-sensitive, and a null TargetId matches only parties whose StringId is also
    /// null.
    /// </summary>
    private sealed class BesiegerPartyIdMatcher
    {
        public string? TargetId;
        public BesiegerPartyIdMatcher()
        {
        }

        internal bool MatchesId(MobileParty party)
        {
            return party.StringId == TargetId;
        }
    }

    /// <summary>
    /// Compares a party's StringId with the Label of the stored SiegePartyRefItem, so a match needs
    /// the item's label to hold a party string id.
    /// </summary>
    private sealed class PartyRefIdLookup
    {
        public SiegePartyRefItem Item;
        public PartyRefIdLookup()
        {
        }

        internal bool MatchesItemId(MobileParty party)
        {
            return party.StringId == Item.Label;
        }
    }

    private sealed class PartyBaseMatcher
    {
        public MobileParty? Target;
        public PartyBaseMatcher()
        {
        }

        /// <summary>
        /// The null-conditional hands null to IsSameParty when party is null or has no MobileParty,
        /// so the outcome in that case is whatever IsSameParty returns for a null first argument.
        /// </summary>
        internal bool MatchesParty(PartyBase party)
        {
            return IsSameParty(party?.MobileParty, Target);
        }
    }

    private sealed class MobilePartyClosure
    {
        public MobileParty? Target;
        public MobilePartyClosure()
        {
        }

        /// <summary>
        /// Used as a predicate that picks out the one party equal to Target by IsSameParty.
        /// </summary>
        internal bool IsSameAs(MobileParty party)
        {
            return IsSameParty(party, Target);
        }
    }

    /// <summary>
    /// One reference party and two opposite-leaning tests against it: find that party, or find the
    /// other parties that are not ghosts.
    /// </summary>
    private sealed class MainPartyClosure
    {
        public MobileParty? Reference;
        public MainPartyClosure()
        {
        }

        internal bool IsSameAsReference(MobileParty party)
        {
            return IsSameParty(party, Reference);
        }

        internal bool IsOtherNonGhost(MobileParty party)
        {
            // True for a party other than Reference that is not in CoopSession.GhostPartyIds; a
            // party with a null or empty StringId skips the set lookup and so always counts as
            // non-ghost.
            return !IsSameParty(party, Reference) && (string.IsNullOrEmpty(party.StringId) || !CoopSession.GhostPartyIds.Contains(party.StringId));
        }
    }

    private sealed class PartyIdMatcher
    {
        public string? TargetId;
        public PartyIdMatcher()
        {
        }

        /// <summary>
        /// Applies the same ordinal StringId equality as BesiegerPartyIdMatcher, against this
        /// holder's own TargetId.
        /// </summary>
        internal bool MatchesId(MobileParty party)
        {
            return party.StringId == TargetId;
        }
    }

    private sealed class OrdinalPartyIdMatcher
    {
        public MobileParty? Reference;
        public OrdinalPartyIdMatcher()
        {
        }

        internal bool MatchesReferenceId(MobileParty party)
        {
            // Reference has to be set before this runs, because its StringId is read on every
            // call; with StringComparison.Ordinal two null ids compare equal.
            return string.Equals(party.StringId, Reference.StringId, StringComparison.Ordinal);
        }
    }

    private sealed class OrdinalMobilePartyMatcher
    {
        public MobileParty? Reference;
        public OrdinalMobilePartyMatcher()
        {
        }

        internal bool MatchesReferenceId(MobileParty party)
        {
            // Same ordinal id test as OrdinalPartyIdMatcher, with the same need for Reference to
            // be set first.
            return string.Equals(party.StringId, Reference.StringId, StringComparison.Ordinal);
        }
    }

    private sealed class MemberTypeNameFilter
    {
        public string? TypeName;
        public MemberTypeNameFilter()
        {
        }

        /// <summary>
        /// Compares only the simple Type.Name, without namespace, so a TypeName of "MobileParty"
        /// matches a type of that name in any namespace, and a List&lt;int&gt; member shows up as
        /// "List`1".
        /// </summary>
        internal bool MatchesPropertyType(System.Reflection.PropertyInfo property)
        {
            return property.PropertyType.Name == TypeName;
        }

        internal bool MatchesFieldType(System.Reflection.FieldInfo field)
        {
            return field.FieldType.Name == TypeName;
        }
    }

    /// <summary>
    /// Lazy sequence that pairs PartyRefs and PartyNames by index and turns each pair into a
    /// SiegePartyRefItem through BuildSiegePartyRefItem. The object is both the sequence and its
    /// first enumerator; GetEnumerator hands out itself once on the creating thread and fresh
    /// instances after that.
    /// </summary>
    private sealed class SiegePartyRefEnumerator : IEnumerable<SiegePartyRefItem>, IEnumerable, IEnumerator<SiegePartyRefItem>, IDisposable, IEnumerator
    {
        /// <summary>
        /// -2 means not handed out yet or disposed, 0 ready to start, 1 an item is current, and -1
        /// means running or finished; any value other than 0 or 1 makes MoveNext return false.
        /// </summary>
        private int state;

        private SiegePartyRefItem current;

        /// <summary>
        /// Lets GetEnumerator reuse this instance only on the thread that built it, so two threads
        /// never share one cursor.
        /// </summary>
        private int initialThreadId;

        /// <summary>
        /// Per-enumerator copies of the public array references, taken in GetEnumerator; the public
        /// fields below are the inputs a caller sets.
        /// </summary>
        private BattlePartyRef[]? partyRefArray;
        public BattlePartyRef[]? PartyRefs;

        private string[]? partyNameArray;
        public string[]? PartyNames;

        private int count;

        private int index;
        [DebuggerHidden]
        public SiegePartyRefEnumerator(
            int initialState)
        {
            state = initialState;
            initialThreadId = Environment.CurrentManagedThreadId;
        }

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            state = -2;
        }

        bool IEnumerator.MoveNext()
        {
            switch (state)
            {
                case 0:
                    // State leaves 0 at once, so a second first-call path can't run; null inputs
                    // become empty arrays so the lengths below never throw.
                    state = -1;
                    if (partyRefArray == null)
                    {
                        partyRefArray = Array.Empty<BattlePartyRef>();
                    }

                    if (partyNameArray == null)
                    {
                        partyNameArray = Array.Empty<string>();
                    }

                    // The longer array sets the length: 3 refs and 1 name give count 3, and the
                    // last two items get an empty name.
                    count = Math.Max(partyRefArray.Length, partyNameArray.Length);
                    index = 0;
                    break;
                case 1:
                    state = -1;
                    // A later call just moves to the next pair; the item built last time is
                    // replaced below.
                    index++;
                    break;
                default:
                    return false;
            }

            // Past the end, state stays -1, so every further MoveNext also returns false.
            if (index >= count)
            {
                return false;
            }

            // The shorter array is padded: a missing ref becomes default(BattlePartyRef), a
            // missing name becomes "".
            BattlePartyRef partyRef = index < partyRefArray!.Length ? partyRefArray[index] : default(BattlePartyRef);
            string partyName = index < partyNameArray!.Length ? partyNameArray[index] : "";
            current = SiegeSyncBehavior.BuildSiegePartyRefItem(partyRef, partyName);
            // State 1 marks that Current holds a built item and the next MoveNext should advance.
            state = 1;
            return true;
        }

        SiegePartyRefItem IEnumerator<SiegePartyRefItem>.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            // Restarting needs a new GetEnumerator call rather than Reset.
            throw new NotSupportedException();
        }

        object IEnumerator.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        [DebuggerHidden]
        IEnumerator<SiegePartyRefItem> IEnumerable<SiegePartyRefItem>.GetEnumerator()
        {
            SiegePartyRefEnumerator enumerator;
            // The first request on the owning thread reuses this object, which must still be in
            // its unstarted or disposed state -2.
            if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                enumerator = this;
            }
            else
            {
                // Any other request gets a separate enumerator already set to start, so
                // enumerations don't disturb each other.
                enumerator = new SiegePartyRefEnumerator(0);
            }

            // The array references are copied at this moment, so assigning new arrays to PartyRefs
            // or PartyNames afterwards does not change an enumeration already handed out.
            enumerator.partyRefArray = PartyRefs;
            enumerator.partyNameArray = PartyNames;
            return enumerator;
        }

        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<SiegePartyRefItem>)this).GetEnumerator();
        }
    }

    private enum HostEmptyKeepRecoveryResult
    {
        Idle,
        Active,
        Closed
    }

    /// <summary>
    /// Static slots for reusable delegates over parties and party refs; one assignment is seen by
    /// every SiegeSyncBehavior instance, and each slot starts as null.
    /// </summary>
    private static class BattlePartyRefCache
    {
        public static Func<PartyBase, bool>? PartyFilter;
        public static Func<PartyBase, string>? PartyIdSelector;
        public static Func<SiegePartyRefItem, string>? PartyRefIdSelector;
        public static Func<MobileParty, BattlePartyRef>? PartyRefSelector;
    }

/// <summary>
/// The facts one siege surface knows at the moment it asks SiegePlanner what to do. Each
/// surface fills only the facts it has; the rest stay at their defaults.
/// </summary>
private struct SiegePlanInput
{
    public bool IsHost { get; set; }
    public bool IsClient { get; set; }
    public string CurrentSettlementId { get; set; }
    /// <summary>
    /// Alias: SettlementId and CurrentSettlementId read and write the same stored value.
    /// </summary>
    public string SettlementId { get => CurrentSettlementId; set => CurrentSettlementId = value; }
    public MergedSiegeMode Mode { get; set; }
    public PlannerMirrorKind EventKind { get; set; }
    public SiegeClientRole Role { get; set; }
    public LocalAssaultPosition CurrentPosition { get; set; }
    public bool IsActive { get; set; }
    public bool IsResolved { get; set; }
    public bool IsCancelled { get; set; }
    public bool IsPending { get; set; }
    public bool IsWaiting { get; set; }
    public bool IsTerminal { get; set; }
    public bool IsStale { get; set; }
    public bool IsMerged { get; set; }
    public bool HasSiegeEvent { get; set; }
    public bool HostCommands { get; set; }
    public bool AwaitingHost { get; set; }
    public bool CanRetry { get; set; }
    public bool HostPauseOwned { get; set; }
    public bool AssaultJustified { get; set; }
    public bool RemoteDirectJoinPossible { get; set; }
    public bool HasValidHostMergedAuthority { get; set; }
    public bool GhostVisualAtSettlement { get; set; }
    public bool GhostPositionIsCamp { get; set; }

    /// <summary>
    /// Alias for IsWaiting, so setting either one sets both.
    /// </summary>
    public bool ClientMergedSiegeWaiting { get => IsWaiting; set => IsWaiting = value; }
    public bool ClientHasValidHostMergedAuthority => HasValidHostMergedAuthority;
    /// <summary>
    /// Derived rather than stored: true only when the facts are from the host and the merged siege
    /// is active.
    /// </summary>
    public bool HostMergedSiegeApplied => IsHost && IsActive;
    /// <summary>
    /// Splits an owned pause by where the host's player stands: in an active assault battle it
    /// counts as lethal, anywhere else as map, so when HostPauseOwned is true exactly one of the
    /// two is true.
    /// </summary>
    public bool HostPauseMapActive => HostPauseOwned && CurrentPosition != LocalAssaultPosition.ActiveAssaultBattle;
    public bool HostPauseLethalActive => HostPauseOwned && CurrentPosition == LocalAssaultPosition.ActiveAssaultBattle;
    /// <summary>
    /// OpenAssaultSetup is what counts as the host being at camp.
    /// </summary>
    public bool HostPositionIsCamp => IsHost && CurrentPosition == LocalAssaultPosition.OpenAssaultSetup;
    public bool SettlementMergedMirrorActive => IsMerged;

    /// <summary>
    /// The setters mirror the properties; SetClientRole and SetRole both write Role.
    /// </summary>
    public void SetIsClient(bool value) => IsClient = value;
    public void SetSettlementId(string value) => SettlementId = value;
    public void SetMode(MergedSiegeMode value) => Mode = value;
    public void SetHasSiegeEvent(bool value) => HasSiegeEvent = value;
    public void SetHostCommands(bool value) => HostCommands = value;
    public void SetClientRole(SiegeClientRole value) => Role = value;
    public void SetRole(SiegeClientRole value) => Role = value;
    public void SetIsMerged(bool value) => IsMerged = value;
    public void SetIsWaiting(bool value) => IsWaiting = value;
    public void SetIsStale(bool value) => IsStale = value;
    public void SetIsPending(bool value) => IsPending = value;
    public void SetIsTerminal(bool value) => IsTerminal = value;
    public void SetIsActive(bool value) => IsActive = value;
    public void SetAwaitingHost(bool value) => AwaitingHost = value;
    public void SetCanRetry(bool value) => CanRetry = value;
    public void SetGhostVisualAtSettlement(bool value) => GhostVisualAtSettlement = value;
    public void SetGhostPositionIsCamp(bool value) => GhostPositionIsCamp = value;
}

/// <summary>
/// What the planner decided: the main action, the set of operations to carry out, and a
/// reason code for the logs.
/// </summary>
private readonly struct SiegePlanResult
{
    /// <summary>
    /// Null reason code or explanation is stored as "", so results built through this constructor
    /// never carry null text.
    /// </summary>
    public SiegePlanResult(PlanFlag action, PlanFlag operations, PlanFlag reason, string reasonCode, string explanation)
    {
        Action = action;
        Operations = operations;
        Reason = reason;
        ReasonCode = reasonCode ?? "";
        Explanation = explanation ?? "";
    }

    public PlanFlag Action { get; }
    public PlanFlag Operations { get; }
    public PlanFlag Reason { get; }
    public string ReasonCode { get; }
    public string Explanation { get; }

    public int OperationCount
    {
        get
        {
            int count = 0;
            // Clears the lowest set bit each pass, so the loop runs once per flag: 60 (4+8+16+32)
            // becomes 56, 48, 32, 0, giving 4.
            for (int bits = (int)Operations; bits != 0; bits &= bits - 1)
                count++;
            return count;
        }
    }

    /// <summary>
    /// NoAction is ruled out because (x &amp; 0) == 0 holds for every x; a combined flag is
    /// reported only when all its bits are present.
    /// </summary>
    public bool HasOperation(PlanFlag operation) => operation != PlanFlag.NoAction && (Operations & operation) == operation;

    /// <summary>
    /// True if the flag is the main action or one of the listed operations.
    /// </summary>
    public bool Allows(PlanFlag action) => Action == action || HasOperation(action);

    /// <summary>
    /// Only a result that chose no action can be unconverged, so a reason attached to a real action
    /// never counts.
    /// </summary>
    public bool IsUnconvergedReason(PlanFlag reason) => Action == PlanFlag.NoAction && Reason == reason;
}

/// <summary>
/// Values are distinct powers of two so they can be OR-ed into Operations; in SiegePlanner,
/// MirrorDifferentiationNeeded appears only as a Reason.
/// </summary>
[Flags]
private enum PlanFlag
{
    NoAction = 0,
    AttachAsAttacker = 1,
    DeferEncounter = 2,
    CancelMergedSiege = 4,
    ClearMergedState = 8,
    ReleaseHostPause = 16,
    UnpauseGame = 32,
    MirrorDifferentiationNeeded = 64,
}

private enum SiegeClientRole
{
    Requester,
    Waiting,
    Merged,
    Cleanup,
    Presentation,
}

private enum PlannerMirrorKind
{
    Unknown,
    AiLed,
    AiLedWithHostParticipant,
    HostPlayerLedWithAi,
    HostPlayerOnly,
    ClientGhostOnly,
}

/// <summary>
/// Where the host's own player stands in a merged active assault: still setting up, waiting
/// in the assault menus, or fighting.
/// </summary>
private enum LocalAssaultPosition
{
    OpenAssaultSetup,
    ActiveAssaultWait,
    ActiveAssaultBattle,
}

/// <summary>
/// Turns the facts of one siege surface into a plan. Rules are checked in order and the first
/// that applies wins.
/// </summary>
private static class SiegePlanner
{
    /// <summary>
    /// Same result as Plan; both names take the facts by reference without copying the struct.
    /// </summary>
    internal static SiegePlanResult Evaluate(in SiegePlanInput facts) => Plan(in facts);

    internal static SiegePlanResult Plan(in SiegePlanInput facts)
    {
        // Computed once so every host rule that ends or resolves a siege releases an owned pause
        // with both bits, 16 | 32 = 48; when no pause is owned it adds nothing.
        PlanFlag releasePause = facts.HostPauseOwned ? PlanFlag.ReleaseHostPause | PlanFlag.UnpauseGame : PlanFlag.NoAction;
        // Host rules come first, so facts with both IsHost and IsClient set follow the host path.
        if (facts.IsHost)
        {
            // Cancellation outranks resolution: with both IsCancelled and IsResolved set the
            // result is "host-cancelled" with operations 4 | 8 plus any pause bits.
            if (facts.IsCancelled)
                return new SiegePlanResult(PlanFlag.CancelMergedSiege,
                    PlanFlag.CancelMergedSiege | PlanFlag.ClearMergedState | releasePause,
                    PlanFlag.CancelMergedSiege, "host-cancelled", "merged siege cancelled");
            if (facts.IsResolved)
                return new SiegePlanResult(PlanFlag.ClearMergedState,
                    PlanFlag.ClearMergedState | releasePause,
                    PlanFlag.ClearMergedState, "host-resolved", "merged siege resolved");
            // An owned pause is released when the merged siege is inactive or the assault no
            // longer justifies it; e.g. pause owned, active, not justified gives
            // "pause-not-justified" with operations 48.
            if (facts.HostPauseOwned && !facts.IsActive)
                return new SiegePlanResult(PlanFlag.ReleaseHostPause, releasePause,
                    PlanFlag.ReleaseHostPause, "pause-without-merged-siege", "merged siege no longer active");
            if (facts.HostPauseOwned && !facts.AssaultJustified)
                return new SiegePlanResult(PlanFlag.ReleaseHostPause, releasePause,
                    PlanFlag.ReleaseHostPause, "pause-not-justified", "active assault no longer justifies the pause");
            // Reached with !IsActive only when no pause is owned, since an owned pause was handled
            // above; IsUnconvergedReason(MirrorDifferentiationNeeded) is true for this result.
            if (facts.EventKind == PlannerMirrorKind.Unknown && !facts.IsActive && !facts.AssaultJustified)
                return new SiegePlanResult(PlanFlag.NoAction, PlanFlag.NoAction,
                    PlanFlag.MirrorDifferentiationNeeded, "mirror-unclassified", "siege mirror kind not known");
            // Nothing to change on the host side; the empty explanation is kept as "".
            return new SiegePlanResult(PlanFlag.NoAction, PlanFlag.NoAction, PlanFlag.NoAction, "host-steady", "");
        }

        // The client rules run only when the facts are not from the host.
        if (facts.IsClient)
        {
            // A terminal siege clears client state before either wait rule is considered.
            if (facts.IsTerminal)
                return new SiegePlanResult(PlanFlag.ClearMergedState, PlanFlag.ClearMergedState,
                    PlanFlag.ClearMergedState, "client-terminal", "merged siege ended on the host");
            // A stale attacker wait whose siege still runs can go back to the native attacker
            // camp.
            if (facts.IsWaiting && facts.IsStale && facts.HasSiegeEvent && facts.Mode == MergedSiegeMode.Attacker)
                return new SiegePlanResult(PlanFlag.AttachAsAttacker, PlanFlag.AttachAsAttacker,
                    PlanFlag.AttachAsAttacker, "client-stale-wait", "host no longer holds the merged siege");
            // While the host runs the merged attack, the client's own encounters wait for it.
            if (facts.IsWaiting && facts.HasValidHostMergedAuthority && facts.Mode == MergedSiegeMode.Attacker)
                return new SiegePlanResult(PlanFlag.DeferEncounter, PlanFlag.DeferEncounter,
                    PlanFlag.DeferEncounter, "client-merged-attacker-wait", "host leads the merged attack");
            // No client rule applied, so the client keeps its current state.
            return new SiegePlanResult(PlanFlag.NoAction, PlanFlag.NoAction, PlanFlag.NoAction, "client-steady", "");
        }

        // Neither host nor client means no session, and nothing is done.
        return new SiegePlanResult(PlanFlag.NoAction, PlanFlag.NoAction, PlanFlag.NoAction, "no-session", "");
    }
}

/// <summary>
/// Everything BuildSiegeAuthorityContext knows about the local side of one siege.
/// </summary>
private struct SiegeAuthorityContext
{
    public bool IsHost { get; set; }
    public bool IsClient { get; set; }
    public bool IsLocalPartyBesiegingSettlement { get; set; }
    public bool IsLocalPartyInsideBesiegedSettlement { get; set; }
    public bool IsClientEncounterJoinFlow { get; set; }
    public bool IsClientPendingMergedSiege { get; set; }
    public bool IsClientWaitingMergedSiege { get; set; }
    public bool IsHostActiveMergedSiege { get; set; }
    public bool IsPlayableLocalSiegeContext { get; set; }
    public string SettlementId { get; set; }
}

/// <summary>
/// Decides who owns a siege locally: the host campaign, the client's playable local layer, a
/// client presentation only, or a client waiting on a merged siege.
/// </summary>
private static class SiegeAuthorityPlanner
{
    /// <summary>
    /// Only IsClient is tested, so a context with neither flag set counts as host authority. A
    /// pending or waiting merged siege outranks a playable context: a client that is pending and in
    /// an encounter join flow gets ClientMergedWaiting.
    /// </summary>
    internal static SiegeAuthorityLayer DetermineAuthorityLayer(in SiegeAuthorityContext context)
    {
        if (!context.IsClient)
            return SiegeAuthorityLayer.HostCampaignAuthority;
        if (context.IsClientPendingMergedSiege || context.IsClientWaitingMergedSiege)
            return SiegeAuthorityLayer.ClientMergedWaiting;
        if (context.IsPlayableLocalSiegeContext || context.IsClientEncounterJoinFlow)
            return SiegeAuthorityLayer.ClientPlayableLocal;
        return SiegeAuthorityLayer.ClientPresentationOnly;
    }

    internal static SiegeScenarioKind DetermineScenario(in SiegeAuthorityContext context)
    {
        // Each side uses its own merged flag: pending or waiting on a client, an active merged
        // siege on the host.
        bool merged = context.IsClient
            ? context.IsClientPendingMergedSiege || context.IsClientWaitingMergedSiege
            : context.IsHostActiveMergedSiege;
        // In a merged siege, being inside the besieged settlement means defending; otherwise the
        // local party is counted with the attackers.
        if (merged)
            return context.IsLocalPartyInsideBesiegedSettlement
                ? SiegeScenarioKind.BothDefendMerged
                : SiegeScenarioKind.BothAttackMerged;
        // Besieging is checked before being inside, so a context with both flags set counts as an
        // attack.
        if (context.IsLocalPartyBesiegingSettlement)
            return context.IsClient ? SiegeScenarioKind.ClientAttacksAlone : SiegeScenarioKind.HostAttacksAlone;
        if (context.IsLocalPartyInsideBesiegedSettlement)
            return context.IsClient ? SiegeScenarioKind.ClientDefendsAlone : SiegeScenarioKind.HostDefendsAlone;
        return SiegeScenarioKind.None;
    }

    internal static bool IsClientPlayableDefenderScenario(in SiegeAuthorityContext context)
    {
        // True only for a client defending alone, not for a merged defence.
        return DetermineScenario(in context) == SiegeScenarioKind.ClientDefendsAlone;
    }

    internal static bool ShouldUseClientPlayableLocalLayer(in SiegeAuthorityContext context)
    {
        return DetermineAuthorityLayer(in context) == SiegeAuthorityLayer.ClientPlayableLocal;
    }

    internal static bool ShouldKeepClientSiegePresentationOnly(in SiegeAuthorityContext context)
    {
        return DetermineAuthorityLayer(in context) == SiegeAuthorityLayer.ClientPresentationOnly;
    }

    /// <summary>
    /// Same answer as ShouldUseClientPlayableLocalLayer; visuals follow the playable local layer.
    /// </summary>
    internal static bool ShouldApplyClientPlayableSiegeVisuals(in SiegeAuthorityContext context)
    {
        return ShouldUseClientPlayableLocalLayer(in context);
    }

    /// <summary>
    /// Battle takeover is allowed in exactly the same cases as the playable local layer.
    /// </summary>
    internal static bool ShouldAllowClientBattleTakeover(in SiegeAuthorityContext context)
    {
        return ShouldUseClientPlayableLocalLayer(in context);
    }
}

/// <summary>
/// When a client defending its own besieged settlement should be put back into the siege
/// strategies menu.
/// </summary>
private static class SiegeMenuPlanner
{
    /// <summary>
    /// Menus a client defender lands in when an encounter interrupts the siege.
    /// </summary>
    internal static bool IsDefenderRecoveryMenu(string menuId)
    {
        // Exact ordinal, case-sensitive match against four menu ids; a null menuId matches none of
        // them.
        return string.Equals(menuId, "encounter", StringComparison.Ordinal)
            || string.Equals(menuId, "encounter_interrupted", StringComparison.Ordinal)
            || string.Equals(menuId, "encounter_interrupted_siege_preparations", StringComparison.Ordinal)
            || string.Equals(menuId, "join_siege_event", StringComparison.Ordinal);
    }

    /// <summary>
    /// Promotes only a lone client defender outside a map event whose menu is missing or one of the
    /// recovery menus, e.g. "encounter_interrupted" with no map event returns true.
    /// </summary>
    internal static bool ShouldPromoteClientToDefenderSiegeMenu(SiegeScenarioKind scenario, string currentMenuId, bool inMapEvent)
    {
        return scenario == SiegeScenarioKind.ClientDefendsAlone &&
               !inMapEvent &&
               (string.IsNullOrEmpty(currentMenuId) || IsDefenderRecoveryMenu(currentMenuId));
    }

    internal static bool ShouldRefreshClientDefenderSiegeMenu(SiegeScenarioKind scenario, string currentMenuId, bool force)
    {
        // A refresh needs the caller to force it and the client to already be on the siege
        // strategies menu.
        return scenario == SiegeScenarioKind.ClientDefendsAlone &&
               force &&
               string.Equals(currentMenuId, "menu_siege_strategies", StringComparison.Ordinal);
    }
}
}
