/*
 * Requests the cluster status; the response lists ConnectorStatus entries for its connectors.
 */
using System.Collections.Generic;

namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public class GetClusterStatusRequest : RequestBase
    {
    }

    public class GetClusterStatusResponse : ResponseBase
    {
        public IList<ConnectorStatus> Connectors;
    }
}
