/*
 * Declares what callers use for power-management messaging: registering handlers for incoming
 * requests, synchronous calls to a connected node or the primary master, start and stop, and
 * disconnect notices.
 */
using System;

using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;


namespace Zenvibex.Charging.PowerManagement.Comm
{
    public interface IPMCommunicator
    {
        event EventHandler<DisconnectedEventArgs> Disconnected;

        void Register<TRequest, TResponse>(Func<TRequest, TResponse> handler)
            where TRequest : RequestBase
            where TResponse : ResponseBase;

        TResponse CallSync<TResponse>(string identity, RequestBase request)
            where TResponse : ResponseBase, new();

        TResponse CallPrimaryMasterSync<TResponse>(RequestBase request)
            where TResponse : ResponseBase, new();

        void Start();
        void Stop();
    }
}
