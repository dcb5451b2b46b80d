/*
 * Keeps one calibration data model per hand, created on the first read that the device manager
 * reports for that hand and dropped when that device disconnects. Each read is parsed by that
 * hand's model using the shared calibration status, and the parse result and the glove input data
 * are then raised as events. Public getters pass straight through to the model for a hand.
 * Controller settings (dead zone, thumb, trigger, grab, trackpad) go to the model while the hand
 * has an entry, and otherwise to the appSettings section of the executable's configuration file.
 * Calibration actions that span both hands do nothing unless both Left and Right entries exist.
 */
using System.Collections.Concurrent;
using System.Configuration;
using GloveInputLib;
using Microsoft.Extensions.Logging;
using VelbeDor.Events;
using VelbeDor.Models;
using static VelbeDor.Models.CalibrationDataModel;

namespace VelbeDor.Services;

/// <summary>
/// Sits between the device manager's read and disconnect events and the per-hand calibration
/// models, and re-publishes parsed results through its own events.
/// </summary>
public class CalibrationManager : ModelBase
{
    private readonly ILogger<CalibrationManager> _logger;
    private readonly IDeviceManager _deviceManager;
    /// <summary>
    /// At most one model per HandType key. Entries are added lazily in OnDeviceRead and removed in
    /// OnDeviceDisconnected, so whether a hand has an entry decides whether settings calls reach a
    /// live model or the config file.
    /// </summary>
    private readonly ConcurrentDictionary<HandType, CalibrationDataModel> _deviceCalibrationDatas;
    /// <summary>
    /// Current calibration status, passed into every DataParse call. It starts at -1 and changes
    /// only through SetCalibrationStatus.
    /// </summary>
    private int _calibrationStatus = -1;
    /// <summary>
    /// Sticky copy of the status: it becomes 3 the first time SetCalibrationStatus(3) is called and
    /// stays 3 even after the current status moves on, since nothing resets it.
    /// </summary>
    private int _lastCalibrationStatus = -1;

    /// <summary>
    /// The dictionary must exist before the handlers are attached, because a read event raised
    /// right after subscription looks up and inserts entries in it.
    /// </summary>
    public CalibrationManager(ILogger<CalibrationManager> logger, IDeviceManager deviceManager)
    {
        _logger = logger;
        _deviceManager = deviceManager;
        _deviceCalibrationDatas = new ConcurrentDictionary<HandType, CalibrationDataModel>();
        RegisterDeviceReadEvent();
    }

    /// <summary>
    /// Both handlers are attached at construction, so the manager begins building per-hand models
    /// as soon as the device manager reports data.
    /// </summary>
    private void RegisterDeviceReadEvent()
    {
        _deviceManager.DeviceRead += OnDeviceRead;
        _deviceManager.DeviceDisconnect += OnDeviceDisconnected;
    }

    /// <summary>
    /// Senders that are not a DeviceModel are ignored, because the hand key is taken from the
    /// device and not from the event args.
    /// </summary>
    private void OnDeviceDisconnected(object? sender, DeviceDisconnectEventArgs e)
    {
        if (sender is not DeviceModel device)
        {
            return;
        }

        // A disconnect for a hand that never produced a read has no entry, so there is nothing to
        // remove or unlink.
        if (!_deviceCalibrationDatas.ContainsKey(device.HandType))
        {
            return;
        }

        // The entry is removed before its glove link is closed. After this, settings getters and
        // setters for this hand fall back to appSettings until the next read creates a fresh
        // model.
        _deviceCalibrationDatas.Remove(device.HandType, out CalibrationDataModel? removedDevice);
        removedDevice?.DisconnectGloveLink();
    }

    public event CalibrationEventHandler? Calibration;
    public event GloveInputLinkEventHandler? GloveInputData;

    /// <summary>
    /// Called for each device read. It finds or creates the model for the hand, parses the CSV
    /// payload, and then raises Calibration followed by GloveInputData, both with the model as
    /// sender.
    /// </summary>
    private void OnDeviceRead(object? sender, DeviceReadEventArgs e)
    {
        var csvData = e.Data;
        if (sender is not DeviceModel device)
        {
            return;
        }

        if (_deviceCalibrationDatas == null)
        {
            return;
        }
        // The key here comes from the event args (e.HandType), while the disconnect handler keys
        // on device.HandType. The two must agree for a disconnect to find the entry created here.
        if (!_deviceCalibrationDatas.TryGetValue(e.HandType, out var calibrationData))
        {
            calibrationData = new CalibrationDataModel(e.HandType);
            _deviceCalibrationDatas.TryAdd(e.HandType, calibrationData);
        }
        // The timestamp is taken before parsing, so it marks when the read was handled rather than
        // when parsing finished.
        var readTime = DateTime.Now;
        // DataParse receives the status as it stands at this moment. A SetCalibrationStatus call
        // made during parsing only affects the next read.
        var status = calibrationData.DataParse(csvData, _calibrationStatus, e.SerialNum, device);
        // Subscribers receive the status returned by this parse together with the read time.
        Calibration?.Invoke(calibrationData, new CalibrationEventArgs(status, readTime));

        // Input data is fetched after DataParse, so it reflects the frame just parsed.
        InputData gloveInputData = calibrationData.GetInputData();
        GloveInputData?.Invoke(calibrationData, new GloveInputLinkEventArgs(gloveInputData));
    }

