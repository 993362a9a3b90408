using Zenvibex.Charging.Common;

namespace Zenvibex.Charging.ChargePoint.Settings
{
	/// <summary>
	/// Binds the shared settings-update behaviour of SettingsUpdater to the charge point settings,
	/// answering in the result names the OCPP configuration uses.
	/// </summary>
	public class ChargePointSettingsUpdater : SettingsUpdater
	{
		/// <summary>
		/// The event queue (the event thread's IInternalEventQueueAccess) is taken for the
		/// callers' sake; no event in the drop carries a settings change, so it is not used.
		/// </summary>
		public ChargePointSettingsUpdater(ChargePointSettings settings, object internalEventQueue) : base(settings)
		{
		}

		/// <summary>
		/// A value equal to the current one is accepted like a changed one.
		/// </summary>
		public new SettingsUpdaterResult Update(string key, string rawValue)
		{
			var result = base.Update(key, rawValue);
			return result == SettingsUpdaterResult.NoChange ? SettingsUpdaterResult.Accepted : result;
		}
	}
}
