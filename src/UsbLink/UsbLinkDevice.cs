/*
 * Wraps one native USB link handle. Enumerate lists attached devices, the constructor opens one by
 * path, and Dispose closes it. The instance methods pass the handle to the library and turn most
 * nonzero result codes into a UsbLinkException naming the operation. Receive instead returns null
 * for the timeout code, and TxPending reports 0 on failure.
 */
using System;
using System.Runtime.InteropServices;

namespace Quabetia.UsbLink
{
    /// <summary>
    /// An open connection to one device through the USB link library.
    /// </summary>
    public sealed class UsbLinkDevice : IDisposable
    {
        /// <summary>Result code of a receive that got no message in time.</summary>
        private const int NoMessage = Proto.ErrTimeout;

        /// <summary>
        /// Set by usblink_open and zeroed by Dispose, so a second Dispose does not close it again.
        /// </summary>
        private IntPtr _handle;

        /// <summary>The devices currently attached, at most 32.</summary>
        public static Native.Device[] Enumerate()
        {
            Native.Device[] devices = new Native.Device[32];
            uint count;
            // The library reports how many devices it found, and the array is cut to that count
            // but never beyond its 32 slots. Example: 3 found gives 3 entries, and 40 gives 32.
            // The long cast keeps a large uint count from wrapping negative.
            Native.usblink_enumerate(devices, (uint)devices.Length, out count);
            Array.Resize(ref devices, (int)Math.Min((long)count, devices.Length));
            return devices;
        }

        public UsbLinkDevice(string path)
        {
            // On a nonzero result the constructor throws, so no instance exists that holds an
            // unopened handle.
            int result = Native.usblink_open(path, out _handle);
            if (result != 0)
            {
                throw new UsbLinkException(result, "open");
            }
        }

        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                Native.usblink_close(_handle);
                _handle = IntPtr.Zero;
            }
        }

        public Native.Info GetInfo()
        {
            // A 512-byte scratch buffer is passed along with the info struct; only the struct is
            // returned.
            byte[] buffer = new byte[512];
            Native.Info info;
            uint written;
            int result = Native.usblink_get_info(_handle, out info, buffer, 512u, out written);
            if (result != 0)
            {
                throw new UsbLinkException(result, "info");
            }
            return info;
        }

        public void Send(byte channel, byte type, byte[] payload)
        {
            // A null payload is sent with length 0.
            Send(channel, type, payload, payload != null ? payload.Length : 0);
        }

        public void Send(byte channel, byte type, byte[] payload, int length)
        {
            // An explicit length lets a caller send only the first bytes of a reused larger
            // buffer.
            int result = Native.usblink_send(_handle, channel, type, payload, (uint)length);
            if (result != 0)
            {
                throw new UsbLinkException(result, "send");
            }
        }

        /// <summary>Bytes still waiting to be sent, or 0 when unknown.</summary>
        public int TxPending
        {
            get
            {
                uint pending;
                uint other;
                // A failed query also yields 0, so 0 means either nothing pending or unknown; the
                // second output is discarded.
                if (Native.usblink_tx_pending(_handle, out pending, out other) != 0)
                {
                    return 0;
                }
                return (int)pending;
            }
        }

        /// <summary>Sends a message and returns the payload of the answer.</summary>
        public byte[] Request(byte channel, byte type, byte[] payload, uint timeoutMs = 1000u)
        {
            // Replies up to 65,536 bytes fit; the array is then trimmed to the reported length, so
            // a 20-byte answer returns 20 elements.
            byte[] response = new byte[65536];
            uint length;
            int result = Native.usblink_request(_handle, channel, type, payload,
                (uint)(payload != null ? payload.Length : 0),
                response, (uint)response.Length, out length, timeoutMs);
            if (result != 0)
            {
                throw new UsbLinkException(result, "request");
            }
            Array.Resize(ref response, (int)length);
            return response;
        }

        /// <summary>
        /// Waits for a message. Returns channel, type and a copy of the
        /// payload, or null when none arrived in time.
        /// </summary>
        public Tuple<byte, byte, byte[]> Receive(byte[] buffer, uint timeoutMs)
        {
            Native.Message message;
            int result = Native.usblink_receive(_handle, out message, buffer, (uint)buffer.Length, timeoutMs);
            // A timeout is an expected outcome here and maps to null rather than an exception.
            if (result == NoMessage)
            {
                return null;
            }
            if (result != 0)
            {
                throw new UsbLinkException(result, "receive");
            }

            // The payload is copied into a new managed array of message.length bytes, so the
            // returned bytes do not refer to native memory.
            byte[] payload = new byte[(int)message.length];
            Marshal.Copy(message.payload, payload, 0, (int)message.length);
            return Tuple.Create(message.channel, message.type, payload);
        }
    }
}
