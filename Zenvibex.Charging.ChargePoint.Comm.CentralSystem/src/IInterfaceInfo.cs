/*
 * Supplies the charger's public address; the SOAP client puts it in the WS-Addressing From header.
 */
namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    public interface IInterfaceInfo
    {
        string GetPublicChargerAddress();
    }
}
