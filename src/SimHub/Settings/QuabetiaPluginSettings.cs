using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Quabetia.SimHub.Settings
{
    /// <summary>
    /// Settings that belong to the plugin rather than to any one device, and so
    /// apply to every display the plugin drives and every dash made for it.
    /// </summary>
    public class QuabetiaPluginSettings : INotifyPropertyChanged
    {
        private bool _verboseLogging;
        private bool _checkForUpdates = true;
        private string _skippedUpdateVersion = string.Empty;

        public bool VerboseLogging
        {
            get { return _verboseLogging; }
            set { Set(ref _verboseLogging, value); }
        }

        /// <summary>
        /// Whether a check for a newer release is made on startup.
        /// </summary>
        public bool CheckForUpdates
        {
            get { return _checkForUpdates; }
            set { Set(ref _checkForUpdates, value); }
        }

        /// <summary>
        /// The release the user has dismissed the update prompt for.
        /// </summary>
        public string SkippedUpdateVersion
        {
            get { return _skippedUpdateVersion; }
            set { Set(ref _skippedUpdateVersion, value); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // An unchanged value raises no event.
            if (object.Equals(field, value)) return;
            field = value;
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
