namespace Zenvibex.Charging.ChargePoint.Settings
{
    public enum CentralSystemCommProtocolType
    {
        Undefined,
        OCPP1_6S,
        OCPP1_6J
    }

    public enum SOAPDynamicIPInterfaceEnum
    {
        UseExternalIp,
        Ethernet,
        WiFi,
        Mobile
    }
}
