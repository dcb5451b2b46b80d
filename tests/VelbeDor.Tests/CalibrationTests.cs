/*
 * Drives CalibrationManager end to end. Each test connects gloves on a DeviceManager, feeds
 * 30-value comma-separated frames through DeviceModel.ReadData, and checks the ranges, angles,
 * input values and saved settings that the manager then reports. Frame builds those frames in the
 * layout the manager parses. Calibrate walks the status sequence 0 to 3 with one pose per step,
 * and the first test expects NormalWorking after it. Settings are checked by reopening the exe
 * configuration on each lookup, so the asserts see what was written to file, which all tests
 * share.
 */
using System.Configuration;
using System.Globalization;
using System.IO.Pipes;
using System.Text.Json;
using GloveInputLib;
using Microsoft.Extensions.Logging.Abstractions;
using VelbeDor.Models;
using VelbeDor.Services;
using Xunit;
using static VelbeDor.Models.CalibrationDataModel;

namespace VelbeDor.Tests
{
    /// <summary>
    /// CalibrationManager as the program builds it, on a real DeviceManager, fed through
    /// DeviceModel.ReadData.
    /// </summary>
    public class CalibrationTests
    {
        /// <summary>
        /// Raw values the tests use as poses: bends run from Open 100 to Fist 1100 and spreads from
        /// Together 500 to Spread 900, so a bend of 600 is half the range; 2000 is the joystick
        /// centre.
        /// </summary>
        private const int Open = 100, Fist = 1100, Together = 500, Spread = 900, Centre = 2000;
        /// <summary>
        /// Bits of value 23 as the manager reads them; the test that sets bits 1, 2 and 4 together
        /// expects menu and the stick press, not A or B.
        /// </summary>
        private const int BitStick = 1, BitA = 2, BitB = 4, BitThumb = 16;

        /// <summary>
        /// Each test instance builds its own DeviceManager and manager, but saved settings go to
        /// the shared exe config file.
        /// </summary>
        private readonly DeviceManager _devices = new DeviceManager(NullLogger<DeviceManager>.Instance);
        private readonly CalibrationManager _manager;

        public CalibrationTests()
        {
            TestSettings.Ensure();
            _manager = new CalibrationManager(NullLogger<CalibrationManager>.Instance, _devices);
        }

        /// <summary>
        /// The serial is "SN" plus the hand name, which the first test expects back as the
        /// calibration's SerialNumber.
        /// </summary>
        private DeviceModel Glove(HandType hand)
        {
            var device = Tests.Glove.Connect(_devices, "SN" + hand);
            device.HandType = hand;
            device.HandConnectStatus = HandConnectStatus.PendingCalibration;
            return device;
        }

        /// <summary>A glove frame as CalibrationDataModel parses it: bends by finger, spreads, stick, buttons.</summary>
        private static string Frame(int thumb = Open, int index = Open, int others = Open, int spread = Together,
            int joyX = Centre, int joyY = Centre, int buttons = 0)
        {
            // Values 15-19 all get the same spread, 20 repeats the thumb bend, and 24-29 stay 0.
            var v = new int[30];
            for (int i = 0; i < 15; i++) v[i] = i < 3 ? thumb : i < 6 ? index : others;
            for (int i = 15; i < 20; i++) v[i] = spread;
            v[20] = thumb;
            v[21] = joyX;
            v[22] = joyY;
            v[23] = buttons;
            return string.Join(",", v);
        }

        /// <summary>
        /// Every frame is stamped with the current time and the glove's own hand.
        /// </summary>
        private static void Read(DeviceModel glove, string frame) => glove.ReadData(frame, DateTime.Now, glove.HandType);

        /// <summary>The wizard's run: open hand, fist, spread, done.</summary>
        private void Calibrate(DeviceModel glove, int open = Open)
        {
            // Status 0, 1 and 2 take the open, fist and spread poses in that order. The spread
            // pose keeps open bends, so only values 15-19 move, and status 3 closes the run on a
            // neutral frame.
            _manager.SetCalibrationStatus(0);
            Read(glove, Frame(open, open, open));
            _manager.SetCalibrationStatus(1);
            Read(glove, Frame(Fist, Fist, Fist));
            _manager.SetCalibrationStatus(2);
            Read(glove, Frame(open, open, open, Spread));
            _manager.SetCalibrationStatus(3);
            Read(glove, Frame());
        }

        /// <summary>
        /// Angles come as three Euler values per bone, so Index2 pitch sits at Index2 times 3 plus
        /// Pitch.
        /// </summary>
        private float Angle(BoneType bone, EulerType euler) => _manager.GetCalibrationAngles(HandType.Left)[(int)bone * 3 + (int)euler];

