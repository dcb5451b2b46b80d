using System;
using System.Configuration;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AutoUpdaterDotNET;
using VelbeDor.Extensions;
using VelbeDor.Calibration;
using VelbeDor.libs;
using VelbeDor.Models;
using VelbeDor.Services;
using VelbeDor.Setting;
using VelbeDor.Views.Controller;
using VelbeDor.Views.Setting;

namespace VelbeDor
{
    /// <summary>
    /// The start window. A one-second timer scans for receivers and shows each hand's receiver
    /// and glove state, links new gloves to the driver and starts the hand calibration when a
    /// glove's power key was pressed. It starts the hand viewer feed and the saved OSC/VMC output,
    /// and opens the other windows. Closing it ends the program.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// True while a calibration started by the power key runs; the calibration pages clear it
        /// when they finish or are left.
        /// </summary>
        public bool isCalibrating;

        private readonly ILogger<MainWindow> _logger;
        private readonly DeviceManager _deviceManager;
        private readonly CalibrationManager _calibrationManager;
        private readonly CalibrationWindow _calibrationWindow;
        private readonly ControllerWindow _controllerWindow;
        private readonly HandSettingWindow _handSettingWindow;
        private readonly FirmwareUpdateWindow _firmwareUpdateWindow;
        private readonly AppContainer _appContainer;
        /// <summary>
        /// HandWindow takes this window in its constructor, so it is resolved when first used.
        /// </summary>
        private readonly IServiceProvider _services;
        private readonly GloveShowLink _gloveShowLink;
        private readonly DispatcherTimer _timer;
        private bool _scanning;
        /// <summary>
        /// Gloves (hands with data) linked to the driver so far.
        /// </summary>
        private int _linkedGloves;

        public MainWindow(
            ILogger<MainWindow> logger,
            DeviceManager deviceManager,
            CalibrationManager calibrationManager,
            CalibrationWindow calibrationWindow,
            ControllerWindow controllerWindow,
            HandSettingWindow handSettingWindow,
            FirmwareUpdateWindow firmwareUpdateWindow,
            AppContainer appContainer,
            IServiceProvider services)
        {
            InitializeComponent();
            _logger = logger;
            _deviceManager = deviceManager;
            _calibrationManager = calibrationManager;
            _calibrationWindow = calibrationWindow;
            _controllerWindow = controllerWindow;
            _handSettingWindow = handSettingWindow;
            _firmwareUpdateWindow = firmwareUpdateWindow;
            _appContainer = appContainer;
            _services = services;

            _gloveShowLink = new GloveShowLink(logger, calibrationManager);

            OSCManager.Instance.SetCalibrationManager(calibrationManager);
            OSCManager.Instance.DataRead();
            if (OSCManager.OSC_State) OSCManager.Instance.StartSend(OSCManager.ConnectType.OSC);
            if (OSCManager.VMC_State) OSCManager.Instance.StartSend(OSCManager.ConnectType.VMC);

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += Timer_Tick;
            _timer.Start();
        }

        /// <summary>
        /// Scans off the UI thread (WMI is slow), then updates the texts, links gloves that have
        /// sent data since the last tick and handles the power key.
        /// </summary>
        private async void Timer_Tick(object sender, EventArgs e)
        {
            if (_scanning) return;
            _scanning = true;
            await Task.Run(() => _deviceManager.Scan());
            _scanning = false;
            if (!_timer.IsEnabled) return; // closed meanwhile

            var devices = _deviceManager.GetDevices();
            Text_LeftReceiver.Text = ReceiverText(devices[0]);
            Text_LeftGlove.Text = GloveText(devices[0]);
            Text_RightReceiver.Text = ReceiverText(devices[1]);
            Text_RightGlove.Text = GloveText(devices[1]);

            int gloves = _calibrationManager.GetCalibrationCount();
            // A glove that comes back after a disconnect gets a new model, which needs linking again.
            if (gloves > _linkedGloves) _calibrationManager.ConnectGloveInputLink();
            _linkedGloves = gloves;

            if (_calibrationManager.GetPowerKeyOn())
            {
                _calibrationManager.SetPowerKeyOn(false);
                if (!isCalibrating)
                {
                    isCalibrating = true;
                    _calibrationWindow.Show(true);
                }
            }
        }

