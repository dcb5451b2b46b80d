/*
 * Displays a notice over an owner window while a device channel changes, then dismisses itself
 * after three seconds. ShowWithMask stores the owner and device, disables the owner, centres over
 * it and starts the auto-close timer. Hide reverses this by re-enabling the owner and clearing the
 * device's isLock flag. A user close is turned into Hide so the instance is reused, and a separate
 * one-second timer cycles three icons while the window exists.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using VelbeDor.Models;

namespace VelbeDor.Views.Setting
{
    /// <summary>
    /// ChannelChangeWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ChannelChangeWindow : Window
    {
        private Window _ownerWindow;
        private DeviceModel _deviceModel;    // 保存设备模型的引用
        private DispatcherTimer _autoCloseTimer;    // 定时器，用于3秒后自动关闭窗口
        private DispatcherTimer _animationTimer;
        private int _currentImageIndex = 0;
        private readonly string[] _imagePaths = new string[]
        {
            "/Icons/renewal-img01-30x30@1x.png",
            "/Icons/renewal-img02-30x30@1x.png",
            "/Icons/renewal-img03-30x30@1x.png"

        };
        public ChannelChangeWindow()
        {
            InitializeComponent();
            this.Topmost = true;

            _autoCloseTimer = new DispatcherTimer();
            _autoCloseTimer.Interval = TimeSpan.FromSeconds(3);
            _autoCloseTimer.Tick += AutoCloseTimer_Tick;
            SetupImageAnimation();
        }
        private void AutoCloseTimer_Tick(object sender, EventArgs e)
        {
            _autoCloseTimer.Stop();
            Hide(); // 3秒后自动关闭窗口
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        public void ShowWithMask(Window owner, DeviceModel deviceModel)
        {
            _ownerWindow = owner;
            _deviceModel = deviceModel;
            // Setting Owner ties this topmost dialog to the owner, and disabling the owner blocks
            // input to it until Hide runs.
            this.Owner = owner;

            if (owner != null)
                owner.IsEnabled = false;

            // 设置窗口位置到父窗口中心
            if (owner != null)
            {
                // Centres on the owner: an owner Left of 100, an owner Width of 800 and this Width
                // of 400 give Left 100 + (800 - 400) / 2 = 300.
                this.Left = owner.Left + (owner.Width - this.Width) / 2;
                this.Top = owner.Top + (owner.Height - this.Height) / 2;
            }

            this.Show();

            _autoCloseTimer.Start();
        }
        /// <summary>
        /// Has the same name as Window.Hide but is not an override, so this cleanup runs only when
        /// called through this type, as OnClosing and the timer do. It expects ShowWithMask to have
        /// set the device first.
        /// </summary>
        public void Hide()
        {
            _autoCloseTimer.Stop();

            // 恢复父窗口可用性
            if (_ownerWindow != null)
                _ownerWindow.IsEnabled = true;

            base.Hide();
            _deviceModel.isLock = false;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            Hide();
            e.Cancel = true;
        }

        private void SetupImageAnimation()
        {
            _animationTimer = new DispatcherTimer();
            _animationTimer.Tick += (sender, e) =>
            {
                // The index cycles 0, 1, 2, 0, so the first tick shows the second icon.
                _currentImageIndex = (_currentImageIndex + 1) % _imagePaths.Length;
                Image_Updating.Source = new BitmapImage(new Uri(_imagePaths[_currentImageIndex], UriKind.Relative));
            };
            _animationTimer.Interval = TimeSpan.FromMilliseconds(1000);
            _animationTimer.Start();
        }
    }
}
