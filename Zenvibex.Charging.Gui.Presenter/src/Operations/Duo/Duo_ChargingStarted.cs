/*
 * Shows a charging-started confirmation, either a random commercial image or a fixed tick screen.
 * On timeout or a tap it moves to the starting-connector-status screen for the same EVSE.
 */
using System;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
    internal class Duo_ChargingStarted : MinimalScreenController
    {
        private readonly int _evseId;

        public Duo_ChargingStarted(ScreenControllerParams args) : base(args)
        {
            var trigger = args.Payload as EvseGuiTriggerData;
            // Falls back to EVSE 1 when the payload is missing or is not EvseGuiTriggerData.
            _evseId = trigger?.EvseId ?? 1;

            var repo = CommercialRepositoryFactory.Create();
            var commercial = repo.GetRandomCommercialImage();
            // Without a commercial image the tick screen stays for a fixed four seconds; with one,
            // the configured commercials timeout applies instead.
            if (commercial == null)
            {
                Screen = new ScreenDefinition("g6p/charging-charging", null, new[]
                {
                    new Label { Rect = new Rect(20, 100, 760, 80), GetText = c => c.Messages.Duo_ChargingStartedTitle, Style = FontStyle.Title },
                    new Label { Rect = new Rect(20, 250, 760, 100), GetText = _ => "g6p/tick", Kind = LabelKind.Icon },
                }, ButtonFlags.None);

                Timeout = TimeSpan.FromSeconds(4);
            }
            else
            {
                Screen = new ScreenDefinition(commercial, buttons: ButtonFlags.None);
                Timeout = GuiSettingsProvider.Settings.Gui.CommercialsTimeout;
            }
            TimeoutAction = GoToNextScreen;
            // Both the timeout and a blank tap go to the next screen, so the user can skip the
            // wait.
            MapBlank(GoToNextScreen);
        }

        private void GoToNextScreen()
        {
            TransitionTo("Duo_StartingConnectorStatus", Level, new EvseGuiTriggerData(_evseId));
        }
    }
}
