/*
 * Turns wind settings and a set of building STL files into a FluidX3D case folder that a script
 * later compiles and runs. Prepare copies the STLs and places the domain around their combined
 * bounding box. It then writes a generated setup.cpp, a defines.hpp that chains to the source
 * tree's renamed defines, three launch scripts and a readme. The returned result only records the
 * paths it wrote. The scripts must run after Prepare, because they copy setup.cpp and defines.hpp
 * from the case folder into a fresh copy of the FluidX3D source tree before building.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using GalreDor.Shared;
using MetaFOAM;
using Rhino.Geometry;

namespace FluidX3D
{
    /// <summary>
    /// Input bag for Prepare. Lengths are in metres, speeds in m/s and times in seconds. The
    /// defaults describe a 300 x 200 x 100 m domain with 5 m/s wind at 10 m, blowing along +Y.
    /// </summary>
    public sealed class FluidX3DAblSettings
    {
        public double Uref { get; set; } = 5.0;
        public double Zref { get; set; } = 10.0;
        public double Z0 { get; set; } = 0.1;
        public double FlowDirectionX { get; set; } = 0.0;
        public double FlowDirectionY { get; set; } = 1.0;
        public int MemoryMb { get; set; } = 1000;
        public double SimSeconds { get; set; } = 360.0;
        public double ExportIntervalSeconds { get; set; } = 30.0;
        public double DomainLx { get; set; } = 300.0;
        public double DomainLy { get; set; } = 200.0;
        public double DomainLz { get; set; } = 100.0;
        public bool Interactive { get; set; } = false;
        public List<string> BuildingStlFiles { get; } = new List<string>();
    }

    public sealed class FluidX3DAblPrepareResult
    {
        public string CaseRoot { get; set; }
        public string SetupPath { get; set; }
        public string DefinesPath { get; set; }
        public string ExportDirectory { get; set; }
        public string ScriptsDirectory { get; set; }
        public string CommandScriptPath { get; set; }
        public string BatchScriptPath { get; set; }
        public string LaunchScriptPath { get; set; }
        public string ReadmePath { get; set; }
    }

    /// <summary>
    /// Prepares a FluidX3D wind case: setup.cpp with the ABL log-law inflow, the defines,
    /// the building STLs, the build-and-run scripts (one per platform) and a readme.
    /// </summary>
    public static class FluidX3DAblWorkflow
    {
        /// <summary>Where the 'Install Engines' component puts the FluidX3D source tree.</summary>
        public static string GetDefaultSourceDirectory() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "GalreDor", "Engines", "FluidX3D");

        /// <summary>True when the folder holds a FluidX3D source tree (src/setup.cpp, src/defines.hpp, make.sh).</summary>
        public static bool IsValidSourceDirectory(string dir) =>
            File.Exists(Path.Combine(dir, "src", "setup.cpp")) && File.Exists(Path.Combine(dir, "src", "defines.hpp")) && File.Exists(Path.Combine(dir, "make.sh"));

        /// <summary>Inflow speed (m/s) at height z above ground.</summary>
        public static double InflowSpeed(FluidX3DAblSettings s, double z) =>
            s.Uref * Math.Log((z + s.Z0) / s.Z0) / Math.Log((s.Zref + s.Z0) / s.Z0);

        /// <summary>
        /// Writes the case into <paramref name="caseRoot"/> (VTK goes to the sibling "VTK" folder).
        /// The buildings keep their relative positions and stand on the ground, where WindDomain's rule puts them:
        /// 5 H (H = their height) from the upstream side along the flow's dominant horizontal axis, centred across it.
        /// </summary>
        public static FluidX3DAblPrepareResult Prepare(FluidX3DAblSettings s, string caseRoot, string sourceDirectory)
        {
            // The full path is compared with each STL's full source path to skip self-copies. It
            // is also embedded verbatim in the scripts, which may run from another working
            // directory.
            caseRoot = Path.GetFullPath(caseRoot);
            // ExportDirectory sits beside caseRoot, not inside it: a case root of /work/FluidX3D
            // exports into /work/VTK.
            var r = new FluidX3DAblPrepareResult
            {
                CaseRoot = caseRoot,
                SetupPath = Path.Combine(caseRoot, "setup.cpp"),
                DefinesPath = Path.Combine(caseRoot, "defines.hpp"),
                ExportDirectory = Path.Combine(Path.GetDirectoryName(caseRoot)!, "VTK"),
                ScriptsDirectory = Path.Combine(caseRoot, "scripts"),
                ReadmePath = Path.Combine(caseRoot, "README.txt"),
            };
            r.LaunchScriptPath = Path.Combine(r.ScriptsDirectory, "run_fluidx3d.sh");
            r.CommandScriptPath = Path.Combine(r.ScriptsDirectory, "run_fluidx3d.command");
            r.BatchScriptPath = Path.Combine(r.ScriptsDirectory, "run_fluidx3d.bat");
            string stlDir = Path.Combine(caseRoot, "stl");
            Directory.CreateDirectory(stlDir);
            Directory.CreateDirectory(r.ScriptsDirectory);
            Directory.CreateDirectory(r.ExportDirectory);

            var stls = new List<(string Path, Aabb Box)>();
            foreach (string f in s.BuildingStlFiles)
            {
                string dst = Path.Combine(stlDir, Path.GetFileName(f));
                // Copying is skipped when the file already sits at its destination, because
                // File.Copy does not allow copying a file onto itself. Otherwise, an existing file
                // of the same name is overwritten.
                if (Path.GetFullPath(f) != dst) File.Copy(f, dst, true);
                stls.Add((dst, Aabb.FromMesh(new STLMesh(dst))));
            }
            // One box spans every building's corners. Its height sets the upstream gap, and its
            // centre sets the cross-flow placement.
            var cloud = Aabb.FromPoints(stls.SelectMany(b => new[] { b.Box.Min, b.Box.Max }));
            // The dominant horizontal component decides the placement axis; a tie such as (1, 1)
            // counts as X.
            bool alongY = Math.Abs(s.FlowDirectionY) > Math.Abs(s.FlowDirectionX);
            // Only the sign of d is used below. The gap is five building heights, so a cloud 20 m
            // tall leaves 100 m between the inflow side and the nearest building.
            double d = alongY ? s.FlowDirectionY : s.FlowDirectionX, gap = 5 * cloud.Size.Z;
            // The domain's corner in world coordinates (ox, oy).
            double ox = alongY ? cloud.Center.X - s.DomainLx / 2 : d >= 0 ? cloud.Min.X - gap : cloud.Max.X + gap - s.DomainLx;
            // Worked case for flow (0, 1): a cloud spanning Y 50..80 and 20 m tall gives oy = 50 -
            // 100 = -50, so the inflow face lies 100 m before it. For flow (0, -1) with Ly = 200,
            // oy = 80 + 100 - 200 = -20, so the upstream face is at Y 180, again 100 m beyond the
            // cloud. The cross axis is centred: an X centre of 40 with Lx = 300 gives ox = -110.
            double oy = !alongY ? cloud.Center.Y - s.DomainLy / 2 : d >= 0 ? cloud.Min.Y - gap : cloud.Max.Y + gap - s.DomainLy;

            // Invariant culture and a forced decimal keep every number a valid C++ float literal
            // in any locale: 5 becomes 5.0f and 0.1 becomes 0.1f.
            string F(double v) => v.ToString("0.0#########", CultureInfo.InvariantCulture) + "f";
            // Forward slashes stop Windows paths from being read as escape sequences inside the
            // C++ string literals.
            string P(string path) => path.Replace('\\', '/');
            // These heights (half, one and two reference heights, plus the domain top) feed only
            // the header comment. With Uref 5, Zref 10 and Z0 0.1, the 10 m speed is exactly 5. 20
            // m gives 5 * ln 201 / ln 101 ≈ 5.74, 5 m gives ≈ 4.26, and height 0 gives 0. Z0 must
            // be positive for the logs to be defined.
            var profile = new[] { s.Zref / 2, s.Zref, 2 * s.Zref, s.DomainLz }.Distinct().OrderBy(z => z)
                .Select(z => string.Format(CultureInfo.InvariantCulture, "z = {0:0.###} m: {1:0.###}", z, InflowSpeed(s, z)));
            // The generated code maps the grid's X cell count to DomainLx and the lattice speed
            // 0.075 to Uref. dx is then the cell size in metres, which converts every building
            // position below.
            var cpp = new StringBuilder()
                .AppendLine("// Auto-generated by GalreDor: FluidX3D wind case with an atmospheric boundary layer inflow.")
                .AppendLine("// Inflow u(z) = Uref*ln((z+Z0)/Z0)/ln((Zref+Z0)/Z0) along the flow direction, on every side and the top.")
                .AppendLine("// Inflow u(z) [m/s]: " + string.Join(", ", profile))
                .AppendLine("#include \"setup.hpp\"")
                .AppendLine()
                .AppendLine("void main_setup() {")
                .AppendLine($"\tconst float si_Lx = {F(s.DomainLx)}, si_Ly = {F(s.DomainLy)}, si_Lz = {F(s.DomainLz)}; // domain [m]")
                .AppendLine($"\tconst float si_u = {F(s.Uref)}, si_zref = {F(s.Zref)}, si_z0 = {F(s.Z0)}; // reference speed [m/s], reference height [m], roughness length [m]")
                .AppendLine($"\tconst float fx = {F(s.FlowDirectionX)}, fy = {F(s.FlowDirectionY)}; // flow direction")
                .AppendLine($"\tconst float si_T = {F(s.SimSeconds)}, si_dt = {F(s.ExportIntervalSeconds)}; // simulated time, VTK export interval [s]")
                .AppendLine("\tconst float si_nu = 1.48E-5f, si_rho = 1.225f, lbm_u = 0.075f; // air; lattice reference speed")
                .AppendLine($"\tconst uint3 lbm_N = resolution(float3(si_Lx, si_Ly, si_Lz), {s.MemoryMb}u); // grid from the memory budget [MB]")
                .AppendLine("\tunits.set_m_kg_s((float)lbm_N.x, lbm_u, 1.0f, si_Lx, si_u, si_rho);")
                .AppendLine("\tconst float dx = si_Lx/(float)lbm_N.x; // cell size [m]")
                .AppendLine("\tLBM lbm(lbm_N, units.nu(si_nu));");
            foreach (var (path, b) in stls)
            {
                // Horizontal positions are measured from the domain corner, but Z is used as
                // given, so the meshes must already stand on z = 0. The extra half cell matches
                // the generated height rule h = (z - 0.5) * dx, which puts ground level half a
                // cell above the solid bottom layer.
                double x = (b.Min.X + b.Max.X) / 2 - ox, y = (b.Min.Y + b.Max.Y) / 2 - oy, z = (b.Min.Z + b.Max.Z) / 2;
                // The largest box extent becomes the size argument, divided by dx in the C++. The
                // matrix is a zero-angle turn about Z, which leaves the mesh orientation
                // unchanged.
                double size = Math.Max(b.Size.X, Math.Max(b.Size.Y, b.Size.Z));
                cpp.AppendLine($"\tlbm.voxelize_stl(\"{P(path)}\", float3({F(x)}/dx, {F(y)}/dx, 0.5f+{F(z)}/dx), float3x3(float3(0.0f, 0.0f, 1.0f), 0.0f), {F(size)}/dx);");
            }
            // The generated loop gives every non-solid cell the log-law velocity, scaled to the
            // lattice speed. It then marks the four sides and the top as equilibrium cells. The
            // ground test runs last, so bottom edge cells end up solid rather than boundary; at z
            // = 0 the clamped height is 0, so the speed is 0 anyway.
            cpp.AppendLine("\tconst uint Nx = lbm.get_Nx(), Ny = lbm.get_Ny(), Nz = lbm.get_Nz();")
                .AppendLine("\tparallel_for(lbm.get_N(), [&](ulong n) { uint x = 0u, y = 0u, z = 0u; lbm.coordinates(n, x, y, z);")
                .AppendLine("\t\tconst float h = fmax(((float)z-0.5f)*dx, 0.0f); // height above ground [m]")
                .AppendLine("\t\tconst float u = lbm_u*logf((h+si_z0)/si_z0)/logf((si_zref+si_z0)/si_z0);")
                .AppendLine("\t\tif(lbm.flags[n]!=TYPE_S) { lbm.u.x[n] = u*fx; lbm.u.y[n] = u*fy; }")
                .AppendLine("\t\tif(x==0u||x==Nx-1u||y==0u||y==Ny-1u||z==Nz-1u) lbm.flags[n] = TYPE_E;")
                .AppendLine("\t\tif(z==0u) lbm.flags[n] = TYPE_S; // ground")
                .AppendLine("\t});");
            // Interactive mode hands the whole run to FluidX3D's window and writes no VTK. Batch
            // mode first calls run with zero steps, then advances in export-interval chunks of at
            // least one step and writes velocity after each chunk. For example, 360 s with a 30 s
            // interval gives about 12 files.
            if (s.Interactive)
                cpp.AppendLine("\tlbm.graphics.visualization_modes = VIS_FLAG_LATTICE|VIS_Q_CRITERION;")
                    .AppendLine("\tlbm.run(units.t(si_T)); // interactive window, no VTK");
            else
                cpp.AppendLine("\tconst ulong lbm_T = units.t(si_T), lbm_dt = max(units.t(si_dt), 1ull);")
                    .AppendLine("\tlbm.run(0u, lbm_T);")
                    .AppendLine("\twhile(lbm.get_t()<lbm_T) {")
                    .AppendLine("\t\tlbm.run(lbm_dt, lbm_T);")
                    .AppendLine($"\t\tlbm.u.write_device_to_vtk(\"{P(r.ExportDirectory)}/\");")
                    .AppendLine("\t}");
            File.WriteAllText(r.SetupPath, cpp.AppendLine("}").ToString());

            // EQUILIBRIUM_BOUNDARIES backs the TYPE_E cells set in setup.cpp, and
            // INTERACTIVE_GRAPHICS appears only in interactive mode. The final include resolves
            // only after a run script renames the source tree's defines.hpp to defines_base.hpp.
            File.WriteAllText(r.DefinesPath,
                "// Auto-generated by GalreDor: FluidX3D extensions for this case (" + (s.Interactive ? "interactive window" : "batch, VTK export") + ").\n" +
                "#define FP16S\n#define EQUILIBRIUM_BOUNDARIES\n#define SUBGRID\n" + (s.Interactive ? "#define INTERACTIVE_GRAPHICS\n" : "") +
                "#include \"defines_base.hpp\" // the source tree's own defines.hpp, renamed by the run script\n");

            string target = s.Interactive ? "Linux-X11" : "Linux";
            // The build folder is wiped and refilled on every run, and set -e stops the script at
            // the first failing step. The order matters: copy the tree, then rename defines.hpp,
            // then copy the case files. This is what the defines chain requires. On macOS the
            // target is overridden either way.
            WriteUnixScript(r.LaunchScriptPath,
                "#!/bin/bash\n# Auto-generated by GalreDor: builds FluidX3D from source with this case and runs it.\nset -e\n" +
                $"SRC=\"{sourceDirectory}\"\nCASE=\"{caseRoot}\"\nBUILD=\"$CASE/build\"\n" +
                "if [ ! -f \"$SRC/make.sh\" ]; then echo \"FluidX3D source not found: $SRC\"; exit 1; fi\n" +
                $"rm -rf \"$BUILD\"\nmkdir -p \"$BUILD\" \"{r.ExportDirectory}\"\ncp -R \"$SRC/.\" \"$BUILD/\"\n" +
                "mv \"$BUILD/src/defines.hpp\" \"$BUILD/src/defines_base.hpp\"\ncp \"$CASE/setup.cpp\" \"$CASE/defines.hpp\" \"$BUILD/src/\"\ncd \"$BUILD\"\n" +
                $"case \"$(uname)\" in Darwin) TARGET=macOS ;; *) TARGET={target} ;; esac\nexec bash ./make.sh \"$TARGET\"\n");
            // Changing to the script's own folder first lets the relative call find
            // run_fluidx3d.sh wherever Terminal starts.
            WriteUnixScript(r.CommandScriptPath,
                "#!/bin/bash\n# Auto-generated double-click launcher for run_fluidx3d.sh (Finder runs .command in Terminal).\n" +
                "cd \"$(dirname \"$0\")\" || exit 1\nexec bash ./run_fluidx3d.sh\n");
            // Uses CRLF line endings and locates MSBuild with vswhere. It builds the Release x64
            // solution, pauses and exits if the build fails, then starts the built executable.
            File.WriteAllText(r.BatchScriptPath,
                "@echo off\r\nREM Auto-generated by GalreDor: builds FluidX3D from source with this case and runs it.\r\n" +
                $"set \"SRC={sourceDirectory}\"\r\nset \"CASE={caseRoot}\"\r\nset \"BUILD=%CASE%\\build\"\r\n" +
                "if not exist \"%SRC%\\src\\setup.cpp\" (echo FluidX3D source not found: %SRC% & pause & exit /b 1)\r\n" +
                $"if exist \"%BUILD%\" rmdir /s /q \"%BUILD%\"\r\nif not exist \"{r.ExportDirectory}\" mkdir \"{r.ExportDirectory}\"\r\n" +
                "xcopy /e /i /q /y \"%SRC%\" \"%BUILD%\" >nul\r\nmove /y \"%BUILD%\\src\\defines.hpp\" \"%BUILD%\\src\\defines_base.hpp\" >nul\r\n" +
                "copy /y \"%CASE%\\setup.cpp\" \"%BUILD%\\src\\\" >nul\r\ncopy /y \"%CASE%\\defines.hpp\" \"%BUILD%\\src\\\" >nul\r\n" +
                "for /f \"usebackq tokens=*\" %%i in (`\"%ProgramFiles(x86)%\\Microsoft Visual Studio\\Installer\\vswhere.exe\" -latest -find MSBuild\\**\\Bin\\MSBuild.exe`) do set \"MSBUILD=%%i\"\r\n" +
                "cd /d \"%BUILD%\"\r\n\"%MSBUILD%\" FluidX3D.sln /p:Configuration=Release /p:Platform=x64 || (pause & exit /b 1)\r\nbin\\FluidX3D.exe\r\npause\r\n",
                Encoding.ASCII);

            File.WriteAllText(r.ReadmePath, string.Format(CultureInfo.InvariantCulture,
                "FluidX3D wind case, prepared by GalreDor\n\n" +
                "setup.cpp    domain {0} x {1} x {2} m, grid from a {3} MB memory budget, ABL log-law inflow {4} m/s at {5} m (Z0 = {6} m)\n" +
                "             along ({7:0.###}, {8:0.###}), {9} s simulated, {10}\n" +
                "defines.hpp  FluidX3D extensions for this run\nstl/         building geometry (ground at z = 0)\n" +
                "scripts/     build FluidX3D from source ({11}) with this case and run it:\n" +
                "             run_fluidx3d.sh (Linux), run_fluidx3d.command (macOS, double-click), run_fluidx3d.bat (Windows)\n\n" +
                "LICENCE: FluidX3D (ProjectPhysX) is free for NON-COMMERCIAL use only (public research, education or personal use).\n" +
                "Commercial use is not permitted. See the FluidX3D LICENSE.\n",
                s.DomainLx, s.DomainLy, s.DomainLz, s.MemoryMb, s.Uref, s.Zref, s.Z0, s.FlowDirectionX, s.FlowDirectionY, s.SimSeconds,
                s.Interactive ? "interactive window (no VTK)" : "VTK every " + s.ExportIntervalSeconds.ToString(CultureInfo.InvariantCulture) + " s into " + r.ExportDirectory,
                sourceDirectory));
            return r;
        }

        /// <summary>
        /// No byte-order mark is written, because bytes before "#!" break the shebang line. The
        /// execute bits for user, group and others are added on top of the existing mode; on
        /// Windows the mode is left alone.
        /// </summary>
        private static void WriteUnixScript(string path, string content)
        {
            File.WriteAllText(path, content, new UTF8Encoding(false));
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
        }
    }
}
