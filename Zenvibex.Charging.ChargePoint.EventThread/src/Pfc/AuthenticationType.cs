/*
 * Public enum of seven authentication methods; its default value is RfidCard.
 */
namespace Zenvibex.Charging.ChargePoint.EventThread.Pfc
{
    public enum AuthenticationType
    {
        RfidCard,
        Remote,
        PinCode,
        CarId,
        PlugAndCharge,
        CreditCard,
        Certificate,
    }
}
