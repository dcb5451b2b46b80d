using Newtonsoft.Json;
using System.IO.Pipes;
using System.Net;
using VelbeDor.Models;
using VelbeDor.Services;
using System.Windows;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using TouchSocket.Sockets;
using System.Net.WebSockets;
using System.Reflection.Metadata.Ecma335;
using System.Text;
using TouchSocket.Core;

namespace VelbeDor.libs
{
    public class GloveShowLink
    {
        private NamedPipeClientStream pipe = null;
        private CalibrationManager _CalibrationManager;
        private readonly ILogger<MainWindow> _logger;

        private System.Threading.Timer timer_connect;
        private System.Threading.Timer timer_send;

        /// <summary>
        /// Used only for sending. Its Received handler discards what arrives.
        /// </summary>
        private UdpSession _udpClient;
        private string _ip = "127.0.0.1";
        private int _port = 12138;

        /// <summary>
        /// 共享数据
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="calibrationManager"></param>
        public GloveShowLink(ILogger<MainWindow> logger, CalibrationManager calibrationManager)
        {
            _logger = logger;
            _CalibrationManager = calibrationManager;

            this._udpClient = new UdpSession();
            // Returns a completed task without reading e, so incoming datagrams are dropped.
            _udpClient.Received = ReceiveMsg;

            // 配置 UDP 客户端服务，指定端口和地址
            _udpClient.Setup(new TouchSocketConfig()
                .SetBindIPHost(new IPHost(8920))
                .SetUdpDataHandlingAdapter(() => new NormalUdpDataHandlingAdapter()));

            // 启动服务
            _udpClient.Start();
            // Due time 0 and period 10 ms, so the first send happens right away.
            // System.Threading.Timer callbacks run on pool threads and can overlap if a send takes
            // longer than 10 ms.
            this.timer_send = new System.Threading.Timer(OnSend, null, 0, 10);
        }

        /// <summary>
        /// 接收消息
        /// </summary>
        /// <param name="client"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        private Task ReceiveMsg(UdpSession client, UdpReceivedDataEventArgs e)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// 发送
        /// </summary>
        /// <param name="state"></param>
        private void OnSend(object state)
        {
            SendData();
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <returns></returns>
        void SendData()
        {
            // byte.Parse requires LanguageIndex to hold a whole number from 0 to 255. min_max_flag
            // is true only when UnityWin equals "Min" exactly. A serial number is null when no
            // calibration data exists for that hand.
            string msg = JsonConvert.SerializeObject(new ShowData()
            {
                language = byte.Parse(VelbeDor.Setting.OSCManager.LanguageIndex),
                LeftSerialNumber = _CalibrationManager.GetDeviceCalibrationData(HandType.Left)?.SerialNumber,
                RightSerialNumber = _CalibrationManager.GetDeviceCalibrationData(HandType.Right)?.SerialNumber,
                min_max_flag = VelbeDor.Setting.OSCManager.UnityWin == "Min",
                left_offset_data = _CalibrationManager.GetCalibrationInfoOffset(HandType.Left),
                right_offset_data = _CalibrationManager.GetCalibrationInfoOffset(HandType.Right),
                left_angle_data = _CalibrationManager.GetCalibrationAngles(HandType.Left),
                right_angle_data = _CalibrationManager.GetCalibrationAngles(HandType.Right),
                left_min_data = _CalibrationManager.GetCalibrationInfoMin(HandType.Left),
                right_min_data = _CalibrationManager.GetCalibrationInfoMin(HandType.Right),
                left_max_data = _CalibrationManager.GetCalibrationInfoMax(HandType.Left),
                right_max_data = _CalibrationManager.GetCalibrationInfoMax(HandType.Right),
                left_runtime_data = _CalibrationManager.GetCalibrationInfoRuntime(HandType.Left),
                right_runtime_data = _CalibrationManager.GetCalibrationInfoRuntime(HandType.Right),
                left_version = _CalibrationManager.GetCalibrationVersion(HandType.Left),
                right_version = _CalibrationManager.GetCalibrationVersion(HandType.Right),
            });

            // UTF-8 bytes of the JSON. The whole message goes out as a single datagram, with no
            // framing or splitting.
            byte[] buff = System.Text.Encoding.UTF8.GetBytes(msg);
            // The endpoint is rebuilt on each tick from _ip and _port. The send is skipped when
            // the session is null.
            this._udpClient?.Send(new IPEndPoint(IPAddress.Parse(_ip), _port), buff);
        }


        /// <summary>
        /// 关闭
        /// </summary>
        public void Dispose()
        {
            // The timer goes first, so no tick sends on the stopped session.
            this.timer_send?.Dispose();
            this._udpClient?.Stop();
            // Runs after Stop, so the session has stopped sending before its resources are
            // released.
            this._udpClient?.Dispose();
        }
    }
}
