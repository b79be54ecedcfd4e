/*
 * Holds a script as one entry per non-blank line, keyed by its 1-based source line number, and
 * writes it out with LF line endings by way of a temporary file.
 */
namespace MetaFOAM
{
    using System;
	using System.IO;

	public class ScriptContainer : FileContainer
    {
        public ScriptContainer() { }

        public ScriptContainer(Address address, string rawCont) : this(address, rawCont.Split('\n'))
        {

        }


        public ScriptContainer(Address address, string[] lines) : base("ScriptContainer", address)
        {
            Foamonary = new Foamonary();
            for (int l = 0; l < lines.Length; l++)
            {
                // Trim removes indentation and any trailing \r as well as surrounding spaces.
                string line = lines[l].Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                line += "\n";


                // Keys keep gaps for skipped blanks: "a", "", "b" gives keys "1" and "3".
                int lineNumber = l + 1;

                ContentFoamonary.AddValue(lineNumber.ToString(), line);
            }
        }

        /// <summary>
        /// Another name for the inherited tree; setting it replaces that tree.
        /// </summary>
        public Foamonary ContentFoamonary
        {
            get => Foamonary;
            set => Foamonary = value;
        }

        public override FileContainer Copy()
        {
            // Reparsing the printed text renumbers keys densely, so "1", "3" become "1", "2" in
            // the copy.
            return new ScriptContainer(Address, GetRawContent());
        }

        public override string GetRawContent()
        {
            // Each value comes out ending in exactly one \n, whether or not it was stored with
            // one.
            return string.Concat(ContentFoamonary.content.Values.Select(line => $"{line}".TrimEnd('\n') + "\n"));
        }

        public override bool Write(string caseDir)
        {
            string? content = GetRawContent();
            if (content == null)
            {
                return false;
            }

            // Converts Windows end of line breaks \r\n into Linux end of line breaks \n
            string tempFileName = Address.FileName + "temp";
            string tempFilePath = Path.Combine(caseDir, Address.GetDirectory(), tempFileName);
            string finalFilePath = Path.Combine(caseDir, Address.GetDirectory(), Address.FileName);
            string scriptFolderPath = Path.Combine(caseDir, Address.GetDirectory());
            if(!Directory.Exists(scriptFolderPath))
            {
                Directory.CreateDirectory(scriptFolderPath);
            }
            // The text goes to "<name>temp" first, is read back with \r\n turned into \n, and is
            // written to the final path before the temporary file is deleted.
            File.WriteAllText(tempFilePath, content);
            using (StreamReader sr = new StreamReader(tempFilePath))
            {
                using (StreamWriter sw = new StreamWriter(finalFilePath))
                {
                    string txt = sr.ReadToEnd();
                    sw.Write(txt.Replace("\r\n", "\n"));
                }
            }
            File.Delete(tempFilePath);
            return true;
        }
    }
} //End nameSpace MetaFOAM
