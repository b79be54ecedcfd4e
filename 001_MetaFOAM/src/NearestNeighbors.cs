/*
 * Keeps the n points nearest to (px, py) in ascending squared distance, filling bestDist and
 * bestIdx by insertion sort.
 */
namespace MetaFOAM
{
    public static class NearestNeighbors
    {
        public static void ClosestIndicesXY(double[] xs, double[] ys, double px, double py, int n, double[] bestDist, int[] bestIdx)
        {
            int count = 0;
            for (int s = 0; s < xs.Length; s++)
            {
                double dx = xs[s] - px, dy = ys[s] - py;
                double d = dx * dx + dy * dy;                 

                // Once n points are held, a point no closer than the current worst is skipped;
                // ties keep the earlier index.
                if (count == n && d >= bestDist[n - 1]) continue;

                // Insert into best
                int p = count < n ? count : n - 1;
                while (p > 0 && bestDist[p - 1] > d) { bestDist[p] = bestDist[p - 1]; bestIdx[p] = bestIdx[p - 1]; p--; }
                bestDist[p] = d; bestIdx[p] = s;
                if (count < n) count++;
            }
        }
    }
}
