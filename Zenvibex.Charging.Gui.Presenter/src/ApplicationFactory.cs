/*
 * Builds an Application for an app id by picking the screen controller factory that matches the id
 * and passing it, with the renderer, to the Application constructor. The charge point model is
 * read from ChargePointModelProvider on each call and handed only to the Operations factory.
 */
using System;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.Operations;
using Zenvibex.Charging.Gui.Presenter.Presenter;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter
{
    /// <summary>
    /// Builds an Application with the screen controller factory that matches its id.
    /// </summary>
    internal static class ApplicationFactory
    {
        public static Application Create(AppId id, IRenderer renderer, CommHandler commHandler)
        {
            var model = ChargePointModelProvider.Model;
            var screenControllerFactory = GetScreenControllerFactory(id, model);

            return new Application(id, renderer, screenControllerFactory);
        }

        private static IScreenControllerFactory GetScreenControllerFactory(AppId id, ChargePointModel model)
        {
            // Presenter and System share one factory type, and each call creates a new factory
            // instance, so two Applications never share one.
            switch (id)
            {
                case AppId.Operations:   return new OperationsScreenControllerFactory(model);
                case AppId.Presenter:
                case AppId.System:       return new PresenterScreenControllerFactory();
                // Shell and any unlisted id have no factory here and throw.
                case AppId.Shell:
                default:
                    throw new ArgumentOutOfRangeException(nameof(id), id, null);
            }
        }
    }
}
