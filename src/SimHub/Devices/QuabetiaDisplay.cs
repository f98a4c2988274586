/*
 * Describes each supported product as a model record, turns every model in
 * QuabetiaDeviceCatalogue.Models into a SimHub device descriptor, and drives one display per
 * device. SimHub's bitmap display base hands QuabetiaDisplay rendered bitmaps and LED colors. The
 * display copies them into a shared ScreenFrame under one lock, tile-encodes the pixels within a
 * byte budget taken from the link rate, and pushes the result through the transport held on its
 * settings. QuabetiaDisplaySettings is shared by the display it creates, and carries the model,
 * the per-device options and the transport. Until a transport is assigned there, frames, LEDs and
 * brightness are still mirrored locally but nothing is sent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using SimHub.BitmapDisplay.Core;
using SimHub.Plugins;
using SimHub.Plugins.Devices;
using SimHub.Plugins.OutputPlugins.GraphicalDash;
using Quabetia.SimHub.Mmf;
using Quabetia.SimHub.Settings;
using Quabetia.SimHub.Streaming;
using Quabetia.SimHub.Transport;

namespace Quabetia.SimHub.Devices
{
    /// <summary>
    /// Static description of one product; the display and settings read panel size, tile size,
    /// framerate, LED count and link rate from it.
    /// </summary>
    public sealed class QuabetiaDeviceModel
    {
        public string DeviceTypeId { get; set; }
        public string Key { get; set; }
        public ushort HardwareId { get; set; }
        public string ProductName { get; set; }
        public string Brand { get; set; }
        public int MaximumInstances { get; set; }
        public bool HasScreen { get; set; }
        public int PanelWidth { get; set; }
        public int PanelHeight { get; set; }
        public int MaximumFramerate { get; set; }
        public int TileSize { get; set; }
        public int LinkBytesPerSecond { get; set; }
        public string LinkDescription { get; set; }
        public bool HasLeds { get; set; }
        public int LedCount { get; set; }
        public int ButtonCount { get; set; }
        /// <summary>
        /// Built from Key, so each model gets its own LED settings file, e.g. Key "CoreF1" gives
        /// "QuabetiaCoreF1Leds.json"; two models with the same Key would share one file.
        /// </summary>
        public string LedSettingsFile { get { return "Quabetia" + Key + "Leds.json"; } }
        public override string ToString() { return Brand + " " + ProductName; }
    }

    public static class QuabetiaDeviceModels
    {
        /// <summary>
        /// 800x480 split into 32-pixel tiles gives 25 x 15 = 375 tiles, and its 900000 B/s link
        /// gives a 225000-byte pacing window in LinkWindowBytes.
        /// </summary>
        public static readonly QuabetiaDeviceModel CoreF1 = new QuabetiaDeviceModel { DeviceTypeId = "8E1C2A64-3F5B-4D71-9A08-C6B2E4D7F310", Key = "CoreF1", ProductName = "CORE F1", Brand = "Quabetia", HardwareId = 1, MaximumInstances = 4, HasScreen = true, PanelWidth = 800, PanelHeight = 480, MaximumFramerate = 60, TileSize = 32, LinkBytesPerSecond = 900000, LinkDescription = "USB Full Speed", HasLeds = true, LedCount = 18, ButtonCount = 12 };

        /// <summary>
        /// Returns a new list on each call, but the CoreF1 object inside it is the same shared
        /// instance.
        /// </summary>
        public static List<QuabetiaDeviceModel> BuiltIn() { return new List<QuabetiaDeviceModel> { CoreF1 }; }
        /// <summary>
        /// The registry enumerates this catalogue, not BuiltIn, so only models listed there are
        /// offered to SimHub.
        /// </summary>
        public static IEnumerable<QuabetiaDeviceModel> All { get { return QuabetiaDeviceCatalogue.Models; } }
    }

    public class QuabetiaDevicesRegistry : IDeviceDescriptorsRegistry
    {
        /// <summary>
        /// Lazy: every enumeration builds fresh descriptors.
        /// </summary>
        public IEnumerable<DeviceDescriptor> GetDevices()
        {
            foreach (var model in QuabetiaDeviceModels.All) yield return CreateDescriptor(model);
        }

        // A descriptor per product, each carrying its own factory.
        private static DeviceDescriptor CreateDescriptor(QuabetiaDeviceModel model)
        {
            // The factory lambda captures the model object, so every device instance SimHub
            // creates from this descriptor shares it.
            return new DeviceDescriptor
            {
                Name = model.ProductName,
                Brand = model.Brand,
                DeviceTypeID = model.DeviceTypeId,
                MaximumInstances = model.MaximumInstances,
                Factory = () => new QuabetiaDevice(model),
                CanSkipVariant = true,
                CanExportAsPreset = true,
                CanDefineDefaults = true,
                IsGeneric = true
            };
        }
    }

    public class QuabetiaDisplay : BitmapDisplayBase
    {
        private readonly QuabetiaDisplaySettings _settings;
        private readonly ScreenEncoder _encoder;
        /// <summary>
        /// Mirror of the last bitmap and LED colors, exposed only through the copying LastFrame
        /// getter.
        /// </summary>
        private readonly ScreenFrame _frame = new ScreenFrame();
        /// <summary>
        /// Guards _frame and _encoder; SendBitmap holds it through encoding and sending.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Only a flag: CloseDisplay does not disconnect the link.
        /// </summary>
        private bool _open;
        private DateTime _fpsWindowStart = DateTime.UtcNow;
        private long _fpsWindowFrames;
        /// <summary>
        /// Starts empty, so the first SendLeds with at least one LED always differs and is sent.
        /// </summary>
        private Color[] _lastSentLeds = new Color[0];

        public QuabetiaDisplay(QuabetiaDisplaySettings settings)
            : base(settings.PanelWidth, settings.PanelHeight, settings.Model.ProductName, settings, 0)
        {
            _settings = settings;
            // Falls back to 32 when the model gives no positive tile size; tiles are always
            // square.
            int tile = settings.Model.TileSize > 0 ? settings.Model.TileSize : 32;
            _encoder = new ScreenEncoder(tile, tile);
        }

        public QuabetiaDeviceModel Model { get { return _settings.Model; } }
        public ScreenEncoder Encoder { get { return _encoder; } }
        public long FramesReceived { get; private set; }
        public long FramesSent { get; private set; }
        public long LedUpdatesReceived { get; private set; }
        public int LastBytesPerPixel { get; private set; }
        public DateTime LastFrameUtc { get; private set; }
        public double MeasuredFps { get; private set; }
        public int LastWireBytes { get; private set; }
        public int LastRawBytes { get; private set; }
        public int LastTileCount { get; private set; }
        public int LastPendingTiles { get; private set; }
        public ScreenCodec LastCodec { get; private set; }
        public bool LastWasKeyframe { get; private set; }

        public ScreenFrame LastFrame
        {
            // Returns a copy taken under the lock, so callers never read it while SendBitmap or
            // SendLeds is overwriting it.
            get
            {
                lock (_sync)
                {
                    // Null until the first bitmap has been mirrored.
                    if (!_frame.HasPicture) return null;
                    return new ScreenFrame
                    {
                        Width = _frame.Width, Height = _frame.Height, Stride = _frame.Stride,
                        WriteCount = _frame.WriteCount, Brightness = _frame.Brightness, LedCount = _frame.LedCount,
                        Pixels = (byte[])_frame.Pixels.Clone(), Leds = (byte[])_frame.Leds.Clone()
                    };
                }
            }
        }

        /// <summary>
        /// Read from the settings on every use, so a transport assigned or replaced later is picked
        /// up by the next call.
        /// </summary>
        private IDeviceTransport Link { get { return _settings.Transport; } }

        /// <summary>
        /// Non-positive sizes are ignored; otherwise settings and base dimensions change, and the
        /// encoder is reset under the same lock SendBitmap holds, so the reset cannot land
        /// mid-encode.
        /// </summary>
        public void ApplyPanelSize(int width, int height)
        {
            if (width <= 0 || height <= 0) return;
            _settings.PanelWidth = width;
            _settings.PanelHeight = height;
            SetDisplayWidth(width);
            SetDisplayHeight(height);
            lock (_sync) _encoder.Reset();
        }

        /// <summary>
        /// Connects only when not already connected, resets the encoder, and only then reports the
        /// display as open.
        /// </summary>
        protected override void OpenDisplay() { var link = Link; if (link != null && !link.IsConnected) link.Connect(); lock (_sync) _encoder.Reset(); _open = true; }
        protected override void CloseDisplay() { _open = false; }
        protected override bool IsLCDOpen() { return _open; }
        /// <summary>
        /// Clears encoder state only; no pixels are sent here.
        /// </summary>
        protected override void ClearScreen() { lock (_sync) _encoder.Reset(); }

        /// <summary>
        /// The raw value is mirrored, then scaled to 0..255 against MaxBrightness: 50 of 100 gives
        /// 12750 / 100 = 127. With MaxBrightness at zero or below, nothing is sent.
        /// </summary>
        protected override void SetBrightness(int brightness)
        {
            lock (_sync) _frame.Brightness = brightness;
            int max = _settings.MaxBrightness;
            if (max <= 0) return;
            int scaled = brightness * 255 / max;
            if (scaled < 0) scaled = 0;
            if (scaled > 255) scaled = 255;
            var link = Link;
            if (link != null) link.SendBrightness(scaled);
        }

        protected override BitmapTouchPoint[] GetTouchPoints() { return null; }

        protected override void SendBitmap(byte[] bmp, int width, int height, bool flipDisplay)
        {
            // A missing buffer or empty size drops the frame before any counter changes.
            if (bmp == null || width <= 0 || height <= 0) return;

            lock (_sync)
            {
                int pix = width * height;
                // Bytes per pixel come from the buffer length: 1536000 bytes at 800x480 gives 4
                // and a stride of 3200. A buffer shorter than width*height gives 0 and the frame
                // is dropped. Integer division ignores any trailing bytes.
                int bpp = pix > 0 ? bmp.Length / pix : 0;
                if (bpp <= 0) return;
                int stride = width * bpp;

                _frame.Width = width;
                _frame.Height = height;
                _frame.Stride = stride;
                // The 1-based number of this frame, set before FramesReceived is incremented.
                _frame.WriteCount = (int)(FramesReceived + 1);
                _frame.EnsurePixelCapacity(bmp.Length);
                // Copying into the owned buffer lets SimHub reuse bmp while the encoder works on
                // this frame.
                Buffer.BlockCopy(bmp, 0, _frame.Pixels, 0, bmp.Length);

                LastBytesPerPixel = bpp;
                FramesReceived++;
                LastFrameUtc = DateTime.UtcNow;
                TrackFps();
                // Reapplied on every frame, so settings toggles and new link measurements take
                // effect without reopening.
                ApplyEncoderSettings();

                var frame = _encoder.Encode(_frame.Pixels, width, height, stride, bpp);
                // Recorded even when Encode returns null, so the backlog stays visible while
                // nothing is sent.
                LastPendingTiles = _encoder.PendingTiles;
                if (frame == null) return;                       // nothing changed this pass
                LastWireBytes = frame.Length;                    // what crosses the link
                LastRawBytes = frame.RawBytes;
                LastTileCount = frame.TileCount;
                LastPendingTiles = frame.PendingTiles;
                LastCodec = frame.Codec;
                LastWasKeyframe = frame.IsKeyframe;
                FramesSent++;

                var link = Link;
                // Sent while still holding _sync, so a slow SendFrame also delays LastFrame
                // readers and the LED mirroring in SendLeds.
                if (link != null) link.SendFrame(frame);
            }
        }

        private void ApplyEncoderSettings()
        {
            _encoder.EnablePartialUpdates = _settings.EnablePartialDraws;
            _encoder.EnableCompression = _settings.EnableTileCompression;
            _encoder.MaxWireBytesPerFrame = FrameByteBudget();
            _encoder.MaxWireBytesPerBurst = LinkWindowBytes();
        }

        // Bytes the device can drain over one pacing window (a quarter second).
        private int LinkWindowBytes()
        {
            // A positive measured capacity from a CompositeTransport wins over the configured
            // rate; 900000 B/s gives 225000. Returns 0 when neither is known.
            var composite = _settings.Transport as CompositeTransport;
            int observed = composite != null ? composite.LinkCapacityBytesPerSecond : 0;
            int rate = observed > 0 ? observed : _settings.LinkBytesPerSecond;
            return rate > 0 ? rate / 4 : 0;
        }

        /// <summary>
        /// Budget is the window minus bytes already queued, with a floor of 4096: window 225000 and
        /// backlog 200000 gives 25000, while a backlog of 224000 gives 4096. The floor keeps a
        /// frame going out even when the queue is nearly full.
        /// </summary>
        private int FrameByteBudget()
        {
            int window = LinkWindowBytes();
            if (window <= 0) return 0;                         // unknown link: do not spread
            var composite = _settings.Transport as CompositeTransport;
            int backlog = composite != null ? composite.PendingBytes : 0;
            int headroom = window - backlog;
            return headroom > 4096 ? headroom : 4096;
        }

        /// <summary>
        /// Counts frames until at least one second has passed, then divides by the real elapsed
        /// time: 61 frames in 1.02 s gives about 59.8. The value changes at most once a second and
        /// keeps its last value when frames stop.
        /// </summary>
        private void TrackFps()
        {
            _fpsWindowFrames++;
            double seconds = (DateTime.UtcNow - _fpsWindowStart).TotalSeconds;
            if (seconds < 1) return;
            MeasuredFps = _fpsWindowFrames / seconds;
            _fpsWindowFrames = 0;
            _fpsWindowStart = DateTime.UtcNow;
        }

        protected override void SendLeds(Color[] colors, bool force)
        {
            if (colors == null || colors.Length == 0) return;
            // Clamped to the model's LED count; a model with zero LEDs gives 0, which then matches
            // the empty _lastSentLeds and sends nothing.
            int count = Math.Min(colors.Length, _settings.Model.LedCount);

            lock (_sync)
            {
                // Three bytes per LED, so _frame.Leds must hold at least 3 x mirror bytes.
                int mirror = Math.Min(count, 2048);
                for (int i = 0; i < mirror; i++)
                {
                    _frame.Leds[i * 3] = colors[i].R;
                    _frame.Leds[i * 3 + 1] = colors[i].G;
                    _frame.Leds[i * 3 + 2] = colors[i].B;
                }
                _frame.LedCount = mirror;
                LedUpdatesReceived++;
            }

            // The local mirror is always updated, but only the SimHub source reaches the device;
            // with DeviceLogic the device drives its own LEDs.
            if (_settings.LedSource != LedSource.SimHub) return;
            // Unchanged colors are skipped unless force is set.
            if (!force && SameLeds(colors, _lastSentLeds, count)) return;

            // An owned copy, so later changes to the caller's array cannot affect the next
            // comparison; the settings see the same colors that were sent.
            var copy = new Color[count];
            Array.Copy(colors, copy, count);
            _lastSentLeds = copy;
            _settings.LastLedColors = copy;

            var link = Link;
            if (link != null) link.SendStatusLeds(copy);
        }

        /// <summary>
        /// An empty array fails the length check in SameLeds for any positive count, so the next
        /// SendLeds is sent even when nothing changed.
        /// </summary>
        public void ForceLedResend() { _lastSentLeds = new Color[0]; }

        private static bool SameLeds(Color[] colors, Color[] last, int count)
        {
            // A length mismatch counts as changed, so a different LED count always resends.
            if (last.Length != count) return false;
            for (int i = 0; i < count; i++) if (!colors[i].Equals(last[i])) return false;
            return true;
        }
    }

    public class QuabetiaDisplaySettings : BitmapDisplaySettings
    {
        private LedSource _ledSource = LedSource.SimHub;
        private int _panelWidth;
        private int _panelHeight;
        private int _linkBytesPerSecond;

        /// <summary>
        /// The model's LED settings file goes to the base; size, link rate and LED counts start
        /// from the model.
        /// </summary>
        public QuabetiaDisplaySettings(QuabetiaDeviceModel model) : base(model.LedSettingsFile)
        {
            Model = model;
            _panelWidth = model.PanelWidth;
            _panelHeight = model.PanelHeight;
            _linkBytesPerSecond = model.LinkBytesPerSecond;
            HardwareLEDs = model.LedCount;
            AvailableLedCount = model.LedCount;
        }

        [Newtonsoft.Json.JsonIgnore] public QuabetiaDeviceModel Model { get; private set; }

        private OutputMode _outputMode = OutputMode.RenderedScreen;
        /// <summary>
        /// Raised only when the mode actually changes.
        /// </summary>
        public event Action<OutputMode> OutputModeChanged;
        [Newtonsoft.Json.JsonIgnore]
        public OutputMode OutputMode
        {
            get { return _outputMode; }
            set
            {
                if (_outputMode == value) return;           // do not re-fire on an unchanged selection
                _outputMode = value;
                // The handler is copied to a local so an unsubscribe between the check and the
                // call cannot leave it null.
                var handler = OutputModeChanged;
                if (handler != null) handler(value);
            }
        }
        /// <summary>
        /// Radio-button style: assigning true selects the mode, and assigning false does nothing.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore] public bool IsTelemetryOnly { get { return _outputMode == OutputMode.TelemetryOnly; } set { if (value) OutputMode = OutputMode.TelemetryOnly; } }
        [Newtonsoft.Json.JsonIgnore] public bool IsRenderedScreen { get { return _outputMode == OutputMode.RenderedScreen; } set { if (value) OutputMode = OutputMode.RenderedScreen; } }

        [Newtonsoft.Json.JsonIgnore] public LedSource LedSource { get { return _ledSource; } set { _ledSource = value; } }
        /// <summary>
        /// Same radio-button pattern as the output mode flags, applied to the LED source.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore] public bool LedsFromSimHub { get { return _ledSource == LedSource.SimHub; } set { if (value) LedSource = LedSource.SimHub; } }
        [Newtonsoft.Json.JsonIgnore] public bool LedsFromDevice { get { return _ledSource == LedSource.DeviceLogic; } set { if (value) LedSource = LedSource.DeviceLogic; } }

        private bool _enableCompression = true;
        [Newtonsoft.Json.JsonIgnore] public bool EnableTileCompression { get { return _enableCompression; } set { _enableCompression = value; } }

        // The advertised rate until ApplyLinkBandwidth adopts a measured one.
        [Newtonsoft.Json.JsonIgnore] public int LinkBytesPerSecond { get { return _linkBytesPerSecond; } }

        /// <summary>
        /// Example: 12000 is ignored and 500000 is adopted. LinkWindowBytes uses this value only
        /// when no measured composite capacity is available.
        /// </summary>
        public void ApplyLinkBandwidth(int bytesPerSecond)
        {
            if (bytesPerSecond < 16000) return; // only adopt a sane ceiling
            _linkBytesPerSecond = bytesPerSecond;
        }
        /// <summary>
        /// Runtime only; the display reads it on every send and skips sending while it is null.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore] public IDeviceTransport Transport { get; set; }
        [Newtonsoft.Json.JsonIgnore] public Color[] LastLedColors { get; set; }

        /// <summary>
        /// Of the properties declared in this class, only PanelWidth and PanelHeight lack
        /// JsonIgnore, so they are the only ones left to JSON serialization.
        /// </summary>
        public int PanelWidth { get { return _panelWidth; } set { _panelWidth = value; } }
        public int PanelHeight { get { return _panelHeight; } set { _panelHeight = value; } }

        /// <summary>
        /// The display keeps this settings object, so ApplyPanelSize and the LED mirror write back
        /// into it.
        /// </summary>
        public override BitmapDisplayBase CreateManagerInstance() { return new QuabetiaDisplay(this); }

        /// <summary>
        /// After the base defaults, partial draws are turned on and the LED counts are restored
        /// from the model.
        /// </summary>
        public override void LoadDefaultSettings()
        {
            base.LoadDefaultSettings();
            EnablePartialDraws = true;
            ApplyLedCount();
        }

        public void ApplyLedCount()
        {
            HardwareLEDs = Model.LedCount;
            AvailableLedCount = Model.LedCount;
        }

        public override bool RequireDriver { get { return false; } }
        public override bool IsLedsSupported { get { return Model.HasLeds; } }
        public override bool HasHardwareLEDs { get { return Model.HasLeds; } }
        public override bool HardwareLEDsConfigurable { get { return false; } }
        public override bool SupportsTouch { get { return false; } }
        public override int MaximumSupportedFramerate { get { return Model.MaximumFramerate; } }
        public override bool CanAttachToASpecificId { get { return false; } }
        public override bool CanCompressFrames { get { return false; } }
        public override bool CanDoPartialDraws { get { return true; } }
        public override string PartialDrawsExplanation { get { return "Only the tiles whose pixels changed are pushed over the link."; } }
    }
}
