/*
 * Connector error screen that adds nothing to what Duo_ConnectorError does.
 */
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
	internal class Duo_OvercurrentError : Duo_ConnectorError
	{
		public Duo_OvercurrentError(ScreenControllerParams args) : base(args)
		{
		}
	}
}
