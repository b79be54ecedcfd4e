/*
 * Turns a room Brep, inlet and outlet openings, and optional sinks, sources and wall temperature
 * into an IndoorCase, then writes it to disk or deletes its folder on request. Solve reads the
 * inputs in order and stops with an error if the room, the inlets or the outlets are missing.
 * Inlets and outlets may be raw geometry, which ExtractBrep converts, or Indoor Inlet/Outlet
 * objects. The inlet velocity and temperature become extra U and T boundary entries in a Setting
 * handed to the IndoorCase constructor. The _lastLog field carries the log of the last write or
 * clear into later solves, so Logs shows that log, not the fresh build log, when neither toggle is
 * on.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System.Collections.Generic;
using System.IO;
using Rhino.Geometry;
using GUI;
using MetaFOAM;
using System;
using GUI.Analytics;

namespace Indoor.CMP
{
    /// <summary>
    /// 室内通风案例：封闭房间 + 进风口 + 排风口 (+ 可选汇/源) →
    /// OpenFOAM 12 案例。
    /// 最小输入：房间 Brep + 进/排风口 Brep。
    /// </summary>
    public class IndoorCaseCMP : GH_BeautifulComponent
    {
        public IndoorCaseCMP()
            : base("Indoor Case", "Indoor", "Build an isothermal indoor ventilation case (room + inlets + outlets + sinks) for OpenFOAM 12.", "GalreDor", "09 | Indoor")
        {
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            Analytics.TrackComponentView("IndoorCase");
        }

        public override Guid ComponentGuid => new Guid("1F137431-ADAF-426A-B61A-D5F65BC3976A");
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // The shared icon set is tried first by display name. The embedded indoor_case
                // resource is decoded only when that lookup returns null, and the getter returns
                // null if neither exists.
                System.Drawing.Bitmap icon = GalreDorIcons.For(Name);
                if (icon != null) return icon;
                byte[] bytes = Properties.Resources.indoor_case;
                if (bytes == null) return null;
                using (var ms = new MemoryStream(bytes))
                    return new System.Drawing.Bitmap(ms);
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Defaults to "indoor"; Solve later strips spaces from it.
            pManager.AddTextParameter("Case Name", "Name", "Case name (no spaces).", GH_ParamAccess.item, "indoor");
            // Optional; when it is empty or whitespace, Solve falls back to GalreDor/Indoor under
            // the user profile folder.
            pManager.AddTextParameter("Working Directory", "Dir", "Working directory (default ~/GalreDor/Indoor).", GH_ParamAccess.item);
            pManager[1].Optional = true;

            pManager.AddBrepParameter("Room", "R", "Closed room Brep.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Cell Size", "C", "Mesh cell size (m).", GH_ParamAccess.item, 0.25);

            // Inputs 4 and 5 are generic lists, so raw geometry and wrapped Indoor Inlet/Outlet
            // objects can arrive mixed in the same list.
            pManager.AddGenericParameter("Inlets", "I", "Inlet surface(s): Brep or Indoor Inlet component(s).", GH_ParamAccess.list);
            pManager.AddGenericParameter("Outlets", "O", "Outlet surface(s): Brep or Indoor Outlet component(s).", GH_ParamAccess.list);
            // Read only when no Indoor Inlet object supplied a velocity.
            pManager.AddNumberParameter("Inlet Speed", "U", "Fallback inlet speed (m/s) when raw Breps are used. Ignored when Indoor Inlet components provide velocity.", GH_ParamAccess.item, 0.5);
            pManager[6].Optional = true;

            pManager.AddGenericParameter("Sinks", "S", "Momentum sinks (Indoor Sink).", GH_ParamAccess.list);
            pManager[7].Optional = true;

            pManager.AddGenericParameter("Sources", "Src", "Emitters: Momentum / Heat / CO2 / Viral Source components.", GH_ParamAccess.list);
            pManager[8].Optional = true;

            // Has no default, so an unset input leaves wallTemp as NaN and no wall temperature is
            // passed on.
            pManager.AddNumberParameter("Wall Temp", "WT", "Optional wall temperature (K) for the transported temperature field (needs a Heat Source).", GH_ParamAccess.item);
            pManager[9].Optional = true;

            // Indices 10 and 11 are the Write and Clear toggles; Solve checks Clear before Write.
            pManager.AddParameter(new GH_ToggleParam("Write", "W", "Click to write the case to disk. Resets automatically so it never re-writes on recompute.", this, false));
            pManager[10].Optional = true;
            pManager.AddParameter(new GH_ToggleParam("Clear", "X", "Click to delete the case folder. Resets automatically so it never re-deletes on recompute.", this, false));
            pManager[11].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Case", "C", "The indoor case (for the Run component).", GH_ParamAccess.item);
            pManager.AddTextParameter("Logs", "L", "Build / write logs.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Log of the most recent write or clear. It is kept across solves and shown whenever a
        /// solve neither writes nor clears. It starts empty, so the fresh build log is shown until
        /// the first action.
        /// </summary>
        private string _lastLog = "";

        protected override void Solve(IGH_DataAccess da)
        {
            string name = "indoor";
            da.GetData(0, ref name);
            // Null becomes "indoor" and only space characters are removed, e.g. "my room" becomes
            // "myroom".
            name = (name ?? "indoor").Replace(" ", "");

            string workingDir = null;
            if (!da.GetData(1, ref workingDir) || string.IsNullOrWhiteSpace(workingDir))
            {
                workingDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "GalreDor", "Indoor");
            }

            Brep room = null;
            // A missing, null or invalid room aborts the solve; a valid Brep that is not solid
            // only earns a warning below.
            if (!da.GetData(2, ref room) || room == null || !room.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "A valid closed Room Brep is required.");
                return;
            }
            if (!room.IsSolid)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Room Brep is not a closed solid. Meshing may fail.");

            double cellSize = 0.25;
            da.GetData(3, ref cellSize);

            // ── Inlets: accept IndoorInlet objects or raw Brep ────
            var inletGoos = new List<IGH_Goo>();
            if (!da.GetDataList(4, inletGoos) || inletGoos.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "At least one Inlet (Brep or Indoor Inlet) is required.");
                return;
            }

            var inlets = new List<Brep>();
            Vector3d? inletVelOverride = null;
            double? inletTempC = null;

            // Wrapped values are unwrapped first so Indoor Inlet objects are recognised. Anything
            // else goes through ExtractBrep, and items that convert to nothing are dropped
            // silently.
            foreach (var goo in inletGoos)
            {
                var wrap = goo as GH_ObjectWrapper;
                var obj = wrap != null ? wrap.Value : goo;

                if (obj is IndoorInlet indoorIn)
                {
                    inlets.Add(indoorIn.Surface);
                    // ??= keeps the first Indoor Inlet's velocity and temperature; later inlet
                    // objects add only their surfaces.
                    inletVelOverride ??= indoorIn.Velocity;
                    inletTempC ??= indoorIn.TemperatureC;
                    continue;
                }

                var b = ExtractBrep(goo);
                if (b != null) inlets.Add(b);
            }

            if (inlets.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No valid inlet surfaces found.");
                return;
            }

            // Compute fallback velocity from first inlet normal * Inlet Speed
            Vector3d inletVel;
            // Only the length of a supplied velocity is used, and the direction comes from
            // ComputeInletNormal on the first inlet. That one vector is written for the whole
            // inlet patch. E.g. a supplied (0,0,-0.5) on a wall whose inward normal is (1,0,0)
            // gives (0.5,0,0).
            if (inletVelOverride.HasValue)
            {
                inletVel = ComputeInletNormal(inlets[0], room) * inletVelOverride.Value.Length;
            }
            else
            {
                double inletSpeed = 0.5;
                da.GetData(6, ref inletSpeed);
                inletVel = ComputeInletNormal(inlets[0], room) * inletSpeed;
            }

            // ── Outlets: accept IndoorOutlet objects or raw Brep ──
            var outletGoos = new List<IGH_Goo>();
            if (!da.GetDataList(5, outletGoos) || outletGoos.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "At least one Outlet (Brep or Indoor Outlet) is required.");
                return;
            }

            var outlets = new List<Brep>();
            // Same unwrapping as for inlets; outlet objects contribute only their surface.
            foreach (var goo in outletGoos)
            {
                var wrap = goo as GH_ObjectWrapper;
                var obj = wrap != null ? wrap.Value : goo;

                if (obj is IndoorOutlet indoorOut)
                {
                    outlets.Add(indoorOut.Surface);
                    continue;
                }

                var b = ExtractBrep(goo);
                if (b != null) outlets.Add(b);
            }

            if (outlets.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No valid outlet surfaces found.");
                return;
            }

            var sinksGoo = new List<GH_ObjectWrapper>();
            // Optional list; items that do not wrap an IndoorMomentumSink, nulls included, are
            // skipped.
            da.GetDataList(7, sinksGoo);
            var sinks = new List<IndoorMomentumSink>();
            foreach (var g in sinksGoo)
                if (g?.Value is IndoorMomentumSink s) sinks.Add(s);

            // ── Sources: accept IndoorMomentumSource and/or IndoorScalarSource ──
            var rawSources = new List<GH_ObjectWrapper>();
            da.GetDataList(8, rawSources);
            var momSources = new List<IndoorMomentumSource>();
            var scalarSources = new List<IndoorScalarSource>();
            // Values of any other type fall through the switch and are ignored.
            foreach (var g in rawSources)
            {
                switch (g?.Value)
                {
                    case IndoorMomentumSource ms: momSources.Add(ms); break;
                    case IndoorScalarSource ss: scalarSources.Add(ss); break;
                }
            }

            double wallTemp = double.NaN;
            // Null when the input is unset or NaN, so the case is built without a wall
            // temperature.
            double? wallTempOpt = (da.GetData(9, ref wallTemp) && !double.IsNaN(wallTemp)) ? wallTemp : null;

            bool write = false;
            da.GetData(10, ref write);
            bool clear = false;
            da.GetData(11, ref clear);

            // ── Inlet velocity boundary value ──
            var extra = new Setting();
            // Invariant formatting keeps '.' as the decimal separator whatever the machine
            // culture, so inletVel (0.5,0,0) is written as "uniform (0.5 0 0)".
            extra.AddEntry(new Entry(
                new Address(TopFolder.Zero, "U"),
                new EntryKey("boundaryField", "inlet", "value"),
                FormattableString.Invariant($"uniform ({inletVel.X} {inletVel.Y} {inletVel.Z})")));
            // The Indoor Inlet's temperature (°C) goes to the inlet of the T field, when the case has one.
            if (inletTempC.HasValue && (wallTempOpt.HasValue || scalarSources.Exists(s => s.Field == "T")))
                extra.AddEntry(new Entry(new Address(TopFolder.Zero, "T"), new EntryKey("boundaryField", "inlet", "value"),
                    FormattableString.Invariant($"uniform {inletTempC.Value + 273.15}")));

            IndoorCase ic;
            // A constructor failure becomes an error message with no outputs, instead of an
            // exception escaping the solve.
            try
            {
                ic = new IndoorCase(name, workingDir, room, cellSize,
                    inlets, outlets,
                    extra,
                    sinks, momSources, scalarSources, wallTempOpt);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to build indoor case: " + ex.Message);
                return;
            }

            string log = ic.ModLogs.ToString();

            // Clear wins when both toggles are on and deletes the folder recursively if it exists.
            // If deletion fails, a warning is raised and the build log is kept as the log.
            if (clear)
            {
                try
                {
                    if (Directory.Exists(ic.CaseDir))
                        Directory.Delete(ic.CaseDir, true);
                    log = "Case folder cleared.";
                    Message = "Cleared";
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Clear failed: " + ex.Message);
                }
                _lastLog = log;
                // Called after the clear attempt whether or not the deletion succeeded.
                ResetToggle("Clear");
            }
            else if (write)
            {
                // The return value of WriteCase replaces the build log.
                log = ic.WriteCase();
                Message = "Written";
                _lastLog = log;
                ResetToggle("Write");
            }
            else
            {
                // With no action, the status reflects whether the case folder already exists, and
                // the last action log, if any, replaces the build log.
                Message = Directory.Exists(ic.CaseDir) ? "On disk" : "Not written";
                if (!string.IsNullOrEmpty(_lastLog))
                    log = _lastLog;
            }

            // Wrapped in GH_ObjectWrapper so downstream components can unwrap the IndoorCase.
            da.SetData(0, new GH_ObjectWrapper(ic));
            da.SetData(1, log);
        }

        /// <summary>
        /// Tries GH_Brep, GH_Surface and a wrapped Brep directly, then falls back to
        /// GH_Convert.ToBrep allowing both conversion modes; null input gives null.
        /// </summary>
        private static Brep ExtractBrep(IGH_Goo goo)
        {
            if (goo == null) return null;
            if (goo is GH_Brep gb) return gb.Value;
            if (goo is GH_Surface gs) return gs.Value;
            if (goo is GH_ObjectWrapper wrap && wrap.Value is Brep b) return b;
            Brep brep = null;
            GH_Convert.ToBrep(goo, ref brep, GH_Conversion.Both);
            return brep;
        }

        /// <summary>
        /// 从入口面中心指向房间中心算出室内侧法向（基于包围盒中心）。
        /// </summary>
        private static Vector3d ComputeInletNormal(Brep inlet, Brep room)
        {
            // The normal is sampled at the parameter midpoint of the first face only, so a
            // multi-face inlet is oriented by that face.
            var srf = inlet.Surfaces[0];
            var dU = srf.Domain(0);
            var dV = srf.Domain(1);
            Vector3d n = srf.NormalAt(dU.Mid, dV.Mid);
            n.Unitize();

            Point3d inletC = inlet.GetBoundingBox(true).Center;
            Point3d roomC = room.GetBoundingBox(true).Center;
            // Flips the normal when it points away from the room's bounding-box centre. E.g. inlet
            // centre (0,0,1.5), room centre (2,2,1.5) and normal (-1,0,0) give a dot product of
            // -2, so n becomes (1,0,0).
            if ((roomC - inletC) * n < 0)
                n = -n;

            return n;
        }
    }
}
