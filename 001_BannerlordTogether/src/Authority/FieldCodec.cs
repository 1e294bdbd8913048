/*
 * Packs a list of strings into one text value and back. Each field becomes Base64 of its UTF-8
 * bytes, and the fields are joined with '|', which the Base64 alphabet never contains, so any
 * field text survives the split.
 */
using System;
using System.Linq;
using System.Text;
using Diagnostics;

namespace Authority
{
    internal static class FieldCodec
    {
        internal static string JoinFields(params string[] fields)
        {
            return string.Join("|", fields.Select(EncodeField));
        }

        /// <summary>
        /// Succeeds only when the split yields exactly expectedCount parts and every part decodes.
        /// For example, JoinFields("a", "") gives "YQ==|", which splits back to ["a", ""] for a
        /// count of 2.
        /// </summary>
        internal static bool TrySplitFields(string encoded, int expectedCount, out string[] fields)
        {
            fields = Array.Empty<string>();
            if (string.IsNullOrWhiteSpace(encoded))
            {
                return false;
            }

            string[] rawFields = encoded.Split('|');
            if (rawFields.Length != expectedCount)
            {
                return false;
            }

            var decoded = new string[rawFields.Length];
            for (int i = 0; i < rawFields.Length; i++)
            {
                if (!TryDecodeField(rawFields[i], out decoded[i]))
                {
                    return false;
                }
            }

            fields = decoded;
            return true;
        }

        private static string EncodeField(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? ""));
        }

        /// <summary>
        /// A malformed Base64 part is logged by its length, not its content, and fails the whole
        /// split.
        /// </summary>
        private static bool TryDecodeField(string value, out string decoded)
        {
            decoded = "";
            try
            {
                decoded = Encoding.UTF8.GetString(Convert.FromBase64String(value ?? ""));
                return true;
            }
            catch (Exception e)
            {
                DiagnosticLog2.File(
                    "[CLIENT ASSET SAVE] Field decode failed " +
                    "len=" + (value == null ? 0 : value.Length) + " " +
                    "error=" + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }
    }
}
