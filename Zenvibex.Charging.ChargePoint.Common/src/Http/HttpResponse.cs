/*
 * Turns a handler's reply into an HttpListenerResponse. WriteTo sets the status code, the content
 * type and the download name header, then sends the body in one of three ways. A byte Content is
 * written whole with its length announced; otherwise a Writer streams the body chunked; with
 * neither, an empty body of length zero is sent. Content wins when both are set.
 */
using System.Net;
using System.Threading.Tasks;

namespace Zenvibex.Charging.ChargePoint.Common.Http
{
    /// <summary>
    /// A reply: either Content, or a Writer that streams the body (sent chunked), such as a zip
    /// download.
    /// </summary>
    public class HttpResponse
    {
        public HttpStatus Status { get; set; }
        public string Mime { get; set; }
        public byte[] Content { get; set; }
        public IResponseWriter Writer { get; set; }
        /// <summary>
        /// Offered to the client as the name to save the body under.
        /// </summary>
        public string FileName { get; set; }

        public async Task WriteTo(HttpListenerResponse response)
        {
            // Status and headers are set before any body bytes are written, because the listener
            // sends the headers with the first write.
            response.StatusCode = ToStatusCode(Status);

            if (Mime != null)
            {
                response.ContentType = Mime;
            }

            if (FileName != null)
            {
                response.AddHeader("Content-Disposition", $"attachment; filename=\"{FileName}\"");
            }

            if (Content != null)
            {
                response.ContentLength64 = Content.Length;
                await response.OutputStream.WriteAsync(Content, 0, Content.Length);
            }
            else if (Writer != null)
            {
                // Chunked because a streamed body's length is not known before it is written.
                response.SendChunked = true;
                await Writer.Write(response.OutputStream);
            }
            else
            {
                response.ContentLength64 = 0;
            }
        }

        private static int ToStatusCode(HttpStatus status)
        {
            switch (status)
            {
                case HttpStatus.OK:
                    return 200;
                case HttpStatus.NotModified:
                    return 304;
                case HttpStatus.BadRequest:
                    return 400;
                case HttpStatus.Unauthorized:
                    return 401;
                case HttpStatus.NotFound:
                    return 404;
                case HttpStatus.RequestTimeout:
                    return 408;
                // Any status not listed, for example a new enum member, goes out as 500.
                default:
                    return 500;
            }
        }
    }
}
