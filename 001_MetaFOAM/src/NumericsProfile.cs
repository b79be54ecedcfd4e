/*
 * Builds fixed numerics presets: ForLevel maps a level number to one of five immutable profiles,
 * each holding scheme strings, under-relaxation factors and corrector counts. Callers read the
 * values back through the properties. The Text properties turn the relaxation factors into
 * culture-independent strings, and the Equation members reuse the momentum values rather than
 * storing their own.
 */
using System.Globalization;

namespace MetaFOAM;

/// <summary>
/// Accuracy-vs-robustness presets for MetaFOAM run setup. Levels outside 1..5 are clamped;
/// level 4 is the default preset.
/// </summary>
public sealed class NumericsProfile
{
    /// <summary>
    /// The private init accessors mean values can only be set inside this class, so every instance
    /// comes from ForLevel and Level is always 1 to 5.
    /// </summary>
    public int Level { get; private init; }
    public string Label { get; private init; }
    public string DivU { get; private init; }
    public string DivTurbulence { get; private init; }
    public double PressureRelaxation { get; private init; }
    public double MomentumRelaxation { get; private init; }
    public double TurbulenceRelaxation { get; private init; }
    /// <summary>
    /// There is no separate equation factor, so changing MomentumRelaxation in a preset changes
    /// this value too.
    /// </summary>
    public double EquationRelaxation => MomentumRelaxation;
    public int NonOrthogonalCorrectors { get; private init; }
    public int ConvergedNonOrthogonalCorrectors { get; private init; }
    /// <summary>
    /// The "0.###" format with the invariant culture always uses a period and at most three
    /// decimals, with no trailing zeros: 0.6 gives "0.6" and 0.85 gives "0.85".
    /// </summary>
    public string PressureRelaxationText => PressureRelaxation.ToString("0.###", CultureInfo.InvariantCulture);
    public string MomentumRelaxationText => MomentumRelaxation.ToString("0.###", CultureInfo.InvariantCulture);
    public string TurbulenceRelaxationText => TurbulenceRelaxation.ToString("0.###", CultureInfo.InvariantCulture);
    public string EquationRelaxationText => MomentumRelaxationText;

    public static NumericsProfile ForLevel(int level)
    {
        // Out-of-range input never fails: 0 or -3 becomes 1, and 9 becomes 5.
        int clamped = Math.Clamp(level, 1, 5);
        // Because clamped is always 1 to 5 and arms 1, 2, 3 and 5 are listed, the discard arm only
        // ever receives 4.
        return clamped switch
        {
            1 => new NumericsProfile
            {
                Level = 1,
                Label = "1 - Most accurate (least robust)",
                DivU = "bounded Gauss linearUpwindV grad(U)",
                DivTurbulence = "bounded Gauss limitedLinear 1",
                PressureRelaxation = 0.6,
                MomentumRelaxation = 0.85,
                TurbulenceRelaxation = 0.7,
                NonOrthogonalCorrectors = 1,
                ConvergedNonOrthogonalCorrectors = 0
            },
            2 => new NumericsProfile
            {
                Level = 2,
                Label = "2 - Accurate",
                DivU = "bounded Gauss limitedLinearV 1",
                DivTurbulence = "bounded Gauss limitedLinear 1",
                PressureRelaxation = 0.5,
                MomentumRelaxation = 0.75,
                TurbulenceRelaxation = 0.6,
                NonOrthogonalCorrectors = 2,
                ConvergedNonOrthogonalCorrectors = 1
            },
            3 => new NumericsProfile
            {
                Level = 3,
                Label = "3 - Balanced",
                DivU = "bounded Gauss limitedLinearV 0.5",
                DivTurbulence = "bounded Gauss limitedLinear 0.5",
                PressureRelaxation = 0.45,
                MomentumRelaxation = 0.7,
                TurbulenceRelaxation = 0.5,
                NonOrthogonalCorrectors = 2,
                ConvergedNonOrthogonalCorrectors = 1
            },
            5 => new NumericsProfile
            {
                Level = 5,
                Label = "5 - Most robust (least accurate)",
                DivU = "bounded Gauss upwind",
                DivTurbulence = "bounded Gauss upwind",
                PressureRelaxation = 0.3,
                MomentumRelaxation = 0.5,
                TurbulenceRelaxation = 0.25,
                NonOrthogonalCorrectors = 3,
                ConvergedNonOrthogonalCorrectors = 2
            },
            _ => new NumericsProfile
            {
                Level = 4,
                Label = "4 - Robust (current default)",
                DivU = "bounded Gauss upwind",
                DivTurbulence = "bounded Gauss upwind",
                PressureRelaxation = 0.4,
                MomentumRelaxation = 0.6,
                TurbulenceRelaxation = 0.4,
                NonOrthogonalCorrectors = 2,
                ConvergedNonOrthogonalCorrectors = 1
            }
        };
    }
}
