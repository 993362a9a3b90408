/*
 * Two plain screen descriptions. ScreenDef is the flat form that Window.SetScreen hands to native
 * code. ScreenDefinition is the form carried in render requests, with a list of images and an
 * animation delay instead of a single background.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public class ScreenDef
    {
        public string Background;
        public string Icon;
        public IList<Label> Labels;
        public int CarouselIndex;
        public int CarouselSize;
        public ButtonFlags ButtonFlags;
    }

    public class ScreenDefinition
    {
        public IList<string> Images;
        public TimeSpan AnimationDelay;
        public string Icon;
        public IList<Label> Labels;
        public ButtonFlags Buttons;
        public int CarouselIndex;
        public int CarouselSize;

        public ScreenDefinition()
        {
        }

        /// <summary>
        /// No constructor sets the carousel index or size, so both stay 0 unless assigned.
        /// </summary>
        public ScreenDefinition(IList<string> imageNames, TimeSpan animationDelay, string icon = null, IList<Label> labels = null, ButtonFlags buttons = ButtonFlags.None)
        {
            Images = imageNames;
            AnimationDelay = animationDelay;
            Icon = icon;
            Labels = labels;
            Buttons = buttons;
        }

        /// <summary>
        /// A single image becomes a one-element list with a zero animation delay.
        /// </summary>
        public ScreenDefinition(string imageName, string icon = null, IList<Label> labels = null, ButtonFlags buttons = ButtonFlags.None)
            : this(new[] {imageName}, default(TimeSpan), icon, labels, buttons)
        {
        }
    }
}
