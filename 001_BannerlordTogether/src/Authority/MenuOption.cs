/*
 * Builds the rows of the co-op menus as immutable MenuOption values, each pairing a ModuleKind
 * command with a label, an enabled flag and a reason text. BuildCoopMenu gates every row except
 * the first and Close on being host. BuildFallbackMenu adds war and duel rows and picks its clan
 * row from the ScopeKind state. Small helpers convert commands to and from their enum names and
 * format a ready/total player count.
 */
using System;

namespace Authority
{
    internal readonly struct MenuOption
    {
        private readonly ModuleKind _command;
        private readonly string _label;
        private readonly bool _isEnabled;
        private readonly string _disabledReason;
        /// <summary>
        /// A null label or reason becomes "", so readers never see null.
        /// </summary>
        public MenuOption(ModuleKind action, string label, bool isAvailable, string disabledReason)
        {
            _command = action;
            _label = label ?? "";
            _isEnabled = isAvailable;
            _disabledReason = disabledReason ?? "";
        }

        [System.Runtime.CompilerServices.SpecialName]
        public ModuleKind Command() { return _command; }

        [System.Runtime.CompilerServices.SpecialName]
        public string Label() { return _label; }

        [System.Runtime.CompilerServices.SpecialName]
        public bool IsEnabled() { return _isEnabled; }

        [System.Runtime.CompilerServices.SpecialName]
        public string DisabledReason() { return _disabledReason; }
    }

    internal static class MenuOptionFactory
    {
        internal static MenuOption[] BuildCoopMenu(ScopeKind state,
            bool isHost,
            bool isSessionReady,
            string sessionLabel,
            string pauseReason,
            bool canResyncClient,
            string resyncReason,
            bool canResyncSpectators,
            string spectatorResyncReason,
            bool clientTimeControlsAllowed)
        {
            // Always seven rows in this fixed order, with Close last and always enabled. The clan
            // rows are enabled for a host only when state is Value1 (join) or Value2 (leave). For
            // the resync rows the reason text is filled even when the row is enabled; for example,
            // a host with an empty resyncReason gets "The co-op session is not ready.".
            return new System.Collections.Generic.List<MenuOption>
            {
                new MenuOption(ModuleKind.Unset, string.IsNullOrEmpty(sessionLabel) ? "Trade" : sessionLabel, isSessionReady, isSessionReady ? "" : pauseReason),
                new MenuOption(ModuleKind.Value1, "Resync client from host save", isHost & canResyncClient,
                    !isHost ? "Only the host can resync the session." :
                    string.IsNullOrWhiteSpace(resyncReason) ? "The co-op session is not ready." : resyncReason),
                new MenuOption(ModuleKind.Value2, "Resync client and spectators from host save", isHost & canResyncSpectators,
                    !isHost ? "Only the host can resync the session." :
                    string.IsNullOrWhiteSpace(spectatorResyncReason) ? "No ready spectators are connected." : spectatorResyncReason),
                new MenuOption(ModuleKind.Value3, clientTimeControlsAllowed ? "Disable client time controls" : "Allow client time controls", isHost,
                    isHost ? "" : "Only the host can change time-control permissions."),
                new MenuOption(ModuleKind.Value4, "Join shared clan", isHost && state == ScopeKind.Value1,
                    !isHost ? "Only the host can change clan sharing." : "You need to be in separate clans."),
                new MenuOption(ModuleKind.Value5, "Leave shared clan", isHost && state == ScopeKind.Value2,
                    !isHost ? "Only the host can change clan sharing." : "You are not in a shared clan."),
                new MenuOption(ModuleKind.Value8, "Close", true, ""),
            }.ToArray();
        }

        internal static MenuOption[] BuildFallbackMenu(ScopeKind state,
            bool isSessionReady,
            string selfBadge,
            string pauseReason,
            bool isYieldAllowed,
            bool isWarAvailable,
            string warAvailabilityReason,
            bool duelAvailable,
            string duelReason)
        {
            // The first four rows are fixed and one clan row follows, so the result always has
            // five rows. The time-control row here is always enabled.
            var actions = new System.Collections.Generic.List<MenuOption>
            {
                new MenuOption(ModuleKind.Unset, string.IsNullOrEmpty(selfBadge) ? "Trade" : selfBadge, isSessionReady,
                    isSessionReady ? "" : pauseReason),
                new MenuOption(ModuleKind.Value3, isYieldAllowed ? "Disable client time controls" : "Allow client time controls", true, ""),
                new MenuOption(ModuleKind.Value6, "Declare war", isWarAvailable, isWarAvailable ? "" : warAvailabilityReason),
                new MenuOption(ModuleKind.Value7, "Friendly PvP duel", duelAvailable, duelAvailable ? "" : duelReason),
            };
            // Value1 offers an enabled join and Value2 an enabled leave. Any other state gets a
            // disabled join with a reason.
            if (state == ScopeKind.Value1)
                actions.Add(new MenuOption(ModuleKind.Value4, "Join shared clan", true, ""));
            else if (state == ScopeKind.Value2)
                actions.Add(new MenuOption(ModuleKind.Value5, "Leave shared clan", true, ""));
            else
                actions.Add(new MenuOption(ModuleKind.Value4, "Join shared clan", false, "Clan sharing is not ready yet."));
            return actions.ToArray();
        }

        internal static string CommandName(ModuleKind action)
        {
            // Returns the enum name; for example, ModuleKind.Value3 gives "Value3".
            // TryParseCommand reverses this.
            return action.ToString();
        }

        /// <summary>
        /// Negative counts clamp to 0, and ready is capped at total only when total is positive. So
        /// (5, 3) gives "players: 3/3" and (-1, -4) gives "players: 0/0", but (4, 0) gives
        /// "players: 4/0".
        /// </summary>
        internal static string FormatPlayerCount(int readyCount, int totalCount)
        {
            totalCount = Math.Max(0, totalCount);
            readyCount = Math.Max(0, readyCount);
            if (totalCount > 0)
                readyCount = Math.Min(readyCount, totalCount);
            return string.Format("players: {0}/{1}", readyCount, totalCount);
        }

        /// <summary>
        /// Matching is case-sensitive. Enum.TryParse also accepts numeric text such as "99", and
        /// IsDefined then rejects values that are not declared members. Null is treated as "" and
        /// fails.
        /// </summary>
        internal static bool TryParseCommand(string value, out ModuleKind action)
        {
            return Enum.TryParse(value ?? "", false, out action)
                && Enum.IsDefined(typeof(ModuleKind), action);
        }
    }
}
