using System;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.ChargePoint.DAL;

namespace Zenvibex.Charging.ChargePoint.WebApi.Handlers
{
    /// <summary>
    /// Log download and the temporary (one day) raise of the log level.
    /// </summary>
    internal class Log : RequestHandler
    {
        /// <summary>
        /// The logs as a zip, limited to "startTime".."endTime" where given.
        /// </summary>
        public HttpResponse Get(HttpRequest request, Query query)
        {
            var startTime = query.AsDateTime("startTime");
            var endTime = query.AsDateTime("endTime");
            return new HttpResponse
            {
                Status = HttpStatus.Ok,
                Mime = "application/zip",
                FileName = "logs.zip",
                Writer = new LogResponseWriter(startTime.HasValue ? startTime.Value : (DateTime?)null, endTime.HasValue ? endTime.Value : (DateTime?)null)
            };
        }

        public HttpResponse PostIncreaseOperationsLogs(HttpRequest request, Query query)
        {
            PersistentChargePointStateManager.IncreaseLogs();
            return BuildSuccessResponse(0);
        }
    }
}