    /// <summary>
    /// Stores the status used by later reads. Only the value 3 is also copied into
    /// _lastCalibrationStatus; every other value leaves that field unchanged.
    /// </summary>
    public void SetCalibrationStatus(int status)
    {
        _calibrationStatus = status;
        // Example: calling with 3 and then 0 leaves the current status at 0 and the last status at
        // 3.
        if (status == 3)
        {
            _lastCalibrationStatus = 3;
        }
    }

    /// <summary>
    /// Returns the value most recently set, or -1 if SetCalibrationStatus has never been called.
    /// </summary>
    public int GetCalibrationStatus()
    {
        return _calibrationStatus;
    }

    /// <summary>
    /// Returns -1 until a status of 3 has been set, and 3 from then on.
    /// </summary>
    public int GetLastCalibrationStatus()
    {
        return _lastCalibrationStatus;
    }

    /// <summary>
    /// 获取某手的欧拉角校准数据
    /// </summary>
    /// <param name="handType"></param>
    /// <returns></returns>
    public string GetCalibrationData(HandType handType)
    {
        // A hand with no entry yields an empty string. Otherwise the model's Euler angle text is
        // returned, requested with the same true argument that GetCalibrationAngles uses.
        if (_deviceCalibrationDatas.TryGetValue(handType, out var calibrationData))
        {
            return calibrationData?.GetEulerAngleData(true);
        }
        return "";
    }

    public float[] GetCalibrationAngles(HandType handType)
    {
        // Returns null when the hand has no entry. Callers must check for null before indexing the
        // array.
        if (_deviceCalibrationDatas.TryGetValue(handType, out var calibrationData))
        {
            return calibrationData?.GetEulerAngles(true);
        }
        return null;
    }

    /// <summary>
    /// 获取当前及设备的校准相关数据
    /// </summary>
    /// <param name="handType"></param>
    /// <returns></returns>
    public CalibrationDataModel? GetDeviceCalibrationData(HandType handType)
    {
        // Hands out the live model itself, so callers work on the same instance that OnDeviceRead
        // keeps updating.
        if (_deviceCalibrationDatas.TryGetValue(handType, out var calibrationData))
        {
            return calibrationData;
        }

        return null;
    }

    public InputData GetGloveInputData(HandType handType)
    {
        // A hand with no entry yields default(InputData): null if InputData is a reference type,
        // or a zero-filled value if it is a struct.
        if (_deviceCalibrationDatas.TryGetValue(handType, out var calibrationData))
        {
            return calibrationData.GetInputData();
        }

        return default;
    }

    /// <summary>
    /// 获取校准器编码得偏移量数据
    /// </summary>
    /// <param name="handType"></param>
    /// <returns></returns>
    public double[] GetCalibrationInfoOffset(HandType handType)
    {
        // Returns null when the hand has no entry. The offset, min, max and runtime getters below
        // all follow this same pattern.
        if (_deviceCalibrationDatas.TryGetValue(handType, out var calibrationData))
        {
            return calibrationData?.GetCalibrationInfoOffset();
        }

        return null;
    }

    /// <summary>
    /// 获取校准器编码序列号
    /// </summary>
    /// <param name="handType"></param>
    /// <returns></returns>
    public string GetCalibrationVersion(HandType handType)
    {
        // A hand with no entry yields string.Empty, unlike the array getters, which yield null.
        if (_deviceCalibrationDatas.TryGetValue(handType, out var calibrationData))
        {
            return calibrationData?.Version;
        }
        return string.Empty;
    }

    /// <summary>
    /// 获取校准器编码得最小值数据
    /// </summary>
    /// <param name="handType"></param>
    /// <returns></returns>
    public double[] GetCalibrationInfoMin(HandType handType)
    {
        // Passes through to the model's minimum array for the hand, or null if the hand has no
        // entry.
        if (_deviceCalibrationDatas.TryGetValue(handType, out var calibrationData))
        {
            return calibrationData?.GetCalibrationInfoMin();
        }

        return null;
    }

    /// <summary>
    /// 获取校准器编码得最大值数据
    /// </summary>
    /// <param name="handType"></param>
    /// <returns></returns>
    public double[] GetCalibrationInfoMax(HandType handType)
    {
        // Passes through to the model's maximum array for the hand, or null if the hand has no
        // entry.
        if (_deviceCalibrationDatas.TryGetValue(handType, out var calibrationData))
        {
            return calibrationData?.GetCalibrationInfoMax();
        }

        return null;
    }

