/*
 * Checks that JsonHelper round-trips the common value structs and the enum default. In one case a
 * JSON object that gives only a Day yields month 1 for MonthDay. The theory runs each struct type
 * twice. A "null" root read as Nullable<T> stays null. A null struct member inside Holder<T> still
 * lets the property after it be read.
 */
using System;
using Xunit;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;

namespace Common.Tests
{
    public class JsonHelperTests
    {
        public class Sample
        {
            public Phase3 Voltage;
            public MonthDay Start;
            /// <summary>
            /// The initializer supplies Smart, and the round trip must still yield Smart after
            /// Deserialize.
            /// </summary>
            public ChargingMode Mode = ChargingMode.Smart;
            /// <summary>
            /// A plain field after the struct fields; reading back 4 shows the struct converters
            /// left the reader positioned correctly.
            /// </summary>
            public int After;
        }

        public class Holder<T>
        {
            public T Value;
            public int After;
        }

        [Fact]
        public void ConvertersRoundTrip()
        {
            var json = JsonHelper.Serialize(new Sample { Voltage = new Phase3(230, 231, 229.5f), Start = new MonthDay(3, 14), After = 4 });
            // The serialized text must not contain the fragment "Mode": 2.
            Assert.DoesNotContain("\"Mode\": 2", json);

            var back = JsonHelper.Deserialize<Sample>(json);
            Assert.Equal(229.5f, back.Voltage.L3);
            Assert.Equal(new MonthDay(3, 14), back.Start);
            Assert.Equal(ChargingMode.Smart, back.Mode);
            Assert.Equal(4, back.After);

            // With only Day given, e.g. {"Day": 20}, the result is expected to equal new
            // MonthDay(1, 20).
            Assert.Equal(new MonthDay(1, 20), JsonHelper.Deserialize<Sample>("{\"Start\": {\"Day\": 20}}").Start);
        }

        [Theory]
        [InlineData(typeof(ConnectorIdentity))]
        [InlineData(typeof(MonthDay))]
        [InlineData(typeof(Phase3))]
        [InlineData(typeof(Phase3N))]
        [InlineData(typeof(Phase3Total))]
        [InlineData(typeof(Phase3TotalUL))]
        public void NullStructMemberKeepsTheFollowingPropertiesAndNullableRootStaysNull(Type type)
        {
            // MakeGenericType builds e.g. Nullable<MonthDay> at run time, so one test body covers
            // every listed struct.
            Assert.Null(JsonHelper.Deserialize("null", typeof(Nullable<>).MakeGenericType(type)));
            // dynamic is needed because Holder<T> is closed only at run time; After must be 4 even
            // though Value was null.
            dynamic holder = JsonHelper.Deserialize("{\"Value\": null, \"After\": 4}", typeof(Holder<>).MakeGenericType(type));
            Assert.Equal(4, (int)holder.After);
        }
    }
}
