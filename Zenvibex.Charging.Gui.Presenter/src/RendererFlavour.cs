/*
 * Renderer variants; G7v2 is an alias of G7_V2, so both names share one value.
 */
namespace Zenvibex.Charging.Gui.Presenter
{
    public enum RendererFlavour
    {
        G7,
        G7_V2,
        G6P,
        G7v2 = G7_V2
    }
}
