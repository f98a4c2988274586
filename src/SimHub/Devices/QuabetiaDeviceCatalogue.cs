using System;
using System.Reflection;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;

namespace Quabetia.SimHub.Devices
{
    /// <summary>
    /// Reads the device catalogue from Quabetia.Devices.json — + Quabetia.Devices.local.json when present — and owns the file location.
    ///
    /// The catalogue describes the wheel, not this plugin: names, sizes and link figures.
    /// Keeping it in a file means a new model, or a corrected tile size, is an edit that
    /// never touches the code.
    /// </summary>
    public static class QuabetiaDeviceCatalogue
    {
        /// <summary>The catalogue file name.</summary>
        public const string FileName = "Quabetia.Devices.json";
        public const string LocalFileName = "Quabetia.Devices.local.json";

        private static readonly object Sync = new object();
        private static List<QuabetiaDeviceModel> _models;

        /// <summary>Where the list being served came from; empty until Models is first read.</summary>
        public static string Source { get; private set; }

        public static IEnumerable<QuabetiaDeviceModel> Models
        {
            get
            {
                lock (Sync)
                {
                    // Loaded once, on first access, under the lock; later changes to the files are
                    // not picked up.
                    if (_models == null) _models = Load();
                    return _models;
                }
            }
        }

        /// <summary>
        /// Beside the DLL.
        /// </summary>
        public static string FilePath { get { return PathTo(FileName); } }

        /// <summary>Optional companion file. Same format; its entries are added to or replace the shipped catalogue.</summary>
        public static string LocalFilePath { get { return PathTo(LocalFileName); } }

