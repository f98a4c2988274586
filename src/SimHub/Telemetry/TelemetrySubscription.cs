using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Quabetia.SimHub.Telemetry
{
    /// <summary>
    /// One signal in the subscription: where the value comes from and how it is scaled.
    /// </summary>
    public sealed class TelemetryAssignment
    {
        /// <summary>The signal slot.</summary>
        [JsonProperty("signal")] public int Signal;

        /// <summary>The SimHub property name, e.g. "DataCorePlugin.GameData.Speed".</summary>
        [JsonProperty("property", NullValueHandling = NullValueHandling.Ignore)] public string Property;

        /// <summary>Fixed value instead of a property. Wins over Property.</summary>
        [JsonProperty("const", NullValueHandling = NullValueHandling.Ignore)] public double? Const;

        /// <summary>Multiplier applied before Offset; 1 is pass through.</summary>
        [JsonProperty("factor")] public double Factor = 1.0;
        /// <summary>Added after the factor.</summary>
        [JsonProperty("offset")] public double Offset;

        /// <summary>
        /// Send only when the value changes (and on the periodic full refresh).
        /// </summary>
        [JsonProperty("on_change")] public bool OnChange;

        /// <summary>Telemetry game id this assignment belongs to, e.g. "unitedrally". Null or empty = every game.</summary>
        [JsonProperty("game", NullValueHandling = NullValueHandling.Ignore)] public string Game;

        /// <summary>Free text.</summary>
        [JsonProperty("comment", NullValueHandling = NullValueHandling.Ignore)] public string Comment;

        /// <summary>Format 1, read only: the old scaling. Converted to Factor on load and never written again.</summary>
        [JsonProperty("decimals", NullValueHandling = NullValueHandling.Ignore)] public int? Decimals;
    }

    public sealed class TelemetrySubscription
    {
        public const string FormatId = "quabetia.simhub.telemetry";
        public const int FormatVersion = 2;

        [JsonProperty("format")] public string Format = FormatId;
        [JsonProperty("version")] public int Version = FormatVersion;

        /// <summary>
        /// The device this file was designed for. Null on an older file.
        /// </summary>
        [JsonProperty("device", NullValueHandling = NullValueHandling.Ignore)] public string Device;

        [JsonProperty("blob_version")] public int BlobVersion;
        [JsonProperty("blob_crc")] public long BlobCrc;

        [JsonProperty("signals")] public List<TelemetryAssignment> Signals = new List<TelemetryAssignment>();

        public static TelemetrySubscription Parse(string json)
        {
            // A blank file gives an empty list of the current format, not an error.
            if (string.IsNullOrWhiteSpace(json))
                return new TelemetrySubscription();

            var result = JsonConvert.DeserializeObject<TelemetrySubscription>(json);
            if (result == null)
                throw new InvalidDataException("The file is empty or not valid JSON.");

            // Format is checked before version, so a foreign file reports the wrong format rather
            // than a version error.
            if (result.Format != FormatId)
                throw new InvalidDataException("Not a Quabetia telemetry file (format is \"" + result.Format + "\").");
            // Older versions load; only a newer version is refused.
            if (result.Version > FormatVersion)
                throw new InvalidDataException("Written by a newer version (" + result.Version + "). Update the plugin.");

            if (result.Signals == null)
                result.Signals = new List<TelemetryAssignment>();

            // A signal needs a property or a constant; one with neither is dropped, with no error.
            result.Signals.RemoveAll(delegate(TelemetryAssignment s)
            {
                return s == null || (string.IsNullOrEmpty(s.Property) && !s.Const.HasValue);
            });

            foreach (TelemetryAssignment signal in result.Signals)
            {
                // Format 1 scaled with decimals (value 10^decimals). Format 2 is a plain
                // factor; a v1 file keeps its numbers.
                if (result.Version < 2 && signal.Decimals.HasValue)
                {
                    // Example: decimals 2 in a v1 file becomes factor 100.
                    signal.Factor = Math.Pow(10.0, signal.Decimals.Value);
                }
                // Decimals is cleared even in v2 files, so it is never written back.
                signal.Decimals = null;
                // A factor of 0 would zero every value, so it is taken as 1.
                if (signal.Factor == 0.0) signal.Factor = 1.0;
            }

            return result;
        }
    }
}
