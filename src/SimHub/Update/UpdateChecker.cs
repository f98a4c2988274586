using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Quabetia.SimHub.Update
{
    /// <summary>A newer release announced by the update server.</summary>
    public sealed class UpdateInfo
    {
        public string Version;
        public string ReleaseDate;
        public string Changelog;
        public string DownloadUrl;
    }

    /// <summary>
    /// The outcome of one check. Reached is kept apart from Update deliberately:
    /// "no more recent version" is a success, not an error, and only the settings
    /// page is allowed to tell the user when the check itself failed.
    /// </summary>
    public sealed class UpdateCheckResult
    {
        /// <summary>
        /// False whenever any step threw, including a malformed body; Update is then null.
        /// </summary>
        public bool       Reached;
        public UpdateInfo Update;
    }

    /// <summary>
    /// Asks the update server for a newer release. Sent per request:
    ///   GET api_SoftwareUpdate.php?product=simhub_plugin&amp;current=&lt;version&gt;&amp;lang=&lt;de|en&gt;
    /// </summary>
    public static class UpdateChecker
    {
        const string DefaultEndpoint =
            "https://update.vendor.example/Software/api_SoftwareUpdate.php";

        public static Task<UpdateCheckResult> CheckAsync(string currentVersion)
        {
            // Runs on a thread pool thread because the request blocks for up to the timeouts
            // below.
            return Task.Run(() => Check(currentVersion));
        }

        public static UpdateCheckResult Check(string currentVersion)
        {
            var result = new UpdateCheckResult();

            try
            {
                // Only German and English are asked for.
                string lang = string.Equals(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
                                            "de", StringComparison.OrdinalIgnoreCase)
                    ? "de" : "en";

                // Override reachable without a rebuild, for a staging server.
                var env = Environment.GetEnvironmentVariable("QUABETIA_UPDATE_URL");
                // An empty variable counts as unset and falls back to the default endpoint.
                string endpoint = string.IsNullOrEmpty(env) ? DefaultEndpoint : env;

                var url = endpoint
                        + "?product=simhub_plugin"
                        + "&current=" + Uri.EscapeDataString(currentVersion ?? string.Empty)
                        + "&lang=" + lang;

                var request = (HttpWebRequest)WebRequest.Create(url);
                // Ten seconds for the connection and ten for reading, so a stalled server cannot
                // hold the worker indefinitely.
                request.Timeout          = 10000;
                request.ReadWriteTimeout = 10000;
                request.UserAgent        = "QuabetiaSimHubPlugin/" + currentVersion;

                string body;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader   = new StreamReader(response.GetResponseStream()))
                {
                    body = reader.ReadToEnd();
                }

                result.Update  = Parse(body);
                result.Reached = true;
            }
            catch
            {
                // The caller decides how a failed check is phrased, and tells the
                // user only when they asked.
            }

            return result;
        }

        /// <summary>
        /// Pure, so it can be probed without a network. Shapes:
        ///   {"update_available":true,"release":{"version":"…","release_date":"…",
        ///    "changelog":"…","url":"…"}}
        ///   {"update_available":false}
        /// </summary>
        public static UpdateInfo Parse(string json)
        {
            var root = JObject.Parse(json);

            // A missing or null flag counts as false, so that answer means no update.
            if (!root.Value<bool?>("update_available").GetValueOrDefault()) return null;

            var release = root["release"] as JObject;
            if (release == null) return null;

            var version = release.Value<string>("version");
            var url     = release.Value<string>("url");

            // Without a version or a download address a release cannot be shown or opened, so it
            // counts as no update.
            if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(url)) return null;

            return new UpdateInfo
            {
                Version     = version,
                ReleaseDate = release.Value<string>("release_date") ?? string.Empty,
                Changelog   = (release.Value<string>("changelog") ?? string.Empty).Trim(),
                DownloadUrl = url,
            };
        }
    }
}
