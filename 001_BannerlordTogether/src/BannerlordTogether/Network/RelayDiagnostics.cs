using Diagnostics;

namespace BannerlordTogether.Network
{
    /// <summary>Diagnostics the relay connect paths write.</summary>
    internal static class RelayDiagnostics
    {
        /// <summary>
        /// Written as a relay connect starts: a join this role still had under way is given up, as
        /// its connection handle is replaced by the new one.
        /// </summary>
        internal static void AbortJoin(string role)
        {
            DiagnosticLog2.Log($"[STEAM RELAY] JoinAbort role={role} reason=new-relay-connect");
        }
    }
}
