/*
 * Computes the CRC-32 of a file, reading it in 8192-byte blocks through a 256-entry table built
 * once per process.
 */
using System.IO;

namespace BackupProject.Util
{
    public class Crc32
    {
        private const int BufferSize = 8192;
        private static readonly uint[] Crc32Table;

        /// <summary>
        /// Each entry is the byte's value shifted right eight times, with 0xEDB88320 XOR-ed in
        /// whenever the bit shifted out was 1.
        /// </summary>
        static Crc32()
        {
            Crc32Table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                var crc = i;
                for (var bit = 8; bit > 0; bit--)
                {
                    if ((crc & 1) == 1)
                        crc = (crc >> 1) ^ 0xEDB88320;
                    else
                        crc >>= 1;
                }
                Crc32Table[i] = crc;
            }
        }

        public static uint GetFileCrc(string fileName)
        {
            using (var stream = File.OpenRead(fileName))
            {
                // The register starts at all ones and is inverted at the end, so an empty file
                // returns 0.
                var crc = uint.MaxValue;
                var buffer = new byte[BufferSize];

                int count;
                while ((count = stream.Read(buffer, 0, BufferSize)) > 0)
                {
                    for (var i = 0; i < count; i++)
                    {
                        crc = (crc >> 8) ^ Crc32Table[buffer[i] ^ (crc & 0xFF)];
                    }
                }

                return ~crc;
            }
        }
    }
}
