/*
 * Turns a charge point status into its text, which is the enum member name.
 */
namespace Zenvibex.Charging.Common.BE
{
    public static class ChargePointStatusExtension
    {
        public static string ToOcpp16Status(this ChargePointStatus status)
        {
            return status.ToString(); 
        }
    }
}
