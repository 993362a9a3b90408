/*
 * Pairs a PfcTrigger with optional GUI trigger data. TriggerData stays null when none is supplied.
 */
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.ChargePoint.EventThread.Pfc
{
    internal class PfcTriggerCombo
    {
        public PfcTriggerCombo(PfcTrigger pfcTrigger, GuiTriggerData? triggerData = null)
        {
            PfcTrigger = pfcTrigger;
            TriggerData = triggerData;
        }

        public PfcTrigger PfcTrigger { get; set; }
        public GuiTriggerData? TriggerData { get; set; }
    }
}
