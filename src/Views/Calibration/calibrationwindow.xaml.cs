/*
 * The window that hosts the calibration pages and holds the single CalibrationManager that Step 1
 * reads through its Parent. Show can skip the main page and go straight to Step 1. AutoCalibrate
 * and the Space key reuse the main page's button handler, but only while that page is showing.
 * Closing only hides the window, so the same instance can be shown again. Pressing in the top 60
 * pixels and then moving drags the window.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using VelbeDor.Services;

namespace VelbeDor.Calibration
{
    /// <summary>
    /// CalibrationWindow.xaml 的交互逻辑
    /// </summary>
    public partial class CalibrationWindow : NavigationWindow
    {
        private Point _pressedPosition;
        private bool _isDragMoved = false;
        /// <summary>
        /// Public so Calib_Step1 can take the manager from its hosting window on its first hosted
        /// tick.
        /// </summary>
        public readonly CalibrationManager _CalibrationManager;

        public CalibrationWindow(CalibrationManager calibrationManager)
        {
            _CalibrationManager = calibrationManager;
            InitializeComponent();
        }

        public async void Show(bool is_auto=false)
        {
            base.Show();
            if (is_auto)
            {
                SoundPlayerHelper.PlayCalibrationSoundAsync("Calib_Step1");
                // Because Show is async void, awaiting here returns control to its caller at once.
                // The navigation follows 100 ms later on the UI thread.
                await Task.Delay(100);
                Navigate(new Uri("/Views/Calibration/Calib_Step1.xaml", UriKind.Relative));
                // Subscribed only after Navigate is called. The handler just removes itself on the
                // next Navigated event.
                this.Navigated += CalibrationWindow_Navigated;
            }
        }

        private void CalibrationWindow_Navigated(object sender, NavigationEventArgs e)
        {
            this.Navigated -= CalibrationWindow_Navigated;
        }

        /// <summary>
        /// 启动校准
        /// </summary>
        public void AutoCalibrate()
        {
            if (Content is Calib_MainPage calib_MainPage)
            {
                calib_MainPage.ButtonCalibration_Click(new object(), new RoutedEventArgs());
                return;
            }
        }

        /// <summary>
        /// 鼠标左键按下
        /// </summary>
        private void NavigationWindow_PreviewMouseLeftDown(object sender, MouseButtonEventArgs e)
        {
            _pressedPosition = e.GetPosition(this);
            // DragMove's own loop takes the release that ends a drag, so the flag is cleared here.
            _isDragMoved = false;
        }

        /// <summary>
        /// 鼠标移动
        /// </summary>
        private void NavigationWindow_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Dragging starts only when three things hold: the left button is down, the pointer
            // has moved from the press point, and that press was within 60 pixels of the window's
            // top edge.
            if (Mouse.LeftButton == MouseButtonState.Pressed && _pressedPosition != e.GetPosition(this) && _pressedPosition.Y <= 60)
            {
                _isDragMoved = true;
                this.DragMove();
            }
        }

        /// <summary>
        /// 鼠标左键弹起
        /// </summary>
        private void NavigationWindow_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Swallows a release that ends a drag and still arrives here, so it does not reach the
            // control under the pointer.
            if (_isDragMoved)
            {
                _isDragMoved = false;
                e.Handled = true;
            }
        }

        /// <summary>
        /// 窗口隐藏不关闭
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling the close keeps the window and its manager alive. The pages end the flow
            // by calling Hide instead.
            this.Hide();
            e.Cancel = true;
        }

        private void NavigationWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Space)
            {
                if (Content is Calib_MainPage calib_MainPage)
                {
                    calib_MainPage.ButtonCalibration_Click(new object(), new RoutedEventArgs());
                    return;
                }
            }
        }
    }
}
