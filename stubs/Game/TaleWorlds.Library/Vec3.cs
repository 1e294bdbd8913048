// Stand-in for the game's API: a 3D vector with the arithmetic the modules use.
namespace TaleWorlds.Library
{
    public struct Vec3
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public static readonly Vec3 Zero = new Vec3(0f, 0f, 0f);
        public static readonly Vec3 Side = new Vec3(1f, 0f, 0f);
        public static readonly Vec3 Forward = new Vec3(0f, 1f, 0f);
        public static readonly Vec3 Up = new Vec3(0f, 0f, 1f);

        public Vec3(float x = 0f, float y = 0f, float z = 0f, float w = -1f)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public Vec2 AsVec2 => new Vec2(x, y);
        public float Length => MathF.Sqrt(x * x + y * y + z * z);
        public float LengthSquared => x * x + y * y + z * z;

        public float Distance(Vec3 v) => (this - v).Length;
        public float DistanceSquared(Vec3 v) => (this - v).LengthSquared;

        public static float DotProduct(Vec3 a, Vec3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vec3 CrossProduct(Vec3 a, Vec3 b) => new Vec3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public float Normalize()
        {
            float length = Length;
            if (length > 1e-5f)
            {
                x /= length;
                y /= length;
                z /= length;
            }
            else
            {
                x = 0f;
                y = 1f;
                z = 0f;
            }
            return length;
        }

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vec3 operator -(Vec3 v) => new Vec3(-v.x, -v.y, -v.z);
        public static Vec3 operator *(Vec3 v, float f) => new Vec3(v.x * f, v.y * f, v.z * f);
        public static Vec3 operator *(float f, Vec3 v) => new Vec3(v.x * f, v.y * f, v.z * f);
        public static Vec3 operator /(Vec3 v, float f) => new Vec3(v.x / f, v.y / f, v.z / f);
        public static bool operator ==(Vec3 a, Vec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vec3 a, Vec3 b) => !(a == b);

        public override bool Equals(object obj) => obj is Vec3 v && this == v;
        public override int GetHashCode() => System.HashCode.Combine(x, y, z);
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }
}
