/*
 * Finds a case's polyMesh directory, optionally under a region, and pulls the cell count out of
 * the owner file's header text with a regular expression. TryReadCellCount tries the plain file
 * and then the gzipped one, handing each to ReadHeadText, which returns at most the first 4096
 * bytes as text, so large meshes are never read in full.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace MetaFOAM;

/// <summary>
/// Reads polyMesh metadata without loading the whole file.
/// </summary>
public static class PolyMeshInfo
{
    /// <summary>
    /// Reads <c>nCells</c> from the polyMesh <c>owner</c> header. <paramref name="caseDir"/> is the OpenFOAM
    /// case root; <paramref name="region"/> selects <c>constant/&lt;region&gt;/polyMesh</c> when non-empty.
    /// Handles both plain and gzipped ('.gz') owner files, returning false when neither exists, both fail,
    /// or the header is not readable. Only the first 4 KiB of the file is read (the header is small).
    /// </summary>
    public static bool TryReadCellCount(string caseDir, out long cells, string region = "")
    {
        cells = 0;
        if (string.IsNullOrEmpty(caseDir))
        {
            return false;
        }

        string polyMesh = string.IsNullOrEmpty(region)
            ? Path.Combine(caseDir, "constant", "polyMesh")
            : Path.Combine(caseDir, "constant", region, "polyMesh");

        // The plain file is tried first, so when both exist a readable 'owner' wins and 'owner.gz'
        // is only consulted if the plain one yields no count.
        foreach (string name in new[] { "owner", "owner.gz" })
        {
            string path = Path.Combine(polyMesh, name);
            if (!File.Exists(path))
            {
                continue;
            }

            try
            {
                // Whitespace is allowed around the colon, so 'nCells: 125000' yields 125000; the
                // match must fall within the first 4096 bytes.
                var match = Regex.Match(ReadHeadText(path, name.EndsWith(".gz")), @"nCells\s*:\s*(\d+)");
                // A zero count is rejected too, so 'nCells:0' moves on to the next candidate and,
                // if that also fails, ends in false with cells at 0.
                if (match.Success && long.TryParse(match.Groups[1].Value, out cells) && cells > 0)
                {
                    return true;
                }
            }
            catch
            {
                // Try next candidate (e.g. 'owner' missing but 'owner.gz' present, or vice versa).
            }
        }

        return false;
    }

    /// <summary>
    /// Reads up to 4 KiB of the file (decompressing .gz on the fly). The 'owner' header is at most a few
    /// hundred bytes, so this is much faster than File.ReadAllText on a multi-MB owner
    /// for large meshes.
    /// </summary>
    private static string ReadHeadText(string path, bool gzipped)
    {
        using Stream raw = File.OpenRead(path);
        using Stream stream = gzipped ? new GZipStream(raw, CompressionMode.Decompress) : raw;
        byte[] buf = new byte[4096];
        int total = 0;
        while (total < buf.Length)
        {
            // Read may return fewer bytes than requested, especially when decompressing, so the
            // loop keeps filling until the buffer is full or the stream reports its end with 0.
            int n = stream.Read(buf, total, buf.Length - total);
            if (n <= 0)
            {
                break;
            }

            total += n;
        }

        // Latin1 maps every byte to exactly one char, so a buffer cut mid-character or holding
        // non-text bytes after the header still converts without error.
        return Encoding.Latin1.GetString(buf, 0, total);
    }
}
