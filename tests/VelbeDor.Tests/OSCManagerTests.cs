/*
 * Exercises the OSCManager singleton as it streams a calibrated left glove's joint angles over
 * UDP, either as OSC avatar parameters or as VMC bone rotations. The constructor resets
 * appSettings, sends calibration and live frames through a fake glove, and hands the
 * CalibrationManager to OSCManager. Dispose stops both senders, detaches the manager, clears
 * SendOffset and reloads default settings, because the singleton's state would otherwise carry
 * into the next test. Each test points a sender at a loopback listener; ReceiveFrame pulls
 * datagrams, Decode parses them as OSC messages, and the results are compared with
 * GetCalibrationAngles.
 */
using System.Buffers.Binary;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using VelbeDor.Models;
using VelbeDor.Services;
using VelbeDor.Setting;
using Xunit;
using static VelbeDor.Setting.OSCManager;

namespace VelbeDor.Tests
{
    public class OSCManagerTests : IDisposable
    {
        private readonly CalibrationManager _calibrationManager;
        /// <summary>
        /// Port 0 lets the system choose a free port; ListenerPort reads it back, so each test
        /// instance targets its own listener.
        /// </summary>
        private readonly UdpClient _listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private int ListenerPort => ((IPEndPoint)_listener.Client.LocalEndPoint).Port;

        public OSCManagerTests()
        {
            TestSettings.Ensure();
            // The 3-second timeout makes Receive throw instead of blocking forever when nothing is
            // sent.
            _listener.Client.ReceiveTimeout = 3000;
            var deviceManager = new DeviceManager(NullLogger<DeviceManager>.Instance);
            _calibrationManager = new CalibrationManager(NullLogger<CalibrationManager>.Instance, deviceManager);
            var glove = Glove.Connect(deviceManager, "L0001");
            // Calibrated on open hand 0, fist 1000 and spread 500, then one live frame.
            short[] open = new short[30], fist = Enumerable.Repeat((short)1000, 30).ToArray(), spread = Enumerable.Repeat((short)500, 30).ToArray();
            // Live values rise by 37 from 100 to 1173 (i = 29 gives 29 * 37 + 100).
            short[] live = Enumerable.Range(0, 30).Select(i => (short)(i * 37 + 100)).ToArray();
            // Statuses 0, 1 and 2 go with the open, fist and spread frames, and status 3 with the
            // live frame.
            foreach (var (status, frame) in new[] { (0, open), (1, fist), (2, spread), (3, live) })
            {
                // Each status is set before its frame is sent, so the frame arrives while that
                // status is current.
                _calibrationManager.SetCalibrationStatus(status);
                Glove.Send(glove, HandType.Left, frame);
            }
            OSCManager.Instance.SetCalibrationManager(_calibrationManager);
            // SendOffset is static on OSCManager, so it is cleared here in case an earlier test
            // left it set.
            SendOffset = false;
        }

        public void Dispose()
        {
            OSCManager.Instance.StopSend(ConnectType.OSC);
            OSCManager.Instance.StopSend(ConnectType.VMC);
            OSCManager.Instance.SetCalibrationManager(null);
            SendOffset = false;
            _listener.Dispose();
            TestSettings.Ensure();
            // Ensure rewrites the default file values and DataRead loads them back into
            // OSCManager, undoing what the round-trip test set in memory.
            OSCManager.Instance.DataRead();
        }

        [Fact]
        public void OscSendsEveryMeasuredJointAngleOfTheGlovedHand()
        {
            Start(ConnectType.OSC, ListenerPort);
            var angles = _calibrationManager.GetCalibrationAngles(HandType.Left);

            // 21 messages: 15 Pitch, 5 Yaw for each finger's first bone, and Thumb1's Roll.
            var received = ReceiveFrame(21);

            // Every bone's Pitch, the *1 bones' Yaw, Thumb1's Roll; the right hand has no glove.
            string[] bones = { "Thumb", "Index", "Middle", "Ring", "Pinky" };
            var expected = new Dictionary<string, float>();
            for (int b = 0; b < 15; b++)
            {
                // b / 3 picks the finger and b % 3 + 1 the bone; for example, b = 4 gives
                // LeftIndex2, whose pitch is angles[12].
                string bone = "/avatar/parameters/Left" + bones[b / 3] + (b % 3 + 1);
                expected[bone + "Pitch"] = angles[b * 3];
                if (b % 3 == 0) expected[bone + "Yaw"] = angles[b * 3 + 1];
            }
            expected["/avatar/parameters/LeftThumb1Roll"] = angles[2];
            // The dictionary comparison ignores message order but needs exactly the same addresses
            // and values; ToDictionary throws on a repeated address, and Assert.Single fails a
            // message with more than one argument.
            Assert.Equal(expected, received.ToDictionary(m => m.Address, m => (float)Assert.Single(m.Args)));
        }

