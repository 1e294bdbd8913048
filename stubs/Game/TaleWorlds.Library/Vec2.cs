// Stand-in for the game's API: a 2D vector with the arithmetic the modules use.
namespace TaleWorlds.Library
{
    public struct Vec2
    {
        public float x;
        public float y;

        public static readonly Vec2 Zero = new Vec2(0f, 0f);
        public static readonly Vec2 Forward = new Vec2(0f, 1f);
        public static readonly Vec2 Invalid = new Vec2(float.NaN, float.NaN);

        public Vec2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public Vec2(Vec2 other)
        {
            x = other.x;
            y = other.y;
        }

        public float X => x;
        public float Y => y;
        public float Length => MathF.Sqrt(x * x + y * y);
        public float LengthSquared => x * x + y * y;

        public float Distance(Vec2 v) => (this - v).Length;
        public float DistanceSquared(Vec2 v) => (this - v).LengthSquared;

        public static float DistanceSquared(Vec2 a, Vec2 b) => (a - b).LengthSquared;
        public static float DotProduct(Vec2 a, Vec2 b) => a.x * b.x + a.y * b.y;

        public static Vec2 FromRotation(float rotation) => new Vec2(-(float)System.Math.Sin(rotation), (float)System.Math.Cos(rotation));

        public float Normalize()
        {
            float length = Length;
            if (length > 1e-5f)
            {
                x /= length;
                y /= length;
            }
            else
            {
                x = 0f;
                y = 1f;
            }
            return length;
        }

        public Vec2 Normalized()
        {
            Vec2 copy = this;
            copy.Normalize();
            return copy;
        }

        public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.x + b.x, a.y + b.y);
        public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.x - b.x, a.y - b.y);
        public static Vec2 operator -(Vec2 v) => new Vec2(-v.x, -v.y);
        public static Vec2 operator *(Vec2 v, float f) => new Vec2(v.x * f, v.y * f);
        public static Vec2 operator *(float f, Vec2 v) => new Vec2(v.x * f, v.y * f);
        public static Vec2 operator /(Vec2 v, float f) => new Vec2(v.x / f, v.y / f);
        public static bool operator ==(Vec2 a, Vec2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vec2 a, Vec2 b) => !(a == b);

        public override bool Equals(object obj) => obj is Vec2 v && this == v;
        public override int GetHashCode() => System.HashCode.Combine(x, y);
        public override string ToString() => "(" + x + ", " + y + ")";
    }
}
