/*
 * Immutable summary of one scan: the scanned-party count and findings given to the constructor,
 * plus hard and soft counts and an overall severity that are all derived once at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BannerlordTogether.Diagnostics
{
    internal sealed class SaveHealthReport
    {
        private readonly int scannedParties;
        private readonly IReadOnlyList<HealthFinding> findings;
        private readonly int hardCount;
        private readonly int softCount;
        private readonly HealthSeverity severity;

        internal SaveHealthReport(int scannedParties, IReadOnlyList<HealthFinding> findings)
        {
            this.scannedParties = scannedParties;
            this.findings = findings;
            // Eu findings are counted as hard and EU findings as soft; findings must not be null
            // because LINQ Count throws on a null source.
            hardCount = findings.Count(a => a.Severity() == HealthSeverity.Eu);
            softCount = findings.Count(a => a.Severity() == HealthSeverity.EU);
            // Any Eu finding makes the report Eu, otherwise any EU finding makes it EU, otherwise
            // it is Et. IsSafe below returns true only for Et.
            severity = HardCount() > 0 ? HealthSeverity.Eu : SoftCount() > 0 ? HealthSeverity.EU : HealthSeverity.Et;
        }

        public int ScannedParties()
        {
            return scannedParties;
        }

        public IReadOnlyList<HealthFinding> Findings()
        {
            return findings;
        }

        public int HardCount()
        {
            return hardCount;
        }

        public int SoftCount()
        {
            return softCount;
        }

        public HealthSeverity Severity()
        {
            return severity;
        }

        public bool IsSafe()
        {
            return Severity() == HealthSeverity.Et;
        }
    }
}
