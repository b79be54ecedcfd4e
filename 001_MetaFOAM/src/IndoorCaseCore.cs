/*
 * Single-region OpenFOAM 12 case for steady incompressible indoor ventilation (foamRun with the
 * incompressibleFluid solver). Default files come from the embedded Indoor/CASE templates; the
 * background block, the surfaces, locationInMesh, the zones with their fvModels/fvConstraints
 * entries and the scalar fields are built from the geometry; the Setting's entries go last, so
 * they win, and every modification's result is appended to ModLogs.
 */
using System.Text;

namespace MetaFOAM;

/// <summary>
/// Indoor ventilation case: the room closed by the walls, inlet and outlet surfaces (patches of
/// the same names), snappyHexMesh inside a background block at the cell size, and each sink,
/// momentum source and scalar source (T, CO2, viral) as a cell zone.
/// </summary>
public class IndoorCaseCore : Case
{
    public IndoorCaseCore(string name, string workDir, Aabb bounds, double cellSize,
        STLMesh walls, STLMesh inlet, STLMesh outlet, Setting setting,
        IReadOnlyList<IndoorSink>? sinks, IReadOnlyList<IndoorMomentumSource>? momentumSources,
        IReadOnlyList<IndoorScalarSource>? scalarSources, double? wallTemperature)
        : base(name, workDir)
    {
        var own = new Setting();
        var snappy = new Address(TopFolder.system, "snappyHexMeshDict");
        var controlDict = new Address(TopFolder.system, "controlDict");

        // Background block: the room's box and one cell more on every side.
        var margin = new Vec3(cellSize, cellSize, cellSize);
        Vec3 lo = bounds.Min - margin, size = bounds.Size + 2 * margin;
        var vertices = new Foamist();
        foreach (var (i, j, k) in new[] { (0, 0, 0), (1, 0, 0), (1, 1, 0), (0, 1, 0), (0, 0, 1), (1, 0, 1), (1, 1, 1), (0, 1, 1) })
            vertices.AddValue(V(lo + new Vec3(i * size.X, j * size.Y, k * size.Z)));
        var counts = new Foamist();
        foreach (double length in new[] { size.X, size.Y, size.Z })
            counts.AddValue(BlockMeshGrading.GeometricDivisions(length, cellSize, 1.0).ToString());
        var blocks = new Foamist();
        blocks.AddFoamanary("hex (0 1 2 3 4 5 6 7)", counts);
        blocks.AddValue(BlockMeshGrading.BuildUniform(1, 1, 1));
        var blockMesh = new Address(TopFolder.system, "blockMeshDict");
        own.AddEntry(new Entry(blockMesh, new EntryKey("vertices"), vertices));
        own.AddEntry(new Entry(blockMesh, new EntryKey("blocks"), blocks));

        var room = new STLMesh();
        foreach (var (patch, mesh) in new[] { ("walls", walls), ("inlet", inlet), ("outlet", outlet) })
        {
            AddFileContainer(new MeshContainer(new Address(TopFolder.constant, new[] { "triSurface" }, patch), mesh));
            room.Append(mesh);
        }
        own.AddEntry(new Entry(snappy, new EntryKey("castellatedMeshControls", "locationInMesh"),
            V(LocationInMesh(bounds, room, cellSize))));

        // Zones: a box STL refined one level inside, a cellZone from topoSet, and the model entry.
        var fvModels = FvModels.NewDict();
        var fvConstraints = FvModels.NewConstraintsDict();
        var zones = new List<(string Name, Aabb Box)>();
        string Zone(string kind, Aabb box)
        {
            string zone = kind + zones.Count;
            zones.Add((zone, box));
            return zone;
        }
        foreach (var s in sinks ?? [])
        {
            string zone = Zone("sink", s.Zone);
            FvModels.AddPorosityForce(fvModels, zone, zone, s.D, s.F);
        }
        foreach (var m in momentumSources ?? [])
        {
            string zone = Zone("momentumSource", m.Zone);
            FvModels.AddMeanVelocityForce(fvConstraints, zone, zone, m.Ubar);
        }
        foreach (var s in scalarSources ?? [])
        {
            string zone = Zone(s.Field + "Source", s.Zone);
            FvModels.AddSemiImplicitSource(fvModels, zone, zone, s.Field, s.Rate);
        }
        var actions = new Foamist();
        foreach (var (zone, box) in zones)
        {
            AddFileContainer(new MeshContainer(new Address(TopFolder.constant, new[] { "triSurface" }, zone), MeshPrimitives.Box(box)));
            own.AddEntry(new Entry(snappy, new EntryKey("geometry", zone),
                Member(zone, SnappyRefinementRegion.GeometryMember(zone, true))));
            own.AddEntry(new Entry(snappy, new EntryKey("castellatedMeshControls", "refinementRegions", zone),
                Member(zone, SnappyRefinementRegion.RefinementRegionMember(zone, "inside", 1, 0))));
            actions.AddFoamanary(TopoSetAction(zone, "cellSet", "boxToCell", "box", V(box.Min) + " " + V(box.Max)));
            actions.AddFoamanary(TopoSetAction(zone, "cellZoneSet", "setToCellZone", "set", zone));
        }
        own.AddEntry(new Entry(new Address(TopFolder.system, "topoSetDict"), new EntryKey("actions"), actions));
        AddFileContainer(FvModels.Container(fvModels));
        // OpenFOAM 12 reads fvConstraints from system/, not constant/ where ConstraintsContainer puts it.
        if (momentumSources?.Count > 0)
            AddFileContainer(new DictionaryContainer(new Address(TopFolder.system, "fvConstraints"), fvConstraints));

        // Scalar fields: T with a wall temperature or a T source, CO2 and viral with their sources;
        // incompressibleFluid transports none of them, so each gets a scalarTransport function.
        var scalars = (scalarSources ?? []).Select(s => s.Field).ToHashSet();
        if (wallTemperature.HasValue)
            scalars.Add("T");
        FileContainers.RemoveAll(fc => fc.Address.TopFolder == TopFolder.Zero
            && fc.Address.FileName is "T" or "CO2" or "viral" && !scalars.Contains(fc.Address.FileName));
        foreach (string field in scalars)
            own.AddEntry(new Entry(controlDict, new EntryKey("functions", field), ScalarTransport(field)));
        if (wallTemperature is double tw)
        {
            var wallT = new Foamonary();
            wallT.AddValue("type", "fixedValue");
            wallT.AddValue("value", FormattableString.Invariant($"uniform {tw}"));
            own.AddEntry(new Entry(new Address(TopFolder.Zero, "T"), new EntryKey("boundaryField", "walls"), wallT));
        }

        own.AddSetting(setting);
        foreach (Entry entry in own.Entries)
            ModLogs.AppendLine(entry.Modify(this));
    }

