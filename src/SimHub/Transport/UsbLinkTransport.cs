using System;
using System.Drawing;
using System.Threading;
using Quabetia.SimHub.Streaming;
using Quabetia.UsbLink;
using Quabetia.SimHub.Telemetry;

namespace Quabetia.SimHub.Transport
{
    /// <summary>
    /// UsbLink transport: a worker thread opens the wheel, keeps it alive and
    /// asserts the desired display mode; screen frames, telemetry, brightness
    /// and LED colours go out over the open device.
    ///
    /// Connect order: open the device, select the mode, then read the device's
    /// own info and ask the plugin for a keyframe.
    /// </summary>
    public sealed class UsbLinkTransport : IDeviceTransport
    {
        /// <summary>
        /// After a failed open the worker sleeps this long, in 100 ms slices so that Disconnect is
        /// noticed within about 100 ms.
        /// </summary>
        private const int ReconnectDelayMs = 2000;
        private const int KeepaliveMs = 250;
        private const int ModeAssertMs = 2000;
        private const int MapPollMs = 4000;

        public byte DesiredMode
        {
            get { return _desiredMode; }
            set { _desiredMode = value; }
        }
        /// <summary>
        /// The worker reads this once per tick; a change is asserted on the next tick, not at once.
        /// </summary>
        private volatile byte _desiredMode = Proto.ModeSimExtern;

        /// <summary>
        /// Find a specific unit by hardware id, or (0, i.e. the default) any unit.
        /// </summary>
        public ushort HardwareId { get; set; }

        /// <summary>
        /// The serial of the wheel this instance is bound to. When set, only
        /// that wheel is taken on every reconnect, so the binding is sticky.
        /// </summary>
        public uint BoundSerial
        {
            get { return _boundSerial; }
            set { _boundSerial = value; }
        }
        /// <summary>
        /// Zero means nothing is remembered yet, so any free wheel matching HardwareId may be
        /// taken.
        /// </summary>
        private volatile uint _boundSerial;

        /// <summary>Fires once when this instance binds to a wheel without a
        /// remembered serial, so the plugin can remember it.</summary>
        public event Action<uint> BoundSerialChanged;

        private readonly object _sync = new object();
        private UsbLinkDevice _device;
        private Thread        _worker;
        private volatile bool _running;
        private volatile bool _connected;
        // How many telemetry pairs one report can carry, as reported by the device.
        private volatile int  _maxTelePairs;

        /// <summary>
        /// Only the worker thread receives into this buffer, so it is never shared between threads.
        /// </summary>
        private readonly byte[] _rxBuffer   = new byte[65536];
        /// <summary>
        /// Reallocated only when the LED count changes; concurrent SendStatusLeds calls would share
        /// it.
        /// </summary>
        private byte[]          _ledPayload = new byte[0];
        private byte[]          _telePayload = new byte[0];

        // Bytes handed to the device, compared with its TxPending to measure
        // what the link actually drains per second.
        private long _bytesQueued;
        private volatile int _capacity;
        private DateTime _sampleTaken = DateTime.MinValue;
        private long _sampleQueued;
        private int  _samplePending;
        private int  _capacityLogged;

        /// <summary>The wheel needs a fresh keyframe (new session or wheel request).</summary>
        public event Action KeyframeRequested;
        public event Action<DeviceInfo> DeviceInfoReceived;
        /// <summary>A wheel button's number (from 1) and whether it is pressed, for every button
        /// in each input-state message.</summary>
        public event Action<int, bool> ButtonStateReceived;

        public string Name { get { return "USB (UsbLink)"; } }
        public bool IsConnected { get { return _connected; } }
        public long FramesDropped { get; private set; }

        /// <summary>Device-reported geometry/capacity, read after each connection.</summary>
        public struct DeviceInfo
        {
            public int ScreenWidth, ScreenHeight, LedCount, MaxFrameBytes;
            public long BlobCrc;
            public int  BlobVersion, MaxPairs;
        }

