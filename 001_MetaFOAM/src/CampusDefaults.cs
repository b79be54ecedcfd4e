/*
 * Holds fixed inflow, ambient, solar, meshing, material and run-control values and turns them into
 * Setting objects for a coupled outdoor case. Build assembles an air region, optional vegetation,
 * a building region and optional terrain, plus a shared setting, into an OutdoorPlusCaseCore, and
 * fetches surface meshes through the supplied stl callback. ApplyProperTransient is a separate
 * step that edits controlDict entries on a case already written. Environment variables are read on
 * each call, so the EDDY_HAM_MODE and other EDDY_* values in effect at that moment choose the
 * material models and override individual values.
 */
using System;
using System.Globalization;

namespace MetaFOAM;

/// <summary>
/// Shared HAM/Impermeable defaults for the campus wind and coupled
/// workflows.
/// </summary>
public static class CampusDefaults
{
    // Inflow and ambient conditions
    public const double WindSpeed = 3.0;
    public const double RefHeight = 10.0;
    public const string FlowDir = "(1 0 0)";
    /// <summary>
    /// The x component repeats WindSpeed and FlowDir as text, so changing WindSpeed alone still
    /// leaves internalField and the back value at 3 while the front profile uses the new Uref.
    /// </summary>
    public const string Inflow = "uniform (3 0 0)";
    public const string GroundZ = "uniform 0.0";
    /// <summary>
    /// Ambient values are kept as strings because SeedTable splices them directly into table rows.
    /// </summary>
    public const string TambientK = "298.15";
    public const string WambientKgKg = "0.012";
    public const string CloudCover = "0.3";
    /// <summary>
    /// A unit vector: 0.7071 squared twice sums to about 1, pointing 45 degrees above the
    /// horizontal toward negative x.
    /// </summary>
    public const string SunPosVector = "(-0.7071 0 0.7071)";
    public const string DirectNormalIrradiance = "800";
    public const string DiffuseIrradiance = "100";

    // Meshing
    public const int BuildingFeatureLevel = 4;
    public const int BuildingSurfMin = 3;
    public const int BuildingSurfMax = 3;
    public const int BuildingLayers = 2;
    public const int VegFeatureLevel = 3;
    public const int VegSurfMin = 3;
    public const int VegSurfMax = 3;
    /// <summary>
    /// Passed to the VegetationRegion constructor only when vegetation is enabled.
    /// </summary>
    public const double VegetationLad = 1.0;
    public const string RoomTempK = "295.15";
    /// <summary>
    /// Surface and soil thickness go to TerrainRegion and add up to 2.0 with the defaults.
    /// </summary>
    public const double TerrainSurfaceThickness = 0.1;
    public const double TerrainSoilThickness = 1.9;

    // Partitioning / run control
    public const string Subdomains = "8";
    public const string EndTime = "7200";
    public const string MinFluidIteration = "2";
    public const string MaxFluidIteration = "1000";

    private static string? Env(string k) =>
        Environment.GetEnvironmentVariable(k);

    /// <summary>
    /// Only the exact string 1 enables HAM mode; unset, true or yes all leave the three models
    /// below at Impermeable, and the value is read again on every access.
    /// </summary>
    public static bool HamMode => Env("EDDY_HAM_MODE") == "1";

    private static string BuildingModel => HamMode ? "Hamstad5Brick" : "Impermeable";
    private static string TerrainSurfModel => HamMode ? "HamstadCase2" : "Impermeable";
    private static string TerrainSoilModel => HamMode ? "Soil" : "Impermeable";

