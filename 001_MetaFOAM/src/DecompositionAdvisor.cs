/*
 * Turns a mesh cell count into a suggested rank count. The Suggest methods do a ceiling division
 * by a per-rank cell target and clamp the result to between one and one less than the host's core
 * count. The Auto methods read the count through PolyMeshInfo and pass Environment.ProcessorCount
 * as the host core count. Whenever no count is known, the result is the usable-core count, not a
 * single rank.
 */
using System;

namespace MetaFOAM;

/// <summary>
/// Maps mesh cell counts to a suggested MPI rank count so a parallel run scales with the
/// case size without the user always typing --cpus. Auto is per-case, not a single global number.
/// </summary>
public static class DecompositionAdvisor
{
    /// <summary>
    /// Balanced target so each rank keeps enough cells to amortise MPI overhead
    /// (too many ranks on a small case is *slower*).
    /// </summary>
    public const int TargetCellsPerCore = 50_000;

    /// <summary>
    /// Final-mesh decomposition (snappy internal field): about 100k cells per rank.
    /// </summary>
    public const int MeshingTargetCellsPerCore = 100_000;

    /// <summary>
    /// Pure mesh decomposition over cells: ceil(cells / TargetCellsPerCore), clamped to
    /// 1..(hostCores-1) so the UI/OS keep a free core. Zero/unknown cells → hostCores-1.
    /// </summary>
    public static int SuggestCpus(long cells, int hostCores)
    {
        // With hostCores of 0 or 1 this is still 1, so the clamp range below always has a minimum
        // no greater than its maximum.
        int usable = Math.Max(1, hostCores - 1);
        if (cells <= 0)
        {
            return usable;
        }

        // Integer ceiling division. 120,000 cells gives (120,000 + 49,999) / 50,000 = 3 ranks. On
        // an 8-core host usable is 7, so 1,000,000 cells (20 ranks) is clamped to 7.
        long ranks = (cells + TargetCellsPerCore - 1) / TargetCellsPerCore;
        // The long result is capped at int.MaxValue before the cast, so a huge count cannot wrap
        // to a negative int.
        return Math.Clamp((int)Math.Min(int.MaxValue, ranks), 1, usable);
    }

    /// <summary>
    /// Pure decomposition over *final* mesh cells (snappy's internal field):
    /// ceil(finalCells / MeshingTargetCellsPerCore), clamped to 1..(hostCores-1). Distinct
    /// from <see cref="SuggestCpus"/>, which decomposes the input mesh.
    /// </summary>
    public static int SuggestMeshingCpus(long finalCells, int hostCores)
    {
        int usable = Math.Max(1, hostCores - 1);
        if (finalCells <= 0)
        {
            return usable;
        }

        // Same rounding with the larger target: 250,000 final cells gives 349,999 / 100,000 = 3
        // ranks.
        long ranks = (finalCells + MeshingTargetCellsPerCore - 1) / MeshingTargetCellsPerCore;
        return Math.Clamp((int)Math.Min(int.MaxValue, ranks), 1, usable);
    }

    /// <summary>
    /// Auto rank count for the mesh at <paramref name="meshCaseDir"/>, reading its cell count
    /// from <c>constant/polyMesh/owner</c> (no external mesh command). Falls back to
    /// host-1 when the cell count cannot be determined (never auto → 1 rank).
    /// </summary>
    public static int AutoCpusFor(string meshCaseDir, string region = "")
    {
        if (!PolyMeshInfo.TryReadCellCount(meshCaseDir, out long cells, region))
        {
            return Math.Max(1, Environment.ProcessorCount - 1);
        }

        return SuggestCpus(cells, Environment.ProcessorCount);
    }

    /// <summary>
    /// Auto rank count for meshing, using the case mesh's cell count when one exists.
    /// When no case mesh exists yet, falls back to the estimated cell count. Final fallback
    /// host-1; never auto → 1 rank.
    /// </summary>
    public static int AutoMeshingCpusFor(string meshCaseDir, long estimatedCells = 0)
    {
        // Always reads the base polyMesh with no region, and an existing mesh's count takes
        // precedence over the caller's estimate.
        if (PolyMeshInfo.TryReadCellCount(meshCaseDir, out long cells, ""))
        {
            return SuggestMeshingCpus(cells, Environment.ProcessorCount);
        }

        if (estimatedCells > 0)
        {
            return SuggestMeshingCpus(estimatedCells, Environment.ProcessorCount);
        }

        return Math.Max(1, Environment.ProcessorCount - 1);
    }
}
