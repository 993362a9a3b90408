/*
 * Injects events through HTTP. The first property of the JSON body names an event type, and its
 * value is deserialized into that type, enqueued on the internal event queue and echoed back with
 * status OK. The name FakeSetChargingProfile instead passes charging profile parameters straight
 * to the charge point service core.
 */
using System.Linq;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.PowerManagement;
using Zenvibex.Charging.Common.PowerManagement.BE;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE;

using Newtonsoft.Json.Linq;

namespace Zenvibex.Charging.ChargePoint.WebApi.Handlers
{
	class FakeEvent : RequestHandler
	{
		private readonly IPowerManagementService _pms;
		private readonly IChargePointServiceCore _chargePointServiceCore;

		public FakeEvent(IPowerManagementService pms, IChargePointServiceCore chargePointServiceCore)
		{
			_pms = pms;
			_chargePointServiceCore = chargePointServiceCore;
		}

		public HttpResponse Post(HttpRequest request, Query query)
		{
			// Get event name
			JProperty jProp = request.ReadContentAsJObject().Properties().First();
			InternalEvent ev = null;
			switch (jProp.Name)
			{
				case "InternalEvent":
					ev = JsonHelper.Deserialize<InternalEvent>(jProp.Value.ToString());
					break;
				case "ConnectorInternalEvent":
					ev = JsonHelper.Deserialize<ConnectorInternalEvent>(jProp.Value.ToString());
					break;
				case "ChargePointStoppingInternalEvent":
					ev = JsonHelper.Deserialize<ChargePointStoppingInternalEvent>(jProp.Value.ToString());
					break;
				case "RfidInternalEvent":
					// The request name RfidInternalEvent maps to the RfidCardSwipedInternalEvent
					// type.
					ev = JsonHelper.Deserialize<RfidCardSwipedInternalEvent>(jProp.Value.ToString());
					break;
				case "ConnectorMaxOutputInternalEvent":
					ev = JsonHelper.Deserialize<ConnectorMaxOutputInternalEvent>(jProp.Value.ToString());
					break;
				case "MeasureMaxCurrentInternalEvent":
					ev = JsonHelper.Deserialize<MeasureMaxCurrentInternalEvent>(jProp.Value.ToString());
					break;
				case "FakeSetChargingProfile":
					// custom event that is not propagated outside
					SetChargingProfileParams parameters = JsonHelper.Deserialize<SetChargingProfileParams>(jProp.Value.ToString());
					// This path leaves ev null, so after the profile is set the request still ends
					// in the InternalServerError response below.
					_chargePointServiceCore.SetChargingProfile(parameters);
					break;
			}
			// An unrecognized property name also leaves ev null.
			if (ev == null)
				return BuildResponse(Common.Http.HttpStatus.InternalServerError);
			
			InternalEventQueueAccessProvider.Get().Enqueue(ev);
			return BuildResponse(Common.Http.HttpStatus.OK, ev);
		}
	}
}
