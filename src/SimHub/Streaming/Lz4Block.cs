using System;

namespace Quabetia.SimHub.Streaming
{
    /// <summary>
    /// LZ4 raw block, fastest level: compressor plus a decoder used by the self test.
    /// </summary>
    public static class Lz4Block
    {
        // The LZ4 block format's constants: minimum match, last literals and match find limit.
        private const int MinMatch = 4;
        private const int LastLiterals = 5;
        private const int MatchFindLimit = 12;

        private const int RunMask = 15;         // token nibble: 15 = run length extended in following bytes
        private const int MatchLengthMask = 15; // token nibble: 15 = match length extended in following bytes
        private const int MaxDistance = 65535;  // offsets are 16 bit
        private const int HashLog = 14;         // 16 K positions
        public const int HashTableSize = 1 << HashLog;

        /// <summary>
        /// Upper bound for a worst case (incompressible) block of inputLength bytes.
        /// Compress returns -1 if a smaller destination fills up.
        /// </summary>
        public static int MaximumOutputLength(int inputLength)
        {
            // Example: 65536 input bytes give at most 65536 + 257 + 16 = 65809.
            return inputLength + inputLength / 255 + 16;
        }

        /// <summary>
        /// Compresses [0, sourceLength) into destination; returns the compressed length, or -1
        /// on invalid arguments or if destination filled up.
        ///
        /// Match finder: 4-byte hash of the sequence start into a 16 K table of
        /// "position + 1" (0 = empty), one candidate per position.
        /// </summary>
        public static int Compress(byte[] source, int sourceLength, byte[] destination, int[] hashTable)
        {
            if (source == null || destination == null || hashTable == null) return -1;
            if (sourceLength < 0 || sourceLength > source.Length) return -1;
            if (hashTable.Length < HashTableSize) return -1;

            // The table must start empty because 0 means no candidate; a reused table would point
            // into the last input.
            Array.Clear(hashTable, 0, HashTableSize);

            int destLimit = destination.Length;

            int posOut = 0;     // next destination byte
            int anchor = 0;     // start of pending (unemitted) literals

            // Inputs shorter than 12 bytes are emitted as a single literal run.
            if (sourceLength >= MatchFindLimit)
            {
                int mflimit = sourceLength - MatchFindLimit;      // last position a match may START at
                int matchLimit = sourceLength - LastLiterals;     // match end must not pass this
                // Starts at 1 so position 0 remains a literal and a back step cannot go below the
                // anchor.
                int pos = 1;

                while (pos < mflimit)
                {
                    int seq = Read32(source, pos);
                    int h = Hash(seq);
                    // Stored values are position + 1, so subtracting 1 makes an empty slot -1.
                    int cand = hashTable[h] - 1;
                    hashTable[h] = pos + 1;

                    // The hash can collide, so the 4 bytes are compared again before a match is
                    // used.
                    if (cand < 0 || pos - cand > MaxDistance || Read32(source, cand) != seq)
                    {
                        pos++;
                        continue;
                    }

                    // Catch-up backwards: equal bytes step back together while there are
                    // pending literals and the candidate has room.
                    while (pos > anchor && cand > 0 && source[pos - 1] == source[cand - 1])
                    {
                        pos--;
                        cand--;
                    }

                    int literalLength = pos - anchor;

                    // Emit: token [literal run (high nibble)][match length - 4 (low nibble)],
                    // 15 in either nibble = extension bytes (255/255/.../remainder).
                    if (posOut + literalLength + literalLength / 255 + 16 > destLimit)
                        return -1;

                    int token = posOut++;
                    if (literalLength >= RunMask)
                    {
                        destination[token] = RunMask << 4;
                        int l = literalLength - RunMask;
                        for (; l >= 255; l -= 255) destination[posOut++] = 255;
                        destination[posOut++] = (byte)l;
                    }
                    else
                    {
                        destination[token] = (byte)(literalLength << 4);
                    }

                    Buffer.BlockCopy(source, anchor, destination, posOut, literalLength);
                    posOut += literalLength;

                    // Catch-up moves pos and cand together, so the distance stays within 65535.
                    int offset = pos - cand;                 // 1..65535
                    destination[posOut++] = (byte)offset;
                    destination[posOut++] = (byte)(offset >> 8);

                    // Extend from the 4 verified bytes to full length, stopping before the
                    // last literals zone.
                    int matchEnd = pos + MinMatch;
                    int readAt = cand + MinMatch;
                    // Stopping at matchLimit keeps the last 5 bytes as literals, as the block format
                    // needs.
                    while (matchEnd < matchLimit && source[matchEnd] == source[readAt]) { matchEnd++; readAt++; }

                    int matchLengthExtra = matchEnd - pos - MinMatch;
                    if (matchLengthExtra >= MatchLengthMask)
                    {
                        destination[token] |= MatchLengthMask;
                        int l = matchLengthExtra - MatchLengthMask;
                        // Match-length extension bytes are checked separately because a long match
                        // can follow a short literal run.
                        if (posOut + l / 255 + 8 > destLimit)
                            return -1;
                        for (; l >= 255; l -= 255) destination[posOut++] = 255;
                        destination[posOut++] = (byte)l;
                    }
                    else
                    {
                        destination[token] |= (byte)matchLengthExtra;
                    }

                    pos = matchEnd;
                    anchor = pos;

                    // Index the position right after the match, then continue one further.
                    if (pos < mflimit)
                    {
                        hashTable[Hash(Read32(source, pos))] = pos + 1;
                        pos++;
                    }
                }
            }

            // Last sequence: whatever literals remain, token with match length 0 (end of block).
            int finalRun = sourceLength - anchor;
            // An empty input still gives one zero token, so its output is 1 byte.
            if (posOut + finalRun + finalRun / 255 + 8 > destLimit)
                return -1;

            if (finalRun >= RunMask)
            {
                destination[posOut++] = RunMask << 4;
                int l = finalRun - RunMask;
                for (; l >= 255; l -= 255) destination[posOut++] = 255;
                destination[posOut++] = (byte)l;
            }
            else
            {
                destination[posOut++] = (byte)(finalRun << 4);
            }

            Buffer.BlockCopy(source, anchor, destination, posOut, finalRun);
            posOut += finalRun;

            return posOut;
        }

