/*
 * Lays out fake postProcessing trees with TempFolder.Put and checks the result readers. Probe
 * files are found across restart time folders and both region layouts, then merged by time. The
 * modification-log scanner deduplicates failures and builds warnings. Cell counts come from the
 * owner file header, plain or gzipped, and drive the CPU suggestions. The mesh-size estimate adds
 * refined volumes and surfaces.
 */
using System.IO.Compression;
using MetaFOAM;
using Xunit;

namespace GalreDor.Tests.MetaFOAM;

public sealed class ResultsTests : TempFolder
{
    [Fact]
    public void ProbeHistoryIsMergedAcrossRestartFolders()
    {
        // Folder 0 has header comments and rows for times 1 and 2, with a huge 1e301 component at
        // time 2. Restart folder 1.5 repeats time 2 with different values and adds time 3.
        Put("postProcessing/probes1/0/U", "# Probe 0 (1.5 0 2)\n# Probe 1 (3 4 5)\n#  Time\n"
            + "           1        (1 0 0)        (2 0 0)\n           2    (1e301 0 0)        (3 0 0)\n");
        var restart = Put("postProcessing/probes1/1.5/U", "2 (9 9 9) (9 9 9)\n3 (4 0 0) (5 0 0)\n");

        // With a 0 and a 1.5 folder present, the latest file is the one in 1.5.
        Assert.True(ProbeParsing.TryFindProbeFile(_dir, "probes1", "", "U", out var latest));
        Assert.Equal(restart, latest);
        // "1.50" finds folder 1.5, so the time is matched by value rather than by text.
        Assert.True(ProbeParsing.TryFindProbeFileAtTime(_dir, "probes1", "", "U", "1.50", out var atTime));
        Assert.Equal(restart, atTime);
        Assert.False(ProbeParsing.TryFindProbeFileAtTime(_dir, "probes1", "", "U", "7", out _));
        Assert.False(ProbeParsing.TryFindProbeFile(_dir, "probes1", "", "p", out _));

        // Each time appears once after merging. At time 2 the value comes from folder 0, where
        // 1e301 is read as NaN; the 9s from folder 1.5 do not win. Samples are indexed
        // [time][probe][component].
        Assert.True(ProbeParsing.TryParseAllProbeFiles(_dir, "probes1", "", "U", out var data));
        Assert.True(data.IsVector);
        Assert.Equal(new[] { "1", "2", "3" }, data.TimeSteps);
        Assert.True(double.IsNaN(data.Samples[1][0][0]));
        Assert.Equal(new[] { 5.0, 0, 0 }, data.Samples[2][1]);
    }

    [Fact]
    public void RegionProbesAreFoundInBothLayouts()
    {
        // The region sits before the probe name in one layout and after it in the other. Both
        // files are merged, giving times 0.5 and 1. The scalar 2e300 is read as NaN.
        Put("postProcessing/air/probes2/0/p", "0.5 1.5 2e300\n");
        Put("postProcessing/probes2/air/10/p", "1 7 8\n");

        Assert.True(ProbeParsing.TryParseAllProbeFiles(_dir, "probes2", "air", "p", out var data));
        Assert.False(data.IsVector);
        Assert.Equal(new[] { "0.5", "1" }, data.TimeSteps);
        Assert.Equal(1.5, data.Samples[0][0][0]);
        Assert.True(double.IsNaN(data.Samples[0][1][0]));
        Assert.Equal(new[] { 8.0 }, data.Samples[1][1]);
    }

    [Theory]
    [InlineData("1 (1 2)", "Vector parsing failed")]
    [InlineData("1 (1 2 3", "Vector parsing failed")]
    [InlineData("12", "could not be parsed")]
    [InlineData("1 abc", "'abc'")]
    public void MalformedProbeRowThrows(string row, string message)
    {
        var file = Put("probe", "# header\n" + row + "\n");
        Assert.Contains(message, Assert.Throws<FormatException>(() => ProbeParsing.TryParseProbeFile(file, out _)).Message);
    }

    [Fact]
    public void ProbeFileWithoutRowsIsNotData()
    {
        // A header-only file returns false with an empty, non-null TimeSteps. A missing file also
        // returns false.
        Assert.False(ProbeParsing.TryParseProbeFile(Put("probe", "# only a header\n\n"), out var data));
        Assert.Empty(data.TimeSteps);
        Assert.False(ProbeParsing.TryParseProbeFile(Path.Combine(_dir, "none"), out _));
    }

