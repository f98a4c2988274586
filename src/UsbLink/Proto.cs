/*
 * Channel numbers, per-channel message type codes, link modes and result codes for the USB link
 * protocol. Type codes repeat across channels, with 0x01 and 0x07 used on several, so a type only
 * has meaning together with its channel.
 */
namespace Quabetia.UsbLink
{
    public static class Proto
    {
        /// <summary>
        /// Channels 0x00 to 0x06; each group of type constants below belongs to the channel named
        /// in its prefix.
        /// </summary>
        public const byte ChLink = 0x00;
        public const byte ChCan = 0x01;
        public const byte ChFile = 0x02;

        public const byte ChScreen = 0x03;
        public const byte ChTele = 0x04;
        public const byte ChLed = 0x05;
        public const byte ChInput = 0x06;

        public const byte LinkInfo = 0x01;
        public const byte LinkPing = 0x02;
        public const byte LinkSetMode = 0x03;

        public const byte CanFrames = 0x01;
        public const byte CanFramesIn = 0xC0;
        public const byte CanFlagTxEcho = 0x20;
        public const byte CanFlagIde = 0x01;
        public const byte CanFlagFd = 0x04;

        /// <summary>
        /// Screen channel types; ScreenFrame here is a type code and not the ScreenFrame class used
        /// by the display.
        /// </summary>
        public const byte ScreenFrame = 0x01;
        public const byte ScreenSetBrightness = 0x02;
        public const byte ScreenGetStatus = 0x07;
        public const byte ScreenKeyframeReq = 0xC0;

        public const byte LedSetRgb = 0x01;
        public const byte LedSetBrightness = 0x02;

        public const byte InputGetState = 0x07;
        public const byte InputState = 0xC0;

        public const byte TeleValues = 0x01;
        public const byte TeleGetStatus = 0x07;
        public const byte TeleClearCounters = 0x08;
        public const byte TeleGetMap = 0x09;
        public const int TeleIdStore = 0x8000;
        public const int TelePairSize = 6;

        /// <summary>
        /// Values 0 to 2, grouped with the link channel's LinkSetMode type.
        /// </summary>
        public const byte ModeNormal = 0;
        public const byte ModeSimExtern = 1;
        public const byte ModeSimIntern = 2;

        /// <summary>
        /// Result codes are not contiguous, so they must be compared by value, not by range.
        /// </summary>
        public const int Ok = 0;
        public const int ErrNotSupported = 5;
        public const int ErrFull = 11;
        public const int ErrNotFound = 8;
        public const int ErrTimeout = 131;
        public const int ErrGone = 130;
    }
}
