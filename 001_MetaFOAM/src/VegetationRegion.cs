/*
 * Registers the vegetation STL mesh at construction and wires its name into the setting. It adds
 * the zone and LAD value to the air setFieldsDict, the patch list to its own createPatchDict, and
 * the first two actions to the air topoSetDict. It also adds the mesh as geometry to both
 * snappyHexMesh dicts. ProcessEntries adds nothing, so all setup happens in the constructor.
 */
using System.Globalization;

namespace MetaFOAM;

public class VegetationRegion : Region
{
   public VegetationRegion(Setting setting, STLMesh mesh, double LAD) : base("vegetation", "vegetation", setting)
   {
      AddFileContainer(new MeshContainer(new(TopFolder.constant, ["triSurface"], Name), mesh));
      Mesh = mesh;
      // Tell setFields about the tree-bearing cells.
      this.Setting.AddEntry(new(
         new(TopFolder.system,"air","setFieldsDict"),
         new EntryKey("regions", "zoneToCell", "zone"),
         Name,
         addtoLast: false
      ));
      
      Foamist fieldValue = new();
      // Invariant culture keeps a decimal point whatever the locale, so 0.5 becomes
      // "volScalarFieldValue LAD 0.5".
      fieldValue.AddValue(string.Format(CultureInfo.InvariantCulture,"volScalarFieldValue LAD {0}", LAD));

      this.Setting.AddEntry(new(
         new(TopFolder.system, "air", "setFieldsDict"),
         new EntryKey("regions", "zoneToCell", "fieldValues"),
         fieldValue,
         addtoLast: false
      ));
      
      this.Setting.AddEntry(new(
         new(TopFolder.system,Name,"createPatchDict"),
         new EntryKey("patches", "0", "patches"),
         "(" + Name + ")",
         addtoLast: false
      ));
      
      // These keys address actions 0 and 1 by position. Action 0 takes the region name, and action
      // 1 uses that same name for both its set and its own name.
      this.Setting.AddEntry(new(
         new(TopFolder.system,"air","topoSetDict"),
         new EntryKey("actions", "0", "name"),
         Name,
         addtoLast: false
      ));
      this.Setting.AddEntry(new(
         new(TopFolder.system, "air", "topoSetDict"),
         new EntryKey("actions", "0", "sourceInfo", "file"),
         "\"constant/triSurface/" + Name + ".stl\"",
         false
      ));
      this.Setting.AddEntry(new(
         new(TopFolder.system,"air","topoSetDict"),
         new EntryKey("actions", "1", "sourceInfo", "set"),
         Name,
         addtoLast: false
      ));
      this.Setting.AddEntry(new(
         new(TopFolder.system,"air","topoSetDict"),
         new EntryKey("actions", "1", "name"),
         Name,
         addtoLast: false
      ));
      // Add as Geometry to snappyHexMeshDicts
      Foamonary mesh_foamonary = new();
      mesh_foamonary.AddValue("type", "triSurfaceMesh");
      mesh_foamonary.AddValue("file", "\"" + this.Name + ".stl\"");

      this.Setting.AddEntry(new(
         new(TopFolder.system, "snappyHexMeshDict.air"),
         new EntryKey("geometry", this.Name),
         mesh_foamonary,
         addtoLast: false
      ));
      this.Setting.AddEntry(new(
         new(TopFolder.system, "snappyHexMeshDict.veg"),
         new EntryKey("geometry", this.Name),
         mesh_foamonary,
         addtoLast: false
      ));
   }

   public VegetationRegion(VegetationRegion toCopy) : base(toCopy)
   {
      // The mesh is copied into a new STLMesh.
      Mesh = new STLMesh(toCopy.Mesh);
   }

   public STLMesh Mesh { get; set; }
   public override void ProcessEntries(Case @case)
   {
      //Currently does nothing, but for clarity will remain unchanged, allowing for easier further extension of vegetation
   }

   public override string GetRegionDirectoryPath()
   {
      return "Sample_campus_terrain_01/vegetation";
   }
}
