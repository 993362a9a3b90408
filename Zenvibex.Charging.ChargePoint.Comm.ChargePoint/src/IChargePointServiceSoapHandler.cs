/*
 * Contract for turning one raw SOAP request string into a response string.
 */
namespace Zenvibex.Charging.ChargePoint.Comm.ChargePoint
{
    public interface IChargePointServiceSoapHandler
    {
        string GetWebServiceResponse(string request);
    }
}
