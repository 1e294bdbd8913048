/*
 * Decides whether daily food upkeep is skipped for the host's main party, and for any party in the
 * same army, while the host is not roaming the map, and logs those decisions. GetReasonForParty
 * samples the active game state, map menu and conversation flags and passes them to
 * DetermineReason, which ranks the cases into one reason. The DailyTickParty prefix uses the
 * non-tracking getter and skips the native tick whenever a reason is returned. The ShouldSuppress
 * methods also record ON/OFF transitions. All log state lives in unlocked static fields, and an
 * identical food or inventory line repeated within five seconds is dropped.
 */
using Diagnostics;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Inventory;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;

namespace BannerlordTogether.Patches
{
    internal static class HostUpkeepSuppressionHelper
    {
        /// <summary>
        /// Last reason seen by TrackSuppressionState. Because these start at false and None, an
        /// initial free-roam result logs nothing, and after that only changes produce a line.
        /// </summary>
        private static bool _lastSuppressionActive;
        private static HostUpkeepSuppressionReason _lastSuppressionReason = HostUpkeepSuppressionReason.None;
        /// <summary>
        /// Coalescing key and expiry for food-hook logs. A line is dropped only when its key equals
        /// the previous key and the five-second window is still open, so a change in any field logs
        /// at once.
        /// </summary>
        private static string _lastFoodHookLogKey = "";
        private static System.DateTime _nextFoodHookLogUtc = System.DateTime.MinValue;
        private static string _lastInventoryResetLogKey = "";
        private static System.DateTime _nextInventoryResetLogUtc = System.DateTime.MinValue;

        /// <summary>
        /// Order matters: MissionState wins even over a conversation, then a conversation, then any
        /// non-map state, then a user-disabled state, then a map menu. For example, MapState with a
        /// conversation gives Conversation, and MapState at a menu with nothing else gives MapMenu.
        /// A non-host, or a party outside the host's main party and army, gets None. It takes plain
        /// values and reads no game state itself.
        /// </summary>
        internal static HostUpkeepSuppressionReason DetermineReason(
            bool isHost,
            bool isRelevantParty,
            string activeStateName,
            bool activeStateDisabledByUser,
            bool mapAtMenu,
            bool conversationActive)
        {
            if (!isHost || !isRelevantParty)
                return HostUpkeepSuppressionReason.None;

            if (string.Equals(activeStateName, "MissionState", System.StringComparison.Ordinal))
                return HostUpkeepSuppressionReason.MissionState;
            if (conversationActive)
                return HostUpkeepSuppressionReason.Conversation;
            // A null state name, which happens when there is no GameStateManager, also lands here
            // unless a conversation was flagged.
            if (!string.Equals(activeStateName, "MapState", System.StringComparison.Ordinal))
                return HostUpkeepSuppressionReason.NonMapState;
            if (activeStateDisabledByUser)
                return HostUpkeepSuppressionReason.ActiveStateDisabled;
            if (mapAtMenu)
                return HostUpkeepSuppressionReason.MapMenu;

            return HostUpkeepSuppressionReason.None;
        }

        internal static bool ShouldSuppressHostPartyUpkeep(MobileParty party)
        {
            HostUpkeepSuppressionReason reason = GetReasonForParty(party);
            TrackSuppressionState(reason);
            return reason != HostUpkeepSuppressionReason.None;
        }

        internal static bool ShouldSuppressHostMainPartyUpkeep()
        {
            HostUpkeepSuppressionReason reason = GetReasonForParty(MobileParty.MainParty);
            TrackSuppressionState(reason);
            return reason != HostUpkeepSuppressionReason.None;
        }

        /// <summary>
        /// Returns the reason without calling TrackSuppressionState, so callers of this getter
        /// leave the ON/OFF transition log unchanged.
        /// </summary>
        internal static HostUpkeepSuppressionReason GetSuppressionReasonForParty(MobileParty party)
        {
            return GetReasonForParty(party);
        }

        internal static HostUpkeepSuppressionReason GetSuppressionReasonForMainParty()
        {
            return GetReasonForParty(MobileParty.MainParty);
        }

        private static HostUpkeepSuppressionReason GetReasonForParty(MobileParty party)
        {
            string activeStateName = GameStateManager.Current?.ActiveState?.GetType().Name;
            bool disabledByUser = GameStateManager.Current?.ActiveStateDisabledByUser ?? false;
            bool mapAtMenu = GameStateManager.Current?.ActiveState is MapState mapState && mapState.AtMenu;
            // A missing campaign counts as an active conversation, so with no campaign a relevant
            // host party gets Conversation unless a mission is running.
            bool conversationActive = Campaign.Current == null || Campaign.Current.CurrentConversationContext != ConversationContext.Default;

            return DetermineReason(
                CoopSession.IsHost,
                IsHostMainPartyOrArmyMember(party),
                activeStateName,
                disabledByUser,
                mapAtMenu,
                conversationActive);
        }

