// Stand-in for Rhino (RhinoCommon's Rhino.Geometry.Mesh): vertices, quad/triangle faces and normals,
// and meshing of planar-faced Breps into grids no coarser than MeshingParameters.MaximumEdgeLength.
namespace Rhino.Geometry;

public class Mesh
{
    public Mesh()
    {
        Vertices = new MeshVertexList();
        Faces = new MeshFaceList();
        Normals = new MeshVertexNormalList(this);
    }

    public MeshVertexList Vertices { get; }
    public MeshFaceList Faces { get; }
    public MeshVertexNormalList Normals { get; }

    /// <summary>One mesh per Brep face: a grid whose cell edges are at most MaximumEdgeLength (0: no limit).</summary>
    public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
    {
        // Only MaximumEdgeLength is read in this stub, unlike Rhino's mesher, which also uses
        // MinimumEdgeLength and its other settings. Each planar face here becomes a plain grid of
        // ceil(side / max) quads per side, so a 10 by 4 face with max 3 gives 4 by 2 quads.
        double max = meshingParameters.MaximumEdgeLength;
        return brep.Surfaces.Select(face =>
        {
            int nu = max > 0 ? Math.Max(1, (int)Math.Ceiling(face.U.Length / max)) : 1;
            int nv = max > 0 ? Math.Max(1, (int)Math.Ceiling(face.V.Length / max)) : 1;
            var mesh = new Mesh();
            for (int j = 0; j <= nv; j++)
                for (int i = 0; i <= nu; i++)
                {
                    var p = face.Origin + face.U * ((double)i / nu) + face.V * ((double)j / nv);
                    mesh.Vertices.Add(p.X, p.Y, p.Z);
                }
            for (int j = 0; j < nv; j++)
                for (int i = 0; i < nu; i++)
                {
                    int a = j * (nu + 1) + i;
                    mesh.Faces.AddFace(a, a + 1, a + nu + 2, a + nu + 1);
                }
            return mesh;
        }).ToArray();
    }

    public void Append(Mesh other)
    {
        int offset = Vertices.Count;
        for (int i = 0; i < other.Vertices.Count; i++)
            Vertices.Add(other.Vertices[i].X, other.Vertices[i].Y, other.Vertices[i].Z);
        for (int i = 0; i < other.Faces.Count; i++)
        {
            var f = other.Faces[i];
            Faces.AddFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset);
        }
    }

    /// <summary>Removes the vertices no face uses.</summary>
    public bool Compact()
    {
        var map = new Dictionary<int, int>();
        var kept = new MeshVertexList();
        int Map(int v) => map.TryGetValue(v, out int n) ? n : (map[v] = kept.Add(Vertices[v].X, Vertices[v].Y, Vertices[v].Z));
        var faces = Enumerable.Range(0, Faces.Count).Select(i => Faces[i]).ToList();
        Faces.Clear();
        foreach (var f in faces)
            Faces.AddFace(Map(f.A), Map(f.B), Map(f.C), Map(f.D));
        Vertices.Clear();
        for (int i = 0; i < kept.Count; i++)
            Vertices.Add(kept[i].X, kept[i].Y, kept[i].Z);
        return true;
    }
}

public struct MeshFace
{
    public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
    public int A { get; set; }
    public int B { get; set; }
    public int C { get; set; }
    /// <summary>The fourth corner; equal to C for a triangle.</summary>
    public int D { get; set; }
    public bool IsQuad => C != D;
}

public class MeshVertexList
{
    private readonly List<Point3f> vertices = new();

    public int Count => vertices.Count;
    public Point3f this[int index] => vertices[index];

    public int Add(double x, double y, double z)
    {
        vertices.Add(new Point3f((float)x, (float)y, (float)z));
        return vertices.Count - 1;
    }

    public void Clear() => vertices.Clear();
}

public class MeshFaceList
{
    private readonly List<MeshFace> faces = new();

    public int Count => faces.Count;
    public MeshFace this[int index] => faces[index];

    public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(vertex1, vertex2, vertex3, vertex3);

    public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4)
    {
        faces.Add(new MeshFace(vertex1, vertex2, vertex3, vertex4));
        return faces.Count - 1;
    }

    /// <summary>Splits every quad A-B-C-D along A-C into two triangles of the same orientation.</summary>
    public bool ConvertQuadsToTriangles()
    {
        var quads = faces.Where(f => f.IsQuad).ToList();
        faces.RemoveAll(f => f.IsQuad);
        foreach (var q in quads)
        {
            AddFace(q.A, q.B, q.C);
            AddFace(q.A, q.C, q.D);
        }
        return quads.Count > 0;
    }

    public void Clear() => faces.Clear();
}

public class MeshVertexNormalList
{
    private readonly Mesh mesh;
    private readonly List<Vector3d> normals = new();

    internal MeshVertexNormalList(Mesh mesh) { this.mesh = mesh; }

    /// <summary>Each vertex normal as the unitized sum of its faces' area-weighted normals.</summary>
    public bool ComputeNormals()
    {
        normals.Clear();
        normals.AddRange(Enumerable.Repeat(new Vector3d(0, 0, 0), mesh.Vertices.Count));
        Point3d P(int i) => new(mesh.Vertices[i].X, mesh.Vertices[i].Y, mesh.Vertices[i].Z);
        for (int i = 0; i < mesh.Faces.Count; i++)
        {
            var f = mesh.Faces[i];
            var n = f.IsQuad ? Vector3d.CrossProduct(P(f.C) - P(f.A), P(f.D) - P(f.B))
                             : Vector3d.CrossProduct(P(f.B) - P(f.A), P(f.C) - P(f.A));
            foreach (int v in f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C })
                normals[v] += n;
        }
        for (int i = 0; i < normals.Count; i++)
        {
            var n = normals[i];
            n.Unitize();
            normals[i] = n;
        }
        return true;
    }
}

public class MeshingParameters
{
    /// <summary>A fresh instance each call: callers change it.</summary>
    public static MeshingParameters Default => new();

    /// <summary>Kept for callers; the planar faces here need no lower bound.</summary>
    public double MinimumEdgeLength { get; set; }

    /// <summary>The longest mesh edge along a face side; 0 for no limit.</summary>
    public double MaximumEdgeLength { get; set; }
}
