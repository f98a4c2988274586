using System;

namespace Quabetia.SimHub.Streaming
{
    /// <summary>
    /// Turns successive screen buffers into wire frames of changed tiles. One instance keeps
    /// per-screen state and returns the same result object and buffer each call, so a frame must be
    /// sent before the next Encode call.
    /// </summary>
    public sealed class ScreenEncoder
    {
        private const double MaximumBudgetExpansion = 24.0;
        private const double MaximumHoldMilliseconds = 250.0;

        private int _width;
        private int _height;
        private int _stride;
        private int _bytesPerPixel;
        private int _tileWidth;
        private int _tileHeight;
        private int _cols;
        private int _rows;
        private int _tileCount;
        private byte[] _previous = new byte[0];
        private bool[] _dirty = new bool[0];
        private int[] _selected = new int[0];
        private byte[] _raw = new byte[0];
        private byte[] _output = new byte[0];
        private byte[] _scratch = new byte[0];
        /// <summary>
        /// Hash table handed to the LZ4 compressor, allocated once and reused for every frame.
        /// </summary>
        private readonly int[] _hashTable = new int[Lz4Block.HashTableSize];
        private readonly EncodedScreenFrame _result = new EncodedScreenFrame();
        private bool _hasPrevious;
        private bool _needKeyframe = true;
        /// <summary>
        /// True from a keyframe's first frame until the frame that leaves nothing pending.
        /// </summary>
        private bool _keyframeUnderWay;
        private int _pendingTiles;
        private ushort _sequence;
        private double _ratio = 1.0;
        private int _lastSelectedCount;
        /// <summary>
        /// MinValue means no hold is running.
        /// </summary>
        private DateTime _heldSince = DateTime.MinValue;

        public ScreenEncoder(int tileWidth, int tileHeight)
        {
            // A zero or negative tile size falls back to 32, which keeps the tile-count divisions
            // from dividing by zero.
            _tileWidth = tileWidth > 0 ? tileWidth : 32;
            _tileHeight = tileHeight > 0 ? tileHeight : 32;
        }

        public bool EnablePartialUpdates { get; set; }
        public bool EnableCompression { get; set; }
        public int MaxWireBytesPerFrame { get; set; }
        public int MaxWireBytesPerBurst { get; set; }

        // Measured wire-bytes / raw-bytes, smoothed. The raw byte budget actually
        // selects tiles against, so the two limits above drive what ships and when.
        public double EstimatedCompressionRatio { get { return _ratio; } }

        public int TileWidth { get { return _tileWidth; } }
        public int TileHeight { get { return _tileHeight; } }
        public int TileColumns { get { return _cols; } }
        public int TileRows { get { return _rows; } }
        public int TotalTiles { get { return _tileCount; } }
        public int PendingTiles { get { return _pendingTiles; } }

        public void RequestKeyframe()
        {
            _needKeyframe = true;
        }

        /// <summary>
        /// Re-marks the tiles shipped by the previous Encode() as dirty so they are
        /// sent again. The shared render buffer is double buffered, so once the
        /// sender moves to the next buffer those bytes differ from anything
        /// remembered; without this those tiles would never ship until they happen
        /// to change again.
        /// </summary>
        public void RequeueLastFrame()
        {
            for (int i = 0; i < _lastSelectedCount; i++)
            {
                int tile = _selected[i];
                if (tile >= 0 && tile < _tileCount)
                {
                    _dirty[tile] = true;
                }
            }

            // The pending count has to be recomputed here, since the flag and result fields read
            // it.
            _pendingTiles = CountDirty();
        }

        public void Reset()
        {
            _hasPrevious = false;
            _needKeyframe = true;
            _pendingTiles = 0;
            _lastSelectedCount = 0;
            _heldSince = DateTime.MinValue;
            _ratio = 1.0;
            // Clears dirty marks so that after a reset only a keyframe decides what ships.
            if (_dirty.Length != 0) Array.Clear(_dirty, 0, _dirty.Length);
        }

