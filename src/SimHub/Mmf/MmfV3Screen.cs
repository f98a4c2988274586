/*
 * Publishes one virtual screen through shared memory and reads its rendered frames back. Open maps
 * a shared index file named from the hardware family and a per-device render file, writes a
 * request header into the render block, and then claims a slot in the index keyed by device id.
 * TryReadFrame is then polled: it raises a read counter, compares the write counter, picks one of
 * two buffers and copies pixels and LEDs into a caller-owned ScreenFrame. Touch points and actions
 * are written into the same render block. Close clears the request flag and the slot's available
 * flag, then disposes the views. Every access to the views happens under one lock.
 */
using System;
using System.IO.MemoryMappedFiles;

namespace Quabetia.SimHub.Mmf
{
    /// <summary>
    /// One virtual screen: a slot in the shared index plus its per-device render block.
    /// </summary>
    public sealed class MmfV3Screen : IDisposable
    {
        /// <summary>
        /// The family id and both identifiers determine the file names; _deviceId is the serial
        /// written into the index slot.
        /// </summary>
        private readonly string _hardwareFamilyId;
        private readonly string _deviceId;
        private readonly int _mmfIdentifier1;
        private readonly int _mmfIdentifier2;

        private MemoryMappedFile _indexMmf;
        private MemoryMappedViewAccessor _indexAccessor;
        private MemoryMappedFile _renderMmf;
        private MemoryMappedViewAccessor _renderAccessor;

        /// <summary>
        /// Every member that touches the views takes this lock, so Close cannot dispose a view in
        /// the middle of a read or write.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// -1 means no frame has been handed out yet, so any published count, including 0, counts
        /// as new; Open resets it.
        /// </summary>
        private int _lastWriteCount = -1;
        private int _lastLedsWriteCount = -1;

        public MmfV3Screen(string hardwareFamilyId, string deviceId, int mmfIdentifier1, int mmfIdentifier2)
        {
            // An empty string is rejected too, with the same exception type.
            if (string.IsNullOrEmpty(hardwareFamilyId)) throw new ArgumentNullException("hardwareFamilyId");
            if (string.IsNullOrEmpty(deviceId)) throw new ArgumentNullException("deviceId");
            _hardwareFamilyId = hardwareFamilyId;
            _deviceId = deviceId;
            _mmfIdentifier1 = mmfIdentifier1;
            _mmfIdentifier2 = mmfIdentifier2;
        }

        public bool IsOpen { get; private set; }
        public string IndexMmfName { get { return MmfV3Layout.IndexMmfName(_hardwareFamilyId); } }
        public string RenderMmfName { get { return MmfV3Layout.RenderMmfName(_hardwareFamilyId, _mmfIdentifier1, _mmfIdentifier2); } }

        /// <summary>
        /// True while the connected flag at render offset 724 is set.
        /// </summary>
        public bool SimHubConnected
        {
            get
            {
                // Returns false when the screen is closed, without reading a disposed accessor.
                lock (_sync)
                    return IsOpen && _renderAccessor.ReadByte(MmfV3Layout.OffSimHubConnected) != 0;
            }
        }

