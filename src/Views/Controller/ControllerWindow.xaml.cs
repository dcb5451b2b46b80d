/*
 * Shows one of six panels in a controller settings window, either when the window is opened
 * through Init or when the NavBar selection changes. Index 0 shows the three controller parts
 * together, and indexes 1 to 5 each show a single settings panel while hiding all the others. Init
 * stores the owning hand-setting window, applies the layout directly, syncs NavBar to the same
 * index, then refreshes the VR item's enabled state and the firmware panel. GetVersion fetches a
 * text body over HTTP synchronously and turns any failure into a logged null.
 */
using Microsoft.Extensions.Logging;
using Serilog.Core;
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using VelbeDor.Services;
using VelbeDor.Setting;
using VelbeDor.Views.Controller;
using MessageBox = System.Windows.MessageBox;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace VelbeDor.Views.Controller
{
    /// <summary>
    /// ControllerWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ControllerWindow : Window
    {
        /// <summary>
        /// Opens the window on a given page: index picks the panel as in the NavBar handler, and
        /// handSettingWindow is kept for later use. The steps run in order: layout first, then
        /// NavBar sync, then the VR and firmware refresh.
        /// </summary>
        public void Init(HandSettingWindow handSettingWindow, int index)
        {
            _HandSettingWindow = handSettingWindow;
            // An index outside 0 to 5 matches no case, so every panel keeps its current
            // visibility, and the index is still written to NavBar below.
            switch (index)
            {
                // Page 0 is the only page that shows more than one panel: ControllerPart1, 2 and 3
                // are all made visible.
                case 0:
                    ControllerPart1.Visibility = Visibility.Visible;
                    ControllerPart2.Visibility = Visibility.Visible;
                    ControllerPart3.Visibility = Visibility.Visible;
                    ControllerSetting.Visibility = Visibility.Hidden;
                    VibrationFeedback.Visibility = Visibility.Hidden;
                    GeneralSetting.Visibility = Visibility.Hidden;
                    VRSetting.Visibility = Visibility.Hidden;
                    FirmwareSetting.Visibility = Visibility.Hidden;
                    break;
                case 1:
                    ControllerPart1.Visibility = Visibility.Hidden;
                    ControllerPart2.Visibility = Visibility.Hidden;
                    ControllerPart3.Visibility = Visibility.Hidden;
                    ControllerSetting.Visibility = Visibility.Visible;
                    VibrationFeedback.Visibility = Visibility.Hidden;
                    GeneralSetting.Visibility = Visibility.Hidden;
                    VRSetting.Visibility = Visibility.Hidden;
                    FirmwareSetting.Visibility = Visibility.Hidden;
                    break;
                case 2:
                    ControllerPart1.Visibility = Visibility.Hidden;
                    ControllerPart2.Visibility = Visibility.Hidden;
                    ControllerPart3.Visibility = Visibility.Hidden;
                    ControllerSetting.Visibility = Visibility.Hidden;
                    VibrationFeedback.Visibility = Visibility.Visible;
                    GeneralSetting.Visibility = Visibility.Hidden;
                    VRSetting.Visibility = Visibility.Hidden;
                    FirmwareSetting.Visibility = Visibility.Hidden;
                    break;
                // The assignments are in a different order than in the other cases, but the result
                // is the same pattern: only VRSetting is visible.
                case 3:
                    VRSetting.Visibility = Visibility.Visible;
                    GeneralSetting.Visibility = Visibility.Hidden;
                    ControllerPart1.Visibility = Visibility.Hidden;
                    ControllerPart2.Visibility = Visibility.Hidden;
                    ControllerPart3.Visibility = Visibility.Hidden;
                    ControllerSetting.Visibility = Visibility.Hidden;
                    VibrationFeedback.Visibility = Visibility.Hidden;
                    FirmwareSetting.Visibility = Visibility.Hidden;
                    break;
                // Page 4 shows only FirmwareSetting; GeneralSetting is hidden here and is shown on
                // page 5 instead.
                case 4:
                    GeneralSetting.Visibility = Visibility.Hidden;
                    ControllerPart1.Visibility = Visibility.Hidden;
                    ControllerPart2.Visibility = Visibility.Hidden;
                    ControllerPart3.Visibility = Visibility.Hidden;
                    ControllerSetting.Visibility = Visibility.Hidden;
                    VibrationFeedback.Visibility = Visibility.Hidden;
                    VRSetting.Visibility = Visibility.Hidden;
                    FirmwareSetting.Visibility = Visibility.Visible;
                    break;
                case 5:
                    GeneralSetting.Visibility = Visibility.Visible;
                    ControllerPart1.Visibility = Visibility.Hidden;
                    ControllerPart2.Visibility = Visibility.Hidden;
                    ControllerPart3.Visibility = Visibility.Hidden;
                    ControllerSetting.Visibility = Visibility.Hidden;
                    VibrationFeedback.Visibility = Visibility.Hidden;
                    VRSetting.Visibility = Visibility.Hidden;
                    FirmwareSetting.Visibility = Visibility.Hidden;
                    break;
            }
            // Keeps the navigation list's highlighted item in step with the panel just shown. A
            // change here can also raise NavBar_SelectionChanged, which reapplies the same layout
            // later.
            NavBar.SelectedIndex = index;
            // Rechecked on every Init, so the VR item reflects the glove link status at the moment
            // the window is opened, not when it was created.
            VRSetting_Enable();
            FirmwareSetting_Init();
        }
        /// <summary>
        /// Enables the VR settings nav item only while the calibration manager reports a glove
        /// input link. It can be called again at any time to refresh the state after the link
        /// changes.
        /// </summary>
        public void VRSetting_Enable()
        {
            // A false status disables the item. This stops the user from selecting page 3 from the
            // list, though Init can still show that panel directly.
            if (!_CalibrationManager.GetGloveInputLinkStatus())
            {
                Item_VRSetting.IsEnabled = false;
            }
            else
            {
                Item_VRSetting.IsEnabled = true;
            }
        }

        /// <summary>
        /// Returns the response body as a string, or null if anything fails. Both .Result calls
        /// block the calling thread until the request and the body read complete, so a call from
        /// the UI thread freezes the window for that long.
        /// </summary>
        private string GetVersion(string url)
        {
            try
            {
                var response = httpClient.GetAsync(url).Result;
                // A non-success status code throws here. The catch below handles it, so for
                // example a 404 yields null just like a network error does.
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsStringAsync().Result;
            }
            catch (Exception ex)
            {
                // Logs the whole exception text, including the stack trace, because the exception
                // itself is swallowed.
                _logger.LogError($"{ex}");
                // Callers must treat null as meaning no version could be obtained.
                return null;
            }
        }
        /// <summary>
        /// Maps the selected NavBar index to the panel to show, with the same page numbering Init
        /// uses.
        /// </summary>
        private void NavBar_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // BeginInvoke returns at once and queues the work at Background priority. The panel
            // switch therefore runs only after higher-priority dispatcher work, such as input and
            // rendering, has been done.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                // The index is read when the queued work runs, not when the event fired. A
                // selection of -1, meaning nothing is selected, matches no case and leaves the
                // panels as they are.
                switch (NavBar.SelectedIndex)
                {
                    case 0:
                        ControllerPart1.Visibility = Visibility.Visible;
                        ControllerPart2.Visibility = Visibility.Visible;
                        ControllerPart3.Visibility = Visibility.Visible;
                        ControllerSetting.Visibility = Visibility.Hidden;
                        VibrationFeedback.Visibility = Visibility.Hidden;
                        GeneralSetting.Visibility = Visibility.Hidden;
                        VRSetting.Visibility = Visibility.Hidden;
                        FirmwareSetting.Visibility = Visibility.Hidden;
                        // The return statements only exit the queued lambda; they act like break
                        // in Init's switch.
                        return;
                    case 1:
                        ControllerPart1.Visibility = Visibility.Hidden;
                        ControllerPart2.Visibility = Visibility.Hidden;
                        ControllerPart3.Visibility = Visibility.Hidden;
                        ControllerSetting.Visibility = Visibility.Visible;
                        VibrationFeedback.Visibility = Visibility.Hidden;
                        GeneralSetting.Visibility = Visibility.Hidden;
                        VRSetting.Visibility = Visibility.Hidden;
                        FirmwareSetting.Visibility = Visibility.Hidden;
                        return;
                    case 2:
                        ControllerPart1.Visibility = Visibility.Hidden;
                        ControllerPart2.Visibility = Visibility.Hidden;
                        ControllerPart3.Visibility = Visibility.Hidden;
                        ControllerSetting.Visibility = Visibility.Hidden;
                        VibrationFeedback.Visibility = Visibility.Visible;
                        GeneralSetting.Visibility = Visibility.Hidden;
                        VRSetting.Visibility = Visibility.Hidden;
                        FirmwareSetting.Visibility = Visibility.Hidden;
                        return;
                    case 3:
                        VRSetting.Visibility = Visibility.Visible;
                        GeneralSetting.Visibility = Visibility.Hidden;
                        ControllerPart1.Visibility = Visibility.Hidden;
                        ControllerPart2.Visibility = Visibility.Hidden;
                        ControllerPart3.Visibility = Visibility.Hidden;
                        ControllerSetting.Visibility = Visibility.Hidden;
                        VibrationFeedback.Visibility = Visibility.Hidden;
                        FirmwareSetting.Visibility = Visibility.Hidden;
                        return;
                    case 4:
                        GeneralSetting.Visibility = Visibility.Hidden;
                        ControllerPart1.Visibility = Visibility.Hidden;
                        ControllerPart2.Visibility = Visibility.Hidden;
                        ControllerPart3.Visibility = Visibility.Hidden;
                        ControllerSetting.Visibility = Visibility.Hidden;
                        VibrationFeedback.Visibility = Visibility.Hidden;
                        VRSetting.Visibility = Visibility.Hidden;
                        FirmwareSetting.Visibility = Visibility.Visible;
                        return;
                    // Page 5 shows only GeneralSetting, the last panel in the numbering shared
                    // with Init.
                    case 5:
                        GeneralSetting.Visibility = Visibility.Visible;
                        ControllerPart1.Visibility = Visibility.Hidden;
                        ControllerPart2.Visibility = Visibility.Hidden;
                        ControllerPart3.Visibility = Visibility.Hidden;
                        ControllerSetting.Visibility = Visibility.Hidden;
                        VibrationFeedback.Visibility = Visibility.Hidden;
                        VRSetting.Visibility = Visibility.Hidden;
                        FirmwareSetting.Visibility = Visibility.Hidden;
                        return;
                }
            }));
        }
    }
}
