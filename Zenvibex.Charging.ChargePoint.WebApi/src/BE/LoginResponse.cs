/*
 * Returns the logged-in web operator together with the token string issued for it.
 */
namespace Zenvibex.Charging.ChargePoint.WebApi.BE
{
    class LoginResponse
    {
        public webOperator webOperator;
        public string token;
    }
}
