/*
 * Meter choices 0–3 with aliases sharing those values. Unknown, 4, follows the last named member.
 */
namespace Zenvibex.Charging.ChargePoint.Settings
{
    public enum MeterType
    {
        None,
        IntegratedAfe,
        AlgodueModbusTcp,
        IskraModbusRtu,
        NotInstalled = None,
        Afe = IntegratedAfe,
        Solid = IntegratedAfe,
        Algodue = AlgodueModbusTcp,
        Iskra = IskraModbusRtu,
        DummyPowerMeter = None,
        SelfCommunicatedMeter = IskraModbusRtu,
        Unknown = 4
    }
}
