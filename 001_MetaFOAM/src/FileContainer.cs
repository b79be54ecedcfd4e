/*
 * Holds one case file as a parsed Foamonary tree together with its Address inside the case. Keys
 * and values come from flattening that tree with Util.ExtractKeyValuesNew. Writing prints the tree
 * back to text with Util.PrintOFDictionaryNew and saves it under the case folder.
 * DictionaryContainer builds the tree by parsing raw text or lines, or takes a ready tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MetaFOAM
{
    public abstract class FileContainer
    {
        public abstract FileContainer Copy();
        /// <summary>
        /// Stays "Undefined" when the parameterless constructor is used; the other constructor sets
        /// the name the derived class passes.
        /// </summary>
        public string Type { get; set; } = "Undefined";
        public FileContainer() { }
        public FileContainer(string type, Address address)
        {
            Type = type;
            Address = address;
        }
        public Address Address { get; set; }

        public Foamonary Foamonary { get; set; }


        /// <summary>
        /// GetKeys and GetValues each run a full extraction and discard the other list, so calling
        /// both flattens the tree twice.
        /// </summary>
        public virtual List<string> GetKeys()
        {
            List<string> keys = new List<string>();
            List<string> values = new List<string>();
            Util.ExtractKeyValuesNew(Foamonary, keys, values, string.Empty);
            return keys;
        }
        public virtual List<string> GetValues()
        {
            List<string> keys = new List<string>();
            List<string> values = new List<string>();
            Util.ExtractKeyValuesNew(Foamonary, keys, values, string.Empty);
            return values;
        }

        public virtual string GetRawContent()
        {
            var sb = new StringBuilder();
            Util.PrintOFDictionaryNew(Foamonary, 0, false, ref sb, true);
            return sb.ToString();
        }

        public virtual bool Write(string caseDir)
        {
            var content = GetRawContent();
            // A derived GetRawContent may return null, which skips writing and reports false.
            if (content == null) return false;

            string directory = Path.Combine(caseDir, Address.GetDirectory());
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Overwrites any existing file; IO errors propagate to the caller rather than turning
            // into false.
            File.WriteAllText(Path.Combine(caseDir, Address.ToString()), content);
            return true;
        }
        public override string ToString()
        {
            return $"FileContainer {Address}";
        }
    }
    public class DictionaryContainer : FileContainer
    {
        public DictionaryContainer() { }
        public DictionaryContainer(Address address, string rawCont) : base("DictionaryContainer", address)
        {
            // Splits on '\n' only, so CRLF text reaches the parser with '\r' left at the end of
            // each line.
            string[] lines = rawCont.Split('\n');
            Foamonary = Util.ParseOFDictionaryNew(lines);
        }

        public DictionaryContainer(Address address, string[] lines) : base("DictionaryContainer", address)
        {
            Foamonary = Util.ParseOFDictionaryNew(lines);
        }
        public DictionaryContainer(Address address, Foamonary foamonary) : base("DictionaryContainer", address)
        {
            Foamonary = foamonary;
        }

        public override FileContainer Copy()
        {
            // Round-trips through printed text, so the copy gets its own parsed tree instead of
            // sharing the Foamonary instance.
            return new DictionaryContainer(Address, GetRawContent());
        }
    }
}
