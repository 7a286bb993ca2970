/*
 * Writes a material's textures out as DDS files. Each found texture entry is extracted from the
 * DRM stream, converted from PCD9 to DDS, and saved under a name built from the group id and a
 * letter. The shorter overload leaves off the category suffix.
 */
using System;
using System.IO;
using UnpackTRU.Unpacker;

namespace UnpackTRU
{
    class TextureUtils
    {
        public static void ExportTextures(int groupID, MaterialTextureEntry[] textureEntries, string dirname, DRMEntry drmEntry, Stream drmStream)
        {
            TextureUtils.ExportTextures(groupID, textureEntries, dirname, drmEntry, drmStream, false);

        }

        public static void ExportTextures(int groupID, MaterialTextureEntry[] textureEntries, string dirname, DRMEntry drmEntry, Stream drmStream, bool exportTextureCategory)
        {
            int textureCount = 0;
            string filename;
            foreach (MaterialTextureEntry texEntry in textureEntries)
            {
                if (texEntry.drmEntry.type != DRMEntryType.NotFound)
                {
                    // The letter counts only found entries, so skipped ones leave no gap. For
                    // example, group 7 in "out" with a second found texture gives "out\x007B", or
                    // "out\x007B_1F.dds" when category 0x1F is included.
                    filename = String.Format("{0}\\x{1:D3}{2}",
                        dirname,
                        groupID,                        
                        (char)('A' + textureCount));

                    if (exportTextureCategory)
                    {
                        filename += String.Format("_{0:X2}", texEntry.category);
                    }
                    filename += ".dds";
                    
                    ExportTexture(filename, texEntry.drmEntry, drmStream);
                    textureCount++;
                }
            }
        }

        public static void ExportTexture(String ddsFilename, DRMEntry textureEntry, Stream drmStream)
        {
            Stream pcd9Stream = DRMParser.ExtractEntry(drmStream, textureEntry);
            Stream outputStream = PCD9Parser.ConvertPCD9ToDDS(pcd9Stream);
            // The PCD9 stream is closed only after conversion, because the converter reads from
            // it.
            pcd9Stream.Close();
            pcd9Stream.Dispose();                
            Unpacker.Unpacker.ExportToFile(outputStream, ddsFilename);                
            // The DDS stream is closed only after it has been written to the file.
            outputStream.Close();
            outputStream.Dispose();
        }
    }
}
