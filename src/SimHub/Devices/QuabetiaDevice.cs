/*
 * Wraps one catalogue model as a SimHub bitmap display device and wires the USB link's events into
 * the display, telemetry and button inputs. The constructor subscribes to the link. Init gives the
 * composite transport to the display settings, applies the output mode, connects and declares the
 * buttons. End undoes the subscription and disposes the transport. Each DataUpdate requests a
 * wheel mode bounce when the game changes, updates telemetry, and sends it only in telemetry-only
 * mode and only while TelemetryHold is null. Device info from the wheel can resize the panel and
 * the LED count, and records the blob CRC that TelemetryHold compares against.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using Quabetia.SimHub.Settings;
using Quabetia.SimHub.Telemetry;
using Quabetia.SimHub.Transport;
using Quabetia.SimHub.UI;
using Quabetia.UsbLink;
using GameReaderCommon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;
using SimHub.Plugins.Devices;
using SimHub.Plugins.OutputPlugins.GraphicalDash.BitmapDisplay;
using SimHub.Plugins.OutputPlugins.GraphicalDash.BitmapDisplay.UI;

namespace Quabetia.SimHub.Devices
{
    /// <summary>
    /// One Quabetia device as SimHub sees it.
    ///
    /// The device is the same class for every wheel. What differs lives in the
    /// catalogue (<see cref="QuabetiaDeviceCatalogue"/>).
    /// </summary>
    public class QuabetiaDevice : BitmapDisplayDevice<QuabetiaDisplaySettings>
    {
        /// <summary>
        /// Extra keys that GetSettings adds to the base settings object and SetSettings reads back
        /// from it.
        /// </summary>
        private const string OutputModeSettingKey = "QuabetiaOutputMode";
        private const string LedSourceSettingKey = "QuabetiaLedSource";
        private const string BoundSerialSettingKey = "QuabetiaBoundSerial";
        /// <summary>Title of the device page, which shows link, telemetry and screen status.</summary>
        private const string CompositeLabel = "Link, telemetry and screen";

        private readonly QuabetiaDeviceModel _model;
        private readonly TelemetryResolver _telemetry;
        private readonly CompositeTransport _transport;
        /// <summary>
        /// Both transports are created per device and handed to _transport in the constructor; _usb
        /// is also used directly for events, mode, bound serial and connection state.
        /// </summary>
        private readonly LoggingTransport _diagnostics = new LoggingTransport();
        private readonly UsbLinkTransport _usb = new UsbLinkTransport();
        /// <summary>
        /// Holds the last reported state per button, so ReportButton can drop repeated edges.
        /// </summary>
        private readonly bool[] _buttonState;
        private PluginManager _pluginManager;
        private int _deviceBlobVersion;
        /// <summary>
        /// Compared against the subscription's CRC in TelemetryHold; 0 means the wheel reported
        /// none, and then nothing is held.
        /// </summary>
        private long _deviceBlobCrc;
        /// <summary>
        /// Starts null, so the first DataUpdate always counts as a game change, even when SafeGame
        /// returns an empty string.
        /// </summary>
        private string _lastGame;
        /// <summary>
        /// Set once a hold warning is logged, so a lasting hold logs a single line; cleared as soon
        /// as the hold ends.
        /// </summary>
        private bool _holdLogged;

        public QuabetiaDevice(QuabetiaDeviceModel model)
            : base(new QuabetiaDisplaySettings(model))
        {
            _model = model;
            // One extra slot so button numbers index directly: 12 buttons give 13 slots, and slot
            // 0 stays unused.
            _buttonState = new bool[model.ButtonCount + 1];
            _telemetry = new TelemetryResolver(model.Key);
            _transport = new CompositeTransport(_diagnostics, _usb);
            // Handlers check Display or _pluginManager for null, because either may not exist yet
            // when one runs.
            _usb.KeyframeRequested += OnKeyframeRequested;
            _usb.DeviceInfoReceived += OnDeviceInfoReceived;
            _usb.HardwareId = model.HardwareId;
            _usb.FrameRequeueNeeded += OnFrameRequeueNeeded;
            _usb.TelemetryMapReceived += OnTelemetryMapReceived;
            _usb.TelemetryMapFailed += OnTelemetryMapFailed;
            _usb.ButtonStateReceived += ReportButton;
        }

        private void OnTelemetryMapReceived(string json)
        {
            // A null json clears the subscription. If Parse throws, SetSubscription is not called,
            // and the message goes to SetLoadError and the log instead.
            try { _telemetry.SetSubscription(json == null
                ? null
                : TelemetrySubscription.Parse(json)); }
            catch (System.Exception ex)
            {
                _telemetry.SetLoadError(ex.Message);
                global::SimHub.Logging.Current.Error(_model.ProductName + ": telemetry list from the wheel is unusable: " + ex.Message);
            }
        }

        private void OnTelemetryMapFailed(string message) { _telemetry.SetLoadError(message); }
        public void RefreshTelemetryMap() { _usb.RefreshTelemetryMap(); }
        private static string SafeGame(PluginManager pluginManager)
        {
            // A null property or any exception gives an empty string, so DataUpdate never compares
            // against a null game name.
            try { object v = pluginManager.GetPropertyValue("DataCorePlugin.CurrentGame"); return v != null ? v.ToString() : string.Empty; }
            catch { return string.Empty; }
        }
        private void OnFrameRequeueNeeded()
        {
            // Display is read once into a local, so the null check and the call use the same
            // instance.
            QuabetiaDisplay display = Display;
            if (display != null) display.Encoder.RequeueLastFrame();
        }

        private void OnDeviceInfoReceived(UsbLinkTransport.DeviceInfo info)
        {
            // A zero or negative size means none was reported. A differing size goes through
            // ApplyPanelSize when a display exists; otherwise it is written straight into the
            // settings for later use.
            if (info.ScreenWidth > 0 && info.ScreenHeight > 0)
            {
                if (info.ScreenWidth != DisplaySettings.PanelWidth || info.ScreenHeight != DisplaySettings.PanelHeight)
                {
                    QuabetiaDisplay display = Display;
                    if (display != null) display.ApplyPanelSize(info.ScreenWidth, info.ScreenHeight);
                    else
                    {
                        DisplaySettings.PanelWidth = info.ScreenWidth;
                        DisplaySettings.PanelHeight = info.ScreenHeight;
                    }
                }
            }

            // A wheel with no LEDs reports 0 here; the catalogue's count is kept then.
            if (info.LedCount > 0 && info.LedCount != _model.LedCount)
            {
                // Updates the model this device was built with, then ApplyLedCount so the settings
                // follow the new count.
                _model.LedCount = info.LedCount;
                DisplaySettings.ApplyLedCount();
            }
            // The CRC stored here is what TelemetryHold checks on every DataUpdate.
            _deviceBlobVersion = info.BlobVersion;
            _deviceBlobCrc = info.BlobCrc;

        }

        /// <summary>
        /// Why telemetry must be held back, or null when it may be sent.
        /// A list made for another logic blob than the one the wheel reports is held.
        /// A list without a CRC, or a wheel that reports CRC 0, is never held.
        /// </summary>
        public string TelemetryHold
        {
            get
            {
                // Example: subscription CRC 0x1234 and wheel CRC 0x5678 give the message; a wheel
                // CRC of 0 or a subscription CRC of 0 gives null.
                TelemetrySubscription sub = _telemetry.Subscription;
                if (sub == null) return null;
                if (sub.BlobCrc == 0) return null;
                if (_deviceBlobCrc != 0 && sub.BlobCrc != _deviceBlobCrc)
                    return "the wheel runs a different logic configuration than this list was made for - "
                         + "transfer it again from the configuration software";
                return null;
            }
        }

        private void OnKeyframeRequested()
        {
            QuabetiaDisplay display = Display;
            if (display == null) return;
            // A keyframe request also forces an LED resend.
            display.Encoder.RequestKeyframe();
            display.ForceLedResend();
        }

        public QuabetiaDeviceModel Model { get { return _model; } }
        public QuabetiaDisplaySettings DisplaySettings { get { return Settings; } }
        public IDeviceTransport Link { get { return _transport; } }
        public LoggingTransport Diagnostics { get { return _diagnostics; } }
        public UsbLinkTransport Usb { get { return _usb; } }
        public TelemetryResolver Telemetry { get { return _telemetry; } }

        /// <summary>Last strip colours computed.</summary>
        public System.Drawing.Color[] Leds { get { return DisplaySettings.LastLedColors; } }

        public QuabetiaDisplay Display
        {
            // Null when there are no settings, or when the bitmap instance is not a
            // QuabetiaDisplay.
            get { return Settings == null ? null : Settings.BitmapDisplayInstance as QuabetiaDisplay; }
        }

        public override void Init(PluginManager pluginManager)
        {
            // The transport is attached and the desired wheel mode is set before Connect, so the
            // link starts out with the chosen mode.
            base.Init(pluginManager);
            _pluginManager = pluginManager;

            DisplaySettings.Transport = _transport;
            ApplyOutputMode(DisplaySettings.OutputMode);
            DisplaySettings.OutputModeChanged += ApplyOutputMode;

            _transport.Connect();

            DeclareButtonInputs(pluginManager);
        }

        public override void End()
        {
            // Unsubscribes before base.End and before the transport is disposed.
            DisplaySettings.OutputModeChanged -= ApplyOutputMode;
            base.End();
            _transport.Dispose();
        }

        private void ApplyOutputMode(OutputMode mode)
        {
            // RenderedScreen maps to ModeSimExtern and every other mode to ModeSimIntern; the
            // early return skips the write and the log line when nothing changes.
            byte desired = mode == OutputMode.RenderedScreen
                ? Proto.ModeSimExtern
                : Proto.ModeSimIntern;
            if (_usb.DesiredMode == desired) return;

            _usb.DesiredMode = desired;
            global::SimHub.Logging.Current.Info("Quabetia: output mode " + mode + " -> wheel mode " + desired);
        }

        /// <summary>
        /// The name dash templates reference. Keyed on the model's Key so it is identical
        /// for every unit of a model, instead of naming one by its serial number.
        /// </summary>
        private string InputName(int buttonNumber)
        {
            // A model key K and button 3 give "K.Button3".
            return _model.Key + ".Button" + buttonNumber;
        }

        private void DeclareButtonInputs(PluginManager pluginManager)
        {
            // Numbering starts at 1, to match ReportButton's range and the layout of _buttonState.
            for (int button = 1; button <= _model.ButtonCount; button++)
                pluginManager.AddInput(InputName(button), typeof(QuabetiaPlugin));
        }

        /// <summary>Called by the transport when a button edge arrives.</summary>
        public void ReportButton(int buttonNumber, bool pressed)
        {
            // Edges before Init, numbers outside 1..ButtonCount and repeats of the stored state
            // are dropped, so SimHub only sees real press and release changes.
            if (_pluginManager == null) return;
            if (buttonNumber < 1 || buttonNumber > _model.ButtonCount) return;
            if (_buttonState[buttonNumber] == pressed) return;
            _buttonState[buttonNumber] = pressed;

            if (pressed) _pluginManager.TriggerInputPress(InputName(buttonNumber), typeof(QuabetiaPlugin));
            else _pluginManager.TriggerInputRelease(InputName(buttonNumber), typeof(QuabetiaPlugin));
        }

        public override DeviceState GetDeviceState()
        {
            // Until the link is up the device is still being looked for.
            return _usb.IsConnected ? DeviceState.Connected : DeviceState.Scanning;
        }

        public override bool ShouldBeRunning()
        {
            // A device with no screen has nothing to run.
            if (!_model.HasScreen) return false;
            // Runs only with a screen, with the base agreeing, and with output set to
            // RenderedScreen; in TelemetryOnly the wheel draws for itself.
            return base.ShouldBeRunning()
                && DisplaySettings.OutputMode == OutputMode.RenderedScreen;
        }

        public override void DataUpdate(PluginManager pluginManager, ref GameReaderCommon.GameData data)
        {
            base.DataUpdate(pluginManager, ref data);
            try
            {
                string game = SafeGame(pluginManager);
                // Ordinal comparison, so a change of case alone also counts as a new game and
                // bounces the wheel mode.
                if (!string.Equals(game, _lastGame, System.StringComparison.Ordinal))
                {
                    _lastGame = game;
                    _usb.RequestModeBounce();
                }
                // The hold is checked after Update, so a new subscription applies on the same
                // tick.
                bool newValue = _telemetry.Update(pluginManager, game);
                string hold = TelemetryHold;
                if (hold != null)
                {
                    if (!_holdLogged) { _holdLogged = true; global::SimHub.Logging.Current.Warn(_model.ProductName + ": telemetry held back - " + hold); }
                }
                else
                {
                    _holdLogged = false;
                    // Telemetry is only sent when there is a new value and telemetry only is the
                    // output, where the wheel renders itself from the values.
                    if (newValue && DisplaySettings.OutputMode == OutputMode.TelemetryOnly)
                        _transport.SendTelemetry(_telemetry.Values);
                }
            }
            catch (System.Exception ex)
            {
                // Any exception from the telemetry part is logged and swallowed, so this method
                // does not throw it to the caller.
                global::SimHub.Logging.Current.Error(_model.ProductName + ": telemetry update failed", ex);
            }
        }

        public override JToken GetSettings(bool forTemplate, bool forDefaultSettings)
        {
            // Extra keys are added only when the base returns a JSON object; any other token comes
            // back unchanged.
            JToken token = base.GetSettings(forTemplate, forDefaultSettings);
            JObject root = token as JObject;
            if (root != null)
            {
                // Enums are stored as ints; SetSettings casts them back.
                root[OutputModeSettingKey] = (int)DisplaySettings.OutputMode;
                root[LedSourceSettingKey] = (int)DisplaySettings.LedSource;
                root[BoundSerialSettingKey] = _usb.BoundSerial;
            }
            return token;
        }

        public override void SetSettings(JToken settings, bool isDefault)
        {
            base.SetSettings(settings, isDefault);
            JObject root = settings as JObject;
            if (root != null)
            {
                JToken mode = root[OutputModeSettingKey];
                // A missing key leaves the current value as it is.
                if (mode != null) DisplaySettings.OutputMode = (OutputMode)(int)mode;
                JToken ledSource = root[LedSourceSettingKey];
                if (ledSource != null) DisplaySettings.LedSource = (LedSource)(int)ledSource;
                JToken bound = root[BoundSerialSettingKey];
                if (bound != null) _usb.BoundSerial = (uint)bound;
            }

            // After every load, partial draws and tile compression are forced on, the LED count is
            // reapplied and the transport is attached again, whatever the stored settings say.
            Settings.EnablePartialDraws = true;
            DisplaySettings.EnableTileCompression = true;
            DisplaySettings.ApplyLedCount();
            DisplaySettings.Transport = _transport;
        }

        public override IEnumerable<DeviceSettingControl> GetSettingsControls()
        {
            // Order values 0 and 50 place the device page first; the LED page appears only for
            // models with LEDs.
            yield return new DeviceSettingControl(new DeviceSettingsControl(this), 0,
                CompositeLabel, DeviceSettingControlKind.Custom, false);

            if (_model.HasLeds)
            {
                yield return new DeviceSettingControl(new LedSettingsControl(this), 50,
                    "LEDs", DeviceSettingControlKind.Custom, false);
            }

            // Leave out SimHub's own bitmap display preview.
            foreach (DeviceSettingControl control in base.GetSettingsControls())
            {
                // Every base control except the BitmapDisplay preview is passed through.
                if (!(control.Control is BitmapDisplay)) yield return control;
            }
        }

    }


}
