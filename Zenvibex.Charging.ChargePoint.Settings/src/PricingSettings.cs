/*
 * Holds pricing text and items, and resolves localized text by culture.
 */
using Zenvibex.Charging.Common.BE;
using Newtonsoft.Json;

namespace Zenvibex.Charging.ChargePoint.Settings
{
	public class PricingSettings
	{
        public string Url { get; set; }

        public LocalisedTextItem[] Text { get; set; }

        public PricingItem[] Items { get; set; }
	}

    public static class LocalisedTextExtension
    {
        /// <summary>
        /// An exact culture match returns at once. Otherwise the last empty-culture entry wins, and
        /// with none the result is "&lt;MISSING TEXT&gt;". For example, entries ("", "Price") and
        /// ("de", "Preis") give "Price" for "fr". A null array throws.
        /// </summary>
        public static string Get(this LocalisedTextItem[] self, string culture)
        {
            var result = "<MISSING TEXT>";
            foreach (var x in self)
            {
                if (x.Culture == "")
                    result = x.Text;
                else if (x.Culture == culture)
                    return x.Text;
            }

            return result;
        }
    }
}
