/*
 * Holds an array of notable ids, empty rather than null by default.
 */
using System;

namespace BannerlordTogether.Packets
{
    public class QuestAvailabilitySnapshot
    {
        public string[] AvailableNotableIds { get; set; } = Array.Empty<string>();
    }
}
