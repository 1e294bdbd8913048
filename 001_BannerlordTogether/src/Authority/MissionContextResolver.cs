/*
 * Maps the mission running in a settlement onto one supported SettlementContext, choosing the
 * first entry in Rules whose mission name, location id and settlement kind all match.
 * TryResolveContext validates its inputs and does the rule matching. TryResolveActiveContext first
 * pulls the mission, settlement and location from the live game, then adds session, behavior,
 * conversation and main-agent checks. Both return false with a short reason code on the first
 * failing check and leave context at its default value in that case.
 */
using System;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;

namespace Authority
{
    /// <summary>
    /// Immutable result of a rule match; default(SettlementContext) stands for "no context".
    /// </summary>
    internal readonly struct SettlementContext
    {
        private readonly Settlement _settlement;
        private readonly LevelKind _kind;
        private readonly string _settlementId;
        private readonly string _locationId;
        private readonly string _sceneName;
        private readonly string _missionName;
        private readonly string _ruleId;
        [System.Runtime.CompilerServices.SpecialName]
        public Settlement Settlement() { return _settlement; }
        [System.Runtime.CompilerServices.SpecialName]
        public LevelKind Kind() { return _kind; }
        [System.Runtime.CompilerServices.SpecialName]
        public string SettlementId() { return _settlementId; }
        [System.Runtime.CompilerServices.SpecialName]
        public string LocationId() { return _locationId; }
        [System.Runtime.CompilerServices.SpecialName]
        public string SceneName() { return _sceneName; }
        [System.Runtime.CompilerServices.SpecialName]
        public string MissionName() { return _missionName; }
        [System.Runtime.CompilerServices.SpecialName]
        public string RuleId() { return _ruleId; }
        [System.Runtime.CompilerServices.SpecialName]
        public bool IsPlayerAllowed() { return _isPlayerAllowed; }
        [System.Runtime.CompilerServices.SpecialName]
        public bool IsAgentAllowed() { return _isAgentAllowed; }

        private readonly bool _isPlayerAllowed;
        private readonly bool _isAgentAllowed;
        /// <summary>
        /// settlement must not be null, since its StringId is read here; TryResolveContext checks
        /// this before constructing. The last two flags are copied from the matching rule.
        /// </summary>
        public SettlementContext(Settlement settlement,
            LevelKind direction,
            string location,
            string scene,
            string missionName,
            string sourceRoute,
            bool hasMentionedPartList,
            bool hideMissionList)
        {
            _settlement = settlement;
            _kind = direction;
            _settlementId = settlement.StringId;
            _locationId = location;
            _sceneName = scene;
            _missionName = missionName;
            _ruleId = sourceRoute;
            _isPlayerAllowed = hasMentionedPartList;
            _isAgentAllowed = hideMissionList;
        }
    }

    internal static class MissionContextResolver
    {
        internal static bool TryResolveContext(Mission mission,
            MissionState state,
            Settlement settlement,
            string location,
            out SettlementContext context,
            out string reason)
        {
            context = default;
            reason = "";
            // Checks run in this order, so the reason names only the first missing input.
            if (mission == null) { reason = "mission-null"; return false; }
            if (state == null) { reason = "mission-state-null"; return false; }
            if (settlement == null) { reason = "settlement-null"; return false; }
            if (string.IsNullOrWhiteSpace(location)) { reason = "location-null"; return false; }
            string missionName = state.MissionName ?? "";
            if (string.IsNullOrWhiteSpace(missionName)) { reason = "mission-name-null"; return false; }
            string scene = mission.SceneName ?? "";
            if (string.IsNullOrWhiteSpace(scene)) { reason = "scene-null"; return false; }

            // The first matching rule wins. Town center and castle courtyard share mission
            // "TownCenter" and location "center" and are told apart only by the settlement kind
            // test.
            foreach (ContextRule spec in Rules)
            {
                if (!string.Equals(spec.MissionName(), missionName, StringComparison.Ordinal)) continue;
                if (!string.Equals(spec.LocationId(), location, StringComparison.Ordinal)) continue;
                // Example: a castle in "TownCenter" at "center" fails the Town rule, then matches
                // "castle-courtyard" with LevelKind.Value2.
                if (!TryGetLevelKind(settlement, spec.Kind(), out LevelKind direction)) continue;
                context = new SettlementContext(
                    settlement,
                    direction,
                    location,
                    scene,
                    missionName,
                    spec.Id(),
                    spec.IsPlayerAllowed(),
                    spec.IsAgentAllowed());
                return true;
            }

            // No rule matched, so the reason carries the three values that were compared.
            reason = "unsupported-context mission=" + missionName
                + " settlement=" + (settlement.StringId ?? "null")
                + " location=" + location;
            return false;
        }

