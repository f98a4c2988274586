/*
 * Shows a live preview of the LED colours a device currently holds, with a status line and a
 * button that opens the LED effect editor. The device constructor builds on the parameterless one,
 * then adds a 100 ms background timer that runs only while the control is loaded. Each tick calls
 * Refresh, which copies the device's colour array into the observable brush collection the view
 * binds to. Status text goes through Set, so the view is notified only when the text actually
 * changes. Without a device, every member returns early or empty.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Media;
using Quabetia.SimHub.Devices;
using Quabetia.SimHub.Settings;
using GameReaderCommon;
using SimHub.Plugins;

namespace Quabetia.SimHub.UI
{
    /// <summary>
    /// Settings tab content for the LED ring of a device.
    ///
    /// This tab shows what reaches the device; the effects themselves are edited in
    /// the LED editor.
    /// </summary>
    public partial class LedSettingsControl : UserControl,
                                              INotifyPropertyChanged
    {
        /// <summary>
        /// Null when the parameterless constructor was used, so Refresh, the click handler and the
        /// text properties check it before touching the device.
        /// </summary>
        private readonly QuabetiaDevice _device;

        /// <summary>
        /// Null in the parameterless case; only handlers attached by the device constructor start
        /// and stop it.
        /// </summary>
        readonly global::System.Windows.Threading.DispatcherTimer _timer;

        /// <summary>Designer and XAML default.</summary>
        public LedSettingsControl()
        {
            InitializeComponent();
            DataContext = this;
        }

        public LedSettingsControl(QuabetiaDevice device) : this()
        {
            _device = device;

            // Background priority lets the preview ticks yield to input and rendering on the UI
            // thread.
            _timer = new global::System.Windows.Threading.DispatcherTimer(
                global::System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = global::System.TimeSpan.FromMilliseconds(100),
            };
            _timer.Tick += (s, e) => Refresh();
            // Tying the timer to Loaded and Unloaded stops polling while the tab is hidden and
            // resumes it when the tab is shown again.
            Loaded += (s, e) => _timer.Start();
            Unloaded += (s, e) => _timer.Stop();
        }

        /// <summary>
        /// Null without a device; Refresh and the click handler rely on their earlier device check
        /// before dereferencing it.
        /// </summary>
        public QuabetiaDisplaySettings Settings => _device == null ? null : _device.DisplaySettings;

        public string LedCountText
        {
            get
            {
                if (_device == null) return string.Empty;

                return "This device has " + _device.Model.LedCount + " LEDs. Only that many are "
                     + "sent — if a profile addresses more, the surplus is ignored, so keep the "
                     + "effects within " + _device.Model.LedCount + ".";
            }
        }

        // ------------------------------------------------------------------
        // Preview
        // ------------------------------------------------------------------

        public ObservableCollection<Brush> LedColors { get; } =
            new ObservableCollection<Brush>();

        string _ledStatus = string.Empty;
        public string LedStatus
        {
            get { return _ledStatus; }
            private set { Set(ref _ledStatus, value); }
        }

        /// <summary>
        /// Mirrors the colours the device computed into the preview row.
        /// </summary>
        void Refresh()
        {
            if (_device == null) return;

            if (Settings.LedSource == LedSource.DeviceLogic)
            {
                // Nothing is computed here, so there is nothing to preview. Emptying the
                // row matters when the source is switched while the plugin runs.
                if (LedColors.Count > 0) LedColors.Clear();

                LedStatus = "The device drives its own LEDs — nothing is sent from here.";
                return;
            }

            // A null colour array and an empty one both lead to the same empty row and the same
            // prompt.
            var leds = _device.Leds;
            int count = leds == null ? 0 : leds.Length;
            if (count == 0)
            {
                if (LedColors.Count > 0) LedColors.Clear();

                LedStatus = "No colours yet — open the LED editor and add an effect.";
                return;
            }

            // The status compares the colours actually computed with the model's LED count. It
            // notes when the USB link is down, because the preview still fills without it.
            LedStatus = count + " of " + _device.Model.LedCount + " LEDs driven"
                      + (_device.Usb.IsConnected ? "." : " — wheel not connected, nothing reaches it.");

            while (LedColors.Count > count) LedColors.RemoveAt(LedColors.Count - 1);

            // Extra brushes are first trimmed from the end. Existing entries are then replaced
            // only when their colour differs, and missing ones are appended. A row of 12 facing 8
            // colours loses 4 entries, and of the remaining 8 only the changed ones cause a
            // collection change.
            for (int i = 0; i < count; i++)
            {
                var color = System.Windows.Media.Color.FromRgb(
                    leds[i].R, leds[i].G, leds[i].B);

                if (i < LedColors.Count)
                {
                    // A missing or non-solid brush counts as changed and is replaced.
                    var current = LedColors[i] as SolidColorBrush;
                    if (current == null || current.Color != color)
                    {
                        LedColors[i] = new SolidColorBrush(color);
                    }
                }
                else
                {
                    // Grow the row up to the current count.
                    LedColors.Add(new SolidColorBrush(color));
                }
            }
        }

        // ------------------------------------------------------------------
        // Actions
        // ------------------------------------------------------------------

        void OpenLedEditor_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_device == null) return;

            // Without a driver the editor cannot open, so the reason goes to the status line
            // instead.
            var driver = Settings.LedsDriver;
            if (driver == null)
            {
                LedStatus = "No LED driver — the settings were built without a LED profile file.";
                return;
            }

            // Hand the editor the LED count of this exact model before it opens.
            Settings.ApplyLedCount();

            driver.ShowEditorWindow(this, _device.Model.ProductName, "LEDs");
        }

        // ------------------------------------------------------------------
        // INotifyPropertyChanged
        // ------------------------------------------------------------------

        public event PropertyChangedEventHandler PropertyChanged;

        void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Skipping equal values matters because Refresh assigns LedStatus on every 100 ms
            // tick; without this check the view would be notified ten times a second with the same
            // text.
            if (Equals(field, value)) return;
            field = value;
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
