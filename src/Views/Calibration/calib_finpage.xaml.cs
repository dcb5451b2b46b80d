/*
 * The final calibration page. Its constructor plays a completion clip in the chosen language. The
 * user can then restart from the main calibration page or finish. Finishing and exiting both set
 * OSCManager.SendOffset to true and hide the hosting NavigationWindow instead of closing it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace VelbeDor.Calibration
{
    /// <summary>
    /// Calib_FinPage.xaml 的交互逻辑
    /// </summary>
    public partial class Calib_FinPage : Page
    {
        /// <summary>
        /// Kept in a field so the player stays referenced for the page's lifetime while the clip
        /// plays.
        /// </summary>
        private System.Windows.Media.MediaPlayer _mediaPlayer;
        public Calib_FinPage()
        {
            InitializeComponent();
            _mediaPlayer = new System.Windows.Media.MediaPlayer();
            // LanguageIndex is a string: "0", "1" and "2" select the zh, en and jp clips. Any
            // other value leaves the player without a source when Play is called.
            switch (Setting.OSCManager.LanguageIndex)
            {
                case "0":
                    _mediaPlayer.Open(new Uri("pack://application:,,,/Media/Calib_Fin_zh.mp3"));
                    break;
                case "1":
                    _mediaPlayer.Open(new Uri("pack://application:,,,/Media/Calib_Fin_en.mp3"));
                    break;
                case "2":
                    _mediaPlayer.Open(new Uri("pack://application:,,,/Media/Calib_Fin_jp.mp3"));
                    break;
            }
            _mediaPlayer.Play();
        }

        private void Calib_Restart(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("/Views/Calibration/Calib_MainPage.xaml", UriKind.Relative));
        }

        private void Calib_Finish(object sender, RoutedEventArgs e)
        {
            Setting.OSCManager.SendOffset = true;
            ((NavigationWindow)this.Parent).Hide();
        }

        private void Exit(object sender, RoutedEventArgs e)
        {
            Setting.OSCManager.SendOffset = true;
            ((NavigationWindow)this.Parent).Hide();
        }
    }
}
