/*
 * Holds a named directory's file containers and loads default ones from JSON resources embedded in
 * the assembly. Derived types pick the resource folder by overriding GetRegionDirectoryPath and
 * can supply another list by overriding GetFileContainers. Lookups and the typed getters read
 * through that override, while the add, replace and remove methods act on the backing list
 * directly.
 */
namespace MetaFOAM;

using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Json.Serialization;


public abstract class DirectoryContainer
{
    [JsonPropertyOrder(0)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Stays null after the parameterless constructor until FileContainers is assigned.
    /// </summary>
    protected List<FileContainer> _fileContainers;

    /// <summary>
    /// Adds the result of each container's Copy() through the FileContainers getter.
    /// </summary>
    public DirectoryContainer(string name, List<FileContainer> FCs)
    {
        Name = name;
        _fileContainers = new List<FileContainer>();
        foreach (var fcIt in FCs)
        {
            FileContainers.Add(fcIt.Copy());
        }
    }

    public DirectoryContainer()
    {
    }

    public DirectoryContainer(string name)
    {
        Name = name;

        var baseNamespace = "MetaFOAM.Resources.";
        // GetRegionDirectoryPath is called virtually from the base constructor, so an override
        // runs before the derived constructor body and cannot rely on that type's fields.
        // Separators become dots to match resource names: a path "constant/fluid" gives
        // "MetaFOAM.Resources.constant.fluid.", while the base empty path gives
        // "MetaFOAM.Resources..".
        var resourcePrefix = baseNamespace + GetRegionDirectoryPath().Replace("/", ".").Replace("\\", ".") + ".";
        var assembly = Assembly.GetExecutingAssembly();
        var resourceNames = assembly.GetManifestResourceNames();
        var fileContainers = new List<FileContainer>();

        foreach (var resource in resourceNames)
        {
            // Prefix matching also picks up .json resources in folders nested below the region
            // folder.
            if (resource.StartsWith(resourcePrefix) && resource.EndsWith(".json"))
            {
                using var stream = assembly.GetManifestResourceStream(resource);
                if (stream == null)
                    throw new FileNotFoundException("Resource not found: " + resource);
                using var reader = new StreamReader(stream);
                var json = reader.ReadToEnd();
                var fileContainer = Util.DeSerialize(json);
                if (fileContainer != null)
                {
                    fileContainers.Add(fileContainer);
                    continue;
                }

                // A resource that deserializes to null stops construction with WarningException,
                // and containers loaded before it are discarded.
                throw new WarningException("Resource " + resource + " could not be deserialized");
            }
        }

        // The list is assigned only after every matching resource has loaded.
        FileContainers = fileContainers;
    }


    public List<FileContainer> FileContainers
    {
        get => GetFileContainers();
        set => _fileContainers = value;
    }

    public virtual string GetRegionDirectoryPath()
    {
        return "";
    }

    public virtual List<FileContainer> GetFileContainers()
    {
        return _fileContainers;
    }

    public void AddFileContainer(FileContainer FC)
    {
        _fileContainers.Add(FC);
    }

    public void ReplaceFileContainer(FileContainer FC, int index)
    {
        _fileContainers[index] = FC;
    }


    public void RemoveFileContainer(FileContainer FC)
    {
        _fileContainers.Remove(FC);
    }

    /// <summary>
    /// Returns the first match and its position in the GetFileContainers list, or false with index
    /// -1 and FC null. With useFileName only file names are compared, so containers whose addresses
    /// differ elsewhere still match; otherwise Address.EqualTo decides.
    /// </summary>
    public bool TryGetFileContainer(Address addressToFind, [MaybeNullWhen(false)] out FileContainer FC,
        out int index, bool useFileName = false)
    {
        var fileContainers = GetFileContainers();

        index = -1;
        var i = 0;
        foreach (var fileContainer in fileContainers)
        {
            if (useFileName)
            {
                if (fileContainer.Address.FileName == addressToFind.FileName)
                {
                    FC = fileContainer;
                    index = i;
                    return true;
                }
            }
            else
            {
                if (fileContainer.Address.EqualTo(addressToFind))
                {
                    FC = fileContainer;
                    index = i;
                    return true;
                }
            }

            i++;
        }

        FC = null;
        return false;
    }

    /// <summary>
    /// Each typed getter builds a new list of the containers whose runtime type matches, keeping
    /// their order. Adding or removing items in the returned list leaves the directory unchanged.
    /// </summary>
    public List<ListContainer> GetListContainers()
    {
        var toReturn = new List<ListContainer>();
        foreach (var fileContainer in FileContainers)
            if (fileContainer is ListContainer listContainer)
                toReturn.Add(listContainer);

        return toReturn;
    }

    public List<ScriptContainer> GetScriptContainers()
    {
        var toReturn = new List<ScriptContainer>();
        foreach (var fileContainer in FileContainers)
            if (fileContainer is ScriptContainer scriptContainer)
                toReturn.Add(scriptContainer);

        return toReturn;
    }

    public List<MeshContainer> GetMeshContainers()
    {
        var toReturn = new List<MeshContainer>();
        foreach (var fileContainer in FileContainers)
            if (fileContainer is MeshContainer meshContainer)
                toReturn.Add(meshContainer);

        return toReturn;
    }


    public List<DictionaryContainer> GetDictionaryContainers()
    {
        var toReturn = new List<DictionaryContainer>();
        foreach (var fileContainer in FileContainers)
            if (fileContainer is DictionaryContainer dictionaryContainer)
                toReturn.Add(dictionaryContainer);

        return toReturn;
    }

    public List<TextContainer> GetTextContainers()
    {
        var toReturn = new List<TextContainer>();
        foreach (var fileContainer in FileContainers)
            if (fileContainer is TextContainer textContainer)
                toReturn.Add(textContainer);

        return toReturn;
    }
}
