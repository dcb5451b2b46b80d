/*
 * Checks DeviceModel's side of the receiver protocol against ReceiverStandIn over a pty pair. Each
 * test gets a fresh PtyFixture and a model opened on its PC end, drives either side, and waits
 * with Wait.Assert for the effect to cross the pty. The read handler keeps only the first
 * DeviceReadEventArgs, so tests can inspect the first angle frame the model decoded. The model
 * asks for device info about 2 s after opening, so tests that count the receiver's frames or use
 * SendAndWait finish their exchange before then.
 */
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Stubs.Receiver;
using VelbeDor.Events;
using VelbeDor.Models;
using VelbeDor.Services;
using Xunit;
using static Stubs.Receiver.ReceiverStandIn;

namespace VelbeDor.Tests
{
    /// <summary>
    /// The receiver protocol: DeviceModel opened on a pty as DeviceManager.Scan opens a port, with
    /// the receiver stand-in on the other end.
    /// </summary>
    public sealed class DeviceModelTests : IDisposable
    {
        private readonly PtyFixture _pty = new PtyFixture();
        private readonly DeviceModel _model;
        /// <summary>
        /// Set on the model's read thread and read on the test thread; ??= keeps only the first
        /// event.
        /// </summary>
        private volatile DeviceReadEventArgs _firstRead;

        private ReceiverStandIn Receiver => _pty.Receiver;

