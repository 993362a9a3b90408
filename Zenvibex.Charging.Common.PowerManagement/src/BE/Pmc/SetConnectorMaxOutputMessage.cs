/*
 * Sends a batch of per-connector maximum outputs as ConnectorMaxOutput pairs; the response has no
 * fields.
 */
namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public class SetConnectorMaxOutputRequest : RequestBase
    {
        public ConnectorMaxOutput[] ConnectorMaxOutput;
    }

    public class SetConnectorMaxOutputResponse : ResponseBase
    {
    }
}