    [Fact]
    public void FailedModificationsAreListedOncePerFile()
    {
        var sep = Path.DirectorySeparatorChar;
        // The same controlDict failure appears twice, once ending in \r\n, and is counted once.
        // The missing-container line counts as a failure, and the REPLACED line does not.
        var logs = $"REPLACED entry with 'endTime' in File 'system{sep}controlDict'\n"
            + $"FAILED MODIFICATION: Subkey 'x' was not found in FileContainer system{sep}controlDict\n"
            + $"FAILED MODIFICATION: Subkey 'x' was not found in FileContainer system{sep}controlDict\r\n"
            + $"File container \"system{sep}fvSolution\" was not found. Entry was be ignored.\n";

        Assert.Equal(2, ModLogDiagnostics.FailedModifications(logs).Count);
        Assert.Equal(new[] { $"FAILED MODIFICATION: Subkey 'x' was not found in FileContainer system{sep}controlDict" },
            ModLogDiagnostics.FailedModifications(logs, "CONTROLDICT"));
        Assert.StartsWith("Time step: 1 entry did not reach the case", ModLogDiagnostics.BuildWarning(logs, "Time step", "controlDict"));
        // maxListed 1 lists one of the two failures and appends "(+1 more)". Empty logs, or a
        // filter that matches nothing, give null.
        var all = ModLogDiagnostics.BuildWarning(logs, "All", "", maxListed: 1);
        Assert.StartsWith("All: 2 entries did not reach", all);
        Assert.EndsWith("(+1 more)", all);
        Assert.Null(ModLogDiagnostics.BuildWarning("", "All", ""));
        Assert.Null(ModLogDiagnostics.BuildWarning(logs, "All", "fvSchemes"));
    }

    [Fact]
    public void CellCountIsReadFromOwnerHeaderAndDrivesCpuCount()
    {
        // The cell count sits in the note after nCells. The default mesh has 120000 cells, region
        // air 250 (gzipped), region veg 0 (rejected), and region terrain has no owner file.
        const string header = "FoamFile\n{\n    class labelList;\n    note \"nPoints:1000 nCells:{0} nFaces:3000\";\n    object owner;\n}\n";
        Put("constant/polyMesh/owner", header.Replace("{0}", "120000"));
        // Put creates the folders and an empty file, which File.Create then truncates. Disposing
        // the GZipStream closes the file stream as well.
        using (var gz = new GZipStream(File.Create(Put("constant/air/polyMesh/owner.gz", "")), CompressionLevel.Fastest))
            gz.Write(System.Text.Encoding.ASCII.GetBytes(header.Replace("{0}", "250")));
        Put("constant/veg/polyMesh/owner", header.Replace("{0}", "0"));

        Assert.True(PolyMeshInfo.TryReadCellCount(_dir, out var cells));
        Assert.Equal(120000, cells);
        Assert.True(PolyMeshInfo.TryReadCellCount(_dir, out cells, "air"));
        Assert.Equal(250, cells);
        Assert.False(PolyMeshInfo.TryReadCellCount(_dir, out _, "veg"));
        Assert.False(PolyMeshInfo.TryReadCellCount(_dir, out _, "terrain"));

        // test.runsettings sets DOTNET_PROCESSOR_COUNT=8 for the test host: 7 usable cores.
        Assert.Equal(8, Environment.ProcessorCount);
        // 120000 cells give 3 solver CPUs. The unreadable veg count falls back to all 7 free
        // cores. For meshing, the count read from the mesh takes precedence over the 5,000,000
        // estimate, giving 2. The estimate is used only when no mesh exists; with neither, all 7
        // free cores are used.
        Assert.Equal(3, DecompositionAdvisor.AutoCpusFor(_dir));
        Assert.Equal(7, DecompositionAdvisor.AutoCpusFor(_dir, "veg"));
        Assert.Equal(2, DecompositionAdvisor.AutoMeshingCpusFor(_dir, 5_000_000));
        var empty = Path.Combine(_dir, "empty");
        Assert.Equal(3, DecompositionAdvisor.AutoMeshingCpusFor(empty, 250_000));
        Assert.Equal(7, DecompositionAdvisor.AutoMeshingCpusFor(empty));
    }

    [Theory]
    [InlineData(120_000, 8, 3, 2)]
    [InlineData(1_000_000, 8, 7, 7)]
    [InlineData(0, 8, 7, 7)]
    [InlineData(5, 1, 1, 1)]
    public void CpuSuggestionIsCeilingOfCellsPerRankClampedToFreeCores(long cells, int cores, int solver, int meshing)
    {
        Assert.Equal(solver, DecompositionAdvisor.SuggestCpus(cells, cores));
        Assert.Equal(meshing, DecompositionAdvisor.SuggestMeshingCpus(cells, cores));
    }

    [Fact]
    public void MeshSizeEstimateAddsRefinedVolumesAndSurfaces()
    {
        // 1000 base cells with one volume and one surface at level 2 estimate 2550. A negative
        // base, a zero or NaN volume and a level-0 surface add nothing, and the total is 0 rather
        // than negative.
        Assert.Equal(2550, MeshSizeEstimator.Estimate(1000,
            new[] { new MeshSizeEstimator.RefinedVolume(1000, 2) }, new[] { new MeshSizeEstimator.RefinedSurface(200, 2) }));
        Assert.Equal(0, MeshSizeEstimator.Estimate(-5,
            new[] { new MeshSizeEstimator.RefinedVolume(0, 1), new MeshSizeEstimator.RefinedVolume(double.NaN, 1) },
            new[] { new MeshSizeEstimator.RefinedSurface(10, 0) }));
    }
}
