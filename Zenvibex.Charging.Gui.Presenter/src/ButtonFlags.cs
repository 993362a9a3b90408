/*
 * Bit flags for screen buttons; each value is a distinct bit, so several buttons combine with |,
 * and None is zero.
 */
using System;

namespace Zenvibex.Charging.Gui.Presenter
{
    [Flags]
    public enum ButtonFlags
    {
        None = 0x0000,
        Ok = 0x0001,
        Back = 0x0002,
        BackFromPopup = 0x0004,
        ChangeLanguage = 0x0008,
        Close = 0x0010,
        Help = 0x0020,
        Fast = 0x0040,
        Smart = 0x0080,
        Left = 0x0100,
        Right = 0x0200,
        Frame = 0x0400
    }
}
