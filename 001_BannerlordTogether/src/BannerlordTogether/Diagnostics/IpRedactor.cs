/*
 * Replaces IP addresses inside free text with a fixed marker. Three regex passes run in order:
 * bracketed IPv6, bare runs of IPv6 characters that contain a colon, and then dotted IPv4. Each
 * candidate is confirmed with IPAddress.TryParse for the expected address family, so text that
 * only looks like an address stays unchanged.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace BannerlordTogether.Diagnostics
{
    internal static class IpRedactor
    {
        internal const string RedactedText = "<ip-redacted>";

        private static readonly Regex BracketedIpv6 = new Regex(
            @"\[(?<ip>[0-9A-Fa-f:.%]+)\]",
            RegexOptions.CultureInvariant | RegexOptions.Compiled);
        private static readonly Regex BareIpv6 = new Regex(
            @"(?<![0-9A-Fa-f:.%])(?<ip>(?=[0-9A-Fa-f:.%]*:)[0-9A-Fa-f:.%]+)(?![0-9A-Fa-f:.%])",
            RegexOptions.CultureInvariant | RegexOptions.Compiled);
        private static readonly Regex BareIpv4 = new Regex(
            @"(?<![A-Za-z0-9])(?<ip>(?:[0-9]{1,3}\.){3}[0-9]{1,3})(?![A-Za-z0-9])",
            RegexOptions.CultureInvariant | RegexOptions.Compiled);

        internal static string Redact(string value)
        {
            // Null comes back as an empty string, and an empty string comes back as it was.
            if (string.IsNullOrEmpty(value))
                return value ?? string.Empty;

            // The brackets are kept, so "[::1]:7777" becomes "[<ip-redacted>]:7777".
            string redacted = BracketedIpv6.Replace(
                value,
                match => IsIp(match.Groups["ip"].Value, System.Net.Sockets.AddressFamily.InterNetworkV6)
                    ? "[" + RedactedText + "]"
                    : match.Value);
            redacted = BareIpv6.Replace(
                redacted,
                match =>
                {
                    string candidate = match.Groups["ip"].Value;
                    int end = candidate.Length;
                    // Trailing dots are trimmed before parsing and put back after the marker, so
                    // "fe80::1." keeps its sentence-ending period.
                    while (end > 0 && candidate[end - 1] == '.')
                        end--;
                    return IsIp(candidate.Substring(0, end), System.Net.Sockets.AddressFamily.InterNetworkV6)
                        ? RedactedText + candidate.Substring(end)
                        : match.Value;
                });
            return BareIpv4.Replace(
                redacted,
                match => IsIp(match.Groups["ip"].Value, System.Net.Sockets.AddressFamily.InterNetwork)
                    ? RedactedText
                    : match.Value);
        }

        private static bool IsIp(string value, System.Net.Sockets.AddressFamily family)
        {
            return IPAddress.TryParse(value, out IPAddress address) && address.AddressFamily == family;
        }
    }
}
