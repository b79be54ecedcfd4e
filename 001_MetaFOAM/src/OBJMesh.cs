using System.Globalization;
using System.Text;

namespace MetaFOAM;

/// <summary>
/// Represnts the data of a simple OBJ file format.
/// </summary>
public class OBJMesh
{
    /// <summary>
    /// The vertices are stored in an array of three doubles.
    /// </summary>
    public List<double[]> Vertices { get; } = new();

    /// <summary>
    /// The faces are stored in an array of integers. The integers coresspond to indicies in the vertices array.
    /// </summary>
    public List<int[]> Faces { get; } = new();

    /// <summary>
    /// Default constructor. Creates an empty mesh with no vertices or faces. Copy faces and vertices to this mesh to make it useful.
    /// </summary>
    public OBJMesh()
    {
    }

    public OBJMesh(List<double[]> vertices, List<int[]> faces)
    {
        this.Vertices = vertices;
        this.Faces = faces;
    }

    public OBJMesh(OBJMesh toCopy)
    {
        this.Vertices = new List<double[]>(toCopy.Vertices);
        this.Faces = new List<int[]>(toCopy.Faces);
    }

    public void Write(string filePath)
    {
        using var writer = new StreamWriter(filePath, false, Encoding.ASCII, 65536);

        foreach (var vertex in this.Vertices)
        {
            writer.Write("v ");
            WriteDouble(writer, vertex[0]);
            writer.Write(" ");
            WriteDouble(writer, vertex[1]);
            writer.Write(" ");
            WriteDouble(writer, vertex[2]);
            writer.WriteLine();
        }

        foreach (var face in this.Faces)
        {
            if (face.Length == 4)
            {
                writer.Write("f ");
                WriteInt(writer, face[0] + 1);
                writer.Write(" ");
                WriteInt(writer, face[1] + 1);
                writer.Write(" ");
                WriteInt(writer, face[2] + 1);
                writer.Write(" ");
                WriteInt(writer, face[3] + 1);
                writer.WriteLine();
            }
            else if (face.Length == 3)
            {
                writer.Write("f ");
                WriteInt(writer, face[0] + 1);
                writer.Write(" ");
                WriteInt(writer, face[1] + 1);
                writer.Write(" ");
                WriteInt(writer, face[2] + 1);
                writer.WriteLine();
            }
            else
            {
                throw new Exception("Face with more than 4 vertices found. Not implemented yet.");
            }
        }
    }

    private static void WriteDouble(StreamWriter writer, double value)
        => writer.Write(value.ToString(CultureInfo.InvariantCulture));
    private static void WriteInt(StreamWriter writer, int value)
        => writer.Write(value.ToString(CultureInfo.InvariantCulture));
}
