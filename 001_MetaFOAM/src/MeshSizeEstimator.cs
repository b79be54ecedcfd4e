/*
 * Adds up the background cells, volume / size³ for each refined volume, and three times area /
 * size² for each refined surface. The sum is then multiplied by the calibration factor and rounded
 * to a whole cell count.
 */
using System;
using System.Collections.Generic;

namespace MetaFOAM;

/// <summary>
/// Predicts roughly how many cells a generated mesh will end up with, before the mesher is
/// run, from the background cell count and the sizes of the refined volumes and surfaces.
/// </summary>
public static class MeshSizeEstimator
{
   /// <summary>
   /// Cells counted per (area / cellSize^2) of a refined surface.
   /// </summary>
   public const double SurfaceShellCells = 3;

   /// <summary>
   /// Factor applied to the summed contributions to give the final estimate.
   /// </summary>
   public const double CalibrationFactor = 2.0;

   /// <summary>
   /// A volume that the mesher refines, together with the cell size used inside it.
   /// </summary>
   public readonly record struct RefinedVolume(double Volume, double CellSize);

   /// <summary>
   /// A surface that the mesher refines close to, together with the cell size used there.
   /// </summary>
   public readonly record struct RefinedSurface(double Area, double CellSize);

   /// <summary>
   /// Estimates the final cell count from the background cell count plus the per-region size
   /// contributions.
   /// </summary>
   /// <param name="backgroundCells">The background block's own cell count (nx * ny * nz).</param>
   /// <param name="volumes">Refined volumes, each counted as volume / cellSize^3 cells.</param>
   /// <param name="surfaces">Refined surfaces, each counted as <see cref="SurfaceShellCells"/>
   /// times area / cellSize^2 cells.</param>
   public static long Estimate(
      long backgroundCells,
      IEnumerable<RefinedVolume>? volumes = null,
      IEnumerable<RefinedSurface>? surfaces = null)
   {
      // A negative background count is clamped to zero.
      double total = Math.Max(0L, backgroundCells);

      if (volumes is not null)
      {
         foreach ((double volume, double cellSize) in volumes)
         {
            // The negated test also skips NaN values, along with zero and negative ones.
            if (!(volume > 0 && cellSize > 0))
            {
               continue;
            }

            // For example, a volume of 1000 at cell size 2 adds 1000 / 8 = 125 cells.
            total += volume / (cellSize * cellSize * cellSize);
         }
      }

      if (surfaces is not null)
      {
         foreach ((double area, double cellSize) in surfaces)
         {
            if (!(area > 0 && cellSize > 0))
            {
               continue;
            }

            // For example, an area of 200 at cell size 2 adds 3 × 200 / 4 = 150 cells.
            total += SurfaceShellCells * area / (cellSize * cellSize);
         }
      }

      // Continuing the examples: (1000 + 125 + 150) × 2 = 2550, where 1000 is the background
      // count.
      return (long)Math.Round(total * CalibrationFactor);
   }
}
