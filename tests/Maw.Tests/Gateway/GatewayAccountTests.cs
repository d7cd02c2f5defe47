/*
 * Drives the Gateway's token endpoints and account API over HTTP through GatewayFixture, which
 * xUnit creates once for the whole class, so all tests share one running Gateway and one database.
 * Tests get bearer tokens by posting the password grant, then send JSON requests with those tokens
 * and check status codes, response fields and, where it matters, database rows. Nothing is reset
 * between tests, so each test creates its own users under distinct addresses. Flows that need an
 * e-mailed code take it from the newest mail file the Gateway wrote.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Maw.Domain.Core.Enumerations;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Maw.Tests.Gateway
{
    /// <summary>The Gateway's start, tokens and account jobs, through HTTP against the running application.</summary>
    public class GatewayAccountTests : IClassFixture<GatewayFixture>
    {
        private readonly GatewayFixture _gateway;

        public GatewayAccountTests(GatewayFixture gateway)
        {
            _gateway = gateway;
        }

        [Fact]
        public async Task HomePageAnswers()
        {
            // An empty path asks for the client's base address, which is the site root.
            var response = await _gateway.Client.GetAsync("");
            Assert.Equal(200, (int)response.StatusCode);
            Assert.Contains("<h1>Home Page</h1>", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task WebTokenCarriesRolesAndUserIdAndOpensTheAccountApi()
        {
            var (status, body) = await _gateway.TokenAsync("token", "admin@acme.test", GatewayFixture.Password);
            Assert.Equal(200, status);
            // Besides the standard fields, the token answer carries the roles as one string and
            // the user's id under UserId.
            Assert.Equal("bearer", (string)body["token_type"]);
            Assert.Equal("Administrator", (string)body["roles"]);
            Assert.Equal(_gateway.AdminId, (string)body["UserId"]);
            Assert.True((long)body["expires_in"] > 0 && body[".expires"] != null);

            // GetCaller describes the account behind the bearer token, with its roles as an array
            // rather than the single string in the token answer.
            var caller = await _gateway.SendAsync(HttpMethod.Get, "api/Account/GetCaller", (string)body["access_token"]);
            Assert.Equal(200, caller.Status);
            Assert.Equal("admin@acme.test", (string)caller.Body["Email"]);
            Assert.Equal(new[] { "Administrator" }, caller.Body["Roles"].ToObject<string[]>());

            // A missing token and a malformed token both get 401 from GetCaller.
            // CheckIfAuthenticated answers an anonymous call with the JSON value false in its body
            // instead.
            Assert.Equal(401, (await _gateway.SendAsync(HttpMethod.Get, "api/Account/GetCaller", null)).Status);
            Assert.Equal(401, (await _gateway.SendAsync(HttpMethod.Get, "api/Account/GetCaller", "not-a-token")).Status);
            Assert.False((bool)(await _gateway.SendAsync(HttpMethod.Get, "api/Account/CheckIfAuthenticated", null)).Body);
        }

        [Fact]
        public async Task TokenEndpointsRefuseWithTheProvidersCodes()
        {
            // A wrong password and an unknown address get the same unknown_user code, so the
            // answer does not tell the two cases apart.
            Assert.Equal("unknown_user", (string)(await _gateway.TokenAsync("token", "admin@acme.test", "wrong1!")).Body["error"]);
            Assert.Equal("unknown_user", (string)(await _gateway.TokenAsync("token", "nobody@acme.test", GatewayFixture.Password)).Body["error"]);

            _gateway.CreateUser("disabled@acme.test", "Editor", AccountStatus.Disabled);
            // The password is right here, so the account status alone causes the 400
            // disabled_account refusal.
            var disabled = await _gateway.TokenAsync("token", "disabled@acme.test", GatewayFixture.Password);
            Assert.Equal(400, disabled.Status);
            Assert.Equal("disabled_account", (string)disabled.Body["error"]);

            string gone = _gateway.CreateUser("gone@acme.test", "Editor");
            // Setting IsActive to false directly in the table is enough to get deleted_user, the
            // same code that a user removed through DeleteAccount gets further down.
            _gateway.Execute("UPDATE \"AspNetUsers\" SET \"IsActive\" = false WHERE \"Id\" = @gone", new { gone });
            Assert.Equal("deleted_user", (string)(await _gateway.TokenAsync("token", "gone@acme.test", GatewayFixture.Password)).Body["error"]);
        }

        [Fact]
        public async Task DesktopTokenIsForAdministratorsAndWorksInTheQueryString()
        {
            _gateway.CreateUser("desk-editor@acme.test", "Editor");
            // desktopToken refuses a non-administrator with 400 and a readable sentence rather
            // than a code, while the same user still gets a web token.
            var refused = await _gateway.TokenAsync("desktopToken", "desk-editor@acme.test", GatewayFixture.Password);
            Assert.Equal(400, refused.Status);
            Assert.Equal("You don't have permission to login", (string)refused.Body["error"]);
            Assert.Equal(200, (await _gateway.TokenAsync("token", "desk-editor@acme.test", GatewayFixture.Password)).Status);

            var (status, body) = await _gateway.TokenAsync("desktopToken", "admin@acme.test", GatewayFixture.Password);
            Assert.Equal(200, status);
            // the desktop's SignalR link sends its token as the access_token query value
            string token = Uri.EscapeDataString((string)body["access_token"]);
            var caller = await _gateway.SendAsync(HttpMethod.Get, "api/Account/GetCaller?access_token=" + token, null);
            Assert.Equal(200, caller.Status);
            // Matching Id here, rather than the status alone, shows that the query-string token is
            // mapped to the administrator's account.
            Assert.Equal(_gateway.AdminId, (string)caller.Body["Id"]);
        }

        [Fact]
        public async Task AdministratorManagesTheCompanysUsers()
        {
            string admin = await _gateway.AccessTokenAsync("admin@acme.test");
            // RoleId is sent as the enum's number inside a string. The body carries no company,
            // yet the new user must get the administrator's CompanyId.
            var registered = await _gateway.SendAsync(HttpMethod.Post, "api/Admin/AccountManagement/RegisterUser", admin,
                new { Email = "jane@acme.test", Password = "Jane1!", FirstName = "Jane", LastName = "Roe", RoleId = ((int)UserRole.Editor).ToString() });
            Assert.Equal(200, registered.Status);
            string id = (string)registered.Body["Id"];
            Assert.Equal(_gateway.CompanyId, (int)registered.Body["CompanyId"]);
            // The confirmation code is the non-space text after "address: " in the newest mail.
            // The altered code with an extra x must fail with 400 before the real code succeeds.
            string code = Regex.Match(_gateway.LastMailBody(), @"address: (\S+)").Groups[1].Value;
            Assert.Equal(400, (await _gateway.SendAsync(HttpMethod.Post, "api/Account/ConfirmEmail", null, new { UserId = id, Code = code + "x" })).Status);
            Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Post, "api/Account/ConfirmEmail", null, new { UserId = id, Code = code })).Status);
            // The confirmation is checked in the database row, not only through the 200 status.
            Assert.True(_gateway.Scalar<bool>("SELECT \"EmailConfirmed\" FROM \"AspNetUsers\" WHERE \"Id\" = @id", new { id }));

            var updated = await _gateway.SendAsync(HttpMethod.Put, "api/Admin/AccountManagement/UpdateUser", admin,
                new { Id = id, Email = "jane@acme.test", FirstName = "Jane", LastName = "Doe", RoleId = ((int)UserRole.PdfAssigner).ToString() });
            // Changing RoleId replaces the role rather than adding one: Roles then holds only the
            // display name of the PdfAssigner value.
            Assert.Equal(new[] { "PDF Assigner" }, updated.Body["Roles"].ToObject<string[]>());
            Assert.Equal("Doe", (string)(await _gateway.SendAsync(HttpMethod.Get, "api/Admin/AccountManagement/GetUser/" + id, admin)).Body["LastName"]);

            var listed = await _gateway.SendAsync(HttpMethod.Get, "api/Admin/AccountManagement/GetUsersByCompany", admin);
            Assert.Contains(listed.Body, u => (string)u["Id"] == id);
            // The result must be exactly one address, so the filter value must match no other
            // address that the shared fixture holds.
            var filtered = await _gateway.SendAsync(HttpMethod.Get, "api/Account/getUsersFilteredByEmail?emailFilter=jane", admin);
            Assert.Equal(new[] { "jane@acme.test" }, filtered.Body.Select(u => (string)u["Email"]).ToArray());

            string jane = await _gateway.AccessTokenAsync("jane@acme.test", "Jane1!");
            // The Editor's token is valid, yet the admin API refuses it with 403.
            Assert.Equal(403, (await _gateway.SendAsync(HttpMethod.Get, "api/Admin/AccountManagement/GetUsersByCompany", jane)).Status);

            Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Delete, "api/Admin/AccountManagement/DeleteAccount/" + id, admin)).Status);
            listed = await _gateway.SendAsync(HttpMethod.Get, "api/Admin/AccountManagement/GetUsersByCompany", admin);
            Assert.DoesNotContain(listed.Body, u => (string)u["Id"] == id);
            // After DeleteAccount the user has left the company list and a login answers
            // deleted_user.
            Assert.Equal("deleted_user", (string)(await _gateway.TokenAsync("token", "jane@acme.test", "Jane1!")).Body["error"]);
        }

        [Fact]
        public async Task RefusalsGetTheExceptionFiltersStatusCodes()
        {
            string admin = await _gateway.AccessTokenAsync("admin@acme.test");
            // All three registrations fail with 400 from the exception filter: a too-short
            // password, an address already in use, and a RoleId with no role behind it. The
            // weak-password message names the minimum length, and the Exception field stays out of
            // the answer.
            var weak = await _gateway.SendAsync(HttpMethod.Post, "api/Admin/AccountManagement/RegisterUser", admin,
                new { Email = "weak@acme.test", Password = "abc", RoleId = "2" });
            Assert.Equal(400, weak.Status);
            Assert.Contains("6 characters", (string)weak.Body["Message"]);
            Assert.Null(weak.Body["Exception"]);
            var taken = await _gateway.SendAsync(HttpMethod.Post, "api/Admin/AccountManagement/RegisterUser", admin,
                new { Email = "admin@acme.test", Password = "Other1!", RoleId = "2" });
            Assert.Equal(400, taken.Status);
            Assert.Equal(400, (await _gateway.SendAsync(HttpMethod.Post, "api/Admin/AccountManagement/RegisterUser", admin,
                new { Email = "norole@acme.test", Password = "Other1!", RoleId = "99" })).Status);
            // An unknown user id is answered with 410, not 404.
            Assert.Equal(410, (await _gateway.SendAsync(HttpMethod.Get, "api/Admin/AccountManagement/GetUser/no-such-id", admin)).Status);
        }

        [Fact]
        public async Task ATokenFromBeforeAnAccountChangeMustLogInAgain()
        {
            string id = _gateway.CreateUser("changed@acme.test", "Editor");
            string token = await _gateway.AccessTokenAsync("changed@acme.test");
            Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Get, "api/Account/GetCaller", token)).Status);
            // Without the wait, the status change could fall in the same second as the login, and
            // the old token could still be accepted.
            Thread.Sleep(1100); // the login time in the token is to the second

            string admin = await _gateway.AccessTokenAsync("admin@acme.test");
            // Changing the status to Trial is an account change. Tokens issued before it then get
            // 401 with the AccountChanged message, while a fresh login works again.
            var changed = await _gateway.SendAsync(HttpMethod.Put, "api/Admin/AccountManagement/ChangeStatus", admin,
                new { Id = id, AccountStatus = (int)AccountStatus.Trial });
            Assert.Equal("Trial", ((AccountStatus)(int)changed.Body["AccountStatus"]).ToString());

            var stale = await _gateway.SendAsync(HttpMethod.Get, "api/Account/GetCaller", token);
            Assert.Equal(401, stale.Status);
            Assert.Equal(Maw.Domain.Core.Constants.Web.ExceptionMessagesWebConstants.AccountChanged, (string)stale.Body["Message"]);
            Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Get, "api/Account/GetCaller", await _gateway.AccessTokenAsync("changed@acme.test"))).Status);
        }

        [Fact]
        public async Task UsersKeepTheirProfileAndPassword()
        {
            _gateway.CreateUser("self@acme.test", "Editor");
            string token = await _gateway.AccessTokenAsync("self@acme.test");
            // UpdateProfile takes the user from the token; the body carries only the names, with
            // no id.
            var profile = await _gateway.SendAsync(HttpMethod.Post, "api/Account/UpdateProfile", token, new { FirstName = "Sam", LastName = "Self" });
            Assert.Equal("Sam", (string)profile.Body["FirstName"]);

            // ChangePassword needs no token, because the address and the old password identify the
            // user. A wrong old password gives 400.
            Assert.Equal(400, (await _gateway.SendAsync(HttpMethod.Post, "api/Account/ChangePassword", null,
                new { Email = "self@acme.test", OldPassword = "wrong1!", NewPassword = "Newer1!" })).Status);
            Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Post, "api/Account/ChangePassword", null,
                new { Email = "self@acme.test", OldPassword = GatewayFixture.Password, NewPassword = "Newer1!" })).Status);
            Assert.Equal(200, (await _gateway.TokenAsync("token", "self@acme.test", "Newer1!")).Status);

            // forgotten: the code comes by e-mail and resets the password once
            Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Post, "api/Account/ForgotPassword", null, new { Email = "self@acme.test" })).Status);
            // The reset code is the non-space text after "password: " in the newest mail. A code
            // with an extra character must be refused first.
            string code = Regex.Match(_gateway.LastMailBody(), @"password: (\S+)").Groups[1].Value;
            Assert.Equal(400, (await _gateway.SendAsync(HttpMethod.Post, "api/Account/ResetPassword", null,
                new { Email = "self@acme.test", Code = code + "x", Password = "Reset1!" })).Status);
            Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Post, "api/Account/ResetPassword", null,
                new { Email = "self@acme.test", Code = code, Password = "Reset1!" })).Status);
            Assert.Equal(200, (await _gateway.TokenAsync("token", "self@acme.test", "Reset1!")).Status);
            // The successful reset used the code up, so this third attempt gets 400 even though
            // the new password is valid.
            Assert.Equal(400, (await _gateway.SendAsync(HttpMethod.Post, "api/Account/ResetPassword", null,
                new { Email = "self@acme.test", Code = code, Password = "Again1!" })).Status);
        }
    }
}
