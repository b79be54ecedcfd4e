/*
 * Sets up one solid building region from its STL mesh. The constructor registers entries that
 * point the room temperature, the extrusion surface and both snappyHexMesh geometry lists at this
 * building's own files. ProcessEntries needs the case to be an OutdoorPlusCaseCore whose air
 * region already holds the wind plane. It fits a wind-aligned box around the mesh, adds the box as
 * a triSurface mesh and appends four topoSet actions that split cells into two layer zones.
 * UpdateBuildTemp copies the controlDict end time into the room-temperature table.
 */
using System;
using System.Linq;

namespace MetaFOAM;

public class BuildingRegion : Region
{
   public BuildingRegion(string name, Setting setting, STLMesh mesh) : base(name, "solid", setting)
   {
      if (mesh.Vertices.Count == 0)
      {
         // The check runs before any entry is added, so a rejected mesh registers nothing for this
         // building.
         throw new Exception("Mesh given has not vertices");
      }
      Mesh = mesh;
      //So that the input temperature is of the proper building.
      this.Setting.AddEntry(new(
         new(TopFolder.Zero, this.Name, "Ts"),
         new EntryKey("boundaryField", "interior", "Tamb"),
         $"\"$FOAM_CASE/0/{this.Name}/T_room.dat\"",
         false
      ));
      // Point extrudeMesh at the building's stl file.
      setting.AddEntry(new Entry(
         new(TopFolder.system, "extrudeMeshDict.build"),
         new EntryKey("surface"),
         $"\"constant/triSurface/{name}.stl.gz\"",
         false
      ));
      // Add as Geometry to snappyHexMeshDicts
      Foamonary mesh_foamonary = new();
      mesh_foamonary.AddValue("type", "triSurfaceMesh");
      mesh_foamonary.AddValue("file", "\"" + this.Name + ".stl\"");

      // The same geometry block is keyed by the building name in both snappyHexMesh dicts.
      this.Setting.AddEntry(new(
         new(TopFolder.system, "snappyHexMeshDict.air"),
         new EntryKey("geometry", this.Name),
         mesh_foamonary,
         false
      ));
      this.Setting.AddEntry(new(
         new(TopFolder.system, "snappyHexMeshDict.veg"),
         new EntryKey("geometry", this.Name),
         mesh_foamonary,
         false
      ));
   }

   public BuildingRegion(BuildingRegion toCopy) : base(toCopy)
   {
      Mesh = new STLMesh(toCopy.Mesh);
   }

   public STLMesh Mesh { get; set; }