    public StringBuilder ModLogs { get; set; } = new StringBuilder();

    public override string GetRegionDirectoryPath() => "Indoor/CASE";

    private static string V(Vec3 p) => FormattableString.Invariant($"({p.X} {p.Y} {p.Z})");

    private static Vec3 P(STLMesh mesh, int i) => new(mesh.Vertices[i][0], mesh.Vertices[i][1], mesh.Vertices[i][2]);

    /// <summary>The body of a member text such as SnappyRefinementRegion builds.</summary>
    private static Foamonary Member(string name, string text) => Util.ParseOFDictionaryNew(text.Split('\n')).GetFoamonary(name);

    private static Foamonary TopoSetAction(string name, string type, string source, string key, string value)
    {
        var action = new Foamonary();
        action.AddValue("name", name);
        action.AddValue("type", type);
        action.AddValue("action", "new");
        action.AddValue("source", source);
        action.AddValue(key, value);
        return action;
    }

    private static Foamonary ScalarTransport(string field)
    {
        var function = new Foamonary();
        function.AddValue("type", "scalarTransport");
        function.AddValue("libs", "(\"libsolverFunctionObjects.so\")");
        function.AddValue("field", field);
        // Laminar plus turbulent diffusivity from the viscosities.
        function.AddValue("diffusivity", "viscosity");
        function.AddValue("alphal", "1");
        function.AddValue("alphat", "1");
        return function;
    }

    /// <summary>
    /// A point inside the closed room surface: the box centre, nudged off the background cell
    /// faces, when it is inside (an L-shaped room's may not be), else the first triangle centroid
    /// that one cell step along the normal puts inside.
    /// </summary>
    private static Vec3 LocationInMesh(Aabb bounds, STLMesh room, double step)
    {
        var candidates = new List<Vec3> { bounds.Center + new Vec3(0.0137, 0.0173, 0.0191) * step };
        foreach (int[] f in room.Faces)
        {
            Vec3 a = P(room, f[0]), b = P(room, f[1]), c = P(room, f[2]);
            Vec3 n = Vec3.Cross(b - a, c - a).Unitized() * step, centroid = (a + b + c) * (1.0 / 3);
            candidates.Add(centroid + n);
            candidates.Add(centroid - n);
        }
        foreach (Vec3 p in candidates)
            if (IsInside(room, p))
                return p;
        throw new InvalidOperationException("No point inside the room surfaces was found for locationInMesh.");
    }

    /// <summary>Ray parity: a point is inside when a ray from it crosses the surface an odd number of times.</summary>
    private static bool IsInside(STLMesh mesh, Vec3 p)
    {
        var d = new Vec3(1, 0.0123, 0.0231);
        var hits = new List<double>();
        foreach (int[] f in mesh.Faces)
        {
            Vec3 a = P(mesh, f[0]), e1 = P(mesh, f[1]) - a, e2 = P(mesh, f[2]) - a;
            Vec3 h = Vec3.Cross(d, e2), s = p - a, q = Vec3.Cross(s, e1);
            double det = Vec3.Dot(e1, h);
            if (Math.Abs(det) < 1e-12)
                continue;
            double u = Vec3.Dot(s, h) / det, v = Vec3.Dot(d, q) / det, t = Vec3.Dot(e2, q) / det;
            if (u >= 0 && v >= 0 && u + v <= 1 && t > 0)
                hits.Add(t);
        }
        hits.Sort();
        // Duplicate triangles (openings meshed twice) and shared edges give one crossing several hits.
        return hits.Where((t, i) => i == 0 || t - hits[i - 1] > 1e-9).Count() % 2 == 1;
    }
}
