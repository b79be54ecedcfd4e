/*
 * Region is a named DirectoryContainer with a type string and a Setting, whose file containers are
 * re-addressed with the region name; subclasses can override ProcessEntries to act on a Case.
 */
using System.Collections.Generic;

namespace MetaFOAM
{
    /// <summary>
    /// A named region of a case with its file containers, type and settings.
    /// </summary>
    public abstract class Region : DirectoryContainer
    {
        public string RegionType { get; set; } = string.Empty;
        public Setting Setting { get; set; } = new Setting();

        public Region(string name, string regionType, Setting setting) : base(name)
        {
            RegionType = regionType;
            foreach (var fc in FileContainers)
            {
                // Rebuilds each address with the region Name in the second position, keeping the
                // top folder, middle folders and file name.
                fc.Address = new Address(fc.Address.TopFolder, Name, fc.Address.MiddleFolders, fc.Address.FileName);
            }
            Setting = setting;
        }

        public Region(Region toCopy)
        {
            Name = toCopy.Name;
            RegionType = toCopy.RegionType;
            // Each container is replaced by its Copy() and the Setting by a new Setting copy, so
            // the lists are not shared with toCopy. Addresses are taken as copied, without
            // re-applying the region name.
            var copiedContainers = new List<FileContainer>();
            foreach (var container in toCopy.FileContainers)
            {
                copiedContainers.Add(container.Copy());
            }
            FileContainers = copiedContainers;
            Setting = new Setting(toCopy.Setting);
        }

        /// <summary>
        /// The default does nothing.
        /// </summary>
        public virtual void ProcessEntries(Case @case) { }
    }
}
