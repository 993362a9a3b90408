/*
 * Protocol and network-interface choices for the central system link; each alias shares its
 * target's value.
 */
namespace Zenvibex.Charging.ChargePoint.Settings
{
    public enum CentralSystemCommProtocolType
    {
        Undefined,
        OCPP1_6S,
        OCPP1_6J,
        /// <summary>
        /// ChargePointProtocol equals OCPP1_6S (1), so Enum.ToString on that value may return
        /// either name.
        /// </summary>
        ChargePointProtocol = OCPP1_6S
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
