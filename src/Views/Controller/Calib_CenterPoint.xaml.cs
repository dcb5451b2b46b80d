/*
 * First calibration page: Next, or Space through the parent window, records the joystick center,
 * navigates to the range page and then starts range recording.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace VelbeDor.Views.Controller
{
    /// <summary>
    /// Calib_CenterPoint.xaml 的交互逻辑
    /// </summary>
    public partial class Calib_CenterPoint : Page
    {
        public Calib_CenterPoint()
        {
            InitializeComponent();
        }
        private void Exit(object sender, RoutedEventArgs e)
        {
            NavigationWindow window = (NavigationWindow)Parent;
            window.Close();
        }

        private void ButtonCalibration(object sender, RoutedEventArgs e)
        {
            Calibration();
        }

        public void Calibration()
        {
            ControllerCalibrationWindow window = (ControllerCalibrationWindow)this.Parent;
            window.JoyCalibCenter();
            base.NavigationService.Navigate(new Uri("/Views/Controller/Calib_Area.xaml", UriKind.Relative));
            // Range recording starts only after the center call returns, so the two steps never
            // overlap. Calib_Area stops the recording.
            window.JoyCalibRange(true);
        }


    }
}
