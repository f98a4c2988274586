// Stand-in for SimHub's device framework (see README). It is not SimHub: SimHub's dashboard
// renderer and LED profiles are not rebuilt. The device base opens the display while the device
// should run and hands it, on each data tick, a plain picture (a bar as long as the speed) and
// LED colours lit in proportion to RPM. WPF types stay out of every class the device path loads.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using GameReaderCommon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimHub.BitmapDisplay.Core;
using SimHub.Plugins.Devices;
using SimHub.Plugins.OutputPlugins.GraphicalDash;

namespace SimHub.Plugins.Devices
{
    public interface IDeviceDescriptorsRegistry
    {
        IEnumerable<DeviceDescriptor> GetDevices();
    }

    /// <summary>What the host drives on a device its factory made.</summary>
    public interface IDevice
    {
        void Init(PluginManager pluginManager);
        void End();
        void DataUpdate(PluginManager pluginManager, ref GameData data);
        DeviceState GetDeviceState();
        JToken GetSettings(bool forTemplate, bool forDefaultSettings);
        void SetSettings(JToken settings, bool isDefault);
    }

    public class DeviceDescriptor
    {
        public string Name { get; set; }
        public string Brand { get; set; }
        public string DeviceTypeID { get; set; }
        public int MaximumInstances { get; set; }
        public Func<IDevice> Factory { get; set; }
        public bool CanSkipVariant { get; set; }
        public bool CanExportAsPreset { get; set; }
        public bool CanDefineDefaults { get; set; }
        public bool IsGeneric { get; set; }
    }

    public enum DeviceState
    {
        Scanning,
        Connected
    }

    public enum DeviceSettingControlKind
    {
        Custom
    }

    /// <summary>
    /// One page of a device's settings; Control is the WPF content. Order, title, kind and the
    /// advanced flag place the page in SimHub's list, which the stand-in does not show.
    /// </summary>
    public class DeviceSettingControl
    {
        public DeviceSettingControl(object control, int order, string title, DeviceSettingControlKind kind, bool isAdvanced)
        {
            Control = control;
        }

        public object Control { get; private set; }
    }
}

namespace SimHub.BitmapDisplay.Core
{
    /// <summary>A touch on the display; the stand-in has no touch screen.</summary>
    public class BitmapTouchPoint
    {
    }

    /// <summary>A display driver; the host opens it, sets its brightness and hands it frames and LEDs.</summary>
    public abstract class BitmapDisplayBase
    {
        protected BitmapDisplayBase(int width, int height, string name, BitmapDisplaySettings settings, int deviceIndex)
        {
            DisplayWidth = width;
            DisplayHeight = height;
        }

        public int DisplayWidth { get; private set; }
        public int DisplayHeight { get; private set; }

        protected void SetDisplayWidth(int width) { DisplayWidth = width; }
        protected void SetDisplayHeight(int height) { DisplayHeight = height; }

        protected abstract void OpenDisplay();
        protected abstract void CloseDisplay();
        protected abstract bool IsLCDOpen();
        protected abstract void ClearScreen();
        protected abstract void SetBrightness(int brightness);
        protected abstract BitmapTouchPoint[] GetTouchPoints();
        protected abstract void SendBitmap(byte[] bmp, int width, int height, bool flipDisplay);
        protected abstract void SendLeds(Color[] colors, bool force);

        internal bool IsOpen { get { return IsLCDOpen(); } }

        internal void Open(int brightness)
        {
            OpenDisplay();
            ClearScreen();
            SetBrightness(brightness);
        }

        internal void Close() { CloseDisplay(); }
        internal void Show(byte[] bitmap, int width, int height) { SendBitmap(bitmap, width, height, false); }
        internal void ShowLeds(Color[] colors) { SendLeds(colors, false); }
    }
}

namespace SimHub.Plugins.OutputPlugins.GraphicalDash
{
    /// <summary>SimHub's LED profile driver; the stand-in has no LED editor.</summary>
    public class LedsDriver
    {
        public void ShowEditorWindow(object owner, string deviceName, string title)
        {
            global::SimHub.Logging.Current.Warn("SimHub stand-in: there is no LED editor for " + deviceName);
        }
    }

    /// <summary>Settings of a bitmap display device, stored by the host as JSON.</summary>
    public abstract class BitmapDisplaySettings
    {
        protected BitmapDisplaySettings(string ledSettingsFile)
        {
            if (!string.IsNullOrEmpty(ledSettingsFile)) LedsDriver = new LedsDriver();
            Brightness = 100;
            MaxBrightness = 100;
            RefreshRateLimit = 60;
        }

        public bool EnablePartialDraws { get; set; }
        public int HardwareLEDs { get; set; }
        public int AvailableLedCount { get; set; }
        public int Brightness { get; set; }
        public int MaxBrightness { get; set; }
        public int RefreshRateLimit { get; set; }

        /// <summary>Frames the host rendered per second.</summary>
        [JsonIgnore] public double EffectiveFPS { get; internal set; }
        /// <summary>Frames asked for per second.</summary>
        [JsonIgnore] public double EffectiveRequestsFPS { get; internal set; }
        [JsonIgnore] public LedsDriver LedsDriver { get; private set; }
        /// <summary>The display made by CreateManagerInstance, kept while the device runs.</summary>
        [JsonIgnore] public BitmapDisplayBase BitmapDisplayInstance { get; internal set; }

        public abstract BitmapDisplayBase CreateManagerInstance();

        public virtual void LoadDefaultSettings()
        {
            EnablePartialDraws = false;
            Brightness = 100;
        }

