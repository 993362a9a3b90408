/*
 * A state name is resolved to a controller type by reflection, and the controller is built with
 * fresh parameters from the global providers. The lookup first tries the Screens mapping, or the
 * state name itself, as a full type name. Then, for each namespace prefix in order, it tries
 * prefix plus name plus "Controller" and then prefix plus name. Prefixes are joined to the name
 * without a separator, so each prefix must end with a dot. If no type is found, the method throws
 * ArgumentException.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.Gui.Presenter.ScreenControllers
{
    abstract class ScreenControllerFactory : IScreenControllerFactory
    {
        /// <summary>
        /// These are namespace prefixes that subclasses supply. They are tried in array order, and
        /// the first match wins.
        /// </summary>
        protected string[] Namespaces;

        /// <summary>
        /// Screen (controller) names for the state names an application sends that name no
        /// controller themselves; the controller keeps the state name it was sent.
        /// </summary>
        protected IReadOnlyDictionary<string, string> Screens = new Dictionary<string, string>();

        public ScreenController Create(string stateName, UiLevel level, AppId appId, GuiTriggerData payload)
        {
            // For example, with no mapping, state "Help" and prefix "A.B.", the lookup tries
            // "Help", then "A.B.HelpController", then "A.B.Help". The controller still receives
            // "Help" as its StateName.
            string screenName = Screens.TryGetValue(stateName, out var screen) ? screen : stateName;
            Type controllerType = Type.GetType(screenName);

            // The local function reads controllerType when it is called, so it builds whichever
            // type the lookup found last.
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
                // The type needs a public constructor that takes a single ScreenControllerParams.
                return (ScreenController)Activator.CreateInstance(controllerType, args);
            }
            
            if (controllerType != null)
            {
                return CreateScreenController();
            }

            // try namespace + State + "Controller" and namespace + State as full type names in all namespaces
            string controllerName = screenName + "Controller";

            foreach(string ns in Namespaces)
            {
                controllerType = Type.GetType($"{ns}{controllerName}");
                if (controllerType != null)
                {
                    return CreateScreenController();
                }

                controllerType = Type.GetType($"{ns}{screenName}");
                if (controllerType != null)
                {
                    return CreateScreenController();
                }
            }

            throw new ArgumentException($"There is no screen controller defined for state {stateName}.");
        }
    }
}
