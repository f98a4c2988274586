using System;
using System.Collections.Generic;
using System.IO;
using Quabetia.SimHub.Streaming;
using Xunit;

namespace Quabetia.SimHub.Tests
{
    /// <summary>Reads what the plugin puts on the wire: encoded screen frames and capture files.</summary>
    internal static class Wire
    {
        /// <summary>
        /// TotalTiles is the whole grid, columns × rows, while Tiles lists only the tiles this
        /// frame carries.
        /// </summary>
        internal sealed class Frame
        {
            public byte Flags;
            public ScreenCodec Codec;
            public int Width;
            public int TileWidth;
            public int TileHeight;
            public int Columns;
            public int TotalTiles;
            public int TableBytes;
            public int[] Tiles;
            /// <summary>The tiles' RGB565 pixels in table order, decompressed.</summary>
            public byte[] Pixels;
        }

        internal sealed class Message
        {
            public byte Channel;
            public byte Type;
            public byte[] Payload;
        }

        /// <summary>
        /// Little-endian, so bytes 0x34, 0x12 give 0x1234.
        /// </summary>
        public static int U16(byte[] b, int o) { return b[o] | (b[o + 1] << 8); }

        /// <summary>
        /// A value with the top bit set comes back as a negative int, which is why the CRC check
        /// casts it to uint.
        /// </summary>
        public static int U32(byte[] b, int o) { return U16(b, o) | (U16(b, o + 2) << 16); }

        /// <summary>Checks magic and CRC, then unpacks the tile table and payload.</summary>
        public static Frame Decode(byte[] buffer, int length)
        {
            Assert.Equal((byte)'C', buffer[0]);
            Assert.Equal((byte)'X', buffer[1]);
            int count = U16(buffer, ScreenWireFormat.OffsetTileCount);
            int payloadBytes = U32(buffer, ScreenWireFormat.OffsetPayloadBytes);
            int rawBytes = U32(buffer, ScreenWireFormat.OffsetRawBytes);
            int table = ScreenWireFormat.TileTableBytes(count);
            // The buffer length must equal the header plus the tile table plus the payload, with
            // no trailing bytes.
            Assert.Equal(ScreenWireFormat.HeaderBytes + table + payloadBytes, length);
            // The CRC covers the tile table and the payload but not the header.
            Assert.Equal((uint)U32(buffer, ScreenWireFormat.OffsetCrc32), Crc32.Compute(buffer, ScreenWireFormat.HeaderBytes, table + payloadBytes));

            Frame frame = new Frame
            {
                Flags = buffer[ScreenWireFormat.OffsetFlags],
                Codec = (ScreenCodec)buffer[ScreenWireFormat.OffsetCodec],
                Width = U16(buffer, ScreenWireFormat.OffsetFrameWidth),
                TileWidth = U16(buffer, ScreenWireFormat.OffsetTileWidth),
                TileHeight = U16(buffer, ScreenWireFormat.OffsetTileHeight),
                Columns = U16(buffer, ScreenWireFormat.OffsetTileCols),
                TotalTiles = U16(buffer, ScreenWireFormat.OffsetTileCols) * U16(buffer, ScreenWireFormat.OffsetTileRows),
                TableBytes = table,
                Tiles = new int[count],
                Pixels = new byte[rawBytes]
            };
            // Each table entry is a 16-bit tile index, and the entries follow the header directly.
            for (int i = 0; i < count; i++) frame.Tiles[i] = U16(buffer, ScreenWireFormat.HeaderBytes + i * 2);

            int payload = ScreenWireFormat.HeaderBytes + table;
            // An Lz4Block payload must decompress to exactly rawBytes. Any other codec is copied
            // as raw pixels of rawBytes length.
            if (frame.Codec == ScreenCodec.Lz4Block)
            {
                byte[] compressed = new byte[payloadBytes];
                Buffer.BlockCopy(buffer, payload, compressed, 0, payloadBytes);
                Assert.Equal(rawBytes, Lz4Block.Decompress(compressed, payloadBytes, frame.Pixels, rawBytes));
            }
            else
            {
                Buffer.BlockCopy(buffer, payload, frame.Pixels, 0, rawBytes);
            }
            return frame;
        }

        /// <summary>
        /// RGB565 little endian of every tile the frame carries, cut from a 32-bit BGRA picture of
        /// the frame's width.
        /// </summary>
        public static byte[] ExpectedPixels(Frame frame, byte[] bgra, int height)
        {
            List<byte> expected = new List<byte>();
            foreach (int tile in frame.Tiles)
            {
                // Tiles are numbered row by row. With 4 columns and 16×16 tiles, tile 6 starts at
                // x0 = 2 × 16 = 32 and y0 = 1 × 16 = 16.
                int x0 = tile % frame.Columns * frame.TileWidth;
                int y0 = tile / frame.Columns * frame.TileHeight;
                // Edge tiles are clipped to the image height and the frame width, so a partial
                // tile adds fewer pixels.
                for (int y = y0; y < Math.Min(y0 + frame.TileHeight, height); y++)
                {
                    for (int x = x0; x < Math.Min(x0 + frame.TileWidth, frame.Width); x++)
                    {
                        int p = (y * frame.Width + x) * 4;
                        // BGRA puts blue at p, green at p+1 and red at p+2. The conversion keeps
                        // the top 5 bits of red, 6 of green and 5 of blue. White (255, 255, 255)
                        // gives 0xFFFF and pure red gives 0xF800.
                        int value = ((bgra[p + 2] & 0xF8) << 8) | ((bgra[p + 1] & 0xFC) << 3) | (bgra[p] >> 3);
                        // The low byte goes first, matching the little-endian RGB565 layout.
                        expected.Add((byte)value);
                        expected.Add((byte)(value >> 8));
                    }
                }
            }
            return expected.ToArray();
        }

        /// <summary>The messages of a usblink stand-in capture file; a record still being written is left out.</summary>
        public static List<Message> ReadCapture(string path)
        {
            byte[] data;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                data = new byte[stream.Length];
                int read = 0;
                while (read < data.Length) read += stream.Read(data, read, data.Length - read);
            }

            List<Message> messages = new List<Message>();
            // Each record is a channel byte, a type byte and a 4-byte little-endian length,
            // followed by that many payload bytes.
            for (int p = 0; p + 6 <= data.Length;)
            {
                int length = U32(data, p + 2);
                // A record whose payload runs past the end is still being written, so reading
                // stops before it.
                if (p + 6 + length > data.Length) break;
                byte[] payload = new byte[length];
                Buffer.BlockCopy(data, p + 6, payload, 0, length);
                messages.Add(new Message { Channel = data[p], Type = data[p + 1], Payload = payload });
                p += 6 + length;
            }
            return messages;
        }
    }
}
