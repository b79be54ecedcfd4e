/*
 * Holds one OpenFOAM dictionary entry as a keyword prefix and its content. It can be built from a
 * raw line, a string, a number or a three-component vector. Numbers use the invariant culture, so
 * decimals always print with a dot. ToString rejoins the two parts with one space and adds no
 * semicolon.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace MetaFOAM
{
    /// <summary>
    /// Class for value definitions used in OpenFOAM dictionary files
    /// e.g.: "pressure uniform 10;"
    /// Instance can also be created from string using Constructor with string argument
    /// </summary>
    public class Value
    {
        public Value()
        {
        }

        /// <summary>
        /// Parses a single dictionary line
        /// </summary>
        /// <param name="stringVal">Single dictionary line containing value, e.g. "pressure uniform 10;"</param>
        public Value(string stringVal)
        {
            // Drops the semicolon at the end and the outer spaces, so "pressure uniform 10;"
            // becomes "pressure uniform 10".
            stringVal = stringVal.Trim(';').Trim();

            // Everything before the first space becomes Prefix, and a line with no space, such as
            // a bare keyword, is rejected.
            int firstSpaceIndex = stringVal.IndexOf(' ');
            if (firstSpaceIndex == -1)
            {
                throw new ArgumentException("Value instance could not be created. String does not have 2 elements.");
            }

            Prefix = stringVal.Substring(0, firstSpaceIndex).Trim();
            string restOfString = stringVal.Substring(firstSpaceIndex + 1).TrimEnd(); // trim space, e.g. "pressure uniform 10"

            // Handle vector content: "U (0.5 0 0)" gives Prefix="U", Content="(0.5 0 0)"
            string[] parts = restOfString.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            // Exactly three non-empty tokens in one pair of parentheses mean a vector: "(0.5", "0"
            // and "0)" lose their parentheses and are rebuilt as "(0.5 0 0)".
            if (parts.Length == 3 && restOfString.StartsWith('(') && restOfString.EndsWith(')') && !parts[2].Contains(' '))
            {
                // Vector content with parentheses
                string x = parts[0].Replace("(", "").Replace(")", "");
                string y = parts[1].Replace("(", "").Replace(")", "");
                string z = parts[2].Replace("(", "").Replace(")", "");
                Content = $"({x} {y} {z})";
                VectorContent = true;
            }
            else
            {
                // Anything else is stored as written, e.g. "uniform 10" or "uniform (0 0 1)".
                Content = restOfString;
            }
        }

        public Value(string prefix, string content)
        {
            Prefix = prefix;
            Content = content;
        }

        public Value(string prefix, double content)
        {
            Prefix = prefix;
            Content = content.ToString(CultureInfo.InvariantCulture);
        }

        public Value(string prefix, double[] vectorContent)
        {
            Prefix = prefix;
            // Reads only indices 0 to 2, so a shorter array throws IndexOutOfRangeException and
            // any extra elements are ignored.
            Content = string.Format(CultureInfo.InvariantCulture, "({0} {1} {2})", vectorContent[0], vectorContent[1], vectorContent[2]);
            VectorContent = true;
        }

        /// <summary>
        /// System.Text.Json binds these parameters to the properties by name, so VectorContent
        /// survives a serialize and deserialize round trip.
        /// </summary>
        [JsonConstructor]
        public Value(string prefix, string content, bool vectorContent)
        {
            Prefix = prefix;
            Content = content;
            VectorContent = vectorContent;
        }

        public string Prefix { get; set; }

        public string Content { get; set; }

        /// <summary>
        /// When true, Content is "(x y z)".
        /// Only set this when the content is an actual vector.
        /// </summary>
        public bool VectorContent { get; set; }

        public override string ToString()
        {
            return Prefix + " " + Content;
        }
    }
}
