/*
 * Answers whether charging is allowed on a given connector id.
 */
namespace Zenvibex.Charging.ChargePoint.EventThread
{
    internal interface IPfcToEvseCommunicator
    {
        bool CanChargeOnConnector(int connectorId);
    }
}
