/*
 * Exercises the web data endpoints through WebTestBase's Login and Api helpers. They cover create,
 * list and delete for EV users, vehicles, identifications, commercials and energy prices, plus the
 * paged reports, the profiles and the list of unknown authorizations. Each test logs in first and
 * appends the token as the auth query parameter to every path. Answers are read as JSON, and
 * errorCode tells success from refusal, with the codes checked being those each endpoint returns
 * in these cases.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.Common.BE;

namespace Web.Tests
{
    [Collection("web")]
    public class DataJobsTests : WebTestBase
    {
        [Fact]
        public void EvUserVehicleAndIdentificationCreateListDelete_DuplicateUserIsRefused_DeletedIdentificationStaysListedAsDeleted()
        {
            // Every request below carries this token in its query string.
            var auth = "?auth=" + Login();
            // The new user's id comes back in the answer and is used to link the vehicle and the
            // identification.
            var userId = (long)Api(HttpMethod.Post, "evUser" + auth, ("firstName", "Ana"), ("lastName", "Novak")).Json["evUser"]["userId"];
            Assert.NotEqual(0L, userId);
            // Posting the same first and last name again is refused with 1103.
            Assert.Equal(1103, (int)Api(HttpMethod.Post, "evUser" + auth, ("firstName", "Ana"), ("lastName", "Novak")).Json["errorCode"]);
            Api(HttpMethod.Post, "evUserVehicle" + auth, ("userId", userId.ToString()), ("brandName", "Zeta"));
            var identification = Api(HttpMethod.Post, "evUserIdentification" + auth, ("userId", userId.ToString()),
                ("identificationCode", "CARD1"), ("userIdentificationType", "RfidCard")).Json["evUserIdentification"];

            // Only one user exists, and its summary shows the vehicle and the single
            // identification.
            var user = Api(HttpMethod.Get, "evUser" + auth).Json.Single();
            Assert.True((bool)user["vehicleSpecified"]);
            Assert.Equal(1, (int)user["numberOfIdentifications"]);
            Assert.Equal("Zeta", (string)Api(HttpMethod.Get, $"evUserVehicle/{userId}" + auth).Json["brandName"]);
            Assert.Equal("CARD1", (string)Api(HttpMethod.Get, "evUserIdentification" + auth).Json.Single()["identificationCode"]);

            // Both of these deletes answer errorCode 1 on success, unlike the commercial and price
            // deletes below, which answer 0.
            Assert.Equal(1, (int)Api(HttpMethod.Delete, $"evUserIdentification/{identification["userIdentificationId"]}" + auth).Json["errorCode"]);
            Assert.Equal(1, (int)Api(HttpMethod.Delete, $"evUser/{userId}" + auth).Json["errorCode"]);
            // After the delete, the user no longer appears in the list.
            Assert.Empty(Api(HttpMethod.Get, "evUser" + auth).Json);
            // The identification stays listed, marked as deleted.
            Assert.True((bool)Api(HttpMethod.Get, "evUserIdentification" + auth).Json.Single()["deleted"]);
        }

        [Fact]
        public void ReportsArePagedAndNeedAPageSize_UnknownAuthorizationsOnlyByDay_LoadAndPowerProfilesAreBinned_DashboardHasTwelveMonths()
        {
            var auth = "?auth=" + Login();
            // Each report answers an empty first page with 0 rows when page number and size are
            // given, and 1602 when the page size is left out.
            foreach (var report in new[] { "chargingSession", "chargingAuthorization", "event" })
            {
                var page = Api(HttpMethod.Post, report + auth, ("pageNumber", "1"), ("pageSize", "10")).Json;
                Assert.Equal(0, (int)page["errorCode"]);
                Assert.Empty(page["content"]);
                Assert.Equal(0, (int)page["pagingInfo"]["numOfRows"]);
                Assert.Equal(1602, (int)Api(HttpMethod.Post, report + auth, ("pageNumber", "1")).Json["errorCode"]);
            }
            // Day is accepted and gives an empty list; Month is refused with 1604.
            Assert.Empty(Api(HttpMethod.Get, "unknownChargingAuthorization" + auth + "&period=Day").Json);
            Assert.Equal(1604, (int)Api(HttpMethod.Get, "unknownChargingAuthorization" + auth + "&period=Month").Json["errorCode"]);

            var range = "&fromTime=2026-01-01T00:00:00Z&toTime=2026-01-01T01:00:00Z";
            // Even with no data, the one-hour range yields 4 load-profile entries and 12
            // power-profile entries for the cluster measure.
            Assert.Equal(4, Api(HttpMethod.Get, "loadProfile" + auth + range).Json.Count());
            Assert.Equal(12, Api(HttpMethod.Get, "powerProfile" + auth + range + "&measure=cluster").Json.Count());
            // Without a range and measure, the power profile is refused with 1605.
            Assert.Equal(1605, (int)Api(HttpMethod.Get, "powerProfile" + auth).Json["errorCode"]);
            var dashboard = Api(HttpMethod.Get, "dashboardConsumption" + auth).Json;
            // There are twelve monthly entries, and no sessions in the current month.
            Assert.Equal(12, dashboard["content"]["consumption"].Count());
            Assert.Equal(0, (int)dashboard["content"]["thisMonth"]["NumberOfSessions"]);
        }

        [Fact]
        public void UnknownAuthorizationsListEveryInvalidCardOfThePeriodNewestFirst()
        {
            var auth = "?auth=" + Login();
            // Authorizations are saved straight through the repository rather than through the web
            // API.
            var repo = ChargingAuthorizationRepositoryFactory.Create();
            var cards = new[] { ("CARD1", ChargingAuthorizationStatus.InvalidLocal), ("CARD2", ChargingAuthorizationStatus.InvalidRemote), ("CARD3", ChargingAuthorizationStatus.AcceptedRemote) };
            for (int i = 0; i < cards.Length; i++)
                repo.SaveChargingAuthorization(new ChargingAuthorization { IdentificationCode = cards[i].Item1, AuthorizationStatus = cards[i].Item2,
                    UserIdentificationType = UserIdentificationType.RfidCard, StartedTime = DateTime.UtcNow.AddMinutes(i - 10), ConnectorId = 1 });
            var unknown = Api(HttpMethod.Get, "unknownChargingAuthorization" + auth + "&period=Day").Json;
            // CARD3 was accepted and is left out; of the two invalid cards, CARD2 is newer and
            // comes first.
            Assert.Equal(new[] { "CARD2", "CARD1" }, unknown.Select(a => (string)a["identificationCode"]));
        }

        [Fact]
        public void CommercialAndEnergyPriceCreateListDelete_DeletingAPriceTwiceIsRefused()
        {
            var auth = "?auth=" + Login();
            var commercial = Api(HttpMethod.Post, "commercial" + auth, ("image", "ad.png"), ("onWeb", "true")).Json["commercial"];
            Assert.Equal("ad.png", (string)Api(HttpMethod.Get, "commercial" + auth).Json.Single()["image"]);
            // The delete succeeds with 0, and the list is empty after it.
            Assert.Equal(0, (int)Api(HttpMethod.Delete, $"commercial/{commercial["commercialId"]}" + auth).Json["errorCode"]);
            Assert.Empty(Api(HttpMethod.Get, "commercial" + auth).Json);

            var price = Api(HttpMethod.Post, "energyPrice" + auth, ("title", "Night"), ("consumedEnergyPrice", "0.1"), ("validWholeYear", "true")).Json["energyPrice"];
            Assert.Equal("Night", (string)Api(HttpMethod.Get, "energyPrice" + auth).Json.Single()["title"]);
            Assert.Equal(0, (int)Api(HttpMethod.Delete, $"energyPrice/{price["energyPriceId"]}" + auth).Json["errorCode"]);
            // A second delete of the same price is refused with 2103.
            Assert.Equal(2103, (int)Api(HttpMethod.Delete, $"energyPrice/{price["energyPriceId"]}" + auth).Json["errorCode"]);
        }
    }
}
