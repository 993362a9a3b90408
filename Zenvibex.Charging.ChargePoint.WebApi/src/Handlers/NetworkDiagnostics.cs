/*
 * Collects network diagnostics for one host: it resolves an address, sends a single ping and runs
 * a traceroute of up to ten hops, storing the results in public fields for serialization.
 * GetInformation drives the whole run and consumes GetTraceRoute lazily. The two share one
 * Stopwatch, which GetInformation must start before the trace is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Zenvibex.Charging.Common.Logging;
using Newtonsoft.Json;


namespace Zenvibex.Charging.ChargePoint.WebApi.Handlers
{
    /// <summary>
    /// One traceroute hop, with the answering address, the reply status and the round-trip time in
    /// milliseconds.
    /// </summary>
    class NetworkTrace
    {
        public string Host;
        public IPStatus Status;
        public long Time;
    }

    class NetworkDiagnostics
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        public string Hostname;
        public bool IsPingable;
        public string ResolvedAddress;
        public List<NetworkTrace> NetworkTraces;
        private Stopwatch sw;

        /// <summary>
        /// Every result field is reset first, so a failed run leaves no values from an earlier
        /// call. Any exception, including one raised while the trace is enumerated, is logged, and
        /// the hops gathered so far are kept.
        /// </summary>
        public void GetInformation(string hostname)
        {
            Hostname = hostname;
            IsPingable = false;
            ResolvedAddress = null;
            NetworkTraces = new List<NetworkTrace>();

            try
            {
                // The timer starts before resolution, so the trace's time budget also covers DNS
                // and the ping.
                sw = new Stopwatch();
                sw.Start();

                var isIP = new Regex("^[0-9]+$");
                if (isIP.IsMatch(hostname.Replace(".", "")))
                {
                    ResolvedAddress = hostname;
                }
                else
                {
                    var hostEntry = Dns.GetHostEntry(hostname);
                    if (hostEntry.AddressList.Length > 0)
                    {
                        ResolvedAddress = hostEntry.AddressList[0].ToString();
                    }
                }

                using (var pinger = new Ping())
                {
                    var pingReply = pinger.Send(hostname, 6000);
                    IsPingable = pingReply.Status == IPStatus.Success;
                }

                foreach (var traceReply in GetTraceRoute(hostname))
                {
                    NetworkTraces.Add(new NetworkTrace
                    {
                        Host = traceReply.Address.ToString(),
                        Status = traceReply.Status,
                        Time = traceReply.RoundtripTime
                    });
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Network diagnostics of {0} failed", hostname);
                Console.WriteLine(string.Format("Ping failed: {0} , {1}", ex.Message, ex));
            }
        }

        private IEnumerable<PingReply> GetTraceRoute(string hostname)
        {
            // following are the defaults for windows
            byte[] buffer = new byte[32];
            new Random().NextBytes(buffer);
            const int timeout = 7000;

            using (Ping pinger = new Ping())
            {
                // Each probe raises the TTL by one and sets don't-fragment.
                for (int ttl = 1; ttl <= 10; ttl++)
                {
                    PingOptions options = new PingOptions(ttl, true);
                    PingReply reply = pinger.Send(hostname, timeout, buffer, options);
                    // we've found a route at this ttl
                    if (reply.Status == IPStatus.Success ||
                        reply.Status == IPStatus.TtlExpired || reply.Status == IPStatus.TimedOut)
                    {
                        yield return reply;
                    }

                    //TimedOut-ul intra in IF-ul de mai sus si nu mai intra in if-ul de mai jos si se produc buclele de excpetie
                    if (sw.ElapsedMilliseconds + timeout >= 59000 ||
                        (reply.Status != IPStatus.TtlExpired && reply.Status != IPStatus.TimedOut))
                        break;
                }
            }
        }
    }
}
