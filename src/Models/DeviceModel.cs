/*
 * Talks to a dongle over a serial port. OpenDevice opens the port and starts a 10 ms timer whose
 * OnRead call pulls in bytes, rebuilds frames that start with AA 55, and passes each frame to
 * ReadBuffAnalysis. ReadBuffAnalysis checks the checksum and unmasks the payload. By command type
 * it then updates the firmware versions, channel, link and hand status, battery level and RSSI, or
 * turns sensor frames into a comma-separated string that ReadData raises through OnDeviceRead. A
 * second timer keeps asking for versions and channel every 2 s until their replies arrive.
 * Commands going out are framed by SendMessage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using Microsoft.Extensions.Logging;
using VelbeDor.Events;
using VelbeDor.Services;
using static VelbeDor.Models.Pc2McuProto;

namespace VelbeDor.Models
{
    /// <summary>
    /// Each public property setter raises PropertyChanged with its own name. ReadBuffAnalysis
    /// writes most backing fields directly (hand status, battery, RSSI, channel, hand type,
    /// firmware versions), so those updates raise no notification. SerialNum and DeviceName go
    /// through their setters and do raise one.
    /// </summary>
    public class DeviceModel : ModelBase
    {
        /// <summary>
        /// Number of read events kept after a trim. CheckReadEventsLength lets ReadEvents grow to
        /// 1.5 times this, which is 900, before cutting it back.
        /// </summary>
        private const int BufferLength = 600;
        private string _deviceIdentifier = "" ;
        private string _deviceName = "" ;
        public string DeviceIdentifier
        {
            get => _deviceIdentifier;
            set
            {
                _deviceIdentifier = value;
                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("DeviceIdentifier"));
            }
        }

        public string DeviceName
        {
            get => _deviceName;
            set
            {
                _deviceName = value;
                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("DeviceName"));
            }
        }

        private readonly ILogger<DeviceManager> _logger;

        DeviceConnectStatus _connectStatus;
        public DeviceConnectStatus ConnectStatus
        {
            get => this._connectStatus;
            set
            {
                this._connectStatus = value;
                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ConnectStatus"));
            }
        }

        HandConnectStatus _handConnectStatus = HandConnectStatus.HandDisconnected;
        public HandConnectStatus HandConnectStatus
        {
            get => this._handConnectStatus;
            set
            {
                this._handConnectStatus = value;
                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("HandConnectStatus"));
            }
        }
        int _batteryType;
        public int BatteryType
        {
            get => this._batteryType;
            set
            {
                this._batteryType = value;
                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("BatteryType"));
            }
        }

        sbyte _rssiValue;
        public sbyte RssiValue
        {
            get => this._rssiValue;
            set
            {
                this._rssiValue = value;
                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("RssiValue"));
            }
        }

        string serialNum;
        public string SerialNum
        {
            get => this.serialNum;
            set
            {
                this.serialNum = value;
                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("SerialNum"));
            }
        }
        string firmwareVersion;
        public string FirmwareVersion
        {
            get => this.firmwareVersion;
            set
            {
                this.firmwareVersion = value;
                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("FirmwareVersion"));
            }
        }
        string firmwareVersion_Glove;
        public string FirmwareVersionGlove
        {
            get
            {
                // Reports "0.0.5" until a GET_DEVICE_INFO reply with data type 2 fills the field.
                if(string.IsNullOrEmpty(this.firmwareVersion_Glove))
                    return "0.0.5";
                else
                    return this.firmwareVersion_Glove;
            }
            set
            {
                this.firmwareVersion_Glove = value;
                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("FirmwareVersionGlove"));
            }
        }

        HandType _handType;
        public HandType HandType
        {
            get => this._handType;
            set
            {
                this._handType = value;
                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("HandType"));
            }
        }

        Int16 channel;
        public Int16 Channel
        {
            get => this.channel;
            set
            {
                channel = value;
                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Channel"));
            }
        }
        public DateTime FirstScanTime { get; set; }
        public DateTime LastScanTime { get; set; }
        public DateTime LastReadTime { get; set; }

        /// <summary>
        /// The constructor subscribes DefaultDataReadHandler, so every raised read is also stored
        /// in ReadEvents, alongside any outside handlers.
        /// </summary>
        public event DeviceReadEventHandler OnDeviceRead;

        /// <summary>
        /// device state read
        /// </summary>
        public Boolean IsOpen { get; private set; }
        /// <summary>
        /// UT device serial port
        /// </summary>
        public SerialPort serialPort;
        System.Timers.Timer readTimer;
        /// <summary>
        /// While true, OnRead reads nothing and SendMessage writes nothing but still reports
        /// success.
        /// </summary>
        public bool isLock;
        /// <summary>
        /// Set only by Dispose. OnRead and SendMessage check it so that timer ticks after disposal
        /// leave the port alone.
        /// </summary>
        bool is_closing = false;        // 防止调试期间程序崩溃时 对象未释放掉报错问题
        /// <summary>
        /// Position within the frame being assembled; 0 means the code is waiting for the AA start
        /// byte.
        /// </summary>
        int index = 0;
        /// <summary>
        /// Bytes of the current frame. The list is also the lock object that serializes OnRead
        /// ticks.
        /// </summary>
        List<byte> one_buff = new List<byte>();
        /// <summary>
        /// Holds int.MaxValue as a sentinel until byte 5 of the frame is seen, and is reset to it
        /// after every complete frame.
        /// </summary>
        int buff_len = int.MaxValue; // 帧长度，协议内 节点6 数据长
        DateTime checkTime = DateTime.Now;  // 是否发送数据标志
        /// <summary>
        /// Previous battery level, 1 to 5. It decides whether the falling or the rising threshold
        /// table applies.
        /// </summary>
        int last_battery = 0;
        public bool getLinkStatus = false;  // 接收到手套状态 确认是否解析协议后的数据

        /// <summary>
        /// Data frames counted since last_time. Once more than a second has passed, the count is
        /// copied into Transfer_freq, giving frames per window of about one second.
        /// </summary>
        int count = 0;
        public int Transfer_freq = 0;
        /// <summary>
        /// Starts at DateTime's default value, so the first data frame always closes a window and
        /// the first Transfer_freq is 1.
        /// </summary>
        DateTime last_time = new DateTime();
        Stopwatch stopwatch;
        /// <summary>
        /// Counts data frames that arrived more than 30 ms after the previous one. It is cleared
        /// every second and on disconnect.
        /// </summary>
        int packet_loss;
        public readonly List<DeviceReadEventArgs> ReadEvents = new List<DeviceReadEventArgs>();


        public DeviceModel(string deviceIdentifier, ILogger<DeviceManager> logger)
        {
            _logger = logger;
            OnDeviceRead += DefaultDataReadHandler;
            _deviceName = string.Empty;
            _deviceIdentifier = deviceIdentifier;
            this.IsOpen = false;
            this.is_closing = false;
            // Created but not started. Stopping it on the first data frame therefore reads 0 ms
            // elapsed and counts no loss.
            stopwatch = new Stopwatch();
        }

        public void Dispose()
        {
            // Sent before is_closing is set, because SendMessage writes nothing once is_closing is
            // true.
            Pc2Mcu_StopReceive();
            this.is_closing = true;
            readTimer.Close();
            readTimer.Dispose();
            _getDeviceInfoTimer?.Dispose();
            serialPort.Close();
            serialPort.Dispose();
        }
        /// <summary>
        /// read event
        /// </summary>
        ///
        void OnRead()
        {
            try
            {
                if (is_closing || isLock)
                    return;

                // A closed port resets the hand status (field only, no notification) and is
                // reopened within this tick.
                if (!serialPort.IsOpen)
                {
                    _handConnectStatus = HandConnectStatus.HandDisconnected;
                    serialPort.Open();
                }
         
                // Frame state lives across ticks, so a frame split between two reads is completed
                // on the next one. Overlapping timer ticks are serialized here, read included, so
                // their chunks are parsed in the order they were read.
                lock (one_buff)
                {
                    // Reads only the bytes already buffered, so a tick never waits for data. Read
                    // can return fewer bytes than requested, and n is updated to match.
                    int n = serialPort.BytesToRead;
                    byte[] buff = new byte[n];
                    n = serialPort.Read(buff, 0, n);
                    for (int i = 0; i < n; i++)
                    {
                        // While looking for a frame start, every byte that is not AA is discarded.
                        if (index == 0)
                        {
                            if (buff[i] != 0xAA)
                            {
                                continue;
                            }
                        }
                        // A second byte other than 55 abandons the candidate frame. That byte is
                        // skipped, not tested as a new start.
                        if (index == 1)
                        {
                            if (buff[i] != 0x55)
                            {
                                one_buff.Clear();
                                index = 0;
                                continue;
                            }
                        }
                        one_buff.Add(buff[i]);

                        if (index == 5)
                        {
                            // Byte 5 is the payload length L. The whole frame is L + 7 bytes: six
                            // header bytes, L payload bytes and one checksum byte.
                            buff_len = buff[i];
                        }

                        // Example with L = 4: the byte stored at index 10 is the eleventh byte and
                        // completes the frame. While buff_len is the sentinel, buff_len + 6 wraps
                        // to a negative value in unchecked arithmetic, so the explicit sentinel
                        // test is what keeps the first six bytes counting.
                        if (index < (buff_len + 6) || buff_len == int.MaxValue)
                        {
                            index++;
                            continue;
                        }

                        // Reset before decoding, so the next byte starts a fresh search even if
                        // decoding throws.
                        index = 0;
                        buff_len = int.MaxValue;
                        // Decoding and the OnDeviceRead handlers run inside this lock, on the
                        // timer thread. A frame that fails to decode is logged and dropped alone.
                        try
                        {
                            ReadBuffAnalysis(one_buff);
                        }
                        catch (Exception e)
                        {
                            _logger?.LogError($"{e.ToString()}");
                        }
                        // Cleared after the catch, so a frame that failed to decode does not stay
                        // in the buffer.
                        one_buff.Clear();
                    }
                }

            }
            catch (Exception e)
            {
                // Exceptions from the port are logged and end the tick.
                _logger?.LogError($"{e.ToString()}");
            }
        }

        /// <summary>
        /// Once five seconds have passed since checkTime, a hand that is calibrating or working
        /// moves checkTime forward. Any other status clears getLinkStatus.
        /// </summary>
        void CheckReadTime()
        {
            if (checkTime.AddSeconds(5) < DateTime.Now)
            {
                if (this._handConnectStatus == HandConnectStatus.PendingCalibration
                    || this._handConnectStatus == HandConnectStatus.NormalWorking)
                    checkTime = DateTime.Now;
                else
                {
                    if (this.getLinkStatus == true)
                        this.getLinkStatus = false;
                }
            }
        }

        /// <summary>
        /// Frame layout is AA 55, address, command type, data type, length, payload, checksum. Each
        /// command type updates its own state, and several can send follow-up requests.
        /// </summary>
        void ReadBuffAnalysis(List<Byte> read_buff_list)
        {
            //1、取len len+6 都是数据段 节点帧头不需要取 -6后 一样的
            Byte[] read_buff_all = read_buff_list.ToArray();
            StringBuilder str = new StringBuilder();
            Mcu2PcProto buff_Analysis = new Mcu2PcProto();
            buff_Analysis.crc = read_buff_all[read_buff_all.Length - 1];
            // check_num sums, modulo 256, every byte from the address up to the byte before the
            // checksum. A mismatch drops the frame silently.
            if (buff_Analysis.crc != Pc2McuProto.check_num(read_buff_all, read_buff_all.Length))
            {
                return;
            }

            //文档上有两位应该都是aa了 DeviceID其实可以省去
            if (read_buff_all[0] != 0xAA)
            {
                Console.WriteLine("DeviceID 1 is Error!!");
                return;
            }
            if (read_buff_all[1] != 0x55)
            {
                Console.WriteLine("DeviceID 2 is Error!!");
                return;
            }
            buff_Analysis.Address = read_buff_all[2];
            buff_Analysis.CommandType = read_buff_all[3];
            buff_Analysis.DataType = read_buff_all[4];
            buff_Analysis.DataLength = read_buff_all[5];
            // The length comes from byte 5. A frame assembled by OnRead always holds exactly that
            // many payload bytes.
            Byte[] read_data = new Byte[buff_Analysis.DataLength];
            Array.Copy(read_buff_all, 6, read_data, 0, read_data.Length);
            //解密
            decrypt(read_data, (Int16)read_data.Length);

            if (buff_Analysis.CommandType == CommandType.GET_DEVICE_INFO)
            {
                if (buff_Analysis.DataType == 1)
                {
                    // Each of the first four payload bytes becomes the character with that code,
                    // arranged as two characters, dot, one, dot, one. Bytes '1','2','3','4' give
                    // "12.3.4".
                    firmwareVersion = char.ConvertFromUtf32(read_data[0]) +
                    char.ConvertFromUtf32(read_data[1]) + "." +
                    char.ConvertFromUtf32(read_data[2]) + "." +
                    char.ConvertFromUtf32(read_data[3]);

                    // Stops the info timer from requesting the dongle version again.
                    this.IsGetDongleInfo = true;
                }
                else if (buff_Analysis.DataType == 2)
                {
                    firmwareVersion_Glove = char.ConvertFromUtf32(read_data[0]) +
                        char.ConvertFromUtf32(read_data[1]) + "." +
                        char.ConvertFromUtf32(read_data[2]) + "." +
                        char.ConvertFromUtf32(read_data[3]);

                    this.IsGetGloveInfo = true;
                }
            }

            if (buff_Analysis.CommandType == CommandType.SET_CHANNEL)
            {
                // A SET_CHANNEL reply leads to a GET_CHANNEL request, and the reply to that
                // request updates channel.
                Pc2Mcu_GetChannel();
            }


            if (buff_Analysis.CommandType == CommandType.GET_CHANNEL)
            {
                // Values 0 to 9 are copied. Any other value leaves channel unchanged, but
                // IsGetChannel still becomes true.
                switch (read_data[0])
                {
                    case 0:
                        channel = 0;
                        break;

                    case 1:
                        channel = 1;
                        break;

                    case 2:
                        channel = 2;
                        break;

                    case 3:
                        channel = 3;
                        break;
                    case 4:
                        channel = 4;
                        break;
                    case 5:
                        channel = 5;
                        break;

                    case 6:
                        channel = 6;
                        break;

                    case 7:
                        channel = 7;
                        break;

                    case 8:
                        channel = 8;
                        break;

                    case 9:
                        channel = 9;
                        break;
                }
                this.IsGetChannel = true;
            }

            if (buff_Analysis.CommandType == CommandType.LINK_STATUS)
            {
                // Any link-status frame clears all three info flags, so the info timer asks again
                // for both versions and the channel.
                this.IsGetDongleInfo = false;
                this.IsGetGloveInfo = false;
                this.IsGetChannel = false;

                switch (read_data[0])
                {
                    case 0:     //--已断开
                        this._handConnectStatus = HandConnectStatus.HandDisconnected;
                        packet_loss = 0;
                        break;
                    case 1:    //--已连接
                        // On connect, start-receive is sent at once. HandConnected is overwritten
                        // by DataConnecting within this same call, so only DataConnecting is
                        // visible afterwards.
                        getLinkStatus = true;  // 主动发送数据指令
                        this._handConnectStatus = HandConnectStatus.HandConnected;
                        Pc2Mcu_StartReceive(buff_Analysis.Address);
                        this._handConnectStatus = HandConnectStatus.DataConnecting;
                        break;
                }
                // The bytes after the status byte are the serial number in ASCII. It goes through
                // the setter and is checked for both link states.
                this.SerialNum = Encoding.ASCII.GetString(read_data, 1, read_data.Length - 1);
                if (string.IsNullOrEmpty(this.SerialNum))
                {
                    this._handConnectStatus = HandConnectStatus.SerialNumError;
                    return;
                }

                // A serial must contain HD, LD or BT. Otherwise the status becomes SerialNumError,
                // and the device name and hand type keep their old values.
                if (!(this.SerialNum.Contains("HD") || this.SerialNum.Contains("LD") || this.SerialNum.Contains("BT")))
                {
                    this._handConnectStatus = HandConnectStatus.SerialNumError;
                    return;
                }

                // Takes the last seven characters. A shorter serial throws here, and OnRead drops
                // the frame.
                string udstSerial = serialNum.Substring(serialNum.Length - 7, 7);
                // A serial "LD00000123L" gives "000123L", so DeviceName is "UDST000123L", and the
                // final 'L' selects the left hand.
                DeviceName = "UDST" + udstSerial;

                if (DeviceName.Last() == 'L')
                {
                    this._handType = HandType.Left;
                }
                else
                {
                    this._handType = HandType.Right;
                }
            }

            if (buff_Analysis.CommandType == CommandType.PAIRING_MODE)
            {
                // Clearing the flag makes the info timer request the channel again. Result codes
                // 10 and 11 raise OnPairingResult; other values raise nothing.
                this.IsGetChannel = false;
                switch (read_data[0])
                {
                    case 10:        // 配对成功
                        OnPairingResult?.Invoke(this, new PairingResultEventArgs(true));
                        break;

                    case 11:        // 配对失败
                        OnPairingResult?.Invoke(this, new PairingResultEventArgs(false));
                        break;
                }

            }
            if (buff_Analysis.CommandType == CommandType.BATTERY_VOLTAGE_DATA)
            {
                //电池电压 协议上需要跳位 --暂不拆协议
                Int16[] V = new Int16[1];
                // The first two payload bytes form one Int16. ConvertByte2Int16Array reverses them
                // in place.
                ConvertByte2Int16Array(read_data, 0, 1, out V);
                Int16 battery_v = V[0];

                if (read_data.Length >= 3)
                {
                    // A third byte, when present, is read as signed, so 0xC4 becomes -60.
                    this._rssiValue = (sbyte)read_data[2];
                }
                Int16 now_battery = 0;

                // Levels come from the falling thresholds 2180, 2290, 2350 and 2500. A reading at
                // a threshold belongs to the lower level.
                if (battery_v <= 2180)
                {
                    now_battery = 1;
                }
                else if (battery_v <= 2290)
                {
                    now_battery = 2;
                }
                else if (battery_v <= 2350)
                {
                    now_battery = 3;
                }
                else if (battery_v <= 2500)
                {
                    now_battery = 4;
                }
                else
                {
                    now_battery = 5;
                }

                // A rise re-grades against higher thresholds. Example: 2300 after level 2 gives 3
                // on the first pass, but 3 > 2 and 2300 <= 2330, so it stays 2. The level only
                // rises once the reading clears the higher cut.
                if (now_battery > last_battery)
                {
                    // 升
                    if (battery_v <= 2220)
                    {
                        now_battery = 1;
                    }
                    else if (battery_v <= 2330)
                    {
                        now_battery = 2;
                    }
                    else if (battery_v <= 2390)
                    {
                        now_battery = 3;
                    }
                    else if (battery_v <= 2540)
                    {
                        now_battery = 4;
                    }
                    else
                    {
                        now_battery = 5;
                    }
                }
                last_battery = now_battery;
                this._batteryType = now_battery;
            }

            if (buff_Analysis.CommandType == CommandType.ADC_IMU_16)
            {
                stopwatch.Stop();
                // Gap since the previous data frame. More than 30 ms counts as one lost packet.
                if (stopwatch.ElapsedMilliseconds > 30)
                {
                    packet_loss++;
                }

                // With no serial number yet (no valid link-status frame), the device is told to
                // stop streaming and the frame is dropped.
                if (string.IsNullOrEmpty(this.serialNum))
                {
                    Pc2Mcu_StopReceive();
                    return;
                }

                // DataLength is a byte, so only a length of zero reaches this branch.
                if (buff_Analysis.DataLength <= 0)
                {
                    this._handConnectStatus = HandConnectStatus.VersionError;
                    Console.WriteLine("Error: OtherData_CommandType");
                    return;
                }

                //已收到数据 就应该是校准中状态了 不然之前的状态消息丢失导致没状态
                if (this._handConnectStatus < HandConnectStatus.PendingCalibration)
                    this._handConnectStatus = HandConnectStatus.PendingCalibration;

                // Reads DataLength / 2 values, so an odd length leaves the last byte unused. For
                // example, 60 bytes give 30 values joined as "v0,v1,...,v29".
                ConvertByte2Int16Array(read_data, 0, buff_Analysis.DataLength / 2, out buff_Analysis.AngleDatas);
                for (int i = 0; i < buff_Analysis.AngleDatas.Length; i++)
                {
                    str.Append(buff_Analysis.AngleDatas[i]);
                    if (i != buff_Analysis.AngleDatas.Length - 1)
                    {
                        str.Append(",");
                    }
                }
                count++;
                // The window closes on the first data frame more than a second after last_time.
                // Packet loss is cleared with it, so GetPacketLoss covers only the current window.
                if ((DateTime.Now - last_time) > TimeSpan.FromSeconds(1))
                {
                    Transfer_freq = count;
                    count = 0;
                    last_time = DateTime.Now;
                    packet_loss = 0;
                }


                // Restarted just before the event is raised, so the time spent in handlers counts
                // toward the next gap.
                stopwatch = Stopwatch.StartNew();
                ReadData(str.ToString(), DateTime.Now, this._handType);
            }
            // Set for every frame that passes the checks, unless the frame returned early above.
            this.LastReadTime = DateTime.Now;
        }

        /// <summary>
        /// Unmasks in place by XORing each byte with 1 and then with 0x80, the same as XOR with
        /// 0x81. For example, 0x81 becomes 0x00, and running the method twice restores the input.
        /// </summary>
        private void decrypt(byte[] arr, Int16 len)
        {
            for (int i = 0; i < len; i++)
            {
                arr[i] ^= 1;
                arr[i] ^= 0x80;
            }
        }
        //--协议解析函数
        public void ConvertByte2Int16Array(Byte[] buff, int byte_index, int int_length, out Int16[] data)
        {
            // Reads int_length big-endian pairs starting at byte_index. Each pair is reversed in
            // buff in place before BitConverter reads it in host order, so on a little-endian host
            // the bytes 01 02 give 258. Because the buffer changes, converting the same bytes
            // twice gives a different result.
            data = new Int16[int_length];
            for (int i = 0; i < int_length; i++)
            {
                Array.Reverse(buff, byte_index, 2);
                data[i] = BitConverter.ToInt16(buff, byte_index);
                byte_index += 2;
            }
        }

        System.Threading.Timer _getDeviceInfoTimer;
        /// <summary>
        /// open device
        /// </summary>
        /// <returns></returns>
        public void OpenDevice()
        {
            // uartMode uart state init
            serialPort = new SerialPort(DeviceIdentifier);
            // 115200 baud, 8 data bits, no parity, one stop bit, with DTR raised.
            serialPort.BaudRate = 115200;
            serialPort.Parity = Parity.None;
            serialPort.StopBits = StopBits.One;
            serialPort.DataBits = 8;
            serialPort.NewLine = "\r\n";
            serialPort.DtrEnable = true;
            serialPort.ReadTimeout = 5000;
            serialPort.Open();

            this.ConnectStatus = DeviceConnectStatus.AdapterConnected;
            this.IsOpen = true;
            // Polls every 10 ms. System.Timers.Timer raises Elapsed on pool threads, so ticks can
            // overlap, and the lock in OnRead puts them in order.
            readTimer = new System.Timers.Timer(10);
            readTimer.Elapsed += (_, _) => { OnRead(); };
            readTimer.Start();
            // Runs first after 2 s, then every 2 s. It sends only the requests whose reply flags
            // are still false, and the 20 ms sleeps space out consecutive requests.
            _getDeviceInfoTimer = new System.Threading.Timer((_) =>
            {
                if (serialPort.IsOpen)
                {
                    if (!IsGetDongleInfo)
                    {
                        //发送获取电台信息 .
                        Pc2Mcu_GetDeviceInfo_Dongle();
                        Thread.Sleep(20);
                    }
                    if (!IsGetGloveInfo)
                    {
                        //发送获取手套信息 .
                        Pc2Mcu_GetDeviceInfo_Glove();
                        Thread.Sleep(20);
                    }
                    if (!IsGetChannel)
                    {
                        Pc2Mcu_GetChannel();
                    }
                }
            }, null, 2000, 2000);
        }

        public ErrorCode Pc2Mcu_StartReceive(byte address)
        {
            byte[] buff = new byte[3];
            //01 41 43 --a c
            buff[0] = 1;
            buff[1] = 0x41;
            buff[2] = 0x43;
            // Sends to the general address with the three-byte payload 01 41 43. ReadBuffAnalysis
            // calls this when the link comes up.
            return SendMessage(HumanAddress.General, CommandType.ADC_IMU_16, buff);
        }
        public ErrorCode Pc2Mcu_StopReceive(byte address = HumanAddress.General)
        {
            byte[] buff = new byte[1];
            buff[0] = 1;
            // Dispose calls this, and so does ReadBuffAnalysis when sensor data arrives before any
            // serial number is known.
            return SendMessage(address, CommandType.STOP_SEND_DATA_COMMAND, buff);
        }
        public ErrorCode Pc2Mcu_GetSerialNum(byte address)
        {
            byte[] buff = { 1 };
            return SendMessage(address, CommandType.DEVICE_SERIAL_NUM, buff);
        }

        //--电台获取通道
        private bool IsGetChannel = false;
        public ErrorCode Pc2Mcu_GetChannel()
        {
            byte[] buff = { 1 };
            return SendMessage(HumanAddress.General, CommandType.GET_CHANNEL, buff);
        }
        //--电台设置通道
        public ErrorCode Pc2Mcu_SetChannel(Int16 channel)
        {
            // Clearing the flag makes the info timer read the channel back. The cast keeps only
            // the low 8 bits, so 258 is sent as 2.
            IsGetChannel = false;
            byte[] buff = { (Byte)channel };
            return SendMessage(HumanAddress.General, CommandType.SET_CHANNEL, buff);
        }

        public ErrorCode Pc2Mcu_GetLinkStatus(byte address)
        {
            byte[] buff = { 1 };
            return SendMessage(address, CommandType.LINK_STATUS, buff);
        }

        /// <summary>
        /// 手套震动
        /// </summary>
        /// <param name="address"></param>
        /// <param name="address1"></param>
        /// <param name="time"></param>
        /// <param name="stren"></param>
        /// <returns></returns>
        public ErrorCode Pc2Mcu_SendVibration(byte address, byte address1, byte time, byte stren)
        {
            // Payload layout: address1, a zero byte, time, then strength.
            byte[] buff = new byte[4];
            buff[0] = address1;
            buff[1] = 0x00;
            buff[2] = time;
            buff[3] = stren;
            return SendMessage(address, CommandType.SHAKE_CONTROLLER_COMMAND, buff);
        }

        private bool IsGetGloveInfo = false;
        private bool IsGetDongleInfo = false;

        /// <summary>
        /// 获取位置1是dongle 2是glove
        /// </summary>
        /// <returns></returns>
        public ErrorCode Pc2Mcu_GetDeviceInfo_Dongle()
        {
            byte[] buff = { 1 };
            return SendMessage(HumanAddress.General, CommandType.GET_DEVICE_INFO, buff);
        }

        public ErrorCode Pc2Mcu_GetDeviceInfo_Glove()
        {
            byte[] buff = { 2 };
            return SendMessage(HumanAddress.General, CommandType.GET_DEVICE_INFO, buff);
        }

        /// <summary>
        /// /data 1 设置配对模式 data 2 退出配对模式
        /// </summary>
        /// <returns></returns>
        public ErrorCode Pc2Mcu_EnterPairingMode()
        {
            byte[] buff = { 1 };
            return SendMessage(HumanAddress.General, CommandType.PAIRING_MODE, buff);
        }

        public ErrorCode Pc2Mcu_ExitPairingMode()
        {
            byte[] buff = { 2 };
            return SendMessage(HumanAddress.General, CommandType.PAIRING_MODE, buff);
        }
        
        /// <summary>
        /// 配对结果消息事件
        /// </summary>
        public event PairingResultEventHandler OnPairingResult;

        /// <summary>
        /// 配对结果事件参数
        /// </summary>
        public class PairingResultEventArgs : EventArgs
        {
            public bool IsSuccess { get; private set; }

            public PairingResultEventArgs(bool isSuccess)
            {
                IsSuccess = isSuccess;
            }
        }

        /// <summary>
        /// 配对结果事件处理程序
        /// </summary>
        public delegate void PairingResultEventHandler(object sender, PairingResultEventArgs e);

        /// <summary>
        /// analyze the read data
        /// </summary>
        /// <param name="data">raw data</param>
        /// <param name="handType">left or right</param>
        public void ReadData(string data, DateTime read_time, HandType handType)
        {
            LastReadTime = read_time;

            DeviceReadEventArgs readEvent = new DeviceReadEventArgs(data, read_time, handType, SerialNum);

            // Handlers run synchronously on the timer thread that decoded the frame, inside
            // OnRead's lock. Each event carries the current SerialNum.
            OnDeviceRead?.Invoke(this, readEvent);
        }
        /// <summary>
        /// send message to device
        /// </summary>
        /// <returns>error code</returns>
        public ErrorCode SendMessage(byte humanAddress, byte commandType, byte[] data)
        {
            // When closing or locked, nothing is written and success is returned.
            if (is_closing || isLock)
                return ErrorCode.UDE_ERROR_SUCCESS;

            // Frame sent out: 55 AA, address, command, length, payload, checksum, with no
            // data-type byte. GET_CHANNEL (9) to address 1 with payload {1} gives 55 AA 01 09 01
            // 01 0C, where the checksum is 1+9+1+1 = 12.
            byte[] hex = new byte[6 + data.Length];
            hex[0] = 0x55;
            hex[1] = 0xaa;
            hex[2] = humanAddress;
            hex[3] = commandType;
            hex[4] = (byte)data.Length;
            for (int i = 0; i < data.Length; i++)
            {
                hex[5 + i] = data[i];
            }
            byte crc = Pc2McuProto.check_num(hex, hex.Length);
            hex[hex.Length - 1] = crc;

            if (is_closing)
                return ErrorCode.UDE_ERROR_UNKNOW;


            // A write that throws reports UDE_ERROR_UNKNOW. A closed port reports
            // UDE_ERROR_DEVICE_DISCONNECTED and nothing is sent.
            if (serialPort.IsOpen)
            {
                try
                {
                    serialPort.Write(hex, 0, hex.Length);
                    return ErrorCode.UDE_ERROR_SUCCESS;
                }
                catch (Exception)
                {
                    return ErrorCode.UDE_ERROR_UNKNOW;
                }
            }
            else
            {
                return ErrorCode.UDE_ERROR_DEVICE_DISCONNECTED;
            }
        }

        public int GetPacketLoss()
        {
            return packet_loss;
        }

        private void DefaultDataReadHandler(object sender, DeviceReadEventArgs e)
        {
            ReadEvents.Add(e);
            CheckReadEventsLength();
        }

        private void CheckReadEventsLength()
        {
            // Trims in batches instead of once per event. At 900 entries the oldest 300 are
            // removed, leaving 600.
            if (ReadEvents.Count < BufferLength * 1.5)
            {
                return;
            }

            int removeCount = ReadEvents.Count - BufferLength;
            ReadEvents.RemoveRange(0, removeCount);
        }

    }
}
