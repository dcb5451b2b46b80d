/*
 * Hosts the controller settings window: it loads OSC/VMC addresses and an offset preset into the
 * form, keeps a 16 ms timer calling StartGloveDataGet, and sends the controller priority choice to
 * a local HTTP endpoint. The constructor loads data from InitialData before it stores the injected
 * services, then reads the app settings and ends with the firmware setup. Show shows the window
 * first, then runs the setup passes and clears _isInitializing. Activated and Closed switch InPage
 * on and off. Closing is always cancelled, so the same instance is hidden and can be shown again.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Configuration;
using System.IO.Ports;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Windows.Media.Media3D;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using VelbeDor.Models;
using VelbeDor.Setting;
using VelbeDor.Services;
using VelbeDor.Views.Setting;
using Newtonsoft.Json;
using Serilog;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace VelbeDor.Views.Controller
{
    /// <summary>
    /// ControllerWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ControllerWindow : Window
    {
        private ControllerCalibrationWindow _ControllerCalibrationWindow;
        private CalibrationManager _CalibrationManager;
        private IDeviceManager _DeviceManager;
        private Timer _gloveDataTimer;
        /// <summary>
        /// Starts true and is cleared only at the end of Show, so it stays true through
        /// construction and the first setup pass.
        /// </summary>
        private bool _isInitializing = true;
        /// <summary>
        /// Each active image has a default counterpart, in four pairs: joystick, A button, B button
        /// and generic button.
        /// </summary>
        private readonly BitmapImage JoyActiveImg = new BitmapImage(new Uri("/Icons/circle-but-active-132x132.png", UriKind.Relative));
        private readonly BitmapImage ABtnActiveImg = new BitmapImage(new Uri("/Icons/a-but-active-62x55.png", UriKind.Relative));
        private readonly BitmapImage BBtnActiveImg = new BitmapImage(new Uri("/Icons/b-but-active-62x39.png", UriKind.Relative));
        private readonly BitmapImage BtnActiveImg = new BitmapImage(new Uri("/Icons/but-active-132x55.png", UriKind.Relative));
        private readonly BitmapImage JoyDefaultImg = new BitmapImage(new Uri("/Icons/circle-but-defualt-132x132.png", UriKind.Relative));
        private readonly BitmapImage ABtnDefaultImg = new BitmapImage(new Uri("/Icons/a-but-defualt-62x55.png", UriKind.Relative));
        private readonly BitmapImage BBtnDefaultImg = new BitmapImage(new Uri("/Icons/b-but-defualt-62x39.png", UriKind.Relative));
        private readonly BitmapImage BtnDefaultImg = new BitmapImage(new Uri("/Icons/but-defualt-132x55.png", UriKind.Relative));
        /// <summary>
        /// White at 0.8 alpha when active, and a grey of 0x66 per channel by default.
        /// </summary>
        private readonly SolidColorBrush ActiveColor = new SolidColorBrush(Color.FromScRgb(0.8f, 1f, 1f, 1f));
        private readonly SolidColorBrush DefaultColor = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66));
        private ILogger<ControllerWindow> _logger;
        private Timer timer;
        /// <summary>
        /// Starts as a real TextBox rather than null, so the null check in OnActivated passes even
        /// before any box has been chosen.
        /// </summary>
        private TextBox CurrentBox = new TextBox();
        private AboutUs _aboutUs;
        private HandSettingWindow _HandSettingWindow;
        /// <summary>
        /// Three language dictionaries, in the order zh-CN, en-US, ja-JP.
        /// </summary>
        private List<ResourceDictionary> DictionaryList = new List<ResourceDictionary>()
        {
            new ResourceDictionary() { Source = new Uri("/Languages/zh-CN.xaml", UriKind.Relative) },
            new ResourceDictionary() { Source = new Uri("/Languages/en-US.xaml", UriKind.Relative) },
            new ResourceDictionary() { Source = new Uri("/Languages/ja-JP.xaml", UriKind.Relative) }
        };

        /// <summary>
        /// Every preset holds 12 floats, read by SetCurrentProgramme: the right hand's x, y and z
        /// position, then its x, y and z degrees, then the same six values for the left hand.
        /// </summary>
        private readonly List<float> VivePlan = new List<float>()
        {
            -0.1f, 0.1f, -0.05f, 45, -85, 0f,
            0.1f,  0.1f, -0.05f, 45,  85, 0f
        };
        private readonly List<float> TundraPlan = new List<float>()
        {
            -0.09f, -0.09f, -0.04f, 60, -60, 105,
            -0.09f,  0.09f, -0.04f, 60,  60,  75
        };
        private readonly List<float> QuestPlan = new List<float>()
        {
            -0.1f, -0.1f, 0.02f, -35, -20, 0,
            0.1f, -0.1f,  0.02f, -35,  20, 0
        };
        private readonly List<float> UTKPlan = new List<float>()
        {
            0.09f, -0.07f, -0.07f, 220, -11, 80,
            0.1f, -0.05f,   0.06f,  46, -13, -88
        };
        /// <summary>
        /// Starts as all zeros and is not readonly, unlike the fixed presets.
        /// </summary>
        private List<float> Custom = new List<float>()
        {
            0f, 0f, 0f, 0f, 0f, 0f,
            0f, 0f, 0f, 0f, 0f, 0f
        };
        /// <summary>
        /// Filled by SetCurrentProgramme. The z position and y degree values are stored negated
        /// against the preset.
        /// </summary>
        private float Right_x_offset_position = 0f;
        private float Right_y_offset_position = 0f;
        private float Right_z_offset_position = 0f;
        private float Right_x_offset_degrees = 0f;
        private float Right_y_offset_degrees = 0f;
        private float Right_z_offset_degrees = 0f;
        private float Left_x_offset_position = 0f;
        private float Left_y_offset_position = 0f;
        private float Left_z_offset_position = 0f;
        private float Left_x_offset_degrees = 0f;
        private float Left_y_offset_degrees = 0f;
        private float Left_z_offset_degrees = 0f;
        private TextBox Current = null;

        private Dictionary<string, SerialPort> GlovePort;
        private FirmwareUpdateSubWindow _FirmwareUpdateSubWindow;
        internal IList<DeviceModel> _deviceModels;
        private ChannelSettingWindow _ChannelSettingWindow;
        private ChannelChangeWindow _ChannelChangeWindow;
        private Timer _Timer;
        private bool _updatingDeviceInfo;

        private short Glove_Channel_1;
        private short Glove_Channel_2;
        private string Glove_Port_Name_L;
        private string Glove_Port_Name_R;
        /// <summary>
        /// MinValue is earlier than any real timestamp, so the first comparison against it always
        /// counts as overdue.
        /// </summary>
        private DateTime _lastVersionCheck = DateTime.MinValue;
        private const int VERSION_CHECK_INTERVAL = 3600;
        private bool _isRightChannelProgrammaticallyChanged = false;
        private bool _isLeftChannelProgrammaticallyChanged = false;

        //手套固件版本检查
        // 目标版本
        private Version targetVersion_Receiver;
        private Version targetVersion_Left;
        private Version targetVersion_Right;

        public ControllerWindow(
            ControllerCalibrationWindow controllerCalibrationWindow,
            CalibrationManager calibrationManager,
            AboutUs aboutUs,
            IDeviceManager deviceManager,
            ILogger<ControllerWindow> logger)
        {
            // Must run before InitialData, which writes straight into named controls that
            // InitializeComponent creates.
            InitializeComponent();
            InitialData();

            this.Activated += OnActivated;
            this.Closed += OnClosed;
            // Requests through this client give up after one second.
            httpClient.Timeout = TimeSpan.FromSeconds(1);

            _ControllerCalibrationWindow = controllerCalibrationWindow;
            _CalibrationManager = calibrationManager;
            _DeviceManager = deviceManager;
            _logger = logger;
            _aboutUs = aboutUs;
            // Due time 0 and period 16 ms, so the first tick comes at once and about 62.5 ticks
            // follow each second. Callbacks run on thread-pool threads, not the UI thread.
            _gloveDataTimer = new Timer(StartGloveDataGet, null, 0, 16); //60hz

            // Sets only the constructing thread to en-US, so numbers it formats or parses use '.'
            // as the decimal separator.
            CultureInfo ci = new CultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;

            // When the key is missing it is written as "false" and saved. RefreshSection then
            // drops the cached section, so the read at the end of the constructor sees the saved
            // value.
            if (ConfigurationManager.AppSettings["Controller_Module"] == null)
            {
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                config.AppSettings.Settings.Add("Controller_Module", "false");
                config.Save();
            }
            ConfigurationManager.RefreshSection("appSettings");

            // TryParse yields false for a missing or invalid value, which selects stream index 0.
            bool.TryParse(ConfigurationManager.AppSettings["Controller_Priority"], out bool priorityValue);
            StreamSelection.SelectedIndex = priorityValue ? 1 : 0;
            // Both branches send Priority true. Only CurrentRecipient follows the setting. Errors
            // are swallowed, so the window opens whether or not the endpoint answers.
            if (priorityValue)
            {
                var stateJson = JsonConvert.SerializeObject(
                    new JsonData<Priority<bool>, CurrentRecipient<bool>>(new Priority<bool>(true), new CurrentRecipient<bool>(true))
                );
                try
                {
                    HttpRequestHelper.Post("http://127.0.0.1:52060/lorritra_settings", stateJson);
                }
                catch
                {
                    // The driver may not be running; the window works without it.
                }
            }
            else
            {
                var stateJson = JsonConvert.SerializeObject(
                    new JsonData<Priority<bool>, CurrentRecipient<bool>>(new Priority<bool>(true), new CurrentRecipient<bool>(false))
                );
                try
                {
                    HttpRequestHelper.Post("http://127.0.0.1:52060/lorritra_settings", stateJson);
                }
                catch
                {
                }
            }

            // False when the value can't be parsed, leaving the checkbox unchecked.
            bool.TryParse(ConfigurationManager.AppSettings["Controller_Module"], out bool module_value);
            CheckBox_Module.IsChecked = module_value;

            FirmwareSetting_Constructor();
        } 

        private void OnClosed(object sender, EventArgs e)
        {
            InPage = false;
        }

        private void OnActivated(object sender, EventArgs e)
        {
            InPage = true;
            // Maps the strings "0" to "2" onto the matching selection index. Any other value
            // leaves the current selection as it is.
            switch (OSCManager.LanguageIndex)
            {
                case "0":
                    LanguageSelection.SelectedIndex = 0; break;
                case "1":
                    LanguageSelection.SelectedIndex = 1; break;
                case "2":
                    LanguageSelection.SelectedIndex = 2; break;
                default:
                    break;
            }

            // Makes the remembered box focusable again each time the window is activated.
            if (CurrentBox != null)
            {
                CurrentBox.Focusable = true;
            }
        }

        private void InitialData()
        {
            // DataRead must fill OSCManager's static values before they are copied into the text
            // boxes below.
            OSCManager.Instance.DataRead();
            OSC_IP.Text = OSCManager.OSC_IP;
            VMC_IP.Text = OSCManager.VMC_IP;
            OSC_Port.Text = OSCManager.OSC_PORT.ToString();
            VMC_Port.Text = OSCManager.VMC_PORT.ToString();
            OSC_Check.IsChecked = OSCManager.OSC_State;
            VMC_Check.IsChecked = OSCManager.VMC_State;

            // Indexes 0 to 4 pick Vive, Tundra, Quest, UTK or Custom. Any other value applies no
            // preset, so every offset field keeps its initial 0.
            switch (SelectionIndex)
            {
                case 0:
                    SetCurrentProgramme(VivePlan);
                    break;
                case 1:
                    SetCurrentProgramme(TundraPlan);
                    break;
                case 2:
                    SetCurrentProgramme(QuestPlan);
                    break;
                case 3:
                    SetCurrentProgramme(UTKPlan);
                    break;
                case 4:
                    SetCurrentProgramme(Custom);
                    break;
                default:
                    break;

            }
        }

        private void SetCurrentProgramme(List<float> Programme)
        {
            Right_x_offset_position = Programme[0];
            Right_y_offset_position = Programme[1];
            // The fields hold z position and y degrees negated, but the text boxes show the
            // preset's raw values. For example, VivePlan[4] = -85 gives Right_y_offset_degrees 85,
            // while RYDeg shows "-85.00".
            Right_z_offset_position = -Programme[2];
            Right_x_offset_degrees = Programme[3];
            Right_y_offset_degrees = -Programme[4];
            Right_z_offset_degrees = Programme[5];
            Left_x_offset_position = Programme[6];
            Left_y_offset_position = Programme[7];
            Left_z_offset_position = -Programme[8];
            Left_x_offset_degrees = Programme[9];
            Left_y_offset_degrees = -Programme[10];
            Left_z_offset_degrees = Programme[11];

            List<string> TextValue = new List<string>();
            foreach (float value in Programme)
            {
                // Rounds to two places and formats invariantly, so 0.1f becomes "0.10" and 45
                // becomes "45.00", whatever the thread culture.
                TextValue.Add(Math.Round(value, 2).ToString("F2", CultureInfo.InvariantCulture));
            }
            // The text is built on the calling thread and written on the UI thread through the
            // Dispatcher, so this method can be called off the UI thread. The en-US culture is
            // also set on the dispatcher thread.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                CultureInfo ci = new CultureInfo("en-US");
                Thread.CurrentThread.CurrentCulture = ci;
                Thread.CurrentThread.CurrentUICulture = ci;
                RXPos.Text = TextValue[0];
                RYPos.Text = TextValue[1];
                RZPos.Text = TextValue[2];
                RXDeg.Text = TextValue[3];
                RYDeg.Text = TextValue[4];
                RZDeg.Text = TextValue[5];
                LXPos.Text = TextValue[6];
                LYPos.Text = TextValue[7];
                LZPos.Text = TextValue[8];
                LXDeg.Text = TextValue[9];
                LYDeg.Text = TextValue[10];
                LZDeg.Text = TextValue[11];

            }));
        }

        /// <summary>
        /// Hides Window.Show rather than overriding it, so this version runs only when called
        /// through a ControllerWindow reference. The window is shown before the settings passes
        /// fill it, and _isInitializing is cleared only after all three passes.
        /// </summary>
        public new void Show()
        {
            base.Show();
            
            InitSettingValues();
            GeneralSetting_Show();
            VRSetting_Show();
            _isInitializing = false;
        }

        /// <summary>
        /// Always cancels the close and hides the window instead, so its fields, timers and
        /// injected services stay alive for the next Show.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.Hide();
            // 取消关闭，仅隐藏窗口
            e.Cancel = true;
        }
    }
}
