using System.Configuration;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Xunit;

// Several tests write the one appSettings file of the test host; they must not run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelbeDor.Tests
{
    /// <summary>
    /// Resets the test host's appSettings to the program's defaults, as App writes them at start.
    /// </summary>
    public static class TestSettings
    {
        public static void Ensure()
        {
            // App's defaults are read from its source: loading App (even its nested helper) needs
            // WPF, which this host doesn't have.
            var app = File.ReadAllText(Path.Combine(Path.GetDirectoryName(ThisFile()), "..", "..", "src", "App.xaml.cs"));
            var table = app.Substring(app.IndexOf("DefaultAppSettings"));
            table = table.Substring(0, table.IndexOf("};"));
            var defaults = Regex.Matches(table, "\\{\\s*\"([^\"]+)\"\\s*,\\s*\"([^\"]*)\"\\s*\\}")
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            foreach (var setting in defaults)
            {
                config.AppSettings.Settings.Remove(setting.Key);
                config.AppSettings.Settings.Add(setting.Key, setting.Value);
            }
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
        }

        private static string ThisFile([CallerFilePath] string path = "") => path;
    }
}
