/*
 * Drives the web API end to end through the WebTestBase helpers: Login returns a session token
 * that later calls pass as the auth query parameter, and Api returns each response's HTTP status
 * with its parsed JSON body. The tests cover login, role limits, and creating, listing,
 * re-passwording and deleting operators. They also check that passwords are salted by reading
 * ChargePointSettingsProvider.Settings after web calls. Both classes share the "web" collection,
 * so xUnit never runs them in parallel with each other.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;

namespace Web.Tests
{
    [Collection("web")]
    public class LoginAndOperatorTests : WebTestBase
    {
        [Fact]
        public void DefaultOperatorLogsIn_WrongPasswordAndMissingTokenAreRefused_ReadOnlyOperatorReadsOperatorsButCannotDeleteOrReadGeneralStatus()
        {
            var admin = Login();
            // Login() with no arguments logs in the factory admin, and its token is expected to be
            // 16 characters long.
            Assert.Equal(16, admin.Length);

            var (status, json) = Api(HttpMethod.Post, "login", ("email", "admin"), ("password", "wrong"));
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal(1408, (int)json["errorCode"]);

            // With no auth parameter the route is refused, because this class keeps anonymous
            // access off.
            Assert.Equal(HttpStatusCode.Unauthorized, Api(HttpMethod.Get, "webOperator").Status);
            Assert.Equal(HttpStatusCode.OK, Api(HttpMethod.Post, "webOperator?auth=" + admin, ("email", "ro@x"), ("password", "p"), ("operatorRole", "ReadOnly")).Status);
            var readOnly = Login("ro@x", "p");
            Assert.Equal(HttpStatusCode.OK, Api(HttpMethod.Get, "webOperator?auth=" + readOnly).Status);
            Assert.Equal(HttpStatusCode.Unauthorized, Api(HttpMethod.Delete, "webOperator/1?auth=" + readOnly).Status);
            Assert.Equal(HttpStatusCode.Unauthorized, Api(HttpMethod.Get, "generalStatus?auth=" + readOnly).Status);
        }

        [Fact]
        public void WebOperatorCreateListChangePasswordDelete_DuplicateEmailAndDeletingTheDefaultOperatorAreRefused()
        {
            var auth = "?auth=" + Login();
            var created = Api(HttpMethod.Post, "webOperator" + auth, ("email", "tech@x"), ("password", "one"), ("operatorRole", "Technician")).Json;
            var id = (long)created["webOperator"]["operatorId"];
            // This email differs from the first only in letter case, yet it is refused, so emails
            // are compared case-insensitively.
            Assert.Equal(1410, (int)Api(HttpMethod.Post, "webOperator" + auth, ("email", "TECH@x"), ("password", "two")).Json["errorCode"]);

            var list = Api(HttpMethod.Get, "webOperator" + auth).Json;
            Assert.Equal(new[] { "admin", "tech@x" }, list.Select(o => (string)o["email"]));
            // Every listed operator must come back with a null password field.
            Assert.All(list, o => Assert.Null((string)o["password"]));

            Assert.Equal(1, (int)Api(HttpMethod.Post, $"webOperatorChangePassword/{id}" + auth, ("newPassword", "two")).Json["errorCode"]);
            Login("tech@x", "two");

            Assert.Equal(1411, (int)Api(HttpMethod.Delete, "webOperator/1" + auth).Json["errorCode"]);
            Assert.Equal(1, (int)Api(HttpMethod.Delete, $"webOperator/{id}" + auth).Json["errorCode"]);
            // Once deleted, the operator's credentials no longer log in.
            Assert.Equal(HttpStatusCode.BadRequest, Api(HttpMethod.Post, "login", ("email", "tech@x"), ("password", "two")).Status);
        }

        [Fact]
        public void PasswordsSetOrChangedOnTheWebAreStoredSalted_AndTheyAndTheFactoryAdminLogIn()
        {
            var auth = "?auth=" + Login();
            Api(HttpMethod.Post, "webOperator" + auth, ("email", "a@x"), ("password", "same"));
            var id = (long)Api(HttpMethod.Post, "webOperator" + auth, ("email", "b@x"), ("password", "same")).Json["webOperator"]["operatorId"];
            // OperatorId > 1 leaves out the default operator with id 1, so stored holds just the
            // hashes of a@x and b@x.
            var stored = ChargePointSettingsProvider.Settings.Operators.Where(o => o.OperatorId > 1).Select(o => o.EncodedPassword).ToList();
            Assert.DoesNotContain(Utils.Sha512AndBase64("same"), stored);
            // Both operators chose "same", yet their stored values differ, so each password gets
            // its own salt.
            Assert.NotEqual(stored[0], stored[1]);
            Login("a@x", "same");

            Assert.Equal(1, (int)Api(HttpMethod.Post, $"webOperatorChangePassword/{id}" + auth, ("newPassword", "other")).Json["errorCode"]);
            // A password changed over the web must also be stored salted, not as the bare hash.
            Assert.NotEqual(Utils.Sha512AndBase64("other"), ChargePointSettingsProvider.Settings.Operators.Single(o => o.OperatorId == id).EncodedPassword);
            Login("b@x", "other");
        }
    }

    [Collection("web")]
    public class AnonymousAccessTests : WebTestBase
    {
        public AnonymousAccessTests() : base(allowAnonymousAccess: true) { }

        [Fact]
        public void AnonymousAccessAllowsReadOnlyRoutesOnly_AndAnUnknownTokenCountsAsAnonymous()
        {
            Assert.Equal(HttpStatusCode.OK, Api(HttpMethod.Get, "webOperator").Status);
            // An unknown session token is treated as anonymous rather than refused.
            Assert.Equal(HttpStatusCode.OK, Api(HttpMethod.Get, "webOperator?auth=nosuchsession").Status);
            Assert.Equal(HttpStatusCode.Unauthorized, Api(HttpMethod.Post, "webOperator", ("email", "x@x"), ("password", "p")).Status);
            // An unknown action name answers NotFound, not Unauthorized.
            Assert.Equal(HttpStatusCode.NotFound, Api(HttpMethod.Get, "noSuchAction").Status);
        }
    }
}
