using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GameReaderCommon;
using SimHub.Plugins;
using Quabetia.SimHub.Settings;
using Quabetia.SimHub.Telemetry;
using Quabetia.SimHub.UI;
using Quabetia.SimHub.Update;

namespace Quabetia.SimHub
{
    /// <summary>
    /// SimHub plugin for Quabetia devices: sends telemetry and rendered
    /// screens to the wheel and offers a settings page and an action to
    /// export the available properties.
    /// </summary>
    [PluginName("Quabetia")]
    [PluginAuthor("Quabetia")]
    [PluginDescription("Telemetry and rendered-screen output for Quabetia devices.")]
    public class QuabetiaPlugin : IPlugin, IDataPlugin, IWPFSettingsV2
    {
        /// <summary>
        /// Settings are read and saved under this one key, so renaming it starts every user from
        /// default settings.
        /// </summary>
        private const string SettingsKey = "GeneralSettings";

        /// <summary>
        /// Only set and read from DataUpdate, so the property inventory is logged at most once per
        /// plugin run.
        /// </summary>
        private bool _inventoryLogged;

        public PluginManager PluginManager { get; set; }

        /// <summary>Plugin-wide settings.</summary>
        public QuabetiaPluginSettings Settings { get; private set; }

        /// <summary>
        /// The newer plugin build found by the update check, or null.
        /// </summary>
        public UpdateInfo AvailableUpdate { get; internal set; }

        /// <summary>
        /// Raised when the update check has found a newer build.
        /// </summary>
        public event System.EventHandler UpdateCheckCompleted;

        /// <summary>The installed plugin version, major.minor.build.</summary>
        public static string PluginVersion
        {
            get
            {
                Version version = typeof(QuabetiaPlugin).Assembly.GetName().Version;
                return version.ToString(3);
            }
        }

        public string LeftMenuTitle
        {
            get { return "Quabetia"; }
        }

        /// <summary>The Quabetia icon.</summary>
        public ImageSource PictureIcon
        {
            // Each read goes through the static cache, so all callers share one frozen image after
            // the first load.
            get { return BuildIcon(); }
        }

        /// <summary>The icon, loaded once and shared.</summary>
        private static ImageSource _icon;

        public void Init(PluginManager pluginManager)
        {
            global::SimHub.Logging.Current.Info("Quabetia: plugin starting");

            // Settings must exist before the update check and the settings pages read them; the
            // factory only runs when nothing was saved yet.
            Settings = this.ReadCommonSettings(SettingsKey, () => new QuabetiaPluginSettings());

            // Runs before actions are registered and before any frame can be encoded.
            Streaming.ScreenCodecSelfTest.Run();

            RegisterActions(pluginManager);
            StartUpdateCheck();
        }

        /// <summary>
        /// Looks for a newer plugin build when enabled in the settings. A
        /// failed or empty check changes nothing.
        /// </summary>
        private void StartUpdateCheck()
        {
            if (!Settings.CheckForUpdates)
            {
                return;
            }

            // The continuation runs on a thread-pool thread, so UpdateCheckCompleted is raised off
            // the UI thread and handlers must marshal to the dispatcher themselves.
            UpdateChecker.CheckAsync(PluginVersion).ContinueWith(task =>
            {
                // A faulted or cancelled check is treated like "no update": reading task.Result
                // there would rethrow the failure inside the continuation.
                UpdateCheckResult result = task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion
                    ? task.Result : null;
                UpdateInfo info = result == null ? null : result.Update;
                if (info == null)
                {
                    return;
                }

                AvailableUpdate = info;
                global::SimHub.Logging.Current.Info("Quabetia: plugin update available - " + info.Version
                                    + " (installed: " + PluginVersion + ")");

                // Copying the delegate first keeps a handler removed between the null check and
                // the call from causing a NullReferenceException.
                EventHandler handler = UpdateCheckCompleted;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            });
        }

        /// <summary>
        /// Registers the plugin's actions with SimHub.
        /// </summary>
        private void RegisterActions(PluginManager pluginManager)
        {
            // The action name is what bindings in SimHub refer to; renaming it breaks existing
            // assignments.
            pluginManager.AddAction("ExportTelemetryList",
                typeof(QuabetiaPlugin),
                (manager, name) => ExportTelemetryList(manager));
        }

