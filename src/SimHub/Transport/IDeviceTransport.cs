/*
 * Contract for reaching one device: connect, then push telemetry, encoded frames, status LED
 * colors and brightness; instances are disposable.
 */
using System;
using System.Drawing;
using Quabetia.SimHub.Streaming;
using Quabetia.SimHub.Telemetry;

namespace Quabetia.SimHub.Transport
{
    public interface IDeviceTransport : IDisposable
    {
        string Name { get; }
        bool IsConnected { get; }
        void Connect();
        void Disconnect();
        void SendTelemetry(TelemetryValue[] values);
        void SendFrame(EncodedScreenFrame frame);
        void SendStatusLeds(Color[] colors);
        void SendBrightness(int value);
    }
}
