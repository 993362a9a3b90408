/*
 * Shows the faulted-charger screen: a title plus a detail line whose text is rebuilt from live
 * charger data each time its GetText lambda runs, using the EVSE id carried in the payload.
 * GetFaultText picks one message by testing charger-wide fault flags first, then the EVSE's own
 * flags, and only then hands the connector fault to GetConnectorFaultText. Both helpers are static
 * and take a Culture, so they depend only on their arguments. The screen has a help button whose
 * page shows the support text, and OpenScreenSaver is assigned as its timeout action.
 */
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;
using ChargerData = Zenvibex.Charging.Gui.Common.ChargerData;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Misc
{
    internal class InFaultController : MinimalScreenController
    {
        public InFaultController(ScreenControllerParams args) : base(args)
        {
            // The payload is cast with as, so a missing or differently typed payload leaves data
            // null, and the detail label then falls back to the unknown-fault text instead of
            // throwing.
            EvseGuiTriggerData data = args.Payload as EvseGuiTriggerData;
            Screen = new ScreenDefinition("g7/error", "g7/cross", new[]
            {
                new Label
                {
                    GetText = _ => CultureProvider.Current.Messages.ScreenSaver_InFault,
                    Style = FontStyle.Title
                },
                new Label
                {
                    Rect = GuiConst.ScreenSaverDetailsRect,
                    GetText = c =>
                    {
                        if (data == null) return c.Messages.ScreenSaver_InFault_Unknown;
                        // Charger data is fetched inside the lambda, so every call reflects the
                        // current fault state rather than the state when the controller was built.
                        var chargerData = CommHandler.GetChargerData();
                        return GetFaultText(c, chargerData, data.EvseId);
                    }
                }
            }, ButtonFlags.Help);
            TimeoutAction = OpenScreenSaver;

        }

        /// <summary>
        /// Checks run in a fixed priority and the first match wins: for example, a charger with
        /// LowVoltage set whose EVSE also has UnknownError shows the low-voltage text, because
        /// charger-wide flags are tested before any EVSE flag.
        /// </summary>
        public static string GetFaultText(Culture c, Common.ChargerData data, int evseId)
        {
            if ((data.FaultFlags & FaultFlags.StartFailed) != 0)
            {
                return c.Messages.ScreenSaver_InFault_StartFailed;
            }

            if ((data.FaultFlags & FaultFlags.EnergyMeterSetupFailure) != 0)
            {
                return c.Messages.ScreenSaver_InFault_EnergyMeterFailure;
            }

            if ((data.FaultFlags & FaultFlags.LowVoltage) != 0)
            {
                return c.Messages.ScreenSaver_InFault_LowVoltage;
            }

            // Reached only when no charger-wide flag is set; evseId has to be present in Evses for
            // this lookup to succeed.
            EvseData evseData = data.Evses[evseId];

            if ((evseData.FaultFlags & EvseFaultFlags.UnknownError) != 0)
            {
                return c.Messages.ScreenSaver_InFault_Unknown;
            }

            if ((evseData.FaultFlags & EvseFaultFlags.EnergyMeterFailure) != 0)
            {
                return c.Messages.ScreenSaver_InFault_EnergyMeterFailure;
            }

            if ((evseData.FaultFlags & EvseFaultFlags.LowVoltage) != 0)
            {
                return c.Messages.ScreenSaver_InFault_LowVoltage;
            }

            // No EVSE flag matched, so the connector fault alone decides the text.
            return GetConnectorFaultText(c, evseData.ConnectorFault);
        }

        public static string GetConnectorFaultText(Culture c, ConnectorFault fault)
        {
            switch (fault)
            {
                case ConnectorFault.ConnectorDidntLock:
                    return c.Messages.EvseError_ConnectorDidntLock;
                case ConnectorFault.ContactorNotTurnOn:
                    return c.Messages.EvseError_ContactorNotTurnOn;
                case ConnectorFault.ContactorWelding:
                    return c.Messages.EvseError_ContactorWelding;
                case ConnectorFault.CpLineGroundingFault:
                    return c.Messages.EvseError_CpLineGroundingFault;
                case ConnectorFault.CpVoltageOutOfRange:
                    return c.Messages.EvseError_CpVoltageOutOfRange;
                case ConnectorFault.CriticalError:
                    return c.Messages.EvseError_CriticalError;
                case ConnectorFault.DiodeInCarMalfunction:
                    return c.Messages.EvseError_DiodeInCarMalfunction;
                case ConnectorFault.PhasesLostDuringCharging:
                    return c.Messages.EvseError_PhasesLostDuringCharging;
                case ConnectorFault.PpLineOutOfRange:
                    return c.Messages.EvseError_PpLineOutOfRange;
                // AC and DC leakage share one message, as do the two leakage control errors, so
                // the screen does not tell the current type apart.
                case ConnectorFault.AcLeakageDetected:
                    return c.Messages.EvseError_LeakageDetected;
                case ConnectorFault.DcLeakageDetected:
                    return c.Messages.EvseError_LeakageDetected;
                case ConnectorFault.DcLeakageControlError:
                    return c.Messages.EvseError_LeakageDetectionError;
                case ConnectorFault.AcLeakageControlError:
                    return c.Messages.EvseError_LeakageDetectionError;
                case ConnectorFault.ProtectionTriggered:
                    return c.Messages.EvseError_ProtectionTripped;
                // Any connector fault not listed above shows the generic unknown-fault text.
                default:
                    return c.Messages.ScreenSaver_InFault_Unknown;
            }
        }

        protected override HelpScreenData GetHelpScreenData()
        {
            HelpScreenData data = new HelpScreenData();
            data.Labels = new[]
            {
                new Label
                {
                    // The ?? guard hands string.Format an empty template when the support text is
                    // missing, because a null format string makes string.Format throw
                    // ArgumentNullException; SupportContact fills {0} when the template has it.
                    GetText = c => string.Format(c.Messages.Help_SupportText ?? "",
                        GuiSettingsProvider.Settings.Authorization.SupportContact)
                }
            };
            return data;
        }
    }
}
