// The stand-in launcher: what the game would show, as text. Messages are printed as they come; the
// inquiries the modules open are shown one at a time, numbered, and each line read from standard input
// answers the one shown (or, when none is open, the main menu, the save list, a screen or the map).
// `keys CHORD` at any prompt presses the chord's keys for one frame (see TaleWorlds.InputSystem.Input).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TaleWorlds.Core;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;

namespace Launcher
{
    /// <summary>Something shown that waits for a line of input.</summary>
    internal abstract class Prompt
    {
        public abstract void Print();

        /// <summary>True when what was printed no longer holds (shown again).</summary>
        public virtual bool Stale => false;

        /// <summary>Runs the answer; false when the line answers nothing (the prompt is shown again).</summary>
        public abstract bool Answer(string line);

        /// <summary>The choice the line names by its 1-based number, its title or the start of one title
        /// (case ignored); -1 if none.</summary>
        protected static int Choose(string line, IList<string> titles)
        {
            if (int.TryParse(line, out int number)) return number >= 1 && number <= titles.Count ? number - 1 : -1;
            int exact = titles.ToList().FindIndex(t => string.Equals(t?.Trim(), line, StringComparison.OrdinalIgnoreCase));
            if (exact >= 0 || line.Length == 0) return exact;
            List<int> starts = Enumerable.Range(0, titles.Count).Where(i => titles[i]?.StartsWith(line, StringComparison.OrdinalIgnoreCase) == true).ToList();
            return starts.Count == 1 ? starts[0] : -1;
        }
    }

    internal sealed class ConsoleUi
    {
        private readonly ConcurrentQueue<string> _lines = new ConcurrentQueue<string>();
        private readonly List<Prompt> _inquiries = new List<Prompt>();
        private Prompt _shown;
        private volatile bool _inputEnded;

        /// <summary>True once standard input has ended and every line was used.</summary>
        public bool InputEnded => _inputEnded && _lines.IsEmpty;

