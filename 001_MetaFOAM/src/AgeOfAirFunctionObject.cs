using System.Globalization;
using MetaFOAM;

namespace MetaFOAM;

/// <summary>
/// Age-of-air function object helpers for OpenFOAM's "age" field,
/// limited to <c>AgeMaxSeconds</c>.
/// </summary>
public static class AgeOfAirFunctionObject
{
    public const string SchemesField = "aoa";
    public const string FieldName = "age";

    /// <summary>Max age value before fvOptions limitMag clips it, seconds.</summary>
    public const int AgeMaxSeconds = 10000;

    /// <summary>
    /// Build the Foamonary for the age-of-air function object.
    /// </summary>
    public static Foamonary BuildFunctionObject(bool diffusion = true, int nCorr = 5, double tolerance = 1e-5)
    {
        var fo = new Foamonary();
        fo.AddValue("type", FieldName);
        fo.AddValue("libs", "(\"libfieldFunctionObjects.so\")");
        fo.AddValue("diffusion", diffusion ? "on" : "off");
        fo.AddValue("schemesField", SchemesField);
        fo.AddValue("nCorr", nCorr.ToString());
        fo.AddValue("tolerance", tolerance.ToString(CultureInfo.InvariantCulture));
        fo.AddValue("writeControl", "writeTime");
        return fo;
    }

    /// <summary>
    /// Build the limitMag fvOption that caps the age field at AgeMaxSeconds.
    /// </summary>
    public static Foamonary BuildLimitAgeConstraint()
    {
        var co = new Foamonary();
        co.AddValue("type", "limitMag");
        co.AddValue("select", "all");
        co.AddValue("field", FieldName);
        co.AddValue("max", AgeMaxSeconds.ToString());
        return co;
    }

    /// <summary>
    /// Post-processing command: runs the age function for the latest time,
    /// optionally for a given region.
    /// </summary>
    public static string PostProcessCommand(string region = "")
    {
        string regionArg = string.IsNullOrEmpty(region) ? "" : $"-region {region} ";
        return $"foamPostProcess {regionArg}-func age -latestTime 2>&1 | tee -a \"postProcess.log\"";
    }
}