        /// <summary>
        /// Calling it again while running does nothing, so at most one worker exists per instance.
        /// </summary>
        public void Connect()
        {
            lock (_sync)
            {
                if (_running) return;
                _running = true;
                _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "Quabetia.UsbLink" };
                _worker.Start();
            }
        }

        /// <summary>
        /// The worker is stopped before TearDown, so the device is not disposed in the middle of a
        /// Request.
        /// </summary>
        public void Disconnect()
        {
            Thread worker;
            lock (_sync)
            {
                if (!_running) return;
                _running = false;
                worker = _worker;
                _worker = null;
            }

            // Give the worker a while to finish its current pass first.
            if (worker != null && worker.IsAlive) worker.Join(2000);

            // Sends mode 0 before disposing, so the wheel goes back to rendering itself.
            TearDown(true);
        }

        public void Dispose()
        {
            Disconnect();
        }

        // --- worker ---------------------------------------------------------

        private void WorkerLoop()
        {
            // MinValue makes the keepalive and the map poll fire on the first connected tick.
            var lastKeepalive = DateTime.MinValue;
            var lastModeAssert = DateTime.MinValue;
            var lastMapPoll = DateTime.MinValue;
            // Starts at zero, but it is overwritten after every successful open.
            byte assertedMode = 0;

            while (_running)
            {
                if (!_connected)
                {
                    // A send that found the device gone cleared only the flag; the old device is
                    // disposed here, before a new one is opened.
                    TearDown(false);
                    if (!TryOpen())
                    {
                        // Sleep, but stay responsive to shutdown.
                        for (int waited = 0; waited < ReconnectDelayMs / 100 && _running; waited++)
                            Thread.Sleep(100);
                        continue;
                    }
                    // TryOpen has already sent the desired mode, so the periodic assert restarts
                    // from here and is not repeated at once.
                    lastModeAssert = DateTime.UtcNow;
                    assertedMode   = _desiredMode;

                    // Fresh session: read the telemetry list again and publish it.
                    _lastMapJson  = null;
                    _lastMapError = null;
                    // Forced means the list is published even if it matches the last one, so
                    // listeners of the new session hear it.
                    _mapRefreshForced = true;
                    _mapRefreshRequested = true;
                }

                UsbLinkDevice device;
                lock (_sync) device = _device;
                // TearDown can null the device between ticks; the loop then returns to the open
                // path.
                if (device == null) continue;

                try
                {
                    if ((DateTime.UtcNow - lastMapPoll).TotalMilliseconds >= MapPollMs)
                    {
                        lastMapPoll = DateTime.UtcNow;
                        _mapRefreshRequested = true;
                    }
                    if (_mapRefreshRequested)
                    {
                        _mapRefreshRequested = false;
                        bool forced = _mapRefreshForced;
                        _mapRefreshForced = false;
                        // Runs on the worker thread, so a slow map request holds back the
                        // keepalive for up to 4 s.
                        FetchTelemetryMap(forced);
                    }

                    // Wheel-initiated keyframe request (interface 3, ID 0xC0).
                    var pkt = device.Receive(_rxBuffer, 200);
                    if (pkt != null && pkt.Item1 == Proto.ChScreen && pkt.Item2 == Proto.ScreenKeyframeReq)
                    {
                        // An empty payload is logged as reason -1.
                        int reason = pkt.Item3.Length > 0 ? pkt.Item3[0] : -1;
                        global::SimHub.Logging.Current.Info(
                            "Quabetia UsbLink: wheel asked for a keyframe (reason " + reason + ")");

                        var kf = KeyframeRequested;
                        if (kf != null) kf();
                    }

                    // Wheel button state (interface 6, ID 0xC0): a little-endian bitmask, bit 0
                    // being button 1. Every bit is reported; the listener drops repeats.
                    if (pkt != null && pkt.Item1 == Proto.ChInput && pkt.Item2 == Proto.InputState)
                    {
                        var buttons = ButtonStateReceived;
                        if (buttons != null)
                            for (int bit = 0; bit < pkt.Item3.Length * 8; bit++)
                                buttons(bit + 1, (pkt.Item3[bit >> 3] & (1 << (bit & 7))) != 0);
                    }

                    if ((DateTime.UtcNow - lastKeepalive).TotalMilliseconds >= KeepaliveMs)
                    {
                        // ~4 Hz keepalive so the device keeps treating the host as active.
                        device.Send(Proto.ChLed, Proto.LedSetBrightness, new byte[] { 0xFF });
                        lastKeepalive = DateTime.UtcNow;
                    }

                    // Returns early unless at least 0.25 s has passed since the last sample.
                    MeasureCapacity(device);

                    // Drop to normal mode once; the assert below switches back.
                    if (_modeBounceRequested)
                    {
                        _modeBounceRequested = false;
                        if (_desiredMode != Proto.ModeNormal)
                        {
                            // The wheel is sent to normal mode only when it is not already meant
                            // to be there. Setting assertedMode to 0 makes the check below send
                            // the desired mode again in the same tick.
                            device.Request(Proto.ChLink, Proto.LinkSetMode, new byte[] { Proto.ModeNormal }, 2000);
                            assertedMode = Proto.ModeNormal;
                        }
                    }

                    // Re-assert periodically and whenever the desired mode changes.
                    byte desired = _desiredMode;
                    // The 2 s re-assert also fixes the mode after the wheel switches mode by
                    // itself.
                    if (desired != assertedMode ||
                        (DateTime.UtcNow - lastModeAssert).TotalMilliseconds >= ModeAssertMs)
                    {
                        lastModeAssert = DateTime.UtcNow;
                        assertedMode = desired;
                        var ack = device.Request(Proto.ChLink, Proto.LinkSetMode, new[] { desired }, 2000);
                        if (ack.Length < 1 || ack[0] != 0)
                            global::SimHub.Logging.Current.Warn("Quabetia UsbLink: mode assert refused (0x" +
                                (ack.Length > 0 ? ack[0].ToString("X2") : "??") + ")");
                    }
                }
                catch (UsbLinkException ex)
                {
                    // Only code 130 ends the session; any other UsbLinkException keeps the device
                    // open and the loop tries again.
                    if (ex.Code == Proto.ErrGone)
                    {
                        global::SimHub.Logging.Current.Warn("Quabetia UsbLink: device gone, reconnecting");
                        TearDown(false);
                    }
                    // other transient errors: keep the session, retry next tick
                }
            }
        }

