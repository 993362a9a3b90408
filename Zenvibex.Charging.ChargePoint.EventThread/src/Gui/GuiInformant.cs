/*
 * Gathers display proposals from top-level events, authentication, prepare-for-charging and EVSE
 * logic during one cycle, then turns them into GuiTriggerEvents on a blocking queue for the GUI.
 * Initialize must supply that queue first; until then InformGuiController only logs a warning. The
 * propose methods only add to a shared list. InformGuiController picks the most urgent
 * non-authentication proposal, expands it, appends every authentication proposal, sends the result
 * and empties the list for the next cycle. The flag setters drop a source's pending proposals
 * whenever that source switches between active and inactive.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Gui.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.ChargePoint.EventThread.Gui
{
    /// <summary>
    /// Collects proposed UI states, filters proposals and set's the application's UI state
    /// </summary>
    internal class GuiInformant : IGuiInformant
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private readonly List<DisplayProposal> _displayProposals = new List<DisplayProposal>();

        private BlockingCollection<GuiTriggerEvent> _eventQueue = null;

        private bool _isInitialized = false;

        private bool _isTopLevelEventActive = false;
        /// <summary>
        /// Changing the value discards pending top-level proposals before the new value is stored,
        /// while setting the same value leaves them. The authentication and PFC flags below work
        /// the same way for their own sources.
        /// </summary>
        private bool IsTopLevelEventActive
        {
            get => _isTopLevelEventActive;
            set
            {
                if (_isTopLevelEventActive != value)
                {
                    _displayProposals.RemoveAll(p => p.InformationSource == InformationSource.TopLevelEvent);
                }
                _isTopLevelEventActive = value;
            }
        }

        private bool _isAuthActive = false;
        private bool IsAuthActive
        {
            get => _isAuthActive;
            set
            {
                if (_isAuthActive != value)
                {
                    _displayProposals.RemoveAll(p => p.InformationSource == InformationSource.Authentication);
                }
                _isAuthActive = value;
            }
        }

        private bool _isPfcActive = false;
        private bool IsPfcActive
        {
            get => _isPfcActive;
            set
            {
                if (_isPfcActive != value)
                {
                    _displayProposals.RemoveAll(p => p.InformationSource == InformationSource.Pfc);
                }
                _isPfcActive = value;
            }
        }

        /// <summary>
        /// Set by WakeUpDisplay and reset at the end of every InformGuiController call, so a
        /// request lasts for one cycle only.
        /// </summary>
        private bool _wakeUpDisplay = false;

        public void Initialize(BlockingCollection<GuiTriggerEvent> eventQueue)
        {
            _eventQueue = eventQueue;
            _isInitialized = true;
        }

        public void RebootRequestedEventProposeForDisplay(GuiTrigger guiTrigger, GuiTriggerData data)
        {
            // Any trigger other than RebootRequested marks the top-level event inactive. A change
            // either way removes earlier top-level proposals before this one is added.
            IsTopLevelEventActive = (guiTrigger == GuiTrigger.RebootRequested);
            _displayProposals.Add(new DisplayProposal(InformationSource.TopLevelEvent, UrgencyLevel.Urgent, guiTrigger, data));
        }

        public void AuthProposeForDisplay(GuiTrigger guiTrigger, GuiTriggerData displayInfo)
        {
            // In plug-and-charge mode, auth proposals are dropped and IsAuthActive is left as
            // it was.
            if (ChargePointSettingsProvider.Settings.Authorization.Type == AuthorizationType.PlugAndCharge)
            {
                return;
            }
            // Swipe, touch and paused prompts mark authentication active, and any other trigger
            // marks it inactive. For example, a swipe prompt followed by a different auth trigger
            // flips the flag, so only the second proposal remains.
            if ( guiTrigger == GuiTrigger.AuthSwipeRfidCardUsingTypeAHardware
                 || guiTrigger == GuiTrigger.AuthTouchCardUsingTypeATouch
                 || guiTrigger == GuiTrigger.AuthChargingPaused)
            {
                IsAuthActive = true;
            }
            else
            {
                IsAuthActive = false;
            }
            _displayProposals.Add(new DisplayProposal(InformationSource.Authentication, UrgencyLevel.Lowest, guiTrigger, displayInfo));
        }

        public void PfcProposeForDisplay(GuiTrigger guiTrigger, GuiTriggerData displayInfo)
        {
            // Average-power-peak and error triggers mark PFC inactive, and every other trigger
            // marks it active; a change clears older PFC proposals first.
            if (guiTrigger == GuiTrigger.PfcAveragePowerPeak || guiTrigger == GuiTrigger.PfcError)
            {
                IsPfcActive = false;
            }
            else
            {
                IsPfcActive = true;
            }
            _displayProposals.Add(new DisplayProposal(InformationSource.Pfc, UrgencyLevel.Lowest, guiTrigger, displayInfo));
        }

        public void EvseProposeForDisplay(GuiTrigger guiTrigger, EvseGuiTriggerData data)
        {
            UrgencyLevel urgencyLevel = UrgencyLevel.Normal;
            // Faulted, unavailable-unplug and authentication-required states get Urgent, while
            // every other EVSE trigger keeps Normal.
            if (guiTrigger == GuiTrigger.EvseFaulted ||
                guiTrigger == GuiTrigger.EvseUnavailableUnplugCable ||
                guiTrigger == GuiTrigger.EvseAuthenticationRequired)
            {
                urgencyLevel = UrgencyLevel.Urgent;
            }

            //If anyone already proposed this Evse state for this evse, don't add it again.
            if (_displayProposals.Where(p => p.InformationSource == InformationSource.Evse && p.GuiTrigger == guiTrigger &&
            ((p.Data is EvseGuiTriggerData) && ((EvseGuiTriggerData)p.Data).EvseId == data.EvseId)).Any())
            {
                return;
            }
            // Duplicates are matched on both trigger and EvseId, so the same trigger for two EVSEs
            // gives two proposals.
            _displayProposals.Add(new DisplayProposal(InformationSource.Evse, urgencyLevel, guiTrigger, data));
        }

        public void WakeUpDisplay()
        {
            _wakeUpDisplay = true;
        }

        public void InformGuiController()
        {
            if (!_isInitialized)
            {
                _log.Warn("InformGuiController was called but GuiInformant is not yet initialized.");
                return;
            }
            if (_eventQueue == null)
            {
                _log.Warn("InformGuiController was called but _eventQueue is null.");
                return;
            }
            //Choose a UI state based on urgency.
            var displayProposal = ChooseDisplayProposal();
            // ToList materialises the deferred query now, because _displayProposals is cleared
            // before this method returns.
            var events = GetAllGuiTriggerEventsFor(displayProposal).ToList();
            // Authentication proposals are never picked by ChooseDisplayProposal, but all of them
            // are sent anyway, after the chosen events.
            events.AddRange(_displayProposals
                .Where(p => p.InformationSource == InformationSource.Authentication)
                .Select(p => new GuiTriggerEvent(p.GuiTrigger, p.Data)));

            // Serialising only happens at Trace level, even though the message is written with
            // Debug.
            if (_log.LoggingLevel >= LoggingLevel.Trace)
            {
                _log.Debug("Sending GuiTriggerEvents:\n{0}", JsonHelper.Serialize(events));
            }

            if (events.Count > 0)
            {
                foreach (var evt in events)
                {
                    // Events are skipped once the queue is marked complete for adding, since
                    // BlockingCollection.Add would then throw.
                    if (!_eventQueue.IsAddingCompleted)
                    {
                        _eventQueue.Add(evt);
                    }
                }
            }
            else if(_wakeUpDisplay)
            {
                // A wake-up is sent only in a cycle where no proposal produced any event.
                if (!_eventQueue.IsAddingCompleted)
                {
                    _eventQueue.Add(new GuiTriggerEvent() { GuiTrigger = GuiTrigger.WakeUpDisplay });
                }
            }
            // Both are reset even when nothing was sent, so proposals and wake-up requests never
            // carry over into the next cycle.
            _wakeUpDisplay = false;
            _displayProposals.Clear();
        }

        /// <summary>
        /// For an EVSE choice, every EVSE proposal with the same EvseId is returned, whatever its
        /// urgency; other sources give just the chosen proposal. A null proposal, meaning only
        /// authentication proposals or none at all, gives an empty list.
        /// </summary>
        private IEnumerable<GuiTriggerEvent> GetAllGuiTriggerEventsFor(DisplayProposal proposal)
        {
            if (proposal == null)
            {
                return new List<GuiTriggerEvent>();
            }

            if (proposal.InformationSource == InformationSource.Evse)
            {
                var evseData = (EvseGuiTriggerData)proposal.Data;
                // The cast holds because EVSE proposals only come from EvseProposeForDisplay,
                // whose data parameter is EvseGuiTriggerData.
                return _displayProposals.Where(p => p.InformationSource == InformationSource.Evse && ((EvseGuiTriggerData)p.Data).EvseId == evseData.EvseId)
                    .Select(p => new GuiTriggerEvent(p.GuiTrigger, p.Data));
            }
            else
            {
                return new List<GuiTriggerEvent>() { new GuiTriggerEvent(proposal.GuiTrigger, proposal.Data) };
            }
        }

        /// <summary>
        /// Returns the non-authentication proposal with the highest UrgencyLevel value, or null if
        /// there is none. Because the comparison is &gt;=, a later proposal wins a tie: with two
        /// Urgent proposals, the second one added is chosen.
        /// </summary>
        private DisplayProposal ChooseDisplayProposal()
        {
            DisplayProposal chosenProposal = null;
            foreach(var proposal in _displayProposals)
            {
                if (proposal.InformationSource != InformationSource.Authentication)
                {
                    if (chosenProposal == null || proposal.UrgencyLevel >= chosenProposal.UrgencyLevel)
                    {
                        chosenProposal = proposal;
                    }
                }
            }
            if (_log.LoggingLevel >= LoggingLevel.Trace)
            {
                _log.Debug("ChooseDisplayProposal chose: \n{0}\nWhile IsTopLevelEventActive={1} IsAuthActive={2} IsPfcActive={3}\nAll proposals:\n{4}", JsonHelper.Serialize(chosenProposal), IsTopLevelEventActive, IsAuthActive, IsPfcActive, JsonHelper.Serialize(_displayProposals));
            }
            return chosenProposal;
        }
    }
}
