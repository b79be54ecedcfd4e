using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;

namespace GUI
{
    /// <summary>
    /// A boolean item input shown as a button on its component: a click sets it true for one solution
    /// (the component resets it with <see cref="GH_BeautifulComponent"/>.ResetToggle).
    /// </summary>
    public class GH_ToggleParam : Param_Boolean
    {
        /// <param name="owner">The component the button sits on.</param>
        public GH_ToggleParam(string name, string nickname, string description, GH_Component owner, bool @default)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Access = GH_ParamAccess.item;
            PersistentData.Add(@default);
        }
    }
}
