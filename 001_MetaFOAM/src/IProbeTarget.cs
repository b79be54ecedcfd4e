namespace MetaFOAM
{
    /// <summary>
    /// Contract for a converged case that can report its probes (by the name used in
    /// controlDict) and the regions it can be reported in.
    /// </summary>
    public interface IProbeTarget
    {
        /// <summary>Case directories in flattened order (index matches RunProbe's caseDir).</summary>
        IReadOnlyList<string> CaseDirs { get; }

        /// <summary>Sub-result labels, index == case index (empty when none).</summary>
        IReadOnlyList<string> SubResultLabels { get; }

        /// <summary>Regions in which probes can be reported.</summary>
        IReadOnlyList<string> AvailableRegions { get; }

        /// <summary>
        /// Report a probe. Returns the probe name actually matched, or null
        /// when there are no matching probes.
        /// </summary>
        string RunProbe(string caseDir, string region, string probeName,
            IReadOnlyList<double[]> points, IReadOnlyList<string> fields,
            InterpolationScheme scheme, string time);
    }
}
