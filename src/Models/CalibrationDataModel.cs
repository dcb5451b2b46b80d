using System.Configuration;
using System.Globalization;
using GloveInputLib;

namespace VelbeDor.Models
{
    /// <summary>
    /// One glove's data: parses its angle frames, runs the hand calibration (open hand, fist,
    /// spread), turns the frames into joint angles and controller input, keeps the hand's
    /// controller settings, joystick calibration and degree parameters in appSettings, and feeds
    /// the glove input link to the driver.
    /// </summary>
    public class CalibrationDataModel
    {
        public enum BoneType
        {
            Thumb1, Thumb2, Thumb3,
            Index1, Index2, Index3,
            Middle1, Middle2, Middle3,
            Ring1, Ring2, Ring3,
            Pinky1, Pinky2, Pinky3
        }

        public enum EulerType
        {
            Pitch,
            Yaw,
            Roll
        }

        public enum ParamType
        {
            Coefficient,
            Offset,
            Balance
        }

        #region Frame layout
        /// <summary>Values in an angle frame (Int16, comma-joined by DeviceModel).</summary>
        private const int FrameLength = 30;
        /// <summary>Angle channels 0-20: the ones calibrated by the poses.</summary>
        private const int ChannelCount = 21;
        /// <summary>0-14: bend (Pitch) of the 15 bones in BoneType order.</summary>
        private const int PitchStart = 0;
        /// <summary>15-19: spread (Yaw) of Thumb1, Index1, Middle1, Ring1, Pinky1.</summary>
        private const int YawStart = 15;
        /// <summary>20: Thumb1 Roll.</summary>
        private const int ThumbRollIndex = 20;
        /// <summary>21, 22: joystick X (right grows) and Y (up grows), raw.</summary>
        private const int JoyXIndex = 21;
        private const int JoyYIndex = 22;
        /// <summary>23: button bits; 24-29 are unused.</summary>
        private const int ButtonIndex = 23;
        private const int BitStickClick = 1 << 0;
        private const int BitA = 1 << 1;
        private const int BitB = 1 << 2;
        private const int BitPowerKey = 1 << 3;
        private const int BitThumbSwitch = 1 << 4;

        /// <summary>Degrees of one full channel span (max - min), by EulerType.</summary>
        private static readonly float[] AxisRangeDegrees = { 90f, 30f, 60f };

        /// <summary>
        /// The frame channel of a bone/axis pair, or -1 if the glove has none. Exactly these pairs
        /// have degree-parameter keys in appSettings.
        /// </summary>
        private static int ChannelOf(BoneType bone, EulerType euler)
        {
            switch (euler)
            {
                case EulerType.Pitch: return PitchStart + (int)bone;
                case EulerType.Yaw: return (int)bone % 3 == 0 ? YawStart + (int)bone / 3 : -1;
                default: return bone == BoneType.Thumb1 ? ThumbRollIndex : -1;
            }
        }
        #endregion

        /// <summary>Weight of a new frame in a captured pose (smooths the hold).</summary>
        private const double PoseSmoothing = 0.2;
        private static readonly object SaveLock = new object();

        private readonly object _sync = new object();
        private readonly HandType _handType;
        private readonly string _prefix;

        private readonly int[] _raw = new int[FrameLength];
        private readonly double[] _offset = new double[ChannelCount];
        private readonly double[] _min = new double[ChannelCount];
        private readonly double[] _max = new double[ChannelCount];
        private readonly double[][] _poses = { new double[ChannelCount], new double[ChannelCount], new double[ChannelCount] };
        /// <summary>Bit n set: the pose of status n was captured in the current run.</summary>
        private int _captured;
        private int _lastStatus = -1;
        private bool _calibrated;

        private int _lastButtons;
        private bool _powerKey;
        private InputData _inputData;
        private GloveInputLink _gloveLink;

        // Joystick calibration: centre/min/max of the raw X and Y.
        private int _joyXCenter, _joyXMin, _joyXMax, _joyYCenter, _joyYMin, _joyYMax;
        /// <summary>The range being learned; it replaces the one in use only when learning stops.</summary>
        private int _learnXMin, _learnXMax, _learnYMin, _learnYMax;
        private bool _rangeLearning;

