// Stand-in for the game's API: network messages with the packet writes and reads their OnWrite and
// OnRead call. Values are packed into a bit buffer within each compression's range and read back in
// the same order.
using System;
using System.Collections.Generic;
using System.Text;

namespace TaleWorlds.MountAndBlade.Network.Messages
{
    public enum MultiplayerMessageFilter
    {
        None,
        Mission,
        MissionDetailed    }

    public enum GameNetworkMessageSendType
    {
        FromServer,
        DebugFromServer
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class DefineGameNetworkMessageTypeForMod : Attribute
    {
        public GameNetworkMessageSendType SendType { get; }

        public DefineGameNetworkMessageTypeForMod(GameNetworkMessageSendType sendType)
        {
            SendType = sendType;
        }
    }

    public static class CompressionInfo
    {
        public class Integer
        {
            public readonly int MinimumValue;
            public readonly int MaximumValue;
            public readonly int NumberOfBits;

            public Integer(int minimumValue, int numberOfBits)
            {
                MinimumValue = minimumValue;
                NumberOfBits = numberOfBits;
                MaximumValue = numberOfBits >= 31 ? int.MaxValue : minimumValue + (1 << numberOfBits) - 1;
            }

            public Integer(int minimumValue, int maximumValue, bool maximumValueGiven)
            {
                MinimumValue = minimumValue;
                MaximumValue = maximumValue;
                NumberOfBits = BitsFor((ulong)((long)maximumValue - minimumValue));
            }
        }

        public class UnsignedInteger
        {
            public readonly uint MinimumValue;
            public readonly uint MaximumValue;
            public readonly int NumberOfBits;

            public UnsignedInteger(uint minimumValue, int numberOfBits)
            {
                MinimumValue = minimumValue;
                NumberOfBits = numberOfBits;
                MaximumValue = numberOfBits >= 32 ? uint.MaxValue : (uint)(minimumValue + (1UL << numberOfBits) - 1);
            }
        }

        public class Float
        {
            public readonly float MinimumValue;
            public readonly float MaximumValue;
            public readonly int NumberOfBits;

            public Float(float minimumValue, float maximumValue, int numberOfBits)
            {
                MinimumValue = minimumValue;
                MaximumValue = maximumValue;
                NumberOfBits = numberOfBits;
            }
        }

        internal static int BitsFor(ulong range)
        {
            var bits = 0;
            while (range > 0)
            {
                bits++;
                range >>= 1;
            }
            return Math.Max(bits, 1);
        }
    }

    public static class CompressionBasic
    {
        public static readonly CompressionInfo.UnsignedInteger GUIDCompressionInfo = new CompressionInfo.UnsignedInteger(0u, 32);
        public static readonly CompressionInfo.Integer StringLengthCompressionInfo = new CompressionInfo.Integer(0, 16);
    }

    public abstract class GameNetworkMessage
    {
        [ThreadStatic] private static List<bool> _bits;
        [ThreadStatic] private static int _readPosition;

        protected abstract void OnWrite();
        protected abstract bool OnRead();
        protected abstract MultiplayerMessageFilter OnGetLogFilter();
        protected abstract string OnGetLogFormat();

        /// <summary>Writes the message into a new packet and returns its bytes.</summary>
        public byte[] Write()
        {
            _bits = new List<bool>();
            OnWrite();
            var bytes = new byte[(_bits.Count + 7) / 8];
            for (var i = 0; i < _bits.Count; i++)
            {
                if (_bits[i]) bytes[i / 8] |= (byte)(1 << (i % 8));
            }
            return bytes;
        }

        /// <summary>Reads the message's fields back from a packet that Write made.</summary>
        public bool Read(byte[] packet)
        {
            _bits = new List<bool>(packet.Length * 8);
            for (var i = 0; i < packet.Length * 8; i++) _bits.Add((packet[i / 8] & (1 << (i % 8))) != 0);
            _readPosition = 0;
            return OnRead();
        }

        private static void WriteBits(ulong value, int count)
        {
            for (var i = 0; i < count; i++) _bits.Add(((value >> i) & 1) != 0);
        }

        private static ulong ReadBits(int count, ref bool bufferReadValid)
        {
            if (_readPosition + count > _bits.Count)
            {
                bufferReadValid = false;
                _readPosition = _bits.Count;
                return 0;
            }
            ulong value = 0;
            for (var i = 0; i < count; i++)
            {
                if (_bits[_readPosition++]) value |= 1UL << i;
            }
            return value;
        }

        protected static void WriteIntToPacket(int value, CompressionInfo.Integer compressionInfo)
        {
            var clamped = Math.Clamp(value, compressionInfo.MinimumValue, compressionInfo.MaximumValue);
            WriteBits((ulong)((long)clamped - compressionInfo.MinimumValue), compressionInfo.NumberOfBits);
        }

        protected static int ReadIntFromPacket(CompressionInfo.Integer compressionInfo, ref bool bufferReadValid)
        {
            var value = (long)ReadBits(compressionInfo.NumberOfBits, ref bufferReadValid) + compressionInfo.MinimumValue;
            if (value > compressionInfo.MaximumValue) bufferReadValid = false;
            return (int)value;
        }

        protected static void WriteUintToPacket(uint value, CompressionInfo.UnsignedInteger compressionInfo)
        {
            var clamped = Math.Clamp(value, compressionInfo.MinimumValue, compressionInfo.MaximumValue);
            WriteBits(clamped - compressionInfo.MinimumValue, compressionInfo.NumberOfBits);
        }

        protected static uint ReadUintFromPacket(CompressionInfo.UnsignedInteger compressionInfo, ref bool bufferReadValid)
        {
            return (uint)(ReadBits(compressionInfo.NumberOfBits, ref bufferReadValid) + compressionInfo.MinimumValue);
        }

        protected static void WriteFloatToPacket(float value, CompressionInfo.Float compressionInfo)
        {
            var steps = (1UL << compressionInfo.NumberOfBits) - 1;
            var range = compressionInfo.MaximumValue - compressionInfo.MinimumValue;
            var t = range <= 0f ? 0f : Math.Clamp((value - compressionInfo.MinimumValue) / range, 0f, 1f);
            WriteBits((ulong)Math.Round(t * steps), compressionInfo.NumberOfBits);
        }

        protected static float ReadFloatFromPacket(CompressionInfo.Float compressionInfo, ref bool bufferReadValid)
        {
            var steps = (1UL << compressionInfo.NumberOfBits) - 1;
            var q = ReadBits(compressionInfo.NumberOfBits, ref bufferReadValid);
            return compressionInfo.MinimumValue + (compressionInfo.MaximumValue - compressionInfo.MinimumValue) * q / steps;
        }

        protected static void WriteBoolToPacket(bool value)
        {
            WriteBits(value ? 1UL : 0UL, 1);
        }

        protected static bool ReadBoolFromPacket(ref bool bufferReadValid)
        {
            return ReadBits(1, ref bufferReadValid) == 1;
        }

        protected static void WriteStringToPacket(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? "");
            WriteIntToPacket(bytes.Length, CompressionBasic.StringLengthCompressionInfo);
            foreach (var b in bytes) WriteBits(b, 8);
        }

        protected static string ReadStringFromPacket(ref bool bufferReadValid)
        {
            var length = ReadIntFromPacket(CompressionBasic.StringLengthCompressionInfo, ref bufferReadValid);
            var bytes = new byte[length];
            for (var i = 0; i < length && bufferReadValid; i++) bytes[i] = (byte)ReadBits(8, ref bufferReadValid);
            return bufferReadValid ? Encoding.UTF8.GetString(bytes) : "";
        }
    }
}