    /// <summary>
    /// 获取当前编码数据
    /// </summary>
    /// <param name="handType"></param>
    /// <returns></returns>
    public double[] GetCalibrationInfoRuntime(HandType handType)
    {
        // Passes through to the model's runtime array, which is refreshed by each DataParse call,
        // or null if the hand has no entry.
        if (_deviceCalibrationDatas.TryGetValue(handType, out var calibrationData))
        {
            return calibrationData?.GetCalibrationInfoRuntime();
        }

        return null;
    }

    /// <summary>
    /// 已连接校准器得数量
    /// </summary>
    /// <returns></returns>
    public int GetCalibrationCount()
    {
        // Counts every key the dictionary holds, which can include a HandType.None entry if a read
        // arrived with that hand type.
        return _deviceCalibrationDatas?.Count ?? 0;
    }

    // 外部控制函数
    public void ConnectGloveInputLink()
    {
        // Links only the models present when this call is made. A hand whose first read arrives
        // later is not linked by this call.
        foreach (var pair in _deviceCalibrationDatas)
        {
            pair.Value.ConnectGloveLink();
        }
    }

    /// <summary>
    /// 断开手指数据驱动服务
    /// </summary>
    public void DisconnectGloveInputLink()
    {
        // Unlinks every current model but keeps the entries. Disconnecting a device unlinks and
        // also removes its entry.
        foreach (var pair in _deviceCalibrationDatas)
        {
            pair.Value.DisconnectGloveLink();
        }
    }

    public bool GetGloveInputLinkStatus()
    {
        // Reports true only when both Left and Right entries exist and both models report their
        // glove link as up. With one hand missing, the result is false.
        if (!_deviceCalibrationDatas.ContainsKey(HandType.Left) || !_deviceCalibrationDatas.ContainsKey(HandType.Right) || _deviceCalibrationDatas[HandType.Left] == null || _deviceCalibrationDatas[HandType.Right] == null) return false;
        return _deviceCalibrationDatas[HandType.Left].GetGloveLinkStatus() && _deviceCalibrationDatas[HandType.Right].GetGloveLinkStatus();
    }

    /// <summary>
    /// Requires both hands. If either entry is missing the call silently returns, so one hand is
    /// never centred without the other.
    /// </summary>
    public void CalibrationCenterData()
    {
        if (!_deviceCalibrationDatas.ContainsKey(HandType.Left) || !_deviceCalibrationDatas.ContainsKey(HandType.Right) || _deviceCalibrationDatas[HandType.Left] == null || _deviceCalibrationDatas[HandType.Right] == null) return;
        _deviceCalibrationDatas[HandType.Left]?.CalibrationCenterData();
        _deviceCalibrationDatas[HandType.Right]?.CalibrationCenterData();
    }

    /// <summary>
    /// Uses the same both-hands guard as CalibrationCenterData, so a range capture starts on both
    /// hands or on neither.
    /// </summary>
    public void StartCalibrationRangeData()
    {
        if (!_deviceCalibrationDatas.ContainsKey(HandType.Left) || !_deviceCalibrationDatas.ContainsKey(HandType.Right) || _deviceCalibrationDatas[HandType.Left] == null || _deviceCalibrationDatas[HandType.Right] == null) return;
        _deviceCalibrationDatas[HandType.Left]?.StartCalibrationRangeData();
        _deviceCalibrationDatas[HandType.Right]?.StartCalibrationRangeData();
    }

    /// <summary>
    /// Stops the range capture on both hands under the same guard. It is meant to pair with
    /// StartCalibrationRangeData, and if a hand disconnected in between, the stop is skipped
    /// entirely.
    /// </summary>
    public void StopCalibrationRangeData()
    {
        if (!_deviceCalibrationDatas.ContainsKey(HandType.Left) || !_deviceCalibrationDatas.ContainsKey(HandType.Right) || _deviceCalibrationDatas[HandType.Left] == null || _deviceCalibrationDatas[HandType.Right] == null) return;
        _deviceCalibrationDatas[HandType.Left]?.StopCalibrationRangeData();
        _deviceCalibrationDatas[HandType.Right]?.StopCalibrationRangeData();
    }

    /// <summary>
    /// 设置手柄摇杆死区
    /// </summary>
    /// <param name="hand_type"></param>
    /// <param name="dead_zone"></param>
    /// <returns></returns>

