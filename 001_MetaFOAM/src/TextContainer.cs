/*
 * Keeps a text file as one trimmed entry per non-blank line, keyed by 1-based source line number,
 * and prints each entry followed by \n.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace MetaFOAM
{
    public class TextContainer : FileContainer
    {
        public TextContainer() { }

        public TextContainer(Address address, string rawCont) : this(address, rawCont.Split('\n'))
        {

        }


        public TextContainer(Address address, string[] lines):base("TextContainer", address)
        {
            Foamonary = new Foamonary();
            for (int l = 0; l < lines.Length; l++)
            {
                // Trimming also drops indentation.
                string line = lines[l].Trim();
                if (line.Length == 0)
                {
                    continue;
                }


                int lineNumber = l + 1;

                Foamonary.AddValue(lineNumber.ToString(), line);
            }
        }

        public override FileContainer Copy()
        {
            // Reparsing the printed text drops the gaps left by blank lines, so keys "1", "3"
            // become "1", "2".
            return new TextContainer(Address, GetRawContent());
        }

        public override string GetRawContent()
        {
            return string.Concat(Foamonary.content.Values.Select(line => line + "\n"));
        }


    }
} //end namespace MetaFOAM
