/*
 * Indexes DRM entries both ways. Each id maps to its hashcode, and each hashcode maps to every
 * entry carrying it, so an entry found by id can be linked to others sharing its hash. Both maps
 * are filled once in the constructor and only read afterwards.
 */
using System.Collections.Generic;

namespace UnpackTRU
{
    class DRMHashTable
    {
        private Dictionary<int, uint> dictForward;
        private Dictionary<uint, List<DRMEntry>> dictInverse;

        public DRMHashTable(DRMEntry[] drmEntries)
        {
            dictForward = new Dictionary<int, uint>();
            dictInverse = new Dictionary<uint, List<DRMEntry>>();

            List<DRMEntry> listEntry;
            foreach (DRMEntry entry in drmEntries)
            {
                // A repeated id keeps the hashcode of its last entry, while the inverse list still
                // receives every entry.
                dictForward[entry.id] = entry.hashcode;
                if (!dictInverse.TryGetValue(entry.hashcode, out listEntry))
                {
                    listEntry = new List<DRMEntry>();
                    dictInverse[entry.hashcode] = listEntry;
                }
                listEntry.Add(entry);
            }

        }

        public uint GetHashCode(int id)
        {
            // Throws KeyNotFoundException for an id that was not passed to the constructor.
            return dictForward[id];
        }

        public List<DRMEntry> GetDRMEntries(uint hashcode)
        {
            if (!dictInverse.ContainsKey(hashcode))
            {
                return null;
            }
            // Returns the stored list itself, so a caller that changes it alters the table.
            return dictInverse[hashcode];
        }

        public List<DRMEntry> GetDRMEntries(uint hashcode, DRMEntryType type)
        {
            if (!dictInverse.ContainsKey(hashcode))
            {
                return null;
            }
        
            List<DRMEntry> entries = dictInverse[hashcode];
            List<DRMEntry> entriesOfSameType = new List<DRMEntry>();

            foreach (DRMEntry e in entries)
            {
                if (e.type == type)
                {
                    entriesOfSameType.Add(e);
                }
            }

            // Null means the hashcode is unknown; an empty list means the hash is known but no
            // entry has this type.
            return entriesOfSameType;
        }
    }
}
