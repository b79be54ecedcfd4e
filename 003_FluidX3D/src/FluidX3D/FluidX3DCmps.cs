/*
 * Two Grasshopper components drive a FluidX3D wind case. The settings component only packs its
 * inputs into a FluidX3DRunSettings object. The run component reads that object, an ABL boundary
 * object and building meshes, merges the meshes and hands everything to FluidX3DCaseRunner.Execute
 * when its Prepare or Run toggle is on. Its last status, case folder and VTK folder are kept in
 * fields and published on every solve, so the outputs stay filled while both toggles are off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using GalreDor.Shared;
using GUI;
using Rhino.Geometry;

namespace FluidX3D
{
    /// <summary>
    /// Solver controls for the FluidX3D GPU engine. Wire into the FluidX3D Run
    /// settings input.
    /// </summary>
    public class FluidX3DRunSettingsCMP : GH_BeautifulComponent
    {
        public FluidX3DRunSettingsCMP() : base("FluidX3D Run Settings", "Fx3D Settings",
            "Solver controls for the FluidX3D GPU engine (memory, simulated time, export interval, and an interactive real-time window).",
            "GalreDor", "10 | FluidX3D") { }
        /// <summary>
        /// A fixed GUID keeps saved definitions linked to this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("E1F2A3B4-1C2D-4E3F-9A0B-1C2D3E4F5A61");
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon
        {
            get
            {
                // An icon registered under the component name takes precedence, and the embedded
                // resource is the fallback. Null is returned when neither exists.
                var icon = GalreDorIcons.For(Name);
                if (icon != null) return icon;
                byte[] bytes = FluidX3D.Properties.Resources.Eddy_fluidSettings;
                if (bytes == null) return null;
                using (var stream = new MemoryStream(bytes)) return new Bitmap(stream);
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Solve reads these inputs by index 0 to 5, and the Optional flags below are also set
            // by index, so the registration order must not change.
            pManager.AddIntegerParameter("Memory", "M", "GPU memory budget (MB).", GH_ParamAccess.item, 1000);
            pManager.AddNumberParameter("Sim Time", "T", "Physical simulated time (s).", GH_ParamAccess.item, 360.0);
            pManager.AddNumberParameter("Export Interval", "E", "VTK export interval (s).", GH_ParamAccess.item, 30.0);
            pManager.AddNumberParameter("Ground Z", "Z", "Ground plane Z (model units).", GH_ParamAccess.item, 0.0);
            // Empty means no override. The run component then tries EDDY_FLUIDX3D_SOURCE and after
            // that the default install folder.
            pManager.AddTextParameter("Source Dir", "S", "Optional override for the FluidX3D source folder. Leave empty to use the default install path.", GH_ParamAccess.item, "");
            pManager[4].Optional = true;
            pManager.AddBooleanParameter("Interactive", "I", "Open FluidX3D's native real-time GPU window (live render, on-the-fly camera + mode keys) instead of headless batch VTK export. No VTK is written in interactive mode — use batch mode to probe results. Windows: full support; macOS: requires XQuartz (X11).", GH_ParamAccess.item, false);
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Settings", "S", "FluidX3D run settings.", GH_ParamAccess.item);
        }

        protected override void Solve(IGH_DataAccess DA)
        {
            ClearRuntimeMessages();
            // The locals start at the same defaults as the inputs, so a GetData that yields
            // nothing leaves them unchanged. src is guarded against null before it is stored.
            int mem = 1000; double t = 360.0, ex = 30.0, gz = 0.0;
            string src = ""; bool interactive = false;
            DA.GetData(0, ref mem); DA.GetData(1, ref t);
            DA.GetData(2, ref ex); DA.GetData(3, ref gz);
            DA.GetData(4, ref src); DA.GetData(5, ref interactive);
            var st = new FluidX3DRunSettings
            { MemoryMb = mem, SimSeconds = t, ExportIntervalSeconds = ex, GroundZ = gz, SourceDirectory = src ?? "", Interactive = interactive };

            // The warning is advisory only; the settings are still output on macOS.
            if (interactive && System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Interactive graphics on macOS needs XQuartz installed (brew install --cask xquartz); the run script then builds FluidX3D against it. On Windows it works without extra setup.");
            // Shows the mode on the component, for example "360s @ 1000MB" for the defaults.
            Message = interactive ? $"Interactive @ {mem}MB" : $"{t:0}s @ {mem}MB";
            DA.SetData(0, st);
        }
    }

    /// <summary>
    /// Prepares a FluidX3D LBM wind case (buildings + ABL inflow + GPU domain),
    /// then builds the solver from source and launches the GPU run.
    /// </summary>
    public class FluidX3DRunCMP : GH_BeautifulComponent
    {
        /// <summary>
        /// These fields survive between solves, so Republish can repeat the last result whenever a
        /// solve returns early.
        /// </summary>
        private string _status = "";
        private string _caseDir = "";
        private string _vtkDir = "";

        public FluidX3DRunCMP() : base("FluidX3D Run", "Fx3D Run",
            "Prepare and launch a FluidX3D GPU wind simulation (builds the solver from source, runs on the GPU).\n\nLICENSE: FluidX3D (ProjectPhysX) is free for NON-COMMERCIAL use only — public research, education, or personal use. Commercial use is not permitted. See the FluidX3D LICENSE.",
            "GalreDor", "10 | FluidX3D") { }
        public override Guid ComponentGuid => new Guid("E1F2A3B4-2C2D-4E3F-9A0B-1C2D3E4F5A62");
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override Bitmap Icon
        {
            get
            {
                var icon = GalreDorIcons.For(Name);
                if (icon != null) return icon;
                byte[] bytes = FluidX3D.Properties.Resources.Eddy_fluidRun;
                if (bytes == null) return null;
                using (var stream = new MemoryStream(bytes)) return new Bitmap(stream);
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Buildings", "B", "Building geometry to voxelize.", GH_ParamAccess.list);
            pManager.AddGenericParameter("ABL", "ABL", "ABL inflow from the 'ABL Flow' component — the SAME boundary condition OpenFOAM uses. Supplies reference speed, reference height, roughness length and flow direction. Uses the first wind direction (FluidX3D runs one direction per case).", GH_ParamAccess.item);
            pManager.AddGenericParameter("Settings", "S", "FluidX3D run settings (optional; defaults used otherwise).", GH_ParamAccess.item);
            pManager[2].Optional = true;
            pManager.AddTextParameter("Working Directory", "Dir", "Working directory (optional; default ~/GalreDor/FluidX3D).", GH_ParamAccess.item, "");
            pManager[3].Optional = true;
            pManager.AddParameter(new GH_ToggleParam("Prepare", "P", "Build the case + solver from source (does not launch).", this, false));
            pManager[4].Optional = true;
            pManager.AddParameter(new GH_ToggleParam("Run", "R", "Prepare (if needed) and launch the GPU solver.", this, false));
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Logs", "L", "Run log / status.", GH_ParamAccess.item);
            pManager.AddTextParameter("Folder", "F", "FluidX3D case root folder.", GH_ParamAccess.item);
            pManager.AddTextParameter("Case", "C", "FluidX3D result (VTK directory) — plug into the Probe component's Case input.", GH_ParamAccess.item);
        }

        protected override void Solve(IGH_DataAccess DA)
        {
            // Settings may arrive wrapped in GH_ObjectWrapper. Anything that is still not a
            // FluidX3DRunSettings after unwrapping, including no input, falls back to default
            // settings.
            object settingsObj = null;
            DA.GetData(2, ref settingsObj);
            if (settingsObj is Grasshopper.Kernel.Types.GH_ObjectWrapper w) settingsObj = w.Value;
            var st = settingsObj as FluidX3DRunSettings ?? new FluidX3DRunSettings();

            string inputDir = "";
            DA.GetData(3, ref inputDir);
            // These provisional folders are published even if nothing is prepared. A successful
            // Execute replaces them with the paths it reports.
            string workingRoot = Fx3dDirs.ResolveWorkingDirectory(inputDir);
            _caseDir = Path.Combine(workingRoot, "FluidX3D");
            _vtkDir = Path.Combine(workingRoot, "VTK");

            // A missing source tree only produces a warning, and the solve still continues.
            if (!IsSourceInstalled(st.SourceDirectory, out var fx))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "FluidX3D is not installed (looked in: " + fx + "). Install it via the 'Install Engines' component (tick Install FluidX3D), or set EDDY_FLUIDX3D_SOURCE.");

            var buildingMeshes = new List<Mesh>();
            // Without at least one mesh, nothing else is read and the cached outputs are
            // republished.
            if (!DA.GetDataList(0, buildingMeshes) || buildingMeshes.Count == 0) { Republish(DA); return; }

            object ablObj = null;
            bool doPrepare = false, doRun = false;
            DA.GetData(1, ref ablObj);
            DA.GetData(4, ref doPrepare);
            DA.GetData(5, ref doRun);
            if (ablObj is Grasshopper.Kernel.Types.GH_ObjectWrapper aw) ablObj = aw.Value;
            // Any object implementing IAblBoundary is accepted; anything else stops the solve with
            // an error.
            if (!(ablObj is IAblBoundary abl))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Connect an 'ABL Flow' component (supplies reference speed, height, roughness and direction).");
                Republish(DA); return;
            }

            double uref = abl.ReferenceSpeed, zref = abl.ReferenceHeight, z0 = abl.RoughnessLength;
            var dir = abl.FlowDirection;
            // An invalid or near-zero direction falls back to (0, -1, 0). Only the X and Y
            // components are passed on.
            if (!dir.IsValid || dir.IsTiny()) dir = new Vector3d(0, -1, 0);
            double flowX = dir.X, flowY = dir.Y;

            // The inputs are checked before this point, so missing-ABL errors show even while both
            // toggles are off.
            if (!doPrepare && !doRun) { Republish(DA); return; }
            // Each toggle that was on goes to ResetToggle before the work starts, so the reset
            // happens even if Execute later throws.
            if (doPrepare) ResetToggle("Prepare");
            if (doRun) ResetToggle("Run");

            // FluidX3D is free for NON-COMMERCIAL use only (its LICENSE).
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "FluidX3D is free for NON-COMMERCIAL use only (research / education / personal). Commercial use is not permitted — see the FluidX3D LICENSE (ProjectPhysX/FluidX3D).");
            if (st.Interactive) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Interactive mode (set on Run Settings): FluidX3D opens its own real-time window (P = pause, 1-9 = modes, mouse/WASD = camera). No VTK is exported — use batch mode to probe.");

            var building = new Mesh();
            // Null entries are skipped, and the rest are merged so Execute receives a single
            // building mesh.
            foreach (var m in buildingMeshes) if (m != null) building.Append(m);

            try
            {
                // Preparing is requested whenever either toggle is on; launching is requested only
                // for Run.
                var result = FluidX3DCaseRunner.Execute(building, uref, zref, z0, flowX, flowY, inputDir, st, doPrepare || doRun, doRun);
                _status = result.Status;
                _caseDir = result.CaseRoot;
                _vtkDir = result.ExportDirectory;
                Message = doRun ? (st.Interactive ? "Interactive" : "Launched") : "Prepared";
            }
            catch (Exception ex) { _status = "Error: " + ex.Message; AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); }
            Republish(DA);
        }

        /// <summary>
        /// The lookup order is the trimmed override, then the EDDY_FLUIDX3D_SOURCE variable, then
        /// the default install folder. resolved returns the checked path so the warning can show
        /// it, and any exception during the check counts as not installed.
        /// </summary>
        private static bool IsSourceInstalled(string overrideDir, out string resolved)
        {
            resolved = !string.IsNullOrWhiteSpace(overrideDir)
                ? overrideDir.Trim()
                : Environment.GetEnvironmentVariable("EDDY_FLUIDX3D_SOURCE");
            if (string.IsNullOrWhiteSpace(resolved)) resolved = FluidX3DAblWorkflow.GetDefaultSourceDirectory();
            try { return FluidX3DAblWorkflow.IsValidSourceDirectory(resolved); }
            catch { return false; }
        }

        private void Republish(IGH_DataAccess DA)
        {
            // The output order matches RegisterOutputParams: log, case root, then VTK folder.
            DA.SetData(0, _status);
            DA.SetData(1, _caseDir);
            DA.SetData(2, _vtkDir);
        }
    }
}
