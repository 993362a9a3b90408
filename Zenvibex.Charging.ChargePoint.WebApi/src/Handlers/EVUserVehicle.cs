using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;



namespace Zenvibex.Charging.ChargePoint.WebApi.Handlers
{
	/// <summary>
	/// Vehicles are read and written by user id.
	/// </summary>
	class EVUserVehicle : RequestHandler
	{
		private static readonly IUserVehicleRepository _userVehicleRepository = UserVehicleRepositoryFactory.Create();

		public HttpResponse Get(HttpRequest request, Query query)
		{
			if (!query.IdAsLong.HasValue)
			{
				// There is no listing, so a request without an id gets an empty response.
				return BuildGetResponse();
			}

			var data = _userVehicleRepository.GetUserVehicle(query.IdAsLong.Value);
			if (data == null)
			{
				return BuildGetResponse();
			}

			return BuildGetResponse(data);
		}

		public HttpResponse Post(HttpRequest request, Query query)
		{
			UserVehicle data = null;

			// If specified userId, fetch from database and use that as template for updating non-null values from the request
			Option<long> userId = query.AsLong("userId");

			if (userId.HasValue)
			{
				// If no vehicle exists for this user, a blank one is filled from the request and
				// saved as new.
				data = _userVehicleRepository.GetUserVehicle(userId.Value);
			}


			// Otherwise, start with a blank object                    
			if (data == null)
				data = new UserVehicle();

			// Override non-null fields if present in request
			data = query.FillObject(data);

			// Save data
			if (!_userVehicleRepository.UpdateUserVehicle(data))
			{
				// POST new vehicle
				_userVehicleRepository.SaveUserVehicle(data);
			}

			return BuildSuccessResponse(1, "evUserVehicle", data);
		}
	}
}
