using System.Collections.Concurrent;
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.ChargePoint.EventThread.Gui
{
    internal enum UrgencyLevel
    {
        /// <summary>
        /// This message doesn't really matter, only display it if possible
        /// </summary>
        Lowest,

        /// <summary>
        /// This message is important
        /// </summary>
        Normal,

        /// <summary>
        /// This message is really important, and should be shown immediately even if this means the charging session must stop
        /// </summary>
        Urgent,
    }

    internal enum InformationSource
    {
        /// <summary>
        /// The value 4 is skipped; keep the existing numbers if these values are stored or sent.
        /// </summary>
        Pfc = 1,
        Authentication = 2,
        Evse = 3,
        TopLevelEvent = 5,
    }

    /// <summary>
    /// Informs the GUI about important events that have happened, when appropriate
    /// </summary>
    internal interface IGuiInformant
    {
        /// <summary>
        /// The GUI controller consumes triggers from this queue.
        /// </summary>
        void Initialize(BlockingCollection<GuiTriggerEvent> eventQueue);
        void PfcProposeForDisplay(GuiTrigger guiTrigger, GuiTriggerData data);
        void EvseProposeForDisplay(GuiTrigger guiTrigger, EvseGuiTriggerData data);
        void AuthProposeForDisplay(GuiTrigger guiTrigger, GuiTriggerData displayInfo);
        void WakeUpDisplay();
        void InformGuiController();
        /// <summary>
        /// Reboot notices come through a separate entry point, apart from the other sources.
        /// </summary>
        void RebootRequestedEventProposeForDisplay(GuiTrigger guiTrigger, GuiTriggerData data);
    }
}
