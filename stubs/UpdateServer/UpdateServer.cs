// Stand-in for the vendor's update server (see README). It answers the plugin's update check
// from a releases JSON file, on 127.0.0.1 only.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Quabetia.UpdateServer
{
    /// <summary>
    /// Answers GET ...?product=...&amp;current=&lt;version&gt;&amp;lang=... with the newest release
    /// above current, as {"update_available":true,"release":{...}}, else
    /// {"update_available":false}.
    /// </summary>
    public sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _releasesPath;
        private readonly Thread _thread;

        /// <summary>Starts listening on http://127.0.0.1:port/.</summary>
        public UpdateServer(int port, string releasesPath)
        {
            _releasesPath = releasesPath;
            Url = "http://127.0.0.1:" + port + "/Software/api_SoftwareUpdate.php";
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true, Name = "UpdateServer" };
            _thread.Start();
        }

        /// <summary>The address to put into QUABETIA_UPDATE_URL.</summary>
        public string Url { get; private set; }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            string releases = args.Length > 1 ? args[1]
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "releases.json");
            using (UpdateServer server = new UpdateServer(port, releases))
            {
                Console.WriteLine("Update server stand-in: QUABETIA_UPDATE_URL=" + server.Url);
                Console.WriteLine("Serving " + releases + "; press Enter to stop.");
                Console.ReadLine();
            }
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }

                string body = Answer(context.Request.QueryString["current"]).ToString(Newtonsoft.Json.Formatting.None);
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private JObject Answer(string current)
        {
            Version installed;
            if (!Version.TryParse(current ?? string.Empty, out installed)) installed = new Version(0, 0);

            JObject newest = null;
            Version newestVersion = installed;
            JArray releases = (JArray)JObject.Parse(File.ReadAllText(_releasesPath))["releases"];
            foreach (JObject release in releases)
            {
                Version version;
                if (Version.TryParse((string)release["version"], out version) && version > newestVersion)
                {
                    newest = release;
                    newestVersion = version;
                }
            }

            return newest == null
                ? new JObject { ["update_available"] = false }
                : new JObject { ["update_available"] = true, ["release"] = newest };
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
