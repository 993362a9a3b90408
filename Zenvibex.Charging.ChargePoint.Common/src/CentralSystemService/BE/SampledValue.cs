/*
 * One reading held as a string; its location, measurand, context, phase and unit are all nullable.
 */
using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
    public class SampledValue
    {
        public string Value;
        public Location? Location;
        public MeasurandType? Measurand;
        public ReadingContext? Context;
        public Phase? Phase;
        public UnitOfMeasure? Unit;
    }
}