    /// <summary>Assemble the coupled campus case.</summary>
    public static OutdoorPlusCaseCore Build(string name, string workDir,
        double[] domainBoxParas, bool withTerrain, Func<string, STLMesh> stl,
        bool withVegetation = true)
    {
        // Air region
        AirRegion air = new AirRegion(AirAblSetting());

        // The stl callback is invoked only for meshes that are actually used, so with
        // withVegetation false Vegetation.stl is never requested and veg is null.
        VegetationRegion? veg = withVegetation
            ? new VegetationRegion(VegetationMeshSettings(),
                stl("Vegetation.stl"), VegetationLad)
            : null;

        Setting buildingSetting = BuildingMeshSettings();
        // Constant room temperature seed for the buildings region.
        buildingSetting.AddEntry(new Entry(
            new Address(TopFolder.Zero, "buildings", "T_room.dat"),
            new EntryKey("0"), $"(0   {RoomTempK})", false));
        // Both building layers get rho 1600, cap 1000 and lambda1 0.682 under the
        // HamMode-dependent model; only the zone name differs.
        AddMaterial(buildingSetting, "buildings", "buildings_layer1", BuildingModel,
            1600, 1000, lambda1: 0.682, lambda2: 0.0);
        AddMaterial(buildingSetting, "buildings", "buildings_layer2", BuildingModel,
            1600, 1000, lambda1: 0.682, lambda2: 0.0);
        BuildingRegion building = new BuildingRegion("buildings", buildingSetting,
            stl("Building.stl"));

        // terrainSetting stays null without terrain, matching the null TerrainRegion below.
        Setting? terrainSetting = null;
        if (withTerrain)
        {
            terrainSetting = new Setting();
            AddMaterial(terrainSetting, "terrain", "terrain_layer1", TerrainSurfModel,
                1980, 820, lambda1: 1.35, lambda2: 0.0);
            AddMaterial(terrainSetting, "terrain", "terrain_layer2", TerrainSoilModel,
                1150, 650, lambda1: 1.5, lambda2: 0.0);
        }
        TerrainRegion? terrain = withTerrain
            ? new TerrainRegion(terrainSetting, TerrainSurfaceThickness, TerrainSoilThickness)
            : null;

        // Holds entries not tied to one region: the partition count, the solar tables and the
        // optional pc seed.
        Setting commonSetting = new Setting();
        // 8-way partitioning.
        commonSetting.AddEntry(new Entry(
            new Address(TopFolder.system, "decomposeParDict", false),
            new EntryKey("numberOfSubdomains"), Subdomains, false));
        commonSetting.AddSetting(SolarSetting());

        // Optional uniform solid pc initial condition (HAM mode only).
        string? pc = Env("EDDY_SOLID_PC");
        // The variable is pasted after uniform unchanged: EDDY_SOLID_PC=-1e7 yields uniform -1e7
        // in internalField and in boundaryField buildings_to_air value for buildings, and likewise
        // for terrain; outside HAM mode it is ignored.
        if (HamMode && !string.IsNullOrEmpty(pc))
        {
            foreach (string solid in new[] { "buildings", "terrain" })
            {
                commonSetting.AddEntry(new Entry(
                    new Address(TopFolder.Zero, solid, "pc"),
                    new EntryKey("internalField"), $"uniform {pc}", false));
                commonSetting.AddEntry(new Entry(
                    new Address(TopFolder.Zero, solid, "pc"),
                    new EntryKey("boundaryField", $"{solid}_to_air", "value"),
                    $"uniform {pc}", false));
            }
        }

        return new OutdoorPlusCaseCore(name, workDir, domainBoxParas, air,
            veg, building, commonSetting, terrain);
    }

    /// <summary>
    /// Post-writeCase controlDict tune for fresh transient runs.
    /// EDDY_* environment variables override or add individual entries.
    /// </summary>
    public static void ApplyProperTransient(Case c)
    {
        Address cd = new(TopFolder.system, "controlDict", false);
        // writeInterval and minFluidIteration are fixed text, while endTime takes EDDY_ENDTIME or
        // falls back to 7200.
        new Entry(cd, new EntryKey("endTime"),
            Env("EDDY_ENDTIME") ?? EndTime, false).Modify(c);
        new Entry(cd, new EntryKey("writeInterval"), "1", false).Modify(c);
        new Entry(cd, new EntryKey("minFluidIteration"), MinFluidIteration, false).Modify(c);
        new Entry(cd, new EntryKey("maxFluidIteration"), MaxFluidIteration, false).Modify(c);
        // The tuning keys below are written only when their variable is set and non-empty;
        // otherwise this method leaves those controlDict keys alone.
        ApplyIfSet(c, cd, "minCrel", Env("EDDY_MINCREL"));
        ApplyIfSet(c, cd, "maxDeltaT", Env("EDDY_MAXDELTAT"));
        ApplyIfSet(c, cd, "nInternalIterMax", Env("EDDY_NINTERNALITER"));
        ApplyIfSet(c, cd, "increase_factor", Env("EDDY_INCREASE_FACTOR"));
        ApplyIfSet(c, cd, "decrease_factor", Env("EDDY_DECREASE_FACTOR"));
        ApplyIfSet(c, cd, "initialSolidTimestepFactor",
            Env("EDDY_INITIAL_SOLID_FACTOR"));
        ApplyIfSet(c, cd, "PicardTolerancews", Env("EDDY_PICARD_WS"));
        ApplyIfSet(c, cd, "PicardToleranceTs", Env("EDDY_PICARD_TS"));
    }

