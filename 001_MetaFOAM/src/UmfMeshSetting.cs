/*
 * Builds one Setting of snappyHexMesh and surface-feature entries for the three mesh regions.
 * Build writes addLayers only to the air dictionary, and writes each of nine
 * castellatedMeshControls and snapControls keys once per region through AddAll. It writes
 * includedAngle once to system/surfaceFeaturesDict. Every region address comes from SnappyDict,
 * which appends the region name to "snappyHexMeshDict.".
 */
namespace MetaFOAM;

/// <summary>
/// 批量构造 UmfMesh 流程中各区域 snappyHexMeshDict 的参数设置。
/// </summary>
/// <remarks>
/// UmfMesh 三个区域（air / veg / terrain）共用一份 snappyHexMesh 网格参数；
/// castellatedMeshControls 与 snapControls 下的每个键都为每个区域单独建一个 Entry。
/// 本工具把这套样板抽出来：一次调用即为三个区域生成全部设置。
///
/// 注意：addLayers 只写入 <c>snappyHexMeshDict.air</c>，
/// includedAngle 写入共用的 surfaceFeaturesDict，
/// 其余控制项写入每个区域的 <c>snappyHexMeshDict.{region}</c>。
/// </remarks>
public static class UmfMeshSetting
{
    /// <summary>三个固定区域。</summary>
    public static readonly string[] AllRegions = { "air", "veg", "terrain" };

    /// <summary>
    /// Build does not read these defaults, so a caller must pass them in explicitly.
    /// </summary>
    public const bool DefaultAddLayers = true;
    public const int DefaultBoxRefinementLevel = 2;
    public const int DefaultMinRefinementCells = 0;
    public const double DefaultMaxLoadUnbalance = 0.1;
    public const int DefaultCellsBetweenLevels = 2;
    public const double DefaultResolveFeatureAngle = 10;
    public const double DefaultSnapTolerance = 1;
    public const int DefaultSnapSolverIterations = 80;
    public const int DefaultSnapRelaxIterations = 8;
    public const int DefaultSnapFeatureIterations = 20;
    public const double DefaultIncludedAngle = 90;

    /// <summary>构造三个区域的 snappyHexMeshDict 设置。</summary>
    public static Setting Build(
        bool addLayers,
        int boxRefLevel,
        int minRefinementCells,
        double maxLoadUnbalance,
        int nCellsBetweenLevels,
        double resolveFeatureAngle,
        double snapTolerance,
        int snapNSolverIter,
        int snapNRelaxIter,
        int snapNFeatureSnapIter,
        double includeAngle)
    {
        var setting = new Setting();

        // The flag becomes the word "on" or "off", and goes into the air dictionary only.
        setting.AddEntry(new Entry(
            SnappyDict("air"), new EntryKey("addLayers"),
            addLayers ? "on" : "off", false));

        // The level is put into a string, so boxRefLevel 2 gives "((1E15 2))".
        AddAll(setting, new EntryKey(
            "castellatedMeshControls", "refinementRegions", "refinementBox", "levels"),
            $"((1E15 {boxRefLevel}))");
        // Only string and double overloads exist, so int arguments such as minRefinementCells
        // widen to double here.
        AddAll(setting, new EntryKey("castellatedMeshControls", "minRefinementCells"),
            minRefinementCells);
        AddAll(setting, new EntryKey("castellatedMeshControls", "maxLoadUnbalance"),
            maxLoadUnbalance);
        AddAll(setting, new EntryKey("castellatedMeshControls", "nCellsBetweenLevels"),
            nCellsBetweenLevels);
        AddAll(setting, new EntryKey("castellatedMeshControls", "resolveFeatureAngle"),
            resolveFeatureAngle);
        AddAll(setting, new EntryKey("snapControls", "tolerance"), snapTolerance);
        AddAll(setting, new EntryKey("snapControls", "nSolveIter"), snapNSolverIter);
        AddAll(setting, new EntryKey("snapControls", "nRelaxIter"), snapNRelaxIter);
        AddAll(setting, new EntryKey("snapControls", "nFeatureSnapIter"), snapNFeatureSnapIter);

        // surfaceFeaturesDict 对三个区域是同一个文件，只需写一遍
        setting.AddEntry(new Entry(
            new Address(TopFolder.system, "surfaceFeaturesDict"),
            new EntryKey("includedAngle"), includeAngle, false));

        // The result holds 1 + 9×3 + 1 = 29 entries: addLayers, nine keys for each of three
        // regions, and includedAngle.
        return setting;
    }

    /// <summary>snappyHexMeshDict.{region} 的固定地址。</summary>
    public static Address SnappyDict(string region) =>
        new(TopFolder.system, "snappyHexMeshDict." + region);

    // 为三个区域添加同一个字符串值
    private static void AddAll(Setting setting, EntryKey key, string value)
    {
        // Regions are visited in AllRegions order, so the entries are added for air, then veg,
        // then terrain.
        foreach (string region in AllRegions)
            setting.AddEntry(new Entry(SnappyDict(region), key, value, false));
    }

    // 为三个区域添加同一个数值
    private static void AddAll(Setting setting, EntryKey key, double value)
    {
        foreach (string region in AllRegions)
            setting.AddEntry(new Entry(SnappyDict(region), key, value, false));
    }
}
