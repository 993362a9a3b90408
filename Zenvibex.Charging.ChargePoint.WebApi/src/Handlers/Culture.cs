using System.IO;
using System.Linq;
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.ChargePoint.WebApi.BE;
using Zenvibex.Charging.Common;

namespace Zenvibex.Charging.ChargePoint.WebApi.Handlers
{
    /// <summary>
    /// The GUI's cultures: shipped ones plus those saved through this API, which hide a shipped
    /// one of the same id until deleted.
    /// </summary>
    internal class Culture : RequestHandler
    {
        /// <summary>
        /// culture lists id and title of each; culture/id gives that culture's separators and
        /// messages.
        /// </summary>
        public HttpResponse List(HttpRequest request, Query query)
        {
            Directory.CreateDirectory(Const.CulturesStateDir);
            var cultures = CultureProvider.List();
            if (IdOf(query) == null)
            {
                return BuildGetResponse(cultures.Select(c => new culture { id = c.Id, title = c.Messages.LangName }).ToArray());
            }

            var found = cultures.FirstOrDefault(c => c.Id == IdOf(query));
            return found == null ? BuildGetResponse() : BuildGetResponse(CultureDescription.FromCulture(found));
        }

        /// <summary>
        /// culture/id with the culture's description as JSON body.
        /// </summary>
        public HttpResponse Post(HttpRequest request, Query query)
        {
            if (IdOf(query) == null)
            {
                return BuildErrorResponse(1201, "Missing ID");
            }

            var description = JsonHelper.Deserialize<CultureDescription>(request.ReadContentAsString());
            Directory.CreateDirectory(Const.CulturesStateDir);
            CultureProvider.Save(description.ToCulture(IdOf(query)));
            return BuildSuccessResponse(0);
        }

        public HttpResponse Delete(HttpRequest request, Query query)
        {
            if (IdOf(query) == null)
            {
                return BuildErrorResponse(1201, "Missing ID");
            }

            CultureProvider.Delete(IdOf(query));
            return BuildSuccessResponse(0);
        }
    }
}
