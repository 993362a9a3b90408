/*
 * Exposes a diagnostics status and its duration, sends the current status on request, and uploads
 * for an optional time range to a location under a file name.
 */
using System;
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;

namespace Zenvibex.Charging.ChargePoint.Services
{
    public interface IDiagnosticsUploadService
    {
        TimeSpan StatusDuration { get; }

        DiagnosticsStatus Status { get; }

        void SendCurrentStatus();

        void Upload(DateTime? fromTime, DateTime? toTime, string location, string fileName);
    }
}
