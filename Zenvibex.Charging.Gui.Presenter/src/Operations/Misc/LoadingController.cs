/*
 * Builds the loading animation: a single frame made from the vendor image in the state folder when
 * that file exists, otherwise the built-in logo sequence, played at 100 ms per frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Misc
{
    internal class LoadingController : MinimalScreenController
    {
        public LoadingController(ScreenControllerParams args) : base(args)
        {
            List<string> images = new List<string>();
            string path = "state/zenvibex/Vendor.png";

            if (File.Exists(path))
            {
                var image = File.ReadAllBytes(path);
                string logo = "data://" + Convert.ToBase64String(image);
                images.Add(logo);
            }
            else
            {
                // Fallback gives twelve frames, logo0 to logo7 and then logo7 four more times, so
                // the last logo holds for five frames, about 500 ms.
                for (int i = 0; i < 8; i++)
                {
                    images.Add($"g7/logo{i}");
                }
                for (int i = 0; i < 4; i++)
                {
                    images.Add($"g7/logo7");
                }
            }

            Screen = new ScreenDefinition
            {
                Images = images,
                AnimationDelay = TimeSpan.FromMilliseconds(100)
            };
        }
    }
}