        /// <summary>
        /// Writes the list of current properties. Returns what the catalog
        /// writer returns, or null when it failed.
        /// </summary>
        internal static string ExportTelemetryList(PluginManager pluginManager)
        {
            if (pluginManager == null)
            {
                return null;
            }

            try
            {
                // Any exception is logged and turned into null, so the action callback never
                // throws back into SimHub.
                return PropertyCatalog.Write(pluginManager);
            }
            catch (Exception ex)
            {
                global::SimHub.Logging.Current.Error("Quabetia: could not write the property list", ex);
                return null;
            }
        }

        public void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            // Runs on every data tick; the first call sets the flag, so only the later calls
            // return early at once.
            LogPropertyInventoryOnce(pluginManager);
            LiveValues.Tick(pluginManager);
        }

        /// <summary>
        /// Logs once how many properties SimHub exposes, counted per group
        /// (GameData, GameRawData, Computed).
        /// </summary>
        private void LogPropertyInventoryOnce(PluginManager pluginManager)
        {
            if (_inventoryLogged || pluginManager == null)
            {
                return;
            }
            // The flag is set before counting, so a failure or a null list is not retried on every
            // tick.
            _inventoryLogged = true;

            try
            {
                List<String> names = pluginManager.GetAllPropertiesNames();
                if (names == null)
                {
                    return;
                }

                int gameData = 0;
                int rawData = 0;
                int computed = 0;
                foreach (String name in names)
                {
                    if (name == null)
                    {
                        continue;
                    }
                    // GameRawData is tested before GameData because "DataCorePlugin.GameData" is
                    // not a prefix of it but the order keeps the two counts distinct if names ever
                    // overlap; names outside all three prefixes count only in the total.
                    if (name.StartsWith("DataCorePlugin.GameRawData", StringComparison.Ordinal))
                    {
                        rawData++;
                    }
                    else if (name.StartsWith("DataCorePlugin.GameData", StringComparison.Ordinal))
                    {
                        gameData++;
                    }
                    else if (name.StartsWith("DataCorePlugin.Computed", StringComparison.Ordinal))
                    {
                        computed++;
                    }
                }

                global::SimHub.Logging.Current.Info("Quabetia: SimHub exposes " + names.Count + " properties ("
                                    + gameData + " GameData, " + rawData + " GameRawData, "
                                    + computed + " Computed)");
            }
            catch (Exception ex)
            {
                global::SimHub.Logging.Current.Warn("Quabetia: could not count properties: " + ex.Message);
            }
        }

        public void End(PluginManager pluginManager)
        {
            // Settings are only persisted here, so changes made during a session are lost if
            // SimHub stops without calling End.
            this.SaveCommonSettings(SettingsKey, Settings);
            global::SimHub.Logging.Current.Info("Quabetia: plugin stopped");
        }

        /// <summary>
        /// Settings page shown when selecting the Quabetia plugin in SimHub.
        /// </summary>
        public Control GetWPFSettingsControl(PluginManager pluginManager)
        {
            return new PluginSettingsControl(this);
        }

        /// <summary>The Quabetia icon, loaded once and shared.</summary>
        private static ImageSource BuildIcon()
        {
            if (_icon != null)
            {
                return _icon;
            }

            try
            {
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri("pack://application:,,,/Quabetia.SimHub;component/assets/quabetia_icon_white.png", UriKind.Absolute);
                // OnLoad reads the whole file during EndInit, so the resource is not held open and
                // load errors surface inside this try.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // Decodes at 48 px wide with height scaled to match, instead of keeping the
                // full-size image in memory.
                bitmap.DecodePixelWidth = 48;
                bitmap.EndInit();
                // Frozen so the shared static image can be used from any thread.
                bitmap.Freeze();
                _icon = bitmap;
            }
            catch (Exception ex)
            {
                global::SimHub.Logging.Current.Warn("Quabetia: icon could not be loaded - " + ex.Message);
                // The fallback is cached too, so a missing resource is logged only once.
                _icon = DrawFallbackIcon();
            }

            return _icon;
        }

        /// <summary>
        /// Two white rings, used when the icon cannot be loaded.
        /// </summary>
        private static ImageSource DrawFallbackIcon()
        {
            GeometryGroup mark = new GeometryGroup();
            // Both rings share the centre (12,12): radius 10 and radius 4, stroked 2 px wide, so
            // the mark spans about 0..24.
            mark.Children.Add(new EllipseGeometry(new System.Windows.Point(12, 12), 10, 10));
            mark.Children.Add(new EllipseGeometry(new System.Windows.Point(12, 12), 4, 4));

            DrawingImage image = new DrawingImage(new GeometryDrawing
            {
                Geometry = mark,
                Brush = Brushes.White,
                Pen = new System.Windows.Media.Pen(Brushes.White, 2)
            });
            image.Freeze();
            return image;
        }
    }
}
