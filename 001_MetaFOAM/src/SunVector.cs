/*
 * SunVector is an immutable three-component direction with an exact all-zero test. FvModels builds
 * the FoamFile-headed fvModels and fvConstraints dictionaries, wraps each in a DictionaryContainer
 * addressed under constant, and appends named source entries to a given fvModels Foamonary. A
 * caller creates a dictionary with NewDict, adds porosity, semi-implicit, mean-velocity or heat
 * sources under their own names, and then passes it to Container. All numbers are written with
 * invariant culture, so the decimal separator is always a period.
 */
using System.Globalization;

namespace MetaFOAM;

/// <summary>A sun direction vector.</summary>
public readonly struct SunVector
{
    public SunVector(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    /// <summary>
    /// Returns a new vector on each access, equal in value to default(SunVector).
    /// </summary>
    public static SunVector Zero => new(0, 0, 0);

    /// <summary>
    /// The comparison is exact: any tiny nonzero component counts as nonzero, while -0.0 equals 0
    /// and counts as zero.
    /// </summary>
    public bool IsZero => X == 0 && Y == 0 && Z == 0;
}

/// <summary>
/// Builds the <c>constant/fvModels</c> and <c>constant/fvConstraints</c> dictionaries and
/// their source entries (porosity, semi-implicit source, mean velocity force, heat source).
/// </summary>
public static class FvModels
{
    /// <summary>A blank fvModels dictionary: FoamFile header, no model entries.</summary>
    public static Foamonary NewDict()
    {
        var dict = new Foamonary();
        var foamFile = new Foamonary();
        foamFile.AddValue("version", "2.0");
        foamFile.AddValue("format", "ascii");
        foamFile.AddValue("class", "dictionary");
        // The location keeps its quotes, so it is written as a quoted string.
        foamFile.AddValue("location", "\"constant\"");
        foamFile.AddValue("object", "fvModels");
        dict.AddFoamanary("FoamFile", foamFile);
        return dict;
    }

    /// <summary>
    /// Addresses the dictionary as fvModels under constant. The two header builders differ only in
    /// their object name.
    /// </summary>
    public static DictionaryContainer Container(Foamonary fvModels)
        => new(new Address(TopFolder.constant, "fvModels", false), fvModels);

    /// <summary>A blank fvConstraints dictionary: FoamFile header, no entries.</summary>
    public static Foamonary NewConstraintsDict()
    {
        var dict = new Foamonary();
        var foamFile = new Foamonary();
        foamFile.AddValue("version", "2.0");
        foamFile.AddValue("format", "ascii");
        foamFile.AddValue("class", "dictionary");
        foamFile.AddValue("location", "\"constant\"");
        foamFile.AddValue("object", "fvConstraints");
        dict.AddFoamanary("FoamFile", foamFile);
        return dict;
    }

    public static DictionaryContainer ConstraintsContainer(Foamonary fvConstraints)
        => new(new Address(TopFolder.constant, "fvConstraints", false), fvConstraints);

    /// <summary>
    /// porosityForce entry with DarcyForchheimer coefficients <paramref name="d"/> and
    /// <paramref name="f"/> in a Cartesian coordinate system.
    /// </summary>
    public static void AddPorosityForce(Foamonary fvModels, string name, string cellZone,
        double[] d, double[] f)
    {
        // d and f must each have at least three elements, because Vec reads indices 0 to 2.
        var coeffs = new Foamonary();
        coeffs.AddValue("cellZone", cellZone);
        coeffs.AddValue("type", "DarcyForchheimer");
        coeffs.AddValue("d", Vec(d));
        coeffs.AddValue("f", Vec(f));
        // The identity rotation makes d and f act along the global x, y and z axes.
        coeffs.AddFoamanary("coordinateSystem", CartesianAxes());
        var source = new Foamonary();
        source.AddValue("type", "porosityForce");
        source.AddFoamanary("porosityForceCoeffs", coeffs);
        fvModels.AddFoamanary(name, source);
    }

    /// <summary>
    /// semiImplicitSource entry with a constant explicit injection rate for one field,
    /// volumeMode specific (rate per unit volume).
    /// </summary>
    public static void AddSemiImplicitSource(
        Foamonary fvModels, string name, string cellZone, string field, double rate)
    {
        var injection = new Foamonary();
        // The pair is (explicit implicit): the rate goes in the explicit slot and the implicit
        // part is zero, e.g. a rate of 2.5 gives (2.5 0).
        injection.AddValue(field, "(" + rate.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 0)");
        var coeffs = new Foamonary();
        coeffs.AddValue("selectionMode", "cellZone");
        coeffs.AddValue("cellZone", cellZone);
        coeffs.AddValue("volumeMode", "specific");
        coeffs.AddFoamanary("injectionRateSuSp", injection);
        var source = new Foamonary();
        source.AddValue("type", "semiImplicitSource");
        source.AddFoamanary("semiImplicitSourceCoeffs", coeffs);
        fvModels.AddFoamanary(name, source);
    }

    /// <summary>
    /// meanVelocityForce entry holding the zone mean velocity U at <paramref name="ubar"/>.
    /// </summary>
    public static void AddMeanVelocityForce(Foamonary fvModels, string name,
        string cellZone, double[] ubar)
    {
        var coeffs = new Foamonary();
        coeffs.AddValue("selectionMode", "cellZone");
        coeffs.AddValue("cellZone", cellZone);
        coeffs.AddValue("fields", "(U)");
        coeffs.AddValue("Ubar", Vec(ubar));
        // Relaxation is fixed at 1.0; only the zone name, the field list and the target velocity
        // vary.
        coeffs.AddValue("relaxation", "1.0");
        var source = new Foamonary();
        source.AddValue("type", "meanVelocityForce");
        source.AddFoamanary("meanVelocityForceCoeffs", coeffs);
        fvModels.AddFoamanary(name, source);
    }

    /// <summary>
    /// heatSource entry: heat <paramref name="power"/> (Q) applied to the zone.
    /// </summary>
    public static void AddHeatSource(Foamonary fvModels, string name,
        string cellZone, double power)
    {
        var source = new Foamonary();
        source.AddValue("type", "heatSource");
        // Unlike the other sources, the selection keys and Q sit directly in the entry, with no
        // coefficients subdictionary.
        source.AddValue("selectionMode", "cellZone");
        source.AddValue("cellZone", cellZone);
        source.AddValue("Q", power.ToString(System.Globalization.CultureInfo.InvariantCulture));
        fvModels.AddFoamanary(name, source);
    }

    /// <summary>
    /// Cartesian coordinate system at the origin with an identity axesRotation.
    /// </summary>
    private static Foamonary CartesianAxes()
    {
        // Identity axes: e1 points along x and e2 along y, with the origin at zero.
        var rotation = new Foamonary();
        rotation.AddValue("type", "axesRotation");
        rotation.AddValue("e1", "(1 0 0)");
        rotation.AddValue("e2", "(0 1 0)");
        var coordinateSystem = new Foamonary();
        coordinateSystem.AddValue("type", "cartesian");
        coordinateSystem.AddValue("origin", "(0 0 0)");
        coordinateSystem.AddFoamanary("coordinateRotation", rotation);
        return coordinateSystem;
    }

    /// <summary>
    /// Formats the first three elements as an OpenFOAM vector, e.g. {1, 0.5, 0} gives (1 0.5 0).
    /// </summary>
    private static string Vec(double[] v) =>
        $"({v[0].ToString(System.Globalization.CultureInfo.InvariantCulture)} " +
        $"{v[1].ToString(System.Globalization.CultureInfo.InvariantCulture)} " +
        $"{v[2].ToString(System.Globalization.CultureInfo.InvariantCulture)})";
}
