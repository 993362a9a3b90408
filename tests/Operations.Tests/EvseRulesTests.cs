/*
 * Tests EvseBasicStates.ToEvseState by changing one instance step by step, so each assertion runs
 * with every flag set before it still in place.
 */
using Xunit;
using Zenvibex.Charging.ChargePoint.EventThread;
using Zenvibex.Charging.Common.BE;

namespace Operations.Tests
{
    public class EvseRulesTests
    {
        /// <summary>
        /// The controller's connector states give the EVSE state; on a free socket the
        /// administrative flags decide, and any fault flag wins.
        /// </summary>
        [Fact]
        public void ConnectorStatesAndFlagsGiveTheEvseState()
        {
            var states = new EvseBasicStates { ConnectorState = ConnectorStateEnum.WaitingForCarToStart };
            Assert.Equal(EvseState.Preparing, states.ToEvseState());
            states.ConnectorState = ConnectorStateEnum.Charging;
            Assert.Equal(EvseState.Charging, states.ToEvseState());
            states.ConnectorState = ConnectorStateEnum.Finishing;
            Assert.Equal(EvseState.Finishing, states.ToEvseState());

            // Going back to Available first means the following asserts test the flags on a free
            // socket only.
            states.ConnectorState = ConnectorStateEnum.Available;
            Assert.Equal(EvseState.Available, states.ToEvseState());
            states.Reserved = true;
            Assert.Equal(EvseState.Reserved, states.ToEvseState());
            // Reserved is still true here, so this shows Inoperative taking precedence over a
            // reservation.
            states.Inoperative = true;
            Assert.Equal(EvseState.Unavailable, states.ToEvseState());

            // Reserved and Inoperative stay set and the connector is Charging, yet the result is
            // Faulted.
            states.FaultFlags = EvseFaultFlags.MeterMalfunction;
            states.ConnectorState = ConnectorStateEnum.Charging;
            Assert.Equal(EvseState.Faulted, states.ToEvseState());
        }
    }
}
