/*
 * Holds a connector identity together with an integer current limit, as plain public fields.
 */
namespace Zenvibex.Charging.PowerManagement.Logic
{
    using Zenvibex.Charging.Common.BE;

    internal class MeasureCurrentPermission
    {
        public ConnectorIdentity ConnectorIdentity;
        public int MaxCurrent;
    }
}