        /// <param name="renderWidth">Surface width in pixels (dash GraphicsWidth).</param>
        /// <param name="renderHeight">Surface height in pixels (dash GraphicsHeight).</param>
        /// <param name="startupDashboard">Dash to ask for, 127 ASCII characters max.</param>
        public void Open(int renderWidth, int renderHeight, string startupDashboard)
        {
            if (renderWidth <= 0 || renderHeight <= 0)
                throw new ArgumentOutOfRangeException("renderWidth", "Render size must be positive.");
            // The product is computed as long so that large sizes cannot overflow int; 4 bytes per
            // pixel, for example 1920 x 1080 x 4 = 8,294,400 bytes.
            if ((long)renderWidth * renderHeight * 4 > MmfV3Layout.RenderBufferBytes)
                throw new ArgumentOutOfRangeException("renderWidth", "Requested surface exceeds the 1920x1080x4 buffer.");

            lock (_sync)
            {
                // Closing first releases any earlier views and clears the old slot's available
                // flag before the mapping is made again.
                Close();

                // CreateOrOpen attaches to the memory if another process already created it under
                // that name, and creates it otherwise.
                _indexMmf = MemoryMappedFile.CreateOrOpen(IndexMmfName, MmfV3Layout.IndexMmfSize, MemoryMappedFileAccess.ReadWrite);
                _indexAccessor = _indexMmf.CreateViewAccessor(0, MmfV3Layout.IndexMmfSize, MemoryMappedFileAccess.ReadWrite);
                _renderMmf = MemoryMappedFile.CreateOrOpen(RenderMmfName, MmfV3Layout.RenderMmfSize, MemoryMappedFileAccess.ReadWrite);
                _renderAccessor = _renderMmf.CreateViewAccessor(0, MmfV3Layout.RenderMmfSize, MemoryMappedFileAccess.ReadWrite);

                // The header is complete before PublishIndexEntry sets the slot's available flag.
                WriteRequestHeader(renderWidth, renderHeight, startupDashboard);
                PublishIndexEntry();

                _lastWriteCount = -1;
                _lastLedsWriteCount = -1;
                IsOpen = true;
            }
        }

        private void WriteRequestHeader(int renderWidth, int renderHeight, string startupDashboard)
        {
            // Structure version 3, a double buffer, touch mode 0 with traces off, a read timeout
            // of 5000 and a zeroed read counter; the active flag is written last.
            _renderAccessor.Write(MmfV3Layout.OffStructVersion, 3);
            _renderAccessor.Write(MmfV3Layout.OffRequestedRenderWidthPixels, renderWidth);
            _renderAccessor.Write(MmfV3Layout.OffRequestedRenderHeightPixels, renderHeight);
            _renderAccessor.Write(MmfV3Layout.OffRequestDoubleBuffer, (byte)1);
            WriteAscii(_renderAccessor, MmfV3Layout.OffStartupDashboard, 128, startupDashboard);
            _renderAccessor.Write(MmfV3Layout.OffRequestedTouchMode, 0);
            _renderAccessor.Write(MmfV3Layout.OffEnableTouchTraces, (byte)0);
            _renderAccessor.Write(MmfV3Layout.OffReadTimeout, 5000);
            // DataDeviceSN is a 64-character UTF-16 string at 150.
            WriteUnicode(_renderAccessor, MmfV3Layout.OffRequester, 64, "Quabetia.SimHub");
            _renderAccessor.Write(MmfV3Layout.OffReadCount, 0);
            _renderAccessor.Write(MmfV3Layout.OffRequestActive, (byte)1);
        }

        private void PublishIndexEntry()
        {
            // The first slot holding this device id wins and stops the scan; otherwise the lowest
            // slot that is inactive and has an empty serial is chosen. Example: slot 0 active for
            // another id, slot 1 empty, slot 2 with this id: slot 2.
            int existing = -1;
            int free = -1;
            for (int slot = 0; slot < MmfV3Layout.DeviceEntryCount; slot++)
            {
                int offset = slot * MmfV3Layout.DeviceEntrySize;
                string serial = ReadAscii(_indexAccessor, offset, 64);
                bool active = _indexAccessor.ReadByte(offset + MmfV3Layout.OffDeviceAvailable) != 0;

                if (serial == _deviceId) { existing = slot; break; }
                if (free < 0 && !active && string.IsNullOrEmpty(serial)) free = slot;
            }

            int chosen = existing >= 0 ? existing : free;
            if (chosen < 0)
                throw new InvalidOperationException(
                    "No free device slot left in the MMF V3 index (max " + MmfV3Layout.DeviceEntryCount + ").");

            // The serial is rewritten even in a reused slot, and the available byte is set last.
            int entry = chosen * MmfV3Layout.DeviceEntrySize;
            WriteAscii(_indexAccessor, entry, 64, _deviceId);
            _indexAccessor.Write(entry + MmfV3Layout.OffMmfIdentifier1, _mmfIdentifier1);
            _indexAccessor.Write(entry + MmfV3Layout.OffMmfIdentifier2, _mmfIdentifier2);
            WriteAscii(_indexAccessor, entry + MmfV3Layout.OffDeviceInfo, 256, "Quabetia virtual screen");
            _indexAccessor.Write(entry + MmfV3Layout.OffDeviceAvailable, (byte)1);
        }

