/*
 * Second calibration page: Next, or Space through the parent window, stops the range recording
 * that the center page started and moves on to the finish page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace VelbeDor.Views.Controller
{
    /// <summary>
    /// Interaction logic for Calib_Area.xaml
    /// </summary>
    public partial class Calib_Area : Page
    {
        public Calib_Area()
        {
            InitializeComponent();
        }

        public void Exit(object sender, RoutedEventArgs e)
        {
            // Closing passes through the window's OnClosing, which hides it instead.
            NavigationWindow window = (NavigationWindow)Parent;
            window.Close();
        }

        private void ButtonCalibration(object sender, RoutedEventArgs e)
        {
            Calibration();
        }


        public void Calibration()
        {
            // Parent must be the calibration window, or the cast throws.
            ControllerCalibrationWindow window = (ControllerCalibrationWindow)this.Parent;
            window.JoyCalibRange(false);
            base.NavigationService.Navigate(new Uri("/Views/Controller/Calib_Fin.xaml", UriKind.Relative));
        }


    }
}
