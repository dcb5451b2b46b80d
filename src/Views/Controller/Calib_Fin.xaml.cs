/*
 * Last calibration page: the X text and Finish both close the hosting window, and the window turns
 * that into a hide so the same instance can be shown again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace VelbeDor.Views.Controller
{
    /// <summary>
    /// Interaction logic for Calib_Fin.xaml
    /// </summary>
    public partial class Calib_Fin : Page
    {
        public Calib_Fin()
        {
            InitializeComponent();
        }

        private void Exit(object sender, RoutedEventArgs e)
        {
            NavigationWindow window = (NavigationWindow)Parent;
            window.Close();
        }

        private void Calib_Restart(object sender, RoutedEventArgs e)
        {
            base.NavigationService.Navigate(new Uri("/Views/Controller/Calib_CenterPoint.xaml", UriKind.Relative));
        }

        private void Calib_Finish(object sender, RoutedEventArgs e)
        {
            // As in Exit, Parent is assumed to be the hosting NavigationWindow.
            NavigationWindow window = (NavigationWindow)Parent;
            window.Close();
        }

    }
}
