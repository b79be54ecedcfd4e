/*
 * Tests the case folder round trip. ParseMultiRegionOFCase reads a case tree into typed file
 * containers, dictionaries are written back and reread unchanged, and a Case writes its containers
 * together with a ParaView state and a foam file. ContainersCase is a minimal concrete Case built
 * from the given containers. The tests build their folders through TempFolder's _dir and Put.
 */
using MetaFOAM;
using Xunit;

namespace GalreDor.Tests.MetaFOAM;

/// <summary>A case holding the containers a test gives it (Case is abstract).</summary>
sealed class ContainersCase : Case
{
    public ContainersCase(string name, string workDir, params FileContainer[] containers) : base(name, workDir)
    {
        foreach (var fc in containers) AddFileContainer(fc);
    }

    /// <summary>
    /// WriteCase takes its ParaView state from this resource name; with it, the log carries a
    /// warning that the state could not be created.
    /// </summary>
    protected override string? ParaviewStateResourceName => "MetaFOAM.Resources.none.pvsm";
}

public sealed class CaseFolderTests : TempFolder
{
    [Fact]
    public void CaseFolderReadsIntoContainersAndDictionariesWriteBack()
    {
        var caseDir = Path.Combine(_dir, "case1");
        // Files differ by content and place: a FoamFile header, a bare parenthesised list, a
        // shebang script, a batch file, an empty file and plain text. Of these, system/empty and
        // system/notes end up in neither list below.
        Put("case1/system/controlDict", "FoamFile\n{\n    object controlDict;\n}\napplication foamRun;\nendTime 100;\n");
        Put("case1/0/air/U", "FoamFile\n{\n    object U;\n}\ninternalField uniform (0 0 0);\n");
        Put("case1/system/points", "(\n0 1\n)\n");
        Put("case1/system/Allrun", "#!/bin/sh\nblockMesh\n");
        Put("case1/system/run.batch", "call blockMesh\n");
        Put("case1/system/empty", "");
        Put("case1/system/notes", "plain text\n");
        var stl = new Aabb(new Vec3(0, 0, 0), new Vec3(1, 1, 1));
        Directory.CreateDirectory(Path.Combine(caseDir, "constant", "triSurface"));
        MeshPrimitives.Box(stl).WriteASCIISTL(Path.Combine(caseDir, "constant", "triSurface", "box.stl"));
        // Put returns the path it wrote. The file under misc is the only one expected in
        // ignoredFiles.
        var ignored = Put("case1/misc/notes", "x");

        Util.ParseMultiRegionOFCase(caseDir, out var fcs, out var ignoredFiles);

        Assert.Equal(new[] { ignored }, ignoredFiles);
        var byName = fcs.ToDictionary(fc => fc.Address.FileName);
        // Ordinal order puts upper case first: Allrun and U come before the lower-case names.
        Assert.Equal(new[] { "Allrun", "U", "box.stl", "controlDict", "points", "run.batch" }, byName.Keys.Order(StringComparer.Ordinal));
        Assert.IsType<DictionaryContainer>(byName["controlDict"]);
        Assert.IsType<ListContainer>(byName["points"]);
        Assert.IsType<ScriptContainer>(byName["Allrun"]);
        Assert.IsType<TextContainer>(byName["run.batch"]);
        // A box written as STL has 12 triangles of 3 vertices each, 36 in total.
        Assert.Equal(36, Assert.IsType<MeshContainer>(byName["box.stl"]).STLMesh!.Vertices.Count);
        // The air folder between 0 and the file name becomes the region part of the Address.
        Assert.Equal(new Address(TopFolder.Zero, "air", "U"), byName["U"].Address);

        var outDir = Path.Combine(_dir, "copy");
        // Only the two dictionaries are written to the copy folder, so rereading it finds just
        // those two.
        foreach (var fc in fcs.OfType<DictionaryContainer>()) Assert.True(fc.Write(outDir));
        Util.ParseMultiRegionOFCase(outDir, out var reread, out _);
        Assert.Equal(2, reread.Count);
        foreach (var fc in reread)
            Assert.Equal(byName[fc.Address.FileName].GetRawContent(), fc.GetRawContent());
        Assert.Equal("100", reread.Single(fc => fc.Address.FileName == "controlDict").Foamonary.GetValue("endTime"));

        // A missing case folder throws rather than returning empty lists.
        Assert.Throws<DirectoryNotFoundException>(() => Util.ParseMultiRegionOFCase(Path.Combine(_dir, "none"), out _, out _));
    }

    [Fact]
    public void CaseWritesContainersAndParaviewFileAndReadsLogs()
    {
        var dict = new DictionaryContainer(new Address(TopFolder.system, "controlDict"), "application foamRun;");
        var raw = new RawContainer(new Address(TopFolder.constant, "air", "g"), "value (0 0 -9.81);\n");
        var c = new ContainersCase("c1", _dir, dict, raw);

        var log = c.WriteCase();

        Assert.Contains("'controlDict' was written", log);
        Assert.Contains("'g' was written", log);
        Assert.Contains("WARNING: Unable to create ParaView state", log);
        // On write, a dictionary entry is re-formatted with four spaces between key and value and
        // a platform line ending. The raw container keeps its text exactly.
        Assert.Equal("application    foamRun;" + Environment.NewLine, File.ReadAllText(Path.Combine(c.CaseDir, "system", "controlDict")));
        Assert.Equal("value (0 0 -9.81);\n", File.ReadAllText(Path.Combine(c.CaseDir, "constant", "air", "g")));
        // UMCfoam.foam is written as an empty file.
        Assert.Equal(0, new FileInfo(Path.Combine(c.CaseDir, "UMCfoam.foam")).Length);

        File.WriteAllText(Path.Combine(c.CaseDir, "log.foamRun"), "End");
        // A log written after WriteCase is returned both by name and by content.
        c.ReadCaseLogs(out var names, out var contents);
        Assert.Equal(new[] { "log.foamRun" }, names);
        Assert.Equal(new[] { "End" }, contents);
    }

    [Fact]
    public void CaseNameAndFolderAreValidated()
    {
        // A name with a space or punctuation is refused, and so is a work folder path containing
        // .. segments.
        Assert.Contains("Invalid identifier", Assert.Throws<ArgumentException>(() => new ContainersCase("my case!", _dir)).Message);
        Assert.Contains("Path traversal", Assert.Throws<ArgumentException>(() => new ContainersCase("c1", "runs/../etc")).Message);
    }

    [Fact]
    public void ParaviewStatePlaceholderBecomesCaseFolder()
    {
        var state = "<Property value=\"__GALREDOR_CASE_DIR__\\VTK\\x.vtk\"/>";
        var sep = Path.DirectorySeparatorChar;
        // The placeholder becomes the case folder, and the backslashes after it become the
        // platform separator.
        Assert.Equal($"<Property value=\"/runs/c1{sep}VTK{sep}x.vtk\"/>", Case.SubstituteCaseDir(state, "/runs/c1"));
    }

    [Fact]
    public void ClearDirectoryEmptiesButKeepsTheRoot()
    {
        Put("a/b/c.txt", "x");
        Put("top.txt", "x");
        // Everything below _dir is removed, both nested folders and top-level files, while _dir
        // itself remains.
        Util.ClearDirectory(_dir);
        Assert.True(Directory.Exists(_dir));
        Assert.Empty(Directory.EnumerateFileSystemEntries(_dir));
    }
}
