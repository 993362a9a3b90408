/*
 * Holds the layout and style values shared by screen definitions and the label types passed to
 * native drawing code. GuiConst keeps mutable static default rectangles and colours, two Adjust
 * methods overwrite some of them for particular hardware, and each Label copies its default
 * rectangle when created. NativeLabel flattens a Label into plain fields with its text already
 * produced for a given culture.
 */
using System;
using Newtonsoft.Json;
using Zenvibex.Charging.ChargePoint.Settings.Culture;

namespace Zenvibex.Charging.Gui.Presenter
{
    public static class GuiConst
    {
        /// <summary>
        /// Must run before anything copies CentreRect: Rect is a struct, so earlier copies,
        /// SmartRect included, keep the old value.
        /// </summary>
        public static void AdjustForG6Plus()
        {
            CentreRect = new Rect(50, 60, 700, 360);
            ButtonRect = new Rect(50, 300, 700, 40);
        }

        public static void AdjustForQuarito()
        {
            // SmartRect gets its own value here instead of following CentreRect.
            SmartRect                = new Rect(42, 50, 235, 160);
            FastButtonTextColour     = Colour.BrightBlue;
            SmartButtonTextColour    = Colour.BrightBlue;
            TimeTextColour           = Colour.BrightBlue;
        }

        public static Rect CentreRect           = new Rect(42, 55,  235, 160);
        public static Rect ButtonRect           = new Rect(42, 164,  235, 40);
        public static Rect LeftCircle           = new Rect(32, 80,  150, 120);
        public static Rect RightCircleQrIcon    = new Rect(155, 42, 100, 100);
        public static Rect RightCircleQrText    = new Rect(136, 38, 140, 160);
        public static Rect LeftCrescent         = new Rect(25, 120, 85, 50);
        public static Rect RightCrescent        = new Rect(210, 120, 85,50);
        public static Rect DataRect             = new Rect(42, 85,  235, 125);
        public static Rect TimeRect             = new Rect(42, 115,  235, 125);
        /// <summary>
        /// Copies CentreRect's value at type initialisation, which works because CentreRect is
        /// declared above it; later changes to CentreRect do not reach SmartRect.
        /// </summary>
        public static Rect SmartRect            = CentreRect;
        public static Rect ScreenSaverDetailsRect = new Rect(42, 170, 235, 160);
        public static Rect ErrorSlideDetailsRect  = new Rect(42, 90, 235,160);
        public static Rect ChangeLanguageLabelRect= new Rect(648, 394, 50, 50);

        public static  Colour FastButtonTextColour   = Colour.Black;
        public static  Colour SmartButtonTextColour  = Colour.White;
        public static  Colour TimeTextColour         = Colour.White;
    }


    /// <summary>
    /// One text element of a screen, whose text is produced per culture by GetText. TextFuncFrom
    /// ignores the culture and shows whole hours without wrapping at 24, so 26 h 5 min 3 s reads
    /// 26:05:03.
    /// </summary>
    public class Label
    {
        /// <summary>
        /// Copied at construction, so Adjust calls made later only affect labels created
        /// afterwards.
        /// </summary>
        public Rect Rect            = GuiConst.CentreRect;
        /// <summary>
        /// A delegate cannot be serialized to JSON; NativeLabel turns it into Text instead.
        /// </summary>
        [JsonIgnore]
        public Func<Culture, string> GetText;
        public double Value;
        public double Target        = -1;   // the target value
        public double Limit;
        public LabelKind Kind;
        public Alignment Alignment;
        public FontStyle Style;
        public Colour Colour        = Colour.White;
        public LabelFlags Flags;
        public int Id;

        /// <summary>
        /// Utility function for use as GetText.
        /// </summary>
        public static Func<Culture, string> TextFuncFrom(TimeSpan duration) =>
            (c) => $"{(int)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}";
    }

    /// <summary>
    /// Carries same information as a ScreenElements.Label, but formatted to text and passes via marshaling to native code
    /// </summary>
    public struct NativeLabel
    {
        public Rect Rect;
        public string Text;
        public double Value;
        public double Target;   // the target value
        public double Limit;
        public LabelKind Kind;
        public Alignment Align;
        public FontStyle Style;
        public Colour Colour;
        public LabelFlags Flags;
        public int Id;

        /// <summary>
        /// Copies every field one to one; only the text is computed, by calling GetText with the
        /// given culture.
        /// </summary>
        public NativeLabel(Label label, Culture c)
        {
            string text;
            try
            {
                // A missing GetText or a null result gives empty text, and an exception while
                // formatting shows <FORMAT ERROR> instead of failing the whole screen.
                text = label.GetText?.Invoke(c) ?? "";
            }
            catch
            {
                text = "<FORMAT ERROR>";
            }

            Rect   = label.Rect;
            Text   = text;
            Value  = label.Value;
            Target = label.Target;
            Limit  = label.Limit;
            Kind   = label.Kind;
            Align  = label.Alignment;
            Style  = label.Style;
            Colour = label.Colour;
            Flags  = label.Flags;
            Id     = label.Id;
        }
    }

    public struct Rect
    {
        public int X;
        public int Y;
        public int W;
        public int H;

        /// <summary>
        /// Width and height default to 300 by 160 when omitted.
        /// </summary>
        public Rect(int x, int y, int w = 300, int h = 160)
        {
            X = x;
            Y = y;
            W = w;
            H = h;
        }
    }

    public struct Colour
    {
        public byte R;
        public byte G;
        public byte B;
        public byte A;

        public static readonly Colour BrightBlue = new Colour(76, 208, 240);
        public static readonly Colour PowerManagementGreen = new Colour(0, 71, 69);
        public static readonly Colour White = new Colour(255, 255, 255);
        public static readonly Colour Red = new Colour(255, 0, 0);
        public static readonly Colour Grey = new Colour(128, 128, 128);
        public static readonly Colour Black = new Colour(0, 0, 0);

        public Colour(byte r, byte g, byte b, byte a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        /// <summary>
        /// Three-component colours are fully opaque with A 255, whereas a default Colour value has
        /// A 0.
        /// </summary>
        public Colour(byte r, byte g, byte b)
        {
            R = r;
            G = g;
            B = b;
            A = 255;
        }
    }
}
