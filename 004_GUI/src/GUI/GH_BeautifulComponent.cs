using Grasshopper.Kernel;

namespace GUI
{
    /// <summary>
    /// Base of the GalreDor components that carry widget inputs: they solve in <see cref="Solve"/>,
    /// and a clicked toggle is set back with <see cref="ResetToggle"/>.
    /// </summary>
    public abstract class GH_BeautifulComponent : GH_Component
    {
        protected GH_BeautifulComponent(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
        }

        protected override void SolveInstance(IGH_DataAccess DA) => Solve(DA);

        protected abstract void Solve(IGH_DataAccess DA);

        /// <summary>
        /// Sets the named toggle input back to false and expires it, so a Write/Clear/Prepare/Run click acts once.
        /// </summary>
        protected void ResetToggle(string paramName)
        {
            foreach (var p in Params.Input)
                if (p is GH_ToggleParam toggle && toggle.Name == paramName)
                    toggle.SetPersistentData(false);
        }
    }
}
