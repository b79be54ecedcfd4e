/*
 * Holds the outcome of a K-Means run as one immutable bundle: the grouped input vectors, the
 * per-cluster means, indices of the original vectors nearest each cluster centre, and the summed
 * distance of all points from their centres.
 */
using System;
using System.Linq;

namespace MetaFOAM
{
    /// <summary>
    /// Results for the K-Means algorithm.
    /// </summary>
    /// <typeparam name="T">Type of each vector of the input data.</typeparam>
    public class KMeansResults<T>
    {
        public T[][] Clusters { get; private set; }
        public double[][] Means { get; private set; }

        /// <summary>
        /// Gets the indices of each vector of the original data that is the closest to the centroid for the cluster.
        /// </summary>
        public int[] Centroids { get; private set; }

        /// <summary>
        /// Gets the total distance of data points from the cluster centers.
        /// </summary>
        public double TotalDistance { get; private set; }

        /// <summary>
        /// Stores the given arrays by reference, so later changes made by the caller to those
        /// arrays show through these properties.
        /// </summary>
        public KMeansResults(T[][] clusters, double[][] means, int[] centroids, double totalDistance)
        {
            Clusters = clusters;
            Means = means;
            Centroids = centroids;
            TotalDistance = totalDistance;
        }
    }
}
