/*
 * Tests MmfV3Screen, which exposes a screen to SimHub through two named memory-mapped files: an
 * index file and a render file. Each test uses its own name prefix and opens the same mappings
 * with CreateOrOpen while the screen is still open, then reads or writes fields at MmfV3Layout
 * offsets. Open and Close set and clear the availability and request flags. TryReadFrame picks up
 * a frame and LEDs written on SimHub's side. SetTouchPoint and TriggerAction write input slots
 * that SimHub would read.
 */
using System.IO.MemoryMappedFiles;
using System.Text;
using Quabetia.SimHub.Mmf;
using Xunit;

namespace Quabetia.SimHub.Tests
{
    /// <summary>SimHub's side of the MMF V3 files is played by a second view of the same mappings.</summary>
    public class MmfV3ScreenTests
    {
        /// <summary>
        /// Reads a fixed-width ASCII field and trims the trailing NUL padding.
        /// </summary>
        private static string Ascii(MemoryMappedViewAccessor view, int offset, int length)
        {
            byte[] bytes = new byte[length];
            view.ReadArray(offset, bytes, 0, length);
            return Encoding.ASCII.GetString(bytes).TrimEnd('\0');
        }

        [Fact]
        public void OpenPublishesTheSlotAndRequestAndCloseFreesIt()
        {
            using (MmfV3Screen screen = new MmfV3Screen("QuabetiaTestA", "WHEEL-1", 3, 7))
            {
                screen.Open(800, 480, "Quabetia F1");
                using (MemoryMappedFile indexFile = MemoryMappedFile.CreateOrOpen(screen.IndexMmfName, MmfV3Layout.IndexMmfSize))
                using (MemoryMappedViewAccessor index = indexFile.CreateViewAccessor())
                using (MemoryMappedFile renderFile = MemoryMappedFile.CreateOrOpen(screen.RenderMmfName, MmfV3Layout.RenderMmfSize))
                using (MemoryMappedViewAccessor render = renderFile.CreateViewAccessor())
                {
                    // The render mapping's name is built from the prefix and both identifiers:
                    // prefix "QuabetiaTestA" with 3 and 7 gives the "_3_7" suffix.
                    Assert.Equal("SimHubDashRenderV3QuabetiaTestA_3_7", screen.RenderMmfName);
                    // The device id sits in a 64-byte field of the index file.
                    Assert.Equal("WHEEL-1", Ascii(index, MmfV3Layout.OffDeviceId, 64));
                    Assert.Equal(3, index.ReadInt32(MmfV3Layout.OffMmfIdentifier1));
                    Assert.Equal(7, index.ReadInt32(MmfV3Layout.OffMmfIdentifier2));
                    Assert.Equal(1, index.ReadByte(MmfV3Layout.OffDeviceAvailable));

                    Assert.Equal(3, render.ReadInt32(MmfV3Layout.OffStructVersion));
                    Assert.Equal(800, render.ReadInt32(MmfV3Layout.OffRequestedRenderWidthPixels));
                    Assert.Equal(480, render.ReadInt32(MmfV3Layout.OffRequestedRenderHeightPixels));
                    Assert.Equal("Quabetia F1", Ascii(render, MmfV3Layout.OffStartupDashboard, 128));
                    Assert.Equal(1, render.ReadByte(MmfV3Layout.OffRequestActive));

                    // Close clears both flags in place, and the second views still see the change
                    // in the mapping.
                    screen.Close();
                    Assert.Equal(0, index.ReadByte(MmfV3Layout.OffDeviceAvailable));
                    Assert.Equal(0, render.ReadByte(MmfV3Layout.OffRequestActive));
                }
            }
        }

