/*
 * Asks to remove a cluster slave identified by its serial number; the response is empty.
 */
using System;

namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public class RemoveClusterSlaveRequest : RequestBase
    {
        public String SerialNumber;
    }

    public class RemoveClusterSlaveResponse : ResponseBase
    {
    }
}
