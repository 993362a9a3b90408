using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Zenvibex.Charging.ChargePoint.Common.Http
{
    /// <summary>
    /// The parts of a received HTTP request the handlers read.
    /// </summary>
    public class HttpRequest
    {
        /// <summary>
        /// The path with the query string, as sent.
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// The media type of the body without parameters such as charset.
        /// </summary>
        public string Mime { get; private set; }

        public HttpMethod Method { get; private set; }

        public string SessionId { get; set; }

        public Stream ContentStream { get; private set; }

        /// <summary>
        /// -1 when the length is not known.
        /// </summary>
        public int ContentLength { get; private set; }

        private Encoding _contentEncoding = Encoding.UTF8;

        public static HttpRequest CreateFrom(HttpListenerRequest request)
        {
            Enum.TryParse(request.HttpMethod, true, out HttpMethod method);

            return new HttpRequest
            {
                Path = request.RawUrl,
                Mime = request.ContentType?.Split(';')[0].Trim(),
                Method = method,
                ContentStream = request.InputStream,
                ContentLength = request.ContentLength64 >= 0 ? (int)request.ContentLength64 : -1,
                _contentEncoding = request.ContentEncoding ?? Encoding.UTF8
            };
        }

        public string ReadContentAsString()
        {
            using (var reader = new StreamReader(ContentStream, _contentEncoding))
            {
                return reader.ReadToEnd();
            }
        }

        public JObject ReadContentAsJObject()
        {
            return JObject.Parse(ReadContentAsString());
        }
    }
}
