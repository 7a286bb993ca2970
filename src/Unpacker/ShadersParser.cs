using System.IO;

namespace UnpackTRU.Unpacker
{
    internal class ShadersParser
    {
        /// <summary>
        /// The section is a uint32 count, then that many uint32 offsets from the section's start;
        /// several may repeat one offset. A shader runs from its offset to the next greater offset
        /// of the table, or to the section's end.
        /// </summary>
        public static ShadersEntryDesc[] ParseShadersDescs(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            uint count = reader.ReadUInt32();
            uint[] offsets = new uint[count];
            for (int i = 0; i < count; i++)
            {
                offsets[i] = reader.ReadUInt32();
            }

            ShadersEntryDesc[] shaderDescs = new ShadersEntryDesc[count];
            for (int i = 0; i < count; i++)
            {
                uint end = (uint)stream.Length;
                foreach (uint offset in offsets)
                {
                    if (offset > offsets[i] && offset < end)
                    {
                        end = offset;
                    }
                }

                // The first uint32 is the Direct3D version token: 0xFFFE in the high 16 bits for
                // a vertex shader, 0xFFFF for a pixel shader.
                stream.Position = offsets[i];
                uint version = reader.ReadUInt32();

                ShadersEntryDesc shaderDesc = new ShadersEntryDesc();
                shaderDesc.offset = offsets[i];
                switch (version >> 16)
                {
                    case 0xFFFE:
                        shaderDesc.type = ShadersEntryType.VertexShader;
                        break;
                    case 0xFFFF:
                        shaderDesc.type = ShadersEntryType.PixelShader;
                        break;
                    default:
                        shaderDesc.type = ShadersEntryType.Other;
                        break;
                }

                stream.Position = offsets[i];
                shaderDesc.stream = new MemoryStream(reader.ReadBytes((int)(end - offsets[i])));
                shaderDescs[i] = shaderDesc;
            }

            return shaderDescs;
        }
    }

    internal class ShadersEntryDesc
    {
        public uint offset;
        public ShadersEntryType type;
        public Stream stream;
    }
}
