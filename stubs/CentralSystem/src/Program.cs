// Stand-in for the OCPP 1.6 central system (back end): console front end of CentralSystemServer.
// Prints every frame; each stdin line "Action {json}" sends that CS->CP command to the connected
// charge point, e.g.  RemoteStartTransaction {"connectorId":1,"idTag":"TAG1"}  ("quit" ends).
using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Stubs.CentralSystem
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8180;
            for (int i = 0; i + 1 < args.Length; i += 2)
                if (args[i] == "--port")
                    port = int.Parse(args[i + 1]);
            var server = new CentralSystemServer(port);
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                var value = args[i + 1];
                switch (args[i])
                {
                    case "--port": break;
                    case "--ids": foreach (var id in value.Split(',')) server.AcceptedIdTags.Add(id); break;
                    case "--boot": server.BootStatuses.Clear(); server.BootStatuses.AddRange(value.Split(',')); break;
                    case "--interval": server.Interval = int.Parse(value); break;
                    case "--fail": foreach (var a in value.Split(',')) server.FailActions.Add(a); break;
                    case "--cp-soap": server.ChargePointSoapUrl = value; break;
                    case "--files": server.FilesDir = value; break;
                    default:
                        Console.Error.WriteLine("usage: CentralSystem [--port 8180] [--ids TAG1,TAG2] [--boot Pending,Accepted] " +
                                                "[--interval 300] [--fail Action,...] [--cp-soap http://127.0.0.1:8080/OCPP1.6/] [--files cs-files]");
                        return 2;
                }
            }

            server.Log = Console.Out;
            server.Start();
            Console.WriteLine($"== OCPP 1.6 central system on ws://127.0.0.1:{port}/ (SOAP: http://127.0.0.1:{port}/)");

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                var split = line.IndexOf(' ');
                var action = split < 0 ? line : line.Substring(0, split);
                try
                {
                    var payload = split < 0 ? new JObject() : JObject.Parse(line.Substring(split + 1));
                    server.SendCommand(action, payload, TimeSpan.FromSeconds(30)).Wait();
                }
                catch (Exception e)
                {
                    Console.WriteLine("!! " + (e.InnerException ?? e).Message);
                }
            }
            server.Dispose();
            return 0;
        }
    }
}
