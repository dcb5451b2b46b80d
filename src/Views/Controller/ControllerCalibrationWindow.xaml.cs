/*
 * Hosts the joystick calibration pages and forwards their steps to CalibrationManager: center
 * capture, then starting and stopping range recording. Preview handlers let the user drag the
 * window by its top band and press Space to run the current page's Calibration. Closing only hides
 * the window, so the instance and its manager stay alive for the next run.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using VelbeDor.Services;

namespace VelbeDor.Views.Controller
{
    /// <summary>
    /// ControllerCalibrationWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ControllerCalibrationWindow : NavigationWindow
    {
        private Point _pressedPosition;

        private bool _isDragMoved;

        private CalibrationManager _CalibrationManager;

        public ControllerCalibrationWindow(CalibrationManager calibrationManager)
        {
            InitializeComponent();
            _CalibrationManager = calibrationManager;
        }

        private void NavigationWindow_PreviewMouseLeftDown(object sender, MouseButtonEventArgs e)
        {
            _pressedPosition = e.GetPosition(this);
            // DragMove's own loop takes the release that ends a drag, so the flag is cleared here.
            _isDragMoved = false;
        }

        private void NavigationWindow_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // DragMove requires the left button to be down. The press must also lie within the top
            // 60 units, so clicks lower on a page never start a drag, and a press without movement
            // is left alone.
            if (Mouse.LeftButton == MouseButtonState.Pressed
                && _pressedPosition != e.GetPosition(this)
                && _pressedPosition.Y <= 60.0)
            {
                _isDragMoved = true;
                this.DragMove();
            }
        }
        private void NavigationWindow_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isDragMoved)
            {
                _isDragMoved = false;
                // The release that ends a drag is swallowed so a button under the pointer does not
                // get clicked.
                e.Handled = true;
            }
        }

        public void JoyCalibCenter()
        {
            _CalibrationManager.CalibrationCenterData();
        }

        public void JoyCalibRange(bool start)
        {
            if (start) _CalibrationManager.StartCalibrationRangeData();
            else _CalibrationManager.StopCalibrationRangeData();
        }

        private void NavigationWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                // Pages other than the center and range pages, such as the finish page, ignore
                // Space.
                FrameworkElement pageContent = (FrameworkElement)base.Content;
                if (pageContent is Calib_CenterPoint pageCenter)
                {
                    pageCenter.Calibration();
                }
                else if (pageContent is Calib_Area pageArea)
                {
                    pageArea.Calibration();
                }
            }
        }


        protected override void OnClosing(CancelEventArgs e)
        {
            Hide();
            e.Cancel = true;
        }
    }
}
