/*
 * Serializable form of a culture that holds the two number separators and the message set,
 * converted to and from Culture. ToCulture clones the current thread culture, because a culture
 * taken from the thread may be read-only and would reject the separator writes. It then overrides
 * only the two separators, so every other format setting comes from the thread culture at load
 * time. FromCulture keeps only the separators and the messages, and shares the same
 * CultureMessages instance.
 */
using System.Globalization;
using System.Threading;

namespace Zenvibex.Charging.ChargePoint.Settings.Culture
{
    public class CultureDescription
    {
        public string DecimalSeparator = ".";
        public string GroupSeparator = " ";
        public CultureMessages Messages = new CultureMessages();

        public static CultureDescription FromCulture(Culture culture)
        {
            return new CultureDescription
            {
                DecimalSeparator = culture.Format.NumberFormat.NumberDecimalSeparator,
                GroupSeparator = culture.Format.NumberFormat.NumberGroupSeparator,
                Messages = culture.Messages
            };
        }

        public Culture ToCulture(string name)
        {
            var culture = new Culture();
            culture.Id = name;
            culture.Format = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            culture.Format.NumberFormat.NumberDecimalSeparator = DecimalSeparator;
            culture.Format.NumberFormat.NumberGroupSeparator = GroupSeparator;
            culture.Messages = Messages;
            return culture;
        }
    }
}
