/*
 * Builds triangulated ASCII STL meshes: a world-axis box, a flat parallelogram, and the bottom
 * face of an oriented box split into a grid of roughly square cells. Each method lists vertex
 * coordinates and then facets as index triples into that list.
 */
namespace MetaFOAM;

/// <summary>
/// STL exports are in axis-aligned world (X, Y, Z) space.
/// </summary>
public static class MeshPrimitives
{
    public static STLMesh Box(Aabb box)
    {
        Vec3 lo = box.Min, hi = box.Max;
        // Corners 0 to 3 lie on the Min.Z face and 4 to 7 above them in the same order, so corner
        // k+4 sits over corner k.
        var vertices = new List<double[]>
        {
            new[]{ lo.X, lo.Y, lo.Z },
            new[]{ hi.X, lo.Y, lo.Z },
            new[]{ hi.X, hi.Y, lo.Z },
            new[]{ lo.X, hi.Y, lo.Z },
            new[]{ lo.X, lo.Y, hi.Z },
            new[]{ hi.X, lo.Y, hi.Z },
            new[]{ hi.X, hi.Y, hi.Z },
            new[]{ lo.X, hi.Y, hi.Z }
        };
        // Two triangles per face, wound so that normals point into the box; e.g. {0,1,2} on the
        // bottom gives the cross product (0, 0, +dx·dy).
        var facets = new List<int[]>
        {
            new[]{0,1,2}, new[]{0,2,3},   
            new[]{4,6,5}, new[]{4,7,6},    
            new[]{0,5,1}, new[]{0,4,5},    
            new[]{3,2,6}, new[]{3,6,7},    
            new[]{0,3,7}, new[]{0,7,4},    
            new[]{1,5,6}, new[]{1,6,2}     
        };
        return new STLMesh(StlFormat.ASCII, vertices, facets);
    }

    public static STLMesh SubdividedBottomFace(OrientedBox box, double quadSize)
    {
        Vec3[] c = box.GetCorners();
        // Corners 0 to 3 of the oriented box form its Z.Min face, walked as (X.Min,Y.Min),
        // (X.Max,Y.Min), (X.Max,Y.Max), (X.Min,Y.Max).
        Vec3 lo00 = c[0], lo10 = c[1], lo11 = c[2], lo01 = c[3];

        double lengthU = (lo00 - lo10).Length;
        double lengthV = (lo00 - lo01).Length;
        // Cell counts round to the nearest integer, with at least 1: 10 / 3 gives 3 cells of 3.33.
        // Math.Round rounds halves to even, so 2.5 gives 2.
        int nu = Math.Max(1, (int)Math.Round(lengthU / quadSize));
        int nv = Math.Max(1, (int)Math.Round(lengthV / quadSize));

        var vertices = new List<double[]>((nu + 1) * (nv + 1));
        for (int j = 0; j <= nv; j++)
        {
            double v = (double)j / nv;
            Vec3 onU0 = lo00 * (1 - v) + lo01 * v;        
            Vec3 onU1 = lo10 * (1 - v) + lo11 * v;        
            for (int i = 0; i <= nu; i++)
            {
                double u = (double)i / nu;
                // Bilinear blend of the four corners; row j holds nu + 1 vertices starting at
                // index j·(nu+1).
                Vec3 grid = onU0 * (1 - u) + onU1 * u;     

                vertices.Add(new[] {grid.X, grid.Y, grid.Z});
            }
        }

        var facets = new List<int[]>(nu * nv * 2);
        for (int j = 0; j < nv; j++)
        {
            for (int i = 0; i < nu; i++)
            {
                int a = j * (nu + 1) + i;   
                int b = a + 1;              
                int cIdx = a + nu + 2;          
                // For nu = 2 and cell (0,0): a = 0, b = 1, cIdx = 4, d = 3, which are the cell
                // corners counter-clockwise in grid order.
                int d = a + nu + 1;          
                facets.Add(new[] {a, b, cIdx});
                facets.Add(new[] {a, cIdx, d});
            }
        }
        return new STLMesh(StlFormat.ASCII, vertices, facets);
    }

    /// Flat 4-vertex rectangle in world (X, Y, Z) space.
    /// <paramref name="edgeU"/> and <paramref name="edgeV"/> define the two edge vectors
    /// from the origin corner.
    public static STLMesh Rectangle(Vec3 origin, Vec3 edgeU, Vec3 edgeV)
    {
        Vec3 o = origin;
        Vec3 a = origin + edgeU;             
        // Vertices run o, o+U, o+U+V, o+V, so both triangles share the normal direction U × V.
        Vec3 b = origin + edgeU + edgeV;    
        Vec3 d = origin + edgeV;             


        var vertices = new List<double[]>
        {
            new[]{ o.X, o.Y, o.Z },
            new[]{ a.X, a.Y, a.Z },
            new[]{ b.X, b.Y, b.Z },
            new[]{ d.X, d.Y, d.Z }
        };
        var facets = new List<int[]>
        {
            new[]{0,1,2}, new[]{0,2,3}
        };
        return new STLMesh(StlFormat.ASCII, vertices, facets);
    }
}