        /// <summary>
        /// Picks up a fresh render buffer into <paramref name="frame"/>.
        ///
        /// Raises the heart-beat and returns <c>false</c> until a frame with a
        /// <c>WriteCount</c> other than the last one handed out has been published.
        /// </summary>
        public bool TryReadFrame(ScreenFrame frame)
        {
            if (frame == null) throw new ArgumentNullException("frame");

            lock (_sync)
            {
                if (!IsOpen) return false;

                // A heart-beat that rises on every call, even when no new frame is there.
                _renderAccessor.Write(MmfV3Layout.OffReadCount, _renderAccessor.ReadInt32(MmfV3Layout.OffReadCount) + 1);

                int writeCount = _renderAccessor.ReadInt32(MmfV3Layout.OffDisplayWriteCount);
                // The same write count means nothing new has been published.
                if (writeCount == _lastWriteCount) return false;

                int width = _renderAccessor.ReadInt32(MmfV3Layout.OffDisplayRenderedWidthPixels);
                int height = _renderAccessor.ReadInt32(MmfV3Layout.OffDisplayRenderedHeightPixels);
                int stride = _renderAccessor.ReadInt32(MmfV3Layout.OffDisplayBytesPerRow);
                // Counts are not recorded on a bad size, so the next call tries the same frame
                // again.
                if (width <= 0 || height <= 0 || stride <= 0) return false;

                int dataSize = _renderAccessor.ReadInt32(MmfV3Layout.OffDisplayRenderedDataSize);
                // Width 480, height 320 and stride 1920 need 614,400 bytes; a smaller non-zero
                // data size such as 600,000 is used instead, while a zero or larger one is
                // ignored.
                int required = stride * height;
                if (dataSize > 0 && dataSize < required) required = dataSize;
                if (required > MmfV3Layout.RenderBufferBytes) return false;

                int bufferIndex = PickFreshBuffer();
                int offset = MmfV3Layout.RenderBufferOffset(bufferIndex);

                // Pixels grows only when it is too small and never shrinks, so it can be longer
                // than the frame.
                frame.EnsurePixelCapacity(required);
                _renderAccessor.ReadArray(offset, frame.Pixels, 0, required);

                frame.Width = width;
                frame.Height = height;
                frame.Stride = stride;
                frame.WriteCount = writeCount;
                frame.Brightness = _renderAccessor.ReadInt32(MmfV3Layout.OffDisplayBrightness);
                ReadLeds(frame);

                // Recorded only after a successful copy.
                _lastWriteCount = writeCount;
                return true;
            }
        }

        private int PickFreshBuffer()
        {
            // Each buffer's update counter is read; when they differ, the higher one wins, so a
            // higher counter on buffer 2 gives index 1. When they are equal, the last-filled field
            // is used: 1 or 2 becomes 0 or 1, anything out of range becomes 0, and the buffer
            // currently being written is avoided. Example: current 0 and last 1 give 0, which
            // equals current, so 1 is returned.
            int selected = _renderAccessor.ReadInt32(MmfV3Layout.OffDisplayRenderBuffer1 + MmfV3Layout.RenderBufferUpdateCountOffset);
            int previous = _renderAccessor.ReadInt32(MmfV3Layout.OffDisplayRenderBuffer2 + MmfV3Layout.RenderBufferUpdateCountOffset);

            if (selected != previous)
                return previous > selected ? 1 : 0;

            int current = _renderAccessor.ReadInt32(MmfV3Layout.OffDisplayBufferCurrentlyWritten);
            int last = _renderAccessor.ReadInt32(MmfV3Layout.OffDisplayLastFilledBuffer);
            int normalised = (last >= 1 && last <= 2) ? last - 1 : last;
            if (normalised < 0 || normalised > 1) normalised = 0;
            if (normalised == current) normalised = 1 - normalised;
            return normalised;
        }

