/*
 * Wraps a checked wall surface as an IndoorOutlet for the Indoor Case component. The surface is
 * the only input; there is no speed or temperature. The case component takes only the Surface from
 * each outlet object and mixes them with raw Brep outlets.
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
    /// 排风口 — 房间壁面上的排气开口。
    /// 只需提供面（Brep）。
    /// </summary>
    public class IndoorOutletCMP : GH_Component
    {
        public IndoorOutletCMP()
            : base("Indoor Outlet", "Outlet", "Ventilation outlet — defines where air exhausts from the room (return grille, open window).", "GalreDor", "09 | Indoor")
        {
        }

        public override Guid ComponentGuid => new Guid("B98419DD-8878-4A24-9361-1631DC697126");
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override Bitmap Icon
        {
            get
            {
                // Shared icon by display name first, then the embedded indoor_outlet resource,
                // else null.
                Bitmap icon = GalreDorIcons.For(Name);
                if (icon != null) return icon;
                byte[] bytes = Properties.Resources.indoor_outlet;
                if (bytes == null) return null;
                using (var ms = new MemoryStream(bytes))
                    return new Bitmap(ms);
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Surface", "S", "Planar surface on the room wall marking the outlet opening.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Outlet", "O", "Indoor outlet for the case component.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            Brep surface = null;
            // A missing, null or invalid surface ends with an error and no output.
            if (!da.GetData(0, ref surface) || surface == null || !surface.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "A valid planar Brep surface is required.");
                return;
            }

            // The surface is passed through unchanged and wrapped so the Indoor Case component can
            // unwrap it.
            var outlet = new IndoorOutlet(surface);
            da.SetData(0, new GH_ObjectWrapper(outlet));
        }
    }
}
