/*
 * Finds the glove serial adapters through WMI, opens one DeviceModel per port and keeps at most
 * one open model for each hand. Scan is meant to be called again and again: each call reads the
 * Plug and Play list, refreshes the last-seen time of known ports, opens new ones, drops a hand's
 * model once it has been missing for over two seconds, and rebuilds the Left/Right slots from the
 * ports it holds. Two dictionaries share this state, one keyed by hand and one by port identifier,
 * and removals clear both. Read events from each open model are forwarded through DeviceRead, and
 * removals are reported through DeviceDisconnect.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Management;
using System.Media;
using System.Text;
using VelbeDor.Events;
using VelbeDor.Models;
using VelbeDor.Setting;

namespace VelbeDor.Services
{
    public class DeviceManager : ModelBase, IDeviceManager
    {
        #region 私有定义
        /// <summary>
        /// Used both for scan tracing and for errors caught in Scan and GetHardwareInfo.
        /// </summary>
        private readonly ILogger<DeviceManager> _logger;
        /// <summary>
        /// Always holds the Left and Right keys from the constructor; a null value means no open
        /// device for that hand, and GetDevices and Scan return these two slots in Left, Right
        /// order.
        /// </summary>
        private readonly ConcurrentDictionary<HandType, DeviceModel?> _devices = new ConcurrentDictionary<HandType, DeviceModel?>();
        /// <summary>
        /// Keyed by the text inside the port name's parentheses, so "USB-SERIAL CH340 (COM3)" is
        /// stored under "COM3"; this is what Scan compares against the current scan to tell known
        /// ports from new ones.
        /// </summary>
        private readonly ConcurrentDictionary<string, DeviceModel?> _devicesByDevId = new ConcurrentDictionary<string, DeviceModel?>();
        /// <summary>
        /// Filled by each Scan call with the names matched on the second vendor/product ID pattern
        /// in GetHardwareInfo; null until Scan has run.
        /// </summary>
        private string[] GloveNames;
        #endregion

        #region 构造函数
        public DeviceManager(ILogger<DeviceManager> logger)
        {
            // Seeding both hands here lets the indexers and TryGetValue calls elsewhere find a key
            // even before any device is found.
            this._logger = logger;
            this._devices.TryAdd(HandType.Left, null);
            this._devices.TryAdd(HandType.Right, null);
        }
        #endregion

        #region 公开函数
        /// <summary>
        /// 扫描Udcap设备并打开设备
        /// 
        /// 根据Windows10 系统下在设备管理器中看到的COM 串行端口
        /// VID = 1A86
        /// PID = 7523(ch340)  用在经典右手
        /// PID =7524 (ch341)  用在经典左手
        /// PID =0001 (ch343)  用在通用 左右手
        /// </summary>
        /// <returns></returns>
        public IList<DeviceModel?>? Scan()
        {
            try
            {
                StringBuilder stringBuilder = new StringBuilder();
                // GloveNames is overwritten on every call, even when no serial adapter is present.
                string[] portNames = GetHardwareInfo(HardwareEnum.Win32_PnPEntity, "Name", out GloveNames);
                List<string> list = new List<string>();
                if (portNames == null)
                {
                    return null;
                }
                else
                {
                    for (int i = 0; i < portNames.Length; i++)
                    {
                        // Takes the text between the first '(' and the first ')' of each name; a
                        // name without both brackets gives a negative length, Substring throws,
                        // and the outer catch logs it and makes Scan return null.
                        int x = portNames[i].IndexOf('(');
                        int y = portNames[i].IndexOf(')');
                        string identifier = portNames[i].Substring(x + 1, y - x - 1);
                        list.Add(identifier);
                    }
                    if (list.Count > 0)
                    {
                        List<string> currentScan = new List<string>();
                        foreach (string item in list)
                        {
                            currentScan.Add(item);
                            _logger.LogDebug("scanned device " + item);
                        }
                        //Check for expired/disconnected equipment and remove it
                        foreach (KeyValuePair<HandType, DeviceModel?> single in _devices)
                        {
                            DeviceModel? d = single.Value;
                            if (d != null)
                            {
                                // Only models that report AdapterConnected and whose port is
                                // absent from this scan are candidates for removal; any other
                                // state is left alone here.
                                if ((d.ConnectStatus == DeviceConnectStatus.AdapterConnected) && !currentScan.Contains(d.DeviceIdentifier))
                                {
                                    // A two-second grace period: a model last seen at 10:00:00 and
                                    // missing at 10:00:03 is removed, while one missing at
                                    // 10:00:01 is only logged and kept.
                                    if (d.LastScanTime.AddSeconds(2) < DateTime.Now)
                                    {

                                        _logger.LogDebug("Device " + d.DeviceName + " not scanned for 15s, removing now");
                                        // Unsubscribing before Dispose stops a late read from
                                        // reaching DeviceRead; the slot and the id entry are then
                                        // cleared so the same port is opened fresh if it comes
                                        // back.
                                        _devices[d.HandType].OnDeviceRead -= this.OnDeviceRead;
                                        _devices[d.HandType]!.Dispose();
                                        _devices[d.HandType] = null;
                                        _devicesByDevId.TryRemove(d.DeviceIdentifier, out var removed);
                                        Disconnect(d);
                                    }
                                    else
                                    {
                                        _logger.LogDebug("Device " + d.DeviceName + " not scanned");
                                    }
                                }
                            }
                        }
                        foreach (string id in list)
                        {
                            // A known port with a live model only gets its last-seen time
                            // refreshed; a known port with a null entry is removed so it falls
                            // through and is opened again below.
                            if (_devicesByDevId.ContainsKey(id))
                            {
                                if (_devicesByDevId[id] != null)
                                {
                                    _devicesByDevId[id]!.LastScanTime = DateTime.Now;
                                    continue;
                                }
                                else
                                {
                                    _devicesByDevId.Remove(id, out var removed);
                                }
                            }
                            // The id is reserved with a null value first, then replaced with the
                            // model after it has been opened and subscribed.
                            _devicesByDevId.TryAdd(id, null);
                            DeviceModel deviceModel = new DeviceModel(id, this._logger);
                            deviceModel.FirstScanTime = DateTime.Now;
                            deviceModel.LastScanTime = DateTime.Now;
                            // OpenDevice is called only if the new model is not already open; the
                            // hand of the model is read later from its HandType, not from the port
                            // name.
                            if (!deviceModel.IsOpen)
                            {
                                deviceModel.OpenDevice();
                            }
                            deviceModel.OnDeviceRead += this.OnDeviceRead;
                            _devicesByDevId[id] = deviceModel;
                        }
                        // The hand slots are rebuilt from scratch from the id map, so a model that
                        // is closed or has a hand other than Left or Right ends up in no slot, and
                        // if two open models share a hand the one enumerated last wins.
                        this._devices[HandType.Left] = null;
                        this._devices[HandType.Right] = null;
                        foreach (var single in _devicesByDevId)
                        {
                            if (single.Value != null && single.Value.IsOpen)
                            {
                                if (single.Value.HandType == HandType.Left)
                                {
                                    this._devices[HandType.Left] = single.Value;
                                }
                                else if (single.Value.HandType == HandType.Right)
                                {
                                    this._devices[HandType.Right] = single.Value;
                                }
                            }

                        }
                    }
                    else
                    {
                        // With no matching ports at all, no new device can be opened, so only the
                        // two-second removal rule is applied to the current hand slots.
                        foreach (KeyValuePair<HandType, DeviceModel?> single in _devices)
                        {
                            DeviceModel d = single.Value;

                            if (d?.ConnectStatus == DeviceConnectStatus.AdapterConnected)
                            {
                                if (d.LastScanTime.AddSeconds(2) < DateTime.Now)
                                {
                                    _logger.LogDebug("Device " + d.DeviceName + " not scanned for 15s");
                                    _devices[d.HandType].OnDeviceRead -= this.OnDeviceRead;
                                    _devices[d.HandType]!.Dispose();
                                    _devices[d.HandType] = null;
                                    _devicesByDevId.TryRemove(d.DeviceIdentifier, out var removed);
                                    Disconnect(d);
                                }
                                else
                                {
                                    _logger.LogDebug("Device " + d.DeviceName + " not scanned");
                                }
                            }
                        }
                    }
                }
                // Index 0 is always Left and index 1 Right, and either can be null; the caller
                // gets null instead of this list only when an exception was caught.
                List<DeviceModel?> handList = new List<DeviceModel?>();
                handList.Add(_devices[HandType.Left]);
                handList.Add(_devices[HandType.Right]);
                return handList;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());
                return null;
            }

        }

        /// <summary>
        /// Raises DeviceDisconnect with the removed model as both sender and event data; with no
        /// subscribers the removal is silent.
        /// </summary>
        private void Disconnect(DeviceModel? deviceModel)
        {
            if (this.DeviceDisconnect != null)
            {
                DeviceDisconnect(deviceModel, new DeviceDisconnectEventArgs(deviceModel));
            }
        }

        /// <summary>
        /// Returns the current hand slots in the same Left, Right shape as Scan, without querying
        /// the hardware.
        /// </summary>
        public List<DeviceModel?> GetDevices()
        {
            List<DeviceModel?> deviceModels = new List<DeviceModel?>();
            deviceModels.Add(this._devices[HandType.Left]);
            deviceModels.Add(this._devices[HandType.Right]);
            return deviceModels;
        }

        public string[] GetGloveNames()
        {
            return GloveNames;
        }

        /// <summary>
        /// 获取系统序列号串口
        /// </summary>
        private string[] GetHardwareInfo(HardwareEnum hardType, string propKey, out string[] device_names)
        {
            // portNames collects the serial adapter names that Scan parses; nameList collects the
            // other matched names that end up in GloveNames.
            List<string> portNames = new List<string>();
            List<string> nameList = new List<string>();
            try
            {
                // The enum member name becomes the WMI class in the query, so
                // HardwareEnum.Win32_PnPEntity yields "select * from Win32_PnPEntity".
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from " + hardType))
                {
                    foreach (ManagementObject entity in searcher.Get())
                    {
                        // Entities without the requested property are skipped before their
                        // DeviceID is read.
                        if (entity.Properties[propKey].Value != null)
                        {
                            // Matches the three product IDs listed in Scan's summary under the
                            // same vendor ID; names containing "Composite" are left out so only
                            // the serial port entries remain.
                            if (entity.Properties["DeviceID"].Value.ToString().Contains("VID_1A86&PID_7523") ||
                                entity.Properties["DeviceID"].Value.ToString().Contains("VID_1A86&PID_7524") ||
                                entity.Properties["DeviceID"].Value.ToString().Contains("VID_1A86&PID_0001"))
                            {
                                string name = entity.Properties[propKey].Value.ToString();
                                if (!name.Contains("Composite"))
                                {
                                    //it is a proper serial port
                                    portNames.Add(name);
                                }
                            }
                            // A device may be checked against both patterns, since this test runs
                            // whatever the result of the first one.
                            if (entity.Properties["DeviceID"].Value.ToString().Contains("VID_1915&PID_521F"))
                            {
                                string name = entity.Properties[propKey].Value.ToString();
                                if (!name.Contains("Composite") && !name.Contains("Verbundgerät"))
                                {
                                    //it is a proper serial port
                                    nameList.Add(name);
                                }
                            }
                        }
                    }
                }
                device_names = nameList.ToArray();
                return portNames.ToArray();
            }
            catch (Exception e)
            {
                // On a WMI or property error, whatever was gathered before the failure is still
                // returned, so callers can get partial lists rather than nothing.
                _logger.LogError(e.ToString());
                device_names = nameList.ToArray();
                return portNames.ToArray();
            }
        }

        /// <summary>
        /// Each opened model is subscribed to this handler, so all read events reach DeviceRead
        /// subscribers with the original model as sender.
        /// </summary>
        private void OnDeviceRead(object? sender, DeviceReadEventArgs e)
        {
            if (this.DeviceRead != null)
            {
                this.DeviceRead(sender, e);
            }

        }

        /// <summary>
        /// Only models currently in the Left or Right slot are closed; afterwards both slots are
        /// null.
        /// </summary>
        public void CloseDevice()
        {
            foreach (var single in _devices)
            {
                if (single.Value != null)
                {
                    // The id is dropped too, so a later Scan opens the port again.
                    single.Value.OnDeviceRead -= this.OnDeviceRead;
                    single.Value.Dispose();
                    _devicesByDevId.TryRemove(single.Value.DeviceIdentifier, out var removed);
                    _devices[single.Key] = null;
                }
            }
        }

        /// <summary>
        /// 设置振动
        /// </summary>
        /// <param name="hand"></param>
        /// <param name="address"></param>
        /// <param name="time"></param>
        /// <param name="stren"></param>
        public bool SendVibration(HandType hand, byte address, byte time, byte stren)
        {
            //找到设备，设置为启动振动
            if (_devices.TryGetValue(hand, out var glove))
            {

                // Returns false without sending when vibration for that hand has been turned off
                // by SetVibrationEnable.
                if (hand == HandType.Left && !LeftVibration) return false;
                if (hand == HandType.Right && !RightVibration) return false;
                // If the hand's slot is empty nothing is sent, yet true is still returned; false
                // comes only from a disabled hand or a hand value that is not a key.
                glove?.Pc2Mcu_SendVibration(Pc2McuProto.HumanAddress.General, address, time, stren);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Both hands start with vibration allowed; these flags are read only by SendVibration.
        /// </summary>
        private bool LeftVibration = true;
        private bool RightVibration = true;
        /// <summary>
        /// Any hand value other than Left sets the Right flag.
        /// </summary>
        public void SetVibrationEnable(HandType handType, bool enable)
        {
            if (handType == HandType.Left)
            {
                LeftVibration = enable;
            }
            else
            {
                RightVibration = enable;
            }
        }

        /// <summary>
        /// Gives 0 both when the hand has no open device and when the device reports no loss.
        /// </summary>
        public int GetPacketLoss(HandType hand)
        {
            if (_devices.TryGetValue(hand, out var glove))
            {
                return glove?.GetPacketLoss() ?? 0;
            }
            return 0;
        }

        #endregion

        #region 定义枚举类型

        /// <summary>
        /// Members are used by name as WMI class names in GetHardwareInfo; Scan passes
        /// Win32_PnPEntity.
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
            Win32_BIOS, // BIOS 芯片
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
            Win32_VideoController, // 显卡细节。
            Win32_VideoSettings, // 显卡支持的显示模式。

            // 操作系统
            Win32_TimeZone, // 时区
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

            Win32_PnPEntity // 串口设备名
        }

        #endregion

        #region 定义事件

        /// <summary>
        /// Forwarded from every model Scan opens, through OnDeviceRead.
        /// </summary>
        public event DeviceReadEventHandler? DeviceRead;
        /// <summary>
        /// Raised by Disconnect when Scan removes a model that stayed missing past the grace
        /// period.
        /// </summary>
        public event DeviceDisconnectEventHandler? DeviceDisconnect;

        #endregion
    }
}
