/*
 * Ways a charging session can be authorized, numbered from 0; the closing aliases reuse earlier
 * values, so Disabled, NotActive and None all equal 4.
 */
namespace Zenvibex.Charging.Common.BE
{
    public enum AuthorizationType
    {
        PlugAndCharge,
        ChargerWhitelistOnly,
        CentralSystemOnly,
        ChargerWhitelistAndCentralSystem,
        None,
        Rfid,
        PnC_RFID,
        Private,
        ChargerController,
        RegistrationProcedure,

        // Other names for the members above.
        Disabled = None,
        NotActive = None,
        RFID = Rfid,
        LocalAndRemote = ChargerWhitelistAndCentralSystem
    }
}
