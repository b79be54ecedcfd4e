/*
 * Checks the OpenFOAM dictionary parser and printer, together with the Util string and path
 * validators, Value and Address. Sample mixes a header block, block and line comments, a tab
 * separator, an inline brace block, three entries on one line, a list of vectors and a list of
 * nested lists. Parsing flattens nested blocks into dotted keys and gives list items their
 * zero-based index as key. Printing re-indents by two spaces, separates key and value with four
 * spaces and drops the comments. JSON cases check that typed nodes survive a round trip and that
 * only MetaFOAM types are bound.
 */
using MetaFOAM;
using Newtonsoft.Json;
using Xunit;

namespace GalreDor.Tests.MetaFOAM;

public class DictionaryTests
{
    const string Sample = """
        FoamFile
        {
            version 2.0;
            class   dictionary;
        }
        /* a block
           comment */
        application foamRun; // solver
        boundaryField
        {
            front
            {
                type	atmBoundaryLayerInletVelocity;
                Uref    5;
            }
            inlet
            { type fixedValue; value uniform 0; }
        }
        a 1; b 2; c 3;
        vertices
        (
            (0 0 0)
            (1 0 0)
        );
        regions
        (
            (
                1
            )
            (
                2
            )
        );
        """;

    /// <summary>
    /// Address of field U in region "air" under the "0" folder, shared by the tests below.
    /// </summary>
    static readonly Address UAddress = new(TopFolder.Zero, "air", "U");

    [Fact]
    public void DictionaryTextParsesToDottedKeysAndPrintsBack()
    {
        var dict = new DictionaryContainer(UAddress, Sample);

        // Zip pairs keys and values by position, so both lists must come in the same order.
        // ToDictionary would throw if two entries flattened to the same key.
        var values = dict.GetKeys().Zip(dict.GetValues()).ToDictionary(kv => kv.First, kv => kv.Second);
        Assert.Equal("2.0", values["FoamFile.version"]);
        Assert.Equal("foamRun", values["application"]);
        Assert.Equal("atmBoundaryLayerInletVelocity", values["boundaryField.front.type"]);
        // Everything between the key and the ";" is kept as one value, so "uniform 0" stays whole.
        Assert.Equal("uniform 0", values["boundaryField.inlet.value"]);
        Assert.Equal("3", values["c"]);
        // "vertices.1" is the second list item, because list indices start at zero.
        Assert.Equal("(1 0 0)", values["vertices.1"]);

        const string printed = """
            FoamFile
            {
              version    2.0;
              class    dictionary;
            }
            application    foamRun;
            boundaryField
            {
              front
              {
                type    atmBoundaryLayerInletVelocity;
                Uref    5;
              }
              inlet
              {
                type    fixedValue;
                value    uniform 0;
              }
            }
            a    1;
            b    2;
            c    3;
            vertices
            (
              (0 0 0)
              (1 0 0)
            );
            regions
            (
              (
                1
              )
              (
                2
              )
            );

            """;
        // Line endings are normalised so the comparison does not depend on which newline the
        // printer emits.
        Assert.Equal(printed, dict.GetRawContent().ReplaceLineEndings("\n"));
        // A copy prints exactly the same text as its source.
        Assert.Equal(printed, dict.Copy().GetRawContent().ReplaceLineEndings("\n"));
    }

    /// <summary>
    /// The first two inputs open a block or list with no key line before them. The third closes a
    /// brace when nothing is open.
    /// </summary>
    [Theory]
    [InlineData("{\na 1;\n}", "Dictionary started without key")]
    [InlineData("(\n1\n)", "List started without key")]
    [InlineData("a 1;\n}\nb 2;", "Stack empty")]
    public void MalformedDictionaryThrows(string text, string message)
    {
        // The exact exception type is not fixed; only the message fragment is checked.
        var ex = Assert.ThrowsAny<Exception>(() => Util.ParseOFDictionaryNew(text.Split('\n')));
        Assert.Contains(message, ex.Message);
    }

