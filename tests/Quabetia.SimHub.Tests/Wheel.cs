using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using GameReaderCommon;
using Quabetia.SimHub.Devices;
using SimHub.Plugins;
using SimHub.Plugins.Devices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quabetia.SimHub.Tests
{
    /// <summary>
    /// A QuabetiaDevice made by the registry's factory and driven as SimHub drives it, over the
    /// usblink stand-in wheel, whose capture file records what the plugin sent.
    /// </summary>
    internal sealed class Wheel : IDisposable
    {
        /// <summary>
        /// Every name is written on each construction. A name missing from settings is set to null,
        /// which removes any value left by an earlier Wheel.
        /// </summary>
        private static readonly string[] Settings =
            { "SCREEN", "LEDS", "BLOB_VERSION", "BLOB_CRC", "TELEMETRY", "RATE", "BUFFER", "CAPTURE" };

        [DllImport("usblink.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int usblink_stub_inject(byte channel, byte type, byte[] payload, uint length);

        public readonly PluginManager Host = new PluginManager();
        public readonly QuabetiaDevice Device;
        public readonly string Capture = Path.GetTempFileName();
        private bool _ended;

        /// <param name="settings">Stand-in settings by name without the USBLINK_STUB_ prefix.</param>
        /// <param name="beforeInit">Runs on the new device before Init, as restored settings would.</param>
        public Wheel(Dictionary<string, string> settings = null, Action<QuabetiaDevice> beforeInit = null)
        {
            foreach (string name in Settings)
            {
                string value = null;
                if (settings != null) settings.TryGetValue(name, out value);
                // CAPTURE always points to this Wheel's own temporary file, whatever settings
                // holds.
                Environment.SetEnvironmentVariable("USBLINK_STUB_" + name, name == "CAPTURE" ? Capture : value);
            }

            Host.SetPropertyValue("DataCorePlugin.CurrentGame", "AssettoCorsa");
            Host.SetPropertyValue("DataCorePlugin.GameData.SpeedKmh", 120.0);
            Host.SetPropertyValue("DataCorePlugin.GameData.Rpms", 5000.0);
            Host.SetPropertyValue("DataCorePlugin.GameData.MaxRpm", 10000.0);

            // Only the first device the registry lists is built.
            Device = (QuabetiaDevice)new QuabetiaDevicesRegistry().GetDevices().First().Factory();
            if (beforeInit != null) beforeInit(Device);
            Device.Init(Host);
        }

        /// <summary>Waits until the link is up and the worker has finished opening the wheel.</summary>
        public Wheel Connected()
        {
            // The connected state alone is not enough. Waiting also requires at least one captured
            // message on channel 4 with type 9.
            WaitFor(() => Device.GetDeviceState() == DeviceState.Connected && Sent(4, 9).Any());
            return this;
        }

        public static void WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            // Polls every 20 ms and fails the test through Assert once the limit passes, which is
            // 10 s by default.
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.ElapsedMilliseconds < milliseconds, "timed out waiting");
                Thread.Sleep(20);
            }
        }

        public void Tick(int times = 1)
        {
            // One GameData is reused for all ticks and passed by ref, as DataUpdate takes it.
            GameData data = new GameData();
            for (int i = 0; i < times; i++) Device.DataUpdate(Host, ref data);
        }

        /// <summary>Ticks until the condition holds.</summary>
        public void TickUntil(Func<bool> condition)
        {
            // Each poll ticks once before checking, so the device keeps advancing about every 20
            // ms while the test waits.
            WaitFor(() => { Tick(); return condition(); });
        }

        public List<Wire.Message> Sent(byte channel, byte type)
        {
            // The whole capture file is reread on each call, so later calls also see messages sent
            // since the last one.
            return Wire.ReadCapture(Capture).Where(m => m.Channel == channel && m.Type == type).ToList();
        }

        public void Inject(byte channel, byte type, params byte[] payload)
        {
            Assert.Equal(0, usblink_stub_inject(channel, type, payload, (uint)payload.Length));
        }

        public void End()
        {
            // The flag keeps Dispose after an explicit End from calling Device.End a second time.
            if (_ended) return;
            _ended = true;
            Device.End();
        }

        public void Dispose()
        {
            End();
            File.Delete(Capture);
        }
    }
}
