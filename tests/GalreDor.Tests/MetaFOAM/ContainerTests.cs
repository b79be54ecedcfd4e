/*
 * Exercises the MetaFOAM file containers (text, script, list, dictionary and mesh) through
 * in-memory edits, chained copies, writes into a temporary case folder, re-reads through
 * Util.ParseMultiRegionOFCase, and JSON round trips. xUnit builds a new instance for each test, so
 * every test gets its own temp directory, and Dispose deletes it. ReadCase writes one file under
 * "case" and then parses that whole folder. Tests that call Assert.Single on its result therefore
 * rely on the folder holding nothing else.
 */
using MetaFOAM;
using Newtonsoft.Json;
using Xunit;

namespace GalreDor.Tests.MetaFOAM;

public class ContainerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("mf").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Splitting on a null separator array splits on any whitespace, so every run of spaces, tabs
    /// and newlines becomes one space. For example "a\n  (b)" becomes "a (b)", which lets
    /// assertions ignore indentation.
    /// </summary>
    private static string Flat(string text) => string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// TypeNameHandling.Auto writes "$type" only where a runtime type differs from the declared
    /// one. DictionaryTests uses the same setting before calling Util.DeSerialize.
    /// </summary>
    private static string Json(FileContainer fc) =>
        JsonConvert.SerializeObject(fc, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto });

    private List<FileContainer> ReadCase(string relPath, string text)
    {
        string path = Path.Combine(_dir, "case", relPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        // The second out value is discarded; only the parsed containers matter here.
        Util.ParseMultiRegionOFCase(Path.Combine(_dir, "case"), out var fcs, out _);
        return fcs;
    }

    [Fact]
    public void TextContainerLinesCanBeModifiedAndComeBackFromJson()
    {
        var text = new TextContainer(new Address(TopFolder.system, "run.batch"), "echo a\necho b");

        // Key "2" selects the second line, counting from one. The log begins with "REPLACED" when
        // that line is overwritten.
        Util.Modify(text, "2", "echo c", false, out string log);

        Assert.StartsWith("REPLACED", log);
        // Two chained Copy calls must keep the edited lines. The raw content ends every line with
        // "\n", including the last one.
        Assert.Equal("echo a\necho c\n", text.Copy().Copy().GetRawContent());
        Assert.Equal(["echo a", "echo c"], Util.DeSerialize(Json(text))!.GetValues());
    }

    [Fact]
    public void ScriptIsCopiedAndWrittenAsItsOwnTextWithLfEndings()
    {
        // The input has CRLF endings, and Assert.Single shows that a file named Allrun under
        // system is read as a ScriptContainer.
        var script = Assert.IsType<ScriptContainer>(Assert.Single(ReadCase("system/Allrun", "#!/bin/sh\r\nblockMesh\r\n")));

        Assert.True(script.Copy().Copy().Write(Path.Combine(_dir, "out")));

        // The file written back holds the same text with every CRLF turned into LF.
        Assert.Equal("#!/bin/sh\nblockMesh\n", File.ReadAllText(Path.Combine(_dir, "out", "system", "Allrun")));
    }

    [Fact]
    public void MeshReadFromCaseIsWrittenBackUnderItsOwnName()
    {
        const string stl = "solid box\nfacet normal 0 0 1\nouter loop\nvertex 0 0 0\nvertex 1 0 0\nvertex 0 1 0\nendloop\nendfacet\nendsolid box\n";
        var mesh = Assert.IsType<MeshContainer>(Assert.Single(ReadCase("constant/triSurface/box.stl", stl)));

        mesh.Write(Path.Combine(_dir, "out"));

        // Exactly one file, box.stl, appears; no differently named copy is written beside it.
        Assert.Equal(["box.stl"], Directory.GetFiles(Path.Combine(_dir, "out", "constant", "triSurface")).Select(Path.GetFileName));
    }

    [Fact]
    public void ListKeepsRowsAfterACountLine()
    {
        // The leading "2" is a count line rather than a row, so exactly two rows are kept under
        // the root key " ".
        var list = new ListContainer(new Address(TopFolder.constant, "IDN"), "2\n(\n(0 100)\n(3600 200)\n)\n");

        Assert.Equal(2, list.Foamonary.GetFoamonary(" ").Count());
    }

    [Fact]
    public void ListItemsPrintWithoutTheirIndexKeys()
    {
        var list = new ListContainer(new Address(TopFolder.constant, "IDN"), "(\n(0 100)\n(3600 (1 2 3))\n)\n");
        var probes = new DictionaryContainer(new Address(TopFolder.system, "probes"), "probeLocations\n(\n(1 2 3)\n);\n");
        var vector = new Foamist();
        foreach (var c in new[] { "7", "8", "9" }) vector.AddValue(c);

        // With true, the vector is added as a new list item rather than replacing the existing
        // one, as the expected "( (1 2 3) ( 7 8 9 ) )" shows.
        Util.Modify(probes, "probeLocations", vector, true, out _);

        // Items print without their index keys, and the closing parenthesis gains a ";".
        Assert.Equal("(\n(0 100)\n(3600 (1 2 3))\n);\n", list.GetRawContent());
        Assert.Equal(list.GetRawContent(), list.Copy().GetRawContent());
        Assert.Equal("probeLocations ( (1 2 3) ( 7 8 9 ) );", Flat(probes.GetRawContent()));
    }

    [Fact]
    public void TimeValueListIsWrittenInvariantReadBackAndCleared()
    {
        var culture = Thread.CurrentThread.CurrentCulture;
        // de-DE formats 1800.5 as "1800,5". The write must still produce "1800.5" so the file
        // parses back; the finally block restores the culture for other tests.
        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            new ListContainer(new Address(TopFolder.Zero, "air", "Tambient"), [0, 1800.5], ["293", "295"]).Write(Path.Combine(_dir, "case"));
        }
        finally { Thread.CurrentThread.CurrentCulture = culture; }

        Util.ParseMultiRegionOFCase(Path.Combine(_dir, "case"), out var fcs, out _);
        var list = Assert.IsType<ListContainer>(Assert.Single(fcs));

        // Each row reads back as a "Dictionary" marker followed by its time and its value, in the
        // order written.
        Assert.Equal(["Dictionary", "0", "293", "Dictionary", "1800.5", "295"], list.GetValues());
        list.Clear();
        Assert.Empty(list.GetKeys());
    }

    [Fact]
    public void MeshContainerComesBackFromJson()
    {
        // A single ASCII triangle whose face refers to vertices 0, 1 and 2.
        var stl = new STLMesh(StlFormat.ASCII, [[0, 0, 0], [1, 0, 0], [0, 1, 0]], [[0, 1, 2]]);
        var json = Json(new MeshContainer(new Address(TopFolder.constant, ["triSurface"], "box"), stl));

        var mesh = Assert.IsType<MeshContainer>(Util.DeSerialize(json));

        Assert.Equal([0, 1, 2], Assert.Single(mesh.STLMesh!.Faces));
    }
}
