/*
 * Event handlers for a settings page of the controller window turn user input into calls on the
 * calibration manager, the device manager, the OSCManager singleton and the exe's appSettings
 * file. Calibration sliders and check boxes forward each hand's trackpad, trigger, grab and thumb
 * settings to _CalibrationManager, while vibration toggles, the controller-module box, the
 * tracking-priority combo and the language combo also save their choice with cfg.Save(). The VMC
 * and OSC outputs share one check routine that marks bad fields with the InputWarning brush and
 * keeps its result in VMC_Checker or OSC_Checker. Focus changes on those fields run the same check
 * again. The InPage flag makes the combo-box handlers ignore selection changes until it is set.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using VelbeDor.Extensions;
using VelbeDor.Models;
using VelbeDor.Services;
using VelbeDor.Setting;
using VelbeDor.Views.Controller;

namespace VelbeDor.Views.Controller
{
    /// <summary>
    /// ControllerWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ControllerWindow
    {

        /**
         * 测试震动
         */
        private void LeftVibrationBtn1(object sender, RoutedEventArgs e)
        {
            (_DeviceManager as DeviceManager).SendVibration(HandType.Left, 2, 10, 10);
        }

        /// <summary>
        /// The two buttons for each hand differ only in the second argument to SendVibration. The
        /// call needs _DeviceManager to be a DeviceManager instance, because the `as` cast yields
        /// null for any other type.
        /// </summary>
        private void LeftVibrationBtn2(object sender, RoutedEventArgs e)
        {
            (_DeviceManager as DeviceManager).SendVibration(HandType.Left, 1, 10, 10);
        }

        private void RightVibrationBtn1(object sender, RoutedEventArgs e)
        {
            (_DeviceManager as DeviceManager).SendVibration(HandType.Right, 2, 10, 10);
        }

        private void RightVibrationBtn2(object sender, RoutedEventArgs e)
        {
            (_DeviceManager as DeviceManager).SendVibration(HandType.Right, 1, 10, 10);
        }

         
    
        /// <summary>
        /// Maps a slider's start notch to a calibration lower bound and refreshes the percent
        /// label. The same formula is used for all six sliders: StartValue 3 gives 0.1 + 3/10 = 0.4
        /// to the calibration manager and "40%" in the label.
        /// </summary>
        private void OnStartValueChanged(object sender, double newValue)
        {
             // The `as` cast returns null for any sender that is not a SliderArrange, and such
             // events are ignored.
             var slider = sender as SliderArrange;
            if (slider != null)
            {
                // The control's XAML name picks the hand and the input, so renaming a slider in
                // XAML silently disconnects it here.
                switch (slider.Name)
                {
                    case "SliderArrange_LTP":
                        // _CalibrationManager may be null, in which case only the label updates.
                        _CalibrationManager?.SetTrackpadValue(HandType.Left, (float)(0.1 + slider.StartValue / 10f));
                        // The label always shows both ends of the range, so each handler rebuilds
                        // the whole text from StartValue and EndValue. For example, 2 and 7 give
                        // "30%-80%".
                        TriggerRate_LTP.Text = ((slider.StartValue + 1) * 10) + "%-" + ((slider.EndValue + 1) * 10) + "%";
                        break;
                    case "SliderArrange_LTrg":
                        // For the trigger, the start notch goes to SetTriggerValueMin. For the
                        // trackpad and grab, it goes to the plain setters.
                        _CalibrationManager?.SetTriggerValueMin(HandType.Left, (float)(0.1 + slider.StartValue / 10f));
                        TriggerRate_LTrg.Text = ((slider.StartValue + 1) * 10) + "%-" + ((slider.EndValue + 1) * 10) + "%";
                        break;
                    case "SliderArrange_LGrp":
                        _CalibrationManager?.SetGrabValue(HandType.Left, (float)(0.1 + slider.StartValue / 10f));
                        TriggerRate_LGrp.Text = ((slider.StartValue + 1) * 10) + "%-" + ((slider.EndValue + 1) * 10) + "%";
                        break;
                    case "SliderArrange_RTP":
                        _CalibrationManager?.SetTrackpadValue(HandType.Right, (float)(0.1 + slider.StartValue / 10f));
                        TriggerRate_RTP.Text = ((slider.StartValue + 1) * 10) + "%-" + ((slider.EndValue + 1) * 10) + "%";
                        break;
                    case "SliderArrange_RTrg":
                        _CalibrationManager?.SetTriggerValueMin(HandType.Right, (float)(0.1 + slider.StartValue / 10f));
                        TriggerRate_RTrg.Text = ((slider.StartValue + 1) * 10) + "%-" + ((slider.EndValue + 1) * 10) + "%";
                        break;
                    case "SliderArrange_RGrp":
                        _CalibrationManager?.SetGrabValue(HandType.Right, (float)(0.1 + slider.StartValue / 10f));
                        TriggerRate_RGrp.Text = ((slider.StartValue + 1) * 10) + "%-" + ((slider.EndValue + 1) * 10) + "%";
                        break;
                }
            }
        }
       
        /// <summary>
        /// The end-notch counterpart of OnStartValueChanged uses the same 0.1 + n/10 mapping. With
        /// EndValue 9, the setter receives 1.0 and the label ends in "100%".
        /// </summary>
        private void OnEndValueChanged(object sender, double newValue)
        {
            var slider = sender as SliderArrange;
            if (slider != null)
            {
                switch (slider.Name)
                {
                    case "SliderArrange_LTP":
                        _CalibrationManager?.SetTrackpadValueMax(HandType.Left, (float)(0.1 + slider.EndValue / 10f));
                        TriggerRate_LTP.Text = ((slider.StartValue + 1) * 10) + "%-" + ((slider.EndValue + 1) * 10) + "%";
                        break;
                    case "SliderArrange_LTrg":
                        // For the trigger, the end notch goes to the plain SetTriggerValue. For
                        // the trackpad and grab, it goes to the ...Max setters, which is the
                        // reverse of the start handler's pairing.
                        _CalibrationManager?.SetTriggerValue(HandType.Left, (float)(0.1 + slider.EndValue / 10f));
                        TriggerRate_LTrg.Text = ((slider.StartValue + 1) * 10) + "%-" + ((slider.EndValue + 1) * 10) + "%";
                        break;
                    case "SliderArrange_LGrp":
                        _CalibrationManager?.SetGrabValueMax(HandType.Left, (float)(0.1 + slider.EndValue / 10f));
                        TriggerRate_LGrp.Text = ((slider.StartValue + 1) * 10) + "%-" + ((slider.EndValue + 1) * 10) + "%";
                        break;
                    case "SliderArrange_RTP":
                        _CalibrationManager?.SetTrackpadValueMax(HandType.Right, (float)(0.1 + slider.EndValue / 10f));
                        TriggerRate_RTP.Text = ((slider.StartValue + 1) * 10) + "%-" + ((slider.EndValue + 1) * 10) + "%";
                        break;
                    case "SliderArrange_RTrg":
                        _CalibrationManager?.SetTriggerValue(HandType.Right, (float)(0.1 + slider.EndValue / 10f));
                        TriggerRate_RTrg.Text = ((slider.StartValue + 1) * 10) + "%-" + ((slider.EndValue + 1) * 10) + "%";
                        break;
                    case "SliderArrange_RGrp":
                        _CalibrationManager?.SetGrabValueMax(HandType.Right, (float)(0.1 + slider.EndValue / 10f));
                        TriggerRate_RGrp.Text = ((slider.StartValue + 1) * 10) + "%-" + ((slider.EndValue + 1) * 10) + "%";
                        break;
                    default:
                        break;
                }
            }
        }

          /// <summary>
          /// Turns an input on for one hand and brightens its label to white. OnUnChecked reverses
          /// this with gray.
          /// </summary>
          public void OnChecked(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as CheckBox;
            if (checkBox != null)
            {
                switch(checkBox.Name)
                {
                    case "CheckBox_LTP":
                        // Each label is null-checked, so a Checked event raised before that named
                        // element has been assigned does not throw.
                        if (TextBlock_LTP != null)
                        {

                            TextBlock_LTP.Foreground = Brushes.White;
                        }
                        _CalibrationManager?.SetTrackpadOn(HandType.Left, true);
                        break;
                    case "CheckBox_LTb":
                        // The thumb has no label to recolor. It is switched on only when the
                        // manager reports it off, so a repeated Checked event makes no second
                        // SetThumbOn call.
                        if (_CalibrationManager != null && !_CalibrationManager.GetThumbOn(HandType.Left))
                        {

                            _CalibrationManager?.SetThumbOn(HandType.Left, true);
                        }
                        break;
                    case "CheckBox_LTrg":
                        if (TextBlock_LTrg != null)
                        {
                            TextBlock_LTrg.Foreground = Brushes.White;
                        }
                        _CalibrationManager?.SetTriggerOn(HandType.Left, true);
                        break;
                    case "CheckBox_LGrp":
                        if (TextBlock_LGrp != null)
                        {
                            TextBlock_LGrp.Foreground = Brushes.White;
                        }
                        _CalibrationManager?.SetGrabOn(HandType.Left, true);
                        break;
                    case "CheckBox_RTP":
                        if (TextBlock_RTP != null)
                        {
                            TextBlock_RTP.Foreground = Brushes.White;
                        }
                        _CalibrationManager?.SetTrackpadOn(HandType.Right, true);
                        break;
                    case "CheckBox_RTb":
                        if (_CalibrationManager != null && !_CalibrationManager.GetThumbOn(HandType.Right))
                        {

                            _CalibrationManager?.SetThumbOn(HandType.Right, true);
                        }
                        break;
                    case "CheckBox_RTrg":
                        if (TextBlock_RTrg != null)
                        {
                            TextBlock_RTrg.Foreground = Brushes.White;
                        }
                        _CalibrationManager?.SetTriggerOn(HandType.Right, true);
                        break;
                    case "CheckBox_RGrp":
                        if (TextBlock_RGrp != null)
                        {

                            TextBlock_RGrp.Foreground = Brushes.White;
                        }
                        _CalibrationManager?.SetGrabOn(HandType.Right, true);
                        break;
                }
                
            }

        }

        /// <summary>
        /// Unlike OnChecked, this handler sets the label brush without a null check, so the named
        /// text blocks must already exist when Unchecked fires.
        /// </summary>
        public void OnUnChecked(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as CheckBox;
            if (checkBox != null)
            {
                switch (checkBox.Name)
                {
                    case "CheckBox_LTP":
                        TextBlock_LTP.Foreground = Brushes.Gray;
                        _CalibrationManager?.SetTrackpadOn(HandType.Left, false);
                        break;
                    case "CheckBox_LTb":
                        // Thumb is cleared only when the manager reports it on, which mirrors the
                        // guard in OnChecked.
                        if (_CalibrationManager != null)
                        {
                            if (_CalibrationManager.GetThumbOn(HandType.Left))
                            {
                                _CalibrationManager?.SetThumbOn(HandType.Left, false);
                            }
                        }
                        break;
                    case "CheckBox_LTrg":
                        TextBlock_LTrg.Foreground = Brushes.Gray;
                        _CalibrationManager?.SetTriggerOn(HandType.Left, false);
                        break;
                    case "CheckBox_LGrp":
                        TextBlock_LGrp.Foreground = Brushes.Gray;
                        _CalibrationManager?.SetGrabOn(HandType.Left, false);
                        break;
                    case "CheckBox_RTP":
                        TextBlock_RTP.Foreground = Brushes.Gray;
                        _CalibrationManager?.SetTrackpadOn(HandType.Right, false);
                        break;
                    case "CheckBox_RTb":
                        if (_CalibrationManager != null)
                        {
                            if (_CalibrationManager.GetThumbOn(HandType.Right))
                            {
                                _CalibrationManager?.SetThumbOn(HandType.Right, false);
                            }
                        }
                        break;
                    case "CheckBox_RTrg":
                        TextBlock_RTrg.Foreground = Brushes.Gray;
                        _CalibrationManager?.SetTriggerOn(HandType.Right, false);
                        break;
                    case "CheckBox_RGrp":
                        TextBlock_RGrp.Foreground = Brushes.Gray;
                        _CalibrationManager?.SetGrabOn(HandType.Right, false);
                        break;
                }
               
            }

        }

        
        /// <summary>
        /// The device setting is applied first and then saved. If _DeviceManager is null, the
        /// method returns before either step, and the config file keeps its old value.
        /// </summary>
        public void OnLeftVibrationChecked(object sender, RoutedEventArgs e)
        {
           
            Configuration cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (_DeviceManager == null)
                return;
            _DeviceManager.SetVibrationEnable(HandType.Left, true);
            // The key must already exist in appSettings, because the indexer returns null for a
            // missing key and .Value would then throw.
            cfg.AppSettings.Settings["L_Vibartion_Enable"].Value = "true";
            cfg.Save();
        }

        public void OnRightVibrationChecked(object sender, RoutedEventArgs e)
        {
            Configuration cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (_DeviceManager == null)
                return;
            _DeviceManager.SetVibrationEnable(HandType.Right, true);
            cfg.AppSettings.Settings["R_Vibartion_Enable"].Value = "true";
            cfg.Save();
        }

        public void OnLeftVibrationUnChecked(object sender, RoutedEventArgs e)
        {
            Configuration cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (_DeviceManager == null)
                return;
            _DeviceManager.SetVibrationEnable(HandType.Left, false);
            cfg.AppSettings.Settings["L_Vibartion_Enable"].Value = "false";
            cfg.Save();
        }

        public void OnRightVibrationUnChecked(object sender, RoutedEventArgs e)
        {
            Configuration cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (_DeviceManager == null)
                return;
            _DeviceManager.SetVibrationEnable(HandType.Right, false);
            cfg.AppSettings.Settings["R_Vibartion_Enable"].Value = "false";
            cfg.Save();
        }

     
        /// <summary>
        /// Resets all calibration values and then calls InitSettingValues. That call runs after the
        /// reset, so it works from the reset state.
        /// </summary>
        private void ControllerSetting_Reset(object sender, RoutedEventArgs e)
        {
            _CalibrationManager?.ResetControllerValue();
            InitSettingValues();

        }
     
        /// <summary>
        /// Sets the static ServiceCollectionExtensions.isControllerModule flag at once and also
        /// saves it as "Controller_Module". The two stay in step only while both lines succeed.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            ServiceCollectionExtensions.isControllerModule = true;
            Configuration cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            cfg.AppSettings.Settings["Controller_Module"].Value = "true";
            cfg.Save();
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            ServiceCollectionExtensions.isControllerModule = false;
            Configuration cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            cfg.AppSettings.Settings["Controller_Module"].Value = "false";
            cfg.Save();
        }

        /// <summary>
        /// Shows popup1 while the pointer is over the source element, and HandleMouseLeave1 closes
        /// it.
        /// </summary>
        private void HandleMouseEnter1(object sender, MouseEventArgs e)
        {
            popup1.IsOpen = true;
        }

        private void HandleMouseLeave1(object sender, MouseEventArgs e)
        {
            popup1.IsOpen = false;
        }

        //帮助按钮，启动默认浏览器
        private void Click_Help(object sender, RoutedEventArgs e)
        {
            // FindResource throws if the key is absent from every dictionary in scope.
            string help_url = (string)this.FindResource("Controller_Help_Url");
            // UseShellExecute = true lets the OS open the URL with its default handler. Without
            // it, Process.Start would try to run the string as an executable.
            Process.Start(new ProcessStartInfo { FileName = help_url, UseShellExecute = true });
        }

        #region 常规设置
        /// <summary>
        /// Prepares the general page: the update button starts hidden and the "checking" text
        /// starts visible. If GetVersion returns null or empty, the page stays in that state.
        /// </summary>
        private void GeneralSetting_Show()
        {
            check_button.Visibility = Visibility.Hidden;
            Text_CheckVersion.Visibility = Visibility.Visible;
            Text_CheckVersion.Text = (string)FindResource("Setting_Checking");
            Text_Version.Text = "v" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            string versionText = GetVersion("http://" + ServiceCollectionExtensions.IP + "/udcap/get_version");
            if (!string.IsNullOrEmpty(versionText))
            {
                // new Version throws on text that is not a dotted number list, so a reply such as
                // "1.3-beta" makes this method throw.
                var version = new Version(versionText);
                var clientVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                if (clientVersion.CompareTo(version) < 0)
                {
                    check_button.Visibility = Visibility.Visible;
                    Text_CheckVersion.Visibility = Visibility.Hidden;
                }
                else
                {
                    check_button.Visibility = Visibility.Hidden;
                    Text_CheckVersion.Visibility = Visibility.Visible;
                    Text_CheckVersion.Text = (string)FindResource("Setting_LatestVersion");
                }
            }
        }
        #endregion


        #region 输出设置
        /// <summary>
        /// Stops VMC sending and calls DataWrite. After a rejected VMC_Checked, VMC_Checker is
        /// false, so the warning brushes set there are left in place. Only an untick after a valid
        /// start resets both boxes to InputNormal.
        /// </summary>
        private void VMC_Unchecked(object sender, RoutedEventArgs e)
        {
            OSCManager.Instance.StopSend(OSCManager.ConnectType.VMC);
            OSCManager.Instance.DataWrite();
            if (VMC_Checker)
            {
                VMC_IP.Resources.Source = InputNormal;
                VMC_Port.Resources.Source = InputNormal;
            }

        }

        /// <summary>
        /// Runs three checks in turn and does not stop at the first failure, so every bad field
        /// gets marked: the address must not repeat OSC's, the IP must pass IsValidIP, and the port
        /// must parse as an int. An empty field fails a check without getting a warning brush. For
        /// example, with all four boxes blank, the address counts as a repeat, no box turns to
        /// warning, and the box is unticked.
        /// </summary>
        private void VMC_Checked(object sender, RoutedEventArgs e)
        {
            VMC_Checker = true;
            //检测IP和端口和OSC一样
            if (VMC_IP.Text == OSC_IP.Text && VMC_Port.Text == OSC_Port.Text)
            {
                // A repeat marks all four boxes, OSC's included, because either pair could be the
                // one to change.
                if (!string.IsNullOrEmpty(VMC_IP.Text) && !string.IsNullOrEmpty(VMC_Port.Text))
                {
                    VMC_IP.Resources.Source = InputWarning;
                    VMC_Port.Resources.Source = InputWarning;
                    OSC_IP.Resources.Source = InputWarning;
                    OSC_Port.Resources.Source = InputWarning;
                }              
                VMC_Checker = false;
            }
            //检测IP
            if (!OSCManager.Instance.IsValidIP(VMC_IP.Text))
            {
                if (!string.IsNullOrEmpty(VMC_IP.Text))
                {
                    VMC_IP.Resources.Source = InputWarning;                   
                }
                VMC_Checker = false;
            }
            //检测端口
            if (!int.TryParse(VMC_Port.Text, out int port))
            {
                if (!string.IsNullOrEmpty(VMC_Port.Text))
                {
                    VMC_Port.Resources.Source = InputWarning;                   
                }
                VMC_Checker = false;
            }
            // port is the TryParse result. It is read only on this branch, where parsing has
            // succeeded.
            if (VMC_Checker)
            {
                OSCManager.Instance.SetConnectParam(OSCManager.ConnectType.VMC, VMC_IP.Text, port);
                OSCManager.Instance.StartSend(OSCManager.ConnectType.VMC);
                OSCManager.Instance.DataWrite();
            }
            else
            {
                // A failed check unticks the box, so the checkbox never shows VMC as running with
                // rejected input.
                VMC_Check.IsChecked = false;
            }
        }

        #endregion


        #region 输入框拦截
        /// <summary>
        /// Lets through only top-row and numpad digits, Back, Delete, Tab, Left, Right, Home and
        /// End. Ctrl+C/A/V/X pass when Control is the only modifier held. Every other key is marked
        /// handled so the text box never sees it.
        /// </summary>
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The key test ignores modifiers, so Shift with a digit key passes here. Character
            // filtering is left to NumberValidationTextBox.
            if (!((e.Key >= Key.D0 && e.Key <= Key.D9) || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
                || e.Key == Key.Back || e.Key == Key.Delete || e.Key == Key.Tab ||
              e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Home || e.Key == Key.End) &&
              !((Keyboard.Modifiers == ModifierKeys.Control) && (e.Key == Key.C || e.Key == Key.A || e.Key == Key.V || e.Key == Key.X))
                )
            {
                // 如果不是有效输入则禁止输入
                e.Handled = true;
            }
        }

        /// <summary>
        /// Mirror of VMC_Checked for the OSC output, with the same three checks and the same
        /// four-box warning on a repeated address. It sets OSC_Checker, which OSC_Unchecked reads.
        /// </summary>
        private void OSC_Checked(object sender, RoutedEventArgs e)
        {
            OSC_Checker = true;
            //检测IP和端口和VMC一样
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
            //检测IP
            if (!OSCManager.Instance.IsValidIP(OSC_IP.Text))
            {
                if (!string.IsNullOrEmpty(OSC_IP.Text))
                {
                    OSC_IP.Resources.Source = InputWarning;
                }
                OSC_Checker = false;
            }
            //检测端口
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
                OSCManager.Instance.SetConnectParam(OSCManager.ConnectType.OSC, OSC_IP.Text, port);
                OSCManager.Instance.StartSend(OSCManager.ConnectType.OSC);
                OSCManager.Instance.DataWrite();
            }
            else
            {
                OSC_Check.IsChecked = false;
            }
        }

        /// <summary>
        /// Stops OSC sending and calls DataWrite. As with VMC, the brushes go back to normal only
        /// when the last OSC_Checked passed.
        /// </summary>
        private void OSC_Unchecked(object sender, RoutedEventArgs e)
        {
            OSCManager.Instance.StopSend(OSCManager.ConnectType.OSC);
            OSCManager.Instance.DataWrite();
            if (OSC_Checker)
            {
                OSC_IP.Resources.Source = InputNormal;
                OSC_Port.Resources.Source = InputNormal;
            }
        }


        /// <summary>
        /// The whole composed text is rejected when any character fails char.IsDigit, which also
        /// accepts non-ASCII Unicode decimal digits. Empty text leaves the loop without running and
        /// is let through.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            var text = e.Text;
            for (int i = 0; i < text.Length; i++)
            {
                //  判断输入的字符是否为数字
                if (!char.IsDigit(text[i]))
                {
                    //  不是数字
                    e.Handled = true;
                    // One bad character is enough to block the input, so there is no need to look
                    // at the rest.
                    return;
                }
            }
        }

        /// <summary>
        /// When a box that shows the warning brush takes or loses focus, its text is cleared and
        /// its brush reset, so the user starts over instead of editing the rejected value.
        /// </summary>
        private void InputCheck(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (e.Source is TextBox textBox && textBox.Resources.Source == InputWarning)
            {
                textBox.Text = "";
                textBox.Resources.Source = InputNormal;
            }
            // 记录当前输入框
            CurrentBox = sender as TextBox;
        }
        #endregion
        #region 追踪流程设置
        /// <summary>
        /// Sends the controller-priority choice to the local settings endpoint and saves it to
        /// appSettings only after the POST returns without an exception. If the POST throws, the
        /// method returns before cfg.Save, so the config file keeps its old value.
        /// </summary>
        private void ComboBox_StreamSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Configuration cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            // InPage is false while the page is being filled, so programmatic selection changes do
            // not post or save.
            if (!InPage)
            {
                return;
            }          

            if(StreamSelection.SelectedIndex == 0)
            {
                // Index 0 sends
                // {"controller_enable":{"value":true},"controller_priority":{"value":false}}.
                // Every other index sends the same object with priority true.
                var data = new { controller_enable = new { value = true }, controller_priority = new { value = false } };
                var json = JsonConvert.SerializeObject(data);
                try
                {
                    HttpRequestHelper.Post("http://127.0.0.1:52060/udcap_settings", json);
                }
                catch (Exception) { return; }
                cfg.AppSettings.Settings["Controller_Priority"].Value = "false";
            }
            else
            {
                var data = new { controller_enable = new { value = true }, controller_priority = new { value = true } };
                var json = JsonConvert.SerializeObject(data);
                try
                {
                    HttpRequestHelper.Post("http://127.0.0.1:52060/udcap_settings", json);
                }
                catch (Exception) { return; }
                cfg.AppSettings.Settings["Controller_Priority"].Value = "true";
            }
            cfg.Save();
        }
        #endregion

        #region 语言切换 检查版本 
        //语言       
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Same InPage guard as the stream combo, so setting the saved language during page
            // setup does not rewrite it.
            if (!InPage)
            {
                return;
            }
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
            // The dictionary is matched by its Source.OriginalString, which must equal the
            // relative path built above.
            var culture = DictionaryList.FirstOrDefault(d => d.Source.OriginalString.Equals(requestedCulture));
            if (culture != null)
            {
                // Removing and re-adding the dictionary moves it to the end of MergedDictionaries,
                // where WPF resource lookup gives it priority over earlier dictionaries with the
                // same keys.
                Application.Current.Resources.MergedDictionaries.Remove(culture);
                Application.Current.Resources.MergedDictionaries.Add(culture);
            }
            // The button and status text are set directly because they were assigned with
            // FindResource, which copies the string once instead of tracking later dictionary
            // changes.
            check_button.Content = (string)FindResource("Setting_CheckVersion");
            Text_CheckVersion.Text = (string)FindResource("Setting_LatestVersion");
            // 切换语言时更新窗口UI语言
            _HandSettingWindow?.Reload();
            UpdateNotification.NotifyLanguageChanged();
        }

        /// <summary>
        /// Sets OSCManager.LanguageIndex to the same 0/1/2 numbering as the combo box and saves the
        /// culture name under "Language". An unknown culture name leaves the index unchanged but is
        /// still written.
        /// </summary>
        private void UpdateAppConfigLanguageSetting(string valueStr)
        {
            try
            {
                Configuration cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                switch (valueStr)
                {
                    case "zh-CN":
                        OSCManager.LanguageIndex = "0";
                        break;
                    case "en-US":
                        OSCManager.LanguageIndex = "1";
                        break;
                    case "ja-JP":
                        OSCManager.LanguageIndex = "2";
                        break;
                }
                cfg.AppSettings.Settings["Language"].Value = valueStr;
                cfg.Save();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());
                // The exception is logged and then rethrown, so the selection handler that called
                // this method also fails.
                throw;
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

        /// <summary>
        /// Reuses one _aboutUs window, owned by this window and centered on it on each call.
        /// </summary>
        private void Click_AboutUs(object sender, RoutedEventArgs e)
        {
            _aboutUs.Owner = this;
            _aboutUs.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            _aboutUs.Show();
        }
        /// <summary>
        /// The download folder is set to the process's current directory before Start so the
        /// updater downloads there.
        /// </summary>
        private void CheckVersion_Click(object sender, RoutedEventArgs e)
        {
            AutoUpdaterDotNET.AutoUpdater.DownloadPath = Environment.CurrentDirectory;
            AutoUpdaterDotNET.AutoUpdater.Start("https://" + ServiceCollectionExtensions.IP + "/udcap/get_autoupdater_xml");
            AutoUpdaterDotNET.AutoUpdater.ReportErrors = true;
        }
        #endregion 语言切换 检查版本 


        /// <summary>
        /// Runs when a text box's IsKeyboardFocused changes. Only the loss of focus on the four
        /// output fields is acted on.
        /// </summary>
        private void IsKeyboardFocusedChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
            if (sender is TextBox)
            {
                var textBox = sender as TextBox;
                // Only an output that is switched on takes the new address at once.
                if (!textBox.IsKeyboardFocused)
                {
                    switch (textBox.Name)
                    {
                        case "VMC_IP":
                        case "VMC_Port":
                            // Passes null sender and args, which VMC_Checked does not read. The
                            // full check runs again and either restarts sending with the new
                            // address or unticks the box.
                            if (VMC_Check.IsChecked == true) VMC_Checked(null, null);
                            break;
                        case "OSC_IP":
                        case "OSC_Port":
                            if (OSC_Check.IsChecked == true) OSC_Checked(null, null);
                            break;

                    }
                }
            }
        }

        /// <summary>
        /// Same open-on-enter, close-on-leave behavior as popup1, for the second popup.
        /// </summary>
        private void HandleMouseEnter(object sender, MouseEventArgs e)
        {
            popup.IsOpen = true;
        }

        private void HandleMouseLeave(object sender, MouseEventArgs e)
        {
            popup.IsOpen = false;
        }

        //窗口界面
        private void UserAgree_Exit_Btn(object sender, MouseButtonEventArgs e)
        {
            Grid_UserAgree.Visibility = Visibility.Hidden;
        }
        private void Privacy_Exit_Btn(object sender, MouseButtonEventArgs e)
        {
            Grid_Privacy.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Loads the saved VR space settings before VRSetting_InitialData builds the page. The
        /// thread culture is fixed to en-US first so float.TryParse reads '.' as the decimal point.
        /// That keeps the decimal separator apart from the commas in the stored value list.
        /// </summary>
        private void VRSetting_Show()
        {
            System.Globalization.CultureInfo changedCulture;
            changedCulture = new System.Globalization.CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = changedCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = changedCulture;
            // RefreshSection drops the cached appSettings so the values written elsewhere with
            // cfg.Save are read again.
            ConfigurationManager.RefreshSection("appSettings");
            if (Current != null)
            {
                Current.Focusable = true;
            }

            bool.TryParse(ConfigurationManager.AppSettings["VRSpaceCustom"], out var isCustom);
            if (isCustom)
            {
                // The stored string must have at least Custom.Count comma-separated parts, or
                // valueStr[i] throws. For example, "1.5,2,3" with three entries fills Custom with
                // 1.5, 2 and 3.
                var valueStr = ConfigurationManager.AppSettings["VRSpaceCustomValueStr"].Split(",");
                for (int i = 0; i < Custom.Count; i++)
                {
                    // A part that does not parse is stored as 0 rather than stopping the loop.
                    _ = float.TryParse(valueStr[i], out var value);
                    Custom[i] = value;
                }
            }
            // A missing or unparsable index becomes 0, which selects the first plan.
            _ = int.TryParse(ConfigurationManager.AppSettings["VRSpaceSelectedIndex"], out var selectedIndex);
            PlanSelection.SelectedIndex = selectedIndex;

            VRSetting_InitialData();
        }

    }


}
