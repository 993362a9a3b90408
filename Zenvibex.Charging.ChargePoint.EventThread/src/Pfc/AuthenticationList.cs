/*
 * Keeps the authentications collected for one session in insertion order and answers lookups over
 * them. A successful credit card authentication takes priority; otherwise the most recently
 * created successful one wins. Lookups catch exceptions, log them and return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.EventThread.Pfc
{
    /// <summary>
    /// Has no locking, so it relies on being used from one thread.
    /// </summary>
    internal class AuthenticationList
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private readonly List<Authentication> _authentications =
            new List<Authentication>();

        public void Add(Authentication auth)
        {
            _authentications.Add(auth);
        }

        /// <summary>
        /// Example: a PIN succeeded 40 s ago and an RFID card succeeded 5 s ago, with no credit
        /// card entry. The card's stopwatch reads about 5000 ms, the smallest value, so the card is
        /// returned. Returns null when nothing has Success.
        /// </summary>
        public Authentication? GetFirstSuccessful()
        {
            try
            {
                Authentication? creditCardAuth = GetByType(AuthenticationType.CreditCard);
                if (creditCardAuth != null && creditCardAuth.Status == AuthenticationStatus.Success)
                {
                    return creditCardAuth;
                }
                else
                {
                    return _authentications.Where(a => a.Status == AuthenticationStatus.Success)
                        .OrderBy(a => a.TimeSinceStarted.ElapsedMilliseconds)
                        .FirstOrDefault();
                }
            }
            catch (Exception e)
            {
                _log.Error(e, "");
                return null;
            }
        }

        /// <summary>
        /// Returns the first entry of that type in insertion order. Plain Add can store several
        /// entries of the same type.
        /// </summary>
        public Authentication? GetByType(AuthenticationType type)
        {
            try
            {
                return _authentications.Where(a => a.AuthenticationType == type)
                    .FirstOrDefault();
            }
            catch (Exception e)
            {
                _log.Error(e, "");
                return null;
            }
        }

        public Authentication? GetByCardSerial(IdTag cardSerial)
        {
            try
            {
                // Matching uses IdTag's == operator.
                return _authentications.Where(a => a.IdTag == cardSerial)
                    .FirstOrDefault();
            }
            catch (Exception e)
            {
                _log.Error(e, "");
                return null;
            }
        }

        /// <summary>
        /// Keeps at most one entry per type as long as entries are added only through here. The
        /// replacement is appended at the end, not put in the old entry's position.
        /// </summary>
        public void AddOrReplace(Authentication auth)
        {
            Authentication? existing = GetByType(auth.AuthenticationType);
            if (existing == null)
            {
                _authentications.Add(auth);
                _log.Debug("Added authentication " + auth);
                return;
            }

            _authentications.Remove(existing);
            _authentications.Add(auth);

            _log.Debug("Replaced authentication " + existing + " with " + auth);
        }

        public void Clear()
        {
            _authentications.Clear();
        }

        /// <summary>
        /// Returns "none" for an empty list; otherwise returns one line per entry.
        /// </summary>
        public override string ToString()
        {
            if (_authentications.Count == 0)
            {
                return "none";
            }

            StringBuilder sb = new StringBuilder();
            foreach (var e in _authentications)
            {
                sb.AppendLine(e.ToString());
            }

            return sb.ToString();
        }
    }
}
