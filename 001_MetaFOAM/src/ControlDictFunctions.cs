/*
 * Edits brace-delimited dictionary text by adding a named sub-block inside a top-level block such
 * as functions. The block is found as a whole word followed by its first brace, and its end is
 * matched by counting braces. The member goes right after the opening brace, or a new block is
 * appended when none is found. A new string is always returned.
 */
namespace MetaFOAM;

public static class ControlDictFunctions
{
    public static string WithFunction(string controlDictText, string functionName, string functionBlock)
    {
        return InsertMember(controlDictText, "functions", functionName, functionBlock);
    }

    public static string InsertMember(string text, string blockKeyword, string memberName, string memberBlock)
    {
        text ??= "";
        // A blank keyword, name or block returns the text unchanged, with null turned into an
        // empty string.
        if (string.IsNullOrWhiteSpace(blockKeyword) || string.IsNullOrWhiteSpace(memberName) ||
            string.IsNullOrWhiteSpace(memberBlock)) return text;

        var block = Indent(memberBlock.TrimEnd(), "    ");
        var (open, close) = FindBlockBraces(text, blockKeyword);
        // This branch is also taken when the braces never balance, and then a fresh block is
        // appended even though the keyword exists.
        if (open < 0 || close < 0)
        {
            var sep = text.Length == 0 || text.EndsWith("\n") ? "" : "\n";
            return text + sep + blockKeyword + "\n{\n" + block + "\n}\n";
        }

        // An existing member is the name as a whole word followed by optional whitespace and a
        // brace, anywhere inside the block. If one is found the text is left as is, so repeated
        // calls insert only once.
        if (ContainsMemberNamed(text, memberName, open + 1, close)) return text;

        var insertAt = open + 1;
        return text[..insertAt] + "\n" + block + "\n" + text[insertAt..];
    }

    private static (int openBrace, int closeBrace) FindBlockBraces(string text, string blockKeyword)
    {
        var kw = IndexOfWord(text, blockKeyword);
        if (kw < 0) return (-1, -1);
        var open = text.IndexOf('{', kw + blockKeyword.Length);
        if (open < 0) return (-1, -1);
        var depth = 0;
        // Counting starts at the opening brace, so depth returns to zero at its matching close.
        // Braces inside comments or strings are counted too.
        for (var i = open; i < text.Length; i++)
            if (text[i] == '{')
            {
                depth++;
            }
            else if (text[i] == '}')
            {
                depth--;
                if (depth == 0) return (open, i);
            }

        return (open, -1);
    }

    private static bool ContainsMemberNamed(string text, string name, int lo, int hi)
    {
        var scan = lo;
        while (true)
        {
            var idx = IndexOfWord(text, name, scan);
            if (idx < 0 || idx >= hi) break;
            var j = idx + name.Length;
            while (j < text.Length && (text[j] == ' ' || text[j] == '\t' || text[j] == '\r' || text[j] == '\n')) j++;
            if (j < hi && text[j] == '{') return true;
            scan = idx + name.Length;
        }

        return false;
    }

    private static int IndexOfWord(string text, string word, int start = 0)
    {
        var idx = start;
        while ((idx = text.IndexOf(word, idx, StringComparison.Ordinal)) >= 0)
        {
            var startsAtBoundary = idx == 0 || !IsWordChar(text[idx - 1]);
            var after = idx + word.Length;
            var endsAtBoundary = after >= text.Length || !IsWordChar(text[after]);
            if (startsAtBoundary && endsAtBoundary) return idx;
            // Skips a match that is part of a longer identifier, such as probes inside
            // probesLocal.
            idx += word.Length;
        }

        return -1;
    }

    private static bool IsWordChar(char c)
    {
        return char.IsLetterOrDigit(c) || c == '_';
    }

    public static string Indent(string block, string pad)
    {
        // Normalizes line endings to \n and leaves blank lines without padding.
        var lines = block.Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < lines.Length; i++)
            if (lines[i].Length > 0)
                lines[i] = pad + lines[i];
        return string.Join("\n", lines);
    }
}