        /// <summary>
        /// Opens the exe configuration afresh on each call, so a value the manager saved is read
        /// from file; a missing key gives null.
        /// </summary>
        private static string Setting(string key) =>
            ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[key]?.Value;

        [Fact]
        public void HandCalibrationRunSetsRangesAndAnglesAndCancelKeepsIt()
        {
            var glove = Glove(HandType.Left);
            Calibrate(glove);

            Assert.Equal(HandConnectStatus.NormalWorking, glove.HandConnectStatus);
            Assert.Equal("SNLeft", _manager.GetDeviceCalibrationData(HandType.Left).SerialNumber);
            // After the run, offset and min hold the open pose (100) and max the fist (1100). The
            // spread offset holds the 500 that the open pose carried, and spread max the 900 of
            // the spread pose.
            Assert.Equal(Open, _manager.GetCalibrationInfoOffset(HandType.Left)[0]);
            Assert.Equal(Open, _manager.GetCalibrationInfoMin(HandType.Left)[3]);
            Assert.Equal(Fist, _manager.GetCalibrationInfoMax(HandType.Left)[14]);
            Assert.Equal(Together, _manager.GetCalibrationInfoOffset(HandType.Left)[15]);
            Assert.Equal(Spread, _manager.GetCalibrationInfoMax(HandType.Left)[16]);

            // Index bends 100, 600 and 1100 map linearly onto 0 to 90 degrees of Index2 pitch:
            // (600 - 100) / (1100 - 100) = 0.5 gives 45.
            var bends = new[] { Open, 600, Fist }.Select(b => { Read(glove, Frame(index: b)); return Angle(BoneType.Index2, EulerType.Pitch); }).ToArray();
            Assert.Equal(new[] { 0f, 45f, 90f }, bends);
            Read(glove, Frame(spread: Spread));
            // A full spread of 900 is expected to give the middle finger's base bone 30 degrees of
            // yaw while its middle bone stays at 0.
            Assert.Equal(30f, Angle(BoneType.Middle1, EulerType.Yaw));
            Assert.Equal(0f, Angle(BoneType.Middle2, EulerType.Yaw));
            // The calibration string is expected to hold 45 comma-separated values, 15 more than a
            // frame.
            Assert.Equal(45, _manager.GetCalibrationData(HandType.Left).Split(',').Length);

            // A frame of another length is ignored.
            Read(glove, "1,2,3");
            // Runtime value 0 still holds 100, the bend of the last frame of the right length.
            Assert.Equal(Open, _manager.GetCalibrationInfoRuntime(HandType.Left)[0]);

            // Runs cancelled back to -1 or to 3 before all poses keep the last calibration.
            foreach (int cancel in new[] { -1, 3 })
            {
                // Status 2 and its spread pose are skipped, so these runs take new open and fist
                // values (300 and 2000) but never finish.
                _manager.SetCalibrationStatus(0);
                Read(glove, Frame(300, 300, 300));
                _manager.SetCalibrationStatus(1);
                Read(glove, Frame(2000, 2000, 2000));
                _manager.SetCalibrationStatus(cancel);
                Read(glove, Frame());
                Assert.Equal(Open, _manager.GetCalibrationInfoOffset(HandType.Left)[0]);
                Assert.Equal(Fist, _manager.GetCalibrationInfoMax(HandType.Left)[0]);
            }
        }

