/*
 * Drives extraction of a list of bigfile entries, passing each entry by type to a Process method.
 * These methods pull the entry's bytes through BigfileParser and write them to files named after
 * the entry's hash and index. Relative names put these files in the current directory. DRM and
 * CDRM entries are decompressed when needed, split into their inner entries, and those are handed
 * to the mesh, texture, scene, shader and raw exporters chosen by the public flags. The caller
 * sets the flags before Unpack. Progress goes to the form's total bar after every bigfile entry
 * and to its DRM bar after every inner entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Globalization;
using System.Windows.Forms;

namespace UnpackTRU.Unpacker
{
    public class Unpacker
    {
        /// <summary>
        /// Receives the total and per-DRM progress updates.
        /// </summary>
        private MainForm gui;

        // Parameters
        public double exportMeshScale = 0.1;
        /// <summary>
        /// Scale handed to every scene exporter, as exportMeshScale is handed to the mesh
        /// exporters.
        /// </summary>
        public double exportSceneScale = 0.1;
        public bool exportDDS;
        /// <summary>
        /// The mesh option flags below only take effect when this flag is set, since ProcessMesh
        /// runs only for selected mesh entries.
        /// </summary>
        public bool exportMesh;
        public bool exportMeshRegroup;
        public bool exportMeshWavefront;
        public bool exportMeshCollada;
        public bool exportMeshAscii;
        public bool exportMeshMD5;
        public bool exportMeshTextures;
        public bool exportMeshSource;
        /// <summary>
        /// The scene flags below likewise only take effect when this flag is set.
        /// </summary>
        public bool exportScene;
        public bool exportSceneRegroup;
        public bool exportSceneWavefront;
        public bool exportSceneMeshAscii;
        public bool exportSceneTextures;
        public bool exportSceneTextureCategory;
        public bool exportSceneSource;
        public bool exportShaders;
        public bool exportOtherInDRM;
        public bool exportCDRMSource;
        public bool exportDRMSource;

        public Unpacker(MainForm gui)
        {
            this.gui = gui;
        }

        public void Unpack(string bigfile000Name,
            List<BigfileEntry> bigfileEntries)
        {
            // Sets the thread's culture so numbers formatted here, such as floats written by the
            // exporters, use a period as the decimal separator whatever the user's locale. The
            // setting stays on the thread after Unpack returns.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

            int filesExtractedAcc = 0;

            foreach (BigfileEntry entry in bigfileEntries)
            {
                // Types not named here are skipped, but they still count toward progress.
                switch (entry.type)
                {
                    case BigfileEntryType.DRM:
                    case BigfileEntryType.CDRM:
                        ProcessDRM(bigfile000Name, entry);
                        break;
                    case BigfileEntryType.FSB4:
                        ProcessFSB4(bigfile000Name, entry);
                        break;
                    case BigfileEntryType.Lang:
                        ProcessLang(bigfile000Name, entry);
                        break;
                    case BigfileEntryType.MUL: case BigfileEntryType.MUL1:
                    case BigfileEntryType.MUL2: case BigfileEntryType.MUL4:
                    case BigfileEntryType.MUL6:
                        ProcessMUL(bigfile000Name, entry);
                        break;
                    case BigfileEntryType.MUS:
                        ProcessMUS(bigfile000Name, entry);
                        break;
                    case BigfileEntryType.PNG:
                        ProcessPNG(bigfile000Name, entry);
                        break;
                    case BigfileEntryType.RAW:
                        ProcessRAW(bigfile000Name, entry);
                        break;
                    case BigfileEntryType.Other:
                        ProcessOtherInBigfile(bigfile000Name, entry);
                        break;
                }

                filesExtractedAcc++;
                // Math.Round rounds halves to even: entry 1 of 8 gives 12.5, which reports 12. An
                // empty list never enters the loop, so there is no division by zero.
                int progress = (int)Math.Round(
                    100.0 * filesExtractedAcc / bigfileEntries.Count);
                gui.UpdateProgressBarTotal(progress);
            }

            gui.UpdateProgressBarTotal(100);
        }

        private void ProcessDRM(string bigfile000Name,
            BigfileEntry bigfileEntry)
        {
            // X8 pads the hash to eight hex digits: hash 0x1A2B with index 3 gives
            // "00001A2B_3.cdrm".
            string cdrmName = string.Format("{0:X8}_{1}.cdrm",
                bigfileEntry.hashcode, bigfileEntry.fileIndex);
            string drmName = string.Format("{0:X8}_{1}.drm",
                bigfileEntry.hashcode, bigfileEntry.fileIndex);

            // Don't decompress CDRM entries if no export selected
            if (!exportDDS && !exportMesh && !exportScene && !exportShaders &&
                !exportOtherInDRM && !exportCDRMSource && !exportDRMSource)
                return;

            // Decompress CDRM entries if required
            Stream drmStream;
            if (bigfileEntry.type == BigfileEntryType.CDRM)
            {
                Stream cdrmStream = BigfileParser.ExtractEntry(
                    bigfile000Name, bigfileEntry);

                // Export source CDRM part only if it's a CDRM
                if (exportCDRMSource)
                {
                    ExportToFile(cdrmStream, cdrmName);
                    // ExportToFile leaves the stream at its end; rewinding lets DecompressCDRM
                    // read it from the start.
                    cdrmStream.Position = 0;
                }

                drmStream = DRMParser.DecompressCDRM(cdrmStream);
                cdrmStream.Close();
                cdrmStream.Dispose();

                // A failed decompression ends work on this entry without output, though the CDRM
                // source may already have been written.
                if (drmStream == null)
                    return;
            }
            else
            {
                drmStream = BigfileParser.ExtractEntry(bigfile000Name,
                    bigfileEntry);
            }

            // Export source part
            if (exportDRMSource)
            {
                ExportToFile(drmStream, drmName);
                // Rewound so ListEntries reads the DRM from its first byte.
                drmStream.Position = 0;
            }

            // Build the drm entry list and hash table
            DRMEntry[] drmEntries = DRMParser.ListEntries(drmStream);
            // The table is built from every inner entry, not only the selected ones, so lookups
            // made by the mesh and scene parsers can reach entries that are not themselves
            // exported.
            DRMHashTable drmHashTable = new DRMHashTable(drmEntries);

            // Selects entries to be unpacked
            List<DRMEntry> entries = new List<DRMEntry>();
            // Selecting first gives the entry count used as the denominator of the DRM progress
            // bar below.
            foreach (DRMEntry drmEntry in drmEntries)
            {
                switch (drmEntry.type)
                {
                    case DRMEntryType.Mesh:
                        if (exportMesh) entries.Add(drmEntry);
                        break;
                    case DRMEntryType.PCD9:
                        if (exportDDS) entries.Add(drmEntry);
                        break;
                    case DRMEntryType.Scene:
                        if (exportScene) entries.Add(drmEntry);
                        break;
                    case DRMEntryType.Shaders:
                        if (exportShaders) entries.Add(drmEntry);
                        break;
                    default:
                        if (exportOtherInDRM) entries.Add(drmEntry);
                        break;
                }
            }

            // Unpack all the entries
            int entriesExtractedAcc = 0;
            foreach (DRMEntry drmEntry in entries)
            {
                switch (drmEntry.type)
                {
                    case DRMEntryType.Mesh:
                        if (exportMesh)
                            ProcessMesh(bigfileEntry, drmEntry, drmStream,
                                drmHashTable);
                        break;
                    case DRMEntryType.PCD9:
                        if (exportDDS)
                            ProcessPCD9(bigfileEntry, drmEntry, drmStream);
                        break;
                    case DRMEntryType.Scene:
                        if (exportScene)
                            ProcessScene(bigfileEntry, drmEntry, drmStream,
                                drmHashTable);
                        break;
                    case DRMEntryType.Shaders:
                        if (exportShaders)
                            ProcessShaders(bigfileEntry, drmEntry, drmStream);
                        break;
                    default:
                        if (exportOtherInDRM)
                            ProcessOtherInDRM(bigfileEntry, drmEntry, drmStream);
                        break;
                }

                entriesExtractedAcc++;
                // Inside this loop entries.Count is at least one, so the division is defined.
                int progress = (int)Math.Round(
                    100.0 * entriesExtractedAcc / entries.Count);
                gui.UpdateProgressBarDRM(progress);
            }
            // The DRM bar goes back to zero after each DRM so the next one starts empty.
            gui.UpdateProgressBarDRM(0);

            // Every inner entry reads from this shared stream, so it is closed only after all of
            // them are done.
            drmStream.Close();
            drmStream.Dispose();
        }

        private void ProcessFSB4(string bigfile000Name,
            BigfileEntry bigfileEntry)
        {
            Stream stream = BigfileParser.ExtractEntry(bigfile000Name,
                bigfileEntry);

            string filename = string.Format("{0:X8}_{1}.fsb4",
                bigfileEntry.hashcode, bigfileEntry.fileIndex);

            ExportToFile(stream, filename);

            stream.Close();
            stream.Dispose();
        }

        private void ProcessLang(string bigfile000Name,
            BigfileEntry bigfileEntry)
        {
            Stream stream = BigfileParser.ExtractEntry(bigfile000Name,
                bigfileEntry);
            Stream expStream = LangParser.ConvertLangToAscii(stream);

            stream.Close();
            stream.Dispose();

            // Converted language entries are written as text files named by hash and index.
            string filename = string.Format("{0:X8}_{1}.txt", 
                bigfileEntry.hashcode, bigfileEntry.fileIndex);

            ExportToFile(expStream, filename);

            expStream.Close();
            expStream.Dispose();
        }

        private void ProcessMUL(string bigfile000Name,
            BigfileEntry bigfileEntry)
        {
            Stream stream = BigfileParser.ExtractEntry(bigfile000Name,
                bigfileEntry);
            // Reads the channel count without moving the stream, so the export below copies the
            // same bytes it would have without this call.
            uint channels = MULParser.GetMulChannels(stream);

            // Unlike the other names, this one uses the language instead of the index: hash
            // 0x00ABCDEF, language 1 and 2 channels give "00ABCDEF_0001.mul.2".
            string filename = string.Format("{0:X8}_{1:X4}.mul.{2}",
                bigfileEntry.hashcode, bigfileEntry.language, channels);

            ExportToFile(stream, filename);

            stream.Close();
            stream.Dispose();
        }

        private void ProcessMUS(string bigfile000Name,
            BigfileEntry bigfileEntry)
        {
            Stream stream = BigfileParser.ExtractEntry(bigfile000Name,
                bigfileEntry);

            string filename = string.Format("{0:X8}_{1}.mus",
                bigfileEntry.hashcode, bigfileEntry.fileIndex);

            ExportToFile(stream, filename);

            stream.Close();
            stream.Dispose();
        }

        private void ProcessPNG(string bigfile000Name,
            BigfileEntry bigfileEntry)
        {
            Stream stream = BigfileParser.ExtractEntry(bigfile000Name,
                bigfileEntry);

            string filename = string.Format("{0:X8}_{1}.png",
                bigfileEntry.hashcode, bigfileEntry.fileIndex);

            ExportToFile(stream, filename);

            stream.Close();
            stream.Dispose();
        }

        private void ProcessRAW(string bigfile000Name,
            BigfileEntry bigfileEntry)
        {
            Stream stream = BigfileParser.ExtractEntry(bigfile000Name,
                bigfileEntry);
            // The source stream is closed once the BMP has been built in memory.
            Stream expStream = RAWParser.ConvertRawToBmp(stream);

            stream.Close();
            stream.Dispose();

            string filename = string.Format("{0:X8}_{1}.raw.bmp",
                bigfileEntry.hashcode, bigfileEntry.fileIndex);

            ExportToFile(expStream, filename);
            expStream.Close();
            expStream.Dispose();
        }

        private void ProcessMesh(BigfileEntry bigfileEntry,
            DRMEntry drmEntry, Stream drmStream, DRMHashTable drmHashTable)
        {
            // ParseMesh receives both this extracted stream and the whole DRM stream.
            Stream stream = DRMParser.ExtractEntry(drmStream, drmEntry);

            string filename;
            if (exportMeshSource)
            {
                // X4 pads the inner hash to at least four hex digits, e.g. "00001A2B_3_00C1.mesh";
                // longer values keep every digit.
                filename = string.Format("{0:X8}_{1}_{2:X4}.mesh",
                    bigfileEntry.hashcode, bigfileEntry.fileIndex,
                    drmEntry.hashcode);
                ExportToFile(stream, filename);
                // Rewinds after the source export left the stream at its end.
                stream.Position = 0;
            }

            List<MeshRenderPass> renderPasses = MeshParser.ParseMesh(drmStream,
                stream, drmHashTable, exportMeshRegroup);

            MeshBone[] bones = MeshParser.ParseBones(stream);
            // Replacing null with an empty array lets the Length checks below and the exporters
            // that take bones work on meshes without a skeleton.
            if (bones == null)
                bones = new MeshBone[0];

            if (exportMeshWavefront)
                MeshParser.ExportObjMtl(bigfileEntry, drmEntry, drmStream,
                    renderPasses, exportMeshScale);

            if (exportMeshCollada && bones.Length > 0)
                ColladaExporter.ExportXml(bigfileEntry, drmEntry, renderPasses,
                    bones, exportMeshScale);

            // ASCII export runs whether or not the mesh has bones.
            if (exportMeshAscii)
                MeshParser.ExportMeshAscii(bigfileEntry, drmEntry, renderPasses,
                    bones, exportMeshScale);

            // MD5 output, like Collada, is produced only for meshes that have bones.
            if (exportMeshMD5 && bones.Length > 0)
                MD5Exporter.ExportMD5Mesh(bigfileEntry, drmEntry, renderPasses,
                    bones, exportMeshScale);

            if (exportMeshTextures)
                MeshParser.ExportTextures(bigfileEntry, drmEntry, drmStream,
                    renderPasses);

            // Only the extracted stream is closed; the DRM stream belongs to ProcessDRM.
            stream.Close();
            stream.Dispose();
        }

        private void ProcessPCD9(BigfileEntry bigfileEntry, DRMEntry drmEntry,
            Stream drmStream)
        {
            Stream drmPart = DRMParser.ExtractEntry(drmStream, drmEntry);
            Stream ddsStream = PCD9Parser.ConvertPCD9ToDDS(drmPart);
            drmPart.Close();
            drmPart.Dispose();

            // DDS files are named by bigfile hash, index and inner entry hash.
            string filename = string.Format("{0:X8}_{1}_{2:X4}.dds",
                bigfileEntry.hashcode, bigfileEntry.fileIndex, drmEntry.hashcode);

            ExportToFile(ddsStream, filename);

            ddsStream.Close();
            ddsStream.Dispose();
        }

        private void ProcessScene(BigfileEntry bigfileEntry, DRMEntry drmEntry,
            Stream drmStream, DRMHashTable drmHashTable)
        {
            Stream stream = DRMParser.ExtractEntry(drmStream, drmEntry);

            string filename;
            if (exportSceneSource)
            {
                filename = string.Format("{0:X8}_{1}_{2:X4}.scene",
                    bigfileEntry.hashcode, bigfileEntry.fileIndex,
                    drmEntry.hashcode);
                ExportToFile(stream, filename);
                stream.Position = 0;
            }

            SceneMeshDesc[] meshDescs = SceneParser.ParseScene(bigfileEntry,
                drmEntry, drmStream, stream, drmHashTable);
            // The scene stream is closed right after parsing, since the exporters below take only
            // the parsed meshes and the DRM stream.
            stream.Close();
            stream.Dispose();

            if (exportSceneWavefront)
            {
                // Wavefront export writes two versions of the scene: one with its textures and one
                // with its lightmaps.
                SceneParser.ExportTexturedObjMtl(bigfileEntry, drmEntry,
                    drmStream, meshDescs, exportSceneScale, exportSceneRegroup,
                    exportSceneTextures);
                SceneParser.ExportLightmappedObjMtl(bigfileEntry, drmEntry,
                    drmStream, meshDescs, exportSceneScale, exportSceneTextures);
            }

            if (exportSceneMeshAscii)
                SceneParser.ExportMeshAscii(bigfileEntry, drmEntry, drmStream,
                    meshDescs, exportSceneScale, exportSceneTextures,
                    exportSceneTextureCategory);
        }

        private void ProcessShaders(BigfileEntry bigfileEntry,
            DRMEntry drmEntry, Stream drmStream)
        {
            Stream stream = DRMParser.ExtractEntry(drmStream, drmEntry);

            ShadersEntryDesc[] shaderDescs = ShadersParser.ParseShadersDescs(
                stream);
            stream.Close();
            stream.Dispose();

            int index = 0;
            // Used as a set of offsets: descriptors that share an offset are written once. index
            // counts only the written shaders, so numbering stays contiguous. Offsets 0x100, 0x200
            // and 0x100 produce files 0000 and 0001.
            Dictionary<uint, object> exported = new Dictionary<uint, object>();
            foreach (ShadersEntryDesc shaderDesc in shaderDescs)
            {
                if (!exported.ContainsKey(shaderDesc.offset))
                {
                    string extension = null;
                    switch (shaderDesc.type)
                    {
                        case ShadersEntryType.VertexShader:
                            extension = "vso";
                            break;
                        case ShadersEntryType.PixelShader:
                            extension = "pso";
                            break;
                        case ShadersEntryType.Other:
                            extension = "xxx";
                            break;
                    }

                    // D4 pads the decimal numbers: inner entry id 7 and index 2 give
                    // "..._0007_0002.vso" for a vertex shader.
                    string filename = string.Format(
                        "{0:X8}_{1}_{2:D4}_{3:D4}.{4}",
                        bigfileEntry.hashcode, bigfileEntry.fileIndex,
                        drmEntry.id, index, extension);

                    ExportToFile(shaderDesc.stream, filename);
                    shaderDesc.stream.Close();
                    shaderDesc.stream.Dispose();

                    index++;
                    exported[shaderDesc.offset] = null;
                }
            }
        }

        private void ProcessOtherInBigfile(string bigfile000Name,
            BigfileEntry bigfileEntry)
        {
            Stream stream = BigfileParser.ExtractEntry(bigfile000Name,
                bigfileEntry);

            string filename = string.Format("{0:X8}_{1}.other",
                bigfileEntry.hashcode, bigfileEntry.fileIndex);

            ExportToFile(stream, filename);

            stream.Close();
            stream.Dispose();
        }

        private void ProcessOtherInDRM(BigfileEntry bigfileEntry, 
            DRMEntry drmEntry, Stream drmStream)
        {
            Stream stream = DRMParser.ExtractEntry(drmStream, drmEntry);
            // The inner type code becomes the extension in hex, e.g. type code 0x12 gives
            // ".drm_other.0012".
            string filename = string.Format(
                "{0:X8}_{1}_{2:D4}.drm_other.{3:X4}",
                bigfileEntry.hashcode, bigfileEntry.fileIndex,
                drmEntry.id, drmEntry.typeCode);

            ExportToFile(stream, filename);

            stream.Close();
            stream.Dispose();
        }

        //
        // Export utilities
        //

        public static void ExportToFile(Stream stream, string filename)
        {
            // Uses the stream's full Length as the byte count, so the stream must be at position 0
            // for the whole entry to be copied.
            ExportToFile(stream, (int)stream.Length, filename);
        }

        public static void ExportToFile(Stream stream, int length,
            string filename)
        {
            // FileMode.Create replaces any existing file of the same name; a relative name lands
            // in the current directory.
            FileStream outStream = new FileStream(filename, FileMode.Create);
            // The whole part is held in one buffer, read once and written once.
            byte[] bytes = new byte[length];
            stream.Read(bytes, 0, length);
            outStream.Write(bytes, 0, length);
            outStream.Close();
            outStream.Dispose();
        }
    }
}
