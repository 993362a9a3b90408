/*
 * Exposes fixed energy tariffs over HTTP by sending each operation as a synchronous call to the
 * power management cluster master through the injected service. List fetches tariffs, and Post
 * merges request fields into a tariff, then creates or updates it depending on its id. Delete
 * removes a tariff by id. Each handler wraps its work so that an IOException from the master
 * becomes error 2101.
 */
using System.Linq;

using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.PowerManagement;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.ChargePoint.WebApi.BE;

namespace Zenvibex.Charging.ChargePoint.WebApi.Handlers
{
	class EnergyPrice : RequestHandler
	{
		private readonly IPowerManagementService _pms;

		public EnergyPrice(IPowerManagementService pms)
		{
			_pms = pms;
		}

		public HttpResponse List(HttpRequest request, Query query)
		{
			try
			{
				// The request is sent with no FixedEnergyTariffId set, and each returned tariff is
				// converted to the energyPrice shape.
				var all = _pms.CallMasterSync<GetFixedEnergyTariffResponse>(new GetFixedEnergyTariffRequest());
				return BuildGetResponse(all.Tariffs.Select(energyPrice.FromModel).ToArray());
			}
			catch (System.IO.IOException)
			{
				return BuildErrorResponse(2101, "Error communicating with power management cluster master. Please check that cluster master is online.");
			}
		}

		public HttpResponse Post(HttpRequest request, Query query)
		{
			try
			{
				Zenvibex.Charging.Common.PowerManagement.BE.FixedEnergyTariff tariff = null;

				// If specified energyPriceId, fetch from database and use that as template for updating non-null values from the request
				Option<long> tariffId = query.AsLong("energyPriceId");
				if (tariffId.HasValue)
				{
					var existing = _pms.CallMasterSync<GetFixedEnergyTariffResponse>(new GetFixedEnergyTariffRequest
					{
						FixedEnergyTariffId = tariffId.Value
					});
					// The stored tariff is used as a template only when exactly one is returned;
					// otherwise a blank tariff is filled from the request.
					if (existing.Tariffs.Count == 1)
					{
						tariff = existing.Tariffs[0];
					}
				}

				// Otherwise, start with a blank object                    
				if (tariff == null)
					tariff = new Zenvibex.Charging.Common.PowerManagement.BE.FixedEnergyTariff();

				// Override non-null fields if present in request
				tariff = query.FillObject(energyPrice.FromModel(tariff)).ToModel();

				// Save data
				if (tariff.FixedEnergyTariffId == 0)
				{
					// POST new tariff
					var res = _pms.CallMasterSync<SaveFixedEnergyTariffResponse>(new SaveFixedEnergyTariffRequest
					{
						Tariff = tariff
					});
					// The master signals a rejected insert by returning a tariff whose id is still
					// 0, which is mapped to 2104.
					if (res.Tariff.FixedEnergyTariffId == 0)
						return BuildErrorResponse(2104, "Cannot insert tariff (overlapping periods?)");
					return BuildSuccessResponse(0, "energyPrice", energyPrice.FromModel(res.Tariff));
				}
				else
				{
					// PUT (i.e. update existing tariff)
					var res = _pms.CallMasterSync<UpdateFixedEnergyTariffResponse>(new UpdateFixedEnergyTariffRequest { Tariff = tariff });
					// On success the response carries the tariff as merged here, not one read back
					// from the master.
					if (res.Success)
						return BuildSuccessResponse(0, "energyPrice", energyPrice.FromModel(tariff));
					return BuildErrorResponse(2105, "Cannot update tariff (wrong ID or overlapping periods?)");
				}
			}
			catch (System.IO.IOException)
			{
				return BuildErrorResponse(2101, "Error communicating with power management cluster master. Please check that cluster master is online.");
			}
		}

		public HttpResponse Delete(HttpRequest request, Query query)
		{
			try
			{
				// The id check sits inside the try but makes no call, so a missing id returns 2102
				// without contacting the master.
				if (!query.IdAsLong.HasValue)
				{
					return BuildErrorResponse(2102, "Missing ID");
				}

				var res = _pms.CallMasterSync<DeleteFixedEnergyTariffResponse>(new DeleteFixedEnergyTariffRequest
				{
					FixedEnergyTariffId = query.IdAsLong.Value
				});
				// A Success of false is reported as a nonexistent id (2103).
				if (res.Success)
					return BuildSuccessResponse(0);

				return BuildErrorResponse(2103, "Nonexistent ID");
			}

			catch (System.IO.IOException)
			{
				return BuildErrorResponse(2101, "Error communicating with power management cluster master. Please check that cluster master is online.");
			}
		}
	}
}
