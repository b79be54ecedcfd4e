/*
 * Builds the campus outdoor case from two box STLs written into a temporary folder: a 10 x 10 x 12
 * m building and, beside it, a vegetation block 6 m high. Build gives CampusDefaults a loader that
 * records each STL name it is asked for. Write applies the transient defaults, writes the case,
 * and checks that every file named by the parallel meshing commands exists. The step tests compare
 * the ordered step names and commands for meshing and simulation, both serial and parallel.
 */
using System.Text.RegularExpressions;
using MetaFOAM;
using Xunit;

namespace GalreDor.Tests.MetaFOAM;

/// <summary>
/// The campus outdoor case (job 11) from its embedded templates, on box STLs written here, and its
/// step lists (job 12).
/// </summary>
public class CampusCaseTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory gives each test instance a fresh folder, and Dispose deletes it with
    /// everything written below it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("galredor-campus-").FullName;
    /// <summary>
    /// The names the Build loader was asked for, in call order.
    /// </summary>
    private readonly List<string> _asked = new();

    public CampusCaseTests()
    {
        // Building box: x 0 to 10, y 0 to 10, height 12.
        MeshPrimitives.Box(new Aabb(new Vec3(0, 0, 0), new Vec3(10, 10, 12))).WriteASCIISTL(Path.Combine(_dir, "Building.stl"));
        // Vegetation box beside it: x 10 to 20, height 6. Together the two boxes span x 0 to 20.
        MeshPrimitives.Box(new Aabb(new Vec3(10, 0, 0), new Vec3(20, 10, 6))).WriteASCIISTL(Path.Combine(_dir, "Vegetation.stl"));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Builds, tunes and writes the case; no modification may fail, and every dictionary, backup
    /// and region folder the meshing commands name must be in the written case.
    /// </summary>
    private OutdoorPlusCaseCore Write(bool terrain, bool vegetation)
    {
        OutdoorPlusCaseCore c = Build(terrain, vegetation);
        // The transient defaults are applied to the built case before WriteCase, so the written
        // files carry them.
        CampusDefaults.ApplyProperTransient(c);
        Assert.DoesNotContain("WARNING", c.WriteCase());
        // ModLogs collects the outcome of each modification, and any failure parsed from it fails
        // the test.
        Assert.Empty(ModLogDiagnostics.FailedModifications(c.ModLogs.ToString()));

        // The commands of all parallel meshing steps are joined into one text for scanning.
        string commands = string.Join("\n", c.GetMeshingSteps(parallel: true).SelectMany(s => s.Commands));
        // Two scans collect paths. The first finds files copied from 0/ or system/ and the targets
        // of polyMesh moves; only one of its two groups matches, so the other adds an empty
        // string. The second maps each dictionary-driven utility to its Dict under system/, or
        // under the region subfolder when -region is given. For example, topoSet -region buildings
        // maps to system/buildings/topoSetDict.
        IEnumerable<string> named = Regex.Matches(commands, @"cp (?:-r )?((?:0|system)/\S+)|mv constant/polyMesh (\S+)")
            .Select(m => m.Groups[1].Value + m.Groups[2].Value)
            .Concat(Regex.Matches(commands, @"\b(blockMesh|surfaceFeatures|decomposePar|changeDictionary|createPatch|topoSet|setFields)\b(?: -region (\w+))?")
                .Select(m => $"system/{(m.Groups[2].Success ? m.Groups[2].Value + "/" : "")}{m.Groups[1].Value}Dict"));
        // Each path is passed as the failure message, so a missing file is named in the report.
        Assert.All(named, p => Assert.True(Path.Exists(Path.Combine(c.CaseDir, p)), p));
        return c;
    }

    /// <summary>
    /// The loader records the requested name before reading that STL from the test folder.
    /// </summary>
    private OutdoorPlusCaseCore Build(bool terrain, bool vegetation) => CampusDefaults.Build("campus", _dir, new double[6],
        terrain, name => { _asked.Add(name); return new STLMesh(Path.Combine(_dir, name)); }, vegetation);

    private string Read(string path) => File.ReadAllText(Path.Combine(_dir, "campus", path));

    [Fact]
    public void BuildAndWriteCaseComputeTheCampusFiles()
    {
        Write(terrain: false, vegetation: true);

        // Vegetation is asked for before the building.
        Assert.Equal(new[] { "Vegetation.stl", "Building.stl" }, _asked);
        Assert.Contains("flowDir    (1 0 0);", Read("0/air/U"));
        // The ambient and room tables seed the temperatures: 298.15 outside, 295.15 inside.
        Assert.Contains("(1000000 298.15)", Read("0/air/Tambient"));
        Assert.Contains("inletValue    uniform 298.15;", Read("0/air/T"));
        string room = Read("0/buildings/T_room.dat");
        Assert.Contains("(0   295.15)", room);
        Assert.Contains("(7200   295.15)", room);
        // The interior patch of Ts reads its ambient from the room table through a case-relative
        // path and starts at 295.15.
        Assert.Matches(@"interior\s*\{[^}]*Tamb    ""\$FOAM_CASE/0/buildings/T_room.dat"";\s*value    uniform 295.15;", Read("0/buildings/Ts"));

        // Both boxes together span x 0..20, y 0..10, z 0..12: the point sits at the refinement
        // box's centre, 1 below its top (12 + 1).
        string snappy = Read("system/snappyHexMeshDict.air");
        Assert.Contains("locationInMesh    (10 5 12);", snappy);
        Assert.Matches(@"buildings\s*\{\s*type    triSurfaceMesh;\s*file    ""buildings.stl"";", snappy);
        Assert.Matches(@"vegetation\s*\{\s*type    triSurfaceMesh;\s*file    ""vegetation.stl"";", snappy);
        // Building edges are refined to level 4.
        Assert.Matches(@"file    ""buildings.eMesh"";\s*level    4;", snappy);
        Assert.Contains("file    \"vegetation.eMesh\";", Read("system/snappyHexMeshDict.veg"));
        Assert.Contains("hex (0 1 2 3 4 5 6 7)", Read("system/blockMeshDict"));
        Assert.Contains("(\"vegetation.stl\" \"buildings.stl\" )", Read("system/surfaceFeaturesDict"));

        // The root and each region get a decomposeParDict with 8 subdomains, the same count the
        // parallel steps below run with.
        foreach (string dict in new[] { "system", "system/air", "system/vegetation", "system/buildings" })
            Assert.Contains("numberOfSubdomains    8;", Read(dict + "/decomposeParDict"));
        Assert.Matches(@"vegetation\s*\(\s*vegetation\s*\);", Read("system/controlDict"));
        Assert.Contains("zone    vegetation;", Read("system/air/setFieldsDict"));
        // The buildings topoSetDict holds four buildings_layer entries.
        Assert.Equal(4, Regex.Matches(Read("system/buildings/topoSetDict"), "name    buildings_layer").Count);
        // The ParaView state points at the case's UMCfoam.foam file.
        Assert.Contains("/campus/UMCfoam.foam\"", Read("main_scene.pvsm"));
    }

    [Fact]
    public void WithoutVegetationNoVegetationIsAskedForOrWritten()
    {
        OutdoorPlusCaseCore c = Write(terrain: false, vegetation: false);

        // Without vegetation, only the building is loaded.
        Assert.Equal(new[] { "Building.stl" }, _asked);
        Assert.DoesNotContain("vegetation", Read("system/snappyHexMeshDict.air"));
        Assert.DoesNotContain("vegetation", Read("system/controlDict"));
        Assert.Contains("(\"buildings.stl\" )", Read("system/surfaceFeaturesDict"));
        // Only the building: x 0..10, y 0..10, top 12.
        Assert.Contains("locationInMesh    (5 5 12);", Read("system/snappyHexMeshDict.air"));
        // No vegetation region folder is created under 0.
        Assert.False(Directory.Exists(Path.Combine(c.CaseDir, "0", "vegetation")));
    }

    [Fact]
    public void TerrainAddsTheSolidLayersUnderTheDomain()
    {
        // Under a comma-decimal culture every number is still written with a dot.
        var culture = Thread.CurrentThread.CurrentCulture;
        // The culture is restored in finally, so a failure inside Write does not leave de-DE set
        // for later tests on this thread.
        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try { Write(terrain: true, vegetation: true); }
        finally { Thread.CurrentThread.CurrentCulture = culture; }
        // Every written file is scanned for a digit, comma, digit pattern, which a comma decimal
        // separator would produce.
        Assert.All(Directory.GetFiles(Path.Combine(_dir, "campus"), "*", SearchOption.AllDirectories), f => Assert.DoesNotMatch(@"\d,\d", File.ReadAllText(f)));

        Assert.Matches(@"solid\s*\(\s*buildings\s*terrain\s*\);", Read("system/controlDict"));
        // Terrain layer 1 is 0.1 thick and layer 2 is 1.9 thick, each with its own extrude
        // dictionary.
        Assert.Contains("thickness    0.1;", Read("system/terrain/extrudeMeshDict_terrain_layer1"));
        Assert.Contains("thickness    1.9;", Read("system/terrain/extrudeMeshDict_terrain_layer2"));
        Assert.Equal(4, Regex.Matches(Read("system/terrain/topoSetDict"), "name    terrain_layer").Count);
        Assert.Matches(@"name    terrain_layer2;\s*buildingMaterialModel    Impermeable;", Read("constant/terrain/transportProperties"));
        Assert.Matches(@"terrain_to_air\s*\{[^}]*value    uniform 298.15;", Read("0/terrain/Ts"));
        Assert.Matches(@"underground\s*\{[^}]*value    uniform 0.012;", Read("0/air/w"));
        Assert.Contains("matchTolerance    0.1;", Read("system/terrain/changeDictionaryDict"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AblAndMeshPresetsLandOnTheCampusCase(bool terrain)
    {
        // The case is built but not passed through Write, so the presets act on the plain built
        // case.
        OutdoorPlusCaseCore c = Build(terrain, vegetation: true);
        Setting presets = UmfAblSetting.Build(5, 10, 3, 4, 0, 0.3);
        presets.AddSetting(UmfMeshSetting.Build(UmfMeshSetting.DefaultAddLayers, UmfMeshSetting.DefaultBoxRefinementLevel,
            UmfMeshSetting.DefaultMinRefinementCells, UmfMeshSetting.DefaultMaxLoadUnbalance, UmfMeshSetting.DefaultCellsBetweenLevels,
            UmfMeshSetting.DefaultResolveFeatureAngle, UmfMeshSetting.DefaultSnapTolerance, UmfMeshSetting.DefaultSnapSolverIterations,
            UmfMeshSetting.DefaultSnapRelaxIterations, UmfMeshSetting.DefaultSnapFeatureIterations, UmfMeshSetting.DefaultIncludedAngle));

        // Each entry's Modify returns a log line that must begin with ADDED or REPLACED.
        Assert.All(presets.Entries.Select(e => e.Modify(c)), log => Assert.Matches("^(ADDED|REPLACED) ", log));
        c.WriteCase();

        Assert.Matches(@"terrain\s*\{\s*type    nutkAtmRoughWallFunction;\s*z0    uniform 0.3;", Read("0/air/nut"));
        Assert.Matches(@"refinementBox\s*\{\s*mode    inside;\s*levels    \(\(1E15 2\)\);", Read("system/snappyHexMeshDict.terrain"));
    }

    [Fact]
    public void CampusStepsFollowTheRegions()
    {
        OutdoorPlusCaseCore c = Build(terrain: true, vegetation: false);
        string Names(IEnumerable<OpenFoamStep> steps) => string.Join(" ", steps.Select(s => s.Name));

        IReadOnlyList<OpenFoamStep> serial = c.GetMeshingSteps(parallel: false);
        // Numbers 06 and 07, which the vegetation steps use, are skipped here, and 05 is the
        // base-mesh restore.
        Assert.Equal("01_blockMesh 02_surfaceFeatures 03_snappyHexMesh_air 04_changeDictionary_air 04b_extractTerrainFromAir " +
            "05_restoreBaseMesh 08a_extrudeMesh_buildings 08b_extrudeMesh_buildings 09_createPatch_buildings 10_changeDictionary_buildings " +
            "11_topoSet_buildings 12_extrudeMesh_terrain_layer1 13_extrudeMesh_terrain_layer2 14_createPatch_terrain 15_changeDictionary_terrain 16_topoSet_terrain",
            Names(serial));
        // Index still counts from 1 to n without gaps, even though the names skip numbers.
        Assert.Equal(Enumerable.Range(1, serial.Count), serial.Select(s => s.Index));
        OpenFoamStep extract = serial.Single(s => s.Name == "04b_extractTerrainFromAir");
        // The extraction step must succeed and produce terrain.obj. Setting
        // includeTerrainExtraction to false leaves it out.
        Assert.True(extract.WaitForSuccess);
        Assert.Equal("terrain.obj", extract.ExpectedOutputFile);
        Assert.DoesNotContain("04b", Names(c.GetMeshingSteps(parallel: false, includeTerrainExtraction: false)));
        // The step at position 2 is the air snappyHexMesh, run on 8 ranks through the given
        // launcher.
        Assert.Contains($"mpiexec -np 8 snappyHexMesh -overwrite -parallel", string.Join("\n",
            c.GetMeshingSteps(parallel: true, mpiLauncher: "mpiexec")[2].Commands));

        // Serial and parallel simulation lists use different numbers and names; both sequences are
        // fixed here exactly as written.
        Assert.Equal("17_faceAgglomerateLog 19_viewFactorsGenGenLog 20_solarRayTracingGenLog 21_urbanMicroclimateFoam",
            Names(c.GetSimulationSteps(parallel: false)));
        IReadOnlyList<OpenFoamStep> run = c.GetSimulationSteps(parallel: true, includeReconstruct: true);
        Assert.StartsWith("18_decomposePar 19_faceAgglomerateLog 21_viewFactorsGenLog 22_solarRayTracingGenLog 23_urbanMicroClimateFoamLog ",
            Names(run));
        // With includeReconstruct, the last step reconstructs all regions.
        Assert.StartsWith("reconstructPar -allRegions", run[^1].Commands[0]);
        // Parallel region runs combine the OpenMpiOnlyFlags constant with 8 ranks.
        Assert.Contains($"{SimpleWindSteps.OpenMpiOnlyFlags} -np 8 faceAgglomerate -region air -parallel", run[1].Commands[0]);

        OutdoorPlusCaseCore v = Build(terrain: false, vegetation: true);
        Assert.EndsWith("05_snappyHexMesh_veg 06_createPatch_veg 07_changeDictionary_veg 08a_extrudeMesh_buildings 08b_extrudeMesh_buildings " +
            "09_createPatch_buildings 10_changeDictionary_buildings 11_topoSet_buildings 16_topoSet_air 17_setFields_air",
            Names(v.GetMeshingSteps(parallel: false)));
        IReadOnlyList<OpenFoamStep> vegRun = v.GetSimulationSteps(parallel: false);
        // With vegetation, the second simulation step computes LAI on the air region, and the
        // third runs view factors for the vegetation region.
        Assert.Equal("calcLAI -region air 2>&1 | tee 18_calcLAIGenLog.txt", vegRun[1].Commands[0]);
        Assert.StartsWith("viewFactorsGen -region vegetation", vegRun[2].Commands[0]);
    }

    [Fact]
    public void SimpleWindStepsMeshAndSolveInOrder()
    {
        // The plain wind case uses 4 processors; with includeTopoSet, 05_topoSet sits between
        // renumbering and checkMesh.
        Assert.Equal(new[] { "01_blockMesh", "02_surfaceFeatures", "03_snappyHexMesh", "04_renumberMesh", "05_topoSet", "06_checkMesh" },
            SimpleWindSteps.GetMeshingSteps(4, parallel: false, includeTopoSet: true).Select(s => s.Name));
        IReadOnlyList<string> parallel = SimpleWindSteps.GetMeshingSteps(4, parallel: true)[2].Commands;
        // In parallel, the snappyHexMesh step decomposes, runs through mpirun, reconstructs only
        // the mesh and removes the processor folders. Every command tees into one log file, and -a
        // appends after the first.
        Assert.Equal(new[] { "decomposePar -force 2>&1 | tee 03_snappyHexMesh.txt",
            $"mpirun {SimpleWindSteps.OpenMpiOnlyFlags} -np 4 snappyHexMesh -overwrite -parallel 2>&1 | tee -a 03_snappyHexMesh.txt",
            "reconstructPar -constant -latestTime -noFields 2>&1 | tee -a 03_snappyHexMesh.txt", "rm -rf processor*" }, parallel);

        // The 50 and the final 2 reappear below as the warmup endTime and the
        // nNonOrthogonalCorrectors value.
        var warmup = new SimpleWindSteps.WindWarmup(50, "500", "100", "Gauss linearUpwind grad(U)", "Gauss upwind", "0.7", "0.5", 2);
        IReadOnlyList<OpenFoamStep> solve = SimpleWindSteps.GetSimulationSteps(4, parallel: true, PolyMeshProvisionMode.Symlink,
            potentialFoam: true, warmup: warmup);
        // Symlink mode links the shared mesh from ../../mesh instead of copying it.
        Assert.Contains("ln -sfn ../../mesh/constant/polyMesh constant/polyMesh", solve[0].Commands[0]);
        List<string> cmds = solve[1].Commands.ToList();
        Assert.StartsWith("potentialFoam -initialiseUBCs", cmds[0]);
        Assert.StartsWith("decomposePar -force 2>&1", cmds[1]);
        // endTime is set to 50 before the warmup foamRun that logs to run_01a_warmup.txt.
        Assert.True(cmds.FindIndex(s => s.Contains("endTime -set 50")) < cmds.FindIndex(s => s.Contains("run_01a_warmup.txt") && s.Contains("foamRun")));
        Assert.Contains(cmds, s => s.Contains("\"SIMPLE/nNonOrthogonalCorrectors\" -set 2"));
        Assert.Equal("rm -rf processor*", cmds[^1]);

        // A resumed run keeps its time folders, skips potentialFoam and decomposes the latest time only.
        IReadOnlyList<OpenFoamStep> resumed = SimpleWindSteps.GetSimulationSteps(4, parallel: true, PolyMeshProvisionMode.Copy,
            potentialFoam: true, freshStart: false);
        // Copy mode's first command is a batch if exist check on constant\polyMesh, and a resumed
        // run has no loop that removes %%d folders.
        Assert.StartsWith("if exist constant\\polyMesh", resumed[0].Commands[0]);
        Assert.DoesNotContain(resumed[0].Commands, s => s.Contains("rmdir /s /q \"%%d\""));
        Assert.StartsWith("decomposePar -force -latestTime", resumed[1].Commands[0]);
    }
}
