/*
 * Checks that GloveShowLink, given a CalibrationManager that has seen one left-glove frame, sends
 * a JSON snapshot of that glove over UDP to a viewer. DeviceManager and CalibrationManager are
 * built first, and a 30-value frame is fed through Glove before the link exists. The link is then
 * made as an uninitialized object, its private fields are filled by reflection, and SendData is
 * invoked once. A loopback UdpClient receives the datagram, which is parsed and checked for the
 * left serial number, 45 left angles, runtime data and an empty right hand.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using VelbeDor.libs;
using VelbeDor.Models;
using VelbeDor.Services;
using TouchSocket.Core;
using TouchSocket.Sockets;
using Xunit;

namespace VelbeDor.Tests
{
    public class GloveShowLinkTests
    {
        [Fact]
        public async Task SendsTheSnapshotOfAGloveThatHasSentData()
        {
            TestSettings.Ensure();
            var deviceManager = new DeviceManager(NullLogger<DeviceManager>.Instance);
            var calibrationManager = new CalibrationManager(NullLogger<CalibrationManager>.Instance, deviceManager);
            // The frame reaches DeviceManager through DeviceModel.ReadData before SendData runs,
            // so there is left-glove data for the snapshot.
            Glove.Send(Glove.Connect(deviceManager, "VDHD0000001L"), HandType.Left, new short[30]);

            // The viewer binds the same loopback port that _port is set to below, so the datagram
            // lands here; binding throws if 12138 is already taken.
            using var viewer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 12138));
            // GloveShowLink's constructor takes an ILogger<MainWindow>, a WPF type this host can't
            // load, so the link is set up as that constructor does it and its own send is called.
            var link = (GloveShowLink)RuntimeHelpers.GetUninitializedObject(typeof(GloveShowLink));
            // Port 0 lets the system pick any free local port for the link to send from.
            var session = new UdpSession();
            session.Setup(new TouchSocketConfig().SetBindIPHost(new IPHost(0)));
            session.Start();
            Set(link, "_udpClient", session);
            Set(link, "_CalibrationManager", calibrationManager);
            Set(link, "_ip", "127.0.0.1");
            Set(link, "_port", 12138);
            try
            {
                typeof(GloveShowLink).GetMethod("SendData", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, null);
                // WaitAsync caps the wait at two seconds, so a lost datagram fails the test with a
                // timeout instead of hanging it.
                var receive = await viewer.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(2));
                var data = JObject.Parse(Encoding.UTF8.GetString(receive.Buffer));
                Assert.Equal("VDHD0000001L", (string)data["LeftSerialNumber"]);
                // 45 values is 15 bones times three angles each.
                Assert.Equal(45, data["left_angle_data"].Count());
                Assert.True(data["left_runtime_data"].HasValues);
                Assert.Equal(JTokenType.Null, data["right_angle_data"].Type);
            }
            finally
            {
                // The link is disposed even when an assertion above fails.
                link.Dispose();
            }
        }

        /// <summary>
        /// GetField returns null for a misspelled field name, and SetValue then throws
        /// NullReferenceException.
        /// </summary>
        private static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }
    }
}
