/*
 * Applies Setting entries to in-memory case containers and checks each entry's log line and the
 * resulting dictionary. Also checks setting merges, the ABL inlet and snappy mesh builders, and
 * the small preset lookups for numerics, turbulence model, material and refinement-member text.
 */
using MetaFOAM;
using Xunit;

namespace GalreDor.Tests.MetaFOAM;

public class SettingTests
{
    /// <summary>
    /// Builds a 0/air/&lt;field&gt; container: optional leading text, then a boundaryField with
    /// empty front, back and terrain patches.
    /// </summary>
    static DictionaryContainer Dict(string field, string text = "") =>
        new(new Address(TopFolder.Zero, "air", field),
            text + "boundaryField\n{\n    front\n    {\n    }\n    back\n    {\n    }\n    terrain\n    {\n    }\n}\n");

    static readonly Address U = new(TopFolder.Zero, "air", "U");

    [Fact]
    public void EntriesModifyTheCaseAndLogWhatHappened()
    {
        // Only U exists in the case, with an internalField and a one-point vertices list.
        var c = new ContainersCase("c1", "", Dict("U", "internalField uniform (0 0 0);\nvertices\n(\n    (0 0 0)\n);\n"));
        var inlet = new Foamonary();
        inlet.AddValue("type", "fixedValue");

        var setting = new Setting();
        // The entries are ordered to exercise each path in turn: replace; add a key inside an
        // existing patch; add a whole new patch dictionary; append to a list (flag true); fail on
        // a missing patch; fail when descending into a plain value; fail on an empty subkey;
        // ignore an entry whose file is absent.
        setting.AddEntry(new Entry(U, new EntryKey("internalField"), new Value("uniform", new[] { 1.0, 0, 0 })));
        setting.AddEntry(new Entry(U, new EntryKey("boundaryField", "front", "type"), "slip"));
        setting.AddEntry(new Entry(U, new EntryKey("boundaryField", "inlet"), inlet));
        setting.AddEntry(new Entry(U, new EntryKey("vertices"), inlet, true));
        setting.AddEntry(new Entry(U, new EntryKey("boundaryField", "side", "type"), "wall"));
        setting.AddEntry(new Entry(U, new EntryKey("internalField", "x"), "1"));
        setting.AddEntry(new Entry(U, new EntryKey("boundaryField", "", "type"), "wall"));
        setting.AddEntry(new Entry(new Address(TopFolder.Zero, "air", "k"), new EntryKey("x"), "1"));

        // Entries are applied in order to the same case, so each change builds on the previous
        // ones. Each Modify returns one log line.
        var logs = setting.Entries.Select(e => e.Modify(c)).ToArray();

        var sep = Path.DirectorySeparatorChar;
        // The log text is compared verbatim, with paths built using the platform directory
        // separator.
        Assert.Equal(new[]
        {
            $"REPLACED entry with 'internalField' in File '0{sep}air{sep}U'",
            $"ADDED entry with 'boundaryField.front.type' in File '0{sep}air{sep}U'",
            $"ADDED entry with 'boundaryField.inlet' in File '0{sep}air{sep}U'",
            $"ADDED TO LAST the entry in collection 'vertices' in File '0{sep}air{sep}U'",
            $"FAILED MODIFICATION: Subkey 'side' was not found in FileContainer 0{sep}air{sep}U",
            $"FAILED MODIFICATION: Subkey 'internalField' not found in FileContainer 0{sep}air{sep}U",
            $"FAILED MODIFICATION: Empty subkey given to modify Entry in FileContainer 0{sep}air{sep}U",
            $"File container \"0{sep}air{sep}k\" was not found. Entry was be ignored.",
        }, logs);
        var root = c.FileContainers[0].Foamonary;
        Assert.Equal("uniform (1 0 0)", root.GetValue("internalField"));
        Assert.Equal("slip", root.GetFoamonary("boundaryField").GetFoamonary("front").GetValue("type"));
        Assert.Equal("fixedValue", root.GetFoamonary("boundaryField").GetFoamonary("inlet").GetValue("type"));
        // The appended dictionary gets key "1", after the existing item 0, and is stored as the
        // very same instance.
        Assert.Same(inlet, root.GetFoamonary("vertices").GetFoamonary("1"));

        // Appending a plain string to a list through AddToLast throws.
        var ex = Assert.ThrowsAny<Exception>(() => new Entry(U, new EntryKey("vertices"), "(1 1 1)", true).Modify(c));
        Assert.Contains("Cannot 'AddToLast' a value that is a string", ex.Message);
    }

    [Fact]
    public void AddSettingMergesEntriesAndStartHour()
    {
        // AddSetting appends the other setting's entries. A merged setting that sets no start hour
        // leaves 5 in place, and one that sets 9 replaces it.
        var copy = new Setting { StartHourOfYear = 5 };
        copy.AddEntry(new Entry(U, new EntryKey("x"), "1"));

        copy.AddSetting(new Setting(new List<Entry> { new(U, new EntryKey("y"), "2") }));
        Assert.Equal(2, copy.Entries.Count);
        Assert.Equal(5, copy.StartHourOfYear);
        copy.AddSetting(new Setting { StartHourOfYear = 9 });
        Assert.Equal(9, copy.StartHourOfYear);
    }

