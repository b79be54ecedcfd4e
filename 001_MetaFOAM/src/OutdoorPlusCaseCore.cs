/*
 * Builds an OpenFOAM multi-region outdoor microclimate case from an air region, a building region
 * and optional vegetation and terrain regions, and produces the shell steps that mesh and run it.
 * The constructor assembles the case: it queues controlDict and surface entries in the shared
 * Setting, sizes the blockMesh domain and refinement box from the region meshes, and merges each
 * region's settings and file containers. It then migrates template dictionaries to OpenFOAM 12
 * syntax, applies all setting entries, and writes temperatures, humidity and decomposition counts,
 * appending every Entry.Modify result to ModLogs. GetMeshingSteps and GetSimulationSteps return
 * ordered command lists whose shell steps move meshes between constant/polyMesh and per-region
 * folders, so they must run in the returned order. FinalizeTerrainExtraction turns the terrain.obj
 * written by the terrain extraction step into a compact OBJ holding only one patch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MathNet.Numerics.LinearAlgebra;
using Newtonsoft.Json;

namespace MetaFOAM
{
    /// <summary>
    /// Holds the region objects and the derived Domain and Refinement boxes; the case files
    /// themselves live in the inherited FileContainers, which the constructor fills from the
    /// regions.
    /// </summary>
    public class OutdoorPlusCaseCore : Case
    {
        protected override string ParaviewStateResourceName
            => "MetaFOAM.Resources.ParaView.main_scene.pvsm";

        /// <summary>
        /// Removes stale per-time folders and processor directories before meshing.
        /// Only purely numeric, non-zero directory names are removed; 0 and
        /// non-numeric folders such as backups are kept.
        /// </summary>
        public const string StaleResultsCleanupCommand =
            "for d in [0-9]*; do " +
            "[ -d \"$d\" ] || continue; " +
            "case \"$d\" in 0|*[!0-9.]*) ;; *) rm -rf \"$d\";; esac; " +
            "done; rm -rf ./processor*; true";

        /// <summary>
        /// The caller's setting is extended in place with controlDict, surface and region entries.
        /// domainBoxParas needs at least six values, read by index in ProcessingGeometry. A null
        /// vegReg drops vegetation files, entries and steps throughout, and terrainReg defaults to
        /// null with the same effect for terrain.
        /// </summary>
        public OutdoorPlusCaseCore(string caseName, string workDir, double[] domainBoxParas, AirRegion airReg, VegetationRegion vegReg, BuildingRegion solidReg, Setting setting, TerrainRegion? terrainReg = null)
            : base(caseName, workDir)
        {
            // Regions are stored first because the controlDict builders and ProcessingGeometry
            // called below read these properties.
            AirRegion = airReg;
            VegetationRegion = vegReg;
            BuildingRegion = solidReg;
            TerrainRegion = terrainReg;

            ModLogs = new StringBuilder();

            // mesh names
            string surfaceNames = VegetationRegion != null
                ? $"(\"{VegetationRegion.Name}.stl\" \"{BuildingRegion.Name}.stl\" )"
                : $"(\"{BuildingRegion.Name}.stl\" )";
            // The surfaces list names the building STL, preceded by the vegetation STL when
            // present, e.g. ("veg.stl" "buildings.stl" ) for regions named veg and buildings.
            setting.AddEntry(new Entry(
                new Address(TopFolder.system, "surfaceFeaturesDict" ),
                new EntryKey("surfaces" ),
                surfaceNames));
            // These controlDict entries are only queued here; they take effect when all setting
            // entries are applied further down.
            setting.AddEntry(new Entry(
                new Address(TopFolder.system, "controlDict" ),
                new EntryKey("regions" ),
                BuildControlDictRegions()));
            setting.AddEntry(new Entry(
                new Address(TopFolder.system, "controlDict" ),
                new EntryKey("regionSolvers" ),
                BuildControlDictRegionSolvers()));
            setting.AddEntry(new Entry(
                new Address(TopFolder.system, "controlDict" ),
                new EntryKey("functions" ),
                BuildControlDictFunctions()));

            // process meshboundary
            ProcessingGeometry(domainBoxParas);

            // Air region has already been initialized in this point
            AirRegion.ProcessEntries(this);
            // Each region's own setting is merged into the caller's setting, so the single loop
            // over setting.Entries below applies controlDict, air, vegetation, building and
            // terrain entries together.
            setting.AddSetting(AirRegion.Setting);
            // Without vegetation, the air region's vegetationProperties file and the vegetation
            // geometry in snappyHexMeshDict.air are dropped before anything is applied.
            if (VegetationRegion == null)
            {
                ConfigureWithoutVegetation();
            }

            if (VegetationRegion != null)
            {
                VegetationRegion.ProcessEntries(this);
                setting.AddSetting(VegetationRegion.Setting);
            }

            BuildingRegion.ProcessEntries(this);
            setting.AddSetting(BuildingRegion.Setting);

            if (TerrainRegion != null)
            {
                TerrainRegion.ProcessEntries(this);
                setting.AddSetting(TerrainRegion.Setting);
            }

            // Region file containers are copied into the case only after every region has
            // processed its entries, so the migration below sees the full set.
            FileContainers.AddRange(AirRegion.FileContainers);
            if (VegetationRegion != null)
            {
                FileContainers.AddRange(VegetationRegion.FileContainers);
            }
            FileContainers.AddRange(BuildingRegion.FileContainers);
            if (TerrainRegion != null)
            {
                FileContainers.AddRange(TerrainRegion.FileContainers);
            }

            // Migration runs before the setting entries are applied, so values written by those
            // entries are not passed through the migration rewrites.
            ApplyOpenFoam12TemplateMigration();

            // All list containers are emptied after migration and before the entries are applied.
            foreach (ListContainer listContainer in GetListContainers())
            {
                listContainer.Clear();
            }

            // Each queued entry edits its target file in this case; the returned text is kept in
            // ModLogs.
            foreach (Entry entry in setting.Entries)
            {
                ModLogs.AppendLine(entry.Modify(this));
            }

            // These steps run after the general entries and in this order: building temperatures,
            // ambient values, material-name normalization, then decomposeParDict counts.
            // AssignTemperatureAndHumidity throws when Tambient, wambient or T_room.dat is
            // missing, and PostModification throws when decomposeParDict or its numberOfSubdomains
            // is missing.
            BuildingRegion.UpdateBuildTemp(this);
            AssignTemperatureAndHumidity();
            NormalizeBuildingMaterialModels();
            PostModification();

        }

        /// <summary>
        /// Accumulates the text returned by every Entry.Modify call in the constructor and its
        /// helpers, plus material normalization notes; the constructor assigns a fresh builder.
        /// </summary>
        public StringBuilder ModLogs { get; set; } = new StringBuilder();

        /// <summary>
        /// Called only when no vegetation region was given. Both lookups tolerate absence: a
        /// missing file or a missing geometry dictionary is simply left alone.
        /// </summary>
        private void ConfigureWithoutVegetation()
        {
            if (AirRegion.TryGetFileContainer(new Address(TopFolder.constant, AirRegion.Name, "vegetationProperties"), out FileContainer? vegContainer, out _, false)
                && vegContainer != null)
            {
                AirRegion.RemoveFileContainer(vegContainer);
            }

            if (TryGetFileContainer(new Address(TopFolder.system, "snappyHexMeshDict.air", false), out FileContainer? snappyAirContainer, out _, false)
                && snappyAirContainer != null)
            {
                snappyAirContainer.Foamonary.GetFoamonary("geometry")?.Remove("vegetation");
            }
        }
        public AirRegion AirRegion { get; }
        public VegetationRegion VegetationRegion { get; }
        public BuildingRegion BuildingRegion { get; }

        public TerrainRegion? TerrainRegion { get; }

        /// <summary>
        /// Hides the base member of the same name with a separate mesh, so code reaching this
        /// object through a base-typed reference sees the base member instead.
        /// </summary>
        public new STLMesh TotalMesh { get; set; } = new STLMesh();

        /// <summary>
        /// Set by ProcessingGeometry to the final blockMesh box whose X, Y and Z lengths are whole
        /// multiples of the voxel size.
        /// </summary>
        public OrientedBox Domain { get; set; }

        /// <summary>
        /// Set by ProcessingGeometry to the model bounding box grown by the refinement offset
        /// sideways and upward; also written to constant/triSurface as refineBox.
        /// </summary>
        public OrientedBox Refinement { get; set; }

        /// <summary>
        /// Returns a fixed relative path that does not depend on the region names given to the
        /// constructor.
        /// </summary>
        public override string GetRegionDirectoryPath() => "GT_campus_terrain_01/CASE";

        /// <summary>
        /// Builds the controlDict regions dictionary: fluid lists the air region, solid lists the
        /// building region followed by the terrain region when present, and a separate vegetation
        /// list is added only when a vegetation region exists.
        /// </summary>
        private Foamonary BuildControlDictRegions()
        {
            var regions = new Foamonary();

            var fluid = new Foamist();
            fluid.AddValue(AirRegion.Name);
            regions.AddFoamist("fluid", fluid);

            var solid = new Foamist();
            solid.AddValue(BuildingRegion.Name);
            if (TerrainRegion != null)
            {
                solid.AddValue(TerrainRegion.Name);
            }
            regions.AddFoamist("solid", solid);

            if (VegetationRegion != null)
            {
                var vegetation = new Foamist();
                vegetation.AddValue(VegetationRegion.Name);
                regions.AddFoamist("vegetation", vegetation);
            }

            return regions;
        }

        /// <summary>
        /// Maps each region name to a solver keyword; the vegetation region is paired with the
        /// fluid solver and terrain with solid, so a case with all four regions gets four pairs.
        /// </summary>
        private Foamonary BuildControlDictRegionSolvers()
        {
            var regionSolvers = new Foamonary();
            regionSolvers.AddValue(AirRegion.Name, "fluid");
            regionSolvers.AddValue(BuildingRegion.Name, "solid");
            if (TerrainRegion != null)
            {
                regionSolvers.AddValue(TerrainRegion.Name, "solid");
            }
            if (VegetationRegion != null)
            {
                regionSolvers.AddValue(VegetationRegion.Name, "fluid");
            }

            return regionSolvers;
        }

        /// <summary>
        /// Emits four function objects per region, suffixed with the region name, e.g.
        /// residuals_air, fieldAverage_air, fieldMin_air and fieldMax_air, so two to four regions
        /// give 8 to 16 objects.
        /// </summary>
        private Foamonary BuildControlDictFunctions()
        {
            // The order here fixes the order of the emitted objects: air, building, terrain,
            // vegetation.
            var regions = new List<string> { AirRegion.Name, BuildingRegion.Name };
            if (TerrainRegion != null)
            {
                regions.Add(TerrainRegion.Name);
            }
            if (VegetationRegion != null)
            {
                regions.Add(VegetationRegion.Name);
            }

            var functions = new Foamonary();
            foreach (string region in regions)
            {
                // The same field list serves residuals and field averaging in every region.
                string residualFields = "(alphat epsilon omega gcr k nut p p_rgh T TMean TI Ts rho rs qr qs U UMean w ws)";
                functions.AddFoamanary($"residuals_{region}", FunctionObject(
                    "residuals", "(\"libutilityFunctionObjects.so\")", region, residualFields, null, null));

                // fieldAverage is the only object here given enabled true; mode is passed as null
                // in both calls, so no mode key is ever written.
                functions.AddFoamanary($"fieldAverage_{region}", FunctionObject(
                    "fieldAverage", "(\"libfieldFunctionObjects.so\")", region, residualFields, "true", null));

                // Min and max share one field list chosen by region, see MinMaxFields.
                string minMaxFields = MinMaxFields(region);
                functions.AddFoamanary($"fieldMin_{region}", VolFieldMinMax(region, "min", minMaxFields));
                functions.AddFoamanary($"fieldMax_{region}", VolFieldMinMax(region, "max", minMaxFields));
            }

            return functions;
        }

        /// <summary>
        /// Shared shape for the residuals and fieldAverage objects: both write every time step, and
        /// enabled and mode are emitted only when non-null.
        /// </summary>
        private static Foamonary FunctionObject(
            string type,
            string libs,
            string region,
            string fields,
            string? enabled,
            string? mode)
        {
            var obj = new Foamonary();
            obj.AddValue("type", type);
            obj.AddValue("libs", libs);
            obj.AddValue("region", region);
            obj.AddValue("fields", fields);
            obj.AddValue("writeControl", "timeStep");
            obj.AddValue("writeInterval", "1");
            if (enabled != null)
            {
                obj.AddValue("enabled", enabled);
            }
            if (mode != null)
            {
                obj.AddValue("mode", mode);
            }
            return obj;
        }

        /// <summary>
        /// Air and vegetation get their own field lists; any other region name, such as the
        /// building or terrain region, falls through to the solid list (Ts pc ws).
        /// </summary>
        private string MinMaxFields(string region)
        {
            if (region == AirRegion.Name)
            {
                return "(p p_rgh T w k epsilon nut alphat gcr)";
            }
            if (VegetationRegion != null && region == VegetationRegion.Name)
            {
                return "(T qr qs)";
            }
            return "(Ts pc ws)";
        }

        /// <summary>
        /// A volFieldValue object for one operation over all cells, written every time step with
        /// log and field output off; called once with min and once with max per region.
        /// </summary>
        private static Foamonary VolFieldMinMax(string region, string operation, string fields)
        {
            var obj = new Foamonary();
            obj.AddValue("type", "volFieldValue");
            obj.AddValue("libs", "(\"libfieldFunctionObjects.so\")");
            obj.AddValue("region", region);
            obj.AddValue("writeControl", "timeStep");
            obj.AddValue("writeInterval", "1");
            obj.AddValue("log", "false");
            obj.AddValue("writeFields", "false");
            obj.AddValue("select", "all");
            obj.AddValue("operation", operation);
            obj.AddValue("fields", fields);
            return obj;
        }

        /// <summary>
        /// Keeps bundled OpenFOAM 12 sample templates usable without requiring
        /// manual editing before the Mesh tab validation can pass.
        /// </summary>
        private void ApplyOpenFoam12TemplateMigration()
        {
            // regionProperties is not a standard OpenFOAM 12 case file and causes
            // fvMesh creation to wait for subregion meshes that the MetaFOAM workflow builds later.
            FileContainers.RemoveAll(fc =>
                fc.Address.TopFolder == TopFolder.constant &&
                fc.Address.FileName.Equals("regionProperties", StringComparison.OrdinalIgnoreCase));

            // After the regionProperties removal, each dictionary container from every region gets
            // the generic rewrites; the file-name checks below add rewrites for fvSolution,
            // setFieldsDict and changeDictionaryDict, matched by file name in any letter case.
            foreach (DictionaryContainer container in GetDictionaryContainers())
            {
                ReplaceLegacyOpenFoamSyntax(container.Foamonary);
                MigrateMappedValuePatchFields(container.Foamonary);

                if (container.Address.FileName.Equals("fvSolution", StringComparison.OrdinalIgnoreCase))
                {
                    RemoveLegacyPressureLimits(container.Foamonary);
                }

                if (container.Address.FileName.Equals("setFieldsDict", StringComparison.OrdinalIgnoreCase))
                {
                    MigrateSetFieldsDict(container.Foamonary);
                }

                if (container.Address.FileName.Equals("changeDictionaryDict", StringComparison.OrdinalIgnoreCase))
                {
                    MigrateMappedBoundaryKeys(container.Foamonary);
                }
            }

            // The two files added here are created after the loop, so they do not go through the
            // rewrites above; the fvConstraints contents are written directly in the target
            // syntax.
            EnsureViewFactorsDictInSystem();
            EnsureOpenFoam12FvConstraints();
        }

        /// <summary>
        /// pMaxFactor/pMinFactor are not valid OpenFOAM 12 SIMPLE entries.
        /// Pressure limits are written as limitPressure in fvConstraints instead.
        /// </summary>
        private static void RemoveLegacyPressureLimits(Foamonary dictionary)
        {
            // Only a top-level SIMPLE sub-dictionary is touched; if it is missing or is not a
            // dictionary the file is left as is.
            if (!dictionary.content.TryGetValue("SIMPLE", out object? simpleObj) || simpleObj is not Foamonary simple)
            {
                return;
            }

            simple.Remove("pMaxFactor");
            simple.Remove("pMinFactor");
        }

        /// <summary>
        /// Renames name to zone in each entry of the top-level regions dictionary, keeping the
        /// value as text, e.g. a region with name box1 ends up with zone box1. Entries that are not
        /// dictionaries or have no name are skipped.
        /// </summary>
        private static void MigrateSetFieldsDict(Foamonary dictionary)
        {
            if (!dictionary.content.TryGetValue("regions", out object? regionsObj) || regionsObj is not Foamonary regions)
            {
                return;
            }

            foreach (object regionObj in regions.content.Values)
            {
                if (regionObj is not Foamonary region ||
                    !region.content.TryGetValue("name", out object? nameObj))
                {
                    continue;
                }

                region.Remove("name");
                region.AddValue("zone", nameObj.ToString() ?? string.Empty);
            }
        }

        /// <summary>
        /// Rewrites changeDictionaryDict boundary entries from the sample* keys to the neighbour*
        /// keys and adjusts mapped types and tolerances per patch.
        /// </summary>
        private static void MigrateMappedBoundaryKeys(Foamonary dictionary)
        {
            if (!dictionary.content.TryGetValue("boundary", out object? boundaryObj) || boundaryObj is not Foamonary boundary)
            {
                return;
            }

            // Iterates over a copied array of the boundary entries, so the per-patch edits do not
            // run against a live enumeration.
            foreach ((string patchName, object value) in boundary.content.ToArray())
            {
                if (value is not Foamonary entry)
                {
                    continue;
                }

                // Both moves return the resulting value, taken from the old key or from an already
                // present new key, for use in the branches below.
                string? neighbourRegion = MoveBoundaryValue(entry, "sampleRegion", "neighbourRegion");
                string? neighbourPatch = MoveBoundaryValue(entry, "samplePatch", "neighbourPatch");
                entry.Remove("sampleMode");
                // mappedPatch in any letter case becomes mapped; every other type is kept.
                if (entry.content.TryGetValue("type", out object? boundaryTypeObj) &&
                    string.Equals(boundaryTypeObj as string, "mappedPatch", StringComparison.OrdinalIgnoreCase))
                {
                    entry.AddValue("type", "mapped");
                }

                // The air_to_vegetation patch becomes an internal mapping: neighbourRegion
                // defaults to air when no region was found, neighbourPatch and offset are dropped,
                // offsetMode normal and distance 0 are set, and the method and tolerance handling
                // below is skipped for it.
                if (string.Equals(patchName, "air_to_vegetation", StringComparison.OrdinalIgnoreCase))
                {
                    entry.AddValue("type", "mappedInternal");
                    entry.AddValue("neighbourRegion", neighbourRegion ?? "air");
                    entry.Remove("neighbourPatch");
                    entry.AddValue("offsetMode", "normal");
                    entry.Remove("offset");
                    entry.AddValue("distance", "0");
                    continue;
                }

                // Every other patch loses method, and gets matchTolerance 0.1 when its own name or
                // its neighbour patch contains terrain or ground, e.g. buildings_to_terrain, or a
                // neighbourPatch named underground.
                entry.Remove("method");
                if (NeedsMappedWallTolerance(patchName, neighbourPatch))
                {
                    entry.AddValue("matchTolerance", "0.1");
                }
            }
        }

        /// <summary>
        /// Runs after all setting entries are applied, so model names written by settings are
        /// normalized too. Only transportProperties files holding a buildingMaterials dictionary
        /// are visited, and each material's buildingMaterialModel string is rewritten only when
        /// MaterialChoice.Normalize returns a different value by ordinal comparison.
        /// </summary>
        private void NormalizeBuildingMaterialModels()
        {
            foreach (DictionaryContainer container in GetDictionaryContainers())
            {
                if (!container.Address.FileName.Equals("transportProperties", StringComparison.OrdinalIgnoreCase) ||
                    !container.Foamonary.content.TryGetValue("buildingMaterials", out object? materialsObj) ||
                    materialsObj is not Foamonary materials)
                {
                    continue;
                }

                foreach (object materialObj in materials.content.Values.ToArray())
                {
                    if (materialObj is not Foamonary material ||
                        !material.content.TryGetValue("buildingMaterialModel", out object? modelObj) ||
                        modelObj is not string model)
                    {
                        continue;
                    }

                    string normalized = MaterialChoice.Normalize(model, MaterialChoice.CanonicalNames, out string? note);
                    if (!string.Equals(normalized, model, StringComparison.Ordinal))
                    {
                        material.AddValue("buildingMaterialModel", normalized);
                        // The note from Normalize is logged when it provides one, otherwise a
                        // generic line naming the old value, the new value and the file.
                        ModLogs.AppendLine(note ??
                            $"buildingMaterialModel '{model}' normalized to '{normalized}' in {container.Address.FileName}.");
                    }
                }
            }
        }

        /// <summary>
        /// Moves the value of oldKey to newKey as text and returns it, e.g. sampleRegion air
        /// becomes neighbourRegion air and air is returned. When oldKey is absent nothing changes
        /// and the current newKey value is returned, or null if that key is missing or not a
        /// string.
        /// </summary>
        private static string? MoveBoundaryValue(Foamonary dictionary, string oldKey, string newKey)
        {
            if (!dictionary.content.TryGetValue(oldKey, out object? oldValue))
            {
                return dictionary.content.TryGetValue(newKey, out object? newValue) ? newValue as string : null;
            }
            dictionary.Remove(oldKey);
            string value = oldValue.ToString() ?? string.Empty;
            dictionary.AddValue(newKey, value);
            return value;
        }

        /// <summary>
        /// True when either name contains terrain or ground in any letter case; null or blank names
        /// never match.
        /// </summary>
        private static bool NeedsMappedWallTolerance(string patchName, string? neighbourPatch)
        {
            static bool IsGroundLike(string? value)
                => !string.IsNullOrWhiteSpace(value) &&
                   (value.Contains("terrain", StringComparison.OrdinalIgnoreCase) ||
                    value.Contains("ground", StringComparison.OrdinalIgnoreCase) ||
                    value.Contains("underground", StringComparison.OrdinalIgnoreCase));

            return IsGroundLike(patchName) || IsGroundLike(neighbourPatch);
        }

        /// <summary>
        /// OpenFOAM 12 wall-value patch fields are represented by mappedValue.
        /// </summary>
        private static void MigrateMappedValuePatchFields(Foamonary dictionary)
        {
            // Only a top-level boundaryField dictionary is examined, and a patch qualifies only
            // when its type is exactly mapped, compared case-sensitively.
            if (!dictionary.content.TryGetValue("boundaryField", out object? boundaryFieldObj) ||
                boundaryFieldObj is not Foamonary boundaryField)
            {
                return;
            }

            foreach (object patchObj in boundaryField.content.Values)
            {
                if (patchObj is not Foamonary patch ||
                    !patch.content.TryGetValue("type", out object? typeObj) ||
                    !string.Equals(typeObj as string, "mapped", StringComparison.Ordinal))
                {
                    continue;
                }

                // The type becomes mappedValue and the field, setAverage, average and
                // interpolationScheme keys are dropped from that patch; its other keys stay.
                patch.AddValue("type", "mappedValue");
                patch.Remove("field");
                patch.Remove("setAverage");
                patch.Remove("average");
                patch.Remove("interpolationScheme");
            }
        }

        /// <summary>
        /// OpenFOAM 12 binaries look for view factor inputs under the system path
        /// and the microclimate region's system path. Keep the constant copy too
        /// because older sample files have both locations.
        /// </summary>
        private void EnsureViewFactorsDictInSystem()
        {
            // Takes the first constant viewFactorsDict in container order, whichever folder under
            // constant it sits in; without one nothing is added.
            DictionaryContainer? sourceContainer = null;
            foreach (var container in GetDictionaryContainers())
            {
                if (container.Address.TopFolder == TopFolder.constant &&
                    container.Address.FileName.Equals("viewFactorsDict", StringComparison.OrdinalIgnoreCase))
                {
                    sourceContainer = container;
                    break;
                }
            }

            if (sourceContainer == null)
            {
                return;
            }

            // Each copy is added only where no file exists yet, so an existing system copy is
            // never replaced.
            var systemAddress = new Address(TopFolder.system, "viewFactorsDict");
            if (!TryGetFileContainer(systemAddress, out _, out _, false))
            {
                AddFileContainer(new DictionaryContainer(systemAddress, sourceContainer.Foamonary));
            }

            // The region copy goes to the vegetation region when present, otherwise to the air
            // region, the same region GetSimulationSteps passes to viewFactorsGen.
            string regionName = VegetationRegion?.Name ?? AirRegion.Name;
            var regionSystemAddress = new Address(TopFolder.system, regionName, "viewFactorsDict");
            if (!TryGetFileContainer(regionSystemAddress, out _, out _, false))
            {
                AddFileContainer(new DictionaryContainer(regionSystemAddress, sourceContainer.Foamonary));
            }
        }

        /// <summary>
        /// Adds system/&lt;air region&gt;/fvConstraints only when the case has none there; an
        /// existing file is kept untouched.
        /// </summary>
        private void EnsureOpenFoam12FvConstraints()
        {
            var address = new Address(TopFolder.system, AirRegion.Name, "fvConstraints");
            if (TryGetFileContainer(address, out _, out _, false))
            {
                return;
            }

            var header = new Foamonary();
            header.AddValue("version", "2.0");
            header.AddValue("format", "ascii");
            header.AddValue("class", "dictionary");
            header.AddValue("object", "fvConstraints");

            // Pressure is limited through p_rgh with factors 0.8 and 1.2, taking the place of the
            // pMinFactor and pMaxFactor entries removed from fvSolution.
            var limitPressure = new Foamonary();
            limitPressure.AddValue("type", "limitPressure");
            limitPressure.AddValue("p", "p_rgh");
            limitPressure.AddValue("minFactor", "0.8");
            limitPressure.AddValue("maxFactor", "1.2");

            // Temperature in all cells is held between 273.15 K and 373.15 K, that is 0 °C to 100
            // °C.
            var limitTemperature = new Foamonary();
            limitTemperature.AddValue("type", "limitTemperature");
            limitTemperature.AddValue("selectionMode", "all");
            limitTemperature.AddValue("min", "273.15");
            limitTemperature.AddValue("max", "373.15");

            var content = new Foamonary();
            content.AddFoamanary("FoamFile", header);
            content.AddFoamanary("limitp", limitPressure);
            content.AddFoamanary("limitT", limitTemperature);
            AddFileContainer(new DictionaryContainer(address, content));
        }

        /// <summary>
        /// OpenFOAM 12 uses $! for evaluated-entry dereferencing.
        /// Keep templates with the old $: spelling loadable.
        /// </summary>
        private static void ReplaceLegacyOpenFoamSyntax(Foamonary dictionary)
        {
            // Walks the keys from a copied array because values are replaced during the loop;
            // string values are rewritten, nested dictionaries are handled recursively, and any
            // other value type is left as is. Example: a value containing $:var becomes $!var.
            foreach (string key in dictionary.content.Keys.ToArray())
            {
                var value = dictionary.content[key];
                if (value is string stringValue)
                {
                    dictionary.content[key] = stringValue.Replace("$:", "$!");
                }
                else if (value is Foamonary nested)
                {
                    ReplaceLegacyOpenFoamSyntax(nested);
                }
            }
        }

        /// <summary>
        /// Reads ambient temperature, ambient specific humidity and room temperature from the first
        /// entry of 0/air/Tambient, 0/air/wambient and 0/buildings/T_room.dat, and writes them as
        /// uniform values into air T and w, building Ts, and the vegetation and terrain fields when
        /// those regions exist. The folders air and buildings are fixed names here, independent of
        /// the region objects' names.
        /// </summary>
        public void AssignTemperatureAndHumidity()
        {
            // Get file containers
            if (!TryGetFileContainer(new Address(TopFolder.Zero,"air", "Tambient"), out var TambientFC, out _, false))
                throw new Exception("File Tambient was not found in the case");

            if (!TryGetFileContainer(new Address(TopFolder.Zero,"air", "wambient"), out var WambientFC, out _, false))
                throw new Exception("File wambient was not found in the case");

            if (!TryGetFileContainer(new Address(TopFolder.Zero,"buildings", "T_room.dat"), out var T_roomFC, out _, false))
                throw new Exception("File T_room.dat was not found in the case");



            // Get the original temperature and convert it to OpenFOAM representation
            double Tambient = double.Parse(((Foamist)TambientFC.Foamonary.content.First().Value).GetValue(0).Split(' ', StringSplitOptions.RemoveEmptyEntries)[1].Trim((')')), System.Globalization.CultureInfo.InvariantCulture);
            
            //Round the original temperature to fit into the simulation program requirements
            //In this case ambient temperature is rounded to two demicals
            Tambient = Math.Round(Tambient, 2, MidpointRounding.AwayFromZero);


            // Example of the parse above: a first value (0 293.456) splits into (0 and 293.456),
            // the second token loses its parenthesis, parses to 293.456, rounds to 293.46 and is
            // written as uniform 293.46. Invariant culture keeps the decimal point on any system
            // locale. Humidity and room temperature below are taken as text the same way, without
            // parsing or rounding.
            string TambientString = Tambient.ToString(System.Globalization.CultureInfo.InvariantCulture);
            
            
            // Get the original specific humidity
            string wambient = ((Foamist)WambientFC.Foamonary.content.First().Value).GetValue(0).Split(' ', StringSplitOptions.RemoveEmptyEntries)[1].Trim((')'));
            
           

            //Get room temperature
            string T_room = ((Foamist)T_roomFC.Foamonary.content.First().Value).GetValue(0).Split(' ', StringSplitOptions.RemoveEmptyEntries)[1].Trim((')'));


            //Air temperature uniform
            List<Entry> entries = new List<Entry>
            {
                new Entry(new Address(TopFolder.Zero, "air", "T"), new EntryKey("internalField"), $"uniform {TambientString}"),
                   
                    
                new Entry(new Address(TopFolder.Zero, "air", "T"),new EntryKey("boundaryField", "back", "value"), $"uniform {TambientString}"),
                new Entry(new Address(TopFolder.Zero, "air", "T"),new EntryKey("boundaryField", "back", "inletValue"), $"uniform {TambientString}"),
                new Entry(new Address(TopFolder.Zero, "air", "T"),new EntryKey("boundaryField", "front", "value"), $"uniform {TambientString}"),
                new Entry(new Address(TopFolder.Zero, "air", "T"),new EntryKey("boundaryField", "left", "value"), $"uniform {TambientString}"),
                new Entry(new Address(TopFolder.Zero, "air", "T"),new EntryKey("boundaryField", "right", "value"), $"uniform {TambientString}"),
                new Entry(new Address(TopFolder.Zero, "air", "T"),new EntryKey("boundaryField", "top", "value"), $"uniform {TambientString}"),
               
                //Wall boundary conditions
                new Entry(new Address(TopFolder.Zero, "air", "T"),new EntryKey("boundaryField", "buildings", "value"), $"uniform {TambientString}"),


                //Air specific humidity
                new Entry(new Address(TopFolder.Zero, "air", "w"), new EntryKey("internalField"), $"uniform {wambient}"),
                    
                    
                new Entry(new Address(TopFolder.Zero, "air", "w"),new EntryKey("boundaryField", "back", "value"), $"uniform {wambient}"),
                new Entry(new Address(TopFolder.Zero, "air", "w"),new EntryKey("boundaryField", "back", "inletValue"), $"uniform {wambient}"),
                new Entry(new Address(TopFolder.Zero, "air", "w"),new EntryKey("boundaryField", "front", "value"), $"uniform {wambient}"),
                new Entry(new Address(TopFolder.Zero, "air", "w"),new EntryKey("boundaryField", "left", "value"), $"uniform {wambient}"),
                new Entry(new Address(TopFolder.Zero, "air", "w"),new EntryKey("boundaryField", "right", "value"), $"uniform {wambient}"),                
                
                //Wall boundary conditions
                new Entry(new Address(TopFolder.Zero, "air", "w"),new EntryKey("boundaryField", "buildings", "value"), $"uniform {wambient}"),
                               

                //Building envelope temperature
                new Entry(new Address(TopFolder.Zero, "buildings", "Ts"), new EntryKey("internalField"), $"uniform {T_room}"),
                new Entry(new Address(TopFolder.Zero, "buildings", "Ts"),
                    new EntryKey("boundaryField", "buildings_to_air", "value"), $"uniform {TambientString}"),
                new Entry(new Address(TopFolder.Zero, "buildings", "Ts"),
                    new EntryKey("boundaryField", "interior", "value"), $"uniform {T_room}")
            };

            // If vegetation region exists
            if (VegetationRegion != null)
            {
                // Vegetation T starts at the ambient temperature inside and on every listed patch,
                // including air_to_vegetation.
                string vegRegName = VegetationRegion.Name;
                // Vegetation Tfoliage
                entries.AddRange(new List<Entry>
                {
                    new Entry(new Address(TopFolder.Zero, vegRegName, "T"), new EntryKey("internalField"), $"uniform {TambientString}"),
                    new Entry(new Address(TopFolder.Zero, vegRegName, "T"), new EntryKey("boundaryField", "back", "value"), $"uniform {TambientString}"),
                    new Entry(new Address(TopFolder.Zero, vegRegName, "T"), new EntryKey("boundaryField", "front", "value"), $"uniform {TambientString}"),
                    new Entry(new Address(TopFolder.Zero, vegRegName, "T"), new EntryKey("boundaryField", "left", "value"), $"uniform {TambientString}"),
                    new Entry(new Address(TopFolder.Zero, vegRegName, "T"), new EntryKey("boundaryField", "right", "value"), $"uniform {TambientString}"),
                    new Entry(new Address(TopFolder.Zero, vegRegName, "T"), new EntryKey("boundaryField", "top", "value"), $"uniform {TambientString}"),
                    new Entry(new Address(TopFolder.Zero, vegRegName, "T"), new EntryKey("boundaryField", "buildings", "value"), $"uniform {TambientString}"),
                    new Entry(new Address(TopFolder.Zero, vegRegName, "T"), new EntryKey("boundaryField", "air_to_vegetation", "value"), $"uniform {TambientString}")
                });


            }

            // If terrain region exists
            if (TerrainRegion != null)
            {
                // With terrain, the air w and T values on the terrain and underground patches get
                // the ambient values, and terrain Ts starts at ambient both inside and on
                // terrain_to_air, unlike building Ts, which starts at room temperature inside.
                entries.AddRange(new List<Entry>
                {
                    // Air specific humidity - terrain boundary conditions
                    new Entry(new Address(TopFolder.Zero, "air", "w"),new EntryKey("boundaryField", "terrain", "value"), $"uniform {wambient}"),
                    new Entry(new Address(TopFolder.Zero, "air", "w"),new EntryKey("boundaryField", "underground", "value"), $"uniform {wambient}"),  
                    
                    // Air temperature - terrain boundary conditions
                    new Entry(new Address(TopFolder.Zero, "air", "T"),new EntryKey("boundaryField", "terrain", "value"), $"uniform {TambientString}"),
                    new Entry(new Address(TopFolder.Zero, "air", "T"),new EntryKey("boundaryField", "underground", "value"), $"uniform {TambientString}"),
                    
                    // Terrain Ts
                    new Entry(new Address(TopFolder.Zero, TerrainRegion.Name, "Ts"), new EntryKey("internalField"), $"uniform {TambientString}"),
                    new Entry(new Address(TopFolder.Zero, TerrainRegion.Name, "Ts"),
                        new EntryKey("boundaryField", "terrain_to_air", "value"), $"uniform {TambientString}")
                });
            }

            // Entries are applied in list order, each result appended to ModLogs.
            foreach (Entry entry in entries) ModLogs.AppendLine(entry.Modify(this));
            

        }


        /// <summary>
        /// Sizes the blockMesh background domain and the snappyHexMesh refinement box from the
        /// region meshes and writes them into blockMeshDict, the snappyHexMeshDict.* files and
        /// triSurface. domainBoxParas is read as [0] voxel edge, [1] left, [2] right, [3] depth,
        /// [4] sky and [5] refinement offset; zero or negative values take the defaults below.
        /// </summary>
        private void ProcessingGeometry(double[] domainBoxParas)
        {

            // All boxes are aligned to the air region's outdoor plane, so X and Y below are that
            // plane's axes, not world axes.
            WindPlane boundPlane = this.AirRegion.OutdoorPlane;

            // With vegetation the reference is a new combined mesh of vegetation plus buildings;
            // otherwise the building mesh itself is used.
            STLMesh refMesh = this.BuildingRegion.Mesh;
            if (this.VegetationRegion != null)
            {
                refMesh = new STLMesh();
                refMesh.Append(this.VegetationRegion.Mesh);
                refMesh.Append(this.BuildingRegion.Mesh);
            }

            // Domain box parameters
            // Model + Refinement + Domain(layoutCalc)
            int voxelSize = Convert.ToInt32(domainBoxParas[0]);
            // The voxel size above has already been rounded by Convert.ToInt32, with halves going
            // to the even neighbour, e.g. 12.5 gives 12; zero or negative voxel size falls back to
            // 15, and a zero or negative refinement offset to 1.
            double refinementOffset = domainBoxParas[5];

            // Assigns default map voxel edge length in case a value 0 is written in the computing parameters
            if (voxelSize <= 0)
                voxelSize = 15;

            // Assigns default distance to model stl mesh refinement box edges in case a value 0 is written in the computing parameters
            if (refinementOffset <= 0.0)
                refinementOffset = 1;

            var modelBox = OrientedBox.FromMesh(boundPlane, refMesh);

            // The refinement box grows by the offset in X and Y but not in Z; its top corners,
            // indices 4 to 7, are then raised by the offset while the bottom stays, so a model 30
            // high with offset 1 gives a box 31 high.
            var refinementBox = modelBox.Inflated(refinementOffset, refinementOffset, 0);
            var refinementVertices = refinementBox.GetCorners();
            var extrudeVector = new Vec3(0, 0, refinementOffset);
            refinementVertices[4] += extrudeVector;//CCW according to OF and object elevated with respect to Z=0
            refinementVertices[5] += extrudeVector;
            refinementVertices[6] += extrudeVector;
            refinementVertices[7] += extrudeVector;
            // Rebuilding from the moved corners gives a box aligned to the same plane again.
            refinementBox = OrientedBox.FromPoints(boundPlane, refinementVertices);

            this.Refinement = refinementBox;

            // The model's top height in the plane frame sets every default offset below.
            var modelMaxHeight = modelBox.Z.Max;

            double leftGround = domainBoxParas[1];
            double rightGround = domainBoxParas[2];
            double depthGround = domainBoxParas[3];
            double skyAir = domainBoxParas[4];

            // Assigns air interphases and ground displacement as default distances from the building bounding box in case a value 0 is written in the computing parameters
            if (leftGround <= 0.0)
                leftGround = modelMaxHeight * 5;
            // Example: with a model top at 20 and all four parameters zero, left becomes 100,
            // right 300, depth 100 and sky 100.
            if (rightGround <= 0.0)
                rightGround = modelMaxHeight * 15;
            if (depthGround <= 0.0)
                depthGround = modelMaxHeight * 5;
            if (skyAir <= 0.0)
                skyAir = modelMaxHeight * 5;

            // The domain starts from the refinement corners: the top corners 4 to 7 rise by the
            // sky offset along world Z, corners 0, 1, 4, 5 move by the left offset along minus Y,
            // and 2, 3, 6, 7 by the right offset along plus Y.
            var domainVertices = Refinement.GetCorners();

            Vec3 caVec = new Vec3(0, 0, 1) * skyAir;
            domainVertices[4] += caVec;
            domainVertices[5] += caVec;
            domainVertices[6] += caVec;
            domainVertices[7] += caVec;

            Vec3 gsVec = -1 * boundPlane.YAxis * leftGround;

            domainVertices[0] += gsVec;
            domainVertices[1] += gsVec;
            domainVertices[4] += gsVec;
            domainVertices[5] += gsVec;

            Vec3 gnVec = boundPlane.YAxis * rightGround;

            domainVertices[2] += gnVec;
            domainVertices[3] += gnVec;
            domainVertices[6] += gnVec;
            domainVertices[7] += gnVec;

            // Along X both sides use the depth offset: corners 0, 3, 4, 7 move along minus X and
            // 1, 2, 5, 6 along plus X.
            Vec3 geVec = -1 * boundPlane.XAxis * depthGround;

            domainVertices[0] += geVec;
            domainVertices[3] += geVec;
            domainVertices[4] += geVec;
            domainVertices[7] += geVec;

            Vec3 gWVec = boundPlane.XAxis * depthGround;

            domainVertices[1] += gWVec;
            domainVertices[2] += gWVec;
            domainVertices[5] += gWVec;
            domainVertices[6] += gWVec;

            var roughDomainBox =
                OrientedBox.FromPoints(boundPlane, domainVertices);

            // Cell counts round each side length up to whole voxels, e.g. a length of 143 with
            // voxel 15 gives ceil(9.53) = 10 cells and a new length of 150.
            int meshDivX = Convert.ToInt32(Math.Ceiling(roughDomainBox.X.Length / voxelSize));
            double xNew = meshDivX * voxelSize;

            int meshDivY = Convert.ToInt32(Math.Ceiling(roughDomainBox.Y.Length / voxelSize));
            double yNew = meshDivY * voxelSize;

            int meshDivZ = Convert.ToInt32(Math.Ceiling(roughDomainBox.Z.Length / voxelSize));
            double zNew = meshDivZ * voxelSize;

            // The final box takes the rough box centre as origin; X and Y are centred on it so the
            // added length splits evenly, while Z keeps the rough bottom and puts the whole extra
            // height on top. Example: rough height 100 with voxel 15 gives 7 cells, 105 in total,
            // extent -50 to 55.
            var finalPlane = boundPlane.WithOrigin(roughDomainBox.Center);

            this.Domain = new OrientedBox(
                finalPlane,
                // xNew vs x.Length to correct rounding errors
                new Extent(-xNew / 2, xNew / 2),
                new Extent(-yNew / 2, yNew / 2),
                new Extent(-roughDomainBox.Z.Length / 2, zNew - roughDomainBox.Z.Length / 2)
            );

            var entries = new List<Entry>();

            var originPoint = this.Domain.Center;

            // A point 0.1 below the domain top at its centre, written further down as the outside
            // point of the air topoSetDict.
            Vec3 regionLocPoint = new Vec3(originPoint.X, originPoint.Y,this.Domain.Z.Max-0.1);

            string refineName = "refineBox";

            // The refinement box is written as a closed STL surface named refineBox in
            // constant/triSurface, referenced by the three snappy dictionaries below.
            var refinementMesh = Refinement.ToMesh();

            AddFileContainer(new MeshContainer(new Address(TopFolder.constant, new string[] { "triSurface" }, refineName), refinementMesh));

            Vec3[] domainCorners = Domain.GetCorners();

            // One hex block over the eight domain corners in order 0 to 7, with uniform grading
            // and the computed cell counts per axis.
            var cellCounts = new Foamist();

            cellCounts.AddValue(meshDivX.ToString());
            cellCounts.AddValue(meshDivY.ToString());
            cellCounts.AddValue(meshDivZ.ToString());

            var blocks = new Foamist();
            blocks.AddFoamanary("hex (0 1 2 3 4 5 6 7)", cellCounts);
            blocks.AddValue("simpleGrading (1 1 1)");

            var verticesField = new Foamist();

            // Invariant formatting keeps decimal points in the vertex coordinates on any locale.
            foreach (var vertex in domainCorners)
            {
                verticesField.AddValue(
                    FormattableString.Invariant($"({vertex.X} {vertex.Y} {vertex.Z})"));
            }

            // This variable is used for localPointInMesh in snappyHexMeshDict, the point defines the region for the simulation to be calculated. IN THIS CASE THE BUILDING HAS TO BE IN !!! IF NOT THE SIMULATION WONT WORK
            var refinementCenter = Refinement.Center;
            // locationInMesh for all three snappy dictionaries is 1 below the refinement box top
            // at its centre; snappyHexMesh keeps the mesh part that contains this point.
            var regionLocPointRefine = new Vec3(
                refinementCenter.X,
                refinementCenter.Y,
                Refinement.Z.Max - 1);


            //External wind borders based on Domain
            entries.AddRange(new List<Entry>
            {
                new Entry(new Address(TopFolder.system, "blockMeshDict", false),
                    new EntryKey(new[] {"vertices"}), verticesField),
                new Entry(new Address(TopFolder.system, "blockMeshDict", false), new EntryKey("blocks"), blocks),
                //Refinement box CONDITIONS for snappyhexmesh: local refinement for mesh construction NO SIMULATION IS DONE INSIDE
              
                new Entry(new Address(TopFolder.system, "snappyHexMeshDict.air", false),
                    new EntryKey(new[] {"geometry", "refinementBox", "type"}),
                    "closedTriSurfaceMesh"),
                new Entry(new Address(TopFolder.system, "snappyHexMeshDict.air", false),
                    new EntryKey(new[] {"geometry", "refinementBox", "file"}),
                    $"\"{refineName}.stl\""),
                new Entry(new Address(TopFolder.system, "snappyHexMeshDict.air", false),
                    new EntryKey(
                        new[] {"castellatedMeshControls", "locationInMesh"}),
                    FormattableString.Invariant($"({regionLocPointRefine.X} {regionLocPointRefine.Y} {regionLocPointRefine.Z})")),

                new Entry(new Address(TopFolder.system, "snappyHexMeshDict.veg", false),
                    new EntryKey(new[] {"geometry", "refinementBox", "type"}),
                    "closedTriSurfaceMesh"),
                new Entry(new Address(TopFolder.system, "snappyHexMeshDict.veg", false),
                    new EntryKey(new[] {"geometry", "refinementBox", "file"}),
                    $"\"{refineName}.stl\""),
                new Entry(new Address(TopFolder.system, "snappyHexMeshDict.veg", false),
                    new EntryKey(
                        new[] {"castellatedMeshControls", "locationInMesh"}),
                    FormattableString.Invariant($"({regionLocPointRefine.X} {regionLocPointRefine.Y} {regionLocPointRefine.Z})")),

                new Entry(new Address(TopFolder.system, "snappyHexMeshDict.terrain", false),
                    new EntryKey(new[] {"geometry", "refinementBox", "type"}),
                    "closedTriSurfaceMesh"),
                new Entry(new Address(TopFolder.system, "snappyHexMeshDict.terrain", false),
                    new EntryKey(new[] {"geometry", "refinementBox", "file"}),
                    $"\"{refineName}.stl\""),
                new Entry(new Address(TopFolder.system, "snappyHexMeshDict.terrain", false),
                    new EntryKey(
                        new[] {"castellatedMeshControls", "locationInMesh"}),
                    FormattableString.Invariant($"({regionLocPointRefine.X} {regionLocPointRefine.Y} {regionLocPointRefine.Z})")),


            });

            // The building STL goes to triSurface under the building region's name, the same name
            // the surfaceFeaturesDict surfaces list uses.
            AddFileContainer(new MeshContainer(new Address( TopFolder.constant,new []{"triSurface"},this.BuildingRegion.Name), BuildingRegion.Mesh));

            foreach (Entry entry in entries) ModLogs.AppendLine(entry.Modify(this));

            Entry setEntry = new Entry(new Address(TopFolder.system, "air", "topoSetDict"),
                new EntryKey(new[] {"actions", "0", "sourceInfo", "outsidePoints"}),
                FormattableString.Invariant($"(({regionLocPoint.X} {regionLocPoint.Y} {regionLocPoint.Z}))")
            );
            // This entry is applied to the air region's file set rather than to the case, and its
            // result is not added to ModLogs.
            setEntry.Modify(this.AirRegion);
        }

        /// <summary>
        /// Writes the top-level numberOfSubdomains into the decomposeParDict of each region
        /// present, with the air folder addressed by the literal name air;
        /// RequireNumberOfSubdomains throws when the count is missing.
        /// </summary>
        private void PostModification()
        {
            var subdomainsNumber = RequireNumberOfSubdomains();

            var settings = new Setting();
            settings.AddEntry(new (new Address(TopFolder.system, "air", "decomposeParDict"), new EntryKey("numberOfSubdomains"), subdomainsNumber));

            if (VegetationRegion != null)
            {
                settings.AddEntry(new (new Address(TopFolder.system, VegetationRegion.Name, "decomposeParDict"), new EntryKey("numberOfSubdomains"), subdomainsNumber));
            }
            settings.AddEntry(new (new Address(TopFolder.system, BuildingRegion.Name, "decomposeParDict"), new EntryKey("numberOfSubdomains"), subdomainsNumber));

            if (TerrainRegion != null)
            {
                settings.AddEntry(new (new Address(TopFolder.system, TerrainRegion.Name, "decomposeParDict"), new EntryKey("numberOfSubdomains"), subdomainsNumber));
            }

            foreach (var entry in settings.Entries)
            {
                ModLogs.AppendLine(entry.Modify(this));
            }
        }

        /// <summary>
        /// Lenient read of numberOfSubdomains from system/decomposeParDict: a missing file, a
        /// missing key, a non-string value or non-integer text all give 1. The step builders use it
        /// to size the mpi launches.
        /// </summary>
        public int GetNumberOfSubdomains()
        {
            if (TryGetFileContainer(
                new Address(TopFolder.system, "decomposeParDict"),
                out var decomposeFC,
                out _,
                false) &&
                decomposeFC.Foamonary.TryGetValue("numberOfSubdomains", out object rawValue) &&
                rawValue is string value &&
                int.TryParse(value, out int numberOfSubdomains))
            {
                return numberOfSubdomains;
            }

            return 1;
        }

        /// <summary>
        /// Strict counterpart: throws when the file or the key is missing or the value is not a
        /// string, and int.Parse throws on text such as 4.0.
        /// </summary>
        public int RequireNumberOfSubdomains()
        {
            if (!TryGetFileContainer(
                new Address(TopFolder.system, "decomposeParDict"),
                out var decomposeFC,
                out _,
                false))
            {
                throw new Exception("File decomposeParDict was not found in the case");
            }

            if (!decomposeFC.Foamonary.TryGetValue("numberOfSubdomains", out object rawValue) ||
                rawValue is not string value)
            {
                throw new Exception("numberOfSubdomains value was not found in decomposeParDict");
            }

            return int.Parse(value);
        }

        /// <summary>
        /// Adaptive OpenFOAM preprocessing steps for .airPlus mesh build.
        /// </summary>
        public IReadOnlyList<OpenFoamStep> GetMeshingSteps(
            bool parallel,
            bool includeTerrainExtraction = true,
            string mpiLauncher = "mpirun")
        {
            // index counts the steps actually added, so step numbers stay consecutive when
            // optional steps are skipped while the numeric prefixes in step names stay fixed, e.g.
            // without terrain or vegetation 05_restoreBaseMesh is step 5.
            var steps = new List<OpenFoamStep>();
            int index = 1;

            // The first step clears stale time and processor folders before blockMesh; the cleanup
            // command ends with true so its exit status is success. For example 0.5 and 100 are
            // removed while 0 and 1_old stay.
            steps.Add(new OpenFoamStep(index++, "01_blockMesh", "01_blockMesh.txt", new List<string>
            {
                StaleResultsCleanupCommand,
                "blockMesh 2>&1 | tee 01_blockMesh.txt"
            }));

            steps.Add(new OpenFoamStep(index++, "02_surfaceFeatures", "02_surfaceFeatures.txt", new List<string>
            {
                "surfaceFeatures 2>&1 | tee 02_surfaceFeatures.txt"
            }));

            int numberOfSubdomains = GetNumberOfSubdomains();
            string buildingsRegion = BuildingRegion.Name;
            // The air step backs up the blockMesh mesh as polyMesh.bckp, runs snappyHexMesh on a
            // copy of snappyHexMeshDict.air and moves the result to constant/air, leaving no
            // constant/polyMesh. The parallel form decomposes, runs under the mpi launcher with
            // the lenient subdomain count, reconstructs only the latest mesh and removes the
            // processor folders.
            List<string> airSnappyCommands = !parallel
                ? new List<string>
                {
                    "cp -r constant/polyMesh constant/polyMesh.bckp",
                    "cp system/snappyHexMeshDict.air system/snappyHexMeshDict",
                    "snappyHexMesh -overwrite 2>&1 | tee 03_snappyHexMesh_air.txt",
                    "rm -rf constant/air/polyMesh",
                    "mv constant/polyMesh constant/air/"
                }
                : new List<string>
                {
                    "cp -r constant/polyMesh constant/polyMesh.bckp",
                    "cp system/snappyHexMeshDict.air system/snappyHexMeshDict",
                    "decomposePar -copyZero -force 2>&1 | tee 03_snappyHexMesh_air.txt",
                    $"{SimpleWindSteps.Mpi(mpiLauncher, numberOfSubdomains)} snappyHexMesh -overwrite -parallel 2>&1 | tee -a 03_snappyHexMesh_air.txt",
                    "reconstructPar -constant -latestTime -noFields 2>&1 | tee -a 03_snappyHexMesh_air.txt",
                    "rm -rf ./processor*",
                    "rm -rf constant/air/polyMesh",
                    "mv constant/polyMesh constant/air/"
                };
            steps.Add(new OpenFoamStep(index++, "03_snappyHexMesh_air", "03_snappyHexMesh_air.txt", airSnappyCommands));

            steps.Add(new OpenFoamStep(index++, "04_changeDictionary_air", "04_changeDictionary_air.txt", new List<string>
            {
                "changeDictionary -region air 2>&1 | tee 04_changeDictionary_air.txt"
            }));

            // Terrain extraction reuses the air mesh: mapped patch types in its boundary become
            // wall, foamToSurface writes constant/triSurface/terrain.obj, and the step waits for
            // that file, which FinalizeTerrainExtraction then reduces to one patch.
            if (includeTerrainExtraction && TerrainRegion != null)
            {
                steps.Add(new OpenFoamStep(index++, "04b_extractTerrainFromAir", "04b_extractTerrainFromAir.txt", new List<string>
                {
                    "cp -r constant/air/polyMesh constant/polyMesh",
                    @"sed -i -E 's/type[[:space:]]+[A-Za-z]*[Mm]apped[A-Za-z]*;/type wall;/' constant/polyMesh/boundary",
                    "foamToSurface constant/triSurface/terrain.obj 2>&1 | tee 04b_extractTerrainFromAir.txt",
                    "rm -rf constant/polyMesh"
                }, waitForSuccess: true, expectedOutputFile: "terrain.obj"));
            }

            // The vegetation mesh restarts from polyMesh.bckp, since the air mesh has been moved
            // away, and ends in its region folder; the changeDictionary step then replaces
            // 0/vegetation from 0/vegetation.bckp and deletes the backup mesh.
            if (VegetationRegion != null)
            {
                string vegetationRegion = VegetationRegion.Name;
                List<string> vegSnappyCommands = !parallel
                    ? new List<string>
                    {
                        "cp -r constant/polyMesh.bckp constant/polyMesh",
                        "cp system/snappyHexMeshDict.veg system/snappyHexMeshDict",
                        "snappyHexMesh -overwrite 2>&1 | tee 05_snappyHexMesh_veg.txt",
                        $"rm -rf constant/{vegetationRegion}/polyMesh",
                        $"mv constant/polyMesh constant/{vegetationRegion}/"
                    }
                    : new List<string>
                    {
                        "cp -r constant/polyMesh.bckp constant/polyMesh",
                        "cp system/snappyHexMeshDict.veg system/snappyHexMeshDict",
                        "decomposePar -copyZero -force 2>&1 | tee 05_snappyHexMesh_veg.txt",
                        $"{SimpleWindSteps.Mpi(mpiLauncher, numberOfSubdomains)} snappyHexMesh -overwrite -parallel 2>&1 | tee -a 05_snappyHexMesh_veg.txt",
                        "reconstructPar -constant -latestTime -noFields 2>&1 | tee -a 05_snappyHexMesh_veg.txt",
                        "rm -rf ./processor*",
                        $"rm -rf constant/{vegetationRegion}/polyMesh",
                        $"mv constant/polyMesh constant/{vegetationRegion}/"
                    };
                steps.Add(new OpenFoamStep(index++, "05_snappyHexMesh_veg", "05_snappyHexMesh_veg.txt", vegSnappyCommands));

                steps.Add(new OpenFoamStep(index++, "06_createPatch_veg", "06_createPatch_veg.txt", new List<string>
                {
                    "createPatch -region vegetation -overwrite 2>&1 | tee 06_createPatch_veg.txt"
                }));

                steps.Add(new OpenFoamStep(index++, "07_changeDictionary_veg", "07_changeDictionary_veg.txt", new List<string>
                {
                    "changeDictionary -region vegetation 2>&1 | tee 07_changeDictionary_veg.txt",
                    "rm -rf 0/vegetation",
                    "cp -r 0/vegetation.bckp 0/vegetation",
                    "rm -rf constant/polyMesh.bckp"
                }));
            }
            else
            {
                // Without vegetation the backup mesh is copied back to constant/polyMesh for the
                // building extrusion, and polyMesh.bckp itself stays.
                steps.Add(new OpenFoamStep(index++, "05_restoreBaseMesh", "05_restoreBaseMesh.txt", new List<string>
                {
                    "cp -r constant/polyMesh.bckp constant/polyMesh 2>&1 | tee 05_restoreBaseMesh.txt"
                }));
            }

            // Buildings are extruded in two layers with dictionaries copied from system/<building
            // region>; after the second layer the addedCells sets are renamed to
            // addedCells_layer2.
            steps.Add(new OpenFoamStep(index++, $"08a_extrudeMesh_{buildingsRegion}", $"08a_extrudeMesh_{buildingsRegion}.txt", new List<string>
            {
                "rm -rf system/extrudeMeshDict",
                $"cp system/{buildingsRegion}/extrudeMeshDict_buildings_layer1 system/extrudeMeshDict",
                $"extrudeMesh 2>&1 | tee 08a_extrudeMesh_{buildingsRegion}.txt"
            }));

            steps.Add(new OpenFoamStep(index++, $"08b_extrudeMesh_{buildingsRegion}", $"08b_extrudeMesh_{buildingsRegion}.txt", new List<string>
            {
                $"cp system/{buildingsRegion}/extrudeMeshDict_buildings_layer2 system/extrudeMeshDict",
                $"extrudeMesh 2>&1 | tee 08b_extrudeMesh_{buildingsRegion}.txt",
                "mv constant/polyMesh/sets/addedCells* constant/polyMesh/sets/addedCells_layer2"
            }));

            // The extruded mesh is moved into constant/<building region> before createPatch, then
            // changeDictionary and topoSet run on that region.
            steps.Add(new OpenFoamStep(index++, $"09_createPatch_{buildingsRegion}", $"09_createPatch_{buildingsRegion}.txt", new List<string>
            {
                $"rm -rf constant/{buildingsRegion}/polyMesh",
                $"mv constant/polyMesh constant/{buildingsRegion}",
                $"createPatch -region {buildingsRegion}  -overwrite 2>&1 | tee 09_createPatch_{buildingsRegion}.txt"
            }));

            steps.Add(new OpenFoamStep(index++, $"10_changeDictionary_{buildingsRegion}", $"10_changeDictionary_{buildingsRegion}.txt", new List<string>
            {
                $"changeDictionary -region {buildingsRegion} 2>&1 | tee 10_changeDictionary_{buildingsRegion}.txt"
            }));

            steps.Add(new OpenFoamStep(index++, $"11_topoSet_{buildingsRegion}", $"11_topoSet_{buildingsRegion}.txt", new List<string>
            {
                $"topoSet -region {buildingsRegion} 2>&1 | tee 11_topoSet_{buildingsRegion}.txt"
            }));

            // Terrain repeats the building sequence with its terrain_layer1 and terrain_layer2
            // dictionaries and its own region folder.
            if (TerrainRegion != null)
            {
                string terrainRegion = TerrainRegion.Name;
                steps.Add(new OpenFoamStep(index++, $"12_extrudeMesh_{terrainRegion}_layer1", $"12_extrudeMesh_{terrainRegion}_layer1.txt", new List<string>
                {
                    $"cp system/{terrainRegion}/extrudeMeshDict_terrain_layer1 system/extrudeMeshDict",
                    $"extrudeMesh 2>&1 | tee 12_extrudeMesh_{terrainRegion}_layer1.txt"
                }));

                steps.Add(new OpenFoamStep(index++, $"13_extrudeMesh_{terrainRegion}_layer2", $"13_extrudeMesh_{terrainRegion}_layer2.txt", new List<string>
                {
                    $"cp system/{terrainRegion}/extrudeMeshDict_terrain_layer2 system/extrudeMeshDict",
                    $"extrudeMesh 2>&1 | tee 13_extrudeMesh_{terrainRegion}_layer2.txt",
                    "mv constant/polyMesh/sets/addedCells* constant/polyMesh/sets/addedCells_layer2"
                }));

                steps.Add(new OpenFoamStep(index++, $"14_createPatch_{terrainRegion}", $"14_createPatch_{terrainRegion}.txt", new List<string>
                {
                    $"rm -rf constant/{terrainRegion}/polyMesh",
                    $"mv constant/polyMesh constant/{terrainRegion}",
                    $"createPatch -region {terrainRegion} -overwrite 2>&1 | tee 14_createPatch_{terrainRegion}.txt"
                }));

                steps.Add(new OpenFoamStep(index++, $"15_changeDictionary_{terrainRegion}", $"15_changeDictionary_{terrainRegion}.txt", new List<string>
                {
                    $"changeDictionary -region {terrainRegion} 2>&1 | tee 15_changeDictionary_{terrainRegion}.txt"
                }));

                steps.Add(new OpenFoamStep(index++, $"16_topoSet_{terrainRegion}", $"16_topoSet_{terrainRegion}.txt", new List<string>
                {
                    $"topoSet -region {terrainRegion} 2>&1 | tee 16_topoSet_{terrainRegion}.txt"
                }));
            }

            // With vegetation, the air region gets topoSet, then LAD copied from 0/air.bckp, then
            // setFields.
            if (VegetationRegion != null)
            {
                steps.Add(new OpenFoamStep(index++, "16_topoSet_air", "16_topoSet_air.txt", new List<string>
                {
                    "topoSet -region air 2>&1 | tee 16_topoSet_air.txt"
                }));

                steps.Add(new OpenFoamStep(index++, "17_setFields_air", "17_setFields_air.txt", new List<string>
                {
                    "cp 0/air.bckp/LAD 0/air/.",
                    "setFields -region air 2>&1 | tee 17_setFields_air.txt"
                }));
            }

            return steps;
        }

        /// <summary>
        /// Adaptive OpenFOAM run steps for .airPlus simulation.
        /// </summary>
        public IReadOnlyList<OpenFoamStep> GetSimulationSteps(
            bool parallel,
            bool includeReconstruct = false,
            string mpiLauncher = "mpirun")
        {
            var steps = new List<OpenFoamStep>();
            int index = 1;
            int numberOfSubdomains = GetNumberOfSubdomains();
            // Agglomeration, view factors and solar ray tracing run on the vegetation region when
            // present, otherwise on air; calcLAI runs on air and only when vegetation exists.
            string microclimateRegion = VegetationRegion?.Name ?? AirRegion.Name;

            if (parallel)
            {
                // Remove stale solution-time folders from a prior run BEFORE
                // decomposePar. Only purely numeric, non-zero directory names
                // without air results are removed; 0 and backup folders stay.
                steps.Add(new OpenFoamStep(index++, "18_decomposePar", "18_decomposePar.txt", new List<string>
                {
                    "for d in [0-9]*; do [ -d \"$d\" ] || continue; case \"$d\" in 0|*[!0-9.]*) ;; *) [ -e \"$d/air/T\" ] || rm -rf \"$d\";; esac; done; true",
                    "decomposePar -allRegions -force 2>&1 | tee 18_decomposePar.txt"
                }));

                // Every precomputation runs under the mpi launcher with the lenient subdomain
                // count, which has to match the decomposition written by decomposePar.
                steps.Add(new OpenFoamStep(index++, "19_faceAgglomerateLog", "19_faceAgglomerateLog.txt", new List<string>
                {
                    $"{SimpleWindSteps.Mpi(mpiLauncher, numberOfSubdomains)} faceAgglomerate -region {microclimateRegion} -parallel 2>&1 | tee 19_faceAgglomerateLog.txt"
                }));

                if (VegetationRegion != null)
                {
                    steps.Add(new OpenFoamStep(index++, "20_calcLAILog", "20_calcLAILog.txt", new List<string>
                    {
                        $"{SimpleWindSteps.Mpi(mpiLauncher, numberOfSubdomains)} calcLAI -region air -parallel 2>&1 | tee 20_calcLAILog.txt"
                    }));
                }

                steps.Add(new OpenFoamStep(index++, "21_viewFactorsGenLog", "21_viewFactorsGenLog.txt", new List<string>
                {
                    $"{SimpleWindSteps.Mpi(mpiLauncher, numberOfSubdomains)} viewFactorsGen -region {microclimateRegion} -parallel 2>&1 | tee 21_viewFactorsGenLog.txt"
                }));

                steps.Add(new OpenFoamStep(index++, "22_solarRayTracingGenLog", "22_solarRayTracingGenLog.txt", new List<string>
                {
                    $"{SimpleWindSteps.Mpi(mpiLauncher, numberOfSubdomains)} solarRayTracingGen -region {microclimateRegion} -parallel 2>&1 | tee 22_solarRayTracingGenLog.txt"
                }));

                // Before the solver, each constant/<region> file missing from a processor folder
                // is copied in. In every polyMesh/boundary file old transformType and
                // matchTolerance lines are deleted and, after each type line containing mapped,
                // matchTolerance 0.1 followed by transformType none is inserted; method nearest
                // and sampleMode nearestPatchFace lines are deleted. Each loop ends with true so
                // the step's exit status is success.
                steps.Add(new OpenFoamStep(index++, "23_urbanMicroClimateFoamLog", "23_urbanMicroClimateFoamLog.txt", new List<string>
                {
                    "for p in processor*; do for d in constant/*/; do mkdir -p \"$p/$d\"; for f in \"$d\"*; do if [ -f \"$f\" ]; then bn=$(basename \"$f\"); [ -e \"$p/$d$bn\" ] || cp \"$f\" \"$p/$d$bn\"; fi; done; done; done; true",
                    "for f in $(find . -path \"*polyMesh/boundary\"); do sed -i -e '/transformType/d' -e '/matchTolerance/d' \"$f\"; sed -i '/type[[:space:]].*mapped.*;/a\\        transformType   none;' \"$f\"; sed -i '/type[[:space:]].*mapped.*;/a\\        matchTolerance  0.1;' \"$f\"; done; true",
                    "for f in $(find . -path \"*polyMesh/boundary\"); do sed -i -e '/method[[:space:]]*nearest;/d' -e '/sampleMode[[:space:]]*nearestPatchFace;/d' \"$f\"; done; true",
                    $"{SimpleWindSteps.Mpi(mpiLauncher, numberOfSubdomains)} urbanMicroclimateFoam -parallel 2>&1 | tee 23_urbanMicroClimateFoamLog.txt"
                }));

                // reconstructPar is added only on request and keeps its 20_ name prefix whatever
                // its step number.
                if (includeReconstruct)
                {
                    steps.Add(new OpenFoamStep(index++, "20_reconstructParLog", "20_reconstructParLog.txt", new List<string>
                    {
                        "reconstructPar -allRegions | tee 20_reconstructParLog.txt"
                    }));
                }
            }
            else
            {
                // Serial runs have no decomposition and no tolerance rewrite of the boundary
                // files; the time-folder cleanup sits in the solver step instead.
                steps.Add(new OpenFoamStep(index++, "17_faceAgglomerateLog", "17_faceAgglomerateLog.txt", new List<string>
                {
                    $"faceAgglomerate -region {microclimateRegion} 2>&1 | tee 17_faceAgglomerateLog.txt"
                }));

                if (VegetationRegion != null)
                {
                    steps.Add(new OpenFoamStep(index++, "18_calcLAIGenLog", "18_calcLAIGenLog.txt", new List<string>
                    {
                        "calcLAI -region air 2>&1 | tee 18_calcLAIGenLog.txt"
                    }));
                }

                steps.Add(new OpenFoamStep(index++, "19_viewFactorsGenGenLog", "19_viewFactorsGenGenLog.txt", new List<string>
                {
                    $"viewFactorsGen -region {microclimateRegion} 2>&1 | tee 19_viewFactorsGenGenLog.txt"
                }));

                steps.Add(new OpenFoamStep(index++, "20_solarRayTracingGenLog", "20_solarRayTracingGenLog.txt", new List<string>
                {
                    $"solarRayTracingGen -region {microclimateRegion} 2>&1 | tee 20_solarRayTracingGenLog.txt"
                }));

                // Numeric time folders other than 0 are removed only when they lack air/T, so
                // folders that already hold air results stay.
                steps.Add(new OpenFoamStep(index++, "21_urbanMicroclimateFoam", "21_urbanMicroclimateFoam.txt", new List<string>
                {
                    "for d in [0-9]*; do [ -d \"$d\" ] || continue; case \"$d\" in 0|*[!0-9.]*) ;; *) [ -e \"$d/air/T\" ] || rm -rf \"$d\";; esac; done; true",
                    "for f in $(find . -path \"*polyMesh/boundary\"); do sed -i -e '/method[[:space:]]*nearest;/d' -e '/sampleMode[[:space:]]*nearestPatchFace;/d' \"$f\"; done; true",
                    "urbanMicroclimateFoam 2>&1 | tee 21_urbanMicroclimateFoam.txt"
                }));
            }

            return steps;
        }

        /// <summary>
        /// Reduces the foamToSurface OBJ to the faces of one patch, written to
        /// constant/triSurface/terrain.obj, and throws FileNotFoundException when the input is
        /// missing.
        /// </summary>
        public void FinalizeTerrainExtraction(string totalMeshName = "terrain.obj", string patchName = "terrain")
        {
            // Both arguments pass through the Util validators before they are joined into paths or
            // matched as a group name.
            Util.ValidatePath(totalMeshName);
            Util.ValidateIdentifier(patchName);

            string triSurfacePath = Path.Combine(CaseDir, "constant", "triSurface");
            string foamToSurfaceMesh = Path.Combine(triSurfacePath, totalMeshName);
            string terrainMesh = Path.Combine(triSurfacePath, "terrain.obj");

            if (!File.Exists(foamToSurfaceMesh))
            {
                throw new FileNotFoundException(
                    $"Terrain extraction mesh not found at '{foamToSurfaceMesh}'. The foamToSurface step that writes it did not run or did not complete — check the engine (is Docker/WSL/blueCFD actually running?) and the step logs (00*_*.txt) in the case folder before suspecting the case itself.");
            }

            // Extract the full surface and keep only the faces of the requested patch as pure OBJ geometry

            ExtractPatch(foamToSurfaceMesh, triSurfacePath, patchName);

            //Removing file after process

            if (!Path.GetFullPath(foamToSurfaceMesh).Equals(Path.GetFullPath(terrainMesh), StringComparison.OrdinalIgnoreCase) && File.Exists(foamToSurfaceMesh))
            {
                // The input is deleted only when it is a different file from terrain.obj; with the
                // default name the output has already replaced it in place.
                File.Delete(foamToSurfaceMesh);
            }
        }

        /// <summary>
        /// All input lines are read and filtered before WritePatchFile opens its writer, so input
        /// and output may be the same file. Every v line is kept so face indices still refer to the
        /// original numbering, and a face is kept when the latest g or o line named the target
        /// patch, compared in any letter case.
        /// </summary>
        private static void ExtractPatch(string inputPath, string outputDir, string targetPatchName)
        {
            var lines = File.ReadLines(inputPath);
            var globalVertices = new List<string>();
            var faceLines = new List<string>();

            string currentGroup = string.Empty;

            foreach (var line in lines)
            {
                string trimmed = line.Trim();

                if (trimmed.StartsWith("v "))
                {
                    // Store all global vertices first so face indices remain valid.
                    globalVertices.Add(line);
                }
                else if (trimmed.StartsWith("g ") || trimmed.StartsWith("o "))
                {
                    string[] parts = trimmed.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // The name is the second token with surrounding quotes removed; a g or o line
                    // without a name, like faces before any group line, gives an empty group, so
                    // those faces are dropped for a named target.
                    currentGroup = parts.Length > 1 ? parts[1].Trim('"') : string.Empty;
                }
                else if (trimmed.StartsWith("f ") && string.Equals(currentGroup, targetPatchName, StringComparison.OrdinalIgnoreCase))
                {
                    faceLines.Add(trimmed);
                }
            }

            // Output always goes to terrain.obj in the output folder, whatever the input file is
            // called.
            WritePatchFile(Path.Combine(outputDir, "terrain.obj"), globalVertices, faceLines);
        }

        /// <summary>
        /// Renumbers vertices compactly in order of first use and writes only those vertices
        /// followed by the rewritten faces; groups, normals and all other lines are not written.
        /// Example: faces f 10 12 11 and f 12 13 10 map 10 to 1, 12 to 2, 11 to 3 and 13 to 4,
        /// giving f 1 2 3 and f 2 4 1 with vertices 10, 12, 11, 13 written in that order.
        /// </summary>
        private static void WritePatchFile(string fullPath, List<string> globalVertices, List<string> faceLines)
        {
            var usedMap = new Dictionary<int, int>();
            var localVertices = new List<string>();
            var localFaces = new List<string>();
            int nextIndex = 1;

            foreach (var line in faceLines)
            {
                string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var newLine = new StringBuilder("f");

                for (int i = 1; i < parts.Length; i++)
                {
                    // Only the vertex part before the first slash is renumbered; texture and
                    // normal indices after it are copied unchanged, and a token whose vertex part
                    // is not an integer is left out of the face.
                    string[] components = parts[i].Split('/');

                    if (int.TryParse(components[0], out int vi))
                    {
                        if (!usedMap.TryGetValue(vi, out int newIndex))
                        {
                            newIndex = nextIndex++;
                            usedMap[vi] = newIndex;
                            // OBJ indices are 1-based, hence vi - 1 into the stored vertex lines.
                            localVertices.Add(globalVertices[vi - 1]);
                        }

                        components[0] = newIndex.ToString();
                        newLine.Append(" " + string.Join("/", components));
                    }
                }

                localFaces.Add(newLine.ToString());
            }

            // The writer overwrites any existing file at the path and is closed when the method
            // returns.
            using var writer = new StreamWriter(fullPath);

            foreach (var v in localVertices)
                writer.WriteLine(v);

            foreach (var f in localFaces)
                writer.WriteLine(f);
        }

    }
}
