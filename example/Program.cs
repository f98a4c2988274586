/*
 * Runs the plugin and the first registered device the way a host would, with the PluginManager as
 * the only link between them: the property values set on it are what the plugin and device read
 * each tick, and its InputTriggered event feeds the press counter. File timestamps taken before
 * the plugin starts let ReportPlugin tell afterwards whether the plugin wrote its files. The
 * device settings file is read before Init and written back after the report, so the next run
 * starts from this run's settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using GameReaderCommon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quabetia.SimHub;
using Quabetia.SimHub.Devices;
using Quabetia.SimHub.Streaming;
using Quabetia.SimHub.Telemetry;
using Quabetia.SimHub.Update;
using SimHub.Plugins;
using SimHub.Plugins.Devices;

namespace Quabetia.Example
{
    /// <summary>
    /// Plays SimHub's part for the plugin: loads property values, starts the plugin class,
    /// creates the first device of the registry, restores its saved settings, ticks both for a
    /// few seconds while the speed and RPM change, fires the plugin's action once, prints what
    /// happened, saves the device settings and ends the device, then the plugin.
    /// </summary>
    public static class Program
    {
        private const int TickMs = 33;
        private const int RunSeconds = 4;

        [DllImport("usblink.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int usblink_stub_inject(byte channel, byte type, byte[] payload, uint length);

        public static int Main(string[] args)
        {
            // The first argument, if given, names the properties file; otherwise properties.json
            // beside the executable is used.
            string propertiesFile = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "properties.json");
            PluginManager host = new PluginManager();
            Dictionary<string, object> properties = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(propertiesFile));
            foreach (KeyValuePair<string, object> property in properties) host.SetPropertyValue(property.Key, property.Value);
            int inputsPressed = 0;
            // Only presses are counted, and releases are ignored; Interlocked keeps the count
            // right if the event is raised on another thread.
            host.InputTriggered += (name, pressed) => { if (pressed) Interlocked.Increment(ref inputsPressed); };
            // Captured before the plugin starts, so any later write changes the time. For a
            // missing file this gives a fixed placeholder time, so a file created during the run
            // also counts as written.
            DateTime catalogBefore = File.GetLastWriteTimeUtc(PropertyCatalog.DefaultPath);
            DateTime valuesBefore = File.GetLastWriteTimeUtc(LiveValues.ValuesPath);

            IDataPlugin plugin = StartPlugin(host);

            Console.WriteLine("Descriptors:");
            List<DeviceDescriptor> descriptors = new QuabetiaDevicesRegistry().GetDevices().ToList();
            foreach (DeviceDescriptor d in descriptors) Console.WriteLine("  " + d.Brand + " " + d.Name + " (" + d.DeviceTypeID + ", up to " + d.MaximumInstances + ")");

            // Throws if the registry yields no descriptors, and the cast throws if the factory
            // makes anything other than a QuabetiaDevice.
            DeviceDescriptor descriptor = descriptors[0];
            QuabetiaDevice device = (QuabetiaDevice)descriptor.Factory();
            // This is the same path that is saved at the end, one file per device type ID.
            string settingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginsData", "Devices", descriptor.DeviceTypeID + ".json");
            if (File.Exists(settingsFile))
            {
                device.SetSettings(JToken.Parse(File.ReadAllText(settingsFile)), false);
                Console.WriteLine("Restored settings from " + settingsFile + " (bound serial " + device.Usb.BoundSerial.ToString("X8") + ")");
            }

            // The connection wait gives up after 3 s, polling every 50 ms, and the run goes on
            // even if the device never connects.
            device.Init(host);
            Stopwatch clock = Stopwatch.StartNew();
            while (device.GetDeviceState() != DeviceState.Connected && clock.ElapsedMilliseconds < 3000) Thread.Sleep(50);

            long wireBytes = 0, rawBytes = 0, framesSeen = 0;
            // The fallback of 8000 is used only when the property is absent; a present value must
            // convert to a number.
            double maxRpm = Convert.ToDouble(host.GetPropertyValue("DataCorePlugin.GameData.MaxRpm") ?? 8000.0, CultureInfo.InvariantCulture);
            // 4 * 1000 / 33 = 121 ticks in integer division, which is about 4 s plus the time each
            // tick's work takes.
            int ticks = RunSeconds * 1000 / TickMs;
            GameData data = new GameData();
            for (int tick = 0; tick < ticks; tick++)
            {
                // Progress runs from 0 to 120/121 and never reaches 1. At the last tick the speed
                // is 247.9 and, with a max RPM of 8000, the RPM is 900 + 7100 * 120/121 ≈ 7941.
                double progress = (double)tick / ticks;
                host.SetPropertyValue("DataCorePlugin.GameData.SpeedKmh", Math.Round(250 * progress, 1));
                host.SetPropertyValue("DataCorePlugin.GameData.Rpms", Math.Round(900 + (maxRpm - 900) * progress));
                // Wheel button 1 pressed for a moment half-way through.
                if (tick == ticks / 2) usblink_stub_inject(6, 0xC0, new byte[] { 1, 0 }, 2);
                // The release comes 5 ticks after the press at tick 60, so about 165 ms later.
                if (tick == ticks / 2 + 5) usblink_stub_inject(6, 0xC0, new byte[] { 0, 0 }, 2);
                // The plugin's action, fired as a bound button fires it.
                if (tick == ticks / 4) host.TriggerAction("QuabetiaPlugin.ExportTelemetryList");

                // The plugin updates before the device on each tick, and both get the same data
                // reference.
                plugin.DataUpdate(host, ref data);
                device.DataUpdate(host, ref data);
                QuabetiaDisplay display = device.Display;
                // Bytes are added only when FramesSent grew since the last tick, and only the
                // latest frame's counts are taken, so at most one frame per tick enters the
                // totals.
                if (display != null && display.FramesSent > framesSeen)
                {
                    framesSeen = display.FramesSent;
                    wireBytes += display.LastWireBytes;
                    rawBytes += display.LastRawBytes;
                }
                Thread.Sleep(TickMs);
            }

            Report(device, wireBytes, rawBytes, inputsPressed);
            ReportPlugin(plugin, catalogBefore, valuesBefore);

            // The folder may not exist on the first run, and WriteAllText needs it.
            Directory.CreateDirectory(Path.GetDirectoryName(settingsFile));
            File.WriteAllText(settingsFile, device.GetSettings(false, false).ToString());
            Console.WriteLine("Saved settings to " + settingsFile);
            // The device ends before the plugin, the reverse of the start order.
            device.End();
            plugin.End(host);
            return 0;
        }

        /// <summary>
        /// Creates and starts the plugin as SimHub does. Main only names the plugin's interfaces:
        /// under Mono the plugin class loads once the host exists (see the SimHub stand-in).
        /// </summary>
        private static IDataPlugin StartPlugin(PluginManager host)
        {
            // PluginManager is assigned before Init, so Init can already use the host.
            QuabetiaPlugin plugin = new QuabetiaPlugin { PluginManager = host };
            plugin.Init(host);
            return plugin;
        }

        private static void ReportPlugin(IDataPlugin plugin, DateTime catalogBefore, DateTime valuesBefore)
        {
            // A null AvailableUpdate is reported as no update found so far.
            UpdateInfo update = ((QuabetiaPlugin)plugin).AvailableUpdate;
            Console.WriteLine("Plugin update:   " + (update == null ? "none found by now" : update.Version + " available")
                + " (installed " + QuabetiaPlugin.PluginVersion + ")");
            string catalog = PropertyCatalog.DefaultPath;
            // The catalog is parsed only when its time changed, and the entries of its
            // "properties" member are counted.
            Console.WriteLine("Property list:   " + (File.GetLastWriteTimeUtc(catalog) == catalogBefore
                ? "not written"
                : catalog + ", " + JObject.Parse(File.ReadAllText(catalog))["properties"].Count() + " properties"));
            Console.WriteLine("Live values:     " + (File.GetLastWriteTimeUtc(LiveValues.ValuesPath) == valuesBefore
                ? "not written (no fresh request stood in " + LiveValues.RequestPath + ")"
                : LiveValues.ValuesPath));
        }

        private static void Report(QuabetiaDevice device, long wireBytes, long rawBytes, int inputsPressed)
        {
            QuabetiaDisplay display = device.Display;
            Console.WriteLine();
            Console.WriteLine("Device state:    " + device.GetDeviceState());
            // A serial of 0 means no wheel is bound. Otherwise it prints as eight hex digits, for
            // example 0x1A2B gives 00001A2B.
            Console.WriteLine("Wheel bound:     " + (device.Usb.BoundSerial == 0 ? "none" : "serial " + device.Usb.BoundSerial.ToString("X8")));
            Console.WriteLine("Output mode:     " + device.DisplaySettings.OutputMode + " (wheel mode " + device.Usb.DesiredMode + ")");
            if (display == null)
            {
                Console.WriteLine("Screen:          not running");
            }
            else
            {
                Console.WriteLine("Frames:          " + display.FramesReceived + " in, " + display.FramesSent + " sent, "
                    + wireBytes + " wire bytes for " + rawBytes + " raw bytes");
                // Any codec other than Lz4Block is reported as raw.
                Console.WriteLine("Last frame:      " + (display.LastCodec == ScreenCodec.Lz4Block ? "LZ4" : "raw") + ", "
                    + display.LastTileCount + " of " + display.Encoder.TotalTiles + " tiles, " + display.LastPendingTiles + " pending");
                Console.WriteLine("LED updates:     " + display.LedUpdatesReceived + " received, " + device.Diagnostics.StatusLedUpdatesSent + " sent");
            }
            // With no values, the load error is shown if there is one; otherwise the fallback text
            // is shown.
            Console.WriteLine("Telemetry:       " + (device.Telemetry.Count == 0
                ? "none (" + (device.Telemetry.LoadError ?? "the wheel carries no list") + ")"
                : device.Telemetry.Count + " values, " + device.Telemetry.ResolvedCount + " resolved"));
            foreach (TelemetryValue value in device.Telemetry.Values)
                Console.WriteLine("  signal " + value.Assignment.Signal + " " + value.Assignment.Property + " = " + value.Display);
            Console.WriteLine("Inputs pressed:  " + inputsPressed);
        }
    }
}
