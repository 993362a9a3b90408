namespace Zenvibex.Charging.ChargePoint.Settings
{
    public enum MeterType
    {
        None,
        IntegratedAfe,
        AlgodueModbusTcp,
        IskraModbusRtu
    }
}
