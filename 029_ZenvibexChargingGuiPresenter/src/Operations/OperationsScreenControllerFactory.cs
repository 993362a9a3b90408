using Zenvibex.Charging.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations
{
    internal class OperationsScreenControllerFactory : ScreenControllerFactory
    {
        public OperationsScreenControllerFactory(ChargePointModel model) : base()
        {
            // Duo uses only its own namespace; other models search the general operation groups
            // and then the shared screen controllers.
            switch (model)
            {
                case ChargePointModel.Duo:
                    Namespaces = new[]
                    {
                        "Zenvibex.Charging.Gui.Presenter.Operations.Duo."
                    };
                    break;

                default:
                    Namespaces = new[]
                    {
                        "Zenvibex.Charging.Gui.Presenter.Operations.Authorization.",
                        "Zenvibex.Charging.Gui.Presenter.Operations.AttemptCharging.",
                        "Zenvibex.Charging.Gui.Presenter.Operations.Charging.",
                        "Zenvibex.Charging.Gui.Presenter.Operations.Login.",
                        "Zenvibex.Charging.Gui.Presenter.Operations.Charging.",
                        "Zenvibex.Charging.Gui.Presenter.Operations.Misc.",
                        "Zenvibex.Charging.Gui.Presenter.ScreenControllers."
                    };
                    break;
            }
        }
    }
}
