/*
 * Checks Remaining and AlignedUp with a 5 s period: 7 s lacks 3 s to reach 10 s, and the exact
 * multiples 10 s and 0 s lack nothing and stay unchanged.
 */
using System;
using Xunit;
using Zenvibex.Charging.Common;

namespace Common.Tests
{
    public class TimeSpanExtensionTests
    {
        [Theory]
        [InlineData(7, 3, 10)]
        [InlineData(10, 0, 10)]
        [InlineData(0, 0, 0)]
        public void AlignedUp_LeavesAnExactMultipleAsItIs(int seconds, int remaining, int alignedUp)
        {
            var span = TimeSpan.FromSeconds(seconds);
            var period = TimeSpan.FromSeconds(5);
            Assert.Equal(TimeSpan.FromSeconds(remaining), span.Remaining(period));
            Assert.Equal(TimeSpan.FromSeconds(alignedUp), span.AlignedUp(period));
        }
    }
}
