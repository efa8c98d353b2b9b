/*
 * Serves version.json from a local HttpListener and points Updater at it through
 * USBPORTSCOUT_RELEASES. It then checks that CheckAsync parses a newer release and returns null
 * for the running version or an unparsable one. The finally block clears the variable and closes
 * the listener even when an assertion fails.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace UsbPortScout.Tests
{
    public class UpdaterTests
    {
        [Fact]
        public async Task CheckOffersOnlyANewerVersionFromTheReleaseSite()
        {
            // Port 0 makes the OS pick a free loopback port, and the probe is stopped at once so
            // HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string site = "http://127.0.0.1:" + port + "/", json = null;
            var server = new HttpListener();
            server.Prefixes.Add(site);
            server.Start();
            // The reply is built from json at each request, so the test can change it between
            // checks; any other path gets an empty body.
            var serving = Task.Run(async () =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext ctx;
                    // Closing the listener makes the pending GetContextAsync throw one of these,
                    // which ends the loop.
                    try { ctx = await server.GetContextAsync(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                    var body = Encoding.UTF8.GetBytes(ctx.Request.Url.AbsolutePath == "/version.json" ? json : "");
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            });
            Environment.SetEnvironmentVariable("USBPORTSCOUT_RELEASES", site);
            try
            {
                // Set one build above the running version, so this release must be offered.
                var next = new Version(Updater.Current.Major, Updater.Current.Minor, Updater.Current.Build + 1);
                // The version carries a leading v, the notes hold an escaped newline, the url is
                // relative and the hash is upper case.
                json = "{\"version\": \"v" + next.ToString(3) + "\", \"notes\": \"Faster scans.\\nFewer clicks.\", \"url\": \"USBPortScout.exe\", \"sha256\": \"AB12\"}";
                var rel = await Updater.CheckAsync();
                Assert.Equal(next, rel.Version);
                Assert.Equal("Faster scans.\nFewer clicks.", rel.Notes);
                // The relative url is resolved against the release site.
                Assert.Equal(site + "USBPortScout.exe", rel.DownloadUrl);
                // The hash comes back lower-cased.
                Assert.Equal("ab12", rel.Sha256);

                json = "{\"version\": \"" + Updater.CurrentText + "\"}";
                Assert.Null(await Updater.CheckAsync());
                json = "{\"version\": \"next week\"}";
                Assert.Null(await Updater.CheckAsync());
            }
            finally
            {
                Environment.SetEnvironmentVariable("USBPORTSCOUT_RELEASES", null);
                server.Close();
            }
        }
    }
}
