/*
 * Starts the WPF application: it builds a hosted service container with file logging, and
 * relaunches itself elevated when installed under a system folder without admin rights. It also
 * fills in missing config entries and lets only one instance run, handing focus to any copy
 * already running. Startup then picks a language dictionary, installs global exception logging,
 * shows the container-resolved main window and registers the app's "udcap" folder in the OpenVR
 * paths file. OnExit stops and disposes the host built in the constructor.
 */
using VelbeDor.Extensions;
using VelbeDor.libs;
using VelbeDor.Setting;

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Serilog;
using Serilog.Events;

namespace VelbeDor {
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application {
        /// <summary>
        /// Built once in the constructor; started in OnStartup, then stopped and disposed in
        /// OnExit.
        /// </summary>
        private readonly IHost _host;
        /// <summary>
        /// Resolved from the host right after Build, so it is set before OnStartup runs; the
        /// null-conditional uses below never see it null in this code path.
        /// </summary>
        private readonly ILogger<App> _logger;

        /// <summary>
        /// Set only when OnStartup gets past elevation; the field keeps the named mutex referenced
        /// while the app runs, so it stays held for this process.
        /// </summary>
        Mutex mutex;
        /// <summary>
        /// Builds the host but does not start it; services and logging are registered here and
        /// resolved later in OnStartup.
        /// </summary>
        public App() {
            _host = Host.CreateDefaultBuilder()
                .UseSerilog((host, loggerConfiguration) => {

                    // Only Error and above reach app.log, except events whose source context is
                    // "VR Driver", which are written from Debug up; the file rolls over daily.
                    loggerConfiguration
                        .WriteTo.File("app.log", rollingInterval: RollingInterval.Day)
                        .MinimumLevel.Error()
                        .MinimumLevel.Override("VR Driver", LogEventLevel.Debug);

                }, preserveStaticLogger: false, writeToProviders: false)
                .ConfigureServices(services => {
                    services.AddMyViews().AddMyServices();
                })
                .Build();
            // Taken from the container so it writes through the Serilog setup above.
            _logger = _host.Services.GetRequiredService<ILogger<App>>();
        }

        /// <summary>
        /// Finds another process with this process's name and brings its main window forward,
        /// acting only on the first match found.
        /// </summary>
        public static void RaiseOtherProcess() {
            Process current = Process.GetCurrentProcess();
            Process[] processes = Process.GetProcesses();
            // Matching is by process name, so any process with that name counts, and the current
            // process is skipped by Id.
            Process[] processesByName = Process.GetProcessesByName(current.ProcessName);
            foreach (Process process in processesByName) {
                if (current.Id != process.Id) {
                    IntPtr hWnd = process.MainWindowHandle;
                    // Restores the window asynchronously first when it is minimized, before the
                    // unconditional ShowWindow calls that follow.
                    if (Win32Api.IsIconic(hWnd)) {
                        Win32Api.ShowWindowAsync(hWnd, 9);
                    }
                    Win32Api.ShowWindow(hWnd, 9);
                    Win32Api.ShowWindow(hWnd, 5);
                    Win32Api.SendMessage(hWnd, 24u, IntPtr.Zero, new IntPtr(3));
                    Win32Api.SetForegroundWindow(hWnd);
                    // Stops after the first other instance, so at most one window is raised.
                    break;
                }
            }
        }

        /// <summary>
        /// The order matters: elevation is decided before the host starts, config defaults are
        /// written before the language is read, and the main window is shown only after the
        /// exception handlers are installed.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e) {
            // 检查是否是测试模式
            if (e.Args.Length > 0 && e.Args[0] == "--test") {
                // Only an exact "--test" as the first argument sets the flag; it is written on
                // every start, so a run without it resets it to false.
                ServiceCollectionExtensions.IsTest = true;
            } else { ServiceCollectionExtensions.IsTest = false; }

            // 检查是否需要管理员权限并尝试提升
            bool isInSystemDir = IsInstalledInSystemDirectory();
            // True only when the current token is in the Administrators role, meaning the process
            // already runs elevated.
            bool isElevated = new WindowsPrincipal(WindowsIdentity.GetCurrent())
                .IsInRole(WindowsBuiltInRole.Administrator);

            // Relaunch is tried only for a system-folder install without admin rights; elsewhere
            // the app runs with normal rights and never prompts.
            if (isInSystemDir && !isElevated) {
                try {
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.UseShellExecute = true;
                    startInfo.WorkingDirectory = Environment.CurrentDirectory;
                    // The entry assembly may be a .dll next to an .exe of the same name; swapping
                    // the extension starts the executable instead.
                    startInfo.FileName = Assembly.GetExecutingAssembly().Location.Replace(".dll", ".exe");
                    startInfo.Verb = "runas"; // 请求管理员权限
                    if (e.Args.Length > 0) {
                        // Arguments are rejoined with single spaces, so "--test" survives the
                        // relaunch.
                        startInfo.Arguments = string.Join(" ", e.Args);
                    }
                    // The runas verb with shell execute requests elevation; if the user declines,
                    // Process.Start throws and the catch below keeps this instance running
                    // unelevated.
                    Process.Start(startInfo);
                    // The unelevated copy exits at once and returns, so it never starts the host,
                    // takes the mutex or shows a window.
                    Current.Shutdown();
                    return;
                } catch (Exception ex) {
                    _logger?.LogWarning(ex, "Failed to elevate privileges, continuing with normal rights");
                }
            }

            // Runs before the language is read, so a config file missing the Language key gains it
            // with an empty value, which then falls back to the system culture.
            AppSettingsHelper.EnsureAppSettings();

            // The host starts before the single-instance check, so a second copy also starts it;
            // its Shutdown then reaches OnExit, which stops the host again.
            _host.Start();
            // createdNew is false when another process already owns the named mutex; this process
            // then only raises that instance and exits.
            mutex = new Mutex(true, "Brirovan", out var createdNew);
            if (!createdNew) {
                RaiseOtherProcess();
                this.Shutdown();
                return;
            }

            // Each supported language maps to a XAML dictionary whose path is built from the same
            // culture name used in the switch below.
            var languageDictionaries = new List<ResourceDictionary>()
            {
              new ResourceDictionary() { Source = new Uri("/Languages/zh-CN.xaml", UriKind.RelativeOrAbsolute) },
              new ResourceDictionary() { Source = new Uri("/Languages/en-US.xaml", UriKind.RelativeOrAbsolute) },
              new ResourceDictionary() { Source = new Uri("/Languages/ja-JP.xaml", UriKind.RelativeOrAbsolute) }
            };

            // 从配置文件读取语言设置
            ConfigurationManager.RefreshSection("appSettings");
            // RefreshSection above drops the cached section, so a value written by
            // EnsureAppSettings or by another process is read fresh here.
            string savedLanguage = ConfigurationManager.AppSettings["Language"];

            // 如果配置文件中没有设置，使用系统语言
            if (string.IsNullOrEmpty(savedLanguage)) {
                // An empty or missing Language entry falls back to the OS UI culture, for example
                // "ja-JP" on a Japanese system.
                savedLanguage = CultureInfo.CurrentUICulture.Name;
            }

            // 根据保存的语言设置相应的索引
            switch (savedLanguage) {
                case "zh-CN":
                    OSCManager.LanguageIndex = "0";
                    break;
                case "en-US":
                    OSCManager.LanguageIndex = "1";
                    break;
                case "ja-JP":
                    OSCManager.LanguageIndex = "2";
                    break;
                // Any unsupported culture, such as "fr-FR" or "zh-TW", becomes English with index
                // "1", and savedLanguage is rewritten so the dictionary lookup below still finds a
                // match.
                default:
                    OSCManager.LanguageIndex = "1"; // 默认英语
                    savedLanguage = "en-US";
                    break;
            }

            // For "ja-JP" this gives "/Languages/ja-JP.xaml", matched against each dictionary's
            // Source by exact string compare.
            string requestedCulture = $"/Languages/{savedLanguage}.xaml";
            var resourceDictionary =
                languageDictionaries.FirstOrDefault(d => d.Source.OriginalString.Equals(requestedCulture));
            // Adding the chosen dictionary last makes its keys take precedence over earlier merged
            // dictionaries with the same keys.
            if (resourceDictionary != null) {
                //移除
                Current.Resources.MergedDictionaries.Remove(resourceDictionary);
                //再添加
                Application.Current.Resources.MergedDictionaries.Add(resourceDictionary);
            }

            // ExceptionObject is not always an Exception, so the cast may pass null to the logger;
            // Close is marshalled through the Dispatcher because this handler can run on any
            // thread.
            AppDomain.CurrentDomain.UnhandledException += (s, args) => {
                LogUnhandledException(args.ExceptionObject as Exception, "AppDomain.CurrentDomain.UnhandledException");
                // The exception may come from any thread; the window is closed on its own.
                Dispatcher.Invoke(() => MainWindow?.Close());
            };
            // Handled is not set, so the exception still goes on as unhandled after it is logged.
            this.Dispatcher.UnhandledException += (s, args) => {
                LogUnhandledException(args.Exception, "AppDomain.CurrentDomain.UnhandledException");

            };
            // Fires when a faulted task's exception was never observed; it is only logged here and
            // SetObserved is not called.
            TaskScheduler.UnobservedTaskException += (s, args) => {
                LogUnhandledException(args.Exception, "TaskScheduler.UnobservedTaskException");
            };

            // The window comes from the container so its dependencies are injected, and it is
            // assigned to MainWindow before it is shown.
            this.MainWindow = _host.Services.GetRequiredService<MainWindow>();
            this.MainWindow.Show();
            base.OnStartup(e);
            // Runs after the window is shown; any JSON or file error it raises goes up out of
            // OnStartup.
            AddOpenVRPath();
        }