        /// <summary>
        /// Find out what the cable can carry right now.
        ///
        /// Everything queued that TxPending no longer holds went over the wire
        /// since the last sample, so the wire drains at (queued - pending) per
        /// second. The estimate follows the peak and drifts down slowly otherwise.
        /// </summary>
        private void MeasureCapacity(UsbLinkDevice device)
        {
            var now = DateTime.UtcNow;
            // The first call has _sampleTaken at MinValue, so dt is huge and a baseline is always
            // taken.
            double dt = (now - _sampleTaken).TotalSeconds;
            if (dt < 0.25) return;

            long queued = Interlocked.Read(ref _bytesQueued);
            int pending;
            try { pending = device.TxPending; }
            catch (UsbLinkException) { return; }

            // Samples where pending is zero are skipped. An empty queue means the link could have
            // carried more, so the delivered count would only show the offered load, not the
            // capacity.
            if (_sampleTaken != DateTime.MinValue && _samplePending > 0 && pending > 0)
            {
                // Example: queued rose by 300000 and pending fell from 80000 to 50000 over 0.5 s,
                // so 330000 bytes were delivered and the rate is 660000 B/s.
                long delivered = (queued - _sampleQueued) - (pending - _samplePending);
                if (delivered > 0)
                {
                    double rate = delivered / dt;
                    if (rate > _capacity)
                    {
                        _capacity = (int)rate;
                        // A new peak is logged only when it is more than 10% above the last logged
                        // one, which limits log lines while the peak climbs.
                        if (_capacity > _capacityLogged * 1.1)
                        {
                            _capacityLogged = _capacity;
                            global::SimHub.Logging.Current.Info("Quabetia UsbLink: link peak now " +
                                (_capacity / 1000) + " kB/s");
                        }
                    }
                    else
                    {
                        // Slow downward drift so a transient peak cannot pin the
                        // estimate high forever.
                        _capacity = (int)(_capacity * 0.99);
                    }
                }
                // delivered == 0: an idle window — measures nothing, keep the peak
            }

            _sampleTaken   = now;
            _sampleQueued  = queued;
            _samplePending = pending;
        }

