// Stand-in for the game's API: game menus, their options and callbacks, and the current menu context.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Localization;

namespace TaleWorlds.CampaignSystem.GameMenus
{
    public delegate void OnInitDelegate(MenuCallbackArgs args);

    /// <summary>A game menu: its text, its init callback and its options.</summary>
    public class GameMenu
    {
        public enum MenuOverlayType
        {
            None,
            Encounter,
        }

        [Flags]
        public enum MenuFlags
        {
            None = 0,
        }

        private readonly List<GameMenuOption> _menuItems = new List<GameMenuOption>();

        public GameMenu(string idString, string menuText, OnInitDelegate initDelegate, MenuOverlayType overlay, MenuFlags menuFlags, object relatedObject)
        {
            StringId = idString;
            MenuTitle = new TextObject(menuText);
            OnInit = initDelegate;
            OverlayType = overlay;
            Flags = menuFlags;
            RelatedObject = relatedObject;
        }

        public string StringId { get; private set; }
        public TextObject MenuTitle { get; private set; }
        public OnInitDelegate OnInit { get; private set; }
        public MenuOverlayType OverlayType { get; private set; }
        public MenuFlags Flags { get; private set; }
        public object RelatedObject { get; private set; }
        public bool IsWaitActive { get; private set; }
        public IEnumerable<GameMenuOption> MenuOptions => _menuItems;
        public int MenuItemAmount => _menuItems.Count;

        public void AddOption(GameMenuOption option, int index = -1)
        {
            if (index >= 0 && index <= _menuItems.Count) _menuItems.Insert(index, option);
            else _menuItems.Add(option);
        }

        public void StartWait() { IsWaitActive = true; }
        public void EndWait() { IsWaitActive = false; }

        /// <summary>Opens the menu on the current context (a new one when there is none) and runs its init.</summary>
        public static void ActivateGameMenu(string menuId)
        {
            Campaign campaign = Campaign.Current;
            if (campaign == null) return;
            campaign.CurrentMenuContext = new MenuContext();
            campaign.CurrentMenuContext.SwitchToMenu(menuId);
        }

        public static void SwitchToMenu(string menuId)
        {
            Campaign campaign = Campaign.Current;
            if (campaign == null) return;
            if (campaign.CurrentMenuContext == null) campaign.CurrentMenuContext = new MenuContext();
            campaign.CurrentMenuContext.SwitchToMenu(menuId);
        }

        /// <summary>Closes the current menu.</summary>
        public static void ExitToLast()
        {
            Campaign campaign = Campaign.Current;
            if (campaign == null) return;
            campaign.CurrentMenuContext = null;
        }
    }

    /// <summary>An option of a game menu.</summary>
    public class GameMenuOption
    {
        public delegate bool OnConditionDelegate(MenuCallbackArgs args);
        public delegate void OnConsequenceDelegate(MenuCallbackArgs args);

        public enum LeaveType
        {
            Default,
            Mission,
            Craft,
            Conversation,
            Leave,
            Trade,
            Wait,
            Continue,
            HostileAction,
            Manage,
        }

        public GameMenuOption(string idString, string text, OnConditionDelegate condition, OnConsequenceDelegate consequence, bool isLeave, bool isRepeatable, object relatedObject)
        {
            IdString = idString;
            Text = new TextObject(text);
            OnCondition = condition;
            OnConsequence = consequence;
            IsLeave = isLeave;
            IsRepeatable = isRepeatable;
            RelatedObject = relatedObject;
        }

        public string IdString { get; private set; }
        public TextObject Text { get; private set; }
        public OnConditionDelegate OnCondition { get; private set; }
        public OnConsequenceDelegate OnConsequence { get; private set; }
        public bool IsLeave { get; private set; }
        public bool IsRepeatable { get; private set; }
        public object RelatedObject { get; private set; }

        /// <summary>Runs the condition; the option takes the enabled state and tooltip the condition gives.</summary>
        public bool GetConditionsHold(MenuContext menuContext)
        {
            if (OnCondition == null)
            {
                IsEnabled = true;
                return true;
            }
            var args = new MenuCallbackArgs(menuContext, Text);
            bool holds = OnCondition(args);
            IsEnabled = args.IsEnabled;
            Tooltip = args.Tooltip;
            return holds;
        }

