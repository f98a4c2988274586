/*
 * Defines the byte layout of one encoded screen frame: a 40-byte header of little-endian fields, a
 * tile-index table padded to four bytes, then the payload. It also supplies helpers that size the
 * table and write the integers.
 */
namespace Quabetia.SimHub.Streaming
{
    public static class ScreenWireFormat
    {
        public const byte Magic0 = (byte)'C';
        public const byte Magic1 = (byte)'X';
        public const byte Version = 1;
        /// <summary>
        /// The offsets below end at 36 + 4 = 40, so the tile table starts right after the last
        /// header field.
        /// </summary>
        public const int HeaderBytes = 40;

        public const byte FlagKeyframe = 1 << 0;
        public const byte FlagTilesPending = 1 << 1;

        public const int OffsetMagic0 = 0;
        public const int OffsetMagic1 = 1;
        public const int OffsetVersion = 2;
        public const int OffsetFlags = 3;
        public const int OffsetPixelFormat = 4;
        public const int OffsetCodec = 5;
        public const int OffsetSequence = 6;
        public const int OffsetFrameWidth = 8;
        public const int OffsetFrameHeight = 10;
        public const int OffsetTileWidth = 12;
        public const int OffsetTileHeight = 14;
        public const int OffsetTileCols = 16;
        public const int OffsetTileRows = 18;
        public const int OffsetTileCount = 20;
        public const int OffsetReserved = 22;
        public const int OffsetPayloadBytes = 24;
        public const int OffsetRawBytes = 28;
        public const int OffsetCrc32 = 32;
        public const int OffsetHeaderBytes = 36;

        public static int TilePayloadBytes(int tileWidth, int tileHeight)
        {
            return tileWidth * tileHeight * 2;
        }

        public static int TileTableBytes(int tileCount)
        {
            int bytes = tileCount * 2;
            // Two bytes per tile is always even, so this adds at most 2, rounding up to a multiple
            // of four: both 3 and 4 tiles take 8 bytes.
            if ((bytes & 3) != 0) bytes += 2;
            return bytes;
        }

        /// <summary>
        /// Bits above the low 16 are dropped, so 70000 is written as 4464.
        /// </summary>
        public static void WriteUInt16(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
        }

        public static void WriteUInt32(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
        }
    }
}
