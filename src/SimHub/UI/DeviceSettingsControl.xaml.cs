/*
 * Shows a live status page for one device. A 100 ms timer, running only while the control is
 * loaded, calls Refresh, which first describes the telemetry side and then, unless the device is
 * in telemetry-only mode, the screen side. The screen side goes from the display driver to its
 * last frame and copies that frame's pixels into a reused WriteableBitmap only when the frame's
 * write count has changed. It then formats geometry, rates, tile and compression figures and the
 * link load against measured or rated capacity. Bound properties go through Set, so ticks that
 * produce equal values raise no PropertyChanged.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Quabetia.SimHub.Devices;
using Quabetia.SimHub.Mmf;
using Quabetia.SimHub.Settings;
using Quabetia.SimHub.Streaming;
using Quabetia.SimHub.Telemetry;
using Quabetia.SimHub.Transport;
using WoteverLocalization;

namespace Quabetia.SimHub.UI
{
    /// <summary>
    /// Status and settings page for one Quabetia device. Each wheel has its
    /// own page.
    /// </summary>
    public partial class DeviceSettingsControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Null only when the page is built through the parameterless constructor; Settings,
        /// LinkDescription, Refresh and the reload handler check for that before touching the
        /// device.
        /// </summary>
        private readonly QuabetiaDevice _device;
        /// <summary>
        /// Created only by the device constructor, so a page without a device has no timer and
        /// never refreshes.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _timer;
        /// <summary>
        /// Bound list of formatted telemetry rows, edited in place by UpdateTelemetryRows rather
        /// than rebuilt.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<string> _telemetryRows =
            new System.Collections.ObjectModel.ObservableCollection<string>();
        /// <summary>
        /// Preview target, kept across ticks and recreated only when a frame's width, height or
        /// pixel format differs; dropped in telemetry-only mode.
        /// </summary>
        private WriteableBitmap _bitmap;
        /// <summary>
        /// Write count of the frame last copied into the preview; -1 marks that none has been
        /// copied since the page started or since telemetry-only mode cleared the preview.
        /// </summary>
        private int _lastWriteCount = -1;

        public System.Collections.ObjectModel.ObservableCollection<string> TelemetryRows
        {
            get { return _telemetryRows; }
        }

        public DeviceSettingsControl()
        {
            InitializeComponent();
            // Bindings in the XAML resolve against this control's own properties.
            DataContext = this;
        }

        /// <summary>Page for the given device. Several can be open at once.</summary>
        public DeviceSettingsControl(QuabetiaDevice device) : this()
        {
            _device = device;

            // Background priority lets input and rendering work on the dispatcher run before each
            // refresh.
            _timer = new DispatcherTimer(DispatcherPriority.Background);
            // 100 ms gives up to ten refreshes per second.
            _timer.Interval = TimeSpan.FromMilliseconds(100);
            _timer.Tick += (s, e) => Refresh();
            // Polling only while loaded means a page that is not shown does no work; each open
            // page has its own timer.
            Loaded += (s, e) => _timer.Start();
            Unloaded += (s, e) => _timer.Stop();
        }

        public QuabetiaDisplaySettings Settings
        {
            get { return _device == null ? null : _device.DisplaySettings; }
        }

        private string _statusText = "Idle";
        public string StatusText
        {
            get { return _statusText; }
            private set { Set(ref _statusText, value); }
        }

        private Brush _statusBrush = Brushes.Gray;
        public Brush StatusBrush
        {
            get { return _statusBrush; }
            private set { Set(ref _statusBrush, value); }
        }

        private string _frameInfo = string.Empty;
        /// <summary>Geometry, frame rates, tile grid and encoding of the last frame.</summary>
        public string FrameInfo
        {
            get { return _frameInfo; }
            private set { Set(ref _frameInfo, value); }
        }

        /// <summary>
        /// The connection this wheel uses, from its model, with the rated
        /// link rate.
        /// </summary>
        public string LinkDescription
        {
            get
            {
                if (_device == null)
                {
                    return string.Empty;
                }
                // Example: a LinkBytesPerSecond of 1,200,000 reads as "about 1200 kB/s"; this text
                // uses 1000 bytes per kB, while queued bytes and frame sizes elsewhere use 1024.
                return "Connection: " + _device.Model.LinkDescription
                    + ", about " + (Settings.LinkBytesPerSecond / 1000) + " kB/s.";
            }
        }

        private string _linkInfo = string.Empty;
        public string LinkInfo
        {
            get { return _linkInfo; }
            private set { Set(ref _linkInfo, value); }
        }

        private Brush _linkBrush = Brushes.Gray;
        public Brush LinkBrush
        {
            get { return _linkBrush; }
            private set { Set(ref _linkBrush, value); }
        }

        private string _telemetryInfo = string.Empty;
        public string TelemetryInfo
        {
            get { return _telemetryInfo; }
            private set { Set(ref _telemetryInfo, value); }
        }

        private void Refresh()
        {
            if (_device == null)
            {
                return;
            }

            // The telemetry status is refreshed on every tick before any screen check, so it stays
            // current in telemetry-only mode and while no display or frame exists.
            UpdateTelemetry();

            // In telemetry-only mode the preview and its bitmap are released and the screen and
            // link figures are cleared.
            if (Settings.OutputMode == OutputMode.TelemetryOnly)
            {
                PreviewImage.Source = null;
                _bitmap = null;
                _lastWriteCount = -1;
                StatusText = SLoc.GetValue("Quabetia_Status_TelemetryOnly", "Telemetry only — SimHub renders nothing for this device");
                StatusBrush = Brushes.CornflowerBlue;
                FrameInfo = string.Empty;
                LinkInfo = string.Empty;
                return;
            }

            // Display, then frame, then connection: each earlier check that fails sets its own
            // status and returns before the later ones run.
            QuabetiaDisplay display = _device.Display;
            if (display == null)
            {
                StatusText = SLoc.GetValue("Quabetia_Status_ScreenNotRunning", "Screen not running — enable the device and pick a dashboard");
                StatusBrush = Brushes.Goldenrod;
                FrameInfo = string.Empty;
                LinkInfo = string.Empty;
                return;
            }

            ScreenFrame frame = display.LastFrame;
            if (frame == null)
            {
                StatusText = SLoc.GetValue("Quabetia_Status_WaitingForFrame", "Display driver up, waiting for the first frame");
                StatusBrush = Brushes.Goldenrod;
                FrameInfo = string.Empty;
                LinkInfo = string.Empty;
                return;
            }

            // The connection only decides the status text and colour; the preview and frame
            // figures below are still updated while the wheel is missing.
            if (_device.Usb.IsConnected)
            {
                StatusText = SLoc.GetValue("Quabetia_Status_Streaming", "Rendering — streaming to the wheel");
                StatusBrush = Brushes.LimeGreen;
            }
            else
            {
                StatusText = SLoc.GetValue("Quabetia_Status_Searching", "Rendering — wheel not connected, searching for it");
                StatusBrush = Brushes.Goldenrod;
            }

            // Pixels are copied only when the write count changed, so a frame that has not been
            // rewritten costs no copy on each tick.
            if (frame.WriteCount != _lastWriteCount)
            {
                _lastWriteCount = frame.WriteCount;
                UpdatePreview(frame);
            }

            // An unsupported pixel size keeps the message UpdatePreview showed.
            if (frame.BytesPerPixel < 2 || frame.BytesPerPixel > 4) return;

            // The last figure is wire bytes over raw bytes: 150 KiB raw sent as 30 KiB gives 20%;
            // with 0 raw bytes it shows 100% instead of dividing by zero.
            ScreenEncoder grid = display.Encoder;
            FrameInfo = string.Format(CultureInfo.InvariantCulture,
                "{0} x {1} px | stride {2} B | {3} bytes/px in | brightness {4}\n"
                + "delivered {5:F1} fps   (SimHub reports {6:F1} render / {7:F1} request)   limit {8}\n"
                + "grid {9} x {10} tiles of {11} x {12} px   |   frames in {13}, sent {14}\n"
                + "last frame: {15} tiles{16}, {17} pending  |  {18} raw -> {19} {20}  ({21:P0})",
                frame.Width, frame.Height, frame.Stride,
                display.LastBytesPerPixel, frame.Brightness,
                display.MeasuredFps, Settings.EffectiveFPS, Settings.EffectiveRequestsFPS, Settings.RefreshRateLimit,
                grid.TileColumns, grid.TileRows, grid.TileWidth, grid.TileHeight, display.FramesReceived, display.FramesSent,
                display.LastTileCount, display.LastWasKeyframe ? " (keyframe)" : string.Empty, display.LastPendingTiles,
                Kilobytes(display.LastRawBytes), Kilobytes(display.LastWireBytes),
                display.LastCodec == ScreenCodec.Lz4Block ? "LZ4" : "raw",
                display.LastRawBytes > 0 ? (double)display.LastWireBytes / display.LastRawBytes : 1.0);

            UpdateLinkBudget();
        }

        /// <summary>
        /// What the device link is carrying, against what it can carry.
        /// Tiles waiting for bandwidth are also named in words.
        /// </summary>
        private void UpdateLinkBudget()
        {
            // Without a diagnostics transport there is no measured rate, so the link line stays
            // empty.
            LoggingTransport transport = _device.Diagnostics;
            if (transport == null)
            {
                LinkInfo = string.Empty;
                return;
            }

            double bytesPerSecond = transport.BytesPerSecond;
            int measuredCapacity = _device.Usb.LinkCapacityBytesPerSecond;
            // A measured peak capacity takes precedence over the rated setting. Example: 900,000
            // B/s against a measured 1,000,000 gives use 0.9 and "900.0 kB/s of 1000 kB/s peak
            // measured (90%)". A capacity of 0 gives use 0.
            double capacity = measuredCapacity > 0 ? measuredCapacity : Settings.LinkBytesPerSecond;
            double use = capacity > 0 ? bytesPerSecond / capacity : 0;

            LinkInfo = string.Format(CultureInfo.InvariantCulture,
                "link {0:F1} kB/s of {1:F0} kB/s {2}  ({3:P0}), {4:F0} kB queued{5}",
                bytesPerSecond / 1000.0,
                capacity / 1000.0,
                measuredCapacity > 0 ? "peak measured" : "rated",
                use,
                _device.Usb.PendingBytes / 1024.0,
                PendingSuffix(transport));

            // Green when no tiles are waiting. When tiles are waiting, use above 0.9 turns the
            // line OrangeRed and anything lower Goldenrod; for example use 0.95 with 3 tiles
            // pending gives OrangeRed.
            bool pending = transport.LastPendingTiles > 0;
            LinkBrush = !pending ? Brushes.LimeGreen
                : use > 0.9 ? Brushes.OrangeRed
                : Brushes.Goldenrod;
        }

        /// <summary>
        /// Empty when no tiles are pending, so the link line then ends after the queue size.
        /// </summary>
        private static string PendingSuffix(LoggingTransport transport)
        {
            if (transport.LastPendingTiles <= 0)
            {
                return string.Empty;
            }
            return "   — " + transport.LastPendingTiles
                + " tiles waiting for bandwidth";
        }

        private static string Kilobytes(int bytes)
        {
            // Uses 1024 bytes per kB, one decimal and invariant culture, so 2048 gives "2.0 kB".
            return (bytes / 1024.0).ToString("F1", CultureInfo.InvariantCulture) + " kB";
        }

        /// <summary>
        /// Shows what is going to the wheel: the same buffer, copied out.
        /// </summary>
        private void UpdatePreview(ScreenFrame frame)
        {
            // Maps the frame's bytes per pixel to a WPF format: 4 to Bgra32, 3 to Bgr24, 2 to
            // Bgr565. Any other size only sets FrameInfo and leaves the preview untouched.
            PixelFormat format;
            switch (frame.BytesPerPixel)
            {
                case 4:
                    format = PixelFormats.Bgra32;
                    break;
                case 3:
                    format = PixelFormats.Bgr24;
                    break;
                case 2:
                    format = PixelFormats.Bgr565;
                    break;
                default:
                    FrameInfo = "Unsupported pixel size: " + frame.BytesPerPixel + " bytes/px";
                    return;
            }

            // The bitmap is reused while the geometry and format match, so a new one is allocated
            // only when the frame layout changes.
            if (_bitmap == null
                || _bitmap.PixelWidth != frame.Width
                || _bitmap.PixelHeight != frame.Height
                || _bitmap.Format != format)
            {
                _bitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, format, null);
            }

            // Source is set only when it is a different bitmap, so the image is not rebound on
            // every frame.
            if (!ReferenceEquals(PreviewImage.Source, _bitmap))
            {
                PreviewImage.Source = _bitmap;
            }

            // Example: a stride of 3200 bytes for 800 px at 4 bytes/px, times 480 rows, needs
            // 1,536,000 bytes; a shorter buffer is not copied and the bitmap keeps its previous
            // content.
            int required = frame.Stride * frame.Height;
            if (frame.Pixels.Length < required)
            {
                return;
            }

            // WritePixels copies the rows out of the frame's array, so the preview keeps no
            // reference to that buffer.
            _bitmap.WritePixels(
                new Int32Rect(0, 0, frame.Width, frame.Height),
                frame.Pixels,
                frame.Stride,
                0);
        }

        private string _telemetryStatus = string.Empty;
        public string TelemetryStatus
        {
            get { return _telemetryStatus; }
            private set { Set(ref _telemetryStatus, value); }
        }

        private Brush _telemetryBrush = Brushes.Gray;
        public Brush TelemetryBrush
        {
            get { return _telemetryBrush; }
            private set { Set(ref _telemetryBrush, value); }
        }

        /// <summary>
        /// States the telemetry side: whether the assignment list was read,
        /// how many values resolve, and, while telemetry is sent, one row per
        /// value.
        /// </summary>
        private void UpdateTelemetry()
        {
            // The checks run in this order: read error, hold reason, no assignments, then counts.
            // Each early exit clears the info text and the rows.
            TelemetryResolver telemetry = _device.Telemetry;

            if (telemetry.LoadError != null)
            {
                TelemetryStatus = SLoc.GetValue("Quabetia_Device_Telemetry_ReadFailed", "The assignment list could not be read from the wheel:") + "\n"
                    + telemetry.LoadError;
                TelemetryBrush = Brushes.OrangeRed;
                TelemetryInfo = string.Empty;
                TelemetryRows.Clear();
                return;
            }

            // A non-null hold string is itself the reason shown under the "nothing is being sent"
            // heading.
            string hold = _device.TelemetryHold;
            if (hold != null)
            {
                TelemetryStatus = SLoc.GetValue("Quabetia_Device_Telemetry_Held", "Nothing is being sent:") + "\n"
                    + hold;
                TelemetryBrush = Brushes.OrangeRed;
                TelemetryInfo = string.Empty;
                TelemetryRows.Clear();
                return;
            }

            if (telemetry.Count == 0)
            {
                TelemetryStatus = SLoc.GetValue("Quabetia_Device_Telemetry_None", "No values assigned yet. Assign them in the Quabetia Configuration Software and transfer them to the wheel.");
                TelemetryBrush = Brushes.Goldenrod;
                TelemetryInfo = string.Empty;
                TelemetryRows.Clear();
                return;
            }

            // Example: 12 assigned and 9 resolved leaves 3 missing, which gives "12 values
            // assigned, 3 not available" in Goldenrod.
            int missing = telemetry.Count - telemetry.ResolvedCount;
            TelemetryStatus = missing == 0
                ? telemetry.Count + " values assigned."
                : telemetry.Count + " values assigned, " + missing + " not available — start the game, or check the name.";
            TelemetryBrush = missing == 0 ? Brushes.LimeGreen : Brushes.Goldenrod;

            // Outside telemetry-only mode, only the status is shown; the per-signal figures and
            // rows are cleared.
            if (Settings.OutputMode != OutputMode.TelemetryOnly)
            {
                TelemetryInfo = "Only sent in wheel display mode.";
                TelemetryRows.Clear();
                return;
            }

            LoggingTransport transport = _device.Diagnostics;
            // The third figure comes from the transport and reads 0 when the device has no
            // diagnostics transport.
            TelemetryInfo = string.Format(CultureInfo.InvariantCulture,
                "{0} signals, {1} changed last frame, {2} would be transmitted",
                telemetry.Count, telemetry.ChangedCount,
                transport == null ? 0 : transport.LastTelemetrySignalsSent);

            UpdateTelemetryRows(telemetry);
        }

        /// <summary>
        /// One row per assigned value: signal, property, current value and
        /// how it is displayed, so a missing property can be told apart from
        /// one that reads 0.
        /// </summary>
        private void UpdateTelemetryRows(TelemetryResolver telemetry)
        {
            TelemetryValue[] values = telemetry.Values;

            // Rows are only replaced where they changed, so the list does not
            // flicker on every refresh.
            while (TelemetryRows.Count > values.Length)
            {
                TelemetryRows.RemoveAt(TelemetryRows.Count - 1);
            }

            for (int i = 0; i < values.Length; i++)
            {
                TelemetryValue value = values[i];
                // The columns are the signal right-aligned in 6, the property left-aligned in 46
                // and shortened from the front, the value right-aligned in 14, then the display
                // text. The value has up to three decimals, so 12.5 shows "12.5" and a resolved
                // zero shows "0", while an unresolved value shows "-". An inactive value shows
                // "other game".
                string row = string.Format(CultureInfo.InvariantCulture,
                    "  {0,6}  {1,-46} {2,14}  {3}",
                    value.Assignment.Signal,
                    Shorten(value.Assignment.Property, 46),
                    value.Resolved ? value.Value.ToString("0.###", CultureInfo.InvariantCulture) : "-",
                    value.Active ? value.Display : "other game");

                if (i < TelemetryRows.Count)
                {
                    // Assigning only differing text keeps unchanged rows from raising a replace
                    // notification.
                    if (TelemetryRows[i] != row)
                    {
                        TelemetryRows[i] = row;
                    }
                }
                else
                {
                    TelemetryRows.Add(row);
                }
            }
        }

        /// <summary>
        /// Keeps the end of the text, where names differ most. Example: 50 characters with max 46
        /// gives "..." plus the last 43 characters, 46 in total. Null, empty and short text pass
        /// through unchanged.
        /// </summary>
        private static string Shorten(string text, int max)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= max)
            {
                return text;
            }
            return "..." + text.Substring(text.Length - (max - 3));
        }

        /// <summary>
        /// Reloads the telemetry assignments of this device.
        /// </summary>
        private void ReloadTelemetry_Click(object sender, RoutedEventArgs e)
        {
            if (_device == null)
            {
                return;
            }
            // Nothing on the page is changed here; the next timer tick reads the reloaded state
            // through UpdateTelemetry.
            _device.RefreshTelemetryMap();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Compares with object.Equals, so an equal value raises nothing. CallerMemberName fills in
        /// the calling property's name for the notification.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value))
            {
                return;
            }
            field = value;
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
