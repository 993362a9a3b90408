/*
 * Holds four double values, N1Phase, N3Phase, C1Phase and C3Phase; as a struct it is copied by
 * value.
 */
using Zenvibex.Charging.Common.BE;
using System;

namespace Zenvibex.Charging.Common.PowerManagement.BE
{
    public struct Load
    {
        public Double N1Phase;
        public Double N3Phase;
        public Double C1Phase;
        public Double C3Phase;
    }
}
