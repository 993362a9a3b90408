/*
 * Numeric types a counter input value can be read as.
 */
namespace Zenvibex.Charging.Common.PowerManagement.Settings
{
    public enum CounterInputDataType
    {
        Int16,
        Int32,
        Int64,
        Float,
        Double
    }
}