        public EncodedScreenFrame Encode(byte[] source, int width, int height, int stride, int bytesPerPixel)
        {
            // Invalid input returns null, as does a frame with nothing to send, so null means no
            // frame in either case.
            if (source == null || width <= 0 || height <= 0 || bytesPerPixel <= 0) return null;
            if (stride < width * bytesPerPixel) return null;
            if (source.Length < stride * height) return null;

            // Any change in geometry throws away the remembered pixels and forces a keyframe
            // through Reconfigure.
            if (width != _width || height != _height || stride != _stride || bytesPerPixel != _bytesPerPixel)
            {
                Reconfigure(width, height, stride, bytesPerPixel);
            }

            // With partial updates off, every frame is a keyframe and marks all tiles dirty once the
            // previous one has shipped whole; until then its remaining tiles go out.
            bool isKeyframe = _needKeyframe || !_hasPrevious || (!EnablePartialUpdates && _pendingTiles == 0);
            if (isKeyframe)
            {
                for (int i = 0; i < _tileCount; i++) _dirty[i] = true;
            }
            else if (EnablePartialUpdates)
            {
                MarkChangedTiles(source);
            }

            int selectedCount = SelectTiles();
            if (selectedCount == 0)
            {
                // Tiles held back by the burst rule stay dirty and are counted as pending.
                _pendingTiles = CountDirty();
                return null;
            }

            int rawBytes = GatherPayload(source, selectedCount);
            // Only the tiles actually shipped are remembered and cleared, so tiles over budget are
            // compared and sent on a later frame.
            for (int i = 0; i < selectedCount; i++)
            {
                RememberTile(source, _selected[i]);
                _dirty[_selected[i]] = false;
            }

            _hasPrevious = true;
            _needKeyframe = false;
            _lastSelectedCount = selectedCount;
            _pendingTiles = CountDirty();

            // A keyframe split across several frames is only flagged on the frame that leaves
            // nothing pending.
            _keyframeUnderWay |= isKeyframe;
            bool completesKeyframe = _keyframeUnderWay && _pendingTiles == 0;
            if (completesKeyframe) _keyframeUnderWay = false;
            return Assemble(selectedCount, rawBytes, completesKeyframe);
        }

        private void Reconfigure(int width, int height, int stride, int bytesPerPixel)
        {
            _width = width;
            _height = height;
            _stride = stride;
            _bytesPerPixel = bytesPerPixel;
            // Ceiling division, so a partial edge tile still counts; for example 848 by 480 with
            // 32-pixel tiles gives 27 columns by 15 rows, which is 405 tiles.
            _cols = (width + _tileWidth - 1) / _tileWidth;
            _rows = (height + _tileHeight - 1) / _tileHeight;
            _tileCount = _cols * _rows;

            _previous = new byte[stride * height];
            _dirty = new bool[_tileCount];
            _selected = new int[_tileCount];

            // Two bytes per pixel in RGB565, which is enough for every tile in one frame.
            int rawCapacity = width * height * 2;
            _raw = new byte[rawCapacity];

            int tableBytes = ScreenWireFormat.TileTableBytes(_tileCount);
            _output = new byte[ScreenWireFormat.HeaderBytes + tableBytes + Lz4Block.MaximumOutputLength(rawCapacity)];

            Reset();
        }

        private void TileRect(int index, out int x, out int y, out int w, out int h)
        {
            int col = index % _cols;
            int row = index / _cols;
            x = col * _tileWidth;
            y = row * _tileHeight;
            // Edge tiles are clipped to the frame, so their byte sizes are smaller.
            w = Math.Min(_tileWidth, _width - x);
            h = Math.Min(_tileHeight, _height - y);
        }

        private int CountDirty()
        {
            int count = 0;
            for (int i = 0; i < _tileCount; i++) if (_dirty[i]) count++;
            return count;
        }

        private unsafe void MarkChangedTiles(byte[] source)
        {
            fixed (byte* cur = source)
            fixed (byte* prev = _previous)
            {
                for (int tile = 0; tile < _tileCount; tile++)
                {
                    // Tiles already dirty need no comparison because they ship anyway.
                    if (_dirty[tile]) continue;

                    int x, y, w, h;
                    TileRect(tile, out x, out y, out w, out h);

                    int rowBytes = w * _bytesPerPixel;
                    // This is computed in long so that stride times row cannot overflow on large
                    // buffers.
                    long offset = (long)y * _stride + (long)x * _bytesPerPixel;
                    for (int row = 0; row < h; row++)
                    {
                        if (!Equal(cur + offset, prev + offset, rowBytes))
                        {
                            _dirty[tile] = true;
                            break;
                        }

                        offset += _stride;
                    }
                }
            }
        }

        private static unsafe bool Equal(byte* a, byte* b, int length)
        {
            // Compares 8 bytes at a time, then the remaining 0 to 7 bytes one by one. The long
            // reads may be unaligned.
            int longs = length >> 3;
            long* a64 = (long*)a;
            long* b64 = (long*)b;
            for (int i = 0; i < longs; i++)
            {
                if (*a64 != *b64) return false;
                a64++;
                b64++;
            }

            for (int i = longs << 3; i < length; i++)
            {
                if (a[i] != b[i]) return false;
            }

            return true;
        }

