/*
 * Rendering parameters passed by reference to the native window at creation, so the field order
 * must match the native struct. Default starts from the G7 first-revision values, then either
 * overrides some of them for G6+ or marks the G7 second revision.
 */
using Zenvibex.Charging.Common;
using System.Runtime.InteropServices;

namespace Zenvibex.Charging.Gui.Presenter
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct RendererConfig
    {
        public RendererFlavour Flavour;
        /// <summary>
        /// ByValTStr marshals each font name as a fixed 100-character inline ANSI buffer rather
        /// than a pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)] public string PlainFont;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)] public string TitleFont;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)] public string DataFont;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)] public string ToggleFont;
        public int ButtonOffsetY;
        public int QrPadding;
        public int IconY;
        public int ButtonY;
        public int CarouselY;
        public int CarouselStride;
        /// <summary>
        /// Arc angles are in radians. Default converts 145 and 250 degrees with deg * PI / 180.
        /// </summary>
        public double ArcStart;
        public double ArcLength;
        public Colour ArcPowerColour;
        public Colour ArcTargetColour;
        public Colour ArcLimitColour;

        /// <summary>
        /// Only one branch applies: G6+ takes precedence, and isG7v2 matters only for other models.
        /// G6+ changes the flavour, the four fonts, the button offset, the QR padding and the icon
        /// position. The button, carousel and arc values stay at the G7 defaults. G7v2 changes only
        /// the flavour.
        /// </summary>
        public static RendererConfig Default(ChargePointModel model, bool isG7v2)
        {
            // Default config for G7v1
            RendererConfig unchecked_config = new RendererConfig {
                Flavour = RendererFlavour.G7,
                PlainFont = "Noto Sans Display 10",
                TitleFont = "Noto Sans Display Bold 12",
                DataFont = "Noto Sans Display Bold 24",
                ToggleFont = "Noto Sans Display Bold 10",
                ButtonOffsetY = -7,
                QrPadding = 0,
                IconY = 80,
                ButtonY = 150,
                CarouselY = 200,
                CarouselStride = 20,
                ArcStart = 145 * System.Math.PI / 180,
                ArcLength = 250 * System.Math.PI / 180,
                ArcPowerColour = new Colour(255, 255, 255, 255),
                ArcTargetColour = new Colour(26, 194, 255, 255),
                ArcLimitColour = new Colour(57, 181, 74, 255),
            };

            if (model == ChargePointModel.G6P) { // Change values for G6+
                unchecked_config.Flavour = RendererFlavour.G6P;
                unchecked_config.PlainFont = "Noto Sans Display 26";
                unchecked_config.TitleFont = "Noto Sans Display Bold 28";
                unchecked_config.DataFont = "Noto Sans Display Bold 60";
                unchecked_config.ToggleFont = "Noto Sans Display 16";
                unchecked_config.ButtonOffsetY = -5;
                unchecked_config.QrPadding = 1;
                unchecked_config.IconY = 220;
            }
            // Change values for G7v2
            else if (isG7v2){
                unchecked_config.Flavour = RendererFlavour.G7v2;
            }

            return unchecked_config;
        }
    }
}