        private void ReadLeds(ScreenFrame frame)
        {
            int ledsWriteCount = _renderAccessor.ReadInt32(MmfV3Layout.OffLedsWriteCount);
            int desired = _renderAccessor.ReadInt32(MmfV3Layout.OffWrittenLedsCount);
            // 3 bytes per LED; a count of 0 or less, or one too large for the buffer, reports no
            // LEDs.
            if (desired <= 0 || desired * 3 > MmfV3Layout.LedsBufferBytes)
            {
                frame.LedCount = 0;
                return;
            }

            // The counters sit LedsBufferBytes past each buffer's start; the higher picks buffer
            // 1, and a tie picks buffer 0.
            int selected = _renderAccessor.ReadInt32(MmfV3Layout.OffLedsRenderBuffer1 + MmfV3Layout.LedsBufferBytes);
            int previous = _renderAccessor.ReadInt32(MmfV3Layout.OffLedsRenderBuffer2 + MmfV3Layout.LedsBufferBytes);
            int bufferIndex = previous > selected ? 1 : 0;

            int offset = MmfV3Layout.LedsBufferOffset(bufferIndex);
            // Leds is always LedsBufferBytes long, so the size check above keeps this copy in
            // bounds.
            _renderAccessor.ReadArray(offset, frame.Leds, 0, desired * 3);
            frame.LedCount = desired;

            _lastLedsWriteCount = ledsWriteCount;
        }

        /// <summary>Forwards a touch point.</summary>
        /// <param name="index">Touch point slot, 0-3.</param>
        public void SetTouchPoint(int index, bool pressed, int x, int y)
        {
            // Four slots spaced TouchPointSize apart from OffCursor1, each holding a pressed byte
            // followed by x and y as ints.
            if (index < 0 || index > 3) throw new ArgumentOutOfRangeException("index");
            lock (_sync)
            {
                if (!IsOpen) return;
                int o = MmfV3Layout.OffCursor1 + index * MmfV3Layout.TouchPointSize;
                _renderAccessor.Write(o, (byte)(pressed ? 1 : 0));
                _renderAccessor.Write(o + MmfV3Layout.OffTouchX, x);
                _renderAccessor.Write(o + MmfV3Layout.OffTouchY, y);
            }
        }

        /// <summary>Triggers a virtual-button action by raising its counter.</summary>
        public void TriggerAction(int slot, MmfV3Layout.ScreenAction action)
        {
            if (slot < 0 || slot > 3) throw new ArgumentOutOfRangeException("slot");
            lock (_sync)
            {
                if (!IsOpen) return;
                int o = MmfV3Layout.OffDisplayActionCommand1 + slot * MmfV3Layout.ActionCommandSize;
                // The request id rises on every call, so repeating the same action still looks
                // new; the flag byte at the slot start is written last.
                int counter = _renderAccessor.ReadInt32(o + MmfV3Layout.OffActionRequestId) + 1;
                _renderAccessor.Write(o + MmfV3Layout.OffActionRequestId, counter);
                _renderAccessor.Write(o + MmfV3Layout.OffActionAction, (int)action);
                _renderAccessor.Write(o, (byte)1);
            }
        }