        private void RememberTile(byte[] source, int index)
        {
            int x, y, w, h;
            TileRect(index, out x, out y, out w, out h);
            int rowBytes = w * _bytesPerPixel;
            // Source and _previous share the same stride, so a single offset addresses both.
            int offset = y * _stride + x * _bytesPerPixel;
            for (int row = 0; row < h; row++)
            {
                System.Buffer.BlockCopy(source, offset, _previous, offset, rowBytes);
                offset += _stride;
            }
        }

        /// <summary>
        /// Chooses the tiles for this frame against a raw-byte budget worked out back
        /// from the wire allowance and the measured compression ratio, so a screen
        /// that compresses well is allowed proportionally more raw data per frame
        /// than the wire allowance.
        ///
        /// Raw bytes rather than tile counts, because what stalls the dial is
        /// decompression cost and that is proportional to pixels, not how many
        /// rectangles those pixels happen to be cut into.
        ///
        /// A change that fits the frame budget ships whole at once. A change over the
        /// frame budget but within the burst allowance is held back for up to
        /// MaximumHoldMilliseconds; once the hold runs out, or when the change is
        /// bigger than the burst allowance, a frame-budget share of it is sent at once.
        /// </summary>
        private int SelectTiles()
        {
            int dirtyRawBytes = DirtyRawBytes();
            // Nothing dirty means no frame is produced.
            if (dirtyRawBytes == 0) return 0;

            int rawBudget = RawByteBudget(MaxWireBytesPerFrame);
            // A budget of 0 means no wire limit, so every dirty tile ships.
            if (rawBudget <= 0 || dirtyRawBytes <= rawBudget)
            {
                _heldSince = DateTime.MinValue;
                return Fill(0);
            }

            int burstRawBudget = RawByteBudget(MaxWireBytesPerBurst);
            // A hold is not started when no burst allowance is set, because burstRawBudget is 0 in
            // that case.
            if (burstRawBudget > 0 && dirtyRawBytes <= burstRawBudget && !HoldExpired())
            {
                return 0;
            }

            _heldSince = DateTime.MinValue;
            return Fill(rawBudget);
        }

        /// <summary>
        /// Takes dirty tiles in screen order until the raw-byte budget runs out. The
        /// first tile always goes through, so a rectangle bigger than the budget cannot
        /// stall the stream forever; everything else waits for the next frame.
        /// </summary>
        private int Fill(int rawBudget)
        {
            int selected = 0;
            int rawBytes = 0;
            for (int tile = 0; tile < _tileCount; tile++)
            {
                if (!_dirty[tile]) continue;

                int x, y, w, h;
                TileRect(tile, out x, out y, out w, out h);
                // Counted as RGB565 output size, not source pixel bytes.
                int tileRawBytes = w * h * 2;

                // Because of selected > 0, the first tile always passes even when it alone is over
                // budget.
                if (rawBudget > 0 && selected > 0 && rawBytes + tileRawBytes > rawBudget)
                {
                    break;
                }

                _selected[selected++] = tile;
                rawBytes += tileRawBytes;
            }

            return selected;
        }

        /// <summary>
        /// Raw RGB565 bytes the remaining dirty tiles would come to - the same size
        /// GatherPayload produces once they are converted.
        /// </summary>
        private int DirtyRawBytes()
        {
            int raw = 0;
            for (int tile = 0; tile < _tileCount; tile++)
            {
                if (!_dirty[tile]) continue;

                int x, y, w, h;
                TileRect(tile, out x, out y, out w, out h);
                raw += w * h * 2;
            }

            return raw;
        }

        private bool HoldExpired()
        {
            DateTime now = DateTime.UtcNow;
            if (_heldSince == DateTime.MinValue)
            {
                _heldSince = now;
                return false;
            }

            // The hold is only checked while selection keeps deferring, so it expires on the first
            // call after 250 ms.
            return (now - _heldSince).TotalMilliseconds >= MaximumHoldMilliseconds;
        }