    private static void ApplyIfSet(Case c, Address cd, string key, string? value)
    {
        if (!string.IsNullOrEmpty(value))
            new Entry(cd, new EntryKey(key), value, false).Modify(c);
    }

    /// <summary>
    /// The front patch gets the reference-profile inputs (flow direction, Uref 3, Zref 10, ground
    /// height) for U, k and epsilon alike, while back only gets U's uniform value.
    /// </summary>
    public static Setting AirAblSetting()
    {
        Setting s = new Setting();
        Address uf = new(TopFolder.Zero, "air", "U");
        s.AddEntry(new Entry(uf, new EntryKey("internalField"), Inflow, false));
        s.AddEntry(new Entry(uf, new EntryKey("boundaryField", "back", "value"), Inflow, false));
        s.AddEntry(new Entry(uf, new EntryKey("boundaryField", "front", "flowDir"), FlowDir, false));
        s.AddEntry(new Entry(uf, new EntryKey("boundaryField", "front", "Uref"), WindSpeed, false));
        s.AddEntry(new Entry(uf, new EntryKey("boundaryField", "front", "Zref"), RefHeight, false));
        s.AddEntry(new Entry(uf, new EntryKey("boundaryField", "front", "zGround"), GroundZ, false));
        foreach (string f in new[] { "k", "epsilon" })
        {
            Address fa = new(TopFolder.Zero, "air", f);
            s.AddEntry(new Entry(fa, new EntryKey("boundaryField", "front", "Uref"), WindSpeed, false));
            s.AddEntry(new Entry(fa, new EntryKey("boundaryField", "front", "Zref"), RefHeight, false));
            s.AddEntry(new Entry(fa, new EntryKey("boundaryField", "front", "flowDir"), FlowDir, false));
            s.AddEntry(new Entry(fa, new EntryKey("boundaryField", "front", "zGround"), GroundZ, false));
        }
        // Ambient temperature, humidity and cloud cover each become a two-row table holding one
        // constant value.
        SeedTable(s, new Address(TopFolder.Zero, "air", "Tambient"), TambientK);
        SeedTable(s, new Address(TopFolder.Zero, "air", "wambient"), WambientKgKg);
        SeedTable(s, new Address(TopFolder.Zero, "air", "cloudCover"), CloudCover);
        return s;
    }

    public static Setting SolarSetting()
    {
        Setting s = new Setting();
        SeedTable(s, new Address(TopFolder.constant, "sunPosVector"), SunPosVector);
        // Unlike ApplyIfSet, ?? uses any non-null variable value as is, including an empty one.
        SeedTable(s, new Address(TopFolder.constant, "IDN"),
            Env("EDDY_IDN") ?? DirectNormalIrradiance);
        SeedTable(s, new Address(TopFolder.constant, "Idif"),
            Env("EDDY_IDIF") ?? DiffuseIrradiance);
        return s;
    }

