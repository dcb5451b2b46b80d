/*
 * Drives the firmware page of the controller window. A 2-second timer, created once by
 * FirmwareSetting_Init, queues UpdateDeviceInfo on the UI thread. That refresh fetches target
 * versions at most once per interval, queries each glove on its own serial port, then reads the
 * two receivers from the device manager, fills four display slots and enables the update and
 * pairing buttons of the devices it finds. The update buttons open a new FirmwareUpdateSubWindow
 * and raise isFirmwareUpdating, which makes later timer ticks skip the refresh. The two channel
 * boxes are kept on different channels through UpdateChannelItemsState. Code that sets a box goes
 * through the flagged setters, so the SelectionChanged handlers send no channel command for it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static VelbeDor.Services.DeviceManager;
using System.Windows.Media.Animation;
using System.Numerics;
using System.IO.Ports;
using System.Linq;
using System.Timers;
using VelbeDor.Views.Setting;
using Newtonsoft.Json.Linq;
using VelbeDor.Models;
using J = Newtonsoft.Json.JsonPropertyAttribute;
using VelbeDor.Extensions;
using VelbeDor.Setting;
using Microsoft.Extensions.Logging;

namespace VelbeDor.Views.Controller
{
    public partial class ControllerWindow : Window
    {

        /// <summary>
        /// Refreshes the four slots: 1 is the left receiver, 2 the left glove, 3 the right receiver
        /// and 4 the right glove. Glove slots are filled first from gloves on their own serial
        /// ports, then overwritten by glove data that a receiver reports. Any exception ends the
        /// refresh in the catch, which logs it, so controls set before the failure keep their new
        /// values and later ones keep their old ones. A refresh still waiting for a glove's reply
        /// makes the next one return at once.
        /// </summary>
        async void UpdateDeviceInfo()
        {
            // The flag is raised before the first await and lowered only in finally. A tick that
            // lands while this call is still awaiting the version fetch or a glove's serial reply
            // therefore returns here without touching any control.
            if (_updatingDeviceInfo)
                return;
            _updatingDeviceInfo = true;
            try
            {
                // Runs before any control changes, so if a fetch throws, the catch ends the
                // refresh with every slot exactly as it was. The targets it sets are the ones
                // compared against further down.
                await CheckVersionsAsync();


                // Every update and pairing button starts disabled, and only the branches below
                // that find a device turn its buttons back on. A device that vanished since the
                // last tick is left with its buttons off.
                UpdateDeviceButtons();

                // Each name must hold its port in parentheses, which the loop below cuts out. Only
                // the count of names decides which glove slots are blanked before that loop.
                string[] gloveNames = _DeviceManager.GetGloveNames();

                // With no glove on a serial port, both glove slots are blanked. The receiver pass
                // further down may still refill either slot from a glove that its receiver
                // reports.
                if (gloveNames.Length == 0)
                {
                    Text_Name_2.Text = $"{FindResource("FirmwareUpdate_VRName")}-";
                    Text_SN_2.Text = $"{FindResource("FirmwareUpdate_SerialNum")}-";
                    Text_FirmwareVersion_2.Text = $"{FindResource("FirmwareUpdate_Version")}-";
                    Text_CheckUpdate_2.Visibility = Visibility.Hidden;
                    Text_Status_2.Text = $"{FindResource("FirmwareUpdate_Disconnected")}";
                    Text_Status_2.Foreground = new BrushConverter().ConvertFromString("#6F6F6F") as Brush;
                    Image_Status_2.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-disconect-30x30@1x.png"));

                    Text_Name_4.Text = $"{FindResource("FirmwareUpdate_VRName")}-";
                    Text_SN_4.Text = $"{FindResource("FirmwareUpdate_SerialNum")}-";
                    Text_FirmwareVersion_4.Text = $"{FindResource("FirmwareUpdate_Version")}-";
                    Text_CheckUpdate_4.Visibility = Visibility.Hidden;
                    Text_Status_4.Text = $"{FindResource("FirmwareUpdate_Disconnected")}";
                    Text_Status_4.Foreground = new BrushConverter().ConvertFromString("#6F6F6F") as Brush;
                    Image_Status_4.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-disconect-30x30@1x.png"));
                }

                // With exactly one glove, the slot of the absent side is blanked, and the
                // remembered left port decides the side. If the name lacks that port, the left
                // glove is gone and slot 2 is cleared. If it holds it, the glove present is the
                // left one and slot 4 is cleared. Before any left glove was seen, slot 2 is
                // cleared and slot 4 is kept. Two or more names blank nothing here.
                if (gloveNames.Length == 1)
                {
                    //update glove info
                    if (!string.IsNullOrEmpty(this.Glove_Port_Name_L))
                    {
                        // This is a substring test: the remembered port name only has to appear
                        // somewhere inside the glove's name.
                        if (!gloveNames[0].Contains(this.Glove_Port_Name_L))
                        {

                            Text_Name_2.Text = $"{FindResource("FirmwareUpdate_VRName")}-";
                            Text_SN_2.Text = $"{FindResource("FirmwareUpdate_SerialNum")}-";
                            Text_FirmwareVersion_2.Text = $"{FindResource("FirmwareUpdate_Version")}-";
                            Text_CheckUpdate_2.Visibility = Visibility.Hidden;
                            Text_Status_2.Text = $"{FindResource("FirmwareUpdate_Disconnected")}";
                            Text_Status_2.Foreground = new BrushConverter().ConvertFromString("#6F6F6F") as Brush;
                            Image_Status_2.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-disconect-30x30@1x.png"));
                        }
                        else
                        {
                            Text_Name_4.Text = $"{FindResource("FirmwareUpdate_VRName")}-";
                            Text_SN_4.Text = $"{FindResource("FirmwareUpdate_SerialNum")}-";
                            Text_FirmwareVersion_4.Text = $"{FindResource("FirmwareUpdate_Version")}-";
                            Text_CheckUpdate_4.Visibility = Visibility.Hidden;
                            Text_Status_4.Text = $"{FindResource("FirmwareUpdate_Disconnected")}";
                            Text_Status_4.Foreground = new BrushConverter().ConvertFromString("#6F6F6F") as Brush;
                            Image_Status_4.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-disconect-30x30@1x.png"));
                        }
                    }
                    else
                    {
                        Text_Name_2.Text = $"{FindResource("FirmwareUpdate_VRName")}-";
                        Text_SN_2.Text = $"{FindResource("FirmwareUpdate_SerialNum")}-";
                        Text_FirmwareVersion_2.Text = $"{FindResource("FirmwareUpdate_Version")}-";
                        Text_CheckUpdate_2.Visibility = Visibility.Hidden;
                        Text_Status_2.Text = $"{FindResource("FirmwareUpdate_Disconnected")}";
                        Text_Status_2.Foreground = new BrushConverter().ConvertFromString("#6F6F6F") as Brush;
                        Image_Status_2.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-disconect-30x30@1x.png"));
                    }
                }


                // Each glove on its own port is asked for its info and its slot is filled. A glove
                // whose first reply line lacks "channel" leaves its slot as the blanking above or
                // the last refresh left it.
                for (int i = 0; i < gloveNames.Length; i++)
                {
                    string gloveName = gloveNames[i];
                    int startIndex = gloveName.IndexOf('(');
                    int endIndex = gloveName.IndexOf(')');
                    // Takes the text between the first '(' and the first ')', so "Glove (COM7)"
                    // gives "COM7". If ')' is missing, the length is negative and Substring
                    // throws, which ends the refresh in the catch.
                    string portName = gloveName.Substring(startIndex + 1, endIndex - startIndex - 1);
                    // Ports are created once per name and kept in GlovePort, so later refreshes
                    // and StartGloveUpdate reuse the same object. Nothing in this file removes an
                    // entry, even after its glove disappears.
                    if (!GlovePort.ContainsKey(portName))
                    {
                        SerialPort serialPort = new SerialPort(portName);
                        serialPort.BaudRate = 115200;
                        serialPort.Parity = Parity.None;
                        serialPort.StopBits = StopBits.One;
                        serialPort.DataBits = 8;
                        // ReadLine below splits replies on this CR LF pair, so each of the three
                        // reads returns one reply line without its terminator.
                        serialPort.NewLine = "\r\n";
                        serialPort.DtrEnable = true;
                        // Each ReadLine below waits, off the UI thread, up to 5 s. A timeout
                        // throws TimeoutException and ends the refresh.
                        serialPort.ReadTimeout = 5000;
                        GlovePort.Add(portName, serialPort);
                    }
                    // A port cached by an earlier refresh stays open between refreshes. Open
                    // throws when the port cannot be opened, for example when another program
                    // holds it, and that ends the refresh in the catch.
                    if (!GlovePort[portName].IsOpen)
                    {
                        GlovePort[portName].Open();
                    }
                    // Sends the fixed four-byte info request. The glove is expected to answer with
                    // the three CR LF lines read next.
                    byte[] infoRequest = new byte[4] { 0x44, 0x59, 0x04, 0xFF };
                    GlovePort[portName].Write(infoRequest, 0, 4);
                    string versionLine;
                    // The reads run on a pool thread, so the UI thread stays free through up to
                    // three 5-second timeouts; the port is held in a local for that lambda. After
                    // the await, execution resumes on the UI thread, so the code below may set
                    // controls.
                    var gloveSerialPort = GlovePort[portName];
                    // The second line is read only to consume it, so that the third is the
                    // version line.
                    var lines = await Task.Run(() => new[] { gloveSerialPort.ReadLine(), gloveSerialPort.ReadLine(), gloveSerialPort.ReadLine() });
                    string channelLine = lines[0];
                    versionLine = lines[2];

                    if (channelLine != null)
                    {
                        if (channelLine.Contains("channel") == true)
                        {
                            // Example line: "channel=5,a=1,b=2,sn=0123456789LX" gives channelText
                            // "5" and serialNumber "0123456789LX". The line needs at least four
                            // comma fields, and the first and fourth must each contain '=', or the
                            // indexing throws into the catch.
                            string[] fields = channelLine.Split(',');

                            string channelText = fields[0].Split('=')[1];
                            // Continuing the example, the serial has 12 characters, so
                            // Substring(6, 5) is "6789L" and deviceName is "UDST6789L". That name
                            // ends in 'L', so the glove fills the left slot.
                            string serialNumber = fields[3].Split('=')[1];
                            // Takes the 5 characters that end just before the last one. For a
                            // 12-character serial these are characters 6 to 10, so deviceName ends with
                            // the next-to-last character. The serial must have at least 6
                            // characters.
                            string deviceName = "UDST" + serialNumber.Substring(serialNumber.Length - 6, 5);
                            // Stays empty when the third line lacks "Version". The slot then shows
                            // only the version label, and the version test below treats the empty
                            // string differently on each side.
                            string firmwareVersion = string.Empty;
                            if (versionLine != null)
                            {
                                if (versionLine.Contains("Version") == true)
                                {
                                    // For a line like "Version:V1.2.3,x", this gives "V1.2.3". If
                                    // the line lacks "Version", firmwareVersion stays empty.
                                    firmwareVersion = versionLine.Split(',')[0].Split(':')[1];
                                }
                            }

                            // The side comes from the last character of deviceName. 'L' fills slot 2, and
                            // anything else fills slot 4.
                            if (deviceName.Last() == 'L')
                            {
                                // The port and channel are remembered. On a later one-glove
                                // refresh the port decides which slot to blank, and
                                // StartGloveUpdate uses it. OnBtn_Match_1 passes the channel to
                                // the pairing window. short.Parse throws on non-numeric text after
                                // the port is already stored, leaving slot 2 untouched.
                                this.Glove_Port_Name_L = portName;
                                this.Glove_Channel_1 = short.Parse(channelText);
                                Text_Name_2.Text = $"{FindResource("FirmwareUpdate_VRName")}{deviceName}";
                                Text_SN_2.Text = $"{FindResource("FirmwareUpdate_SerialNum")}{serialNumber}";
                                Text_FirmwareVersion_2.Text = $"{FindResource("FirmwareUpdate_Version")}{firmwareVersion}";
                                Text_CheckUpdate_2.Visibility = Visibility.Visible;
                                // This checking state is replaced by one of the two version
                                // branches below before this call returns.
                                Text_CheckUpdate_2.Text = $"{FindResource("Setting_Checking")}";
                                Text_CheckUpdate_2.Foreground = new BrushConverter().ConvertFromString("#F2C55C") as Brush;
                                this.Btn_Update_2.IsEnabled = false;
                                Text_Status_2.Text = $"{FindResource("FirmwareUpdate_Connected")}";
                                Text_Status_2.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                Image_Status_2.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-conect-30x230@1x.png"));


                                // Expects firmwareVersion as "V" then a dotted version: "V1.2.3" gives "1.2.3".
                                // An empty or unparsable version leaves currentVersion null.
                                Version.TryParse(firmwareVersion.Split('V').ElementAtOrDefault(1), out Version currentVersion);
                                // The comparison is lifted. A null currentVersion makes the test
                                // false, so an unparsable left glove version offers an update.
                                // Version.CompareTo(null) returns 1, so when no target was fetched
                                // the glove counts as latest. Example: "1.2.3" against a target of
                                // 1.3.0 gives -1, which offers the update.
                                if (currentVersion?.CompareTo(targetVersion_Left) >= 0)
                                {
                                    Btn_Update_2.IsEnabled = false;
                                    Text_CheckUpdate_2.Visibility = Visibility.Visible;
                                    Text_CheckUpdate_2.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                    Text_CheckUpdate_2.Text = $"{FindResource("Setting_LatestVersion")}";
                                }
                                else
                                {
                                    Text_CheckUpdate_2.Visibility = Visibility.Visible;
                                    Text_CheckUpdate_2.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                    Text_CheckUpdate_2.Text = $"{FindResource("FirmwareUpdate_CanUpdate")}";
                                    this.Btn_Update_2.IsEnabled = true;
                                    this.Btn_Update_2.Visibility = Visibility.Visible;
                                }


                            }
                            else
                            {
                                // Right twin of the left branch, except at the version test below.
                                this.Glove_Port_Name_R = portName;
                                this.Glove_Channel_2 = short.Parse(channelText);
                                Text_Name_4.Text = $"{FindResource("FirmwareUpdate_VRName")}{deviceName}";
                                Text_SN_4.Text = $"{FindResource("FirmwareUpdate_SerialNum")}{serialNumber}";
                                Text_FirmwareVersion_4.Text = $"{FindResource("FirmwareUpdate_Version")}{firmwareVersion}";
                                this.Text_CheckUpdate_4.Visibility = Visibility.Visible;
                                this.Text_CheckUpdate_4.Foreground = new BrushConverter().ConvertFromString("#F2C55C") as Brush;
                                this.Text_CheckUpdate_4.Text = $"{FindResource("Setting_Checking")}";
                                this.Btn_Update_4.IsEnabled = false;
                                Text_Status_4.Text = $"{FindResource("FirmwareUpdate_Connected")}";
                                Text_Status_4.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                Image_Status_4.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-conect-30x230@1x.png"));

                                // Unlike the left branch, an unparsable version skips both
                                // outcomes, so slot 4 keeps the checking text and its button stays
                                // disabled. A null targetVersion_Right makes CompareTo return 1,
                                // so the glove shows as latest.
                                if (Version.TryParse(firmwareVersion.Split('V').ElementAtOrDefault(1), out Version currentVersion))
                                {
                                    if (currentVersion.CompareTo(targetVersion_Right) >= 0)
                                    {
                                        this.Btn_Update_4.IsEnabled = false;
                                        this.Text_CheckUpdate_4.Visibility = Visibility.Visible;
                                        this.Text_CheckUpdate_4.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                        this.Text_CheckUpdate_4.Text = $"{FindResource("Setting_LatestVersion")}";
                                    }
                                    else
                                    {
                                        this.Text_CheckUpdate_4.Visibility = Visibility.Visible;
                                        this.Text_CheckUpdate_4.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                        this.Text_CheckUpdate_4.Text = $"{FindResource("FirmwareUpdate_CanUpdate")}";
                                        this.Btn_Update_4.IsEnabled = true;
                                        this.Btn_Update_4.Visibility = Visibility.Visible;
                                    }
                                }
                            }
                        }
                    }
                }

                // The list is read by position. Element 0 drives slots 1 and 2 (left) and element
                // 1 drives slots 3 and 4 (right); any later element is visited but changes
                // nothing. The field is kept so the button handlers read the same list.
                _deviceModels = _DeviceManager.GetDevices();
                for (int i = 0; i < _deviceModels.Count; i++)
                {
                    // A null entry means that receiver is absent: its slot is blanked and its
                    // channel box hidden. Its glove slot keeps whatever the serial-port pass
                    // wrote.
                    if (_deviceModels[i] == null)
                    {
                        //update dongle info
                        if (i == 0)
                        {
                            Text_Name_1.Text = $"{FindResource("FirmwareUpdate_Name")}-";
                            Text_SN_1.Text = $"{FindResource("FirmwareUpdate_PairingNumber")}-";
                            Text_Channel_1.Text = $"{FindResource("FirmwareUpdate_Channel")}-";
                            this.ChannelSelection_Left.Visibility = Visibility.Hidden;
                            Text_FirmwareVersion_1.Text = $"{FindResource("FirmwareUpdate_Version")}-";
                            Text_CheckUpdate_1.Visibility = Visibility.Hidden;
                            Text_Status_1.Text = $"{FindResource("FirmwareUpdate_Disconnected")}";
                            Text_Status_1.Foreground = new BrushConverter().ConvertFromString("#6F6F6F") as Brush;
                            Image_Status_1.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-disconect-30x30@1x.png"));
                        }

                        if (i == 1)
                        {
                            Text_Name_3.Text = $"{FindResource("FirmwareUpdate_Name")}-";
                            Text_SN_3.Text = $"{FindResource("FirmwareUpdate_PairingNumber")}-";
                            Text_Channel_3.Text = $"{FindResource("FirmwareUpdate_Channel")}-";
                            this.ChannelSelection_Right.Visibility = Visibility.Hidden;
                            Text_FirmwareVersion_3.Text = $"{FindResource("FirmwareUpdate_Version")}-";
                            Text_CheckUpdate_3.Visibility = Visibility.Hidden;
                            Text_Status_3.Text = $"{FindResource("FirmwareUpdate_Disconnected")}";
                            Text_Status_3.Foreground = new BrushConverter().ConvertFromString("#6F6F6F") as Brush;
                            Image_Status_3.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-disconect-30x30@1x.png"));
                        }
                    }

                    if (_deviceModels[i] != null)
                    {
                        if (i == 0)
                        {
                            this.Text_CheckUpdate_1.Visibility = Visibility.Visible;
                            this.Text_CheckUpdate_1.Text = $"{FindResource("Setting_Checking")}";
                            this.Text_CheckUpdate_1.Foreground = new BrushConverter().ConvertFromString("#F2C55C") as Brush;
                            this.Btn_Update_1.IsEnabled = false;
                            this.ChannelSelection_Left.Visibility = Visibility.Visible;
                            Text_Name_1.Text = $"{FindResource("FirmwareUpdate_Name")}{_deviceModels[i].DeviceName}";
                            Text_SN_1.Text = $"{FindResource("FirmwareUpdate_PairingNumber")}{_deviceModels[i].SerialNum}";
                            Text_Channel_1.Text = $"{FindResource("FirmwareUpdate_Channel")}";

                            // Receiver channels start at 1 and box indexes at 0, so channel 3
                            // selects index 2. The flagged setter keeps
                            // ComboBox_LeftChannelSelectionChanged from sending that channel back
                            // to the receiver and opening the change window on every tick.
                            this.SetLeftChannelIndexWithoutTriggeringEvent(_deviceModels[i].Channel - 1);


                            // The version is stored without the leading "V", which is added only
                            // for display. The raw string is what TryParse reads below.
                            Text_FirmwareVersion_1.Text = $"{FindResource("FirmwareUpdate_Version")}V{_deviceModels[i].FirmwareVersion}";
                            Text_Status_1.Text = $"{FindResource("FirmwareUpdate_Connected")}";
                            Text_Status_1.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                            Image_Status_1.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-conect-30x230@1x.png"));
                            // RssiValue is held as a positive number and shown negated, so 52
                            // becomes "-52dBm".
                            Text_dBm_Value_1.Text = $"-{_deviceModels[i].RssiValue}dBm";


                            // Glove data from the receiver is used only when the glove is at least
                            // HandConnected and its version is not the exact string "0.0.5". It
                            // then overwrites whatever the serial-port pass wrote to slot 2.
                            // Otherwise slot 2 keeps that data and only the signal readout is
                            // hidden.
                            if (_deviceModels[i].HandConnectStatus >= HandConnectStatus.HandConnected && _deviceModels[i].FirmwareVersionGlove != "0.0.5")
                            {

                                Text_dBm_Value_1.Visibility = Visibility.Visible;
                                Text_dBm_1.Visibility = Visibility.Visible;
                                Image_LeftdBm.Visibility = Visibility.Visible;





                                Text_Name_2.Text = $"{FindResource("FirmwareUpdate_VRName")}{_deviceModels[i].DeviceName}";
                                Text_SN_2.Text = $"{FindResource("FirmwareUpdate_SerialNum")}{_deviceModels[i].SerialNum}";
                                Text_Status_2.Text = $"{FindResource("FirmwareUpdate_Connected")}";
                                Text_Status_2.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                Image_Status_2.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-conect-30x230@1x.png"));
                                Text_FirmwareVersion_2.Text = $"{FindResource("FirmwareUpdate_Version")}V{_deviceModels[i].FirmwareVersionGlove}";
                                // This version has no "V" prefix, so it is parsed directly. The
                                // null-version and no-target cases behave as in the serial-port
                                // left branch.
                                Version.TryParse(_deviceModels[i].FirmwareVersionGlove, out Version currentVersion);
                                if (currentVersion?.CompareTo(targetVersion_Left) >= 0)
                                {
                                    Btn_Update_2.IsEnabled = false;
                                    Text_CheckUpdate_2.Visibility = Visibility.Visible;
                                    Text_CheckUpdate_2.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                    Text_CheckUpdate_2.Text = $"{FindResource("Setting_LatestVersion")}";
                                }
                                else
                                {
                                    Text_CheckUpdate_2.Visibility = Visibility.Visible;
                                    Text_CheckUpdate_2.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                    Text_CheckUpdate_2.Text = $"{FindResource("FirmwareUpdate_CanUpdate")}";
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



                            // A larger RssiValue means a weaker signal. Values below 45 show
                            // green, 45 to 59 yellow, and 60 and up red, so 52 picks yellow. The
                            // icon is set even while the readout is hidden.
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

                            // An unparsable receiver version skips both outcomes, so slot 1 keeps
                            // the checking text and a disabled update button. With no target
                            // fetched, CompareTo(null) returns 1 and the receiver shows as latest.
                            if (Version.TryParse(_deviceModels[i].FirmwareVersion, out Version currentVersion_Receiver))
                            {
                                if (currentVersion_Receiver?.CompareTo(targetVersion_Receiver) >= 0)
                                {
                                    this.Btn_Update_1.IsEnabled = false;
                                    this.Text_CheckUpdate_1.Visibility = Visibility.Visible;
                                    this.Text_CheckUpdate_1.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                    this.Text_CheckUpdate_1.Text = $"{FindResource("Setting_LatestVersion")}";
                                }
                                else
                                {
                                    this.Btn_Update_1.Visibility = Visibility.Visible;
                                    this.Btn_Update_1.IsEnabled = true;
                                    this.Text_CheckUpdate_1.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                    this.Text_CheckUpdate_1.Visibility = Visibility.Visible;
                                    this.Text_CheckUpdate_1.Text = $"{FindResource("FirmwareUpdate_CanUpdate")}";
                                }
                            }

                            // Pairing is enabled whenever the left receiver is present, whatever
                            // its versions.
                            this.Btn_Match_1.IsEnabled = true;
                        }
                        // Right receiver: same steps as the left, with its pairing button enabled
                        // earlier and one more glove version test.
                        if (i == 1)
                        {
                            this.Text_CheckUpdate_3.Visibility = Visibility.Visible;
                            this.Text_CheckUpdate_3.Foreground = new BrushConverter().ConvertFromString("#F2C55C") as Brush;
                            this.Text_CheckUpdate_3.Text = $"{FindResource("Setting_Checking")}";
                            this.Btn_Update_3.IsEnabled = false;
                            this.ChannelSelection_Right.Visibility = Visibility.Visible;
                            Text_Name_3.Text = $"{FindResource("FirmwareUpdate_Name")}{_deviceModels[i].DeviceName}";
                            Text_SN_3.Text = $"{FindResource("FirmwareUpdate_PairingNumber")}{_deviceModels[i].SerialNum}";
                            Text_Channel_3.Text = $"{FindResource("FirmwareUpdate_Channel")}";

                            // Same channel-to-index step as the left. The flag keeps
                            // ComboBox_RightChannelSelectionChanged from resending the channel.
                            this.SetRightChannelIndexWithoutTriggeringEvent(_deviceModels[i].Channel - 1);

                            Text_FirmwareVersion_3.Text = $"{FindResource("FirmwareUpdate_Version")}V{_deviceModels[i].FirmwareVersion}";
                            Btn_Match_3.IsEnabled = true;
                            Text_Status_3.Text = $"{FindResource("FirmwareUpdate_Connected")}";
                            Text_Status_3.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                            Image_Status_3.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-conect-30x230@1x.png"));
                            Text_dBm_Value_3.Text = $"-{_deviceModels[i].RssiValue}dBm";

                            if (_deviceModels[i].HandConnectStatus >= HandConnectStatus.HandConnected && _deviceModels[i].FirmwareVersionGlove != "0.0.5")
                            {


                                Text_dBm_Value_3.Visibility = Visibility.Visible;
                                Text_dBm_3.Visibility = Visibility.Visible;
                                Image_RightdBm.Visibility = Visibility.Visible;

                                Text_Name_4.Text = $"{FindResource("FirmwareUpdate_VRName")}{_deviceModels[i].DeviceName}";
                                Text_SN_4.Text = $"{FindResource("FirmwareUpdate_SerialNum")}{_deviceModels[i].SerialNum}";
                                Text_Status_4.Text = $"{FindResource("FirmwareUpdate_Connected")}";
                                Text_Status_4.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                Image_Status_4.Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-conect-30x230@1x.png"));
                                Text_FirmwareVersion_4.Text = $"{FindResource("FirmwareUpdate_Version")}V{_deviceModels[i].FirmwareVersionGlove}";
                                if (Version.TryParse(_deviceModels[i].FirmwareVersionGlove, out Version currentVersion))
                                {
                                    // Besides reaching targetVersion_Right, the glove must be at
                                    // least 0.0.5 to count as latest. A lower version offers the
                                    // update even when no target was fetched, which differs from
                                    // the left glove test.
                                    if (currentVersion.CompareTo(targetVersion_Right) >= 0 && currentVersion.CompareTo(new Version("0.0.5")) >= 0)
                                    {
                                        this.Btn_Update_4.IsEnabled = false;
                                        this.Text_CheckUpdate_4.Visibility = Visibility.Visible;
                                        this.Text_CheckUpdate_4.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                        this.Text_CheckUpdate_4.Text = $"{FindResource("Setting_LatestVersion")}";
                                    }
                                    else
                                    {
                                        this.Text_CheckUpdate_4.Visibility = Visibility.Visible;
                                        this.Text_CheckUpdate_4.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                        this.Text_CheckUpdate_4.Text = $"{FindResource("FirmwareUpdate_CanUpdate")}";
                                        this.Btn_Update_4.IsEnabled = true;
                                        this.Btn_Update_4.Visibility = Visibility.Visible;
                                    }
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

                            if (Version.TryParse(_deviceModels[i].FirmwareVersion, out Version currentVersion_Receiver))
                            {
                                if (currentVersion_Receiver.CompareTo(targetVersion_Receiver) >= 0)
                                {
                                    this.Btn_Update_3.IsEnabled = false;
                                    this.Text_CheckUpdate_3.Visibility = Visibility.Visible;
                                    this.Text_CheckUpdate_3.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                    this.Text_CheckUpdate_3.Text = $"{FindResource("Setting_LatestVersion")}";
                                }
                                else
                                {
                                    this.Btn_Update_3.Visibility = Visibility.Visible;
                                    this.Btn_Update_3.IsEnabled = true;
                                    this.Text_CheckUpdate_3.Foreground = new BrushConverter().ConvertFromString("#24CD81") as Brush;
                                    this.Text_CheckUpdate_3.Visibility = Visibility.Visible;
                                    this.Text_CheckUpdate_3.Text = $"{FindResource("FirmwareUpdate_CanUpdate")}";
                                }
                            }
                        }
                    }
                }
                // Reapplies the rule that each box disables the other's channel, since this
                // refresh may have moved both selections.
                UpdateChannelItemsState();
            }
            catch (Exception ex)
            {
                // Logs the whole exception and swallows it. Because the method is async void, an
                // uncaught exception would otherwise be rethrown on the dispatcher.
                _logger.LogError(ex.ToString());
            }
            finally
            {
                // Lowered even after a failure, so the next tick can try again.
                _updatingDeviceInfo = false;
            }
        }

        /// <summary>
        /// Page 4 part of the constructor, as in FirmwareUpdateWindow's: the glove port cache, the
        /// update and pairing windows, and the channel item rule once the window is loaded.
        /// </summary>
        private void FirmwareSetting_Constructor()
        {
            // One SerialPort per port name, filled by UpdateDeviceInfo and read by
            // StartGloveUpdate.
            GlovePort = new Dictionary<string, SerialPort>();
            // StartFirmwareUpdate replaces this instance with a new one for each update. The
            // pairing window created next is reused for every pairing.
            _FirmwareUpdateSubWindow = new FirmwareUpdateSubWindow();
            _ChannelSettingWindow = new ChannelSettingWindow();
            // Applies the disable rule again once the window has loaded.
            Loaded += (sender, e) => UpdateChannelItemsState();
        }

        /// <summary>
        /// As FirmwareUpdateWindow.Init: shows all four slots as disconnected, keeps the two channel
        /// boxes apart, forces a fresh version check and starts the 2-second refresh once. The
        /// refresh runs on the UI thread while the firmware page is on screen and no update runs.
        /// </summary>
        private void FirmwareSetting_Init()
        {
            // Controls are looked up by name, so every slot n needs Text_Name_n, Text_SN_n,
            // Text_FirmwareVersion_n, Text_Status_n and Image_Status_n. A missing one makes
            // FindName return null, and setting its property throws.
            for (int n = 1; n <= 4; n++)
            {
                // Odd slots are receivers, even slots gloves.
                bool receiver = n % 2 == 1;
                ((TextBlock)FindName($"Text_Name_{n}")).Text = $"{FindResource(receiver ? "FirmwareUpdate_Name" : "FirmwareUpdate_VRName")}-";
                ((TextBlock)FindName($"Text_SN_{n}")).Text = $"{FindResource(receiver ? "FirmwareUpdate_PairingNumber" : "FirmwareUpdate_SerialNum")}-";
                ((TextBlock)FindName($"Text_FirmwareVersion_{n}")).Text = $"{FindResource("FirmwareUpdate_Version")}-";
                var status = (TextBlock)FindName($"Text_Status_{n}");
                status.Text = $"{FindResource("FirmwareUpdate_Disconnected")}";
                status.Foreground = new BrushConverter().ConvertFromString("#6F6F6F") as Brush;
                ((Image)FindName($"Image_Status_{n}")).Source = new BitmapImage(new Uri("pack://application:,,,/Icons/link-icon-disconect-30x30@1x.png"));
            }
            // Only the receiver slots have channel and signal controls, so these are reset outside
            // the loop.
            Text_Channel_1.Text = Text_Channel_3.Text = $"{FindResource("FirmwareUpdate_Channel")}-";
            Text_dBm_Value_1.Text = Text_dBm_Value_3.Text = "-";
            Image_LeftdBm.Visibility = Image_RightdBm.Visibility = Visibility.Hidden;

            // If both boxes start on the same index, the right box moves one up without sending a
            // channel command, so both on 0 puts the right on 1. With nothing selected in either
            // box (both -1), the right box moves to 0.
            if (ChannelSelection_Left.SelectedIndex == ChannelSelection_Right.SelectedIndex)
            {
                SetRightChannelIndexWithoutTriggeringEvent(ChannelSelection_Left.SelectedIndex + 1);
            }
            UpdateChannelItemsState();

            // Clearing the targets and setting the last check to DateTime.MinValue makes the
            // elapsed time in CheckVersionsAsync huge, so the first refresh fetches again. Until
            // that fetch succeeds, every device counts as latest.
            targetVersion_Receiver = null;
            targetVersion_Left = null;
            targetVersion_Right = null;
            _lastVersionCheck = DateTime.MinValue;

            // Created only on the first Init; later calls keep the running timer. It fires at once
            // and then every 2000 ms on a pool thread. That thread only queues work onto the UI
            // thread at Background priority, and the page's visibility is read there.
            _Timer ??= new System.Threading.Timer(state =>
            {
                if (!isFirmwareUpdating)
                {
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                    {
                        if (FirmwareSetting.IsVisible)
                            UpdateDeviceInfo();
                    }));
                }
            }, null, 0, 2000);
        }

        /// <summary>
        /// At most once an hour, fetches the receiver, left and right firmware versions from the
        /// update server (the same addresses as FirmwareUpdateWindow). A failed fetch leaves its
        /// target null, and every device version then counts as latest.
        /// </summary>
        private async Task CheckVersionsAsync()
        {
            // Seconds elapsed since the last completed pass are compared with
            // VERSION_CHECK_INTERVAL. The DateTime.MinValue set by Init always passes.
            if ((DateTime.Now - _lastVersionCheck).TotalSeconds < VERSION_CHECK_INTERVAL)
                return;

            // The three fetches run in parallel on pool threads, and WhenAll returns their results
            // in array order: index 0 is the receiver, 1 left, 2 right. If any fetch throws,
            // WhenAll rethrows, the timestamp stays old and the next refresh tries again.
            var results = await Task.WhenAll(new[] { "receiver", "left", "right" }.Select(part =>
                Task.Run(() => GetVersion($"http://{ServiceCollectionExtensions.IP}/lorritra/get_firmware_version_{part}"))));
            // Version.TryParse sets its out field to null on failure, so a bad or empty reply
            // clears any older target.
            Version.TryParse(results[0], out targetVersion_Receiver);
            Version.TryParse(results[1], out targetVersion_Left);
            Version.TryParse(results[2], out targetVersion_Right);
            // Stamped even when parsing failed, so a failed target stays null until the interval
            // has passed.
            _lastVersionCheck = DateTime.Now;
        }

        /// <summary>
        /// Disables every update and pairing button; each refresh then enables the buttons of the
        /// devices it finds.
        /// </summary>
        private void UpdateDeviceButtons()
        {
            Btn_Update_1.IsEnabled = Btn_Update_2.IsEnabled = Btn_Update_3.IsEnabled = Btn_Update_4.IsEnabled = false;
            Btn_Match_1.IsEnabled = Btn_Match_3.IsEnabled = false;
        }

        /// <summary>
        /// Sets the right channel box with the flag up, so its SelectionChanged handler sends nothing.
        /// </summary>
        private void SetRightChannelIndexWithoutTriggeringEvent(int index)
        {
            try
            {
                // The SelectionChanged handler runs synchronously inside the SelectedIndex setter,
                // so it sees the flag raised. The finally lowers the flag even if the setter
                // throws.
                _isRightChannelProgrammaticallyChanged = true;
                ChannelSelection_Right.SelectedIndex = index;
            }
            finally
            {
                _isRightChannelProgrammaticallyChanged = false;
            }
        }

        /// <summary>
        /// Left twin of SetRightChannelIndexWithoutTriggeringEvent.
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
        /// Keeps the two receivers on different channels: each box disables the item the other box
        /// has selected.
        /// </summary>
        private void UpdateChannelItemsState()
        {
            // Does nothing while either box is null.
            if (ChannelSelection_Right == null || ChannelSelection_Left == null)
                return;

            // Example: with the left box on index 2, right item 2 is disabled and the others
            // enabled. With nothing selected (-1), no item is disabled. Every item must be a
            // ComboBoxItem, or the cast throws.
            for (int i = 0; i < ChannelSelection_Right.Items.Count; i++)
                ((ComboBoxItem)ChannelSelection_Right.Items[i]).IsEnabled = i != ChannelSelection_Left.SelectedIndex;
            for (int i = 0; i < ChannelSelection_Left.Items.Count; i++)
                ((ComboBoxItem)ChannelSelection_Left.Items[i]).IsEnabled = i != ChannelSelection_Right.SelectedIndex;
        }

        /// <summary>
        /// Shows a new update sub-window over this window. isFirmwareUpdating stops the refresh
        /// until the sub-window clears it.
        /// </summary>
        private FirmwareUpdateSubWindow StartFirmwareUpdate()
        {
            // Every update gets its own sub-window instance, which the field then refers to.
            _FirmwareUpdateSubWindow = new FirmwareUpdateSubWindow();
            // Raised before the window is shown, so timer ticks from then on skip queuing
            // refreshes.
            isFirmwareUpdating = true;
            _FirmwareUpdateSubWindow.ShowWithMask(this);
            return _FirmwareUpdateSubWindow;
        }

        /// <summary>
        /// Updates a glove through its own serial port when that is open, otherwise through its
        /// receiver (index 0 left, 1 right) when the receiver reports the glove; else does nothing.
        /// </summary>
        private void StartGloveUpdate(string portName, int index, bool isLeft)
        {
            // A null portName, meaning that side's glove was never seen on a serial port, goes
            // straight to the receiver route.
            if (portName != null && GlovePort.ContainsKey(portName) && GlovePort[portName].IsOpen)
            {
                StartFirmwareUpdate().Init(GlovePort[portName], isLeft, false);
            }
            else if (_deviceModels[index] != null && _deviceModels[index].HandConnectStatus >= HandConnectStatus.HandConnected)
            {
                // The receiver is locked before its serial port is handed to the sub-window.
                // Init's last argument is false for the glove's own port and true for the
                // receiver's.
                _deviceModels[index].isLock = true;
                StartFirmwareUpdate().Init(_deviceModels[index].serialPort, isLeft, true);
            }
        }

        private void OnBtn_Update_1(object sender, RoutedEventArgs e)
        {
            // The button is enabled only by a refresh that found receiver 0 present. The receiver
            // is locked before the sub-window is initialised with it.
            _deviceModels[0].isLock = true;
            StartFirmwareUpdate().Init(_deviceModels[0], true);
        }

        private void OnBtn_Update_2(object sender, RoutedEventArgs e)
        {
            // Left glove: its remembered port first, else receiver 0.
            StartGloveUpdate(Glove_Port_Name_L, 0, true);
        }

        private void OnBtn_Update_3(object sender, RoutedEventArgs e)
        {
            _deviceModels[1].isLock = true;
            // Right receiver, handled as OnBtn_Update_1 handles the left.
            StartFirmwareUpdate().Init(_deviceModels[1], false);
        }

        private void OnBtn_Update_4(object sender, RoutedEventArgs e)
        {
            // Right glove: its remembered port first, else receiver 1.
            StartGloveUpdate(Glove_Port_Name_R, 1, false);
        }

        /// <summary>
        /// Puts the receiver into pairing mode and shows the pairing window with the instructions in
        /// the current language, passing the glove channel last read from its serial port.
        /// </summary>
        private void StartPairing(DeviceModel device, short gloveChannel)
        {
            device.Pc2Mcu_EnterPairingMode();
            _ChannelSettingWindow.Init(device, gloveChannel);
            // Language "0", "1" and "2" show the ZH, EN and JP instruction grids respectively. Any
            // other value leaves the three grids as they were.
            if (OSCManager.LanguageIndex is "0" or "1" or "2")
            {
                _ChannelSettingWindow.Grid_Match_ZH.Visibility = OSCManager.LanguageIndex == "0" ? Visibility.Visible : Visibility.Hidden;
                _ChannelSettingWindow.Grid_Match_EN.Visibility = OSCManager.LanguageIndex == "1" ? Visibility.Visible : Visibility.Hidden;
                _ChannelSettingWindow.Grid_Match_JP.Visibility = OSCManager.LanguageIndex == "2" ? Visibility.Visible : Visibility.Hidden;
            }
            // Both result grids are hidden so the reused window does not show an earlier pairing's
            // outcome.
            _ChannelSettingWindow.Grid_MatchFailed.Visibility = Visibility.Hidden;
            _ChannelSettingWindow.Grid_MatchSucceed.Visibility = Visibility.Hidden;
            _ChannelSettingWindow.ShowWithMask(this);
        }

        private void OnBtn_Match_1(object sender, RoutedEventArgs e)
        {
            // Glove_Channel_1 holds the channel parsed from the left glove's last serial reply, or
            // its earlier value if none was read.
            StartPairing(_deviceModels[0], Glove_Channel_1);
        }

        private void OnBtn_Match_3(object sender, RoutedEventArgs e)
        {
            StartPairing(_deviceModels[1], Glove_Channel_2);
        }

        /// <summary>
        /// A user's choice in the right channel box: a disabled (the left's) item is undone;
        /// otherwise the right receiver is set to the channel (index + 1) and the change window shown.
        /// </summary>
        private void ComboBox_RightChannelSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // _deviceModels is null until the first refresh, so choices made before then change
            // only the box.
            if (_deviceModels == null || _isRightChannelProgrammaticallyChanged)
                return;

            // A disabled item is the left box's channel. Restoring through SelectedItem raises
            // this handler again for the restored item. With no previous item, the right box moves
            // to the left's index plus one without an event.
            if (ChannelSelection_Right.SelectedItem is ComboBoxItem selectedItem && !selectedItem.IsEnabled)
            {
                if (e.RemovedItems.Count > 0)
                    ChannelSelection_Right.SelectedItem = e.RemovedItems[0];
                else
                    SetRightChannelIndexWithoutTriggeringEvent(ChannelSelection_Left.SelectedIndex + 1);
                return;
            }

            UpdateChannelItemsState();
            // Receiving is stopped, then 50 ms pass on the UI thread, before the new channel is
            // sent. The channel is the index plus one, so index 4 sends channel 5.
            _deviceModels[1]?.Pc2Mcu_StopReceive(Pc2McuProto.HumanAddress.General);
            System.Threading.Thread.Sleep(50);
            _deviceModels[1]?.Pc2Mcu_SetChannel((short)(ChannelSelection_Right.SelectedIndex + 1));
            // The receiver is locked, and the shared change window is created on first use, reused
            // afterwards and shown for it.
            _deviceModels[1].isLock = true;
            if (_ChannelChangeWindow == null)
            {
                _ChannelChangeWindow = new ChannelChangeWindow();
            }
            _ChannelChangeWindow.ShowWithMask(this, _deviceModels[1]);
        }

        /// <summary>
        /// A user's choice in the left channel box: moves the right box off the same channel, sets
        /// the left receiver to the channel (index + 1) and, unless pairing is on screen, shows the
        /// change window.
        /// </summary>
        private void ComboBox_LeftChannelSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_deviceModels == null || _isLeftChannelProgrammaticallyChanged)
                return;

            // Runs with the right box's current selection. If the check below then moves the right
            // box, the item states catch up at the next call to UpdateChannelItemsState, such as
            // the end of a refresh.
            UpdateChannelItemsState();
            if (ChannelSelection_Left.SelectedIndex == ChannelSelection_Right.SelectedIndex)
            {
                // Example: with both boxes on 2, the right box moves to 3. The right receiver is
                // sent no command for this move.
                SetRightChannelIndexWithoutTriggeringEvent(ChannelSelection_Left.SelectedIndex + 1);
            }

            _deviceModels[0]?.Pc2Mcu_StopReceive(Pc2McuProto.HumanAddress.General);
            System.Threading.Thread.Sleep(50);
            _deviceModels[0]?.Pc2Mcu_SetChannel((short)(ChannelSelection_Left.SelectedIndex + 1));
            _deviceModels[0].isLock = true;
            // IsActive is true while the pairing window is the active window, as after
            // StartPairing shows it. The channel is then still sent, but the change window is not
            // shown.
            if (_ChannelSettingWindow.IsActive)
                return;

            _ChannelChangeWindow ??= new ChannelChangeWindow();
            _ChannelChangeWindow.ShowWithMask(this, _deviceModels[0]);
        }
    }
}
