using System;
using System.Collections.Generic;

namespace BannerlordTogether.Diagnostics
{
    internal sealed class LogEventDeduper
    {
        private readonly HashSet<string> _recordedEvents =
            new HashSet<string>(StringComparer.Ordinal);

        internal bool TryRecordEvent(string source, uint battleId, string eventName)
        {
            // Battle id 0 and empty event names are never recorded, so these always give false and
            // are never deduplicated.
            if (battleId == 0u || string.IsNullOrEmpty(eventName))
            {
                return false;
            }

            // The key is source|battleId|event, so the same event in another battle or from
            // another source is recorded separately.
            return _recordedEvents.Add(string.Format("{0}|{1}|{2}", source ?? "unknown", battleId, eventName));
        }

        internal static string ResolveRoleName(bool isHost, bool isClient, bool isSpectator)
        {
            // Host outranks spectator and spectator outranks client when several flags are set.
            if (isHost)
            {
                return "host";
            }

            if (isSpectator)
            {
                return "spectator";
            }

            if (isClient)
            {
                return "client";
            }

            return "inactive";
        }
    }
}