        public void Close()
        {
            lock (_sync)
            {
                // Each clearing step has its own try, so a failing write does not stop the
                // disposal below.
                if (_renderAccessor != null)
                {
                    try { _renderAccessor.Write(MmfV3Layout.OffRequestActive, (byte)0); }
                    catch (Exception) { }
                }
                if (_indexAccessor != null)
                {
                    try
                    {
                        for (int slot = 0; slot < MmfV3Layout.DeviceEntryCount; slot++)
                        {
                            int offset = slot * MmfV3Layout.DeviceEntrySize;
                            // Only the first matching slot is marked unavailable; its serial
                            // stays, so the next Open finds and reuses it.
                            if (ReadAscii(_indexAccessor, offset, 64) == _deviceId)
                            {
                                _indexAccessor.Write(offset + MmfV3Layout.OffDeviceAvailable, (byte)0);
                                break;
                            }
                        }
                    }
                    catch (Exception) { }
                }

                // Views are disposed before the files they come from.
                Dispose(ref _renderAccessor);
                Dispose(ref _renderMmf);
                Dispose(ref _indexAccessor);
                Dispose(ref _indexMmf);
                IsOpen = false;
            }
        }

        private static void Dispose<T>(ref T disposable) where T : class, IDisposable
        {
            if (disposable == null) return;
            try { disposable.Dispose(); }
            catch (Exception) { }
            // Nulled after disposal, so a second Close or Dispose skips it.
            disposable = null;
        }

        public void Dispose()
        {
            Close();
        }

        private static void WriteAscii(MemoryMappedViewAccessor accessor, int offset, int maxLength, string value)
        {
            var bytes = new byte[maxLength];
            if (!string.IsNullOrEmpty(value))
            {
                byte[] encoded = System.Text.Encoding.ASCII.GetBytes(value);
                // At most maxLength - 1 bytes are copied into a zero-filled array, so a terminator
                // always remains: 64 bytes hold up to 63 characters. Encoding.ASCII turns
                // non-ASCII characters into '?'.
                int n = Math.Min(encoded.Length, maxLength - 1);
                Buffer.BlockCopy(encoded, 0, bytes, 0, n);
            }
            accessor.WriteArray(offset, bytes, 0, maxLength);
        }

        private static string ReadAscii(MemoryMappedViewAccessor accessor, int offset, int maxLength)
        {
            var bytes = new byte[maxLength];
            accessor.ReadArray(offset, bytes, 0, maxLength);
            // The string ends at the first zero byte, or at maxLength when there is none.
            int n = Array.IndexOf(bytes, (byte)0);
            if (n < 0) n = maxLength;
            return System.Text.Encoding.ASCII.GetString(bytes, 0, n);
        }

        private static void WriteUnicode(MemoryMappedViewAccessor accessor, int offset, int maxChars, string value)
        {
            var bytes = new byte[maxChars * 2];
            if (!string.IsNullOrEmpty(value))
            {
                byte[] encoded = System.Text.Encoding.Unicode.GetBytes(value);
                // UTF-16 little-endian, 2 bytes per char; (maxChars - 1) * 2 keeps the last char
                // zero, so 64 chars give 128 bytes and up to 63 characters.
                int n = Math.Min(encoded.Length, (maxChars - 1) * 2);
                Buffer.BlockCopy(encoded, 0, bytes, 0, n);
            }
            accessor.WriteArray(offset, bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// Caller-owned pixel storage, so reading a frame does not allocate a fresh array
    /// each time. Surfaces are at most 1920x1080x4.
    /// </summary>
    public sealed class ScreenFrame
    {
        public int Width;
        public int Height;
        public int Stride;
        public int WriteCount;
        public int Brightness;
        public int LedCount;
        public byte[] Pixels = new byte[0];
        /// <summary>
        /// Allocated once at full LED buffer size, which lets ReadLeds copy into it without
        /// resizing.
        /// </summary>
        public byte[] Leds = new byte[MmfV3Layout.LedsBufferBytes];

        /// <summary>
        /// Integer division: stride 1920 and width 480 give 4.
        /// </summary>
        public int BytesPerPixel { get { return Width <= 0 ? 0 : Stride / Width; } }

        /// <summary>
        /// Checks the array's capacity, not how many bytes the last read actually copied.
        /// </summary>
        public bool HasPicture { get { return Width > 0 && Height > 0 && Pixels.Length >= Stride * Height; } }

        internal void EnsurePixelCapacity(int required)
        {
            if (Pixels.Length < required) Pixels = new byte[required];
        }
    }
}
