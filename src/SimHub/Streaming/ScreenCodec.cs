/*
 * Byte-sized tags for a screen frame's encoding and pixel format.
 */
namespace Quabetia.SimHub.Streaming
{
    public enum ScreenCodec : byte
    {
        Raw = 0,
        Lz4Block = 1
    }

    public enum ScreenPixelFormat : byte
    {
        Unknown = 0,
        Rgb565LittleEndian = 1
    }
}