        public TextObject Tooltip { get; private set; }
        public bool IsEnabled { get; private set; } = true;

        public void RunConsequence(MenuContext menuContext) { OnConsequence?.Invoke(new MenuCallbackArgs(menuContext, Text)); }
    }

    /// <summary>What a menu callback is given and may change.</summary>
    public class MenuCallbackArgs
    {
        public MenuCallbackArgs(MenuContext menuContext, TextObject text)
        {
            MenuContext = menuContext;
            Text = text;
            IsEnabled = true;
        }

        public MenuContext MenuContext { get; private set; }
        public TextObject Text { get; private set; }
        public bool IsEnabled { get; set; }
        public TextObject Tooltip { get; set; }
        public GameMenuOption.LeaveType optionLeaveType { get; set; }
    }

    /// <summary>The menu being shown.</summary>
    public class MenuContext
    {
        public GameMenu GameMenu { get; private set; }

        /// <summary>Shows the registered menu of that id and runs its init callback.</summary>
        public void SwitchToMenu(string menuId)
        {
            GameMenu menu = Campaign.Current?.GameMenuManager?.GetGameMenu(menuId);
            GameMenu = menu;
            menu?.OnInit?.Invoke(new MenuCallbackArgs(this, menu.MenuTitle));
        }

        public void Refresh() { Campaign.Current?.GameMenuManager?.RefreshMenuOptions(this); }

        /// <summary>Runs the consequence of the menu's option at that index.</summary>
        public void InvokeConsequence(int menuItemNumber)
        {
            GameMenuOption option = Campaign.Current?.GameMenuManager?.GetVirtualGameMenuOption(this, menuItemNumber);
            option?.RunConsequence(this);
        }

        /// <summary>Opens the troop selection; with no screen, the initial selection is taken as it is.</summary>
        public void OpenTroopSelection(TroopRoster fullRoster, TroopRoster initialSelections, Func<CharacterObject, bool> canChangeChangeStatusOfTroop,
            Action<TroopRoster> onDone, int maxSelectableTroopCount, int minSelectableTroopCount = 1)
        {
            onDone?.Invoke(initialSelections ?? TroopRoster.CreateDummyTroopRoster());
        }
    }

    /// <summary>The game menus registered by the game and the modules.</summary>
    public class GameMenuManager
    {
        private readonly Dictionary<string, GameMenu> _gameMenus = new Dictionary<string, GameMenu>();

        public void AddGameMenu(GameMenu gameMenu)
        {
            if (gameMenu?.StringId != null) _gameMenus[gameMenu.StringId] = gameMenu;
        }

        public GameMenu GetGameMenu(string menuId) => menuId != null && _gameMenus.TryGetValue(menuId, out GameMenu menu) ? menu : null;

        public int CurrentRepeatableIndex { get; private set; }

        public int GetVirtualMenuOptionAmount(MenuContext menuContext) => menuContext?.GameMenu?.MenuItemAmount ?? 0;

        public void SetCurrentRepeatableIndex(MenuContext menuContext, int index) { CurrentRepeatableIndex = index; }

        public GameMenuOption GetVirtualGameMenuOption(MenuContext menuContext, int index)
        {
            GameMenu menu = menuContext?.GameMenu;
            if (menu == null || index < 0 || index >= menu.MenuItemAmount) return null;
            return menu.MenuOptions.ElementAt(index);
        }

        public bool GetVirtualMenuOptionConditionsHold(MenuContext menuContext, int index) =>
            GetVirtualGameMenuOption(menuContext, index)?.GetConditionsHold(menuContext) ?? false;

        /// <summary>Evaluates each option's condition for the context's menu.</summary>
        public void RefreshMenuOptions(MenuContext menuContext)
        {
            GameMenu menu = menuContext?.GameMenu;
            if (menu == null) return;
            foreach (GameMenuOption option in menu.MenuOptions.ToList()) option.GetConditionsHold(menuContext);
        }
    }
}
