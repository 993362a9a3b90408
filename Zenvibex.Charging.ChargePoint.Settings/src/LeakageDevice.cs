namespace Zenvibex.Charging.ChargePoint.Settings
{
    /// <summary>
    /// LeakageDevice: None / Bender ACDC
    /// Default: NoLeakageDevice
    /// </summary>
    public enum LeakageDevice
    {
        /// <summary>
        /// Converters write the ToString name, so renaming members breaks converted settings.
        /// </summary>
        NoLeakageDevice,
        BenderLeakageACDC
    }
}
