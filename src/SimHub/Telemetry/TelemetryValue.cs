using Quabetia.SimHub.Streaming;

namespace Quabetia.SimHub.Telemetry
{
    /// <summary>One property's routing and its value for this tick.
    ///
    /// Value is the float sent on the wire; SendNow marks the values that go
    /// out on the next telemetry write.</summary>
    public sealed class TelemetryValue
    {
        public TelemetryAssignment Assignment;
        public bool Resolved;
        public float Value;
        public bool Changed;
        /// <summary>
        /// SendTelemetry sends only entries with this set, in array order.
        /// </summary>
        public bool SendNow;
        public string Display;
        public bool Active = true;
    }
}
