/*
 * Grasshopper component that reads a reference wind speed, reference height, roughness length and
 * direction, checks the two lengths and outputs them bundled in an AblFlow object, which the
 * FluidX3D Run input takes through the IAblBoundary interface. AblFlow is only a property bag, and
 * the component does no log-law calculation itself.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using GUI;
using Rhino.Geometry;

namespace FluidX3D
{
    /// <summary>An atmospheric boundary layer inflow made by the ABL Flow component.</summary>
    public sealed class AblFlow : IAblBoundary
    {
        public double ReferenceSpeed { get; set; }
        public double ReferenceHeight { get; set; }
        public double RoughnessLength { get; set; }
        public Vector3d FlowDirection { get; set; }
    }

    /// <summary>
    /// Atmospheric boundary layer inflow (log law). Wire into the FluidX3D Run ABL input.
    /// </summary>
    public class AblFlowCMP : GH_BeautifulComponent
    {
        public AblFlowCMP() : base("ABL Flow", "ABL",
            "Atmospheric boundary layer inflow (log law): reference speed at a reference height, roughness length and flow direction.",
            "GalreDor", "10 | FluidX3D") { }
        public override Guid ComponentGuid => new Guid("E1F2A3B4-3C2D-4E3F-9A0B-1C2D3E4F5A63");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap? Icon => GalreDorIcons.For(Name);

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Reference Speed", "U", "Wind speed at the reference height (m/s).", GH_ParamAccess.item, 5.0);
            pManager.AddNumberParameter("Reference Height", "Z", "Reference height above ground (m).", GH_ParamAccess.item, 10.0);
            pManager.AddNumberParameter("Roughness Length", "Z0", "Aerodynamic roughness length (m).", GH_ParamAccess.item, 0.1);
            pManager.AddVectorParameter("Flow Direction", "D", "Direction the wind blows towards.", GH_ParamAccess.item, new Vector3d(0, 1, 0));
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("ABL", "ABL", "ABL inflow for the FluidX3D Run component.", GH_ParamAccess.item);
        }

        protected override void Solve(IGH_DataAccess DA)
        {
            // These starting values repeat the defaults registered on inputs 0 to 3.
            double u = 5.0, zref = 10.0, z0 = 0.1;
            var dir = new Vector3d(0, 1, 0);
            DA.GetData(0, ref u); DA.GetData(1, ref zref); DA.GetData(2, ref z0); DA.GetData(3, ref dir);
            // The log law takes logarithms of heights over the roughness length, so a zero or
            // negative value reports an error and leaves the output unset.
            if (zref <= 0 || z0 <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Reference height and roughness length must be positive.");
                return;
            }
            // Only the direction is kept: (0, 3, 0) becomes (0, 1, 0).
            dir.Unitize();
            // Shows at most one decimal, e.g. u = 12.34 and zref = 10 give "12.3 m/s @ 10 m".
            Message = $"{u:0.#} m/s @ {zref:0.#} m";
            DA.SetData(0, new AblFlow { ReferenceSpeed = u, ReferenceHeight = zref, RoughnessLength = z0, FlowDirection = dir });
        }
    }
}
