/*
 * Shows finished-session figures as a carousel of slides for the EVSE stored under key 1 in the
 * charger data. The slide list comes from settings, using the public or the private list depending
 * on the GUI flavour, and at least one slide always exists. After activation a timer calls Next
 * every 8 seconds to move to the next slide. Ok pushes an AppStateChange to the thank-you screen
 * at the same level. Next is virtual so that a subclass can change how the carousel ends.
 */
using System;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Charging
{
    class Finished_PluggedController : CarouselScreenController
    {
        /// <summary>
        /// Used as the key in Evses[EvseId]; changing it selects other charger data.
        /// </summary>
        private const int EvseId = 1;
        private readonly ScreenControllerTimer _timer;

        /// <summary>
        /// The base gets no screens; BuildSlides fills Screens afterwards in this constructor.
        /// </summary>
        public Finished_PluggedController(ScreenControllerParams args) : base(args, Array.Empty<ScreenDefinition>())
        {
            _timer = CreateTimer();
            // Read once here; the label lambdas hold this object and read Energy and Range each
            // time their text is produced.
            var evse = CommHandler.GetChargerData().Evses[EvseId];

            BuildSlides(evse);

            // Ok leaves the carousel for the next screen instead of turning the slide.
            Map(ButtonFlags.Ok, NextScreen);
        }

        public override void Activate()
        {
            base.Activate();

            // The timer is armed on each activation; its third argument is true, and each tick
            // calls the virtual Next.
            _timer.Set(TimeSpan.FromSeconds(8), Next, true);
        }

        /// <summary>
        /// Here the slide always advances; an override can end the carousel instead.
        /// </summary>
        protected virtual void Next()
        {
            NextSlide();
        }

        /// <summary>
        /// nameof keeps the target state name in step with the class name. For example, it yields
        /// "Finished_ThankYouForChargingController". The current Level is passed on, and the
        /// payload is an empty GuiTriggerData.
        /// </summary>
        protected void NextScreen()
        {
            PushMessage(new AppStateChange()
            {
                AppId = AppId,
                StateName = nameof(Finished_ThankYouForChargingController),
                Level = Level,
                Data = new GuiTriggerData()
            });
        }

        /// <summary>
        /// A Public flavour reads PublicSlides; every other flavour reads PrivateSlides.
        /// </summary>
        private void BuildSlides(EvseData evseData)
        {
            var gui = GuiSettingsProvider.Settings.Gui;

            var slides = gui.GuiFlavour == GuiFlavour.Public
                ? gui.ChargingStatus.PublicSlides
                : gui.ChargingStatus.PrivateSlides;
            foreach (var type in slides)
            {
                // Names must match exactly, including case; unknown names are skipped and repeated
                // names add repeated slides, in list order.
                switch (type)
                {
                    case "ConsumedEnergy":
                        AddFinishedEnergyConsumedSlide(evseData);
                        break;
                    case "ChargedRange":
                        AddFinishedChargedRangeSlide(evseData);
                        break;
                    case "SessionTime":
                        AddFinishedSessionTimeSlide(evseData);
                        break;
                    case "Super":
                        AddFinishedSuperSlide(evseData);
                        break;
                }
            }

            // The fallback covers both an empty list and one with no known names, for example
            // ["Foo"], which still yields one energy slide.
            if (Screens.Count == 0)
            {
                AddFinishedEnergyConsumedSlide(evseData);
            }
        }

        private void AddFinishedEnergyConsumedSlide(EvseData evseData)
        {
            ScreenDefinition screen = new ScreenDefinition(
                "g7/session",
                null,
                new Label[] {
                    new Label
                    {
                        // Energy is formatted with the culture's NumberFormat into the message's
                        // number pattern when the text is requested.
                        Rect = GuiConst.DataRect,
                        GetText = c => string.Format(c.Format.NumberFormat, c.Messages.Charging_Finished_EnergyNumber, evseData.Energy),
                        Style = FontStyle.Data
                    },
                    new Label
                    {
                        GetText = c => c.Messages.Charging_Finished_Energy,
                        Style = FontStyle.Title
                    }
                },
                ButtonFlags.ChangeLanguage
            );

            Screens.Add(screen);
        }

        private void AddFinishedChargedRangeSlide(EvseData evseData)
        {
            ScreenDefinition screen = new ScreenDefinition(
                "g7/session",
                null,
                new Label[] {
                    new Label
                    {
                        // Range is formatted the same way, from the EVSE object held by the
                        // lambda.
                        Rect = GuiConst.DataRect,
                        GetText = c => string.Format(c.Format.NumberFormat, c.Messages.Charging_Finished_RangeNumber, evseData.Range),
                        Style = FontStyle.Data
                    },
                    new Label
                    {
                        GetText = c => c.Messages.Charging_Finished_Range,
                        Style = FontStyle.Title
                    }
                },
                ButtonFlags.ChangeLanguage
            );

            Screens.Add(screen);
        }

        private void AddFinishedSessionTimeSlide(EvseData evseData)
        {
            // Unlike the other slides, the duration is fixed here at build time; while EndTime is
            // null it is measured up to the UtcNow of this moment.
            TimeSpan duration = (evseData.EndTime ?? DateTime.UtcNow) - evseData.StartTime;
            ScreenDefinition screen = new ScreenDefinition(
                "g7/session",
                null,
                new Label[] {
                    new Label
                    {
                        // Whole days are folded into hours, so a duration of 1 day, 2 h, 5 min and
                        // 9 s is shown as 26, 5 and 9.
                        Rect = GuiConst.DataRect,
                        GetText = c => string.Format(c.Format.NumberFormat, c.Messages.Charging_Finished_TimeNumber,
                            24 * duration.Days + duration.Hours,
                            duration.Minutes,
                            duration.Seconds
                        ),
                        Style = FontStyle.Data
                    },
                    new Label
                    {
                        GetText = c => c.Messages.Charging_Finished_Time,
                        Style = FontStyle.Title
                    }
                },
                ButtonFlags.ChangeLanguage
            );

            Screens.Add(screen);
        }

        private void AddFinishedSuperSlide(EvseData evseData)
        {
            ScreenDefinition screen = new ScreenDefinition(
                "g7/session",
                "g7/finished",
                new Label[] {
                    new Label
                    {
                        // This slide pairs a title with the range in the Toggle style and adds the
                        // finished image.
                        GetText = c => c.Messages.Charging_Finished_SuperTitle,
                        Style = FontStyle.Title
                    },
                    new Label
                    {
                        GetText = c => string.Format(c.Format.NumberFormat, c.Messages.Charging_Finished_SuperRangeNumber, evseData.Range),
                        Style = FontStyle.Toggle
                    }
                },
                ButtonFlags.ChangeLanguage
            );

            Screens.Add(screen);
        }
    }
}