        [Fact]
        public void VmcSendsEachFingerBoneAsAUnityBoneRotation()
        {
            Start(ConnectType.VMC, ListenerPort);
            var angles = _calibrationManager.GetCalibrationAngles(HandType.Left);

            // One message per bone, read in order from thumb proximal to little distal.
            var received = ReceiveFrame(15);

            string[] fingers = { "Thumb", "Index", "Middle", "Ring", "Little" };
            string[] joints = { "Proximal", "Intermediate", "Distal" };
            for (int b = 0; b < 15; b++)
            {
                var message = received[b];
                Assert.Equal("/VMC/Ext/Bone/Pos", message.Address);
                Assert.Equal("Left" + fingers[b / 3] + joints[b % 3], message.Args[0]);
                // Args 1 to 3 are the bone position, sent as zeros; args 4 to 7 are the rotation.
                Assert.Equal(new object[] { 0f, 0f, 0f }, message.Args[1..4]);
                // Each bone's angles sit in degrees as pitch, yaw, roll, so they are reordered for
                // CreateFromYawPitchRoll and converted to radians; for example, 90 degrees becomes
                // π/2.
                var q = Quaternion.CreateFromYawPitchRoll(angles[b * 3 + 1] * MathF.PI / 180,
                    angles[b * 3] * MathF.PI / 180, angles[b * 3 + 2] * MathF.PI / 180);
                var sent = message.Args[4..].Cast<float>().ToArray();
                // The 1e-6 tolerance absorbs float rounding between the two quaternion
                // computations.
                Assert.Equal(new[] { q.X, q.Y, q.Z, q.W }, sent, (x, y) => MathF.Abs(x - y) < 1e-6f);
            }
        }

        [Fact]
        public void SendOffsetSendsOneZeroFrameThenTheLivePose()
        {
            SendOffset = true;
            Start(ConnectType.OSC, ListenerPort);

            // The first frame after starting with SendOffset set is all zeros, and the flag is
            // cleared after it, so the next frame carries the live angles.
            Assert.All(ReceiveFrame(21), m => Assert.Equal(0f, m.Args[0]));
            Assert.False(SendOffset);
            Assert.Equal(_calibrationManager.GetCalibrationAngles(HandType.Left)[0],
                ReceiveFrame(21).Single(m => m.Address == "/avatar/parameters/LeftThumb1Pitch").Args[0]);
        }

        [Fact]
        public void StartingAgainKeepsOneSenderAndStopSilencesIt()
        {
            Start(ConnectType.OSC, ListenerPort);
            IPEndPoint first = null, from = null;
            // first records the sender's address and port.
            _listener.Receive(ref first);

            // A second StartSend while already sending; the queued datagrams are drained first, so
            // the blocking receive below waits for a datagram that follows the restart.
            OSCManager.Instance.StartSend(ConnectType.OSC);
            while (_listener.Available > 0) _listener.Receive(ref from);
            _listener.Receive(ref from);
            // A second sender would send from another local port.
            Assert.Equal(first, from);

            OSCManager.Instance.StopSend(ConnectType.OSC);
            // IsSilent is false if any datagram still arrives after the stop.
            Assert.True(IsSilent(_listener));
        }

        [Fact]
        public void StartingWithANewTargetMovesTheSender()
        {
            using var second = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            second.Client.ReceiveTimeout = 3000;
            Start(ConnectType.OSC, ListenerPort);
            // One datagram shows the first target was receiving before the move.
            ReceiveFrame(1);

            Start(ConnectType.OSC, ((IPEndPoint)second.Client.LocalEndPoint).Port);

            IPEndPoint from = null;
            Assert.NotEmpty(second.Receive(ref from));
            // The old listener gets nothing once the target changes.
            Assert.True(IsSilent(_listener));
        }

        [Theory]
        [InlineData("127.0.0.20", true)]
        [InlineData("127.0.0", false)]
        [InlineData("127.0..20", false)]
        [InlineData("127.0.0.256", false)]
        public void IsValidIPAcceptsOnlyDottedIPv4(string ip, bool valid)
        {
            // Rejects a three-part address, an empty part and an octet above 255.
            Assert.Equal(valid, OSCManager.Instance.IsValidIP(ip));
        }

