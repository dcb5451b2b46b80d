/*
 * Settings window that edits the OSC and VMC send targets, the interface language and the
 * controller priority, and checks for a newer version. The constructor loads saved OSC and VMC
 * values from OSCManager into the boxes, reads Controller_Priority from the app config and posts
 * the matching override to a local HTTP service. Ticking an OSC or VMC box validates its IP and
 * port and paints bad fields with the warning style. Only a passing check pushes the values to
 * OSCManager and starts sending. When a box loses focus while its checkbox is ticked, the check
 * runs again. The static InPage flag is set on activation and cleared on close, and the combo
 * handlers ignore changes that arrive while it is false.
 */
using AutoUpdaterDotNET;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VelbeDor.Extensions;
using VelbeDor.Views;
using VelbeDor.Views.Setting;
using static VelbeDor.Setting.OSCManager;

namespace VelbeDor.Setting
{
    /// <summary>
    /// SettingWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SettingWindow : Window
    {
        //UI资源控制
        private static Uri InputNormal = new Uri("/Views/Styles/InputTextNormal.xaml", UriKind.Relative);
        /// <summary>
        /// A box whose Resources.Source equals this Uri is marked invalid. InputCheck tests for it
        /// (Uri compares by value) to empty the box when it gets focus.
        /// </summary>
        private static Uri InputWarning = new Uri("/Views/Styles/InputTextWarning.xaml", UriKind.Relative);

        //检查控制器
        private static bool OSC_Checker = true;
        /// <summary>
        /// Holds the result of the last VMC_Checked run. VMC_Unchecked resets the styles only when
        /// this is true, so warnings set by a failed check survive the untick that the check itself
        /// causes.
        /// </summary>
        private static bool VMC_Checker = true;
        /// <summary>
        /// Static, so it is shared by every SettingWindow instance.
        /// </summary>
        private static bool InPage = false;
        /// <summary>
        /// A single static client serves every version request made by GetVersion.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();
        /// <summary>
        /// The box that last received keyboard focus through InputCheck. OnActivated makes it
        /// focusable again.
        /// </summary>
        private TextBox CurrentBox;
        //关于我们
        private AboutUs _aboutUs;
        private ILogger<SettingWindow> _logger;
        /// <summary>
        /// The order matches LanguageSelection indexes 0 to 2 and the LanguageIndex strings "0" to
        /// "2". ComboBox_SelectionChanged picks an entry by comparing its Source.OriginalString.
        /// </summary>
        private List<ResourceDictionary> DictionaryList = new List<ResourceDictionary>
        {
           new ResourceDictionary { Source = new Uri("/Languages/zh-CN.xaml", UriKind.Relative) },
           new ResourceDictionary { Source = new Uri("/Languages/en-US.xaml", UriKind.Relative) },
           new ResourceDictionary { Source = new Uri("/Languages/ja-JP.xaml", UriKind.Relative) },
        };

        //语言切换通知
        private HandSettingWindow _HandSettingWindow;

        public SettingWindow(AboutUs aboutUs, ILogger<SettingWindow> logger)
        {
            InitializeComponent();
            InitialData();
            Activated += OnActivated;
            Closed += OnClosed;
            _logger = logger;
            _aboutUs = aboutUs;
            // The current thread's culture is fixed to en-US, whatever UI language is chosen.
            CultureInfo culture = new CultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            // The section is refreshed so that AppSettings sees values written through
            // OpenExeConfiguration and Save, which the cached ConfigurationManager view would
            // otherwise miss.
            ConfigurationManager.RefreshSection("appSettings");
            // A missing or unparsable value leaves controllerPriority false. That selects index 0
            // and sends enable false.
            bool.TryParse(ConfigurationManager.AppSettings["Controller_Priority"], out bool controllerPriority);
            StreamSelection.SelectedIndex = controllerPriority == true ? 1 : 0;
            // The stored choice is re-sent at startup. Both branches send clear_override; enable
            // is true only for priority. Any failure of the post is swallowed.
            if (controllerPriority)
            {
                var json = JsonConvert.SerializeObject(new { controller = new { clear_override = true }, mode_override = new { enable = true } });
                try
                {
                    HttpRequestHelper.Post("http://127.0.0.1:52060/udcap_settings", json);
                }
                catch (Exception) { return; }
            }
            else
            {
                var json = JsonConvert.SerializeObject(new { controller = new { clear_override = true }, mode_override = new { enable = false } });
                try
                {
                    HttpRequestHelper.Post("http://127.0.0.1:52060/udcap_settings", json);
                }
                catch (Exception) { return; }

            }

        }
        /// <summary>
        /// Hides Window.Show, so it runs only when called through a SettingWindow reference. The
        /// version request blocks the UI thread until GetVersion returns. If the request fails, the
        /// "checking" text stays.
        /// </summary>
        public new void Show()
        {
            base.Show();
            check_button.Visibility = Visibility.Hidden;
            Text_CheckVersion.Visibility = Visibility.Visible;
            Text_CheckVersion.Text = (string)FindResource("Setting_Checking");
            Text_Version.Text = "v" + Assembly.GetExecutingAssembly().GetName().Version.ToString();
            var version = GetVersion($"http://{ServiceCollectionExtensions.IP}/udcap/get_version");
            if (!string.IsNullOrEmpty(version))
            {
                var newVersion = new Version(version);
                if (Assembly.GetExecutingAssembly().GetName().Version.CompareTo(newVersion) < 0)
                {
                    check_button.Visibility = Visibility.Visible;
                    Text_CheckVersion.Visibility = Visibility.Hidden;
                    return;
                }
                check_button.Visibility = Visibility.Hidden;
                Text_CheckVersion.Visibility = Visibility.Visible;
                Text_CheckVersion.Text = (string)FindResource("Setting_LatestVersion");
            }
        }
        /// <summary>
        /// Until this is called, _HandSettingWindow is null, and the ?. in
        /// ComboBox_SelectionChanged skips its reload.
        /// </summary>
        public void Init(HandSettingWindow handSettingWindow)
        {
            _HandSettingWindow = handSettingWindow;
        }
        /// <summary>
        /// Returns the raw response body. A non-success status throws in EnsureSuccessStatusCode
        /// and, like a network error, is logged and turned into null.
        /// </summary>
        private string GetVersion(string url)
        {
            try
            {
                HttpResponseMessage response = httpClient.GetAsync(url).Result;
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsStringAsync().Result;
            }
            catch (Exception e)
            {
                _logger.LogError(e.ToString());
                return null;
            }
        }
        private void OnActivated(object sender, EventArgs e)
        {
            InPage = true;
            // Any LanguageIndex value other than "0", "1" or "2" leaves the current selection as
            // it is.
            switch (LanguageIndex)
            {
                case "0":
                    LanguageSelection.SelectedIndex = 0;
                    break;
                case "1":
                    LanguageSelection.SelectedIndex = 1;
                    break;
                case "2":
                    LanguageSelection.SelectedIndex = 2;
                    break;
            }
            if (CurrentBox is not null)
            {
                CurrentBox.Focusable = true;
            }
        }
        private void OnClosed(object sender, EventArgs e)
        {
            InPage = false;
        }
        /// <summary>
        /// DataRead must run first so that the static OSCManager fields hold the saved values
        /// before they are copied into the boxes.
        /// </summary>
        private void InitialData()
        {
            OSCManager.Instance.DataRead();
            OSC_IP.Text = OSCManager.OSC_IP;
            VMC_IP.Text = OSCManager.VMC_IP;
            OSC_Port.Text = OSCManager.OSC_PORT.ToString();
            VMC_Port.Text = OSCManager.VMC_PORT.ToString();
            OSC_Check.IsChecked = OSCManager.OSC_State;
            VMC_Check.IsChecked = OSCManager.VMC_State;
        }

        private void VMC_Checked(object? sender, RoutedEventArgs? e)
        {
            VMC_Checker = true;
            if (VMC_IP.Text == OSC_IP.Text && VMC_Port.Text == OSC_Port.Text)
            {
                if (!string.IsNullOrEmpty(VMC_IP.Text) && !string.IsNullOrEmpty(VMC_Port.Text))
                {
                    VMC_IP.Resources.Source = InputWarning;
                    VMC_Port.Resources.Source = InputWarning;
                    OSC_IP.Resources.Source = InputWarning;
                    OSC_Port.Resources.Source = InputWarning;
                }
                VMC_Checker = false;
            }
            // The IP rule is the one in OSCManager.IsValidIP. Any text that int.TryParse accepts
            // passes as a port.
            if (!OSCManager.Instance.IsValidIP(VMC_IP.Text))
            {
                if (!string.IsNullOrEmpty(VMC_IP.Text))
                {
                    VMC_IP.Resources.Source = InputWarning;
                }
                VMC_Checker = false;
            }
            if (!int.TryParse(VMC_Port.Text, out int port))
            {
                if (!string.IsNullOrEmpty(VMC_Port.Text))
                {
                    VMC_Port.Resources.Source = InputWarning;
                }
                VMC_Checker = false;
            }

            // The parameters are set before sending starts, and DataWrite then persists them.
            if (VMC_Checker)
            {
                OSCManager.Instance.SetConnectParam(ConnectType.VMC, VMC_IP.Text, port);
                OSCManager.Instance.StartSend(ConnectType.VMC);
                OSCManager.Instance.DataWrite();
            }
            else
            {
                // Unticking here runs the uncheck path, which stops sending and writes the state,
                // while VMC_Checker stays false so the warnings remain.
                VMC_Check.IsChecked = false;
            }
        }
        private void VMC_Unchecked(object? sender, RoutedEventArgs? e)
        {
            OSCManager.Instance.StopSend(ConnectType.VMC);
            OSCManager.Instance.DataWrite();
            if (VMC_Checker)
            {
                VMC_IP.Resources.Source = InputNormal;
                VMC_Port.Resources.Source = InputNormal;
            }
        }
        /// <summary>
        /// Mirrors VMC_Checked for the OSC fields, with the same rule that the two targets must
        /// differ.
        /// </summary>
        private void OSC_Checked(object? sender, RoutedEventArgs? e)
        {
            OSC_Checker = true;
            if (VMC_IP.Text == OSC_IP.Text && VMC_Port.Text == OSC_Port.Text)
            {
                if (!string.IsNullOrEmpty(VMC_IP.Text) && !string.IsNullOrEmpty(VMC_Port.Text))
                {
                    VMC_IP.Resources.Source = InputWarning;
                    VMC_Port.Resources.Source = InputWarning;
                    OSC_IP.Resources.Source = InputWarning;
                    OSC_Port.Resources.Source = InputWarning;
                }
                OSC_Checker = false;
            }
            if (!OSCManager.Instance.IsValidIP(OSC_IP.Text))
            {
                if (!string.IsNullOrEmpty(OSC_IP.Text))
                {
                    OSC_IP.Resources.Source = InputWarning;
                }
                OSC_Checker = false;
            }
            if (!int.TryParse(OSC_Port.Text, out int port))
            {
                if (!string.IsNullOrEmpty(OSC_Port.Text))
                {
                    OSC_Port.Resources.Source = InputWarning;
                }
                OSC_Checker = false;
            }

            if (OSC_Checker)
            {
                OSCManager.Instance.SetConnectParam(ConnectType.OSC, OSC_IP.Text, port);
                OSCManager.Instance.StartSend(ConnectType.OSC);
                OSCManager.Instance.DataWrite();
            }
            else
            {
                OSC_Check.IsChecked = false;
            }
        }
        private void OSC_Unchecked(object? sender, RoutedEventArgs? e)
        {
            OSCManager.Instance.StopSend(ConnectType.OSC);
            OSCManager.Instance.DataWrite();
            if (OSC_Checker)
            {
                OSC_IP.Resources.Source = InputNormal;
                OSC_Port.Resources.Source = InputNormal;
            }
        }
        private void Click_UserAppr(object sender, RoutedEventArgs e)
        {
            Grid_UserAgree.Visibility = Visibility.Visible;
        }
        private void Click_PrivacyAppr(object sender, RoutedEventArgs e)
        {
            Grid_Privacy.Visibility = Visibility.Visible;
        }
        private void UserAgree_Exit_Btn(object sender, MouseButtonEventArgs e)
        {
            Grid_UserAgree.Visibility = Visibility.Hidden;
        }
        private void Privacy_Exit_Btn(object sender, MouseButtonEventArgs e)
        {
            Grid_Privacy.Visibility = Visibility.Hidden;
        }
        private void Click_AboutUs(object sender, RoutedEventArgs e)
        {
            // The same injected AboutUs instance is reused. It is given this window as owner and
            // centered on it each time.
            _aboutUs.Owner = this;
            _aboutUs.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            _aboutUs.Show();
        }
        /// <summary>
        /// A box in the warning state is emptied when focus arrives, so the user retypes the value
        /// instead of editing the bad one.
        /// </summary>
        private void InputCheck(object? sender, KeyboardFocusChangedEventArgs? e)
        {
            TextBox? textBox = e.Source as TextBox;
            if (textBox != null && textBox.Resources.Source == InputWarning)
            {
                textBox.Text = "";
                textBox.Resources.Source = InputNormal;
            }
            CurrentBox = sender as TextBox;
        }
        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        /// <summary>
        /// Hiding instead of closing keeps the instance alive and leaves InPage true, because
        /// OnClosed does not run. Clearing focus first lets a box being edited lose focus before
        /// the window disappears.
        /// </summary>
        private void Exit_Btn(object sender, MouseButtonEventArgs e)
        {
            Keyboard.ClearFocus();
            base.Hide();
        }
        private void Minimize_Btn(object sender, MouseButtonEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }
        private void CheckVersion_Click(object sender, RoutedEventArgs e)
        {
            // AutoUpdater reads its update manifest from the server and downloads into the current
            // working directory.
            AutoUpdater.DownloadPath = Environment.CurrentDirectory;
            AutoUpdater.Start($"https://{ServiceCollectionExtensions.IP}/udcap/get_autoupdater_xml");
            AutoUpdater.ReportErrors = true;
        }
        /// <summary>
        /// The config is written before the dictionary swap. Because UpdateAppConfigLanguageSetting
        /// rethrows, a failed save also stops the swap and the notifications.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!InPage) return;
            string requestedCulture = "";
            switch (LanguageSelection.SelectedIndex)
            {
                case 0:
                    requestedCulture = new Uri("/Languages/zh-CN.xaml", UriKind.Relative).ToString();
                    UpdateAppConfigLanguageSetting("zh-CN");
                    break;
                case 1:
                    requestedCulture = new Uri("/Languages/en-US.xaml", UriKind.Relative).ToString();
                    UpdateAppConfigLanguageSetting("en-US");
                    break;
                case 2:
                    requestedCulture = new Uri("/Languages/ja-JP.xaml", UriKind.Relative).ToString();
                    UpdateAppConfigLanguageSetting("ja-JP");
                    break;
            }
            // Remove then Add moves the chosen dictionary to the end of MergedDictionaries, where
            // its keys take precedence over the other languages still merged. For example, index 1
            // matches "/Languages/en-US.xaml".
            var dict = DictionaryList.FirstOrDefault(d => d.Source.OriginalString.Equals(requestedCulture));
            if (dict != null)
            {
                Application.Current.Resources.MergedDictionaries.Remove(dict);
                Application.Current.Resources.MergedDictionaries.Add(dict);
            }
            // 更新界面上设置按钮与自动更新按钮内容
            check_button.Content = (string)FindResource("Setting_CheckVersion");
            Text_CheckVersion.Text = (string)FindResource("Setting_LatestVersion");

            // 如果设置了 Init（Window 被创建就设置），更新 HandSettingWindow.xaml 的语言
            _HandSettingWindow?.Reload();
            // 如果当前先窗口显示，更新其语言
            UpdateNotification.NotifyLanguageChanged();
        }
        /// <summary>
        /// The config is saved only after a successful post; a failed post returns early, and the
        /// stored value keeps matching what the service last accepted. The Controller_Priority key
        /// must already exist in the config.
        /// </summary>
        private void ComboBox_StreamSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (!InPage) return;
            if (StreamSelection.SelectedIndex == 0)
            {
                var json = JsonConvert.SerializeObject(new { controller = new { clear_override = true }, mode_override = new { enable = false } });
                try
                {
                    HttpRequestHelper.Post("http://127.0.0.1:52060/udcap_settings", json);
                }
                catch (Exception) { return; }
                configuration.AppSettings.Settings["Controller_Priority"].Value = "false";

            }
            else
            {
                var json = JsonConvert.SerializeObject(new { controller = new { clear_override = true }, mode_override = new { enable = true } });
                try
                {
                    HttpRequestHelper.Post("http://127.0.0.1:52060/udcap_settings", json);
                }
                catch (Exception) { return; }
                configuration.AppSettings.Settings["Controller_Priority"].Value = "true";

            }
            configuration.Save();
        }
        /// <summary>
        /// Keeps LanguageIndex, which OnActivated reads, in step with the saved Language key. That
        /// key must already exist in the config. Errors are logged and rethrown to the caller.
        /// </summary>
        private void UpdateAppConfigLanguageSetting(string valueStr)
        {
            try
            {
                Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                switch (valueStr)
                {
                    case "zh-CN":
                        LanguageIndex = "0";
                        break;
                    case "en-US":
                        LanguageIndex = "1";
                        break;
                    case "ja-JP":
                        LanguageIndex = "2";
                        break;
                }
                configuration.AppSettings.Settings["Language"].Value = valueStr;
                configuration.Save();
            }
            catch (Exception e)
            {
                _logger.LogError(e.ToString());
                throw;
            }
        }
        /// <summary>
        /// A mouse press on anything other than a TextBox drops keyboard focus, which lets
        /// IsKeyboardFocusedChanged validate the box just left.
        /// </summary>
        private void Input_LostFocus(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBox)
            {
                Keyboard.ClearFocus();
            }
        }
        /// <summary>
        /// When IP or port focus is lost while the matching checkbox is ticked, the check runs
        /// again with null arguments, which the handlers do not use. It either applies the new
        /// target or unticks the box.
        /// </summary>
        private void IsKeyboardFocusedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is TextBox tb && tb.IsKeyboardFocused == false)
            {
                if ((tb.Name == "VMC_IP" || tb.Name == "VMC_Port") && VMC_Check.IsChecked == true)
                {
                    VMC_Checked(null, null);
                }
                else if ((tb.Name == "OSC_IP" || tb.Name == "OSC_Port") && OSC_Check.IsChecked == true)
                {
                    OSC_Checked(null, null);
                }
            }
        }
        /// <summary>
        /// Rejects the whole typed chunk if any character is not a digit. This also catches
        /// Shift+digit symbols that TextBox_PreviewKeyDown lets through.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            string input = e.Text;
            for (int i = 0; i < input.Length; i++)
            {
                if (!char.IsDigit(input[i]))
                {
                    e.Handled = true;
                    return;
                }
            }
        }
        /// <summary>
        /// Cancels a paste into a port box unless the pasted text is all digits, as
        /// NumberValidationTextBox does for typing.
        /// </summary>
        private void TextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Non-text data, or text with any non-digit such as "90a0", cancels the paste. An
            // empty string passes because All is true on no characters.
            if (!e.DataObject.GetDataPresent(DataFormats.UnicodeText) ||
                !(e.DataObject.GetData(DataFormats.UnicodeText) is string text) || !text.All(char.IsDigit))
            {
                e.CancelCommand();
            }
        }
        private void TextBox_PreviewKeyDown(object? sender, KeyEventArgs e)
        {
            // Only digits, editing and navigation keys, and Ctrl alone with V, A, C or X are
            // allowed. Pasted content is filtered separately by TextBox_Pasting.
            if (!((e.Key >= Key.D0 && e.Key <= Key.D9) ||
                  (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)) &&
                e.Key != Key.Back &&
                e.Key != Key.Delete &&
                e.Key != Key.Left &&
                e.Key != Key.Right &&
                e.Key != Key.Tab &&
                e.Key != Key.Home &&
                e.Key != Key.End &&
                !((Keyboard.Modifiers == ModifierKeys.Control) &&
                  (e.Key == Key.V || e.Key == Key.A || e.Key == Key.C || e.Key == Key.X)))
            {
                e.Handled = true;
            }
        }
    }
}
