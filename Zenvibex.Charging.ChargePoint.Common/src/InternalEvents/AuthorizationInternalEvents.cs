using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Common.InternalEvents
{
    /// <summary>
    /// One identification on its way through authorization. It is a class, so every event built
    /// from it shares and sees the same data.
    /// </summary>
    public class AuthorizationEventData
    {
        public IdTag IdTag { get; set; }
        public IdTag? ParentIdTag { get; set; }
        public UserIdentificationType UserIdentificationType { get; set; }
        public long? UserId { get; set; }
        public long? UserIdentificationId { get; set; }
        public long ChargingAuthorizationId { get; set; }
        public long? ChargingReservationId { get; set; }
        public int? ChargingReservationConnectorId { get; set; }
        /// <summary>
        /// The connector the identification is meant for; null while not known.
        /// </summary>
        public int? ConnectorId { get; set; }

        public AuthorizationEventData(IdTag idTag, UserIdentificationType userIdentificationType, int? connectorId = null)
        {
            IdTag = idTag;
            UserIdentificationType = userIdentificationType;
            ConnectorId = connectorId;
        }
    }

    public class RfidCardSwipedInternalEvent : InternalEvent
    {
        public IdTag IdTag { get; }
        /// <summary>
        /// Set when the swipe is for a known EVSE, as a Modbus start is.
        /// </summary>
        public int? EvseId { get; }

        public RfidCardSwipedInternalEvent(IdTag idTag, int? evseId = null)
        {
            IdTag = idTag;
            EvseId = evseId;
        }
    }

    public class AuthenticationCancelledInternalEvent : InternalEvent
    {
        public enum CancellationCause
        {
            ThroughGui,
            OnTimeout,
            OnRfidCardSwipedAgain
        }

        public CancellationCause Cause { get; }
        public UserIdentificationType? UserIdentificationType { get; set; }
        public IdTag? IdTag { get; set; }

        public AuthenticationCancelledInternalEvent() : this(CancellationCause.ThroughGui)
        {
        }

        public AuthenticationCancelledInternalEvent(CancellationCause cause, UserIdentificationType? userIdentificationType = null, IdTag? idTag = null)
        {
            Cause = cause;
            UserIdentificationType = userIdentificationType;
            IdTag = idTag;
        }
    }

    public class AuthenticationWorkflowIdleInternalEvent : InternalEvent
    {
    }

    public class PfcTimeoutInternalEvent : InternalEvent
    {
    }

    /// <summary>
    /// Base of the events that carry the data of one authorization.
    /// </summary>
    public abstract class AuthorizationInternalEvent : InternalEvent
    {
        public AuthorizationEventData Data { get; }

        protected AuthorizationInternalEvent(AuthorizationEventData data)
        {
            Data = data;
        }
    }

    public class AuthorizationStartedInternalEvent : AuthorizationInternalEvent
    {
        public AuthorizationStartedInternalEvent(AuthorizationEventData data) : base(data)
        {
        }
    }

    public class AuthorizationFailedInternalEvent : AuthorizationInternalEvent
    {
        public ChargingAuthorizationStatus AuthorizationResult { get; }

        public AuthorizationFailedInternalEvent(AuthorizationEventData data, ChargingAuthorizationStatus authorizationResult) : base(data)
        {
            AuthorizationResult = authorizationResult;
        }
    }

    /// <summary>
    /// The authorization was accepted. Each EVSE marks whether the identification runs its session
    /// (UsedOnEvseId) or whether it is free (HasFreeEvse); the post processor then raises one of
    /// the two events below.
    /// </summary>
    public class SomeAuthorizationAcceptedInternalEvent : AuthorizationInternalEvent
    {
        public ChargingAuthorizationStatus AuthorizationResult { get; }
        public int? UsedOnEvseId { get; set; }
        public bool HasFreeEvse { get; set; }

        public SomeAuthorizationAcceptedInternalEvent(AuthorizationEventData data, ChargingAuthorizationStatus authorizationResult) : base(data)
        {
            AuthorizationResult = authorizationResult;
        }
    }

    public class NewAuthorizationAcceptedInternalEvent : AuthorizationInternalEvent
    {
        public ChargingAuthorizationStatus AuthorizationResult { get; }

        public NewAuthorizationAcceptedInternalEvent(AuthorizationEventData data, ChargingAuthorizationStatus authorizationResult) : base(data)
        {
            AuthorizationResult = authorizationResult;
        }
    }

    public class AuthorizationAcceptedDuringChargingInternalEvent : AuthorizationInternalEvent
    {
        public int? UsedOnEvseId { get; }

        public AuthorizationAcceptedDuringChargingInternalEvent(AuthorizationEventData data, int? usedOnEvseId) : base(data)
        {
            UsedOnEvseId = usedOnEvseId;
        }
    }

    public class AuthorizedAndReadyToChargeInternalEvent : AuthorizationInternalEvent
    {
        public AuthorizedAndReadyToChargeInternalEvent(AuthorizationEventData data) : base(data)
        {
        }
    }

    public class AuthorizedButReservedInternalEvent : AuthorizationInternalEvent
    {
        public AuthorizedButReservedInternalEvent(AuthorizationEventData data) : base(data)
        {
        }
    }

    /// <summary>
    /// The payment terminal preauthorized a card for a connector.
    /// </summary>
    public class PaymentPreauthorizedInternalEvent : InternalEvent
    {
        public IdTag IdTag { get; }
        public int ConnectorId { get; }

        public PaymentPreauthorizedInternalEvent(IdTag idTag, int connectorId)
        {
            IdTag = idTag;
            ConnectorId = connectorId;
        }
    }
}
