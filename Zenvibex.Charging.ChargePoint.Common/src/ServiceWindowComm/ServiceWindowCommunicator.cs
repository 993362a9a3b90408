using System;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Common.ServiceWindowComm
{
    public static class ServiceWindowCommunicatorProvider
    {
        public static IServiceWindowCommunicator GetCommunicator()
        {
            return SingletonProvider<IServiceWindowCommunicator>.GetInstance<ServiceWindowCommunicator>();
        }

        public static void SetTestCommunicator(IServiceWindowCommunicator communicator)
        {
            SingletonProvider<IServiceWindowCommunicator>.SetTestInstance(communicator);
        }
    }

    /// <summary>
    /// The link to the service window application. That application and its protocol are not part
    /// of this build, so no service window ever connects: the events are not raised and a shutdown
    /// notice is only logged.
    /// </summary>
    internal class ServiceWindowCommunicator : IServiceWindowCommunicator
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        public event EventHandler ServiceWindowActive;
        public event EventHandler ServiceWindowInactive;

        public void SendSystemShutdown(ChargePointStopReason reason)
        {
            _log.Info("System shutdown ({0}): no service window is connected", reason);
        }

        public void Start()
        {
            _log.Info("Service window communication started");
        }

        public void Stop()
        {
            _log.Info("Service window communication stopped");
        }
    }
}
