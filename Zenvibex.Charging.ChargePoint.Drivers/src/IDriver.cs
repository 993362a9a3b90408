/*
 * Base for drivers, each reporting its driver version as a string.
 */
namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public interface IDriver
    {
        string GetDriverVersion();
    }
}
