// The stand-in launcher: the campaign's current game menu as text, as the game's menu screen shows it: where
// the player is, the menu's text and its options whose condition holds, numbered, disabled ones with their
// tooltip. A number or an option's text runs the option's consequence.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Settlements;

namespace Launcher
{
    internal sealed class GameMenuPrompt : Prompt
    {
        private List<GameMenuOption> _options = new List<GameMenuOption>();
        private string _printed;
        private DateTime _checked;

        public GameMenuPrompt(MenuContext context)
        {
            Context = context;
            Menu = context.GameMenu;
        }

        public MenuContext Context { get; }
        public GameMenu Menu { get; }

        /// <summary>True when the options shown changed since they were printed (checked once a second, as the
        /// game's menu screen shows its options as their conditions hold).</summary>
        public override bool Stale
        {
            get
            {
                if (DateTime.UtcNow - _checked < TimeSpan.FromSeconds(1)) return false;
                _checked = DateTime.UtcNow;
                return Shown(Menu.MenuOptions.ToList().Where(o => o.GetConditionsHold(Context))) != _printed;
            }
        }

        private static string Shown(IEnumerable<GameMenuOption> options) => string.Join("|", options.Select(o => o.Text + "/" + o.IsEnabled + "/" + o.Tooltip));

        public override void Print()
        {
            _options = Menu.MenuOptions.ToList().Where(o => o.GetConditionsHold(Context)).ToList();
            _printed = Shown(_options);
            _checked = DateTime.UtcNow;
            object place = (object)Settlement.CurrentSettlement?.Name ?? PlayerEncounter.EncounteredParty?.Name;
            Console.WriteLine("== Menu " + Menu.StringId + (place != null ? ": " + place : "") + " ==");
            Console.WriteLine(Menu.MenuTitle);
            for (int i = 0; i < _options.Count; i++)
                Console.WriteLine("  " + (i + 1) + ") " + _options[i].Text + (_options[i].IsEnabled ? "" : " (disabled: " + _options[i].Tooltip + ")"));
        }

        public override bool Answer(string line)
        {
            int chosen = Choose(line, _options.Select(o => o.Text.ToString()).ToList());
            if (chosen < 0 || !_options[chosen].IsEnabled) return false;
            _options[chosen].RunConsequence(Context);
            return true;
        }
    }
}
