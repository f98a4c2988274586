/*
 * Computes the standard CRC-32 checksum over a byte range, using a 256-entry table built once with
 * the class and indexed by each input byte xored into the running value.
 */
namespace Quabetia.SimHub.Streaming
{
    /// <summary>
    /// CRC-32/IEEE: reflected polynomial 0xEDB88320, init and final xor 0xFFFFFFFF.
    /// </summary>
    public static class Crc32
    {
        private static readonly uint[] Table = BuildTable();

        private static uint[] BuildTable()
        {
            uint[] table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint crc = i;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1u) != 0u ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
                table[i] = crc;
            }
            return table;
        }

        public static uint Compute(byte[] buffer, int offset, int length)
        {
            uint crc = 0xFFFFFFFFu;
            // An empty range skips the loop and returns 0, since the initial and final xors
            // cancel.
            int end = offset + length;
            for (int i = offset; i < end; i++)
                crc = Table[(int)((crc ^ buffer[i]) & 0xFF)] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }
    }
}
