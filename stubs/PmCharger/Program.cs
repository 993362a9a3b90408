// Stand-in for a charger (the charge point's ActivePowerManagementService, in ChargePoint.Services) talking to the
// Power Management service over its communicator (ws://127.0.0.1:37931), with Common's Comm.Client.
// It reports one charging three-phase connector every 2 s, prints each SetConnectorMaxOutput and
// MeasureMaxCurrent it gets and answers them, then prints the cluster status, measurements and
// energy consumption, and with --shutdown sends MasterShuttingDown as a charger does on stop.
// Usage: PmCharger [seconds=10] [current amps=10] [identity=charger1] [--shutdown]
using System;
using System.Linq;
using System.Threading;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Comm;
using Zenvibex.Charging.Common.PowerManagement.BE;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;

using ChargingSession = Zenvibex.Charging.Common.PowerManagement.BE.Pmc.ChargingSession;

namespace PmCharger
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var plain = args.Where(a => !a.StartsWith("--")).ToArray();
            int seconds = plain.Length > 0 ? int.Parse(plain[0]) : 10;
            float current = plain.Length > 1 ? float.Parse(plain[1]) : 10;
            string identity = plain.Length > 2 ? plain[2] : "charger1";
            var timeout = TimeSpan.FromSeconds(5);

            using var client = new Client(new Uri("ws://127.0.0.1:37931/"), "PmCharger", reconnectTimeout: TimeSpan.FromMilliseconds(500));
            client.Register<SetConnectorMaxOutputRequest, SetConnectorMaxOutputResponse>((_, r) =>
            {
                Console.WriteLine("SetConnectorMaxOutput: " + JsonHelper.Serialize(r.ConnectorMaxOutput));
                return new SetConnectorMaxOutputResponse();
            });
            client.Register<MeasureMaxCurrentRequest, MeasureMaxCurrentResponse>((_, r) =>
            {
                Console.WriteLine("MeasureMaxCurrent: " + JsonHelper.Serialize(r));
                return new MeasureMaxCurrentResponse();
            });
            client.Connect();
            for (int i = 0; i < 50 && !client.IsConnected; i++) Thread.Sleep(100);
            Console.WriteLine("connected: " + client.IsConnected);

            T Call<T>(RequestBase request) where T : class
            {
                request.SenderIdentity = identity;
                return client.Call<T>(request, timeout).Result;
            }

            var start = DateTime.UtcNow;
            for (int s = 0; s < seconds; s += 2)
            {
                var status = Call<UpdateSlaveStatusResponse>(new UpdateSlaveStatusRequest
                {
                    Model = "G-P22",
                    Connectors = new[]
                    {
                        new ConnectorStatusData
                        {
                            ConnectorId = 1, Status = ConnectorStateEnum.Active, Current = new Phase3(current, current, current),
                            CurrentSession = new ChargingSession
                            {
                                StartTime = start, PhaseUsedByVehicle = PhaseUsed.L123, VehicleMinCurrentA = 6, VehicleMaxCurrentA = 32,
                                IsVehicleMaxCurrentKnown = true, IsVehicleResponsive = true
                            },
                            ChargingUserPreferences = new ChargingUserPreferences()
                        }
                    }
                });
                Console.WriteLine("UpdateSlaveStatus: " + JsonHelper.Serialize(status));
                Thread.Sleep(2000);
            }

            Console.WriteLine("GetClusterStatus: " + JsonHelper.Serialize(Call<GetClusterStatusResponse>(new GetClusterStatusRequest()).Connectors.Select(c => new { c.ConnectorIdentity, c.State, c.Target })));
            Console.WriteLine("GetMeasurements: " + JsonHelper.Serialize(Call<GetMeasurementsResponse>(new GetMeasurementsRequest())));
            Console.WriteLine("GetLoadGuardStatus: " + JsonHelper.Serialize(Call<GetLoadGuardStatusResponse>(new GetLoadGuardStatusRequest())));
            var range = new GetClusterEnergyConsumptionRequest { From = DateTime.UtcNow.AddDays(-1), To = DateTime.UtcNow.AddDays(1) };
            Console.WriteLine("GetClusterEnergyConsumption: " + JsonHelper.Serialize(Call<GetClusterEnergyConsumptionResponse>(range)));
            range.Location = MeasurementLocationType.BuildingConsumption;
            Console.WriteLine("GetClusterEnergyConsumption (aggregate): " + JsonHelper.Serialize(Call<GetAggregateClusterEnergyConsumptionResponse>(range)));

            if (args.Contains("--shutdown"))
            {
                try
                {
                    Call<MasterShuttingDownResponse>(new MasterShuttingDownRequest());
                    Console.WriteLine("MasterShuttingDown answered");
                }
                catch (Exception e)
                {
                    Console.WriteLine("MasterShuttingDown sent (" + e.GetBaseException().Message + ")");
                }
            }
            client.Close();
        }
    }
}
