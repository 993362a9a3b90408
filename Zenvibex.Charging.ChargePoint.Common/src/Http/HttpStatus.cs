/*
 * HTTP outcomes numbered from 0, not by HTTP code. Ok and InternalServerError are aliases.
 */
namespace Zenvibex.Charging.ChargePoint.Common.Http
{
    public enum HttpStatus
    {
        OK,
        NotModified,
        BadRequest,
        Unauthorized,
        NotFound,
        RequestTimeout,
        ServerError,
        Ok = OK,
        InternalServerError = ServerError
    }
}
