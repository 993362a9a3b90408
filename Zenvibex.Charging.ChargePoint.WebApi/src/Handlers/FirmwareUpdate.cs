using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.ChargePoint.FirmwareUpdate;
using Zenvibex.Charging.ChargePoint.WebApi.BE;

namespace Zenvibex.Charging.ChargePoint.WebApi.Handlers
{
    /// <summary>
    /// Firmware status, and an update from an uploaded image or from a URL; a successful update
    /// restarts the station once no session is active.
    /// </summary>
    internal class FirmwareUpdate : RequestHandler
    {
        public HttpResponse GetStatus(HttpRequest request, Query query)
        {
            return BuildGetResponse(new FirmwareUpdateStatusResponse { status = FirmwareStatusUpdaterFactory.Create().GetCurrentStatus() });
        }

        /// <summary>
        /// The image is given as "url".
        /// </summary>
        public HttpResponse PostRemote(HttpRequest request, Query query)
        {
            var url = query["url"];
            if (!url.HasValue || url.Value == null)
            {
                return BuildErrorResponse(1501, "Missing url");
            }
            return ToResponse(FirmwareDownloaderFactory.Create().DownloadFirmware(url.Value));
        }

        /// <summary>
        /// The image is the request body.
        /// </summary>
        public HttpResponse PostUpload(HttpRequest request, Query query)
        {
            return ToResponse(FirmwareDownloaderFactory.Create().UploadFirmware(request.ContentStream));
        }

        private HttpResponse ToResponse(DownloadFirmwareResult result)
        {
            if (result != DownloadFirmwareResult.Success)
            {
                return BuildErrorResponse(1502, "Firmware update failed: {0}", result);
            }
            FirmwareDownloader.DelayedRestart();
            return BuildSuccessResponse(0);
        }
    }
}
