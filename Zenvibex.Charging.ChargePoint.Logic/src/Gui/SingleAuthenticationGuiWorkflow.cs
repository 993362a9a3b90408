/*
 * Maps authentication triggers to screen states through a fixed dictionary, starting at
 * WaitingForAuthentication, so the state a trigger selects never depends on the current one.
 */
using System.Collections.Generic;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.ChargePoint.Logic.Gui
{
    class SingleAuthenticationGuiWorkflow : IAuthenticationGuiWorkflow
    {
        /// <summary>
        /// Authenticated, AuthenticationFailed and AuthenticationTimeout all return the screen to
        /// WaitingForAuthentication, so from the initial state they are reported as Ignored.
        /// </summary>
        private readonly Dictionary<GuiTrigger, ChargerState> _triggerToState = new ()
        {
            [GuiTrigger.Authenticated] = ChargerState.WaitingForAuthentication,
            [GuiTrigger.AuthenticationFailed] = ChargerState.WaitingForAuthentication,
            [GuiTrigger.AuthenticationTimeout] = ChargerState.WaitingForAuthentication,
            [GuiTrigger.AuthenticationStarted] = ChargerState.WaitingForAuthServer,
            [GuiTrigger.CardNotWorking] = ChargerState.WaitingForCard,
            [GuiTrigger.UnexpectedAuthenticationEnd] = ChargerState.WaitingForBlueApp,
            [GuiTrigger.AuthenticationServiceError] = ChargerState.AuthenticationServiceUnavailable,
        };


        public SingleAuthenticationGuiWorkflow()
        {
            CurrentState = ChargerState.WaitingForAuthentication;
        }

        public ChargerState CurrentState { get; private set; }
        public TransitionResult ApplyTrigger(GuiTriggerEvent triggerEvent)
        {
            // Checked before the lookup so DetectStop reports Ignored rather than
            // ForbiddenTrigger, in every state.
            if(triggerEvent.GuiTrigger == GuiTrigger.DetectStop)
            {
                return TransitionResult.Ignored;
            }

            if(!_triggerToState.TryGetValue(triggerEvent.GuiTrigger, out var nextState))
            {
                return TransitionResult.ForbiddenTrigger;
            }

            if(CurrentState == nextState)
            {
                return TransitionResult.Ignored;
            }

            CurrentState = nextState;
            return TransitionResult.Applied;
        }
    }
}
