using System.Globalization;
using System.Text;

namespace MetaFOAM;

public partial class STLMesh
{
    /// <summary>Appends the shortest round-trip invariant text of <paramref name="value"/>, as WriteFloat/WriteDouble do.</summary>
    static void AppendFormattable<T>(StringBuilder sb, T value, Span<char> buffer) where T : ISpanFormattable
    {
        if (value.TryFormat(buffer, out int charsWritten, default, CultureInfo.InvariantCulture))
            sb.Append(buffer.Slice(0, charsWritten));
        else
            sb.Append(value.ToString(null, CultureInfo.InvariantCulture));
    }
}
