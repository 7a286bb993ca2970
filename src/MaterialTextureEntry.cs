using System.Collections.Generic;

namespace UnpackTRU
{
    /// <summary>
    /// One texture record of a material: its category byte and the PCD9 entry it names, or a
    /// NotFound placeholder that keeps the hashcode.
    /// </summary>
    class MaterialTextureEntry
    {
        public byte category;
        public DRMEntry drmEntry;
    }

    /// <summary>
    /// Orders by category ascending, then by the texture's hashcode ascending.
    /// </summary>
    class MaterialTextureEntryComparer : IComparer<MaterialTextureEntry>
    {
        public int Compare(MaterialTextureEntry entry1, MaterialTextureEntry entry2)
        {
            if (entry1.category != entry2.category)
            {
                return entry1.category.CompareTo(entry2.category);
            }
            return entry1.drmEntry.hashcode.CompareTo(entry2.drmEntry.hashcode);
        }
    }
}
