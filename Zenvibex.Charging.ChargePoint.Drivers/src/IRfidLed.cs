namespace Zenvibex.Charging.ChargePoint.Drivers
{
    /// <summary>
    /// The RFID light-pipe; its pattern is set up when the driver is built.
    /// </summary>
    public interface IRfidLed
    {
    }
}