        private bool TryOpen()
        {
            try
            {
                var found = default(Native.Device);
                bool have = false;
                uint wanted = _boundSerial;
                foreach (var d in UsbLinkDevice.Enumerate())
                {
                    // Only interface 1 entries count, and devices already held by another process
                    // are skipped.
                    if (d.iface != 1) continue;
                    if (d.in_use != 0) continue;
                    if (HardwareId != 0 && d.hw_id != HardwareId) continue;
                    // A remembered serial wins: only that wheel is taken.
                    if (wanted != 0 && d.serial != wanted) continue;
                    found = d;
                    have = true;
                    break;
                }
                if (!have) return false;

                // Read once so that the logged mode matches the mode the wheel accepted.
                var desiredMode = _desiredMode;
                var device = new UsbLinkDevice(found.path);
                try
                {
                    var ack = device.Request(Proto.ChLink, Proto.LinkSetMode, new[] { desiredMode }, 2000);
                    if (ack.Length < 1 || ack[0] != 0)
                    {
                        global::SimHub.Logging.Current.Warn("Quabetia UsbLink: device refused mode " +
                            desiredMode + " (0x" + (ack.Length > 0 ? ack[0].ToString("X2") : "??") + "), retrying later");
                        device.Dispose();
                        return false;
                    }
                }
                catch { device.Dispose(); throw; }

                // Published under the lock before _connected is set, so senders that see connected
                // also find a device.
                lock (_sync) { _device = device; }
                _connected   = true;
                _ledsLogged  = false;
                global::SimHub.Logging.Current.Info("Quabetia UsbLink: connected to '" + found.name + "' (serial " +
                           found.serial.ToString("X8") + "), " +
                           (desiredMode == Proto.ModeSimExtern
                                ? "external mode active" : "wheel renders itself"));

                // No serial remembered yet: this instance has now claimed the
                // wheel it found, so remember its serial for every reconnect.
                if (wanted == 0 && found.serial != 0)
                {
                    _boundSerial = found.serial;
                    global::SimHub.Logging.Current.Info("Quabetia UsbLink: instance tied to serial " +
                        found.serial.ToString("X8"));
                    var bound = BoundSerialChanged;
                    if (bound != null) bound(found.serial);
                }

                // Device info comes after the mode is accepted and after binding, as the connect
                // order in the class summary requires.
                QueryDeviceInfo(device);

                // Fresh session: the wheel needs a full frame.
                var kf = KeyframeRequested;
                if (kf != null) kf();
                return true;
            }
            catch (Exception ex)
            {
                global::SimHub.Logging.Current.Warn("Quabetia UsbLink: open failed - " + ex.Message);
                // Also clears any half-set state; the mode-normal request is not sent here.
                TearDown(false);
                return false;
            }
        }

