/*
 * Drives one QuabetiaDevice against a simulated wheel through the Wheel helper. Each test builds a
 * Wheel, optionally with wheel-side values as string pairs and an action that sets up the device,
 * then usually calls Connected. It ticks the host and reads the messages the wheel received with
 * Sent(a, b), or feeds messages to the device with Inject. Disposing the Wheel ends the session.
 * The cases cover binding, output mode, screen frames and resends, brightness, LEDs, telemetry
 * pairs, wheel buttons and the round trip of saved settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Quabetia.SimHub.Devices;
using Quabetia.SimHub.Mmf;
using Quabetia.SimHub.Settings;
using Quabetia.SimHub.Streaming;
using SimHub.Plugins.Devices;
using Xunit;

namespace Quabetia.SimHub.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// After Connected, the device's bound serial equals this value, and the saved-settings
        /// test reuses it.
        /// </summary>
        private const uint WheelSerial = 0x51A70001;

        [Fact]
        public void WheelIsBoundItsInfoAppliedAndItsModeFollowsTheOutput()
        {
            // "SCREEN" gives the panel width and height as "WxH", and "LEDS" gives the model's LED
            // count.
            Dictionary<string, string> wheel = new Dictionary<string, string> { { "SCREEN", "640x400" }, { "LEDS", "24" } };
            using (Wheel w = new Wheel(wheel).Connected())
            {
                Assert.Equal(WheelSerial, w.Device.Usb.BoundSerial);
                Assert.Equal(new[] { 640, 400, 24 }, new[] { w.Device.DisplaySettings.PanelWidth, w.Device.DisplaySettings.PanelHeight, w.Device.Model.LedCount });
                // The first message of this kind after connecting carries 1, changing to
                // TelemetryOnly sends 2, and End sends 0.
                Assert.Equal(new byte[] { 1 }, w.Sent(0, 3)[0].Payload);

                w.Device.DisplaySettings.OutputMode = OutputMode.TelemetryOnly;
                // The mode change reaches the wheel asynchronously, so the test waits for it
                // rather than asserting at once.
                Wheel.WaitFor(() => w.Sent(0, 3).Last().Payload[0] == 2);

                w.End();
                Assert.Equal(new byte[] { 0 }, w.Sent(0, 3).Last().Payload);
            }
            using (new Wheel().Connected())
            {
                // The catalogue's model is shared: the default wheel's 18 LEDs are back.
            }
        }

        [Fact]
        public void WheelBoundToAnotherSerialIsNotTaken()
        {
            // The setup binds the device to a different serial, so Connected is not called and the
            // device has to keep scanning.
            using (Wheel w = new Wheel(null, d => d.Usb.BoundSerial = 0x12345678))
            {
                // Half a second gives the device time to take the wheel if it were going to. No
                // mode message means it did not.
                Thread.Sleep(500);
                Assert.Equal(DeviceState.Scanning, w.Device.GetDeviceState());
                Assert.Empty(w.Sent(0, 3));
            }
        }

        [Fact]
        public void RenderedFramesReachTheWheelAndAKeyframeRequestIsHonoured()
        {
            using (Wheel w = new Wheel().Connected())
            {
                // Ticks until the first picture has gone out completely: at least one frame sent
                // and no tiles left pending.
                w.TickUntil(() => w.Device.Display != null && w.Device.Display.FramesSent > 0 && w.Device.Display.LastPendingTiles == 0);
                ScreenFrame picture = w.Device.Display.LastFrame;
                List<Wire.Frame> frames = w.Sent(3, 1).Select(m => Wire.Decode(m.Payload, m.Payload.Length)).ToList();

                // Taken over all frames, every tile index from 0 to 374 has been sent, and each
                // frame's pixels match the rendered picture.
                Assert.Equal(Enumerable.Range(0, 375), frames.SelectMany(f => f.Tiles).Distinct().OrderBy(t => t));
                Assert.Contains(frames, f => f.Codec == ScreenCodec.Lz4Block);
                Assert.All(frames, f => Assert.Equal(Wire.ExpectedPixels(f, picture.Pixels, 480), f.Pixels));

                long sent = w.Device.Display.FramesSent;
                // With the picture unchanged, three more ticks send no frame.
                w.Tick(3);
                Assert.Equal(sent, w.Device.Display.FramesSent);
                // The injected keyframe request makes the next frame cover the whole screen: tiles
                // sent plus tiles still pending add up to all 375.
                w.Inject(3, 0xC0, 1);
                w.TickUntil(() => w.Device.Display.FramesSent > sent);
                Assert.Equal(375, w.Device.Display.LastTileCount + w.Device.Display.LastPendingTiles);
            }
        }

        [Fact]
        public void FrameRefusedByAFullLinkIsSentAgain()
        {
            // A low rate and a small buffer make the link refuse frames.
            Dictionary<string, string> slowLink = new Dictionary<string, string> { { "RATE", "100" }, { "BUFFER", "6000" } };
            using (Wheel w = new Wheel(slowLink).Connected())
            {
                double speed = 0;
                w.TickUntil(() =>
                {
                    // The speed advances 7 km/h per tick and wraps below 300 (0, 7, … 294, 1 …),
                    // so the picture keeps changing until a frame is dropped.
                    w.Host.SetPropertyValue("DataCorePlugin.GameData.SpeedKmh", speed = (speed + 7) % 300);
                    return w.Device.Usb.FramesDropped > 0;
                });

                // The picture stays as it is: only the requeued tiles make new frames.
                long dropped = w.Device.Usb.FramesDropped;
                long sent = w.Device.Display.FramesSent;
                w.Tick(2);
                // Each of the next two ticks sends one frame and has it dropped again, giving two
                // more of each.
                Assert.Equal(sent + 2, w.Device.Display.FramesSent);
                Assert.Equal(dropped + 2, w.Device.Usb.FramesDropped);
            }
        }

        [Fact]
        public void BrightnessIsScaledTo255()
        {
            using (Wheel w = new Wheel(null, d => d.DisplaySettings.Brightness = 40).Connected())
            {
                w.Tick();
                // The 0 to 100 brightness is scaled to a byte: 40 × 255 / 100 = 102.
                Assert.Equal(new byte[] { 102 }, w.Sent(3, 2).Single().Payload);
            }
        }

        [Fact]
        public void LedsAreCappedSentOnChangeAndLeftToTheWheelWhenItDrivesThem()
        {
            using (Wheel w = new Wheel().Connected())
            {
                // A profile that addresses 24 LEDs on the 18-LED wheel.
                w.Device.DisplaySettings.HardwareLEDs = 24;
                w.Tick(3);
                // The payload is a 4-byte header followed by 3 bytes per LED. The count, a 16-bit
                // value at offset 2, is capped to 18, so the payload length is 4 + 54 = 58.
                byte[] leds = w.Sent(5, 1).Single().Payload;
                Assert.Equal(18, Wire.U16(leds, 2));
                Assert.Equal(4 + 18 * 3, leds.Length);
                // 5000 of 10000 RPM lights 12 of the 24 colours handed over.
                Assert.Equal(new byte[] { 255, 0, 0 }, leds.Skip(4 + 11 * 3).Take(3));
                Assert.Equal(new byte[] { 0, 0, 0 }, leds.Skip(4 + 12 * 3).Take(3));

                w.Host.SetPropertyValue("DataCorePlugin.GameData.Rpms", 10000.0);
                w.Tick();
                // Changing the RPM changes the colours, so one more LED message goes out, while
                // the earlier unchanged ticks sent only one.
                Assert.Equal(2, w.Sent(5, 1).Count);

                // With DeviceLogic the wheel drives its own LEDs, so a later RPM change sends no
                // further LED message.
                w.Device.DisplaySettings.LedSource = LedSource.DeviceLogic;
                w.Host.SetPropertyValue("DataCorePlugin.GameData.Rpms", 2000.0);
                w.Tick(2);
                Assert.Equal(2, w.Sent(5, 1).Count);
            }
        }

        /// <summary>
        /// Writes a telemetry list file with the given blob_crc and signal entries, each of which
        /// names a property or a constant, and returns its temporary path. The caller deletes the
        /// file.
        /// </summary>
        private static string TelemetryList(long blobCrc, params string[] signals)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "{\"format\":\"quabetia.simhub.telemetry\",\"version\":2,\"blob_version\":1,\"blob_crc\":"
                + blobCrc + ",\"signals\":[" + string.Join(",", signals) + "]}");
            return path;
        }

        [Fact]
        public void TelemetryPairsGoOutOnlyInTelemetryOnlyModeAndFollowTheWheelsList()
        {
            // Signal 10 follows SpeedKmh and signal 300 is the constant 7. The wheel's BLOB_CRC
            // equals the list's 0x5A5A, so nothing is held back.
            string list = TelemetryList(0x5A5A, "{\"signal\":10,\"property\":\"DataCorePlugin.GameData.SpeedKmh\"}", "{\"signal\":300,\"const\":7}");
            Dictionary<string, string> wheel = new Dictionary<string, string> { { "TELEMETRY", list }, { "BLOB_CRC", "0x5A5A" } };
            using (Wheel w = new Wheel(wheel, d => d.DisplaySettings.OutputMode = OutputMode.TelemetryOnly).Connected())
            {
                // The telemetry map loads asynchronously after connecting.
                Wheel.WaitFor(() => w.Device.Telemetry.Count == 2);
                w.Tick();
                byte[] pairs = w.Sent(4, 1).Single().Payload;
                // Each pair is a 16-bit signal id followed by a 4-byte float, so two pairs take 12
                // bytes.
                Assert.Equal(12, pairs.Length);
                Assert.Equal(new[] { 10, 300 }, new[] { Wire.U16(pairs, 0), Wire.U16(pairs, 6) });
                Assert.Equal(new[] { 120f, 7f }, new[] { BitConverter.ToSingle(pairs, 2), BitConverter.ToSingle(pairs, 8) });

                w.Device.DisplaySettings.OutputMode = OutputMode.RenderedScreen;
                w.Host.SetPropertyValue("DataCorePlugin.GameData.SpeedKmh", 130.0);
                w.Tick(2);
                // Back in RenderedScreen mode, a speed change sends no further pair message.
                Assert.Single(w.Sent(4, 1));

                // The list changed on the wheel; the page's Reload reads it again.
                File.Delete(list);
                list = TelemetryList(0x5A5A, "{\"signal\":11,\"const\":1}");
                // The replacement is moved onto the original path, so the device rereads the same
                // file when its map is refreshed.
                File.Move(list, wheel["TELEMETRY"]);
                w.Device.RefreshTelemetryMap();
                Wheel.WaitFor(() => w.Device.Telemetry.Count == 1, 1500);
            }
            File.Delete(wheel["TELEMETRY"]);
        }

        [Fact]
        public void TelemetryForAnotherLogicBlobIsHeldBack()
        {
            // The list's CRC 0x1111 differs from the wheel's 0x2222. The map still loads, but
            // TelemetryHold is set and no pairs are sent.
            string list = TelemetryList(0x1111, "{\"signal\":10,\"const\":7}");
            Dictionary<string, string> wheel = new Dictionary<string, string> { { "TELEMETRY", list }, { "BLOB_CRC", "0x2222" } };
            using (Wheel w = new Wheel(wheel, d => d.DisplaySettings.OutputMode = OutputMode.TelemetryOnly).Connected())
            {
                Wheel.WaitFor(() => w.Device.Telemetry.Count == 1);
                w.Tick(2);
                Assert.NotNull(w.Device.TelemetryHold);
                Assert.Empty(w.Sent(4, 1));
            }
            File.Delete(list);
        }

        [Fact]
        public void WheelButtonEdgesBecomeOnePressAndOneRelease()
        {
            using (Wheel w = new Wheel().Connected())
            {
                List<string> inputs = new List<string>();
                w.Host.InputTriggered += (name, pressed) => { lock (inputs) inputs.Add(name + (pressed ? " down" : " up")); };

                // Button 1 twice, then released; bit 13 is beyond the wheel's 12 buttons.
                w.Inject(6, 0xC0, 0x01, 0x00);
                // The second message repeats button 1 as pressed, so it must not produce another
                // "down".
                w.Inject(6, 0xC0, 0x01, 0x10);
                w.Inject(6, 0xC0, 0x00, 0x00);
                // After the two expected events, a further 300 ms gives any stray extra event time
                // to arrive before the exact list is compared.
                Wheel.WaitFor(() => { lock (inputs) return inputs.Count == 2; });
                Thread.Sleep(300);
                Assert.Equal(new[] { "CoreF1.Button1 down", "CoreF1.Button1 up" }, inputs);
            }
        }

        [Fact]
        public void OutputModeLedSourceAndBindingSurviveTheSavedSettings()
        {
            DeviceDescriptor descriptor = new QuabetiaDevicesRegistry().GetDevices().First();
            QuabetiaDevice first = (QuabetiaDevice)descriptor.Factory();
            first.DisplaySettings.OutputMode = OutputMode.TelemetryOnly;
            first.DisplaySettings.LedSource = LedSource.DeviceLogic;
            first.Usb.BoundSerial = WheelSerial;
            // The settings are serialized to text and parsed into a second device from the same
            // factory, as a save and load would do.
            string saved = first.GetSettings(false, false).ToString();

            QuabetiaDevice second = (QuabetiaDevice)descriptor.Factory();
            second.SetSettings(JToken.Parse(saved), false);
            Assert.Equal(OutputMode.TelemetryOnly, second.DisplaySettings.OutputMode);
            Assert.Equal(LedSource.DeviceLogic, second.DisplaySettings.LedSource);
            Assert.Equal(WheelSerial, second.Usb.BoundSerial);
        }
    }
}
