using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using MetaFOAM;
using GUI;

namespace Indoor
{
  // This wrapper adapts the Rhino inputs to the Core case generator: supply and
  // exhaust openings are Breps (Rhino meshing), and momentum sinks map onto the
  // platform-neutral IndoorSink.
  public class IndoorCase : IndoorCaseCore, ICaseInfo
  {
    public IndoorCase(
      string name,
      string workDir,
      Brep room,
      double cellSize,
      IReadOnlyList<Brep>? inletSurfaces,
      IReadOnlyList<Brep>? outletSurfaces,
      Setting setting,
      IReadOnlyList<IndoorMomentumSink>? sinks = null,
      IReadOnlyList<IndoorMomentumSource>? momentumSources = null,
      IReadOnlyList<IndoorScalarSource>? scalarSources = null,
      double? wallTemperature = null)
      : this(
          name, workDir, room, cellSize > 0 ? cellSize : 0.25, setting, sinks, momentumSources, scalarSources, wallTemperature,
          BuildGeometry(room, cellSize > 0 ? cellSize : 0.25, inletSurfaces, outletSurfaces))
    {
    }

    private IndoorCase(
      string name,
      string workDir,
      Brep room,
      double cellSize,
      Setting setting,
      IReadOnlyList<IndoorMomentumSink>? sinks,
      IReadOnlyList<IndoorMomentumSource>? momentumSources,
      IReadOnlyList<IndoorScalarSource>? scalarSources,
      double? wallTemperature,
      RoomSurfaces geom)
      : base(
          name, workDir, geom.Bounds, cellSize,
          geom.Walls, geom.Inlet, geom.Outlet,
          setting, ConvertSinks(sinks), momentumSources, scalarSources, wallTemperature)
    {
      Room = room;
    }

    public string CaseName => Name;
    public string CaseKind => "Indoor";
    public Box DomainBox => Room == null ? Box.Unset : new Box(Room.GetBoundingBox(true));
    public Mesh DisplayMesh
    {
      get
      {
        var mesh = new Mesh();
        var brepMeshes = Room == null ? null : Mesh.CreateFromBrep(Room, MeshingParameters.Default);
        if (brepMeshes != null)
          foreach (var bm in brepMeshes)
            mesh.Append(bm);
        return mesh;
      }
    }

    public Brep Room { get; }

    private static List<IndoorSink> ConvertSinks(IReadOnlyList<IndoorMomentumSink>? sinks)
    {
      var list = new List<IndoorSink>();
      if (sinks == null) return list;
      foreach (var s in sinks)
      {
        var bb = s.Zone.BoundingBox;
        var aabb = new Aabb(
          new Vec3(bb.Min.X, bb.Min.Y, bb.Min.Z),
          new Vec3(bb.Max.X, bb.Max.Y, bb.Max.Z));
        list.Add(new IndoorSink(aabb, s.D, s.F));
      }
      return list;
    }

    private readonly struct RoomSurfaces
    {
      public RoomSurfaces(Aabb bounds, STLMesh walls, STLMesh inlet, STLMesh outlet)
      {
        Bounds = bounds;
        Walls = walls;
        Inlet = inlet;
        Outlet = outlet;
      }
      public Aabb Bounds { get; }
      public STLMesh Walls { get; }
      public STLMesh Inlet { get; }
      public STLMesh Outlet { get; }
    }

    // --------------------------------------------------------
    // Geometry prep
    // --------------------------------------------------------

