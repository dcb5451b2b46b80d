// Stand-in for the glove receiver: the USB radio dongle a data glove links to, seen by the PC as a
// serial port (115200 8N1). It opens the far end of a pty pair made by socat (the near end is the
// "serial port" the program opens, with stubs/Receiver/ptyshim.c preloaded for the DTR line) and
// speaks the receiver's frames:
//   receiver -> PC: AA 55 addr cmd type len payload crc, payload XOR 0x81,
//   PC -> receiver: 55 AA addr cmd len data crc,
// crc being the byte sum from index 2 up to the byte before it. It answers device info, channel
// get/set and pairing, reports the link and battery, and streams angle frames of a settable pose
// between the start and stop commands.
namespace Stubs.Receiver
{
    /// <summary>
    /// Button bits of value 23 of an angle frame.
    /// </summary>
    [Flags]
    public enum GloveButtons : short
    {
        None = 0,
        A = 2,
        PowerKey = 8
    }

    /// <summary>
    /// The glove receiver on the far end of a pty.
    /// </summary>
    public sealed class ReceiverStandIn : IDisposable
    {
        /// <summary>Command codes (byte 3 of a frame).</summary>
        public static class Cmd
        {
            public const byte ADC_IMU_16 = 0x01, SHAKE_CONTROLLER_COMMAND = 0x04, BATTERY_VOLTAGE_DATA = 0x05,
                LINK_STATUS = 0x07, SET_CHANNEL = 0x08, GET_CHANNEL = 0x09, GET_DEVICE_INFO = 0x0B,
                PAIRING_MODE = 0x0C, STOP_SEND_DATA_COMMAND = 0xA0;
        }

        /// <summary>Raw joystick value at rest.</summary>
        public const short JoystickCentre = 2048;

        private readonly FileStream _in;
        private readonly FileStream _out;
        private readonly object _writeLock = new object();
        private readonly List<(byte Address, byte Command, byte[] Data)> _received = new List<(byte, byte, byte[])>();
        private volatile bool _disposed;
        // True between the PC's start (ADC_IMU_16) and stop commands.
        private volatile bool _streaming;
        private short[] _pose = OpenHand;

        /// <summary>Dongle firmware version, four ASCII digits ("1234" reads as 12.3.4).</summary>
        public string DongleVersion { get; set; } = "1234";

        /// <summary>Glove firmware version, four ASCII digits.</summary>
        public string GloveVersion { get; set; } = "0105";

        /// <summary>Radio channel, kept across SET_CHANNEL and reported by GET_CHANNEL.</summary>
        public byte Channel { get; set; } = 3;

        /// <summary>Answer to entering pairing mode: 10 success, 11 failure.</summary>
        public byte PairingResult { get; set; } = 10;

        /// <summary>Battery voltage (mV scale as the glove reports it) and signal strength, sent as
        /// the positive magnitude that the program shows with a minus sign.</summary>
        public short BatteryVoltage { get; set; } = 2400;
        public sbyte Rssi { get; set; } = 60;

        /// <summary>The 30 values sent in each angle frame (layout: see <see cref="MakePose"/>).</summary>
        public short[] Pose
        {
            get => (short[])_pose.Clone();
            set => _pose = (short[])value.Clone();
        }

        /// <summary>Open flat hand, joystick at rest, no buttons.</summary>
        public static short[] OpenHand => MakePose(0, 0);

        /// <summary>
        /// Builds a pose: 0-14 bend of Thumb1..3, Index1..3, Middle1..3, Ring1..3, Pinky1..3; 15-19
        /// spread of Thumb1, Index1, Middle1, Ring1, Pinky1 (fanned out from the middle finger);
        /// 20 Thumb1 roll; 21, 22 joystick X, Y raw; 23 button bits; 24-29 unused.
        /// </summary>
        public static short[] MakePose(short bend, short spread, short joyX = JoystickCentre, short joyY = JoystickCentre,
            GloveButtons buttons = GloveButtons.None)
        {
            short[] pose = new short[30];
            for (int i = 0; i < 15; i++)
                pose[i] = bend;
            pose[15] = spread;
            pose[16] = (short)(spread / 2);
            pose[18] = (short)(-spread / 2);
            pose[19] = (short)-spread;
            pose[21] = joyX;
            pose[22] = joyY;
            pose[23] = (short)buttons;
            return pose;
        }

        /// <summary>
        /// Opens the receiver's end of the pty and starts answering and streaming.
        /// </summary>
        public ReceiverStandIn(string ptyPath)
        {
            _in = new FileStream(ptyPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 0);
            _out = new FileStream(ptyPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 0);
            new Thread(ReadLoop) { IsBackground = true, Name = "receiver read" }.Start();
            new Thread(StreamLoop) { IsBackground = true, Name = "receiver stream" }.Start();
        }

        /// <summary>Frames received from the PC with a good checksum, oldest first.</summary>
        public IReadOnlyList<(byte Address, byte Command, byte[] Data)> Received
        {
            get { lock (_received) return _received.ToList(); }
        }

