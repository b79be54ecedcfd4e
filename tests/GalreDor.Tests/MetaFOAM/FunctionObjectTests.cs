/*
 * Covers the builders for OpenFOAM function objects and source terms. These include probe
 * dictionaries written to system and found again, postProcess command lines, insertion into
 * controlDict's functions block, and age-of-air and field monitors. They also include a pressure
 * coefficient taken from a log wind profile, and fvModels and fvConstraints files under constant.
 * Each instance owns a temp case folder, which Dispose deletes. Most checks parse the generated
 * text back with Util.ParseOFDictionaryNew instead of matching raw strings.
 */
using MetaFOAM;
using Xunit;

namespace GalreDor.Tests.MetaFOAM;

public sealed class FunctionObjectTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("galredor").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Two probe points; 3.0 prints as "3" in the file.
    /// </summary>
    static readonly double[][] Points = { new[] { 1.5, 0, 2 }, new[] { 3.0, 4, 5 } };

    [Fact]
    public void ProbesAreWrittenToSystemAndFoundAgain()
    {
        ProbeFunctionObject.Write(_dir, "probes1", new[] { "U", "p" }, Points, InterpolationScheme.cellPoint);
        // controlDict and probesB sit in system beside probes1, yet only probes1 is reported.
        File.WriteAllText(Path.Combine(_dir, "system", "controlDict"), "application foamRun;\n");
        File.WriteAllText(Path.Combine(_dir, "system", "probesB"), "other\n{\n    type probes;\n}\n");

        Assert.Equal("""
            probes1
            {
              type    probes;
              libs    ("libsampling.so");
              writeControl    writeTime;
              interpolationScheme    cellPoint;
              fields    ( U p );
              probeLocations
              (
                (1.5 0 2)
                (3 4 5)
              );
            }

            """, File.ReadAllText(Path.Combine(_dir, "system", "probes1")).ReplaceLineEndings("\n"));
        Assert.Equal(new[] { "probes1" }, ProbeFunctionObject.FindProbeDictNames(_dir));
        // A missing folder gives an empty result rather than an exception.
        Assert.Empty(ProbeFunctionObject.FindProbeDictNames(Path.Combine(_dir, "none")));
    }

    /// <summary>
    /// An empty region leaves out -region, and a null time adds -latestTime, while "all" adds no
    /// time option. Other times are trimmed and double-quoted. Region names are single-quoted, with
    /// an embedded quote escaped as '\''.
    /// </summary>
    [Theory]
    [InlineData("", null, "postProcess -func 'probes1' -latestTime 2>&1 | tee -a \"postProcess.log\"")]
    [InlineData("air", "all", "postProcess -region 'air' -func 'probes1' 2>&1 | tee -a \"postProcess.log\"")]
    [InlineData("o'k", " 0.5 ", "postProcess -region 'o'\\''k' -func 'probes1' -time \"0.5\" 2>&1 | tee -a \"postProcess.log\"")]
    public void PostProcessCommandQuotesNamesAndSelectsTime(string region, string? time, string expected) =>
        Assert.Equal(expected, ProbeFunctionObject.PostProcessCommand("probes1", region, time: time));

    /// <summary>
    /// "1,5" uses a comma decimal, which is not an invariant number, so it is rejected.
    /// </summary>
    [Fact]
    public void PostProcessCommandRejectsNonInvariantTime() =>
        Assert.Contains("Invalid probe time", Assert.Throws<ArgumentException>(() => ProbeFunctionObject.PostProcessCommand("p", "", time: "1,5")).Message);

    [Fact]
    public void ControlDictGetsTheFunctionOnceInsideFunctions()
    {
        var probe = ProbeFunctionObject.BuildInlineFunctionText("probes1", new[] { "U" }, Points, InterpolationScheme.cell);
        var controlDict = "application foamRun;\nfunctions\n{\n    other\n    {\n        type age;\n    }\n}\n";

        // The function is inserted as the first entry of the existing functions block, ahead of
        // "other".
        var once = ControlDictFunctions.WithFunction(controlDict, "probes1", probe);

        // A second call with the same name returns the text unchanged, so repeated calls never
        // duplicate the entry.
        Assert.Equal(once, ControlDictFunctions.WithFunction(once, "probes1", probe));
        var functions = Util.ParseOFDictionaryNew(once.Split('\n')).GetFoamonary("functions");
        Assert.Equal(new[] { "probes1", "other" }, functions.content.Keys);
        Assert.Equal("cell", functions.GetFoamonary("probes1").GetValue("interpolationScheme"));
        Assert.Equal(2, functions.GetFoamonary("probes1").GetFoamonary("probeLocations").Count());

        // Text without a functions block gets a new block holding the probe.
        var appended = ControlDictFunctions.WithFunction("application foamRun;", "probes1", probe);
        Assert.Equal("probes", Util.ParseOFDictionaryNew(appended.Split('\n')).GetFoamonary("functions").GetFoamonary("probes1").GetValue("type"));
        // An unclosed "functions\n{" is not taken as an existing block, so a complete block with
        // the probe indented four spaces is appended after it.
        Assert.Equal("functions\n{\nfunctions\n{\n" + ControlDictFunctions.Indent(probe, "    ") + "\n}\n",
            ControlDictFunctions.WithFunction("functions\n{\n", "probes1", probe));
        // A blank function name leaves the text untouched.
        Assert.Equal("x", ControlDictFunctions.WithFunction("x", " ", probe));
    }

    [Fact]
    public void AgeOfAirAndFieldMonitorsBuildTheirDictionaries()
    {
        var age = AgeOfAirFunctionObject.BuildFunctionObject(diffusion: false);
        // With diffusion false the value is "off"; the tolerance prints in exponent form as
        // "1E-05".
        Assert.Equal(("age", "off", "5", "1E-05"), (age.GetValue("type"), age.GetValue("diffusion"), age.GetValue("nCorr"), age.GetValue("tolerance")));
        Assert.Equal("foamPostProcess -region air -func age -latestTime 2>&1 | tee -a \"postProcess.log\"", AgeOfAirFunctionObject.PostProcessCommand("air"));

        var max = FieldMonitorFunctionObject.BuildExtremum("max", "Q");
        // The operation is copied as given, and the field name is wrapped in parentheses.
        Assert.Equal(("volFieldValue", "max", "(Q)"), (max.GetValue("type"), max.GetValue("operation"), max.GetValue("fields")));
        Assert.Equal("volAverage", FieldMonitorFunctionObject.BuildAverage("k").GetValue("operation"));
        // A plane at height 1.5 gives the point (0 0 1.5) and averages U.
        var plane = FieldMonitorFunctionObject.BuildPlaneAverage(1.5);
        Assert.Equal("(0 0 1.5)", plane.GetFoamonary("sampledSurfaceDict").GetFoamonary("pointAndNormalDict").GetValue("point"));
        Assert.Equal("(U)", plane.GetValue("fields"));
    }

    [Fact]
    public void PressureCoefficientUsesLogProfileAtHeight()
    {
        // The expected values fit 5 · ln((1.8 + 0.1) / 0.1) / ln((10 + 0.1) / 0.1) = 5 · 2.944 /
        // 4.615 ≈ 3.190. At the reference height 10 the result is exactly 5, and a roughness of 0
        // gives the same result as 1e-4.
        var u = PressureCoefficient.VelocityAtHeight(5, 10, 0.1, 1.8);
        Assert.Equal(3.190, u, 3);
        Assert.Equal(5, PressureCoefficient.VelocityAtHeight(5, 10, 0.1, 10), 9);
        Assert.Equal(PressureCoefficient.VelocityAtHeight(5, 10, 1e-4, 1.8), PressureCoefficient.VelocityAtHeight(5, 10, 0, 1.8));

        // UInf is the direction scaled by u, printed to three decimals. pInf ≈ 0.5 · 1.2 · 3.19² ≈
        // 6.1.
        var cp = PressureCoefficient.Build((1, 0, 0), u, 10);
        Assert.Equal("(3.190 0.000 0.000)", cp.GetValue("UInf"));
        Assert.Equal(("6.1", "6.1", "1.20", "10"), (cp.GetValue("pInf"), cp.GetValue("pRef"), cp.GetValue("rhoInf"), cp.GetValue("writeInterval")));
    }

    [Fact]
    public void FvModelsAndConstraintsAreWrittenUnderConstant()
    {
        var models = FvModels.NewDict();
        // The resistance and direction arrays must have three components each.
        FvModels.AddPorosityForce(models, "sink1", "zone1", new[] { 1.0, 2, 3 }, new[] { 0.5, 0, 0 });
        FvModels.AddSemiImplicitSource(models, "co2", "zone2", "CO2", 2.5);
        FvModels.AddMeanVelocityForce(models, "fan", "zone3", new[] { 1.0, 0, 0 });
        FvModels.AddHeatSource(models, "heat", "zone4", 150.5);
        // Write returns true and places fvModels under the constant folder.
        Assert.True(FvModels.Container(models).Write(_dir));

        var read = Util.ParseOFDictionaryNew(File.ReadAllLines(Path.Combine(_dir, "constant", "fvModels")));
        Assert.Equal("\"constant\"", read.GetFoamonary("FoamFile").GetValue("location"));
        Assert.Equal("(1 2 3)", read.GetFoamonary("sink1").GetFoamonary("porosityForceCoeffs").GetValue("d"));
        // The direction (0.5 0 0) comes back as the unit axis e1 (1 0 0).
        Assert.Equal("(1 0 0)", read.GetFoamonary("sink1").GetFoamonary("porosityForceCoeffs").GetFoamonary("coordinateSystem").GetFoamonary("coordinateRotation").GetValue("e1"));
        // The rate 2.5 is paired with an implicit coefficient of 0.
        Assert.Equal("(2.5 0)", read.GetFoamonary("co2").GetFoamonary("semiImplicitSourceCoeffs").GetFoamonary("injectionRateSuSp").GetValue("CO2"));
        Assert.Equal("(1 0 0)", read.GetFoamonary("fan").GetFoamonary("meanVelocityForceCoeffs").GetValue("Ubar"));
        Assert.Equal("150.5", read.GetFoamonary("heat").GetValue("Q"));

        var constraints = FvModels.NewConstraintsDict();
        constraints.AddFoamanary("limitAge", AgeOfAirFunctionObject.BuildLimitAgeConstraint());
        var text = FvModels.ConstraintsContainer(constraints).GetRawContent();
        Assert.Contains("object    fvConstraints;", text);
        Assert.Contains("max    10000;", text);

        // A two-component resistance fails with IndexOutOfRangeException when the third component
        // is read.
        Assert.Throws<IndexOutOfRangeException>(() => FvModels.AddPorosityForce(models, "bad", "z", new[] { 1.0, 2 }, new[] { 0.0, 0, 0 }));
    }
}