        internal static void LogFoodHookDecision(string hookName, MobileParty party, HostUpkeepSuppressionReason reason)
        {
            if (!CoopSession.IsHost)
                return;
            if (!IsHostMainPartyOrArmyMember(party))
                return;

            // Recomputes the same inputs as GetReasonForParty, for the log line only. The reason
            // comes from the caller, so the two are sampled separately.
            string activeState = GameStateManager.Current?.ActiveState?.GetType().Name ?? "null";
            bool disabledByUser = GameStateManager.Current?.ActiveStateDisabledByUser ?? false;
            bool atMenu = GameStateManager.Current?.ActiveState is MapState mapState && mapState.AtMenu;
            bool conversation = Campaign.Current == null || Campaign.Current.CurrentConversationContext != ConversationContext.Default;
            string partyId = party?.StringId ?? "null";
            bool suppressed = reason != HostUpkeepSuppressionReason.None;

            string reasonText = suppressed ? reason.ToString() : "FreeRoam";
            string coalesceKey = hookName + "|" + partyId + "|" + suppressed + "|" + reasonText + "|" + activeState + "|" + disabledByUser + "|" + atMenu + "|" + conversation;
            if (coalesceKey == _lastFoodHookLogKey &&
                System.DateTime.UtcNow < _nextFoodHookLogUtc)
            {
                return;
            }

            DiagnosticLog2.Log($"[UPKEEP][FOOD] hook={hookName} decision={(suppressed ? "SUPPRESS" : "ALLOW")} reason={reasonText} party={partyId} state={activeState} disabled={disabledByUser} atMenu={atMenu} conversation={conversation}");
            _lastFoodHookLogKey = coalesceKey;
            _nextFoodHookLogUtc = System.DateTime.UtcNow.AddSeconds(5);
        }

        /// <summary>
        /// Logs for the host whatever the party is. A skipped reset is written as the no-op cancel
        /// path, and any other reset as an allowed cancel reset. Lines are coalesced with a
        /// five-second window, in the same way as food-hook logs.
        /// </summary>
        internal static void LogInventoryResetDecision(bool skipped, bool hadChanges)
        {
            if (!CoopSession.IsHost)
                return;

            string activeState = GameStateManager.Current?.ActiveState?.GetType().Name ?? "null";
            string partyId = MobileParty.MainParty?.StringId ?? "null";
            string decision = skipped ? "SKIP_NOOP_CANCEL" : "ALLOW_CANCEL_RESET";
            string coalesceKey = decision + "|" + hadChanges + "|" + activeState + "|" + partyId;
            if (coalesceKey == _lastInventoryResetLogKey &&
                System.DateTime.UtcNow < _nextInventoryResetLogUtc)
            {
                return;
            }

            DiagnosticLog2.Log($"[UPKEEP][INVRESET] decision={decision} hadChanges={hadChanges} party={partyId} state={activeState}");
            _lastInventoryResetLogKey = coalesceKey;
            _nextInventoryResetLogUtc = System.DateTime.UtcNow.AddSeconds(5);
        }

        /// <summary>
        /// Matches by reference: the main party itself, or any party whose Army is the same object
        /// as the main party's army. With no army, only the main party matches. A null party or a
        /// missing main party never matches.
        /// </summary>
        private static bool IsHostMainPartyOrArmyMember(MobileParty party)
        {
            if (party == null)
                return false;

            MobileParty mainParty = MobileParty.MainParty;
            if (mainParty == null)
                return false;
            if (ReferenceEquals(party, mainParty))
                return true;

            Army army = mainParty.Army;
            return army != null && ReferenceEquals(party.Army, army);
        }

        /// <summary>
        /// Logs only when the reason changes, since the active flag follows from it. For example,
        /// None then MapMenu logs ON reason=MapMenu, MapMenu then Conversation logs ON
        /// reason=Conversation, and a return to None logs OFF reason=FreeRoam.
        /// </summary>
        private static void TrackSuppressionState(HostUpkeepSuppressionReason reason)
        {
            bool active = reason != HostUpkeepSuppressionReason.None;
            if (active == _lastSuppressionActive && reason == _lastSuppressionReason)
                return;

            string reasonText = reason == HostUpkeepSuppressionReason.None ? "FreeRoam" : reason.ToString();
            DiagnosticLog2.Log($"[UPKEEP] Suppression {(active ? "ON" : "OFF")} reason={reasonText}");
            _lastSuppressionActive = active;
            _lastSuppressionReason = reason;
        }
    }

    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.FoodConsumptionBehavior), "DailyTickParty")]
    internal static class PauseHostOffMapFoodConsumptionPatch
    {
        private static bool Prefix(MobileParty party)
        {
            HostUpkeepSuppressionReason reason = HostUpkeepSuppressionHelper.GetSuppressionReasonForParty(party);
            HostUpkeepSuppressionHelper.LogFoodHookDecision("DailyTickParty", party, reason);
            // Returning false makes Harmony skip the native daily food consumption for this party;
            // true lets it run.
            return reason == HostUpkeepSuppressionReason.None;
        }
    }
}
