/*
 * Run compresses each fixed sample with Lz4Block.Compress, decodes it with Lz4Block.Decompress and
 * checks both the decoded length and every byte against the input. It stops at the first mismatch,
 * logs which check failed and returns false. An exception anywhere is logged and also yields
 * false. Success is logged once, after every sample has passed.
 */
using System;

namespace Quabetia.SimHub.Streaming
{
    /// <summary>
    /// Proof that the LZ4 encoder round-trips through Lz4Block.Decompress.
    /// </summary>
    public static class ScreenCodecSelfTest
    {
        public static bool Run()
        {
            try
            {
                // One hash table serves every sample, because Compress clears it at the start of
                // each call and no state carries over between samples.
                int[] table = new int[Lz4Block.HashTableSize];
                byte[][] samples = BuildSamples();

                foreach (byte[] sample in samples)
                {
                    // Sized by MaximumOutputLength so that even the random sample, which expands,
                    // fits. A -1 from Compress therefore means the encoder gave up despite the
                    // worst-case bound.
                    byte[] compressed = new byte[Lz4Block.MaximumOutputLength(sample.Length)];
                    int length = Lz4Block.Compress(sample, sample.Length, compressed, table);
                    if (length < 0)
                    {
                        global::SimHub.Logging.Current.Error("Quabetia: LZ4 self test failed — compression bailed out on a " + sample.Length + " byte sample");
                        return false;
                    }

                    // The buffer is exactly the sample length, so Decompress returns -1 rather
                    // than writing past it if the stream would produce more bytes.
                    byte[] roundTrip = new byte[sample.Length];
                    int produced = Lz4Block.Decompress(compressed, length, roundTrip, roundTrip.Length);
                    if (produced != sample.Length)
                    {
                        global::SimHub.Logging.Current.Error("Quabetia: LZ4 self test failed — decoded " + produced + " of " + sample.Length + " bytes");
                        return false;
                    }
                    for (int i = 0; i < sample.Length; i++)
                    {
                        if (roundTrip[i] != sample[i])
                        {
                            global::SimHub.Logging.Current.Error("Quabetia: LZ4 self test failed — byte " + i + " differs");
                            return false;
                        }
                    }
                }

                global::SimHub.Logging.Current.Info("Quabetia: screen codec self test passed");
                return true;
            }
            catch (Exception ex)
            {
                global::SimHub.Logging.Current.Error("Quabetia: LZ4 self test threw", ex);
                return false;
            }
        }

        // One input per regime the encoder can meet: empty and tiny (the format's end-of-block
        // edges), all-zero (long matches), a repeating pattern (overlapping copies),
        // incompressible random (the expanding case), a gradient and mixed data.
        // Deterministic: the self test must be reproducible.
        private static byte[][] BuildSamples()
        {
            // Filled(11) is below MatchFindLimit, so Compress skips match finding entirely and
            // emits one token with an 11-byte literal run. Filled(12) is the first length that
            // enters the match loop.
            return new byte[][]
            {
                new byte[0],
                new byte[] { 0x01 },
                Filled(11, 0x00),                                 // below MatchFindLimit - literals only
                Filled(12, 0x00),                                 // at MatchFindLimit
                Filled(65536, 0x00),                              // all zero
                Repeating(65536, new byte[] { 0x1F, 0x00, 0xE0, 0x07 }),  // pattern, overlap-copy matches
                Pseudorandom(65536, 0x00003039),                  // incompressible - expands
                Gradient(256 * 100 * 2),
                Mixed(262144),
            };
        }

        private static byte[] Filled(int length, byte value)
        {
            byte[] result = new byte[length];
            for (int i = 0; i < length; i++) result[i] = value;
            return result;
        }

        private static byte[] Repeating(int length, byte[] pattern)
        {
            byte[] result = new byte[length];
            for (int i = 0; i < length; i++) result[i] = pattern[i % pattern.Length];
            return result;
        }

        private static byte[] Pseudorandom(int length, int seed)
        {
            byte[] result = new byte[length];
            new Random(seed).NextBytes(result);
            return result;
        }

        // Screen-like: a 16-bit little-endian ramp, one word per pixel.
        private static byte[] Gradient(int length)
        {
            byte[] result = new byte[length];
            for (int i = 0; i < length; i += 2)
            {
                // The mask wraps the ramp every 65536 words. With 256 * 100 * 2 = 51200 bytes the
                // last word is 25599, so here each word simply equals its pixel index.
                int word = (i / 2) & 0xFFFF;
                result[i] = (byte)word;
                result[i + 1] = (byte)(word >> 8);
            }
            return result;
        }

        // Flat background with periodic noise runs.
        private static byte[] Mixed(int length)
        {
            byte[] result = new byte[length];
            Random rng = new Random(999);
            for (int i = 0; i < length; i++)
            {
                // Noise covers the first of every four 977-byte stretches: bytes 0 to 976 are
                // random, 977 to 3907 are 0x10, and noise resumes at 3908.
                bool noisy = ((i / 977) & 3) == 0;
                result[i] = noisy ? (byte)rng.Next(256) : (byte)0x10;
            }
            return result;
        }
    }
}
