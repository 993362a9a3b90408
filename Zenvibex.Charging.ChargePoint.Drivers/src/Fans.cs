/*
 * Gives the Fan driver a fixed "N/A" version string instead of querying the device.
 */
namespace Zenvibex.Charging.ChargePoint.Drivers;

internal partial class Fan : IFan, IDriver
{
  public string GetDriverVersion()
  { return "N/A"; }
}
