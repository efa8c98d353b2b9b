using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace UsbPortScout
{
    // Update check and self-update. The newest version lives in a separate public repository,
    // which needs no login to read: a check compares version.json to this build, and "Install"
    // swaps the running .exe in place and relaunches it.
    internal static class Updater
    {
        public const string Owner = "Belvelor";
        public const string Repo = "usbportscout-releases";
        // raw.githubusercontent.com serves version.json almost immediately; api.github.com is cached and was behind by hours
        // The USBPORTSCOUT_RELEASES setting points the app at another release site (a test site, say).
        private static string Raw { get { return Environment.GetEnvironmentVariable("USBPORTSCOUT_RELEASES") ?? "https://raw.githubusercontent.com/" + Owner + "/" + Repo + "/main/"; } }
        private const string AssetName = "USBPortScout.exe";
        // Shown to people who can't be updated in place (e.g. the app is run from a protected folder)
        public static string ReleasesPage { get { return "https://belvelor.example/usbportscout/"; } }

        public static Version Current { get { return Assembly.GetExecutingAssembly().GetName().Version; } }
        public static string CurrentText { get { return string.Format("{0}.{1}.{2}", Current.Major, Current.Minor, Current.Build); } }

        public class Release
        {
            public Version Version;
            public string Tag;
            public string Notes;
            public string DownloadUrl;
            public string Sha256;
            public string PageUrl;
        }

        // Older .NET defaults may not enable TLS 1.2, so every request forces it on and sends a User-Agent.
        private static WebClient Client()
        {
            // OR-ing keeps any protocols already enabled and only adds TLS 1.2.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var c = new WebClient();
            c.Headers[HttpRequestHeader.UserAgent] = "USBPortScout/" + CurrentText;
            return c;
        }

        // Returns the available update (or null if this build is current). Throws on network/parse failure.
        public static async Task<Release> CheckAsync()
        {
            string json;
            using (var wc = Client())
                json = await wc.DownloadStringTaskAsync(Raw + "version.json?t=" + DateTime.UtcNow.Ticks);
            string tag = Str(json, "version");
            Version v;
            // A missing or unparseable version reads as "no update" rather than an error.
            if (tag == null || !Version.TryParse(tag.TrimStart('v', 'V'), out v)) return null;
            // compare on Major.Minor.Build only (a missing Build reads as -1)
            v = new Version(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build));
            var cur = new Version(Current.Major, Current.Minor, Math.Max(0, Current.Build));
            // Equal or older releases are not offered.
            if (v <= cur) return null;
            string url = Str(json, "url") ?? AssetName;
            // A relative url, or the default asset name, is resolved against the release site.
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) url = Raw + url;
            return new Release
            {
                Version = v,
                Tag = "v" + v.ToString(3),
                Notes = Str(json, "notes") ?? "",
                DownloadUrl = url,
                Sha256 = Str(json, "sha256")?.ToLowerInvariant(),
                PageUrl = ReleasesPage
            };
        }

        // Downloads the new build, swaps it in for the running .exe, and relaunches. Returns "NOWRITE" if the
        // folder can't be written (direct the user to the releases page), an error message if the download
        // or the swap failed, or null on success.
        public static async Task<string> InstallAsync(Release rel, IProgress<int> progress)
        {
            string exe = ProgramFile;
            string dir = Path.GetDirectoryName(exe);
            // Downloaded beside the .exe so the swap below is a rename within one folder.
            string tmp = Path.Combine(dir, AssetName + ".download");
            string old = exe + ".old";
            try
            {
                using (var wc = Client())
                {
                    wc.Headers[HttpRequestHeader.Accept] = "application/octet-stream";
                    wc.DownloadProgressChanged += (s, e) => { if (progress != null) progress.Report(e.ProgressPercentage); };
                    await wc.DownloadFileTaskAsync(rel.DownloadUrl, tmp);
                }
            }
            catch (UnauthorizedAccessException) { return "NOWRITE"; }
            catch (WebException we) when (we.InnerException is UnauthorizedAccessException) { return "NOWRITE"; }
            catch (WebException we) { TryDelete(tmp); return "The download failed, so nothing was changed: " + we.Message; }
            byte[] data = File.ReadAllBytes(tmp);
            if (data.Length < 10000 || data[0] != 'M' || data[1] != 'Z')   // sanity: PE signature
            { TryDelete(tmp); return "The download didn't look like a Windows program, so it was thrown away."; }
            if (rel.Sha256 != null)
            {
                using (var sha = SHA256.Create())
                    if (string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2"))) != rel.Sha256)
                    { TryDelete(tmp); return "The download was damaged (checksum mismatch), so it was thrown away. Try again."; }
            }
            try
            {
                // File.Move fails if the target exists, so a leftover .old must go first.
                TryDelete(old);
                File.Move(exe, old);       // a running .exe can be renamed even though it can't be overwritten
                File.Move(tmp, exe);
            }
            catch (Exception ex)
            {
                // If the old .exe was moved away but the new one didn't take its place, the old
                // one is moved back.
                if (!File.Exists(exe) && File.Exists(old)) { try { File.Move(old, exe); } catch { } }
                TryDelete(tmp);
                return ex is UnauthorizedAccessException ? "NOWRITE" : "Couldn't replace the program file: " + ex.Message;
            }
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = dir });
            return null;
        }

        // Removes the leftover .old from a previous update once the old process has exited.
        public static void CleanupOld()
        {
            try
            {
                string old = ProgramFile + ".old";
                // Up to 10 tries, 300 ms apart, about 3 s in all.
                for (int i = 0; i < 10 && File.Exists(old); i++)
                {
                    try { File.Delete(old); }
                    catch { System.Threading.Thread.Sleep(300); }   // the old process may still hold it for a moment
                }
            }
            catch { }
        }

        // This program's .exe; the process's main module is the runtime itself where one runs the .exe (Mono).
        private static string ProgramFile { get { return Assembly.GetEntryAssembly().Location; } }

        private static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }

        // Tiny field reader for the app's own version.json. Values are unescaped (\r \n " \\).
        private static string Str(string json, string field)
        {
            // Matches only string values and returns the first occurrence of the field.
            var m = Regex.Match(json, "\"" + Regex.Escape(field) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value.Replace("\\/", "/")) : null;
        }
    }
}
