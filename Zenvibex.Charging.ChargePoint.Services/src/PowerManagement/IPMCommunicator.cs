/*
 * Link to a primary and a secondary power-management master: enabled and connected flags for each,
 * events for switching to either master or losing both, typed handler registration, and a
 * synchronous call.
 */
using System;

using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;

namespace Zenvibex.Charging.ChargePoint.Services.PowerManagement
{
    public interface IPMCommunicator
    {
        bool IsPrimaryMasterEnabled { get; }
        bool IsSecondaryMasterEnabled { get; }
        bool IsPrimaryMasterConnected { get; }
        bool IsSecondaryMasterConnected { get; }

        event EventHandler SwitchedToPrimaryMaster;
        event EventHandler SwitchedToSecondaryMaster;
        event EventHandler BothMastersDisconnected;

        void Register<TRequest, TResponse>(Func<TRequest, TResponse> handler); 

        /// <summary>
        /// Both send flags default to true; TResponse must derive from ResponseBase and have a
        /// parameterless constructor.
        /// </summary>
        TResponse CallSync<TResponse>(RequestBase request, bool sendToPrimaryMaster = true, bool sendToSecondaryMaster = true)
            where TResponse : ResponseBase, new();

        void Start();

        void Stop();
    }
}
