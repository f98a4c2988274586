using System;
using System.Runtime.InteropServices;

namespace Quabetia.UsbLink
{
    /// <summary>
    /// A failed call into the USB link library, with its result code and the
    /// library's text for it.
    /// </summary>
    public sealed class UsbLinkException : Exception
    {
        public int Code { get; }

        /// <summary>
        /// The message reads like "send: &lt;library text&gt; (0x1F)"; the code is formatted in at
        /// least two hex digits.
        /// </summary>
        public UsbLinkException(int code, string where)
            : base(string.Format("{0}: {1} (0x{2:X2})",
                where,
                Marshal.PtrToStringAnsi(Native.usblink_result_text(code)),
                code))
        {
            Code = code;
        }
    }
}