        /// <summary>Reports the glove link: state 1 linked, 0 gone, with the glove's serial.</summary>
        public void SendLinkStatus(byte state, string serial)
        {
            byte[] data = new byte[1 + serial.Length];
            data[0] = state;
            System.Text.Encoding.ASCII.GetBytes(serial, 0, serial.Length, data, 1);
            SendFrame(Cmd.LINK_STATUS, 1, data);
        }

        /// <summary>Sends <see cref="BatteryVoltage"/> (big-endian) and <see cref="Rssi"/>.</summary>
        public void SendBattery()
        {
            SendFrame(Cmd.BATTERY_VOLTAGE_DATA, 1, new[] { (byte)(BatteryVoltage >> 8), (byte)BatteryVoltage, (byte)Rssi });
        }

        /// <summary>Sends one angle frame of the current pose, streaming or not.</summary>
        public void SendAngles()
        {
            short[] pose = _pose;
            byte[] data = new byte[pose.Length * 2];
            for (int i = 0; i < pose.Length; i++)
            {
                data[2 * i] = (byte)(pose[i] >> 8);
                data[2 * i + 1] = (byte)pose[i];
            }
            SendFrame(Cmd.ADC_IMU_16, 1, data);
        }

        /// <summary>
        /// Sends one frame; <paramref name="data"/> is the plain payload. With
        /// <paramref name="badChecksum"/> the checksum byte is off by one.
        /// </summary>
        public void SendFrame(byte command, byte dataType, byte[] data, byte address = 1, bool badChecksum = false)
        {
            byte[] frame = new byte[7 + data.Length];
            frame[0] = 0xAA;
            frame[1] = 0x55;
            frame[2] = address;
            frame[3] = command;
            frame[4] = dataType;
            frame[5] = (byte)data.Length;
            for (int i = 0; i < data.Length; i++)
                frame[6 + i] = (byte)(data[i] ^ 0x81);
            frame[^1] = (byte)(Sum(frame) + (badChecksum ? 1 : 0));
            lock (_writeLock)
            {
                _out.Write(frame);
                _out.Flush();
            }
        }

        /// <summary>Byte sum from index 2 up to the byte before the checksum.</summary>
        private static byte Sum(byte[] frame)
        {
            byte sum = 0;
            for (int i = 2; i < frame.Length - 1; i++)
                sum += frame[i];
            return sum;
        }

        private void ReadLoop()
        {
            try
            {
                while (!_disposed)
                {
                    for (byte prev = 0, b = ReadByte(); prev != 0x55 || b != 0xAA; b = ReadByte())
                        prev = b;
                    byte[] frame = new byte[6];
                    frame[0] = 0x55;
                    frame[1] = 0xAA;
                    for (int i = 2; i < 5; i++)
                        frame[i] = ReadByte();
                    Array.Resize(ref frame, 6 + frame[4]);
                    for (int i = 5; i < frame.Length; i++)
                        frame[i] = ReadByte();
                    if (frame[^1] == Sum(frame))
                        Answer(frame[2], frame[3], frame[5..^1]);
                }
            }
            catch (Exception)
            {
                // The pty closed (socat stopped or the stand-in was disposed).
            }
        }

        private byte ReadByte()
        {
            int b = _in.ReadByte();
            if (b < 0)
                throw new EndOfStreamException();
            return (byte)b;
        }

        private void Answer(byte address, byte command, byte[] data)
        {
            lock (_received)
                _received.Add((address, command, data));
            byte arg = data.Length > 0 ? data[0] : (byte)0;
            switch (command)
            {
                case Cmd.ADC_IMU_16:
                    _streaming = true;
                    break;
                case Cmd.STOP_SEND_DATA_COMMAND:
                    _streaming = false;
                    break;
                case Cmd.GET_DEVICE_INFO:
                    if (arg == 1 || arg == 2)
                        SendFrame(Cmd.GET_DEVICE_INFO, arg, System.Text.Encoding.ASCII.GetBytes(arg == 1 ? DongleVersion : GloveVersion));
                    break;
                case Cmd.GET_CHANNEL:
                    SendFrame(Cmd.GET_CHANNEL, 1, new[] { Channel });
                    break;
                case Cmd.SET_CHANNEL:
                    Channel = arg;
                    SendFrame(Cmd.SET_CHANNEL, 1, new[] { Channel });
                    break;
                case Cmd.PAIRING_MODE:
                    if (arg == 1)
                        SendFrame(Cmd.PAIRING_MODE, 1, new[] { PairingResult });
                    break;
            }
        }

        /// <summary>
        /// While streaming, an angle frame every 10 ms and a battery frame every second.
        /// </summary>
        private void StreamLoop()
        {
            try
            {
                for (int n = 0; !_disposed; n++)
                {
                    if (_streaming)
                    {
                        SendAngles();
                        if (n % 100 == 0)
                            SendBattery();
                    }
                    Thread.Sleep(10);
                }
            }
            catch (Exception)
            {
                // The pty closed.
            }
        }

        public void Dispose()
        {
            _disposed = true;
            _streaming = false;
            lock (_writeLock)
                _out.Dispose();
            _in.Dispose();
        }
    }
}
