/*
 * Wraps a jagged array of hourly wind speeds, one row per probe, and reports how many probes and
 * hours it holds.
 */
namespace MetaFOAM;

/// <summary>
/// Hourly wind-speed record at every pedestrian probe point.
/// <para>
/// Indexed <b>[probeIndex][hourIndex]</b>.
/// </para>
/// <para>
/// Each row represents one pedestrian probe's exposure profile across
/// the full record. A sub-range of hours can be selected via
/// the <c>hoursOfYear</c> parameter of the binning functions in
/// <see cref="ComfortBinning"/>.
/// </para>
/// </summary>
public sealed class AnnualWindField
{
    public AnnualWindField(float[][] speeds)
    {
        // A null argument becomes an empty array, so ProbeCount and HourCount return 0 instead of
        // failing.
        Speeds = speeds ?? Array.Empty<float[]>();
    }

    /// <summary>[probeIndex][hourIndex]. Hourly wind speed in m/s.</summary>
    public float[][] Speeds { get; }

    public int ProbeCount => Speeds.Length;
    /// <summary>
    /// Only the first row's length is read; an empty array or a null first row gives 0.
    /// </summary>
    public int HourCount => Speeds.Length == 0 || Speeds[0] == null ? 0 : Speeds[0].Length;

    public override string ToString()
        => $"AnnualWindField: {ProbeCount} probes × {HourCount} h";
}
