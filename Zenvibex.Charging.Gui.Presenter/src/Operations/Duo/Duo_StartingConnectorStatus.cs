/*
 * Starting variant of the Duo connector status screen. It sends a Next trigger to the app after
 * ten seconds or when the MapBlank action fires.
 */
using System;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
	internal class Duo_StartingConnectorStatus : Duo_ConnectorStatus
	{
		protected override bool IsStartingStatus { get; } = true;

		public Duo_StartingConnectorStatus(ScreenControllerParams args) : base(args)
		{
			TimeoutAction = Next;
			Timeout = TimeSpan.FromSeconds(10);
			MapBlank(Next);
		}

		private void Next() =>
			CommHandler.Notify(AppId, new GuiTriggerEvent(GuiTrigger.Next));
	}
}
