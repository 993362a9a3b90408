/*
 * Shows a live power readout for one EVSE: a slider of delivered power against the configured
 * maximum, the vehicle and EVSE limits, and support and language buttons. The constructor fixes
 * the EVSE id and the maximum in kW. Activate builds the first screen and starts a one-second
 * timer, and each tick rebuilds the whole screen definition from a fresh charger data snapshot and
 * renders it. TextForEvseState maps an EVSE state to a culture-dependent label and is also called
 * by the connector error screen.
 */
using System;
using System.Linq;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.ChargePoint.Settings.Culture;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
    class Duo_ConnectorStatus : MinimalScreenController, ICanGoBack
    {
        private const int SupportButtonId = 1;
        private const int ChangeLanguageId = 2;

        public ScreenController PreviousController { get; set; }

        private readonly object _screenLock = new object();

        private readonly ScreenControllerTimer _statusTimer;
        private readonly int _evseId;
        private readonly float _maxPower;
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private static readonly TimeSpan StatusUpdateInterval = TimeSpan.FromSeconds(1);

        /// <summary>
        /// A subclass that returns true gets a blank placeholder label instead of the support
        /// button, and no Back button flag is set.
        /// </summary>
        protected virtual bool IsStartingStatus => false;

        public Duo_ConnectorStatus(ScreenControllerParams args)
            : base(args)
        {
            // This is a direct cast, so the payload must be EvseGuiTriggerData or construction
            // throws. GetEvseById must also find the EVSE, because en is dereferenced right after.
            var data = (EvseGuiTriggerData)args.Payload;
            var en = GuiSettingsProvider.Settings.Evses.GetEvseById(data.EvseId);
            _evseId = data.EvseId;
            // The maximum comes from the first connector's CustomMaxCurrent and is converted to kW
            // as three-phase unless the grid connection is single phase. It is the full-scale
            // value of the slider and the grey figure under it.
            _maxPower = Utils.ToKw((float)en.Connectors.First().CustomMaxCurrent, !en.GridConnection.ConnectedToASinglePhase);

            _statusTimer = CreateTimer();

            TimeoutAction = Back;

            MapToTransition(SupportButtonId, "Duo_SupportPage", UiLevel.Level2, new EvseGuiTriggerData(_evseId));
            MapToTransition(ChangeLanguageId, nameof(LanguageScreenController), UiLevel.Level2, null);
        }

        public override void Activate()
        {
            base.Activate();
            // The constructor sets no Screen, so an update runs once right away and there is
            // something to render before the first timer tick.
            OnStatusUpdate();
            _statusTimer.Set(StatusUpdateInterval, OnStatusUpdate, true);
        }

        private void OnStatusUpdate()
        {
            try
            {
                var chargerData = CommHandler.GetChargerData();
                // Evses is indexed by EVSE id, so a missing entry throws into the catch below. Any
                // failure is logged with an empty message and swallowed, and the last rendered
                // screen stays up.
                var evseData = chargerData.Evses[this._evseId];

                // Serialises replacing Screen between the immediate call from Activate and the
                // timer ticks. Render runs after the lock is released.
                lock (_screenLock)
                {
                    BuildScreen(evseData);
                }

                Render();
            }
            catch (Exception ex)
            {
                _log.Error(ex, "");
            }
        }

        /// <summary>
        /// Rebuilds the whole definition from one snapshot. The lambdas capture evseData, so every
        /// text shows that tick's values until the next rebuild.
        /// </summary>
        private void BuildScreen(EvseData evseData)
        {
            var statusText = TextForEvseState(evseData.EvseState);

            // Slider Value, Target and Limit are the power, the EVSE target and the session
            // maximum as fractions of _maxPower, capped at 1. With an 11 kW maximum, 5.5 kW gives
            // 0.5 and 13 kW gives 1. Numbers use the culture's format provider with one decimal,
            // so 7.46 shows as 7.5.
            this.Screen = new ScreenDefinition(
                "g6p/plain",
                null,
                new[] {
                    new Label
                    {
                        Rect = new Rect(30, 20, 680, 40),
                        GetText = c => String.Format(c.Messages.Duo_ConnectorStatusTitle, _evseId, statusText(c)),
                        Style = FontStyle.Title,
                    },
                    new Label
                    {
                        Rect = new Rect(80, 110, 280, 280),
                        Kind = LabelKind.Slider,
                        Value = Math.Min(1f, evseData.Power / this._maxPower),
                        Target = Math.Min(1f, evseData.Target / this._maxPower),
                        Limit = Math.Min(1f, evseData.SessionMax / this._maxPower),
                        Colour = new Colour((byte)0x99, (byte)0x99, (byte)0x99, (byte)0xff)
                    },
                    new Label
                    {
                        Rect = new Rect(80, 160, 280, 40),
                        GetText = c => string.Format(c.Format, "{0:0.0}", evseData.Power),
                        Style = FontStyle.Data
                    },
                    new Label
                    {
                        Rect = new Rect(80, 260, 280, 40),
                        GetText = c => $"kW",
                    },
                    new Label
                    {
                        Rect = new Rect(200, 320, 160, 40),
                        GetText = c => string.Format(c.Format, "{0:0.0}", _maxPower),
                        Colour = new Colour((byte)0x99, (byte)0x99, (byte)0x99, (byte)0xff)
                    },
                    new Label
                    {
                        Rect = new Rect(430, 240, 64, 64),
                        Kind = LabelKind.Icon,
                        GetText = _ => "g6p/carCurrentCharging",
                    },
                    new Label
                    {
                        Rect = new Rect(500, 245, 280, 40),
                        GetText = c => string.Format(c.Format, c.Messages.Duo_ConnectorStatusVehicleMax, evseData.SessionMax),
                        Alignment = Alignment.Left
                    },
                    new Label
                    {
                        Rect = new Rect(430, 310, 64, 64),
                        Kind = LabelKind.Icon,
                        GetText = _ => "g6p/powerCurrentCharging",
                    },
                    new Label
                    {
                        Rect = new Rect(500, 315, 280, 40),
                        GetText = c => string.Format(c.Format, c.Messages.Duo_ConnectorStatusEvseMax, evseData.Target),
                        Alignment = Alignment.Left
                    },
                    IsStartingStatus
                        ? new Label()
                        : new Label
                          {
                              Rect = new Rect(220, 400, 360, 66),
                              GetText = c => c.Messages.Duo_ConnectorStatusSupportButton,
                              Style = FontStyle.Title,
                              Flags = LabelFlags.GreyButton,
                              Id = SupportButtonId
                          },
                    new Label
                    {
                        Rect = GuiConst.ChangeLanguageLabelRect,
                        GetText = c => c.Messages.LangCode.ToUpper(),
                        Id = ChangeLanguageId
                    }
                },
                (IsStartingStatus ? ButtonFlags.None : ButtonFlags.Back) | ButtonFlags.ChangeLanguage);
        }

        /// <summary>
        /// Returns a function instead of a string, so the text is resolved in the culture active
        /// when the label is drawn. Any state not listed falls back to the unknown text.
        /// </summary>
        public static Func<Culture, string> TextForEvseState(EvseState state)
        {
            switch (state)
            {
                case EvseState.Available:
                    return c => c.Messages.Duo_StatusAvailable;
                case EvseState.Charging:
                    return c => c.Messages.Duo_StatusCharging;
                case EvseState.InFault:
                    return c => c.Messages.Duo_StatusFaulted;
                case EvseState.Finishing:
                    return c => c.Messages.Duo_StatusFinishing;
                case EvseState.Preparing:
                    return c => c.Messages.Duo_StatusPreparing;
                case EvseState.Reserved:
                    return c => c.Messages.Duo_StatusReserved;
                case EvseState.Unavailable:
                    return c => c.Messages.Duo_StatusUnavailable;
                case EvseState.SuspendedEv:
                    return c => c.Messages.Duo_StatusSuspendedEV;
                case EvseState.SuspendedEvse:
                    return c => c.Messages.Duo_StatusSuspendedEVSE;
                default:
                    return c => c.Messages.Duo_StatusUnknown;
            }
        }
    }
}