        private static string ReceiverText(DeviceModel device)
        {
            if (device == null) return "Receiver: not found";
            return $"Receiver: {device.DeviceName} ({device.DeviceIdentifier}), {device.ConnectStatus}, channel {device.Channel}";
        }

        private static string GloveText(DeviceModel device)
        {
            if (device == null) return "Glove: -";
            return $"Glove: {device.HandConnectStatus}, battery {device.BatteryType}/5";
        }

        private void Calibration_Click(object sender, RoutedEventArgs e)
        {
            // A hidden window may still hold the last step page; a visible one may be calibrating.
            if (!_calibrationWindow.IsVisible) _calibrationWindow.Navigate(new Calib_MainPage());
            _calibrationWindow.Show();
            _calibrationWindow.Activate();
        }

        private void Controller_Click(object sender, RoutedEventArgs e)
        {
            _controllerWindow.Init(_handSettingWindow, 0);
            _controllerWindow.Show();
            _controllerWindow.Activate();
        }

        private void HandSetting_Click(object sender, RoutedEventArgs e)
        {
            _handSettingWindow.Reload();
            _handSettingWindow.Show();
            _handSettingWindow.Activate();
        }

        private void Firmware_Click(object sender, RoutedEventArgs e)
        {
            _firmwareUpdateWindow.Init(_deviceManager);
            _firmwareUpdateWindow.Show();
            _firmwareUpdateWindow.Activate();
        }

        /// <summary>
        /// Moves the hand view into the large HandWindow.
        /// </summary>
        private void HandView_Click(object sender, RoutedEventArgs e)
        {
            HandViewArea.Visibility = Visibility.Collapsed;
            OSCManager.UnityWin = "Max";
            _services.GetRequiredService<Views.HandWindow.HandWindow>().Show(_appContainer);
        }

        private void CloseHandView_Click(object sender, MouseButtonEventArgs e)
        {
            CloseHandView();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (bool.TryParse(ConfigurationManager.AppSettings["HandView"], out bool show) && show) HandViewShow();
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
                var version = new Version(await http.GetStringAsync($"http://{ServiceCollectionExtensions.IP}/udcap/get_version"));
                if (Assembly.GetExecutingAssembly().GetName().Version.CompareTo(version) < 0)
                {
                    Notification.Init(false);
                    Notification.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Version check failed");
            }
        }

        private void Notification_Update(object sender, EventArgs e)
        {
            AutoUpdater.DownloadPath = Environment.CurrentDirectory;
            AutoUpdater.Start($"https://{ServiceCollectionExtensions.IP}/udcap/get_autoupdater_xml");
            Notification.Visibility = Visibility.Collapsed;
        }

        private void Notification_Close(object sender, EventArgs e)
        {
            Notification.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the hand view inside this window and saves HandView = "True". If the viewer
        /// cannot be started the view is closed again.
        /// </summary>
        public void HandViewShow()
        {
            SaveHandView(true);
            OSCManager.UnityWin = "Min";
            HandViewArea.Visibility = Visibility.Visible;
            try
            {
                _appContainer.ResetHost(handHost);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Hand viewer could not be started");
                CloseHandView();
            }
        }

        /// <summary>
        /// Hides the hand view here and saves HandView = "False".
        /// </summary>
        public void CloseHandView()
        {
            SaveHandView(false);
            HandViewArea.Visibility = Visibility.Collapsed;
        }

        private static void SaveHandView(bool show)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings["HandView"].Value = show.ToString();
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// Stops the timer, the viewer feed and the receivers, then ends the program (the other
        /// windows only hide when closed).
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _timer.Stop();
            _gloveShowLink.Dispose();
            _deviceManager.CloseDevice();
            base.OnClosed(e);
            Application.Current.Shutdown();
        }
    }
}