   public override void ProcessEntries(Case @case)
   {
      // Generate a box around the building, aligned with the wind, and write it as a mesh of this region.
      OutdoorPlusCaseCore base_case = (OutdoorPlusCaseCore)@case;
      // The cast throws InvalidCastException if the case is not an OutdoorPlusCaseCore.
      WindPlane plane = base_case.AirRegion.OutdoorPlane;
      // Inflated(1, 1, 1) grows the box fitted to the mesh before it is used.
      OrientedBox box = OrientedBox.FromMesh(plane, Mesh).Inflated(1, 1, 1);
      
      Vec3[] corners = box.GetCorners();
      // corners[0] is the origin, and corners[1] and corners[3] give the i and j edge vectors; for
      // example an origin of (0,0,0) with corners[1] at (3,4,0) gives i = (3 4 0).
      Vec3 origin = corners[0];
      Vec3 iEdge = corners[1] - origin;
      Vec3 jEdge = corners[3] - origin;
      STLMesh mesh = box.ToMesh();
      MeshContainer meshContainer = new(new(TopFolder.constant,["triSurface"],Name + "_box"), mesh);

      FileContainers.Add(meshContainer);
      
      Foamonary topoSetDict_action_source_info = new();
      topoSetDict_action_source_info.AddValue("origin", $"({origin.X} {origin.Y} {origin.Z})");
      topoSetDict_action_source_info.AddValue("i", $"({iEdge.X} {iEdge.Y} {iEdge.Z})");
      topoSetDict_action_source_info.AddValue("j", $"({jEdge.X} {jEdge.Y} {jEdge.Z})");
      // k is vertical with length box.Z.Max measured from the origin, so for an origin at z 2 and
      // Z.Max 30 the box reaches z 32.
      topoSetDict_action_source_info.AddValue("k", $"(0 0 {box.Z.Max})");
      
      
      // The order matters: the set is built from the box, the cells in addedCells_layer2 are
      // removed, and only then is layer1 made a zone, so the zone holds the trimmed set.
      Foamonary topoSetDict_action_1 = new();
      topoSetDict_action_1.AddValue("name", "buildings_layer1");
      topoSetDict_action_1.AddValue("type", "cellSet");
      topoSetDict_action_1.AddValue("action", "new");
      topoSetDict_action_1.AddValue("source", "rotatedBoxToCell");
      topoSetDict_action_1.AddFoamanary("sourceInfo", topoSetDict_action_source_info);
      
      Foamonary topoSetDict_action_2 = new();
      topoSetDict_action_2.AddValue("name", "buildings_layer1");
      topoSetDict_action_2.AddValue("type", "cellSet");
      topoSetDict_action_2.AddValue("action", "delete");
      topoSetDict_action_2.AddValue("source", "cellToCell");
      Foamonary topoSetDict_action_2_source_info = new ();
      topoSetDict_action_2_source_info.AddValue("set", "addedCells_layer2");
      topoSetDict_action_2.AddFoamanary("sourceInfo", topoSetDict_action_2_source_info);
      
      Foamonary topoSetDict_action_3 = new();
      topoSetDict_action_3.AddValue("name", "buildings_layer1");
      topoSetDict_action_3.AddValue("type", "cellZoneSet");
      topoSetDict_action_3.AddValue("action", "new");
      topoSetDict_action_3.AddValue("source", "setToCellZone");
      Foamonary topoSetDict_action_3_source_info = new ();
      topoSetDict_action_3_source_info.AddValue("set", "buildings_layer1");
      topoSetDict_action_3.AddFoamanary("sourceInfo", topoSetDict_action_3_source_info);
      
      Foamonary topoSetDict_action_4 = new();
      topoSetDict_action_4.AddValue("name", "buildings_layer2");
      topoSetDict_action_4.AddValue("type", "cellZoneSet");
      topoSetDict_action_4.AddValue("action", "new");
      topoSetDict_action_4.AddValue("source", "setToCellZone");
      Foamonary topoSetDict_action_4_source_info = new ();
      topoSetDict_action_4_source_info.AddValue("set", "addedCells_layer2");
      topoSetDict_action_4.AddFoamanary("sourceInfo", topoSetDict_action_4_source_info);
      
      
  
      // Passing true appends each action to the actions list of this region's topoSetDict, so the
      // four actions keep the order in which they are added below.
      Entry entry_topoSetDict_action_1 = new(new(TopFolder.system, Name, "topoSetDict"), new EntryKey("actions"), topoSetDict_action_1, true);
      Entry entry_topoSetDict_action_2 = new(new(TopFolder.system, Name, "topoSetDict"), new EntryKey("actions"), topoSetDict_action_2, true);
      Entry entry_topoSetDict_action_3 = new(new(TopFolder.system, Name, "topoSetDict"), new EntryKey("actions"), topoSetDict_action_3, true);
      
      Entry entry_topoSetDict_action_4 = new(new(TopFolder.system, Name, "topoSetDict"), new EntryKey("actions"), topoSetDict_action_4, true);


      this.Setting.AddEntry(entry_topoSetDict_action_1);
      this.Setting.AddEntry(entry_topoSetDict_action_2);
      this.Setting.AddEntry(entry_topoSetDict_action_3);
      this.Setting.AddEntry(entry_topoSetDict_action_4);
      

   }

   public void UpdateBuildTemp(Case @case)
   {
      // Nothing happens when controlDict is missing, or when T_room.dat is missing or is not a
      // list.
      if (@case.TryGetFileContainer(new(TopFolder.system, "controlDict"), out FileContainer controlDict, out int _, false))
      {
         string end_time = controlDict.Foamonary.GetValue("endTime")!;
         if (TryGetFileContainer(new(TopFolder.Zero, Name, "T_room.dat"), out FileContainer t_roomContainer, out _, false)
            && t_roomContainer is ListContainer listContainer)
         {
            // Parentheses become spaces and the text is split, so "(0 293)" gives ["0","293"] and
            // Last() takes the final number.
            string[] firstRowTokens
               = listContainer.GetValues().First()
                  .Replace('(', ' ')
                  .Replace(')', ' ')
                  .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Key "1" gets the pair (endTime, last value). Modify is applied to the whole case
            // rather than to this region.
            Entry end_time_building = new(new(TopFolder.Zero, this.Name, "T_room.dat"), new EntryKey("1"), $"({end_time}   {firstRowTokens.Last()})", false);
            end_time_building.Modify(@case);
            return;
         }
      }
   }

   public override string GetRegionDirectoryPath()
   {
      return "Sample_campus_terrain_01/buildings";
   }
}
