using Zenvibex.Charging.ChargePoint.Common.InternalEvents;

namespace Zenvibex.Charging.ChargePoint.Drivers.Fakes
{
    /// <summary>
    /// Simulated service button that is never pressed.
    /// </summary>
    internal class ServiceButton : IServiceButton
    {
        public void Dispose()
        {
        }

        public InternalEvent PollEvent() => null;
    }
}
