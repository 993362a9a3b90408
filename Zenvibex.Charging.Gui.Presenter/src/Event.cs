/*
 * Input event kinds, plus an immutable event record carrying a position, the pressed button and a
 * label id.
 */
namespace Zenvibex.Charging.Gui.Presenter
{
    public enum EventKind
    {
        Quit,
        Resized,
        Motion,
        TouchUp,
        TouchDown,
        User
    }

    public struct Event
    {
        public readonly EventKind Kind;
        public readonly int X;
        public readonly int Y;
        public readonly ButtonFlags ButtonFlag;
        public readonly int LabelId;
    }
}
