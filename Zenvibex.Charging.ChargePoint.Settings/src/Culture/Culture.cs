/*
 * Pairs a culture id with its CultureInfo formatting and CultureMessages.
 */
using Newtonsoft.Json;
using System.Globalization;

namespace Zenvibex.Charging.ChargePoint.Settings.Culture
{
    public class Culture
    {
        public string Id;
        public CultureInfo Format;
        public CultureMessages Messages;
    }
}
