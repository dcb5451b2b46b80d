/*
 * Contract for the device layer: read and disconnect events, glove names, device models and
 * per-hand vibration switching.
 */
using VelbeDor.Events;
using VelbeDor.Models;

namespace VelbeDor.Services
{
    public interface IDeviceManager
    {
        event DeviceReadEventHandler? DeviceRead;
        event DeviceDisconnectEventHandler? DeviceDisconnect;

        string[] GetGloveNames();
        List<DeviceModel?> GetDevices();
        void SetVibrationEnable(HandType handType, bool enable);
    }
}
