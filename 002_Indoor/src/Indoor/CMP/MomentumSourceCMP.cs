/*
 * Builds an IndoorMomentumSource from a box zone and a target mean velocity. It is wrapped so the
 * Indoor Case component's Sources input sorts it into momentum sources. The zone is reduced to a
 * world-aligned Aabb through IndoorSourceUtil, so a rotated box covers its full axis-aligned
 * bounds.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using MetaFOAM;
using Rhino.Geometry;
using GUI;
using System;
using System.IO;

namespace Indoor.CMP
{
    /// <summary>
    /// 室内动量源 — 把一个 Box 区域定义为体动量源(固定平均速度，风机/射流)。
    /// </summary>
    public class MomentumSourceCMP : GH_Component
    {
        public MomentumSourceCMP()
            : base("Momentum Source", "Momentum", "A fan/jet momentum source (mean velocity) box for an indoor ventilation case.", "GalreDor", "09 | Indoor")
        {
        }

        public override Guid ComponentGuid => new Guid("2A1B3C4D-5E6F-4071-8213-4455667788AA");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // Shared icon by display name first, then an embedded resource, else null.
                System.Drawing.Bitmap icon = GalreDorIcons.For(Name);
                if (icon != null) return icon;
                byte[] bytes = Properties.Resources.Eddy_Indoor__Indoor_MomentumSink;
                if (bytes == null) return null;
                using (var ms = new MemoryStream(bytes))
                    return new System.Drawing.Bitmap(ms);
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBoxParameter("Zone", "Z", "Box zone occupied by the source.", GH_ParamAccess.item);
            // The default (0,0,1) drives air upward at 1 m/s.
            pManager.AddVectorParameter("Mean Velocity", "U", "Target mean velocity in the zone (m/s).", GH_ParamAccess.item,
                new Vector3d(0, 0, 1));
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Source", "S", "Momentum source for the Indoor Case component.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            Box zone = Box.Unset;
            // A missing input or an invalid box ends with an error and no output.
            if (!da.GetData(0, ref zone) || !zone.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "A valid Zone box is required.");
                return;
            }
            Vector3d u = new Vector3d(0, 0, 1);
            da.GetData(1, ref u);

            // Velocity is passed as an X, Y, Z array. A box from (0,0,0) to (1,1,2) becomes an
            // Aabb with min (0,0,0) and max (1,1,2).
            var src = new IndoorMomentumSource(
                IndoorSourceUtil.ToAabb(zone),
                new double[] { u.X, u.Y, u.Z });

            da.SetData(0, new GH_ObjectWrapper(src));
        }
    }
}
