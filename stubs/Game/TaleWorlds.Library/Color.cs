// Stand-in for the game's API: an RGBA colour and the named colours the modules use.
using System.Globalization;

namespace TaleWorlds.Library
{
    public struct Color
    {
        public float Red;
        public float Green;
        public float Blue;
        public float Alpha;

        public static readonly Color White = new Color(1f, 1f, 1f, 1f);

        public Color(float red, float green, float blue, float alpha = 1f)
        {
            Red = red;
            Green = green;
            Blue = blue;
            Alpha = alpha;
        }

        /// <summary>Reads a colour packed as 0xAARRGGBB.</summary>
        public static Color FromUint(uint color)
        {
            return new Color(
                ((color >> 16) & 0xFF) / 255f,
                ((color >> 8) & 0xFF) / 255f,
                (color & 0xFF) / 255f,
                ((color >> 24) & 0xFF) / 255f);
        }

        /// <summary>Packs the colour as 0xAARRGGBB.</summary>
        public uint ToUnsignedInteger()
        {
            return ((uint)(Alpha * 255f + 0.5f) << 24) | ((uint)(Red * 255f + 0.5f) << 16) | ((uint)(Green * 255f + 0.5f) << 8) | (uint)(Blue * 255f + 0.5f);
        }

        /// <summary>Reads "#RRGGBB" or "#RRGGBBAA".</summary>
        public static Color ConvertStringToColor(string color)
        {
            string hex = (color ?? "").TrimStart('#');
            if (hex.Length != 6 && hex.Length != 8)
            {
                return White;
            }
            float Part(int index) => int.Parse(hex.Substring(index, 2), NumberStyles.HexNumber) / 255f;
            return new Color(Part(0), Part(2), Part(4), hex.Length == 8 ? Part(6) : 1f);
        }

        public static bool operator ==(Color a, Color b) => a.Red == b.Red && a.Green == b.Green && a.Blue == b.Blue && a.Alpha == b.Alpha;
        public static bool operator !=(Color a, Color b) => !(a == b);

        public override bool Equals(object obj) => obj is Color c && this == c;
        public override int GetHashCode() => System.HashCode.Combine(Red, Green, Blue, Alpha);
        public override string ToString() => "(" + Red + ", " + Green + ", " + Blue + ", " + Alpha + ")";
    }

    public static class Colors
    {
        public static readonly Color Red = new Color(1f, 0f, 0f, 1f);
        public static readonly Color Green = new Color(0f, 1f, 0f, 1f);
        public static readonly Color Cyan = new Color(0f, 1f, 1f, 1f);
        public static readonly Color Yellow = new Color(1f, 1f, 0f, 1f);
    }
}