    private static RoomSurfaces BuildGeometry(
      Brep room,
      double cellSize,
      IReadOnlyList<Brep>? inlets,
      IReadOnlyList<Brep>? outlets)
    {
      // Mesh room at cellSize resolution
      var meshPar = MeshingParameters.Default;
      meshPar.MinimumEdgeLength = cellSize;
      meshPar.MaximumEdgeLength = cellSize * 4;
      var meshes = Mesh.CreateFromBrep(room, meshPar);
      if (meshes == null || meshes.Length == 0)
        throw new InvalidOperationException("Failed to mesh the room Brep.");

      var roomMesh = new Mesh();
      foreach (var part in meshes)
        roomMesh.Append(part);

      // Triangulate the room mesh
      roomMesh.Faces.ConvertQuadsToTriangles();

      // Collect opening info (plane + boundary curves) for patch assignment
      var openings = new List<(Brep Brep, Plane Plane, Curve[] Boundary, string PatchName)>();
      {
        int i = 0;
        while (i < (inlets?.Count ?? 0))
        {
          AddOpeningInfo(openings, inlets![i], "inlet");
          i++;
        }

        i = 0;
        while (i < (outlets?.Count ?? 0))
        {
          AddOpeningInfo(openings, outlets![i], "outlet");
          i++;
        }
      }

      // Classify room surface faces into inlet, outlet, or walls
      var faceMap = ClassifyRoomFaces(roomMesh, openings, cellSize);

      // Extract sub-meshes for each patch (walls from room-surface faces only)
      var wallMesh = ExtractFaces(roomMesh, faceMap, "walls");
      var inletMesh = ExtractFaces(roomMesh, faceMap, "inlet");
      var outletMesh = ExtractFaces(roomMesh, faceMap, "outlet");

      // Mesh opening Breps directly and add them to their patch.
      foreach (var op in openings)
      {
        var opMeshes = Mesh.CreateFromBrep(op.Brep, meshPar);
        if (opMeshes == null)
          continue;
        var targetMesh = op.PatchName == "inlet" ? inletMesh : outletMesh;
        foreach (var om in opMeshes)
        {
          om.Faces.ConvertQuadsToTriangles();

          targetMesh.Append(om);
        }
      }

      var b = room.GetBoundingBox(true);
      var bounds = new Aabb(
        new Vec3(b.Min.X, b.Min.Y, b.Min.Z),
        new Vec3(b.Max.X, b.Max.Y, b.Max.Z));
      return new RoomSurfaces(bounds, RhinoMeshToStl(wallMesh), RhinoMeshToStl(inletMesh), RhinoMeshToStl(outletMesh));
    }

    // --------------------------------------------------------
    // Opening classification helpers
    // --------------------------------------------------------

    private static void AddOpeningInfo(
      List<(Brep Brep, Plane Plane, Curve[] Boundary, string PatchName)> list,
      Brep opening,
      string patchName)
    {
      if (opening == null)
        return;
      if (!opening.Surfaces[0].TryGetPlane(out var plane))
      {
        // fall back: use bounding box center + normal estimate
        plane = new Plane(opening.GetBoundingBox(true).Center,
                          opening.Surfaces[0].NormalAt(0.5, 0.5));
      }
      var boundaryCurves = opening.DuplicateNakedEdgeCurves(true, false);
      if (boundaryCurves == null || boundaryCurves.Length == 0)
        boundaryCurves = opening.DuplicateEdgeCurves(true);
      // Join edge segments into closed boundary loops so Contains works
      var joinedBoundary = boundaryCurves.Length > 0
        ? Curve.JoinCurves(boundaryCurves)
        : boundaryCurves;
      list.Add((opening, plane, joinedBoundary, patchName));
    }

    /// <summary>
    /// For each face of the room mesh, determine which opening (if any) it belongs to
    /// by checking whether the face centroid lies within the opening boundary curve.
    /// Returns a dictionary from face index to patch name ("inlet", "outlet", or "walls").
    /// </summary>
    private static Dictionary<int, string> ClassifyRoomFaces(
      Mesh roomMesh,
      List<(Brep Brep, Plane Plane, Curve[] Boundary, string PatchName)> openings,
      double cellSize)
    {
      var tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
      var planeDist = Math.Max(cellSize * 0.5, tol * 10);
      var result = new Dictionary<int, string>();
      for (int fi = 0; fi < roomMesh.Faces.Count; fi++)
      {
        var face = roomMesh.Faces[fi];
        var centroid = FaceCentroid(roomMesh, face);
        bool assigned = false;
        foreach (var (op, plane, boundary, patchName) in openings)
        {
          if (Math.Abs(plane.DistanceTo(centroid)) > planeDist)
            continue;
          var closest = plane.ClosestPoint(centroid);
          foreach (var curve in boundary)
          {
            var pc = curve.Contains(closest, plane, tol);
            if (pc == PointContainment.Inside || pc == PointContainment.Coincident)
            {
              result[fi] = patchName;
              assigned = true;
              break;
            }
          }
          if (assigned)
            break;
        }
        if (!assigned)
          result[fi] = "walls";
      }
      return result;
    }

