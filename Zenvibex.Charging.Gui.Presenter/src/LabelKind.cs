/*
 * Kinds of label content; Text is zero, so it is the default.
 */
namespace Zenvibex.Charging.Gui.Presenter
{
    public enum LabelKind
    {
        Text,
        Icon,
        QR,
        Slider
    }
}
