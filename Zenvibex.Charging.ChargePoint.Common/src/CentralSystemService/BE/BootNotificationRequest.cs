/*
 * Carries the identifying strings a charge point reports at boot: vendor, model, serial numbers,
 * firmware version and meter details, all as public fields.
 */
namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
	public class BootNotificationRequest
	{
		public string ChargePointVendor;
		public string ChargePointModel;
		public string ChargePointSerialNumber;
		public string ChargeBoxSerialNumber;
		public string FirmwareVersion;
		public string Iccid;
		public string Imsi;
		public string MeterType;
		public string MeterSerialNumber;
	}
}
