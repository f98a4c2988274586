/*
 * Takes one snapshot of every property SimHub reports and writes it as indented JSON, giving each
 * property a kind, a .NET type name and a text sample. Write picks the target path, creates its
 * folder, calls Collect, then logs the count. Collect reads the names, sorts them, skips empty and
 * repeated names, and turns each value into an Entry through KindOf and Format. Catalog and Entry
 * are the serialized shape, and their JsonProperty names fix the keys. No state is kept between
 * calls, so every Write rebuilds the whole file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using SimHub.Plugins;

namespace Quabetia.SimHub.Telemetry
{
    /// <summary>
    /// The live inventory of what SimHub can see right now.
    ///
    /// GetAllPropertiesNames is the ground truth, and it only exists inside the
    /// running process. So the plugin asks SimHub and writes the answer, with each
    /// property's kind, type and a sample value, to a file anything can read.
    /// </summary>
    public static class PropertyCatalog
    {
        public const string FormatId = "quabetia.simhub.properties";
        public const int FormatVersion = 1;

        public static string DefaultPath
        {
            get
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                    "PluginsData", "Quabetia", "simhub-properties.json");
            }
        }

        /// <summary>
        /// A null manager throws before anything is read. Game comes from its own guarded read, so
        /// an error there leaves an empty string rather than aborting.
        /// </summary>
        public static Catalog Collect(PluginManager pluginManager)
        {
            if (pluginManager == null) throw new ArgumentNullException("pluginManager");

            var catalog = new Catalog
            {
                Generated = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                Game = SafeString(pluginManager, "DataCorePlugin.CurrentGame"),
            };

            var names = pluginManager.GetAllPropertiesNames();
            // With no names, the catalog still serializes, with Count 0 and an empty list.
            if (names == null) return catalog;

            // The sort ignores case but the duplicate check does not, so "Speed" and "speed" are
            // both listed and their relative order is not fixed.
            names.Sort(StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var name in names)
            {
                if (string.IsNullOrEmpty(name) || !seen.Add(name)) continue;

                // Stays null if the read throws, so that property is listed as kind "unknown" and
                // type "null" with no sample, just like a genuinely null value.
                object value = null;
                try
                {
                    value = pluginManager.GetPropertyValue(name);
                }
                catch
                {
                    // One failing property still gets listed, without a sample.
                }

                catalog.Properties.Add(new Entry
                {
                    Name = name,
                    Kind = KindOf(value),
                    Type = value != null ? value.GetType().Name : "null",
                    Sample = Format(value)
                });
            }

            // Count is set only here, after the loop, so it matches the entries actually added.
            catalog.Count = catalog.Properties.Count;
            return catalog;
        }

        public static string Write(PluginManager pluginManager, string path = null)
        {
            // A null or empty path falls back to DefaultPath.
            var target = string.IsNullOrEmpty(path) ? DefaultPath : path;
            var directory = Path.GetDirectoryName(target);
            // A bare file name has no directory part, so no folder is created and the file lands
            // in the current directory.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            var catalog = Collect(pluginManager);
            var json = JsonConvert.SerializeObject(catalog, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(target, json, new UTF8Encoding(false));
            global::SimHub.Logging.Current.Info("Quabetia: wrote " + catalog.Count + " properties to " + target);
            return target;
        }

        private static string KindOf(object value)
        {
            if (value == null) return "unknown";
            if (value is bool) return "bool";
            if (value is string) return "text";
            if (value is TimeSpan) return "time";
            if (value is DateTime) return "datetime";
            if (value is byte || value is sbyte || value is short || value is ushort
                || value is int || value is uint || value is long || value is ulong
                || value is float || value is double || value is decimal)
                return "number";
            // Checked after the numeric types, because a boxed enum does not match any of them.
            if (value.GetType().IsEnum) return "enum";
            return "object";
        }

        private static string Format(object value)
        {
            if (value == null) return null;

            // A TimeSpan uses the constant "c" format, so 1 h 2 min 3.5 s becomes
            // "01:02:03.5000000".
            var time = value as TimeSpan?;
            if (time.HasValue) return time.Value.ToString("c", CultureInfo.InvariantCulture);

            // Numbers, dates and enums return here in invariant culture and are never shortened.
            var formattable = value as IFormattable;
            if (formattable != null) return formattable.ToString(null, CultureInfo.InvariantCulture);

            var text = value.ToString();
            if (text == null) return null;
            // Only ToString text is capped: a 150-character string keeps its first 120 characters
            // plus "...", which is 123 in all.
            const int max = 120;
            return text.Length <= max ? text : text.Substring(0, max) + "...";
        }

        private static string SafeString(PluginManager pluginManager, string property)
        {
            try
            {
                var value = pluginManager.GetPropertyValue(property);
                return value != null ? value.ToString() : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        public sealed class Entry
        {
            [JsonProperty("name")] public string Name;
            [JsonProperty("kind")] public string Kind;
            [JsonProperty("type")] public string Type;
            /// <summary>
            /// A null sample drops the key, so entries without a value simply lack "sample".
            /// </summary>
            [JsonProperty("sample", NullValueHandling = NullValueHandling.Ignore)] public string Sample;
        }

        public sealed class Catalog
        {
            [JsonProperty("generated")] public string Generated;
            [JsonProperty("game")] public string Game;
            [JsonProperty("count")] public int Count;
            /// <summary>
            /// Format and Version are filled from the class constants, so every Catalog carries
            /// them without Collect setting them.
            /// </summary>
            [JsonProperty("format")] public string Format = FormatId;
            [JsonProperty("version")] public int Version = FormatVersion;
            [JsonProperty("properties")] public List<Entry> Properties = new List<Entry>();
        }
    }
}
