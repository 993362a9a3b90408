/*
 * Text styles a label can request; Plain is zero, so it is the default.
 */
namespace Zenvibex.Charging.Gui.Presenter
{
    public enum FontStyle
    {
        Plain,
        Title,
        Data,
        Toggle
    }
}