        public void Start()
        {
            InformationManager.MessageDisplayed += message => Console.WriteLine("[message] " + message.Information);
            InformationManager.InquiryShown += data => Queue(new InquiryPrompt(data));
            InformationManager.TextInquiryShown += data => Queue(new TextInquiryPrompt(data));
            MBInformationManager.MultiSelectionInquiryShown += data => Queue(new MultiSelectionPrompt(data));
            InformationManager.InquiryHidden += () =>
            {
                if (_inquiries.Count > 0) _inquiries.RemoveAt(0);
            };
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) _lines.Enqueue(line.Trim());
                _inputEnded = true;
            }) { IsBackground = true, Name = "stdin" }.Start();
        }

        /// <summary>Queues an inquiry behind the open ones; one that shows the same as an open one is that one shown again.</summary>
        private void Queue(Prompt inquiry)
        {
            if (!_inquiries.Any(open => open.ToString() == inquiry.ToString())) _inquiries.Add(inquiry);
        }

        /// <summary>Shows the open inquiry, else the given prompt, and gives it the next line read.</summary>
        public void Tick(Prompt otherwise)
        {
            Prompt current = _inquiries.Count > 0 ? _inquiries[0] : otherwise;
            if (current == null) return;
            if (current != _shown || current.Stale)
            {
                _shown = current;
                current.Print();
            }
            if (!_lines.TryDequeue(out string line)) return;
            if (Console.IsInputRedirected) Console.WriteLine("> " + line);
            if (line.StartsWith("keys ", StringComparison.OrdinalIgnoreCase))
            {
                List<InputKey> chord = Chord(line.Substring(5));
                if (chord != null) Input.PressChord(chord);
                else Console.WriteLine("  No such keys: " + line.Substring(5) + " (e.g. keys Ctrl+Enter, keys Space, keys Escape, keys 1).");
                _shown = null; // shown again once the keys took effect
                return;
            }
            bool open = _inquiries.Remove(current); // an answered inquiry closes before its action runs
            if (current.Answer(line))
            {
                _shown = null;
            }
            else
            {
                if (open) _inquiries.Insert(0, current);
                current.Print();
            }
        }

        /// <summary>The keys a chord such as "Ctrl+Shift+R" names, in its order; null if one names no key.</summary>
        private static List<InputKey> Chord(string text)
        {
            var keys = new List<InputKey>();
            foreach (string name in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string keyName = name.ToLowerInvariant() switch
                {
                    "ctrl" or "control" => "LeftControl",
                    "shift" => "LeftShift",
                    "esc" => "Escape",
                    _ => name.Length == 1 && char.IsDigit(name[0]) ? "D" + name : name
                };
                if (!Enum.TryParse(keyName, true, out InputKey key) || !Enum.IsDefined(key) || key == InputKey.Invalid) return null;
                keys.Add(key);
            }
            return keys.Count > 0 ? keys : null;
        }

        private sealed class InquiryPrompt : Prompt
        {
            private readonly InquiryData _data;

            public InquiryPrompt(InquiryData data) { _data = data; }

            /// <summary>What the inquiry shows.</summary>
            public override string ToString() => _data.TitleText + "\n" + _data.Text + "\n" + string.Join("\n", Options().Select(o => o.Text));

            private List<(string Text, Action Action)> Options()
            {
                var options = new List<(string, Action)>();
                if (_data.IsAffirmativeOptionShown) options.Add((_data.AffirmativeText, _data.AffirmativeAction));
                if (_data.IsNegativeOptionShown) options.Add((_data.NegativeText, _data.NegativeAction));
                return options;
            }

            public override void Print()
            {
                Console.WriteLine("== " + _data.TitleText + " ==");
                Console.WriteLine(_data.Text);
                List<(string Text, Action Action)> options = Options();
                for (int i = 0; i < options.Count; i++) Console.WriteLine("  " + (i + 1) + ") " + options[i].Text);
            }

            public override bool Answer(string line)
            {
                List<(string Text, Action Action)> options = Options();
                int chosen = Choose(line, options.Select(o => o.Text).ToList());
                if (chosen < 0) return false;
                options[chosen].Action?.Invoke();
                return true;
            }
        }

        private sealed class TextInquiryPrompt : Prompt
        {
            private readonly TextInquiryData _data;

            public TextInquiryPrompt(TextInquiryData data) { _data = data; }

            /// <summary>What the inquiry shows.</summary>
            public override string ToString() => _data.TitleText + "\n" + _data.Text;

            public override void Print()
            {
                Console.WriteLine("== " + _data.TitleText + " ==");
                Console.WriteLine(_data.Text);
                Console.WriteLine("  Type the text and Enter (" + _data.AffirmativeText + ")"
                    + (string.IsNullOrEmpty(_data.DefaultInputText) ? "" : "; an empty line takes \"" + _data.DefaultInputText + "\"")
                    + (_data.IsNegativeOptionShown ? "; \"-\" alone: " + _data.NegativeText : "") + ".");
            }

            public override bool Answer(string line)
            {
                if (line == "-" && _data.IsNegativeOptionShown)
                {
                    _data.NegativeAction?.Invoke();
                    return true;
                }
                string text = line.Length == 0 ? _data.DefaultInputText ?? "" : line;
                Tuple<bool, string> condition = _data.TextCondition?.Invoke(text);
                if (condition != null && !condition.Item1)
                {
                    Console.WriteLine("  " + condition.Item2);
                    return false;
                }
                _data.AffirmativeAction?.Invoke(text);
                return true;
            }
        }

        private sealed class MultiSelectionPrompt : Prompt
        {
            private readonly MultiSelectionInquiryData _data;

            public MultiSelectionPrompt(MultiSelectionInquiryData data) { _data = data; }

            /// <summary>What the inquiry shows.</summary>
            public override string ToString() => _data.TitleText + "\n" + _data.DescriptionText + "\n"
                + string.Join("\n", _data.InquiryElements.Select(e => e.Title + (e.IsEnabled ? "" : " (not available)")));

            public override void Print()
            {
                Console.WriteLine("== " + _data.TitleText + " ==");
                Console.WriteLine(_data.DescriptionText);
                for (int i = 0; i < _data.InquiryElements.Count; i++)
                {
                    InquiryElement element = _data.InquiryElements[i];
                    Console.WriteLine("  " + (i + 1) + ") " + element.Title?.Replace("\n", " - ") + (element.IsEnabled ? "" : " (not available)")
                        + (string.IsNullOrEmpty(element.Hint) ? "" : " - " + element.Hint));
                }
                string count = _data.MinSelectableOptionCount == _data.MaxSelectableOptionCount
                    ? _data.MinSelectableOptionCount.ToString()
                    : _data.MinSelectableOptionCount + " to " + _data.MaxSelectableOptionCount;
                Console.WriteLine("  Choose " + count + " by number or name, commas between (" + _data.AffirmativeText + ")"
                    + (_data.IsExitShown ? "; \"-\" alone: " + _data.NegativeText : "") + ".");
            }

            public override bool Answer(string line)
            {
                if (line == "-" && _data.IsExitShown)
                {
                    _data.NegativeAction?.Invoke(new List<InquiryElement>());
                    return true;
                }
                List<string> titles = _data.InquiryElements.Select(e => e.Title).ToList();
                var selected = new List<InquiryElement>();
                foreach (string token in line.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    int chosen = Choose(token, titles);
                    if (chosen < 0 || !_data.InquiryElements[chosen].IsEnabled) return false;
                    if (!selected.Contains(_data.InquiryElements[chosen])) selected.Add(_data.InquiryElements[chosen]);
                }
                if (selected.Count < _data.MinSelectableOptionCount || selected.Count > _data.MaxSelectableOptionCount) return false;
                _data.AffirmativeAction?.Invoke(selected);
                return true;
            }
        }
    }
}
