/*
 * Shared enums: the engine that hosts OpenFOAM, the sampling interpolation scheme, and how a
 * meshed case is provided beside its source. Scheme member names match OpenFOAM keywords, so
 * ToString gives their exact spelling.
 */
namespace MetaFOAM;

public enum OpenFoamEngine
{
    BlueCFD,
    WSL,
    Docker
}

/// <summary>
/// Interpolation scheme used by OpenFOAM's sampling utilities (probes, sampled sets and surfaces).
/// </summary>
public enum InterpolationScheme
{
    /// <summary>Constant value within the containing cell.</summary>
    cell,
    /// <summary>Linear interpolation from the cell centre and the cell's points.</summary>
    cellPoint,
    cellPointFace,
    pointMVC,
    cellPatchConstrained
}

/// <summary>
/// Transport used to provide the meshed case next to the source.
/// Symlink is instantaneous but on Windows may require Developer Mode / administrator rights;
/// Copy takes longer for big folders but always works.
/// </summary>
public enum PolyMeshProvisionMode
{
    Symlink,
    Copy
}
