/*
 * Reads the texture records at the end of a material stream and resolves each one to a PCD9 entry
 * through the DRM hash table. It steps backward in 16-byte blocks until IsTextureRecord accepts a
 * block, then keeps collecting matching blocks toward the start. Finally it sorts the results with
 * MaterialTextureEntryComparer.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;

#endregion

namespace UnpackTRU
{
    internal class MaterialParser
    {
        public static MaterialTextureEntry[] ParseMaterial(Stream stream, DRMHashTable drmHashTable)
        {
            var materialTextureEntries = new List<MaterialTextureEntry>();

            int entryOffset = (int)stream.Length;
            var buffer = new byte[16];
            do
            {
                entryOffset -= buffer.Length;
                stream.Position = entryOffset;
                stream.Read(buffer, 0, buffer.Length);
            } 
            while (!IsTextureRecord(buffer));

            // Stops at the first earlier block that doesn't match, or at the stream's start.
            while (IsTextureRecord(buffer))
            {
                byte category = buffer[8];

                // The low two bytes form a little-endian hashcode. For example, bytes 0x34 and
                // 0x12 give 0x1234.
                uint textureHashcode = (uint) (buffer[0] + buffer[1]*256);
                List<DRMEntry> drmEntries = drmHashTable.GetDRMEntries(textureHashcode, DRMEntryType.PCD9);
                var drmEntry = new DRMEntry();
                if ((drmEntries != null) && (drmEntries.Count > 0))
                {
                    // More than one PCD9 match for a hashcode throws. No match gives a NotFound
                    // entry that keeps the hashcode.
                    if (drmEntries.Count > 1)
                    {
                        throw new Exception("Ambiguous texture hashcode reference!");
                    }
                    drmEntry = drmEntries[0];
                }
                else
                {
                    drmEntry.type = DRMEntryType.NotFound;
                    drmEntry.hashcode = textureHashcode;
                }

                var materialTextureEntry = new MaterialTextureEntry();
                materialTextureEntry.category = category;
                materialTextureEntry.drmEntry = drmEntry;

                materialTextureEntries.Add(materialTextureEntry);

                stream.Read(buffer, 0, buffer.Length);
                entryOffset -= buffer.Length;
                if (entryOffset < 0)
                {
                    break;
                }
                stream.Position = entryOffset;
                stream.Read(buffer, 0, buffer.Length);
            }

            materialTextureEntries.Sort(new MaterialTextureEntryComparer());

            return materialTextureEntries.ToArray();
        }

        /// <summary>
        /// A block counts as a texture record when bytes 2–5, 9–11 and 15 are all zero. Bytes 0–1
        /// hold the hashcode and byte 8 holds the category.
        /// </summary>
        private static bool IsTextureRecord(byte[] data)
        {
            return (data[2] == 0)
                   && (data[3] == 0)
                   && (data[4] == 0)
                   && (data[5] == 0)
                   && (data[9] == 0)
                   && (data[10] == 0)
                   && (data[11] == 0)
                   && (data[15] == 0);
        }
    }
}
