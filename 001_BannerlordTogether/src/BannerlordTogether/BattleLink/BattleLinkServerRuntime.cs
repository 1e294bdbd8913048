/*
 * Holds the dedicated battle server's run states and the settings that decide whether and how it
 * is launched. Load starts from defaults and reads BattleLinkHostRuntime.json from
 * BattleLinkBehavior.BattleFolder with small regex lookups rather than a JSON parser. A successful
 * read also requires BattleLinkConfig.BattleLinkEnabled, while a missing, blank or unreadable file
 * turns hosting off and SourceDescription records which case applied. TryValidateForLaunch then
 * checks the paths, the starter executable and the required module files before
 * BattleLinkServerManager launches anything.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using TaleWorlds.Library;
using Diagnostics;

namespace BannerlordTogether.BattleLink
{
    /// <summary>
    /// Disabled and Stopped are set at load and stop, and Starting after a launch. Ready follows
    /// the log's ready line, CoolingDown covers the wait before a restart, and Failed follows a
    /// fatal error.
    /// </summary>
    internal enum BattleLinkServerRuntimeState
    {
        Disabled,
        Stopped,
        Starting,
        Ready,
        CoolingDown,
        Failed
    }

    internal sealed class BattleLinkServerRuntimeSettings
    {
        /// <summary>
        /// Used when the runtime file gives no positive port.
        /// </summary>
        private const int DefaultBattleServerPort = 47771;

        internal string BannerlordPath { get; private set; } = BasePath.Name;
        internal string DedicatedServerPath { get; private set; } = "";
        internal bool BattleServerEnabled { get; private set; }
        internal int Port { get; private set; } = DefaultBattleServerPort;
        internal string SourceDescription { get; private set; } = "default";

        internal static string RuntimeConfigPath
        {
            get
            {
                return Path.Combine(
                    BattleLinkBehavior.BattleFolder,
                    "BattleLinkHostRuntime.json");
            }
        }

        /// <summary>
        /// Checks only that the dedicated path is non-blank, not that it exists;
        /// TryValidateForLaunch checks existence.
        /// </summary>
        internal bool IsConfigured
        {
            get { return BattleServerEnabled && !string.IsNullOrWhiteSpace(DedicatedServerPath); }
        }

        /// <summary>
        /// Builds a fresh instance on each call. A loaded file may lack keys, and those keep their
        /// defaults, so a file without BattleServerEnabled leaves hosting off even though the
        /// source reads module-runtime-config. The default branch resets only the dedicated path
        /// and the enabled flag; BannerlordPath and Port keep anything set before a read error.
        /// </summary>
        internal static BattleLinkServerRuntimeSettings Load()
        {
            var settings = new BattleLinkServerRuntimeSettings();
            settings.BannerlordPath = BasePath.Name;
            settings.Port = DefaultBattleServerPort;

            RuntimeConfigLoadResult configResult = TryLoadFromRuntimeConfig(settings);
            switch (configResult)
            {
                case RuntimeConfigLoadResult.Loaded:
                    settings.SourceDescription = "module-runtime-config";
                    ApplyBattleLinkConfigGate(settings);
                    return settings;
                default:
                    settings.DedicatedServerPath = "";
                    settings.BattleServerEnabled = false;
                    settings.SourceDescription = configResult switch
                    {
                        RuntimeConfigLoadResult.Empty => "disabled-empty-runtime-config",
                        RuntimeConfigLoadResult.Missing => "disabled-missing-runtime-config",
                        _ => "disabled-invalid-runtime-config"
                    };
                    return settings;
            }
        }

        internal string Describe()
        {
            return "enabled=" + BattleServerEnabled +
                   " port=" + Port +
                   " bannerlord=\"" + BannerlordPath + "\"" +
                   " dedicated=\"" + DedicatedServerPath + "\"" +
                   " source=" + SourceDescription;
        }

        /// <summary>
        /// Checks run in order and the first failure's message is returned. On success, error is an
        /// empty string.
        /// </summary>
        internal bool TryValidateForLaunch(out string? error)
        {
            if (!BattleServerEnabled)
            {
                error = "Battle server hosting is disabled in runtime settings.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(BannerlordPath) || !Directory.Exists(BannerlordPath))
            {
                error = "Bannerlord path not found: " + BannerlordPath;
                return false;
            }

            if (string.IsNullOrWhiteSpace(DedicatedServerPath) || !Directory.Exists(DedicatedServerPath))
            {
                error = "Dedicated server path not found: " + DedicatedServerPath;
                return false;
            }

            string executable = GetDedicatedServerExecutablePath();
            if (!File.Exists(executable))
            {
                error = "DedicatedCustomServer.Starter.exe not found: " + executable;
                return false;
            }

            foreach (string requiredPath in GetRequiredDedicatedServerAssetPaths())
            {
                if (!File.Exists(requiredPath))
                {
                    error = "Required dedicated-server asset missing: " + requiredPath;
                    return false;
                }
            }

            error = "";
            return true;
        }

        internal string GetDedicatedServerExecutablePath()
        {
            return Path.Combine(
                DedicatedServerPath,
                "bin",
                "Win64_Shipping_Server",
                "DedicatedCustomServer.Starter.exe");
        }

        /// <summary>
        /// Five files that must all exist in the dedicated server tree before a launch.
        /// </summary>
        internal string[] GetRequiredDedicatedServerAssetPaths()
        {
            return new[]
            {
                Path.Combine(DedicatedServerPath, "Modules", "BattleLinkServer", "SubModule.xml"),
                Path.Combine(DedicatedServerPath, "Modules", "BattleLinkServer", "bin", "Win64_Shipping_Server", "BattleLinkServer.dll"),
                Path.Combine(DedicatedServerPath, "Modules", "BattleLinkServer", "bin", "Win64_Shipping_Server", "BattleLinkCommonSvMp.dll"),
                Path.Combine(DedicatedServerPath, "Modules", "SandBoxCore", "SubModule.xml"),
                Path.Combine(DedicatedServerPath, "Modules", "SandBoxCoreMP", "SubModule.xml"),
            };
        }

        private enum RuntimeConfigLoadResult
        {
            Loaded,
            Missing,
            Empty,
            Invalid
        }

        /// <summary>
        /// Missing and Empty are told apart from Invalid, which covers any exception during the
        /// read or decode and is logged. Loaded is returned once the text is non-blank, even if no
        /// key matched.
        /// </summary>
        private static RuntimeConfigLoadResult TryLoadFromRuntimeConfig(BattleLinkServerRuntimeSettings settings)
        {
            try
            {
                if (!File.Exists(RuntimeConfigPath))
                    return RuntimeConfigLoadResult.Missing;

                string text = File.ReadAllText(RuntimeConfigPath);
                if (string.IsNullOrWhiteSpace(text))
                    return RuntimeConfigLoadResult.Empty;

                string? bannerlordPath = ReadJsonString(text, "BannerlordPath");
                string? dedicatedPath = ReadJsonString(text, "DedicatedServerPath");
                string? enabled = ReadJsonLiteral(text, "BattleServerEnabled");
                string? port = ReadJsonLiteral(text, "BattleServerPort");

                // Regex.Unescape turns JSON escapes into plain characters, so a doubled backslash
                // in the file becomes a single one in the path. The result is then trimmed.
                if (!string.IsNullOrWhiteSpace(bannerlordPath))
                {
                    string decodedPath = DecodeJsonStringLiteral(bannerlordPath!);
                    settings.BannerlordPath = decodedPath!.Trim();
                }

                if (!string.IsNullOrWhiteSpace(dedicatedPath))
                {
                    string decodedPath = DecodeJsonStringLiteral(dedicatedPath!);
                    settings.DedicatedServerPath = decodedPath!.Trim();
                }

                bool parsedEnabled;
                // bool.TryParse accepts true or false in any letter case. Anything else leaves
                // hosting at its default of off.
                if (!string.IsNullOrWhiteSpace(enabled) && bool.TryParse(enabled, out parsedEnabled))
                    settings.BattleServerEnabled = parsedEnabled;

                int parsedPort;
                // A port must parse and be above zero, so 0 or abc keeps 47771.
                if (!string.IsNullOrWhiteSpace(port) && int.TryParse(port, out parsedPort) && parsedPort > 0)
                    settings.Port = parsedPort;

                return RuntimeConfigLoadResult.Loaded;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Info("[BATTLELINK SERVER] Failed to read runtime settings from " + RuntimeConfigPath + ": " + ex.Message);
                return RuntimeConfigLoadResult.Invalid;
            }
        }

        /// <summary>
        /// Read errors are logged and ignored, so whatever BattleLinkEnabled then holds decides.
        /// When it is false, hosting is turned off and the source gets a suffix, e.g.
        /// module-runtime-config-disabled-by-battlelink-config.
        /// </summary>
        private static void ApplyBattleLinkConfigGate(BattleLinkServerRuntimeSettings settings)
        {
            try
            {
                BattleLinkConfig.Load();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Info("[BATTLELINK SERVER] Failed to read BattleLinkConfig gate: " + ex.Message);
            }

            if (BattleLinkConfig.BattleLinkEnabled)
                return;

            settings.BattleServerEnabled = false;
            settings.SourceDescription += "-disabled-by-battlelink-config";
        }

        /// <summary>
        /// Returns the raw text between the quotes after the first "key": match, still escaped, or
        /// null when the key is absent.
        /// </summary>
        private static string? ReadJsonString(string text, string key)
        {
            var match = Regex.Match(
                text,
                "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]*)\"");
            if (!match.Success)
                return null;

            return match.Groups[1].Value;
        }

        private static string DecodeJsonStringLiteral(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            return Regex.Unescape(value);
        }

        /// <summary>
        /// Captures up to the next comma, line break or closing brace, then trims spaces and
        /// quotes. "BattleServerPort": 47771, gives 47771, and a quoted "true" gives true.
        /// </summary>
        private static string? ReadJsonLiteral(string text, string key)
        {
            var match = Regex.Match(
                text,
                "\"" + Regex.Escape(key) + "\"\\s*:\\s*([^,\\r\\n}]+)");
            if (!match.Success)
                return null;

            return match.Groups[1].Value.Trim().Trim('"');
        }
    }
}