        [Fact]
        public void PublishedFrameAndLedsAreReadOnceFromTheNewerBuffer()
        {
            using (MmfV3Screen screen = new MmfV3Screen("QuabetiaTestB", "WHEEL-2", 1, 1))
            {
                // A 4 × 2 render request with no startup dashboard.
                screen.Open(4, 2, null);
                using (MemoryMappedFile renderFile = MemoryMappedFile.CreateOrOpen(screen.RenderMmfName, MmfV3Layout.RenderMmfSize))
                using (MemoryMappedViewAccessor render = renderFile.CreateViewAccessor())
                {
                    // A 4 x 2 BGRA frame in buffer 2, whose update counter is the higher one.
                    byte[] pixels = new byte[32];
                    // The values 1 to 32 fill 4 × 2 pixels of 4 bytes each, all distinct, so a
                    // wrong offset or buffer would show in the comparison.
                    for (int i = 0; i < pixels.Length; i++) pixels[i] = (byte)(i + 1);
                    render.WriteArray(MmfV3Layout.OffDisplayRenderBuffer2, pixels, 0, pixels.Length);
                    // Buffer 1's counter is 4 and buffer 2's is 5, so the reader has to choose
                    // buffer 2.
                    render.Write(MmfV3Layout.OffDisplayRenderBuffer1 + MmfV3Layout.RenderBufferUpdateCountOffset, 4);
                    render.Write(MmfV3Layout.OffDisplayRenderBuffer2 + MmfV3Layout.RenderBufferUpdateCountOffset, 5);
                    render.Write(MmfV3Layout.OffDisplayRenderedWidthPixels, 4);
                    render.Write(MmfV3Layout.OffDisplayRenderedHeightPixels, 2);
                    // One row is 4 pixels × 4 bytes = 16 bytes.
                    render.Write(MmfV3Layout.OffDisplayBytesPerRow, 16);
                    render.Write(MmfV3Layout.OffDisplayBrightness, 80);
                    render.WriteArray(MmfV3Layout.OffLedsRenderBuffer2, new byte[] { 255, 0, 0, 0, 255, 0 }, 0, 6);
                    // Only LED buffer 2 holds colours: two LEDs of 3 bytes each. Its counter
                    // follows the LedsBufferBytes of colour data.
                    render.Write(MmfV3Layout.OffLedsRenderBuffer2 + MmfV3Layout.LedsBufferBytes, 9);
                    render.Write(MmfV3Layout.OffWrittenLedsCount, 2);
                    render.Write(MmfV3Layout.OffDisplayWriteCount, 12);

                    ScreenFrame frame = new ScreenFrame();
                    Assert.True(screen.TryReadFrame(frame));
                    // The bytes per pixel come out as 4, which matches 16 bytes per row for 4
                    // pixels. The write count of 12 is copied into the frame.
                    Assert.Equal(new[] { 4, 2, 16, 12, 80, 4 }, new[] { frame.Width, frame.Height, frame.Stride, frame.WriteCount, frame.Brightness, frame.BytesPerPixel });
                    Assert.Equal(pixels, frame.Pixels);
                    Assert.Equal(2, frame.LedCount);
                    Assert.Equal(new byte[] { 255, 0, 0, 0, 255, 0 }, new[] { frame.Leds[0], frame.Leds[1], frame.Leds[2], frame.Leds[3], frame.Leds[4], frame.Leds[5] });

                    // With nothing new written, a second read returns false, and the read count
                    // field then holds 2.
                    Assert.False(screen.TryReadFrame(frame));
                    Assert.Equal(2, render.ReadInt32(MmfV3Layout.OffReadCount));
                }
            }
        }

        [Fact]
        public void TouchPointsAndActionsAreWritten()
        {
            using (MmfV3Screen screen = new MmfV3Screen("QuabetiaTestC", "WHEEL-3", 1, 2))
            {
                screen.Open(800, 480, null);
                // Touch slot 1 is the second slot, one TouchPointSize after OffCursor1.
                screen.SetTouchPoint(1, true, 120, 45);
                screen.TriggerAction(2, MmfV3Layout.ScreenAction.NextScreen);
                // After two triggers on slot 2, the slot holds an active request with id 2 and
                // NextScreen as its action.
                screen.TriggerAction(2, MmfV3Layout.ScreenAction.NextScreen);

                using (MemoryMappedFile renderFile = MemoryMappedFile.CreateOrOpen(screen.RenderMmfName, MmfV3Layout.RenderMmfSize))
                using (MemoryMappedViewAccessor render = renderFile.CreateViewAccessor())
                {
                    int touch = MmfV3Layout.OffCursor1 + MmfV3Layout.TouchPointSize;
                    Assert.Equal(1, render.ReadByte(touch + MmfV3Layout.OffTouchPressed));
                    Assert.Equal(120, render.ReadInt32(touch + MmfV3Layout.OffTouchX));
                    Assert.Equal(45, render.ReadInt32(touch + MmfV3Layout.OffTouchY));

                    // Action slot 2 starts two ActionCommandSize steps after the first slot.
                    int action = MmfV3Layout.OffDisplayActionCommand1 + 2 * MmfV3Layout.ActionCommandSize;
                    Assert.Equal(1, render.ReadByte(action + MmfV3Layout.OffActionRequestActive));
                    Assert.Equal(2, render.ReadInt32(action + MmfV3Layout.OffActionRequestId));
                    Assert.Equal((int)MmfV3Layout.ScreenAction.NextScreen, render.ReadInt32(action + MmfV3Layout.OffActionAction));
                }
            }
        }
    }
}
