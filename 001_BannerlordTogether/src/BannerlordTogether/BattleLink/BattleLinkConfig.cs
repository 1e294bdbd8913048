using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace BannerlordTogether.BattleLink
{
    using Diagnostics = global::Diagnostics;

    /// <summary>
    /// Parses BattleLinkConfig.json and BattleLinkServerInfo.json.
    /// The path is resolved from BattleLinkBehavior.BattleFolder unless an
    /// override folder was passed to Load(folder).
    /// </summary>
    public static class BattleLinkConfig
    {
        /// <summary>
        /// Override path set by Load(folder). When non-empty, ConfigPath/ServerInfoPath
        /// use this directory instead of BattleLinkBehavior.BattleFolder.
        /// </summary>
        private static string _overrideFolder = "";

        private static string ConfigPath =>
            Path.Combine(
                string.IsNullOrEmpty(_overrideFolder) ? BattleLinkBehavior.BattleFolder : _overrideFolder,
                "BattleLinkConfig.json");

        private static string ServerInfoPath =>
            Path.Combine(
                string.IsNullOrEmpty(_overrideFolder) ? BattleLinkBehavior.BattleFolder : _overrideFolder,
                "BattleLinkServerInfo.json");

        public static string ServerAddress { get; private set; } = "127.0.0.1";
        public static int ServerPort { get; private set; } = 9999;
        public static string ServerName { get; private set; } = "BattleLinkServer";
        public static bool BattleLinkEnabled { get; private set; } = false;

        /// <summary>
        /// Loads config from a specific folder path.
        /// </summary>
        public static void Load(string folder)
        {
            // The folder stays set for every later parameterless Load; passing null or empty goes
            // back to BattleLinkBehavior.BattleFolder.
            _overrideFolder = folder;
            Load();
        }

        public static void Load()
        {
            // Defaults are restored first so a second Load never keeps values from an earlier file
            // when a field is now missing.
            ResetDefaults();

            try
            {
                if (!File.Exists(ConfigPath))
                {
                    // Linking stays off because BattleLinkEnabled keeps its default of false.
                    Diagnostics.DiagnosticLog.Log($"[BATTLELINK CONFIG] Missing config at {ConfigPath}; BattleLink disabled.");
                    return;
                }

                var json = File.ReadAllText(ConfigPath);
                if (string.IsNullOrWhiteSpace(json))
                {
                    Diagnostics.DiagnosticLog.Log($"[BATTLELINK CONFIG] Empty config at {ConfigPath}; BattleLink disabled.");
                    return;
                }

                // Fields are pulled by regex, not a JSON parser, so the first match anywhere in
                // the text wins, including one inside a string value or a nested object, and a key
                // with a wrong type is just skipped.
                var enabledMatch = Regex.Match(json, "\"BattleLinkEnabled\"\\s*:\\s*(true|false)", RegexOptions.IgnoreCase);
                var addressMatch = Regex.Match(json, "\"ServerAddress\"\\s*:\\s*\"([^\"]+)\"");
                // The pattern is digits only, so a negative port never matches; a value past int
                // range fails TryParse and the default 9999 stays. No range check against 65535 is
                // made here.
                var portMatch = Regex.Match(json, "\"ServerPort\"\\s*:\\s*(\\d+)");

                if (enabledMatch.Success && bool.TryParse(enabledMatch.Groups[1].Value, out var enabled))
                    BattleLinkEnabled = enabled;
                if (addressMatch.Success)
                    ServerAddress = addressMatch.Groups[1].Value.Trim();
                if (portMatch.Success && int.TryParse(portMatch.Groups[1].Value, out var port))
                    ServerPort = port;

                var maxAgentsMatch = Regex.Match(json, "\"MaxBattleAgents\"\\s*:\\s*(\\d+)");
                // Zero is rejected so a missing or bad value never leaves the guest limit at
                // nothing; the default 500 stays.
                if (maxAgentsMatch.Success && int.TryParse(maxAgentsMatch.Groups[1].Value, out var maxAgents) && maxAgents > 0)
                    MaxBattleAgents = maxAgents;

                // Multiplicador de XP de las batallas en vivo.
                var liveXpMatch = Regex.Match(json, "\"LiveBattleXpMultiplier\"\\s*:\\s*([0-9]*\\.?[0-9]+)");
                // Only digits with at most one dot reach TryParse, so a sign, exponent or comma
                // never matches; "1.5" gives 1.5, and 0 is accepted, which turns live battle XP
                // off.
                if (liveXpMatch.Success && float.TryParse(liveXpMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var liveXp) && liveXp >= 0)
                    LiveBattleXpMultiplier = liveXp;

                // The server info file is optional and only supplies the name; when missing, the
                // default name stays.
                if (File.Exists(ServerInfoPath))
                {
                    var serverJson = File.ReadAllText(ServerInfoPath);
                    var nameMatch = Regex.Match(serverJson, "\"ServerName\"\\s*:\\s*\"([^\"]+)\"");
                    if (nameMatch.Success && !string.IsNullOrWhiteSpace(nameMatch.Groups[1].Value))
                        ServerName = nameMatch.Groups[1].Value.Trim();
                }

                Diagnostics.DiagnosticLog.Log($"[BATTLELINK CONFIG] Loaded: enabled={BattleLinkEnabled} port={ServerPort} name={ServerName} MaxBattleAgents={MaxBattleAgents} LiveBattleXpMultiplier={LiveBattleXpMultiplier}");
            }
            catch (Exception ex)
            {
                // A read or parse failure can come after some fields were already set, so
                // everything is reset to keep the result all-or-nothing.
                ResetDefaults();
                Diagnostics.DiagnosticLog.Log($"[BATTLELINK CONFIG] Load failed: {ex.Message} — BattleLink disabled");
            }
        }

        private static void ResetDefaults()
        {
            ServerAddress = "127.0.0.1";
            ServerPort = 9999;
            ServerName = "BattleLinkServer";
            BattleLinkEnabled = false;
            MaxBattleAgents = 500;
            LiveBattleXpMultiplier = 1f;
        }

        /// <summary>
        /// Multiplicador de XP que se aplica SOLO a las batallas en vivo (modo
        /// BattleLink). Configurable con el campo opcional "LiveBattleXpMultiplier"
        /// de BattleLinkConfig.json. Defecto 1.0 (sin cambio) si falta o no es valido.
        /// </summary>
        public static float LiveBattleXpMultiplier { get; private set; } = 1f;

        /// <summary>
        /// Máximo de huéspedes (agentes de otras sesiones) que pueden aparecer a la vez
        /// en esta sesión de batalla cooperativa. Optativo en BattleLinkConfig.json
        /// ("MaxBattleAgents"). Por defecto 500.
        /// </summary>
        public static int MaxBattleAgents { get; private set; } = 500;
    }
}
