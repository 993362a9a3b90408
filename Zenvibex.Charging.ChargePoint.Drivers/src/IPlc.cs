/*
 * Declares pairing and reset calls for the 15118 and LAN sides, each returning success.
 */
namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public interface IPlc : IDriver
    {
        bool PairIec15118();

        bool PairLan();

        bool ResetIec15118();

        bool ResetLan();
    }
}
