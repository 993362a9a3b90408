/*
 * Bit flags that style a label, mostly button appearances and bullet marks; the values combine
 * with |.
 */
using System;

namespace Zenvibex.Charging.Gui.Presenter
{
    [Flags]
    public enum LabelFlags
    {
        None = 0,
        Markup = 0x0001,
        BlankButton = 0x0002,
        FastButton = 0x0004,
        SmartButton = 0x0008,
        NarrowButton = 0x0010,
        AvailableButton = 0x0020,
        ReservedButton = 0x0040,
        ChargingButton = 0x0080,
        FaultedButton = 0x0100,
        GreyButton = 0x0200,
        WhiteButton = 0x0400,
        TallButton = 0x0800,
        FullBullet = 0x1000,
        EmptyBullet = 0x2000,
        /// <summary>
        /// Selected is an alias of WhiteButton, so testing for either name checks the same 0x0400
        /// bit.
        /// </summary>
        Selected = WhiteButton
    }
}
