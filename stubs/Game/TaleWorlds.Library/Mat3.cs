// Stand-in for the game's API: a rotation matrix given by its side, forward and up vectors.
namespace TaleWorlds.Library
{
    public struct Mat3
    {
        public Vec3 s;
        public Vec3 f;
        public Vec3 u;

        public static Mat3 Identity => new Mat3(Vec3.Side, Vec3.Forward, Vec3.Up);

        public Mat3(Vec3 s, Vec3 f, Vec3 u)
        {
            this.s = s;
            this.f = f;
            this.u = u;
        }

        public void Orthonormalize()
        {
            f.Normalize();
            s = Vec3.CrossProduct(f, u);
            s.Normalize();
            u = Vec3.CrossProduct(s, f);
            u.Normalize();
        }

        public void RotateAboutUp(float radians)
        {
            float cos = MathF.Cos(radians);
            float sin = MathF.Sin(radians);
            Vec3 newS = s * cos + f * sin;
            Vec3 newF = f * cos - s * sin;
            s = newS;
            f = newF;
        }

        public Vec3 TransformToParent(Vec3 v) => s * v.x + f * v.y + u * v.z;
        public Vec3 TransformToLocal(Vec3 v) => new Vec3(Vec3.DotProduct(s, v), Vec3.DotProduct(f, v), Vec3.DotProduct(u, v));
    }
}
