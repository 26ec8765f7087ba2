using System;
using System.IO;
using System.Net;
using System.Text;

namespace Quasatro
{
    /// <summary>Checks whether a newer version of the app is available.</summary>
    public static class UpdateChecker
    {
        /// <summary>The .txt file where we get the latest version.</summary>
        public const string VersionUrl = "https://updates.example/version.txt";

        /// <summary>The page where the update can be downloaded.</summary>
        public const string DownloadUrl = "https://updates.example/download";

        /// <summary>True when update checks are enabled and the last check is at least 24 hours old.</summary>
        public static bool Due
        {
            get
            {
                var s = AppSettings.Current;
                // The year-2000 default makes the first check due at once.
                return s.CheckUpdates && (DateTime.UtcNow - s.LastUpdateCheck).TotalHours >= 24;
            }
        }

        /// <summary>Reads the version file and returns the newer version, or null.</summary>
        public static string Check()
        {
            var s = AppSettings.Current;
            // Stamped before the request, so an offline or failed check still waits 24 hours
            // instead of retrying at every start.
            s.LastUpdateCheck = DateTime.UtcNow;
            s.Save();
            try
            {
                // |= adds TLS 1.2 to the process-wide protocols without dropping those already
                // enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create(VersionUrl);
                req.Timeout = 10000;
                req.UserAgent = "Quasatro/" + Program.Version;
                string text;
                using (var resp = req.GetResponse())
                using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    text = r.ReadToEnd();
                return NewerVersion(text, Program.Version);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Returns the first line of the text if it is a version newer than the current one, otherwise null.</summary>
        public static string NewerVersion(string text, string current)
        {
            // Only the first line counts, with CR stripped so Windows line endings still parse.
            var v = (text ?? "").Replace("\r", "").Split('\n')[0].Trim();
            Version latest, running;
            if (!Version.TryParse(v, out latest) || !Version.TryParse(current, out running)) return null;
            // Version compares numerically, so 1.10 is newer than 1.9.
            return latest > running ? v : null;
        }
    }
}
