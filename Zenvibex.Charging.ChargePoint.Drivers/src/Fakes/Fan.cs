namespace Zenvibex.Charging.ChargePoint.Drivers.Fakes
{
    /// <summary>
    /// Simulated fan: the driver's fan, which keeps the state last switched to, with the fakes'
    /// version.
    /// </summary>
    internal class Fan : Drivers.Fan, IFan
    {
        public new string GetDriverVersion() => "0";
    }
}
