/*
 * Delegate type computing a distance between a point and centroid.
 */
namespace MetaFOAM
{
    public delegate double KMeansCalculateDistanceDelegate(double[] point, double[] centroid);

}
