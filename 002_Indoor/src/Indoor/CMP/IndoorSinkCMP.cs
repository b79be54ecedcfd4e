/*
 * Turns a box and per-axis Darcy and Forchheimer coefficients into an IndoorMomentumSink, wrapped
 * for the Indoor Case component's Sinks list. The box is passed as given, without conversion to an
 * Aabb. The two vectors are split into X, Y, Z arrays.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GUI;
using System;
using System.IO;

namespace Indoor.CMP
{
    /// <summary>
    /// 室内多孔介质 / 汇 — 把一个 Box 区域定义为 Darcy-Forchheimer 动量汇
    /// （过滤网/格栅）。
    /// </summary>
    public class IndoorSinkCMP : GH_Component
    {
        public IndoorSinkCMP()
            : base("Indoor Sink", "Sink", "A Darcy-Forchheimer momentum sink (filter/screen) box for an indoor ventilation case.", "GalreDor", "09 | Indoor")
        {
        }

        public override Guid ComponentGuid => new Guid("0284D99E-D843-4B14-B510-77F6095CED4D");
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // Shared icon by display name first, then the embedded indoor_sink resource, else
                // null.
                System.Drawing.Bitmap icon = GalreDorIcons.For(Name);
                if (icon != null) return icon;
                byte[] bytes = Properties.Resources.indoor_sink;
                if (bytes == null) return null;
                using (var ms = new MemoryStream(bytes))
                    return new System.Drawing.Bitmap(ms);
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBoxParameter("Zone", "Z", "Box zone occupied by the sink.", GH_ParamAccess.item);
            // The defaults, d of zero and f of 20 on every axis, give a purely inertial
            // resistance.
            pManager.AddVectorParameter("Viscous", "d", "Darcy viscous resistance (1/m²) per axis.", GH_ParamAccess.item,
                new Vector3d(0, 0, 0));
            pManager.AddVectorParameter("Inertial", "f", "Forchheimer inertial resistance (1/m) per axis.", GH_ParamAccess.item,
                new Vector3d(20, 20, 20));
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Sink", "S", "Momentum sink for the indoor case.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            // Box.Unset fails IsValid, so a missing input and an invalid box both end in the same
            // error.
            Box zone = Box.Unset;
            if (!da.GetData(0, ref zone) || !zone.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "A valid Zone box is required.");
                return;
            }
            Vector3d viscous = new Vector3d(0, 0, 0);
            da.GetData(1, ref viscous);
            Vector3d inertial = new Vector3d(20, 20, 20);
            da.GetData(2, ref inertial);

            // Array order is X, Y, Z; e.g. f of (20,20,5) becomes {20, 20, 5}.
            var sink = new IndoorMomentumSink(
                zone,
                new double[] { viscous.X, viscous.Y, viscous.Z },
                new double[] { inertial.X, inertial.Y, inertial.Z });

            da.SetData(0, new GH_ObjectWrapper(sink));
        }
    }
}
