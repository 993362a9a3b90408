/*
 * Static builders that every handler uses to turn results into HTTP responses. Success and error
 * builders wrap their data in a JSON object with errorCode and errorMessage; the error builders
 * answer with 400 BadRequest and the success builders with 200 OK. Values nested inside that
 * object are converted by a serializer that carries the JsonHelper converters, while whole-object
 * bodies go through JsonHelper.Serialize. Every body is UTF-8 and is labelled as JSON.
 */
using System.Text;
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zenvibex.Charging.ChargePoint.WebApi
{
    public class RequestHandler
    {
        static readonly JsonSerializerSettings _serializerSettings = new JsonSerializerSettings()
        {
            Converters = JsonHelper.Converters
        };
        /// <summary>
        /// A single shared serializer is used so that values placed into a JObject through
        /// JToken.FromObject get the JsonHelper converters.
        /// </summary>
        static readonly JsonSerializer _serializer = JsonSerializer.Create(_serializerSettings);
        /// <summary>
        /// The id after "action/", without the arguments that Query.IdAsString keeps.
        /// </summary>
        protected static string IdOf(Query query) => query.IdAsString?.Split('?')[0];

        /// <summary>
        /// Returns 200 with no body and no mime type; PermissiveLoginHandler answers logins with
        /// this.
        /// </summary>
        public static HttpResponse BuildGetResponse()
        {
            return new HttpResponse
            {
                Status = HttpStatus.Ok
            };
        }
        public static HttpResponse BuildGetResponse(object o)
        {
            return new HttpResponse
            {
                Status = HttpStatus.Ok,
                Mime = "application/json; charset=utf-8",
                Content = Encoding.UTF8.GetBytes(JsonHelper.Serialize(o))
            };
        }
        /// <summary>
        /// Produces a body such as {"errorCode":0,"errorMessage":""}.
        /// </summary>
        public static HttpResponse BuildSuccessResponse(int code)
        {
            var o = new JObject(
                new JProperty("errorCode", code),
                new JProperty("errorMessage", ""));
            return BuildJObjectResponse(HttpStatus.Ok, o);
        }
        /// <summary>
        /// The name becomes a sibling key of errorCode, so Commercial.Post returns
        /// {"errorCode":0,"errorMessage":"","commercial":{...}}. JObject rejects duplicate property
        /// names, so name must not be errorCode or errorMessage.
        /// </summary>
        public static HttpResponse BuildSuccessResponse(int code, string name, object o)
        {
            var jo = new JObject(
                new JProperty("errorCode", code),
                new JProperty("errorMessage", ""),
                new JProperty(name, JToken.FromObject(o, _serializer)));
            return BuildJObjectResponse(HttpStatus.Ok, jo);
        }
        /// <summary>
        /// The same rule applies to name1 and name2: they must differ from each other and from the
        /// two error keys.
        /// </summary>
        public static HttpResponse BuildSuccessResponse(int code, string name1, object o1, string name2, object o2)
        {
            var jo = new JObject(
                new JProperty("errorCode", code),
                new JProperty("errorMessage", ""),
                new JProperty(name1, JToken.FromObject(o1, _serializer)),
                new JProperty(name2, JToken.FromObject(o2, _serializer)));
            return BuildJObjectResponse(HttpStatus.Ok, jo);
        }
        /// <summary>
        /// message is a composite format string, so ("Bad {0}", "id") gives "Bad id". Literal
        /// braces must be escaped even when no args are passed, and a placeholder with no matching
        /// argument makes string.Format throw.
        /// </summary>
        public static HttpResponse BuildErrorResponse(int code, string message, params object[] args)
        {
            var o = new JObject(
                new JProperty("errorCode", code),
                new JProperty("errorMessage", string.Format(message, args)));
            return BuildJObjectResponse(HttpStatus.BadRequest, o);
        }
        /// <summary>
        /// Here the message is used as it is, with no formatting, and errorData is added as a third
        /// property.
        /// </summary>
        public static HttpResponse BuildErrorResponse(int code, string message, SettingsUpdaterError errorData)
        {
            var o = new JObject(
                new JProperty("errorCode", code),
                new JProperty("errorMessage", message),
                new JProperty("errorData", JToken.FromObject(errorData, _serializer)));
            return BuildJObjectResponse(HttpStatus.BadRequest, o);
        }
        /// <summary>
        /// Sets the JSON mime type but leaves Content unset.
        /// </summary>
        public static HttpResponse BuildResponse(HttpStatus status)
        {
            return new HttpResponse
            {
                Status = status,
                Mime = "application/json; charset=utf-8"
            };
        }
        public static HttpResponse BuildResponse(HttpStatus status, object o)
        {
            return new HttpResponse
            {
                Status = status,
                Mime = "application/json; charset=utf-8",
                Content = Encoding.UTF8.GetBytes(JsonHelper.Serialize(o))
            };
        }
        /// <summary>
        /// Uses JObject.ToString(), so the body is written with indented formatting.
        /// </summary>
        public static HttpResponse BuildJObjectResponse(HttpStatus status, JObject jobject)
        {
            return new HttpResponse
            {
                Status = status,
                Mime = "application/json; charset=utf-8",
                Content = Encoding.UTF8.GetBytes(jobject.ToString())
            };
        }
    }
}
