/*
 * Implements IPMCommunicator with no master behind it. It reports every master as disabled and
 * disconnected, ignores registrations, start, stop and async calls, and answers each sync call
 * with a newly constructed response. With it in place, ActivePowerManagementService skips its
 * async reports and departure predictions because IsPrimaryMasterEnabled is false. Its timed
 * report still runs and receives a default response.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;
using System;

namespace Zenvibex.Charging.ChargePoint.Services.PowerManagement
{
    public class NullPMCommunicator : IPMCommunicator
    {
        public bool IsPrimaryMasterEnabled => false;
        public bool IsSecondaryMasterEnabled => false;
        public bool IsLocalMasterEnabled => false;

        public bool IsPrimaryMasterConnected => false;
        public bool IsSecondaryMasterConnected => false;
        public bool IsLocalMasterConnected => false;

        /// <summary>
        /// None of these events is ever raised, so subscribers never see a master switch or a
        /// disconnect.
        /// </summary>
        public event EventHandler SwitchedToPrimaryMaster;
        public event EventHandler SwitchedToSecondaryMaster;
        public event EventHandler BothMastersDisconnected;

        public void Register<TRequest, TResponse>(Func<TRequest, TResponse> handler)
        {
        }

        public void RegisterLocal<TRequest, TResponse>(Func<TRequest, TResponse> handler)
        {
        }

        public TResponse CallSync<TResponse>(RequestBase request, bool sendToPrimaryMaster = true, bool sendToSecondaryMaster = true)
            where TResponse : ResponseBase, new()
        {
            // The new() constraint lets an empty response of whatever type the caller asks for be
            // built here.
            return new TResponse();
        }

        public void CallAsync(RequestBase request, bool sendToPrimaryMaster = true, bool sendToSecondaryMaster = true)
        {
        }

        public TResponse CallLocalSync<TResponse>(RequestBase request) where TResponse : ResponseBase, new()
        {
            return new TResponse();
        }

        public void CallLocalAsync(RequestBase request)
        {
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }
    }
}
