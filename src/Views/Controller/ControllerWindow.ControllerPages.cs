/*
 * Shows live glove input on the controller pages of this WPF window and keeps the page's settings
 * controls in step with _CalibrationManager. StartGloveDataGet reads both hands' input on the
 * calling thread, then queues all element updates to the Dispatcher. Those updates go to whichever
 * of the two pages is visible, and a spoken cue plays when a hand's thumbstick flag changes. The
 * thumbstick checkboxes hold the last state seen. InitSettingValues fills them, along with the
 * range sliders, dead-zone sliders and vibration flags, so the first poll that follows finds
 * nothing changed. The dead-zone handlers write slider moves back through the same factor of 20
 * used when seeding, and the other handlers drag, hide or minimize the window and open the
 * calibration window.
 */
using System;
using System.Configuration;
using System.Media;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using VelbeDor.Models;
using VelbeDor.Services;
using VelbeDor.Setting;
using VelbeDor.Views;
using VelbeDor.Views.Controller;

namespace VelbeDor.Views.Controller
{
    /// <summary>
    /// ControllerWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ControllerWindow : Window
    {
        /// <summary>
        /// Reads one snapshot per hand, then applies it on the UI thread. The state argument is
        /// ignored. Each call either updates the first-calibration page or the settings page, never
        /// both, and then checks the left and right thumbstick flags in that order.
        /// </summary>
        private void StartGloveDataGet(object? state)
        {
            // Both hands are read before marshalling, so the queued lambda works from these
            // captured snapshots rather than re-reading the manager on the UI thread.
            var LeftGlove = _CalibrationManager.GetGloveInputData(Models.HandType.Left);
            var RightGlove = _CalibrationManager.GetGloveInputData(Models.HandType.Right);

            // WPF elements may only be touched on their dispatcher thread. BeginInvoke queues the
            // work and returns at once, and Background priority places it below input and
            // rendering work.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                #region
                float PosX = 0f;
                float PosY = 0f;
                // For axis values in -1..1 this maps the stick onto a 0..110 box centred at 55. Y
                // is negated because screen Y grows downward, so joyX=0.5, joyY=0.5 gives (82.5,
                // 27.5), which is right of and above centre.
                PosX = 55.0f * (1 + LeftGlove.joyX);
                PosY = 55.0f * (1 - LeftGlove.joyY);
                // The first-calibration page is checked first. If it is visible, the settings page
                // is not updated on this call, and if neither page is visible only the thumbstick
                // checks below run.
                if (ControllerPart1.Visibility == Visibility.Visible)//首次校准窗口
                {
                    LJoystickPoint.Center = new Point(PosX, PosY);
                    // The readout label is offset 9 left and 4 down from the dot it follows.
                    LJoystickTextFollow.Center = new Point(PosX - 9, PosY + 4);
                    LJoystickText.Text = Math.Round(LeftGlove.joyX, 2) + ", " + Math.Round(LeftGlove.joyY, 2);
                    // && binds tighter than ||, so the stick counts as active when both axes are
                    // non-zero or the stick button is down. For example, joyX=0.4 with joyY=0 and
                    // no button shows as idle.
                    if (LeftGlove.joyX != 0 && LeftGlove.joyY != 0 || LeftGlove.joyButton)
                    {
                        if (LeftGlove.joyButton)
                            LJoystickImg.Source = JoyActiveImg;
                        else
                            LJoystickImg.Source = JoyDefaultImg;
                        LJoystickLine.Stroke = ActiveColor;
                        LJoystickActive.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        LJoystickImg.Source = JoyDefaultImg;
                        LJoystickLine.Stroke = DefaultColor;
                        LJoystickActive.Visibility = Visibility.Collapsed;
                    }

                    // Each control follows one pattern: pressed means active image, ActiveColor
                    // line and the highlight made Visible, while released restores the default
                    // image and DefaultColor and collapses the highlight.
                    if (LeftGlove.aButton)
                    {
                        LBtnAImg.Source = ABtnActiveImg;
                        LBtnALine.Stroke = ActiveColor;
                        LBtnAActive.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        LBtnAImg.Source = ABtnDefaultImg;
                        LBtnALine.Stroke = DefaultColor;
                        LBtnAActive.Visibility = Visibility.Collapsed;
                    }

                    if (LeftGlove.bButton)
                    {
                        LBtnBImg.Source = BBtnActiveImg;
                        LBtnBLine.Stroke = ActiveColor;
                        LBtnBActive.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        LBtnBImg.Source = BBtnDefaultImg;
                        LBtnBLine.Stroke = DefaultColor;
                        LBtnBActive.Visibility = Visibility.Collapsed;
                    }

                    // This runs after the A and B blocks, so a menu press lights both buttons even
                    // when aButton and bButton are false. Placing it before them would let their
                    // else branches turn the highlight back off.
                    if (LeftGlove.menu)//ABbutton
                    {
                        LBtnAImg.Source = ABtnActiveImg;
                        LBtnALine.Stroke = ActiveColor;
                        LBtnAActive.Visibility = Visibility.Visible;
                        LBtnBImg.Source = BBtnActiveImg;
                        LBtnBLine.Stroke = ActiveColor;
                        LBtnBActive.Visibility = Visibility.Visible;
                    }

                    // The trigger, grip and trackpad all share the generic
                    // BtnActiveImg/BtnDefaultImg pair rather than per-control images.
                    if (LeftGlove.trgButton)
                    {
                        LTriggerImg.Source = BtnActiveImg;
                        LTriggerLine.Stroke = ActiveColor;
                        LTriggerActive.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        LTriggerImg.Source = BtnDefaultImg;
                        LTriggerLine.Stroke = DefaultColor;
                        LTriggerActive.Visibility = Visibility.Collapsed;
                    }

                    if (LeftGlove.grabTouch)
                    {
                        LGripImg.Source = BtnActiveImg;
                        LGripLine.Stroke = ActiveColor;
                        LGripActive.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        LGripImg.Source = BtnDefaultImg;
                        LGripLine.Stroke = DefaultColor;
                        LGripActive.Visibility = Visibility.Collapsed;
                    }

                    if (LeftGlove.trackpad_touch)
                    {
                        LTrackPadImg.Source = BtnActiveImg;
                        LTrackPadLine.Stroke = ActiveColor;
                        LTrackPadActive.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        LTrackPadImg.Source = BtnDefaultImg;
                        LTrackPadLine.Stroke = DefaultColor;
                        LTrackPadActive.Visibility = Visibility.Collapsed;
                    }
                }
                else if (ControllerSetting.Visibility == Visibility.Visible)//校准设置窗口
                {
                    // The settings page has only the dot, the label and the images. It has no
                    // lines or highlight overlays, so only image sources change here.
                    LJoystickPoint2.Center = new Point(PosX, PosY);
                    LJoystickTextFollow2.Center = new Point(PosX - 9, PosY + 4);
                    LJoystickText2.Text = Math.Round(LeftGlove.joyX, 2) + ", " + Math.Round(LeftGlove.joyY, 2);
                    // Same activity rule as the first page: both axes non-zero, or the stick
                    // button down.
                    if (LeftGlove.joyX != 0 && LeftGlove.joyY != 0 || LeftGlove.joyButton)
                    {
                        if (LeftGlove.joyButton)
                            LJoystickImg2.Source = JoyActiveImg;
                        else
                            LJoystickImg2.Source = JoyDefaultImg;
                    }
                    else
                    {
                        LJoystickImg2.Source = JoyDefaultImg;
                    }

                    if (LeftGlove.trgButton)
                    {
                        LTriggerImg2.Source = BtnActiveImg;
                    }
                    else
                    {
                        LTriggerImg2.Source = BtnDefaultImg;
                    }

                    if (LeftGlove.grabTouch)
                    {
                        LGripImg2.Source = BtnActiveImg;
                    }
                    else
                    {
                        LGripImg2.Source = BtnDefaultImg;
                    }

                    if (LeftGlove.trackpad_touch)
                    {
                        LTrackPadImg2.Source = BtnActiveImg;
                    }
                    else
                    {
                        LTrackPadImg2.Source = BtnDefaultImg;
                    }
                }
                #endregion

                #region RightGloveData handle
                // The same mapping is reused for the right hand, with PosX and PosY overwritten
                // from RightGlove.
                PosX = 0f;
                PosY = 0f;
                PosX = 55.0f * (1 + RightGlove.joyX);
                PosY = 55.0f * (1 - RightGlove.joyY);
                // The same page choice as for the left hand, so both hands always update the same
                // page on one call.
                if (ControllerPart1.Visibility == Visibility.Visible)//首次校准窗口
                {
                    RJoystickPoint.Center = new Point(PosX, PosY);
                    RJoystickTextFollow.Center = new Point(PosX - 9, PosY + 4);
                    RJoystickText.Text = Math.Round(RightGlove.joyX, 2) + ", " + Math.Round(RightGlove.joyY, 2);
                    if (RightGlove.joyX != 0 && RightGlove.joyY != 0 || RightGlove.joyButton)
                    {
                        if (RightGlove.joyButton)
                            RJoystickImg.Source = JoyActiveImg;
                        else
                            RJoystickImg.Source = JoyDefaultImg;
                        RJoystickLine.Stroke = ActiveColor;
                        RJoystickActive.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        RJoystickImg.Source = JoyDefaultImg;
                        RJoystickLine.Stroke = DefaultColor;
                        RJoystickActive.Visibility = Visibility.Collapsed;
                    }

                    if (RightGlove.aButton)
                    {
                        RBtnAImg.Source = ABtnActiveImg;
                        RBtnALine.Stroke = ActiveColor;
                        RBtnAActive.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        RBtnAImg.Source = ABtnDefaultImg;
                        RBtnALine.Stroke = DefaultColor;
                        RBtnAActive.Visibility = Visibility.Collapsed;
                    }

                    if (RightGlove.bButton)
                    {
                        RBtnBImg.Source = BBtnActiveImg;
                        RBtnBLine.Stroke = ActiveColor;
                        RBtnBActive.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        RBtnBImg.Source = BBtnDefaultImg;
                        RBtnBLine.Stroke = DefaultColor;
                        RBtnBActive.Visibility = Visibility.Collapsed;
                    }
                    // As on the left, menu runs after A and B and overrides their released state.
                    if (RightGlove.menu)//ABbutton
                    {
                        RBtnAImg.Source = ABtnActiveImg;
                        RBtnALine.Stroke = ActiveColor;
                        RBtnAActive.Visibility = Visibility.Visible;
                        RBtnBImg.Source = BBtnActiveImg;
                        RBtnBLine.Stroke = ActiveColor;
                        RBtnBActive.Visibility = Visibility.Visible;
                    }

                    if (RightGlove.trgButton)
                    {
                        RTriggerImg.Source = BtnActiveImg;
                        RTriggerLine.Stroke = ActiveColor;
                        RTriggerActive.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        RTriggerImg.Source = BtnDefaultImg;
                        RTriggerLine.Stroke = DefaultColor;
                        RTriggerActive.Visibility = Visibility.Collapsed;
                    }

                    if (RightGlove.grabTouch)
                    {
                        RGripImg.Source = BtnActiveImg;
                        RGripLine.Stroke = ActiveColor;
                        RGripActive.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        RGripImg.Source = BtnDefaultImg;
                        RGripLine.Stroke = DefaultColor;
                        RGripActive.Visibility = Visibility.Collapsed;
                    }

                    if (RightGlove.trackpad_touch)
                    {
                        RTrackPadImg.Source = BtnActiveImg;
                        RTrackPadLine.Stroke = ActiveColor;
                        RTrackPadActive.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        RTrackPadImg.Source = BtnDefaultImg;
                        RTrackPadLine.Stroke = DefaultColor;
                        RTrackPadActive.Visibility = Visibility.Collapsed;
                    }
                }
                else if (ControllerSetting.Visibility == Visibility.Visible)//校准设置窗口
                {
                    RJoystickPoint2.Center = new Point(PosX, PosY);
                    RJoystickTextFollow2.Center = new Point(PosX - 9, PosY + 4);
                    RJoystickText2.Text = Math.Round(RightGlove.joyX, 2) + ", " + Math.Round(RightGlove.joyY, 2);
                    // The right stick on the settings page uses the same activity rule, changing
                    // only the image.
                    if (RightGlove.joyX != 0 && RightGlove.joyY != 0 || RightGlove.joyButton)
                    {
                        if (RightGlove.joyButton)
                            RJoystickImg2.Source = JoyActiveImg;
                        else
                            RJoystickImg2.Source = JoyDefaultImg;
                    }
                    else
                    {
                        RJoystickImg2.Source = JoyDefaultImg;
                    }

                    if (RightGlove.trgButton)
                    {
                        RTriggerImg2.Source = BtnActiveImg;
                    }
                    else
                    {
                        RTriggerImg2.Source = BtnDefaultImg;
                    }

                    if (RightGlove.grabTouch)
                    {
                        RGripImg2.Source = BtnActiveImg;
                    }
                    else
                    {
                        RGripImg2.Source = BtnDefaultImg;
                    }

                    if (RightGlove.trackpad_touch)
                    {
                        RTrackPadImg2.Source = BtnActiveImg;
                    }
                    else
                    {
                        RTrackPadImg2.Source = BtnDefaultImg;
                    }
                }
                #endregion

                // This runs on every call whatever page is visible. The checkbox serves as the
                // last-seen state, so a cue plays only on a transition.
                bool left_thumbstickOn = _CalibrationManager.GetThumbOn(Models.HandType.Left);
                // IsChecked is bool?, so a null checkbox state also counts as differing from
                // either flag value.
                if (CheckBox_LTb.IsChecked != left_thumbstickOn)
                {
                    // While _isInitializing is set, the checkbox is synced silently and no cue
                    // plays.
                    if (!_isInitializing) // 只在用户交互时触发
                    {
                        if (left_thumbstickOn)
                        {
                            SoundPlayer LTH_Player = new SoundPlayer();
                            // LanguageIndex "0", "1" and "2" pick the zh, en and jp recordings.
                            // Any other value leaves SoundLocation unset.
                            switch (OSCManager.LanguageIndex)
                            {
                                case "0":
                                    // 设置音频文件路径
                                    LTH_Player.SoundLocation = AppDomain.CurrentDomain.BaseDirectory + "/Icons/Media/l_thumb_on_zh.wav";
                                    break;
                                case "1":
                                    // 设置音频文件路径
                                    LTH_Player.SoundLocation = AppDomain.CurrentDomain.BaseDirectory + "/Icons/Media/l_thumb_on_en.wav";
                                    break;
                                case "2":
                                    // 设置音频文件路径
                                    LTH_Player.SoundLocation = AppDomain.CurrentDomain.BaseDirectory + "/Icons/Media/l_thumb_on_jp.wav";
                                    break;
                            }
                            // 异步加载音频文件
                            LTH_Player.LoadAsync();
                            // 播放音频
                            LTH_Player.Play();
                        }
                        else
                        {
                            // The off cue uses the same language mapping with the _off_ file
                            // names. Like the on cue, it is started with LoadAsync followed
                            // directly by Play.
                            SoundPlayer LTH_Player = new SoundPlayer();
                            switch (OSCManager.LanguageIndex)
                            {
                                case "0":
                                    // 设置音频文件路径
                                    LTH_Player.SoundLocation = AppDomain.CurrentDomain.BaseDirectory + "/Icons/Media/l_thumb_off_zh.wav";
                                    break;
                                case "1":
                                    // 设置音频文件路径
                                    LTH_Player.SoundLocation = AppDomain.CurrentDomain.BaseDirectory + "/Icons/Media/l_thumb_off_en.wav";
                                    break;
                                case "2":
                                    // 设置音频文件路径
                                    LTH_Player.SoundLocation = AppDomain.CurrentDomain.BaseDirectory + "/Icons/Media/l_thumb_off_jp.wav";
                                    break;
                            }
                            // 异步加载音频文件
                            LTH_Player.LoadAsync();
                            // 播放音频
                            LTH_Player.Play();
                        }
                    }
                    // Storing the new flag makes the next call see no difference, so each
                    // transition plays its cue once.
                    CheckBox_LTb.IsChecked = left_thumbstickOn;
                    // Returning here skips the right-hand check for this call. If both flags
                    // change together, the left cue plays now and the right cue on the following
                    // call.
                    return;
                }

                // Reached only when the left checkbox already matched its flag.
                bool right_thumbstickOn = _CalibrationManager.GetThumbOn(Models.HandType.Right);
                if (CheckBox_RTb.IsChecked != right_thumbstickOn)
                {
                    if (!_isInitializing) // 只在用户交互时触发
                    {
                        if (right_thumbstickOn)
                        {
                            SoundPlayer RTH_Player = new SoundPlayer();
                            switch (OSCManager.LanguageIndex)
                            {
                                case "0":
                                    // 设置音频文件路径
                                    RTH_Player.SoundLocation = AppDomain.CurrentDomain.BaseDirectory + "/Icons/Media/r_thumb_on_zh.wav";
                                    break;
                                case "1":
                                    // 设置音频文件路径
                                    RTH_Player.SoundLocation = AppDomain.CurrentDomain.BaseDirectory + "/Icons/Media/r_thumb_on_en.wav";
                                    break;
                                case "2":
                                    // 设置音频文件路径
                                    RTH_Player.SoundLocation = AppDomain.CurrentDomain.BaseDirectory + "/Icons/Media/r_thumb_on_jp.wav";
                                    break;
                            }
                            // The right cues load synchronously on the UI thread before Play,
                            // unlike the left cues, which use LoadAsync.
                            RTH_Player.Load();
                            RTH_Player.Play();
                        }
                        else
                        {
                            SoundPlayer RTH_Player = new SoundPlayer();
                            switch (OSCManager.LanguageIndex)
                            {
                                case "0":
                                    // 设置音频文件路径
                                    RTH_Player.SoundLocation = AppDomain.CurrentDomain.BaseDirectory + "/Icons/Media/r_thumb_off_zh.wav";
                                    break;
                                case "1":
                                    // 设置音频文件路径
                                    RTH_Player.SoundLocation = AppDomain.CurrentDomain.BaseDirectory + "/Icons/Media/r_thumb_off_en.wav";
                                    break;
                                case "2":
                                    // 设置音频文件路径
                                    RTH_Player.SoundLocation = AppDomain.CurrentDomain.BaseDirectory + "/Icons/Media/r_thumb_off_jp.wav";
                                    break;
                            }
                            RTH_Player.Load();
                            RTH_Player.Play();
                        }
                    }
                    // Stored after any cue so the next poll treats this state as already seen.
                    CheckBox_RTb.IsChecked = right_thumbstickOn;
                }
            }));
        }

        /// <summary>
        /// Lets the window be dragged by a border.
        /// </summary>
        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                try
                {
                    // DragMove throws InvalidOperationException unless the left button is still
                    // down. The check covers the common case, and the catch covers a release
                    // between the check and the call.
                    if (Mouse.LeftButton == MouseButtonState.Pressed)
                    {
                        DragMove();
                    }
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        /// <summary>
        /// Hides rather than closes, so the window instance and its state remain and it can be
        /// shown again.
        /// </summary>
        private void Exit_Btn(object sender, MouseButtonEventArgs e)
        {
            this.Hide();
        }
        /// <summary>
        /// Minimizes the window rather than hiding it.
        /// </summary>
        private void Minimize_Btn(object sender, MouseButtonEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Opens or brings forward the calibration window for the shared _CalibrationManager.
        /// </summary>
        private void ButtonCalibration(object sender, RoutedEventArgs e)
        {
            // With no calibrations recorded, the button does nothing and no window is created or
            // shown.
            if (_CalibrationManager.GetCalibrationCount() == 0)
                return;

            // A window on screen is brought forward; a hidden one is replaced by a new instance,
            // which starts again at the centre page.
            if (!_ControllerCalibrationWindow.IsVisible)
                _ControllerCalibrationWindow = new ControllerCalibrationWindow(_CalibrationManager);
            // Owning makes the calibration window stay above this one and minimize with it.
            // CenterOwner takes effect when a window is first shown.
            _ControllerCalibrationWindow.Owner = this;
            _ControllerCalibrationWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Show does not wait for the window to close, and Activate brings an already-open
            // window to the front.
            _ControllerCalibrationWindow.Show();
            _ControllerCalibrationWindow.Activate();
        }

        /// <summary>
        /// Seeds every settings control from stored values.
        /// </summary>
        private void InitSettingValues()
        {
            // Drops the cached appSettings section so values written to the config file since the
            // last read are picked up.
            ConfigurationManager.RefreshSection("appSettings");
            // A missing or unparsable value makes TryParse yield false, so the module checkbox
            // then starts unchecked.
            bool.TryParse(ConfigurationManager.AppSettings["Controller_Module"], out bool Module_Checker);
            CheckBox_Module.IsChecked = Module_Checker;

            float leftTrackpadMin = 0.5f;
            float leftTrackpadMax = 1f;
            float leftTriggerMin = 0.25f;
            float leftTriggerMax = 0.5f;
            float leftGrabMin = 0.5f;
            float leftGrabMax = 1f;
            float leftDeadZone = 0.15f;
            // Each local is overwritten by the manager's value, and the manager's getters decide
            // the actual values.
            leftTrackpadMin = _CalibrationManager.GetTrackpadValue(Models.HandType.Left);
            leftTrackpadMax = _CalibrationManager.GetTrackpadValueMax(Models.HandType.Left);
            leftTriggerMin = _CalibrationManager.GetTriggerValueMin(Models.HandType.Left);
            leftTriggerMax = _CalibrationManager.GetTriggerValue(Models.HandType.Left);
            leftGrabMin = _CalibrationManager.GetGrabValue(Models.HandType.Left);
            leftGrabMax = _CalibrationManager.GetGrabValueMax(Models.HandType.Left);
            leftDeadZone = _CalibrationManager.GetDeadZone(Models.HandType.Left);

            //trigger threshold
            TriggerRate_LTP.Text = (Convert.ToInt32(Math.Round(leftTrackpadMin, 2) * 100)).ToString() + "%" + "-" + (Convert.ToInt32(Math.Round(leftTrackpadMax, 2) * 100)).ToString() + "%";
            // Ranges are shown as whole percents, and slider step n stands for (n+1)*10%. For
            // example, min 0.5 and max 1.0 show "50%-100%" and set steps 4 and 9. The cast
            // truncates, so 0.25 gives 1.5 and then step 1.
            int startStep = (int)(leftTrackpadMin * 10 - 1);
            // Values at or below 0.1 would give step 0 or less, so the start and end steps are
            // clamped to 0.
            SliderArrange_LTP.StartValue = (startStep > 0) ? startStep : 0;
            int endStep = (int)(leftTrackpadMax * 10 - 1);
            SliderArrange_LTP.EndValue = (endStep > 0) ? endStep : 0;
            // The same conversion for the trigger range: 0.25 to 0.5 shows "25%-50%" with steps 1
            // and 4.
            TriggerRate_LTrg.Text = (Convert.ToInt32(Math.Round(leftTriggerMin, 2) * 100)).ToString() + "%" + "-" + (Convert.ToInt32(Math.Round(leftTriggerMax, 2) * 100)).ToString() + "%";
            startStep = (int)(leftTriggerMin * 10 - 1);
            SliderArrange_LTrg.StartValue = (startStep > 0) ? startStep : 0;
            endStep = (int)(leftTriggerMax * 10 - 1);
            SliderArrange_LTrg.EndValue = (endStep > 0) ? endStep : 0;
            // The same conversion for the grab range.
            TriggerRate_LGrp.Text = (Convert.ToInt32(Math.Round(leftGrabMin, 2) * 100)).ToString() + "%" + "-" + (Convert.ToInt32(Math.Round(leftGrabMax, 2) * 100)).ToString() + "%";
            startStep = (int)(leftGrabMin * 10 - 1);
            SliderArrange_LGrp.StartValue = (startStep > 0) ? startStep : 0;
            endStep = (int)(leftGrabMax * 10 - 1);
            SliderArrange_LGrp.EndValue = (endStep > 0) ? endStep : 0;

            // Math.Round(v, 2) * 100 goes through Convert.ToInt32, so 0.15 shows "15%".
            DeadZone_L.Text = (Convert.ToInt32(Math.Round(leftDeadZone, 2) * 100)).ToString() + "%";
            // Each dead-zone slider step is worth 0.05, so 0.15 becomes 3. The ValueChanged
            // handler applies the inverse.
            DeadZoneSlider_L.Value = leftDeadZone * 20;

            float rightTrackpadMin = 0.5f;
            float rightTrackpadMax = 1f;
            float rightTriggerMin = 0.25f;
            float rightTriggerMax = 0.5f;
            float rightGrabMin = 0.5f;
            float rightGrabMax = 1f;
            float rightDeadZone = 0.15f;
            // The right hand reuses startStep and endStep and the same step and percent
            // conversions as the left.
            rightTrackpadMin = _CalibrationManager.GetTrackpadValue(Models.HandType.Right);
            rightTrackpadMax = _CalibrationManager.GetTrackpadValueMax(Models.HandType.Right);
            rightTriggerMin = _CalibrationManager.GetTriggerValueMin(Models.HandType.Right);
            rightTriggerMax = _CalibrationManager.GetTriggerValue(Models.HandType.Right);
            rightGrabMin = _CalibrationManager.GetGrabValue(Models.HandType.Right);
            rightGrabMax = _CalibrationManager.GetGrabValueMax(Models.HandType.Right);
            rightDeadZone = _CalibrationManager.GetDeadZone(Models.HandType.Right);

            //trigger threshold
            TriggerRate_RTP.Text = (Convert.ToInt32(Math.Round(rightTrackpadMin, 2) * 100)).ToString() + "%" + "-" + (Convert.ToInt32(Math.Round(rightTrackpadMax, 2) * 100)).ToString() + "%";
            startStep = (int)(rightTrackpadMin * 10 - 1);
            SliderArrange_RTP.StartValue = (startStep > 0) ? startStep : 0;
            endStep = (int)(rightTrackpadMax * 10 - 1);
            SliderArrange_RTP.EndValue = (endStep > 0) ? endStep : 0;
            TriggerRate_RTrg.Text = (Convert.ToInt32(Math.Round(rightTriggerMin, 2) * 100)).ToString() + "%" + "-" + (Convert.ToInt32(Math.Round(rightTriggerMax, 2) * 100)).ToString() + "%";
            startStep = (int)(rightTriggerMin * 10 - 1);
            SliderArrange_RTrg.StartValue = (startStep > 0) ? startStep : 0;
            endStep = (int)(rightTriggerMax * 10 - 1);
            SliderArrange_RTrg.EndValue = (endStep > 0) ? endStep : 0;
            TriggerRate_RGrp.Text = (Convert.ToInt32(Math.Round(rightGrabMin, 2) * 100)).ToString() + "%" + "-" + (Convert.ToInt32(Math.Round(rightGrabMax, 2) * 100)).ToString() + "%";
            startStep = (int)(rightGrabMin * 10 - 1);
            SliderArrange_RGrp.StartValue = (startStep > 0) ? startStep : 0;
            endStep = (int)(rightGrabMax * 10 - 1);
            SliderArrange_RGrp.EndValue = (endStep > 0) ? endStep : 0;

            DeadZone_R.Text = (Convert.ToInt32(Math.Round(rightDeadZone, 2) * 100)).ToString() + "%";
            DeadZoneSlider_R.Value = rightDeadZone * 20;

            // Each enable checkbox takes its initial state straight from the manager's per-hand
            // flags.
            CheckBox_LTP.IsChecked = _CalibrationManager.GetTrackpadOn(Models.HandType.Left);
            // This checkbox is seeded from the same GetThumbOn value the glove poll compares
            // against. The first poll therefore sees no change and plays no cue for the stored
            // state.
            CheckBox_LTb.IsChecked = _CalibrationManager.GetThumbOn(Models.HandType.Left);
            CheckBox_LTrg.IsChecked = _CalibrationManager.GetTriggerOn(Models.HandType.Left);
            CheckBox_LGrp.IsChecked = _CalibrationManager.GetGrabOn(Models.HandType.Left);
            CheckBox_RTP.IsChecked = _CalibrationManager.GetTrackpadOn(Models.HandType.Right);
            CheckBox_RTb.IsChecked = _CalibrationManager.GetThumbOn(Models.HandType.Right);
            CheckBox_RTrg.IsChecked = _CalibrationManager.GetTriggerOn(Models.HandType.Right);
            CheckBox_RGrp.IsChecked = _CalibrationManager.GetGrabOn(Models.HandType.Right);

            // VIBRATION
            bool.TryParse(ConfigurationManager.AppSettings["L_Vibartion_Enable"], out bool L_VibrationEnable);
            CheckBox_LeftVibration.IsChecked = L_VibrationEnable;
            // The parsed flag is pushed to _DeviceManager as well as shown, so the device state
            // matches the checkbox from the start.
            _DeviceManager.SetVibrationEnable(HandType.Left, L_VibrationEnable);

            bool.TryParse(ConfigurationManager.AppSettings["R_Vibartion_Enable"], out bool R_VibrationEnable);
            CheckBox_RightVibration.IsChecked = R_VibrationEnable;
            // Like the left flag, a missing R_Vibartion_Enable key leaves vibration off.
            _DeviceManager.SetVibrationEnable(HandType.Right, R_VibrationEnable);
        }

        /// <summary>
        /// Handles only the two dead-zone sliders, dispatching on their XAML names. Any other
        /// slider name changes nothing.
        /// </summary>
        private void TriggerRateSlider_LTP_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Expects a Slider sender, because the switch reads its Name.
            switch ((sender as Slider).Name)
            {
                case "DeadZoneSlider_L":
                    {
                        // ValueChanged can fire while the XAML is still loading, before the label
                        // exists. The return skips both the label and the save in that case.
                        if (DeadZone_L == null) { return; }
                        // The label shows the slider step times 5, so step 3 shows "15%".
                        DeadZone_L.Text = (DeadZoneSlider_L.Value * 5) + "%";
                        // This is the inverse of the seeding in InitSettingValues, so step 3 saves
                        // 0.15. The null-conditional skips saving while _CalibrationManager is
                        // unset.
                        _CalibrationManager?.SetDeadZone(HandType.Left, (float)(DeadZoneSlider_L.Value / 20));
                        break;
                    }
                case "DeadZoneSlider_R":
                    {
                        if (DeadZone_R == null) { return; }
                        DeadZone_R.Text = (DeadZoneSlider_R.Value * 5) + "%";
                        // The same step-to-percent and step-to-fraction conversion for the right
                        // hand.
                        _CalibrationManager?.SetDeadZone(HandType.Right, (float)(DeadZoneSlider_R.Value / 20));
                        break;
                    }
            }
        }

        /// <summary>
        /// Moves the slider to the step under the click. Any sender that is not a Slider is
        /// ignored.
        /// </summary>
        private void DeadZoneSlider_L_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Slider slider)
            {
                // The position is relative to the slider, so X is measured from its left edge.
                Point mousePosition = e.GetPosition(slider);

                // Math.Round on a double rounds halves to even: X=40 gives 4.499 and then 4, and
                // X=44.45 gives 5. WPF's Slider coerces the result into its Minimum..Maximum
                // range.
                slider.Value = Math.Round((mousePosition.X / 8.89f));
            }
        }
    }
}