    [Fact]
    public void JsonContainersDeserializeToTheirTypedTree()
    {
        var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
        var dict = new DictionaryContainer(UAddress, Sample);
        var dictBack = Assert.IsType<DictionaryContainer>(Util.DeSerialize(JsonConvert.SerializeObject(dict, settings)));
        Assert.Equal(dict.GetRawContent(), dictBack.GetRawContent());
        Assert.Equal(UAddress, dictBack.Address);
        // The "vertices" list comes back as a Foamist node, not as a plain value.
        Assert.IsType<Foamist>(dictBack.Foamonary.GetFoamonary("vertices"));

        // Each string is "index value". Row 1 holds the vector (2 3 4), which is why
        // ContainsVectors must be true after the round trip.
        var list = new ListContainer(new Address(TopFolder.constant, "points"), new[] { "0 1", "1 (2 3 4)" });
        var listBack = Assert.IsType<ListContainer>(Util.DeSerialize(JsonConvert.SerializeObject(list, settings)));
        Assert.Equal(list.GetKeys(), listBack.GetKeys());
        Assert.Equal(list.GetValues(), listBack.GetValues());
        Assert.True(listBack.ContainsVectors);
        // Path: root list " ", then row "1", then its second element, which is the nested vector;
        // it must deserialize as a Foamist.
        Assert.IsType<Foamist>(listBack.Foamonary.GetFoamonary(" ").GetFoamonary("1").GetFoamonary("1"));

        // A type name that DeSerialize does not build gives null rather than an exception.
        Assert.Null(Util.DeSerialize("""{"Type":"FolderContainer"}"""));
        // The binder refuses types from outside MetaFOAM.
        const string foreign = """{"Type":"DictionaryContainer","Foamonary":{"content":{"x":{"$type":"System.IO.FileInfo, System.IO.FileSystem","OriginalPath":"/etc/passwd"}}}}""";
        Assert.Throws<JsonSerializationException>(() => Util.DeSerialize(foreign));
        // So does a framework list of them.
        const string foreignList = """{"Type":"DictionaryContainer","Foamonary":{"content":{"x":{"$type":"System.Collections.Generic.List`1[[System.IO.FileInfo, System.IO.FileSystem]], System.Private.CoreLib","$values":[]}}}}""";
        Assert.Throws<JsonSerializationException>(() => Util.DeSerialize(foreignList));
    }

    /// <summary>
    /// Letters, digits, "_" and "-" pass; a space or "!" fails. An empty name fails with its own
    /// message.
    /// </summary>
    [Theory]
    [InlineData("run_1-B", null)]
    [InlineData("my case!", "Invalid identifier")]
    [InlineData("", "cannot be null or empty")]
    public void ValidateIdentifierAllowsOnlyWordCharactersAndHyphens(string name, string? error)
    {
        var ex = Record.Exception(() => Util.ValidateIdentifier(name));
        if (error == null) Assert.Null(ex);
        else Assert.Contains(error, Assert.IsType<ArgumentException>(ex).Message);
    }

    /// <summary>
    /// Spaces in a path are allowed, while "$(" is rejected. "x.y..z" counts as traversal because
    /// it contains "..", even though it is not a separate path segment.
    /// </summary>
    [Theory]
    [InlineData("/home/me/my runs/case_1", null)]
    [InlineData("$(x)", "invalid characters")]
    [InlineData("x.y..z", "Path traversal")]
    public void ValidatePathRejectsShellCharactersAndTraversal(string path, string? error)
    {
        var ex = Record.Exception(() => Util.ValidatePath(path));
        if (error == null) Assert.Null(ex);
        else Assert.Contains(error, Assert.IsType<ArgumentException>(ex).Message);
    }

    /// <summary>
    /// The first case shows that exponent notation parses and a stray trailing ")" is tolerated.
    /// Commas, two components or trailing text make the parse fail.
    /// </summary>
    [Theory]
    [InlineData("(1e3 -2.5 0))", true, 1000, -2.5, 0)]
    [InlineData("(1,2,3)", false, 0, 0, 0)]
    [InlineData("(1 2)", false, 0, 0, 0)]
    [InlineData("(1 2 3) x", false, 0, 0, 0)]
    public void TryParseVectorNeedsThreeInvariantNumbers(string text, bool ok, double x, double y, double z)
    {
        Assert.Equal(ok, Util.TryParseVector(text, out var px, out var py, out var pz));
        if (ok) Assert.Equal((x, y, z), (px, py, pz));
    }

