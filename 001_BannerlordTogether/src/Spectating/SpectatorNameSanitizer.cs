/*
 * Cleans a spectator's display name and falls back to "Spectator" when nothing usable remains.
 */
using System.Text;

namespace Spectating
{
    internal static class SpectatorNameSanitizer
    {
        private const int MaxLength = 24;

        public static string SanitizeName(string value)
        {
            value = value ?? "";
            StringBuilder builder = new StringBuilder(MaxLength);
            // Control characters, single quotes, double quotes and backticks are dropped. Copying
            // stops after 24 kept characters, and any remaining input is ignored.
            for (int i = 0; i < value.Length && builder.Length < MaxLength; i++)
            {
                char ch = value[i];
                if (!char.IsControl(ch) && ch != '\'' && ch != '"' && ch != '`')
                {
                    builder.Append(ch);
                }
            }
            // Trimming runs after the length cap, so the result can be shorter than 24. For
            // example, "  'Bob'  " becomes "Bob".
            string result = builder.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(result))
            {
                return result;
            }
            return "Spectator";
        }
    }
}
