/*
 * Gates drawing on the active screen controller: a render request reaches the GUI thread worker
 * only if it comes from the controller currently set as active. The constructor also adjusts the
 * global GUI constants for the G6+ model and for the Quarito flavour, and both adjustments apply
 * when both conditions hold.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;
using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.Gui.Presenter
{
    internal class Renderer : IRenderer
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private readonly IGuiThreadWorker _guiThreadWorker;

        public ChargePointModel Model { get; }

        /// <summary>
        /// Read and written under the same lock that Render takes, so switching the active
        /// controller cannot interleave with a render check.
        /// </summary>
        public ScreenController ActiveScreenController
        {
            get { lock(_lockActiveSCId) { return _activeScreenController; }  }
            set { lock(_lockActiveSCId) { _activeScreenController = value; } }
        }

        private readonly object _lockActiveSCId = new object();
        private ScreenController _activeScreenController;

        public Renderer(IGuiThreadWorker guiThreadWorker, ChargePointModel model)
        {
            _guiThreadWorker = guiThreadWorker;
            this.Model = model;
            if (model == ChargePointModel.G6P)
            {
                GuiConst.AdjustForG6Plus();
            }
            if (GuiSettingsProvider.Settings.Gui.GuiFlavour == GuiFlavour.ZenvibexQuarito) {
                GuiConst.AdjustForQuarito();
            }
        }

        public void Render(RenderRequest renderRequest)
        {
            // A null request is ignored silently.
            if (renderRequest == null)
                return;

            // Holding the lock while forwarding keeps the active controller fixed until the
            // request is handed to the worker.
            lock (_lockActiveSCId)
            {
                if (renderRequest.ScreenController == _activeScreenController)
                    _guiThreadWorker.Render(renderRequest);
                else
                    _log.Verbose("Could not render request {0}. {1} is currently active.", renderRequest.ScreenController.StateName, _activeScreenController);
            }
        }
    }
}