        // Controller settings (defaults as CalibrationManager.ResetControllerValue).
        private float _deadZone = 0.15f;
        private bool _thumbOn = true;
        private float _triggerValue = 0.5f;
        private float _triggerValueMin = 0.25f;
        private bool _triggerOn = true;
        private float _grabValue = 0.5f;
        private float _grabValueMax = 1f;
        private bool _grabOn = true;
        private float _trackpadValue = 0.5f;
        private float _trackpadValueMax = 1f;
        private bool _trackpadOn = true;

        /// <summary>[bone, euler, param]</summary>
        private readonly float[,,] _degree = new float[15, 3, 3];

        public string SerialNumber { get; private set; }
        /// <summary>The glove's firmware version, as the device reports it.</summary>
        public string Version { get; private set; }

        public CalibrationDataModel(HandType handType)
        {
            _handType = handType;
            _prefix = handType == HandType.Left ? "L_" : "R_";
            SetIdentityDegreeParameters();
            LoadSettings();
        }

        /// <summary>
        /// Takes one frame: keeps the values, runs the hand calibration by status (0 open hand,
        /// 1 fist, 2 spread captured; 3 after all three commits them; -1 cancels the run) and
        /// builds the InputData. Returns status. Never throws; frames of another length are ignored.
        /// </summary>
        public int DataParse(string csv, int status, string serialNum, DeviceModel device)
        {
            try
            {
                var parts = csv?.Split(',');
                if (parts == null || parts.Length != FrameLength)
                {
                    return status;
                }
                var frame = new int[FrameLength];
                for (int i = 0; i < FrameLength; i++)
                {
                    if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out frame[i]))
                    {
                        return status;
                    }
                }

                bool thumbFlipped;
                InputData input;
                lock (_sync)
                {
                    SerialNumber = serialNum;
                    Version = device?.FirmwareVersionGlove;
                    Array.Copy(frame, _raw, FrameLength);
                    CaptureCalibration(status);

                    if (_rangeLearning)
                    {
                        _learnXMin = Math.Min(_learnXMin, frame[JoyXIndex]);
                        _learnXMax = Math.Max(_learnXMax, frame[JoyXIndex]);
                        _learnYMin = Math.Min(_learnYMin, frame[JoyYIndex]);
                        _learnYMax = Math.Max(_learnYMax, frame[JoyYIndex]);
                    }

                    int pressed = frame[ButtonIndex] & ~_lastButtons;
                    _lastButtons = frame[ButtonIndex];
                    if ((pressed & BitPowerKey) != 0)
                    {
                        _powerKey = true;
                    }
                    thumbFlipped = (pressed & BitThumbSwitch) != 0;
                    if (thumbFlipped)
                    {
                        _thumbOn = !_thumbOn;
                    }
                    _inputData = input = BuildInputData();
                }

