namespace MetaFOAM;

using System.Globalization;

/// <summary>
/// OpenFOAM function-object dictionary values for reading field scalars while the case runs.
/// </summary>
/// <remarks>
/// Include these from within the <c>functions</c> <see cref="Foamonary"/> dictionary, for example:
/// <code>
/// functions.AddFoamanary("vorMinMax", FieldMonitorFunctionObject.BuildExtremum("min", "vorticityMag"));
/// functions.AddFoamanary("qMax", FieldMonitorFunctionObject.BuildExtremum("max", "Q"));
/// </code>
/// </remarks>
public static class FieldMonitorFunctionObject
{
    /// <summary>
    /// Volume extremum of one derived scalar field (<c>vorticityMag</c>, <c>Q</c>, …)
    /// over the whole domain.
    /// </summary>
    /// <param name="operation">OpenFOAM operation, usually <c>min</c> or <c>max</c>.</param>
    /// <param name="fields">Field name(s) inside OpenFOAM list parentheses, usually one name.</param>
    public static Foamonary BuildExtremum(string operation, string fields)
    {
        var value = new Foamonary();
        value.AddValue("type", "volFieldValue");
        value.AddValue("libs", "(\"libfieldFunctionObjects.so\")");
        value.AddValue("operation", operation);
        value.AddValue("select", "all");
        value.AddValue("writeToFile", "true");
        value.AddValue("writeFields", "false");
        value.AddValue("log", "true");
        value.AddValue("fields", "(" + fields + ")");
        return value;
    }

    /// <summary>Volume average of one derived scalar field over the whole domain.</summary>
    public static Foamonary BuildAverage(string fields)
    {
        var value = new Foamonary();
        value.AddValue("type", "volFieldValue");
        value.AddValue("libs", "(\"libfieldFunctionObjects.so\")");
        value.AddValue("operation", "volAverage");
        value.AddValue("select", "all");
        value.AddValue("writeFields", "false");
        value.AddValue("log", "true");
        value.AddValue("fields", "(" + fields + ")");
        return value;
    }

    /// <summary>
    /// Horizontal cutting-plane area average of a field at a fixed height (<c>z = height</c>).
    /// Default <paramref name="fields"/> is <c>U</c>.
    /// </summary>
    public static Foamonary BuildPlaneAverage(double height, string fields = "U")
    {
        string originHeight = height.ToString(CultureInfo.InvariantCulture);

        var pointDict = new Foamonary();
        pointDict.AddValue("point", "(0 0 " + originHeight + ")");
        pointDict.AddValue("normal", "(0 0 1)");

        var sampledSurface = new Foamonary();
        sampledSurface.AddValue("type", "cuttingPlane");
        sampledSurface.AddValue("planeType", "pointAndNormal");
        sampledSurface.AddFoamanary("pointAndNormalDict", pointDict);
        sampledSurface.AddValue("interpolate", "true");

        var value = new Foamonary();
        value.AddValue("type", "surfaceFieldValue");
        value.AddValue("libs", "(\"libfieldFunctionObjects.so\")");
        value.AddValue("regionType", "sampledSurface");
        value.AddFoamanary("sampledSurfaceDict", sampledSurface);
        value.AddValue("operation", "areaAverage");
        value.AddValue("writeToFile", "true");
        value.AddValue("writeFields", "false");
        value.AddValue("log", "true");
        value.AddValue("fields", "(" + fields + ")");
        return value;
    }
}