        private static string PathTo(string fileName)
        {
            string folder;
            try { folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
            catch (Exception) { folder = null; }

            // Without a known folder the bare name is used, which resolves against the working
            // directory.
            return string.IsNullOrEmpty(folder) ? fileName : Path.Combine(folder, fileName);
        }

        /// <summary>
        /// Shipped file first, then the local one layered over it. A model the local file
        /// names replaces the shipped one with the same type id; every other entry from
        /// the shipped file stays. Each file is validated on its own, so one bad entry in
        /// the local file cannot remove a shipped model.
        /// </summary>
        private static List<QuabetiaDeviceModel> Load()
        {
            List<QuabetiaDeviceModel> shipped = ReadFile(FilePath, FileName);
            List<QuabetiaDeviceModel> local = ReadFile(LocalFilePath, LocalFileName);

            // The built-in list is used only when both files give no usable entry; a file with
            // even one valid model replaces it entirely.
            if (shipped.Count == 0 && local.Count == 0)
            {
                List<QuabetiaDeviceModel> fallback = QuabetiaDeviceModels.BuiltIn();
                Source = "built-in";
                Log("Quabetia: no usable device catalogue found, using the built-in list (" + fallback.Count + " devices)");
                return fallback;
            }

            List<QuabetiaDeviceModel> merged = Merge(shipped, local);
            Source = local.Count > 0 ? FileName + " + " + LocalFileName : FileName;
            Log("Quabetia: " + merged.Count + " devices from " + Source);
            return merged;
        }

        private static List<QuabetiaDeviceModel> Merge(List<QuabetiaDeviceModel> shipped, List<QuabetiaDeviceModel> local)
        {
            var merged = new List<QuabetiaDeviceModel>();
            var replaced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Ids are compared ignoring case, so a local entry replaces a shipped one whose id
            // differs only in case.
            foreach (QuabetiaDeviceModel model in local) replaced.Add(model.DeviceTypeId);
            foreach (QuabetiaDeviceModel model in shipped)
            {
                if (replaced.Contains(model.DeviceTypeId))
                    Log("Quabetia: " + model.ProductName + " replaced by the entry in " + LocalFileName);
                else
                    merged.Add(model);
            }
            // Local entries are added after all shipped ones, so replaced models move to the end
            // of the list.
            merged.AddRange(local);
            return merged;
        }

        private sealed class CatalogueFile
        {
            [JsonProperty("devices")]
            public List<QuabetiaDeviceModel> Devices { get; set; }
        }

        /// <summary>Tolerant by design: a bad entry is skipped, it never takes the rest with it.</summary>
        private static List<QuabetiaDeviceModel> ReadFile(string path, string label)
        {
            if (!File.Exists(path)) return new List<QuabetiaDeviceModel>();
            try
            {
                // Any read or parse error drops the whole file, but Validate skips bad entries one
                // by one.
                List<QuabetiaDeviceModel> read = Validate(JsonConvert.DeserializeObject<CatalogueFile>(File.ReadAllText(path)));
                if (read.Count == 0) Log("Quabetia: " + path + " contains no usable device");
                return read;
            }
            catch (Exception ex)
            {
                Log("Quabetia: " + path + " could not be read (" + ex.Message + "), ignoring it");
                return new List<QuabetiaDeviceModel>();
            }
        }

        private static List<QuabetiaDeviceModel> Validate(CatalogueFile file)
        {
            var models = new List<QuabetiaDeviceModel>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (file == null || file.Devices == null) return models;

            foreach (QuabetiaDeviceModel model in file.Devices)
            {
                if (model == null) continue;
                string label = string.IsNullOrEmpty(model.ProductName) ? "(unnamed)" : model.ProductName;

                if (string.IsNullOrEmpty(model.DeviceTypeId) || string.IsNullOrEmpty(model.Key) || string.IsNullOrEmpty(model.ProductName))
                {
                    Log("Quabetia: catalogue entry " + label + " skipped — DeviceTypeId, Key and ProductName are required");
                    continue;
                }
                // Within one file, the first entry with a given id wins; later duplicates are
                // skipped.
                if (!seen.Add(model.DeviceTypeId))
                {
                    Log("Quabetia: catalogue entry " + label + " skipped — DeviceTypeId " + model.DeviceTypeId + " is already used");
                    continue;
                }

                // Defaults are written into the model itself, so later readers see the filled-in
                // values.
                if (string.IsNullOrEmpty(model.Brand)) model.Brand = "Quabetia";
                if (model.MaximumInstances <= 0) model.MaximumInstances = 1;
                if (model.TileSize <= 0) model.TileSize = 32;
                if (model.MaximumFramerate <= 0) model.MaximumFramerate = 60;
                if (model.LinkBytesPerSecond <= 0) model.LinkBytesPerSecond = 900000;
                if (string.IsNullOrEmpty(model.LinkDescription)) model.LinkDescription = "USB Full Speed";

                // The dash cannot be sized without a panel, so the entry is dropped
                // rather than half-loaded.
                if (model.HasScreen)
                {
                    if (model.PanelWidth <= 0 || model.PanelHeight <= 0)
                    {
                        Log("Quabetia: catalogue entry " + label + " skipped — a device with a screen needs PanelWidth and PanelHeight");
                        continue;
                    }
                }

                WarnAboutMissingPicture(model);

                models.Add(model);
            }
            return models;
        }

        private static void WarnAboutMissingPicture(QuabetiaDeviceModel model)
        {
            try
            {
                string folder = Path.GetDirectoryName(FilePath);
                if (string.IsNullOrEmpty(folder)) return;
                // Always looked for beside the shipped file, even for models that come from the
                // local file.
                string file = Path.Combine(folder, Path.Combine("DevicesLogos", model.DeviceTypeId + ".png"));
                if (!File.Exists(file))
                    Log("Quabetia: " + model.ProductName + " has no product picture — expected " + file +
                        " (512 x 512). The device works, it just shows up blank.");
            }
            catch (Exception) { /* never over a diagnostic */ }
        }

        private static void Log(string message)
        {
            try { global::SimHub.Logging.Current.Info(message); }
            catch (Exception) { /* never take the plugin down over a diagnostic */ }
        }
    }
}
