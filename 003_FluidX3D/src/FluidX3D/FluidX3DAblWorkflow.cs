using System.Collections.Generic;
using GalreDor.Shared;
using Rhino.Geometry;

namespace FluidX3D
{
    public sealed class FluidX3DAblSettings
    {
        public double Uref { get; set; } = 5.0;
        public double Zref { get; set; } = 10.0;
        public double Z0 { get; set; } = 0.1;
        public double FlowDirectionX { get; set; } = 0.0;
        public double FlowDirectionY { get; set; } = 1.0;
        public int MemoryMb { get; set; } = 1000;
        public double SimSeconds { get; set; } = 360.0;
        public double ExportIntervalSeconds { get; set; } = 30.0;
        public double DomainLx { get; set; } = 300.0;
        public double DomainLy { get; set; } = 200.0;
        public double DomainLz { get; set; } = 100.0;
        public bool Interactive { get; set; } = false;
        public List<string> BuildingStlFiles { get; } = new List<string>();
    }

    public sealed class FluidX3DAblPrepareResult
    {
        public string CaseRoot { get; set; }
        public string SetupPath { get; set; }
        public string DefinesPath { get; set; }
        public string ExportDirectory { get; set; }
        public string ScriptsDirectory { get; set; }
        public string CommandScriptPath { get; set; }
        public string BatchScriptPath { get; set; }
        public string LaunchScriptPath { get; set; }
        public string ReadmePath { get; set; }
    }
}
