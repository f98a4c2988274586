/*
 * Holds one device's output mode, render size, startup dash, partial-update switch and hardware
 * family id, raising PropertyChanged only when a value really changes. Newtonsoft.Json serializes
 * all of it except the two mode flags, which are computed from OutputMode and notified alongside
 * it.
 */
using Newtonsoft.Json;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Quabetia.SimHub.Settings
{
    public class QuabetiaDeviceSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts at OutputMode's zero value.
        /// </summary>
        private OutputMode _outputMode;
        private int _renderWidth = 848;
        private int _renderHeight = 480;
        private string _startupDashboard = string.Empty;
        private bool _sendPartialUpdates = true;
        private string _hardwareFamilyId = "QuabetiaWheel";

        public OutputMode OutputMode
        {
            get { return _outputMode; }
            set { Set(ref _outputMode, value); }
        }

        [JsonIgnore]
        public bool IsTelemetryOnly
        {
            get { return _outputMode == OutputMode.TelemetryOnly; }
            // Setting false does nothing, so the two flags behave like radio buttons: only
            // selecting one changes the mode.
            set { if (value) OutputMode = OutputMode.TelemetryOnly; }
        }

        [JsonIgnore]
        public bool IsRenderedScreen
        {
            get { return _outputMode == OutputMode.RenderedScreen; }
            set { if (value) OutputMode = OutputMode.RenderedScreen; }
        }

        public int RenderWidth
        {
            get { return _renderWidth; }
            set { Set(ref _renderWidth, value); }
        }

        public int RenderHeight
        {
            get { return _renderHeight; }
            set { Set(ref _renderHeight, value); }
        }

        public string StartupDashboard
        {
            get { return _startupDashboard; }
            set { Set(ref _startupDashboard, value); }
        }

        public bool SendPartialUpdates
        {
            get { return _sendPartialUpdates; }
            set { Set(ref _sendPartialUpdates, value); }
        }

        public string HardwareFamilyId
        {
            get { return _hardwareFamilyId; }
            set { Set(ref _hardwareFamilyId, value); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // object.Equals compares strings by value and boxed values by content, so assigning an
            // equal value raises no event.
            if (object.Equals(field, value)) return;
            field = value;
            Raise(propertyName);

            // This literal must match the name CallerMemberName supplies; renaming OutputMode
            // would silently stop the flag notifications.
            if (propertyName == "OutputMode")
            {
                Raise("IsTelemetryOnly");
                Raise("IsRenderedScreen");
            }
        }

        private void Raise(string propertyName)
        {
            // The local copy keeps a listener removed on another thread from nulling the handler
            // between the check and the call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
