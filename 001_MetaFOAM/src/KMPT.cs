/*
 * Defines a three-coordinate point for clustering, plus an attribute that tags its X, Y and Z
 * properties as the numeric values while Id stays untagged.
 */
using System;

namespace MetaFOAM
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class KMeansValueAttribute : Attribute
    { }

    /// <summary>
    /// K-Means point.
    /// </summary>
    public class KMpt
    {
        public int Id { get; set; }
        [KMeansValue]
        public double X { get; set; }

        [KMeansValue]
        public double Y { get; set; }
        
        [KMeansValue]
        public double Z { get; set; }

        /// <summary>
        /// Every coordinate and the Id default to -1 until they are set.
        /// </summary>
        public KMpt()
        {
            Id = -1;
            X = -1.0;
            Y = -1.0;
            Z = -1.0;
            
        }

        /// <summary>
        /// Leaves Id at -1, so points built this way carry no id.
        /// </summary>
        public KMpt(double _x, double _y, double _z)
        {
            Id = -1;
            X = _x;
            Y = _y;
            Z = _z;
        }

        public KMpt(int _id, double _x, double _y, double _z)
        {
            Id = _id;
            X = _x;
            Y = _y;
            Z = _z;
        }
    }
}
