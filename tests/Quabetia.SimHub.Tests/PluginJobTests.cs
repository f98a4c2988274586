/*
 * Runs QuabetiaPlugin's own jobs against a PluginManager: defaults at startup, the update check,
 * saving settings at End, the property export action, the once-per-run property inventory log, and
 * LiveValues file writing. The constructor runs before each test: it points the update URL at a
 * free local port and deletes the saved general settings, so each test starts from defaults.
 * Console output is captured where a test checks log lines.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using GameReaderCommon;
using Newtonsoft.Json.Linq;
using Quabetia.SimHub.Telemetry;
using SimHub.Plugins;
using Xunit;

namespace Quabetia.SimHub.Tests
{
    /// <summary>The plugin's own jobs, through QuabetiaPlugin as SimHub drives it.</summary>
    public class PluginJobTests
    {
        private readonly PluginManager _host = new PluginManager();

        public PluginJobTests()
        {
            // No update server unless a test starts one.
            Environment.SetEnvironmentVariable("QUABETIA_UPDATE_URL", "http://127.0.0.1:" + UpdateCheckerTests.FreePort() + "/update");
            // With this file gone, Init reads defaults, for example CheckForUpdates being true.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginsData", "Common", "QuabetiaPlugin.GeneralSettings.json"));
        }

        /// <summary>
        /// Console.Out is swapped for a synchronized StringWriter, so writes from other threads
        /// during the action are serialized. The original writer is restored in the finally block
        /// even if the action throws.
        /// </summary>
        private static string CaptureLog(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(log));
            try { action(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        [Fact]
        public void StartReadsDefaultsChecksForAnUpdateAndEndSavesTheSettings()
        {
            string releases = Path.GetTempFileName();
            // A release list with the single version 9.1.0 for the local update server to serve.
            File.WriteAllText(releases, "{\"releases\":[{\"version\":\"9.1.0\",\"release_date\":\"2026-12-01\",\"changelog\":\"\",\"url\":\"https://example.invalid/9.1.0.zip\"}]}");
            using (UpdateServer.UpdateServer server = new UpdateServer.UpdateServer(UpdateCheckerTests.FreePort(), releases))
            {
                // This overrides the constructor's URL, so this plugin checks the server just
                // started.
                Environment.SetEnvironmentVariable("QUABETIA_UPDATE_URL", server.Url);
                QuabetiaPlugin plugin = new QuabetiaPlugin { PluginManager = _host };
                ManualResetEvent found = new ManualResetEvent(false);
                // The check completes on another thread, so the event signals the test, which
                // waits up to 10 s.
                plugin.UpdateCheckCompleted += (s, e) => found.Set();

                string log = CaptureLog(() => plugin.Init(_host));
                Assert.Contains("screen codec self test passed", log);
                Assert.True(plugin.Settings.CheckForUpdates);
                Assert.True(found.WaitOne(10000));
                Assert.Equal("9.1.0", plugin.AvailableUpdate.Version);

                plugin.Settings.CheckForUpdates = false;
                plugin.Settings.SkippedUpdateVersion = "9.1.0";
                // End saves the changed settings. The plugin restarted below, with the server
                // already gone, has to read them back.
                plugin.End(_host);
            }
            File.Delete(releases);

            QuabetiaPlugin restarted = new QuabetiaPlugin { PluginManager = _host };
            restarted.Init(_host);
            Assert.False(restarted.Settings.CheckForUpdates);
            Assert.Equal("9.1.0", restarted.Settings.SkippedUpdateVersion);
        }

        [Fact]
        public void ExportActionWritesEveryPropertyWithKindTypeAndSample()
        {
            // Values of several types under mixed-case names. "D.Empty" holds null.
            _host.SetPropertyValue("DataCorePlugin.GameData.SpeedKmh", 123.5);
            _host.SetPropertyValue("DataCorePlugin.CurrentGame", "AssettoCorsa");
            _host.SetPropertyValue("b.Pit", true);
            _host.SetPropertyValue("A.Lap", TimeSpan.FromSeconds(90));
            _host.SetPropertyValue("c.Day", DayOfWeek.Monday);
            _host.SetPropertyValue("D.Empty", null);
            // Deleting the old export makes sure the file read below was written by this run.
            File.Delete(PropertyCatalog.DefaultPath);

            new QuabetiaPlugin { PluginManager = _host }.Init(_host);
            _host.TriggerAction("QuabetiaPlugin.ExportTelemetryList");

            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginsData", "Quabetia", "simhub-properties.json"), PropertyCatalog.DefaultPath);
            JObject catalog = JObject.Parse(File.ReadAllText(PropertyCatalog.DefaultPath));
            Assert.Equal("quabetia.simhub.properties", (string)catalog["format"]);
            Assert.Equal("AssettoCorsa", (string)catalog["game"]);
            Assert.Equal(6, (int)catalog["count"]);
            // The rows come out as name|kind|type|sample, ordered regardless of case (A, b, c, D,
            // DataCorePlugin). A null value gives kind "unknown", type "null" and an empty sample,
            // and 90 seconds gives "00:01:30".
            string[] rows = catalog["properties"].Select(p => (string)p["name"] + "|" + (string)p["kind"] + "|" + (string)p["type"] + "|" + (string)p["sample"]).ToArray();
            Assert.Equal(new[]
            {
                "A.Lap|time|TimeSpan|00:01:30",
                "b.Pit|bool|Boolean|True",
                "c.Day|enum|DayOfWeek|Monday",
                "D.Empty|unknown|null|",
                "DataCorePlugin.CurrentGame|text|String|AssettoCorsa",
                "DataCorePlugin.GameData.SpeedKmh|number|Double|123.5",
            }, rows);
        }

        [Fact]
        public void PropertyInventoryIsLoggedOncePerRunCountedPerGroup()
        {
            _host.SetPropertyValue("DataCorePlugin.GameData.SpeedKmh", 88.0);
            _host.SetPropertyValue("DataCorePlugin.GameData.Rpms", 5000.0);
            _host.SetPropertyValue("DataCorePlugin.GameRawData.Physics.Fuel", 12.0);
            _host.SetPropertyValue("DataCorePlugin.Computed.Fuel_LitersPerLap", 2.5);
            // Five properties in all: two under GameData, one each under GameRawData and Computed,
            // and CurrentGame counted in the total but in no group.
            _host.SetPropertyValue("DataCorePlugin.CurrentGame", "AssettoCorsa");
            QuabetiaPlugin plugin = new QuabetiaPlugin { PluginManager = _host };
            plugin.Init(_host);

            GameData data = new GameData();
            // DataUpdate runs twice within one capture, and the inventory line appears only once.
            string log = CaptureLog(() => { plugin.DataUpdate(_host, ref data); plugin.DataUpdate(_host, ref data); });
            Assert.Contains("SimHub exposes 5 properties (2 GameData, 1 GameRawData, 1 Computed)", log);
            Assert.Single(log.Split('\n'), line => line.Contains("SimHub exposes"));
        }

        [Fact]
        public void LiveValuesAreWrittenOnlyWhileAFreshRequestStands()
        {
            // A PluginManager of its own, with LiveValues.Tick called directly and no plugin
            // involved.
            PluginManager host = new PluginManager();
            host.SetPropertyValue("DataCorePlugin.GameData.SpeedKmh", 88.25);
            host.SetPropertyValue("DataCorePlugin.CurrentGame", "AssettoCorsa");
            Directory.CreateDirectory(Path.GetDirectoryName(LiveValues.RequestPath));
            File.Delete(LiveValues.ValuesPath);

            File.WriteAllText(LiveValues.RequestPath, "values");
            // The sleep goes past the 500 ms interval so that this tick is allowed to write.
            Thread.Sleep(550);
            LiveValues.Tick(host);
            JObject values = JObject.Parse(File.ReadAllText(LiveValues.ValuesPath));
            // The value is written as the text "88.25", alongside the current game.
            Assert.Equal("88.25", (string)values["values"]["DataCorePlugin.GameData.SpeedKmh"]);
            Assert.Equal("AssettoCorsa", (string)values["game"]);

            // At most every 500 ms.
            File.Delete(LiveValues.ValuesPath);
            // An immediate second tick falls inside the interval and writes nothing.
            LiveValues.Tick(host);
            Assert.False(File.Exists(LiveValues.ValuesPath));
            Thread.Sleep(550);
            LiveValues.Tick(host);
            Assert.True(File.Exists(LiveValues.ValuesPath));

            // A stale request, then none.
            File.Delete(LiveValues.ValuesPath);
            // The request's write time is set 10 seconds back, which makes it stale, so nothing is
            // written even after the interval.
            File.SetLastWriteTimeUtc(LiveValues.RequestPath, DateTime.UtcNow.AddSeconds(-10));
            Thread.Sleep(550);
            LiveValues.Tick(host);
            Assert.False(File.Exists(LiveValues.ValuesPath));
            File.Delete(LiveValues.RequestPath);
            Thread.Sleep(550);
            LiveValues.Tick(host);
            Assert.False(File.Exists(LiveValues.ValuesPath));
        }
    }
}
