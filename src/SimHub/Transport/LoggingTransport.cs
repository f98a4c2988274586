/*
 * Stands in for a device link by recording what each send would deliver instead of writing it
 * anywhere. Connecting only flips a flag, and each send made while connected updates counters and
 * last-value snapshots under one lock. Screen frames also feed a rolling byte count, which is
 * turned into a per-second rate once at least a second has passed. CompositeTransport calls it
 * before the USB link on every send, so these figures follow the calls made whether the link is up
 * or not.
 */
using System;
using System.Drawing;
using Quabetia.SimHub.Streaming;
using Quabetia.SimHub.Telemetry;
using Quabetia.SimHub.Devices;

namespace Quabetia.SimHub.Transport
{
    /// <summary>
    /// Diagnostics transport. Counts what would reach the device without opening any
    /// link at all. The settings page shows the counters so the plugin stays
    /// observable. It is also one arm of CompositeTransport, so diagnostics keep
    /// counting alongside the real link.
    /// </summary>
    public sealed class LoggingTransport : IDeviceTransport
    {
        /// <summary>
        /// Guards the counter and snapshot updates so that sends from different threads do not
        /// interleave; TrackThroughput assumes it is called while this lock is held.
        /// </summary>
        readonly object _sync = new object();

        /// <summary>
        /// The start of the current measuring window and the frame bytes counted since then; both
        /// are reset together when a rate is published.
        /// </summary>
        DateTime _windowStart = DateTime.UtcNow;
        long _windowBytes;

        public string Name
        {
            get { return "Diagnostics (no hardware)"; }
        }

        /// <summary>
        /// Only Connect, Disconnect and Dispose change this. Every send method ignores its input
        /// while it is false, so nothing is counted before Connect.
        /// </summary>
        public bool IsConnected
        {
            get;
            private set;
        }

        public long TelemetryFramesSent
        {
            get;
            private set;
        }

        public long ScreenFramesSent
        {
            get;
            private set;
        }

        public long StatusLedUpdatesSent
        {
            get;
            private set;
        }

        public DateTime LastActivityUtc
        {
            get;
            private set;
        }

        public int LastFrameBytes
        {
            get;
            private set;
        }

        /// <summary>The last frame's payload bytes.</summary>
        public int LastPayloadBytes
        {
            get;
            private set;
        }

        public int LastRawBytes
        {
            get;
            private set;
        }

        public int LastTileCount
        {
            get;
            private set;
        }

        public int LastPendingTiles
        {
            get;
            private set;
        }

        public int TotalTiles
        {
            get;
            private set;
        }

        public ScreenCodec LastCodec
        {
            get;
            private set;
        }

        public bool LastWasKeyframe
        {
            get;
            private set;
        }

        /// <summary>
        /// What reached the link over the last second.
        /// </summary>
        public double BytesPerSecond
        {
            get;
            private set;
        }

        public void Connect()
        {
            IsConnected = true;
        }

        public void Disconnect()
        {
            IsConnected = false;
        }

        /// <summary>Signals whose throttle said yes this tick.</summary>
        public int LastTelemetrySignalsSent
        {
            get;
            private set;
        }

        public void SendTelemetry(TelemetryValue[] values)
        {
            // A null array is dropped without counting a frame.
            if (!IsConnected || values == null) return;

            lock (_sync)
            {
                int allowed = 0;
                for (int i = 0; i < values.Length; i++)
                {
                    // Only values flagged for sending are counted. Five values with two flagged
                    // give LastTelemetrySignalsSent 2, and TelemetryFramesSent still rises by one
                    // even when none are flagged.
                    if (values[i].SendNow) allowed++;
                }

                LastTelemetrySignalsSent = allowed;
                TelemetryFramesSent++;
                LastActivityUtc = DateTime.UtcNow;
            }
        }

        public void SendFrame(EncodedScreenFrame frame)
        {
            if (!IsConnected || frame == null) return;

            lock (_sync)
            {
                ScreenFramesSent++;
                LastFrameBytes = frame.Length;
                LastPayloadBytes = frame.PayloadBytes;
                LastRawBytes = frame.RawBytes;
                LastTileCount = frame.TileCount;
                LastPendingTiles = frame.PendingTiles;
                TotalTiles = frame.TotalTiles;
                LastCodec = frame.Codec;
                LastWasKeyframe = frame.IsKeyframe;
                LastActivityUtc = DateTime.UtcNow;

                // Only screen frames feed the rate; telemetry, LED and brightness sends leave
                // BytesPerSecond untouched.
                TrackThroughput(frame.Length);
            }
        }

        /// <summary>
        /// Averages over the time that actually elapsed, not over a fixed second. Three 2000-byte
        /// frames within 1.2 s give 6000 / 1.2 = 5000 bytes per second, published at the frame that
        /// crosses the second. Until a frame arrives after the window has run a full second, the
        /// previous rate is kept.
        /// </summary>
        void TrackThroughput(int bytes)
        {
            _windowBytes += bytes;

            double seconds = (DateTime.UtcNow - _windowStart).TotalSeconds;
            if (seconds < 1.0) return;

            BytesPerSecond = _windowBytes / seconds;
            _windowBytes = 0;
            _windowStart = DateTime.UtcNow;
        }

        public void SendStatusLeds(Color[] colors)
        {
            if (!IsConnected || colors == null) return;

            lock (_sync)
            {
                StatusLedUpdatesSent++;
                LastActivityUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Stays -1 until the first brightness send while connected, which marks that no brightness
        /// has been recorded yet.
        /// </summary>
        public int LastBrightnessSent
        {
            get;
            private set;
        } = -1;

        public void SendBrightness(int value)
        {
            if (!IsConnected) return;

            lock (_sync)
            {
                LastBrightnessSent = value;
                LastActivityUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Disposing only disconnects, so later sends on this instance are ignored rather than
        /// failing.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }
    }
}
