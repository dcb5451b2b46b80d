/*
 * Step 1 of calibration. A thread-pool timer ticking every 16 ms drives a two-phase circular
 * progress display: a standby phase shows a countdown, then a hold phase fills the bar. When the
 * hold completes, the page moves to Step 2 and plays its prompt. It also stops the timer and sets
 * status 1 on the CalibrationManager taken from the hosting CalibrationWindow. Every UI update
 * goes through the Dispatcher because the timer runs off the UI thread.
 */
using System;
using System.Media;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using VelbeDor.Services;

namespace VelbeDor.Calibration
{
    /// <summary>
    /// Calib_Step1.xaml 的交互逻辑
    /// </summary>
    public partial class Calib_Step1 : Page
    {

        private System.Threading.Timer timer;
        /// <summary>
        /// Static, so shared by every instance. The constructor resets both to zero each time a
        /// page is created.
        /// </summary>
        private static double standby;
        private static double progress;
        private CalibrationManager _CalibrationManager;
        private NavigationService navService;
        /// <summary>
        /// Set by the first queued UI callback that sees the hold complete; later ones skip the
        /// finish.
        /// </summary>
        private bool finished;

        public Calib_Step1()
        {
            InitializeComponent();
            standby = 0.0;
            progress = 0.0;
            timer = new Timer(StartProgressCountDown, null, 0, 16);
            this.Loaded += new RoutedEventHandler(Page_Loaded);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            navService = NavigationService.GetNavigationService(this);
        }

        private void StartProgressCountDown(Object state)
        {
            // Until the page is hosted in a CalibrationWindow, Parent is null and the tick does
            // nothing, so neither counter advances.
            if (this.Parent != null)
            {
                if (_CalibrationManager == null)
                {
                    CalibrationWindow calibrationWindow = (CalibrationWindow)this.Parent;
                    _CalibrationManager = calibrationWindow._CalibrationManager;
                }
            }
            else
            {
                return;
            }
            // Status 0 is reapplied on every tick while the timer runs, including the last one
            // just before status 1 is set.
            _CalibrationManager.SetCalibrationStatus(0);
            // At 0.00835 per tick, standby lasts about 120 ticks, roughly 1.9 s. The shown count
            // is (int)(3 - standby*2): standby 0.2 gives 2.6, shown as 2, and 0.9 gives 1.2, shown
            // as 1.
            standby += 0.00835;
            if(standby < 1)
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
                {
                    BottomMsg.Text = ((string)this.FindResource("Calib_StandBy1")).ToString() + ((int)(3-standby*2)).ToString() + ((string)this.FindResource("Calib_StandBy2"))?.ToString();
                    this.CircleProgressBar.CurrentValue = standby;
                }));
            }
            else
            {
                // At 0.01665 per tick, the hold phase needs 61 ticks to reach 1, roughly one
                // second at the 16 ms period.
                progress += 0.01665;
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
                {
                    BottomMsg.Text = ((string)this.FindResource("Calib_Keep")).ToString();
                    this.CircleProgressBar.CurrentValue = progress;
                    if (progress >= 1 && !finished)
                    {
                        finished = true;
                        navService.Navigate(
                            new Uri("/Views/Calibration/Calib_Step2.xaml", UriKind.Relative)
                            );
                        System.Media.SoundPlayer player = new System.Media.SoundPlayer();
                        switch (Setting.OSCManager.LanguageIndex)
                        {
                            case "0":
                                player.SoundLocation = AppDomain.CurrentDomain.BaseDirectory + @"/Icons/Media/Calib_Step2_zh.wav";
                                break;
                            case "1":
                                player.SoundLocation = AppDomain.CurrentDomain.BaseDirectory + @"/Icons/Media/Calib_Step2_en.wav";
                                break;
                            case "2":
                                player.SoundLocation = AppDomain.CurrentDomain.BaseDirectory + @"/Icons/Media/Calib_Step2_jp.wav";
                                break;

                        }
                        player.LoadAsync();
                        player.Play();
                    }
                }));
                // Checked on the timer thread separately from the queued UI callback, so the timer
                // is disposed and status 1 is set as soon as progress reaches 1.
                if (progress >= 1)
                {
                    timer.Dispose();
                    _CalibrationManager.SetCalibrationStatus(1);
                }
            }
        }

        private void Exit(object sender, RoutedEventArgs e)
        {
            timer.Dispose();
            ((MainWindow)System.Windows.Application.Current.MainWindow).isCalibrating = false;
            NavigationWindow parentWindow = (NavigationWindow)this.Parent;
            // If the last status reported was 3, it is kept. Any other status is replaced with -1
            // when the user exits.
            if(_CalibrationManager.GetLastCalibrationStatus() == 3)
                _CalibrationManager.SetCalibrationStatus(3);
            else
            _CalibrationManager.SetCalibrationStatus(-1);
            parentWindow.Hide();
        }
    }
}
