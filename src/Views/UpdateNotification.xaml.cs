/*
 * Update prompt control that shows either a software-update message or a firmware-version message.
 * Its update button raises OnUpdate1 or OnUpdate2 depending on that mode. Each loaded instance
 * listens to the static LanguageChanged event and re-reads its texts from the current resources
 * when NotifyLanguageChanged fires it. Init sets the mode and fills the texts the first time.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using VelbeDor.Extensions;
using VelbeDor.Setting;
using MessageBox = System.Windows.MessageBox;

namespace VelbeDor.Views
{
    /// <summary>
    /// UpdateNotification.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateNotification : UserControl
    {
        //是否时固件(默认不是)
        public bool _isFirmware = false;
        //关闭按钮
        public event EventHandler OnClose;
        //自动更新事件1
        public event EventHandler OnUpdate1;
        //自动更新事件2
        public event EventHandler OnUpdate2;


        // 语言更新通知事件
        public static event EventHandler LanguageChanged;
        /// <summary>
        /// The static event is cleared when the dispatcher shuts down, which drops every remaining
        /// subscriber. This is wired only if an Application exists when the type is first used.
        /// </summary>
        static UpdateNotification()
        {
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.ShutdownStarted += (s, e) =>
                {
                    LanguageChanged = null;
                };
            }
        }
        /// <summary>
        /// Subscribing on Loaded and unsubscribing on Unloaded limits refreshes to controls in the
        /// visual tree, and it stops the static event from holding unloaded controls.
        /// </summary>
        public UpdateNotification()
        {
            InitializeComponent();
            Loaded += (s, e) =>
            {
                LanguageChanged += OnLanguageChanged;
            };
            Unloaded += (s, e) =>
            {
                LanguageChanged -= OnLanguageChanged;
            };
        }

        // 静态方法：供外部调用，触发语言变更事件
        public static void NotifyLanguageChanged()
        {
            // 确保 UI 操作在 UI 线程执行（静态方法中可能从其他线程调用）
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Fired with a null sender. Every subscriber simply rebuilds its texts.
                LanguageChanged?.Invoke(null, EventArgs.Empty);
            });
        }
        private void OnLanguageChanged(object sender, EventArgs e)
        {
            UpdateUITexts();
        }
        /// <summary>
        /// A missing resource key makes FindResource throw. The exception is swallowed, so any text
        /// not yet set keeps its previous value.
        /// </summary>
        private void UpdateUITexts()
        {
            try
            {
                // 使用新资源键更新
                if (_isFirmware)
                {
                    Text_Tips.Text = (string)FindResource("UpdateNotification_MinFirmwareVersion");
                }
                else
                {
                    Text_Tips.Text = (string)FindResource("UpdateNotification_NewSoftwareVersion");
                }
                UpdateButton.Content = (string)FindResource("UpdateNotification_Update");
                CloseButton.Content = (string)FindResource("UpdateNotification_Close");
            }
            catch (Exception)
            {

            }
        }
        public void Init(bool isFirmware = false)
        {
            _isFirmware = isFirmware;
            UpdateUITexts();
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // Firmware mode raises OnUpdate2, and software mode raises OnUpdate1.
            if (_isFirmware)
            {
                OnUpdate2?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                OnUpdate1?.Invoke(this, EventArgs.Empty);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            OnClose?.Invoke(this, EventArgs.Empty);
        }
    }
}
