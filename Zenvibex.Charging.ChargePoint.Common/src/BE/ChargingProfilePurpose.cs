/*
 * Profile purposes; ChargeBoxMaximumProfile shares ChargePointMaxProfile's value.
 */
namespace Zenvibex.Charging.ChargePoint.Common.BE
{
    public enum ChargingProfilePurpose
    {
        ChargePointMaxProfile, TxDefaultProfile, TxProfile,
        ChargeBoxMaximumProfile = ChargePointMaxProfile
    }
}
