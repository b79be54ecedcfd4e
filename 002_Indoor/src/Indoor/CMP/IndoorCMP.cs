/*
 * Four Grasshopper components in the same "09 | Indoor" tab feed an indoor ventilation case. Three
 * of them read a box zone and a rate and output an IndoorScalarSource, wrapped in a
 * GH_ObjectWrapper. Each source is tagged with a scalar field name: "T" for heat, "CO2" for carbon
 * dioxide and "viral" for the viral tracer. The fourth takes a wall temperature in Celsius and
 * outputs it in Kelvin. The components share no state; each output only reaches the case when
 * wired to it in the canvas.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GUI;
using Indoor.Properties;
using MetaFOAM;
using Rhino.Geometry;
using System.Drawing;

namespace Indoor.CMP
{
    /// <summary>
    /// A volumetric heat (temperature source) box for an indoor ventilation case.
    /// </summary>
    public class HeatSourceCMP : GH_Component
    {
        /// <summary>
        /// Every component here passes the same category and subcategory, so all four appear
        /// together in that tab.
        /// </summary>
        public HeatSourceCMP() : base("Heat Source", "Heat", "A volumetric heat source box for an indoor ventilation case (transported temperature scalar).", "GalreDor", "09 | Indoor") { }

        public override Guid ComponentGuid => new("3B2C4D5E-6F70-4182-9324-556677889ABB");
        /// <summary>
        /// All three source components use the tertiary exposure, while the wall component uses
        /// secondary, so the wall appears in an earlier group of the tab.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override Bitmap Icon
        {
            get
            {
                // The icon is looked up by component name first, and the embedded resource bytes
                // are used only when that lookup gives null; the other three components repeat
                // this pattern with their own resource.
                var icon = GalreDorIcons.For(Name);
                if (icon != null) return icon;
                byte[] bytes = Resources.Eddy_Indoor__Indoor_VHS;
                // When the resource is missing, the getter returns null and the component has no
                // icon.
                if (bytes is null) return null!;
                using var ms = new System.IO.MemoryStream(bytes);
                return new Bitmap(ms);
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBoxParameter("Zone", "Z", "Box zone occupied by the heat source.", GH_ParamAccess.item);
            // The default of 0.1 is used when nothing is connected, so the input can be left
            // empty.
            pManager.AddNumberParameter("Source Rate", "Q", "Temperature source rate injected into the zone (K/s, specific).", GH_ParamAccess.item, 0.1);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Source", "S", "Heat source for the Indoor Case component.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The box starts as Box.Unset, which is not valid, so any box that does not pass
            // IsValid cannot slip past the check below.
            Box box = Box.Unset;
            // A missing input and an invalid box both end in the same error, and the component
            // then sets no output.
            if (!DA.GetData(0, ref box) || !box.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "A valid Zone box is required.");
                return;
            }
            // The local default matches the registered default, and the result of GetData is
            // ignored, so the rate stays 0.1 if no value is read.
            double rate = 0.1;
            DA.GetData(1, ref rate);
            // The zone is passed through IndoorSourceUtil.ToAabb before use, and "T" selects the
            // transported temperature field as the target of this source.
            var source = new IndoorScalarSource(IndoorSourceUtil.ToAabb(box), "T", rate);
            // The source goes out as a GH_ObjectWrapper through a generic parameter, since it is
            // not a built-in Grasshopper type.
            DA.SetData(0, new GH_ObjectWrapper(source));
        }
    }

    /// <summary>
    /// A CO2 passive-scalar source box for an indoor ventilation case.
    /// </summary>
    public class CO2EmitterCMP : GH_Component
    {
        public CO2EmitterCMP() : base("CO2 Emitter", "CO2", "A CO2 passive-scalar source box for an indoor ventilation case.", "GalreDor", "09 | Indoor") { }

        public override Guid ComponentGuid => new("4C3D5E6F-7081-4293-A435-6677889AABCC");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override Bitmap Icon
        {
            get
            {
                var icon = GalreDorIcons.For(Name);
                if (icon != null) return icon;
                byte[] bytes = Resources.Eddy_Indoor__Indoor_CO2Emitter;
                if (bytes is null) return null!;
                using var ms = new System.IO.MemoryStream(bytes);
                return new Bitmap(ms);
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBoxParameter("Zone", "Z", "Box zone occupied by the CO2 source.", GH_ParamAccess.item);
            // This default rate is repeated as the local fallback in SolveInstance, so changing
            // one needs the other changed too.
            pManager.AddNumberParameter("Injection Rate", "IR", "CO2 injection rate (specific).", GH_ParamAccess.item, 0.0001076);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Source", "S", "CO2 source for the Indoor Case component.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Box box = Box.Unset;
            // As in the heat source, a missing or invalid zone stops the solve with an error.
            if (!DA.GetData(0, ref box) || !box.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "A valid Zone box is required.");
                return;
            }
            double rate = 0.0001076;
            DA.GetData(1, ref rate);
            // Apart from the default rate, this solve differs from the heat source only in the
            // field name "CO2".
            var source = new IndoorScalarSource(IndoorSourceUtil.ToAabb(box), "CO2", rate);
            DA.SetData(0, new GH_ObjectWrapper(source));
        }
    }

    /// <summary>
    /// An airborne-viral-tracer passive-scalar source box for an indoor ventilation case.
    /// </summary>
    public class ViralEmitterCMP : GH_Component
    {
        public ViralEmitterCMP() : base("Viral Emitter", "Viral", "An airborne-pathogen passive-scalar source box for an indoor ventilation case.", "GalreDor", "09 | Indoor") { }

        public override Guid ComponentGuid => new("5D4E6F70-8192-43A4-B546-77889AABBCDD");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override Bitmap Icon
        {
            get
            {
                var icon = GalreDorIcons.For(Name);
                if (icon != null) return icon;
                byte[] bytes = Resources.Eddy_Indoor__Indoor_ViralEmitter;
                if (bytes is null) return null!;
                using var ms = new System.IO.MemoryStream(bytes);
                return new Bitmap(ms);
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBoxParameter("Zone", "Z", "Box zone occupied by the viral source.", GH_ParamAccess.item);
            // The viral emitter uses the same default rate as the CO2 emitter.
            pManager.AddNumberParameter("Injection Rate", "IR", "Viral tracer injection rate (specific).", GH_ParamAccess.item, 0.0001076);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Source", "S", "Viral source for the Indoor Case component.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Box box = Box.Unset;
            if (!DA.GetData(0, ref box) || !box.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "A valid Zone box is required.");
                return;
            }
            double rate = 0.0001076;
            DA.GetData(1, ref rate);
            // Apart from the default rate, this solve differs from the heat source only in the
            // field name "viral".
            var source = new IndoorScalarSource(IndoorSourceUtil.ToAabb(box), "viral", rate);
            DA.SetData(0, new GH_ObjectWrapper(source));
        }
    }

    /// <summary>
    /// Indoor wall: sets the wall temperature for the transported temperature field.
    /// </summary>
    public class IndoorWallCMP : GH_Component
    {
        public IndoorWallCMP() : base("Indoor Wall", "Wall", "Set the indoor wall temperature (°C) for the transported temperature field.", "GalreDor", "09 | Indoor") { }

        public override Guid ComponentGuid => new("6E5F7081-92A3-44B5-C657-889AABBCCDEE");
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override Bitmap Icon
        {
            get
            {
                var icon = GalreDorIcons.For(Name);
                if (icon != null) return icon;
                byte[] bytes = Resources.indoor_wall;
                if (bytes is null) return null!;
                using var ms = new System.IO.MemoryStream(bytes);
                return new Bitmap(ms);
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // A default of 20 °C applies when the input is left empty.
            pManager.AddNumberParameter("Temperature", "T", "Wall temperature (°C).", GH_ParamAccess.item, 20.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // The output is already in Kelvin, so it can go straight into the case's Wall Temp
            // input with no further conversion.
            pManager.AddNumberParameter("Wall Temperature", "WT", "Wall temperature in Kelvin for the Indoor Case component's Wall Temp input.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double c = 20.0;
            // The read result is ignored, so c stays at 20 if no value arrives; for example, 20 °C
            // becomes 20 + 273.15 = 293.15 K.
            DA.GetData(0, ref c);
            // Convert °C to Kelvin.
            DA.SetData(0, c + 273.15);
        }
    }
}
