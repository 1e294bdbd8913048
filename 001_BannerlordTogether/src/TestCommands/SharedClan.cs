/*
 * Turns a shared-clan join request into a preflight plan. Each listed asset is classified into a
 * migration step, and three kinds of problem become blocking reasons: kingdom or mercenary ties, a
 * blocked spouse plan and blocked assets. Warning and confirmation text is also built.
 * PacketMapper converts the request packet into a PreflightRequest, PreflightEvaluator.Evaluate
 * turns that into a PreflightPlan, and ToResultPacket flattens the plan into a result packet that
 * echoes the request id. The request, plan and notice structs are immutable holders that replace
 * null strings or lists with empty ones. TryClassifyCompanion separately decides which companion
 * asset kind a world party maps to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using BannerlordTogether.Marriage;
using BannerlordTogether.Packets;

namespace TestCommands
{
    /// <summary>
    /// One reason the transition cannot go ahead: a code, a readable message and the asset it
    /// concerns. Kingdom reasons fill AssetId with the player's DisplayKey and spouse reasons use
    /// the spouse name, both with AssetKind.Unknown2.
    /// </summary>
    internal readonly struct BlockingReason
    {
        private readonly string code;
        private readonly string message;
        private readonly string assetId;
        private readonly AssetKind assetKind;

        public BlockingReason(string code, string message, string assetId, AssetKind assetKind)
        {
            // Null strings become empty, so packet fields built from a constructed reason are
            // empty rather than null.
            this.code = code ?? "";
            this.message = message ?? "";
            this.assetId = assetId ?? "";
            this.assetKind = assetKind;
        }

        public string Code => code;
        public string Message => message;
        public string AssetId => assetId;
        public AssetKind AssetKind => assetKind;
    }

    /// <summary>
    /// Records whether each peer keeps its own native clan leader and which hero ids those are.
    /// Evaluate always builds it with the flag set, passing the joining hero's PlayerHeroId as the
    /// host id and the target hero's as the client id.
    /// </summary>
    internal readonly struct NativeLeaderSelection
    {
        private readonly bool preserveLocalNativeLeaders;
        private readonly string hostNativeLeaderHeroId;
        private readonly string clientNativeLeaderHeroId;

        public NativeLeaderSelection(bool required, string hostNativeLeaderHeroId, string clientNativeLeaderHeroId)
        {
            // The required parameter is what becomes PreserveLocalNativeLeaders.
            preserveLocalNativeLeaders = required;
            this.hostNativeLeaderHeroId = hostNativeLeaderHeroId ?? "";
            this.clientNativeLeaderHeroId = clientNativeLeaderHeroId ?? "";
        }

        public bool PreserveLocalNativeLeaders => preserveLocalNativeLeaders;
        public string HostNativeLeaderHeroId => hostNativeLeaderHeroId;
        public string ClientNativeLeaderHeroId => clientNativeLeaderHeroId;
    }

    /// <summary>
    /// Input to Evaluate: both players, their slots, the assets to classify, whether the
    /// destructive confirmation was accepted, the fief policy (Block unless given) and an optional
    /// spouse migration plan.
    /// </summary>
    internal readonly struct PreflightRequest
    {
        private readonly PartyInfo joiningHero;
        private readonly PartyInfo targetHero;
        private readonly LayerKind joiningSlot;
        private readonly LayerKind targetSlot;
        private readonly IReadOnlyList<MigrationPlan> assets;
        private readonly bool scaryConfirmationAccepted;
        private readonly FiefPolicy fiefPolicy;
        private readonly SpouseMigrationResult? spouseMigration;

        public PreflightRequest(PartyInfo joiningHero, PartyInfo targetHero, LayerKind joiningSlot, LayerKind targetSlot, IEnumerable<MigrationPlan> assets, bool scaryConfirmationAccepted, FiefPolicy fiefPolicy = FiefPolicy.Block, SpouseMigrationResult? spouseMigrationPlan = null)
        {
            this.joiningHero = joiningHero;
            this.targetHero = targetHero;
            this.joiningSlot = joiningSlot;
            this.targetSlot = targetSlot;
            // ToArray snapshots the sequence, so later changes to the caller's collection do not
            // reach Assets. A null sequence becomes an empty array, which Evaluate treats as no
            // assets.
            this.assets = assets?.ToArray() ?? Array.Empty<MigrationPlan>();
            this.scaryConfirmationAccepted = scaryConfirmationAccepted;
            this.fiefPolicy = fiefPolicy;
            spouseMigration = spouseMigrationPlan;
        }

        public PartyInfo JoiningHero => joiningHero;
        public PartyInfo TargetHero => targetHero;
        public LayerKind JoiningSlot => joiningSlot;
        public LayerKind TargetSlot => targetSlot;
        public IReadOnlyList<MigrationPlan> Assets => assets;
        public bool ScaryConfirmationAccepted => scaryConfirmationAccepted;
        public FiefPolicy FiefPolicy => fiefPolicy;
        public SpouseMigrationResult? SpouseMigration => spouseMigration;

        /// <summary>
        /// Returns a copy with the spouse plan replaced. It goes back through the constructor, so
        /// Assets is copied into a new array again.
        /// </summary>
        public PreflightRequest WithSpouseMigration(SpouseMigrationResult plan) => new PreflightRequest(JoiningHero, TargetHero, JoiningSlot, TargetSlot, Assets, ScaryConfirmationAccepted, FiefPolicy, plan);
    }

    /// <summary>
    /// Evaluate's result, holding every classified asset step, including supported, skipped and
    /// preserved ones, not only the steps that block.
    /// </summary>
    internal readonly struct PreflightPlan
    {
        private readonly PreflightOutcome outcome;
        private readonly IReadOnlyList<BlockingReason> blockingReasons;
        private readonly IReadOnlyList<string> warningLines;
        private readonly IReadOnlyList<string> confirmationLines;
        private readonly LayerKind authoritySlot;
        private readonly NativeLeaderSelection nativeLeaders;
        private readonly FiefPolicy fiefPolicy;
        private readonly IReadOnlyList<MigrationNote> cleanupCandidates;
        private readonly IReadOnlyList<MigrationStep> assets;
        private readonly SpouseMigrationResult? spouseMigration;

        public PreflightPlan(PreflightOutcome outcome, IReadOnlyList<BlockingReason> blockingReasons, IReadOnlyList<string> warningLines, IReadOnlyList<string> confirmationLines, LayerKind authoritySlot, NativeLeaderSelection nativeLeaders, FiefPolicy fiefPolicy, IReadOnlyList<MigrationNote> cleanupCandidates, IReadOnlyList<MigrationStep> allAssets, SpouseMigrationResult? spouseMigrationPlan = null)
        {
            this.outcome = outcome;
            // Lists are stored by reference, not copied. Null lists become empty arrays, so
            // consumers such as ToResultPacket can call Count and Select without null checks.
            this.blockingReasons = blockingReasons ?? Array.Empty<BlockingReason>();
            this.warningLines = warningLines ?? Array.Empty<string>();
            this.confirmationLines = confirmationLines ?? Array.Empty<string>();
            this.authoritySlot = authoritySlot;
            this.nativeLeaders = nativeLeaders;
            this.fiefPolicy = fiefPolicy;
            this.cleanupCandidates = cleanupCandidates ?? Array.Empty<MigrationNote>();
            assets = allAssets ?? Array.Empty<MigrationStep>();
            spouseMigration = spouseMigrationPlan;
        }

        public PreflightOutcome Outcome => outcome;
        public IReadOnlyList<BlockingReason> BlockingReasons => blockingReasons;
        public IReadOnlyList<string> WarningLines => warningLines;
        public IReadOnlyList<string> ConfirmationLines => confirmationLines;
        public LayerKind AuthoritySlot => authoritySlot;
        public NativeLeaderSelection NativeLeaders => nativeLeaders;
        public FiefPolicy FiefPolicy => fiefPolicy;
        public IReadOnlyList<MigrationNote> CleanupCandidates => cleanupCandidates;
        public IReadOnlyList<MigrationStep> Assets => assets;
        public SpouseMigrationResult? SpouseMigration => spouseMigration;
    }

    /// <summary>
    /// Stateless rules that decide whether a shared-clan transition may proceed. The constants
    /// below are the reason codes carried in steps and blocking reasons.
    /// </summary>
    internal static class PreflightEvaluator
    {
        private const string DestructiveConfirmationCode = "shared-clan-destructive-confirmation";
        private const string CompanionCleanupCode = "supported-bt-client-companion-asset-cleanup";
        private const string CompanionPreserveCode = "supported-bt-client-companion-asset-preserve";
        private const string FiefNoAutoMergeCode = "fief-no-auto-merge";
        private const string FiefSkipCode = "fief-skip-no-auto-merge";
        private const string FiefTransferCode = "fief-transfer-remap-prototype-selected";
        private const string UnsupportedAssetCode = "unsupported-asset-category";
        private const string UnsupportedCompanionAuthorityCode = "unsupported-bt-client-companion-asset-authority";
        private const string CompanionHeroCode = "companion-hero-owned-by-player";
        private const string GovernorCode = "governor-remove-before-merge";
        private const string WorkshopCode = "workshop-shared-sync-proven";
        private const string KingdomBoundCode = "kingdom-bound-merge-blocked";
        private const string WarOrHostileCode = "war-or-hostile-asset-owner-before-merge";
        private const string ActiveStateCode = "unsupported-active-player-state";
        /// <summary>
        /// Joined to the kebab-cased name of each spouse blocker flag, so a flag named FooBar would
        /// give the code spouse-migration-foo-bar.
        /// </summary>
        private const string SpouseMigrationPrefix = "spouse-migration-";

        /// <summary>
        /// Classifies every asset first, then collects blocking reasons in a fixed order: the
        /// joining hero's kingdom tie, the target hero's kingdom tie, spouse blockers, then blocked
        /// assets in request order. That order is the order the result packet carries.
        /// </summary>
        public static PreflightPlan Evaluate(PreflightRequest request)
        {
            MigrationStep[] allAssets = request.Assets.Select(item => ClassifyAsset(item, request.FiefPolicy)).ToArray();
            var blockingReasons = new List<BlockingReason>();
            AddKingdomBoundReason(blockingReasons, request.JoiningHero);
            AddKingdomBoundReason(blockingReasons, request.TargetHero);
            AddSpouseMigrationReasons(blockingReasons, request.SpouseMigration);
            // A blocked step's Summary is its reason code and its Detail is the message, so each
            // blocked asset becomes a reason whose AssetId is the plan Name.
            blockingReasons.AddRange(allAssets.Where(item => item.IsBlocked).Select(item => new BlockingReason(item.Summary, item.Detail, item.Plan.Name, item.Plan.Scope)));
            MigrationNote[] cleanupCandidates = allAssets.Where(item => item.Kind == MigrationStepKind.Cleanup).Select(item => new MigrationNote(item.Plan.Name, item.Plan.Scope, item.Summary)).ToArray();
            // The preserved count only decides whether a warning line is added; the preserved
            // steps themselves stay in the plan's Assets.
            int preservedCount = allAssets.Count(item => item.Kind == MigrationStepKind.Preserved);
            var nativeLeaders = new NativeLeaderSelection(true, request.JoiningHero.PlayerHeroId, request.TargetHero.PlayerHeroId);

            // Any blocking reason wins over confirmation. With two reasons the outcome is Blocked2
            // even if ScaryConfirmationAccepted is true; with none it is Ready2 when confirmed and
            // Joining otherwise. The authority slot passed next is always LayerKind.Value1.
            return new PreflightPlan(
                blockingReasons.Count > 0 ? PreflightOutcome.Blocked2 : request.ScaryConfirmationAccepted ? PreflightOutcome.Ready2 : PreflightOutcome.Joining,
                blockingReasons.ToArray(),
                BuildWarningLines(request.FiefPolicy, cleanupCandidates.Length, preservedCount, blockingReasons.Count, request.SpouseMigration),
                BuildConfirmationLines(request.JoiningSlot, request.TargetSlot),
                LayerKind.Value1,
                nativeLeaders,
                request.FiefPolicy,
                cleanupCandidates,
                allAssets,
                request.SpouseMigration);
        }

        /// <summary>
        /// Checks run in order and the first match wins, so each asset gets exactly one step. Only
        /// Workshop, Fief under Transfer, Fief under Skip2 and qualifying companion assets avoid
        /// Blocked. Any other kind, including one cast from an undefined packet byte, falls through
        /// to the final unsupported branch.
        /// </summary>
        private static MigrationStep ClassifyAsset(MigrationPlan asset, FiefPolicy fiefPolicy)
        {
            if (asset.Scope == AssetKind.CompanionHero)
                return new MigrationStep(asset, MigrationStepKind.Blocked, CompanionHeroCode, "Companion heroes stay owned by their player for this release; only proven companion-led map assets may be cleaned up.");

            if (asset.Scope == AssetKind.Governor)
                return new MigrationStep(asset, MigrationStepKind.Blocked, GovernorCode, "Governors block shared-clan merge for the MVP. Remove the governor assignment, merge or leave, then reassign afterward.");

            if (asset.Scope == AssetKind.Workshop)
                return new MigrationStep(asset, MigrationStepKind.Supported, WorkshopCode, "Workshops are supported by shared-mode runtime sync; no transfer or cleanup is applied by preflight.");

            // The outcome depends on policy: Transfer gives Supported, Skip2 gives Skipped, and
            // Block or any other value blocks.
            if (asset.Scope == AssetKind.Fief)
            {
                if (fiefPolicy == FiefPolicy.Transfer)
                    return new MigrationStep(asset, MigrationStepKind.Supported, FiefTransferCode, "Fief transfer/remap is selected for this explicitly confirmed prototype transition.");

                if (fiefPolicy == FiefPolicy.Skip2)
                    return new MigrationStep(asset, MigrationStepKind.Skipped, FiefSkipCode, "Fiefs are not auto-merged in the shared-clan MVP and must be skipped by the transition apply pass.");

                return new MigrationStep(asset, MigrationStepKind.Blocked, FiefNoAutoMergeCode, "Fiefs are not auto-merged in the shared-clan MVP and block the transition until handled explicitly.");
            }

            // Active wars and hostile-settlement assets share WarOrHostileCode, so only the
            // message tells the two apart.
            if (asset.Scope == AssetKind.ActiveWar)
                return new MigrationStep(asset, MigrationStepKind.Blocked, WarOrHostileCode, "A player clan has an active war. Resolve active wars before merging shared clans or transferring fiefs.");

            if (asset.Scope == AssetKind.HostileSettlementAsset)
                return new MigrationStep(asset, MigrationStepKind.Blocked, WarOrHostileCode, "A player-owned asset is in a hostile settlement. Make peace, or sell or transfer assets in hostile settlements before merging shared clans.");

            // The six active-state kinds share one code; DescribeActiveState picks the message.
            if (IsActiveStateKind(asset.Scope))
                return new MigrationStep(asset, MigrationStepKind.Blocked, ActiveStateCode, DescribeActiveState(asset.Scope));

            // A companion caravan or war party is preserved only when its owner slot is Value2 and
            // its authority is Host. A CompanionCaravan with slot Value2 but another authority, or
            // with slot Value1, falls to the next check and is blocked.
            if (IsCompanionAsset(asset.Scope) && asset.Slot == LayerKind.Value2 && asset.Phase == AssetAuthority.Host)
                return new MigrationStep(asset, MigrationStepKind.Preserved, CompanionPreserveCode, "Host-authoritative BT client companion assets are preserved and retied to shared-clan native presentation.");

            if (IsCompanionAsset(asset.Scope))
                return new MigrationStep(asset, MigrationStepKind.Blocked, UnsupportedCompanionAuthorityCode, "Only already host-authoritative BT client companion caravans and war parties are supported for shared-clan preservation.");

            return new MigrationStep(asset, MigrationStepKind.Blocked, UnsupportedAssetCode, "This asset category is unsafe or unsupported for shared-clan transition preflight.");
        }

        /// <summary>
        /// True only for the two kinds TryClassifyCompanion can produce.
        /// </summary>
        private static bool IsCompanionAsset(AssetKind kind)
        {
            return kind == AssetKind.CompanionCaravan || kind == AssetKind.CompanionWarParty;
        }

        /// <summary>
        /// Every kind listed here has its own case in DescribeActiveState.
        /// </summary>
        private static bool IsActiveStateKind(AssetKind kind)
        {
            return kind == AssetKind.Captive || kind == AssetKind.Army || kind == AssetKind.Fugitive || kind == AssetKind.Encounter || kind == AssetKind.MapEvent || kind == AssetKind.SiegeOrRaid;
        }

        private static string DescribeActiveState(AssetKind kind)
        {
            switch (kind)
            {
                case AssetKind.Captive:
                    return "A player-owned hero or asset is prisoner/captive. Resolve captivity before merging shared clans.";
                case AssetKind.Army:
                    return "A player-owned party is in an army. Leave or disband the army before merging shared clans.";
                case AssetKind.Fugitive:
                    return "A player-owned hero is fugitive or detached from safe party state. Resolve fugitive state before merging shared clans.";
                case AssetKind.Encounter:
                    return "A player is in an active encounter. Finish or leave the encounter before merging shared clans.";
                case AssetKind.MapEvent:
                    return "A player party is in an active map event. Resolve the map event before merging shared clans.";
                case AssetKind.SiegeOrRaid:
                    return "A player party or asset is in an active siege or raid state. Resolve it before merging shared clans.";
                default:
                    return "A player has unsupported active campaign state. Resolve it before merging shared clans.";
            }
        }

        /// <summary>
        /// A player whose Side is the default value is skipped entirely. Otherwise a reason is
        /// added only when there is a KingdomId or IsUnderMercenaryService is set.
        /// IsUnderMercenaryService picks the wording "mercenary" over "kingdom", and a blank
        /// KingdomId is shown as "unknown".
        /// </summary>
        private static void AddKingdomBoundReason(List<BlockingReason> blockingReasons, PartyInfo player)
        {
            if (player.Side == default)
                return;

            if (string.IsNullOrWhiteSpace(player.KingdomId) && !player.IsUnderMercenaryService)
                return;

            string owner = player.IsUnderMercenaryService ? "mercenary" : "kingdom";
            string ownerId = string.IsNullOrWhiteSpace(player.KingdomId) ? "unknown" : player.KingdomId;
            // The reason carries the player's DisplayKey as its AssetId, and Side is formatted
            // with its ToString.
            blockingReasons.Add(new BlockingReason(KingdomBoundCode, string.Format("{0} is {1}-bound to {2}. Leave service before merging shared clans.", player.Side, owner, ownerId), player.DisplayKey, AssetKind.Unknown2));
        }

        /// <summary>
        /// Only a plan whose Outcome is Blocked adds reasons. Safe and None outcomes are reported
        /// as warning lines by BuildWarningLines instead.
        /// </summary>
        private static void AddSpouseMigrationReasons(List<BlockingReason> blockingReasons, SpouseMigrationResult? plan)
        {
            if (!plan.HasValue)
                return;

            SpouseMigrationResult actualPlan = plan.Value;
            if (actualPlan.Outcome != SpouseMigrationOutcome.Blocked)
                return;

            // Adds one reason for each defined JoinReasonCode value whose bits are all set in
            // Blockers, including a defined combined value. None is skipped because HasFlag of a
            // zero value is always true. Every reason gets the same message, the plan's first
            // non-blank reason line, so the codes differ but the messages repeat. A Blocked plan
            // with no flags set adds no reason here.
            foreach (JoinReasonCode flag in Enum.GetValues(typeof(JoinReasonCode)))
            {
                if (flag != JoinReasonCode.None && actualPlan.Blockers.HasFlag(flag))
                    blockingReasons.Add(new BlockingReason(SpouseMigrationPrefix + ToKebabCase(flag.ToString()), FirstSpouseMigrationReason(actualPlan), actualPlan.SpouseName, AssetKind.Unknown2));
            }
        }

        /// <summary>
        /// Treats null Reasons as empty and returns the first non-blank entry, or a fixed sentence
        /// when there is none.
        /// </summary>
        private static string FirstSpouseMigrationReason(SpouseMigrationResult plan)
        {
            foreach (string line in plan.Reasons ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(line))
                    return line;
            }

            return "Spouse migration is blocked for the shared-clan transition.";
        }

        /// <summary>
        /// Puts a hyphen before each uppercase letter after the first and lowercases every
        /// character. FooBar becomes foo-bar, and consecutive capitals each get a hyphen, so ABc
        /// becomes a-bc. A blank name gives unknown.
        /// </summary>
        private static string ToKebabCase(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "unknown";

            // The capacity is only a starting size; the list grows if more characters are added.
            var builder = new List<char>(name.Length + 8);
            for (int i = 0; i < name.Length; i++)
            {
                char current = name[i];
                if (char.IsUpper(current) && i > 0)
                    builder.Add('-');

                builder.Add(char.ToLowerInvariant(current));
            }

            return new string(builder.ToArray());
        }

        /// <summary>
        /// Succeeds only when the participant slot and the host party slot are both Value2 and both
        /// the local and host identities exist. A caravan also needs isMobilePartyAtlas; a war
        /// party does not. On any false return assetKind is Unknown2, which ClassifyAsset would
        /// block as unsupported.
        /// </summary>
        internal static bool TryClassifyCompanion(LayerKind participantSlot, bool hasLocalIdentity, bool hasHostIdentity, BannerlordTogether.WorldPartyKind actualPartyKind, LayerKind hostPartySlot, bool isMobilePartyAtlas, out AssetKind assetKind)
        {
            assetKind = AssetKind.Unknown2;
            if (participantSlot != LayerKind.Value2)
                return false;

            if (!hasLocalIdentity || !hasHostIdentity)
                return false;

            if (hostPartySlot != LayerKind.Value2)
                return false;

            if (actualPartyKind == BannerlordTogether.WorldPartyKind.Caravan)
            {
                if (!isMobilePartyAtlas)
                    return false;

                assetKind = AssetKind.CompanionCaravan;
                return true;
            }

            if (actualPartyKind == BannerlordTogether.WorldPartyKind.WarParty)
            {
                assetKind = AssetKind.CompanionWarParty;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Always starts with the two fixed lines and always adds exactly one fief line; the
        /// spouse, cleanup, preserved and blocking lines are conditional. For example, Block policy
        /// with no spouse plan, one preserved asset and two blocking reasons gives 2 + 1 + 1 + 1 =
        /// 5 lines.
        /// </summary>
        private static IReadOnlyList<string> BuildWarningLines(FiefPolicy fiefPolicy, int cleanupCandidateCount, int preservedCount, int blockingReasonCount, SpouseMigrationResult? spouseMigrationPlan)
        {
            var warnings = new List<string>
            {
                "Joining a shared clan is destructive and requires explicit confirmation before any apply pass may mutate live clan state.",
                "BT treats the host as shared-clan decision authority while preserving each peer's local native clan leader.",
            };

            // A Blocked spouse outcome adds no line here, because AddSpouseMigrationReasons
            // already turned it into blocking reasons. Slot is formatted with its ToString.
            if (spouseMigrationPlan.HasValue) {
                SpouseMigrationResult actualPlan = spouseMigrationPlan.Value;
                if (actualPlan.Outcome == SpouseMigrationOutcome.Safe)
                    warnings.Add(string.Format("Safe spouse migration candidate for {0}: {1}. Spouse migration remains scoped to the named marriage/shared-clan lane.", actualPlan.Slot, actualPlan.SpouseName));
                else if (actualPlan.Outcome == SpouseMigrationOutcome.None)
                    warnings.Add(string.Format("No spouse migration candidate found for {0}.", actualPlan.Slot));
            }

            warnings.Add(fiefPolicy == FiefPolicy.Transfer
                ? "Fief transfer/remap is selected only for no-governor, no-war, no-hostile-asset, no-other-blocker prototype runs."
                : fiefPolicy == FiefPolicy.Skip2
                    ? "Fiefs are not auto-merged in the MVP; this plan skips fiefs instead of transferring them."
                    : "Fiefs are not auto-merged in the MVP; any joining-clan fief blocks the transition.");

            if (cleanupCandidateCount > 0)
                warnings.Add("Supported BT client companion assets are cleanup candidates only after confirmation.");

            if (preservedCount > 0)
                warnings.Add("Supported BT client companion assets are preserved and retied during shared-clan join.");

            if (blockingReasonCount > 0)
                warnings.Add("Unsafe or unsupported assets block the transition instead of being guessed through.");

            return warnings.ToArray();
        }

        /// <summary>
        /// The first line starts with the destructive confirmation code and formats both slots with
        /// ToString. Evaluate passes the joining slot as the participant and the target slot as the
        /// host.
        /// </summary>
        private static IReadOnlyList<string> BuildConfirmationLines(LayerKind participantSlot, LayerKind hostSlot)
        {
            return new[]
            {
                string.Format("{0}: {1} will join {2}'s clan under host-authoritative BT rules.", DestructiveConfirmationCode, participantSlot, hostSlot),
                "Confirm only after reviewing blocked, skipped, and cleanup-candidate assets.",
            };
        }
    }

    /// <summary>
    /// Converts between network packets and the evaluator's structs, casting raw packet numbers to
    /// enums without range checks.
    /// </summary>
    internal static class PacketMapper
    {
        internal static PreflightRequest ToPreflightRequest(SharedClanPreflightRequestPacket request, PartyInfo localPlayer, PartyInfo remotePlayer)
        {
            // A null Assets array becomes an empty one. The local player becomes the joining hero
            // and the remote player the target. No spouse plan is set, so spouse checks run only
            // if one is added with WithSpouseMigration.
            return new PreflightRequest(localPlayer, remotePlayer, (LayerKind)request.JoiningSlot, (LayerKind)request.TargetSlot, (request.Assets ?? new SharedClanTransitionAssetPacket[0]).Select(ToAsset).ToArray(), request.ScaryConfirmationAccepted, (FiefPolicy)request.FiefPolicy);
        }

        /// <summary>
        /// Each count field comes from the same list that fills its array, so the two always agree.
        /// The plan's Assets and SpouseMigration are not written into the packet. Enum values are
        /// narrowed to bytes.
        /// </summary>
        internal static SharedClanPreflightResultPacket ToResultPacket(uint requestId, PreflightPlan result)
        {
            return new SharedClanPreflightResultPacket
            {
                RequestId = requestId,
                Outcome = (byte)result.Outcome,
                AuthoritySlot = (byte)result.AuthoritySlot,
                PreserveLocalNativeLeaders = result.NativeLeaders.PreserveLocalNativeLeaders,
                HostNativeLeaderHeroId = result.NativeLeaders.HostNativeLeaderHeroId,
                ClientNativeLeaderHeroId = result.NativeLeaders.ClientNativeLeaderHeroId,
                FiefPolicy = (byte)result.FiefPolicy,
                BlockingReasonCount = result.BlockingReasons.Count,
                BlockingReasons = result.BlockingReasons.Select(item => new SharedClanPreflightBlockingReasonPacket
                {
                    Code = item.Code,
                    Message = item.Message,
                    AssetId = item.AssetId,
                    AssetKind = (byte)item.AssetKind
                }).ToArray(),
                WarningLines = result.WarningLines.ToArray(),
                ConfirmationLines = result.ConfirmationLines.ToArray(),
                CleanupCandidateCount = result.CleanupCandidates.Count,
                CleanupCandidates = result.CleanupCandidates.Select(item => new SharedClanPreflightCleanupCandidatePacket
                {
                    AssetId = item.Text,
                    Kind = (byte)item.Scope,
                    ReasonCode = item.Code
                }).ToArray()
            };
        }

        private static MigrationPlan ToAsset(SharedClanTransitionAssetPacket item)
        {
            // Each packet field is cast directly, so an undefined Kind reaches ClassifyAsset as an
            // unnamed AssetKind value.
            return new MigrationPlan(item.AssetId, (AssetKind)item.Kind, (LayerKind)item.OwnerSlot, (AssetAuthority)item.Authority);
        }
    }

    /// <summary>
    /// Display data for one preflight result, keyed by request id: title texts, flags for the
    /// blocking, actionable and required states, and item lines. The constructor turns null strings
    /// and a null list into empty values.
    /// </summary>
    internal readonly struct PreflightNotice
    {
        private readonly uint requestId;
        private readonly string title;
        private readonly string subtitle;
        private readonly string footnote;
        private readonly bool isBlocking;
        private readonly bool isActionable;
        private readonly bool isRequired;
        private readonly IReadOnlyList<string> items;

        public PreflightNotice(uint requestId, string title, string subtitle, string footnote, bool isBlocking, bool isActionable, bool isRequired, IReadOnlyList<string> items)
        {
            this.requestId = requestId;
            this.title = title ?? "";
            this.subtitle = subtitle ?? "";
            this.footnote = footnote ?? "";
            this.isBlocking = isBlocking;
            this.isActionable = isActionable;
            this.isRequired = isRequired;
            this.items = items ?? Array.Empty<string>();
        }

        public uint RequestId => requestId;
        public string Title => title;
        public string Subtitle => subtitle;
        public string Footnote => footnote;
        public bool IsBlocking => isBlocking;
        public bool IsActionable => isActionable;
        public bool IsRequired => isRequired;
        public IReadOnlyList<string> Items => items;
    }
}
