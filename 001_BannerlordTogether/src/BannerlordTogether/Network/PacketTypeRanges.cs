/*
 * Decides which packet type bytes belong to the single-player native battle and hideout group. It
 * accepts the inclusive range 190..220, a fixed set of extra byte values, and seven hideout
 * PacketType members. For example, 205 returns true. 221 returns false unless one of the listed
 * hideout types has that value.
 */
#nullable disable
using LiteNetLib.Utils;

namespace BannerlordTogether.Network
{
    /// <summary>Byte-range and packet-type helpers.</summary>
    public static class PacketTypeRanges
    {
        public const byte SpNativeBattleMin = 190;
        public const byte SpNativeBattleMax = 220;

        public static bool IsSpNativeBattlePacket(byte typeByte)
        {
            // The range check, the literal bytes and the enum casts are joined by OR, so a byte
            // matching any single test is accepted.
            return typeByte is >= SpNativeBattleMin and <= SpNativeBattleMax
                || typeByte == 222
                || typeByte == 223
                || typeByte == 235
                || typeByte == 236
                || typeByte == 238
                || typeByte == 237
                || typeByte == 244
                || typeByte == 245
                || typeByte == 246
                || typeByte == 249
                || typeByte == (byte)Network.PacketType.HideoutStageSync
                || typeByte == (byte)Network.PacketType.HideoutCoopMenuPresence
                || typeByte == (byte)Network.PacketType.HideoutCoopAssaultRequest
                || typeByte == (byte)Network.PacketType.HideoutCoopStartTroopSelection
                || typeByte == (byte)Network.PacketType.HideoutCoopReady
                || typeByte == (byte)Network.PacketType.HideoutCoopBossBattleSync
                || typeByte == (byte)Network.PacketType.HideoutStealthReinforcementCall;
        }
    }
}
