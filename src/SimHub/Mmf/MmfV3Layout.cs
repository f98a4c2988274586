/*
 * Names and byte offsets for the memory-mapped files exchanged with SimHub. There is an index file
 * of fixed-size device entries, and one render file per device whose header, double-buffered
 * display area and double-buffered LED area sit at the constants below. Readers and writers must
 * agree on these offsets, since nothing in the files describes its own layout. The name helpers
 * build each file name from a hardware family id and the two identifiers stored in a device entry.
 */
using System;

namespace Quabetia.SimHub.Mmf
{
    /// <summary>
    /// Memory-mapped-file layout shared with SimHub's dash devices: one shared index
    /// file listing the devices, and one render file per device.
    /// </summary>
    public static class MmfV3Layout
    {
        // "<hardwareFamilyId>SimHubDashIndexV3" / "SimHubDashRenderV3<hardwareFamilyId>_<mmfIdentifier1>_<mmfIdentifier2>"
        public const string IndexMmfSuffix = "SimHubDashIndexV3";
        public const string RenderMmfPrefix = "SimHubDashRenderV3";

        // Fixed sizes regardless of which render slot a device writes.
        public const int RenderBufferBytes = 8294400;
        public const int LedsBufferBytes = 6144;
        public const int RenderMmfSize = 16603161;      // per-device render file
        /// <summary>
        /// Equals DeviceEntrySize times DeviceEntryCount (841 × 10), so the entries sit back to
        /// back; entry 2's availability field, for example, is at 2 × 841 + 584 = 2266.
        /// </summary>
        public const int IndexMmfSize = 8410;           // shared index file

        // Device entry layout inside the index file.
        public const int DeviceEntrySize = 841;
        public const int DeviceEntryCount = 10;

        #region Device entry (offsets relative to the start of that entry's block)

        public const int OffDeviceId = 0;             // int32
        public const int OffMmfIdentifier1 = 4 * 16;  // int32
        public const int OffMmfIdentifier2 = (4 * 16) + 4;   // int32
        public const int OffDeviceInfo = (4 * 18);    // 512 bytes
        /// <summary>
        /// Ends at byte 588 of the 841-byte entry.
        /// </summary>
        public const int OffDeviceAvailable = (4 * 18) + 512; // int32

        #endregion

        #region Render file (offsets relative to the start of a device's own render file)

        public const int OffStructVersion = 0;               // int32
        public const int OffRequestedRenderWidthPixels = 4;  // int32
        public const int OffRequestedRenderHeightPixels = 8; // int32
        public const int OffRequestDoubleBuffer = 12;        // byte
        /// <summary>
        /// Fields are packed with no alignment padding: this 128-byte block ends at 141, where the
        /// int32 touch mode begins, so multi-byte values must be read unaligned.
        /// </summary>
        public const int OffStartupDashboard = 13;           // 128 bytes
        public const int OffRequestedTouchMode = 141;        // int32, TouchMode
        public const int OffEnableTouchTraces = 145;         // byte
        public const int OffReadTimeout = 146;               // int32
        public const int OffRequester = 150;                 // 128 bytes
        public const int OffReadCount = 278;
        public const int OffRequestActive = 282;             // byte
        public const int OffRequestHeaderExpansion = 283;

        public const int OffCursor1 = 512;

        public const int OffLedsBufferCurrentlyWritten = 16590465;  // int32
        public const int OffLedsLastFilledBuffer = 16590469;        // int32
        public const int OffLedsWriteCount = 16590473;              // int32
        public const int OffWrittenLedsCount = 16590477;            // int32
        /// <summary>
        /// Each buffer is followed by 132 bytes: display buffer 2 ends at 8295933 + 8294400 =
        /// 16590333 while the LED fields start at 16590465, and LED buffer 2 ends at 16603029 with
        /// RenderMmfSize 132 bytes further on.
        /// </summary>
        public const int OffLedsRenderBuffer1 = 16590609;           // 6144 bytes
        public const int OffLedsRenderBuffer2 = 16596885;           // 6144 bytes

        #endregion

        #region DashTouchPoint

        public const int TouchPointSize = 9;
        public const int OffTouchPressed = 0;
        public const int OffTouchX = 1;
        public const int OffTouchY = 5;

        public enum TouchMode : int
        {
            Unchanged = 0,
            ForceLeftRight = 1,
            ForceAdvanced = 2,
        }

        #endregion

        #region Display action command

        public const int ActionCommandSize = 44;
        /// <summary>
        /// Command 1 spans bytes 548 to 591; the three fields below are relative to its start, so
        /// its action value is at 556.
        /// </summary>
        public const int OffDisplayActionCommand1 = 548;

        public const int OffActionRequestActive = 0;   // int32
        public const int OffActionRequestId = 4;       // int32
        public const int OffActionAction = 8;          // int32, ScreenAction

        public enum ScreenAction : int
        {
            Unset = 0, ActionA = 1, ActionB = 2, ActionC = 4, ActionD = 5,
            PreviousScreen = 6, NextScreen = 7, FirstScreen = 8,
        }

        #endregion

        #region SimHub status / display buffer metadata

        public const int OffSimHubConnected = 724;                  // bool
        public const int OffExternalLedsHardwareID = 725;           // int32

        public const int OffGlobalWriteCount = 1237;                // int32

        public const int OffDisplayBufferCurrentlyWritten = 1241;   // int32 (index 0/1)
        public const int OffDisplayLastFilledBuffer = 1245;         // int32 (last completed index)
        public const int OffDisplayWriteCount = 1249;               // int32 (total completed frames)
        public const int OffDisplayRenderedDataSize = 1253;         // int32
        public const int OffDisplayRenderedWidthPixels = 1257;      // int32
        public const int OffDisplayRenderedHeightPixels = 1261;     // int32
        public const int OffDisplayBytesPerRow = 1265;              // int32
        public const int OffDisplayBrightness = 1269;               // int32
        /// <summary>
        /// Ends exactly at 1401, where display buffer 1 begins; buffer 2 starts RenderBufferBytes
        /// plus 132 bytes later.
        /// </summary>
        public const int OffDisplayRenderingHeaderExpansion = 1273; // 128 bytes
        public const int OffDisplayRenderBuffer1 = 1401;
        public const int OffDisplayRenderBuffer2 = 8295933;

        public static int RenderBufferOffset(int index)
        {
            // Any index other than 1, including out-of-range values, maps to buffer 1, so a stale
            // or corrupt index still yields an offset inside the file.
            return index == 1 ? OffDisplayRenderBuffer2 : OffDisplayRenderBuffer1;
        }

        public static int LedsBufferOffset(int index)
        {
            return index == 1 ? OffLedsRenderBuffer2 : OffLedsRenderBuffer1;
        }

        /// <summary>
        /// Equal to RenderBufferBytes; measured from either display buffer's start it lands on the
        /// first byte past that buffer's pixels, inside the 132 bytes that follow.
        /// </summary>
        public const int RenderBufferUpdateCountOffset = 8_294_400;

        #endregion

        public static string IndexMmfName(string hardwareFamilyId)
        {
            // C# concatenation treats a null family id as empty, giving just the suffix.
            return hardwareFamilyId + IndexMmfSuffix;
        }

        public static string RenderMmfName(string hardwareFamilyId, int mmfIdentifier1, int mmfIdentifier2)
        {
            // The identifiers are written as decimal text, for example
            // "SimHubDashRenderV3QuabetiaWheel_3_7".
            return RenderMmfPrefix + hardwareFamilyId + "_" + mmfIdentifier1 + "_" + mmfIdentifier2;
        }
    }
}
