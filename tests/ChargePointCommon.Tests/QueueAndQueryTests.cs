/*
 * Checks that diagnostic events leave the queue in order and that Cancel stops waiting. It also
 * checks that Query splits a path into action, id and arguments, including form content, and when
 * an absolute charging profile expires, with and without a schedule duration.
 */
using System;
using Xunit;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.Common.BE;

namespace ChargePointCommon.Tests
{
    public class QueueAndQueryTests
    {
        [Fact]
        public void DiagnosticEventsComeOutInOrderUntilCancelled()
        {
            using var queue = new DiagnosticEventQueue();
            // Takes the first declared EventTypeEnum value, so the test does not depend on any
            // particular event type; only the connector id and the kind of event are checked.
            var type = (EventTypeEnum)Enum.GetValues(typeof(EventTypeEnum)).GetValue(0);

            queue.EnqueueEvseEvent(type, connectorId: 2);
            queue.EnqueueStatusChange(1, "Available", "Charging", "Plugged", 7);

            // The events come out in enqueue order. The evse event comes first, with no Status.
            // The status change follows, and the test expects its Details to join the previous
            // status and the reason.
            var first = queue.WaitForEvent();
            Assert.True(first.HasValue);
            Assert.Equal(2, first.Value.ConnectorId);
            Assert.Equal(DiagnosticEventType.Event, first.Value.DiagnosticEventType);
            Assert.Null(first.Value.Status);

            var second = queue.WaitForEvent();
            Assert.Equal("Charging", second.Value.Status);
            Assert.Equal("PreviousStatus: Available, Reason: Plugged", second.Value.Details);

            queue.Cancel();
            // After Cancel, WaitForEvent must return an empty value instead of blocking on the
            // empty queue.
            Assert.False(queue.WaitForEvent().HasValue);
        }

        [Fact]
        public void QueryParsesActionIdAndArguments()
        {
            // %C3%BC is UTF-8 for ü, and + decodes to a space. Of the two x arguments, the last
            // one wins. The literal NULL gives a present argument whose Value is null, while a
            // name that never appears gives HasValue false.
            var query = new Query("evUser/42?name=J%C3%BCrgen+Smith&x=1&x=2&email=NULL");
            // Form-encoded body arguments are merged into the same lookup as the query string; %21
            // decodes to "!".
            query.FillParamsFromContent("note=a+b%21");

            Assert.Equal("evUser", query.Action);
            Assert.Equal(42, query.IdAsLong);
            Assert.Equal("Jürgen Smith", query["name"].Value);
            Assert.Equal("2", query["x"].Value);
            Assert.True(query["email"].HasValue);
            Assert.Null(query["email"].Value);
            Assert.False(query["missing"].HasValue);
            Assert.Equal("a b!", query["note"].Value);
        }

        [Fact]
        public void ProfileWithoutNaturalEndExpiresAtValidTo()
        {
            var validTo = new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc);
            var profile = new ChargingProfile
            {
                Kind = ChargingProfileKind.Absolute,
                ValidTo = validTo,
                ChargingSchedule = new ChargingSchedule { StartSchedule = validTo.AddDays(-1) }
            };

            // With no Duration, the schedule has no end of its own, so expiry falls back to
            // ValidTo. Once a 1 h Duration is set, expiry becomes the schedule start plus 1 h, a
            // day minus 1 h before ValidTo.
            Assert.Equal(validTo, profile.GetExpirationTime(validTo.AddDays(-1)));

            profile.ChargingSchedule.Duration = TimeSpan.FromHours(1);
            Assert.Equal(validTo.AddDays(-1).AddHours(1), profile.GetExpirationTime(validTo.AddDays(-1)));
        }
    }
}
