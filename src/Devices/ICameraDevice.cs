namespace RalbeDor.Devices
{
    /// <summary>
    /// Parameterless signal used for every state and button notification of the camera.
    /// </summary>
    public delegate void DeviceEvent();
    public delegate void DeviceLog(string message);
    public delegate void DeviceException(string message, System.Exception ex);

    /// <summary>
    /// Lists the events a camera device raises; OnError is declared but never raised by
    /// SirocamUAFPlus.
    /// </summary>
    interface ICameraDevice
    {
        event DeviceEvent DeviceConnected;
        event DeviceEvent DeviceDisconnected;
        event DeviceEvent CameraOn;
        event DeviceEvent CameraOff;
        event DeviceEvent ButtonDown;
        event DeviceEvent ButtonUp;
        event DeviceEvent ShortButtonClick;
        event DeviceEvent LongButtonClick;
        event DeviceEvent AutofocusFinished;
        event DeviceLog OnError;
        event DeviceException OnException;
    }
}
