/*
 * Pairs a culture identifier with a display title.
 */
namespace Zenvibex.Charging.ChargePoint.WebApi.BE {
    internal class culture
    {
        public string id;
        public string title;
    }
}
