/*
 * Result objects for the divergence and plateau checks, built with init-only properties so they
 * cannot change once created.
 */
using Newtonsoft.Json.Linq;

namespace MetaFOAM;

/// <summary>
/// The static Healthy instance sets only Message, leaving Diverged and Warning false, WorstField
/// null and the numbers zero.
/// </summary>
public sealed class DivergenceResult
{
    public bool Diverged { get; init; }

    /// <summary>
    /// True when a sustained residual *climb* is observed but is too short / too low-magnitude to declare divergence.
    /// A possible early sign, not a confirmed blow-up — see <see cref="Message"/> for the finding.
    /// </summary>
    public bool Warning { get; init; }
    public string? WorstField { get; init; }
    public double WorstResidual { get; init; }
    public double AtIteration { get; init; }
    public string Message { get; init; }

    /// <summary>Sentinel for a healthy run.</summary>
    public static DivergenceResult Healthy { get; } = new()
    {
        Message = "Residuals converging normally.",
    };
}

public sealed class PlateauResult
{
    public bool Plateaued { get; init; }
    public string? WorstField { get; init; }
    public double WorstLogDrop { get; init; }
    public double AtIteration { get; init; }
    public string Message { get; init; }

    /// <summary>
    /// One shared instance with only Message set, so Plateaued is false, WorstField null and the
    /// numbers zero; every read returns the same object.
    /// </summary>
    public static PlateauResult NotPlateaued { get; } = new()
    {
        Message = "Residuals still moving.",
    };
}
