/*
 * Keeps two receiver panels and two glove panels current on a two-second timer while the window is
 * open. Each tick moves onto the UI thread, refreshes the latest published versions at most once
 * an hour, finds matching USB serial devices through WMI and polls each for channel, ID and
 * version lines, then reads the receiver models from DeviceManager and redraws status, RSSI and
 * update availability. Init has to run first, since it supplies the DeviceManager and starts the
 * timer; Exit_Btn stops the timer and hides the window for reuse. Update, pair and channel
 * handlers lock the chosen device and hand it to sub-windows, and the static isFirmwareUpdating
 * flag halts all polling once an update starts.
 */
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using VelbeDor.Extensions;
using VelbeDor.Models;
using VelbeDor.Services;
using VelbeDor.Setting;
using VelbeDor.Views.Setting;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Image = System.Windows.Controls.Image;
using UserControl = System.Windows.Controls.UserControl;

namespace VelbeDor.Views.Setting
{
    /// <summary>
    /// FirmwareUpdateWindow.xaml 的交互逻辑
    /// </summary>
    public partial class FirmwareUpdateWindow : Window
    {
        //固件升级进行中标记
        public static bool isFirmwareUpdating = false;
        /// <summary>
        /// Static, so every instance of the window shares one client and its connection pool across
        /// the hourly version checks.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();
        /// <summary>
        /// Time of the last completed version check; MinValue makes the first check run at once,
        /// and Init resets it so reopening the window fetches again.
        /// </summary>
        private DateTime _lastVersionCheck = DateTime.MinValue;
        //冷却计时
        private DateTime _lastUpdateTime_L = DateTime.MinValue;
        private DateTime _lastUpdateTime_R = DateTime.MinValue;

        /// <summary>
        /// Serial ports keyed by COM name such as "COM5"; each is created once, opened on first use
        /// and kept open across timer ticks so later polls reuse it.
        /// </summary>
        Dictionary<string, SerialPort> GlovePort;  //Ble设备串口
        private FirmwareUpdateSubWindow _FirmwareUpdateSubWindow;
        /// <summary>
        /// Set by Init and read by every timer tick for the receiver models.
        /// </summary>
        private DeviceManager _DeviceManager;      //连接的设备管理

        //客户端连接的设备服务信息
        internal IList<DeviceModel?>? _deviceModels;

        /// <summary>
        /// Created in the constructor and reused for every pairing; its IsActive and _isPairing
        /// state also decide whether a channel change opens _ChannelChangeWindow.
        /// </summary>
        private ChannelSettingWindow? _ChannelSettingWindow;
        /// <summary>
        /// Created lazily by the channel handlers and then reused for both sides.
        /// </summary>
        private ChannelChangeWindow? _ChannelChangeWindow;

        /// <summary>
        /// Fires OnUpdateDeviceInfo every 2000 ms on a thread-pool thread; Exit_Btn disposes it and
        /// sets it to null so the next Init starts a fresh one.
        /// </summary>
        private System.Threading.Timer _Timer; //定时更新扫描Ble设备
        /// <summary>
        /// Channels parsed from the left and right gloves' own serial replies; they stay 0 until a
        /// glove has answered, and the pairing buttons pass them to ChannelSettingWindow.Init.
        /// </summary>
        private short Glove_Channel_1 = 0;
        private short Glove_Channel_2 = 0;

        /// <summary>
        /// COM names of the ports whose replies last identified a left or right glove; they are
        /// only ever assigned when a glove answers, so a glove that disappears leaves its old name
        /// in place.
        /// </summary>
        private string Glove_Port_Name_L = null;
        private string Glove_Port_Name_R = null;

        /// <summary>
        /// In seconds, so the server is asked for new versions at most once an hour.
        /// </summary>
        private const int VERSION_CHECK_INTERVAL = 3600;

        /// <summary>
        /// Members are spelled as WMI class names because GetHardwareInfo puts the member's name
        /// straight into its WQL query; this window queries only Win32_PnPEntity.
        /// </summary>
        public enum HardwareEnum
        {
            // 硬件
            Win32_Processor, // CPU 处理器
            Win32_PhysicalMemory, // 物理内存条
            Win32_Keyboard, // 键盘
            Win32_PointingDevice, // 点输入设备，包括鼠标。
            Win32_FloppyDrive, // 软盘驱动器
            Win32_DiskDrive, // 硬盘驱动器
            Win32_CDROMDrive, // 光盘驱动器
            Win32_BaseBoard, // 主板
            Win32_BIOS, // BIOS 固件
            Win32_ParallelPort, // 并口
            Win32_SerialPort, // 串口
            Win32_SerialPortConfiguration, // 串口配置
            Win32_SoundDevice, // 多媒体设置，一般指声卡。
            Win32_SystemSlot, // 主板插槽 (ISA & PCI & AGP)
            Win32_USBController, // USB 控制器
            Win32_NetworkAdapter, // 网络适配器
            Win32_NetworkAdapterConfiguration, // 网络适配器设置
            Win32_Printer, // 打印机
            Win32_PrinterConfiguration, // 打印机设置
            Win32_PrintJob, // 打印机任务
            Win32_TCPIPPrinterPort, // 打印机端口
            Win32_POTSModem, // MODEM
            Win32_POTSModemToSerialPort, // MODEM 端口
            Win32_DesktopMonitor, // 显示器
            Win32_DisplayConfiguration, // 显卡
            Win32_DisplayControllerConfiguration, // 显卡设置
            Win32_VideoController, // 显卡详细信息
            Win32_VideoSettings, // 显卡支持的显示模式
            Win32_TimeZone,

            // 操作系统
            Win32_SystemDriver, // 驱动程序
            Win32_DiskPartition, // 磁盘分区
            Win32_LogicalDisk, // 逻辑磁盘
            Win32_LogicalDiskToPartition, // 逻辑磁盘所在分区及始末位置。
            Win32_LogicalMemoryConfiguration, // 逻辑内存配置
            Win32_PageFile, // 系统页文件信息
            Win32_PageFileSetting, // 页文件设置
            Win32_BootConfiguration, // 系统启动配置
            Win32_ComputerSystem, // 计算机信息简要
            Win32_OperatingSystem, // 操作系统信息
            Win32_StartupCommand, // 系统自动启动程序
            Win32_Service, // 系统安装的服务
            Win32_Group, // 系统管理组
            Win32_GroupUser, // 系统组帐号
            Win32_UserAccount, // 用户帐号
            Win32_Process, // 系统进程
            Win32_Thread, // 系统线程
            Win32_Share, // 共享
            Win32_NetworkClient, // 已安装的网络客户端
            Win32_NetworkProtocol, // 已安装的网络协议
            Win32_PnPEntity//all device
        }

        /// <summary>
        /// Builds the reusable pairing dialog and a first update sub-window; device data and the
        /// timer arrive only later through Init.
        /// </summary>
        public FirmwareUpdateWindow()
        {
            InitializeComponent();
            GlovePort = new Dictionary<string, SerialPort>();
            _FirmwareUpdateSubWindow = new FirmwareUpdateSubWindow();
            _ChannelSettingWindow = new ChannelSettingWindow();

            // Re-applies the channel item rules when the window is shown, so each combo box starts
            // with the other side's channel disabled.
            Loaded += FirmwareUpdateWindow_Loaded;
        }

        private void FirmwareUpdateWindow_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateChannelItemsState();
        }

