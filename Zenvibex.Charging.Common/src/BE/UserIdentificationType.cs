/*
 * How a user was identified, numbered from 1; IdTag and Rfid equal RfidCard, and plugAndCharge
 * differs from PlugAndCharge only in case.
 */
namespace Zenvibex.Charging.Common.BE
{
    public enum UserIdentificationType
    {
        RfidCard = 1,
        Remote,
        PinCode,
        CarId,
        PlugAndCharge,
        CreditCard,
        IdToken,
        Local_Central,
        Local_IdTag,

        // Other names for the members above.
        IdTag = RfidCard,
        Rfid = RfidCard,
        Bank_CreditCard = CreditCard,
        plugAndCharge = PlugAndCharge
    }
}