        /// <summary>
        /// Read the device's own account of itself (screen caps, config group, LEDs).
        /// Best effort: a device without this request simply yields no line.
        /// </summary>
        private void QueryDeviceInfo(UsbLinkDevice device)
        {
            try
            {
                var rsp = device.Request(Proto.ChLink, Proto.LinkInfo, new byte[0], 2000);
                // Byte 0 is a status that must be zero. Byte 15 holds the count of records, and
                // records start at byte 16.
                if (rsp.Length < 16 || rsp[0] != 0) return;

                var info = new DeviceInfo();
                int count = rsp[15];
                int p = 16;
                // Each record is a sub id, a length byte and then the data. A record that runs
                // past the end stops parsing, so a truncated reply keeps only the fields read
                // before it.
                for (int i = 0; i < count && p + 2 <= rsp.Length; i++)
                {
                    byte sub = rsp[p], len = rsp[p + 1];
                    int q = p + 2;
                    if (q + len > rsp.Length) break;

                    if (sub == 3 && len >= 13)
                    {
                        // Little-endian fields; for example, bytes 0x20 0x03 give a width of 800.
                        info.ScreenWidth    = rsp[q]     | (rsp[q + 1] << 8);
                        info.ScreenHeight   = rsp[q + 2] | (rsp[q + 3] << 8);
                        info.MaxFrameBytes  = rsp[q + 9] | (rsp[q + 10] << 8)
                                            | (rsp[q + 11] << 16) | (rsp[q + 12] << 24);
                    }
                    else if (sub == 4 && len >= 8)
                    {
                        info.BlobVersion = rsp[q]     | (rsp[q + 1] << 8);
                        info.BlobCrc     = (uint)(rsp[q + 2] | (rsp[q + 3] << 8)
                                                 | (rsp[q + 4] << 16) | (rsp[q + 5] << 24));
                        info.MaxPairs    = rsp[q + 6] | (rsp[q + 7] << 8);
                    }
                    else if (sub == 5 && len >= 3)
                    {
                        info.LedCount = rsp[q] | (rsp[q + 1] << 8);
                    }
                    // Unknown sub ids, and known ones that are too short, are skipped by their
                    // declared length.
                    p = q + len;
                }

                // Use the device's own pair cap instead of the compiled default.
                if (info.MaxPairs > 0) _maxTelePairs = info.MaxPairs;

                if (info.ScreenWidth > 0 || info.LedCount > 0)
                {
                    global::SimHub.Logging.Current.Info(string.Format(
                        "Quabetia UsbLink: device reports {0}x{1} px, {2} LEDs, max frame {3} kB",
                        info.ScreenWidth, info.ScreenHeight, info.LedCount, info.MaxFrameBytes / 1024));

                    var h = DeviceInfoReceived;
                    if (h != null) h(info);
                }
            }
            catch (UsbLinkException) { /* device without the info surface */ }
        }

        private void TearDown(bool sendModeNormal)
        {
            UsbLinkDevice device;
            lock (_sync) { device = _device; _device = null; }
            _connected = false;

            // Nothing is open, so TearDown is safe to call more than once.
            if (device == null) return;
            if (sendModeNormal)
            {
                try { device.Request(Proto.ChLink, Proto.LinkSetMode, new byte[] { Proto.ModeNormal }, 2000); }
                catch { /* wheel power fell or cable pulled */ }
            }
            device.Dispose();
        }

        // --- telemetry map (wheel -> host) ----------------------------------

        /// <summary>A telemetry list was read from the wheel; the UI should republish.</summary>
        public event Action<string> TelemetryMapReceived;

        /// <summary>The telemetry list could not be read.</summary>
        public event Action<string> TelemetryMapFailed;
        private string _lastMapJson;
        private string _lastMapError;

        private bool _ledsLogged;

        /// <summary>Ask for the list again on the next tick.</summary>
        public void RefreshTelemetryMap() { _mapRefreshForced = true; _mapRefreshRequested = true; }
        /// <summary>
        /// Set from any thread; the worker reads the request and clears it on its next tick.
        /// </summary>
        private volatile bool _mapRefreshRequested;
        private volatile bool _mapRefreshForced;

        /// <summary>Drop to normal mode and re-assert the desired mode on the next tick.</summary>
        public void RequestModeBounce()
        {
            _modeBounceRequested = true;
        }
        private volatile bool _modeBounceRequested;