        /// <summary>
        /// When exitVanillaMissionOnMatch is true, the mission must already carry
        /// TownWalkaroundMissionBehavior. When it is false, that check is skipped.
        /// </summary>
        internal static bool TryResolveActiveContext(bool exitVanillaMissionOnMatch,
            out SettlementContext context,
            out string reason)
        {
            context = default;
            reason = "";

            if (!BannerlordTogether.CoopSession.IsSessionReady)
            {
                reason = "session-not-ready";
                return false;
            }

            if (!(GameStateManager.Current?.ActiveState is MissionState state))
            {
                reason = "active-state-not-mission";
                return false;
            }

            Mission mission = state.CurrentMission;
            if (mission == null)
            {
                reason = "mission-null";
                return false;
            }

            if (exitVanillaMissionOnMatch
                && !mission.HasMissionBehavior<BannerlordTogether.TownWalkaroundMissionBehavior>())
            {
                reason = "mission-behavior-not-injected";
                return false;
            }

            Settlement settlement = Settlement.CurrentSettlement;
            string location = TaleWorlds.CampaignSystem.CampaignMission.Current?.Location?.StringId ?? "";
            // Context resolution runs before the conversation and agent checks. Those later
            // failures therefore reset context to default, so false always comes with an empty
            // context.
            if (!TryResolveContext(mission, state, settlement, location, out context, out reason))
            {
                return false;
            }

            // Any conversation context other than Default counts as active. A missing campaign
            // gives null, which is not Default, so it fails here too.
            if (TaleWorlds.CampaignSystem.Campaign.Current?.CurrentConversationContext != TaleWorlds.CampaignSystem.ConversationContext.Default)
            {
                reason = "conversation-active";
                context = default;
                return false;
            }

            if (mission.MainAgent == null || !mission.MainAgent.IsActive())
            {
                reason = mission.MainAgent == null ? "main-agent-null" : "main-agent-inactive";
                context = default;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Turns a rule's SettlementKind into a LevelKind after testing the settlement. Town gives
        /// Value0, Village gives Value1 and Castle gives Value2. Fortification gives Value2 for
        /// castles and Value0 otherwise. Returns false when the settlement is not of the required
        /// kind.
        /// </summary>
        private static bool TryGetLevelKind(Settlement settlement, SettlementKind target, out LevelKind direction)
        {
            direction = LevelKind.Value0;
            switch (target)
            {
                case SettlementKind.Town:
                    if (!settlement.IsTown) return false;
                    direction = LevelKind.Value0;
                    return true;
                case SettlementKind.Village:
                    if (!settlement.IsVillage) return false;
                    direction = LevelKind.Value1;
                    return true;
                case SettlementKind.Castle:
                    if (!settlement.IsCastle) return false;
                    direction = LevelKind.Value2;
                    return true;
                case SettlementKind.Fortification:
                    if (!settlement.IsFortification) return false;
                    direction = settlement.IsCastle ? LevelKind.Value2 : LevelKind.Value0;
                    return true;
            }

            // An unlisted SettlementKind value falls through to false, with direction left at
            // Value0.
            return false;
        }

        /// <summary>
        /// Every rule in this table passes true for both flags.
        /// </summary>
        private static readonly ContextRule[] Rules = new ContextRule[]
        {
            new ContextRule(
                "town-center",
                "TownCenter",
                "center",
                SettlementKind.Town,
                requireMentionedPartList: true,
                hideMissionList: true),
            new ContextRule(
                "village-center",
                "Village",
                "village_center",
                SettlementKind.Village,
                requireMentionedPartList: true,
                hideMissionList: true),
            new ContextRule(
                "castle-courtyard",
                "TownCenter",
                "center",
                SettlementKind.Castle,
                requireMentionedPartList: true,
                hideMissionList: true),
            new ContextRule(
                "town-tavern",
                "Indoor",
                "tavern",
                SettlementKind.Town,
                requireMentionedPartList: true,
                hideMissionList: true),
            new ContextRule(
                "lords-hall",
                "Indoor",
                "lordshall",
                SettlementKind.Fortification,
                requireMentionedPartList: true,
                hideMissionList: true),
        };

        /// <summary>
        /// One row of the rule table. Its two flags are only carried through to SettlementContext.
        /// </summary>
        private sealed class ContextRule
        {
            private readonly string _id;
            private readonly string _missionName;
            private readonly SettlementKind _kind;
            private readonly bool _isPlayerAllowed;
            [System.Runtime.CompilerServices.SpecialName]
            public string Id() { return _id; }
            [System.Runtime.CompilerServices.SpecialName]
            public string MissionName() { return _missionName; }
            [System.Runtime.CompilerServices.SpecialName]
            public string LocationId() { return _locationId; }
            [System.Runtime.CompilerServices.SpecialName]
            public SettlementKind Kind() { return _kind; }
            [System.Runtime.CompilerServices.SpecialName]
            public bool IsPlayerAllowed() { return _isPlayerAllowed; }
            [System.Runtime.CompilerServices.SpecialName]
            public bool IsAgentAllowed() { return _isAgentAllowed; }

            private readonly string _locationId;
            private readonly bool _isAgentAllowed;
            public ContextRule(string sourceRoute,
                string missionName,
                string location,
                SettlementKind target,
                bool requireMentionedPartList,
                bool hideMissionList)
            {
                _id = sourceRoute;
                _missionName = missionName;
                _locationId = location;
                _kind = target;
                _isPlayerAllowed = requireMentionedPartList;
                _isAgentAllowed = hideMissionList;
            }
        }

        /// <summary>
        /// The settlement test a rule requires. Fortification accepts any settlement for which
        /// IsFortification is true.
        /// </summary>
        private enum SettlementKind : int
        {
            Town = 0,
            Village = 1,
            Castle = 2,
            Fortification = 3,
        }
    }
}
