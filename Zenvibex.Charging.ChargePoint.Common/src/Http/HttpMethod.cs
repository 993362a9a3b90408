/*
 * HTTP request methods. Get, Post and Delete are aliases equal to GET, POST and DELETE.
 */
namespace Zenvibex.Charging.ChargePoint.Common.Http
{
    public enum HttpMethod
    {
        OPTIONS,
        GET,
        HEAD,
        POST,
        PUT,
        DELETE,
        TRACE,
        CONNECT,
        Get = GET,
        Post = POST,
        Delete = DELETE
    }
}