        /// <summary>
        /// Resets every panel to its disconnected state, forces a fresh version check, starts the
        /// polling timer if none is running and stores the DeviceManager that the timer reads.
        /// </summary>
        public void Init(DeviceManager deviceManager)
        {
            #region 多语言设置
            // Each label is the localised caption plus "-" as the empty value; the timer later
            // replaces the dash with the device's data.
            Text_Name_1.Text = $"{FindResource("FirmwareUpdate_Name")}-";//名称：
            Text_SN_1.Text = $"{FindResource("FirmwareUpdate_PairingNumber")}-";//SN：
            Text_Channel_1.Text = $"{FindResource("FirmwareUpdate_Channel")}-";//通道：
            Text_FirmwareVersion_1.Text = $"{FindResource("FirmwareUpdate_Version")}-";//固件版本：
            Text_Status_1.Text = $"{FindResource("FirmwareUpdate_Disconnected")}";//未连接
            Text_Status_1.Foreground = new BrushConverter().ConvertFromString("#6F6F6F") as Brush;
            Image_Status_1.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-disconect-30x30@1x.png"));
            Text_dBm_Value_1.Text = "-";
            // The RSSI icon stays hidden until a receiver reports a glove connection.
            Image_LeftdBm.Visibility = Visibility.Hidden;

            // The glove panels (2 and 4) have no channel or RSSI fields; they show only name,
            // serial number, version and status.
            Text_Name_2.Text = $"{FindResource("FirmwareUpdate_VRName")}-";//名称：
            Text_SN_2.Text = $"{FindResource("FirmwareUpdate_SerialNum")}-";//SN：
            Text_FirmwareVersion_2.Text = $"{FindResource("FirmwareUpdate_Version")}-";//固件版本：
            Text_Status_2.Text = $"{FindResource("FirmwareUpdate_Disconnected")}";//未连接
            Text_Status_2.Foreground = new BrushConverter().ConvertFromString("#6F6F6F") as Brush;
            Image_Status_2.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-disconect-30x30@1x.png"));


            Text_Name_3.Text = $"{FindResource("FirmwareUpdate_Name")}-";//名称：
            Text_SN_3.Text = $"{FindResource("FirmwareUpdate_PairingNumber")}-";//SN：
            Text_Channel_3.Text = $"{FindResource("FirmwareUpdate_Channel")}-";//通道：
            Text_FirmwareVersion_3.Text = $"{FindResource("FirmwareUpdate_Version")}-";//固件版本：
            Text_Status_3.Text = $"{FindResource("FirmwareUpdate_Disconnected")}";//未连接
            Text_Status_3.Foreground = new BrushConverter().ConvertFromString("#6F6F6F") as Brush;
            Image_Status_3.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-disconect-30x30@1x.png"));
            Text_dBm_Value_3.Text = "-";
            Image_RightdBm.Visibility = Visibility.Hidden;

            Text_Name_4.Text = $"{FindResource("FirmwareUpdate_VRName")}-";//名称：
            Text_SN_4.Text = $"{FindResource("FirmwareUpdate_SerialNum")}-";//SN：
            Text_FirmwareVersion_4.Text = $"{FindResource("FirmwareUpdate_Version")}-";//固件版本：
            Text_Status_4.Text = $"{FindResource("FirmwareUpdate_Disconnected")}";//未连接
            Text_Status_4.Foreground = new BrushConverter().ConvertFromString("#6F6F6F") as Brush;
            Image_Status_4.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-disconect-30x30@1x.png"));
            #endregion
            // 确保两个下拉菜单初始化时不相同
            if (ChannelSelection_Left.SelectedIndex == ChannelSelection_Right.SelectedIndex)
            {
                // Uses the guarded setter so no channel command is sent while the window is only
                // being reset; with the XAML defaults 0 and 1 this branch does not run.
                SetRightChannelIndexWithoutTriggeringEvent(ChannelSelection_Left.SelectedIndex + 1);
            }

            // Recomputes which items are disabled after the right index may have moved.
            UpdateChannelItemsState();

            // Clearing the targets and the check time makes the next tick fetch versions again
            // instead of reusing results from an earlier opening.
            targetVersion_Receiver = null;
            targetVersion_Left = null;
            targetVersion_Right = null;
            _lastVersionCheck = DateTime.MinValue;

            //开启定时器  获取设备列表
            if (_Timer == null)
            {
                // Due time 0 fires at once, but the callback only queues work with
                // Dispatcher.BeginInvoke; Init itself runs on the UI thread, so that work starts
                // after Init returns and sees _DeviceManager already set.
                _Timer = new System.Threading.Timer(OnUpdateDeviceInfo, null, 0, 2000);
            }
            _DeviceManager = deviceManager;

        }

