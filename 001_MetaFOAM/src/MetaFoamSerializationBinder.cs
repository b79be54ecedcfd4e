using Newtonsoft.Json.Serialization;

namespace MetaFOAM;

/// <summary>
/// Type-name allow-list for FileContainer JSON deserialization. Refuses to bind anything outside
/// the MetaFOAM assembly apart from a few harmless framework collection types of plain values.
/// </summary>
public sealed class MetaFoamSerializationBinder : ISerializationBinder
{
    private static readonly DefaultSerializationBinder Default = new();

    public Type BindToType(string assemblyName, string typeName)
    {
        bool isMetaFoamType = assemblyName != null
            && assemblyName.StartsWith("MetaFOAM", StringComparison.Ordinal)
            && typeName.StartsWith("MetaFOAM.", StringComparison.Ordinal);

        // Simple framework collection types are allowed through the default resolver.
        bool isFrameworkCollection = typeName.StartsWith("System.Collections.Generic.Dictionary`2[[System.String,", StringComparison.Ordinal)
            || typeName.StartsWith("System.Collections.Generic.List`1[[System.", StringComparison.Ordinal)
            || typeName == "System.String[]"
            || typeName == "System.Object[]";

        if (!isMetaFoamType && !isFrameworkCollection)
        {
            throw new InvalidOperationException($"Type '{typeName}' from assembly '{assemblyName}' is not allowed in FileContainer JSON.");
        }

        Type type = Default.BindToType(assemblyName, typeName);
        if (isFrameworkCollection && !IsAllowed(type))
        {
            throw new InvalidOperationException($"Type '{typeName}' from assembly '{assemblyName}' is not allowed in FileContainer JSON.");
        }
        return type;
    }

    // A collection's elements must be plain values, MetaFOAM types, or lists and dictionaries of them.
    private static bool IsAllowed(Type type) =>
        type == typeof(string) || type == typeof(object) || type.IsPrimitive
        || type.Assembly == typeof(MetaFoamSerializationBinder).Assembly
        || type.IsArray && IsAllowed(type.GetElementType()!)
        || type.IsGenericType
           && (type.GetGenericTypeDefinition() == typeof(List<>) || type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
           && type.GetGenericArguments().All(IsAllowed);

    public void BindToName(Type serializedType, out string assemblyName, out string typeName)
        => Default.BindToName(serializedType, out assemblyName, out typeName);
}
