namespace MetaFOAM;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Boundary-field settings for an atmospheric boundary layer inlet: seeds velocity, k and
/// epsilon on the inlet 'front' patch, the outlet 'back' value and the terrain roughness length.
/// </summary>
public static class UmfAblSetting
{
    /// <summary>
    /// Builds the boundary-field settings for an ABL inlet: horizontal wind magnitude U,
    /// reference height, wind-direction vector (normalised here), roughness length z0 and the
    /// ground elevation (defaults to 0 - flat terrain).
    /// </summary>
    public static Setting Build(
        double speed, double height,
        double x, double y, double z,
        double z0, double zGround = 0.0)
    {
        //--- Reject degenerate profiles: z0 = 0 yields log(z/0) = infinite velocity, and a
        //--- zero wind direction normalises to NaN.
        //--- Zero *speed* is allowed.
        if (z0 <= 0.0) throw new ArgumentOutOfRangeException(nameof(z0), "Roughness length must be > 0 m.");
        var length = Math.Sqrt(x * x + y * y + z * z);
        if (length <= 1e-12) throw new ArgumentException("Wind direction must be non-zero.");
        //--- flowDir is stored as a formatted unit-vector string.
        x /= length; y /= length; z /= length;

        var flowVector = new double[] { x * speed, y * speed, z * speed };
        var flowDirText = string.Format(CultureInfo.InvariantCulture, "({0} {1} {2})", x, y, z);
        var entries = new List<Entry>
        {
            new(new Address(TopFolder.Zero, "air", "U"), new EntryKey("internalField"), new Value("uniform", flowVector)),
            new(new Address(TopFolder.Zero, "air", "U"), new EntryKey("boundaryField", "front", "Uref"), speed),
            new(new Address(TopFolder.Zero, "air", "U"), new EntryKey("boundaryField", "front", "Zref"), height),
            new(new Address(TopFolder.Zero, "air", "U"), new EntryKey("boundaryField", "front", "flowDir"), flowDirText),
            new(new Address(TopFolder.Zero, "air", "U"), new EntryKey("boundaryField", "front", "z0"), new Value("uniform", z0)),
            new(new Address(TopFolder.Zero, "air", "U"), new EntryKey("boundaryField", "front", "zGround"), new Value("uniform", zGround)),
            new(new Address(TopFolder.Zero, "air", "U"), new EntryKey("boundaryField", "back", "value"), new Value("uniform", flowVector))
        };

        foreach (var field in new[] { "epsilon", "k" })
        {
            entries.Add(new Entry(new Address(TopFolder.Zero, "air", field), new EntryKey("boundaryField", "front", "Uref"), speed));
            entries.Add(new Entry(new Address(TopFolder.Zero, "air", field), new EntryKey("boundaryField", "front", "Zref"), height));
            entries.Add(new Entry(new Address(TopFolder.Zero, "air", field), new EntryKey("boundaryField", "front", "flowDir"), flowDirText));
            entries.Add(new Entry(new Address(TopFolder.Zero, "air", field), new EntryKey("boundaryField", "front", "z0"), new Value("uniform", z0)));
            entries.Add(new Entry(new Address(TopFolder.Zero, "air", field), new EntryKey("boundaryField", "front", "zGround"), new Value("uniform", zGround)));
        }

        entries.Add(new Entry(new Address(TopFolder.Zero, "air", "nut"), new EntryKey("boundaryField", "terrain", "z0"), new Value("uniform", z0)));
        return new Setting(entries);
    }
}