        private void FetchTelemetryMap(bool force)
        {
            string json;
            try { json = RequestTelemetryMap(); }
            catch (UsbLinkException ex)
            {
                // A repeated error is reported only once unless the refresh was forced, so the 4 s
                // poll does not flood the log.
                if (force || ex.Message != _lastMapError)
                {
                    _lastMapError = ex.Message;
                    var fail = TelemetryMapFailed;
                    if (fail != null) fail(ex.Message);
                    global::SimHub.Logging.Current.Warn("Quabetia UsbLink: telemetry list could not be read: " + ex.Message);
                }
                return;
            }
            _lastMapError = null;

            bool changed = json != _lastMapJson;
            // An unchanged list is still republished when forced, but its log line is written only
            // on change.
            if (!changed && !force) return;
            _lastMapJson = json;

            var h = TelemetryMapReceived;
            if (h != null) h(json);

            if (!changed) return;
            global::SimHub.Logging.Current.Info(json == null
                ? "Quabetia UsbLink: wheel carries no telemetry list yet"
                : "Quabetia UsbLink: telemetry list read from wheel (" + json.Length + " bytes)");
        }

        public string RequestTelemetryMap()
        {
            UsbLinkDevice device;
            lock (_sync) device = _device;
            if (device == null) return null;

            // Waits up to 4 s, longer than the other requests, since the reply carries the whole
            // list.
            var rsp = device.Request(Proto.ChTele, Proto.TeleGetMap, new byte[0], 4000);
            if (rsp.Length < 5) return null;
            if (rsp[0] != 0) return null;

            // The u32 length is cast through uint so that a top bit does not turn it negative.
            long len = (uint)(rsp[1] | (rsp[2] << 8) | (rsp[3] << 16) | (rsp[4] << 24));
            long have = rsp.Length - 5;
            // A reply shorter than its declared length throws code 131. This counts as a read
            // failure and not as an empty list.
            if (have < len)
                throw new UsbLinkException(Proto.ErrTimeout,
                    "telemetry list came back short (" + have + " of " + len + " bytes)");
            // Zero length means the wheel has no list yet, which is reported as null, the same as
            // a non-zero status.
            if (len == 0) return null;

            return System.Text.Encoding.UTF8.GetString(rsp, 5, (int)len);
        }

        // Every value marked SendNow goes out as a 6-byte pair (u16 signal id,
        // float value), as many pairs per write as the device allows.
        public void SendTelemetry(TelemetryValue[] values)
        {
            if (!_connected || values == null || values.Length == 0) return;

            UsbLinkDevice device;
            lock (_sync) device = _device;
            if (device == null) return;

            int due = 0;
            for (int i = 0; i < values.Length; i++)
                if (values[i].SendNow) due++;
            if (due == 0) return;

            // Example: 300 due values with a cap of 128 go out as writes of 128, 128 and 44 pairs.
            int pairsPerWrite = _maxTelePairs > 0 ? _maxTelePairs : 128;
            int next = 0;
            while (next < values.Length)
            {
                int pairs = 0;
                int start = next;
                // Scanning stops once a write is full, so the next write starts right after the
                // last value taken.
                for (; next < values.Length && pairs < pairsPerWrite; next++)
                    if (values[next].SendNow) pairs++;
                if (pairs == 0) continue;

                int needed = pairs * Proto.TelePairSize;
                if (_telePayload.Length < needed) _telePayload = new byte[needed];
                int p = 0;
                for (int i = start; i < next; i++)
                {
                    if (!values[i].SendNow) continue;
                    int id = values[i].Assignment.Signal;

                    _telePayload[p]     = (byte)(id & 0xFF);
                    _telePayload[p + 1] = (byte)((id >> 8) & 0xFF);
                    // BitConverter gives host byte order, which is little-endian on .NET Framework
                    // on x86/x64, and that matches the little-endian signal id.
                    Buffer.BlockCopy(BitConverter.GetBytes(values[i].Value), 0, _telePayload, p + 2, 4);
                    p += Proto.TelePairSize;
                }

                try
                {
                    device.Send(Proto.ChTele, Proto.TeleValues, _telePayload, p);
                    Interlocked.Add(ref _bytesQueued, p);
                }
                catch (UsbLinkException ex)
                {
                    // Only the flag is cleared here; the worker tears the device down when it
                    // sees the flag on its next tick.
                    if (ex.Code == Proto.ErrGone) _connected = false;
                    // A failed write stops the whole batch, so later pairs in this tick are not
                    // sent.
                    break;
                }
            }
        }