        [Fact]
        public void JoystickCalibrationAndButtons()
        {
            var left = Glove(HandType.Left);
            var right = Glove(HandType.Right);
            Read(left, Frame());
            Read(right, Frame());
            // Both sticks rest at 2000 when the centre is taken. The range run then pushes each
            // axis to 3000 and 1000, which the stop call saves per hand as Center, Min and Max.
            _manager.CalibrationCenterData();
            _manager.StartCalibrationRangeData();
            foreach (var (x, y) in new[] { (3000, Centre), (1000, Centre), (Centre, 3000), (Centre, 1000) })
            {
                Read(left, Frame(joyX: x, joyY: y));
                Read(right, Frame(joyX: x, joyY: y));
            }
            _manager.StopCalibrationRangeData();
            Assert.Equal(("2000", "1000", "3000"), (Setting("L_Rocky_X_Center"), Setting("L_Rocky_X_Min"), Setting("L_Rocky_X_Max")));
            Assert.Equal("3000", Setting("R_Rocky_Y_Max"));

            // A range run that is left without stopping keeps the range in use.
            _manager.StartCalibrationRangeData();
            // Against the saved range, 2800 is 800 of the 1000 above centre and 1400 is 600 of the
            // 1000 below it. That is why X is expected above 0.5 but under 1, and Y below -0.4.
            Read(left, Frame(joyX: 2100, joyY: 1900));
            Read(left, Frame(joyX: 2800, joyY: 1400));
            var input = _manager.GetGloveInputData(HandType.Left);
            Assert.True(input.joyX > 0.5f && input.joyY < -0.4f);
            Assert.True(input.joyX < 1f);

            // The centre itself, and offsets of 100 and 50 out of that 1000, are expected to read
            // as exactly zero on both axes.
            Read(left, Frame());
            Assert.Equal((0f, 0f), (_manager.GetGloveInputData(HandType.Left).joyX, _manager.GetGloveInputData(HandType.Left).joyY));
            Read(left, Frame(joyX: 2100, joyY: 1950));
            Assert.Equal((0f, 0f), (_manager.GetGloveInputData(HandType.Left).joyX, _manager.GetGloveInputData(HandType.Left).joyY));

            // A and B pressed together are read as menu with neither button set, and bit 1 as the
            // stick press; B alone sets bButton.
            Read(left, Frame(buttons: BitA | BitB | BitStick));
            input = _manager.GetGloveInputData(HandType.Left);
            Assert.True(input.menu && !input.aButton && !input.bButton && input.joyButton);
            Read(left, Frame(buttons: BitB));
            Assert.True(_manager.GetGloveInputData(HandType.Left).bButton);

            // The thumb switch turns the joystick off, and the setting is saved.
            Read(left, Frame(joyX: 3000, buttons: BitThumb));
            // The 3000 on X in the same frame must not reach joyX.
            Assert.False(_manager.GetThumbOn(HandType.Left));
            Assert.Equal("False", Setting("L_ThumbOn"));
            Assert.Equal(0f, _manager.GetGloveInputData(HandType.Left).joyX);
        }

        [Fact]
        public void TriggerGrabTrackpadFollowValuesAndSwitches()
        {
            var glove = Glove(HandType.Left);
            Calibrate(glove);
            // Bends at 60 % of the range.
            string frame = Frame(700, 700, 700);
            // A bend of 700 is (700 - 100) / 1000 = 0.6 of each range. At default settings this is
            // expected to give full trigger, grab 0.2 and all three touch flags.
            Read(glove, frame);
            var input = _manager.GetGloveInputData(HandType.Left);
            Assert.True(input.trgButton && input.grabTouch && input.trackpad_touch);
            Assert.Equal(1f, input.trigger, 3);
            Assert.Equal(0.2f, input.grab, 3);

            // With the trigger value raised to 0.8 and grab to 0.7, the same 0.6 bend is expected
            // to clear the touch flags and scale trigger to 0.35 / 0.55. Trackpad off forces the
            // trackpad value to 0.
            _manager.SetTriggerValue(HandType.Left, 0.8f);
            _manager.SetGrabValue(HandType.Left, 0.7f);
            _manager.SetTrackpadOn(HandType.Left, false);
            Read(glove, frame);
            input = _manager.GetGloveInputData(HandType.Left);
            Assert.False(input.trgButton || input.grabTouch || input.trackpad_touch);
            Assert.Equal(0.35f / 0.55f, input.trigger, 3);
            Assert.Equal(0f, input.trackpad);
            // Values are saved with two decimals, and switches as True or False.
            Assert.Equal(("0.80", "False"), (Setting("L_TriggerValue"), Setting("L_TrackpadOn")));

            // With the trigger switched off, a full fist sets no trigger button, while grab touch
            // still follows the bends.
            _manager.SetTriggerOn(HandType.Left, false);
            Read(glove, Frame(Fist, Fist, Fist));
            Assert.False(_manager.GetGloveInputData(HandType.Left).trgButton);
            Assert.True(_manager.GetGloveInputData(HandType.Left).grabTouch);
        }

