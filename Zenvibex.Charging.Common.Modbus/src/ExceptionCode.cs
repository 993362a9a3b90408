namespace Zenvibex.Charging.Common.Modbus
{
    /// <summary>
    /// Modbus exception codes, sent in the reply as the function code with bit 7 set.
    /// </summary>
    public enum ExceptionCode : byte
    {
        IllegalFunction = 1,
        IllegalDataAddress = 2,
        IllegalDataValue = 3,
        ServerDeviceFailure = 4,
    }
}
