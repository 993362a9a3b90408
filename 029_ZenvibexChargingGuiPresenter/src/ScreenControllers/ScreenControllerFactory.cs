using System;
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.Gui.Presenter.ScreenControllers
{
    abstract class ScreenControllerFactory : IScreenControllerFactory
    {
        protected string[] Namespaces;
        
        public ScreenController Create(string stateName, UiLevel level, AppId appId, GuiTriggerData payload)
        {
            Type controllerType = Type.GetType(stateName);

            ScreenController CreateScreenController()
            {
                ScreenControllerParams args = new ScreenControllerParams
                {
                    StateName = stateName,
                    Level = level,
                    AppId = appId,
                    CommHandler = CommHandlerProvider.Instance,
                    Renderer = RendererProvider.Get(),
                    UiMessages = UiMessageQueueProvider.Instance,
                    Payload = payload
                };
                return (ScreenController)Activator.CreateInstance(controllerType, args);
            }
            
            if (controllerType != null)
            {
                return CreateScreenController();
            }

            // try namespace + State + "Controller" and namespace + State as full type names in all namespaces
            string controllerName = stateName + "Controller";

            foreach(string ns in Namespaces)
            {
                controllerType = Type.GetType($"{ns}{controllerName}");
                if (controllerType != null)
                {
                    return CreateScreenController();
                }

                controllerType = Type.GetType($"{ns}{stateName}");
                if (controllerType != null)
                {
                    return CreateScreenController();
                }
            }

            throw new ArgumentException($"There is no screen controller defined for state {stateName}.");
        }
    }
}
