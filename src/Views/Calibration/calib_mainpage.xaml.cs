/*
 * The entry page of the calibration flow. Its button handler moves to Step 1 and plays that step's
 * spoken prompt, a WAV file from the application's Icons/Media folder chosen by LanguageIndex.
 * CalibrationWindow also calls this handler directly, for auto-calibration and for the Space key.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using VelbeDor.Services;
using VelbeDor.Setting;

namespace VelbeDor.Calibration
{
    /// <summary>
    /// Calib_MainPage.xaml 的交互逻辑
    /// </summary>
    public partial class Calib_MainPage : Page
    {

        /// <summary>
        /// Captured in Page_Loaded, so ButtonCalibration_Click depends on the page having loaded
        /// before it runs.
        /// </summary>
        private NavigationService navService;

        public Calib_MainPage()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(Page_Loaded);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            navService = NavigationService.GetNavigationService(this);
        }

        public void ButtonCalibration_Click(object sender, RoutedEventArgs e)
        {
            navService.Navigate(
                    new Uri("/Views/Calibration/Calib_Step1.xaml", UriKind.Relative)
                    );
            // Navigate returns before Step 1 is shown, so the prompt starts alongside the page
            // change. An unmatched LanguageIndex leaves SoundLocation unset.
            System.Media.SoundPlayer player = new System.Media.SoundPlayer();
            switch (Setting.OSCManager.LanguageIndex)
            {
                case "0":
                    player.SoundLocation = AppDomain.CurrentDomain.BaseDirectory + @"/Icons/Media/Calib_Step1_zh.wav";
                    break;
                case "1":
                    player.SoundLocation = AppDomain.CurrentDomain.BaseDirectory + @"/Icons/Media/Calib_Step1_en.wav";
                    break;
                case "2":
                    player.SoundLocation = AppDomain.CurrentDomain.BaseDirectory + @"/Icons/Media/Calib_Step1_jp.wav";
                    break;

            }
            player.LoadAsync();
            player.Play();
        }
        private void Exit(object sender, RoutedEventArgs e)
        {
            ((NavigationWindow)this.Parent).Hide();
        }
    }
}
