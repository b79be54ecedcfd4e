namespace MetaFOAM;

public readonly struct WindPlane
{
    public readonly Vec3 Origin;
    public readonly Vec3 XAxis, YAxis, ZAxis;

    private WindPlane(Vec3 origin, Vec3 xAxis, Vec3 yAxis, Vec3 zAxis)
    {
        Origin = origin;
        XAxis = xAxis;
        YAxis = yAxis;
        ZAxis = zAxis;
    }
    public static WindPlane FromAxes(Vec3 origin, Vec3 xDir, Vec3 yDir)
    {
        Vec3 xAxis = xDir.Unitized();                                    
        Vec3 normal = Vec3.Cross(xDir, yDir).Unitized();        
        Vec3 yAxis = Vec3.Cross(normal, xAxis).Unitized();            
        return new WindPlane(origin, xAxis, yAxis, normal);
    }

    /// <summary>
    /// Builds the wind frame at the world origin from the flow direction:
    /// the X axis lies horizontally across the flow and the Y axis follows it.
    /// </summary>
    public static WindPlane FromWindDirection(Vec3 flowDir)
    {
        Vec3 flow = flowDir.Unitized();

        // Horizontal direction perpendicular to the flow
        Vec3 raw = new Vec3(flow.Y, -flow.X, 0.0);
        Vec3 crossFlow = raw.Unitized();

        return FromAxes(new Vec3(0, 0, 0), crossFlow, flow);
    }

    // Convenience: same basis, new origin.    
    public WindPlane WithOrigin(Vec3 origin) => new(origin, XAxis, YAxis, ZAxis);

    // Maps a local (u, v, n) point to world space.
    public Vec3 PointAt(double x, double y, double z) => Origin + x * XAxis + y * YAxis + z * ZAxis;

    // Maps a world point to local (u, v, n) coordinates.
    public Vec3 CoordsOf(Vec3 p)
    {
        Vec3 d = p - Origin;
        return new Vec3(Vec3.Dot(d, XAxis), Vec3.Dot(d, YAxis), Vec3.Dot(d, ZAxis));
    }
}

#region Folder naming

public static class HoyFolderNaming
{
    // Builds the stable output folder name for one simulated hour.
    public static string Format(int hourOfYear)
    {
        if (hourOfYear < 1 || hourOfYear > 8760)
            throw new ArgumentOutOfRangeException(nameof(hourOfYear), "Hour of Year must be between 1 and 8760.");

        DateTime moment = new DateTime(2021, 1, 1).AddHours(hourOfYear - 1);
        return moment.ToString("d_MMMM_HHmm", System.Globalization.CultureInfo.InvariantCulture);
    }
}

#endregion Folder naming

#region Indoor source records

/// <summary>Darcy resistivity + Forchheimer drag over a zone. [1/s] per axis.</summary>
public sealed class IndoorSink
{
    public IndoorSink(Aabb zone, double[] d, double[] f)
    {
        Zone = zone; D = d; F = f;
    }
    public Aabb Zone { get; }
    public double[] D { get; }     // per-axis Darcy coefficient  [1/s]
    public double[] F { get; }     // per-axis Forchheimer coefficient [1/s]
}

/// <summary>Explicit momentum source: U is nudged toward <see cref="Ubar"/> over the zone.</summary>
public sealed class IndoorMomentumSource
{
    public IndoorMomentumSource(Aabb zone, double[] ubar)
    {
        Zone = zone; Ubar = ubar;
    }
    public Aabb Zone { get; }
    public double[] Ubar { get; }
}

/// <summary>Scalar source: adds <see cref="Rate"/> * V / V_zone to the named field cell value.</summary>
public sealed class IndoorScalarSource
{
    public IndoorScalarSource(Aabb zone, string field, double rate)
    {
        Zone = zone; Field = field; Rate = rate;
    }
    public Aabb Zone { get; }
    public string Field { get; }
    public double Rate { get; }
}

#endregion Indoor source records
