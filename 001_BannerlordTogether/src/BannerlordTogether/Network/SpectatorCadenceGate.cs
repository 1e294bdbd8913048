using System.Collections.Generic;

namespace BannerlordTogether.Network
{
    /// <summary>
    /// Tracks per-PacketType rolling counters so a spectator peer can receive a half-rate
    /// stream of a high-volume packet instead of every host frame.
    /// </summary>
    public sealed class SpectatorCadenceGate
    {
        private readonly Dictionary<PacketType, uint> _counters = new Dictionary<PacketType, uint>();

        /// <summary>
        /// Returns true when the packet of this type should be forwarded to the spectator
        /// under the supplied cadence. <see cref="HostToSpectatorCadence.Skip"/> always
        /// returns false. First occurrence of any half-rate type always passes.
        /// </summary>
        public bool ShouldForward(PacketType type, HostToSpectatorCadence cadence)
        {
            // Only HalfRate touches the counter. Immediate always forwards, and Skip or any other
            // value always drops without counting.
            switch (cadence)
            {
                case HostToSpectatorCadence.Immediate:
                    return true;
                case HostToSpectatorCadence.HalfRate:
                    // Each packet type keeps its own counter, so alternation for one type does not
                    // affect another.
                    _counters.TryGetValue(type, out uint n);
                    n = n + 1;
                    _counters[type] = n;
                    // This passes the 1st, 3rd, 5th... occurrence. After wraparound uint.MaxValue
                    // (odd) passes and 0 does not, so the alternation continues unbroken.
                    return n % 2 == 1;
                default:
                    return false;
            }
        }
    }
}
