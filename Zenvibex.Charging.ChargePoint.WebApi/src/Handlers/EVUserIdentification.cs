/*
 * Serves user identifications over HTTP, limited to the Local source. Get returns one
 * identification by id or a filtered list. Post creates or updates one, and Delete removes one.
 * Post and Delete first look up the existing record and refuse it with 1303 when its source is not
 * Local, so identifications from other sources can be listed but not changed here.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;

using System.Linq;

namespace Zenvibex.Charging.ChargePoint.WebApi.Handlers
{
	class EVUserIdentification : RequestHandler
	{
		private static readonly IUserIdentificationRepository _userIdentificationRepository = UserIdentificationRepositoryFactory.Create();

		public HttpResponse Get(HttpRequest request, Query query)
		{
			UserIdentification data;

			// With an id, a record that is not found yields an empty Get response.
			if (query.IdAsLong.HasValue)
			{
				data = _userIdentificationRepository.GetUserIdentification(query.IdAsLong.Value);
				if (data == null)
				{
					return BuildGetResponse();
				}

				return BuildGetResponse(data);
			}

			// Parameters optional for partial search
			Option<long> userId = query.AsLong("userId");
			// Each filter is an Option, and an absent one is passed on without a value, so only
			// the given criteria narrow the list.
			Option<UserIdentificationType> userIdType = query.As<UserIdentificationType>("userIdentificationType");
			// source is always Local
			Option<UserIdentificationStatus> status = query.As<UserIdentificationStatus>("userIdentificationStatus");
			Option<string> identificationCode = query["identificationCode"];
			Option<string> number = query["number"];

			return BuildGetResponse(_userIdentificationRepository
				.ListUserIdentifications(userId, userIdType, UserIdentificationSource.Local, status, identificationCode, number).ToArray());
		}

		public HttpResponse Post(HttpRequest request, Query query)
		{
			UserIdentification data = null;

			// if specified userIdentification id, fetch from database and use that as template for updating non-null values from the request
			Option<long> userIdentificationId = query.AsLong("userIdentificationId");

			if (userIdentificationId.HasValue)
			{
				data = _userIdentificationRepository.GetUserIdentification(userIdentificationId.Value);
				// An id that matches nothing does not fail here; the code falls through to a blank
				// object.
				if (data != null && data.UserIdentificationSource != UserIdentificationSource.Local) // only Local can be edited
				{
					return BuildErrorResponse(1303, "Only charger local list can be edited");
				}
			}

			// Otherwise, start with a blank object                    
			if (data == null)
				data = new UserIdentification();

			// Override non-null fields if present in request
			data = query.FillObject(data);
			// This is set after FillObject so that request fields cannot change the source.
			data.UserIdentificationSource = UserIdentificationSource.Local;

			// When the update does not apply, an insert is tried, and an insert result of 0 is
			// reported as a code conflict (1304).
			if (!_userIdentificationRepository.UpdateLocalUserIdentification(data))
			{
				// POST new identification
				if(_userIdentificationRepository.SaveLocalUserIdentification(data) == 0)
					return BuildErrorResponse(1304, "Identification code conflict");
			}

			return BuildSuccessResponse(1, "evUserIdentification", data);
		}

		public HttpResponse Delete(HttpRequest request, Query query)
		{
			if (!query.IdAsLong.HasValue)
			{
				return BuildErrorResponse(1301, "Missing ID");
			}

			// cant delete identifications from external lists
			UserIdentification data;
			data = _userIdentificationRepository.GetUserIdentification(query.IdAsLong.Value);

			// A missing record passes this check, so the result of DeleteUserIdentification
			// decides between 1302 and success.
			if (data != null && data.UserIdentificationSource != UserIdentificationSource.Local) // only Local can be edited
			{
				return BuildErrorResponse(1303, "Only charger local list can be edited");
			}

			if (!_userIdentificationRepository.DeleteUserIdentification(query.IdAsLong.Value))
			{
				return BuildErrorResponse(1302, "Nonexistent ID");
			}

			return BuildSuccessResponse(1);
		}
	}
}
