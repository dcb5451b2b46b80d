/*
 * Runs the last calibration step with the same timer-driven countdown and fill as Calib_Step2.
 * Standby counts down and fills the ring, then progress fills it while the user is told to keep
 * still. On completion, the UI callback stops the timer and records status 3. It also plays the
 * finish prompt, clears isCalibrating on the main window, sets SendOffset on the OSC manager and
 * hides the calibration window instead of navigating on. Exit stops the timer, clears isCalibrating,
 * sets status -1, which drops this run's poses and keeps an earlier completed calibration, and
 * hides the window.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace VelbeDor.Calibration
{
    /// <summary>
    /// Interaction logic for Calib_Step3.xaml
    /// </summary>
    public partial class Calib_Step3 : Page
    {
        private Timer timer;
        /// <summary>
        /// Static, so every instance of this page shares them; the constructor sets both back to
        /// zero.
        /// </summary>
        private static double standby;
        private static double progress;
        private Services.CalibrationManager _CalibrationManager;
        private NavigationService navService;
        /// <summary>
        /// Set by the first queued UI callback that sees progress at 1; later ones skip the finish.
        /// </summary>
        private bool finished;
        public Calib_Step3()
        {
            InitializeComponent();
            standby = 0;
            progress = 0;
            // Ticks every 16 ms on a thread-pool thread from construction; ticks do nothing until
            // the page has a parent.
            timer = new Timer(StartProgressCountDown, null, 0, 16);
            this.Loaded += Page_Loaded;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            this.navService = NavigationService.GetNavigationService(this);
        }

        private void StartProgressCountDown(object state)
        {
            if (base.Parent != null)
            {
                if (_CalibrationManager == null)
                {
                    var parent = (CalibrationWindow)base.Parent;
                    _CalibrationManager = parent._CalibrationManager;
                }
            }
            else { return; }
            // About 120 ticks, roughly 2 s, pass before the countdown ends (1 / 0.00835 ≈ 119.8).
            standby += 0.00835;
            if (standby < 1)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                {
                    // The countdown digit is 2 while standby is at most 0.5 and 1 after that; for
                    // example, standby 0.3 gives (int)2.4 = 2.
                    this.BottomMsg.Text = FindResource("Calib_StandBy1").ToString() + ((int)(3 - standby * 2)).ToString() + FindResource("Calib_StandBy2");
                    this.CircleProgressBar.CurrentValue = standby;
                }));
                return;
            }
            // After 60 ticks progress is 0.999, so it first reaches 1 on tick 61.
            progress += 0.01665;
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                this.BottomMsg.Text = FindResource("Calib_Keep").ToString();
                this.CircleProgressBar.CurrentValue = progress;
                // This callback reads the shared progress when it runs on the UI thread, not the
                // value it had when the callback was queued, so only the first to see 1 finishes.
                if (progress >= 1 && !finished)
                {
                    finished = true;
                    timer.Dispose();
                    _CalibrationManager.SetCalibrationStatus(3);
                    System.Media.SoundPlayer player = new System.Media.SoundPlayer();
                    // Index "0", "1" and "2" select the _zh, _en and _jp finish recordings.
                    switch (Setting.OSCManager.LanguageIndex)
                    {
                        case "0":
                            player.SoundLocation = AppDomain.CurrentDomain.BaseDirectory + "/Icons/Media/Calib_Fin_zh.wav";//音源数据文件路径
                            break;
                        case "1":
                            player.SoundLocation = AppDomain.CurrentDomain.BaseDirectory + "/Icons/Media/Calib_Fin_en.wav";//音源数据文件路径
                            break;
                        case "2":
                            player.SoundLocation = AppDomain.CurrentDomain.BaseDirectory + "/Icons/Media/Calib_Fin_jp.wav";//音源数据文件路径
                            break;
                    }
                    player.LoadAsync();
                    player.Play();

                    var mainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;
                    mainWindow.isCalibrating = false;
                    // Set only here, after a completed calibration.
                    Setting.OSCManager.SendOffset= true;
                    var window = ((Window)this.Parent);
                    window.Hide();
                }
            }));
            // The timer thread also stops the timer and records status 3, so the status is set
            // even before the queued UI callback runs.
            if (progress >= 1)
            {
                timer.Dispose();
                _CalibrationManager.SetCalibrationStatus(3);
            }
        }

        private void Exit(object sender, RoutedEventArgs e)
        {
            timer.Dispose();
            var mainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;
            mainWindow.isCalibrating = false;
            // -1 drops this run's poses and keeps an earlier completed calibration; status 3 here
            // would commit the poses of the cancelled run, all three being taken by now.
            _CalibrationManager.SetCalibrationStatus(-1);
            var window = ((Window)this.Parent);
            window.Hide();
        }
    }
}
