using System;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using CoreOSC;
using VelbeDor.Models;
using VelbeDor.Services;

namespace VelbeDor.Setting
{
    /// <summary>
    /// Program-wide settings (language, hand view state) and the OSC / VMC output: its appSettings
    /// keys, and the sender that streams the gloves' joint angles while a kind is started.
    /// </summary>
    public class OSCManager
    {
        public static OSCManager Instance { get; } = new OSCManager();

        /// <summary>
        /// "0" zh-CN, "1" en-US, "2" ja-JP. App sets it at start.
        /// </summary>
        public static string LanguageIndex = "1";
        /// <summary>
        /// "Min" once the hand view has been taken out of its window.
        /// </summary>
        public static string UnityWin = "";
        /// <summary>
        /// Set after a calibration; the sender consumes it on its next frame (see Send).
        /// </summary>
        public static bool SendOffset;
        public static string OSC_IP = "127.0.0.1";
        public static string VMC_IP = "127.0.0.1";
        public static int OSC_PORT = 9000;
        public static int VMC_PORT = 39539;
        public static bool OSC_State;
        public static bool VMC_State;

        public enum ConnectType
        {
            OSC,
            VMC
        }

        private const int SendInterval = 20;
        private static readonly string[] UnityFingers = { "Thumb", "Index", "Middle", "Ring", "Little" };
        private static readonly string[] UnityJoints = { "Proximal", "Intermediate", "Distal" };

        private readonly object _lock = new object();
        private CalibrationManager _calibrationManager;
        private UDPSender _oscSender;
        private UDPSender _vmcSender;
        private System.Threading.Timer _timer;

        private OSCManager()
        {
        }

        public void SetCalibrationManager(CalibrationManager calibrationManager)
        {
            lock (_lock)
            {
                _calibrationManager = calibrationManager;
            }
        }

        /// <summary>
        /// Loads the OSC_* and VMC_* appSettings; a value that does not parse keeps the current one.
        /// </summary>
        public void DataRead()
        {
            ConfigurationManager.RefreshSection("appSettings");
            var settings = ConfigurationManager.AppSettings;
            if (bool.TryParse(settings["OSC_State"], out var oscState)) OSC_State = oscState;
            if (bool.TryParse(settings["VMC_State"], out var vmcState)) VMC_State = vmcState;
            OSC_IP = settings["OSC_IP"] ?? OSC_IP;
            VMC_IP = settings["VMC_IP"] ?? VMC_IP;
            if (int.TryParse(settings["OSC_PORT"], out var oscPort)) OSC_PORT = oscPort;
            if (int.TryParse(settings["VMC_PORT"], out var vmcPort)) VMC_PORT = vmcPort;
        }

        public void DataWrite()
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var settings = config.AppSettings.Settings;
            foreach (var (key, value) in new[]
            {
                ("OSC_State", OSC_State.ToString()), ("VMC_State", VMC_State.ToString()),
                ("OSC_IP", OSC_IP), ("VMC_IP", VMC_IP),
                ("OSC_PORT", OSC_PORT.ToString()), ("VMC_PORT", VMC_PORT.ToString())
            })
            {
                if (settings[key] == null) settings.Add(key, value); else settings[key].Value = value;
            }
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// True only for a dotted IPv4 address: four numbers 0-255 of one to three digits.
        /// </summary>
        public bool IsValidIP(string ip)
        {
            var parts = (ip ?? "").Split('.');
            return parts.Length == 4 && parts.All(p => p.Length is > 0 and <= 3
                && byte.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out _));
        }

        public void SetConnectParam(ConnectType type, string ip, int port)
        {
            if (type == ConnectType.OSC)
            {
                OSC_IP = ip;
                OSC_PORT = port;
            }
            else
            {
                VMC_IP = ip;
                VMC_PORT = port;
            }
        }