        /// <summary>
        /// How many raw bytes the tiles this frame may carry come to, given the wire
        /// allowance. Those bytes shrink by the compression ratio measured so far, and
        /// are bounded by the expansion cap so a pathological ratio cannot run away.
        /// Returns 0 when there is no wire limit to enforce.
        /// </summary>
        private int RawByteBudget(int wireBytes)
        {
            if (wireBytes <= 0) return 0;

            // The expansion is the inverse of the ratio. For example, a ratio of 0.25 turns 10000
            // wire bytes into a 40000 raw-byte budget. It is clamped to the range 1 to 24.
            double expansion = _ratio > 0.0 ? 1.0 / _ratio : MaximumBudgetExpansion;
            if (expansion > MaximumBudgetExpansion) expansion = MaximumBudgetExpansion;
            if (expansion < 1.0) expansion = 1.0;

            double raw = wireBytes * expansion;
            // A result that would overflow int turns into 0, which callers treat as unlimited.
            return raw < int.MaxValue ? (int)raw : 0;
        }

        private void TrackCompressionRatio(int wireBytes, int rawBytes)
        {
            if (rawBytes <= 0) return;

            // The measured wire size includes the header and the tile table, so small frames look
            // less compressible than their payload alone.
            double measured = (double)wireBytes / rawBytes;
            // Exponential smoothing that gives the new measurement a weight of one quarter.
            _ratio = (_ratio * 3.0 + measured) / 4.0;

            // Never let one unusually compressible screen convince the encoder that
            // wire bytes are free.
            double floor = 1.0 / MaximumBudgetExpansion;
            if (_ratio < floor) _ratio = floor;
            if (_ratio > 1.0) _ratio = 1.0;
        }

        private unsafe int GatherPayload(byte[] source, int selectedCount)
        {
            int offset = 0;

            fixed (byte* cur = source)
            fixed (byte* raw = _raw)
            {
                for (int i = 0; i < selectedCount; i++)
                {
                    int tile = _selected[i];

                    int x, y, w, h;
                    TileRect(tile, out x, out y, out w, out h);

                    byte* dst = raw + offset;
                    for (int row = 0; row < h; row++)
                    {
                        byte* src = cur + (long)(y + row) * _stride + (long)x * _bytesPerPixel;
                        ConvertRow(src, dst, w);
                        dst += w * 2;
                    }

                    offset += w * h * 2;
                }
            }

            return offset;
        }

        private unsafe void ConvertRow(byte* source, byte* destination, int pixels)
        {
            switch (_bytesPerPixel)
            {
                case 4:
                {
                    // BGRX.
                    for (int i = 0; i < pixels; i++)
                    {
                        byte b = source[0];
                        byte g = source[1];
                        byte r = source[2];
                        // Keeps the top 5, 6 and 5 bits of red, green and blue. For example, white
                        // (255,255,255) becomes 0xFFFF and is stored low byte first.
                        int value = ((r & 0xF8) << 8) | ((g & 0xFC) << 3) | (b >> 3);
                        destination[0] = (byte)value;
                        destination[1] = (byte)(value >> 8);
                        source += 4;
                        destination += 2;
                    }
                    return;
                }

                case 3:
                    for (int i = 0; i < pixels; i++)
                    {
                        byte b = source[0];
                        byte g = source[1];
                        byte r = source[2];
                        int value = ((r & 0xF8) << 8) | ((g & 0xFC) << 3) | (b >> 3);
                        destination[0] = (byte)value;
                        destination[1] = (byte)(value >> 8);
                        source += 3;
                        destination += 2;
                    }
                    return;

                case 2:
                    // Two-byte sources are copied as they are, assuming they already hold RGB565
                    // little-endian pixels.
                    for (int i = 0; i < pixels * 2; i++) destination[i] = source[i];
                    return;

                default:
                    // Unknown pixel sizes produce black rather than reading out of range.
                    for (int i = 0; i < pixels * 2; i++) destination[i] = 0;
                    return;
            }
        }