                if (thumbFlipped)
                {
                    SaveSettings((_prefix + "ThumbOn", _thumbOn.ToString()));
                }
                if (_calibrated && device != null && device.HandConnectStatus == HandConnectStatus.PendingCalibration)
                {
                    device.HandConnectStatus = HandConnectStatus.NormalWorking;
                }
                _gloveLink?.Send(input);
            }
            catch (Exception)
            {
                // A bad frame must not break the device's read loop.
            }
            return status;
        }

        /// <summary>Under _sync: pose capture and commit from the current frame.</summary>
        private void CaptureCalibration(int status)
        {
            if (status == -1 || (status == 0 && _lastStatus != 0))
            {
                _captured = 0;
            }
            if (status >= 0 && status <= 2)
            {
                var pose = _poses[status];
                bool first = (_captured & (1 << status)) == 0;
                for (int c = 0; c < ChannelCount; c++)
                {
                    pose[c] = first ? _raw[c] : pose[c] + (_raw[c] - pose[c]) * PoseSmoothing;
                }
                _captured |= 1 << status;
            }
            else if (status == 3 && _captured == 0b111)
            {
                for (int c = 0; c < ChannelCount; c++)
                {
                    _offset[c] = _poses[0][c];
                    _min[c] = Math.Min(_poses[0][c], Math.Min(_poses[1][c], _poses[2][c]));
                    _max[c] = Math.Max(_poses[0][c], Math.Max(_poses[1][c], _poses[2][c]));
                }
                _captured = 0;
                _calibrated = true;
            }
            _lastStatus = status;
        }

        /// <summary>
        /// Under _sync: a channel's position from the open hand (0) towards the far end of its
        /// range, in units of the range (max - min); 0 when uncalibrated.
        /// </summary>
        private double Fraction(int channel)
        {
            double span = _max[channel] - _min[channel];
            if (span <= 0)
            {
                return 0;
            }
            double value = Math.Clamp(_raw[channel], _min[channel], _max[channel]);
            return (value - _offset[channel]) / span;
        }

        /// <summary>Under _sync: the bend of a finger (0 thumb .. 4 pinky), mean of its 3 bones, 0..1.</summary>
        private float Curl(int finger)
        {
            double sum = 0;
            for (int i = 0; i < 3; i++)
            {
                sum += Math.Max(0, Fraction(PitchStart + finger * 3 + i));
            }
            return (float)(sum / 3);
        }

        private static float Band(float value, float low, float high)
        {
            if (high <= low)
            {
                return value >= low ? 1f : 0f;
            }
            return Math.Clamp((value - low) / (high - low), 0f, 1f);
        }

        private static float JoyAxis(int raw, int center, int min, int max)
        {
            int span = raw >= center ? max - center : center - min;
            if (span <= 0)
            {
                return 0f;
            }
            return Math.Clamp((raw - center) / (float)span, -1f, 1f);
        }

        /// <summary>Under _sync: the controller state of the current frame and settings.</summary>
        private InputData BuildInputData()
        {
            var input = new InputData();
            int buttons = _raw[ButtonIndex];
            bool a = (buttons & BitA) != 0;
            bool b = (buttons & BitB) != 0;
            input.menu = a && b;
            input.aButton = a && !input.menu;
            input.bButton = b && !input.menu;

            if (_thumbOn)
            {
                input.joyButton = (buttons & BitStickClick) != 0;
                float x = JoyAxis(_raw[JoyXIndex], _joyXCenter, _joyXMin, _joyXMax);
                float y = JoyAxis(_raw[JoyYIndex], _joyYCenter, _joyYMin, _joyYMax);
                // Radial dead zone; outside it the distance is rescaled to start at 0.
                float r = MathF.Sqrt(x * x + y * y);
                if (r > _deadZone && _deadZone < 1f)
                {
                    float scale = Math.Min(1f, (r - _deadZone) / (1f - _deadZone)) / r;
                    input.joyX = x * scale;
                    input.joyY = y * scale;
                }
            }

            input.thumbCurl = Curl(0);
            input.indexCurl = Curl(1);
            input.middleCurl = Curl(2);
            input.ringCurl = Curl(3);
            input.pinkyCurl = Curl(4);
            float grabBend = (input.middleCurl + input.ringCurl + input.pinkyCurl) / 3f;
            if (_triggerOn)
            {
                input.trigger = Band(input.indexCurl, _triggerValueMin, _triggerValue);
                input.trgButton = input.indexCurl >= _triggerValue;
            }
            if (_grabOn)
            {
                input.grab = Band(grabBend, _grabValue, _grabValueMax);
                input.grabTouch = grabBend >= _grabValue;
            }
            if (_trackpadOn)
            {
                input.trackpad = Band(input.thumbCurl, _trackpadValue, _trackpadValueMax);
                input.trackpad_touch = input.thumbCurl >= _trackpadValue;
            }
            return input;
        }

        public InputData GetInputData()
        {
            lock (_sync)
            {
                return _inputData;
            }
        }

        #region Angles and calibration info
        /// <summary>
        /// 15 bones × (Pitch, Yaw, Roll) in degrees, in BoneType order; a pair without a channel is
        /// 0. With useParameter the bone/axis's Balance (a curve: the fraction of the travel that
        /// gives half the angle), Coefficient (scale) and Offset (degrees) are applied.
        /// </summary>
        public float[] GetEulerAngles(bool useParameter)
        {
            var angles = new float[15 * 3];
            lock (_sync)
            {
                for (int bone = 0; bone < 15; bone++)
                {
                    for (int euler = 0; euler < 3; euler++)
                    {
                        int channel = ChannelOf((BoneType)bone, (EulerType)euler);
                        if (channel < 0)
                        {
                            continue;
                        }
                        double f = Fraction(channel);
                        double coefficient = 1, offset = 0;
                        if (useParameter)
                        {
                            coefficient = _degree[bone, euler, (int)ParamType.Coefficient];
                            offset = _degree[bone, euler, (int)ParamType.Offset];
                            double balance = Math.Clamp(_degree[bone, euler, (int)ParamType.Balance], 0.01, 0.99);
                            f = Math.Sign(f) * Math.Pow(Math.Abs(f), Math.Log(0.5) / Math.Log(balance));
                        }
                        angles[bone * 3 + euler] = (float)(coefficient * f * AxisRangeDegrees[euler] + offset);
                    }
                }
            }
            return angles;
        }

        /// <summary>GetEulerAngles joined by commas.</summary>
        public string GetEulerAngleData(bool useParameter)
        {
            return string.Join(",", GetEulerAngles(useParameter).Select(a => a.ToString(CultureInfo.InvariantCulture)));
        }

        private double[] Copy(double[] source)
        {
            lock (_sync)
            {
                return (double[])source.Clone();
            }
        }

        /// <summary>The open-hand pose of the last calibration, per angle channel.</summary>
        public double[] GetCalibrationInfoOffset() => Copy(_offset);
        public double[] GetCalibrationInfoMin() => Copy(_min);
        public double[] GetCalibrationInfoMax() => Copy(_max);

        /// <summary>The angle channels of the last frame.</summary>
        public double[] GetCalibrationInfoRuntime()
        {
            lock (_sync)
            {
                return _raw.Take(ChannelCount).Select(v => (double)v).ToArray();
            }
        }
        #endregion

        #region Glove input link
        public void ConnectGloveLink()
        {
            lock (_sync)
            {
                _gloveLink ??= new GloveInputLink(_handType == HandType.Left);
            }
            _gloveLink.Connect();
        }

        public void DisconnectGloveLink()
        {
            _gloveLink?.Disconnect();
        }

        public bool GetGloveLinkStatus()
        {
            return _gloveLink?.IsConnected ?? false;
        }
        #endregion

        #region Joystick calibration
        /// <summary>Takes the current stick position as its centre and saves it.</summary>
        public void CalibrationCenterData()
        {
            lock (_sync)
            {
                _joyXCenter = _raw[JoyXIndex];
                _joyYCenter = _raw[JoyYIndex];
            }
            SaveSettings(JoystickSetting("Rocky_X_Center", _joyXCenter), JoystickSetting("Rocky_Y_Center", _joyYCenter));
        }

        /// <summary>
        /// Starts learning the stick's range from the centre outwards; the range in use stays
        /// until StopCalibrationRangeData, so a cancelled run changes nothing.
        /// </summary>
        public void StartCalibrationRangeData()
        {
            lock (_sync)
            {
                _learnXMin = _learnXMax = _joyXCenter;
                _learnYMin = _learnYMax = _joyYCenter;
                _rangeLearning = true;
            }
        }

        /// <summary>Stops learning, puts the learned range in use and saves the stick calibration.</summary>
        public void StopCalibrationRangeData()
        {
            lock (_sync)
            {
                if (_rangeLearning)
                {
                    (_joyXMin, _joyXMax, _joyYMin, _joyYMax) = (_learnXMin, _learnXMax, _learnYMin, _learnYMax);
                }
                _rangeLearning = false;
            }
            SaveSettings(JoystickSetting("Rocky_X_Center", _joyXCenter), JoystickSetting("Rocky_X_Min", _joyXMin),
                JoystickSetting("Rocky_X_Max", _joyXMax), JoystickSetting("Rocky_Y_Center", _joyYCenter),
                JoystickSetting("Rocky_Y_Min", _joyYMin), JoystickSetting("Rocky_Y_Max", _joyYMax));
        }
        #endregion

        #region Controller settings
        public void SetDeadZone(float value) => SetFloat(ref _deadZone, value, "DeadZone");
        public float GetDeadZone() => _deadZone;
        public void SetThumbOn(bool value) => SetBool(ref _thumbOn, value, "ThumbOn");
        public bool GetThumbOn() => _thumbOn;
        public void SetTriggerValue(float value) => SetFloat(ref _triggerValue, value, "TriggerValue");
        public float GetTriggerValue() => _triggerValue;
        public void SetTriggerValueMin(float value) => SetFloat(ref _triggerValueMin, value, "TriggerValue_Min");
        public float GetTriggerValueMin() => _triggerValueMin;
        public void SetTriggerOn(bool value) => SetBool(ref _triggerOn, value, "TriggerOn");
        public bool GetTriggerOn() => _triggerOn;
        public void SetGrabValue(float value) => SetFloat(ref _grabValue, value, "GrabValue");
        public float GetGrabValue() => _grabValue;
        public void SetGrabValueMax(float value) => SetFloat(ref _grabValueMax, value, "GrabValue_Max");
        public float GetGrabValueMax() => _grabValueMax;
        public void SetGrabOn(bool value) => SetBool(ref _grabOn, value, "GrabOn");
        public bool GetGrabOn() => _grabOn;
        public void SetTrackpadValue(float value) => SetFloat(ref _trackpadValue, value, "TrackpadValue");
        public float GetTrackpadValue() => _trackpadValue;
        public void SetTrackpadValueMax(float value) => SetFloat(ref _trackpadValueMax, value, "TrackpadValue_Max");
        public float GetTrackpadValueMax() => _trackpadValueMax;
        public void SetTrackpadOn(bool value) => SetBool(ref _trackpadOn, value, "TrackpadOn");
        public bool GetTrackpadOn() => _trackpadOn;

        /// <summary>True once the power key was pressed, until SetPowerKey(false).</summary>
        public bool GetPowerKey() => _powerKey;
        public void SetPowerKey(bool value) => _powerKey = value;

        private void SetFloat(ref float field, float value, string name)
        {
            lock (_sync)
            {
                field = value;
            }
            SaveSettings((_prefix + name, value.ToString("F2", CultureInfo.InvariantCulture)));
        }

        private void SetBool(ref bool field, bool value, string name)
        {
            lock (_sync)
            {
                field = value;
            }
            SaveSettings((_prefix + name, value.ToString()));
        }
        #endregion

        #region Degree parameters
        private string DegreeKey(BoneType bone, EulerType euler, ParamType param) => $"{_prefix}{param}_{bone}_{euler}";

        /// <summary>Sets and saves one parameter; a pair the glove has no channel for is ignored.</summary>
        public void SetDegreeParameter(float value, BoneType bone, EulerType euler, ParamType param)
        {
            if (ChannelOf(bone, euler) < 0)
            {
                return;
            }
            lock (_sync)
            {
                _degree[(int)bone, (int)euler, (int)param] = value;
            }
            SaveSettings((DegreeKey(bone, euler, param), value.ToString(CultureInfo.InvariantCulture)));
        }

        public float GetDegreeParameter(BoneType bone, EulerType euler, ParamType param)
        {
            lock (_sync)
            {
                return _degree[(int)bone, (int)euler, (int)param];
            }
        }

        /// <summary>Sets every parameter back to 1/0/0.5 and saves them.</summary>
        public void ResetDegreeParameter()
        {
            lock (_sync)
            {
                SetIdentityDegreeParameters();
            }
            var settings = new List<(string, string)>();
            foreach (var (bone, euler) in MeasuredJoints)
            {
                foreach (ParamType param in Enum.GetValues<ParamType>())
                {
                    settings.Add((DegreeKey(bone, euler, param), _degree[(int)bone, (int)euler, (int)param].ToString(CultureInfo.InvariantCulture)));
                }
            }
            SaveSettings(settings.ToArray());
        }

        private void SetIdentityDegreeParameters()
        {
            for (int bone = 0; bone < 15; bone++)
            {
                for (int euler = 0; euler < 3; euler++)
                {
                    _degree[bone, euler, (int)ParamType.Coefficient] = 1f;
                    _degree[bone, euler, (int)ParamType.Offset] = 0f;
                    _degree[bone, euler, (int)ParamType.Balance] = 0.5f;
                }
            }
        }

        /// <summary>
        /// The bone/axis pairs the glove measures (and appSettings has keys for), bone by bone in
        /// BoneType order.
        /// </summary>
        public static readonly (BoneType Bone, EulerType Axis)[] MeasuredJoints =
            Enum.GetValues<BoneType>()
                .SelectMany(bone => Enum.GetValues<EulerType>().Select(axis => (bone, axis)))
                .Where(joint => ChannelOf(joint.bone, joint.axis) >= 0)
                .ToArray();
        #endregion

        #region appSettings
        /// <summary>Loads the hand's settings from the config file as it is now (not the cached view).</summary>
        private void LoadSettings()
        {
            try
            {
                var settings = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings;
                _deadZone = ReadFloat(settings, _prefix + "DeadZone", _deadZone);
                _thumbOn = ReadBool(settings, _prefix + "ThumbOn", _thumbOn);
                _triggerValue = ReadFloat(settings, _prefix + "TriggerValue", _triggerValue);
                _triggerValueMin = ReadFloat(settings, _prefix + "TriggerValue_Min", _triggerValueMin);
                _triggerOn = ReadBool(settings, _prefix + "TriggerOn", _triggerOn);
                _grabValue = ReadFloat(settings, _prefix + "GrabValue", _grabValue);
                _grabValueMax = ReadFloat(settings, _prefix + "GrabValue_Max", _grabValueMax);
                _grabOn = ReadBool(settings, _prefix + "GrabOn", _grabOn);
                _trackpadValue = ReadFloat(settings, _prefix + "TrackpadValue", _trackpadValue);
                _trackpadValueMax = ReadFloat(settings, _prefix + "TrackpadValue_Max", _trackpadValueMax);
                _trackpadOn = ReadBool(settings, _prefix + "TrackpadOn", _trackpadOn);

                _joyXCenter = (int)ReadFloat(settings, _prefix + "Rocky_X_Center", 0);
                _joyXMin = (int)ReadFloat(settings, _prefix + "Rocky_X_Min", 0);
                _joyXMax = (int)ReadFloat(settings, _prefix + "Rocky_X_Max", 0);
                _joyYCenter = (int)ReadFloat(settings, _prefix + "Rocky_Y_Center", 0);
                _joyYMin = (int)ReadFloat(settings, _prefix + "Rocky_Y_Min", 0);
                _joyYMax = (int)ReadFloat(settings, _prefix + "Rocky_Y_Max", 0);

                foreach (var (bone, euler) in MeasuredJoints)
                {
                    foreach (ParamType param in Enum.GetValues<ParamType>())
                    {
                        _degree[(int)bone, (int)euler, (int)param] = ReadFloat(settings, DegreeKey(bone, euler, param), _degree[(int)bone, (int)euler, (int)param]);
                    }
                }
            }
            catch (Exception)
            {
                // An unreadable config file leaves the defaults.
            }
        }

        private static float ReadFloat(KeyValueConfigurationCollection settings, string key, float fallback)
        {
            return float.TryParse(settings[key]?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : fallback;
        }

        private static bool ReadBool(KeyValueConfigurationCollection settings, string key, bool fallback)
        {
            return bool.TryParse(settings[key]?.Value, out bool value) ? value : fallback;
        }

        private (string, string) JoystickSetting(string key, int value)
        {
            return (_prefix + key, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Writes keys to the config file and refreshes the cached appSettings.</summary>
        private static void SaveSettings(params (string Key, string Value)[] settings)
        {
            try
            {
                lock (SaveLock)
                {
                    var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    foreach (var (key, value) in settings)
                    {
                        if (config.AppSettings.Settings[key] == null)
                            config.AppSettings.Settings.Add(key, value);
                        else
                            config.AppSettings.Settings[key].Value = value;
                    }
                    config.Save();
                    ConfigurationManager.RefreshSection("appSettings");
                }
            }
            catch (Exception)
            {
                // The value stays in use for this run even if the file can't be written.
            }
        }
        #endregion
    }
}
