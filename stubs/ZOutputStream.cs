// Stand-in for the zlib library's ZOutputStream: only the constructor and Write that
// DRMParser.DecompressCDRM calls. The inflation is handed on to System.IO.Compression.
using System.IO;
using System.IO.Compression;

namespace zlib
{
    public class ZOutputStream
    {
        private Stream output;

        public ZOutputStream(Stream output)
        {
            this.output = output;
        }

        /// <summary>
        /// Takes one whole zlib stream (2-byte header, deflate data, Adler-32) and writes all the
        /// inflated bytes to the output stream before it returns.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            MemoryStream deflateData = new MemoryStream(buffer, offset + 2, count - 2);
            using (DeflateStream inflater = new DeflateStream(deflateData, CompressionMode.Decompress))
            {
                inflater.CopyTo(output);
            }
        }
    }
}
