/*
 * Builds a service menu of five title labels stacked one step apart and maps a tap on each to the
 * ServiceWindow controller at Profileadmin level. The screen starts with an empty label list, and
 * each label is appended in display order, its top advanced after each add. After one minute
 * without input, the timeout runs the same Back method used for going back.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Misc
{
    /// <summary>
    /// Service menu listing the five pages; each label Id is the page number sent to ServiceWindow.
    /// </summary>
    class SystemInformation : MinimalScreenController, ICanGoBack
    {
        public SystemInformation(ScreenControllerParams args) : base(args)
        {
            // The empty list lets the labels be added one by one below instead of being given as a
            // fixed array.
            Screen = new ScreenDefinition("g7/plain", null, new List<Label>(), ButtonFlags.Back);

            const int labelLeft = 10;
            // Only this layout value changes. It grows by the step after each of the first four
            // labels, so the fifth label is placed at 190.
            int currentLabelTop = 30;
            const int labelWidth = 300;
            // The last label spans 190 to 230, which fits the 240-pixel-high G7 screen set in
            // Program. A sixth label at 230 would end at 270, off that screen.
            const int labelHeight = 40;
            // The 40-pixel step equals the 40-pixel label height, so neighbouring label
            // rectangles do not overlap; the tops are 30, 70, 110, 150 and 190.
            const int verticalStep = 40;

            // Menu texts are fixed English strings, not taken from the culture's Messages as on
            // other screens.
            Label menuLabel1 = new Label
            {
                Rect = new Rect(labelLeft, currentLabelTop, labelWidth, labelHeight),
                GetText = c => "1. Communication",
                Style = FontStyle.Title,
                Id = 1
            };
            // Adding in this order keeps the list order the same as the top-to-bottom order on
            // screen.
            Screen.Labels.Add(menuLabel1);
            currentLabelTop += verticalStep;

            Label menuLabel2 = new Label
            {
                Rect = new Rect(labelLeft, currentLabelTop, labelWidth, labelHeight),
                Style = FontStyle.Title,
                GetText = c => "2. Power",
                Id = 2
            };
            Screen.Labels.Add(menuLabel2);
            currentLabelTop += verticalStep;

            Label menuLabel3 = new Label
            {
                Rect = new Rect(labelLeft, currentLabelTop, labelWidth, labelHeight),
                Style = FontStyle.Title,
                GetText = c => "3. About",
                Id = 3
            };
            Screen.Labels.Add(menuLabel3);
            currentLabelTop += verticalStep;
            
            Label menuLabel4 = new Label
            {
                Rect = new Rect(labelLeft, currentLabelTop, labelWidth, labelHeight),
                Style = FontStyle.Title,
                GetText = c => "4. Reset",
                Id = 4
            };
            Screen.Labels.Add(menuLabel4);
            currentLabelTop += verticalStep;
            
            Label menuLabel5 = new Label
            {
                Rect = new Rect(labelLeft, currentLabelTop, labelWidth, labelHeight),
                Style = FontStyle.Title,
                GetText = c => "5. Factory reset",
                Id = 5
            };
            // No step follows the last label, since nothing is placed below it.
            Screen.Labels.Add(menuLabel5);

            Timeout = TimeSpan.FromMinutes(1);

            // Back is assigned as a method group, so a timeout does what the back button does.
            TimeoutAction = Back;

            // Each Id maps to ServiceWindow at UiLevel.Profileadmin with the matching page number;
            // ids and page numbers must stay the same, or ServiceWindow shows "not implemented".
            MapToTransition(1, "ServiceWindow", UiLevel.Profileadmin, new ServiceWindowGuiTriggerData(1));
            MapToTransition(2, "ServiceWindow", UiLevel.Profileadmin, new ServiceWindowGuiTriggerData(2));
            MapToTransition(3, "ServiceWindow", UiLevel.Profileadmin, new ServiceWindowGuiTriggerData(3));
            MapToTransition(4, "ServiceWindow", UiLevel.Profileadmin, new ServiceWindowGuiTriggerData(4));
            MapToTransition(5, "ServiceWindow", UiLevel.Profileadmin, new ServiceWindowGuiTriggerData(5));
        }

        #region ICanGoBack

        /// <summary>
        /// A plain auto-property with no logic of its own. It stays null until something assigns
        /// it.
        /// </summary>
        public ScreenController PreviousController { get; set;  }

        #endregion
    }
}
