/*
 * Immutable record of one save-health problem: its severity, a reason code, the affected party or
 * settlement id, and free-text detail. It is read through accessor methods.
 */
using TaleWorlds.CampaignSystem.Party;

namespace BannerlordTogether.Diagnostics
{
    internal readonly struct HealthFinding
    {
        private readonly HealthSeverity severity;
        private readonly string reason;
        private readonly string partyId;
        private readonly string detail;

        public HealthFinding(HealthSeverity severity, string reason, string partyId, string detail)
        {
            this.severity = severity;
            // Null strings are stored as "", so the accessors never return null.
            this.reason = reason ?? "";
            this.partyId = partyId ?? "";
            this.detail = detail ?? "";
        }

        public HealthSeverity Severity()
        {
            return severity;
        }

        public string Reason()
        {
            return reason;
        }

        public string PartyId()
        {
            return partyId;
        }

        public string Detail()
        {
            return detail;
        }
    }
}