    private static Point3d FaceCentroid(Mesh mesh, MeshFace face)
    {
      var a = mesh.Vertices[face.A];
      var b = mesh.Vertices[face.B];
      var c = mesh.Vertices[face.C];
      return new Point3d(
        (a.X + b.X + c.X) / 3.0,
        (a.Y + b.Y + c.Y) / 3.0,
        (a.Z + b.Z + c.Z) / 3.0);
    }

    /// <summary>
    /// Extract faces from source whose classification matches patchName into a new Mesh.
    /// </summary>
    private static Mesh ExtractFaces(Mesh source, Dictionary<int, string> classification, string patchName)
    {
      var result = new Mesh();
      // Only the vertices and faces that belong to this patch are added;
      // vertMap re-indexes source vertices into the result mesh.
      var vertMap = new Dictionary<int, int>();
      for (int fi = 0; fi < source.Faces.Count; fi++)
      {
        if (!classification.TryGetValue(fi, out var cls) || cls != patchName)
          continue;
        var face = source.Faces[fi];
        int a = MapVertex(source, result, vertMap, face.A);
        int b = MapVertex(source, result, vertMap, face.B);
        int c = MapVertex(source, result, vertMap, face.C);
        result.Faces.AddFace(a, b, c);
      }
      result.Normals.ComputeNormals();
      result.Compact();
      return result;
    }

    private static int MapVertex(Mesh source, Mesh target, Dictionary<int, int> map, int sourceIndex)
    {
      if (map.TryGetValue(sourceIndex, out int targetIndex))
        return targetIndex;
      var pt = source.Vertices[sourceIndex];
      int newIdx = target.Vertices.Add(pt.X, pt.Y, pt.Z);
      map[sourceIndex] = newIdx;
      return newIdx;
    }

    private static STLMesh RhinoMeshToStl(Mesh m)
    {
      m.Faces.ConvertQuadsToTriangles();
      var verts = m.Vertices;
      var vertices = new List<double[]>(verts.Count);
      for (int i = 0; i < verts.Count; i++)
      {
        var p = verts[i];
        vertices.Add(new double[] { p.X, p.Y, p.Z });
      }
      var faces = m.Faces;
      var triangles = new List<int[]>(faces.Count);
      for (int i = 0; i < faces.Count; i++)
      {
        var f = faces[i];
        triangles.Add(new int[] { f.A, f.B, f.C });
      }
      return new STLMesh(StlFormat.ASCII, vertices, triangles);
    }
  }

  // --------------------------------------------------------
  // IndoorMomentumSink — a Grasshopper-native momentum (drag) zone over a Rhino Box
  // --------------------------------------------------------
  public class IndoorMomentumSink
  {
    /// <param name="zone">Box-shaped zone (Rhino Box) covering the sink region.</param>
    /// <param name="d">Linear drag coefficients per axis.</param>
    /// <param name="f">Quadratic drag coefficients per axis.</param>
    public IndoorMomentumSink(Box zone, double[] d, double[] f)
    {
      Zone = zone;
      D = d;
      F = f;
    }

    public Box Zone { get; }
    public double[] D { get; }
    public double[] F { get; }
  }

  // Supply air = an opening Brep (meshed by Rhino) + imposed inlet velocity.
  public class IndoorInlet
  {
    public IndoorInlet(Brep surface, Vector3d velocity, double temperatureC = 20d)
    {
      Surface = surface;
      Velocity = velocity;
      TemperatureC = temperatureC;
    }

    public Brep Surface { get; }
    public Vector3d Velocity { get; }
    public double TemperatureC { get; }
  }

  // Exhaust outlet = an opening Brep.
  public class IndoorOutlet
  {
    public IndoorOutlet(Brep surface)
    {
      Surface = surface;
    }

    public Brep Surface { get; }
  }
}