        /// <summary>4-byte sequence at offset, little-endian.</summary>
        private static int Read32(byte[] buffer, int offset)
        {
            return buffer[offset]
                 | (buffer[offset + 1] << 8)
                 | (buffer[offset + 2] << 16)
                 | (buffer[offset + 3] << 24);
        }

        /// <summary>Knuth multiplicative hash, top HashLog bits of the product.</summary>
        private static int Hash(int sequence)
        {
            // Both casts are unchecked, so the product wraps instead of throwing.
            return unchecked((int)((uint)(sequence * (int)0x9E3779B1u) >> (32 - HashLog)));
        }

        /// <summary>Decoder for the self test. Returns the produced length, or -1
        /// on a corrupt stream or when the destination is too small.</summary>
        public static int Decompress(byte[] source, int sourceLength, byte[] destination, int destinationCapacity)
        {
            int ip = 0;
            int op = 0;
            while (ip < sourceLength)
            {
                int token = source[ip++];

                int literalLength = token >> 4;
                if (literalLength == RunMask)
                {
                    int extra;
                    do
                    {
                        if (ip >= sourceLength) return -1;
                        extra = source[ip++];
                        literalLength += extra;
                    } while (extra == 255);
                }

                // Every length is checked against the input and the destination before copying, so
                // bad data returns -1 instead of overrunning.
                if (ip + literalLength > sourceLength) return -1;
                if (op + literalLength > destinationCapacity) return -1;

                Buffer.BlockCopy(source, ip, destination, op, literalLength);
                ip += literalLength;
                op += literalLength;

                // Input that ends right after literals is the normal block end; at any other place
                // the offset must follow.
                if (ip == sourceLength) return op; // the block's last sequence had no match part

                if (ip + 2 > sourceLength) return -1;
                int offset = source[ip] | (source[ip + 1] << 8);
                ip += 2;
                // Offset 0 or one reaching before the output start is corrupt.
                if (offset == 0 || offset > op) return -1;

                int matchLength = token & MatchLengthMask;
                if (matchLength == MatchLengthMask)
                {
                    int extra;
                    do
                    {
                        if (ip >= sourceLength) return -1;
                        extra = source[ip++];
                        matchLength += extra;
                    } while (extra == 255);
                }
                matchLength += MinMatch;
                if (op + matchLength > destinationCapacity) return -1;

                int match = op - offset;
                // Byte by byte because offset can be less than the length: offset 1 repeats one
                // byte.
                for (int i = 0; i < matchLength; i++) destination[op++] = destination[match++]; // overlap-safe
            }
            return op;
        }
    }
}