        /// <summary>
        /// Returns the response body as the version text, or null on any network, HTTP status or
        /// read failure, so callers never get an exception from here.
        /// </summary>
        private async Task<string?> GetVersionAsync(string url)
        {
            try
            {
                HttpResponseMessage response = await httpClient.GetAsync(url);
                // Turns non-success status codes into an exception so they take the same null path
                // as network errors.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Refreshes the three target versions, but returns at once if the last check finished less
        /// than VERSION_CHECK_INTERVAL seconds ago; the first call after Init always runs because
        /// _lastVersionCheck is MinValue.
        /// </summary>
        private async Task CheckVersionsAsync()
        {
            if ((DateTime.Now - _lastVersionCheck).TotalSeconds < VERSION_CHECK_INTERVAL)
                return;

            try
            {
                // The three requests start together and are awaited as one batch, in the fixed
                // order receiver, left, right that the result indexes below rely on.
                var versionTasks = new[]
                {
                    GetVersionAsync($"http://{ServiceCollectionExtensions.IP}/lorritra/get_firmware_version_receiver"),
                    GetVersionAsync($"http://{ServiceCollectionExtensions.IP}/lorritra/get_firmware_version_left"),
                    GetVersionAsync($"http://{ServiceCollectionExtensions.IP}/lorritra/get_firmware_version_right")
                };

                // GetVersionAsync handles its own errors, so WhenAll completes even when every
                // request fails, with null entries.
                var results = await Task.WhenAll(versionTasks);

                // TryParse sets the target to null when the text is null or not a version;
                // Version.CompareTo(null) returns a positive value, so with a null target every
                // parsed device version counts as latest.
                System.Version.TryParse(results[0], out targetVersion_Receiver);
                System.Version.TryParse(results[1], out targetVersion_Left);
                System.Version.TryParse(results[2], out targetVersion_Right);

                // Recorded even when all three fetches returned null, so a server outage leaves
                // the targets null until the next check an hour later or until Init runs again.
                _lastVersionCheck = DateTime.Now;
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Sets every update and pairing button at once; each tick calls it with false and then
        /// re-enables only the buttons whose device was found.
        /// </summary>
        private void UpdateDeviceButtons(bool enabled)
        {
            Btn_Update_1.IsEnabled = enabled;
            Btn_Update_2.IsEnabled = enabled;
            Btn_Update_3.IsEnabled = enabled;
            Btn_Update_4.IsEnabled = enabled;
            Btn_Match_1.IsEnabled = enabled;
            Btn_Match_3.IsEnabled = enabled;
        }

        /// <summary>
        /// The refresh last queued; a tick queues no other until it has finished.
        /// </summary>
        private Task _refresh = Task.CompletedTask;

        /// <summary>
        /// Timer callback on a thread-pool thread every two seconds. It touches no control itself
        /// but queues the whole refresh on the dispatcher, and while a firmware update is running
        /// it does nothing, so no serial port or receiver is polled during the update.
        /// </summary>
        private void OnUpdateDeviceInfo(object? state)
        {
            if (!isFirmwareUpdating && _refresh.IsCompleted)
            {
                // The refresh runs on the UI thread because it reads and writes controls directly;
                // Background priority lets input and rendering go first.
                _refresh = Dispatcher.InvokeAsync(async () =>
                {
                    // Awaited first so the comparisons below use this tick's targets; within the
                    // hourly interval it returns immediately.
                    await CheckVersionsAsync();
                    // Everything starts disabled so a device that vanished since the last tick
                    // cannot keep an active button.
                    UpdateDeviceButtons(false);

                    // Each entry is the Name of a PnP device whose DeviceID contains the given ID
                    // fragment, with names containing "Composite" dropped; the loop below expects
                    // a "(COMx)" part in each name.
                    var ports = GetHardwareInfo(HardwareEnum.Win32_PnPEntity, "Name", "VID_1915&PID_521F");
                    // No matching port means no glove is attached directly, so both glove panels
                    // are reset; the receiver loop further down may fill them again from relayed
                    // data.
                    if (ports.Length == 0)
                    {
                        Text_Name_2.Text = $"{FindResource("FirmwareUpdate_VRName")}-";//名称：
                        Text_SN_2.Text = $"{FindResource("FirmwareUpdate_SerialNum")}-";//SN：
                        Text_FirmwareVersion_2.Text = $"{FindResource("FirmwareUpdate_Version")}-";//固件版本：
                        Text_CheckUpdate_2.Visibility = Visibility.Hidden;
                        Text_Status_2.Text = $"{FindResource("FirmwareUpdate_Disconnected")}";//未连接
                        Text_Status_2.Foreground = new BrushConverter().ConvertFromString("#6F6F6F") as Brush;
                        Image_Status_2.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-disconect-30x30@1x.png"));


                        Text_Name_4.Text = $"{FindResource("FirmwareUpdate_VRName")}-";//名称：
                        Text_SN_4.Text = $"{FindResource("FirmwareUpdate_SerialNum")}-";//SN：
                        Text_FirmwareVersion_4.Text = $"{FindResource("FirmwareUpdate_Version")}-";//固件版本：
                        Text_CheckUpdate_4.Visibility = Visibility.Hidden;
                        Text_Status_4.Text = $"{FindResource("FirmwareUpdate_Disconnected")}";//未连接
                        Text_Status_4.Foreground = new BrushConverter().ConvertFromString("#6F6F6F") as Brush;
                        Image_Status_4.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-disconect-30x30@1x.png"));

                    }

                    // With exactly one port, the panel of the side not on that port is reset. This
                    // depends on Glove_Port_Name_L from an earlier tick: if a left glove was never
                    // seen, nothing is reset here.
                    if (ports.Length == 1)
                    {
                        if (TouchSocket.Core.StringExtension.IsNullOrEmpty(Glove_Port_Name_L) == false)
                        {
                            // ports[0] is the full device name, for example "USB Serial Device
                            // (COM5)", so Contains finds the COM name inside it; a match means the
                            // left glove is the one still present and the right panel is cleared.
                            if (ports[0].Contains(Glove_Port_Name_L) == true)
                            {
                                Text_Name_4.Text = $"{FindResource("FirmwareUpdate_VRName")}-";//名称：
                                Text_SN_4.Text = $"{FindResource("FirmwareUpdate_SerialNum")}-";//SN：
                                Text_FirmwareVersion_4.Text = $"{FindResource("FirmwareUpdate_Version")}-";//固件版本：
                                Text_CheckUpdate_4.Visibility = Visibility.Hidden;
                                Text_Status_4.Text = $"{FindResource("FirmwareUpdate_Disconnected")}";//未连接
                                Text_Status_4.Foreground = new BrushConverter().ConvertFromString("#6F6F6F") as Brush;
                                Image_Status_4.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-disconect-30x30@1x.png"));
                            }
                            else
                            {
                                Text_Name_2.Text = $"{FindResource("FirmwareUpdate_VRName")}-";//名称：
                                Text_SN_2.Text = $"{FindResource("FirmwareUpdate_SerialNum")}-";//SN：
                                Text_FirmwareVersion_2.Text = $"{FindResource("FirmwareUpdate_Version")}-";//固件版本：
                                Text_CheckUpdate_2.Visibility = Visibility.Hidden;
                                Text_Status_2.Text = $"{FindResource("FirmwareUpdate_Disconnected")}";//未连接
                                Text_Status_2.Foreground = new BrushConverter().ConvertFromString("#6F6F6F") as Brush;
                                Image_Status_2.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-disconect-30x30@1x.png"));
                            }

                        }



                    }

                    // Each port is handled in its own try block, so a failure on one (bad name,
                    // open error, read timeout or malformed reply) skips only that port.
                    for (var i = 0; i < ports.Length; i++)
                    {
                        try
                        {

                            var port = ports[i];
                            // The COM name lies between the first "(" and the first ")": for "USB
                            // Serial Device (COM5)" the indexes are 18 and 23, giving
                            // Substring(19, 4) = "COM5".
                            var portLeftIndex = port.IndexOf('(');
                            var portRightIndex = port.IndexOf(')');
                            var portName = port.Substring(portLeftIndex + 1, portRightIndex - portLeftIndex - 1);
                            if (!GlovePort.ContainsKey(portName))
                            {
                                // Fixed link settings: 115200 baud, 8 data bits, no parity, one
                                // stop bit, lines ending in CR LF, DTR raised, and reads giving up
                                // after 5000 ms.
                                var sp = new SerialPort(portName);
                                sp.BaudRate = 115200;
                                sp.Parity = Parity.None;
                                sp.StopBits = StopBits.One;
                                sp.DataBits = 8;
                                sp.NewLine = "\r\n";
                                sp.DtrEnable = true;
                                sp.ReadTimeout = 5000;
                                GlovePort.Add(portName, sp);
                            }

                            // A port that was closed since the last tick, or never opened, is
                            // opened here; if Open throws, the catch skips the port.
                            if (!GlovePort[portName].IsOpen)
                            {
                                GlovePort[portName].Open();
                            }

                            // Sends a fixed four-byte request; the reply is expected as three CR
                            // LF terminated lines, read in order below.
                            GlovePort[portName].Write([0x44, 0x59, 0x04, 0xff], 0, 4);
                            // ReadLine waits, off the UI thread, up to ReadTimeout (5000 ms) per
                            // line; a TimeoutException lands in the catch and the port is skipped
                            // this tick. The second line is read so that the third can be parsed
                            // as the version line.
                            var gloveSerialPort = GlovePort[portName];
                            var lines = await Task.Run(() => new[] { gloveSerialPort.ReadLine(), gloveSerialPort.ReadLine(), gloveSerialPort.ReadLine() });
                            var channelLine = lines[0];
                            var versionLine = lines[2];

                            // The first line must contain "channel"; otherwise the port is ignored
                            // this tick even though it answered.
                            if (channelLine != null && channelLine.Contains("channel"))
                            {
                                var fields = channelLine.Split(",");
                                // The line is split on commas and then on "=": field 0 gives the
                                // channel value and field 3 the ID, so a line with fewer than four
                                // fields or no "=" throws and is skipped.
                                var channelText = fields[0].Split('=')[1];
                                var serialNumber = fields[3].Split('=')[1];
                                // The name is "UDST" plus five characters of the ID ending one
                                // before its last character. For an ID "XY1234L0" (length 8),
                                // Substring(2, 5) is "1234L", giving "UDST1234L".
                                var deviceName = "UDST" + 
                                                 serialNumber.Substring(serialNumber.Length - 6, 5);
                                string strVersion = string.Empty;
                                if (versionLine != null && versionLine.Contains("Version"))
                                {
                                    // Takes the text between the first ":" and the first "," of
                                    // the version line, for example "Version:V1.2.3,..." gives
                                    // "V1.2.3"; without "Version" it stays empty.
                                    strVersion = versionLine.Split(",")[0].Split(":")[1];
                                }

                                // The name's last character, which is the ID's second-to-last
                                // character, decides the side: 'L' means left and anything else is
                                // treated as right.
                                if (deviceName.Last() == 'L')
                                {
                                    // Recorded before the channel is parsed, so OnBtn_Update_2 can
                                    // use this port even if short.Parse then throws on a
                                    // non-numeric channel and the panel is not updated this tick.
                                    Glove_Port_Name_L = portName;
                                    Glove_Channel_1 = short.Parse(channelText);
                                    Text_Name_2.Text = $"{FindResource("FirmwareUpdate_VRName")}{deviceName}";//名称：
                                    Text_SN_2.Text = $"{FindResource("FirmwareUpdate_SerialNum")}{serialNumber}";//SN：
                                    Text_FirmwareVersion_2.Text = $"{FindResource("FirmwareUpdate_Version")}{strVersion}";//固件版本：
                                    Text_CheckUpdate_2.Visibility = Visibility.Visible;
                                    Text_CheckUpdate_2.Text = $"{FindResource("Setting_Checking")}";//检测中...
                                    Text_CheckUpdate_2.Foreground = new BrushConverter().ConvertFromString("#F2C55C") as Brush;
                                    Btn_Update_2.IsEnabled = false;
                                    Text_Status_2.Text = $"{FindResource("FirmwareUpdate_Connected")}";//Connected
                                    Text_Status_2.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                    Image_Status_2.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-conect-30x230@1x.png"));
                                    // Split('V')[1] is the text after the first 'V': "V1.2.3"
                                    // yields "1.2.3". An empty strVersion has no 'V', so the index
                                    // throws and the catch skips the rest; a failed parse leaves
                                    // leftGloveVersion null.
                                    System.Version.TryParse(strVersion.Split('V')[1], out var leftGloveVersion);
                                    // The lifted comparison is false when leftGloveVersion is null,
                                    // so an unparsable version shows as upgradable. Example: 1.2.3
                                    // against target 1.3.0 gives a negative result and enables
                                    // Btn_Update_2.
                                    if (leftGloveVersion?.CompareTo(targetVersion_Left) >= 0)
                                    {
                                        Btn_Update_2.IsEnabled = false;
                                        Text_CheckUpdate_2.Visibility = Visibility.Visible;
                                        Text_CheckUpdate_2.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                        Text_CheckUpdate_2.Text = $"{FindResource("Setting_LatestVersion")}";//已是最新版本
                                    }
                                    else
                                    {
                                        Text_CheckUpdate_2.Visibility = Visibility.Visible;
                                        Text_CheckUpdate_2.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                        Text_CheckUpdate_2.Text = $"{FindResource("FirmwareUpdate_CanUpdate")}";//可升级
                                        Btn_Update_2.IsEnabled = true;
                                        Btn_Update_2.Visibility = Visibility.Visible;
                                    }


                                }
                                else
                                {
                                    // Mirrors the left branch, but fills panel 4 and
                                    // Glove_Channel_2.
                                    Glove_Port_Name_R = portName;
                                    Glove_Channel_2 = short.Parse(channelText);
                                    Text_Name_4.Text = $"{FindResource("FirmwareUpdate_VRName")}{deviceName}";//名称：
                                    Text_SN_4.Text = $"{FindResource("FirmwareUpdate_SerialNum")}{serialNumber}";//SN：
                                    Text_FirmwareVersion_4.Text = $"{FindResource("FirmwareUpdate_Version")}{strVersion}";//固件版本：
                                    Text_CheckUpdate_4.Visibility = Visibility.Visible;
                                    Text_CheckUpdate_4.Foreground = new BrushConverter().ConvertFromString("#F2C55C") as Brush;
                                    Text_CheckUpdate_4.Text = $"{FindResource("Setting_Checking")}";//检测中...
                                    Btn_Update_4.IsEnabled = false;
                                    Text_Status_4.Text = $"{FindResource("FirmwareUpdate_Connected")}";//Connected
                                    Text_Status_4.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                    Image_Status_4.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-conect-30x230@1x.png"));
                                    // A failed parse here moves on to the next port and leaves
                                    // panel 4 showing "checking" with its button disabled.
                                    if (!System.Version.TryParse(strVersion.Split('V')[1], out var rightGloveVersion))
                                    {
                                        continue;
                                    }
                                    if (rightGloveVersion.CompareTo(targetVersion_Right) >= 0)
                                    {
                                        Btn_Update_4.IsEnabled = false;
                                        Text_CheckUpdate_4.Visibility = Visibility.Visible;
                                        Text_CheckUpdate_4.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                        Text_CheckUpdate_4.Text = $"{FindResource("Setting_LatestVersion")}";//已是最新版本
                                    }
                                    else
                                    {
                                        Text_CheckUpdate_4.Visibility = Visibility.Visible;
                                        Text_CheckUpdate_4.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                        Text_CheckUpdate_4.Text = $"{FindResource("FirmwareUpdate_CanUpdate")}";//可升级
                                        Btn_Update_4.IsEnabled = true;
                                        Btn_Update_4.Visibility = Visibility.Visible;
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // This runs after the glove-port loop, so relayed glove data written below
                    // replaces what the serial replies wrote; a null entry means that receiver is
                    // absent.
                    _deviceModels = _DeviceManager.GetDevices();
                    //左手柄
                    for (int i = 0; i < _deviceModels.Count; i++)
                    {
                        if (_deviceModels[i] == null)
                        {

                            // Index 0 feeds panels 1 and 2, index 1 feeds panels 3 and 4; entries
                            // beyond index 1 are not shown.
                            if (i == 0)
                            {
                                Text_Name_1.Text = $"{FindResource("FirmwareUpdate_Name")}-";//名称：
                                Text_SN_1.Text = $"{FindResource("FirmwareUpdate_PairingNumber")}-";//SN：
                                Text_Channel_1.Text = $"{FindResource("FirmwareUpdate_Channel")}-";//通道：
                                ChannelSelection_Left.Visibility = Visibility.Hidden;
                                Text_FirmwareVersion_1.Text = $"{FindResource("FirmwareUpdate_Version")}-";//固件版本：
                                Text_CheckUpdate_1.Visibility = Visibility.Hidden;
                                Text_Status_1.Text = $"{FindResource("FirmwareUpdate_Disconnected")}";//未连接
                                Text_Status_1.Foreground = new BrushConverter().ConvertFromString("#6F6F6F") as Brush;
                                Image_Status_1.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-disconect-30x30@1x.png"));
                            }
                            //右手柄
                            if (i == 1)
                            {
                                Text_Name_3.Text = $"{FindResource("FirmwareUpdate_Name")}-";//名称：
                                Text_SN_3.Text = $"{FindResource("FirmwareUpdate_PairingNumber")}-";//SN：
                                Text_Channel_3.Text = $"{FindResource("FirmwareUpdate_Channel")}-";//通道：
                                ChannelSelection_Right.Visibility = Visibility.Hidden;
                                Text_FirmwareVersion_3.Text = $"{FindResource("FirmwareUpdate_Version")}-";//固件版本：
                                Text_CheckUpdate_3.Visibility = Visibility.Hidden;
                                Text_Status_3.Text = $"{FindResource("FirmwareUpdate_Disconnected")}";//未连接
                                Text_Status_3.Foreground = new BrushConverter().ConvertFromString("#6F6F6F") as Brush;
                                Image_Status_3.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-disconect-30x30@1x.png"));
                            }
                        }
                        if (_deviceModels[i] != null)
                        {
                            if (i == 0)
                            {
                                // Shows "checking" first; the version comparison further down
                                // replaces it, unless the receiver version fails to parse.
                                Text_CheckUpdate_1.Visibility = Visibility.Visible;
                                Text_CheckUpdate_1.Text = $"{FindResource("Setting_Checking")}";//检测中...
                                Text_CheckUpdate_1.Foreground = new BrushConverter().ConvertFromString("#F2C55C") as Brush;
                                Btn_Update_1.IsEnabled = false;
                                ChannelSelection_Left.Visibility = Visibility.Visible;
                                Text_Name_1.Text = $"{FindResource("FirmwareUpdate_Name")}{_deviceModels[i].DeviceName}";//名称：
                                Text_SN_1.Text = $"{FindResource("FirmwareUpdate_PairingNumber")}{_deviceModels[i].SerialNum}";//SN：
                                Text_Channel_1.Text = $"{FindResource("FirmwareUpdate_Channel")}";//通道：
                                // Channels are 1-based on the device and 0-based in the combo box,
                                // so channel 3 selects index 2; the guarded setter keeps this
                                // display update from sending a channel command back to the
                                // receiver.
                                SetLeftChannelIndexWithoutTriggeringEvent(_deviceModels[i].Channel - 1);
                                Text_FirmwareVersion_1.Text = $"{FindResource("FirmwareUpdate_Version")}V{_deviceModels[i].FirmwareVersion}";//固件版
                                Text_Status_1.Text = $"{FindResource("FirmwareUpdate_Connected")}";//Connected
                                Text_Status_1.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                Image_Status_1.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-conect-30x230@1x.png"));
                                // RssiValue is shown with a minus sign, so a value of 50 reads
                                // "-50dBm".
                                Text_dBm_Value_1.Text = $"-{_deviceModels[i].RssiValue}dBm";
                                // Relayed glove data is used only when HandConnectStatus is
                                // non-negative and the glove version is not "0.0.5"; then it
                                // overwrites panel 2, otherwise only the RSSI row is hidden and
                                // panel 2 keeps what the serial loop wrote.
                                if (_deviceModels[i].HandConnectStatus >= HandConnectStatus.HandConnected && _deviceModels[i].FirmwareVersionGlove != "0.0.5")
                                {
                                    Text_dBm_Value_1.Visibility = Visibility.Visible;
                                    Text_dBm_1.Visibility = Visibility.Visible;
                                    Image_LeftdBm.Visibility = Visibility.Visible;


                                    Text_Name_2.Text = $"{FindResource("FirmwareUpdate_VRName")}{_deviceModels[i].DeviceName}";//名称：
                                    Text_SN_2.Text = $"{FindResource("FirmwareUpdate_SerialNum")}{_deviceModels[i].SerialNum}";//SN：
                                    Text_Status_2.Text = $"{FindResource("FirmwareUpdate_Connected")}";//Connected
                                    Text_Status_2.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;

                                    Image_Status_2.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-conect-30x230@1x.png"));
                                    Text_FirmwareVersion_2.Text = $"{FindResource("FirmwareUpdate_Version")}V{_deviceModels[i].FirmwareVersionGlove}";//固件版本：
                                    System.Version.TryParse(_deviceModels[i].FirmwareVersionGlove, out var relayedLeftGloveVersion);
                                    // Same rule as the serial path: an unparsable glove version
                                    // shows as upgradable, a null target shows as latest.
                                    if (relayedLeftGloveVersion?.CompareTo(targetVersion_Left) >= 0)
                                    {
                                        Btn_Update_2.IsEnabled = false;
                                        Text_CheckUpdate_2.Visibility = Visibility.Visible;
                                        Text_CheckUpdate_2.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                        Text_CheckUpdate_2.Text = $"{FindResource("Setting_LatestVersion")}";//已是最新版本
                                    }
                                    else
                                    {
                                        Text_CheckUpdate_2.Visibility = Visibility.Visible;
                                        Text_CheckUpdate_2.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                        Text_CheckUpdate_2.Text = $"{FindResource("FirmwareUpdate_CanUpdate")}";//可升级
                                        Btn_Update_2.IsEnabled = true;
                                        Btn_Update_2.Visibility = Visibility.Visible;
                                    }
                                }
                                else
                                {
                                    Text_dBm_Value_1.Visibility = Visibility.Hidden;
                                    Text_dBm_1.Visibility = Visibility.Hidden;
                                    Image_LeftdBm.Visibility = Visibility.Hidden;
                                }


                                // Smaller values mean a stronger signal: below 45 is green, 45 to
                                // 59 yellow, 60 and above red; for example 50 gives yellow.
                                if (_deviceModels[i].RssiValue < 45)
                                {
                                    Image_LeftdBm.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/green-icon-12x12@1x.png"));
                                }
                                else if (_deviceModels[i].RssiValue < 60)
                                {
                                    Image_LeftdBm.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/yellow-icon-12x12@1x.png"));
                                }
                                else
                                {
                                    Image_LeftdBm.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/red-icon-12x12@1x.png"));
                                }

                                // continue skips the receiver comparison and the line that enables
                                // Btn_Match_1, so an unparsable receiver version leaves pairing
                                // disabled for this tick.
                                if (!System.Version.TryParse(_deviceModels[i].FirmwareVersion, out var leftReceiverVersion))
                                {
                                    continue;
                                }
                                // At or above targetVersion_Receiver, or with no target fetched,
                                // the receiver's update button stays disabled.
                                if (leftReceiverVersion.CompareTo(targetVersion_Receiver) >= 0)
                                {
                                    Btn_Update_1.IsEnabled = false;
                                    Text_CheckUpdate_1.Visibility = Visibility.Visible;
                                    Text_CheckUpdate_1.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                    Text_CheckUpdate_1.Text = $"{FindResource("Setting_LatestVersion")}";//已是最新版本
                                }
                                else
                                {
                                    Btn_Update_1.Visibility = Visibility.Visible;
                                    Btn_Update_1.IsEnabled = true;
                                    Text_CheckUpdate_1.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                    Text_CheckUpdate_1.Visibility = Visibility.Visible;
                                    Text_CheckUpdate_1.Text = $"{FindResource("FirmwareUpdate_CanUpdate")}";//可升级
                                }
                                // Reached only when the receiver version parsed.
                                Btn_Match_1.IsEnabled = true;
                            }
                            //右手柄
                            if (i == 1)
                            {
                                Text_CheckUpdate_3.Visibility = Visibility.Visible;
                                Text_CheckUpdate_3.Foreground = new BrushConverter().ConvertFromString("#F2C55C") as Brush;
                                Text_CheckUpdate_3.Text = $"{FindResource("Setting_Checking")}";//检测中...
                                Btn_Update_3.IsEnabled = false;
                                ChannelSelection_Right.Visibility = Visibility.Visible;
                                Text_Name_3.Text = $"{FindResource("FirmwareUpdate_Name")}{_deviceModels[i].DeviceName}";//名称：
                                Text_SN_3.Text = $"{FindResource("FirmwareUpdate_PairingNumber")}{_deviceModels[i].SerialNum}";//SN：
                                Text_Channel_3.Text = $"{FindResource("FirmwareUpdate_Channel")}";//通道：
                                // As on the left, channel N selects index N-1 without triggering a
                                // channel command.
                                SetRightChannelIndexWithoutTriggeringEvent(_deviceModels[i].Channel - 1);
                                Text_FirmwareVersion_3.Text = $"{FindResource("FirmwareUpdate_Version")}V{_deviceModels[i].FirmwareVersion}";//固件版
                                // Enabled before any version parsing, so unlike Btn_Match_1 it
                                // does not depend on the receiver version.
                                Btn_Match_3.IsEnabled = true;
                                Text_Status_3.Text = $"{FindResource("FirmwareUpdate_Connected")}";//Connected
                                Text_Status_3.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                Image_Status_3.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-conect-30x230@1x.png"));
                                Text_dBm_Value_3.Text = $"-{_deviceModels[i].RssiValue}dBm";
                                // Same relay condition as for the left receiver, applied to panel
                                // 4.
                                if (_deviceModels[i].HandConnectStatus >= HandConnectStatus.HandConnected && _deviceModels[i].FirmwareVersionGlove != "0.0.5")
                                {
                                    Text_dBm_Value_3.Visibility = Visibility.Visible;
                                    Text_dBm_3.Visibility = Visibility.Visible;
                                    Image_RightdBm.Visibility = Visibility.Visible;
                                    Text_Name_4.Text = $"{FindResource("FirmwareUpdate_VRName")}{_deviceModels[i].DeviceName}";//名称：
                                    Text_SN_4.Text = $"{FindResource("FirmwareUpdate_SerialNum")}{_deviceModels[i].SerialNum}";//SN：
                                    Text_Status_4.Text = $"{FindResource("FirmwareUpdate_Connected")}";//Connected
                                    Text_Status_4.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                    Image_Status_4.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-conect-30x230@1x.png"));
                                    Text_FirmwareVersion_4.Text = $"{FindResource("FirmwareUpdate_Version")}V{_deviceModels[i].FirmwareVersionGlove}";//固件版本：
                                    // This continue also skips the RSSI icon and the receiver
                                    // version check for index 1, leaving Btn_Update_3 disabled and
                                    // its text at "checking".
                                    if (!System.Version.TryParse(_deviceModels[i].FirmwareVersionGlove, out var relayedRightGloveVersion))
                                    {
                                        continue;
                                    }
                                    // Besides reaching the target, the glove version must be at
                                    // least 0.0.5 to count as latest; for example 0.0.4 shows as
                                    // upgradable even when the target is null.
                                    if (relayedRightGloveVersion.CompareTo(targetVersion_Right) >= 0 && relayedRightGloveVersion.CompareTo(new System.Version("0.0.5")) >= 0)
                                    {
                                        Btn_Update_4.IsEnabled = false;
                                        Text_CheckUpdate_4.Visibility = Visibility.Visible;
                                        Text_CheckUpdate_4.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                        Text_CheckUpdate_4.Text = $"{FindResource("Setting_LatestVersion")}";//已是最新版本
                                    }
                                    else
                                    {
                                        Text_CheckUpdate_4.Visibility = Visibility.Visible;
                                        Text_CheckUpdate_4.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                        Text_CheckUpdate_4.Text = $"{FindResource("FirmwareUpdate_CanUpdate")}";//可升级
                                        Btn_Update_4.IsEnabled = true;
                                        Btn_Update_4.Visibility = Visibility.Visible;
                                    }
                                }
                                else
                                {
                                    Text_dBm_Value_3.Visibility = Visibility.Hidden;
                                    Text_dBm_3.Visibility = Visibility.Hidden;
                                    Image_RightdBm.Visibility = Visibility.Hidden;
                                }
                                if (_deviceModels[i].RssiValue < 45)
                                {
                                    Image_RightdBm.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/green-icon-12x12@1x.png"));
                                }
                                else if (_deviceModels[i].RssiValue < 60)
                                {
                                    Image_RightdBm.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/yellow-icon-12x12@1x.png"));
                                }
                                else
                                {
                                    Image_RightdBm.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/red-icon-12x12@1x.png"));
                                }

                                // A receiver version that fails to parse leaves panel 3 at
                                // "checking" with its update button disabled.
                                if (!System.Version.TryParse(_deviceModels[i].FirmwareVersion, out var rightReceiverVersion))
                                {
                                    continue;
                                }

                                // Both receivers are compared with the same target,
                                // targetVersion_Receiver.
                                if (rightReceiverVersion.CompareTo(targetVersion_Receiver) >= 0)
                                {
                                    Btn_Update_3.IsEnabled = false;
                                    Text_CheckUpdate_3.Visibility = Visibility.Visible;
                                    Text_CheckUpdate_3.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                    Text_CheckUpdate_3.Text = $"{FindResource("Setting_LatestVersion")}";//已是最新版本
                                }
                                else
                                {
                                    Btn_Update_3.Visibility = Visibility.Visible;
                                    Btn_Update_3.IsEnabled = true;
                                    Text_CheckUpdate_3.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                    Text_CheckUpdate_3.Visibility = Visibility.Visible;
                                    Text_CheckUpdate_3.Text = $"{FindResource("FirmwareUpdate_CanUpdate")}";//可升级
                                }

                            }
                        }
                    }
                    // Runs after the combo indexes were set from device data, so the disabled
                    // items follow the current channels.
                    UpdateChannelItemsState();
                }, DispatcherPriority.Background).Task.Unwrap();
            }
        }
        /// <summary>
        /// 根据硬件类别查询硬件信息
        /// </summary>
        /// <param name="hardType"></param>
        /// <param name="propKey"></param>
        /// <returns></returns>
        private string[] GetHardwareInfo(HardwareEnum hardType, string propKey, string PID_VID)
        {
            // Values are collected as they are found, so both the normal return and the catch
            // return whatever matched so far; an exception part-way, such as a null DeviceID
            // value, yields a partial list rather than an empty one.
            List<string> strs = new List<string>();
            try
            {

                // The enum member's name becomes the WMI class in the query, for example "select *
                // from Win32_PnPEntity"; the using block disposes the searcher.
                using (var searcher = new ManagementObjectSearcher("select * from " + hardType))
                {
                    // Get the data collection
                    ManagementObjectCollection objCol = searcher.Get();
                    foreach (var obj in objCol)
                    {
                        // Keeps only objects whose propKey value is present and whose DeviceID
                        // contains PID_VID.
                        if (obj.Properties[propKey].Value != null && obj.Properties["DeviceID"].Value.ToString().Contains(PID_VID) == true)
                        {
                            //记得ToString一下，不然它会把内部属性名称附带到值的前面
                            string strVal = obj.Properties[propKey].Value.ToString();
                            // Names containing "Composite" are excluded, so only entries without
                            // that word reach the caller.
                            if (strVal.Contains("Composite") == false)
                            {
                                strs.Add(strVal);
                            }

                        }

                    }
                }
                return strs.ToArray();
            }
            catch (Exception)
            {
                return strs.ToArray();
            }
        }
        /// <summary>
        /// Sets the right combo box index while _isRightChannelProgrammaticallyChanged is true. WPF
        /// raises SelectionChanged synchronously inside the setter, so the handler sees the flag
        /// and returns before sending any channel command; finally clears the flag even if the
        /// setter throws.
        /// </summary>
        private void SetRightChannelIndexWithoutTriggeringEvent(int index)
        {
            try
            {
                _isRightChannelProgrammaticallyChanged = true;
                ChannelSelection_Right.SelectedIndex = index;
            }
            finally
            {
                _isRightChannelProgrammaticallyChanged = false;
            }
        }

        /// <summary>
        /// Left-side twin of SetRightChannelIndexWithoutTriggeringEvent, guarding
        /// ComboBox_LeftChannelSelectionChanged the same way.
        /// </summary>
        private void SetLeftChannelIndexWithoutTriggeringEvent(int index)
        {
            try
            {
                _isLeftChannelProgrammaticallyChanged = true;
                ChannelSelection_Left.SelectedIndex = index;
            }
            finally
            {
                _isLeftChannelProgrammaticallyChanged = false;
            }
        }

        /// <summary>
        /// True only for the duration of a guarded setter call; the SelectionChanged handlers
        /// return at once while it is set.
        /// </summary>
        private bool _isLeftChannelProgrammaticallyChanged = false;
        private bool _isRightChannelProgrammaticallyChanged = false;

        /// <summary>
        /// Left-button presses on the window's grid drag the borderless window; DragMove must be
        /// called while the left button is down.
        /// </summary>
        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        /// <summary>
        /// Closes by hiding, so the window object remains for reuse; the glove ports are closed,
        /// and Init has to be called again to restart polling, which opens them again.
        /// </summary>
        private void Exit_Btn(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Input.Keyboard.ClearFocus();
            // Dispose stops further callbacks, and null lets Init create a new timer on the next
            // opening.
            _Timer.Dispose();     // 关闭计时器
            _Timer = null;
            foreach (var port in GlovePort.Values)
                port.Dispose();
            GlovePort.Clear();
            Hide();
        }
        private void Minimize_Btn(object sender, MouseButtonEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }
        /// <summary>
        /// Marks the left receiver locked, sets the static flag that halts polling, shows a new
        /// sub-window with ShowWithMask over this one and then hands it the device, with true for
        /// index 0.
        /// </summary>
        private void OnBtn_Update_1(object sender, RoutedEventArgs e)
        {
            _deviceModels[0].isLock = true;
            _FirmwareUpdateSubWindow = new FirmwareUpdateSubWindow();
            // Set before the sub-window shows, so the next timer tick already skips its refresh.
            isFirmwareUpdating = true;
            _FirmwareUpdateSubWindow.ShowWithMask(this);
            _FirmwareUpdateSubWindow.Init(_deviceModels[0], true);
        }
        /// <summary>
        /// Prefers the left glove's own serial port when it is known and open, passing false as the
        /// last argument; otherwise, if the left receiver reports a glove (HandConnectStatus &gt;=
        /// 0), its serialPort is passed with true and the receiver is locked. With neither, the
        /// click does nothing.
        /// </summary>
        private void OnBtn_Update_2(object sender, RoutedEventArgs e)
        {

            if (Glove_Port_Name_L != null && GlovePort.ContainsKey(Glove_Port_Name_L) == true && GlovePort[Glove_Port_Name_L].IsOpen == true)
            {
                _FirmwareUpdateSubWindow = new FirmwareUpdateSubWindow();
                isFirmwareUpdating = true;
                _FirmwareUpdateSubWindow.ShowWithMask(this);
                _FirmwareUpdateSubWindow.Init(GlovePort[Glove_Port_Name_L], true, false);
            }
            else
            {

                if (_deviceModels[0] != null && _deviceModels[0].HandConnectStatus >= HandConnectStatus.HandConnected)
                {
                    _deviceModels[0].isLock = true;
                    _FirmwareUpdateSubWindow = new FirmwareUpdateSubWindow();
                    isFirmwareUpdating = true;
                    _FirmwareUpdateSubWindow.ShowWithMask(this);
                    _FirmwareUpdateSubWindow.Init(_deviceModels[0].serialPort, true, true);
                }
            }
        }
        /// <summary>
        /// Right-receiver counterpart of OnBtn_Update_1, using _deviceModels[1] and false as the
        /// side argument.
        /// </summary>
        private void OnBtn_Update_3(object sender, RoutedEventArgs e)
        {
            _deviceModels[1].isLock = true;
            _FirmwareUpdateSubWindow = new FirmwareUpdateSubWindow();
            isFirmwareUpdating = true;
            _FirmwareUpdateSubWindow.ShowWithMask(this);
            _FirmwareUpdateSubWindow.Init(_deviceModels[1], false);
        }
        /// <summary>
        /// Right-glove counterpart of OnBtn_Update_2: direct port first, receiver relay second,
        /// with false as the side argument in both calls.
        /// </summary>
        private void OnBtn_Update_4(object sender, RoutedEventArgs e)
        {
            if (Glove_Port_Name_R != null && GlovePort.ContainsKey(Glove_Port_Name_R) == true && GlovePort[Glove_Port_Name_R].IsOpen == true)
            {
                _FirmwareUpdateSubWindow = new FirmwareUpdateSubWindow();
                isFirmwareUpdating = true;
                _FirmwareUpdateSubWindow.ShowWithMask(this);
                _FirmwareUpdateSubWindow.Init(GlovePort[Glove_Port_Name_R], false, false);
            }
            else
            {

                if (_deviceModels[1] != null && _deviceModels[1].HandConnectStatus >= HandConnectStatus.HandConnected)
                {
                    _deviceModels[1].isLock = true;
                    _FirmwareUpdateSubWindow = new FirmwareUpdateSubWindow();
                    isFirmwareUpdating = true;
                    _FirmwareUpdateSubWindow.ShowWithMask(this);
                    _FirmwareUpdateSubWindow.Init(_deviceModels[1].serialPort, false, true);
                }
            }
        }
        /// <summary>
        /// Puts the left receiver into pairing mode before showing the dialog, passing the left
        /// glove's last serially read channel (0 if none was read).
        /// </summary>
        private void OnBtn_Match_1(object sender, RoutedEventArgs e)
        {
            _deviceModels[0].Pc2Mcu_EnterPairingMode();
            _ChannelSettingWindow.Init(_deviceModels[0], Glove_Channel_1);

            // LanguageIndex "0", "1" and "2" show Grid_Match_ZH, Grid_Match_EN and Grid_Match_JP
            // respectively; any other value leaves the three grids as the last pairing left them.
            switch (OSCManager.LanguageIndex)
            {
                case "0":
                    _ChannelSettingWindow.Grid_Match_ZH.Visibility = Visibility.Visible;
                    _ChannelSettingWindow.Grid_Match_JP.Visibility = Visibility.Hidden;
                    _ChannelSettingWindow.Grid_Match_EN.Visibility = Visibility.Hidden;
                    break;
                case "1":
                    _ChannelSettingWindow.Grid_Match_ZH.Visibility = Visibility.Hidden;
                    _ChannelSettingWindow.Grid_Match_JP.Visibility = Visibility.Hidden;
                    _ChannelSettingWindow.Grid_Match_EN.Visibility = Visibility.Visible;
                    break;
                case "2":
                    _ChannelSettingWindow.Grid_Match_ZH.Visibility = Visibility.Hidden;
                    _ChannelSettingWindow.Grid_Match_JP.Visibility = Visibility.Visible;
                    _ChannelSettingWindow.Grid_Match_EN.Visibility = Visibility.Hidden;
                    break;
            }

            // Result grids from an earlier pairing are hidden so the dialog opens showing only
            // instructions.
            _ChannelSettingWindow.Grid_MatchFailed.Visibility = Visibility.Hidden;
            _ChannelSettingWindow.Grid_MatchSucceed.Visibility = Visibility.Hidden;
            _ChannelSettingWindow.ShowWithMask(this);
        }

        /// <summary>
        /// Same as OnBtn_Match_1, but with _deviceModels[1] and Glove_Channel_2.
        /// </summary>
        private void OnBtn_Match_3(object sender, RoutedEventArgs e)
        {
            _deviceModels[1].Pc2Mcu_EnterPairingMode();
            _ChannelSettingWindow.Init(_deviceModels[1], Glove_Channel_2);
            switch (OSCManager.LanguageIndex)
            {
                case "0":
                    _ChannelSettingWindow.Grid_Match_ZH.Visibility = Visibility.Visible;
                    _ChannelSettingWindow.Grid_Match_JP.Visibility = Visibility.Hidden;
                    _ChannelSettingWindow.Grid_Match_EN.Visibility = Visibility.Hidden;
                    break;
                case "1":
                    _ChannelSettingWindow.Grid_Match_ZH.Visibility = Visibility.Hidden;
                    _ChannelSettingWindow.Grid_Match_JP.Visibility = Visibility.Hidden;
                    _ChannelSettingWindow.Grid_Match_EN.Visibility = Visibility.Visible;
                    break;
                case "2":
                    _ChannelSettingWindow.Grid_Match_ZH.Visibility = Visibility.Hidden;
                    _ChannelSettingWindow.Grid_Match_JP.Visibility = Visibility.Visible;
                    _ChannelSettingWindow.Grid_Match_EN.Visibility = Visibility.Hidden;
                    break;
            }

            _ChannelSettingWindow.Grid_MatchFailed.Visibility = Visibility.Hidden;
            _ChannelSettingWindow.Grid_MatchSucceed.Visibility = Visibility.Hidden;
            _ChannelSettingWindow.ShowWithMask(this);

        }
        /// <summary>
        /// Handles a user's choice in the right channel box and sends it to the right receiver.
        /// </summary>
        private void ComboBox_RightChannelSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // _deviceModels is filled by the first timer tick, so selection changes before that
            // are ignored.
            if (_deviceModels == null)
            {
                return;
            }


            // 只有在用户手动选择时才执行逻辑
            if (_isRightChannelProgrammaticallyChanged)
            {
                return;
            }

            // A selected item that is disabled equals the left channel, so the selection is moved
            // back.
            if (ChannelSelection_Right.SelectedItem is ComboBoxItem selectedItem && !selectedItem.IsEnabled)
            {
                if (e.RemovedItems.Count > 0)
                {
                    // Restoring through SelectedItem is not guarded by the flag, so this handler
                    // runs again for the restored, enabled item and sends that channel to the
                    // device.
                    ChannelSelection_Right.SelectedItem = e.RemovedItems[0];
                }
                else
                {
                    // 如果没有历史值可用，选择第一个可用项
                    var index = ChannelSelection_Left.SelectedIndex + 1;
                    // With no previous item, the right side takes the index after the left one,
                    // for example left index 2 gives right index 3; the guarded setter sends
                    // nothing to the device.
                    SetRightChannelIndexWithoutTriggeringEvent(index);
                }
                return;
            }

            // 更新所有项的启用状态
            UpdateChannelItemsState();

            // Stops reception, waits 50 ms on the UI thread, then sends index + 1 as the channel,
            // so index 3 sends channel 4; the receiver is marked locked afterwards.
            _deviceModels[1]?.Pc2Mcu_StopReceive(Pc2McuProto.HumanAddress.General);
            Thread.Sleep(50);
            _deviceModels[1]?.Pc2Mcu_SetChannel((short)(ChannelSelection_Right.SelectedIndex + 1));
            _deviceModels[1].isLock = true;
            // The change dialog is created once, when first needed; it also releases the lock.
            if (_ChannelChangeWindow == null)
            {
                _ChannelChangeWindow = new ChannelChangeWindow();
            }

            _ChannelChangeWindow.ShowWithMask(this, _deviceModels[1]);
        }


        /// <summary>
        /// Keeps the two sides on different channels: each box disables the item at the other box's
        /// selected index. With left at 0 and right at 1, right item 0 and left item 1 are disabled
        /// and all others enabled.
        /// </summary>
        private void UpdateChannelItemsState()
        {
            // Returns while either combo box has not been created.
            if (ChannelSelection_Right == null || ChannelSelection_Left == null)
                return;

            int leftIndex = ChannelSelection_Left.SelectedIndex;
            int rightIndex = ChannelSelection_Right.SelectedIndex;

            // 遍历所有项，设置启用状态
            foreach (ComboBoxItem item in ChannelSelection_Right.Items)
            {
                int itemIndex = ChannelSelection_Right.Items.IndexOf(item);
                // A selected index of -1 matches no item, so nothing is disabled.
                item.IsEnabled = (itemIndex != leftIndex);
            }

            // 遍历所有项，设置启用状态
            foreach (ComboBoxItem item in ChannelSelection_Left.Items)
            {
                int itemIndex = ChannelSelection_Left.Items.IndexOf(item);
                item.IsEnabled = (itemIndex != rightIndex);
            }
        }

        /// <summary>
        /// Handles a user's choice in the left channel box and sends it to the left receiver.
        /// </summary>
        private void ComboBox_LeftChannelSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_deviceModels == null)
            {
                return;
            }

            // 只有在用户手动选择时才执行逻辑
            if (_isLeftChannelProgrammaticallyChanged)
            {
                return;
            }


            // 直接调用已有的通道状态更新方法
            UpdateChannelItemsState();

            // If left now equals right, the right box moves to the next index; only the combo box
            // moves, no channel command goes to the right receiver here, and the disabled states
            // catch up at the next tick's UpdateChannelItemsState.
            if (ChannelSelection_Left.SelectedIndex == ChannelSelection_Right.SelectedIndex)
            {
                var rightIndex = ChannelSelection_Left.SelectedIndex + 1;
                SetRightChannelIndexWithoutTriggeringEvent(rightIndex);
            }



            // Same sequence as the right side: stop reception, pause 50 ms, send index + 1 as the
            // channel, then lock the receiver.
            _deviceModels[0]?.Pc2Mcu_StopReceive(Pc2McuProto.HumanAddress.General);
            Thread.Sleep(50);
            _deviceModels[0]?.Pc2Mcu_SetChannel((short)(ChannelSelection_Left.SelectedIndex + 1));
            _deviceModels[0].isLock = true;

            // While the pairing dialog is the active window, the change belongs to pairing and no
            // change dialog opens.
            if (_ChannelSettingWindow.IsActive)//匹配的时候不打开切换弹框
            {
                return;
            }

            // Lazy creation shared with the right handler.
            if (_ChannelChangeWindow == null)
            {
                _ChannelChangeWindow = new ChannelChangeWindow();
            }

            _ChannelChangeWindow.ShowWithMask(this, _deviceModels[0]);

        }

        /// <summary>
        /// Latest versions from the server; null after Init and until a check succeeds, and a null
        /// target makes every parsed device version compare as latest.
        /// </summary>
        private System.Version targetVersion_Receiver;
        private System.Version targetVersion_Left;
        private System.Version targetVersion_Right;

    }
}
