/*
 * Converts a Grasshopper box to the world-aligned Aabb that source components pass on.
 */
using Rhino.Geometry;
using MetaFOAM;

namespace Indoor.CMP
{
    /// <summary>源组件共用的小工具。</summary>
    internal static class IndoorSourceUtil
    {
        public static Aabb ToAabb(Box zone)
        {
            // A rotated box becomes its world-axis bounds, which can enclose more volume than the
            // box.
            BoundingBox bb = zone.BoundingBox;
            return new Aabb(
                new Vec3(bb.Min.X, bb.Min.Y, bb.Min.Z),
                new Vec3(bb.Max.X, bb.Max.Y, bb.Max.Z));
        }
    }
}
