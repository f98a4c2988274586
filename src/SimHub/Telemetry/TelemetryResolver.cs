using System;
using System.Globalization;

namespace Quabetia.SimHub.Telemetry
{
    /// <summary>
    /// Resolves the assigned properties against the plugin manager's properties
    /// and reports the current value of each one.
    ///
    /// Full refreshes are throttled to FullRefreshMs; in between only changed values
    /// (and signals not flagged on_change) are marked for sending.
    /// </summary>
    public sealed class TelemetryResolver
    {
        private const double FullRefreshMs = 500.0;

        private readonly string _modelKey;
        private TelemetryValue[] _values = new TelemetryValue[0];
        private DateTime _lastFullRefresh = DateTime.MinValue;

        public TelemetryResolver(string modelKey) { _modelKey = modelKey; }

        /// <summary>Live values, in subscription order. The array is only ever replaced wholesale.</summary>
        public TelemetryValue[] Values { get { return _values; } }
        public int Count { get { return _values.Length; } }
        public int ResolvedCount { get; private set; }

        /// <summary>Why the last load failed, or null.</summary>
        public string LoadError { get; private set; }
        public DateTime LoadedUtc { get; private set; }
        public int ChangedCount { get; private set; }

        /// <summary>The installed signal list, or null when none is loaded.</summary>
        public TelemetrySubscription Subscription { get; private set; }

        /// <summary>
        /// Installs a signal list and creates one value per signal. Null clears it.
        /// </summary>
        public void SetSubscription(TelemetrySubscription subscription)
        {
            if (subscription == null)
            {
                Subscription = null;
                _values = new TelemetryValue[0];
                return;
            }

            TelemetryValue[] values = new TelemetryValue[subscription.Signals.Count];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = new TelemetryValue { Assignment = subscription.Signals[i], Display = string.Empty };
            }

            Subscription = subscription;
            _values = values;
            LoadError = null;
            LoadedUtc = DateTime.UtcNow;

            // Force the next Update to do a full refresh.
            _lastFullRefresh = DateTime.MinValue;

            global::SimHub.Logging.Current.Info("Quabetia: " + _modelKey + " telemetry list from device, " + values.Length + " signals");
        }

        /// <summary>
        /// Clears the list and values so Update does nothing until a new list is installed.
        /// </summary>
        public void SetLoadError(string message)
        {
            Subscription = null;
            _values = new TelemetryValue[0];
            LoadError = message;
        }

        public bool Update(global::SimHub.Plugins.PluginManager pluginManager, string currentGame)
        {
            if (pluginManager == null || _values.Length == 0)
                return false;

            DateTime now = DateTime.UtcNow;
            // MinValue makes the first Update after construction or SetSubscription always a full
            // refresh.
            bool fullRefresh = (now - _lastFullRefresh).TotalMilliseconds >= FullRefreshMs;
            if (fullRefresh)
                _lastFullRefresh = now;

            int resolved = 0;
            int changed = 0;

            for (int i = 0; i < _values.Length; i++)
            {
                TelemetryValue value = _values[i];
                TelemetryAssignment assignment = value.Assignment;

                // A signal with no game applies to every game; the game match ignores case.
                value.Active = string.IsNullOrEmpty(assignment.Game) ||
                               string.Equals(assignment.Game, currentGame, StringComparison.OrdinalIgnoreCase);

                if (!value.Active)
                {
                    // Values for another game are left as they were, so Changed keeps its old
                    // state until the game matches again.
                    value.SendNow = false;
                    value.Display = "other game";
                    continue;
                }

                // Old value and resolved state are kept so Changed can catch a lost property as
                // well as a new number.
                float oldValue = value.Value;
                bool oldResolved = value.Resolved;

                if (assignment.Const.HasValue)
                {
                    value.Resolved = true;
                    value.Value = (float)assignment.Const.Value;
                    value.Display = value.Value.ToString("0.###", CultureInfo.InvariantCulture);
                }
                else
                {
                    object raw;
                    // A throwing property lookup counts the same as a missing property:
                    // unresolved, value 0.
                    try { raw = pluginManager.GetPropertyValue(assignment.Property); }
                    catch { raw = null; }

                    if (raw == null)
                    {
                        value.Resolved = false;
                        value.Value = 0f;
                        value.Display = "not available";
                    }
                    else
                    {
                        value.Resolved = true;
                        Convert(raw, value);
                    }
                }

                if (value.Resolved) resolved++;

                // Compared as floats, so a change smaller than float precision after scaling is
                // not counted.
                value.Changed = value.Value != oldValue || value.Resolved != oldResolved;
                if (value.Changed) changed++;

                // Unresolved signals are never sent; on_change signals go only when changed or on
                // the 500 ms full refresh.
                value.SendNow = value.Resolved &&
                                (fullRefresh || value.Changed || !assignment.OnChange);
            }

            ResolvedCount = resolved;
            ChangedCount = changed;
            return true;
        }

        private static void Convert(object raw, TelemetryValue value)
        {
            double number;

            // Booleans map to 1 or 0 and TimeSpans to milliseconds before the factor and offset
            // apply.
            if (raw is bool) number = (bool)raw ? 1.0 : 0.0;
            else if (raw is TimeSpan) number = ((TimeSpan)raw).TotalMilliseconds;
            else if (raw is string)
            {
                value.Resolved = false;
                value.Value = 0f;
                value.Display = "text, not a number";
                return;
            }
            else
            {
                try { number = System.Convert.ToDouble(raw, CultureInfo.InvariantCulture); }
                catch
                {
                    value.Resolved = false;
                    value.Value = 0f;
                    value.Display = "not a number";
                    return;
                }
            }

            // Example: raw 12.5 with factor 3.6 and offset 0 gives 45.
            double scaled = number * value.Assignment.Factor + value.Assignment.Offset;
            // A NaN result, or one that is infinite as the float it is sent as (say from a huge
            // factor), marks the signal unresolved instead of sending it.
            if (double.IsNaN(scaled) || float.IsInfinity((float)scaled))
            {
                value.Resolved = false;
                value.Value = 0f;
                value.Display = "no value";
                return;
            }

            value.Value = (float)scaled;
            value.Display = scaled.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
