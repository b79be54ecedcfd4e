using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace MetaFOAM;
using System.Net.Http;

public class Util
{
    // Singleton HttpClient for efficient connection reuse
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromMinutes(5) // Reasonable timeout for downloads
    };

    // ============================================
    // CACHING FOR INSTALLATION CHECKS
    // ============================================
    // Simple cache pattern for WSL installation status to avoid repeated subprocess calls
    // Cache is invalidated after 1 hour OR when user explicitly reinstalls
    private static bool? _cachedUMFInstalled = null;
    private static string _cachedUMFLog = "";
    private static DateTime _cacheTime = DateTime.MinValue;
    private static readonly TimeSpan CacheDuration = TimeSpan.FromHours(1);
    private const string VersionMarker = "Version:";

    /// <summary>
    /// Clears the WSL installation status cache. Should be called after successful installation.
    /// </summary>
    public static void ClearInstallationCache()
    {
        _cachedUMFInstalled = null;
        _cacheTime = DateTime.MinValue;
        WslDistro.InvalidateCache();
    }

    private static bool IsCacheValid()
    {
        return (DateTime.Now - _cacheTime) < CacheDuration;
    }

    public static void ParseMultiRegionOFCase(string caseDirPath, out List<FileContainer> FCs, out List<string> ignoredFiles)
    {
        FCs = new List<FileContainer>();
        ignoredFiles = new List<string>();
        string caseName =
            caseDirPath.Split(
                    [Path.DirectorySeparatorChar],
                    StringSplitOptions.RemoveEmptyEntries
                ).Last();

        // database of the current OF file
        var filePaths = new List<string>();
        ListFilePaths(caseDirPath, ref filePaths);

        foreach (string filePath in filePaths)
        {
            // Get the name and file extension
            string fileName = Path.GetFileName(filePath);
            string fileExtension = Path.GetExtension(filePath);

            // get the relative directory
            string? directory = Path.GetDirectoryName(filePath) ?? 
                                throw new Exception($"Directory of file '{filePath}' could not be obtained");
            string relDir = GetRelativeDirectory(directory, caseName, false);
            string[] splitDir = relDir.Split(Path.DirectorySeparatorChar);

            // Figure out the type of folder
            string top = splitDir.First().Trim();
            TopFolder topFolder = TopFolder.undefined;
            if (top == "0") topFolder = TopFolder.Zero;
            else if (top == "constant") topFolder = TopFolder.constant;
            else if (top == "system") topFolder = TopFolder.system;

            //directory is not within one of the standard top folders
            if (topFolder == TopFolder.undefined)
            {
                ignoredFiles.Add(filePath);
                continue;
            }

            // Figure out the subfolder
            string topSubfolder = string.Empty;
            var subfoldersList = splitDir.ToList();
            subfoldersList.RemoveAt(0);
            if (subfoldersList.Count == 1)
            {
                topSubfolder = subfoldersList[0];
                subfoldersList = new List<string>();
            }

            // Make new address
            var address = new Address(
                topFolder, 
                topSubfolder, 
                subfoldersList.ToArray(), 
                fileName);

            // Skip .foam and log files
            if (fileExtension == ".foam" || fileName == "log" )
            {
                continue;
            }
            
            //parse .stl into mesh container
            if (fileExtension == ".stl")
            {
                // Read the STL file using STLMesh
                var stlMesh = new STLMesh(filePath);
                // Wrap the mesh in a MeshContainer
                var stlFileContainer = new MeshContainer(address, stlMesh);
                FCs.Add(stlFileContainer);
                continue;
            }
            
            // Read the file
            string[] lines = File.ReadAllLines(filePath);
            // check if file is empty
            if (lines.Length == 0) continue;
            
            // .batch files
            if (fileExtension == ".batch")
            {
                var textContainer = new TextContainer(address, lines);
                FCs.Add(textContainer);
                continue;
            }

            if (lines[0].Trim() == "(")
            {
                var listContainer = new ListContainer(address, lines);
                FCs.Add(listContainer);
                continue;
            }

            //parse .sh script
            if (lines[0].Trim() == "#!/bin/sh") //check if it has the most descritpive line that type of file will have
            {
                var scriptContainer = new ScriptContainer(address, lines);
                FCs.Add(scriptContainer);
                continue;
            }

            // Check for key to check if the file is an OF dictionary
            bool isDictionary = false;
            foreach (string line in lines)
            {
                if (line.Trim() == "FoamFile")
                {
                    isDictionary = true;
                    break;
                }
            }
            
            //other dictionary types
            if (isDictionary)
            {
                var dictContainer = new DictionaryContainer(address, lines);
                FCs.Add(dictContainer);
            }
        }
    }
    
    public static Foamonary ParseOFDictionaryNew(string[] lines)
    {
        var results = new Foamonary();
        
        var stackPath = new Stack<Foamonary>();
        stackPath.Push(results);

        var isCommentSeq = false;

        // Preprocess lines to handle cases with multiple semicolon-separated statements
        lines = CleanLinesForParsing(lines);

        for (int lineNum = 0; lineNum < lines.Length; lineNum++)
        {
            var line = lines[lineNum].Trim();
            
            // Normalize tabs to spaces so separator detection works identically
            // regardless of how the user's editor/Excel preserved whitespace.
            if (line.IndexOf('\t') >= 0) line = line.Replace('\t', ' ');

            // Check if the start of a comment sequence
            if (line.StartsWith(@"/*"))
            {
                isCommentSeq = true;
            }
            
            // Some pre-processing to skip comments
            if (isCommentSeq)
            {
                if (line.EndsWith(@"*/"))
                {
                    isCommentSeq = false;
                }
            }
            else if (!string.IsNullOrEmpty(line) && !line.StartsWith(@"//"))
            {
                //if we are starting a dict
                if (line == "{")
                {
                    // the next key-value pair is within this scope
                    var dict = new Foamonary();

                    //make sure the current dict scope has a key for this new dict scope
                    if (lineNum == 0)
                    {
                        throw new Exception("Dictionary started without key at line 1 of OpenFOAM file.");
                    }

                    //add the empty dict to the current scope
                    var peeked = stackPath.Peek();
                    // Handle both Foamist (list context) and Foamonary (dict context)
                    if (peeked is Foamist foamistPeeked)
                    {
                        // Foamist case: Add the new dict as an element
                        // We must check if the items are bracket-separated or not
                        string lineBefore = lines[lineNum - 1].Trim();
                        
                        if (lineBefore == "(" || lineBefore == ")" || lineBefore == "}")
                        {
                            // bracket separated items
                            foamistPeeked.AddFoamanary(dict, -1);
                        }
                        else
                        {
                            // Space separated items -> we need to transform first
                            var lastIndex = foamistPeeked.Count() - 1;
                            
                            var vectorStr = foamistPeeked.GetValue(lastIndex); 
                            foamistPeeked.Remove(lastIndex.ToString()); //remove the value with a single item in it
                            
                            //then add it as keyed value since it will have more than 1 item
                            foamistPeeked.AddFoamanary(vectorStr, dict);
                        }
                        
                    }
                    else if (peeked != null)
                    {
                        // Foamonary case: Add as keyed item
                        var key = lines[lineNum - 1].Trim();
                        peeked.AddFoamanary(key, dict);
                        
                    }
                    

                    // this new dict is the current dict for the next key-value additions
                    stackPath.Push(dict);

                }
                // if we are ending a dict
                else if (line == "}" || line == "};")
                {
                    // set the current dict to the parent dict in the tree
                    _ = stackPath.Pop();
                }
                // if we are starting a list
                else if (line == "(")
                {
                    if (lineNum == 0)
                    {
                        throw new Exception("List started without key at line 1 of OpenFOAM file.");
                    }

                    // the next items are within this list
                    var list = new Foamist();

                    //add the empty list to the current dict
                    var peeked = stackPath.Peek();
                    if (peeked is Foamist bracketSeparated && lines[lineNum - 1].Trim() is "(" or ")" or "}")
                    {
                        // Foamist case after a bracket: the new list is an unnamed item of the current Foamist
                        bracketSeparated.AddFoamist(list, -1);
                    }
                    else if (peeked is Foamist foamistPeeked)
                    {
                        // Foamist case: first convert the preceding value to a Foamonary, then add that as a child of the current Foamist
                        var lastKey = foamistPeeked.GetLastKey();
                        var lastValue = (string)foamistPeeked.GetLastValue();
                        foamistPeeked.Remove(lastKey);
                        foamistPeeked.AddFoamist(lastValue, list);
                    }
                    else if (peeked != null)
                    {
                        // Foamonary case: Add as keyed item
                        var key = lines[lineNum - 1].Trim();
                        peeked.AddFoamist(key, list);
                        
                    }
                    

                    // this list is within the current dict & should take the next key-value additions
                    stackPath.Push(list);

                }
                // if we are ending a list
                else if (line == ");" || line == ")")
                {
                    // set the current dict to the parent dict in the tree
                    _ = stackPath.Pop();
                }
                // if it is not an end-of-dict, not a start-of-dict & there is no node on the tree
                else
                {
                    if (stackPath.Peek() is Foamist foamist)
                    {
                        // The key is just an index
                        // a value seen within a list will be added directly (no key or key-value pairs within lists)
                        foamist.AddValue(line);

                    }
                    else
                    {
                        // The line is possibly a dict item with multiple items (i.e, a vector, or a list, or a dict) or any other line
                        var peekedDict = stackPath.Peek();
                        
                        if (null != peekedDict)
                        {
                            // the key value pair reading
                            var parts = line.Split(' ', 2);
                            
                            if (parts.Length == 2)
                            {
                                var key = parts[0];
                                var value = parts[1].Trim().Trim(';');
                                
                                peekedDict.AddValue(key, value);
                            }
                            else
                            {
                                var key = line.Trim().Trim(';');
                                var value = " ";
                                
                                peekedDict.AddValue(key, value);// assuming the value is empty if nothing read
                            }
                            
                        }
                        
                    }
                    
                }
            }
        }
        
        return results;
    }

    public static void PrintOFDictionaryNew(Foamonary foamonary, int indentLevel, 
        bool printAll, ref StringBuilder SB, bool inFoamist = true)
    {
        var count = 0;
        inFoamist = (foamonary.GetType() == typeof(Foamist));
        
        foreach (var kvp in foamonary.content)
        {
            count++;
            if (kvp.Value == null && kvp.Key == null) return; 

            var key = kvp.Key;
            var val = kvp.Value;
            
            // if the value is a terminal
            if (val is string stringVal)
            {
                if (!inFoamist)
                {
                    if (key == "#include")
                    {
                        SB.Append(' ', indentLevel * 2)
                            .Append(key)
                            .Append("    ")
                            .AppendLine(stringVal);
                    }
                    else
                    {
                        SB.Append(' ', indentLevel * 2)
                            .Append(key)
                            .Append("    ")
                            .Append(stringVal)
                            .AppendLine(";");
                    }
                }
                else
                {
                    SB.Append(' ', indentLevel * 2)
                        .AppendLine(stringVal);
                }
            }
            else //if the value is another dictionary or list
            {
                var inner = (Foamonary)val;
                
                var inList = (val.GetType() == typeof(Foamist));
                
                // add the name of the nested dictionary or list
                if (!inList) //if it is not a list, it is a dictionary
                {
                    var isKeyNum = int.TryParse(key, out var _); //if key is a number, just ignore it since it may be a list2d entry or whatever
                    
                    if (!isKeyNum) //it is not a number, so add key to file
                    {
                        SB.Append(' ', indentLevel * 2)
                            .AppendLine(key);
                    }
                    else if (printAll)
                        SB.Append(' ', indentLevel * 2)
                            .AppendLine(key);
                    
                }
                else if (!int.TryParse(key, out _) || printAll)
                {
                    SB.Append(' ', indentLevel * 2)
                        .AppendLine(kvp.Key);
                }
                
                //add the opening bracket
                if (!inList)
                    SB.Append(' ', indentLevel * 2)
                        .AppendLine("{");
                else
                    SB.Append(' ', indentLevel * 2)
                        .AppendLine("(");

                // write nested nodes to SB
                PrintOFDictionaryNew(inner, indentLevel+1, printAll, ref SB, inList);
                
                //add the closing bracket

                //a dictionary in a list will have to be ended with ");" (i.e with a semicolon)
                if (!inList)
                    SB.Append(' ', indentLevel * 2)
                        .AppendLine("}");
                else
                {
                    if (!inFoamist)
                    {
                        SB.Append(' ', indentLevel * 2)
                            .AppendLine(");");
                    }
                    else
                    {
                        SB.Append(' ', indentLevel * 2)
                            .AppendLine(")");
                    }
                }
                
            }
            
            
            
        }
    }
    
    /// <summary>
    /// Validates that a string is safe to use in shell commands (alphanumeric, hyphen, underscore only).
    /// Used to prevent command injection attacks when passing user input to WSL/shell commands.
    /// </summary>
    /// <param name="input">String to validate</param>
    /// <exception cref="ArgumentException">Thrown if string contains unsafe characters</exception>
    public static void ValidateIdentifier(string input)
    {
        if (string.IsNullOrEmpty(input))
            throw new ArgumentException("Identifier cannot be null or empty.");

        // Allow only alphanumeric characters, hyphens, and underscores
        if (!Regex.IsMatch(input, @"^[a-zA-Z0-9_-]+$"))
            throw new ArgumentException(
                $"Invalid identifier '{input}'. Only alphanumeric characters, hyphens, and underscores are allowed.");
    }

    /// <summary>
    /// Validates that a path is safe to use in shell commands.
    /// Allows relative paths and Windows paths with forward/backslashes and spaces.
    /// Prevents directory traversal attempts (..).
    /// </summary>
    /// <param name="path">Path to validate</param>
    /// <exception cref="ArgumentException">Thrown if path contains unsafe characters or directory traversal</exception>
    public static void ValidatePath(string path)
    {
        if (string.IsNullOrEmpty(path))
            throw new ArgumentException("Path cannot be null or empty.");

        // Allow alphanumeric, underscores, hyphens, periods, forward/backslashes, spaces, and colons (for Windows paths)
        if (!Regex.IsMatch(path, @"^[a-zA-Z0-9._\\/:\s-]+$"))
            throw new ArgumentException(
                "Path contains invalid characters. Only alphanumeric, spaces, periods, hyphens, underscores, slashes, and colons are allowed.");

        // Prevent directory traversal
        if (path.Contains(".."))
            throw new ArgumentException("Path traversal sequences ('..') are not allowed.");
    }

    /// <summary>
    /// Orders installed-version paths newest-first by the version number trailing the folder name
    /// (e.g. "calculix-ccx-2.19"). Folders with no parseable
    /// version sort last; ties fall back to an ordinal name compare so the order is deterministic.
    /// Pure (no IO or registry) - the caller supplies the candidate paths, which keeps this testable.
    /// </summary>
    public static IReadOnlyList<string> OrderByNewestVersion(IEnumerable<string> paths)
    {
        return (paths ?? Enumerable.Empty<string>())
            .Select(p => (Path: p, Version: ParseTrailingVersion(Path.GetFileName(p))))
            .OrderByDescending(t => t.Version ?? new Version(0, 0))
            .ThenByDescending(t => t.Path, StringComparer.OrdinalIgnoreCase)
            .Select(t => t.Path)
            .ToList();
    }

    // Pinned version wins over newest when it is actually installed; otherwise fall back to newest.
    // Null only when nothing is installed at all.
    public static string? ResolvePinnedOrNewest(IReadOnlyList<string> installedNewestFirst, string pinnedLabel)
    {
        if (installedNewestFirst == null || installedNewestFirst.Count == 0)
            return null;
        if (!string.IsNullOrEmpty(pinnedLabel) && installedNewestFirst.Contains(pinnedLabel))
            return pinnedLabel;
        return installedNewestFirst[0];
    }

    // Extracts a dotted version (two or more numeric components) from a folder name. A single bare
    // number (e.g. the "8" in "EigenUnsupported-8") is treated as no version, not a version of 8.
    private static Version? ParseTrailingVersion(string name)
    {
        if (string.IsNullOrEmpty(name))
            return null;
        var match = Regex.Match(name, @"(\d+(?:\.\d+)+)");
        return match.Success && Version.TryParse(match.Groups[1].Value, out Version? v) ? v : null;
    }

    /// <summary>
    /// Removes special characters from variable names for OpenFOAM compatibility.
    /// NOTE: This is for OpenFOAM keys only (not WSL commands which use different special chars).
    /// </summary>
    public static string RemoveSpecialCharacters(string text)
    {
        // retains snappyHexMesh class names
        text = text.Trim(['(', ')','\\','#',',']);
        text = text.Replace(" ", "_");
        text = text.Replace('.', '_');
        text = text.Replace("\"", "\\\"");
        text = text.Replace(':', '_'); //handles if it is snappyHexMesh keyword
        return text;
    }

    /// <summary>
    /// Escapes quotes WITHOUT removing the special chars needed for WSL paths.
    /// Use this for WSL commands where forward slashes are required.
    /// </summary>
    public static string EscapeSpecialCharacters(string text)
    {
        text = text.Replace("\"", "\\\"");
        return text;
    }

    /// <summary>
    /// Escapes double-quote characters for embedding a value in a double-QUOTED string,
    /// doubling each quote (RFC-4180 / PowerShell verbatim-quote style). Unlike
    /// <see cref="EscapeSpecialCharacters"/> (backslash escaping for char literals), this
    /// protects an embedded `"` from closing the string and corrupting the rest of the
    /// enclosing script block, while leaving backslashes intact for windows paths.
    /// </summary>
    public static string EscapeVerbatimSpecialCharacters(string text)
    {
        text = text.Replace("\"", "\"\"");
        return text;
    }

    public static string[] CleanLinesForParsing(string[] lines)
    {
        // Using a List<string> preallocated with lines.Length reduces reallocations
        var finalLines = new List<string>(lines.Length);

        foreach (string rawLine in lines)
        {
            // Trim and convert to ReadOnlySpan<char> to avoid allocations
            ReadOnlySpan<char> rawSpan = rawLine.AsSpan().Trim();
            if (rawSpan.IsEmpty)
                continue;

            // Find index of the comment token
            int commentIndex = rawSpan.IndexOf("//", StringComparison.Ordinal);
            
            // If comment token is found, slice off the comment and trim again
            if (commentIndex >= 0)
            {
                rawSpan = rawSpan.Slice(0, commentIndex).TrimEnd();
                if (rawSpan.IsEmpty)
                    continue;
            }

            // If line starts with '{' and ends with '}':
            // Split into '{', then process the inner content, then '}'.
            if (rawSpan.Length >= 2 && rawSpan[0] == '{' && rawSpan[rawSpan.Length - 1] == '}')
            {
                finalLines.Add("{");
                // The slice excludes the first and last characters ('{' and '}')
                var innerSpan = rawSpan.Slice(1, rawSpan.Length - 2);
                AddWithSemicolonSplit(innerSpan, finalLines);
                finalLines.Add("}");
            }
            else
            {
                // Otherwise, handle normal splitting by semicolons
                AddWithSemicolonSplit(rawSpan, finalLines);
            }
        }

        return finalLines.ToArray();
    }
    
    /// <summary>
    /// Splits the given ReadOnlySpan<char> by semicolons into multiple lines if there are at least 2 semicolons.
    /// Only splits if the number of non-empty semicolon-separated segments > 2; 
    /// otherwise, the entire span is added as-is.
    /// </summary>
    private static void AddWithSemicolonSplit(ReadOnlySpan<char> span, List<string> finalLines)
    {
        // First, count semicolons to decide if we need splitting
        int count = 0;
        for (int i = 0; i < span.Length; i++)
        {
            if (span[i] == ';') count++;
        }

        // If we have at least 2 semicolons, we may do the multi-part splitting
        if (count >= 2)
        {
            // Count the non-empty segments; splitting only happens with at least 3 of them.
            
            int segmentCount = 0;
            ReadOnlySpan<char> rem = span;

            // Count real segments (non-empty enough to produce a line)
            while (!rem.IsEmpty)
            {
                int semiIndex = rem.IndexOf(';');
                if (semiIndex == -1)
                {
                    // no more separators => last piece
                    if (!rem.IsEmpty) segmentCount++;
                    break;
                }
                else
                {
                    // has a semicolon here
                    if (semiIndex > 0) 
                        segmentCount++; // count the chunk if non-empty
                    rem = rem.Slice(semiIndex + 1);
                }
            }

            // If we have more than 2 segments, we do the actual splitting
            if (segmentCount > 2)
            {
                rem = span;
                while (!rem.IsEmpty)
                {
                    int semiIndex = rem.IndexOf(';');
                    if (semiIndex == -1)
                    {
                        // Last piece (no semicolon)
                        if (!rem.IsEmpty)
                            finalLines.Add(rem.ToString());
                        break;
                    }

                    // Non-empty chunk before the semicolon
                    if (semiIndex > 0)
                    {
                        finalLines.Add(rem.Slice(0, semiIndex).ToString());
                    }

                    // Consume the chunk + semicolon
                    rem = rem.Slice(semiIndex + 1);
                }
                return;
            }
        }

        // Otherwise (fewer than 2 semicolons or segmented count <= 2), just add the line
        finalLines.Add(span.ToString());
    }
    
    public static void ListFilePaths(string dir, ref List<string> paths)
    {
        paths.AddRange(Directory.GetFiles(dir, "*", SearchOption.AllDirectories));
    }

    /// <summary>
    /// Recursively extracts keys and values from Foamonary types
    /// </summary>
    /// <param name="foamonary">Foamonary object</param>
    /// <param name="keys">list of keys</param>
    /// <param name="values">list of values</param>
    /// <param name="prefix">the parent's dotted key path, prefixed to each key</param>
    public static void ExtractKeyValuesNew(Foamonary foamonary, List<string> keys, List<string> values, string prefix)
    {
        foreach (var kvp in foamonary.content)
        {
            string key = string.IsNullOrEmpty(prefix) ? kvp.Key : prefix + '.' + kvp.Key;

            // Skip commented dict, then add the key to the list
            if (kvp.Key == "//") continue;
            keys.Add(key);

            switch (kvp.Value)
            {
                // If the value is another dictionary, recursively call the function
                case Foamonary dict:
                    values.Add("Dictionary");
                    ExtractKeyValuesNew(dict, keys, values,  key);
                    break;
                default:
                    // Add the value as a string if it's not a dictionary
                    values.Add(kvp.Value?.ToString() ?? string.Empty);
                    break;
            }
        }
    }
    

    public static string GetOFVersion(string filePath)
    {
        string version = "unknown";
        if (string.IsNullOrEmpty(filePath)) return version;
        foreach (var line in File.ReadLines(filePath))
        {
            var idx = line.IndexOf(VersionMarker, StringComparison.Ordinal);
            if (idx >= 0)
            {
                ReadOnlySpan<char> tail = line.AsSpan(idx + VersionMarker.Length).TrimStart();
                int end = 0;
                while (end < tail.Length && !char.IsWhiteSpace(tail[end])) end++;
                version = tail.Slice(0, end).ToString();
                break;
            }
        }
        return version;
    }

    /// <summary>
    /// Parses a vector-like string of the form `(X Y Z)` into double precision coordinates.
    /// Returns false when parsing fails, fewer than three values are supplied or anything
    /// other than whitespace and closing parentheses trails the third value.
    /// </summary>
    /// <param name="stringVec">String representation (either horizontal or multi-line)</param>
    /// <param name="x">Parsed x coordinate</param>
    /// <param name="y">Parsed y coordinate</param>
    /// <param name="z">Parsed z coordinate</param>
    public static bool TryParseVector(string stringVec, out double x, out double y, out double z)
    {
        x = y = z = 0;
        if (string.IsNullOrWhiteSpace(stringVec))
            return false;

        ReadOnlySpan<char> span = stringVec.AsSpan().Trim();
        int pos = 0;

        if (!NextDouble(span, ref pos, out x)) return false;
        if (!NextDouble(span, ref pos, out y)) return false;

        // A third value is required
        if (!NextDouble(span, ref pos, out z))
            return false;

        // Only whitespace and closing parentheses may trail the vector
        while (pos < span.Length && (char.IsWhiteSpace(span[pos]) || span[pos] == ')'))
            pos++;
        return pos == span.Length;
    }

    // Reads the next token separated by whitespace or parentheses from the span without
    // allocating a string array per call. Advances pos past the token;
    // returns false when no token remains or it is not a valid double.
    private static bool NextDouble(ReadOnlySpan<char> span, ref int pos, out double val)
    {
        while (pos < span.Length && (char.IsWhiteSpace(span[pos]) || span[pos] is '(' or ')'))
            pos++;
        if (pos >= span.Length)
        {
            val = 0;
            return false;
        }
        int start = pos;
        while (pos < span.Length && !char.IsWhiteSpace(span[pos]) && span[pos] is not ('(' or ')'))
            pos++;
        return double.TryParse(span.Slice(start, pos - start), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out val);
    }

    
    public static FileContainer? DeSerialize(string FCJsonString)
    {
        var json = JObject.Parse(FCJsonString);
        string? TypeName = json.GetValue("Type")?.ToString();
        
        // Create settings that use the C# type names for deserialization
        var jsonSerializerSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            SerializationBinder = new MetaFoamSerializationBinder()
        };

        FileContainer? newFC = TypeName switch
        {
            "ListContainer" => JsonConvert.DeserializeObject<ListContainer>(FCJsonString, jsonSerializerSettings),
            "DictionaryContainer" => JsonConvert.DeserializeObject<DictionaryContainer>(FCJsonString, jsonSerializerSettings),
            "TextContainer" => JsonConvert.DeserializeObject<TextContainer>(FCJsonString, jsonSerializerSettings),
            "ScriptContainer" => JsonConvert.DeserializeObject<ScriptContainer>(FCJsonString, jsonSerializerSettings),
            "MeshContainer" => JsonConvert.DeserializeObject<MeshContainer>(FCJsonString, jsonSerializerSettings),
            _ => null
        };

        if (newFC?.Foamonary != null)
        {
            newFC.Foamonary = DeserializeToFoamanary(newFC.Foamonary);
        }
        return newFC;
    }

    public static Foamonary DeserializeToFoamanary(Foamonary foamonary)
    {
        // 1) Create the appropriate typed dictionary: Foamist vs Foamonary
        var typedDict = foamonary is Foamist
            ? new Foamist()
            : new Foamonary();

        foreach (KeyValuePair<string, object> item in foamonary.content)
        {
            switch (item.Value)
            {
                // 2) If this child is recognized as a Foamonary, recursively convert:
                case Foamonary nestedDict:
                    typedDict.content[item.Key] = DeserializeToFoamanary(nestedDict);
                    break;
                
                // 3) Otherwise, copy the raw value
                // If the value is a JObject, we can try to deserialize it
                case JObject objValue:
                {
                    var typeTag = objValue["$type"]?.ToString();
                    var targetType = typeTag != null && typeTag.Contains("Foamist")
                        ? typeof(Foamist)
                        : typeof(Foamonary);

                    var reconstructed = (Foamonary)objValue.ToObject(targetType)!;
                    typedDict.content[item.Key] = DeserializeToFoamanary(reconstructed);
                    break;
                }
                case JArray arrayValue:
                    typedDict.content[item.Key] = arrayValue.ToObject<List<object>>();
                    break;
                default:
                    typedDict.content[item.Key] = item.Value;
                    break;
            }
        }

        return typedDict;
    }
    
    public static void Modify(FileContainer FC, string key, object val, 
        bool addToLast, out string log)
    {
        // Validate parameters
        if (val is not string && val is not Foamonary)
            throw new Exception($"Value of key '{key}' for modification can only by a string, a Foamist, or a Foamonary.");

        if (addToLast && val is string)
            throw new Exception(
                $"Cannot 'AddToLast' a value that is a string. Key is '{key}', value is '{val}'");
        
        log = string.Empty;
        var keys = key.Split('.');
        
        Foamonary currentNode = FC.Foamonary;

        void Assign(Foamonary target, string entryKey, object v)
        {
            switch (v)
            {
                case string s:
                    target.AddValue(entryKey, s);
                    break;
                case Foamist lst:
                    target.AddFoamist(entryKey, lst);
                    break;
                case Foamonary n:
                    target.AddFoamanary(entryKey, n);
                    break;
            }
        }
                
        for (int i = 0; i < keys.Length; i++)
        {
            var subKey = keys[i];
            if (subKey == "")
            {
                log = $"FAILED MODIFICATION: Empty subkey given to modify Entry in FileContainer {FC.Address}";
                return;
            }
            
            if (i == keys.Length - 1)
            {
                //the last key is where the modification happens
                if (addToLast)
                {
                    //add an item to the collection
                    //get into the Foamist that is being used
                    currentNode = currentNode.GetFoamonary(subKey);
                    Assign(currentNode, currentNode.Count().ToString(), val);
                    log = $"ADDED TO LAST the entry in collection '{key}' in File '{FC.Address}'";
                }
                else
                {
                    //might add a item or replace one
                    var found = currentNode.ContainsKey(subKey);
                    Assign(currentNode, subKey, val);
                    
                    log = found
                        ? $"REPLACED entry with '{key}' in File '{FC.Address}'"
                        : $"ADDED entry with '{key}' in File '{FC.Address}'";
                }
            }
            else
            {
                // we have to navigate to dig deeper
                if (currentNode.TryGetValue(subKey, out var nextNode))
                {
                    switch (nextNode)
                    {
                        // going down a node
                        case Foamist list:
                            currentNode = list;
                            break;
                        case Foamonary dict:
                            currentNode = dict;
                            break;
                        default:
                            log = $"FAILED MODIFICATION: Subkey '{subKey}' not found in FileContainer {FC.Address}";
                            return;
                    }
                    
                }
                else
                {
                    log = $"FAILED MODIFICATION: Subkey '{subKey}' was not found in FileContainer {FC.Address}";
                    return;
                }
            }
        }
    }

    // To clear the folders that are to be added to the MetaFOAM directory
    public static void ClearDirectory(string directory)
    {
        if (!Directory.Exists(directory)) return;

        // Delete all files in the directory
        string[] files = Directory.GetFiles(directory);
        foreach (string file in files)
        {
            TryDeleteFile(file);
        }

        // Delete all subdirectories & their contents recursively
        string[] subDirectories = Directory.GetDirectories(directory);
        foreach (string subDirectory in subDirectories)
        {
            ClearDirectory(subDirectory);
            TryDeleteDirectory(subDirectory);
        }
    }

    private static void TryDeleteFile(string filePath)
    {
        RetryDelete(() =>
        {
            if (!File.Exists(filePath)) return;
            File.SetAttributes(filePath, FileAttributes.Normal);
            File.Delete(filePath);
        });
    }

    private static void TryDeleteDirectory(string directoryPath)
    {
        RetryDelete(() =>
        {
            if (!Directory.Exists(directoryPath)) return;
            Directory.Delete(directoryPath, true);
        });
    }

    private static void RetryDelete(Action delete)
    {
        for (int i = 0; i < 3; i++)
        {
            try
            {
                delete();
                break;
            }
            catch (IOException)
            {
                Thread.Sleep(100);
            }
            catch (UnauthorizedAccessException)
            {
                Thread.Sleep(100);
            }
        }
    }
    
    public static bool TryGetFileContainer(List<FileContainer> FCs, Address toFind, 
        out FileContainer? FC)
    {
        foreach (var fileContainer in FCs)
        {
            if (fileContainer.Address.EqualTo(toFind))
            {
                FC = fileContainer;
                return true;
            }
        }
        FC = null;
        return false;
    }
    
    //gives the part of the path after (or, with includeLast, starting at) the last folder named lastPath
    public static string GetRelativeDirectory(string totalPath, string lastPath, bool includeLast)
    {
        int idx = totalPath.Length;
        while (idx > 0)
        {
            int sepIdx = totalPath.LastIndexOf(Path.DirectorySeparatorChar, idx - 1);
            int startIdx = sepIdx + 1;
            int length = idx - startIdx;
            var segment = totalPath.Substring(startIdx, length);

            if (segment == lastPath)
            {
                if (includeLast)
                {
                    return totalPath.Substring(startIdx);
                }
                else
                {
                    int resultIdx = idx + 1;
                    if (resultIdx >= totalPath.Length)
                    {
                        return string.Empty; // Edge case
                    }
                    return totalPath.Substring(resultIdx);
                }
            }

            if (sepIdx <= 0)
            {
                // We've reached the start, no more matches
                break;
            }

            // Move idx backward for the next iteration
            idx = sepIdx;
        }

        return totalPath;
    }
    
    // Launches the UMF compile script in the BlueCFD MSYS2 bash, so users no longer need to run
    // the install command manually.
    public static void InstallUMF()
    {
        string script = UmfInstallCommandBuilder.BuildBlueCfdInstallScript(60);
        string bash = BlueCfdConfig.Msys2BashExe;

        if (!File.Exists(bash))
        {
            Console.WriteLine($"BlueCFD MSYS2 bash not found at '{bash}'. Install BlueCFD-Core 2024 first.");
            return;
        }

        // -l loads the MSYS2 login profile, -c runs the script to completion instead of dropping
        // to an interactive bash; CHERE_INVOKING keeps the shell in $HOME instead of the install folder.
        var startInfo = new ProcessStartInfo
        {
            FileName = bash,
            UseShellExecute = false,
            CreateNoWindow = false
        };
        startInfo.EnvironmentVariables["MSYSTEM"] = "MINGW64";
        startInfo.EnvironmentVariables["CHERE_INVOKING"] = "1";
        startInfo.ArgumentList.Add("-l");
        startInfo.ArgumentList.Add("-c");
        startInfo.ArgumentList.Add(script);

        try
        {
            using Process? process = Process.Start(startInfo);
            Console.WriteLine(process == null
                ? "UMF (BlueCFD) compile failed to launch."
                : "UMF (BlueCFD) compile launched in a terminal window - watch it for progress.");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"UMF (BlueCFD) compile failed to launch: {ex.Message}");
        }
    }
    
    // Downloads a file from the internet using HTTP GET request
    // WARNING: Download performed synchronously (blocks until complete)
    // URL MUST use HTTPS (enforced for security).
    public static void DownLoadFile(string URL, string FilePath)
    {
        // Input validation
        if (string.IsNullOrWhiteSpace(URL))
            throw new ArgumentException("URL cannot be null or empty.", nameof(URL));

        if (string.IsNullOrWhiteSpace(FilePath))
            throw new ArgumentException("File path cannot be null or empty.", nameof(FilePath));

        // Security check: Only allow HTTPS URLs
        if (!Uri.TryCreate(URL, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("Insecure download blocked. Only HTTPS URLs are allowed for security reasons.", nameof(URL));

        try
        {
            // Ensure the directory exists
            string? directory = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Download file using async method
            Task.Run(async () =>
            {
                using var response = await HttpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                using var fs = new FileStream(FilePath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 8192, useAsync: true);
                await response.Content.CopyToAsync(fs).ConfigureAwait(false);
            }).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            throw new Exception($"Failed to download file from '{URL}' to '{FilePath}': {ex.Message}", ex);
        }
    }
    
    // Reports whether the OpenFOAM 12 tree exists inside the usable WSL distro.
    public static bool CheckOF12InstalledWSL(out string log)
    {
        log = "";
        const string ofCheckCmd = "if [ -d \"/opt/openfoam12\" ]; then echo \"YES_OF12\"; else echo \"NO_OF12\"; fi";
        var ofCheckRes = RunWSLCommand(ofCheckCmd);

        bool installed = ofCheckRes.Contains("YES_OF12");
        log = installed
            ? "OpenFOAM 12 directory found in WSL (/opt/openfoam12)."
            : "OpenFOAM 12 directory NOT found in WSL (/opt/openfoam12).";
        return installed;
    }

    public static bool CheckUMFInstalledWSL(out string log)
    {
        // Cache check & return
        if (IsCacheValid() && _cachedUMFInstalled.HasValue)
        {
            log = _cachedUMFLog;
            return _cachedUMFInstalled.Value;
        }

        var sb = new StringBuilder();

        const string dirCheckCmd = "if [ -d \"$HOME/urbanMicroclimateFoam\" ]; then echo \"YES_DIR\"; else echo \"NO_DIR\"; fi";
        var dirCheckRes = RunWSLCommand(dirCheckCmd);

        // Step 1: the source directory must exist
        if (dirCheckRes.Contains("YES_DIR"))
        {
            sb.AppendLine("urbanMicroclimateFoam directory found in $HOME.");
        }
        else
        {
            sb.AppendLine("urbanMicroclimateFoam directory NOT found in $HOME.");
            log = sb.ToString();

            // Update cache with timestamp
            _cachedUMFLog = log;
            _cachedUMFInstalled = false;
            _cacheTime = DateTime.Now;
            return false;
        }

        // Step 2: the binary must be resolvable once the OpenFOAM 12 environment is sourced
        string resolvedPath = RunWSLCommand("source /opt/openfoam12/etc/bashrc 2>/dev/null && which urbanMicroclimateFoam 2>/dev/null").Trim();
        bool foundOK = !string.IsNullOrEmpty(resolvedPath) && resolvedPath.StartsWith("/");
        if (foundOK)
        {
            sb.AppendLine($"  [OK] urbanMicroclimateFoam found: {resolvedPath}");
        }
        else
        {
            sb.AppendLine("  [MISSING] urbanMicroclimateFoam not found in PATH.");
        }

        log = sb.ToString();

        // Update cache with timestamp
        _cachedUMFLog = log;
        _cachedUMFInstalled = foundOK;
        _cacheTime = DateTime.Now;

        return foundOK;
    }

    private static string RunWSLCommand(string command)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "wsl",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            string? distro = WslDistro.Resolve("Ubuntu-20.04");
            if (distro == null)
                return ""; // nothing installed - caller treats empty output as absent
            startInfo.ArgumentList.Add("-d");
            startInfo.ArgumentList.Add(distro);
            startInfo.ArgumentList.Add("--exec");
            startInfo.ArgumentList.Add("bash");
            startInfo.ArgumentList.Add("-c");
            startInfo.ArgumentList.Add(command);

            using var process = Process.Start(startInfo);
            string result = process!.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return result;
        }
        catch (Exception)
        {
            return "ERROR_RUNNING_WSL_CMD";
        }
    }
}
