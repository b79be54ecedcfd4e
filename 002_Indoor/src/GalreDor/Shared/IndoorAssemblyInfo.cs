using System;
using System.Drawing;
using Grasshopper.Kernel;
using GUI;

namespace GalreDor.Shared
{
  // Priority hook that registers the custom parameter widgets.
  public class WidgetParamPriority : GH_AssemblyPriority
  {
    public override GH_LoadingInstruction PriorityLoad()
    {
      GUI.WidgetParamProxies.Register();
      return GH_LoadingInstruction.Proceed;
    }
  }
}

namespace Indoor
{
  // Plugin identity (name, icon, description, GUID) for the GalreDor Indoor assembly.
  public class IndoorInfo : GH_AssemblyInfo
  {
    public override string Name => "GalreDor-Indoor";

    public override Bitmap? Icon => GalreDorIcons.For(Name);

    public override string Description => "Indoor ventilation CFD (OpenFOAM 12) for GalreDor.";

    public override Guid Id => new Guid("c2e8a1d4-7b39-4f12-9a55-2d6c0b9e4f31");

    public override string AuthorName => "GalreDor Authors";

    public override string AuthorContact => "";

    public override string AssemblyVersion => GetType().Assembly.GetName().Version!.ToString();
  }
}