        private EncodedScreenFrame Assemble(int selectedCount, int rawBytes, bool isKeyframe)
        {
            int tableBytes = ScreenWireFormat.TileTableBytes(selectedCount);
            int headerBytes = ScreenWireFormat.HeaderBytes;
            int payloadOffset = headerBytes + tableBytes;

            int maximum = payloadOffset + Lz4Block.MaximumOutputLength(rawBytes);
            if (_output.Length < maximum) _output = new byte[maximum];
            byte[] buffer = _output;

            // Tile table: uint16[TileCount]
            for (int i = 0; i < selectedCount; i++)
            {
                ScreenWireFormat.WriteUInt16(buffer, headerBytes + i * 2, _selected[i]);
            }
            // Pads an odd tile count with a zero entry so the payload starts on a 4-byte boundary,
            // matching TileTableBytes.
            if ((selectedCount & 1) != 0)
            {
                ScreenWireFormat.WriteUInt16(buffer, headerBytes + selectedCount * 2, 0);
            }

            // Payload. Compression is tried first; falls back to raw when it would not shrink.
            ScreenCodec codec = ScreenCodec.Raw;
            int payloadBytes = rawBytes;

            if (EnableCompression)
            {
                int scratch = Lz4Block.MaximumOutputLength(rawBytes);
                if (_scratch.Length < scratch) _scratch = new byte[scratch];

                int compressed = Lz4Block.Compress(_raw, rawBytes, _scratch, _hashTable);
                // The compressed data is used only when it is strictly smaller. Otherwise the raw
                // payload goes out and the header records Raw.
                if (compressed > 0 && compressed < rawBytes)
                {
                    System.Buffer.BlockCopy(_scratch, 0, buffer, payloadOffset, compressed);
                    codec = ScreenCodec.Lz4Block;
                    payloadBytes = compressed;
                }
            }

            if (codec == ScreenCodec.Raw)
            {
                System.Buffer.BlockCopy(_raw, 0, buffer, payloadOffset, rawBytes);
            }

            byte flags = 0;
            if (isKeyframe) flags |= ScreenWireFormat.FlagKeyframe;
            if (_pendingTiles > 0) flags |= ScreenWireFormat.FlagTilesPending;

            // Wraps at 65535 back to 0.
            _sequence++;

            buffer[ScreenWireFormat.OffsetMagic0] = ScreenWireFormat.Magic0;
            buffer[ScreenWireFormat.OffsetMagic1] = ScreenWireFormat.Magic1;
            buffer[ScreenWireFormat.OffsetVersion] = ScreenWireFormat.Version;
            buffer[ScreenWireFormat.OffsetFlags] = flags;
            buffer[ScreenWireFormat.OffsetPixelFormat] = (byte)ScreenPixelFormat.Rgb565LittleEndian;
            buffer[ScreenWireFormat.OffsetCodec] = (byte)codec;
            ScreenWireFormat.WriteUInt16(buffer, ScreenWireFormat.OffsetSequence, _sequence);
            ScreenWireFormat.WriteUInt16(buffer, ScreenWireFormat.OffsetFrameWidth, _width);
            ScreenWireFormat.WriteUInt16(buffer, ScreenWireFormat.OffsetFrameHeight, _height);
            ScreenWireFormat.WriteUInt16(buffer, ScreenWireFormat.OffsetTileWidth, _tileWidth);
            ScreenWireFormat.WriteUInt16(buffer, ScreenWireFormat.OffsetTileHeight, _tileHeight);
            ScreenWireFormat.WriteUInt16(buffer, ScreenWireFormat.OffsetTileCols, _cols);
            ScreenWireFormat.WriteUInt16(buffer, ScreenWireFormat.OffsetTileRows, _rows);
            ScreenWireFormat.WriteUInt16(buffer, ScreenWireFormat.OffsetTileCount, selectedCount);
            ScreenWireFormat.WriteUInt16(buffer, ScreenWireFormat.OffsetReserved, 0);
            ScreenWireFormat.WriteUInt32(buffer, ScreenWireFormat.OffsetPayloadBytes, payloadBytes);
            ScreenWireFormat.WriteUInt32(buffer, ScreenWireFormat.OffsetRawBytes, rawBytes);
            ScreenWireFormat.WriteUInt32(buffer, ScreenWireFormat.OffsetHeaderBytes, headerBytes);

            // The CRC covers the tile table and payload only, not the header, so the header fields
            // can be written in any order before it.
            uint crc = Crc32.Compute(buffer, headerBytes, tableBytes + payloadBytes);
            ScreenWireFormat.WriteUInt32(buffer, ScreenWireFormat.OffsetCrc32, (int)crc);

            _result.Buffer = buffer;
            _result.Length = payloadOffset + payloadBytes;
            _result.HeaderBytes = headerBytes;
            _result.TileTableBytes = tableBytes;
            _result.PayloadBytes = payloadBytes;
            _result.RawBytes = rawBytes;
            _result.Codec = codec;
            _result.PixelFormat = ScreenPixelFormat.Rgb565LittleEndian;
            _result.Sequence = _sequence;
            _result.IsKeyframe = isKeyframe;
            _result.TileCount = selectedCount;
            _result.PendingTiles = _pendingTiles;
            _result.TotalTiles = _tileCount;

            TrackCompressionRatio(_result.Length, rawBytes);

            return _result;
        }
    }
}
