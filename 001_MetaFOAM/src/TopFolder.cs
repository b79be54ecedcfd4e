/*
 * Names top-level case folder kinds; undefined is the enum's default.
 */
using System.Text.Json;

namespace MetaFOAM;

public enum TopFolder
{
    undefined,
    root,
    system,
    constant,
    Zero
}
