using System;
using System.Linq;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.Common;

namespace Zenvibex.Charging.ChargePoint.Settings
{
	/// <summary>
	/// Binds the shared settings-update behaviour of SettingsUpdater to the charge point settings,
	/// answering in the result names the OCPP configuration uses.
	/// </summary>
	public class ChargePointSettingsUpdater : SettingsUpdater
	{
		private readonly IInternalEventQueueAccess _internalEventQueue;

		public ChargePointSettingsUpdater(ChargePointSettings settings, IInternalEventQueueAccess internalEventQueue) : base(settings)
		{
			_internalEventQueue = internalEventQueue;
		}

		/// <summary>
		/// A value equal to the current one is accepted like a changed one. A changed setting named
		/// like a ChangedSetting member is posted to the event queue, when there is one, for the
		/// connectors to reload.
		/// </summary>
		public new SettingsUpdaterResult Update(string key, string rawValue)
		{
			var result = base.Update(key, rawValue);
			if (result == SettingsUpdaterResult.Success && Enum.TryParse(TokenisePath(key).Last(), out ChangedSetting changed))
				_internalEventQueue?.Enqueue(new ChargePointSettingsReloadInternalEvent(changed));
			return result == SettingsUpdaterResult.NoChange ? SettingsUpdaterResult.Accepted : result;
		}
	}
}
