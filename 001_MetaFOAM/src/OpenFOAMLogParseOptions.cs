/*
 * Log-parsing options: a rolling window defaulting to five, and optional total iterations.
 */
namespace MetaFOAM;

public sealed class OpenFOAMLogParseOptions
{
   public int RollingWindow { get; set; } = 5;
   public double? TotalIterations { get; set; }
}
