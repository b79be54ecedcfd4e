/*
 * Builds the air region: the setting's entries are applied to it first, then the wind direction is
 * read from the flowDir value of the front patch in the zero-time U file and turned into the
 * WindPlane. BuildingRegion.ProcessEntries reads that plane, so this region must exist before
 * buildings are processed.
 */
using System;
using System.Globalization;

namespace MetaFOAM;

public class AirRegion : Region
{
   public WindPlane OutdoorPlane { get; set; }
   public AirRegion(Setting setting) : base("air", "fluid", setting)
   {
      foreach (Entry entry in setting.Entries)
      {
         entry.Modify(this);
      }
      {
         //Load wind direction
         if (!TryGetFileContainer(new(TopFolder.Zero, "air", "U"), out FileContainer u, out _, false))
         {
            throw new Exception("U file not found");
         }
         Foamonary boundaryField = u.Foamonary.GetFoamonary("boundaryField")!;
         Foamonary patch = boundaryField.GetFoamonary("front") ?? throw new Exception("'front' Patch was not found in 'U' file.");
         string value = patch.GetValue("flowDir") ?? throw new Exception("Wind direction 'flowDir' was not found in 'U' file.");
         // Unitized so only the direction matters; for example "(3 4 0)" becomes (0.6, 0.8, 0).
         Vec3 windDirection = ParseVec3(value).Unitized();
         OutdoorPlane = WindPlane.FromWindDirection(windDirection);
      }
   }

   public AirRegion(AirRegion toCopy) : base(toCopy)
   {
      OutdoorPlane = toCopy.OutdoorPlane;
   }

   public override string GetRegionDirectoryPath()
   {
      return "Sample_campus_terrain_01/air";
   }

   public override void ProcessEntries(Case @case)
   {
      
   }
   
   internal static Vec3 ParseVec3(string s)
   {
      // For example "( 1 0 0 )" yields ["1","0","0"]; fewer than three numbers throws
      // IndexOutOfRangeException.
      string[] parts = s.Trim().TrimStart('(').TrimEnd(')').Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
      return new(
         double.Parse(parts[0], CultureInfo.InvariantCulture),
         double.Parse(parts[1], CultureInfo.InvariantCulture),
         double.Parse(parts[2], CultureInfo.InvariantCulture)
      );
   }
}
