using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using SimHub.Plugins;

namespace Quabetia.SimHub.Telemetry
{
    /// <summary>
    /// The numbers SimHub has RIGHT NOW, for whoever is building a page.
    ///
    /// Read-on-request: values-request.txt is kept fresh by the guide. While the
    /// request is fresh, simhub-values.json is rewritten at most every 500 ms.
    /// Once the request goes stale (guide closed, crashed, tab gone) the file
    /// stops being written.
    /// </summary>
    public static class LiveValues
    {
        public const string FormatId = "quabetia.simhub.values";
        public const int FormatVersion = 1;
        public const string RequestFileName = "values-request.txt";
        public const string ValuesFileName = "simhub-values.json";

        // Floor on the gap between publishes.
        private const int WriteIntervalMs = 500;
        /// <summary>
        /// Stopwatch time is monotonic, so clock changes cannot stall or speed up the 500 ms gate.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// The guide has to touch the request file within 8 s, or writing stops.
        /// </summary>
        private static readonly TimeSpan RequestLifetime = TimeSpan.FromSeconds(8);
        private static long _nextWriteMs;
        private static bool _wroteOnce;

        private static string Directory
        {
            get { return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginsData", "Quabetia"); }
        }

        /// <summary>Where the guide drops its request.</summary>
        public static string RequestPath
        {
            get { return System.IO.Path.Combine(Directory, RequestFileName); }
        }

        public static string ValuesPath
        {
            get { return System.IO.Path.Combine(Directory, ValuesFileName); }
        }

        /// <summary>Called once per telemetry tick. All the gating happens BEFORE
        /// any property is read.</summary>
        public static void Tick(PluginManager pluginManager)
        {
            if (pluginManager == null) return;

            long now = Clock.ElapsedMilliseconds;
            if (now < _nextWriteMs) return;

            // Rate limit is stamped BEFORE the filesystem work, not after.
            _nextWriteMs = now + WriteIntervalMs;

            try
            {
                if (!IsRequested())
                {
                    // Log again on the next request.
                    _wroteOnce = false;
                    return;
                }

                Write(pluginManager);

                if (!_wroteOnce)
                {
                    _wroteOnce = true;
                    global::SimHub.Logging.Current.Info("Quabetia: somebody is watching, publishing live property values");
                }
            }
            catch (Exception ex)
            {
                global::SimHub.Logging.Current.Warn("Quabetia: could not publish live values: " + ex.Message);
            }
        }

        private static bool IsRequested()
        {
            var file = new FileInfo(RequestPath);
            if (!file.Exists) return false;

            // Freshness is the file's own modification time.
            return (DateTime.UtcNow - file.LastWriteTimeUtc) < RequestLifetime;
        }

        private static void Write(PluginManager pluginManager)
        {
            var names = pluginManager.GetAllPropertiesNames();
            if (names == null) return;

            // Duplicate names keep only their first value.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var values = new Dictionary<string, string>(names.Count, StringComparer.Ordinal);

            foreach (var name in names)
            {
                if (string.IsNullOrEmpty(name) || !seen.Add(name)) continue;

                object value;
                try
                {
                    value = pluginManager.GetPropertyValue(name);
                }
                catch
                {
                    // One failing property must not blank out the whole page.
                    continue;
                }

                var text = Render(value);
                // Values of unsupported types are left out instead of written as null.
                if (text != null) values[name] = text;
            }

            var document = new Dictionary<string, object>
            {
                { "format", FormatId },
                { "version", FormatVersion },
                { "generated", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) },
                { "game", SafeGame(pluginManager) },
                { "values", values }
            };

            var json = JsonConvert.SerializeObject(document, Newtonsoft.Json.Formatting.None);

            System.IO.Directory.CreateDirectory(Directory);

            // Tmp + swap: the guide polls this same file. A sharing violation
            // when the guide's own open races the move gets a short retry.
            var tmp = ValuesPath + ".tmp";
            File.WriteAllText(tmp, json, new UTF8Encoding(false));

            // Up to 4 attempts 20 ms apart. If all fail, the temp file is removed and the old
            // values file stays.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // File.Move on .NET Framework will not overwrite, so the old file is deleted
                    // first. For a moment no values file exists.
                    if (File.Exists(ValuesPath)) File.Delete(ValuesPath);
                    File.Move(tmp, ValuesPath);
                    return;
                }
                catch (IOException)
                {
                    if (attempt >= 3)
                    {
                        try { File.Delete(tmp); } catch { }
                        return;
                    }
                    System.Threading.Thread.Sleep(20);
                }
            }
        }

        /// <summary>A value as text a page can use: numbers in invariant culture,
        /// bools as True/False, TimeSpans in constant format, strings capped at 60
        /// characters. Anything else returns null and is omitted.
        /// </summary>
        private static string Render(object value)
        {
            if (value == null) return null;

            // Fixed text, so the result does not depend on culture.
            if (value is bool) return (bool)value ? "True" : "False";

            if (value is TimeSpan)
                return ((TimeSpan)value).ToString("c", CultureInfo.InvariantCulture);

            if (value is byte || value is sbyte || value is short || value is ushort
                || value is int || value is uint || value is long || value is ulong
                || value is float || value is double || value is decimal)
            {
                // Invariant culture keeps the decimal point as "." for the page whatever the
                // system locale.
                var formattable = value as IFormattable;
                return formattable != null
                    ? formattable.ToString(null, CultureInfo.InvariantCulture)
                    : value.ToString();
            }

            if (value is string)
            {
                var s = (string)value;
                const int max = 60;
                // Example: a 75-character string becomes its first 60 characters plus "...".
                return s.Length <= max ? s : s.Substring(0, max) + "...";
            }

            return null;
        }

        private static string SafeGame(PluginManager pluginManager)
        {
            try
            {
                var value = pluginManager.GetPropertyValue("DataCorePlugin.CurrentGame");
                return value != null ? value.ToString() : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
