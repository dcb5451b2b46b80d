/*
 * Drives one calibration step from a 16 ms thread-pool timer. Each tick first advances a standby
 * countdown that fills the ring and shows the seconds left. Once standby reaches 1, the tick fills
 * the ring again with progress while the user is told to keep still. All drawing is queued to the
 * UI thread through the dispatcher. When progress reaches 1, the page navigates to Calib_Step3,
 * plays that step's prompt, stops the timer and records status 2 on the manager taken from the
 * hosting CalibrationWindow.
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
    /// Interaction logic for Calib_Step2.xaml
    /// </summary>
    public partial class Calib_Step2 : Page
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
        public Calib_Step2()
        {
            InitializeComponent();
            standby = 0;
            progress = 0;
            // Starts ticking at once, before the page is loaded, on a thread-pool thread. Ticks
            // return early until the page has a parent.
            timer = new Timer(StartProgressCountDown, null, 0, 16);
            this.Loaded += Page_Loaded;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Fetched on Loaded because the navigation service is only found once the page sits in
            // a navigation host. The finishing tick needs it.
            this.navService = NavigationService.GetNavigationService(this);
        }
        private void StartProgressCountDown(object state)
        {
            if (base.Parent != null) 
            {
                // The manager is copied once from the hosting window and reused on every later
                // tick.
                if (_CalibrationManager == null)
                {
                    var parent = (CalibrationWindow)base.Parent;
                    _CalibrationManager = parent._CalibrationManager;
                }
            } else { return; }

            // About 120 ticks (1 / 0.00835 ≈ 119.8), roughly 2 s, pass before standby reaches 1.
            standby += 0.00835;
            if (standby < 1)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                {
                    // (int)(3 - standby * 2) shows 2 while standby is at most 0.5 and 1 after
                    // that. For example, standby 0.7 gives 1.6, which is shown as 1.
                    this.BottomMsg.Text = FindResource("Calib_StandBy1").ToString() + ((int)(3 - standby * 2)).ToString() + FindResource("Calib_StandBy2");
                    this.CircleProgressBar.CurrentValue = standby;
                }));
                return;
            }
            // Takes 61 ticks, about 1 s, because 60 × 0.01665 = 0.999 is still short of 1.
            progress += 0.01665;
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                this.BottomMsg.Text = FindResource("Calib_Keep").ToString();
                this.CircleProgressBar.CurrentValue = progress;
                if (progress >= 1 && !finished)
                {
                    finished = true;
                    navService.Navigate(new Uri("/Views/Calibration/Calib_Step3.xaml", UriKind.Relative));
                    System.Media.SoundPlayer player = new System.Media.SoundPlayer();
                    // Index "0", "1" and "2" select the _zh, _en and _jp recordings; any other
                    // value leaves SoundLocation unset.
                    switch (Setting.OSCManager.LanguageIndex)
                    {
                        case "0":
                            player.SoundLocation = AppDomain.CurrentDomain.BaseDirectory + "/Icons/Media/Calib_Step3_zh.wav";//音源数据文件路径
                            break;
                        case "1":
                            player.SoundLocation = AppDomain.CurrentDomain.BaseDirectory + "/Icons/Media/Calib_Step3_en.wav";//音源数据文件路径
                            break;
                        case "2":
                            player.SoundLocation = AppDomain.CurrentDomain.BaseDirectory + "/Icons/Media/Calib_Step3_jp.wav";//音源数据文件路径
                            break;
                    }
                    player.LoadAsync();
                    player.Play();
                }
            }));
            // Also checked on the timer thread, so the timer stops and status 2 is recorded
            // without waiting for the queued UI work.
            if (progress >= 1)
            {
                timer.Dispose();
                _CalibrationManager.SetCalibrationStatus(2);
            }
        }
        /// <summary>
        /// Wired to the MouseDown of the X text in the page markup.
        /// </summary>
        private void Exit(object sender, RoutedEventArgs e)
        {
            timer.Dispose();
            var mainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;
            mainWindow.isCalibrating = false;
            // A finished calibration (status 3) is kept; any other last status becomes -1.
            if (_CalibrationManager.GetLastCalibrationStatus() == 3)
            {
                _CalibrationManager.SetCalibrationStatus(3);
            } else
            {
                _CalibrationManager.SetCalibrationStatus(-1);
            }
            var window = ((Window)this.Parent);
            window.Hide();
        }
    }
}
