namespace Zenvibex.Charging.ChargePoint.Settings
{
    public enum CentralSystemCommProtocolType
    {
        Undefined,
        OCPP1_6S,
        OCPP1_6J,
        Soap = OCPP1_6S,
        ChargePointProtocol = OCPP1_6S,
        Ocpp1_6 = OCPP1_6S,
        Ocpp1_6SOAP = OCPP1_6S,
        OcppSoap = OCPP1_6S,
        Ocpp1_6WebSocket = OCPP1_6J
    }

    public enum SOAPDynamicIPInterfaceEnum
    {
        UseExternalIp,
        Ethernet,
        WiFi,
        Mobile,
        Eth = Ethernet,
        Wifi = WiFi,
        Gsm = Mobile
    }
}
