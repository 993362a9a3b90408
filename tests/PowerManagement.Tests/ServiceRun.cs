/*
 * Hosts one run of the service inside the test process. The constructor points the working
 * directory at a fresh temp folder, installs the given settings, resets the providers, starts the
 * assembly entry point on its own thread and connects a WebSocket client that acts as a charger.
 * The charger records every SetConnectorMaxOutput request in MaxOutputs, which WaitMaxOutput
 * consumes, and Call sends requests stamped with the charger identity. Dispose stops Main if it is
 * still running, closes the client and restores the settings and the working directory, so two
 * runs must not overlap.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Zenvibex.Charging.Common.Comm;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;
using Zenvibex.Charging.Common.PowerManagement.Settings;
using Zenvibex.Charging.PowerManagement.Comm;
using Zenvibex.Charging.PowerManagement.DAL;
using Zenvibex.Charging.PowerManagement.Service;

namespace PowerManagement.Tests
{
    /// <summary>
    /// Runs the service's Main (019 Program, as the exe joins it) in a temp working directory on
    /// its own thread, with a charger connected to its communicator on ws 37931.
    /// </summary>
    internal sealed class ServiceRun : IDisposable
    {
        public const string Identity = "charger1";
        private readonly string _oldDir = Directory.GetCurrentDirectory();
        private readonly Thread _main;
        public readonly Client Charger;
        public readonly BlockingCollection<SetConnectorMaxOutputRequest> MaxOutputs = new();
        public readonly string Dir = Directory.CreateTempSubdirectory("pm-test").FullName;

        public ServiceRun(PowerManagementSettings settings, params string[] args)
        {
            // This has to happen before Main starts, because the service creates its state and
            // config folders relative to the working directory.
            Directory.SetCurrentDirectory(Dir);
            PowerManagementSettingsProvider.SetTestSettings(settings);
            // Providers are reset before Main runs so that state from an earlier run in the same
            // process is not reused.
            DatabaseSettingsProvider.Reset();
            ModbusServerProvider.Reset();
            PMCommunicatorProvider.Reset();
            // The caller's arguments come first, and "-T Null" is always appended.
            var mainArgs = args.Concat(new[] { "-T", "Null" }).ToArray();
            // Main is found as the entry point of the assembly that holds ModbusServerProvider and
            // is invoked by reflection with the argument array as its single parameter.
            _main = new Thread(() => typeof(ModbusServerProvider).Assembly.EntryPoint!.Invoke(null, new object[] { mainArgs }));
            _main.Start();

            // The 200 ms reconnect timeout lets the client retry quickly while Main is still
            // opening port 37931.
            Charger = new Client(new Uri("ws://127.0.0.1:37931/"), "TestCharger", reconnectTimeout: TimeSpan.FromMilliseconds(200));
            Charger.Register<SetConnectorMaxOutputRequest, SetConnectorMaxOutputResponse>((_, request) =>
            {
                MaxOutputs.Add(request);
                return new SetConnectorMaxOutputResponse();
            });
            Charger.Connect();
            // Polls up to 100 times at 100 ms, about 10 seconds, before the assert fails.
            for (int i = 0; i < 100 && !Charger.IsConnected; i++) Thread.Sleep(100);
            Assert.True(Charger.IsConnected, "charger could not connect to ws 37931");
        }

        public T Call<T>(RequestBase request) where T : class
        {
            request.SenderIdentity = Identity;
            // Blocking on Result turns any failure into an AggregateException, which Stop catches.
            return Charger.Call<T>(request, TimeSpan.FromSeconds(5)).Result;
        }

        /// <summary>Waits (at most timeoutMs) for a SetConnectorMaxOutput whose value matches.</summary>
        public int WaitMaxOutput(Func<int, bool> match, int timeoutMs = 8000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            // Each TryTake waits only for the time left until the deadline, clamped at 0, so
            // non-matching outputs are consumed and thrown away while the total wait stays near
            // timeoutMs.
            while (MaxOutputs.TryTake(out var request, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
            {
                // Single throws if the request has no entry, or more than one entry, for connector
                // 1.
                var output = request.ConnectorMaxOutput.Single(o => o.ConnectorId == 1).MaxOutput;
                if (match(output)) return output;
            }
            throw new TimeoutException("no matching SetConnectorMaxOutput");
        }

        /// <summary>The job's stop: a charger sends MasterShuttingDown and Main returns.</summary>
        public bool Stop()
        {
            try
            {
                Call<MasterShuttingDownResponse>(new MasterShuttingDownRequest());
            }
            catch (AggregateException)
            {
                // The service may close before its answer is sent.
            }
            // Returns false if Main has not returned within 10 seconds.
            return _main.Join(TimeSpan.FromSeconds(10));
        }

        public void Dispose()
        {
            // A run that a test has already stopped is not stopped a second time.
            if (_main.IsAlive) Stop();
            Charger.Close();
            PowerManagementSettingsProvider.Reset();
            Directory.SetCurrentDirectory(_oldDir);
        }
    }
}
