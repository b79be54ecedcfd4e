namespace MetaFOAM
{
	/// <summary>
	/// Sizes the domain around a cloud of buildings. All offsets are
	/// expressed in the building-cloud extent so the box scales with the
	/// site; <paramref name="upstream"/> and <paramref name="downstream"/>
	/// counts are treated as multiples of the building-cloud height.
	/// </summary>
	public static class WindDomain
    {
        public static Aabb BoxFromBuildings(
            Aabb buildings,
            double upstream = 5.0,
            double downstream = 15.0,
            double lateral = 5.0,
            double top = 6.0)
        {
            double cloudHeight = buildings.Size.Z;
            Vec3 lo = new(buildings.Min.X - upstream * cloudHeight,
                                  buildings.Min.Y - lateral * cloudHeight,
                                  buildings.Min.Z);
            Vec3 hi = new(buildings.Max.X + downstream * cloudHeight,
                                  buildings.Max.Y + lateral * cloudHeight,
                                  buildings.Max.Z + top * cloudHeight);
            return new Aabb(lo, hi);
        }
    }
}
