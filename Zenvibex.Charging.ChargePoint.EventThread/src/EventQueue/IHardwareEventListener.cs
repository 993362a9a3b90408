namespace Zenvibex.Charging.ChargePoint.EventThread.EventQueue
{
    /// <summary>
    /// Waits for hardware input events and propagates them to the queue
    /// </summary>
    internal interface IHardwareEventListener
    {
        /// <summary>
        /// Delivers hardware events to the queue until Stop is called.
        /// </summary>
        void Listen(IInternalEventQueue internalEventQueue);
        void Stop();
    }
}
