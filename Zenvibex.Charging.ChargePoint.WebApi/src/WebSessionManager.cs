/*
 * Keeps login sessions in memory, keyed by random 16-character ids. GetNewSessionId creates an id
 * and stores the session. Authorize looks a session up and restarts its idle stopwatch. A session
 * idle for more than 1440 minutes expires; expired sessions are removed on every add and every
 * authorize, and also by a timer every 60 seconds that runs only while sessions exist. At most 20
 * sessions are kept, and adding one more evicts the session idle the longest. Every access to the
 * list goes through one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.WebApi
{
    public class WebSessionManager : IDisposable
    {
        /// <summary>
        /// IdleTime counts from creation or from the last successful Authorize.
        /// </summary>
        public class WebSession
        {
            public string SessionId;
            public long OperatorId;
            public OperatorRole OperatorRole;
            public Stopwatch IdleTime;
        };

        /// <summary>
        /// 1440 minutes is 24 hours of inactivity.
        /// </summary>
        public const int MaxSessions = 20;
        public const int ExpiresAfterMinutes = 1440;

        private const int LengthOfSessionId = 16;
        /// <summary>
        /// 62 characters across 16 positions give 62^16 possible ids, each drawn from
        /// RandomNumberGenerator.
        /// </summary>
        private const string SessionIdCharacters = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";

        private const int PruneTimerPeriodSeconds = 60;
        private System.Threading.Timer _pruneSessionsTimer;

        private static ILogger _log = LoggerFactory.CreateLogger();

        private bool _disposed;

        private object _lockSessionList = new();
        private List<WebSession> _sessions = new();
        public WebSessionManager()
        {
            // The timer starts stopped; AddSession arms it.
            _pruneSessionsTimer = new System.Threading.Timer(PruneSessions, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }
        /// <summary>
        /// The new id is not checked against existing sessions.
        /// </summary>
        public string GetNewSessionId(long operatorId, OperatorRole operatorRole)
        {
            char[] sessionIdChars = new char[LengthOfSessionId];
            for (int i = 0; i < LengthOfSessionId; ++i)
            {
                sessionIdChars[i] = SessionIdCharacters[RandomNumberGenerator.GetInt32(SessionIdCharacters.Length)];
            }
            var sessionId = new string(sessionIdChars);
            AddSession(sessionId, operatorId, operatorRole);
            return sessionId;
        }
        /// <summary>
        /// Returns null for unknown ids. Expired sessions are removed before the lookup, so an
        /// expired session is never returned.
        /// </summary>
        public WebSession Authorize(string sessionId)
        {
            lock (_lockSessionList)
            {
                RemoveExpiredSessions();
                var session = _sessions.FirstOrDefault(s => s.SessionId == sessionId);
                if (session != null)
                {
                    // Reset alone would leave the stopwatch stopped, so Start is needed to begin
                    // counting idle time again from zero.
                    session.IdleTime.Reset();
                    session.IdleTime.Start();
                    return session;
                }

                return null;
            }
        }
        void AddSession(string sessionId, long operatorId, OperatorRole operatorRole)
        {
            lock (_lockSessionList)
            {
                RemoveExpiredSessions();
                // Eviction picks the largest elapsed time: with sessions idle 5, 30 and 12
                // minutes, the 30-minute one goes. If no stopwatch has advanced past zero, index 0
                // is removed.
                if (_sessions.Count >= MaxSessions)
                {
                    var maxIdleTimeIndex = 0;
                    double maxIdleTime = 0;
                    for (int i = 0; i < _sessions.Count; i++)
                    {
                        if (_sessions[i].IdleTime.ElapsedMilliseconds > maxIdleTime)
                        {
                            maxIdleTime = _sessions[i].IdleTime.ElapsedMilliseconds;
                            maxIdleTimeIndex = i;
                        }
                    }
                    _sessions.RemoveAt(maxIdleTimeIndex);
                }
                var session = new WebSession
                {
                    SessionId = sessionId,
                    OperatorId = operatorId,
                    OperatorRole = operatorRole,
                    IdleTime = new(),
                };
                session.IdleTime.Start();
                _sessions.Add(session);
                // Each add resets the timer, so the next prune comes 60 seconds after the latest
                // add and then repeats every 60 seconds.
                _pruneSessionsTimer.Change(PruneTimerPeriodSeconds * 1000, PruneTimerPeriodSeconds * 1000);
                _log.Debug("Added session. Total sessions: {0}", _sessions.Count);
            }
        }
        private void RemoveExpiredSessions()
        {
            // Callers already hold this lock, and a C# lock can be re-entered by the same thread.
            lock (_lockSessionList)
            {
                // The index advances only when nothing was removed, because RemoveAt shifts the
                // later sessions down.
                for (int i = 0; i < _sessions.Count;)
                {
                    // 1440 * 1000 * 60 = 86,400,000 ms, which fits in an int.
                    if (_sessions[i].IdleTime.ElapsedMilliseconds > ExpiresAfterMinutes * 1000 * 60)
                    {
                        _log.Debug("Removing expired session: {0}", _sessions[i]);
                        _sessions.RemoveAt(i);
                    }
                    else
                    {
                        i++;
                    }
                }
                // Stops the timer when the list is empty; the next AddSession starts it again.
                if (_sessions.Count == 0)
                {
                    _pruneSessionsTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                }
            }
        }
        /// <summary>
        /// Runs on a timer thread, independent of requests.
        /// </summary>
        private void PruneSessions(object notUsed)
        {
            _log.Debug("PruneSessions");
            RemoveExpiredSessions();
        }
        public void Dispose()
        {
            Dispose(true);
        }

        ~WebSessionManager()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only the timer is released; the session list is left as it is. A second call skips the
        /// disposal but may still suppress finalization.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _log.Debug("Disposing WebSessionManager");
                try
                {
                    _pruneSessionsTimer.Dispose();
                }
                catch
                {
                }
                _disposed = true;
            }

            // The finalizer passes false, so suppression happens only on an explicit Dispose.
            if (disposing)
                GC.SuppressFinalize(this);
        }

    }
}
