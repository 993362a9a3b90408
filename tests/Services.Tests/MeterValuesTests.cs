/*
 * Tests EnergyMeterService with Stub proxies standing in for every dependency, then reads back
 * what it sent or stored from the arguments each stub recorded. Answers are given per method name,
 * so a stub returns a set value for one member and defaults for all the rest. Each test runs
 * inside TempCwd with fake drivers, so settings are read fresh in an empty temporary directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;
using Zenvibex.Charging.ChargePoint.Comm.CentralSystem;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Services;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Modbus;
using Zenvibex.Charging.Common.PowerManagement;

namespace Services.Tests
{
    /// <summary>Any interface: records the calls, answers Answer(method) or the return type's default.</summary>
    public class Stub : DispatchProxy
    {
        /// <summary>
        /// One entry per call, in call order, holding only the arguments and not the method; tests
        /// pick out calls by argument count and type.
        /// </summary>
        public readonly List<object[]> Calls = new List<object[]>();
        /// <summary>
        /// Null means no set answer, so Invoke falls back to a default.
        /// </summary>
        public Func<MethodInfo, object> Answer = m => null;

        protected override object Invoke(MethodInfo m, object[] args)
        {
            Calls.Add(args);
            // A value-type return gets a new default instance (0, false, a zeroed struct); void
            // and reference types get null.
            return Answer(m) ?? (m.ReturnType.IsValueType && m.ReturnType != typeof(void) ? Activator.CreateInstance(m.ReturnType) : null);
        }

        /// <summary>
        /// Creates the proxy for interface T; casting through object reaches the Stub instance, to
        /// set Answer here or to read Calls in the tests.
        /// </summary>
        public static T Of<T>(Func<MethodInfo, object> answer = null)
        {
            var t = DispatchProxy.Create<T, Stub>();
            if (answer != null)
                ((Stub)(object)t).Answer = answer;
            return t;
        }
    }

    [Collection("core")]
    public class MeterValuesTests
    {
        [Fact]
        public void MeterValuesSendTheRegisterInWhAsStartTransactionDoes()
        {
            using var cwd = new TempCwd();
            var settings = ChargePointSettingsProvider.Settings;
            // Only the energy register is sampled, so the request holds a single sampled value.
            settings.CentralSystem.Client.MeterValues.SampledData = new[] { MeasurandType.Energy_Active_Import_Register };
            DriverProvider.InitialiseFake(settings, false);
            var comm = Stub.Of<ICommHandler>();
            // The meter counts mWh: 12,345,000 is 12345 Wh (StartTransaction's meterStart is Total / 1000).
            var meter = Stub.Of<IEnergyMeter>(m => m.Name == "GetMeterValue" ? (new Phase3TotalUL { Total = 12_345_000 }, DataQuality.Good) : null);
            using (var service = new EnergyMeterService(1, comm, Stub.Of<IPowerManagementService>(), Stub.Of<IInternalEventQueueAccess>(), meter,
                       Stub.Of<ITemperatureSensor>(), Stub.Of<IModbusServer>(), null, Stub.Of<IEnergyConsumptionRepository>(), Stub.Of<IPowerRepository>()))
                service.ReadAndSendMeasurements();

            // The comm stub gets exactly one call, and its first argument is the MeterValues call
            // that was sent.
            var call = (MeterValuesCall)((Stub)(object)comm).Calls.Single()[0];
            var value = call.Request.MeterValue.Single().SampledValue.Single();
            // 12,345,000 / 1000 gives "12345", in Wh.
            Assert.Equal("12345", value.Value);
            Assert.Equal("Wh", value.Unit.ToString());
        }

        /// <summary>
        /// A vehicle that drew 10 A once and then pauses stays in Charging for the 30 s pause
        /// window: the session id register still shows the session.
        /// </summary>
        [Fact]
        public void OneLowSampleAfterTheFirstDrawKeepsTheSessionCharging()
        {
            using var cwd = new TempCwd();
            DriverProvider.InitialiseFake(ChargePointSettingsProvider.Settings, false);
            var current = 10f;
            // The lambda reads current on every call, so changing the variable changes later
            // readings.
            var meter = Stub.Of<IEnergyMeter>(m => m.Name == "GetCurrent" ? (new Phase3N(current, 0, 0, 0), DataQuality.Good) : null);
            // The stub's default for a reference return is null, so InputLock is answered with an
            // object.
            var modbus = Stub.Of<IModbusServer>(m => m.Name == "get_InputLock" ? new object() : null);
            using (var service = new EnergyMeterService(1, Stub.Of<ICommHandler>(), Stub.Of<IPowerManagementService>(), Stub.Of<IInternalEventQueueAccess>(), meter,
                       Stub.Of<ITemperatureSensor>(), modbus, null, Stub.Of<IEnergyConsumptionRepository>(), Stub.Of<IPowerRepository>()))
            {
                // Session 7 starts while the meter shows 10 A.
                service.StartSession(7, 1, default, null);
                // The next reading is 0 A, a single low sample after the first draw.
                current = 0;
                service.ReadAndSendMeasurements();
            }

            // Register writes are the calls with two arguments, the register and the value; the
            // last write to Rxx040 must still hold session id 7.
            var sessionIds = ((Stub)(object)modbus).Calls.Where(a => a.Length == 2 && a[0] is InputRegister r && r == InputRegister.Rxx040).ToList();
            Assert.Equal(7L, sessionIds.Last()[1]);
        }

        /// <summary>The record StopSession stores last (the energy since the one before) is the session's.</summary>
        [Fact]
        public void StopSessionStoresTheLastConsumptionForTheSession()
        {
            using var cwd = new TempCwd();
            DriverProvider.InitialiseFake(ChargePointSettingsProvider.Settings, false);
            var meter = Stub.Of<IEnergyMeter>(m => m.Name == "GetMeterValue" ? (new Phase3TotalUL { Total = 3_000_000 }, DataQuality.Good) : null);
            var repository = Stub.Of<IEnergyConsumptionRepository>();
            using (var service = new EnergyMeterService(1, Stub.Of<ICommHandler>(), Stub.Of<IPowerManagementService>(), Stub.Of<IInternalEventQueueAccess>(), meter,
                       Stub.Of<ITemperatureSensor>(), Stub.Of<IModbusServer>(m => m.Name == "get_InputLock" ? new object() : null), null, repository, Stub.Of<IPowerRepository>()))
            {
                // The session starts at 1,000,000 mWh; the meter reads 3,000,000 at stop.
                service.StartSession(7, 1, new Phase3TotalUL { Total = 1_000_000 }, null);
                service.StopSession();
            }

            // The last call taking a lone EnergyConsumption is the record that StopSession stored.
            var last = (EnergyConsumption)((Stub)(object)repository).Calls.Last(a => a.Length == 1 && a[0] is EnergyConsumption)[0];
            Assert.Equal(7L, last.ChargingSessionId);
            // 3,000,000 - 1,000,000 = 2,000,000 mWh, stored as 2 kWh.
            Assert.Equal(2f, last.TotalConsumption);
        }
    }
}