    public bool SetDeadZone(HandType hand_type, float dead_zone)
    {
        // A connected hand takes the value directly in its model, and no config write happens.
        if (_deviceCalibrationDatas.ContainsKey(hand_type))
        {
            _deviceCalibrationDatas[hand_type].SetDeadZone(dead_zone);
            return true;
        }
        else
        {
            // With no entry, only Left and Right are written to config, each under its own key.
            // HandType.None falls through and returns false, making this the only setter here that
            // reports false.
            if (hand_type == HandType.Left)
            {
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                // The key must already exist in appSettings, because the collection indexer
                // returns null for a missing key. Values are written with two decimals in
                // invariant culture, so 0.256f is stored as "0.26".
                config.AppSettings.Settings["L_DeadZone"].Value = dead_zone.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                //保存配置 
                config.Save();
                // Refreshing the section lets the next read through
                // ConfigurationManager.AppSettings in GetDeadZone see the value just saved,
                // instead of the cached one.
                ConfigurationManager.RefreshSection("appSettings");
                return true;
            }else if (hand_type == HandType.Right)
            {
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                config.AppSettings.Settings["R_DeadZone"].Value = dead_zone.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                //保存配置 
                config.Save();
                ConfigurationManager.RefreshSection("appSettings");
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 设置拇指开关
    /// </summary>
    /// <param name="hand_type"></param>
    /// <param name="thumb_on"></param>
    /// <returns></returns>
    public bool SetThumbOn(HandType hand_type, bool thumb_on)
    {
        // Writes to the model if the hand has an entry. Otherwise the setting is written to
        // config, and the method returns true in both cases.
        if (_deviceCalibrationDatas.ContainsKey(hand_type))
        {
            _deviceCalibrationDatas[hand_type].SetThumbOn(thumb_on);
            return true;
        }
        else
        {
            // For HandType.None no key is changed, but the file is still saved and true is
            // returned. Booleans are stored through bool.ToString as "True" or "False", which
            // bool.TryParse reads back.
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (hand_type == HandType.Left)
                config.AppSettings.Settings["L_ThumbOn"].Value = thumb_on.ToString();
            else if (hand_type == HandType.Right)
                config.AppSettings.Settings["R_ThumbOn"].Value = thumb_on.ToString();
            //保存配置 
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            return true;
        }
    }

    /// <summary>
    /// 获取手柄摇杆死区
    /// </summary>
    /// <param name="hand_type"></param>
    /// <returns></returns>
    public float GetDeadZone(HandType hand_type)
    {
        // The getters mirror the setters: the live model wins, and config is consulted only when
        // the hand has no entry.
        if (_deviceCalibrationDatas.ContainsKey(hand_type))
        {
            return _deviceCalibrationDatas[hand_type].GetDeadZone();
        }
        else
        {
            // The default label shares the None branch, so any hand value other than Left or Right
            // returns 0.
            switch (hand_type)
            {
                default:
                case HandType.None:
                    return 0;
                case HandType.Left:
                    // If the key is missing or unparsable, TryParse leaves the value at 0, so the
                    // method returns 0 rather than throwing.
                    float.TryParse(ConfigurationManager.AppSettings["L_DeadZone"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float L_DeadZone);
                    return L_DeadZone;
                case HandType.Right:
                    float.TryParse(ConfigurationManager.AppSettings["R_DeadZone"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float R_DeadZone);
                    return R_DeadZone;
            }
        }
    }

    /// <summary>
    /// 获取手柄拇指开关
    /// </summary>
    /// <param name="hand_type"></param>
    /// <returns></returns>
    public bool GetThumbOn(HandType hand_type)
    {
        if (_deviceCalibrationDatas.ContainsKey(hand_type))
        {
            return _deviceCalibrationDatas[hand_type].GetThumbOn();
        }
        else
        {
            // For a hand with no entry, None or any unlisted value returns true, but a missing or
            // invalid Left or Right key returns false, because bool.TryParse yields false on
            // failure.
            switch (hand_type)
            {
                default:
                case HandType.None:
                    return true;
                case HandType.Left:
                    bool.TryParse(ConfigurationManager.AppSettings["L_ThumbOn"], out bool L_ThumbOn);
                    return L_ThumbOn;
                case HandType.Right:
                    bool.TryParse(ConfigurationManager.AppSettings["R_ThumbOn"], out bool R_ThumbOn);
                    return R_ThumbOn;
            }
        }
    }

    /// <summary>
    /// 设置手柄扳机键触发值
    /// </summary>
    /// <param name="hand_type"></param>
    /// <param name="trg_value"></param>
    /// <returns></returns>
    public bool SetTriggerValue(HandType hand_type, float trg_value)
    {
        // Same routing as SetDeadZone. Without an entry, any hand other than Left, including None,
        // writes the R_TriggerValue key.
        if (_deviceCalibrationDatas.ContainsKey(hand_type))
        {
            _deviceCalibrationDatas[hand_type].SetTriggerValue(trg_value);
            return true;
        }
        else
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (hand_type == HandType.Left)
                config.AppSettings.Settings["L_TriggerValue"].Value = trg_value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            else
                config.AppSettings.Settings["R_TriggerValue"].Value = trg_value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            //保存配置 
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            return true;
        }
    }

    public bool SetTriggerValueMin(HandType hand_type, float trg_value)
    {
        // Sets the lower trigger threshold. Without an entry, any non-Left hand writes the
        // R_TriggerValue_Min key, using the same two-decimal invariant format.
        if (_deviceCalibrationDatas.ContainsKey(hand_type))
        {
            _deviceCalibrationDatas[hand_type].SetTriggerValueMin(trg_value);
            return true;
        }
        else
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (hand_type == HandType.Left)
                config.AppSettings.Settings["L_TriggerValue_Min"].Value = trg_value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            else
                config.AppSettings.Settings["R_TriggerValue_Min"].Value = trg_value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            //保存配置 
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            return true;
        }
    }

    /// <summary>
    /// 设置手柄扳机键触发打开
    /// </summary>
    /// <param name="hand_type"></param>
    /// <param name="trg_on"></param>
    /// <returns></returns>
    public bool SetTriggerOn(HandType hand_type, bool trg_on)
    {
        // Without an entry, any non-Left hand writes R_TriggerOn. The value is saved as "True" or
        // "False".
        if (_deviceCalibrationDatas.ContainsKey(hand_type))
        {
            _deviceCalibrationDatas[hand_type].SetTriggerOn(trg_on);
            return true;
        }
        else
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (hand_type == HandType.Left)
                config.AppSettings.Settings["L_TriggerOn"].Value = trg_on.ToString();
            else
                config.AppSettings.Settings["R_TriggerOn"].Value = trg_on.ToString();
            //保存配置 
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            return true;
        }
    }

    /// <summary>
    /// 获取手柄扳机键触发值
    /// </summary>
    /// <param name="hand_type"></param>
    /// <returns></returns>
    public float GetTriggerValue(HandType hand_type)
    {
        // Reads the model value for a connected hand. Otherwise it parses the L_ or R_ config key,
        // and None or an unparsable key gives 0.
        if (_deviceCalibrationDatas.ContainsKey(hand_type))
        {
            return _deviceCalibrationDatas[hand_type].GetTriggerValue();
        }
        else
        {
            switch (hand_type)
            {
                default:
                case HandType.None:
                    return 0;
                case HandType.Left:
                    float.TryParse(ConfigurationManager.AppSettings["L_TriggerValue"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float L_TriggerValue);
                    return L_TriggerValue;
                case HandType.Right:
                    float.TryParse(ConfigurationManager.AppSettings["R_TriggerValue"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float R_TriggerValue);
                    return R_TriggerValue;
            }
        }
    }

    public float GetTriggerValueMin(HandType hand_type)
    {
        // Mirrors GetTriggerValue for the minimum threshold, including returning 0 for None or an
        // unparsable key.
        if (_deviceCalibrationDatas.ContainsKey(hand_type))
        {
            return _deviceCalibrationDatas[hand_type].GetTriggerValueMin();
        }
        else
        {
            switch (hand_type)
            {
                default:
                case HandType.None:
                    return 0;
                case HandType.Left:
                    float.TryParse(ConfigurationManager.AppSettings["L_TriggerValue_Min"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float L_TriggerValueMin);
                    return L_TriggerValueMin;
                case HandType.Right:
                    float.TryParse(ConfigurationManager.AppSettings["R_TriggerValue_Min"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float R_TriggerValueMin);
                    return R_TriggerValueMin;
            }
        }
    }

    /// <summary>
    /// 获取手柄扳机键触发打开
    /// </summary>
    /// <param name="hand_type"></param>
    /// <returns></returns>
    public bool GetTriggerOn(HandType hand_type)
    {
        // For a hand with no entry, None returns true, while a missing or invalid Left or Right
        // key returns false.
        if (_deviceCalibrationDatas.ContainsKey(hand_type))
        {
            return _deviceCalibrationDatas[hand_type].GetTriggerOn();
        }
        else
        {
            switch (hand_type)
            {
                default:
                case HandType.None:
                    return true;
                case HandType.Left:
                    bool.TryParse(ConfigurationManager.AppSettings["L_TriggerOn"], out bool L_TriggerOn);
                    return L_TriggerOn;
                case HandType.Right:
                    bool.TryParse(ConfigurationManager.AppSettings["R_TriggerOn"], out bool R_TriggerOn);
                    return R_TriggerOn;
            }
        }
    }

    /// <summary>
    /// 设置手柄握键力度
    /// </summary>
    /// <param name="hand_type"></param>
    /// <param name="grab_value"></param>
    /// <returns></returns>
    public bool SetGrabValue(HandType hand_type, float grab_value)
    {
        // Without an entry, any non-Left hand writes R_GrabValue. The value is formatted with two
        // decimals in invariant culture so that the float parse in GetGrabValue reads it back
        // regardless of locale.
        if (_deviceCalibrationDatas.ContainsKey(hand_type))
        {
            _deviceCalibrationDatas[hand_type].SetGrabValue(grab_value);
            return true;
        }
        else
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (hand_type == HandType.Left)
                config.AppSettings.Settings["L_GrabValue"].Value = grab_value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            else
                config.AppSettings.Settings["R_GrabValue"].Value = grab_value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            //保存配置 
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            return true;
        }
    }

    public bool SetGrabValueMax(HandType hand_type, float grab_value)
    {
        // Sets the upper grab value. Without an entry, any non-Left hand writes R_GrabValue_Max.
        if (_deviceCalibrationDatas.ContainsKey(hand_type))
        {
            _deviceCalibrationDatas[hand_type].SetGrabValueMax(grab_value);
            return true;
        }
        else
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (hand_type == HandType.Left)
                config.AppSettings.Settings["L_GrabValue_Max"].Value = grab_value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            else
                config.AppSettings.Settings["R_GrabValue_Max"].Value = grab_value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            //保存配置 
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            return true;
        }
    }

    /// <summary>
    /// 设置手柄握键力度开关
    /// </summary>
    /// <param name="hand_type"></param>
    /// <param name="grab_on"></param>
    /// <returns></returns>
    public bool SetGrabOn(HandType hand_type, bool grab_on)
    {
        // Without an entry, any non-Left hand writes R_GrabOn as "True" or "False".
        if (_deviceCalibrationDatas.ContainsKey(hand_type))
        {
            _deviceCalibrationDatas[hand_type].SetGrabOn(grab_on);
            return true;
        }
        else
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (hand_type == HandType.Left)
                config.AppSettings.Settings["L_GrabOn"].Value = grab_on.ToString();
            else
                config.AppSettings.Settings["R_GrabOn"].Value = grab_on.ToString();
            //保存配置 
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            return true;
        }
    }

    /// <summary>
    /// 获取手柄握键力度
    /// </summary>
    /// <param name="hand_type"></param>
    /// <returns></returns>
    public float GetGrabValue(HandType hand_type)
    {
        // Falls back to parsing L_GrabValue or R_GrabValue when the hand has no entry. None or a
        // parse failure gives 0.
        if (_deviceCalibrationDatas.ContainsKey(hand_type))
        {
            return _deviceCalibrationDatas[hand_type].GetGrabValue();
        }
        else
        {
            switch (hand_type)
            {
                default:
                case HandType.None:
                    return 0;
                case HandType.Left:
                    float.TryParse(ConfigurationManager.AppSettings["L_GrabValue"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float L_GrabValue);
                    return L_GrabValue;
                case HandType.Right:
                    float.TryParse(ConfigurationManager.AppSettings["R_GrabValue"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float R_GrabValue);
                    return R_GrabValue;
            }
        }
    }

    public float GetGrabValueMax(HandType hand_type)
    {
        // Falls back to the _Max config keys when the hand has no entry. None or a parse failure
        // gives 0.
        if (_deviceCalibrationDatas.ContainsKey(hand_type))
        {
            return _deviceCalibrationDatas[hand_type].GetGrabValueMax();
        }
        else
        {
            switch (hand_type)
            {
                default:
                case HandType.None:
                    return 0;
                case HandType.Left:
                    float.TryParse(ConfigurationManager.AppSettings["L_GrabValue_Max"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float L_GrabValue_Max);
                    return L_GrabValue_Max;
                case HandType.Right:
                    float.TryParse(ConfigurationManager.AppSettings["R_GrabValue_Max"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float R_GrabValue_Max);
                    return R_GrabValue_Max;
            }
        }
    }

    /// <summary>
    /// 获取手柄握键力度开关
    /// </summary>
    /// <param name="hand_type"></param>
    /// <returns></returns>
    public bool GetGrabOn(HandType hand_type)
    {
        // For a hand with no entry, None returns true, while a missing or unparsable key for Left
        // or Right returns false.
        if (_deviceCalibrationDatas.ContainsKey(hand_type))
        {
            return _deviceCalibrationDatas[hand_type].GetGrabOn();
        }
        else
        {
            switch (hand_type)
            {
                default:
                case HandType.None:
                    return true;
                case HandType.Left:
                    bool.TryParse(ConfigurationManager.AppSettings["L_GrabOn"], out bool L_GrabOn);
                    return L_GrabOn;
                case HandType.Right:
                    bool.TryParse(ConfigurationManager.AppSettings["R_GrabOn"], out bool R_GrabOn);
                    return R_GrabOn;
            }
        }
    }

    /// <summary>
    /// 设置手柄继续触发阈值
    /// </summary>
    /// <param name="hand_type"></param>
    /// <param name="tb_value"></param>
    /// <returns></returns>
    public bool SetTrackpadValue(HandType hand_type, float tb_value)
    {
        // Without an entry, any non-Left hand writes R_TrackpadValue with two decimals in
        // invariant culture.
        if (_deviceCalibrationDatas.ContainsKey(hand_type))
        {
            _deviceCalibrationDatas[hand_type].SetTrackpadValue(tb_value);
            return true;
        }
        else
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (hand_type == HandType.Left)
                config.AppSettings.Settings["L_TrackpadValue"].Value = tb_value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            else
                config.AppSettings.Settings["R_TrackpadValue"].Value = tb_value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            //保存配置 
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            return true;
        }
    }

    public bool SetTrackpadValueMax(HandType hand_type, float tb_value)
    {
        // Sets the upper trackpad value. Without an entry, any non-Left hand writes
        // R_TrackpadValue_Max.
        if (_deviceCalibrationDatas.ContainsKey(hand_type))
        {
            _deviceCalibrationDatas[hand_type].SetTrackpadValueMax(tb_value);
            return true;
        }
        else
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (hand_type == HandType.Left)
                config.AppSettings.Settings["L_TrackpadValue_Max"].Value = tb_value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            else
                config.AppSettings.Settings["R_TrackpadValue_Max"].Value = tb_value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            //保存配置 
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            return true;
        }
    }

    /// <summary>
    /// 设置手柄继续触发打开
    /// </summary>
    /// <param name="hand_type"></param>
    /// <param name="tb_on"></param>
    /// <returns></returns>
    public bool SetTrackpadOn(HandType hand_type, bool tb_on)
    {
        // Without an entry, any non-Left hand writes R_TrackpadOn as "True" or "False".
        if (_deviceCalibrationDatas.ContainsKey(hand_type))
        {
            _deviceCalibrationDatas[hand_type].SetTrackpadOn(tb_on);
            return true;
        }
        else
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (hand_type == HandType.Left)
                config.AppSettings.Settings["L_TrackpadOn"].Value = tb_on.ToString();
            else
                config.AppSettings.Settings["R_TrackpadOn"].Value = tb_on.ToString();
            //保存配置 
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            return true;
        }
    }

    /// <summary>
    /// 获取手柄电源键按下状态
    /// </summary>
    /// <returns></returns>
    public bool GetPowerKeyOn()
    {
        // Needs both hands present, then reports true if either hand's model reports its power key
        // as pressed. With one hand missing, the result is always false.
        if (_deviceCalibrationDatas.ContainsKey(HandType.Left) && _deviceCalibrationDatas.ContainsKey(HandType.Right))
        {
            return _deviceCalibrationDatas[HandType.Left].GetPowerKey() || _deviceCalibrationDatas[HandType.Right].GetPowerKey();
        }

        return false;
    }

    /// <summary>
    /// 设置手柄电源键按下状态
    /// </summary>
    /// <param name="result"></param>
    /// <returns></returns>
    public bool SetPowerKeyOn(bool result)
    {
        // Applies the same value to both hands, or to neither. It returns false when either entry
        // is missing, and there is no config fallback.
        if (_deviceCalibrationDatas.ContainsKey(HandType.Left) && _deviceCalibrationDatas.ContainsKey(HandType.Right))
        {
            _deviceCalibrationDatas[HandType.Left].SetPowerKey(result);
            _deviceCalibrationDatas[HandType.Right].SetPowerKey(result);
            return true;
        }
        return false;
    }

    /// <summary>
    /// 获取手柄继续触发阈值
    /// </summary>
    /// <param name="hand_type"></param>
    /// <returns></returns>
    public float GetTrackpadValue(HandType hand_type)
    {
        // Falls back to parsing L_TrackpadValue or R_TrackpadValue when the hand has no entry.
        // None or a parse failure gives 0.
        if (_deviceCalibrationDatas.ContainsKey(hand_type))
        {
            return _deviceCalibrationDatas[hand_type].GetTrackpadValue();
        }
        else
        {
            switch (hand_type)
            {
                default:
                case HandType.None:
                    return 0;
                case HandType.Left:
                    float.TryParse(ConfigurationManager.AppSettings["L_TrackpadValue"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float L_TrackpadValue);
                    return L_TrackpadValue;
                case HandType.Right:
                    float.TryParse(ConfigurationManager.AppSettings["R_TrackpadValue"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float R_TrackpadValue);
                    return R_TrackpadValue;
            }
        }
    }

    public float GetTrackpadValueMax(HandType hand_type)
    {
        // Falls back to the _Max config keys when the hand has no entry. None or a parse failure
        // gives 0.
        if (_deviceCalibrationDatas.ContainsKey(hand_type))
        {
            return _deviceCalibrationDatas[hand_type].GetTrackpadValueMax();
        }
        else
        {
            switch (hand_type)
            {
                default:
                case HandType.None:
                    return 0;
                case HandType.Left:
                    float.TryParse(ConfigurationManager.AppSettings["L_TrackpadValue_Max"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float L_TrackpadValueMax);
                    return L_TrackpadValueMax;
                case HandType.Right:
                    float.TryParse(ConfigurationManager.AppSettings["R_TrackpadValue_Max"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float R_TrackpadValueMax);
                    return R_TrackpadValueMax;
            }
        }
    }

    /// <summary>
    /// 获取手柄继续触发打开
    /// </summary>
    /// <param name="hand_type"></param>
    /// <returns></returns>
    public bool GetTrackpadOn(HandType hand_type)
    {
        // For a hand with no entry, None returns true, while a missing or invalid key for Left or
        // Right returns false.
        if (_deviceCalibrationDatas.ContainsKey(hand_type))
        {
            return _deviceCalibrationDatas[hand_type].GetTrackpadOn();
        }
        else
        {
            switch (hand_type)
            {
                default:
                case HandType.None:
                    return true;
                case HandType.Left:
                    bool.TryParse(ConfigurationManager.AppSettings["L_TrackpadOn"], out bool L_TrackpadOn);
                    return L_TrackpadOn;
                case HandType.Right:
                    bool.TryParse(ConfigurationManager.AppSettings["R_TrackpadOn"], out bool R_TrackpadOn);
                    return R_TrackpadOn;
            }
        }
    }

    /// <summary>
    /// 重置手柄控制器参数
    /// </summary>
    public void ResetControllerValue()
    {
        // Each call routes on its own, so a connected hand is reset in its model while an absent
        // hand is reset in the config file. The Left and Right blocks use identical values: dead
        // zone 0.15, trigger 0.5 with a minimum of 0.25, and grab and trackpad 0.5 with a maximum
        // of 1.
        SetDeadZone(HandType.Left, 0.15f);
        SetThumbOn(HandType.Left, true);
        SetTrackpadOn(HandType.Left, true);
        SetTrackpadValue(HandType.Left, 0.5f);
        SetTrackpadValueMax(HandType.Left, 1f);
        SetTriggerOn(HandType.Left, true);
        SetTriggerValue(HandType.Left, 0.5f);
        SetTriggerValueMin(HandType.Left, 0.25f);
        SetGrabOn(HandType.Left, true);
        SetGrabValue(HandType.Left, 0.5f);
        SetGrabValueMax(HandType.Left, 1f);

        // The Right hand gets the same defaults as the Left. Each config fallback write saves the
        // file and refreshes the section again.
        SetDeadZone(HandType.Right, 0.15f);
        SetThumbOn(HandType.Right, true);
        SetTrackpadOn(HandType.Right, true);
        SetTrackpadValue(HandType.Right, 0.5f);
        SetTrackpadValueMax(HandType.Right, 1f);
        SetTriggerOn(HandType.Right, true);
        SetTriggerValue(HandType.Right, 0.5f);
        SetTriggerValueMin(HandType.Right, 0.25f);
        SetGrabOn(HandType.Right, true);
        SetGrabValue(HandType.Right, 0.5f);
        SetGrabValueMax(HandType.Right, 1f);
    }

    /// <summary>
    /// 设置角度计算参数
    /// </summary>
    /// <param name="hand_type"></param>
    /// <param name="value"></param>
    /// <param name="bone_type"></param>
    /// <param name="euler_type"></param>
    /// <param name="param_type"></param>
    public void SetDegreeParameter(HandType hand_type, float value, BoneType bone_type, EulerType euler_type, ParamType param_type)
    {
        // Only a hand with an entry is updated. There is no config fallback, so the value is
        // dropped while that hand is absent.
        if (_deviceCalibrationDatas.ContainsKey(hand_type))
        {
            _deviceCalibrationDatas[hand_type].SetDegreeParameter(value, bone_type, euler_type, param_type);
        }
    }

    /// <summary>
    /// 获取角度计算参数
    /// </summary>
    /// <param name="hand_type"></param>
    /// <param name="bone_type"></param>
    /// <param name="euler_type"></param>
    /// <param name="param_type"></param>
    public float GetDegreeParameter(HandType hand_type, BoneType bone_type, EulerType euler_type, ParamType param_type)
    {
        if (_deviceCalibrationDatas.ContainsKey(hand_type))
        {
            // Returns the model's parameter for a connected hand. With no entry it returns -1,
            // which callers can test for.
            return _deviceCalibrationDatas[hand_type].GetDegreeParameter(bone_type, euler_type, param_type);
        }

        return -1;
    }

    /// <summary>
    /// 重置角度计算参数
    /// </summary>
    public void ResetDegreeParameter()
    {
        // Resets only the hands that currently have entries. A hand connecting later is not
        // affected by this call.
        foreach (var pair in _deviceCalibrationDatas)
        {
            pair.Value.ResetDegreeParameter();
        }
    }
}
