/*
 * Sets up the solid terrain under the domain. The constructor writes the two layer thicknesses
 * into the two terrain extrudeMeshDict files. ProcessEntries needs an OutdoorPlusCaseCore. It
 * replaces Mesh with a subdivided bottom face of the domain and appends four topoSet actions,
 * which select a rotated box reaching down through both layers. The layer2 cells are removed from
 * that set, and the remaining and removed cells are turned into the terrain_layer1 and
 * terrain_layer2 zones.
 */
using System.Globalization;

namespace MetaFOAM;

public class TerrainRegion : Region
{
   public STLMesh Mesh { get; set; }
   /// <summary>
   /// Both constructors overwrite the -1 initial values.
   /// </summary>
   public double Thickness01 { get; } = -1;
   public double Thickness02 { get; } = -1;
   public TerrainRegion(Setting setting, double thickness01, double thickness02) : base("terrain", "solid", setting)
   {
      Thickness01 = thickness01;
      Thickness02 = thickness02;
      
      this.Setting.AddEntry(new (
         new(TopFolder.system, Name, "extrudeMeshDict_terrain_layer1"),
         new EntryKey("linearNormalCoeffs", "thickness"),
         thickness01.ToString(CultureInfo.InvariantCulture),
         false
      ));
      
      this.Setting.AddEntry(new (
         new(TopFolder.system, Name, "extrudeMeshDict_terrain_layer2"),
         new EntryKey("linearNormalCoeffs", "thickness"),
         thickness02.ToString(CultureInfo.InvariantCulture),
         false
      ));
   }

   public TerrainRegion(TerrainRegion toCopy) : base(toCopy)
   {
      Thickness01 = toCopy.Thickness01;
      Thickness02 = toCopy.Thickness02;
      // Mesh stays null until ProcessEntries runs, so a region copied before then is left without
      // a mesh.
      if (toCopy.Mesh != null)
      {
         Mesh = new STLMesh(toCopy.Mesh);
      }
   }

   public override void ProcessEntries(Case @case)
   {
      //Setup of solid domain
      OutdoorPlusCaseCore baseCase = (OutdoorPlusCaseCore)@case;
      // The cast throws InvalidCastException if the case is not an OutdoorPlusCaseCore.
      Vec3[] corners = baseCase.Domain.GetCorners();
      Vec3 origin = corners[0];
      Vec3 iEdge = corners[1] - origin;
      Vec3 jEdge = corners[3] - origin;
      // Each call replaces Mesh with a new bottom-face mesh of the domain, built from quads of
      // size about 10.
      Mesh = MeshPrimitives.SubdividedBottomFace(baseCase.Domain,10);
      
      Foamonary topoSetDict_action_1_source_info = new();
      // The origin is lowered by both thicknesses; a domain corner at z 0 with thicknesses 2 and 3
      // gives z -5, the base of both layers.
      topoSetDict_action_1_source_info.AddValue("origin", FormattableString.Invariant($"({origin.X} {origin.Y} {origin.Z - Thickness01 - Thickness02})"));
      topoSetDict_action_1_source_info.AddValue("i", FormattableString.Invariant($"({iEdge.X} {iEdge.Y} {iEdge.Z})"));
      topoSetDict_action_1_source_info.AddValue("j", FormattableString.Invariant($"({jEdge.X} {jEdge.Y} {jEdge.Z})"));
      // k has length Domain.Z.Max measured from the lowered origin, so with Z.Max 100 and an
      // origin at z -5 the box reaches z 95.
      topoSetDict_action_1_source_info.AddValue("k", FormattableString.Invariant($"(0 0 {baseCase.Domain.Z.Max})"));

      Foamonary topoSetDict_action_1 = new();
      topoSetDict_action_1.AddValue("name", "terrain_layer1");
      topoSetDict_action_1.AddValue("type", "cellSet");
      topoSetDict_action_1.AddValue("action", "new");
      topoSetDict_action_1.AddValue("source", "rotatedBoxToCell");
      topoSetDict_action_1.AddFoamanary("sourceInfo", topoSetDict_action_1_source_info);
      // Remove the layer-2 cells from the layer-1 set
      Foamonary topoSetDict_action_2 = new();
      topoSetDict_action_2.AddValue("name", "terrain_layer1");
      topoSetDict_action_2.AddValue("type", "cellSet");
      topoSetDict_action_2.AddValue("action", "delete");
      topoSetDict_action_2.AddValue("source", "cellToCell");

      Foamonary topoSetDict_action_2_source_info = new();
      topoSetDict_action_2_source_info.AddValue("set", "addedCells_layer2");
      topoSetDict_action_2.AddFoamanary("sourceInfo", topoSetDict_action_2_source_info);
      // Turn the layer-1 set into a cell zone
      Foamonary topoSetDict_action_3 = new();
      topoSetDict_action_3.AddValue("name", "terrain_layer1");
      topoSetDict_action_3.AddValue("type", "cellZoneSet");
      topoSetDict_action_3.AddValue("action", "new");
      topoSetDict_action_3.AddValue("source", "setToCellZone");

      Foamonary topoSetDict_action_3_source_info = new();
      topoSetDict_action_3_source_info.AddValue("set", "terrain_layer1");
      topoSetDict_action_3.AddFoamanary("sourceInfo", topoSetDict_action_3_source_info);

      Foamonary topoSetDict_action_4 = new();
      topoSetDict_action_4.AddValue("name", "terrain_layer2");
      topoSetDict_action_4.AddValue("type", "cellZoneSet");
      topoSetDict_action_4.AddValue("action", "new");
      topoSetDict_action_4.AddValue("source", "setToCellZone");

      Foamonary topoSetDict_action_4_source_info = new();
      topoSetDict_action_4_source_info.AddValue("set", "addedCells_layer2");
      topoSetDict_action_4.AddFoamanary("sourceInfo", topoSetDict_action_4_source_info);
      
      
      // Passing true appends to the actions list, so select, delete, zone layer1 and zone layer2
      // run in this order.
      Entry entry_topoSetDict_action_1 = new (new(TopFolder.system, Name, "topoSetDict"), new EntryKey("actions"), topoSetDict_action_1, true);
      Entry entry_topoSetDict_action_2 = new (new(TopFolder.system, Name, "topoSetDict"), new EntryKey("actions"), topoSetDict_action_2, true);
      Entry entry_topoSetDict_action_3 = new (new(TopFolder.system, Name, "topoSetDict"), new EntryKey("actions"), topoSetDict_action_3, true);
      Entry entry_topoSetDict_action_4 = new (new(TopFolder.system, Name, "topoSetDict"), new EntryKey("actions"), topoSetDict_action_4, true);


      this.Setting.AddEntry(entry_topoSetDict_action_1);
      this.Setting.AddEntry(entry_topoSetDict_action_2);
      this.Setting.AddEntry(entry_topoSetDict_action_3);
      this.Setting.AddEntry(entry_topoSetDict_action_4);
   }

   public override string GetRegionDirectoryPath()
   {
      return "Sample_campus_terrain_01/terrain";
   }
}
