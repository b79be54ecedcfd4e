/*
 * Names the STL file encodings, plus Unknown for an undetermined one.
 */
namespace MetaFOAM;

public enum StlFormat
{
    ASCII,
    Binary,
    Unknown
}
