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
    }
}
