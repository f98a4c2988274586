namespace Quabetia.SimHub.Streaming
{
    /// <summary>
    /// One encoded screen frame, ready for transport: a continuation frame or a keyframe.
    /// </summary>
    public sealed class EncodedScreenFrame
    {
        /// <summary>Backing buffer; only the first Length bytes are valid.</summary>
        public byte[] Buffer;
        public int Length;

        public int HeaderBytes;
        public int TileTableBytes;
        public int PayloadBytes;

        /// <summary>Uncompressed pixel bytes.</summary>
        public int RawBytes;
        public ScreenCodec Codec;

        /// <summary>Pixel format the header declares.</summary>
        public ScreenPixelFormat PixelFormat;

        public ushort Sequence;

        public bool IsKeyframe;
        public int TileCount;
        public int PendingTiles;
        public int TotalTiles;

        /// <summary>Compressed pixel bytes over raw pixel bytes; smaller is better.</summary>
        public double CompressionRatio
        {
            // An empty frame reports 1.0 rather than dividing by zero.
            get { return RawBytes <= 0 ? 1.0 : (double)PayloadBytes / RawBytes; }
        }
    }
}