        public DeviceModelTests()
        {
            // If opening fails, the fixture is disposed here, since xUnit calls Dispose only on an
            // instance whose constructor finished.
            try
            {
                _model = new DeviceModel(_pty.PcPort, NullLogger<DeviceManager>.Instance);
                _model.OnDeviceRead += (_, e) => _firstRead ??= e;
                _model.OpenDevice();
            }
            catch
            {
                _pty.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            // The model is closed before the pty it reads from.
            _model.Dispose();
            _pty.Dispose();
        }

        /// <summary>
        /// Searches every frame the receiver accepted with a good checksum.
        /// </summary>
        private bool ReceiverGot(byte command) => Receiver.Received.Any(f => f.Command == command);

        /// <summary>
        /// Sends a frame and waits until the model has read it to the end (LastReadTime is set last).
        /// Used only within the first 2 s, before the model's info timer makes the receiver answer.
        /// </summary>
        private void SendAndWait(Action send)
        {
            DateTime last = _model.LastReadTime;
            send();
            Wait.Assert(() => _model.LastReadTime != last, "the frame to be read");
        }

        [Theory]
        [InlineData("VDHD2024001L", true)]
        [InlineData("VDBT2024002R", false)]
        public void LinkReportNamesTheGloveAndStreamedFramesRaiseTheReadEvent(string serial, bool left)
        {
            HandType hand = left ? HandType.Left : HandType.Right;
            // Bend 900, spread 120, stick at 3000 and 1000, buttons A and PowerKey (10). The model
            // must pass these on as the same 30 comma-joined numbers after undoing the XOR and the
            // big-endian packing.
            short[] pose = MakePose(900, 120, 3000, 1000, GloveButtons.A | GloveButtons.PowerKey);
            Receiver.Pose = pose;

            // A link report with state 1 is expected to make the model send the start command,
            // which sets the receiver streaming angle frames every 10 ms.
            Receiver.SendLinkStatus(1, serial);

            Wait.Assert(() => _firstRead != null, "an angle frame");
            Assert.Equal(serial, _model.SerialNum);
            // The name is UDST plus the serial's last seven characters, for example UDST024001L
            // for VDHD2024001L; a final L or R gives the hand.
            Assert.Equal("UDST" + serial[^7..], _model.DeviceName);
            Assert.Equal(hand, _model.HandType);
            Assert.True(ReceiverGot(Cmd.ADC_IMU_16));
            Assert.Equal(string.Join(",", pose), _firstRead.Data);
            Assert.Equal(hand, _firstRead.HandType);
            Assert.Equal(serial, _firstRead.SerialNum);
        }

        [Fact]
        public void SerialWithoutProductCodeIsRejected()
        {
            // State 0, and a serial with XX where the accepted serials carry HD or BT.
            Receiver.SendLinkStatus(0, "VDXX2024001L");

            Wait.Assert(() => _model.HandConnectStatus == HandConnectStatus.SerialNumError, "the serial to be refused");
            Assert.Equal("", _model.DeviceName);
        }

        [Fact]
        public void DeviceInfoGivesBothFirmwareVersionsAndTheChannel()
        {
            Receiver.DongleVersion = "1234";
            Receiver.GloveVersion = "0105";
            // Versions 1234 and 0105 are expected as 12.3.4 and 01.0.5; the 6000 ms wait covers
            // the model's delay before it asks.
            Receiver.Channel = 7;

            // The model first asks 2 s after opening.
            Wait.Assert(() => _model.FirmwareVersion == "12.3.4" && _model.FirmwareVersionGlove == "01.0.5"
                && _model.Channel == 7, "device info", 6000);
        }

        [Fact]
        public void SetChannelIsFollowedByTheReadBack()
        {
            // The receiver acks SET_CHANNEL with the new channel, and the model is expected to
            // follow with GET_CHANNEL.
            _model.Pc2Mcu_SetChannel(5);

            Wait.Assert(() => _model.Channel == 5, "the channel read back");
            Assert.Equal(5, Receiver.Channel);
            // The read-back follows the receiver's ack, before the info timer (2 s) asks for anything.
            Assert.Equal(new[] { Cmd.SET_CHANNEL, Cmd.GET_CHANNEL }, Receiver.Received.Select(f => f.Command).Take(2));
        }

        [Fact]
        public void BatteryLevelRisesOnlyPastTheHigherThresholds()
        {
            // (voltage, level): a rise is graded on thresholds 2220/2330/2390/2540, a fall on
            // 2180/2290/2350/2500.
            var readings = new (short Voltage, int Level)[]
            {
                (2300, 2), (2340, 3), (2300, 3), (2290, 2), (2600, 5), (2100, 1)
            };
            Receiver.Rssi = 70;
            // Traced: 2340 passes the 2330 rise step to level 3, 2300 keeps level 3 because it
            // stays above the 2290 fall step, and 2290 drops to level 2.
            foreach (var (voltage, level) in readings)
            {
                Receiver.BatteryVoltage = voltage;
                // Each reading waits for the model to read its frame before the level is checked.
                SendAndWait(Receiver.SendBattery);
                Assert.True(level == _model.BatteryType, $"{voltage}: level {_model.BatteryType}, expected {level}");
            }
            Assert.Equal(70, _model.RssiValue);
        }

        [Theory]
        [InlineData(10, true)]
        [InlineData(11, false)]
        public void PairingResultIsReported(byte answer, bool success)
        {
            bool? result = null;
            _model.OnPairingResult += (_, e) => result = e.IsSuccess;
            Receiver.PairingResult = answer;

            _model.Pc2Mcu_EnterPairingMode();

            Wait.Assert(() => result != null, "the pairing result");
            Assert.Equal(success, result);
        }

        [Fact]
        public void FrameWithWrongChecksumIsDropped()
        {
            byte[] link = new byte[] { 1 }.Concat(Encoding.ASCII.GetBytes("VDHD2024001L")).ToArray();
            // The bad link report goes first; the good battery frame after it shows that the model
            // has read past it.
            Receiver.SendFrame(Cmd.LINK_STATUS, 1, link, badChecksum: true);
            SendAndWait(Receiver.SendBattery);

            Assert.Null(_model.SerialNum);
            Assert.False(ReceiverGot(Cmd.ADC_IMU_16));
        }

        [Fact]
        public void AnglesBeforeAnySerialMakeTheModelStop()
        {
            // No link report has come, so the model has no serial for these angles.
            Receiver.SendAngles();

            Wait.Assert(() => ReceiverGot(Cmd.STOP_SEND_DATA_COMMAND), "STOP");
            Assert.Null(_firstRead);
        }

        [Fact]
        public void VibrationIsSentToTheGlove()
        {
            // The first argument does not appear in the four payload bytes the receiver gets.
            _model.Pc2Mcu_SendVibration(1, 2, 50, 80);

            Wait.Assert(() => ReceiverGot(Cmd.SHAKE_CONTROLLER_COMMAND), "the vibration command");
            var frame = Receiver.Received.Single(f => f.Command == Cmd.SHAKE_CONTROLLER_COMMAND);
            // Received holds the plain bytes the PC sent, as PC-to-receiver frames carry no XOR.
            Assert.Equal(new byte[] { 2, 0, 50, 80 }, frame.Data);
        }
    }
}
