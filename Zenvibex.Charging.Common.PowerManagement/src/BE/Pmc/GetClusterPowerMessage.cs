/*
 * Requests cluster power records for the span from From to To; the response holds them as a list.
 */
using System;
using System.Collections.Generic;

namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public class GetClusterPowerRequest : RequestBase
    {
        public DateTime From;
        public DateTime To;
    }

    public class GetClusterPowerResponse : ResponseBase
    {
        public IList<ClusterPower> Powers;
    }
}
