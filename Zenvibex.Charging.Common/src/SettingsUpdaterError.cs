/*
 * Error details from the settings updater; Type decides which other fields are filled.
 */
namespace Zenvibex.Charging.Common
{
  public class SettingsUpdaterError
  {
    public string Type;
    public string Min;
    public string Max;
    public string AlsoAllowed;
    public string EnumsAllowed;
    public string Text;
  }
}