        [Fact]
        public void DegreeParameterChangesAnglesAndPersists()
        {
            var glove = Glove(HandType.Left);
            Calibrate(glove);
            // Index bend 600 gives 45 degrees before any parameter is changed.
            Read(glove, Frame(index: 600));
            _manager.SetDegreeParameter(HandType.Left, 2f, BoneType.Index1, EulerType.Pitch, ParamType.Coefficient);
            _manager.SetDegreeParameter(HandType.Left, 10f, BoneType.Index1, EulerType.Pitch, ParamType.Offset);
            _manager.SetDegreeParameter(HandType.Left, 0.25f, BoneType.Index2, EulerType.Pitch, ParamType.Balance);
            // Coefficient 2 and offset 10 give 45 * 2 + 10 = 100 on Index1. Balance 0.25 on Index2
            // is expected to give 90 times the square root of 0.5, about 63.6, and Index3 keeps
            // 45.
            Assert.Equal(100f, Angle(BoneType.Index1, EulerType.Pitch));
            Assert.Equal(90f * MathF.Sqrt(0.5f), Angle(BoneType.Index2, EulerType.Pitch), 3);
            Assert.Equal(45f, Angle(BoneType.Index3, EulerType.Pitch));
            Assert.Equal("2", Setting("L_Coefficient_Index1_Pitch"));

            // A new glove model reads them back.
            var manager = new CalibrationManager(NullLogger<CalibrationManager>.Instance, _devices);
            // The second manager is expected to load the saved offset once a frame of the same
            // glove has been read.
            Read(glove, Frame(index: 600));
            Assert.Equal(10f, manager.GetDegreeParameter(HandType.Left, BoneType.Index1, EulerType.Pitch, ParamType.Offset));

            // Reset puts Index1 back to 45 and writes the defaults, coefficient 1 and balance 0.5,
            // back to the config.
            _manager.ResetDegreeParameter();
            Assert.Equal(45f, Angle(BoneType.Index1, EulerType.Pitch));
            Assert.Equal(("1", "0.5"), (Setting("L_Coefficient_Index1_Pitch"), Setting("L_Balance_Index2_Pitch")));
        }

        [Fact]
        public void SettingsGoToConfigWithoutGloveAndGloveTakesThem()
        {
            // No right glove exists yet, so these values are expected to land in the config file
            // alone.
            _manager.SetGrabValueMax(HandType.Right, 0.9f);
            _manager.SetDeadZone(HandType.Right, 0.3f);
            _manager.SetGrabOn(HandType.Right, false);
            Assert.Equal(("0.90", "0.30", "False"), (Setting("R_GrabValue_Max"), Setting("R_DeadZone"), Setting("R_GrabOn")));
            // Read back at once, under a culture that writes decimals with a comma.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // 0.15 is the left dead zone expected when nothing has been saved. Setting 0.3 and
                // reading it back under de-DE checks that the saved text survives a culture that
                // uses a decimal comma.
                Assert.Equal(0.15f, _manager.GetDeadZone(HandType.Left));
                _manager.SetDeadZone(HandType.Left, 0.3f);
                Assert.Equal(0.3f, _manager.GetDeadZone(HandType.Left));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            // The right glove connecting afterwards must take the 0.9, 0.3 and off values saved
            // while it was absent.
            var glove = Glove(HandType.Right);
            Read(glove, Frame());
            Assert.NotNull(_manager.GetDeviceCalibrationData(HandType.Right));
            Assert.Equal((0.9f, 0.3f, false), (_manager.GetGrabValueMax(HandType.Right), _manager.GetDeadZone(HandType.Right), _manager.GetGrabOn(HandType.Right)));
        }

        [Fact]
        public async Task GloveLinkDeliversInputDataToPipe()
        {
            // Both pipe servers exist before ConnectGloveInputLink because the manager connects to
            // them; each must accept within 10 seconds.
            using var leftServer = new NamedPipeServerStream(GloveInputLink.PipeName(true), PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            using var rightServer = new NamedPipeServerStream(GloveInputLink.PipeName(false), PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            var left = Glove(HandType.Left);
            var right = Glove(HandType.Right);
            Read(left, Frame());
            Read(right, Frame());
            _manager.ConnectGloveInputLink();
            var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;
            await Task.WhenAll(leftServer.WaitForConnectionAsync(timeout), rightServer.WaitForConnectionAsync(timeout));
            // Link status is polled every 20 ms for up to 100 tries, about 2 seconds.
            for (int i = 0; i < 100 && !_manager.GetGloveInputLinkStatus(); i++) await Task.Delay(20);
            Assert.True(_manager.GetGloveInputLinkStatus());

            Read(left, Frame(buttons: BitA));
            using var reader = new StreamReader(leftServer);
            // The A press arrives as a line of JSON on the left pipe. IncludeFields lets
            // System.Text.Json fill public fields, which it skips by default.
            var data = JsonSerializer.Deserialize<InputData>(await reader.ReadLineAsync(timeout), new JsonSerializerOptions { IncludeFields = true });
            Assert.True(data.aButton);

            _manager.DisconnectGloveInputLink();
            Assert.False(_manager.GetGloveInputLinkStatus());
        }
    }
}
