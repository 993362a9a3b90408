namespace Zenvibex.Charging.ChargePoint.Settings
{
	/// <summary>
	/// One way of identifying at the charger; the GUI shows the installed and enabled ones by
	/// DisplayOrder.
	/// </summary>
	public class IdentificationTypeSettings
	{
		public IdentificationType Type { get; set; }

		public int DisplayOrder { get; set; }

		public bool IsInstalled { get; set; }

		public bool IsEnabled { get; set; }
	}
}
