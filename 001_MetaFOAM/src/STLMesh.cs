/*
 * Holds a triangle mesh as a list of x, y, z triples plus index triples into that list, and reads
 * and writes it as STL. The path constructor first picks the format with STLGetFormat, then fills
 * Vertices and Faces through the ASCII or binary reader. Both readers give every triangle its own
 * three vertices, so the readers never share a vertex between faces. Append merges another mesh by
 * shifting its indices. WriteASCIISTL and GetASCIIText turn the same Vertices/Faces state back
 * into facet text, working out each facet normal from vertex order because no normals are stored.
 */
namespace MetaFOAM;

using System;
using System.IO;
using System.Text;
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Globalization;
using System.Buffers.Binary;

public partial class STLMesh
{

    /// <summary>
    /// Stays Unknown with the parameterless constructor, and when STLGetFormat sees a file shorter
    /// than 84 bytes; in that case neither reader runs and both lists stay empty.
    /// </summary>
    public StlFormat StlFormat { get; } = StlFormat.Unknown;
    /// <summary>
    /// Faces refer to entries here by position, so removing or reordering entries changes which
    /// points every later face uses.
    /// </summary>
    public List<double[]> Vertices { get; } = new List<double[]>();
    /// <summary>
    /// The writers read face[0], face[1] and face[2] straight from Vertices, so an index outside
    /// the list throws ArgumentOutOfRangeException from the List indexer.
    /// </summary>
    public List<int[]> Faces { get; } = new List<int[]>();


    public STLMesh() { }

    /// <summary>
    /// Errors from opening or parsing the file propagate out of the constructor, so a bad file
    /// yields no mesh rather than a partly filled one.
    /// </summary>
    public STLMesh(string filePath)
    {
        this.StlFormat = STLGetFormat(filePath);
        if (this.StlFormat != StlFormat.Unknown)
        {
            if (this.StlFormat == StlFormat.ASCII) STLReadASCII(filePath);
            else if (this.StlFormat == StlFormat.Binary) STLReadBinary(filePath);
        }
    }

    /// <summary>
    /// Copies the two lists but not their elements. Both meshes then hold the same coordinate and
    /// index arrays: editing a coordinate in place shows in both, while adding or removing entries
    /// affects only one.
    /// </summary>
    public STLMesh(STLMesh toCopy)
    {
        StlFormat = toCopy.StlFormat;
        Vertices = new List<double[]>(toCopy.Vertices);
        Faces = new List<int[]>(toCopy.Faces);
    }

    /// <summary>
    /// Keeps the given lists without copying them, so later changes through the caller's references
    /// change this mesh.
    /// </summary>
    [JsonConstructor]
    public STLMesh(StlFormat stlFormat, List<double[]> vertices, List<int[]> faces)
    {
        StlFormat = stlFormat;
        Vertices = vertices;
        Faces = faces;
    }

    public static STLMesh CreateFromPath(string filePath) => new STLMesh(filePath);

    /// <summary>
    /// Appends the other mesh's vertices after this mesh's and moves its face indices by the old
    /// vertex count. For example, with 4 vertices here, another mesh's face {0, 1, 2} is stored as
    /// {4, 5, 6}. A null argument leaves the mesh unchanged.
    /// </summary>
    public void Append(STLMesh other)
    {
        if (other == null) return;

        // Read before any vertex is added; reading it after the first loop would move the indices
        // by the combined count instead.
        int offset = Vertices.Count;

        foreach (var v in other.Vertices)
        {
            // New arrays, so later edits to the other mesh's vertices don't reach this one.
            Vertices.Add(new double[] { v[0], v[1], v[2] });
        }

        foreach (var f in other.Faces)
        {
            Faces.Add(new int[] { f[0] + offset, f[1] + offset, f[2] + offset });
        }
    }

