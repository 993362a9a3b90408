namespace Zenvibex.Charging.Common.Modbus
{
    /// <summary>
    /// Holding register start addresses, laid out as InputRegister: connector 2 mirrors connector 1
    /// at +100. Floats span two registers, DateTime four (Unix seconds), StartTransaction five
    /// (an id tag of up to 10 characters).
    /// </summary>
    public enum HoldingRegister : uint
    {
        Connector1AlterCurrentSetpoint = 0,
        Connector1ClearCurrentSetpoint = 2,
        Connector1AlterCurrentSetpointA = 4,
        Connector1ClearCurrentSetpointA = 6,
        Connector1AlterFallbackCurrentLimit = 8,
        Connector1StopTransaction = 10,
        Connector1StartTransaction = 12,
        Connector1AlterDepartureTime = 20,
        Connector2AlterCurrentSetpoint = 100,
        Connector2ClearCurrentSetpoint = 102,
        Connector2AlterCurrentSetpointA = 104,
        Connector2ClearCurrentSetpointA = 106,
        Connector2AlterFallbackCurrentLimit = 108,
        Connector2StopTransaction = 110,
        Connector2StartTransaction = 112,
        Connector2AlterDepartureTime = 120,
        ChangeChargePointState = 1000,
        AlterSystemTime = 1002,
        HR_ClusterLimitL1 = 2000,
        HR_ClusterLimitL2 = 2002,
        HR_ClusterLimitL3 = 2004,
    }
}