        [Fact]
        public void DataWriteThenDataReadRoundTripsTheSettings()
        {
            OSCManager.Instance.SetConnectParam(ConnectType.OSC, "127.0.0.2", 9001);
            OSCManager.Instance.SetConnectParam(ConnectType.VMC, "127.0.0.3", 39540);
            OSC_State = true;
            VMC_State = false;
            // DataWrite stores these values; the edits below change only memory until DataRead
            // reloads them.
            OSCManager.Instance.DataWrite();

            OSCManager.Instance.SetConnectParam(ConnectType.OSC, "127.0.0.9", 1);
            OSCManager.Instance.SetConnectParam(ConnectType.VMC, "127.0.0.9", 1);
            OSC_State = false;
            VMC_State = true;
            OSCManager.Instance.DataRead();

            // DataRead restored all three written values over the later in-memory edits.
            Assert.Equal(("127.0.0.2", 9001, true), (OSC_IP, OSC_PORT, OSC_State));
            Assert.Equal(("127.0.0.3", 39540, false), (VMC_IP, VMC_PORT, VMC_State));
            // ConfigurationManager returns the port as the text "9001", so DataWrite saved it to
            // appSettings.
            Assert.Equal("9001", ConfigurationManager.AppSettings["OSC_PORT"]);
        }

        private static void Start(ConnectType type, int port)
        {
            // The target is set before StartSend, so a sender that is started or restarted here
            // uses this port.
            OSCManager.Instance.SetConnectParam(type, "127.0.0.1", port);
            OSCManager.Instance.StartSend(type);
        }

        /// <summary>
        /// Blocks until count datagrams arrive, each decoded as one message; a Receive that waits
        /// more than 3 seconds throws.
        /// </summary>
        private List<(string Address, object[] Args)> ReceiveFrame(int count)
        {
            var messages = new List<(string, object[])>();
            IPEndPoint from = null;
            while (messages.Count < count)
            {
                messages.Add(Decode(_listener.Receive(ref from)));
            }
            return messages;
        }

        /// <summary>
        /// Drops what was already on its way, then checks nothing more arrives.
        /// </summary>
        private static bool IsSilent(UdpClient client)
        {
            IPEndPoint from = null;
            // The first sleep lets in-flight datagrams land so they can be drained; any arrival
            // during the second 300 ms means sending goes on.
            Thread.Sleep(100);
            while (client.Available > 0) client.Receive(ref from);
            Thread.Sleep(300);
            return client.Available == 0;
        }

        /// <summary>
        /// OSC 1.0: padded address and type tag strings, then big-endian float32 or padded
        /// string arguments, nothing left over.
        /// </summary>
        private static (string Address, object[] Args) Decode(byte[] data)
        {
            // OSC packets are always a multiple of 4 bytes.
            Assert.Equal(0, data.Length % 4);
            int pos = 0;
            string address = ReadString(data, ref pos);
            string tags = ReadString(data, ref pos);
            Assert.StartsWith(",", tags);
            var args = new List<object>();
            // The leading comma is skipped; each tag then consumes its own argument at pos.
            foreach (char tag in tags[1..])
            {
                switch (tag)
                {
                    case 'f': args.Add(BinaryPrimitives.ReadSingleBigEndian(data.AsSpan(pos))); pos += 4; break;
                    case 's': args.Add(ReadString(data, ref pos)); break;
                    // An unknown tag throws, because its argument length can't be known.
                    default: throw new InvalidDataException($"type tag {tag}");
                }
            }
            // pos must end exactly at the packet's length, so any trailing bytes fail.
            Assert.Equal(data.Length, pos);
            return (address, args.ToArray());
        }

        private static string ReadString(byte[] data, ref int pos)
        {
            int end = Array.IndexOf(data, (byte)0, pos);
            string text = Encoding.ASCII.GetString(data, pos, end - pos);
            // Rounds past the terminator to the next 4-byte boundary: "ab" at 0 ends at 2, giving
            // (2 / 4 + 1) * 4 = 4; a 4-character string ends at 4 and gives 8.
            int next = (end / 4 + 1) * 4;
            // The bytes from the terminator up to the boundary must all be zero.
            Assert.All(data[end..next], b => Assert.Equal(0, b));
            pos = next;
            return text;
        }
    }
}
