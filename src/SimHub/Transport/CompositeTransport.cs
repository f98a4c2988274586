using System.Drawing;
using Quabetia.SimHub.Streaming;
using Quabetia.SimHub.Telemetry;
using Quabetia.SimHub.Devices;

namespace Quabetia.SimHub.Transport
{
    /// <summary>
    /// Writes to the device link and to the diagnostics counters in one call.
    ///
    /// The counters stay observable on the settings page whether or not the link
    /// works.
    /// </summary>
    public sealed class CompositeTransport : IDeviceTransport
    {
        readonly LoggingTransport _diagnostics;
        readonly UsbLinkTransport _usb;

        public CompositeTransport(LoggingTransport diagnostics, UsbLinkTransport usb)
        {
            _diagnostics = diagnostics;
            _usb = usb;
        }

        // Diagnostics counts what the device WOULD receive, so it connects even with
        // no hardware attached. USB is optional.
        public string Name
        {
            // The USB name is preferred once the link is up; otherwise the diagnostics name shows.
            get { return _usb.IsConnected ? _usb.Name : _diagnostics.Name; }
        }

        public bool IsConnected
        {
            // Connected as soon as diagnostics is, so it reads true even with no wheel attached.
            get { return _diagnostics.IsConnected || _usb.IsConnected; }
        }

        public int PendingBytes
        {
            get { return _usb.PendingBytes; }
        }

        public int LinkCapacityBytesPerSecond
        {
            get { return _usb.LinkCapacityBytesPerSecond; }
        }

        public void Connect()
        {
            // Diagnostics connects first, so counting starts even if the USB connect fails or
            // throws.
            _diagnostics.Connect();
            _usb.Connect();
        }

        public void Disconnect()
        {
            _usb.Disconnect();
            _diagnostics.Disconnect();
        }

        public void SendTelemetry(TelemetryValue[] values)
        {
            // Diagnostics runs before USB each time, so its counters are updated even when the USB
            // send throws.
            _diagnostics.SendTelemetry(values);
            _usb.SendTelemetry(values);
        }

        public void SendFrame(EncodedScreenFrame frame)
        {
            _diagnostics.SendFrame(frame);
            _usb.SendFrame(frame);
        }

        public void SendStatusLeds(Color[] colors)
        {
            _diagnostics.SendStatusLeds(colors);
            _usb.SendStatusLeds(colors);
        }

        public void SendBrightness(int value)
        {
            _diagnostics.SendBrightness(value);
            _usb.SendBrightness(value);
        }

        public void Dispose()
        {
            // The link lets go first.
            _usb.Dispose();
            // Disposed second, so diagnostics keeps counting until the link is gone.
            _diagnostics.Dispose();
        }
    }
}
