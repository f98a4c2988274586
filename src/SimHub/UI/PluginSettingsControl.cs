using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Quabetia.SimHub.Telemetry;
using Quabetia.SimHub.Update;
using SimHub.Logging;
using WoteverLocalization;

namespace Quabetia.SimHub.UI
{
    /// <summary>
    /// The plugin's settings page: an update banner at the top and the telemetry
    /// catalogue below.
    /// </summary>
    public partial class PluginSettingsControl : UserControl,
                                                 INotifyPropertyChanged
    {
        private QuabetiaPlugin _plugin;

        /// <summary>Designer and XAML default.</summary>
        public PluginSettingsControl()
        {
            InitializeComponent();
        }

        public PluginSettingsControl(QuabetiaPlugin plugin) : this()
        {
            _plugin = plugin;

            // The XAML's plain bindings resolve against the plugin settings; CatalogStatus binds
            // to the control itself through a RelativeSource.
            DataContext = plugin.Settings;

            // Show when the last export was done - a file quietly sitting on the disk
            // is weaker than "Saved at 14:32" after pressing the button.
            if (File.Exists(PropertyCatalog.DefaultPath))
            {
                var info = new FileInfo(PropertyCatalog.DefaultPath);
                // Example: a 5,000-byte file shows as "(4 kB)"; the division truncates, so files
                // under 1024 bytes show 0 kB.
                CatalogStatus = "Last export: " + info.LastWriteTime.ToString("g")
                              + "   (" + (info.Length / 1024) + " kB)\n" + info.FullName;
            }

            RefreshUpdateBanner();
            _plugin.UpdateCheckCompleted += OnUpdateCheckCompleted;

            // Do not keep a dead page subscribed once it is unloaded; a page shown again subscribes
            // again and catches up on a check it missed.
            Unloaded += (s, e) => _plugin.UpdateCheckCompleted -= OnUpdateCheckCompleted;
            Loaded += (s, e) =>
            {
                _plugin.UpdateCheckCompleted -= OnUpdateCheckCompleted;
                _plugin.UpdateCheckCompleted += OnUpdateCheckCompleted;
                RefreshUpdateBanner();
            };
        }

        void OnUpdateCheckCompleted(object sender, System.EventArgs e)
        {
            // BeginInvoke, not Invoke: the check runs on a thread pool thread and
            // should not wait for the UI.
            Dispatcher.BeginInvoke((System.Action)RefreshUpdateBanner);
        }

        void RefreshUpdateBanner()
        {
            var update = _plugin == null ? null : _plugin.AvailableUpdate;

            // A skipped version stays hidden only until the server announces a different one.
            bool show = update != null && update.Version != _plugin.Settings.SkippedUpdateVersion;
            UpdateBanner.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (!show) return;

            UpdateVersionText.Text   = update.Version
                                     + (string.IsNullOrEmpty(update.ReleaseDate)
                                            ? "" : "  (" + update.ReleaseDate + ")");
            UpdateChangelogText.Text = update.Changelog;
            // An empty changelog collapses its line rather than leaving a blank gap.
            UpdateChangelogText.Visibility = string.IsNullOrEmpty(update.Changelog)
                ? Visibility.Collapsed : Visibility.Visible;
        }

        void DownloadUpdate_Click(object sender, RoutedEventArgs e)
        {
            var update = _plugin == null ? null : _plugin.AvailableUpdate;
            if (update == null) return;

            // The address comes from the server's answer; only a web page is opened.
            System.Uri uri;
            // Anything that is not an absolute http or https address is dropped without a message,
            // so Process.Start never receives a file path or another scheme.
            if (!System.Uri.TryCreate(update.DownloadUrl, System.UriKind.Absolute, out uri)
                || (uri.Scheme != System.Uri.UriSchemeHttps && uri.Scheme != System.Uri.UriSchemeHttp))
                return;

            try   { Process.Start(uri.AbsoluteUri); }
            catch (System.Exception ex)
                  { Current.Error("Quabetia: could not open the download URL", ex); }
        }

        void SkipUpdate_Click(object sender, RoutedEventArgs e)
        {
            var update = _plugin == null ? null : _plugin.AvailableUpdate;
            if (update == null) return;

            // Stored in the settings, so the skip applies wherever those settings are used.
            _plugin.Settings.SkippedUpdateVersion = update.Version;
            RefreshUpdateBanner();
        }

        void CheckNow_Click(object sender, RoutedEventArgs e)
        {
            if (_plugin == null) return;

            // Pressing it often means "try again" - do not let a skipped version make
            // the answer look like nothing happened.
            _plugin.Settings.SkippedUpdateVersion = string.Empty;

            UpdateStatusText.Text = WoteverLocalization.SLoc.GetValue(
                "Quabetia_Plugin_UpdateChecking", "Checking…");

            // The continuation runs off the UI thread; every control access below goes through the
            // dispatcher.
            UpdateChecker.CheckAsync(QuabetiaPlugin.PluginVersion).ContinueWith(task =>
            {
                // A faulted or cancelled task is treated the same as an unreachable server.
                UpdateCheckResult result = task.Status == TaskStatus.RanToCompletion
                    ? task.Result : null;

                Dispatcher.BeginInvoke((System.Action)(() =>
                {
                    if (result == null || !result.Reached)
                    {
                        UpdateStatusText.Text = WoteverLocalization.SLoc.GetValue(
                            "Quabetia_Plugin_UpdateCheckFailed",
                            "The update server could not be reached.");
                        return;
                    }

                    // An up-to-date answer also clears AvailableUpdate, so an older banner
                    // disappears.
                    _plugin.AvailableUpdate = result.Update;
                    UpdateStatusText.Text = result.Update == null
                        ? WoteverLocalization.SLoc.GetValue(
                              "Quabetia_Plugin_UpToDate", "You are up to date.")
                        : string.Empty;

                    RefreshUpdateBanner();
                }));
            });
        }

        // ------------------------------------------------------------------
        // Telemetry property catalogue
        // ------------------------------------------------------------------

        string _catalogStatus = string.Empty;
        public string CatalogStatus
        {
            get { return _catalogStatus; }
            private set
            {
                // Same-value assignments raise no change event.
                if (_catalogStatus == value) return;
                _catalogStatus = value;
                Raise();
            }
        }

        void ExportCatalog_Click(object sender, RoutedEventArgs e)
        {
            if (_plugin == null || _plugin.PluginManager == null)
            {
                CatalogStatus = "No plugin manager — is SimHub fully started?";
                return;
            }

            try
            {
                string path = QuabetiaPlugin.ExportTelemetryList(_plugin.PluginManager);
                if (path == null)
                {
                    CatalogStatus = "Could not save the list — see the SimHub log.";
                    return;
                }

                var info = new FileInfo(path);

                // Without a game there is only the no-game fallback in it, not the game
                // specific names - that has to be said, not discovered.
                var game = _plugin.PluginManager.GetPropertyValue("DataCorePlugin.CurrentGame") as string;
                // "None" is treated like an empty value: both mean no game is running.
                var hint = string.IsNullOrEmpty(game) || game == "None"
                    ? "\nNo game running — the game specific raw data is missing. "
                      + "Start the game and export again."
                    : "\nGame: " + game;

                // Example: a 40,960-byte list saved at 14:32:05 reads "Saved 40 kB at 14:32:05".
                CatalogStatus = "Saved " + (info.Length / 1024) + " kB at "
                              + System.DateTime.Now.ToString("HH:mm:ss")
                              + "\n" + path + hint;

                Reveal(path);
            }
            catch (System.Exception ex)
            {
                CatalogStatus = "Could not save the list: " + ex.Message;
                Current.Error("Quabetia: property catalogue export failed", ex);
            }
        }

        /// <summary>Selects the file in Explorer so the user finds it without searching.</summary>
        static void Reveal(string path)
        {
            // The quotes keep paths containing spaces intact as one argument.
            try { Process.Start("explorer.exe", "/select,\"" + path + "\""); }
            catch { /* cosmetic */ }
        }

        // ------------------------------------------------------------------
        // INotifyPropertyChanged
        // ------------------------------------------------------------------

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setter raises for
        /// CatalogStatus without naming it.
        /// </summary>
        void Raise([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