        /// <summary>
        /// 检查程序是否安装在系统目录中
        /// </summary>
        private bool IsInstalledInSystemDirectory() {
            try {
                // Lowercased so the prefix checks below ignore case, for example "C:\Program
                // Files\App\" becomes "c:\program files\app\".
                string currentExePath = AppDomain.CurrentDomain.BaseDirectory.ToLower();
                // The first three characters of the system folder give the drive root, for example
                // "c:\" from "C:\Windows\system32".
                string systemDriveRoot = Environment.GetFolderPath(Environment.SpecialFolder.System).Substring(0, 3).ToLower();

                // 只检查系统盘下的系统目录
                if (!currentExePath.StartsWith(systemDriveRoot)) {
                    return false; // 不在系统盘上
                }

                // Both the special-folder values and the literal "Program Files" names on the
                // system drive are checked, so either form of the path matches.
                string[] systemDirs = {
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).ToLower(),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86).ToLower(),
                    Environment.GetFolderPath(Environment.SpecialFolder.System).ToLower(),
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLower(),
                    Path.Combine(systemDriveRoot, "Program Files").ToLower(),
                    Path.Combine(systemDriveRoot, "Program Files (x86)").ToLower()
                };

                // Plain prefix test: a base directory of "c:\program files\app\" matches
                // "c:\program files" and returns true.
                foreach (var systemDir in systemDirs) {
                    if (currentExePath.StartsWith(systemDir)) {
                        return true; // 在系统目录中
                    }
                }

