// Stand-in for the game's API: a position with its rotation.
namespace TaleWorlds.Library
{
    public struct MatrixFrame
    {
        public Mat3 rotation;
        public Vec3 origin;

        public static MatrixFrame Identity => new MatrixFrame(Mat3.Identity, Vec3.Zero);

        public MatrixFrame(Mat3 rotation, Vec3 origin)
        {
            this.rotation = rotation;
            this.origin = origin;
        }
    }
}
