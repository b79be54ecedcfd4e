namespace FluidX3D
{
    /// <summary>
    /// Solver controls set by the FluidX3D Run Settings component and read by FluidX3D Run.
    /// </summary>
    public sealed class FluidX3DRunSettings
    {
        public int MemoryMb { get; set; } = 1000;
        public double SimSeconds { get; set; } = 360.0;
        public double ExportIntervalSeconds { get; set; } = 30.0;
        public double GroundZ { get; set; } = 0.0;
        public string SourceDirectory { get; set; } = "";
        public bool Interactive { get; set; } = false;
    }
}
