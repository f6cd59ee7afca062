using System.IO;
using System.IO.Compression;

namespace JALNOREL.talnovio.Helpers
{
    public class ZipState
    {
        public static byte[] Compress(byte[] data)
        {
            var output = new MemoryStream();

            var stateStram = new DeflateStream(output, CompressionMode.Compress);

            stateStram.Write(data, 0, data.Length);
            stateStram.Close();

            return output.ToArray();
        }

        public static byte[] Decompress(byte[] data)
        {
            var input = new MemoryStream();
            input.Write(data, 0, data.Length);
            input.Position = 0;

            var stateStram = new DeflateStream(input, CompressionMode.Decompress);

            var output = new MemoryStream();
            var buff = new byte[1024];

            while (true)
            {
                int read = stateStram.Read(buff, 0, buff.Length);
                if (read <= 0)
                    break;
                output.Write(buff, 0, read);
            }
            stateStram.Close();
            return output.ToArray();
        }
    }
}
