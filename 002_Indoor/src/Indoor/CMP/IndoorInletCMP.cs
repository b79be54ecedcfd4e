/*
 * Builds an IndoorInlet from a wall surface, a supply speed and an air temperature in °C, wrapped
 * for the Indoor Case component. The velocity is the unitized normal at the first face's parameter
 * midpoint times the speed. The Indoor Case component keeps only its length and reorients it
 * toward the room.
 */
using System;
using System.Drawing;
using System.IO;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GUI;

namespace Indoor.CMP
{
    /// <summary>
    /// 进风口 — 房间壁面上的送风开口。
    /// 只需提供面（Brep）、速度大小、温度。内部风向由面法向自动推算。
    /// </summary>
    public class IndoorInletCMP : GH_Component
    {
        public IndoorInletCMP()
            : base("Indoor Inlet", "Inlet", "Ventilation inlet — defines where air enters the room (diffuser, window, door). Direction is computed perpendicular to the surface, pointing into the room.", "GalreDor", "09 | Indoor")
        {
        }

        public override Guid ComponentGuid => new Guid("73D107D7-0C73-4F08-8934-677FABD8A602");
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override Bitmap Icon
        {
            get
            {
                // Shared icon by display name first, then the embedded indoor_inlet resource, else
                // null.
                Bitmap icon = GalreDorIcons.For(Name);
                if (icon != null) return icon;
                byte[] bytes = Properties.Resources.indoor_inlet;
                if (bytes == null) return null;
                using (var ms = new MemoryStream(bytes))
                    return new Bitmap(ms);
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Surface", "S", "Planar surface on the room wall marking the inlet opening.", GH_ParamAccess.item);
            // The default of 0.5 matches the Indoor Case fallback speed.
            pManager.AddNumberParameter("Speed", "V", "Inlet supply speed (m/s). Direction is auto-computed from the surface normal.", GH_ParamAccess.item, 0.5);
            // Stays in °C here; the Indoor Case component adds 273.15 when writing T.
            pManager.AddNumberParameter("Temperature", "T", "Inlet air temperature (°C).", GH_ParamAccess.item, 20.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Inlet", "I", "Indoor inlet for the case component.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            Brep surface = null;
            // A missing or invalid surface ends with an error and leaves the output empty.
            if (!da.GetData(0, ref surface) || surface == null || !surface.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "A valid planar Brep surface is required.");
                return;
            }

            double speed = 0.5;
            da.GetData(1, ref speed);
            double temperature = 20.0;
            da.GetData(2, ref temperature);

            // Auto-compute inlet direction from surface normal
            var srf = surface.Surfaces[0];
            var dU = srf.Domain(0);
            var dV = srf.Domain(1);
            Vector3d normal = srf.NormalAt(dU.Mid, dV.Mid);
            normal.Unitize();
            Vector3d velocity = normal * speed;

            var inlet = new IndoorInlet(surface, velocity, temperature);
            da.SetData(0, new GH_ObjectWrapper(inlet));
        }
    }
}
