/*
 * Gives static access to the IDiagnosticEventQueue held by SingletonProvider: GetQueue asks it for
 * the instance with DiagnosticEventQueue as the concrete type, SetTestQueue installs a substitute
 * instance and Reset calls the provider's Reset.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents
{
    public static class DiagnosticEventQueueProvider
    {
        public static IDiagnosticEventQueue GetQueue()
        {
            var result = SingletonProvider<IDiagnosticEventQueue>.GetInstance<DiagnosticEventQueue>();

            return result;
        }

        public static void SetTestQueue(IDiagnosticEventQueue instance)
        {
            SingletonProvider<IDiagnosticEventQueue>.SetTestInstance(instance);
        }

        public static void Reset()
        {
            SingletonProvider<IDiagnosticEventQueue>.Reset();
        }
    }
}
