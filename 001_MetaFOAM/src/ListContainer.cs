/*
 * Reads and writes lists of rows such as "(0.5 (1 2 3))". Each input line becomes a row node
 * holding its first token plus either one scalar or a nested vector of up to three tokens. The
 * rows sit in one list node stored under the key " " of the container tree. GetRawContent prints
 * them in a form the line constructor reparses, and Copy relies on that round trip. A JSON
 * converter picks the concrete container class from a "Type" property.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MetaFOAM
{
    public class FileContainerSerializer : JsonConverter<FileContainer>
    {
        public override FileContainer Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            using (JsonDocument doc = JsonDocument.ParseValue(ref reader))
            {
                JsonElement root = doc.RootElement;

                // GetProperty throws KeyNotFoundException when "Type" is absent; the ?? branch
                // fires only for a JSON null. Any tag not matched below ends in JsonException.
                string type = root.GetProperty("Type").GetString() ?? throw new JsonException($"Type was not found in JSON");
                if (type == "ListContainer")
                {
                    return JsonSerializer.Deserialize<ListContainer>(root, options);
                }
                else if (type == "DictionaryContainer")
                {
                    return JsonSerializer.Deserialize<DictionaryContainer>(root, options);
                }
                else if (type == "TextContainer")
                {
                    return JsonSerializer.Deserialize<TextContainer>(root, options);
                }
                else if (type == "ScriptContainer")
                {
                    return JsonSerializer.Deserialize<ScriptContainer>(root, options);
                }
                else if (type == "MeshContainer")
                {
                    return JsonSerializer.Deserialize<MeshContainer>(root, options);
                }
                throw new JsonException($"Unknown type");
            }
        }

        public override void Write(
            Utf8JsonWriter writer,
            FileContainer FC,
            JsonSerializerOptions options)
        {
            // Serializing with the runtime type writes the subclass's own members. A
            // JsonConverter<FileContainer> claims only the exact base type by default, so this
            // does not call back into itself.
            JsonSerializer.Serialize(writer, FC, FC.GetType(), options);
        }
    }


    public class ListContainer : FileContainer
    {

        public ListContainer() { }

        public ListContainer (Address address, string rawCont) : this (address, rawCont.Split('\n'))
        {
        }


        /// <summary>
        /// Example: "(0.5 (1 2 3))" gives key "0.5" and vector tokens 1, 2, 3, stored as row
        /// ["0.5", ["1","2","3"]]; "(0 10)" gives row ["0", "10"].
        /// </summary>
        public ListContainer(Address address, string[] lines) : base("ListContainer", address)
        {
            Foamist mainList = new Foamist();
            
            foreach (string rawLine in lines)
            {
                ReadOnlySpan<char> lineSpan = rawLine.AsSpan().Trim();

                // Skip empty lines and terminators
                if (lineSpan.IsEmpty || lineSpan.SequenceEqual(";")) continue;

                // --- Parse the Key (the first whitespace-delimited token) ---
                int keyStart = 0;
                while (keyStart < lineSpan.Length && IsSeparator(lineSpan[keyStart])) keyStart++;
                // Lines made only of separators, such as the "(" and ")" framing lines, end here.
                if (keyStart >= lineSpan.Length) continue;

                int keyEnd = keyStart;
                while (keyEnd < lineSpan.Length && !IsSeparator(lineSpan[keyEnd])) keyEnd++;
                
                string key = lineSpan.Slice(keyStart, keyEnd - keyStart).ToString();

                // Move to the start of the value (skip spaces after key)
                int valueStart = keyEnd;
                while (valueStart < lineSpan.Length && IsSeparator(lineSpan[valueStart])) valueStart++;
                // A line with a key but no value, such as the closing ");" whose key is ";", adds
                // no row.
                if (valueStart >= lineSpan.Length) continue; // Line ends after key

                var valueOrVectorSpan = lineSpan.Slice(valueStart);
                Foamist valueListFoamist = new Foamist();
                valueListFoamist.AddValue(key);

                // --- Parse the Value or Vector ---
                int componentCount = 0;
                int pos = 0;
                string? x = null, y = null, z = null;

                // At most three tokens are taken; anything after the third is ignored.
                while (pos < valueOrVectorSpan.Length && componentCount < 3)
                {
                    // Skip any leading separators (spaces, tabs, parentheses) between tokens
                    while (pos < valueOrVectorSpan.Length && IsSeparator(valueOrVectorSpan[pos]))
                    {
                        pos++;
                    }

                    if (pos >= valueOrVectorSpan.Length) break;

                    // Find the next space, tab, or parenthesis. 
                    // This instantly terminates the expression at ')'.
                    int start = pos;
                    while (pos < valueOrVectorSpan.Length && !IsSeparator(valueOrVectorSpan[pos]))
                    {
                        pos++;
                    }

                    // Isolate the pure exact OpenFOAM number string directly without regex overhead
                    var span = valueOrVectorSpan.Slice(start, pos - start);
                    string token = span.ToString();

                    if (componentCount == 0) x = token;
                    else if (componentCount == 1) y = token;
                    else z = token;

                    componentCount++;
                }

                // With zero components, e.g. "5 )" whose value part is only separators, the row
                // keeps just its key.
                if (componentCount > 1) // Indicates a vector format was successfully parsed
                {
                    // Set once any row is a vector; this constructor never sets it back to false.
                    ContainsVectors = true;

                    // Construct the inner vector list container
                    Foamist vecFoamist = new Foamist();
                    if (x != null) vecFoamist.AddValue(x);
                    if (y != null) vecFoamist.AddValue(y);
                    if (z != null) vecFoamist.AddValue(z);

                    valueListFoamist.AddFoamist(vecFoamist);
                }
                else if (componentCount == 1 && x != null)
                {
                    // Standard scalar value (string or number)
                    valueListFoamist.AddValue(x);
                }

                // Push everything directly into the main container
                mainList.AddFoamist(valueListFoamist);
            }

            // Bind the parsed tree back up to match the base expected structure
            Foamonary = new Foamonary();
            // The key " " is the fixed name that GetKeys, GetValues, GetRawContent and Clear look
            // up.
            Foamonary.AddFoamist(" ", mainList);
        }



        private static bool IsSeparator(char c) => c == ' ' || c == '\t' || c == '\r' || c == '(' || c == ')';

        /// <summary>
        /// Builds two-column rows [time, value], pairing the lists by index; unequal lengths throw
        /// before anything is built.
        /// </summary>
        public ListContainer(Address address, List<double> times, List<string> values) : base("ListContainer", address)
        {
            if (times.Count != values.Count)
            {
                throw new Exception("ListContainer " + Address.FileName + " construction failed. Number of time steps is different from values");
            }

            Foamist main = new Foamist();

            for (int i = 0; i < times.Count; i++)
            {
                var time = times[i];
                var value = values[i];
                Foamist inner = new Foamist();
                // Invariant culture keeps the decimal point, e.g. 0.5 stays "0.5" under cultures
                // that write "0,5".
                inner.AddValue(time.ToString(System.Globalization.CultureInfo.InvariantCulture));
                inner.AddValue(value);
                main.AddFoamanary(inner);
            }

            Foamonary = new Foamonary();
            Foamonary.AddFoamist(" ", main);
        }

        public bool ContainsVectors { get; set; }

        public override FileContainer Copy()
        {
            // Copies by printing and reparsing, so ContainsVectors is recomputed and rows that
            // print as a single token are dropped.
            return new ListContainer(Address,GetRawContent());
        }

        public override List<string> GetKeys()
        {
            List<string> orderedKeys = new List<string>();
            List<string> orderedValues = new List<string>();
            // Both getters run the same extraction and return one of its two output lists.
            Util.ExtractKeyValuesNew(Foamonary.GetFoamonary(" "), orderedKeys, orderedValues, string.Empty);
            return orderedKeys;
        }

        public override List<string> GetValues()
        {
            List<string> orderedKeys = new List<string>();
            List<string> orderedValues = new List<string>();
            Util.ExtractKeyValuesNew(Foamonary.GetFoamonary(" "), orderedKeys, orderedValues, string.Empty);
            return orderedValues;
        }


        /// <summary>One row a line, as the constructor reads them back.</summary>
        public override string GetRawContent()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder("(\n");
            foreach (object row in Foamonary.GetFoamonary(" ").content.Values)
                sb.AppendLine(Row(row));
            return sb.Append(");\n").ToString();
        }

        /// <summary>
        /// Nodes print as parenthesized, space-joined children, recursively; e.g. ["0.5",
        /// ["1","2","3"]] becomes "(0.5 (1 2 3))".
        /// </summary>
        private static string Row(object item) =>
            item is Foamonary f ? "(" + string.Join(" ", f.content.Values.Select(Row)) + ")" : $"{item}";

        public void Clear()
        {
            // Empties the row list but keeps the " " entry, so the getters still find it.
            Foamonary.GetFoamonary(" ").content.Clear();
        }
    }
} //end Namespace MetaFOAM