    /// <summary>
    /// A binary STL is an 80-byte header, a 4-byte little-endian triangle count N and 50 bytes per
    /// triangle, so its length is 84 + 50·N; for N = 2 that is 184 bytes. A file counts as ASCII
    /// only when its header text starts with "solid" and its length differs from that value. Any
    /// other file of 84 bytes or more is reported as Binary, even if it isn't a valid binary file.
    /// </summary>
    public static StlFormat STLGetFormat(string filePath)
    {
        using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
        {
            // Too short to hold the header and count of even an empty binary file.
            if (fs.Length < 84) return StlFormat.Unknown;
            byte[] header = new byte[84];
            fs.Read(header, 0, 84);
            string headerStr = Encoding.ASCII.GetString(header, 0, 80);

            // A binary header may begin with "solid" too; a binary file's length follows from its
            // triangle count.
            if (headerStr.StartsWith("solid", StringComparison.OrdinalIgnoreCase)
                && fs.Length != 84 + 50L * BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(80)))
            {
                return StlFormat.ASCII;
            }

            return StlFormat.Binary;
        }

    }

    /// <summary>
    /// Returns the unit normal of (v2 − v1) × (v3 − v1), so vertex order sets the direction. For v1
    /// = (0,0,0), v2 = (1,0,0) and v3 = (0,1,0), u = (1,0,0) and v = (0,1,0), which gives (0, 0,
    /// 1).
    /// </summary>
    static (float nx, float ny, float nz) CalculateNormal(double[] v1, double[] v2, double[] v3)
    {
        double ux = v2[0] - v1[0];
        double uy = v2[1] - v1[1];
        double uz = v2[2] - v1[2];
        double vx = v3[0] - v1[0];
        double vy = v3[1] - v1[1];
        double vz = v3[2] - v1[2];

        double nx = uy * vz - uz * vy;
        double ny = uz * vx - ux * vz;
        double nz = ux * vy - uy * vx;

        double length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        // A zero-length cross product means the three points coincide or lie on one line; (0, 0,
        // 0) is returned instead of dividing by zero.
        if (length > 0)
        {
            return ((float)(nx / length), (float)(ny / length), (float)(nz / length));
        }
        return (0, 0, 0);
    }

    /// <summary>
    /// Reads line by line and reacts only to lines starting with "vertex" or "endfacet", ignoring
    /// "solid", "facet normal", "outer loop" and the rest. It adds every vertex line as a new
    /// vertex, and each endfacet turns the last three vertices read into a face. Every facet is
    /// therefore expected to list exactly its three vertices just before its endfacet.
    /// </summary>
    void STLReadASCII(string filePath)
    {
        using (StreamReader sr = new StreamReader(filePath))
        {
            string? line = sr.ReadLine();
            while (line != null)
            {
                ReadOnlySpan<char> span = line.AsSpan().Trim();
                // The three coordinates are split on the space character only, and parsed with the
                // invariant culture, so a dot is the decimal separator. For example, "vertex 1.5 2
                // -3e-1" gives x = 1.5, y = 2 and z = -0.3. Fewer than three numbers throw
                // WarningException.
                if (span.StartsWith("vertex", StringComparison.OrdinalIgnoreCase))
                {
                    ReadOnlySpan<char> remaining = span.Slice(6).TrimStart();

                    int spaceIdx = remaining.IndexOf(' ');
                    double x = double.Parse(spaceIdx == -1 ? remaining : remaining.Slice(0, spaceIdx), NumberStyles.Float, CultureInfo.InvariantCulture);
                    if (spaceIdx == -1) throw new WarningException($"Invalid vertex definition in '{filePath}'");
                    remaining = remaining.Slice(spaceIdx + 1).TrimStart();

                    spaceIdx = remaining.IndexOf(' ');
                    double y = double.Parse(spaceIdx == -1 ? remaining : remaining.Slice(0, spaceIdx), NumberStyles.Float, CultureInfo.InvariantCulture);
                    if (spaceIdx == -1) throw new WarningException($"Invalid vertex definition in '{filePath}'");
                    remaining = remaining.Slice(spaceIdx + 1).TrimStart();

                    double z = double.Parse(remaining, NumberStyles.Float, CultureInfo.InvariantCulture);
                    Vertices.Add(new double[] { x, y, z });
                }
                else if (span.StartsWith("endfacet", StringComparison.OrdinalIgnoreCase))
                {
                    // The face uses positions count−3 to count−1. If an endfacet comes before
                    // three vertices have been read, WarningException is thrown and reading stops.
                    var count = Vertices.Count;
                    if (count >= 3)
                    {
                        Faces.Add(new int[] { count - 3, count - 2, count - 1 });
                    }
                    else throw new WarningException($"A face with more than 3 vertices found in file '{filePath}' was skipped");
                }
                line = sr.ReadLine();
            }
            // A file with no vertex lines at all is rejected, so a successful read always leaves
            // at least one vertex.
            if (Vertices.Count == 0) throw new WarningException($"STL Mesh created from '{filePath}' has not vertices");
        }
    }

    /// <summary>
    /// After the header and count, every 50-byte record holds a 12-byte normal, three 12-byte
    /// vertices of little-endian floats and 2 attribute bytes. The stored normal and attribute
    /// bytes are not kept. Exactly as many records are read as the header count states, so a file
    /// holding fewer throws EndOfStreamException.
    /// </summary>
    void STLReadBinary(string filePath)
    {
        using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
        {
            var header = new byte[80];
            if (fs.Read(header, 0, 80) != 80)
                throw new EndOfStreamException("File too short for STL header");

            var triCountBuf = new byte[4];
            if (fs.Read(triCountBuf, 0, 4) != 4)
                throw new EndOfStreamException("File too short for triangle count");

            uint triangleCount = BinaryPrimitives.ReadUInt32LittleEndian(triCountBuf);

            // The list capacity is limited by what the file can actually hold and by int.MaxValue
            // / 3, so that Capacity × 3 can't overflow. For example, a count of 1,000,000 in a
            // 584-byte file gives (584 − 84) / 50 = 10, which reserves 30 vertices and 10 faces.
            long trianglesInFile = Math.Max(0L, (fs.Length - 84) / 50);
            long reservedTriangles = Math.Min(Math.Min((long)triangleCount, trianglesInFile), int.MaxValue / 3);
            if (reservedTriangles > 0)
            {
                Vertices.Capacity = (int)reservedTriangles * 3;
                Faces.Capacity = (int)reservedTriangles;
            }

            // Room for 4096 records of 50 bytes (204,800 bytes); the loop reads at most that many
            // triangles per pass.
            const int DefaultChunkSize = 4096 * 50;
            byte[] buffer = new byte[DefaultChunkSize];

            long remaining = triangleCount;
            while (remaining > 0)
            {
                int trianglesInChunk = (int)Math.Min(4096, remaining);
                int bytesToRead = trianglesInChunk * 50;

                int bytesRead = 0;
                // FileStream.Read may return fewer bytes than asked, so it is called again until
                // the whole chunk is filled. A return of 0 means the file ended early.
                while (bytesRead < bytesToRead)
                {
                    int read = fs.Read(buffer, bytesRead, bytesToRead - bytesRead);
                    if (read == 0) throw new EndOfStreamException("Unexpected end of file");
                    bytesRead += read;
                }

                for (int i = 0; i < trianglesInChunk; i++)
                {
                    // Vertex floats start 12 bytes into the record. The last two bytes (pos + 48
                    // and pos + 49) are skipped because the next record starts at pos + 50.
                    int pos = i * 50;

                    // Skip Normals (12 bytes at pos)
                    // Read Vertices (12 bytes each)
                    float x1 = BinaryPrimitives.ReadSingleLittleEndian(buffer.AsSpan(pos + 12));
                    float y1 = BinaryPrimitives.ReadSingleLittleEndian(buffer.AsSpan(pos + 16));
                    float z1 = BinaryPrimitives.ReadSingleLittleEndian(buffer.AsSpan(pos + 20));

                    float x2 = BinaryPrimitives.ReadSingleLittleEndian(buffer.AsSpan(pos + 24));
                    float y2 = BinaryPrimitives.ReadSingleLittleEndian(buffer.AsSpan(pos + 28));
                    float z2 = BinaryPrimitives.ReadSingleLittleEndian(buffer.AsSpan(pos + 32));

                    float x3 = BinaryPrimitives.ReadSingleLittleEndian(buffer.AsSpan(pos + 36));
                    float y3 = BinaryPrimitives.ReadSingleLittleEndian(buffer.AsSpan(pos + 40));
                    float z3 = BinaryPrimitives.ReadSingleLittleEndian(buffer.AsSpan(pos + 44));

                    // The floats are widened to double, so coordinates keep exactly their
                    // single-precision values.
                    Vertices.Add(new double[] { x1, y1, z1 });
                    Vertices.Add(new double[] { x2, y2, z2 });
                    Vertices.Add(new double[] { x3, y3, z3 });

                    int vCount = Vertices.Count;
                    Faces.Add(new int[] { vCount - 3, vCount - 2, vCount - 1 });
                }
                remaining -= trianglesInChunk;
            }

            if (Vertices.Count == 0 && triangleCount > 0)
                throw new WarningException($"STL Mesh created from '{filePath}' has no vertices");
        }
    }

    /// <summary>
    /// Creates or overwrites the file and writes one facet per face between "solid" and "endsolid"
    /// lines. Numbers use the invariant culture, so the output doesn't depend on the machine's
    /// locale.
    /// </summary>
    public void WriteASCIISTL(string filePath)
    {
        using (var sw = new StreamWriter(filePath, false, Encoding.ASCII, 65536))
        {
            sw.WriteLine("solid ascii_stl");
            // One stack buffer serves every number written; each value is copied to the writer
            // before the next one is formatted into it.
            Span<char> formattingBuffer = stackalloc char[32];

            foreach (var face in Faces)
            {
                double[] v1 = Vertices[face[0]];
                double[] v2 = Vertices[face[1]];
                double[] v3 = Vertices[face[2]];

                // The facet normal comes from the vertex order, so a face listed in the opposite
                // order gets the opposite normal.
                var (nx, ny, nz) = CalculateNormal(v1, v2, v3);

                sw.Write("  facet normal ");
                WriteFloat(sw, nx, formattingBuffer);
                sw.Write(" ");
                WriteFloat(sw, ny, formattingBuffer);
                sw.Write(" ");
                WriteFloat(sw, nz, formattingBuffer);
                sw.WriteLine();

                sw.WriteLine("    outer loop");
                WriteVertex(sw, v1, formattingBuffer);
                WriteVertex(sw, v2, formattingBuffer);
                WriteVertex(sw, v3, formattingBuffer);
                sw.WriteLine("    endloop");

                sw.WriteLine("  endfacet");
            }
            sw.WriteLine("endsolid ascii_stl");
        }
    }

    void WriteVertex(StreamWriter writer, double[] v, Span<char> formatBuffer)
    {
        writer.Write("      vertex ");
        WriteDouble(writer, v[0], formatBuffer);
        writer.Write(" ");
        WriteDouble(writer, v[1], formatBuffer);
        writer.Write(" ");
        WriteDouble(writer, v[2], formatBuffer);
        writer.WriteLine();
    }

    /// <summary>
    /// If the shortest text form of the value doesn't fit in the buffer, the allocating ToString is
    /// used with the same culture.
    /// </summary>
    void WriteDouble(StreamWriter writer, double value, Span<char> buffer)
    {
        if (value.TryFormat(buffer, out int charsWritten, default, CultureInfo.InvariantCulture))
            writer.Write(buffer.Slice(0, charsWritten));
        else
            writer.Write(value.ToString(CultureInfo.InvariantCulture));
    }

    void WriteFloat(StreamWriter writer, float value, Span<char> buffer)
    {
        if (value.TryFormat(buffer, out int charsWritten, default, CultureInfo.InvariantCulture))
            writer.Write(buffer.Slice(0, charsWritten));
        else
            writer.Write(value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Produces the same facet blocks as WriteASCIISTL but without the "solid" and "endsolid"
    /// lines, so the caller must add them for a complete file. The capacity estimate is 350 chars
    /// per face, capped at 100 × 1024 × 1024 chars, and computed in long to avoid int overflow;
    /// 1000 faces reserve 350,000 chars.
    /// </summary>
    public string GetASCIIText()
    {
        var estimatedCapacity = (int)Math.Min(Faces.Count * 350L, 100 * 1024 * 1024L);
        StringBuilder sb = new StringBuilder(estimatedCapacity);

        Span<char> formattingBuffer = stackalloc char[32];

        foreach (var face in Faces)
        {
            var v1 = Vertices[face[0]];
            var v2 = Vertices[face[1]];
            var v3 = Vertices[face[2]];

            var (nx, ny, nz) = CalculateNormal(v1, v2, v3);

            sb.Append("  facet normal ");
            AppendFormattable(sb, nx, formattingBuffer);
            sb.Append(" ");
            AppendFormattable(sb, ny, formattingBuffer);
            sb.Append(" ");
            AppendFormattable(sb, nz, formattingBuffer);
            sb.AppendLine();

            sb.AppendLine("    outer loop");
            AppendVertex(sb, v1, formattingBuffer);
            AppendVertex(sb, v2, formattingBuffer);
            AppendVertex(sb, v3, formattingBuffer);
            sb.AppendLine("    endloop");
            sb.AppendLine("  endfacet");
        }
        return sb.ToString();
    }

    void AppendVertex(StringBuilder sb, double[] v, Span<char> formatBuffer)
    {
        sb.Append("      vertex ");
        AppendFormattable(sb, v[0], formatBuffer);
        sb.Append(" ");
        AppendFormattable(sb, v[1], formatBuffer);
        sb.Append(" ");
        AppendFormattable(sb, v[2], formatBuffer);
        sb.AppendLine();
    }
}
