/*
 * Answers the GUI workflows' questions about the EVSE in focus by reading a fresh event-thread
 * state snapshot on every property get. EvseId 0 means no EVSE is in focus, and the properties
 * then fall back to charge-point-wide data such as prepare-for-charging or the charge point's
 * fault flags. A missing EVSE or missing charging data is logged and answered with false.
 */
using System.Linq;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Logic.Gui
{
	public class GuiWorkflowFocus : IGuiWorkflowFocus
	{
		private static readonly ILogger _log = LoggerFactory.CreateLogger();

		/// <summary>
		/// Set by GuiController from each internal event's EVSE data before the workflows see the
		/// trigger.
		/// </summary>
		public int EvseId { get; set; }

		public bool IsCharging
		{
			get
			{
				var eventThreadState = EventThreadStateSnapshotProvider.Get();
				
				// While prepare-for-charging runs, nothing counts as charging, whatever EVSE is in
				// focus.
				if (eventThreadState.PrepareForCharging != null && eventThreadState.PrepareForCharging.IsRunning)
				{
					return false;
				}

				if (EvseId == 0)
				{
					return false;
				}
				
				var evseInfo = eventThreadState.GetEvseInfo(EvseId);
				if (evseInfo == null)
				{
					_log.Error("EvseInfo for evseId {0} was null", EvseId);
				}
				else if(evseInfo.ChargingData != null)
				{
					return evseInfo.ChargingData.IsActive;
				}

				_log.Error("IsCableInCar could not be determined. Returning default (false)");
				return false;
			}
		}

		public bool IsCablePluggedInCar
		{
			get
			{
				var eventThreadState = EventThreadStateSnapshotProvider.Get();
				// A null prepare-for-charging is logged and then falls through to the per-EVSE
				// check, while a running one answers from its own cable state without looking at
				// the EVSE.
				if (eventThreadState.PrepareForCharging == null)
				{
					_log.Error("PrepareForCharging was null");
				}
				else if (eventThreadState.PrepareForCharging.IsRunning)
				{
					return eventThreadState.PrepareForCharging.IsCableInCar;
				}

				if (EvseId == 0)
				{
					return false;
				}

				var evseInfo = eventThreadState.GetEvseInfo(EvseId);
				if( evseInfo == null)
				{
					_log.Error("EvseInfo for evseId {0} was null", EvseId);
				}
				else if(evseInfo.ChargingData != null)
				{
					return evseInfo.ChargingData.IsCableInCar;
				}

				_log.Error("IsCableInCar could not be determined. Returning default (false)");
				return false;
			}
		}

		public bool IsInFault
		{
			get
			{
				var eventThreadState = EventThreadStateSnapshotProvider.Get();

				if (EvseId == 0)
				{
					// With no EVSE in focus, any nonzero charge point fault flag counts as a
					// fault.
					if (eventThreadState.ChargePoint.FaultFlags != 0)
					{
						return true;
					}

					return false;
				}

				var evseInfo = eventThreadState.GetEvseInfo(EvseId);
				
				if (evseInfo == null)
				{
					_log.Error("EvseInfo for evseId {0} was null", EvseId);
					return false;
				}

				// For a single EVSE only its connector fault counts; the charge point's fault
				// flags are not consulted.
				if (evseInfo.ConnectorFault == ConnectorFault.ConnectorFault)
				{
					return true;
				}

				return false;
			}
		}

		public bool IsDepartureSelected
		{
			get
			{
				var eventThreadState = EventThreadStateSnapshotProvider.Get();
				if (EvseId == 0)
				{
					var prepareForChargingInfo = eventThreadState.PrepareForCharging;
					
					// With no EVSE in focus, the departure time chosen during prepare-for-charging
					// is checked; a null prepare-for-charging gives false.
					return prepareForChargingInfo?.SelectedDepartureTime != null;
				}

				var evseInfo = eventThreadState.GetEvseInfo(EvseId);
				if (evseInfo == null)
				{
					_log.Error("EvseInfo for evseId {0} is null", EvseId);
					return false;
				}

				if (evseInfo.ChargingData == null)
				{
					_log.Error("chargingDate for evseId {0} is null", EvseId);
					return false;
				}
				
				return evseInfo.ChargingData.SelectedDepartureTime != null;
			}
		}

		/// <summary>
		/// All of the EVSEs must be Unavailable; with no EVSEs in the snapshot All returns true.
		/// </summary>
		public bool IsReserved => EventThreadStateSnapshotProvider.Get().Evses
			.All(e => e.State == EvseState.Unavailable);
	}
}
