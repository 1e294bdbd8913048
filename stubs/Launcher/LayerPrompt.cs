// The stand-in launcher: the modules' Gauntlet layers on the top screen as text, from their movies: each
// bound text with its view model's current value, the editable text, each button by its text (no layout,
// no sprites). The layers print beside the prompt under them (the map's, a screen's), and again when what
// they show changes. A layer with focus takes the lines read instead: a line naming a button runs its
// command, any other line goes into the editable text's bound property.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.ScreenSystem;

namespace Launcher
{
    internal sealed class LayerPrompt : Prompt
    {
        private readonly ScreenBase _screen;
        private readonly Prompt _under;
        private string _printed;
        private bool _printedFocus;

        private LayerPrompt(ScreenBase screen, Prompt under)
        {
            _screen = screen;
            _under = under;
        }

        /// <summary>The prompt under the top screen's layers, with them over it (the last one while neither
        /// changes); prints the layers again when what they show has changed since they were printed.</summary>
        public static Prompt Over(Prompt under, ref LayerPrompt last)
        {
            ScreenBase top = ScreenManager.TopScreen;
            if (last == null || last._screen != top || last._under != under) last = new LayerPrompt(top, under);
            if (under == null && last.Layers().Count == 0) return null;
            if (last._printed != null)
            {
                string text = last.Text();
                if ((last.Focus() != null) != last._printedFocus) last.Print();
                else if (text != last._printed)
                {
                    Console.Write(text);
                    last._printed = text;
                }
            }
            return last;
        }

        /// <summary>Whether the screen shows a module's movie.</summary>
        public static bool HasMovies(ScreenBase screen) => screen.Layers.OfType<GauntletLayer>().Any(l => l.Movie != null);

        private List<GauntletLayer> Layers() =>
            _screen == null ? new List<GauntletLayer>() : _screen.Layers.OfType<GauntletLayer>().Where(l => l.Movie != null).ToList();

        private GauntletLayer Focus() => Layers().LastOrDefault(l => l.IsFocusLayer);

        public override bool Stale => !_printedFocus && _under?.Stale == true;

        public override void Print()
        {
            _printedFocus = Focus() != null;
            if (!_printedFocus) _under?.Print();
            _printed = Text();
            Console.Write(_printed);
        }

        public override bool Answer(string line)
        {
            _printed = null; // printed again whole after the line
            GauntletLayer focus = Focus();
            if (focus == null) return _under?.Answer(line) ?? false;
            var movie = new MovieText();
            movie.Widget(focus.Movie.Root, focus.DataSource);
            Control button = movie.Buttons.FirstOrDefault(b => string.Equals(b.Name, line, StringComparison.OrdinalIgnoreCase));
            if (button != null)
            {
                button.Target.GetType().GetMethod(button.Member)?.Invoke(button.Target, null);
                return true;
            }
            Control editable = movie.Editables.FirstOrDefault();
            if (editable == null) return false;
            editable.Target.GetType().GetProperty(editable.Member)?.SetValue(editable.Target, line);
            return true;
        }

        /// <summary>Each layer with something to show: its movie's name, then its texts and buttons.</summary>
        private string Text()
        {
            string text = "";
            foreach (GauntletLayer layer in Layers())
            {
                var movie = new MovieText();
                movie.Widget(layer.Movie.Root, layer.DataSource);
                if (movie.Lines.Count == 0) continue;
                text += "-- " + layer.MovieName + " --\n" + string.Concat(movie.Lines.Select(l => "  " + l + "\n"));
                if (!layer.IsFocusLayer) continue;
                text += movie.Editables.Count > 0
                    ? "  Type a line: a button's name presses it, any other text goes into the input.\n"
                    : "  Type a button's name to press it.\n";
            }
            return text;
        }

        private sealed class Control
        {
            public string Name;
            public object Target;
            public string Member;
        }

        /// <summary>A movie's widgets as lines of text, bound to a data source.</summary>
        private sealed class MovieText
        {
            public readonly List<string> Lines = new List<string>();
            public readonly List<Control> Buttons = new List<Control>();
            public readonly List<Control> Editables = new List<Control>();

            public void Widget(XElement widget, object context)
            {
                string source = (string)widget.Attribute("DataSource");
                if (source != null) context = Value(context, source.Trim('{', '}'));
                if (context == null || Value(context, (string)widget.Attribute("IsVisible")) is false || Value(context, (string)widget.Attribute("IsHidden")) is true) return;
                XElement template = widget.Element("ItemTemplate");
                if (template != null)
                {
                    if (context is IEnumerable items)
                        foreach (object item in items)
                        foreach (XElement child in template.Elements()) Widget(child, item);
                    return;
                }
                string command = (string)widget.Attribute("Command.Click");
                if (command != null)
                {
                    string name = widget.Descendants().Select(d => Text(d, context)).FirstOrDefault(t => t != null) ?? command;
                    Buttons.Add(new Control { Name = name, Target = context, Member = command });
                    Lines.Add("[" + name + "]");
                    return;
                }
                string text = Text(widget, context);
                if (widget.Name.LocalName == "EditableTextWidget")
                {
                    Editables.Add(new Control { Target = context, Member = ((string)widget.Attribute("Text"))?.TrimStart('@') });
                    Lines.Add("> " + text);
                }
                else if (!string.IsNullOrEmpty(text))
                {
                    Lines.AddRange(text.Split('\n'));
                }
                foreach (XElement child in widget.Elements()) Widget(child, context);
            }

            /// <summary>The widget's text (its Text or IntText attribute, as written or bound); null if it has none.</summary>
            private static string Text(XElement widget, object context)
            {
                string attribute = (string)widget.Attribute("Text") ?? (string)widget.Attribute("IntText");
                object value = attribute != null && attribute.StartsWith("@") ? Value(context, attribute) : attribute;
                return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            /// <summary>The value of a binding ("@Name" or "Name") on the data source; null when none.</summary>
            private static object Value(object context, string binding)
            {
                if (binding == null || context == null) return null;
                PropertyInfo property = context.GetType().GetProperty(binding.TrimStart('@'));
                return property?.GetValue(context);
            }
        }
    }
}
