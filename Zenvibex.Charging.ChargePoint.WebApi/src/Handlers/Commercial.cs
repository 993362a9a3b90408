/*
 * Lists, creates or updates, and deletes commercial records through one repository that is created
 * once for each handler instance. Post loads an existing record by the optional "commercialId"
 * query value or starts a new one, copies the query fields onto it, and tries an update before a
 * save. Delete needs an id and returns separate error codes for a missing id and an id the
 * repository does not delete.
 */
using System.Linq;
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;

namespace Zenvibex.Charging.ChargePoint.WebApi.Handlers
{
    class Commercial : RequestHandler
    {
        readonly ICommercialRepository _commercialRepository = CommercialRepositoryFactory.Create();

        public HttpResponse Get(HttpRequest request, Query query)
        {
            return BuildGetResponse(_commercialRepository.ListCommercials().ToArray());
        }

        public HttpResponse Post(HttpRequest request, Query query)
        {
            var commercial = (Common.BE.CommercialData)null;
            var commercialId = query.AsLong("commercialId");
            if (commercialId.HasValue)
            {
                commercial = _commercialRepository.GetCommercial(commercialId.Value);
            }
            // This covers both an absent commercialId and an id that the repository does not find;
            // in either case the query fills a fresh record.
            if (commercial == null)
            {
                commercial = new();
            }
            commercial = query.FillObject(commercial);
            // When UpdateCommercial reports false, the record counts as not yet stored and is
            // saved as a new one.
            if (!_commercialRepository.UpdateCommercial(commercial))
            {
                _commercialRepository.SaveCommercial(commercial);
            }
            return BuildSuccessResponse(0, "commercial", commercial);
        }

        public HttpResponse Delete(HttpRequest request, Query query)
        {
            if (!query.IdAsLong.HasValue)
            {
                return BuildErrorResponse(1701, "Missing ID");
            }

            if (!_commercialRepository.DeleteCommercial(query.IdAsLong.Value))
            {
                return BuildErrorResponse(1702, "Nonexistent ID");
            }

            return BuildSuccessResponse(0);
        }
    }
}
