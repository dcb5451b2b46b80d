using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VelbeDor.Models;
using VelbeDor.Services;
using VelbeDor.Setting;
using VelbeDor.Views.Controller;
using static VelbeDor.Models.CalibrationDataModel;

namespace VelbeDor
{
    /// <summary>
    /// Per-joint Coefficient/Offset/Balance of each hand, read and written through
    /// CalibrationManager, plus entries to the controller window pages and the settings window.
    /// </summary>
    public partial class HandSettingWindow : Window
    {
        private readonly CalibrationManager _calibrationManager;
        private readonly ControllerWindow _controllerWindow;
        private readonly SettingWindow _settingWindow;

        public HandSettingWindow(CalibrationManager calibrationManager, ControllerWindow controllerWindow, SettingWindow settingWindow)
        {
            InitializeComponent();
            _calibrationManager = calibrationManager;
            _controllerWindow = controllerWindow;
            _settingWindow = settingWindow;
            JointSelection.ItemsSource = MeasuredJoints.Select(j => $"{j.Bone} {j.Axis}").ToArray();
            JointSelection.SelectedIndex = 0;
        }

        private HandType SelectedHand => HandSelection.SelectedIndex == 1 ? HandType.Right : HandType.Left;

        /// <summary>
        /// Re-reads the selected joint's values (after a language change, a selection change or
        /// an edit). The texts are literal, so nothing else changes with the language. A hand whose
        /// glove has sent no data yet has no parameters: "-" and no Apply.
        /// </summary>
        public void Reload()
        {
            if (JointSelection == null || JointSelection.SelectedIndex < 0) return;
            var (bone, axis) = MeasuredJoints[JointSelection.SelectedIndex];
            bool present = _calibrationManager.GetDeviceCalibrationData(SelectedHand) != null;
            CoefficientBox.Text = present ? Read(bone, axis, ParamType.Coefficient) : "-";
            OffsetBox.Text = present ? Read(bone, axis, ParamType.Offset) : "-";
            BalanceBox.Text = present ? Read(bone, axis, ParamType.Balance) : "-";
            ApplyButton.IsEnabled = present;
        }

        private string Read(BoneType bone, EulerType axis, ParamType param)
        {
            return _calibrationManager.GetDegreeParameter(SelectedHand, bone, axis, param).ToString("0.###", CultureInfo.InvariantCulture);
        }

        private void Selection_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_calibrationManager != null) Reload();
        }

        /// <summary>
        /// Writes the three values of the selected joint; a value that is not a number is left
        /// unchanged.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            var (bone, axis) = MeasuredJoints[JointSelection.SelectedIndex];
            Write(CoefficientBox.Text, bone, axis, ParamType.Coefficient);
            Write(OffsetBox.Text, bone, axis, ParamType.Offset);
            Write(BalanceBox.Text, bone, axis, ParamType.Balance);
            Reload();
        }

        private void Write(string text, BoneType bone, EulerType axis, ParamType param)
        {
            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                _calibrationManager.SetDegreeParameter(SelectedHand, value, bone, axis, param);
            }
        }

        /// <summary>
        /// Resets every joint of every connected hand to 1/0/0.5.
        /// </summary>
        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            _calibrationManager.ResetDegreeParameter();
            Reload();
        }

        /// <summary>
        /// Opens the controller window at the page in the button's Tag (0-5).
        /// </summary>
        private void ControllerPage_Click(object sender, RoutedEventArgs e)
        {
            _controllerWindow.Init(this, int.Parse((string)((Button)sender).Tag));
            _controllerWindow.Show();
            _controllerWindow.Activate();
        }

        private void Setting_Click(object sender, RoutedEventArgs e)
        {
            _settingWindow.Init(this);
            _settingWindow.Show();
            _settingWindow.Activate();
        }

        /// <summary>
        /// Hides instead of closing, so the same instance can be shown again.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            this.Hide();
            e.Cancel = true;
        }
    }
}
