/*
 * Serves user records over HTTP through static repositories that each type creates once from its
 * factory. Get returns one user or every user, each with whether a vehicle exists and how many
 * Local identifications it has. Post merges request fields into a stored or blank user through the
 * evUser shape, checks that the name is unique, then updates or inserts it. Delete removes a user
 * and then its vehicle.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;

using Zenvibex.Charging.ChargePoint.WebApi.BE;

using System.Linq;


namespace Zenvibex.Charging.ChargePoint.WebApi.Handlers
{
	class EVUser : RequestHandler
	{
		private static readonly IUserRepository _userRepository = UserRepositoryFactory.Create();
		private static readonly IUserVehicleRepository _userVehicleRepository = UserVehicleRepositoryFactory.Create();
        private static readonly IUserIdentificationRepository _userIdentificationRepository = UserIdentificationRepositoryFactory.Create();

        public HttpResponse Get(HttpRequest request, Query query)
		{
			// With an id, a user that is not found yields an empty Get response rather than an
			// error.
			if (query.IdAsLong.HasValue)
			{
				User data = _userRepository.GetUser(query.IdAsLong.Value);
				if (data == null)
				{
					return BuildGetResponse();
				}

				UserVehicle vehicle = _userVehicleRepository.GetUserVehicle(query.IdAsLong.Value);
				bool vehicleSpecified = vehicle != null;

                // Only identifications from the Local source are counted; the other filters are
                // left at their defaults.
                var localIdentifications = _userIdentificationRepository.ListUserIdentifications(query.IdAsLong.Value, default, UserIdentificationSource.Local, default, default, default);
                int numberOfIdentifications = localIdentifications.Count;

                var res = evUser.FromModel(data);
				res.vehicleSpecified = vehicleSpecified;
                res.numberOfIdentifications = numberOfIdentifications;

                return BuildGetResponse(res);
			}

			// Without an id, each user from ListUsers(true) is mapped the same way, at the cost of
			// one vehicle lookup and one identification query per user.
			return BuildGetResponse(_userRepository
				.ListUsers(true)
				.Select(o =>
				{
					UserVehicle vehicle = _userVehicleRepository.GetUserVehicle(o.UserId);
					bool vehicleSpecified = vehicle != null;

                    var localIdentifications = _userIdentificationRepository.ListUserIdentifications(o.UserId, default, UserIdentificationSource.Local, default, default, default);
                    int numberOfIdentifications = localIdentifications.Count;

                    var res = evUser.FromModel(o);
					res.vehicleSpecified = vehicleSpecified;
                    res.numberOfIdentifications = numberOfIdentifications;

                    return res;
                })
				.ToArray());
		}

		public HttpResponse Post(HttpRequest request, Query query)
		{
			User data = null;

			// If specified userId, fetch from database and use that as template for updating non-null values from the request
			Option<long> userId = query.AsLong("userId");

			if (userId.HasValue)
			{
				data = _userRepository.GetUser(userId.Value);
			}

			// Otherwise, start with a blank object                    
			if (data == null)
				data = new User();

			// Override non-null fields if present in request
			data = query.FillObject(evUser.FromModel(data)).ToModel();

			var usersWithSameName = _userRepository.ListUsers(true)
				.Where(o => o.FirstName == data.FirstName && o.LastName == data.LastName && !o.Deleted)
				.ToList();

			// A new user (UserId 0) is rejected if any non-deleted user has the same first and
			// last name; an existing user is rejected only if a different user has it. For
			// example, saving user 7 under a name that only user 7 holds passes, while creating a
			// second user with that name returns 1103.
			if ((data.UserId == 0 && usersWithSameName.Count > 0) || (data.UserId != 0 && usersWithSameName.Where(u => u.UserId != data.UserId).ToList().Count > 0))
			{
				return BuildErrorResponse(1103, $"User { data.FirstName } { data.LastName } already exists!");
			}

			// Save data
			if (!_userRepository.UpdateUser(data))
			{
				// POST new user
				_userRepository.SaveUser(data);
			}

			return BuildSuccessResponse(1, "evUser", evUser.FromModel(data));
		}

		public HttpResponse Delete(HttpRequest request, Query query)
		{
			if (!query.IdAsLong.HasValue)
			{
				return BuildErrorResponse(1101, "Missing ID");
			}

			if (!_userRepository.DeleteUser(query.IdAsLong.Value))
			{
				return BuildErrorResponse(1102, "Nonexistent ID");
			}

			// The vehicle is removed by the same id, and only after the user delete has succeeded.
			_userVehicleRepository.DeleteUserVehicle(query.IdAsLong.Value);

			return BuildSuccessResponse(1);
		}
	}
}
