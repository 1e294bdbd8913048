// Stand-in for the game's API: extra lines a module adds to a crash report. No crash report is written.
using System;
using TaleWorlds.Library;

namespace TaleWorlds.Engine.CrashInformationCollector
{
    public class CrashInformation
    {
        public CrashInformation(string id, MBReadOnlyList<ValueTuple<string, string>> lines)
        {
            Id = id;
            Lines = lines;
        }

        public string Id { get; }
        public MBReadOnlyList<ValueTuple<string, string>> Lines { get; }
    }

    /// <summary>Marks a static method that returns a CrashInformation for the crash report.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CrashInformationProvider : Attribute
    {
    }
}