        public void SendFrame(EncodedScreenFrame frame)
        {
            if (!_connected || frame == null) return;

            UsbLinkDevice device;
            lock (_sync) device = _device;
            if (device == null) return;

            try
            {
                device.Send(Proto.ChScreen, Proto.ScreenFrame, frame.Buffer, frame.Length);
                Interlocked.Add(ref _bytesQueued, frame.Length);
            }
            catch (UsbLinkException ex)
            {
                // Code 11 counts as a drop, and the plugin is asked to requeue instead of retrying
                // here.
                if (ex.Code == Proto.ErrFull)
                {
                    // Device rejected the burst; the host should resend/coalesce.
                    FramesDropped++;
                    var req = FrameRequeueNeeded;
                    if (req != null) req();
                }
                else if (ex.Code == Proto.ErrGone)
                {
                    _connected = false;
                }
            }
        }

        public event Action FrameRequeueNeeded;

        /// <summary>
        /// Bytes the device has queued and not yet sent. A failed read yields 0.
        /// </summary>
        public int PendingBytes
        {
            get
            {
                UsbLinkDevice device;
                lock (_sync) device = _device;
                if (device == null) return 0;
                try { return device.TxPending; }
                catch (UsbLinkException) { return 0; }
            }
        }

        /// <summary>What the host believes the cable can carry right now — measured
        /// drain rate from queued-vs-pending, not a device report.</summary>
        public int LinkCapacityBytesPerSecond { get { return _capacity; } }

        public void SendBrightness(int value)
        {
            if (!_connected) return;
            UsbLinkDevice device;
            lock (_sync) device = _device;
            if (device == null) return;

            // Values are clamped to 0..255, so 300 is sent as 255 and -5 as 0.
            byte level = (byte)(value < 0 ? 0 : value > 255 ? 255 : value);
            try
            {
                device.Send(Proto.ChScreen, Proto.ScreenSetBrightness, new[] { level });
            }
            catch (UsbLinkException ex)
            {
                if (ex.Code == Proto.ErrGone) _connected = false;
            }
        }

        /// <summary>
        /// Status LEDs over UsbLink (interface 5, ID 01): one colour per
        /// indicator, in collection order.
        /// </summary>
        public void SendStatusLeds(Color[] colors)
        {
            if (!_connected || colors == null || colors.Length == 0) return;

            UsbLinkDevice device;
            lock (_sync) device = _device;
            if (device == null) return;

            // Header of 4 bytes plus 3 RGB bytes per LED; for example, 16 LEDs give a 52-byte
            // payload.
            int payloadLen = 4 + colors.Length * 3;
            if (_ledPayload.Length != payloadLen) _ledPayload = new byte[payloadLen];

            _ledPayload[0] = 0;                       // subIndex = 0
            _ledPayload[1] = 0;                       // reserved
            // The LED count is written as a little-endian u16 in bytes 2 and 3.
            _ledPayload[2] = (byte)(colors.Length & 0xFF);
            _ledPayload[3] = (byte)((colors.Length >> 8) & 0xFF);
            for (int i = 0; i < colors.Length; i++)
            {
                _ledPayload[4 + i * 3] = colors[i].R;
                _ledPayload[5 + i * 3] = colors[i].G;
                _ledPayload[6 + i * 3] = colors[i].B;
            }

            try
            {
                device.Send(Proto.ChLed, Proto.LedSetRgb, _ledPayload);
                Interlocked.Add(ref _bytesQueued, _ledPayload.Length);

                // One line per session, once the device has accepted the colours.
                if (!_ledsLogged)
                {
                    _ledsLogged = true;
                    int lit = 0;
                    for (int i = 0; i < colors.Length; i++)
                        if (colors[i].R != 0 || colors[i].G != 0 || colors[i].B != 0) lit++;

                    global::SimHub.Logging.Current.Info("Quabetia UsbLink: LED colours flowing (" +
                        colors.Length + " LEDs, " + lit + " lit)");
                }
            }
            catch (UsbLinkException ex)
            {
                if (ex.Code == Proto.ErrGone) _connected = false;
            }
        }
    }
}
