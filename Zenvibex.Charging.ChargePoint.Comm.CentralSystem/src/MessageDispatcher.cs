/*
 * Spreads each call over a set of central-system service adapters and treats the first adapter as
 * the primary one, whose result is the one that counts. The constructor makes sure there is at
 * least one adapter and orders them so that adapters calling the primary server come first.
 * Injecting the service core and starting or stopping websocket communication are passed on to
 * every adapter in that order. Dispatch sends to the first adapter synchronously and can copy the
 * call to the others on a pool thread.
 */
using System.Collections.Generic;
using System.Linq;
using Zenvibex.Charging.ChargePoint.Comm.OcppWebSockets;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    internal class MessageDispatcher : IMessageDispatcher
    {
        private readonly IList<ICentralSystemServiceAdapter> _centralSystemServiceAdapters;
        private readonly Zenvibex.Charging.Common.IThreadCreator _threadCreator;

        public MessageDispatcher(List<ICentralSystemServiceAdapter> centralSystemServiceAdapters, Zenvibex.Charging.Common.IThreadCreator threadCreator)
        {
            _centralSystemServiceAdapters = centralSystemServiceAdapters;
            _threadCreator = threadCreator;

            if (centralSystemServiceAdapters == null)
                centralSystemServiceAdapters = new List<ICentralSystemServiceAdapter>();

            // An empty list gets one ErrorCentralSystemServiceAdapter so that index 0 always
            // exists for Dispatch; the adapter is added to the list that was passed in.
            if (centralSystemServiceAdapters.Count < 1)
            {
                centralSystemServiceAdapters.Add(new ErrorCentralSystemServiceAdapter());
            }

            // Sorting descending on a bool puts adapters with CallsPrimaryServer true first.
            // OrderByDescending is stable, so adapters with equal flags keep their given order.
            // Dispatch relies on the primary sitting at index 0.
            _centralSystemServiceAdapters = centralSystemServiceAdapters.OrderByDescending(a => a.CallsPrimaryServer).ToArray();
        }


        /// <summary>
        /// Each lifecycle call goes to every adapter in sorted order; an exception from one adapter
        /// stops the loop for the ones after it.
        /// </summary>
        public void InjectChargePointServiceCore(IChargePointServiceCore chargePointServiceCore)
        {
            foreach (var a in _centralSystemServiceAdapters)
            {
                a.InjectChargePointServiceCore(chargePointServiceCore);
            }
        }

        public void StartWebsocketsCommunication()
        {
            foreach (var a in _centralSystemServiceAdapters)
            {
                a.StartWebsocketsCommunication();
            }
        }

        public void StopWebsocketsCommunication()
        {
            foreach (var a in _centralSystemServiceAdapters)
            {
                a.StopWebsocketsCommunication();
            }
        }

        public bool Dispatch(ICall call, bool sendToSecondaryServers)
        {
            // Copies go to the secondary adapters only when asked for and when there is more than
            // one adapter. They run on a pool thread, so their results are never awaited. Each
            // adapter's exception is swallowed, so one failing adapter does not stop the rest.
            if (sendToSecondaryServers && _centralSystemServiceAdapters.Count > 1)
            {
                // send to all other servers async
                _threadCreator.QueueOnThreadPool("Sending to secondary servers",
                    () =>
                    {
                        for (int i = 1; i < _centralSystemServiceAdapters.Count; i++)
                        {
                            try
                            {
                                call.Invoke(_centralSystemServiceAdapters[i]);
                            }
                            catch
                            {
                                // ignored
                            }
                        }
                    });
            }

            // Only the primary adapter's result is returned, and its exceptions reach the caller;
            // MessageSender turns them into a CallStatus.
            return call.Invoke(_centralSystemServiceAdapters[0]);
        }
    }
}