    [Fact]
    public void ValueSplitsPrefixAndContent()
    {
        // The first word is the prefix, and the rest without ";" is the content. VectorContent is
        // true only for a bare parenthesised vector; "uniform (0 0 1)" gives false.
        var vector = new Value("U (0.5 0 0);");
        Assert.Equal(("U", "(0.5 0 0)", true), (vector.Prefix, vector.Content, vector.VectorContent));
        Assert.Equal("p uniform 10", new Value("p uniform 10;").ToString());
        var field = new Value("value uniform (0 0 1);");
        Assert.Equal(("uniform (0 0 1)", false), (field.Content, field.VectorContent));
        // The array overload prints 1 and 2 without decimals and wraps the three numbers after the
        // prefix.
        Assert.Equal("uniform (0.5 1 2)", new Value("uniform", new[] { 0.5, 1, 2 }).ToString());
        // A single word with no content throws.
        Assert.Throws<ArgumentException>(() => new Value("bare;"));
    }

    [Fact]
    public void StringHelpersKeepOpenFoamAndShellRules()
    {
        // The parentheses are removed, and ".", ":" and the space each become "_", giving
        // "my_region__a".
        Assert.Equal("my_region__a", Util.RemoveSpecialCharacters("(my.region: a)"));
        // The first helper escapes quotes with a backslash, for ordinary strings; the verbatim
        // variant doubles them.
        Assert.Equal("say \\\"hi\\\"", Util.EscapeSpecialCharacters("say \"hi\""));
        Assert.Equal("say \"\"hi\"\"", Util.EscapeVerbatimSpecialCharacters("say \"hi\""));
        var sep = Path.DirectorySeparatorChar;
        // The result is the part of the path after the folder named "case", or from "case" onwards
        // when the flag is true. A path without that folder comes back unchanged.
        Assert.Equal($"0{sep}air", Util.GetRelativeDirectory(Path.Combine("runs", "case", "0", "air"), "case", false));
        Assert.Equal($"case{sep}0", Util.GetRelativeDirectory(Path.Combine("runs", "case", "0"), "case", true));
        Assert.Equal(Path.Combine("runs", "x"), Util.GetRelativeDirectory(Path.Combine("runs", "x"), "case", false));

        var log = Path.GetTempFileName();
        // The version is the token after "Version:" on the banner line. A file without the banner
        // yields "unknown".
        File.WriteAllText(log, "/*---*\\\n|  \\\\    /   O peration     | Version:  12\n");
        Assert.Equal("12", Util.GetOFVersion(log));
        File.WriteAllText(log, "no banner\n");
        Assert.Equal("unknown", Util.GetOFVersion(log));
        File.Delete(log);
    }

    [Fact]
    public void AddressPrintsOpenFoamPathOrRejectsIncompleteOnes()
    {
        var sep = Path.DirectorySeparatorChar;
        // Region "air" and subfolder "sub" sit between the "0" folder and the file name.
        var address = new Address(TopFolder.Zero, "air", new[] { "sub" }, "U");
        Assert.Equal($"0{sep}air{sep}sub{sep}U", address.ToString());
        Assert.Equal($"0{sep}air{sep}sub", address.GetDirectory());
        Assert.True(address.EqualTo(new Address(TopFolder.Zero, "air", new[] { "sub" }, "U")));
        Assert.False(address.EqualTo(new Address(TopFolder.Zero, "air", new[] { "sub2" }, "U")));

        // Both faults surface when ToString runs, which is why the construction sits inside the
        // lambda.
        Assert.Contains("TopFolder field is undefined", Assert.ThrowsAny<Exception>(() => new Address(TopFolder.undefined, "U").ToString()).Message);
        Assert.Contains("RegionFolder was not defined", Assert.ThrowsAny<Exception>(() => new Address(TopFolder.Zero, "U", true).ToString()).Message);
    }
}
