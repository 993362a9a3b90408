/*
 * Contract for validating a value, returning whether it passes the check.
 */
namespace Zenvibex.Charging.Common.Settings
{
    public interface ICheckedValueAttribute
    {
        bool Check(object value);
    }
}