    /// <summary>Castellation and layer controls for the buildings.eMesh
    /// surface; BOTH the snappyHexMeshDict.air and the
    /// snappyHexMeshDict.veg carry them.</summary>
    public static Setting BuildingMeshSettings()
    {
        Setting s = new Setting();
        // One feature instance is shared by both dictionaries, so both always get the same file
        // and level.
        Foamonary feature = new Foamonary();
        feature.AddValue("file", "\"buildings.eMesh\"");
        feature.AddValue("level", BuildingFeatureLevel.ToString());
        foreach (string fileName in new[] {
            "snappyHexMeshDict.air", "snappyHexMeshDict.veg" })
        {
            s.AddEntry(new Entry(new Address(TopFolder.system, fileName),
                new EntryKey("castellatedMeshControls", "features"),
                feature, true));
        }

        Foamonary surface = new Foamonary();
        // With the defaults this gives level (3 3): minimum and maximum refinement are equal.
        surface.AddValue("level",
            $"({BuildingSurfMin} {BuildingSurfMax})");
        surface.AddValue("patchInfo", "{ type wall; }");
        foreach (string fileName in new[] {
            "snappyHexMeshDict.air", "snappyHexMeshDict.veg" })
        {
            s.AddEntry(new Entry(new Address(TopFolder.system, fileName),
                new EntryKey("castellatedMeshControls",
                    "refinementSurfaces", "buildings"),
                surface, false));
        }
        // Building surface layers only.
        Foamonary layerExp = new Foamonary();
        layerExp.AddValue("nSurfaceLayers", $"{BuildingLayers}");
        Foamonary layers = new Foamonary();
        // Wraps the layer count in a sub-dictionary named buildings, so nSurfaceLayers 2 sits
        // under layers/buildings.
        layers.AddFoamanary("buildings", layerExp);
        foreach (string fileName in new[] {
            "snappyHexMeshDict.air", "snappyHexMeshDict.veg" })
        {
            s.AddEntry(new Entry(new Address(TopFolder.system, fileName),
                new EntryKey("addLayersControls", "layers"), layers, false));
        }
        return s;
    }

    /// <summary>Castellation controls for the coupled vegetation eMesh
    /// in snappyHexMeshDict.veg.</summary>
    public static Setting VegetationMeshSettings()
    {
        // Unlike the building controls, these target only snappyHexMeshDict.veg; the air mesh gets
        // no vegetation refinement.
        Setting s = new Setting();
        Foamonary feature = new Foamonary();
        feature.AddValue("file", "\"vegetation.eMesh\"");
        feature.AddValue("level", VegFeatureLevel.ToString());
        s.AddEntry(new Entry(
            new Address(TopFolder.system, "snappyHexMeshDict.veg"),
            new EntryKey("castellatedMeshControls", "features"),
            feature, true));
        Foamonary surface = new Foamonary();
        surface.AddValue("level",
            $"({VegSurfMin} {VegSurfMax})");
        surface.AddValue("patchInfo", "{ type wall; }");
        s.AddEntry(new Entry(
            new Address(TopFolder.system, "snappyHexMeshDict.veg"),
            new EntryKey("castellatedMeshControls",
                "refinementSurfaces", "vegetation"),
            surface, false));
        return s;
    }

    // ---------- helpers ----------

    public static void AddMaterial(Setting s, string region, string zoneName,
        string model, double rho, double cap, double lambda1, double lambda2)
    {
        Foamonary mat = new Foamonary();
        mat.AddValue("name", zoneName);
        mat.AddValue("buildingMaterialModel", model);
        // Invariant culture keeps the decimal point, so 0.682 is not written as 0,682 under a
        // comma-decimal locale.
        mat.AddValue("rho", rho.ToString(CultureInfo.InvariantCulture));
        mat.AddValue("cap", cap.ToString(CultureInfo.InvariantCulture));
        mat.AddValue("lambda1", lambda1.ToString(CultureInfo.InvariantCulture));
        mat.AddValue("lambda2", lambda2.ToString(CultureInfo.InvariantCulture));
        // Every material of a region goes under the same buildingMaterials key in that region's
        // transportProperties, one entry per call.
        s.AddEntry(new Entry(
            new Address(TopFolder.constant, region, "transportProperties"),
            new EntryKey("buildingMaterials"), mat, true));
    }

    private static void SeedTable(Setting s, Address addr, string value)
    {
        // Writes rows 0 and 1 as time-value pairs spanning 0 to 1000000, so a TambientK of 298.15
        // gives (0 298.15) and (1000000 298.15), a value held constant over that span.
        s.AddEntry(new Entry(addr, new EntryKey("0"), "(0 " + value + ")", false));
        s.AddEntry(new Entry(addr, new EntryKey("1"), "(1000000 " + value + ")", false));
    }
}
