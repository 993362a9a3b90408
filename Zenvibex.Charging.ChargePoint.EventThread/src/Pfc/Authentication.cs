/*
 * Records one attempt to authenticate a charging transaction. It maps the identification type to
 * an AuthenticationType, starts a stopwatch at construction, and carries mutable results such as
 * status, tags and user ids that other code fills in as the attempt progresses. Every status
 * change is logged.
 */
using System.Diagnostics;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.EventThread.Pfc
{
    /// <summary>
    /// Class stores information about transaction authentication
    /// </summary>
    internal class Authentication
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        /// <summary>
        /// Backing field for Status, so that every assignment goes through the logging setter.
        /// </summary>
        private AuthenticationStatus _status;

        /// <summary>
        /// The stopwatch starts here, so an authentication's age is measured from when the object
        /// was created, not from when it succeeded.
        /// </summary>
        public Authentication(UserIdentificationType type)
        {
            UserIdentificationType = type;
            AuthenticationType = ToAuthenticationType(type);
            TimeSinceStarted = new Stopwatch();
            TimeSinceStarted.Start();
            IsTemporaryUserId = false;
        }

        /// <summary>
        /// AuthenticationList orders successful entries by this elapsed time to prefer the newest
        /// one.
        /// </summary>
        public Stopwatch TimeSinceStarted { get; private set; }

        public long? ChargingReservationId { get; set; } = null;

        public AuthenticationType AuthenticationType { get; private set; }

        public UserIdentificationType UserIdentificationType { get; private set; }

        public int? EvseId { get; set; }

        public AuthenticationStatus Status
        {
            get => _status;
            // The new value is logged even when it equals the old one.
            set
            {
                _status = value;
                _log.Debug("{0} AuthenticationStatus: {1}", AuthenticationType, _status);
            }
        }

        /// <summary>
        /// Only valid if Status is Success. Filled when credentials are verified
        /// via authorization request
        /// </summary>
        public ChargingAuthorizationStatus? AuthorizationResult { get; set; }

        public IdTag IdTag { get; set; }

        public IdTag? ParentIdTag { get; set; }

        public long? UserId { get; set; }

        public long? UserIdentificationId { get; set; }

        /// <summary>
        /// This Id can only be used locally.
        /// So, for example, PIN code and certificate only
        /// </summary>
        public bool IsTemporaryUserId { get; set; }

        public int? ConnectorId { get; set; }

        /// <summary>
        /// Maps each known identification type to its matching authentication type.
        /// </summary>
        private AuthenticationType ToAuthenticationType(UserIdentificationType type)
        {
            switch (type)
            {
                case UserIdentificationType.IdToken:
                    return AuthenticationType.RfidCard;

                case UserIdentificationType.Remote:
                    return AuthenticationType.Remote;

                case UserIdentificationType.PinCode:
                    return AuthenticationType.PinCode;

                case UserIdentificationType.CarId:
                    return AuthenticationType.CarId;

                case UserIdentificationType.PlugAndCharge:
                    return AuthenticationType.PlugAndCharge;

                case UserIdentificationType.CreditCard:
                    return AuthenticationType.CreditCard;
            }

            // Any identification type not matched above falls back to RfidCard.
            return AuthenticationType.RfidCard;
        }

        /// <summary>
        /// Used in the list's log output, for example "PinCode: Success".
        /// </summary>
        public override string ToString()
        {
            return $"{AuthenticationType}: {Status}";
        }
    }
}
