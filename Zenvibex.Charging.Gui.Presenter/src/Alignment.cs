/*
 * Horizontal alignment choices; Centre has value zero, so it is the default.
 */
namespace Zenvibex.Charging.Gui.Presenter
{
    public enum Alignment
    {
        Centre,
        Left,
        Right
    }
}