        [JsonIgnore] public abstract bool RequireDriver { get; }
        [JsonIgnore] public abstract bool IsLedsSupported { get; }
        [JsonIgnore] public abstract bool HasHardwareLEDs { get; }
        [JsonIgnore] public abstract bool HardwareLEDsConfigurable { get; }
        [JsonIgnore] public abstract bool SupportsTouch { get; }
        [JsonIgnore] public abstract int MaximumSupportedFramerate { get; }
        [JsonIgnore] public abstract bool CanAttachToASpecificId { get; }
        [JsonIgnore] public abstract bool CanCompressFrames { get; }
        [JsonIgnore] public abstract bool CanDoPartialDraws { get; }
        [JsonIgnore] public abstract string PartialDrawsExplanation { get; }
    }
}

namespace SimHub.Plugins.OutputPlugins.GraphicalDash.BitmapDisplay
{
    /// <summary>
    /// A device with a bitmap display. DataUpdate does the host's part: it opens the display while
    /// ShouldBeRunning() is true, closes it when false, and hands the open display a frame and LED
    /// colours on each call.
    /// </summary>
    public abstract class BitmapDisplayDevice<TSettings> : IDevice where TSettings : BitmapDisplaySettings
    {
        private byte[] _picture = new byte[0];
        private DateTime _rateWindowStart = DateTime.UtcNow;
        private int _framesInWindow;

        protected BitmapDisplayDevice(TSettings settings)
        {
            Settings = settings;
            Settings.LoadDefaultSettings();
        }

        protected TSettings Settings { get; private set; }

        public virtual void Init(PluginManager pluginManager)
        {
        }

        public virtual void End()
        {
            BitmapDisplayBase display = Settings.BitmapDisplayInstance;
            if (display != null && display.IsOpen) display.Close();
        }

        public abstract DeviceState GetDeviceState();

        public virtual bool ShouldBeRunning()
        {
            return true;
        }

        public virtual void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            BitmapDisplayBase display = Settings.BitmapDisplayInstance;
            if (!ShouldBeRunning())
            {
                if (display != null && display.IsOpen) display.Close();
                return;
            }

            if (display == null)
            {
                display = Settings.CreateManagerInstance();
                Settings.BitmapDisplayInstance = display;
            }
            if (!display.IsOpen) display.Open(Settings.Brightness);

            display.Show(DrawPicture(pluginManager, display.DisplayWidth, display.DisplayHeight),
                display.DisplayWidth, display.DisplayHeight);
            display.ShowLeds(LightLeds(pluginManager));
            TrackRates();
        }

        /// <summary>
        /// 32-bit BGRA: a dark screen with a white bar across its middle third, as long as the
        /// speed against 300 km/h.
        /// </summary>
        private byte[] DrawPicture(PluginManager pluginManager, int width, int height)
        {
            int stride = width * 4;
            if (_picture.Length != stride * height) _picture = new byte[stride * height];
            double speed = Math.Max(0, Math.Min(300, Number(pluginManager, "DataCorePlugin.GameData.SpeedKmh")));
            int bar = (int)(width * speed / 300);

            for (int y = 0; y < height; y++)
            {
                bool barRow = y >= height / 3 && y < height * 2 / 3;
                for (int x = 0; x < width; x++)
                {
                    byte shade = barRow && x < bar ? (byte)0xFF : (byte)0x20;
                    int p = y * stride + x * 4;
                    _picture[p] = shade;
                    _picture[p + 1] = shade;
                    _picture[p + 2] = shade;
                    _picture[p + 3] = 0xFF;
                }
            }
            return _picture;
        }

        /// <summary>HardwareLEDs colours, the first ones red in proportion to RPM over max RPM.</summary>
        private Color[] LightLeds(PluginManager pluginManager)
        {
            Color[] colors = new Color[Math.Max(0, Settings.HardwareLEDs)];
            double maxRpm = Number(pluginManager, "DataCorePlugin.GameData.MaxRpm");
            double ratio = maxRpm > 0 ? Math.Min(1, Number(pluginManager, "DataCorePlugin.GameData.Rpms") / maxRpm) : 0;
            int lit = (int)Math.Round(colors.Length * ratio);
            for (int i = 0; i < colors.Length; i++) colors[i] = i < lit ? Color.Red : Color.Black;
            return colors;
        }

        /// <summary>The stand-in renders on every request, so both rates are the tick rate.</summary>
        private void TrackRates()
        {
            _framesInWindow++;
            double seconds = (DateTime.UtcNow - _rateWindowStart).TotalSeconds;
            if (seconds < 1) return;
            Settings.EffectiveFPS = _framesInWindow / seconds;
            Settings.EffectiveRequestsFPS = Settings.EffectiveFPS;
            _framesInWindow = 0;
            _rateWindowStart = DateTime.UtcNow;
        }

        private static double Number(PluginManager pluginManager, string property)
        {
            try { return Convert.ToDouble(pluginManager.GetPropertyValue(property), CultureInfo.InvariantCulture); }
            catch (Exception) { return 0; }
        }

        public virtual JToken GetSettings(bool forTemplate, bool forDefaultSettings)
        {
            return JObject.FromObject(Settings);
        }

        public virtual void SetSettings(JToken settings, bool isDefault)
        {
            if (settings == null) return;
            using (JsonReader reader = settings.CreateReader())
            {
                JsonSerializer.CreateDefault().Populate(reader, Settings);
            }
        }

        public virtual IEnumerable<DeviceSettingControl> GetSettingsControls()
        {
            yield return new DeviceSettingControl(new UI.BitmapDisplay(), 100, "Preview", DeviceSettingControlKind.Custom, false);
        }
    }
}

namespace SimHub.Plugins.OutputPlugins.GraphicalDash.BitmapDisplay.UI
{
    /// <summary>SimHub's preview of a bitmap display (WPF); the stand-in shows nothing.</summary>
    public class BitmapDisplay : System.Windows.Controls.UserControl
    {
    }
}
