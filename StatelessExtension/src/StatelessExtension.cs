/*
 * Adds Stateless configuration helpers that send one trigger to a destination state picked each
 * time it fires, by wrapping a bool guard or a selector in PermitDynamic.
 */
using Stateless;
using System;
using System.Collections.Generic;

namespace StatelessExtension
{
    public static class StatelessExtension
    {
        public static StateMachine<TState, TTrigger>.StateConfiguration PermitIfElse<TState, TTrigger>(this StateMachine<TState, TTrigger>.StateConfiguration self, TTrigger trigger, Func<bool> guard, TState ifTrue, TState ifFalse)
        {
            return self.PermitDynamic(trigger, () => guard() ? ifTrue : ifFalse);
        }

        public static StateMachine<TState, TTrigger>.StateConfiguration PermitSwitch<TState, TTrigger, TSwitch>(this StateMachine<TState, TTrigger>.StateConfiguration self, TTrigger trigger, Func<TSwitch> switchGuard, Dictionary<TSwitch, TState> destinations)
        {
            // A selector result missing from destinations throws KeyNotFoundException at firing
            // time, and later edits to the dictionary take effect.
            return self.PermitDynamic(trigger, () => destinations[switchGuard()]);
        }
    }
}
