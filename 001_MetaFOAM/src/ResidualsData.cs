/*
 * Holds initial-residual histories for several fields, indexed first by field and then by
 * iteration, alongside the iteration values and field names.
 */
using System;
using System.Collections.Generic;

namespace MetaFOAM;

public sealed class ResidualsData
{
    public ResidualsData(List<double> iterations, List<string> fieldNames, List<List<double>> values)
    {
        // Null lists are rejected, and the given lists are kept by reference, so later changes the
        // caller makes to them show through the read-only properties.
        Iterations = iterations ?? throw new ArgumentNullException(nameof(iterations));
        FieldNames = fieldNames ?? throw new ArgumentNullException(nameof(fieldNames));
        Values = values ?? throw new ArgumentNullException(nameof(values));
    }

    /// <summary>Per-iteration values. <see cref="Values"/> is parallel to this list.</summary>
    public IReadOnlyList<double> Iterations { get; }

    /// <summary>Ordered field names.</summary>
    public IReadOnlyList<string> FieldNames { get; }

    /// <summary>
    /// Per-field initial residual series: <c>Values[fieldIdx][iterIdx]</c>. Each row can end at a
    /// different iteration.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<double>> Values { get; }
}
