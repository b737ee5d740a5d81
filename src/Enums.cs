namespace Renrilin
{
    enum DeviceControllerStatusEnum { Disconnected, Connecting, Connected, Disconnecting }

    enum SignalStrengthEnum { Low, Medium, High }

    /// <summary>
    /// How much audio the receivers buffer: Custom uses AudioSource.ConfiguredBufferSize.
    /// </summary>
    enum StreamingModeEnum { Normal, RealTime, Buffered, Custom }

    enum CaptureModeEnum { WASAPI_LOOPBACK_ON_DEFAULT_OUT_EP, SPECIFIC_ENDPOINT, VIRTUAL_CABLE }

    enum UserResponseToUpdateNotification { None, RemindMeLater, SkipThisVersion, Update }
}
