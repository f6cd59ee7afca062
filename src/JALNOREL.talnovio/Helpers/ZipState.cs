/*
 * Compresses and decompresses byte arrays in memory with raw Deflate; Decompress expects raw
 * Deflate data such as Compress produces, without zlib or gzip headers.
 */
using System.IO;
using System.IO.Compression;

namespace JALNOREL.talnovio.Helpers
{
    public class ZipState
    {
        public static byte[] Compress(byte[] data)
        {
            var output = new MemoryStream();

            var stateStream = new DeflateStream(output, CompressionMode.Compress);

            stateStream.Write(data, 0, data.Length);
            // Closing the deflate stream flushes the final compressed block into output, and
            // MemoryStream.ToArray still works after that stream is closed.
            stateStream.Close();

            return output.ToArray();
        }

        public static byte[] Decompress(byte[] data)
        {
            var input = new MemoryStream();
            input.Write(data, 0, data.Length);
            input.Position = 0;

            var stateStream = new DeflateStream(input, CompressionMode.Decompress);

            var output = new MemoryStream();
            var buff = new byte[1024];

            while (true)
            {
                // Reads 1 KB at a time until Read returns 0 at the end of the decompressed data.
                int read = stateStream.Read(buff, 0, buff.Length);
                if (read <= 0)
                    break;
                output.Write(buff, 0, read);
            }
            stateStream.Close();
            return output.ToArray();
        }
    }
}
