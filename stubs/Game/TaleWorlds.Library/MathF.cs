// Stand-in for the game's API: float maths helpers.
namespace TaleWorlds.Library
{
    public static class MathF
    {
        public const float PI = (float)System.Math.PI;

        public static float Abs(float value) => System.Math.Abs(value);
        public static int Abs(int value) => System.Math.Abs(value);
        public static float Clamp(float value, float min, float max) => System.Math.Clamp(value, min, max);
        public static int Clamp(int value, int min, int max) => System.Math.Clamp(value, min, max);
        public static float Cos(float value) => (float)System.Math.Cos(value);
        public static float Sin(float value) => (float)System.Math.Sin(value);
        public static float Sqrt(float value) => (float)System.Math.Sqrt(value);
        public static float Lerp(float valueFrom, float valueTo, float amount, float minimumDifference = 1e-5f) => System.Math.Abs(valueTo - valueFrom) < minimumDifference ? valueTo : valueFrom + (valueTo - valueFrom) * amount;
        public static float Max(float a, float b) => System.Math.Max(a, b);
        public static int Max(int a, int b) => System.Math.Max(a, b);
        public static float Min(float a, float b) => System.Math.Min(a, b);
        public static int Min(int a, int b) => System.Math.Min(a, b);
        public static int Round(float value) => (int)System.Math.Round(value);
    }
}
