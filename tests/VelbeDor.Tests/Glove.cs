using Microsoft.Extensions.Logging.Abstractions;
using VelbeDor.Events;
using VelbeDor.Models;
using VelbeDor.Services;

namespace VelbeDor.Tests
{
    /// <summary>
    /// A glove whose frames reach DeviceManager the way Scan wires an opened device, without a
    /// serial port: DeviceModel.ReadData raises the read event DeviceManager listens to.
    /// </summary>
    public static class Glove
    {
        public static DeviceModel Connect(DeviceManager deviceManager, string serialNum)
        {
            var device = new DeviceModel("none", NullLogger<DeviceManager>.Instance) { SerialNum = serialNum };
            device.OnDeviceRead += (DeviceReadEventHandler)Delegate.CreateDelegate(
                typeof(DeviceReadEventHandler), deviceManager, "OnDeviceRead");
            return device;
        }

        public static void Send(DeviceModel device, HandType hand, short[] frame)
        {
            device.ReadData(string.Join(",", frame), DateTime.Now, hand);
        }
    }
}