        /// <summary>
        /// Starts sending that kind to its current IP and port. Calling it again keeps the running
        /// sender unless the target has changed. A port outside 0-65535 starts nothing.
        /// </summary>
        public void StartSend(ConnectType type)
        {
            string ip = type == ConnectType.OSC ? OSC_IP : VMC_IP;
            int port = type == ConnectType.OSC ? OSC_PORT : VMC_PORT;
            if (port < IPEndPoint.MinPort || port > IPEndPoint.MaxPort)
            {
                return;
            }
            lock (_lock)
            {
                UDPSender sender = type == ConnectType.OSC ? _oscSender : _vmcSender;
                if (sender == null || sender.Address != ip || sender.Port != port)
                {
                    sender?.Close();
                    sender = new UDPSender(ip, port);
                }
                if (type == ConnectType.OSC)
                {
                    _oscSender = sender;
                    OSC_State = true;
                }
                else
                {
                    _vmcSender = sender;
                    VMC_State = true;
                }
                _timer ??= new System.Threading.Timer(_ => Send(), null, SendInterval, SendInterval);
            }
        }

        public void StopSend(ConnectType type)
        {
            lock (_lock)
            {
                if (type == ConnectType.OSC)
                {
                    _oscSender?.Close();
                    _oscSender = null;
                    OSC_State = false;
                }
                else
                {
                    _vmcSender?.Close();
                    _vmcSender = null;
                    VMC_State = false;
                }
                if (_oscSender == null && _vmcSender == null)
                {
                    _timer?.Dispose();
                    _timer = null;
                }
            }
        }

        /// <summary>
        /// One frame for each hand that has a glove, to each started kind.
        /// </summary>
        private void Send()
        {
            lock (_lock)
            {
                if (_calibrationManager == null || (_oscSender == null && _vmcSender == null))
                {
                    return;
                }
                var left = _calibrationManager.GetCalibrationAngles(HandType.Left);
                var right = _calibrationManager.GetCalibrationAngles(HandType.Right);
                if (left == null && right == null)
                {
                    return;
                }
                // After a calibration, one frame of zero angles (the open hand the calibration
                // took as its zero) goes out in place of the live pose, so receivers restart from
                // the new rest pose; the live angles follow from the next frame.
                bool zeroFrame = SendOffset;
                SendOffset = false;
                try
                {
                    SendHand("Left", zeroFrame && left != null ? new float[45] : left);
                    SendHand("Right", zeroFrame && right != null ? new float[45] : right);
                }
                catch (SocketException)
                {
                    // An unreachable receiver loses this frame; the next tick tries again.
                }
            }
        }

        /// <summary>
        /// OSC: one float parameter a measured joint angle, in degrees. VMC: every finger bone by
        /// its Unity humanoid name, position 0, rotation from the bone's Euler angles.
        /// </summary>
        private void SendHand(string side, float[] angles)
        {
            if (angles == null)
            {
                return;
            }
            if (_oscSender != null)
            {
                foreach (var (bone, axis) in CalibrationDataModel.MeasuredJoints)
                {
                    _oscSender.Send(new OscMessage($"/avatar/parameters/{side}{bone}{axis}", angles[(int)bone * 3 + (int)axis]));
                }
            }
            if (_vmcSender != null)
            {
                for (int b = 0; b < 15; b++)
                {
                    // Same order as Unity's Euler angles: Roll about Z, Pitch about X, Yaw about Y.
                    var q = Quaternion.CreateFromYawPitchRoll(angles[b * 3 + 1] * MathF.PI / 180,
                        angles[b * 3] * MathF.PI / 180, angles[b * 3 + 2] * MathF.PI / 180);
                    string bone = side + UnityFingers[b / 3] + UnityJoints[b % 3];
                    _vmcSender.Send(new OscMessage("/VMC/Ext/Bone/Pos", bone, 0f, 0f, 0f, q.X, q.Y, q.Z, q.W));
                }
            }
        }
    }
}
