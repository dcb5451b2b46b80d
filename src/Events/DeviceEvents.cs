/*
 * Event handler delegates and the argument types they pass: a glove's angle frame with its hand
 * and serial number, a disconnected device, a calibration status with its time, and a glove input
 * link's InputData. Each argument class only stores its constructor values in get-only properties,
 * so handlers cannot reassign them.
 */
using GloveInputLib;
using VelbeDor.Models;

namespace VelbeDor.Events
{
    public delegate void DeviceReadEventHandler(object sender, DeviceReadEventArgs e);
    public delegate void DeviceDisconnectEventHandler(object sender, DeviceDisconnectEventArgs e);
    public delegate void CalibrationEventHandler(object sender, CalibrationEventArgs e);
    public delegate void GloveInputLinkEventHandler(object sender, GloveInputLinkEventArgs e);

    /// <summary>
    /// One angle frame of a glove: the comma-joined values, when it came, and whose it is.
    /// </summary>
    public class DeviceReadEventArgs : EventArgs
    {
        /// <summary>
        /// CalibrationDataModel.DataParse ignores a frame that does not split into exactly 30
        /// integers.
        /// </summary>
        public string Data { get; }
        public DateTime ReadTime { get; }
        public HandType HandType { get; }
        public string SerialNum { get; }

        public DeviceReadEventArgs(string data, DateTime readTime, HandType handType, string serialNum)
        {
            Data = data;
            ReadTime = readTime;
            HandType = handType;
            SerialNum = serialNum;
        }
    }

    public class DeviceDisconnectEventArgs : EventArgs
    {
        /// <summary>
        /// Nullable, so a handler must check it before use.
        /// </summary>
        public DeviceModel? Device { get; }

        public DeviceDisconnectEventArgs(DeviceModel? device)
        {
            Device = device;
        }
    }

    public class CalibrationEventArgs : EventArgs
    {
        public int Status { get; }
        public DateTime ReadTime { get; }

        public CalibrationEventArgs(int status, DateTime readTime)
        {
            Status = status;
            ReadTime = readTime;
        }
    }

    public class GloveInputLinkEventArgs : EventArgs
    {
        public InputData InputData { get; }

        public GloveInputLinkEventArgs(InputData inputData)
        {
            InputData = inputData;
        }
    }
}
