/*
 * Tests the streaming pieces: CRC-32, LZ4 block compression and decoding, and ScreenEncoder.
 * ScreenEncoder splits a BGRA picture into tiles and emits frames carrying only the changed tiles,
 * with keyframes, a per-frame byte budget that leaves tiles pending, requeueing and geometry
 * changes. Encoded frames are parsed back with Wire.Decode, so their flags, codec, tile lists and
 * pixels can be checked against the source picture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Quabetia.SimHub.Streaming;
using Xunit;

namespace Quabetia.SimHub.Tests
{
    public class Lz4AndCrcTests
    {
        [Fact]
        public void Crc32CheckValue()
        {
            byte[] data = System.Text.Encoding.ASCII.GetBytes("123456789");
            // 0xCBF43926 is the standard CRC-32 check value for the ASCII input "123456789".
            Assert.Equal(0xCBF43926u, Crc32.Compute(data, 0, data.Length));
        }

        [Fact]
        public void BlockRoundTripsAndRefusesAShortDestination()
        {
            // Repetitive text compresses well and seeded random noise hardly at all. Both must
            // round trip exactly.
            byte[] text = System.Text.Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("speed rpm gear ", 300)));
            byte[] noise = new byte[5000];
            new Random(7).NextBytes(noise);
            // One hash table of the required size is reused across calls.
            int[] table = new int[Lz4Block.HashTableSize];

            foreach (byte[] sample in new[] { text, noise })
            {
                // MaximumOutputLength gives the worst-case size, so even noise fits.
                byte[] compressed = new byte[Lz4Block.MaximumOutputLength(sample.Length)];
                int length = Lz4Block.Compress(sample, sample.Length, compressed, table);
                byte[] back = new byte[sample.Length];
                // Decompress returns the number of bytes it wrote.
                Assert.Equal(sample.Length, Lz4Block.Decompress(compressed, length, back, back.Length));
                Assert.Equal(sample, back);
            }

            // Noise cannot fit into half its own length, so Compress returns -1.
            Assert.Equal(-1, Lz4Block.Compress(noise, noise.Length, new byte[noise.Length / 2], table));
            // The destination is as long as highly repetitive input, so this failure rests on the
            // table being 16 entries instead of HashTableSize.
            Assert.Equal(-1, Lz4Block.Compress(text, text.Length, new byte[text.Length], new int[16]));
        }

        [Theory]
        [InlineData(new byte[] { 0x50, 0x61, 0x62 }, 16)]                    // literal run past the input
        [InlineData(new byte[] { 0x30, 0x61, 0x62, 0x63 }, 2)]              // literals past the destination
        [InlineData(new byte[] { 0xF0 }, 16)]                                // missing run extension byte
        [InlineData(new byte[] { 0x10, 0x61, 0x01 }, 16)]                    // offset cut short
        [InlineData(new byte[] { 0x10, 0x61, 0x00, 0x00 }, 16)]              // offset 0
        [InlineData(new byte[] { 0x10, 0x61, 0x02, 0x00 }, 16)]              // offset before the output start
        [InlineData(new byte[] { 0x10, 0x61, 0x01, 0x00 }, 3)]               // match past the destination
        public void DecoderRejectsCorruptBlocks(byte[] block, int capacity)
        {
            // Each damaged block has to yield -1 for its given capacity.
            Assert.Equal(-1, Lz4Block.Decompress(block, block.Length, new byte[capacity], capacity));
        }
    }

    public class ScreenEncoderTests
    {
        // 70 x 40 in 16-pixel tiles: 5 x 3 tiles, the last column 6 and the last row 8 pixels.
        private const int Width = 70;
        private const int Height = 40;

        private static byte[] Picture(byte shade)
        {
            byte[] bgra = new byte[Width * Height * 4];
            // Every fourth byte, the alpha, is 0xFF, and blue, green and red take the shade.
            for (int i = 0; i < bgra.Length; i++) bgra[i] = (i & 3) == 3 ? (byte)0xFF : shade;
            return bgra;
        }

        private static ScreenEncoder Encoder(bool compression)
        {
            // 16 × 16 tiles with partial updates on, so unchanged tiles are left out.
            return new ScreenEncoder(16, 16) { EnablePartialUpdates = true, EnableCompression = compression };
        }

        private static Wire.Frame Encode(ScreenEncoder encoder, byte[] picture)
        {
            EncodedScreenFrame frame = encoder.Encode(picture, Width, Height, Width * 4, 4);
            // A null frame means the encoder had nothing to send.
            return frame == null ? null : Wire.Decode(frame.Buffer, frame.Length);
        }

        [Fact]
        public void FirstFrameIsACompressedKeyframeOfTheWholePicture()
        {
            byte[] picture = Picture(0x40);
            Wire.Frame frame = Encode(Encoder(true), picture);

            Assert.Equal(ScreenWireFormat.FlagKeyframe, frame.Flags);
            Assert.Equal(ScreenCodec.Lz4Block, frame.Codec);
            // The first frame carries all 15 tiles.
            Assert.Equal(Enumerable.Range(0, 15), frame.Tiles);
            Assert.Equal(Wire.ExpectedPixels(frame, picture, Height), frame.Pixels);
        }

        [Fact]
        public void OnlyChangedTilesAreSentWithThePaddedTable()
        {
            ScreenEncoder encoder = Encoder(false);
            byte[] picture = Picture(0x40);
            Encode(encoder, picture);
            // The same picture a second time produces no frame.
            Assert.Null(Encode(encoder, picture));

            // One pixel in tile 7 (column 2, row 1).
            int p = (20 * Width + 40) * 4;
            picture[p] = 0xFF;
            EncodedScreenFrame encoded = encoder.Encode(picture, Width, Height, Width * 4, 4);
            Wire.Frame frame = Wire.Decode(encoded.Buffer, encoded.Length);

            Assert.Equal(0, frame.Flags);
            Assert.Equal(ScreenCodec.Raw, frame.Codec);
            Assert.Equal(new[] { 7 }, frame.Tiles);
            // The tile table for one tile takes 4 bytes: its 16-bit index followed by a zero
            // 16-bit value, checked on the next line.
            Assert.Equal(4, frame.TableBytes);
            Assert.Equal(0, Wire.U16(encoded.Buffer, ScreenWireFormat.HeaderBytes + 2));
            Assert.Equal(Wire.ExpectedPixels(frame, picture, Height), frame.Pixels);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void KeyframeOverTheBudgetIsSplitWithThePendingFlag(bool partialUpdates)
        {
            ScreenEncoder encoder = Encoder(false);
            encoder.EnablePartialUpdates = partialUpdates;
            // One raw 16 × 16 tile takes 1024 bytes, so a 1200-byte budget cannot carry all 15
            // tiles in one frame.
            encoder.MaxWireBytesPerFrame = 1200;
            byte[] picture = Picture(0x40);
            List<int> shipped = new List<int>();

            EncodedScreenFrame frame = encoder.Encode(picture, Width, Height, Width * 4, 4);
            Assert.True(frame.TileCount < 15);
            Assert.Equal(ScreenWireFormat.FlagTilesPending, frame.Buffer[ScreenWireFormat.OffsetFlags]);
            Assert.Equal(15 - frame.TileCount, encoder.PendingTiles);

            while (true)
            {
                shipped.AddRange(Wire.Decode(frame.Buffer, frame.Length).Tiles);
                // The count guard ends the loop if the encoder never runs out of pending tiles.
                if (encoder.PendingTiles == 0 || shipped.Count > 15) break;
                Assert.Equal(ScreenWireFormat.FlagTilesPending, frame.Buffer[ScreenWireFormat.OffsetFlags]);
                frame = encoder.Encode(picture, Width, Height, Width * 4, 4);
            }
            // Earlier parts carry the pending flag. The part that completes the picture carries
            // the keyframe flag.
            Assert.Equal(ScreenWireFormat.FlagKeyframe, frame.Buffer[ScreenWireFormat.OffsetFlags]);
            Assert.Equal(Enumerable.Range(0, 15), shipped.OrderBy(t => t));
        }

        [Fact]
        public void ChangeWithinTheBurstAllowanceIsHeldUpTo250Ms()
        {
            ScreenEncoder encoder = Encoder(false);
            encoder.MaxWireBytesPerFrame = 1200;
            encoder.MaxWireBytesPerBurst = 100000;

            // With a large burst allowance, the first change is held back: no frame, and all 15
            // tiles pending.
            Assert.Null(encoder.Encode(Picture(0x40), Width, Height, Width * 4, 4));
            Assert.Equal(15, encoder.PendingTiles);
            Thread.Sleep(300);
            // After 300 ms, beyond the 250 ms hold, a frame goes out, still limited by the
            // 1200-byte budget to between 1 and 14 tiles.
            EncodedScreenFrame frame = encoder.Encode(Picture(0x40), Width, Height, Width * 4, 4);
            Assert.InRange(frame.TileCount, 1, 14);
        }

        [Fact]
        public void RequeuedTilesAreSentAgain()
        {
            ScreenEncoder encoder = Encoder(false);
            byte[] picture = Picture(0x40);
            Encode(encoder, picture);
            Assert.Null(Encode(encoder, picture));

            // Requeueing marks the last frame's 15 tiles as pending again. They go out without the
            // keyframe flag.
            encoder.RequeueLastFrame();
            Assert.Equal(15, encoder.PendingTiles);
            Wire.Frame again = Encode(encoder, picture);
            Assert.Equal(Enumerable.Range(0, 15), again.Tiles);
            Assert.Equal(0, again.Flags);
        }

        [Fact]
        public void NewGeometryStartsWithAKeyframe()
        {
            ScreenEncoder encoder = Encoder(false);
            Encode(encoder, Picture(0x40));

            // A 32 × 32 picture makes 2 × 2 = 4 tiles, and the change of geometry forces a
            // keyframe with all of them.
            EncodedScreenFrame frame = encoder.Encode(new byte[32 * 32 * 4], 32, 32, 32 * 4, 4);
            Assert.True(frame.IsKeyframe);
            Assert.Equal(4, frame.TotalTiles);
            Assert.Equal(4, frame.TileCount);
        }
    }
}
