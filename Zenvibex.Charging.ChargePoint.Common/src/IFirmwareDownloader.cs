using System.IO;

namespace Zenvibex.Charging.ChargePoint.Common
{
	/// <summary>
	/// Gets files like firmware for upgrade presented on some URI path.
	/// </summary>
	public interface IFirmwareDownloader
	{
        /// <summary>
        /// upload firmware
        /// </summary>
		DownloadFirmwareResult UploadFirmware (Stream istream);

		/// <summary>
		/// Same result type as UploadFirmware; the source is given as URI text.
		/// </summary>
		DownloadFirmwareResult DownloadFirmware (string uriString);
	}
}
