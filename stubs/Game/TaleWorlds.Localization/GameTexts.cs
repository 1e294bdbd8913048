// Stand-in for the game's API: the table of texts found by id, and the global text variables.
using System.Collections.Generic;

namespace TaleWorlds.Localization
{
    public static class GameTexts
    {
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>();
        private static readonly Dictionary<string, object> Variables = new Dictionary<string, object>();

        /// <summary>A fresh copy of the text registered under the id (the id itself when none is).</summary>
        public static TextObject FindText(string id, string variation = null)
        {
            string key = variation == null ? id : id + "." + variation;
            if (Texts.TryGetValue(key, out string text) || Texts.TryGetValue(id, out text))
            {
                return new TextObject(text);
            }
            return new TextObject(id);
        }

        public static void SetVariable(string name, TextObject value) => Variables[name] = value;
        public static void SetVariable(string name, string value) => Variables[name] = value;
        public static void SetVariable(string name, int value) => Variables[name] = value;
        public static void SetVariable(string name, float value) => Variables[name] = value;

        internal static bool TryGetVariable(string name, out object value) => Variables.TryGetValue(name, out value);
    }
}
