// Stand-in for the game's API: a text with an optional "{=id}" prefix and {VARIABLE} slots.
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TaleWorlds.Localization
{
    public class TextObject
    {
        private readonly Dictionary<string, object> _attributes;

        public TextObject(string value = "", Dictionary<string, object> attributes = null)
        {
            Value = value ?? "";
            _attributes = attributes != null ? new Dictionary<string, object>(attributes) : new Dictionary<string, object>();
        }

        public TextObject(int value, Dictionary<string, object> attributes = null)
            : this(value.ToString(CultureInfo.InvariantCulture), attributes)
        {
        }

        public TextObject(float value, Dictionary<string, object> attributes = null)
            : this(value.ToString(CultureInfo.InvariantCulture), attributes)
        {
        }

        /// <summary>The raw text, "{=id}" prefix included.</summary>
        public string Value { get; private set; }

        public static TextObject GetEmpty() => new TextObject();

        public TextObject SetTextVariable(string tag, TextObject variable)
        {
            _attributes[tag] = variable;
            return this;
        }

        public TextObject SetTextVariable(string tag, string variable)
        {
            _attributes[tag] = variable;
            return this;
        }

        public TextObject SetTextVariable(string tag, int variable)
        {
            _attributes[tag] = variable;
            return this;
        }

        public TextObject SetTextVariable(string tag, float variable)
        {
            _attributes[tag] = variable;
            return this;
        }

        /// <summary>The text without its "{=id}" prefix, with each {VARIABLE} replaced by its value
        /// (set on this text, else set globally through GameTexts.SetVariable); unknown slots stay as written.</summary>
        public override string ToString()
        {
            string text = StripId(Value);
            if (text.IndexOf('{') < 0)
            {
                return text;
            }

            var result = new StringBuilder(text.Length);
            int i = 0;
            while (i < text.Length)
            {
                int close = text[i] == '{' ? text.IndexOf('}', i + 1) : -1;
                if (close < 0)
                {
                    result.Append(text[i]);
                    i++;
                    continue;
                }

                string tag = text.Substring(i + 1, close - i - 1);
                if (_attributes.TryGetValue(tag, out object value) || GameTexts.TryGetVariable(tag, out value))
                {
                    result.Append(FormatValue(value));
                }
                else
                {
                    result.Append(text, i, close - i + 1);
                }
                i = close + 1;
            }
            return result.ToString();
        }

        internal static string StripId(string text)
        {
            if (text != null && text.StartsWith("{=", System.StringComparison.Ordinal))
            {
                int close = text.IndexOf('}');
                if (close >= 0)
                {
                    return text.Substring(close + 1);
                }
            }
            return text ?? "";
        }

        private static string FormatValue(object value)
        {
            switch (value)
            {
                case null:
                    return "";
                case float f:
                    return f.ToString(CultureInfo.InvariantCulture);
                case System.IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }
    }
}
