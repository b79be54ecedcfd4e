/*
 * Derives wind speed from a log-law profile and builds a pressure function object that outputs Cp,
 * scaled by the dynamic pressure at a given speed.
 */
using System.Globalization;

namespace MetaFOAM;

public static class PressureCoefficient
{
    public const double VonKarman = 0.4;
    public const double AirDensity = 1.2;
    public static double VelocityAtHeight(double uref, double zref, double z0, double height)
    {
        // A non-positive roughness is replaced with 0.0001 so the logarithms stay finite.
        if (z0 <= 0) 
            z0 = 0.0001;
        // κ cancels, giving uref·ln((h+z0)/z0)/ln((zref+z0)/z0); with uref 10, zref 10, z0 0.1 and
        // h 10 the result is 10. A negative height clamps to 0, which gives 0.
        return (VonKarman * uref / Math.Log((zref + z0) / z0)) / VonKarman * Math.Log((Math.Max(0, height) + z0) / z0);
    }
    public static double DynamicPressure(double u) => 0.5 * AirDensity * u * u;
    /// Builds the "Cp" pressure-coefficient function object as a Foamonary.
    public static Foamonary Build(
        (double X, double Y, double Z) flowDirUnit,
        double uAtHeight,
        int writeInterval)
    {
        double pDyn = DynamicPressure(uAtHeight);
        var inv = CultureInfo.InvariantCulture;
        Foamonary result = new Foamonary();
        result.AddValue("type", "pressure");
        result.AddValue("libs", "(\"libfieldFunctionObjects.so\")");
        result.AddValue("writeControl", "timeStep");
        result.AddValue("writeInterval", writeInterval.ToString(inv));
        result.AddValue("field", "p");
        result.AddValue("calcTotal", "false");
        result.AddValue("calcCoeff", "true");
        result.AddValue("result", "Cp");
        result.AddValue(
            "UInf",
            $"(" +
            $"{(flowDirUnit.X * uAtHeight).ToString("F3", inv)} " +
            $"{(flowDirUnit.Y * uAtHeight).ToString("F3", inv)} " +
            $"{(flowDirUnit.Z * uAtHeight).ToString("F3", inv)})");
        result.AddValue("pInf", pDyn.ToString("F1", inv));
        // pInf and pRef both get the dynamic pressure, e.g. "60.0" for u = 10.
        result.AddValue("pRef", pDyn.ToString("F1", inv));
        result.AddValue("rhoInf", AirDensity.ToString("F2", inv));
        return result;
    }
}
