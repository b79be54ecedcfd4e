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
        /// <summary>The button as Grasshopper's component server offers it, on no component yet.</summary>
        public GH_ToggleParam() : this("Toggle", "T", "Click to set true for one solution.", null, false) { }

        /// <param name="owner">The component the button sits on.</param>
        public GH_ToggleParam(string name, string nickname, string description, GH_Component? owner, bool @default)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Access = GH_ParamAccess.item;
            PersistentData.Add(@default);
        }
    }
}