                return false; // 不在系统目录中
            } catch (Exception ex) {
                // 出现任何错误，保守处理：假设在系统目录中，需要管理员权限
                _logger?.LogWarning(ex, "Error checking installation directory, assuming admin rights needed");
                // Any failure counts as a system-folder install, which makes OnStartup try to
                // elevate.
                return true;
            }
        }

        /// <summary>
        /// Makes this app's "udcap" folder the first external driver in the OpenVR paths file; a
        /// missing file means nothing is done.
        /// </summary>
        public void AddOpenVRPath() {
            // The file is looked up under the user's local application data folder.
            string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\openvr\\openvrpaths.vrpath";
            if (!File.Exists(path)) {
                return;
            }
            string text = File.ReadAllText(path);
            JObject jObject = JObject.Parse(text);
            JArray jArray = jObject["external_drivers"] as JArray;
            if (jArray == null) {
                jArray = new JArray();
            }
            // Each entry containing "udcap" that is not exactly BaseDirectory + "udcap\" is
            // removed, and i is stepped back so the entry shifted into slot i is checked too; an
            // exact match returns at once without writing the file.
            for (int i = 0; i < jArray.Count; i++) {
                if (jArray.ElementAt(i).ToString().Contains("udcap")) {
                    if (jArray.ElementAt(i).ToString() != AppDomain.CurrentDomain.BaseDirectory + "udcap\\") {
                        jArray.RemoveAt(i);
                        i--;
                    } else return;
                }
            }
            jArray.AddFirst(AppDomain.CurrentDomain.BaseDirectory + "udcap\\");
            jObject["external_drivers"] = jArray;
            text = jObject.ToString();
            // The whole JSON document is rewritten with its other properties kept, formatted as
            // indented JSON by JObject.ToString.
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Removes every external driver entry containing "udcap", whatever its folder, and
        /// rewrites the file even when nothing was removed.
        /// </summary>
        public void RemoveOpenVRPath() {
            var path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\openvr\\openvrpaths.vrpath";
            if (!File.Exists(path)) {
                return;
            }
            var text = File.ReadAllText(path);
            var jObject = JObject.Parse(text);
            var jArray = jObject["external_drivers"] as JArray;
            if (jArray == null) {
                return;
            }
            // Stepping i back after RemoveAt keeps the loop from skipping the element that moved
            // into slot i.
            for (var i = 0; i < jArray.Count; i++) {
                if (jArray.ElementAt(i).ToString().Contains("udcap")) {
                    jArray.RemoveAt(i);
                    i--;
                }
            }
            jObject["external_drivers"] = jArray;
            text = jObject.ToString();
            File.WriteAllText(path, text);
        }

        protected override void OnExit(ExitEventArgs e) {
            // The host is stopped before it is disposed, and base.OnExit runs only after the stop
            // completes. The stop is waited for here: the process may end as soon as this returns.
            _host.StopAsync().GetAwaiter().GetResult();
            _host.Dispose();
            base.OnExit(e);
        }
        /// <summary>
        /// The event label is only appended to the message text; e may be null when the AppDomain
        /// handler gets a non-Exception object.
        /// </summary>
        private void LogUnhandledException(Exception e, string @event) {
            _logger.LogError(e, "Unhandled exception occured: " + @event);
        }
        /// <summary>
        /// Holds the default value for each appSettings key; all values are strings and are parsed
        /// wherever they are read.
        /// </summary>
        public static class AppSettingsHelper {
            // 默认配置项
            static readonly Dictionary<string, string> DefaultAppSettings = new Dictionary<string, string>
            {
                { "Language", "" },

                { "IP", "127.0.0.1" },

                { "L_Rocky_X_Center", "0" },{ "L_Rocky_X_Min", "0" } ,{ "L_Rocky_X_Max", "0" },
                { "L_Rocky_Y_Center", "0" },{ "L_Rocky_Y_Max", "0" } ,{ "L_Rocky_Y_Min", "0" },
                { "R_Rocky_X_Center", "0" },{ "R_Rocky_X_Min", "0" },{ "R_Rocky_X_Max", "0" },
                { "R_Rocky_Y_Center", "0" },{ "R_Rocky_Y_Max", "0" },{ "R_Rocky_Y_Min", "0" },

                { "L_GrabValue", "0.5" }, { "R_GrabValue", "0.5" },
                { "L_TrackpadValue", "0.5" }, { "R_TrackpadValue", "0.5" },

                {"OSC_State","False" },{"VMC_State" ,"False" },{"OSC_IP" ,"127.0.0.1" },{"VMC_IP" ,"127.0.0.1" },{"OSC_PORT" ,"9000" },{"VMC_PORT" ,"39539" },
                { "StreamIndex","0" },{ "L_TriggerValue_Min" ,"0.25" },{ "R_TriggerValue_Min" ,"0.25" },
{"L_GrabValue_Max" ,"1.0" },{"R_GrabValue_Max" ,"1.0" },
{"L_TrackpadValue_Max" ,"1" },{"R_TrackpadValue_Max" ,"1" },

{ "L_TriggerOn","True" },{ "R_TriggerOn","True" },
{"L_GrabOn" ,"True" },{"R_GrabOn","True" },
{"L_TrackpadOn" ,"True" },{"R_TrackpadOn" ,"True" },
{"L_ThumbOn" ,"True" },{"R_ThumbOn" ,"True" },

{"L_Coefficient_Thumb1_Pitch","1" },{"L_Offset_Thumb1_Pitch","0" },{"L_Balance_Thumb1_Pitch","0.5" },
{"L_Coefficient_Thumb1_Yaw","1" },{"L_Offset_Thumb1_Yaw","0" },{"L_Balance_Thumb1_Yaw","0.5" },

{"L_Coefficient_Thumb1_Roll","1" },{"L_Offset_Thumb1_Roll","0" },{"L_Balance_Thumb1_Roll","0.5" },

{"L_Coefficient_Thumb2_Pitch","1" },{"L_Offset_Thumb2_Pitch","0" },{"L_Balance_Thumb2_Pitch","0.5" },

{"L_Coefficient_Thumb3_Pitch","1" },{"L_Offset_Thumb3_Pitch","0" },{"L_Balance_Thumb3_Pitch","0.5" },

{"L_Coefficient_Index1_Pitch","1" },{"L_Offset_Index1_Pitch","0" },{"L_Balance_Index1_Pitch","0.5" },
{"L_Coefficient_Index1_Yaw","1" },{"L_Offset_Index1_Yaw","0" },{"L_Balance_Index1_Yaw","0.5" },

{"L_Coefficient_Index2_Pitch","1" },{"L_Offset_Index2_Pitch","0" },{"L_Balance_Index2_Pitch","0.5" },

{"L_Coefficient_Index3_Pitch","1" },{"L_Offset_Index3_Pitch","0" },{"L_Balance_Index3_Pitch","0.5" },

{"L_Coefficient_Middle1_Pitch","1" },{"L_Offset_Middle1_Pitch","0" },{"L_Balance_Middle1_Pitch","0.5" },
{"L_Coefficient_Middle1_Yaw","1" },{"L_Offset_Middle1_Yaw","0" },{"L_Balance_Middle1_Yaw","0.5" },

{"L_Coefficient_Middle2_Pitch","1" },{"L_Offset_Middle2_Pitch","0" },{"L_Balance_Middle2_Pitch","0.5" },

{"L_Coefficient_Middle3_Pitch","1" },{"L_Offset_Middle3_Pitch","0" },{"L_Balance_Middle3_Pitch","0.5" },

{"L_Coefficient_Ring1_Pitch","1" },{"L_Offset_Ring1_Pitch","0" },{"L_Balance_Ring1_Pitch","0.5" },
{"L_Coefficient_Ring1_Yaw","1" },{"L_Offset_Ring1_Yaw","0" },{"L_Balance_Ring1_Yaw","0.5" },

{"L_Coefficient_Ring2_Pitch","1" },{"L_Offset_Ring2_Pitch","0" },{"L_Balance_Ring2_Pitch","0.5" },

{"L_Coefficient_Ring3_Pitch","1" },{"L_Offset_Ring3_Pitch","0" },{"L_Balance_Ring3_Pitch","0.5" },

{"L_Coefficient_Pinky1_Pitch","1" },{"L_Offset_Pinky1_Pitch","0" },{"L_Balance_Pinky1_Pitch","0.5" },
{"L_Coefficient_Pinky1_Yaw","1" },{"L_Offset_Pinky1_Yaw","0" },{"L_Balance_Pinky1_Yaw","0.5" },

{"L_Coefficient_Pinky2_Pitch","1" },{"L_Offset_Pinky2_Pitch","0" },{"L_Balance_Pinky2_Pitch","0.5" },

{"L_Coefficient_Pinky3_Pitch","1" },{"L_Offset_Pinky3_Pitch","0" },{"L_Balance_Pinky3_Pitch","0.5" },

{"R_Coefficient_Thumb1_Pitch","1" },{"R_Offset_Thumb1_Pitch","0" },{"R_Balance_Thumb1_Pitch","0.5" },
{"R_Coefficient_Thumb1_Yaw","1" },{"R_Offset_Thumb1_Yaw","0" },{"R_Balance_Thumb1_Yaw","0.5" },

{"R_Coefficient_Thumb1_Roll","1" },{"R_Offset_Thumb1_Roll","0" },{"R_Balance_Thumb1_Roll","0.5" },

{"R_Coefficient_Thumb2_Pitch","1" },{"R_Offset_Thumb2_Pitch","0" },{"R_Balance_Thumb2_Pitch","0.5" },

{"R_Coefficient_Thumb3_Pitch","1" },{"R_Offset_Thumb3_Pitch","0" },{"R_Balance_Thumb3_Pitch","0.5"},

{"R_Coefficient_Index1_Pitch","1"},{ "R_Offset_Index1_Pitch","0" },{"R_Balance_Index1_Pitch","0.5" },
{"R_Coefficient_Index1_Yaw","1" },{"R_Offset_Index1_Yaw","0" },{"R_Balance_Index1_Yaw","0.5" },

{"R_Coefficient_Index2_Pitch","1" },{"R_Offset_Index2_Pitch","0" },{"R_Balance_Index2_Pitch","0.5" },

{"R_Coefficient_Index3_Pitch","1" },{"R_Offset_Index3_Pitch","0" },{"R_Balance_Index3_Pitch","0.5" },

{"R_Coefficient_Middle1_Pitch","1" },{"R_Offset_Middle1_Pitch","0" },{"R_Balance_Middle1_Pitch","0.5" },
{"R_Coefficient_Middle1_Yaw","1" },{"R_Offset_Middle1_Yaw","0" },{"R_Balance_Middle1_Yaw","0.5" },

{"R_Coefficient_Middle2_Pitch","1" },{"R_Offset_Middle2_Pitch","0" },{"R_Balance_Middle2_Pitch","0.5" },

{"R_Coefficient_Middle3_Pitch","1" },{"R_Offset_Middle3_Pitch","0" },{"R_Balance_Middle3_Pitch","0.5" },

{"R_Coefficient_Ring1_Pitch","1" },{"R_Offset_Ring1_Pitch","0" },{"R_Balance_Ring1_Pitch","0.5" },
{"R_Coefficient_Ring1_Yaw","1" },{"R_Offset_Ring1_Yaw","0" },{"R_Balance_Ring1_Yaw","0.5" },

{"R_Coefficient_Ring2_Pitch","1" },{"R_Offset_Ring2_Pitch","0" },{"R_Balance_Ring2_Pitch","0.5" },

{"R_Coefficient_Ring3_Pitch","1" },{"R_Offset_Ring3_Pitch","0" },{"R_Balance_Ring3_Pitch","0.5" },

{"R_Coefficient_Pinky1_Pitch","1" },{"R_Offset_Pinky1_Pitch","0" },{"R_Balance_Pinky1_Pitch","0.5" },
{"R_Coefficient_Pinky1_Yaw","1" },{"R_Offset_Pinky1_Yaw","0" },{"R_Balance_Pinky1_Yaw","0.5" },

{"R_Coefficient_Pinky2_Pitch","1" },{"R_Offset_Pinky2_Pitch","0" },{"R_Balance_Pinky2_Pitch","0.5" },

{"R_Coefficient_Pinky3_Pitch","1" },{"R_Offset_Pinky3_Pitch","0" },{"R_Balance_Pinky3_Pitch","0.5" },

{"Controller_Priority","False" },

{"L_Vibartion_Enable","True" },{"R_Vibartion_Enable","True" },

    {"HandView","False" },
    {"HandViewerPath","HandViewer\\HandViewer.exe" },

    {"VRDefault","False" },

    {"VRSpaceCustom","False" },

    { "VRSpaceSelectedIndex","0" },

    { "VRSpaceCustomValueStr","0" },

    { "L_DeadZone","0.15" },{ "R_DeadZone","0.15" },

    { "L_TriggerValue","0.5" },{ "R_TriggerValue","0.5" },

    {"Controller_Module","False" }
            };

            /// <summary>
            /// Adds only the keys missing from the exe's config file and saves it only if at least
            /// one was added; keys already present keep their values, even if they differ from the
            /// defaults.
            /// </summary>
            public static void EnsureAppSettings() {
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                bool settingsModified = false;
                // 遍历所有默认设置
                foreach (var setting in DefaultAppSettings) {
                    // The presence check uses the cached ConfigurationManager view while new
                    // entries go into the opened Configuration object, so the two stay separate
                    // until the save.
                    if (ConfigurationManager.AppSettings[setting.Key] == null) {
                        config.AppSettings.Settings.Add(setting.Key, setting.Value);
                        settingsModified = true;
                    }
                }

                if (settingsModified) {
                    config.Save();
                    // Refreshing after the save lets later ConfigurationManager.AppSettings reads
                    // in this process see the added defaults.
                    ConfigurationManager.RefreshSection("appSettings");
                }
            }
        }
    }

}
