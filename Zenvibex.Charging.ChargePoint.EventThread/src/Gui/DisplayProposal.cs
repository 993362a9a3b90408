using Zenvibex.Charging.ChargePoint.EventThread.Gui;
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.ChargePoint.EventThread.Gui
{
    /// <summary>
    /// A display proposal object used by the GuiInformant, to collect all the proposed UI states for each second
    /// </summary>
    internal class DisplayProposal
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DisplayProposal"/> class.
        /// </summary>
        /// <param name="informationSource">The information source.</param>
        /// <param name="urgencyLevel">The urgency level.</param>
        /// <param name="guiTrigger">The GUI trigger.</param>
        /// <param name="data">The data.</param>
        public DisplayProposal(InformationSource informationSource, UrgencyLevel urgencyLevel, GuiTrigger guiTrigger, GuiTriggerData data)
        {
            // The proposal only carries values; GuiInformant holds the list and decides which one
            // is shown.
            InformationSource = informationSource;
            UrgencyLevel = urgencyLevel;
            GuiTrigger = guiTrigger;
            Data = data;
        }

        /// <summary>
        /// Gets or sets the information source.
        /// </summary>
        /// <value>
        /// The information source.
        /// </value>
        public InformationSource InformationSource { get; set; }
        /// <summary>
        /// Gets or sets the urgency level.
        /// </summary>
        /// <value>
        /// The urgency level.
        /// </value>
        public UrgencyLevel UrgencyLevel { get; set; }

        /// <summary>
        /// Gets or sets the GUI trigger.
        /// </summary>
        /// <value>
        /// The GUI trigger.
        /// </value>
        public GuiTrigger GuiTrigger { get; set; }
        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>
        /// The data.
        /// </value>
        public GuiTriggerData Data { get; set; }
    }
}
