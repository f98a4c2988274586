/*
 * Tests the update checker. Parse turns a server reply into an UpdateInfo or null. Check asks the
 * server named by the QUABETIA_UPDATE_URL environment variable whether a release newer than the
 * given version exists. The result reports whether the server was reached separately from whether
 * an update was found, and a local UpdateServer serving a temporary releases file stands in for
 * the real server.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Quabetia.SimHub.Update;
using Xunit;

namespace Quabetia.SimHub.Tests
{
    public class UpdateCheckerTests
    {
        [Fact]
        public void ParseReadsAReleaseAndRefusesIncompleteOnes()
        {
            // The changelog comes back trimmed of its leading spaces and trailing newline.
            UpdateInfo info = UpdateChecker.Parse(
                "{\"update_available\":true,\"release\":{\"version\":\"1.2.0\",\"release_date\":\"2026-12-01\","
                + "\"changelog\":\"  Faster screen.\\n\",\"url\":\"https://example.invalid/1.2.0.zip\"}}");
            Assert.Equal("1.2.0", info.Version);
            Assert.Equal("2026-12-01", info.ReleaseDate);
            Assert.Equal("Faster screen.", info.Changelog);
            Assert.Equal("https://example.invalid/1.2.0.zip", info.DownloadUrl);

            // Null is returned when update_available is false or missing, or when the release has
            // no url.
            Assert.Null(UpdateChecker.Parse("{\"update_available\":false}"));
            Assert.Null(UpdateChecker.Parse("{\"release\":{\"version\":\"1.2.0\",\"url\":\"https://example.invalid\"}}"));
            Assert.Null(UpdateChecker.Parse("{\"update_available\":true,\"release\":{\"version\":\"1.2.0\"}}"));
        }

        /// <summary>
        /// Binding port 0 lets the system pick a free loopback port. The listener is stopped before
        /// the port number is returned, so the caller can bind it.
        /// </summary>
        internal static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void CheckAgainstTheServerFindsOnlyANewerRelease()
        {
            string releases = Path.GetTempFileName();
            File.WriteAllText(releases, "{\"releases\":["
                + "{\"version\":\"1.0.0\",\"release_date\":\"2026-08-01\",\"changelog\":\"\",\"url\":\"https://example.invalid/1.0.0.zip\"},"
                + "{\"version\":\"1.3.0\",\"release_date\":\"2026-12-01\",\"changelog\":\"LEDs\",\"url\":\"https://example.invalid/1.3.0.zip\"}]}");
            // The environment variable is process-wide, so its earlier value is saved here and
            // restored in finally.
            string previous = Environment.GetEnvironmentVariable("QUABETIA_UPDATE_URL");
            try
            {
                using (UpdateServer.UpdateServer server = new UpdateServer.UpdateServer(FreePort(), releases))
                {
                    Environment.SetEnvironmentVariable("QUABETIA_UPDATE_URL", server.Url);

                    // Asking as 1.0.0 yields the 1.3.0 release from the file.
                    UpdateCheckResult older = UpdateChecker.Check("1.0.0");
                    Assert.True(older.Reached);
                    Assert.Equal("1.3.0", older.Update.Version);

                    // Asking as the newest version still reaches the server but finds no update.
                    UpdateCheckResult same = UpdateChecker.Check("1.3.0");
                    Assert.True(same.Reached);
                    Assert.Null(same.Update);
                }

                // Nothing listens on a fresh free port, so Check reports the server as not reached
                // and gives no update.
                Environment.SetEnvironmentVariable("QUABETIA_UPDATE_URL", "http://127.0.0.1:" + FreePort() + "/update");
                UpdateCheckResult unreachable = UpdateChecker.Check("1.0.0");
                Assert.False(unreachable.Reached);
                Assert.Null(unreachable.Update);
            }
            finally
            {
                Environment.SetEnvironmentVariable("QUABETIA_UPDATE_URL", previous);
                File.Delete(releases);
            }
        }
    }
}
