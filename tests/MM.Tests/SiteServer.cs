/*
 * Serves a private copy of the MM folder from a fresh temporary Root, with Web.config optionally
 * replaced. It picks a free loopback port, starts MM/serve under bash with PORT set, and polls
 * Settings/Index until the site answers. One HttpClient with a cookie container carries a single
 * session across Get, Post and Send. Dispose stops the server and deletes the copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

namespace MM.Tests
{
    /// <summary>A copy of the site served by the README's start command on a free loopback port, with one browser session.</summary>
    public sealed class SiteServer : IDisposable
    {
        private readonly Process process;
        /// <summary>
        /// Field initializers run before the constructor body, so Root exists before files are
        /// copied into it.
        /// </summary>
        public readonly string Root = Repo.TempDir();
        public readonly HttpClient Client;

        /// <summary>Serves a copy of the site MM; webConfig, when given, replaces its Web.config.</summary>
        public SiteServer(string webConfig)
        {
            var site = Path.Combine(Repo.Root, "MM");
            foreach (var file in Directory.GetFiles(site, "*", SearchOption.AllDirectories))
            {
                // The path relative to the site is appended to Root. For example, site +
                // "/Views/Home/Index.cshtml" becomes Root + "/Views/Home/Index.cshtml".
                var copy = Root + file.Substring(site.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // Overwrite is needed because the copy loop has already placed the site's own
            // Web.config.
            if (webConfig != null) File.Copy(webConfig, Path.Combine(Root, "Web.config"), true);

            // Port 0 lets the OS choose a free port. The listener is stopped so the server can
            // bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var start = new ProcessStartInfo("bash", Path.Combine(Repo.Root, "MM/serve") + " " + Root) { UseShellExecute = false };
            start.EnvironmentVariables["PORT"] = port.ToString();
            process = Process.Start(start);
            // The shared cookie container keeps the session cookies between requests, and each
            // request may take up to three minutes.
            Client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() })
            {
                BaseAddress = new Uri("http://127.0.0.1:" + port + "/"),
                Timeout = TimeSpan.FromMinutes(3),
            };
            // tries 0 to 119 are caught and retried 500 ms apart. On the 121st failure the filter
            // no longer matches, so the exception leaves the constructor.
            for (var tries = 0; ; tries++)
            {
                try
                {
                    Get("Settings/Index");
                    return;
                }
                catch (Exception) when (tries < 120)
                {
                    Thread.Sleep(500);
                }
            }
        }

        public string Get(string path)
        {
            var response = Client.GetAsync(path).Result;
            // A non-success status throws here, which is what the startup loop treats as "not
            // ready yet".
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>Posts the form fields given as name, value pairs.</summary>
        public string Post(string path, params string[] fields)
        {
            // Elements pair up as name, value. ("a","1","b","2") posts a=1 and b=2, repeated names
            // are kept, and a trailing odd name is dropped.
            var pairs = Enumerable.Range(0, fields.Length / 2).Select(i => new KeyValuePair<string, string>(fields[2 * i], fields[2 * i + 1]));
            return Send(path, new FormUrlEncodedContent(pairs));
        }

        public string Send(string path, HttpContent content)
        {
            var response = Client.PostAsync(path, content).Result;
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStringAsync().Result;
        }

        public void Dispose()
        {
            // Sends kill to the bash process, waits up to 10 seconds for it to end, then removes
            // the copied site.
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            process.WaitForExit(10000);
            Directory.Delete(Root, true);
        }
    }
}
