// Stand-in for AutoUpdater.NET (not served here): only the members the settings windows call.
// It reads the update XML (<item><version/><url/></item>), and when its version is newer than
// the running program's, downloads the file it names into DownloadPath and starts it.
using System.Diagnostics;
using System.Reflection;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public static class AutoUpdater
    {
        private static readonly HttpClient httpClient = new HttpClient();

        public static string DownloadPath { get; set; }

        /// <summary>
        /// When true, a failed check is written to the trace output.
        /// </summary>
        public static bool ReportErrors { get; set; }

        public static void Start(string appCast)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await CheckAndInstall(appCast);
                }
                catch (Exception e)
                {
                    if (ReportErrors)
                    {
                        Trace.WriteLine("Update check failed: " + e.Message);
                    }
                }
            });
        }

        private static async Task CheckAndInstall(string appCast)
        {
            var item = XDocument.Parse(await httpClient.GetStringAsync(appCast)).Root;
            var version = new Version(item.Element("version").Value.Trim());
            var current = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
            if (version <= current)
            {
                return;
            }
            var url = new Uri(new Uri(appCast), item.Element("url").Value.Trim());
            var path = Path.Combine(DownloadPath ?? Path.GetTempPath(), Path.GetFileName(url.LocalPath));
            await File.WriteAllBytesAsync(path, await httpClient.GetByteArrayAsync(url));
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }
}
