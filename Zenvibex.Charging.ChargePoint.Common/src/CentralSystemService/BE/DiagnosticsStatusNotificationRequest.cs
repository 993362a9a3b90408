/*
 * Request carrying only the current diagnostics upload status.
 */
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
    public class DiagnosticsStatusNotificationRequest
    {
        public DiagnosticsStatus Status;
    }
}
