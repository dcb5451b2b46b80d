/*
 * Runs the pairing dialog for one hand's device. Init subscribes to the device's pairing-result
 * event, sets a left or right title and enters the pairing state, and ShowWithMask disables the
 * owner and centres over it. While pairing, a language-specific panel with a cycling icon is
 * shown; the result event, handled on the UI thread, switches to a success or failure panel, and
 * on failure tells the device to leave pairing mode. Exit and Cancel cancel an active pairing
 * before Hide, which unsubscribes, re-enables the owner and stops the animation. A close is turned
 * into Hide so the window can be reused.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using VelbeDor.Models;
using VelbeDor.Setting;

namespace VelbeDor.Views.Setting
{
    /// <summary>
    /// ChannelSettingWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ChannelSettingWindow : Window
    {
        private System.IO.Ports.SerialPort _SerialPort;
        private DeviceModel _DeviceModel;
        private Timer _PairingTimer;
        /// <summary>
        /// True from StartPairing until a result arrives or CancelPairing runs; it decides whether
        /// CancelPairing sends the exit-pairing command.
        /// </summary>
        public bool _isPairing = false; // 标记是否正在配对中
        private DispatcherTimer _animationTimer;
        private int _currentImageIndex = 0;
        private Window _ownerWindow;    // 保存Owner引用

        private readonly string[] _imagePaths = new string[]
        {
            "/Icons/renewal-img01-30x30@1x.png",
            "/Icons/renewal-img02-30x30@1x.png",
            "/Icons/renewal-img03-30x30@1x.png"

        };
        public ChannelSettingWindow()
        {
            InitializeComponent();

            this.Topmost = true;
        }
        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }
        /// <summary>
        /// Call before ShowWithMask; the event subscription added here is removed only in Hide.
        /// </summary>
        public void Init(DeviceModel device_model, short channel)
        {
            this._DeviceModel = device_model;

            this._SerialPort = null;
            this._DeviceModel.OnPairingResult += OnDevicePairingResult;

            // Any hand type other than Left gets the right-hand title.
            if (_DeviceModel.HandType == HandType.Left)
                Text_Title.Text = $"{FindResource("ChannelSettingWindow_LeftTitle")}";
            else
                Text_Title.Text = $"{FindResource("ChannelSettingWindow_RightTitle")}";

            StartPairing();
        }
        public void ShowWithMask(Window owner)
        {
            _ownerWindow = owner;
            this.Owner = owner;

            if (owner != null)
            owner.IsEnabled = false;

            // 设置窗口位置到父窗口中心
            if (owner != null)
            {
                this.Left = owner.Left + (owner.Width - this.Width) / 2;
                this.Top = owner.Top + (owner.Height - this.Height) / 2;
            }
            this.Show();
        }
        /// <summary>
        /// Has the same name as Window.Hide but is not an override, so its cleanup runs only when
        /// called through this type, as every path in this class does.
        /// </summary>
        public void Hide()
        {
            if (this._DeviceModel != null)
            {
                this._DeviceModel.OnPairingResult -= OnDevicePairingResult;
            }

            // 恢复父窗口可用性
            if (_ownerWindow != null)
                _ownerWindow.IsEnabled = true;

            // The next pairing starts a new animation.
            _animationTimer?.Stop();
            base.Hide();
        }


        /// <summary>
        /// 进入配对状态并启动动画
        /// </summary>
        private void StartPairing()
        {
            // 设置配对状态为开始
            this._isPairing = true;

            // Only "0", "1" and "2" are handled, mapping to the Chinese, English and Japanese
            // panels; any other value leaves the panels as they were.
            switch (OSCManager.LanguageIndex)
            {
                case "0":
                    Grid_Match_ZH.Visibility = Visibility.Visible;
                    Grid_Match_JP.Visibility = Visibility.Hidden;
                    Grid_Match_EN.Visibility = Visibility.Hidden;
                    break;
                case "1":
                    Grid_Match_ZH.Visibility = Visibility.Hidden;
                    Grid_Match_JP.Visibility = Visibility.Hidden;
                    Grid_Match_EN.Visibility = Visibility.Visible;
                    break;
                case "2":
                    Grid_Match_ZH.Visibility = Visibility.Hidden;
                    Grid_Match_JP.Visibility = Visibility.Visible;
                    Grid_Match_EN.Visibility = Visibility.Hidden;
                    break;
            }


            Grid_MatchFailed.Visibility = Visibility.Hidden;
            Grid_MatchSucceed.Visibility = Visibility.Hidden;

            // Creates a new timer on every call; Hide and CancelPairing stop the previous one.
            SetupImageAnimation();
        }

        /// <summary>
        /// 停止配对模式并显示配对结果
        /// </summary>
        private void StopPairing(bool isSuccess)
        {
            // 停止配对过程
            this._isPairing = false;

            // On success no command is sent to the device; only the panels change.
            if (isSuccess)
            {
                Grid_Match_ZH.Visibility = Visibility.Hidden;
                Grid_Match_JP.Visibility = Visibility.Hidden;
                Grid_Match_EN.Visibility = Visibility.Hidden;
                Grid_MatchFailed.Visibility = Visibility.Hidden;
                Grid_MatchSucceed.Visibility = Visibility.Visible;
            }
            else
            {
                // Failure tells the device to leave pairing mode and then stops general reception;
                // this runs on the UI thread through the result handler, so the 20 ms sleep
                // briefly blocks the UI.
                _DeviceModel.Pc2Mcu_ExitPairingMode(); // 发送退出配对指令
                System.Threading.Thread.Sleep(20); // 等待指令发送完毕
                _DeviceModel.Pc2Mcu_StopReceive(Pc2McuProto.HumanAddress.General);

                Grid_Match_ZH.Visibility = Visibility.Hidden;
                Grid_Match_JP.Visibility = Visibility.Hidden;
                Grid_Match_EN.Visibility = Visibility.Hidden;
                Grid_MatchFailed.Visibility = Visibility.Visible;
                Grid_MatchSucceed.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// 处理退出按钮点击事件
        /// </summary>
        private void Exit_Btn(object sender, MouseButtonEventArgs e)
        {
            // Cancelling first sends the exit command only if no result has arrived yet, because a
            // result clears _isPairing.
            CancelPairing();
            this.Hide();
        }
        private void CancelPairing()
        {
            // 如果正在配对，退出配对模式并停止动画
            if (_isPairing && _DeviceModel != null)
            {
                // Unlike the failure path in StopPairing, no stop-receive command follows here.
                _DeviceModel.Pc2Mcu_ExitPairingMode();

                if (_animationTimer != null)
                {
                    _animationTimer.Stop();
                    // Nulling the timer lets a later call skip the stop, and clearing _isPairing
                    // keeps the exit command from being sent twice.
                    _animationTimer = null;
                }

                _isPairing = false;
            }
        }

        private void Minimize_Btn(object sender, MouseButtonEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Cancel按钮点击事件处理
        /// 取消配对过程并关闭窗口
        /// </summary>
        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // 取消配对
            CancelPairing();

            // 关闭窗口
            this.Hide();
        }

        /// <summary>
        /// Completed按钮点击事件处理
        /// 关闭窗口
        /// </summary>
        private void OnUpdated(object sender, RoutedEventArgs e)
        {
            // 关闭窗口
            this.Hide();
        }

        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects any typed text that is not all digits: "7" passes, while "a" or "-" is
            // blocked.
            e.Handled = !IsTextAllowed(e.Text); // 过滤非数字输入
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space is blocked here by its key rather than through the text filter.
            if (e.Key == Key.Space) // 禁止按下空格
            {
                e.Handled = true;
            }
        }

        private static bool IsTextAllowed(string text) // 只允许数字
        {
            // The + needs at least one character, so an empty string is rejected too.
            return System.Text.RegularExpressions.Regex.IsMatch(text, "^[0-9]+$");
        }

        private void TextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // A pasted string must be all digits; data with no string form is rejected outright.
            if (e.DataObject.GetDataPresent(typeof(string))) // 检查粘贴的内容是否符合规则
            {
                string pasteText = (string)e.DataObject.GetData(typeof(string));
                if (!IsTextAllowed(pasteText))
                {
                    e.CancelCommand(); // 禁止粘贴非数字内容
                }
            }
            else
            {
                e.CancelCommand(); // 禁止粘贴非文本内容
            }
        }

        private void Click_Help(object sender, RoutedEventArgs e)
        {
            string url = (string)FindResource("QA_Help_Url");

            // UseShellExecute lets the operating system open the URL with its default handler
            // instead of treating it as an executable path.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            };

            System.Diagnostics.Process.Start(psi);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            this.Hide();
            // Cancelling the close keeps this instance alive for the next Init and ShowWithMask.
            e.Cancel = true;
        }

        private void SetupImageAnimation()
        {
            this._animationTimer = new DispatcherTimer();
            this._animationTimer.Tick += (sender, e) =>
            {
                // Advances one index per second across three icons, from 0 to 1 to 2 and back to
                // 0, and applies the same image to all three language panels so whichever one is
                // visible animates.
                this._currentImageIndex = (this._currentImageIndex + 1) % this._imagePaths.Length;
                this.Image_Updating.Source = new BitmapImage(new Uri(this._imagePaths[this._currentImageIndex], UriKind.Relative));
                this.Image_Updating_JP.Source = new BitmapImage(new Uri(this._imagePaths[this._currentImageIndex], UriKind.Relative));
                this.Image_Updating_EN.Source = new BitmapImage(new Uri(this._imagePaths[this._currentImageIndex], UriKind.Relative));
            };
            this._animationTimer.Interval = TimeSpan.FromMilliseconds(1000);
            this._animationTimer.Start();
        }

        private void OnDevicePairingResult(object sender, DeviceModel.PairingResultEventArgs e)
        {
            // 使用Dispatcher确保UI更新在主线程执行
            this.Dispatcher.Invoke(() =>
            {
                // The body runs through Dispatcher.Invoke, so the panel changes happen on the
                // window's thread whichever thread raised the event. Success is applied only while
                // a device is set; failure always goes to StopPairing, which sends commands
                // through _DeviceModel.
                if (e.IsSuccess) // 配对成功
                {
                    if (this._DeviceModel != null)
                    {
                        this.StopPairing(true);
                    }
                }
                else
                {
                    this.StopPairing(false);
                }
            });
        }
    }
}
