/*
 * P/Invoke bindings for the native USB link library, with structs that mirror its C layouts field
 * by field. All calls use cdecl, and most return an int result code that usblink_result_text can
 * describe. A path from usblink_enumerate is opened into a handle. The handle is then used for
 * info, send, request, receive and queue queries, and is released with usblink_close.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Quabetia.UsbLink
{
    public static class Native
    {
        /// <summary>
        /// Resolved at the first call of any import, so the library must be loadable from the
        /// process search path by then.
        /// </summary>
        public const string Dll = "usblink.dll";

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint usblink_api_version();

        /// <summary>
        /// Returned as a raw pointer so the marshaller does not try to free the native text;
        /// converting it is left to the caller.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr usblink_result_text(int result);

        /// <summary>
        /// The caller allocates the array, cap gives its number of slots, and count reports how
        /// many were filled.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int usblink_enumerate([Out] Device[] list, uint cap, out uint count);

        /// <summary>
        /// The path is marshalled as an ANSI string.
        /// </summary>
        [DllImport(Dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int usblink_open(string path, out IntPtr handle);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int usblink_close(IntPtr handle);

        /// <summary>
        /// The optional extra bytes land in the caller's buffer of extraCap bytes, and extraLen
        /// gives how many were written.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int usblink_get_info(IntPtr handle, out Info info, byte[] extra, uint extraCap, out uint extraLen);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int usblink_send(IntPtr handle, byte channel, byte type, byte[] payload, uint length);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int usblink_tx_pending(IntPtr handle, out uint pending, out uint capacity);

        /// <summary>
        /// The reply is written into the caller's buffer of replyCap bytes, and replyLen gives its
        /// length; the call waits at most timeoutMs.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int usblink_request(IntPtr handle, byte channel, byte type, byte[] payload, uint length,
            byte[] reply, uint replyCap, out uint replyLen, uint timeoutMs);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int usblink_receive(IntPtr handle, out Message message, byte[] buffer, uint cap, uint timeoutMs);

        /// <summary>
        /// Sequential layout with inline fixed-size ANSI text of 260 and 64 chars; adding or
        /// reordering fields breaks the match with the native struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct Device
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string path;
            public ushort hw_id;
            public uint serial;
            public byte role;
            public byte iface;
            public byte in_use;
            public byte reserved;
            public uint owner_pid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string name;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Info
        {
            public ushort protocol_version;
            public ushort hw_id;
            public uint serial;
            public byte role;
            public byte fw_major;
            public byte fw_minor;
            public byte fw_patch;
            public ushort max_message;
            public byte channel_count;
            public byte reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Message
        {
            public byte channel;
            public byte type;
            public byte seq;
            public byte reserved;
            public uint length;
            /// <summary>
            /// Left as a raw pointer; it is not marshalled into managed memory automatically.
            /// </summary>
            public IntPtr payload;
        }
    }
}
