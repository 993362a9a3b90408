/*
 * Contract for starting and stopping a diagnostic event service.
 */
namespace Zenvibex.Charging.ChargePoint.Services
{
    public interface IDiagnosticEventService
    {
        void Start();
        void Stop();
    }
}
