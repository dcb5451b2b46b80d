namespace VelbeDor.Models
{
    /// <summary>
    /// The hand a glove is worn on. None, the default, is a device that has not said yet.
    /// </summary>
    public enum HandType
    {
        None,
        Left,
        Right
    }

    /// <summary>
    /// State of the serial link to the receiver.
    /// </summary>
    public enum DeviceConnectStatus
    {
        AdapterDisconnected,
        AdapterConnected
    }

    /// <summary>
    /// State of the glove behind the receiver. Below 0 no glove is there (or it sent something
    /// unusable); from 0 on a glove is linked, and NormalWorking follows PendingCalibration.
    /// </summary>
    public enum HandConnectStatus
    {
        VersionError = -3,
        SerialNumError = -2,
        HandDisconnected = -1,
        HandConnected = 0,
        DataConnecting,
        PendingCalibration,
        NormalWorking
    }

    public enum ErrorCode
    {
        UDE_ERROR_SUCCESS,
        UDE_ERROR_UNKNOW,
        UDE_ERROR_DEVICE_DISCONNECTED
    }
}
