/*
 * Service menu with five stacked buttons. Each button opens ServiceWindow at UiLevel.Settings,
 * carrying a payload whose page number matches the button's Id. The buttons start at y 60 and sit
 * 80 apart, at y 60, 140, 220, 300 and 380, each 70 high, so a 10-pixel gap separates them. A Back
 * button and a one-minute timeout both lead back.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
	class SystemInformation : MinimalScreenController, ICanGoBack
	{
		public ScreenController PreviousController { get; set; }

		public SystemInformation(ScreenControllerParams args)
			: base(args)
		{
			Screen = new ScreenDefinition("g6p/plain", null,
				new List<Label>(), ButtonFlags.Back);

			int x = 200;
			int y = 60;

			Screen.Labels.Add(new Label
			{
				Rect = new Rect(x, y, 400, 70),
				GetText = (c) => $"1. Communication",
				Flags = LabelFlags.GreyButton,
				Id = 1,
			}); y = y + 80;
			Screen.Labels.Add(new Label
			{
				Rect = new Rect(x, y, 400, 70),
				Flags = LabelFlags.GreyButton,
				GetText = (c) => $"2. Power",
				Id = 2,
			}); y = y + 80;
			Screen.Labels.Add(new Label
			{
				Rect = new Rect(x, y, 400, 70),
				Flags = LabelFlags.GreyButton,
				GetText = (c) => $"3. About",
				Id = 3
			}); y = y + 80;
			Screen.Labels.Add(new Label
			{
				Rect = new Rect(x, y, 400, 70),
				Flags = LabelFlags.GreyButton,
				GetText = (c) => $"4. Reset",
				Id = 4,
			}); y = y + 80;
			Screen.Labels.Add(new Label
			{
				Rect = new Rect(x, y, 400, 70),
				Flags = LabelFlags.GreyButton,
				GetText = (c) => $"5. Factory reset",
				Id = 5,
			});
			Timeout = TimeSpan.FromMinutes(1);
			TimeoutAction = Back;

			// ServiceWindow reads its page from this payload, so button Id n opens page n, and
			// changing one number without the other would open the wrong page.
			MapToTransition(1, "ServiceWindow", UiLevel.Settings, new ServiceWindowGuiTriggerData(1));
			MapToTransition(2, "ServiceWindow", UiLevel.Settings, new ServiceWindowGuiTriggerData(2));
			MapToTransition(3, "ServiceWindow", UiLevel.Settings, new ServiceWindowGuiTriggerData(3));
			MapToTransition(4, "ServiceWindow", UiLevel.Settings, new ServiceWindowGuiTriggerData(4));
			MapToTransition(5, "ServiceWindow", UiLevel.Settings, new ServiceWindowGuiTriggerData(5));
		}
	}
}
