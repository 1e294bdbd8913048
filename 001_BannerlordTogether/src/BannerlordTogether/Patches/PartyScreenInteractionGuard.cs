using System;
using BannerlordTogether.Diagnostics;
using Diagnostics;
using Helpers;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;

namespace BannerlordTogether.Patches
{
    /// <summary>
    /// While the local player has the party screen open in a co-op session, the rosters it shows
    /// must not change under it: the player's map event is held and not finalized, and roster
    /// syncs of the settlement the screen was opened in are deferred. Call Tick every frame; when
    /// the screen closes the settlement's deferred roster sync is released.
    /// </summary>
    internal static class PartyScreenInteractionGuard
    {
        private static readonly LogThrottle LogThrottle = new LogThrottle();
        private static readonly TimeSpan LogInterval = TimeSpan.FromSeconds(2.0);
        private static bool _open;
        private static PartyScreenHelper.PartyScreenMode _mode;
        private static string _settlementId = "";
        private static MapEvent _mapEvent;
        private static DateTime _openedUtc;

        internal static void Tick()
        {
            PartyState state = GetOpenPartyState();
            if (state != null)
            {
                if (!_open)
                {
                    _open = true;
                    _mode = state.PartyScreenMode;
                    _settlementId = ResolveSettlementId(state);
                    _mapEvent = MapEvent.PlayerMapEvent;
                    _openedUtc = DateTime.UtcNow;
                    DiagnosticLog2.DebugMsg(
                        "[BT PARTY SCREEN] opened mode=" + _mode +
                        " settlement=" + ValueOrNone(_settlementId) +
                        " mapEvent=" + ValueOrNone(_mapEvent?.StringId));
                }
                return;
            }

            if (!_open)
                return;

            // The state is cleared before the release, so a roster sync run by the release is not
            // deferred again.
            string settlementId = _settlementId;
            double openSeconds = (DateTime.UtcNow - _openedUtc).TotalSeconds;
            _open = false;
            _settlementId = "";
            _mapEvent = null;
            DiagnosticLog2.DebugMsg(
                "[BT PARTY SCREEN] closed mode=" + _mode +
                " settlement=" + ValueOrNone(settlementId) +
                " openSeconds=" + openSeconds.ToString("F1"));
            if (!string.IsNullOrEmpty(settlementId))
                TownSyncBehavior.Instance?.OnSettlementRosterInteractionReleased(settlementId, "party-screen-closed");
        }

        internal static bool ShouldHoldMapEvent(MapEvent mapEvent, string source)
        {
            if (!IsHeldMapEvent(mapEvent))
                return false;

            Log("hold|" + source, "[BT PARTY SCREEN] held map event source=" + source + " mapEvent=" + ValueOrNone(mapEvent.StringId) + " mode=" + _mode);
            return true;
        }

        internal static bool ShouldBlockMapEventFinalize(MapEvent mapEvent, string source)
        {
            if (!IsHeldMapEvent(mapEvent))
                return false;

            Log("finalize|" + source, "[BT PARTY SCREEN] blocked map event finalize source=" + source + " mapEvent=" + ValueOrNone(mapEvent.StringId) + " mode=" + _mode);
            return true;
        }

        internal static bool ShouldDeferSettlementRosterSync(string settlementId, out string reason)
        {
            reason = "";
            PartyState state = GetOpenPartyState();
            if (state == null || string.IsNullOrEmpty(settlementId))
                return false;

            string openSettlementId = _open ? _settlementId : ResolveSettlementId(state);
            if (!string.Equals(openSettlementId, settlementId, StringComparison.Ordinal))
                return false;

            reason = "party-screen-open mode=" + state.PartyScreenMode;
            return true;
        }

        internal static string BuildResyncUiSnapshot()
        {
            PartyState state = GetOpenPartyState();
            return "activeState=" + (GameStateManager.Current?.ActiveState?.GetType().Name ?? "none") +
                   " partyScreen=" + (state != null ? "open" : "closed") +
                   " partyScreenMode=" + (state != null ? state.PartyScreenMode.ToString() : "none") +
                   " partyScreenSettlement=" + ValueOrNone(_open ? _settlementId : "") +
                   " partyScreenMapEvent=" + ValueOrNone(_open ? _mapEvent?.StringId : "");
        }

        private static PartyState GetOpenPartyState()
        {
            if (!CoopSession.IsActive)
                return null;

            return GameStateManager.Current?.ActiveState as PartyState;
        }

        /// <summary>
        /// The player's map event, or the one it was in when the screen opened, is held while the
        /// party screen is open.
        /// </summary>
        private static bool IsHeldMapEvent(MapEvent mapEvent)
        {
            if (mapEvent == null || GetOpenPartyState() == null)
                return false;

            return mapEvent == MapEvent.PlayerMapEvent || (_open && mapEvent == _mapEvent);
        }

        /// <summary>
        /// The screen belongs to a settlement when its other side is a settlement's party or when
        /// the player is inside a settlement.
        /// </summary>
        private static string ResolveSettlementId(PartyState state)
        {
            PartyBase leftParty = state.PartyScreenLogic?.LeftOwnerParty;
            return leftParty?.Settlement?.StringId
                   ?? leftParty?.MobileParty?.CurrentSettlement?.StringId
                   ?? MobileParty.MainParty?.CurrentSettlement?.StringId
                   ?? "";
        }

        private static void Log(string key, string message)
        {
            if (LogThrottle.TryAcquire(key, DateTime.UtcNow, LogInterval))
                DiagnosticLog2.DebugMsg(message);
        }

        private static string ValueOrNone(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "none" : value;
        }
    }
}