    [Fact]
    public void AblSettingFillsInletProfilesOfTheCase()
    {
        // The components 3 and 4 give internalField (3 4 0). The direction is that vector divided
        // by its length 5, so flowDir is (0.6 0.8 0). The height 10 becomes Zref and 0.1 becomes
        // z0.
        var setting = UmfAblSetting.Build(5, 10, 3, 4, 0, 0.1);
        var c = new ContainersCase("abl", "", Dict("U", "internalField uniform (0 0 0);\n"), Dict("k"), Dict("epsilon"), Dict("nut"));

        Assert.Equal(18, setting.Entries.Count);
        Assert.All(setting.Entries.Select(e => e.Modify(c)), log => Assert.Matches("^(ADDED|REPLACED) ", log));

        // FileContainers follow the constructor order U, k, epsilon, nut, so index 1 is k and
        // index 3 is nut.
        var u = c.FileContainers[0].GetRawContent();
        Assert.Contains("internalField    uniform (3 4 0);", u);
        Assert.Contains("flowDir    (0.6 0.8 0);", u);
        Assert.Contains("z0    uniform 0.1;", u);
        Assert.Contains("value    uniform (3 4 0);", u);
        Assert.Contains("Zref    10;", c.FileContainers[1].GetRawContent());
        Assert.Contains("z0    uniform 0.1;", c.FileContainers[3].GetRawContent());

        // A zero last argument (z0) throws ArgumentOutOfRangeException, and a zero velocity vector
        // throws ArgumentException.
        Assert.Throws<ArgumentOutOfRangeException>(() => UmfAblSetting.Build(5, 10, 1, 0, 0, 0));
        Assert.Throws<ArgumentException>(() => UmfAblSetting.Build(5, 10, 0, 0, 0, 0.1));
    }

    [Fact]
    public void MeshSettingTargetsEachRegionSnappyDict()
    {
        // The 29 entries split across three region snappy dicts (10 + 9 + 9) and one
        // surfaceFeaturesDict entry. The refinement box gets level 3 at the distance 1E15, and the
        // first entry's value is "on".
        var setting = UmfMeshSetting.Build(true, 3, 0, 0.1, 2, 10, 1, 80, 8, 20, 90);

        Assert.Equal(29, setting.Entries.Count);
        var perFile = setting.Entries.GroupBy(e => e.Address.FileName).ToDictionary(g => g.Key, g => g.Count());
        Assert.Equal(10, perFile["snappyHexMeshDict.air"]);
        Assert.Equal(9, perFile["snappyHexMeshDict.veg"]);
        Assert.Equal(9, perFile["snappyHexMeshDict.terrain"]);
        Assert.Equal(1, perFile["surfaceFeaturesDict"]);
        var levels = setting.Entries.First(e => e.Key.ToString() == "castellatedMeshControls.refinementRegions.refinementBox.levels");
        Assert.Equal("((1E15 3))", levels.Value);
        Assert.Equal("on", setting.Entries[0].Value);
    }

    [Theory]
    [InlineData(-3, 1, "0.6")]
    [InlineData(3, 3, "0.45")]
    [InlineData(99, 5, "0.3")]
    public void NumericsLevelIsClampedToFivePresets(int asked, int level, string pressureRelaxation)
    {
        var profile = NumericsProfile.ForLevel(asked);
        Assert.Equal(level, profile.Level);
        Assert.Equal(pressureRelaxation, profile.PressureRelaxationText);
    }

    [Theory]
    [InlineData("kOmegaSST", "kOmegaSST", "omega", "(p U k omega)")]
    [InlineData("RNGkEpsilon", "RNGkEpsilon", "epsilon", "(p U k epsilon)")]
    [InlineData("bogus", "realizableKE", "epsilon", "(p U k epsilon)")]
    public void TurbulenceModelPicksItsSecondField(string asked, string model, string field, string residuals)
    {
        var profile = TurbulenceModelProfile.For(asked);
        Assert.Equal((model, field, residuals), (profile.Model, profile.SecondField, profile.ResidualFields));
    }

    [Theory]
    [InlineData(" asphaltCONCRETE ", "AsphaltConcrete", false)]
    [InlineData("3", "Hamstad5Insulation", false)]
    [InlineData("99", "AsphaltConcrete", true)]
    [InlineData("", "AsphaltConcrete", true)]
    [InlineData("Brik", "AsphaltConcrete", true)]
    public void MaterialChoiceFallsBackToFirstWithWarning(string raw, string name, bool warned)
    {
        Assert.Equal(name, MaterialChoice.Normalize(raw, MaterialChoice.CanonicalNames, out var warning));
        Assert.Equal(warned, warning != null);
    }

    /// <summary>
    /// An empty candidate list has no first entry to fall back to, so it throws.
    /// </summary>
    [Fact]
    public void MaterialChoiceNeedsCandidates() =>
        Assert.Throws<ArgumentException>(() => MaterialChoice.Normalize("x", Array.Empty<string>(), out _));

    [Fact]
    public void SnappyRefinementMembersCarryModeAndLevels()
    {
        // A closed surface is written as closedTriSurfaceMesh and an open one as triSurfaceMesh;
        // both point to "<name>.stl". Mode matching is case-sensitive, so "Distance" becomes
        // inside mode with levels ((1e15 3)).
        Assert.Equal("box\n{\n    type            closedTriSurfaceMesh;\n    file            \"box.stl\";\n}",
            SnappyRefinementRegion.GeometryMember("box", true));
        Assert.Contains("type            triSurfaceMesh;", SnappyRefinementRegion.GeometryMember("box", false));
        Assert.Equal("box\n{\n    mode            distance;\n    levels          ((0.5 3));\n}",
            SnappyRefinementRegion.RefinementRegionMember("box", "distance", 3, 0.5));
        var fallback = SnappyRefinementRegion.RefinementRegionMember("box", "Distance", 3, 0.5);
        Assert.Contains("mode            inside;", fallback);
        Assert.Contains("levels          ((1e15 3));", fallback);
    }
}
