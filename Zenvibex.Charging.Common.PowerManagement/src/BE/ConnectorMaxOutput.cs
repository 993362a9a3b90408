/*
 * Carries one connector id paired with an integer maximum output value.
 */
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.Common.PowerManagement.BE
{
    public class ConnectorMaxOutput
    {
        public int ConnectorId;
        public int MaxOutput;
    }
}
