/*
 * Turns a Rhino building mesh and log-law inflow values into a prepared FluidX3D case and, on
 * request, starts it. Execute writes the mesh as an STL, fills FluidX3DAblSettings with a unit
 * flow direction and a domain sized from the buildings, and calls FluidX3DAblWorkflow.Prepare. It
 * then launches the returned script in a way that depends on the platform.
 */
using System.Diagnostics;
using MetaFOAM;
using Rhino.Geometry;

namespace FluidX3D
{
    /// <summary>What FluidX3D Run shows after Prepare or Run.</summary>
    public sealed class FluidX3DCaseResult
    {
        public string Status { get; set; } = "";
        public string CaseRoot { get; set; } = "";
        public string ExportDirectory { get; set; } = "";
    }

    /// <summary>
    /// Prepares a FluidX3D case from the building mesh and the ABL inflow and, when asked,
    /// launches its build-and-run script without waiting for it.
    /// </summary>
    public static class FluidX3DCaseRunner
    {
        public static FluidX3DCaseResult Execute(Mesh building, double uref, double zref, double z0, double flowX, double flowY,
            string dirInput, FluidX3DRunSettings st, bool prepare, bool launch)
        {
            string root = Fx3dDirs.ResolveWorkingDirectory(dirInput);
            // The default locations are returned even when nothing is asked for, so the caller can
            // show where the case would go.
            var result = new FluidX3DCaseResult { CaseRoot = Path.Combine(root, "FluidX3D"), ExportDirectory = Path.Combine(root, "VTK") };
            if (!prepare && !launch) return result;

            // The source folder comes from the settings, else the EDDY_FLUIDX3D_SOURCE variable,
            // else the workflow's default, and is then made absolute.
            string? src = !string.IsNullOrWhiteSpace(st.SourceDirectory) ? st.SourceDirectory.Trim() : Environment.GetEnvironmentVariable("EDDY_FLUIDX3D_SOURCE");
            if (string.IsNullOrWhiteSpace(src)) src = FluidX3DAblWorkflow.GetDefaultSourceDirectory();
            src = Path.GetFullPath(src);

            // The building as STL, ground at z = 0.
            building.Faces.ConvertQuadsToTriangles();
            var stl = new STLMesh(StlFormat.ASCII, new List<double[]>(), new List<int[]>());
            for (int i = 0; i < building.Vertices.Count; i++)
            {
                var p = building.Vertices[i];
                // Heights are shifted so GroundZ becomes zero: with GroundZ 2.5, a vertex at z
                // 12.5 is written at 10.
                stl.Vertices.Add(new double[] { p.X, p.Y, p.Z - st.GroundZ });
            }
            // After the quad conversion, A, B and C of each face describe the whole triangle.
            for (int i = 0; i < building.Faces.Count; i++)
                stl.Faces.Add(new[] { building.Faces[i].A, building.Faces[i].B, building.Faces[i].C });
            string stlPath = Path.Combine(result.CaseRoot, "stl", "buildings.stl");
            Directory.CreateDirectory(Path.GetDirectoryName(stlPath)!);
            stl.WriteASCIISTL(stlPath);

            var s = new FluidX3DAblSettings
            {
                Uref = uref, Zref = zref, Z0 = z0, MemoryMb = st.MemoryMb, SimSeconds = st.SimSeconds,
                ExportIntervalSeconds = st.ExportIntervalSeconds, Interactive = st.Interactive
            };
            double len = Math.Sqrt(flowX * flowX + flowY * flowY);
            // A zero horizontal flow leaves the settings' own direction in place.
            if (len > 0) { s.FlowDirectionX = flowX / len; s.FlowDirectionY = flowY / len; }
            // WindDomain's rule is written for a flow along +X: lay it along the flow's dominant horizontal axis
            // (the sign only decides the upstream side, where Prepare puts the buildings).
            bool alongY = Math.Abs(s.FlowDirectionY) > Math.Abs(s.FlowDirectionX);
            // Swapping X and Y is its own inverse, so the box is sized in the turned frame and its
            // size turned back; with flow (0.2, 1), the Y extent is treated as the along-flow
            // length.
            Vec3 Turn(Vec3 p) => alongY ? new Vec3(p.Y, p.X, p.Z) : p;
            var cloud = Aabb.FromMesh(stl);
            var domain = Turn(WindDomain.BoxFromBuildings(new Aabb(Turn(cloud.Min), Turn(cloud.Max))).Size);
            // Domain sizes replace the settings' values only when the computed box has height.
            if (domain.Z > 0) { s.DomainLx = domain.X; s.DomainLy = domain.Y; s.DomainLz = domain.Z; }
            s.BuildingStlFiles.Add(stlPath);

            var r = FluidX3DAblWorkflow.Prepare(s, result.CaseRoot, src);
            // Prepare's own paths replace the defaults set above.
            result.CaseRoot = r.CaseRoot;
            result.ExportDirectory = r.ExportDirectory;
            result.Status = $"Prepared {r.CaseRoot} ({s.DomainLx:0.#} x {s.DomainLy:0.#} x {s.DomainLz:0.#} m, {s.MemoryMb} MB).";
            if (!launch) return result;

            // The source folder is validated only on the launch path.
            if (!FluidX3DAblWorkflow.IsValidSourceDirectory(src))
                throw new InvalidOperationException("FluidX3D source not found in " + src + " (set Source Dir or EDDY_FLUIDX3D_SOURCE).");
            var executor = new ProcessCommandExecutor();
            // Windows runs the batch script through EngineExecution's terminal helper, macOS opens
            // the launch script in the Terminal app, and other systems run it with bash; the last
            // two return without waiting for the run.
            if (OperatingSystem.IsWindows())
                EngineExecution.LaunchInWindowsTerminalOrCmd(executor, r.BatchScriptPath, _ => { });
            else if (OperatingSystem.IsMacOS())
                executor.Start(new ProcessStartInfo("/usr/bin/open", new[] { "-a", "Terminal", r.LaunchScriptPath }));
            else
                executor.Start(new ProcessStartInfo("bash", new[] { r.LaunchScriptPath }));
            result.Status += Environment.NewLine + "Launched " + (OperatingSystem.IsWindows() ? r.BatchScriptPath : r.LaunchScriptPath) + " (source: " + src + ").";
            return result;
        }
    }
}
